/*
 * Generates procedural city signage and runs it at play time. Begin resets the static build state.
 * ForBuilding and ForPolygon then add display quads, glow spill, cabinet hardware, collision boxes
 * and light points into per-material vertex batches. Finish turns those batches into meshes and
 * one collision mesh. From then on the component does four jobs: it hands a small pool of point
 * lights to the light points nearest the player, scrolls ticker textures, repaints Times Square
 * screens, and blackens boards during power cuts and outages. Damage of any kind lifts a board's
 * quad out of its batch mesh into a tiled per-board Wreck whose tiles die, hang, glitch or fall;
 * MendBoards puts everything back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Swing.UnityPort
{
    /// <summary>
    /// Runs this component's Update and LateUpdate ahead of scripts with the default order of 0,
    /// because lower order values run earlier in Unity.
    /// </summary>
    [DefaultExecutionOrder(-30)]
    public sealed class SwingSignage : MonoBehaviour
    {
        /// <summary>
        /// Cabinet dimensions, all in source units like every build-time coordinate. RecordSolid
        /// and AddHardware use them to place the solid slab and hardware boxes behind each display
        /// quad.
        /// </summary>
        private const float SignThickness = 0.42f;
        private const float FaceGap = 0.06f;
        private const float CabinetDepth = 0.36f;
        private const float MinBracketDepth = 0.06f;
        private const float BracketThick = 0.11f;
        /// <summary>
        /// Twenty board hues. One hue index picks the light colour in AddBoard, the cell in the
        /// spill atlas, and the material at SmallBase, CrownBase or ScreenBase plus that index. So
        /// this array, HueCount and the 20-wide material ranges must stay the same length.
        /// </summary>
        private static readonly Color32[] Hues =
        {
            new Color32(255,64,96,255),new Color32(80,200,255,255),new Color32(255,190,60,255),new Color32(150,255,140,255),new Color32(200,110,255,255),
            new Color32(255,120,40,255),new Color32(90,255,220,255),new Color32(255,240,180,255),new Color32(255,40,140,255),new Color32(60,130,255,255),
            new Color32(255,70,60,255),new Color32(120,255,90,255),new Color32(255,225,50,255),new Color32(190,90,255,255),new Color32(40,255,190,255),
            new Color32(255,255,255,255),new Color32(255,150,200,255),new Color32(100,255,255,255),new Color32(255,100,180,255),new Color32(160,255,60,255),
        };

        /// <summary>
        /// One colour per ticker material. Entry i goes with _tickerMats[i] and TickerSpeeds[i], so
        /// all three arrays stay three long.
        /// </summary>
        private static readonly Color32[] TickerColours =
        {
            new Color32(255,60,70,255), new Color32(80,200,255,255), new Color32(255,200,50,255),
        };

        /// <summary>
        /// Texture scroll per second in UV units; a negative value scrolls the other way. For
        /// example, at t = 10 s ticker 0 is offset by Repeat(0.55, 1) = 0.55.
        /// </summary>
        private static readonly float[] TickerSpeeds = { 0.055f, -0.038f, 0.03f };

        private const float U = 6.76f;          // source units -> Unity metres
        /// <summary>
        /// Times Square is an axis-aligned rectangle in source units: centre (TimesX, TimesZ) with
        /// half-extents TsHX and TsHZ.
        /// </summary>
        public const float TimesX = 0f, TimesZ = -950f;
        public const float TsHX = 570f, TsHZ = 475f;
        /// <summary>
        /// Uses strict inequalities, so the edge counts as outside. For example, x = 569, z = -950
        /// is inside, while x = 570 is not.
        /// </summary>
        public static bool InTimesSquare(float x, float z) =>
            Mathf.Abs(x - TimesX) < TsHX && Mathf.Abs(z - TimesZ) < TsHZ;
        private const float SignNear = 45f;

        /// <summary>
        /// Batch and material index layout: 0–19 small signs, 20–39 crowns, 40–59 screens, 60–62
        /// tickers, 63 hardware, 64 spill, 65 in all. A board's batch index is its material index,
        /// and the code everywhere classifies a board by comparing that index against these bases.
        /// </summary>
        private const int HueCount = 20;
        private const int SmallBase = 0;
        private const int CrownBase = 20;
        private const int ScreenBase = 40;
        private const int TickerBase = 60;
        private const int MaterialCount = 63;
        private const int HardwareBatch = 63;
        private const int SpillBatch = 64;
        private const int TotalBatches = 65;
        /// <summary>
        /// The spill quad's half-extents are the board's times 1.35; BuildSpillMaterial sizes the
        /// clear centre of each atlas cell to match.
        /// </summary>
        private const float SpillGrow = 1.35f;
        private const int SpillCell = 64;
        /// <summary>
        /// Size in metres of the square cells that Bucket files boards into for the ray, laser and
        /// proximity lookups.
        /// </summary>
        private const float GridM = 32f;
        /// <summary>
        /// Caps on the tile grid of a shot board. Tiles are about PanelMetres across, so very large
        /// boards get wider tiles instead of more of them.
        /// </summary>
        private const int MaxCols = 72;
        private const int MaxRows = 44;
        private const float TiledOver = 3f;
        /// <summary>
        /// The most tiles one LaserTiles call can send falling; further tiles on its line only die
        /// in place.
        /// </summary>
        private const int LaserCap = 5;

        /// <summary>
        /// _meshes holds the built batch meshes, indexed like the materials. _colours keeps the
        /// white vertex-colour arrays of the display batches so TickBlackout can rewrite a board's
        /// four entries. _batches holds the CPU-side lists and is null outside Begin…Finish.
        /// </summary>
        static Mesh[] _meshes;
        static Color32[][] _colours;
        static Batch[] _batches;
        static float _opacityNight;
        /// <summary>
        /// Seconds until UpdateAdSwap repaints the next screen.
        /// </summary>
        static float _adClock;

        /// <summary>
        /// Counts one per AddBoard call, so cabinet hardware and spill quads are not included.
        /// </summary>
        public static int GeneratedQuadCount => _quads;

        // Every bit of sign hardware that is solid, kept in source units.
        public struct Solid { public float x, y, z, hx, hy, hz; public bool facesX; }
        /// <summary>
        /// Solid boxes, one per board, recorded during the build and turned into the collision mesh
        /// by BuildCollision.
        /// </summary>
        static readonly List<Solid> _solids = new List<Solid>(4096);
        public static IReadOnlyList<Solid> Solids => _solids;

        /// <summary>
        /// Builds the axis-aligned box for a board's slab. Example: rotY = π/2 gives sin 1, so
        /// faceX is true; the box is 0.21 thick in X and width/2 in Z, and its centre moves 0.24
        /// back along -X. With rotY = 0 it moves 0.24 back along -Z instead.
        /// </summary>
        static void RecordSolid(float cx, float cy, float cz, float width, float height, float rotY)
        {
            // Faces +Z when unrotated; where it faces along X it is thin in X.
            bool faceX = Mathf.Abs(Mathf.Sin(rotY)) > 0.5f;
            // Boards at diagonal angles (from ForPolygon) still get an axis-aligned box. Whichever
            // axis the facing leans toward more is the thin one.
            float sx = width * 0.5f, sy = height * 0.5f;
            float thick = SignThickness * 0.5f;
            // Centring the slab this far back, with half-thickness 0.21, makes it span 0.03 to
            // 0.45 behind the face. Its front stays FaceGap/2 behind the display quad.
            float depth = SignThickness * 0.5f + FaceGap * 0.5f;
            float ox = Mathf.Sin(rotY), oz = Mathf.Cos(rotY);
            _solids.Add(new Solid
            {
                x = cx - ox * depth, y = cy, z = cz - oz * depth,
                hx = faceX ? thick : sx, hy = sy, hz = faceX ? sx : thick,
                facesX = faceX
            });
        }

        static void ClearSolids() => _solids.Clear();

        /// <summary>
        /// Counts completed Finish calls.
        /// </summary>
        public static int Built { get; private set; }
        public static int BoardCount => _boards.Count;
        static int _quads;
        static int _tickers, _screens, _crowns;

        // World-space centre, facing and size (metres) of Times Square screen i.
        public static bool TimesScreen(int i, out Vector3 centre, out Vector3 right,
            out Vector3 normal, out float width, out float height)
        {
            // Zeroes the outputs first, so every false return leaves defined values.
            centre = right = normal = Vector3.zero; width = height = 0f;
            if (i < 0 || i >= _boards.Count || !_root) return false;
            var b = _boards[i];
            // Only batches 40–59 (the Times Square screen materials) count as screens; small
            // boards, crowns and tickers return false.
            if (b.batch < ScreenBase || b.batch >= TickerBase) return false;
            centre = _root.TransformPoint(b.centre);
            // right = (cos, 0, -sin) is the board's horizontal axis and normal = (sin, 0, cos) its
            // facing. This is the same pair AddBoard uses to lay out the quad.
            right = _root.TransformDirection(new Vector3(Mathf.Cos(b.rotY), 0f, -Mathf.Sin(b.rotY)));
            normal = _root.TransformDirection(new Vector3(Mathf.Sin(b.rotY), 0f, Mathf.Cos(b.rotY)));
            // Board width and height are stored in source units, so dividing by U gives metres to
            // match the transformed centre.
            width = b.width / U; height = b.height / U;
            return true;
        }

        // A board that could carry a picture: not a ticker, and for plain
        // boards a sensible size and aspect.
        public static bool PictureBoard(int i, out Vector3 centre, out Vector3 normal,
            out float width, out float height)
        {
            centre = normal = Vector3.zero; width = height = 0f;
            if (i < 0 || i >= _boards.Count || !_root) return false;
            var b = _boards[i];
            // Tickers are excluded outright, as is any board with no height.
            if (b.batch >= TickerBase || b.height <= 0f) return false;
            float w = b.width / U, h = b.height / U;
            // Small boards and crowns must be at least 2.5 m wide, with width between half and 3.5
            // times the height. Example: 6 × 1.5 m fails because 6 > 5.25. Screens skip this test.
            if (b.batch < ScreenBase && (w < 2.5f || w < h * 0.5f || w > h * 3.5f)) return false;
            centre = _root.TransformPoint(b.centre);
            normal = _root.TransformDirection(new Vector3(Mathf.Sin(b.rotY), 0f, Mathf.Cos(b.rotY)));
            width = w; height = h;
            return true;
        }

        // Whether this board is unshot, lit and not in an outage.
        public static bool BoardWhole(int i) =>
            i >= 0 && i < _boards.Count && !_wrecks.ContainsKey(i) && !_boardShown[i] && _boardOut[i] <= 0f;

        // The first Times Square screen material.
        public static Material ScreenLook
        {
            get
            {
                // Returns null before BuildMaterials has run or after ReleaseRuntimeObjects has
                // cleared the arrays.
                if (_screenMats == null || _screenMats.Length == 0) return null;
                return _screenMats[0];
            }
        }

        public static int GeneratedTickerCount => _tickers;
        public static int GeneratedLightPointCount => Points.Count;

        /// Light point i, position in source units.
        public static int EmitterCount => Points.Count;
        /// <summary>
        /// The index must be in 0..EmitterCount-1; the List indexer throws otherwise. Position is
        /// in source units, so divide by U for metres.
        /// </summary>
        public static void GetEmitter(int i, out Vector3 posSource, out Color colour, out bool timesSquare)
        {
            var p = Points[i];
            posSource = p.position; colour = p.colour; timesSquare = p.timesSquare;
        }

        /// Picks up the current lamp-night level.
        public void PullNight() => SetNight(SwingTimeOfDay.LampNight);

        // Sets the night level that drives light fade and material opacity.
        public void SetNight(float value)
        {
            // Clamps to 0..1. _night drives the light fade in LateUpdate. The static _opacityNight
            // copy lets the static ApplyMaterialOpacity read it, including when BuildMaterials
            // runs before any instance exists.
            _night = Mathf.Clamp01(value);
            _opacityNight = _night;
            ApplyMaterialOpacity();
        }

        /// <summary>
        /// Starts a new signage build under parent. It must run before ForBuilding or ForPolygon,
        /// which do nothing while _batches or _rng is null. next01 is the caller's generator, so
        /// board layout follows its sequence.
        /// </summary>
        public static void Begin(Transform parent, Func<float> next01, uint citySeed)
        {
            // Destroys the previous build's meshes, materials and textures first. BuildMaterials
            // below adds its new objects to the same RuntimeObjects list.
            ReleaseRuntimeObjects();
            _root = new GameObject("Signage~nomerge").transform;
            _root.SetParent(parent, false);
            // Layout draws come from the caller's stream. Ad swaps and texture detail use two
            // generators seeded from citySeed XORed with different constants, so they never
            // consume layout draws and stay repeatable per city.
            _rng = new SourceRandomProxy(next01);
            _adRng = new SourceSeededRandom(citySeed ^ 0x5CA1AB1Eu);
            _cosmeticRng = new CosmeticRandom(citySeed ^ 0x5349474Eu);
            _adClock = 1f; // fires on the first Update

            // Resets every per-board list together. They are parallel arrays indexed by board
            // number, and any left over would misalign with the new boards.
            _quads = _crowns = _screens = _tickers = 0;
            ClearSolids();
            Points.Clear(); _boards.Clear();
            _boardOut.Clear(); _boardShown.Clear(); _savedSpill.Clear();
            _boardLive.Clear(); _wrecks.Clear(); _spillGone.Clear(); _spillWas.Clear();
            // -1 never equals a board count, so the first grid query after the build calls Bucket.
            _gridN = -1;

            _meshes = new Mesh[TotalBatches];
            _colours = new Color32[TotalBatches][];
            _batches = new Batch[TotalBatches];
            // One empty Batch per material index; AddBoard and AddHardware append into them.
            for (int i = 0; i < _batches.Length; i++) _batches[i] = new Batch();

            BuildMaterials();
        }

        // ---------------------------------------------------------------
        // Building signage + street ticker belts.
        // ---------------------------------------------------------------

        public static void ForBuilding(float cx, float cz, float w, float d, float h, float roofTop)
        {
            // Does nothing before Begin or after Finish, because Finish sets _batches to null.
            if (_batches == null || _rng == null) return;
            if (InTimesSquare(cx, cz))
            {
                // Times Square: every face gets a street ticker and a stack of
                // boards and screens, and the roof gets a crown.
                for (int axis = 0; axis < 2; axis++)
                    for (int side = 0; side < 2; side++)
                    {
                        // axis 0 handles the two faces on ±Z, which are w wide; axis 1 handles the
                        // ±X faces, which are d wide. face is +1 or -1 for the side.
                        bool onZ = axis == 0; int face = side == 0 ? 1 : -1;
                        float faceW = onZ ? w : d;
                        // Only faces wider than 70 source units get a street ticker.
                        if (faceW > 70f)
                        {
                            int tickerMaterial = TickerBase + _rng.Index(3);
                            float tickerInset = faceW * 0.9f, tickerHeight = 6.5f;
                            float tickerRotY = FaceRotation(onZ, face);
                            // The UV span is the face width over 120, so the scrolling ticker
                            // texture repeats once per 120 units. A 240-wide face shows it twice.
                            float tickerUvSpan = faceW / 120f;
                            float tickerOffset = 0.8f;
                            // The ticker is centred on the face and stands tickerOffset out from
                            // the wall. The same offset is passed as mount, so the brackets span
                            // that gap.
                            float tickerX = onZ ? cx : cx + face * (w * 0.5f + tickerOffset);
                            float tickerZ = onZ ? cz + face * (d * 0.5f + tickerOffset) : cz;
                            // Hue -1 with recordLight false gives tickers no spill quad and no
                            // light point.
                            AddBoard(tickerMaterial, tickerInset, tickerHeight, tickerX, 13f, tickerZ, tickerRotY, tickerUvSpan, -1, true, false, tickerOffset);
                        }
                        // The vertical cursor starts 20–34 units up. Each piece sits on it, and
                        // the loop stops within 24 units of the roof or after 22 pieces.
                        float yCursor = _rng.Range(20f, 34f);
                        for (int piece = 0; yCursor < h - 24f && piece < 22; piece++)
                        {
                            // The draw order (hue, type roll, material rolls) is fixed. Reordering
                            // it changes every layout built from the same generator.
                            int hueIndex = _rng.Index(20);
                            float typeRoll = _rng.Next01();
                            int material;
                            // 45% of pieces are screens. Of the rest, 28% are crowns and the
                            // others small signs, which is about 15% and 40% overall.
                            if (_rng.Next01() < 0.45f) material = ScreenBase + hueIndex;
                            else material = _rng.Next01() < 0.28f ? CrownBase + hueIndex : SmallBase + hueIndex;
                            // typeRoll picks a size class: below 0.5 is wide (42–86% of the face),
                            // below 0.8 medium (30–50%), and otherwise narrow (18–32%). Heights
                            // follow at 223: landscape, near square, or tall.
                            float width = typeRoll < 0.5f ? faceW * _rng.Range(0.42f,0.86f) : typeRoll < 0.8f ? faceW * _rng.Range(0.30f,0.50f) : faceW * _rng.Range(0.18f,0.32f);
                            width = Mathf.Min(width, 132f);
                            float height = typeRoll < 0.5f ? width * _rng.Range(0.34f,0.58f) : typeRoll < 0.8f ? width * _rng.Range(0.72f,1.05f) : width * _rng.Range(1.25f,1.80f);
                            // halfRun is how far the centre may move sideways while keeping the
                            // board 4 units inside the face edges. Example: face 100, board 60
                            // gives 50 − 30 − 4 = 16, so the offset is in [-16, 16]. A board too
                            // wide gets 0 and is centred.
                            float halfRun = Mathf.Max(0f, faceW * 0.5f - width * 0.5f - 4f);
                            float sideOffset = _rng.Range(-halfRun, halfRun);
                            float boardX = onZ ? cx + sideOffset : cx + face * (w * 0.5f + 0.7f);
                            float boardZ = onZ ? cz + face * (d * 0.5f + 0.7f) : cz + sideOffset;
                            // Centring at cursor plus half the height puts the board's bottom edge
                            // on the cursor.
                            AddBoard(material, width, height, boardX, yCursor + height * 0.5f, boardZ,
                                FaceRotation(onZ, face), 1f, hueIndex, true, true, 0.7f);
                            // The next piece starts 3–14 units above this one's top.
                            yCursor += height + _rng.Range(3f, 14f);
                        }
                    }
                // Every Times Square building gets a roof crown. The return skips the height-gated
                // rules that ordinary buildings use.
                int crownHue = _rng.Index(20);
                AddCrown(cx, cz, w, d, roofTop, _rng.Next01() < 0.5f, _rng.Next01() < 0.5f ? 1 : -1, crownHue, true);
                return;
            }

            // Outside Times Square, only buildings taller than 240 units are considered, and half
            // of those get signage. Short-circuiting means the roll is drawn only for tall
            // buildings, which keeps the generator sequence tied to the city.
            if (h <= 240f || _rng.Next01() >= 0.50f) return;
            bool crownOnZ = _rng.Next01() < 0.5f; int crownFace = _rng.Next01() < 0.5f ? 1 : -1; int hue = _rng.Index(20);
            // Buildings above 360 get a roof crown. Those from 240 to 360 get a single small-sign
            // board (material index = hue) at 62% of the face width, capped at 86, with a 2:1
            // aspect and placed at 82–95% of the height.
            if (h > 360f) { AddCrown(cx, cz, w, d, roofTop, crownOnZ, crownFace, hue, false); return; }
            float wordWidth = Mathf.Min((crownOnZ ? w : d) * 0.62f, 86f), wordY = h * _rng.Range(0.82f,0.95f), wordOffset = 0.6f;
            float wordX = crownOnZ ? cx : cx + crownFace * (w * 0.5f + wordOffset), wordZ = crownOnZ ? cz + crownFace * (d * 0.5f + wordOffset) : cz;
            AddBoard(hue, wordWidth, wordWidth * 0.5f, wordX, wordY, wordZ, FaceRotation(crownOnZ, crownFace), 1f, hue, false, true, wordOffset);
        }

        /// <summary>
        /// Dresses an arbitrary footprint polygon. Each edge at least 20 units long gets a ticker,
        /// a stack of screens from street level, and possibly screens higher up. polygonWorld is in
        /// metres; heights are in source units.
        /// </summary>
        public static void ForPolygon(IReadOnlyList<Vector2> polygonWorld, float heightSource, float baseYSource)
        {
            if (_batches == null || _rng == null || polygonWorld == null || polygonWorld.Count < 3) return;
            int n = polygonWorld.Count;
            var points = new Vector2[n]; Vector2 centroid = Vector2.zero;
            // Footprint points are scaled from metres into source units, matching the rest of the
            // build.
            for (int i = 0; i < n; i++) { points[i] = polygonWorld[i] * U; centroid += points[i]; }  // source units
            // The centroid is a plain vertex average. It is used only to tell which side of each
            // edge is outside.
            centroid /= n;
            for (int edge = 0; edge < n; edge++)
            {
                Vector2 edgePointA = points[edge], edgePointB = points[(edge + 1) % n], edgeVector = edgePointB - edgePointA;
                float edgeLength = edgeVector.magnitude; if (edgeLength < 20f) continue;
                // (ey, -ex)/len is perpendicular to the edge; the test below flips it if it points
                // at the centroid. Example: edge (0,0)→(100,0) with centroid (50,50) gives normal
                // (0,-1); (50,0)−(50,50) = (0,-50) dots to +50, so it is kept.
                Vector2 edgeCentre = (edgePointA + edgePointB) * 0.5f; float outwardNormalX = edgeVector.y / edgeLength, outwardNormalZ = -edgeVector.x / edgeLength;
                if ((edgeCentre.x - centroid.x) * outwardNormalX + (edgeCentre.y - centroid.y) * outwardNormalZ < 0f)
                { outwardNormalX = -outwardNormalX; outwardNormalZ = -outwardNormalZ; }
                // Atan2(nx, nz) gives the angle whose (sin, cos) is the normal. That matches the
                // facing convention in AddBoard, so boards on diagonal edges face outward too.
                float normalAngle = Mathf.Atan2(outwardNormalX, outwardNormalZ);
                AddTicker(edgePointA, edgePointB, outwardNormalX, outwardNormalZ, normalAngle, baseYSource + 15f);
                // Splits the edge into round(length/95) windows, at least one. Example: a 300-unit
                // edge gives 3 windows of 100.
                int windows = Mathf.Max(1, Mathf.RoundToInt(edgeLength / 95f)); float windowLength = edgeLength / windows;
                for (int window = 0; window < windows; window++)
                {
                    float t = (window + 0.5f) / windows;
                    float faceCentreX = edgePointA.x + edgeVector.x * t, faceCentreZ = edgePointA.y + edgeVector.y * t;
                    // The street-level stack starts 20–30 units above the base and may reach
                    // min(building height − 30, 300).
                    float height = 20f + _rng.Range(0f, 10f), maxTop = Mathf.Min(heightSource - 30f, 300f);
                    // Up to 12 screens per window. Each is clipped to the room left, and the stack
                    // stops once a clipped screen would be shorter than 22.
                    for (int guard = 0; height < maxTop && guard++ < 12; )
                    {
                        int hue = _rng.Index(20);
                        float width = windowLength * _rng.Range(0.84f, 0.96f);
                        float h = Mathf.Min(width * _rng.Range(0.55f, 1.15f), maxTop - height);
                        if (h < 22f) break;
                        // Screens sit 1 unit out along the outward normal, which is also their
                        // mount depth.
                        AddBoard(ScreenBase + hue, width, h, faceCentreX + outwardNormalX, baseYSource + height + h * 0.5f,
                            faceCentreZ + outwardNormalZ, normalAngle, 1f, hue, true, true, 1f);
                        height += h + _rng.Range(2f,6f);
                    }
                    // Upper screens start at 320–380 and continue while below height − 40, each
                    // with a 65% chance. They are not clipped, and gaps are 40–120 units.
                    for (float top = 320f + _rng.Range(0f,60f); top < heightSource - 40f && _rng.Next01() < 0.65f; )
                    {
                        int hue = _rng.Index(20);
                        float width = windowLength * _rng.Range(0.7f,0.92f);
                        float h = width * _rng.Range(0.5f,0.9f);
                        AddBoard(ScreenBase + hue, width, h, faceCentreX + outwardNormalX, baseYSource + top + h * 0.5f,
                            faceCentreZ + outwardNormalZ, normalAngle, 1f, hue, true, true, 1f);
                        top += h + _rng.Range(40f,120f);
                    }
                }
            }
        }

        static void AddCrown(float cx, float cz, float w, float d, float roofTop, bool onZ,
            int face, int hue, bool timesSquare)
        {
            // A crown is 92% of the face width, capped at 160, and 34% as tall as it is long.
            // Example: w = 100 on Z gives 92 × 31.28, centred at roofTop + 15.64 + 2.5 and 0.9 out
            // from the wall.
            float length = Mathf.Min((onZ ? w : d) * 0.92f, 160f), height = length * 0.34f;
            float roofOffset = 2.5f, offset = 0.9f;
            float y = roofTop + height * 0.5f + roofOffset;
            float x = onZ ? cx : cx + face * (w * 0.5f + offset);
            float z = onZ ? cz + face * (d * 0.5f + offset) : cz;
            AddBoard(CrownBase + hue, length, height, x, y, z, FaceRotation(onZ, face), 1f, hue, timesSquare, true, offset);
        }

        static void AddTicker(Vector2 a, Vector2 b, float nx, float nz, float angle, float y)
        {
            // Runs the whole edge length; the quad is 98% of it, 7 units tall, 1.15 units out from
            // the wall.
            float width = Vector2.Distance(a, b);
            int hue = _rng.Index(3); // TickerColours.Length == 3

            // As in ForBuilding, the ticker texture repeats once per 120 units of length.
            float offset = 1.15f, spanMapping = width / 120f;
            float centreX = (a.x + b.x) * 0.5f + nx * offset, centreZ = (a.y + b.y) * 0.5f + nz * offset;
            AddBoard(TickerBase + hue, width * 0.98f, 7f, centreX, y, centreZ, angle, spanMapping, -1, true, false, offset);
        }

        /// <summary>
        /// Maps a face to rotY: +Z → 0, -Z → π, +X → π/2, -X → -π/2. The normal (sin, cos) then
        /// points away from the building.
        /// </summary>
        static float FaceRotation(bool onZ, int face) => onZ ? (face > 0 ? 0f : Mathf.PI)
                                                              : (face > 0 ? Mathf.PI/2 : -Mathf.PI/2);

        /// One board: its display quad, a larger spill quad in the hue's
        /// atlas cell (when it has a hue), its collision solid, its cabinet
        /// hardware and, if asked, a light point.
        static void AddBoard(int materialIndex, float width, float height, float cx,
            float cy, float cz, float rotY, float uvSpanX, int hue,
            bool timesSquare, bool recordLight, float mount)
        {
            // The batch is chosen by material index, so boards sharing a material share one mesh.
            Batch batch = _batches[materialIndex];
            int v0 = batch.vertices.Count;
            // (ux, uz) is the outward normal. (ex, ez) is half the width along the right axis
            // (cos, 0, -sin). Example: rotY = 0 gives ex = w/2, ez = 0, a quad along X facing +Z.
            float ux = Mathf.Sin(rotY), uz = Mathf.Cos(rotY);
            float ex = width * 0.5f * uz;
            float ez = -width * 0.5f * ux;
            float ey = height * 0.5f;

            // Corner order is bottom-left, bottom-right, top-right, top-left as seen from the
            // front. Lift, KillSpill and TickBlackout rely on the four vertices starting at
            // Board.v0 and in this order.
            batch.vertices.Add(new Vector3(cx - ex, cy - ey, cz - ez));
            batch.vertices.Add(new Vector3(cx + ex, cy - ey, cz + ez));
            batch.vertices.Add(new Vector3(cx + ex, cy + ey, cz + ez));
            batch.vertices.Add(new Vector3(cx - ex, cy + ey, cz - ez));
            // U runs 0..uvSpanX, so repeat-wrapped ticker textures tile along the board. Other
            // boards pass 1.
            batch.uvs.Add(new Vector2(0, 0));
            batch.uvs.Add(new Vector2(uvSpanX, 0));
            batch.uvs.Add(new Vector2(uvSpanX, 1));
            batch.uvs.Add(new Vector2(0, 1));
            batch.triangles.Add(v0); batch.triangles.Add(v0 + 1); batch.triangles.Add(v0 + 2);
            batch.triangles.Add(v0); batch.triangles.Add(v0 + 2); batch.triangles.Add(v0 + 3);

            // Spill: the same quad, 35% larger, in its own batch whose texture
            // is a soft glow around the board in the board's hue.
            int spillV0 = -1;
            // Only boards with a valid hue get a spill quad. spillV0 stays -1 otherwise, and the
            // spill code skips those boards.
            if (hue >= 0 && hue < Hues.Length)
            {
                Batch s = _batches[SpillBatch];
                int sv0 = s.vertices.Count;
                spillV0 = sv0;
                float hx = ex * SpillGrow, hz = ez * SpillGrow, hy = ey * SpillGrow;
                s.vertices.Add(new Vector3(cx - hx, cy - hy, cz - hz));
                s.vertices.Add(new Vector3(cx + hx, cy - hy, cz + hz));
                s.vertices.Add(new Vector3(cx + hx, cy + hy, cz + hz));
                s.vertices.Add(new Vector3(cx - hx, cy + hy, cz - hz));
                // Picks the hue's cell in the 20-cell spill atlas. Example: hue 5 maps U to
                // 0.25..0.30.
                float hu0 = hue / (float)HueCount, hu1 = (hue + 1f) / HueCount;
                s.uvs.Add(new Vector2(hu0, 0)); s.uvs.Add(new Vector2(hu1, 0));
                s.uvs.Add(new Vector2(hu1, 1)); s.uvs.Add(new Vector2(hu0, 1));
                s.triangles.Add(sv0); s.triangles.Add(sv0 + 1); s.triangles.Add(sv0 + 2);
                s.triangles.Add(sv0); s.triangles.Add(sv0 + 2); s.triangles.Add(sv0 + 3);
            }
            // Each board adds one collision solid and its cabinet boxes, whatever its type.
            RecordSolid(cx, cy, cz, width, height, rotY);
            AddHardware(width, height, cx, cy, cz, rotY, materialIndex, mount);

            // Board keeps centre and half in metres and width and height in source units. half
            // pads X and Z by 1.5 source units, so even an edge-on board has some thickness for
            // Bucket, Cross and InReach.
            _boards.Add(new Board
            {
                batch = materialIndex, v0 = v0, spillV0 = spillV0,
                centre = new Vector3(cx, cy, cz) / U,
                half = new Vector3(Mathf.Abs(ex) + 1.5f, ey, Mathf.Abs(ez) + 1.5f) / U,
                width = width, height = height, rotY = rotY, uvSpan = uvSpanX
            });
            // These lists are parallel to _boards and must gain one entry per board here: no
            // outage, not darkened, fully lit.
            _boardOut.Add(0); _boardShown.Add(false);
            _boardLive.Add(1f);
            _quads++;
            // Counts by material range, for the log in Finish.
            if (materialIndex >= TickerBase) _tickers++;
            else if (materialIndex >= ScreenBase) _screens++;
            else if (materialIndex >= CrownBase) _crowns++;

            // Light points are only for boards that ask for one and have a hue. The point stores
            // its board's index because Points and _boards are indexed differently.
            if (!recordLight || hue < 0) return;
            Color32 c = Hues[hue];
            Points.Add(new BoardPoint
            {
                position = new Vector3(cx, cy, cz),
                colour = new Color(c.r / 255f, c.g / 255f, c.b / 255f),
                timesSquare = timesSquare, board = _boards.Count - 1
            });
        }

        // Sign collision uses one closed, non-displaying mesh rather than
        // trying to make hundreds of display quads solid.
        static void BuildCollision()
        {
            // Does nothing without solids or a root.
            if (_solids.Count == 0 || _root == null) return;
            var vertices = new List<Vector3>(_solids.Count * 8);
            var triangles = new List<int>(_solids.Count * 36);
            for (int i = 0; i < _solids.Count; i++)
            {
                Solid b = _solids[i];
                int v0 = vertices.Count;
                // Solids are stored in source units. The collider sits under _root, which works in
                // metres, so the corners are divided by U.
                float minX = (b.x - b.hx) / U, maxX = (b.x + b.hx) / U;
                float minY = (b.y - b.hy) / U, maxY = (b.y + b.hy) / U;
                float minZ = (b.z - b.hz) / U, maxZ = (b.z + b.hz) / U;
                vertices.Add(new Vector3(minX, minY, minZ));
                vertices.Add(new Vector3(maxX, minY, minZ));
                vertices.Add(new Vector3(maxX, maxY, minZ));
                vertices.Add(new Vector3(minX, maxY, minZ));
                vertices.Add(new Vector3(minX, minY, maxZ));
                vertices.Add(new Vector3(maxX, minY, maxZ));
                vertices.Add(new Vector3(maxX, maxY, maxZ));
                vertices.Add(new Vector3(minX, maxY, maxZ));
                // The same 36 indices, offset by each box's first vertex, give 12 triangles per
                // box.
                foreach (int t in BoxTris) triangles.Add(v0 + t);
            }
            var mesh = new Mesh { name = "SignageCollision" };
            // 16-bit indices hold up to 65535 vertices, so larger meshes switch to 32-bit.
            mesh.indexFormat = vertices.Count > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            var go = new GameObject("SignageCollision"); go.transform.SetParent(_root, false);
            // A convex MeshCollider would hull every box into one shape, so this stays concave.
            // _collider is kept for IsBoards.
            var c = go.AddComponent<MeshCollider>(); c.sharedMesh = mesh; c.convex = false; _collider = c;
        }

        // ---------------------------------------------------------------
        // The cabinetry: rear panel, mounting brackets, crown header.
        // ---------------------------------------------------------------

        static void AddHardware(float width, float height, float cx, float cy, float cz,
            float rotY, int materialIndex, float mount)
        {
            // Bracket depth is the mount distance minus the slab thickness, at least 0.06.
            // Example: a Times Square board mounted at 0.7 gets 0.28; a polygon board at 1.0 gets
            // 0.58.
            float back = Mathf.Max(MinBracketDepth, mount - SignThickness), bracketThickness = BracketThick;
            Batch hw = _batches[HardwareBatch];

            float s = Mathf.Sin(rotY), c = Mathf.Cos(rotY);
            Vector3 right = new Vector3(c, 0, -s), up = Vector3.up, outward = new Vector3(s, 0, c);
            Vector3 centre = new Vector3(cx, cy, cz);
            float hx = width * 0.5f, hy = height * 0.5f;

            // The cabinet box is centred where RecordSolid puts the solid, with half-depth
            // CabinetDepth/2 = 0.18.
            Box(hw, centre - outward * (SignThickness * 0.5f + FaceGap * 0.5f),
                right, up, outward, hx, hy, CabinetDepth/2);

            // Boards wider than 60 get four brackets at ±72% of the half-width in two rows. Others
            // get two at ±55% in the upper row. Even i is on the left, and i < 2 is on top.
            int brackets = width > 60 ? 4 : 2;
            float bx = hx * (brackets == 4 ? 0.72f : 0.55f), by = hy * 0.55f;
            for (int i = 0; i < brackets; i++)
            {
                float xo = i % 2 == 0 ? -bx : bx;
                float yo = brackets == 2 || i < 2 ? by : -by;
                float bd = back;
                // Each bracket starts behind the slab and reaches back toward the wall by its
                // depth.
                Vector3 bc = centre + right * xo + up * yo - outward * (SignThickness + bd * 0.5f);
                Box(hw, bc, right, up, outward, bracketThickness, bracketThickness, bd * 0.5f);
            }

            // Crowns and wider boards get a header bar along the top edge.
            if (materialIndex >= CrownBase && width > 40f)
            {
                // The header bar sits 0.5 above the top edge and slightly forward of the face. It
                // is 94% of the board's width.
                float height_ = 0.62f;
                Vector3 headerCentre = centre + up * (hy + 0.5f) + outward * (height_ * 0.5f - 0.06f);
                Box(hw, headerCentre, right, up, outward, hx * 0.94f, 0.18f, height_ * 0.5f);
            }
        }

        static void Box(Batch b, Vector3 centre, Vector3 right, Vector3 up, Vector3 outward,
            float hx, float hy, float hz)
        {
            // Each side of the box is its own four-vertex face with a flat normal, so the hardware
            // shades with hard edges.
            Face(b, centre + outward * hz, right, hx, up, hy, outward);
            Face(b, centre - outward * hz, up, hy, right, hx, -outward);
            Face(b, centre + right * hx, up, hy, outward, hz, right);
            Face(b, centre - right * hx, outward, hz, up, hy, -right);
            Face(b, centre + up * hy, outward, hz, right, hx, up);
            Face(b, centre - up * hy, right, hx, outward, hz, -up);
        }

        /// <summary>
        /// UVs are all zero because the hardware material is a plain colour.
        /// </summary>
        static void Face(Batch b, Vector3 centre, Vector3 u, float hu, Vector3 v, float hv, Vector3 n)
        {
            int v0 = b.vertices.Count;
            b.vertices.Add(centre - u * hu - v * hv);
            b.vertices.Add(centre + u * hu - v * hv);
            b.vertices.Add(centre + u * hu + v * hv);
            b.vertices.Add(centre - u * hu + v * hv);
            for (int i = 0; i < 4; i++) { b.normals.Add(n); b.uvs.Add(Vector2.zero); }
            b.triangles.Add(v0); b.triangles.Add(v0 + 1); b.triangles.Add(v0 + 2);
            b.triangles.Add(v0); b.triangles.Add(v0 + 2); b.triangles.Add(v0 + 3);
        }

        public static void Finish()
        {
            // Does nothing before Begin or after an earlier Finish.
            if (_batches == null || !_root) return;
            int meshes = 0;
            for (int m = 0; m < _batches.Length; m++)
            {
                Batch batch = _batches[m];
                if (batch.vertices.Count == 0) continue;
                meshes++;
                var vertices = new Vector3[batch.vertices.Count];
                // Batch vertices are in source units; the meshes live under _root in metres.
                for (int i = 0; i < vertices.Length; i++) vertices[i] = batch.vertices[i] / U;

                // Always 32-bit indices, because a batch can exceed 65535 vertices.
                var mesh = new Mesh { name = MaterialName(m) + " Batch", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                mesh.SetVertices(vertices);
                mesh.SetUVs(0, batch.uvs);
                mesh.SetTriangles(batch.triangles, 0, true);
                // Hardware is the only batch that casts and receives shadows, and the only one
                // whose normals are filled; the check below keeps a partial normal list from being
                // set.
                bool shadows = m == HardwareBatch;
                if (batch.normals.Count == vertices.Length) mesh.SetNormals(batch.normals);
                // Display batches get all-white vertex colours, kept in _colours so TickBlackout
                // can blacken one board's four vertices and resend the array. Hardware and spill
                // get none.
                if (!shadows && m != SpillBatch)
                {
                    var colours = new Color32[vertices.Length];
                    for (int i = 0; i < colours.Length; i++) colours[i] = new Color32(255,255,255,255);
                    mesh.SetColors(colours);
                    _colours[m] = colours;
                }
                mesh.RecalculateBounds();
                // UploadMeshData(true) frees the hardware mesh's CPU copy. Every other mesh stays
                // readable because Lift, KillSpill, MendBoards and TickBlackout read and rewrite
                // their vertices at runtime.
                mesh.UploadMeshData(shadows);
                _meshes[m] = mesh;
                RuntimeObjects.Add(mesh);

                var go = new GameObject(mesh.name, typeof(MeshFilter), typeof(MeshRenderer));
                go.transform.SetParent(_root, false);
                go.GetComponent<MeshFilter>().sharedMesh = mesh;
                var r = go.GetComponent<MeshRenderer>();
                r.sharedMaterial = _materials[m];
                r.shadowCastingMode = shadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = shadows;
                r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                r.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            }
            ApplyMaterialOpacity();
            BuildCollision();
            Built++;
            Debug.Log($"SWING SIGNAGE: {_quads} boards in {meshes} batches " +
                $"({_screens} screens, {_tickers} tickers, {_crowns} crowns), " +
                $"{Points.Count} neon light points, {_solids.Count} collision boxes.");
            // Dropping the batches ends the build, so later ForBuilding or ForPolygon calls return
            // at once.
            _batches = null;
        }

        // ---------------------------------------------------------------
        // Sign lights: a pool of point lights handed to the nearest boards.
        // ---------------------------------------------------------------

        [SerializeField, Range(2, 96)] int signLightCeiling = 44;
        /// <summary>
        /// Replaced in EnsurePool by the pool size actually allocated.
        /// </summary>
        int _signLights = 4;

        [Range(0f, 3f)] public float trim = 1f;
        [HideInInspector] public float signWatts = 0.6f;
        [Range(0.25f, 3f)] public float reach = 1f;  // scales the light range
        [Range(0f, 2f)] public float spillTrim = 0.1f; // alpha of the spill glow material
        /// <summary>
        /// The -1 sentinels differ from any valid setting, so the first LateUpdate applies spill
        /// alpha and range.
        /// </summary>
        float _spillApplied = -1f;
        float _reachApplied = -1f;

        void SolveFixture()
        {
            // Light range in source units is the rig's sign range times reach, with reach floored
            // at 0.05. Both intensity figures are derived for that range: one for ordinary boards,
            // one for Times Square.
            _rangeSource = SwingLightRig.Sign.RangeSource * Mathf.Max(0.05f, reach);
            _fullI = SwingLightRig.Sign.FullIntensityForRange(_rangeSource);
            _fullITs = SwingLightRig.SignTimesSquare.FullIntensityForRange(_rangeSource);
            _reachApplied = reach;
        }

        float _rangeSource, _fullI, _fullITs;

        /// <summary>
        /// Makes the overflow warning in LateUpdate fire only once.
        /// </summary>
        bool _warnedTheft;
        /// <summary>
        /// Scratch for LateUpdate: the light points nearest the reference, sorted by squared
        /// distance, at most one per slot.
        /// </summary>
        int[] _indices;
        float[] _distancesSq;

        // Each slot fades its old occupant out before the new one fades in.
        const float HandoffPerSecond = 4f;
        /// <summary>
        /// Per slot: which light point the light shows, and its 0..1 fade level during handoffs.
        /// </summary>
        float[] _heldLevel;
        int[] _heldIndex;
        Light[] _lights;

        Transform _player;
        float _night; // level currently applied; drives the light fade
        /// <summary>
        /// Light points in source units. They are cleared in Begin and filled by AddBoard.
        /// </summary>
        static readonly List<BoardPoint> Points = new List<BoardPoint>(4096);
        /// <summary>
        /// Every mesh, material and texture created here, destroyed together by
        /// ReleaseRuntimeObjects.
        /// </summary>
        static readonly List<Object> RuntimeObjects = new List<Object>(160);
        /// <summary>
        /// Parent of every generated object. Board centres and wreck data are in its local space,
        /// in metres.
        /// </summary>
        static Transform _root;
        static SourceRandomProxy _rng;
        static SourceSeededRandom _adRng;
        static CosmeticRandom _cosmeticRng;
        static Collider _collider;

        static readonly List<Board> _boards = new List<Board>(2048);
        /// <summary>
        /// Parallel to _boards. _boardOut holds the Time.time an outage ends (0 = none).
        /// _boardShown is true while TickBlackout has the board blackened.
        /// </summary>
        static readonly List<float> _boardLive = new List<float>(2048);  // fraction of a board's tiles lit (gates its spill)
        static readonly List<float> _boardOut = new List<float>(2048);
        static readonly List<bool> _boardShown = new List<bool>(2048);
        // Spill quads of boards that are dark right now, saved so they can be restored.
        static readonly Dictionary<int, Vector3[]> _savedSpill = new Dictionary<int, Vector3[]>();
        /// <summary>
        /// _materials is indexed like the batches; the per-kind arrays point at the same materials
        /// for opacity and animation.
        /// </summary>
        static Material[] _smallMats, _crownMats, _screenMats, _tickerMats, _materials;
        static Texture2D[] _screenTextures;
        /// <summary>
        /// CPU copies of each screen's pixels, so UpdateAdSwap can repaint without reading back
        /// from the GPU.
        /// </summary>
        static Color32[][] _screenPixels;

        // A shot board: its quad collapsed in the batch mesh and replaced by
        // its own writable mesh of tiles.
        static readonly Dictionary<int, Wreck> _wrecks = new Dictionary<int, Wreck>();

        /// <summary>
        /// Scratch for ShootAlong: entry distance and board index of each crossed box.
        /// </summary>
        static readonly List<(float, int)> _crossed = new List<(float, int)>(16);
        /// <summary>
        /// Grid cell key → boards whose padded box overlaps that cell. A board spanning several
        /// cells is filed in each.
        /// </summary>
        static readonly Dictionary<int, List<int>> _grid = new Dictionary<int, List<int>>();
        static int _gridN = -1;
        /// <summary>
        /// Per-board query stamps. A board filed in several cells is tested once per query because
        /// its stamp already equals the current _asked.
        /// </summary>
        static int[] _askedAt = new int[0];
        static int _asked;
        /// <summary>
        /// Ties in distance are broken by board index, so the sort order is deterministic.
        /// </summary>
        static readonly Comparison<(float, int)> NearestFirst = (x, y) =>
            x.Item1 != y.Item1 ? x.Item1.CompareTo(y.Item1) : x.Item2.CompareTo(y.Item2);

        // Spill quads taken out for good by damage, and what they were.
        static readonly HashSet<int> _spillGone = new HashSet<int>();
        static readonly Dictionary<int, Vector3[]> _spillWas = new Dictionary<int, Vector3[]>();

        /// <summary>
        /// Packs the low 16 bits of each cell coordinate. Negative cells work through masking (gx =
        /// -1 becomes 0xFFFF). Coordinates 65536 cells apart share a key.
        /// </summary>
        static int Key(int gx, int gz) => (gx & 0xFFFF) << 16 | (gz & 0xFFFF);

        /// <summary>
        /// Rebuilds the grid and the overall height range, and resets the stamps. Example: a board
        /// with centre x = 40 and half.x = 3 spans 36.75..43.25 after padding, which lies only in
        /// cell 1 (32..64 m).
        /// </summary>
        static void Bucket()
        {
            _grid.Clear();
            _gridN = _boards.Count;
            _askedAt = new int[_boards.Count];
            _asked = 0;
            _lowM = float.MaxValue; _highM = float.MinValue;
            for (int i = 0; i < _boards.Count; i++)
            {
                Board b = _boards[i];
                Vector3 lo = b.centre - b.half - Vector3.one * 0.25f;
                Vector3 hi = b.centre + b.half + Vector3.one * 0.25f;
                // The boards' lowest and highest padded extent lets queries reject points or rays
                // above or below every board.
                _lowM = Mathf.Min(_lowM, lo.y); _highM = Mathf.Max(_highM, hi.y);
                for (int gx = Mathf.FloorToInt(lo.x / GridM); gx <= Mathf.FloorToInt(hi.x / GridM); gx++)
                for (int gz = Mathf.FloorToInt(lo.z / GridM); gz <= Mathf.FloorToInt(hi.z / GridM); gz++)
                {
                    int k = Key(gx, gz);
                    if (!_grid.TryGetValue(k, out var cell)) _grid[k] = cell = new List<int>(8);
                    cell.Add(i);
                }
            }
        }

        // Ray/slab crossing against a board's box.
        static void Cross(int i, Vector3 a, Vector3 d, float len)
        {
            Board b = _boards[i];
            if (_wrecks.TryGetValue(i, out var pre) && pre.mounted <= 0) return; // already empty: ray passes through
            Vector3 lo = b.centre - b.half - Vector3.one * 0.25f;
            Vector3 hi = b.centre + b.half + Vector3.one * 0.25f;
            // Slab test along a unit direction, clamped to [0, len]. ent stays 0 when the ray
            // starts inside.
            float ent = 0f, ext = len;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = a[axis], dd = d[axis];
                // A ray parallel to an axis can only hit if its origin lies inside that slab.
                if (Mathf.Abs(dd) < 1e-6f) { if (o < lo[axis] || o > hi[axis]) return; }
                else
                {
                    float t1 = (lo[axis] - o) / dd, t2 = (hi[axis] - o) / dd;
                    if (t1 > t2) { (t1, t2) = (t2, t1); }
                    ent = Mathf.Max(ent, t1);
                    ext = Mathf.Min(ext, t2);
                    // Once the latest entry passes the earliest exit, the slabs do not overlap
                    // along the ray: a miss.
                    if (ent > ext) return;
                }
            }
            _crossed.Add((ent, i));
        }

        static Wreck Lift(int i)
        {
            // Returns the existing wreck or builds one. Every damage path goes through here, so
            // one board never has two wrecks.
            if (_wrecks.TryGetValue(i, out var w)) return w;
            Board b = _boards[i];
            // Returns null until Finish has built the board's batch mesh and the materials exist.
            if (_meshes == null || b.batch >= _meshes.Length || _meshes[b.batch] == null ||
                _materials == null || !_root) return null;
            float wM = b.width / U, hM = b.height / U;
            w = new Wreck
            {
                cols = Mathf.Clamp(Mathf.RoundToInt(wM / PanelMetres), 1, MaxCols),
                rows = Mathf.Clamp(Mathf.RoundToInt(hM / PanelMetres), 1, MaxRows)
            };
            w.cw = wM / w.cols; w.ch = hM / w.rows;
            w.centre = b.centre;
            w.right = new Vector3(Mathf.Cos(b.rotY), 0, -Mathf.Sin(b.rotY));
            w.normal = new Vector3(Mathf.Sin(b.rotY), 0, Mathf.Cos(b.rotY));
            int tiles = w.cols * w.rows;
            w.state = new byte[tiles]; w.cast = new byte[tiles];
            // Every tile starts mounted and lit.
            w.mounted = w.lit = tiles;
            w.verts = new Vector3[tiles * 4]; w.colours = new Color32[tiles * 4];
            var uvs = new Vector2[tiles * 4]; var tris = new int[tiles * 6];
            // bl is the board's bottom-left corner. Cells are row-major from the bottom, so cell =
            // row × cols + col.
            var bl = w.centre - w.right * (wM * 0.5f) - Vector3.up * (hM * 0.5f);
            for (int r = 0; r < w.rows; r++)
                for (int c = 0; c < w.cols; c++)
                {
                    int cell = r * w.cols + c, q = cell * 4, t = cell * 6;
                    float x0 = c * w.cw, x1 = x0 + w.cw, y0 = r * w.ch, y1 = y0 + w.ch;
                    w.verts[q]     = bl + w.right * x0 + Vector3.up * y0;
                    w.verts[q + 1] = bl + w.right * x1 + Vector3.up * y0;
                    w.verts[q + 2] = bl + w.right * x1 + Vector3.up * y1;
                    w.verts[q + 3] = bl + w.right * x0 + Vector3.up * y1;
                    // UVs repeat the board quad's own mapping, including uvSpan, so the tiled mesh
                    // looks the same as the quad it replaces.
                    uvs[q]     = new Vector2(x0 / wM * b.uvSpan, y0 / hM);
                    uvs[q + 1] = new Vector2(x1 / wM * b.uvSpan, y0 / hM);
                    uvs[q + 2] = new Vector2(x1 / wM * b.uvSpan, y1 / hM);
                    uvs[q + 3] = new Vector2(x0 / wM * b.uvSpan, y1 / hM);
                    for (int i2 = 0; i2 < 4; i2++) w.colours[q + i2] = White;
                    tris[t] = q; tris[t + 1] = q + 1; tris[t + 2] = q + 2;
                    tris[t + 3] = q; tris[t + 4] = q + 2; tris[t + 5] = q + 3;
                }
            w.mesh = new Mesh { name = $"Shot Board {i}" };
            w.mesh.vertices = w.verts; w.mesh.uv = uvs;
            w.mesh.colors32 = w.colours; w.mesh.triangles = tris;
            // MarkDynamic because tile vertices and colours are rewritten often.
            w.mesh.RecalculateBounds(); w.mesh.MarkDynamic();
            RuntimeObjects.Add(w.mesh);
            var go = new GameObject("Shot Board", typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(_root, false);
            go.GetComponent<MeshFilter>().sharedMesh = w.mesh;
            var rend = go.GetComponent<MeshRenderer>();
            rend.sharedMaterial = _materials[b.batch];
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            rend.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            rend.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            // Here and below, every write to a shared mesh is bracketed by
            // SwingReplay.NoteVerts(mesh, true) and NoteVerts(mesh, false).
            SwingReplay.NoteLaid(go);
            SwingReplay.NoteVerts(_meshes[b.batch], true);
            var bv = _meshes[b.batch].vertices;
            // Saves the quad's original corners in was for MendBoards. It then collapses all four
            // to the centre so the batch draws nothing there.
            if (b.v0 + 4 <= bv.Length)
            {
                w.was = new Vector3[4];
                System.Array.Copy(bv, b.v0, w.was, 0, 4);
                for (int i2 = 0; i2 < 4; i2++) bv[b.v0 + i2] = b.centre;   // collapsed; the wreck mesh stands in for it
                _meshes[b.batch].vertices = bv;
            }
            SwingReplay.NoteVerts(_meshes[b.batch], false);
            w.dark = _boardShown[i];
            if (w.dark)   // a wreck born on a dark board starts dark
            {
                for (int i2 = 0; i2 < w.colours.Length; i2++) w.colours[i2] = Black;
                w.mesh.colors32 = w.colours;
            }
            w.board = i; w.go = go; _wrecks[i] = w;
            return w;
        }

        // ---------------------------------------------------------------
        // Lasers.
        // ---------------------------------------------------------------

        public static void LaserNear(Vector3 lo, Vector3 hi, List<int> into)
        {
            // Clears the output first, so every early return leaves an empty list.
            into.Clear();
            if (_boards.Count == 0 || !_root) return;
            if (_gridN != _boards.Count) Bucket();
            // lo and hi are world points converted into root-local metres; their min and max give
            // the query box.
            Vector3 a = _root.InverseTransformPoint(lo), b = _root.InverseTransformPoint(hi);
            Vector3 min = Vector3.Min(a, b), max = Vector3.Max(a, b);
            if (max.y < _lowM || min.y > _highM) return;
            int x0 = Mathf.FloorToInt(min.x / GridM), x1 = Mathf.FloorToInt(max.x / GridM);
            int z0 = Mathf.FloorToInt(min.z / GridM), z1 = Mathf.FloorToInt(max.z / GridM);
            // Queries covering more than 36 grid cells return nothing. Example: 7 × 6 = 42 cells.
            if ((long)(x1 - x0 + 1) * (z1 - z0 + 1) > 36L) return;
            int stamp = ++_asked;
            for (int gx = x0; gx <= x1; gx++)
                for (int gz = z0; gz <= z1; gz++)
                    if (_grid.TryGetValue(Key(gx, gz), out var cell))
                        for (int k = 0; k < cell.Count; k++)
                        {
                            int i = cell[k];
                            if (_askedAt[i] == stamp) continue;
                            _askedAt[i] = stamp;
                            // Skips only wrecks with no mounted tiles; intact boards are always
                            // included.
                            if (!_wrecks.TryGetValue(i, out var w) || w.mounted > 0) into.Add(i);
                        }
        }

        /// <summary>
        /// Gives two world-space segments through the board's centre, each 90% of the height or
        /// width.
        /// </summary>
        public static bool LaserLines(int i, out Vector3 up0, out Vector3 up1, out Vector3 side0, out Vector3 side1)
        {
            up0 = up1 = side0 = side1 = Vector3.zero;
            if (i < 0 || i >= _boards.Count || !_root) return false;
            Board b = _boards[i];
            float wM = b.width / U, hM = b.height / U;
            Vector3 right = new Vector3(Mathf.Cos(b.rotY), 0f, -Mathf.Sin(b.rotY));
            up0 = _root.TransformPoint(b.centre - Vector3.up * (hM * 0.45f));
            up1 = _root.TransformPoint(b.centre + Vector3.up * (hM * 0.45f));
            side0 = _root.TransformPoint(b.centre - right * (wM * 0.45f));
            side1 = _root.TransformPoint(b.centre + right * (wM * 0.45f));
            return true;
        }

        public static bool LaserCut(int i, Vector3 at, Vector3 n, Vector3 along)
        {
            if (i < 0 || i >= _boards.Count) return false;
            // Lift builds a wreck if there is none, so a first cut also turns the board into
            // tiles.
            Wreck w = Lift(i);
            if (w == null || w.go == null || w.mounted <= 0 || !w.go.activeInHierarchy) return false;
            Board b = _boards[i];
            float wM = b.width / U, hM = b.height / U;
            // Mass for the cut halves scales with face area, clamped to 4..2500. Example: a 4 × 2
            // m board gives 144.
            float weight = Mathf.Clamp(wM * hM * 18f, 4f, 2500f);
            if (!SwingPlaneCut.Cut(w.go.transform, at, n, Vector3.zero, weight, SwingPlaneCut.Inside.Cabinet, -1f,
                    out GameObject half0, out GameObject half1)) return false;
            Material dead = DeadPanel();
            Vector3 push = new Vector3(Mathf.Sin(b.rotY), 0f, Mathf.Cos(b.rotY));
            if (_root) push = _root.TransformDirection(push);
            foreach (var half in new[] { half0, half1 })
            {
                // Renderers on the halves take the dead panel material, except those carrying a
                // SwingPlaneCut.Face component.
                foreach (var r in half.GetComponentsInChildren<MeshRenderer>())
                    if (r != null && r.GetComponent<SwingPlaneCut.Face>() == null) r.sharedMaterial = dead;
                var body = half.GetComponent<Rigidbody>();
                if (body != null)
                {
                    body.linearVelocity += push * 0.6f;
                    body.angularVelocity += Random.insideUnitSphere * 0.7f;
                }
                var debris = half.AddComponent<SwingDebris>();
                debris.stuff = SwingBreakable.Stuff.Metal;
                debris.lands = SwingDebris.Lands.Panel;
            }
            // The wreck is hidden; every tile is set Gone and live drops to 0, so the board's
            // light goes dark and its spill is removed for good.
            w.go.SetActive(false);
            foreach (var kv in w.cracks)
                if (kv.Value != null) { SwingReplay.Ghost(kv.Value); Object.Destroy(kv.Value); }
            w.cracks.Clear();
            for (int k = 0; k < w.state.Length; k++) w.state[k] = Gone;
            w.mounted = 0; w.lit = 0; w.stamp++;
            _boardLive[i] = 0f;
            KillSpill(i);
            SwingSfx.BulletImpact(at, SwingSfx.Surface.GlassSmall, 1f);
            Debug.Log($"[SWING] laser · cut a sign in two (board {i}, {wM:0.0} x {hM:0.0} m)");
            return true;
        }

        // ---------------------------------------------------------------
        // Shooting.
        // ---------------------------------------------------------------

        static bool Smash(int i, Vector3 from, Vector3 d, float reach, float force)
        {
            // Intersects the ray with the board's plane in root-local space, then maps the hit to
            // a tile.
            Board b = _boards[i];
            Vector3 right = new Vector3(Mathf.Cos(b.rotY), 0f, -Mathf.Sin(b.rotY));
            Vector3 normal = new Vector3(Mathf.Sin(b.rotY), 0f, Mathf.Cos(b.rotY));
            Vector3 origin = _root ? _root.InverseTransformPoint(from) : from;
            Vector3 dir = _root ? _root.InverseTransformDirection(d) : d;
            float facing = Vector3.Dot(dir, normal);
            // Nearly grazing rays (|cos| < 0.05) are ignored.
            if (Mathf.Abs(facing) < 0.05f) return false;
            float t = Vector3.Dot(b.centre - origin, normal) / facing;
            // t is the distance along the ray to the plane. Hits behind the origin or beyond
            // reach, with 0.02 of slack, do not count.
            if (t < -0.02f || t > reach + 0.02f) return false;
            Vector3 hit = origin + dir * t;
            float wM = b.width / U, hM = b.height / U;
            float px = Vector3.Dot(hit - b.centre, right);
            float py = hit.y - b.centre.y;
            // Allows 0.3 m beyond the edges, so shots near the rim still register.
            if (Mathf.Abs(px) > wM * 0.5f + 0.3f || Mathf.Abs(py) > hM * 0.5f + 0.3f) return false;
            Wreck w = Lift(i);
            if (w == null || w.mounted <= 0) return false;
            // Moves the origin to the bottom-left and clamps inside the face. Example: wM = 4 and
            // px = -2.2 gives -0.2, clamped to 0.
            px = Mathf.Clamp(px + wM * 0.5f, 0f, wM - 0.001f);
            py = Mathf.Clamp(py + hM * 0.5f, 0f, hM - 0.001f);
            int col = Mathf.Min(w.cols - 1, (int)(px / w.cw));
            int row = Mathf.Min(w.rows - 1, (int)(py / w.ch));
            int cell = row * w.cols + col;
            // Returning false on a gone tile lets ShootAlong try the next board along the ray.
            if (w.state[cell] == Gone) return false;
            float power = Mathf.Clamp(force, 0.4f, 4f);
            Vector3 at = ToWorld(hit);
            Vector3 outward = ToWorldDir(normal);
            Bounds tileBox = TileBounds(w, cell);
            bool fell = false, reorder = false;
            byte was = w.state[cell];
            // && binds tighter than ||: hanging tiles always fall, and dead tiles fall 60% of the
            // time. Otherwise a dead tile is set hanging and reorder is set, so Order draws it
            // last.
            if (was == Hang || was == Dead && Random.value < 0.6f)
                fell = Fall(w, cell, Fly(w, cell, px, py, 1.1f * power, 0.6f), true);
            else if (was == Dead) { Kill(w, cell, true); reorder = true; }
            else
            {
                // A lit, glitching or miscoloured tile hangs 22% of the time. Otherwise it dies
                // and gets a crack decal sized by the round.
                reorder = Random.value < 0.22f;
                Kill(w, cell, reorder);
                if (!reorder)
                    Crack(w, cell, at, power >= 1.25f ? SwingGlassCracks.Round.Rifle : SwingGlassCracks.Round.Pistol);
            }
            // A heavy round also takes out the neighbouring tile it leans toward.
            if (power >= 1.25f)
            {
                // fx and fy are the hit's offset from the tile's centre, in tiles (-0.5..0.5). The
                // larger one picks the neighbour. Example: fx 0.3, fy -0.1 picks the tile to the
                // right.
                float fx = px / w.cw - col - 0.5f, fy = py / w.ch - row - 0.5f;
                int nc = col, nr = row;
                if (Mathf.Abs(fx) >= Mathf.Abs(fy)) nc += fx >= 0f ? 1 : -1;
                else nr += fy >= 0f ? 1 : -1;
                if (nc >= 0 && nc < w.cols && nr >= 0 && nr < w.rows && IsLit(w.state[nr * w.cols + nc]))
                    Kill(w, nr * w.cols + nc, false);
            }
            // The fright ring is at least 0.42 m and at least 1.5 tiles across, clamped to the
            // grid.
            float ring = Mathf.Max(0.42f, Mathf.Max(w.cw, w.ch) * 1.5f);
            int c0 = Mathf.Max(0, (int)((px - ring) / w.cw));
            int c1 = Mathf.Min(w.cols - 1, (int)((px + ring) / w.cw));
            int r0 = Mathf.Max(0, (int)((py - ring) / w.ch));
            int r1 = Mathf.Min(w.rows - 1, (int)((py + ring) / w.ch));
            for (int r = r0; r <= r1; r++)
                for (int c = c0; c <= c1; c++)
                {
                    int k = r * w.cols + c;
                    // Each lit tile inside the ring glitches with a 55% chance. It ends dead 22%
                    // of the time, miscoloured 16%, and otherwise lit again.
                    if (k == cell || w.state[k] != Lit) continue;
                    float dx = (c + 0.5f) * w.cw - px, dy = (r + 0.5f) * w.ch - py;
                    if (dx * dx + dy * dy <= ring * ring && Random.value < 0.55f)
                        Fright(w, k, 0.4f, 2.6f, 0.22f, 0.16f, false);
                }
            Commit(w, reorder);
            Vector3 spray = (outward * 0.8f + Vector3.down * 0.2f).normalized;
            // A fallen tile throws shards from its whole box; otherwise a small chip a
            // quarter-tile across.
            if (fell)
            {
                SwingGlassShards.Break(tileBox, at, spray, 0.17f);
                SwingSfx.BulletImpact(at, SwingSfx.Surface.Glass, 1f);
            }
            else
            {
                Vector3 across = ToWorldDir(right) * (Mathf.Min(w.cw, w.ch) * 0.25f);
                Vector3 upward = Vector3.up * (Mathf.Min(w.cw, w.ch) * 0.25f);
                Vector3 depth = outward * 0.01f;
                var chip = new Bounds(at, Vector3.zero);
                for (int k = 0; k < 8; k++)
                    chip.Encapsulate(at + ((k & 1) == 0 ? -across : across) + ((k & 2) == 0 ? -upward : upward) + ((k & 4) == 0 ? -depth : depth));
                SwingGlassShards.Break(chip, at, spray, 0.08f);
                SwingSfx.BulletImpact(at, SwingSfx.Surface.GlassSmall, 1f);
            }
            if (SwingBulletMark.Instance != null)
                for (int k = 0; k < 2; k++)
                    SwingBulletMark.Instance.SpawnSpark(at + Random.insideUnitSphere * 0.12f, outward);
            return true;
        }

        /// <summary>
        /// Glitching and miscoloured tiles still count as lit; Dead, Gone and Hang do not.
        /// Wreck.lit follows this rule.
        /// </summary>
        static bool IsLit(byte s) => s == Lit || s == Glitch || s == Wrong;

        // Token bucket for falling panel pieces.
        static bool TakePiece()
        {
            // Refills at PiecesPerSecond up to PieceBurst, one token per falling piece. Example:
            // 10 tokens and 0.5 s idle gives 22.
            float now = Time.time;
            _pieceTokens = Mathf.Min(PieceBurst, _pieceTokens + Mathf.Max(0f, now - _pieceAt) * PiecesPerSecond);
            _pieceAt = now;
            if (_pieceTokens < 1f) return false;
            _pieceTokens--;
            return true;
        }

        static Material DeadPanel()
        {
            // Built once on first use, and released with the other runtime objects.
            if (_deadPanel != null) return _deadPanel;
            var shader = Shader.Find("Standard");
            if (shader == null) shader = Shader.Find("Diffuse");
            _deadPanel = new Material(shader) { name = "Dead Sign Panel", color = new Color(0.035f, 0.04f, 0.05f) };
            if (_deadPanel.HasProperty("_Glossiness")) _deadPanel.SetFloat("_Glossiness", 0.82f);
            RuntimeObjects.Add(_deadPanel);
            return _deadPanel;
        }

        /// <summary>
        /// Centre of tile (c, r) in root-local metres. Example: with 4 columns, c = 0 is 1.5 tile
        /// widths left of centre.
        /// </summary>
        static Vector3 TileMid(Wreck wk, int c, int r) =>
            wk.centre + wk.right * ((c + 0.5f - wk.cols * 0.5f) * wk.cw) + Vector3.up * ((r + 0.5f - wk.rows * 0.5f) * wk.ch);

        static Bounds TileBounds(Wreck wk, int cell)
        {
            var b = new Bounds(ToWorld(wk.verts[cell * 4]), Vector3.zero);
            for (int k = 1; k < 4; k++) b.Encapsulate(ToWorld(wk.verts[cell * 4 + k]));
            b.Expand(0.04f);
            return b;
        }

        static void Paint(Wreck wk, int cell, Color32 c)
        {
            for (int k = 0; k < 4; k++) wk.colours[cell * 4 + k] = c;
        }

        /// <summary>
        /// A dark board shows black; a miscoloured tile shows its cast, and the rest show white.
        /// </summary>
        static Color32 LitColour(Wreck wk, int cell)
        {
            if (wk.dark) return Black;
            return wk.state[cell] != Wrong ? White : Casts[wk.cast[cell] % Casts.Length];
        }

        static void Kill(Wreck wk, int cell, bool hang)
        {
            byte s = wk.state[cell];
            // Gone and hanging tiles are left alone, and a dead tile only changes when asked to
            // hang.
            if (s == Gone || s == Hang || (s == Dead && !hang)) return;
            if (IsLit(s)) wk.lit--;
            wk.state[cell] = hang ? Hang : Dead;
            Paint(wk, cell, Black);
            if (hang)
            {
                // A hanging tile loses its crack decal before it swings, so the decal does not
                // float where the tile was.
                Unpin(wk, cell);
                Dangle(wk, cell);
            }
            wk.stamp++;
        }

        // Swings a tile about one top corner so it hangs askew off the board.
        static void Dangle(Wreck wk, int cell)
        {
            // Pivots on the top-left (q+3) or top-right (q+2) corner. The rotation sign makes the
            // free side swing downward.
            int q = cell * 4;
            bool left = Random.value < 0.5f;
            Vector3 pivot = left ? wk.verts[q + 3] : wk.verts[q + 2];
            float angle = Random.Range(18f, 52f) * (left ? -1f : 1f) * Mathf.Deg2Rad;
            float cos = Mathf.Cos(angle), sin = Mathf.Sin(angle);
            for (int k = 0; k < 4; k++)
            {
                Vector3 o = wk.verts[q + k] - pivot;
                float x = Vector3.Dot(o, wk.right);
                float y = o.y;
                float rx = x * cos - y * sin;
                float ry = x * sin + y * cos;
                // Pushes each corner out along the normal in proportion to its distance from the
                // pivot, so the tile tilts away from the face.
                wk.verts[q + k] = pivot + wk.right * rx + Vector3.up * ry + wk.normal * (0.01f + 0.14f * Mathf.Sqrt(x * x + y * y));
            }
        }

        static bool Fall(Wreck wk, int cell, Vector3 v, bool always = false)
        {
            byte s = wk.state[cell];
            if (s == Gone) return false;
            // Without a token, and unless always is set, the tile only dies in place and false is
            // returned.
            if (!TakePiece() && !always)
            {
                Kill(wk, cell, false);
                return false;
            }
            if (IsLit(s)) wk.lit--;
            int q = cell * 4;
            Vector3 mid = (wk.verts[q] + wk.verts[q + 1] + wk.verts[q + 2] + wk.verts[q + 3]) * 0.25f;
            Vector3 across = wk.verts[q + 1] - wk.verts[q];
            Vector3 upward = wk.verts[q + 3] - wk.verts[q];
            Vector3 facing = Vector3.Cross(across, upward);
            // A degenerate tile shape would make LookRotation invalid, so the board's normal and
            // world up are used instead.
            if (facing.sqrMagnitude < 1e-10f || upward.sqrMagnitude < 1e-10f)
            {
                facing = wk.normal;
                upward = Vector3.up;
            }
            // The dropped piece is 96% of the tile, 3 cm thick, and 5 cm in front of the face.
            SwingBreakable.DropPiece("Sign Panel", ToWorld(mid + wk.normal * 0.05f),
                Quaternion.LookRotation(ToWorldDir(facing), ToWorldDir(upward)),
                new Vector3(wk.cw * 0.96f, wk.ch * 0.96f, 0.03f), DeadPanel(), SwingBreakable.Stuff.Stone,
                v, Random.insideUnitSphere * 5f, 0.25f);
            // Collapsing the four vertices to the centre hides the tile while keeping the vertex
            // count unchanged.
            for (int k = 0; k < 4; k++) wk.verts[q + k] = mid;
            Unpin(wk, cell);
            wk.state[cell] = Gone;
            wk.mounted--;
            wk.stamp++;
            return true;
        }

        static Vector3 Fly(Wreck wk, int cell, float px, float py, float outward, float spread)
        {
            int c = cell % wk.cols;
            int r = cell / wk.cols;
            float dx = (c + 0.5f) * wk.cw - px;
            float dy = (r + 0.5f) * wk.ch - py;
            float dist = Mathf.Sqrt(dx * dx + dy * dy);
            // The sideways push points away from the hit point within the board plane. The struck
            // tile itself (dist ≈ 0) gets none.
            Vector3 away = dist > 0.001f ? wk.right * (dx / dist) + Vector3.up * (dy / dist) : Vector3.zero;
            return ToWorldDir(wk.normal * (outward * Random.Range(0.6f, 1.3f)) + away * (spread * Random.Range(0.4f, 1.2f))
                + Vector3.up * (spread * Random.Range(0f, 0.6f)));
        }

        static void Crack(Wreck wk, int cell, Vector3 at, SwingGlassCracks.Round round)
        {
            // Only dead tiles get a crack: at most MaxCracks per board and one per tile.
            if (wk.go == null || wk.state[cell] != Dead || wk.cracks.Count >= MaxCracks || wk.cracks.ContainsKey(cell)) return;
            Vector3 mid = TileMid(wk, cell % wk.cols, cell / wk.cols) + wk.normal * 0.015f;
            Vector3 across = wk.right * (wk.cw * 0.5f);
            Vector3 upward = Vector3.up * (wk.ch * 0.5f);
            Vector3 depth = wk.normal * 0.01f;
            var box = new Bounds(ToWorld(mid), Vector3.zero);
            for (int k = 0; k < 8; k++)
                box.Encapsulate(ToWorld(mid + ((k & 1) == 0 ? -across : across) + ((k & 2) == 0 ? -upward : upward) + ((k & 4) == 0 ? -depth : depth)));
            // The crack's impact point is clamped onto the tile's box.
            var hole = SwingGlassCracks.Hole(wk.go.transform, box, ToWorldDir(wk.normal), box.ClosestPoint(at), round);
            if (hole != null) wk.cracks[cell] = hole;
        }

        static void Unpin(Wreck wk, int cell)
        {
            if (!wk.cracks.TryGetValue(cell, out var hole)) return;
            wk.cracks.Remove(cell);
            if (hole != null)
            {
                SwingReplay.Ghost(hole);
                Object.Destroy(hole);
            }
        }

        // Puts a lit tile into a glitch that resolves to dead, miscoloured or lit.
        static void Fright(Wreck wk, int cell, float lo, float hi, float dies, float wrong, bool loose)
        {
            // Only Lit tiles glitch. The four glitch lists are parallel and must gain one entry
            // each.
            if (wk.state[cell] != Lit) return;
            wk.state[cell] = Glitch;
            wk.glitchCell.Add(cell);
            wk.glitchUntil.Add(Time.time + Random.Range(lo, hi));
            float roll = Random.value;
            // One roll picks how the glitch ends: dead below dies, miscoloured below dies + wrong,
            // otherwise lit again.
            wk.glitchEnd.Add(roll < dies ? Dead : roll < dies + wrong ? Wrong : Lit);
            wk.glitchLoose.Add(loose);
            wk.stamp++;
        }

        static void Miscolour(Wreck wk, int cell)
        {
            if (wk.state[cell] != Lit) return;
            wk.state[cell] = Wrong;
            wk.cast[cell] = (byte)Random.Range(0, Casts.Length);
            Paint(wk, cell, LitColour(wk, cell));
            wk.stamp++;
        }

        static void Commit(Wreck wk, bool reorder)
        {
            if (wk.mesh == null) return;
            SwingReplay.NoteVerts(wk.mesh, true);
            wk.mesh.vertices = wk.verts;
            wk.mesh.colors32 = wk.colours;
            // Triangles are rebuilt only when a tile has started hanging, since only that changes
            // draw order.
            if (reorder) wk.mesh.triangles = Order(wk);
            SwingReplay.NoteVerts(wk.mesh, false);
            int i = wk.board;
            if (i < 0 || i >= _boardLive.Count) return;
            // The live fraction scales the board's light in LateUpdate. Below half, the spill goes
            // for good. Example: 19 of 40 lit is 0.475.
            _boardLive[i] = (float)wk.lit / wk.state.Length;
            if (_boardLive[i] < 0.5f) KillSpill(i);
        }

        // Hanging tiles are drawn last.
        static int[] Order(Wreck wk)
        {
            // Two passes write each cell exactly once, non-hanging first and hanging second, so
            // the array is always full.
            int n = wk.state.Length, k = 0;
            var tris = new int[n * 6];
            for (int pass = 0; pass < 2; pass++)
                for (int cell = 0; cell < n; cell++)
                {
                    if ((wk.state[cell] == Hang) != (pass == 1)) continue;
                    int q = cell * 4;
                    tris[k++] = q; tris[k++] = q + 1; tris[k++] = q + 2;
                    tris[k++] = q; tris[k++] = q + 2; tris[k++] = q + 3;
                }
            return tris;
        }

        // Damages the tiles around (px, py) on the board, in metres from its
        // bottom-left corner: inside the radius tiles fall, die or hang, and
        // around it they glitch or miscolour.
        static bool Patch(Wreck wk, float px, float py, float radius, float hard, int cap, float outward, float spread)
        {
            if (wk == null || wk.mounted <= 0) return false;
            // The core is at least 0.55 tile; the fringe extends it by max(1.2 tiles, 45% of
            // radius). Example: 0.5 m tiles and radius 1 give core 1 and edge 1.6.
            float tile = Mathf.Max(wk.cw, wk.ch);
            float core = Mathf.Max(radius, tile * 0.55f);
            float edge = core + Mathf.Max(tile * 1.2f, radius * 0.45f);
            int c0 = Mathf.Max(0, Mathf.FloorToInt((px - edge) / wk.cw));
            int c1 = Mathf.Min(wk.cols - 1, Mathf.FloorToInt((px + edge) / wk.cw));
            int r0 = Mathf.Max(0, Mathf.FloorToInt((py - edge) / wk.ch));
            int r1 = Mathf.Min(wk.rows - 1, Mathf.FloorToInt((py + edge) / wk.ch));
            if (c0 > c1 || r0 > r1) return false;
            _patch.Clear();
            for (int r = r0; r <= r1; r++)
                for (int c = c0; c <= c1; c++)
                {
                    float dx = (c + 0.5f) * wk.cw - px;
                    float dy = (r + 0.5f) * wk.ch - py;
                    // Jittering distances by ±15% roughens the damage outline.
                    float dist = Mathf.Sqrt(dx * dx + dy * dy) * Random.Range(0.85f, 1.15f);
                    if (dist <= edge) _patch.Add((dist, r * wk.cols + c));
                }
            if (_patch.Count == 0) return false;
            // Nearest first, so the cap of falling tiles goes to the centre.
            _patch.Sort(NearestTile);
            int fell = 0, touched = 0;
            bool reorder = false;
            Bounds fallen = default;
            for (int k = 0; k < _patch.Count; k++)
            {
                var (dist, cell) = _patch[k];
                byte s = wk.state[cell];
                if (s == Gone) continue;
                if (dist <= core)
                {
                    // k > 0 spares the nearest tile. Lit tiles in the core's outer 30% glitch 30%
                    // of the time.
                    if (k > 0 && dist > core * 0.7f && s == Lit && Random.value < 0.3f)
                    {
                        Fright(wk, cell, 0.5f, 5f, 0.45f, 0.3f, false);
                        touched++;
                    }
                    else if (fell < cap && Random.value < Mathf.Lerp(0.5f, 0.9f, hard))
                    {
                        Bounds box = TileBounds(wk, cell);
                        if (Fall(wk, cell, Fly(wk, cell, px, py, outward, spread), false))
                        {
                            if (fell++ == 0) fallen = box;
                            else fallen.Encapsulate(box);
                        }
                        touched++;
                    }
                    else
                    {
                        if (s == Dead || s == Hang) continue;
                        // Otherwise the tile dies or hangs (16%); dead tiles get a rifle crack 30%
                        // of the time.
                        bool hang = Random.value < 0.16f;
                        Kill(wk, cell, hang);
                        touched++;
                        reorder |= hang;
                        if (!hang && Random.value < 0.3f)
                            Crack(wk, cell, ToWorld(TileMid(wk, cell % wk.cols, cell / wk.cols)), SwingGlassCracks.Round.Rifle);
                    }
                }
                else if (s == Lit)
                {
                    float roll = Random.value;
                    // Fringe lit tiles glitch 62% of the time (loose 18% of rolls), miscolour 12%,
                    // and are otherwise left alone.
                    if (roll < 0.62f) { Fright(wk, cell, 0.6f, 5f, 0.3f, 0.3f, roll < 0.18f); touched++; }
                    else if (roll < 0.74f) { Miscolour(wk, cell); touched++; }
                }
            }
            if (touched == 0) return false;
            Commit(wk, reorder);
            float wM = wk.cw * wk.cols, hM = wk.ch * wk.rows;
            // Converts the bottom-left face point back to the world for effects.
            Vector3 at = ToWorld(wk.centre + wk.right * (px - wM * 0.5f) + Vector3.up * (py - hM * 0.5f));
            Vector3 normal = ToWorldDir(wk.normal);
            Vector3 right = ToWorldDir(wk.right);
            if (fell > 0)
            {
                SwingGlassShards.Break(fallen, at, (normal * 0.8f + Vector3.down * 0.2f).normalized, Mathf.Clamp01(fell / 6f));
                if (fell >= 4) SwingSfx.WindowShatter(at);
                else SwingSfx.BulletImpact(at, SwingSfx.Surface.Glass, 1f);
                if (fell >= 7) SwingSfx.Scene("debris_rain", at, Mathf.Clamp(0.5f + fell * 0.05f, 0.6f, 1.2f), 26f, 22000f);
            }
            else SwingSfx.BulletImpact(at, SwingSfx.Surface.GlassSmall, 1f);
            if (SwingBulletMark.Instance != null)
                for (int k = 0, sparks = 2 + Mathf.Min(4, fell); k < sparks; k++)
                    SwingBulletMark.Instance.SpawnSpark(at + (right * Random.Range(-1f, 1f) + Vector3.up * Random.Range(-1f, 1f)) * (core * 0.6f), normal);
            return true;
        }

        // Whether a board is big enough to break tile by tile.
        public static bool Tiled(int i) =>
            i >= 0 && i < _boards.Count && (_boards[i].width / U > TiledOver || _boards[i].height / U > TiledOver);

        // A laser swept from p0 to p1 as seen from e: knocks out the tiles its
        // line crosses on board i.
        public static bool LaserTiles(int i, Vector3 e, Vector3 p0, Vector3 p1, out Vector3 at)
        {
            at = Vector3.zero;
            if (i < 0 || i >= _boards.Count) return false;
            // An existing wreck must still be mounted and visible.
            _wrecks.TryGetValue(i, out var pre);
            if (pre != null && (pre.mounted <= 0 || pre.go == null || !pre.go.activeInHierarchy)) return false;
            Board b = _boards[i];
            float wM = b.width / U, hM = b.height / U;
            // Without a wreck the grid is computed as Lift would, so the cells collected map onto
            // the wreck made below.
            int cols = pre != null ? pre.cols : Mathf.Clamp(Mathf.RoundToInt(wM / PanelMetres), 1, MaxCols);
            int rows = pre != null ? pre.rows : Mathf.Clamp(Mathf.RoundToInt(hM / PanelMetres), 1, MaxRows);
            float cw = wM / cols, ch = hM / rows;
            Vector3 right = new Vector3(Mathf.Cos(b.rotY), 0f, -Mathf.Sin(b.rotY));
            Vector3 normal = new Vector3(Mathf.Sin(b.rotY), 0f, Mathf.Cos(b.rotY));
            Vector3 eye = _root ? _root.InverseTransformPoint(e) : e;
            Vector3 a0 = _root ? _root.InverseTransformPoint(p0) : p0;
            Vector3 a1 = _root ? _root.InverseTransformPoint(p1) : p1;
            // Samples the sweep every 0.2°, 1 to 64 steps. Example: 5° gives 25 steps.
            int steps = Mathf.Clamp(Mathf.CeilToInt(Vector3.Angle(a0 - eye, a1 - eye) / 0.2f), 1, 64);
            float plane = Vector3.Dot(b.centre - eye, normal);
            _line.Clear();
            _lineSeen.Clear();
            bool had = false;
            Vector2 last = Vector2.zero;
            for (int step = 0; step <= steps; step++)
            {
                Vector3 ray = Vector3.Lerp(a0, a1, (float)step / steps) - eye;
                float along = Vector3.Dot(ray, normal);
                // t scales the eye-to-sample ray. Only 0 < t ≤ 1 counts, so the plane must lie
                // between the eye and the swept point.
                float t = Mathf.Abs(along) > 1e-6f ? plane / along : -1f;
                // A miss resets had, so the segment does not bridge gaps in the sweep.
                if (t <= 0f || t > 1f) { had = false; continue; }
                Vector3 hit = eye + ray * t;
                // Face coordinates in metres from the bottom-left corner.
                var p = new Vector2(Vector3.Dot(hit - b.centre, right) + wM * 0.5f, hit.y - b.centre.y + hM * 0.5f);
                Walk(had ? last : p, p, wM, hM, cw, ch, cols, rows);
                last = p;
                had = true;
            }
            if (_line.Count == 0) return false;
            Wreck w = Lift(i);
            // The wreck's grid must match the one used to collect _line.
            if (w == null || w.mounted <= 0 || w.cols != cols || w.rows != rows) return false;
            int fell = 0, touched = 0;
            Bounds fallen = default;
            for (int k = 0; k < _line.Count; k++)
            {
                int cell = _line[k];
                byte s = w.state[cell];
                if (s == Gone) continue;
                // The first LaserCap tiles may fall. The rest die in place, and lit neighbours off
                // the line glitch 12% of the time.
                if (fell < LaserCap)
                {
                    Bounds box = TileBounds(w, cell);
                    Vector3 v = ToWorldDir(w.normal * Random.Range(0.3f, 1.1f) + w.right * Random.Range(-0.4f, 0.4f));
                    if (Fall(w, cell, v, false))
                    {
                        if (fell++ == 0) fallen = box;
                        else fallen.Encapsulate(box);
                        touched++;
                        continue;
                    }
                }
                if (IsLit(s)) Kill(w, cell, false);
                touched++;
                int col = cell % w.cols, row = cell / w.cols;
                for (int n = 0; n < 4; n++)
                {
                    int nc = col + (n == 0 ? 1 : n == 1 ? -1 : 0);
                    int nr = row + (n == 2 ? 1 : n == 3 ? -1 : 0);
                    if (nc < 0 || nc >= w.cols || nr < 0 || nr >= w.rows) continue;
                    int next = nr * w.cols + nc;
                    if (!_lineSeen.Contains(next) && w.state[next] == Lit && Random.value < 0.12f)
                        Fright(w, next, 0.3f, 2.2f, 0.3f, 0.25f, false);
                }
            }
            if (touched == 0) return false;
            Commit(w, false);
            // Effects centre on the middle cell of the line.
            int mid = _line[_line.Count / 2];
            at = ToWorld(TileMid(w, mid % w.cols, mid / w.cols));
            if (fell > 0)
                SwingGlassShards.Break(fallen, at, (ToWorldDir(w.normal) * 0.8f + Vector3.down * 0.2f).normalized, Mathf.Clamp01(fell / 8f));
            SwingSfx.BulletImpact(at, SwingSfx.Surface.GlassSmall, 0.8f);
            return true;
        }

        // Collects the tiles a segment on the board face passes through.
        static void Walk(Vector2 a, Vector2 b, float w, float h, float cw, float ch, int cols, int rows)
        {
            Vector2 d = b - a;
            float t0 = 0f, t1 = 1f;
            // Clips the segment to the face rectangle [0, w] × [0, h] with one Clip per edge.
            if (!Clip(-d.x, a.x, ref t0, ref t1) || !Clip(d.x, w - a.x, ref t0, ref t1) ||
                !Clip(-d.y, a.y, ref t0, ref t1) || !Clip(d.y, h - a.y, ref t0, ref t1)) return;
            Vector2 start = a + d * t0, end = a + d * t1;
            // Samples every 0.3 of the smaller tile size, up to 1024 steps. Example: a 3 m line on
            // 0.5 m tiles gives 20 steps.
            int steps = Mathf.Clamp(Mathf.CeilToInt(Vector2.Distance(start, end) / (Mathf.Min(cw, ch) * 0.3f)), 0, 1024);
            for (int k = 0; k <= steps; k++)
            {
                Vector2 p = steps != 0 ? Vector2.Lerp(start, end, (float)k / steps) : start;
                int col = Mathf.Clamp((int)(p.x / cw), 0, cols - 1);
                int cell = Mathf.Clamp((int)(p.y / ch), 0, rows - 1) * cols + col;
                // _lineSeen drops repeats, so _line keeps the cells in the order first crossed.
                if (_lineSeen.Add(cell)) _line.Add(cell);
            }
        }

        // Liang-Barsky clip step.
        static bool Clip(float p, float q, ref float t0, ref float t1)
        {
            // A segment parallel to this edge is kept only if it lies inside. Entering edges raise
            // t0, leaving edges lower t1.
            if (Mathf.Abs(p) < 1e-9f) return q >= 0f;
            float r = q / p;
            if (p < 0f)
            {
                if (r > t1) return false;
                if (r > t0) t0 = r;
            }
            else
            {
                if (r < t0) return false;
                if (r < t1) t1 = r;
            }
            return true;
        }

        /// <summary>
        /// True only for the single collision mesh made by BuildCollision.
        /// </summary>
        public static bool IsBoards(Collider c) => c != null && _collider != null && c == _collider;

        // A melee-style hit at a point on a board.
        public static bool Struck(Vector3 at, Vector3 into, float hard, float reach)
        {
            // Looks up the board face within 0.6 m in front of the point, allowing 0.3 m past its
            // edges.
            if (!SwingBreakable.Destruction || !FaceAt(at, into, 0.6f, 0.3f, 0.3f, out int i, out float px, out float py)) return false;
            Wreck w = Lift(i);
            // Ignores repeat hits on one board within 0.3 s.
            if (w == null || w.mounted <= 0 || Time.time - w.struckAt < 0.3f) return false;
            w.struckAt = Time.time;
            hard = Mathf.Clamp01(hard);
            // Example: reach 2, hard 0.5 gives radius 1.25 and cap round(3.5 × 2) = 7.
            float radius = Mathf.Clamp(reach * Mathf.Lerp(0.45f, 0.8f, hard), 0.3f, 3.5f);
            int cap = Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(1f, 6f, hard) * Mathf.Clamp(reach, 0.6f, 2.5f)), 1, 14);
            bool hit = Patch(w, px, py, radius, hard, cap, Mathf.Lerp(0.4f, 1.4f, hard), Mathf.Lerp(0.3f, 1.2f, hard));
            // Boards of six tiles or fewer also flicker out briefly.
            if (hit && w.state.Length <= 6) Out(i, Random.Range(0.25f, 0.7f));
            if (hit)
                Debug.Log($"[SWING] signs · struck: board {i} ({_boards[i].width / U:0.0} m across), {w.lit} of {w.state.Length} tiles lit");
            return hit;
        }

        // A vehicle driving into a board.
        public static bool Rammed(Vector3 mid, float halfHeight, float halfSize, float speed)
        {
            // Speeds under 3 m/s do nothing. A zero direction lets any facing match.
            if (!SwingBreakable.Destruction || speed < 3f) return false;
            if (!FaceAt(mid, Vector3.zero, halfSize + 0.6f, halfSize * 0.5f, Mathf.Max(0.2f, halfHeight - 0.15f),
                    out int i, out float px, out float py)) return false;
            Wreck w = Lift(i);
            if (w == null || w.mounted <= 0 || Time.time - w.struckAt < 0.3f) return false;
            w.struckAt = Time.time;
            // Hardness runs 0 at 3 m/s to 1 at 18 m/s. Example: 10.5 m/s gives 0.5.
            float hard = Mathf.InverseLerp(3f, 18f, speed);
            float radius = Mathf.Clamp(halfHeight * Mathf.Lerp(1.1f, 1.8f, hard), 0.7f, 3f);
            bool hit = Patch(w, px, py, radius, hard, Mathf.RoundToInt(Mathf.Lerp(4f, 12f, hard)),
                Mathf.Lerp(0.5f, 1.5f, hard), Mathf.Lerp(0.5f, 1.6f, hard));
            // Small boards go out for about 35 s.
            if (hit && w.state.Length <= 6) Out(i, 35f);
            if (hit)
                Debug.Log($"[SWING] signs · a car into board {i} at {speed:0.0} m/s: {w.lit} of {w.state.Length} tiles lit");
            return hit;
        }

        // The nearest mounted board whose face is within `off` of a point, and
        // where on the face (metres from its bottom-left corner) the point is.
        static bool FaceAt(Vector3 at, Vector3 into, float off, float xm, float ym, out int best, out float bpx, out float bpy)
        {
            best = -1;
            bpx = bpy = 0f;
            if (_boards.Count == 0 || !_root) return false;
            if (_gridN != _boards.Count) Bucket();
            Vector3 p = _root.InverseTransformPoint(at);
            // A near-zero into gives no direction test.
            Vector3 dir = into.sqrMagnitude > 1e-8f ? _root.InverseTransformDirection(into).normalized : Vector3.zero;
            if (p.y < _lowM - off - ym || p.y > _highM + off + ym) return false;
            // Search reach around the point, at least off + 1 m.
            float span = off + Mathf.Max(xm, 1f);
            int x0 = Mathf.FloorToInt((p.x - span) / GridM), x1 = Mathf.FloorToInt((p.x + span) / GridM);
            int z0 = Mathf.FloorToInt((p.z - span) / GridM), z1 = Mathf.FloorToInt((p.z + span) / GridM);
            int stamp = ++_asked;
            float bestGap = float.MaxValue;
            for (int gx = x0; gx <= x1; gx++)
                for (int gz = z0; gz <= z1; gz++)
                {
                    if (!_grid.TryGetValue(Key(gx, gz), out var cell)) continue;
                    for (int k = 0; k < cell.Count; k++)
                    {
                        int i = cell[k];
                        if (_askedAt[i] == stamp) continue;
                        _askedAt[i] = stamp;
                        if (_wrecks.TryGetValue(i, out var w) && w.mounted <= 0) continue;
                        Board b = _boards[i];
                        Vector3 right = new Vector3(Mathf.Cos(b.rotY), 0f, -Mathf.Sin(b.rotY));
                        Vector3 normal = new Vector3(Mathf.Sin(b.rotY), 0f, Mathf.Cos(b.rotY));
                        float gap = Vector3.Dot(p - b.centre, normal);
                        // The point must lie between 0.25 m behind the face and off in front of
                        // it.
                        if (gap < -0.25f || gap > off) continue;
                        // With a direction given, it must point into the face: dot < -0.15.
                        if (dir != Vector3.zero && Vector3.Dot(dir, normal) > -0.15f) continue;
                        float wM = b.width / U, hM = b.height / U;
                        float x = Vector3.Dot(p - b.centre, right);
                        float y = p.y - b.centre.y;
                        // Keeps the board whose plane is nearest.
                        if (Mathf.Abs(x) > wM * 0.5f + xm || Mathf.Abs(y) > hM * 0.5f + ym || Mathf.Abs(gap) >= bestGap) continue;
                        best = i;
                        bestGap = Mathf.Abs(gap);
                        bpx = Mathf.Clamp(x + wM * 0.5f, 0f, wM - 0.001f);
                        bpy = Mathf.Clamp(y + hM * 0.5f, 0f, hM - 0.001f);
                    }
                }
            return best >= 0;
        }

        // Whether the board is lit, not in an outage and mostly intact.
        public static bool BoardShowing(int i)
        {
            // Dark, in an outage, or out of range: not showing.
            if (i < 0 || i >= _boards.Count || _boardShown[i] || _boardOut[i] > 0f) return false;
            if (!_wrecks.TryGetValue(i, out var w)) return true;
            // A wreck counts only while visible with at least 40% of its tiles lit. Example: 10
            // tiles need 4.
            return w.go != null && w.go.activeInHierarchy && w.lit >= w.state.Length * 0.4f;
        }

        /// <summary>
        /// 0 means no wreck; otherwise 1 + stamp, which changes whenever tiles change.
        /// </summary>
        public static int TileStamp(int i) => _wrecks.TryGetValue(i, out var w) ? 1 + w.stamp : 0;

        public static void TileGrid(int i, out int cols, out int rows)
        {
            cols = rows = 1;
            if (i < 0 || i >= _boards.Count) return;
            if (_wrecks.TryGetValue(i, out var w))
            {
                cols = w.cols;
                rows = w.rows;
                return;
            }
            // Without a wreck, uses Lift's rounding to predict the grid.
            cols = Mathf.Clamp(Mathf.RoundToInt(_boards[i].width / U / PanelMetres), 1, MaxCols);
            rows = Mathf.Clamp(Mathf.RoundToInt(_boards[i].height / U / PanelMetres), 1, MaxRows);
        }

        public static bool TileShows(int i, int c, int r, out Color32 tint)
        {
            tint = White;
            // An unbroken board shows every tile white.
            if (!_wrecks.TryGetValue(i, out var w)) return true;
            if (c < 0 || c >= w.cols || r < 0 || r >= w.rows) return false;
            int cell = r * w.cols + c;
            byte s = w.state[cell];
            if (s == Wrong)
            {
                tint = Casts[w.cast[cell] % Casts.Length];
                return true;
            }
            // Out-of-range, dead, gone, hanging and glitching tiles report false.
            return s == Lit;
        }

        public SwingSignage() { }

        /// <summary>
        /// Twelve triangles over the eight corners in BuildCollision's order (0–3 at min Z, 4–7 at
        /// max Z).
        /// </summary>
        static readonly int[] BoxTris =
        {
            0,2,1, 0,3,2, 4,5,6, 4,6,7, 0,4,7, 0,7,3, 1,2,6, 1,6,5, 3,7,6, 3,6,2, 0,1,5, 0,5,4
        };

        sealed class Batch
        {
            public readonly List<Vector3> vertices = new List<Vector3>(64), normals = new List<Vector3>(64);
            public readonly List<Vector2> uvs = new List<Vector2>(64);
            public readonly List<int> triangles = new List<int>(96);
        }
        /// <summary>
        /// position is in source units.
        /// </summary>
        struct BoardPoint { public Vector3 position; public Color colour; public bool timesSquare; public int board; }
        struct Board { public int batch, v0, spillV0; public Vector3 centre, half; public float width,height,rotY,uvSpan; }

        public sealed class SourceRandomProxy
        {
            readonly Func<float> _next;
            public SourceRandomProxy(Func<float> next) { _next = next; }
            public float Next01() => _next();
            public float Range(float a, float b) => a + _next() * (b - a);
            /// <summary>
            /// The clamp keeps an input of exactly 1 in range. Example: count 20 and 0.999 give 19.
            /// </summary>
            public int Index(int count) => Mathf.Min(count - 1, (int)(_next() * count));
        }

        sealed class SourceSeededRandom
        {
            uint _state;
            public SourceSeededRandom(uint seed) { _state = seed; }
            /// <summary>
            /// Hashes the 32-bit state with shifts, XORs and multiplies; dividing by 2^32 gives [0,
            /// 1).
            /// </summary>
            public float Next01()
            {
                uint a = _state;
                a = (a ^ (a >> 15)) * (1u | a);
                a = (a + (a ^ (a >> 7)) * (61u | a)) ^ a;
                _state = a;
                return (float)((a ^ (a >> 14)) / 4294967296.0);
            }
        }

        /// <summary>
        /// A struct, so it is passed by ref to advance one shared state.
        /// </summary>
        struct CosmeticRandom
        {
            uint _state;
            /// <summary>
            /// A zero seed becomes 1, because this shift generator stays at zero forever from zero.
            /// </summary>
            public CosmeticRandom(uint seed) { _state = seed == 0u ? 1u : seed; }
            public float Next01()
            {
                uint a = _state;
                a ^= a << 13;
                a ^= a >> 17;
                a ^= a << 5;
                _state = a;
                // The low 24 bits over 2^24 give [0, 1).
                return (a & 0xFFFFFFu) / 16777216f;
            }
        }

        // A shot board: its own mesh of tiles built from the board's quad.
        sealed class Wreck
        {
            public Mesh mesh;
            public Vector3[] verts;        // write copy, 4 per cell
            public Color32[] colours;
            public int cols, rows, mounted, lit;   // lit = tiles still showing
            public byte[] state;           // per cell
            public byte[] cast;            // false colour per cell
            public Vector3 centre, right, normal;
            public float cw, ch;
            public bool dark;              // the board is currently dark
            public int board;
            public GameObject go;
            public Vector3[] was;          // original quad verts, restored on mend
            /// <summary>
            /// Next Time.time its glitches flicker.
            /// </summary>
            public float glitchTick;
            /// <summary>
            /// Bumped on each tile change; read by TileStamp.
            /// </summary>
            public int stamp;
            /// <summary>
            /// Parallel lists, one entry per glitching tile.
            /// </summary>
            public readonly List<int> glitchCell = new List<int>(8);
            public readonly List<float> glitchUntil = new List<float>(8);
            public readonly List<byte> glitchEnd = new List<byte>(8);
            public readonly List<bool> glitchLoose = new List<bool>(8);
            public readonly Dictionary<int, GameObject> cracks = new Dictionary<int, GameObject>();
            /// <summary>
            /// -9 keeps the first strike from being throttled.
            /// </summary>
            public float struckAt = -9f;
        }
        static Material _deadPanel;
        const float PanelMetres = 0.5f;   // tile size of a shot board

        static float _lowM, _highM; // overall vertical extent of the boards, metres

        /// <summary>
        /// Seven false colours, indexed by cast modulo the length.
        /// </summary>
        static readonly Color32[] Casts =
        {
            new Color32(255,40,40,255),  // red
            new Color32(40,255,70,255),  // green
            new Color32(60,90,255,255),  // blue
            new Color32(255,50,255,255), // magenta
            new Color32(40,255,255,255), // cyan
            new Color32(255,230,40,255), // yellow
            new Color32(95,95,95,255),   // gray
        };

        static readonly Color32 White = new Color32(255,255,255,255);
        static readonly Color32 Black = new Color32(0,0,0,255);
        static readonly Color32 Grey = new Color32(90,90,90,255);

        /// <summary>
        /// The bucket starts full.
        /// </summary>
        static float _pieceTokens = PieceBurst;
        static float _pieceAt;
        static readonly List<(float, int)> _patch = new List<(float, int)>(256);
        static readonly Comparison<(float, int)> NearestTile = (x, y) => x.Item1.CompareTo(y.Item1);
        static readonly List<int> _line = new List<int>(128);
        static readonly HashSet<int> _lineSeen = new HashSet<int>();

        // Tile states.
        const byte Lit = 0, Dead = 1, Gone = 2, Glitch = 3, Wrong = 4, Hang = 5;
        const float PieceBurst = 40f;        // falling-piece token cap
        const float PiecesPerSecond = 24f;   // falling-piece token refill
        const int MaxCracks = 18;            // crack overlays per board

        static Vector3 ToWorld(Vector3 local) => _root != null ? _root.TransformPoint(local) : local;
        static Vector3 ToWorldDir(Vector3 local) => _root != null ? _root.TransformDirection(local) : local;

        static void KillSpill(int i)
        {
            // Runs once per board. A dark board's spill is already collapsed, so the original is
            // taken from _savedSpill.
            if (!_spillGone.Add(i)) return;
            Board b = _boards[i];
            if (b.spillV0 < 0 || _meshes == null || _meshes[SpillBatch] == null) return;
            var sv = _meshes[SpillBatch].vertices;
            if (b.spillV0 + 4 > sv.Length) return;
            var was = new Vector3[4];
            if (_savedSpill.TryGetValue(i, out var saved)) System.Array.Copy(saved, was, 4);
            else System.Array.Copy(sv, b.spillV0, was, 0, 4);
            // _spillWas keeps the original for MendBoards.
            _spillWas[i] = was;
            for (int i2 = 0; i2 < 4; i2++) sv[b.spillV0 + i2] = b.centre;
            SwingReplay.NoteVerts(_meshes[SpillBatch], true); _meshes[SpillBatch].vertices = sv; SwingReplay.NoteVerts(_meshes[SpillBatch], false);
            _savedSpill.Remove(i);
        }

        /// One step of the glitching tiles: flicker until their time is up,
        /// then settle into the state they were rolled to end in.
        static void TickGlitches()
        {
            // Does nothing without wrecks; each wreck flickers at most every 0.07 s.
            if (_wrecks.Count == 0) return;
            float now = Time.time;
            foreach (var kv in _wrecks)
            {
                Wreck w = kv.Value;
                if (w.glitchCell.Count == 0 || now < w.glitchTick || w.mesh == null) continue;
                w.glitchTick = now + 0.07f;
                // Walks backward so RemoveAt keeps earlier indices valid.
                for (int g = w.glitchCell.Count - 1; g >= 0; g--)
                {
                    int cell = w.glitchCell[g];
                    bool over = now >= w.glitchUntil[g];
                    if (w.state[cell] != Glitch) over = true;   // changed by something else meanwhile
                    else if (over)
                    {
                        byte to = w.glitchEnd[g]; w.state[cell] = to;
                        // Only Dead lowers lit, since glitching tiles already counted as lit.
                        if (to == Dead) w.lit--;
                        else if (to == Wrong) w.cast[cell] = (byte)Random.Range(0, Casts.Length);
                        Paint(w, cell, to == Dead ? Black : LitColour(w, cell));
                        w.stamp++;
                    }
                    else
                    {
                        float r = Random.value;
                        // Dark boards stay black. Loose glitches flash black or grey less often
                        // than tight ones.
                        var c = w.dark ? Black
                            : (w.glitchLoose[g]
                                ? (r < 0.12f ? Black : r < 0.18f ? Grey : White)
                                : (r < 0.42f ? Black : r < 0.62f ? Grey :
                                   r < 0.78f ? Casts[Random.Range(0, Casts.Length)] : White));
                        Paint(w, cell, c);
                    }
                    if (over) { w.glitchCell.RemoveAt(g); w.glitchUntil.RemoveAt(g); w.glitchEnd.RemoveAt(g); w.glitchLoose.RemoveAt(g); }
                }
                SwingReplay.NoteVerts(w.mesh, true); w.mesh.colors32 = w.colours; SwingReplay.NoteVerts(w.mesh, false);
                // Same live and spill rule as Commit.
                if (w.board >= 0 && w.board < _boardLive.Count)
                {
                    _boardLive[w.board] = (float)w.lit / w.state.Length;
                    if (_boardLive[w.board] < 0.5f) KillSpill(w.board);
                }
            }
        }

        /// <summary>
        /// Only Lit and Wrong tiles repaint; glitching tiles pick up dark on their next tick.
        /// </summary>
        static void DarkenWreck(Wreck wk, bool dark)
        {
            if (wk.dark == dark) return;
            wk.dark = dark;
            for (int k = 0; k < wk.state.Length; k++)
                if (wk.state[k] == Lit || wk.state[k] == Wrong) Paint(wk, k, LitColour(wk, k));
            SwingReplay.NoteVerts(wk.mesh, true);
            wk.mesh.colors32 = wk.colours;
            SwingReplay.NoteVerts(wk.mesh, false);
        }

        // Mounted boards whose box is within reach of a point, with their distance.
        public static void InReach(Vector3 at, float reach, List<(int, float)> into)
        {
            float reachSq = reach * reach;
            for (int i = 0; i < _boards.Count; i++)
            {
                Board b = _boards[i];
                // Clamps to the padded box for the nearest point; 0 inside. at must be in the same
                // space as Board.centre.
                float dsq = (Vector3.Max(b.centre - b.half, Vector3.Min(b.centre + b.half, at)) - at).sqrMagnitude;
                if (dsq > reachSq) continue;
                if (_wrecks.TryGetValue(i, out var w) && w.mounted <= 0) continue;
                into.Add((i, Mathf.Sqrt(dsq)));
            }
        }

        // An explosion near board i: breaks tiles toward the blast and knocks
        // small boards out.
        public static void BlastOut(int i, Vector3 from, float k)
        {
            if (i < 0 || i >= _boards.Count || i >= _boardOut.Count) return;
            // Without destruction, the board only goes out.
            if (!SwingBreakable.Destruction) { Out(i, 35f); return; }
            Board b = _boards[i];
            Vector3 local = _root ? _root.InverseTransformPoint(from) : from;
            Vector3 right = new Vector3(Mathf.Cos(b.rotY), 0f, -Mathf.Sin(b.rotY));
            float wM = b.width / U, hM = b.height / U;
            // Projects the blast onto the face and clamps it inside.
            float px = Mathf.Clamp(Vector3.Dot(local - b.centre, right) + wM * 0.5f, 0f, wM - 0.001f);
            float py = Mathf.Clamp(local.y - b.centre.y + hM * 0.5f, 0f, hM - 0.001f);
            Wreck w = Lift(i);
            if (w != null && w.mounted > 0)
            {
                k = Mathf.Clamp01(k);
                // Example: k 0.5 gives radius 1.95 and cap 9.
                Patch(w, px, py, Mathf.Lerp(0.7f, 3.2f, k), k, Mathf.RoundToInt(Mathf.Lerp(3f, 14f, k)),
                    Mathf.Lerp(1.2f, 4f, k), Mathf.Lerp(0.8f, 2.5f, k));
            }
            // Small or unliftable boards go out for about 35 s.
            if (w == null || w.state.Length <= 6) Out(i, 35f);
        }

        public static void BlackoutBox(Vector3 centre, Vector3 half, float seconds)
        {
            for (int i = 0; i < _boards.Count; i++)
            {
                Vector3 d = _boards[i].centre - centre;
                // Strict containment test on board centres.
                if (Mathf.Abs(d.x) < half.x && Mathf.Abs(d.y) < half.y && Mathf.Abs(d.z) < half.z) Out(i, seconds);
            }
        }

        public static void LiftOutages()
        {
            // LitFactor treats 0 as lit, so the next TickBlackout relights.
            for (int i = 0; i < _boardOut.Count; i++) _boardOut[i] = 0f;
        }

        // Restores every shot board and its spill; returns how many were mended.
        public static int MendBoards()
        {
            int mended = 0;
            if (_meshes != null)
            {
                // Each batch's vertices are fetched once and written once below.
                Dictionary<int, Vector3[]> touched = null;
                foreach (var kv in _wrecks)
                {
                    int i = kv.Key;
                    Wreck w = kv.Value;
                    if (w == null || i < 0 || i >= _boards.Count) continue;
                    Board b = _boards[i];
                    if (w.was != null && b.batch >= 0 && b.batch < _meshes.Length && _meshes[b.batch] != null)
                    {
                        if (touched == null) touched = new Dictionary<int, Vector3[]>();
                        if (!touched.TryGetValue(b.batch, out var verts)) touched[b.batch] = verts = _meshes[b.batch].vertices;
                        if (b.v0 + 4 <= verts.Length) System.Array.Copy(w.was, 0, verts, b.v0, 4);
                    }
                    if (w.go != null) Object.Destroy(w.go);
                    if (w.mesh != null)
                    {
                        RuntimeObjects.Remove(w.mesh);
                        Object.Destroy(w.mesh);
                    }
                    if (i < _boardLive.Count) _boardLive[i] = 1f;
                    mended++;
                }
                if (touched != null)
                    foreach (var kv in touched) _meshes[kv.Key].vertices = kv.Value;
                if (_spillWas.Count > 0 && SpillBatch < _meshes.Length && _meshes[SpillBatch] != null)
                {
                    var sv = _meshes[SpillBatch].vertices;
                    foreach (var kv in _spillWas)
                    {
                        if (kv.Key < 0 || kv.Key >= _boards.Count) continue;
                        Board b = _boards[kv.Key];
                        if (b.spillV0 < 0 || b.spillV0 + 4 > sv.Length) continue;
                        // A board that is dark right now keeps its spill saved for when it lights again.
                        if (kv.Key < _boardShown.Count && _boardShown[kv.Key]) _savedSpill[kv.Key] = kv.Value;
                        else System.Array.Copy(kv.Value, 0, sv, b.spillV0, 4);
                    }
                    _meshes[SpillBatch].vertices = sv;
                }
            }
            // Clears all damage bookkeeping.
            _wrecks.Clear();
            _spillWas.Clear();
            _spillGone.Clear();
            if (mended > 0) Debug.Log($"[SWING] signs · {mended} shot board{(mended == 1 ? "" : "s")} whole again");
            return mended;
        }

        void Start()
        {
            _player = FindPlayer();
            PullNight();
            // Adds SwingTimesNews once.
            if (GetComponent<SwingTimesNews>() == null) gameObject.AddComponent<SwingTimesNews>();
        }
        void EnsurePool()
        {
            // Runs once, after light points exist.
            if (_lights != null || Points.Count == 0) return;
            SolveFixture();
            var sources = new List<Vector3>(Points.Count);
            for (int i = 0; i < Points.Count; i++) sources.Add(Points[i].position);
            int needed = SwingLightRig.RequiredSlots(sources, _rangeSource);
            int available = Mathf.Min(signLightCeiling, SwingRenderPath.LocalLightBudget);
            // Example: needed 60, ceiling 44, budget 32 gives 32.
            _signLights = Mathf.Clamp(needed, 2, Mathf.Max(2, available));
            Debug.Log($"[SWING] signs · {Points.Count} boards · range " +
                $"{_rangeSource / U:0.0} m · needs {needed} slots, running " +
                $"{_signLights}" + (needed > _signLights ? $" — CLAMPED by ceiling {available}; the hand-off crossfade " +
                    "still covers the swaps this causes" : " — no board is ever cut off inside its own range") +
                $" · intensity {_fullI * SwingTimeOfDay.LightLevel:0.000}" +
                $" / TS {_fullITs * SwingTimeOfDay.LightLevel:0.000} (constant)");
            _indices = new int[_signLights];
            _distancesSq = new float[_signLights];
            _heldLevel = new float[_signLights]; _heldIndex = new int[_signLights];
            _lights = new Light[_signLights];
            // -1 marks an empty slot.
            for (int i = 0; i < _signLights; i++) _heldIndex[i] = -1;
            for (int i = 0; i < _signLights; i++)
            {
                var go = new GameObject("SignLight" + i); go.transform.SetParent(transform, false);
                var l = go.AddComponent<Light>();
                l.type = LightType.Point; l.range = _rangeSource / U;
                l.shadows = LightShadows.None; l.intensity = 0f; l.enabled = false;
                _lights[i] = l;
            }
        }
        void Update()
        {
            UpdateTickers();
            UpdateAdSwap(Time.deltaTime);
        }

        static void UpdateTickers()
        {
            if (_tickerMats == null) return;
            float t = Time.time;
            for (int i = 0; i < _tickerMats.Length; i++)
                if (_tickerMats[i]) _tickerMats[i].mainTextureOffset = new Vector2(Mathf.Repeat(TickerSpeeds[i] * t, 1f), 0f);
        }

        // Every few seconds one Times Square screen is repainted with a new ad.
        static void UpdateAdSwap(float dt)
        {
            if (_screenTextures == null || _adRng == null) return;
            _adClock -= dt;
            if (_adClock > 0f) return;
            float wait = _adRng.Next01(), pick = _adRng.Next01(), tint = _adRng.Next01();
            // Next swap in 2.8–5.2 s; screen and hue are independent.
            _adClock = 2.8f + wait * 2.4f;
            int screen = Mathf.Min(HueCount - 1, (int)(pick * HueCount));
            int hue = Mathf.Min(HueCount - 1, (int)(tint * HueCount));
            PaintScreen(_screenTextures[screen], _screenPixels[screen], Hues[hue], ref _cosmeticRng);
            // Regenerates mips and keeps the texture readable.
            _screenTextures[screen].Apply(true, false);
        }

        public static bool ShootAlong(Vector3 a, Vector3 b, float seconds, float force = 1f)
        {
            Vector3 d = b - a; float len = d.magnitude;
            // d becomes a unit vector.
            if (len < 1e-3f) return false; d /= len;
            _crossed.Clear();
            if (_gridN != _boards.Count) Bucket();
            if (Mathf.Max(a.y, b.y) < _lowM || Mathf.Min(a.y, b.y) > _highM) return false;
            // Boards straddling cells are filed in each, so a stamp keeps any
            // board from being tested twice; a long ray falls back to the list.
            int x0 = Mathf.FloorToInt(Mathf.Min(a.x, b.x) / GridM), x1 = Mathf.FloorToInt(Mathf.Max(a.x, b.x) / GridM);
            int z0 = Mathf.FloorToInt(Mathf.Min(a.z, b.z) / GridM), z1 = Mathf.FloorToInt(Mathf.Max(a.z, b.z) / GridM);
            // Rays over 64 cells test every board.
            if ((long)(x1 - x0 + 1) * (z1 - z0 + 1) > 64L) { for (int i = 0; i < _boards.Count; i++) Cross(i, a, d, len); }
            else
            {
                int stamp = ++_asked;
                for (int gx = x0; gx <= x1; gx++)
                    for (int gz = z0; gz <= z1; gz++)
                        if (_grid.TryGetValue(Key(gx, gz), out var cell))
                            for (int k = 0; k < cell.Count; k++)
                            {
                                int i = cell[k];
                                if (_askedAt[i] != stamp) { _askedAt[i] = stamp; Cross(i, a, d, len); }
                            }
            }
            if (_crossed.Count == 0) return false;
            _crossed.Sort(NearestFirst);
            int hit = _crossed[0].Item2; float dist = _crossed[0].Item1;
            // With destruction, the first board Smash accepts is hit.
            if (SwingBreakable.Destruction)
            {
                // A shot that finds nothing to break on the nearest board
                // carries on to the next one along.
                hit = -1;
                foreach (var (dd, i) in _crossed)
                    if (Smash(i, a, d, len, force)) { hit = i; dist = dd; break; }
                if (hit < 0) return false;
                if (_wrecks.TryGetValue(hit, out var hw) && hw.state.Length <= 6)
                    Out(hit, Random.Range(0.25f, 0.7f));
            }
            else Out(hit, seconds);
            if (SwingBulletMark.Instance != null)
                SwingBulletMark.Instance.SpawnSpark(a + d * dist, -d);
            return true;
        }

        /// Puts board i into an outage for about `seconds`.
        static void Out(int i, float seconds)
        {
            // Jitters 0.8–1.25 and only extends. Example: 35 s gives 28–43.75 s.
            float until = Time.time + seconds * Random.Range(0.8f, 1.25f);
            if (until > _boardOut[i]) _boardOut[i] = until;
        }

        // 1 = lit, 0 = out; flickers during the last second of an outage.
        static float LitFactor(int i)
        {
            float o = _boardOut[i];
            if (o <= 0f) return 1f;
            float inFor = o - Time.time;
            // Clears an expired outage.
            if (inFor <= 0f) { _boardOut[i] = 0f; return 1f; }
            // Flickers in the last second.
            if (inFor < 1f) return Mathf.PerlinNoise(Time.time * 9f, i * 0.41f) > 0.55f ? 1f : 0f;
            return 0f;
        }

        /// Darkens boards in power cuts or outages (vertex colour black, spill
        /// collapsed) and relights them when it ends.
        static void TickBlackout()
        {
            if (_meshes == null) return;
            TickGlitches();
            bool[] sDirty = null; bool sHdr = false;
            Vector3[] sv = null;
            for (int i = 0; i < _boards.Count; i++)
            {
                // Dark under a power cut, or in an outage's off phase.
                bool dark = SwingJobPowerGrid.DarkAt(_boards[i].centre)
                    || (_boardOut[i] > 0f && LitFactor(i) < 0.5f);
                // Only changes are processed.
                if (dark == _boardShown[i]) continue;
                _boardShown[i] = dark;
                var b = _boards[i];
                if (_wrecks.TryGetValue(i, out var want)) DarkenWreck(want, dark);
                var cans = b.batch < _colours.Length ? _colours[b.batch] : null;
                if (cans != null && b.v0 + 4 <= cans.Length)
                {
                    var c = dark ? Black : White;
                    for (int i2 = 0; i2 < 4; i2++) cans[b.v0 + i2] = c;
                    if (sDirty == null) sDirty = new bool[_meshes.Length];
                    sDirty[b.batch] = true;
                }
                if (b.spillV0 >= 0 && _meshes[SpillBatch] != null)
                {
                    if (sv == null) sv = _meshes[SpillBatch].vertices;
                    // Permanently gone spills are left.
                    if (b.spillV0 + 4 <= sv.Length && !_spillGone.Contains(i))
                    {
                        if (dark)
                        {
                            // Saved once, so repeated toggles keep the original.
                            if (!_savedSpill.ContainsKey(i))
                            {
                                var s = new Vector3[4];
                                System.Array.Copy(sv, b.spillV0, s, 0, 4);
                                _savedSpill[i] = s;
                            }
                            for (int i2 = 0; i2 < 4; i2++) sv[b.spillV0 + i2] = b.centre;
                        }
                        else if (_savedSpill.TryGetValue(i, out var sv0))
                        {
                            System.Array.Copy(sv0, 0, sv, b.spillV0, 4);
                            _savedSpill.Remove(i);
                        }
                        sHdr = true;
                    }
                }
            }
            // Uploads each batch once.
            if (sDirty != null)
                for (int m = 0; m < sDirty.Length; m++)
                    if (sDirty[m] && _meshes[m] != null) { SwingReplay.NoteVerts(_meshes[m], true); _meshes[m].SetColors(_colours[m]); SwingReplay.NoteVerts(_meshes[m], false); }
            if (sHdr) { SwingReplay.NoteVerts(_meshes[SpillBatch], true); _meshes[SpillBatch].vertices = sv; SwingReplay.NoteVerts(_meshes[SpillBatch], false); }
        }

        /// Every frame: hand the light pool to the boards nearest the player.
        void LateUpdate()
        {
            EnsurePool();
            TickBlackout();
            if (_lights == null || Points.Count == 0) return;
            // Re-solves when reach changes.
            if (!Mathf.Approximately(_reachApplied, reach))
            {
                SolveFixture();
                for (int i = 0; i < _lights.Length; i++) _lights[i].range = _rangeSource / U;
            }

            if (!_player) _player = FindPlayer();
            Vector3 reference;
            // Reference in source units.
            if (_player) reference = SwingDetailFocus.Near(_player.position) * U;
            else { var cam = Camera.main; if (!cam) return; reference = cam.transform.position * U; }

            int slots = _lights.Length;
            float rangeSq = _rangeSource * _rangeSource;
            int found = 0;
            for (int si = 0; si < Points.Count; si++)
            {
                float dsq = (Points[si].position - reference).sqrMagnitude;
                if (dsq > rangeSq) continue;
                // Insertion sort into the nearest slots.
                if (found < slots)
                {
                    int j = found++;
                    while (j > 0 && _distancesSq[j - 1] > dsq) { _distancesSq[j] = _distancesSq[j - 1]; _indices[j] = _indices[j - 1]; j--; }
                    _distancesSq[j] = dsq; _indices[j] = si;
                }
                else if (dsq < _distancesSq[slots - 1])
                {
                    if (!_warnedTheft) { _warnedTheft = true;
                        Debug.LogWarning($"[SWING] signs · more than {slots} boards in range at once — pool clamped below " +
                            "what the block needs, so boards hand over on screen. Raise signLightCeiling."); }
                    int j = slots - 1;
                    while (j > 0 && _distancesSq[j - 1] > dsq) { _distancesSq[j] = _distancesSq[j - 1]; _indices[j] = _indices[j - 1]; j--; }
                    _distancesSq[j] = dsq; _indices[j] = si;
                }
            }

            if (!Mathf.Approximately(spillTrim, _spillApplied) && _materials != null && _materials.Length > SpillBatch && _materials[SpillBatch])
            { _spillApplied = spillTrim; _materials[SpillBatch].color = new Color(1f, 1f, 1f, spillTrim); }
            // Fades from 0.1 by day to 1 at night.
            float fade = 0.1f + 0.9f * _night;
            float level = SwingTimeOfDay.LightLevel * trim * fade;
            float step = Time.deltaTime * HandoffPerSecond;
            for (int i = 0; i < slots; i++)
            {
                Light l = _lights[i];
                int wanted = i < found ? _indices[i] : -1;
                if (wanted != _heldIndex[i]) // the target moved: the held one fades out, then the new one takes the slot
                {
                    _heldLevel[i] = Mathf.MoveTowards(_heldLevel[i], 0f, step);
                    // Switches once faded out.
                    if (_heldLevel[i] <= 0.0001f) _heldIndex[i] = wanted;
                }
                else _heldLevel[i] = Mathf.MoveTowards(_heldLevel[i], wanted >= 0 ? 1f : 0f, step);

                if (_heldIndex[i] < 0 || _heldLevel[i] <= 0.0001f) { if (l.enabled) l.enabled = false; continue; }
                BoardPoint p = Points[_heldIndex[i]];
                l.transform.position = p.position / U;
                l.color = p.colour;
                // Zero under a power cut; scaled by outage flicker and live share.
                l.intensity = (p.timesSquare ? _fullITs : _fullI) * level * _heldLevel[i]
                    * (SwingJobPowerGrid.DarkSource(p.position) ? 0f : 1f) // power cut
                    * (p.board >= 0 && p.board < _boardOut.Count && _boardOut[p.board] > 0f ? LitFactor(p.board) : 1f)   // outage
                    * (p.board >= 0 && p.board < _boardLive.Count ? _boardLive[p.board] : 1f);   // share of tiles still lit
                if (!l.enabled) l.enabled = true;
            }

        }

        static Transform FindPlayer()
        {
            var p = Object.FindAnyObjectByType<SwingPlayerMotor>();
            return p != null ? p.transform : null;
        }

        // ---------------------------------------------------------------
        // Materials and textures.
        // ---------------------------------------------------------------

        static void BuildMaterials()
        {
            _materials = new Material[TotalBatches];
            _smallMats = new Material[HueCount]; _crownMats = new Material[HueCount];
            _screenMats = new Material[HueCount];
            _tickerMats = new Material[3];
            _screenTextures = new Texture2D[HueCount];
            _screenPixels = new Color32[HueCount][];

            // Falls back through shaders.
            var shader = Shader.Find("Swing/Sign") ?? Shader.Find("Unlit/Transparent") ?? Shader.Find("Unlit/Texture") ?? Shader.Find("Unlit/Color");

            var hardware = new Material(Shader.Find("Standard") ?? shader) { name = "SignHardware" };
            hardware.color = new Color(0.13f, 0.135f, 0.15f);
            if (hardware.HasProperty("_Glossiness")) hardware.SetFloat("_Glossiness", 0.34f);
            if (hardware.HasProperty("_Metallic")) hardware.SetFloat("_Metallic", 0f);
            _materials[HardwareBatch] = hardware; RuntimeObjects.Add(hardware);

            for (int hue = 0; hue < HueCount; hue++)
            {
                // Fixed draw order; changing it alters every texture.
                var small = MakeSignTexture(Hues[hue], false, ref _cosmeticRng);
                var crown = MakeSignTexture(Hues[hue], true, ref _cosmeticRng);
                _screenPixels[hue] = new Color32[256 * 192];
                var screen = NewTexture(256, 192, $"Times Screen {hue}", TextureWrapMode.Clamp);
                PaintScreen(screen, _screenPixels[hue], Hues[hue], ref _cosmeticRng);
                screen.Apply(true, false);
                _screenTextures[hue] = screen;

                _smallMats[hue] = NewMaterial(shader, small, $"Sign {hue}");
                _crownMats[hue] = NewMaterial(shader, crown, $"Crown {hue}");
                _screenMats[hue] = NewMaterial(shader, screen, $"Times Screen {hue}");
                _materials[SmallBase + hue] = _smallMats[hue];
                _materials[CrownBase + hue] = _crownMats[hue];
                _materials[ScreenBase + hue] = _screenMats[hue];
            }
            for (int variant = 0; variant < 3; variant++)
            {
                var ticker = MakeTickerTexture(TickerColours[variant], ref _cosmeticRng);
                _tickerMats[variant] = NewMaterial(shader, ticker, $"Ticker {variant}");
                _materials[TickerBase + variant] = _tickerMats[variant];
            }
            BuildSpillMaterial();
            ApplyMaterialOpacity();
        }

        /// The spill material: one atlas with a 64 px cell per hue. Each cell
        /// is clear where the board itself sits (the inner 1/1.35) and fades
        /// out from the board's edge to the cell's edge.
        static void BuildSpillMaterial()
        {
            // 20 cells of 64 px: 1280 × 64.
            int W = SpillCell * 20; // atlas: 20 cells across, 1 down
            var px = new Color32[W * SpillCell];
            // core ≈ 0.748, flat ≈ 0.126 a side, fall ≈ 0.874.
            float core = 40f / (40f + 13.5f);          // the board's share of the spill quad
            float flat = (1f - core) * 0.5f;           // margin a side
            float fall = 1f - flat;
            for (int hue = 0; hue < HueCount; hue++)
            {
                var c = Hues[hue];
                for (int y = 0; y < SpillCell; y++)
                {
                    float v = (y + 0.5f) / SpillCell;
                    for (int x = 0; x < SpillCell; x++)
                    {
                        float ux = (x + 0.5f) / SpillCell;
                        float ox = ux < flat ? flat - ux : ux > fall ? ux - fall : 0f;
                        float oy = v < flat ? flat - v : v > fall ? v - fall : 0f;
                        float a;
                        if (ox == 0f && oy == 0f) a = 0f;
                        else
                        {
                            // (1 − o)² fades from the board edge. Example: half a margin gives
                            // 0.25.
                            float o = Mathf.Sqrt(ox * ox + oy * oy) / Mathf.Max(1e-4f, flat);
                            a = Mathf.Max(0f, 1f - o); a *= a;
                        }
                        px[y * W + hue * SpillCell + x] = new Color32(c.r, c.g, c.b, (byte)Mathf.RoundToInt(a * 255f));
                    }
                }
            }
            var tex = NewTexture(W, SpillCell, "Sign Spill", TextureWrapMode.Clamp);
            tex.SetPixels32(px); tex.Apply(true, false);
            var spill = new Material(Shader.Find("Swing/Additive") ?? Shader.Find("Sprites/Default")) { name = "SignSpill", mainTexture = tex };
            // Drawn double-sided.
            if (spill.HasProperty("_CullMode")) spill.SetFloat("_CullMode", 0f); // double-sided
            spill.color = new Color(1f, 1f, 1f, 1f);
            // Drawn after the boards in the transparent queue.
            spill.renderQueue = 3050;
            _materials[SpillBatch] = spill; RuntimeObjects.Add(spill);
        }

        static Material NewMaterial(Shader shader, Texture2D texture, string name)
        {
            // Transparent queue, backface culled.
            var m = new Material(shader) { name = name, mainTexture = texture, renderQueue = 3000 };
            if (m.HasProperty("_Color")) m.color = Color.white;
            if (m.HasProperty("_CullMode")) m.SetFloat("_CullMode", 2f);
            RuntimeObjects.Add(m);
            return m;
        }

        // Boards are more translucent by day and fully opaque at night.
        static void ApplyMaterialOpacity()
        {
            // Example: night 0.5 gives 0.8 and 0.9.
            SetOpacity(_smallMats, 0.6f + 0.4f * _opacityNight);
            SetOpacity(_crownMats, 0.6f + 0.4f * _opacityNight);
            SetOpacity(_screenMats, 0.8f + 0.2f * _opacityNight);
            SetOpacity(_tickerMats, 1f);
        }

        static void SetOpacity(Material[] materials, float alpha)
        {
            if (materials == null) return;
            foreach (var m in materials)
            {
                if (!m || !m.HasProperty("_Color")) continue;
                Color c = m.color;
                c.a = alpha;
                m.color = c;
            }
        }

        // A dark panel with a neon frame and rows of block "letters".
        static Texture2D MakeSignTexture(Color32 hue, bool big, ref CosmeticRandom random)
        {
            int w = big ? 512 : 256, h = big ? 192 : 128;
            var px = new Color32[w * h];
            FillAll(px, Hex32(0x07090F));
            StrokeRect(px, w, h, w * 0.035f, h * 0.07f, w * 0.93f, h * 0.86f, big ? 11 : 7, hue);
            int lines = big ? 2 : 1;
            for (int line = 0; line < lines; line++)
            {
                float cy = lines == 1 ? h * 0.5f : h * (0.34f + line * 0.33f);
                float x = w * 0.11f;
                while (x < w * 0.89f)
                {
                    float gw = w * (0.035f + random.Next01() * 0.075f);
                    float gh = h * (lines == 1 ? 0.26f + random.Next01() * 0.3f : 0.13f + random.Next01() * 0.12f);
                    // Stops before the right margin.
                    if (x + gw > w * 0.89f) break;
                    FillRect(px, w, h, x, cy - gh * 0.5f, gw, gh, hue);
                    x += gw + w * 0.028f + random.Next01() * w * 0.02f;
                }
            }
            var tex = NewTexture(w, h, big ? "Crown" : "Sign", TextureWrapMode.Clamp);
            tex.SetPixels32(px);
            // Non-readable after upload, unlike screens.
            tex.Apply(true, true);
            return tex;
        }

        // A gradient screen in the hue with a dark row of blocks and a white frame.
        static void PaintScreen(Texture2D texture, Color32[] pixels, Color32 hue, ref CosmeticRandom random)
        {
            // Top 115%, bottom 55% of the hue.
            var top = new Color32((byte)Mathf.Min(255, Mathf.FloorToInt(hue.r * 1.15f)),
                (byte)Mathf.Min(255, Mathf.FloorToInt(hue.g * 1.15f)),
                (byte)Mathf.Min(255, Mathf.FloorToInt(hue.b * 1.15f)), 255);
            var bottom = new Color32((byte)Mathf.FloorToInt(hue.r * 0.55f), (byte)Mathf.FloorToInt(hue.g * 0.55f),
                (byte)Mathf.FloorToInt(hue.b * 0.55f), 255);
            for (int y = 0; y < 192; y++)
            {
                Color32 c = Lerp32(top, bottom, y / 191f);
                // y = 0 writes the top texture row.
                int row = (191 - y) * 256;
                for (int x = 0; x < 256; x++) pixels[row + x] = c;
            }
            // 23.04 is 9% of 256, and 230.4 is 90%.
            float cursor = 23.04f;
            float mid = 192f * (0.3f + random.Next01() * 0.3f);
            var ink = new Color32(10, 12, 20, 255);
            while (cursor < 230.4f)
            {
                float w = 256f * (0.04f + random.Next01() * 0.09f);
                float h = 192f * (0.2f + random.Next01() * 0.42f);
                if (cursor + w > 235.52f) break;
                BlendRect(pixels, 256, 192, cursor, mid - h * 0.5f, w, h, ink, 0.82f);
                cursor += w + 7.68f + random.Next01() * 256f * 0.03f;
            }
            // White frame, 4 px at 85%.
            StrokeRectBlend(pixels, 256, 192, 2f, 2f, 252f, 188f, 4, new Color32(255, 255, 255, 255), 0.85f);
            texture.SetPixels32(pixels);
        }

        // A repeating strip of coloured blocks for the scrolling tickers.
        static Texture2D MakeTickerTexture(Color32 hue, ref CosmeticRandom random)
        {
            var px = new Color32[1024 * 64];
            FillAll(px, Hex32(0x04060B));
            float x = 8f;
            while (x < 964f)
            {
                float w = 14f + random.Next01() * 46f;
                // Blocks from 19.2 to 44.8 px.
                FillRect(px, 1024, 64, x, 19.2f, w, 25.6f, hue);
                x += w + (random.Next01() < 0.22f ? 36f : 12f);
            }
            var tex = NewTexture(1024, 64, "Ticker", TextureWrapMode.Repeat);
            tex.SetPixels32(px);
            tex.Apply(true, true);
            return tex;
        }

        static Texture2D NewTexture(int width, int height, string name, TextureWrapMode wrap)
        {
            // sRGB with mipmaps; not saved.
            var tex = new Texture2D(width, height, TextureFormat.RGBA32, true, false) { name = name };
            tex.wrapMode = wrap;
            tex.filterMode = FilterMode.Bilinear;
            tex.anisoLevel = 4;
            tex.hideFlags = HideFlags.DontSave;
            RuntimeObjects.Add(tex);
            return tex;
        }

        static void FillAll(Color32[] pixels, Color32 colour)
        {
            for (int i = 0; i < pixels.Length; i++) pixels[i] = colour;
        }

        // Rectangles are given top-down; rows are flipped into texture order.
        static void FillRect(Color32[] pixels, int width, int height, float x, float y, float w, float h, Color32 colour)
        {
            int x0 = Mathf.Clamp(Mathf.FloorToInt(x), 0, width);
            int x1 = Mathf.Clamp(Mathf.CeilToInt(x + w), 0, width);
            int y0 = Mathf.Clamp(Mathf.FloorToInt(y), 0, height);
            int y1 = Mathf.Clamp(Mathf.CeilToInt(y + h), 0, height);
            for (int row = y0; row < y1; row++)
            {
                // Flips to bottom-up texture rows.
                int start = (height - 1 - row) * width;
                for (int col = x0; col < x1; col++) pixels[start + col] = colour;
            }
        }

        static void BlendRect(Color32[] pixels, int width, int height, float x, float y, float w, float h, Color32 colour, float alpha)
        {
            int x0 = Mathf.Clamp(Mathf.FloorToInt(x), 0, width);
            int x1 = Mathf.Clamp(Mathf.CeilToInt(x + w), 0, width);
            int y0 = Mathf.Clamp(Mathf.FloorToInt(y), 0, height);
            int y1 = Mathf.Clamp(Mathf.CeilToInt(y + h), 0, height);
            for (int row = y0; row < y1; row++)
            {
                int start = (height - 1 - row) * width;
                for (int col = x0; col < x1; col++)
                {
                    int k = start + col;
                    pixels[k] = Blend32(pixels[k], colour, alpha);
                }
            }
        }

        static void StrokeRect(Color32[] pixels, int width, int height, float x, float y, float w, float h, int line, Color32 colour)
        {
            FillRect(pixels, width, height, x, y, w, line, colour);
            FillRect(pixels, width, height, x, y + h - line, w, line, colour);
            FillRect(pixels, width, height, x, y, line, h, colour);
            FillRect(pixels, width, height, x + w - line, y, line, h, colour);
        }

        static void StrokeRectBlend(Color32[] pixels, int width, int height, float x, float y, float w, float h, int line, Color32 colour, float alpha)
        {
            BlendRect(pixels, width, height, x, y, w, line, colour, alpha);
            BlendRect(pixels, width, height, x, y + h - line, w, line, colour, alpha);
            BlendRect(pixels, width, height, x, y, line, h, colour, alpha);
            BlendRect(pixels, width, height, x + w - line, y, line, h, colour, alpha);
        }

        static Color32 Blend32(Color32 under, Color32 over, float alpha) =>
            new Color32((byte)Mathf.RoundToInt(under.r + (over.r - under.r) * alpha),
                (byte)Mathf.RoundToInt(under.g + (over.g - under.g) * alpha),
                (byte)Mathf.RoundToInt(under.b + (over.b - under.b) * alpha), 255);

        static Color32 Lerp32(Color32 a, Color32 b, float t) =>
            new Color32((byte)Mathf.RoundToInt(Mathf.Lerp(a.r, b.r, t)),
                (byte)Mathf.RoundToInt(Mathf.Lerp(a.g, b.g, t)),
                (byte)Mathf.RoundToInt(Mathf.Lerp(a.b, b.b, t)), 255);

        static Color32 Hex32(int rgb) =>
            new Color32((byte)(rgb >> 16 & 255), (byte)(rgb >> 8 & 255), (byte)(rgb & 255), 255);

        static string MaterialName(int index)
        {
            // Spill and hardware are checked before TickerBase, since both are at least 60.
            if (index == SpillBatch) return "Sign Spill";
            if (index == HardwareBatch) return "Sign Hardware";
            if (index >= TickerBase) return "Ticker " + (index - TickerBase);
            if (index >= ScreenBase) return "Times Screen " + (index - ScreenBase);
            if (index >= CrownBase) return "Crown " + (index - CrownBase);
            return "Sign " + index;
        }

        static void ReleaseRuntimeObjects()
        {
            for (int i = RuntimeObjects.Count - 1; i >= 0; i--)
            {
                var o = RuntimeObjects[i];
                // Skips already-destroyed objects.
                if (o) Object.Destroy(o);
            }
            RuntimeObjects.Clear();
            // Nulled so animation stops.
            _tickerMats = null;
            _screenMats = null;
            _crownMats = null;
            _smallMats = null;
            _materials = null;
            _screenTextures = null;
            _screenPixels = null;
        }
    }
}
