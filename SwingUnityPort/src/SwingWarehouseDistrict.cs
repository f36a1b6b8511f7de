/*
 * Places and builds a brick warehouse, with a ground level and three upper floors, and a concrete
 * yard beside the quay, all from static state. Locate runs lazily on the first use of any public
 * accessor. It picks the shoreline notch farthest from the origin, takes its seaward direction,
 * sets the location 300 units inland of it, and caches the yard's axis-aligned world bounds. Begin
 * then builds the yard mesh, walls, floors, roof, lamps and bay markings under one rotated parent,
 * registering solid and floor boxes with SwingCityBoxes as it goes. RazorBay repeats Begin's
 * back-door test, so the position it reports matches the bay Begin marks out. Layout works in
 * unscaled units, which are divided by U only where they reach the scene.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The brick dockhouse that works the quay itself.
    ///
    /// Builds it off <see cref="SwingShoreline"/>, the quay's own outline, so the yard meets the
    /// water instead of running out over it.
    /// </summary>
    public static class SwingWarehouseDistrict
    {
        /// <summary>
        /// Every position and size here is in layout units and is divided by U where it meets a
        /// Transform, a mesh vertex or RazorBay's output. The yard log divides by U and U squared
        /// to report metres and square metres.
        /// </summary>
        private const float U = 6.76f;

        /// <summary>
        /// Footprint on local x (across) and local z (seaward). Wall centre lines sit at ±190 and
        /// ±230.
        /// </summary>
        private const float Width = 380f;
        private const float Depth = 460f;
        private const float FloorHeight = 70f;
        /// <summary>
        /// Storeys above the ground. The walls rise (3 + 1) * 70 + 14 = 294 units.
        /// </summary>
        private const int UpperFloors = 3;
        private const float WallThickness = 8f;
        private const float SlabThickness = 10f;
        private const float RoofThickness = 14f;

        /// <summary>
        /// Front strip left without upper slabs. After the walls, the floors are 460 - 170 - 16 =
        /// 274 deep, from local z -222 to 52.
        /// </summary>
        private const float ShaftDepth = 170f;

        /// <summary>
        /// Yard margin on every side, plus ApronFrontExtra more on the seaward front. Locate and
        /// Begin each derive the yard extent from these: back at local z -300, front at 440, half
        /// width 260.
        /// </summary>
        private const float ApronMargin = 70f;
        private const float ApronFrontExtra = 140f;

        /// <summary>
        /// The 100-unit limit in BackDoor keeps this 84-wide opening (edges at offset ±42) inside
        /// the 190 half width.
        /// </summary>
        private const float DoorW = 84f;
        private const float DoorH = 46f;

        /// <summary>
        /// The bay sits this far from the centre: towards the back wall (at -230) when there is a
        /// back door, otherwise towards the front.
        /// </summary>
        private const float BayFromMiddle = 160f;

        /// <summary>
        /// The yard is extruded to this height, and RazorBay never places Raze below it.
        /// </summary>
        public const float ApronTop = 1.2f;

        /// <summary>
        /// Counts completed calls to Begin.
        /// </summary>
        public static int Built { get; private set; }

        /// <summary>
        /// Every public accessor checks this first, so callers need no particular call order to get
        /// a located warehouse.
        /// </summary>
        private static bool _located;

        private static Vector3 _location;

        /// <summary>
        /// Axis-aligned world box around the rotated yard, in layout units, filled by Locate.
        /// </summary>
        private static float _boundsMinX, _boundsMaxX, _boundsMinZ, _boundsMaxZ;

        /// <summary>
        /// Ground-plane direction to the water, with y standing for world z. The building's local
        /// +z points along it. It stays down until a usable notch replaces it.
        /// </summary>
        private static Vector2 _seaward = Vector2.down;

        /// <summary>
        /// Finds how far, across the building's width, the line SwingRoads.CentreLine returns lies
        /// from the location. That offset is measured along world x when the seaward direction is
        /// mostly north–south, otherwise along world z, and is then rotated into local x. It
        /// reports a back door only when that local offset is under 100 units, so the opening stays
        /// inside the back wall.
        /// </summary>
        private static bool BackDoor(out float localX)
        {
            if (!_located) Locate();
            var northSouth = Mathf.Abs(_seaward.y) > Mathf.Abs(_seaward.x);
            var from = northSouth ? _location.x : _location.z;
            // Signed world distance from the location to the road line on the chosen axis. It is
            // placed on that axis alone before being taken into the building's frame.
            var landward = SwingRoads.CentreLine(northSouth, from) - from;
            localX = (Quaternion.Inverse(FacingRotation) * (northSouth ? new Vector3(landward, 0f, 0f) : new Vector3(0f, 0f, landward))).x;
            return Mathf.Abs(localX) < 100f;
        }

        /// <summary>
        /// Where to put Raze on an ordinary night in here: on the live floor, in front of
        /// the back door when the building has one, otherwise towards the front.
        /// </summary>
        public static void RazorBay(out Vector3 at, out Quaternion facing)
        {
            var backDoor = BackDoor(out var floorX);
            // The bay is local (door offset, -160) with a back door, or (0, 160) without one.
            // These are the same values Begin uses for the bay lines and lamp.
            var local = new Vector3(backDoor ? floorX : 0f, 0f, backDoor ? -BayFromMiddle : BayFromMiddle);
            var world = Location + (FacingRotation * local);
            // The height is the ground under the bay, floored at ApronTop. Only then is the point
            // divided by U into scene units.
            at = new Vector3(world.x, Mathf.Max(SwingCityBoxes.GroundHeightAt(world.x, world.z, 40f), ApronTop), world.z) / U;

            // Out through the back door when there is one.
            facing = backDoor
                ? Quaternion.LookRotation(new Vector3(-_seaward.x, 0f, -_seaward.y), Vector3.up)
                : FacingRotation;
        }

        /// <summary>
        /// Spotlight over the bay, set by Begin; null until Begin has run.
        /// </summary>
        public static Light RazorLight { get; private set; }

        /// <summary>
        /// Inclusive test against the cached yard bounds. Coordinates are in the same unscaled
        /// units as Location.
        /// </summary>
        public static bool IsWarehouseWorld(float xSource, float zSource)
        {
            if (!_located) Locate();
            return xSource >= _boundsMinX && xSource <= _boundsMaxX
                && zSource >= _boundsMinZ && zSource <= _boundsMaxZ;
        }

        public static void GetWorldBounds(out float minX, out float maxX, out float minZ, out float maxZ)
        {
            if (!_located) Locate();
            minX = _boundsMinX; maxX = _boundsMaxX; minZ = _boundsMinZ; maxZ = _boundsMaxZ;
        }

        /// <summary>
        /// Turns local +z onto the seaward direction with y up, so the front wall at +Depth/2 faces
        /// the water. For example, a seaward of (0, -1) gives a 180° turn about y.
        /// </summary>
        public static Quaternion FacingRotation
        {
            get
            {
                if (!_located) Locate();
                return Quaternion.LookRotation(new Vector3(_seaward.x, 0f, _seaward.y), Vector3.up);
            }
        }

        /// <summary>
        /// In unscaled units, with y left at 0. Begin looks up the street height separately.
        /// </summary>
        public static Vector3 Location
        {
            get
            {
                if (!_located) Locate();
                return _location;
            }
        }

        // Sits back from the farthest-out notch, facing out across the harbour. A notch
        // with a vector we cannot trust falls back to facing south.
        private static void Locate()
        {
            // Set before the work, so every later accessor reads the cached result instead of
            // recomputing it.
            _located = true;
            // Each notch is read as a pair: a ground-plane point (Item1) and a seaward vector
            // (Item2).
            var notches = SwingShoreline.Notches();

            if (notches.Count == 0)
            {
                // No outline to build off, so sit it at a fixed spot rather than throw a
                // NullReferenceException off an empty list.
                _location = new Vector3(0f, 0f, -700f);
                _seaward = Vector2.down;
            }
            else
            {
                // Keeps the notch whose point has the largest squared length, i.e. the one
                // farthest from the origin. With equal lengths the earlier notch wins, because the
                // comparison is strict.
                var longest = 0;
                var longestLength = -1f;
                for (var index = 0; index < notches.Count; index++)
                {
                    var length = notches[index].Item1.sqrMagnitude;
                    if (length > longestLength)
                    {
                        longestLength = length;
                        longest = index;
                    }
                }

                var notch = notches[longest].Item1;
                // A seaward vector with squared length at or under 0.001 is too short to normalise
                // reliably, so down is used.
                _seaward = notches[longest].Item2.sqrMagnitude > 0.001f
                    ? notches[longest].Item2.normalized
                    : Vector2.down;
                // Steps 300 units inland from the notch, against the seaward direction.
                var source = notch - _seaward * 300f;
                _location = new Vector3(source.x, 0f, source.y);
            }

            // The footprint of the whole yard, rotated into place and bounded on the axes.
            var rotation = Quaternion.LookRotation(new Vector3(_seaward.x, 0f, _seaward.y), Vector3.up);
            // Same extent Begin's yard uses: half width 190 + 70 = 260, back -230 - 70 = -300,
            // front 230 + 70 + 140 = 440.
            var halfWidth = (Width * 0.5f) + ApronMargin;
            var backSource = -(Depth * 0.5f) - ApronMargin;
            var frontSource = (Depth * 0.5f) + ApronMargin + ApronFrontExtra;
            var cornersX = new[] { -halfWidth, halfWidth, -halfWidth, halfWidth };
            var cornersZ = new[] { backSource, backSource, frontSource, frontSource };
            // Seeded at the extremes so the first corner sets every bound.
            _boundsMinX = _boundsMinZ = float.MaxValue;
            _boundsMaxX = _boundsMaxZ = float.MinValue;
            // Example: with seaward (0, -1) the corners turn 180°, giving x in [loc.x - 260, loc.x
            // + 260] and z in [loc.z - 440, loc.z + 300].
            for (var i = 0; i < 4; i++)
            {
                var world = _location + (rotation * new Vector3(cornersX[i], 0f, cornersZ[i]));
                if (world.x < _boundsMinX) _boundsMinX = world.x;
                if (world.x > _boundsMaxX) _boundsMaxX = world.x;
                if (world.z < _boundsMinZ) _boundsMinZ = world.z;
                if (world.z > _boundsMaxZ) _boundsMaxZ = world.z;
            }
        }

        /// <summary>
        /// Each material is created on first use through ??= and then reused by every part that
        /// asks for it.
        /// </summary>
        private static Material _wall, _trim, _slab, _roof, _glass, _sign, _apron;

        private static Material Wall => _wall ??= Std("WarehouseWall", 0x6B6F74, 0.82f, 0.35f);
        private static Material Trim => _trim ??= Std("WarehouseTrim", 0x8A3A1F, 0.55f, 0.2f);
        private static Material Slab => _slab ??= Std("WarehouseSlab", 0x4A4D51, 0.9f, 0.1f);
        private static Material Roof => _roof ??= Std("WarehouseRoof", 0x2E3134, 0.75f, 0.3f);
        private static Material Glass => _glass ??= Std("WarehouseGlass", 0x1A2230, 0.2f, 0.6f);
        private static Material Sign => _sign ??= Std("WarehouseSign", 0x1C1C1C, 0.6f, 0.15f, 0xFF8A1A, 0.9f);
        private static Material Apron => _apron ??= Concrete("WarehouseApron", 0x8F8B83, 2.6f);

        // The shared concrete finish through the triplanar shader where it exists.
        // Without the shader it falls back to a flat matte.
        private static Material Concrete(string name, int rgb, float metresPerTile)
        {
            // Shader.Find returns null when the shader is not available, which leads to the
            // Standard-based fallback.
            var triplanar = Shader.Find("Swing/Triplanar");
            if (triplanar == null) return Std(name, rgb, 0.94f, 0.05f);

            var material = new Material(triplanar) { name = name, color = Hex(rgb) };
            material.SetTexture("_MainTex", SwingApartment.FinishTexture("concrete"));

            var normal = SwingApartment.FinishNormal("concrete");
            // Without a normal map the bump scale is zeroed. With one, the material is registered
            // with SwingSurfaceGrain on its _BumpScale.
            if (normal != null)
            {
                material.SetTexture("_BumpMap", normal);
                SwingSurfaceGrain.Register(material, "_BumpScale", 1f);
            }
            else material.SetFloat("_BumpScale", 0f);

            // Passed through to the triplanar shader's _Tile property as given.
            material.SetFloat("_Tile", metresPerTile);
            material.SetFloat("_Glossiness", 0.08f);
            material.SetFloat("_Metallic", 0f);
            return material;
        }

        // Shared by every fitting, so a warehouse of them stays on the same materials.
        private static Material LampMetal => _lampMetal ??= Std("WarehouseLampMetal", 0x1B1C1E, 0.6f, 0.55f);
        private static Material LampBulb => _lampBulb ??= Std("WarehouseLampBulb", 0x3A2C10, 0.3f, 0.05f, 0xFFD9A0, 2.4f);
        private static Material _lampMetal, _lampBulb;

        /// <summary>
        /// Splits a packed 0xRRGGBB integer into its three bytes by shifting and masking, and
        /// scales each to 0–1.
        /// </summary>
        private static Color Hex(int rgb)
            => new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f);

        private static Material Std(string name, int rgb, float rough, float metal, int? emissiveRgb = null, float emissiveStrength = 1f)
        {
            // Standard takes smoothness, so roughness is inverted: a rough of 0.82 gives
            // _Glossiness 0.18.
            var material = new Material(Shader.Find("Standard")) { name = name, color = Hex(rgb) };
            material.SetFloat("_Glossiness", 1f - rough);
            material.SetFloat("_Metallic", metal);
            if (emissiveRgb.HasValue)
            {
                material.EnableKeyword("_EMISSION");
                // The emission colour is scaled past 1 for strengths above 1. The keyword must be
                // enabled for Standard to use it.
                material.SetColor("_EmissionColor", Hex(emissiveRgb.Value) * emissiveStrength);
            }
            return material;
        }

        /// <summary>
        /// The yard as an extruded ribbon: each column runs out from the front wall until
        /// <see cref="SwingShoreline.UnderQuay"/> says the ground has gone, and stops there.
        /// </summary>
        private static void BuildApron(Transform root, Vector3 rootSource, Quaternion facing, float w, float h, float d, float centreZ)
        {
            // The yard is centred on centreZ in the building's frame. With Begin's values (520
            // wide, 740 deep, centre 70) it spans z from -300 to 440.
            var left = -w * 0.5f;
            var back = centreZ - (d * 0.5f);
            var front = centreZ + (d * 0.5f);
            // Cutting never starts inside the building: the probe begins at the front wall line,
            // local z 230.
            var wallLine = Depth * 0.5f;
            // Samples sit at most 20 units apart: 520 wide gives 26 columns and 27 edge samples.
            var columns = Mathf.Max(1, Mathf.CeilToInt(w / 20f));
            var edge = new float[columns + 1];
            var cutColumns = 0;
            var deepestCut = 0f;
            List<Vector3> verts;
            List<Vector2> uvs;
            List<int> tris;

            // Tests a point in the building frame by rotating it into world layout units around
            // rootSource.
            bool Ground(float lx, float lz)
            {
                var world = rootSource + (facing * new Vector3(lx, 0f, lz));
                return SwingShoreline.UnderQuay(world.x, world.z);
            }

            // Adds an independent quad, so its four vertices are not shared with neighbours and
            // each face keeps its own normals. Points are scaled by U here.
            void Quad(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, bool flat)
            {
                var start = verts.Count;
                verts.Add(p0 / U);
                verts.Add(p1 / U);
                verts.Add(p2 / U);
                verts.Add(p3 / U);
                for (var corner = 0; corner < 4; corner++)
                {
                    var vertex = verts[start + corner];
                    // Top faces map UVs from x and z. Walls use x + z against height, so a wall at
                    // any angle still gets a running coordinate.
                    uvs.Add(flat ? new Vector2(vertex.x, vertex.z) : new Vector2(vertex.x + vertex.z, vertex.y));
                }
                // Two triangles, 0-1-2 and 0-2-3, which fix the facing by corner order.
                tris.Add(start);
                tris.Add(start + 1);
                tris.Add(start + 2);
                tris.Add(start);
                tris.Add(start + 2);
                tris.Add(start + 3);
            }

            // A vertical wall from p to q, at full yard height, down to zero.
            void Face(float px, float pz, float qx, float qz)
            {
                Quad(new Vector3(qx, h, qz), new Vector3(px, h, pz), new Vector3(px, 0f, pz), new Vector3(qx, 0f, qz), false);
            }

            // Each edge sample stays at the full front when the shoreline is not ready or the
            // ground never ends.
            for (var column = 0; column <= columns; column++)
            {
                var x = left + (w * column / columns);
                edge[column] = front;
                if (SwingShoreline.Ready)
                {
                    var solid = wallLine;
                    // Marches seaward in 10-unit steps, up to 14 past the front, so the front
                    // itself is probed. Solid records the last step still on the quay.
                    for (var z = wallLine + SlabThickness; z < front + 4f + SlabThickness; z += SlabThickness)
                    {
                        if (Ground(x, z))
                        {
                            solid = z;
                        }
                        else
                        {
                            var open = z;
                            // Ten halvings shrink the 10-unit gap between quay and water to about
                            // 0.01 units.
                            for (var step = 0; step < 10; step++)
                            {
                                var mid = (solid + open) * 0.5f;
                                if (Ground(x, mid)) solid = mid;
                                else open = mid;
                            }
                            // The edge is pulled 4 units back inside the quay, but never behind
                            // the front wall or beyond the yard's front.
                            edge[column] = Mathf.Clamp(solid - 4f, wallLine, front);
                            break;
                        }
                    }

                    // Counts samples cut by more than 0.01 and the largest cut, for the log only.
                    if (edge[column] < front - 0.01f)
                    {
                        cutColumns++;
                        deepestCut = Mathf.Max(deepestCut, front - edge[column]);
                    }
                }
            }

            // The lists are created only after the edge pass; Quad captures them and is first
            // called below, which C# definite assignment requires.
            verts = new List<Vector3>((columns + 2) * 8);
            uvs = new List<Vector2>((columns + 2) * 8);
            tris = new List<int>((columns + 2) * 12);
            var leftOut = 0f;
            // The top surface runs from the back to each sample's edge. Adjacent samples make a
            // slanted front when their edges differ.
            for (var column = 0; column < columns; column++)
            {
                var x0 = left + (w * column / columns);
                var x1 = left + (w * (column + 1) / columns);
                Quad(new Vector3(x0, h, back), new Vector3(x0, h, edge[column]), new Vector3(x1, h, edge[column + 1]), new Vector3(x1, h, back), true);
                Face(x0, edge[column], x1, edge[column + 1]);
                // Trapezoid estimate of the trimmed area. Example: a 20-wide column cut back 30
                // and 10 at its two samples removes 20 * 20 = 400.
                leftOut += (x1 - x0) * (front - ((edge[column] + edge[column + 1]) * 0.5f));
            }
            // Closes the left, right and back sides. There is no bottom face.
            Face(left, back, left, edge[0]);
            Face(left + w, edge[columns], left + w, back);
            Face(left + w, back, left, back);

            var mesh = new Mesh { name = "WarehouseApron_Mesh" };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            // Normals and tangents come from the final geometry; tangents need the UVs set first.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();

            // The mesh collider shares the render mesh, so the walkable yard matches the trimmed
            // shape.
            var apron = new GameObject("Apron", typeof(MeshFilter), typeof(MeshRenderer), typeof(MeshCollider));
            apron.transform.SetParent(root, false);
            apron.GetComponent<MeshFilter>().sharedMesh = mesh;
            apron.GetComponent<MeshRenderer>().sharedMaterial = Apron;
            apron.GetComponent<MeshCollider>().sharedMesh = mesh;

            Debug.Log($"[SWING] warehouse · the yard stops at the quay's edge: {cutColumns} of {columns + 1} columns cut back "
                + $"(by up to {deepestCut / U:0.0} m), {leftOut / (U * U):0} m2 that lay out over the inlet left out");
        }

        /// <summary>
        /// A collidable cube in the parent's local frame. Centre and size are given in layout
        /// units.
        /// </summary>
        private static Transform SolidBox(Transform parent, string name, Material mat, float w, float h, float d, float x, float y, float z)
        {
            var child = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer), typeof(BoxCollider)).transform;
            child.SetParent(parent, false);
            child.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cube;
            child.GetComponent<MeshRenderer>().sharedMaterial = mat;
            child.transform.localPosition = new Vector3(x, y, z) / U;
            child.transform.localScale = new Vector3(w, h, d) / U;
            // A unit-size collider, scaled by the transform, covers the full w × h × d.
            child.GetComponent<BoxCollider>().size = Vector3.one;

            return child;
        }

        /// <summary>
        /// Paint and glass, with no collider.
        /// </summary>
        private static Transform Deco(Transform parent, string name, Material mat, float w, float h, float d, float x, float y, float z)
        {
            var child = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer)).transform;
            child.SetParent(parent, false);
            child.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cube;
            child.GetComponent<MeshRenderer>().sharedMaterial = mat;
            child.transform.localPosition = new Vector3(x, y, z) / U;
            child.transform.localScale = new Vector3(w, h, d) / U;

            return child;
        }

        /// <summary>
        /// A floor from the warehouse's own footprint, rotated into world and registered as
        /// the axis-aligned box around it.
        /// </summary>
        private static void RegisterFloorBox(Vector3 rootSource, Quaternion facing, float lx, float lz, float w, float d, float topSource, float thickness = SlabThickness)
        {
            var halfWidth = w * 0.5f;
            var halfDepth = d * 0.5f;
            var minX = float.MaxValue; var maxX = float.MinValue;
            var minZ = float.MaxValue; var maxZ = float.MinValue;
            var cornersX = new[] { -halfWidth, halfWidth, -halfWidth, halfWidth };
            var cornersZ = new[] { -halfDepth, -halfDepth, halfDepth, halfDepth };
            for (var i = 0; i < 4; i++)
            {
                // Example: a 100 by 50 footprint turned 90° registers as 50 by 100. At other
                // angles the box is larger than the footprint.
                var world = rootSource + (facing * new Vector3(lx + cornersX[i], 0f, lz + cornersZ[i]));
                if (world.x < minX) minX = world.x;
                if (world.x > maxX) maxX = world.x;
                if (world.z < minZ) minZ = world.z;
                if (world.z > maxZ) maxZ = world.z;
            }

            // Registered by centre and size, passing the top and then the top less the thickness.
            SwingCityBoxes.AddFloor((minX + maxX) * 0.5f, (minZ + maxZ) * 0.5f, maxX - minX, maxZ - minZ, topSource, topSource - thickness);
        }

        /// <summary>
        /// A solid from the warehouse's own footprint, rotated into world and registered as
        /// the axis-aligned box around it.
        /// </summary>
        private static void RegisterSolidBox(Vector3 rootSource, Quaternion facing, float lx, float lz, float w, float d, float baseSource, float topSource)
        {
            var halfWidth = w * 0.5f;
            var halfDepth = d * 0.5f;
            var minX = float.MaxValue; var maxX = float.MinValue;
            var minZ = float.MaxValue; var maxZ = float.MinValue;
            var cornersX = new[] { -halfWidth, halfWidth, -halfWidth, halfWidth };
            var cornersZ = new[] { -halfDepth, -halfDepth, halfDepth, halfDepth };
            for (var i = 0; i < 4; i++)
            {
                var world = rootSource + (facing * new Vector3(lx + cornersX[i], 0f, lz + cornersZ[i]));
                if (world.x < minX) minX = world.x;
                if (world.x > maxX) maxX = world.x;
                if (world.z < minZ) minZ = world.z;
                if (world.z > maxZ) maxZ = world.z;
            }

            // Note the argument order: the top goes before the base.
            SwingCityBoxes.Add((minX + maxX) * 0.5f, (minZ + maxZ) * 0.5f, maxX - minX, maxZ - minZ, topSource, baseSource);
        }

        /// <summary>
        /// Builds the box and registers it with the city as a solid. The y given is the box centre,
        /// so the registered span is rootSource.y + y ± h/2.
        /// </summary>
        private static Transform SolidWall(Transform parent, string name, Material mat,
            float w, float h, float d, float x, float y, float z,
            Vector3 rootSource, Quaternion facing)
        {
            var child = SolidBox(parent, name, mat, w, h, d, x, y, z);
            RegisterSolidBox(rootSource, facing, x, z, w, d, rootSource.y + y - (h * 0.5f), rootSource.y + y + (h * 0.5f));

            return child;
        }

        /// <summary>
        /// A pendant on a cable. The bulb is returned so its glow can be driven.
        /// </summary>
        private static Transform HangingLight(Transform parent, float x, float ceilingY, float z)
        {
            // The 26-unit cable runs from the ceiling down to the shade centre. The bulb hangs
            // just below the shade.
            var shadeY = ceilingY - 26f;
            Deco(parent, "LampCable", LampMetal, 1.4f, 26f, 1.4f, x, ceilingY - 13f, z);
            Deco(parent, "LampShade", LampMetal, 22f, 6f, 22f, x, shadeY, z);
            return Deco(parent, "LampBulb~nomerge", LampBulb, 12f, 3f, 12f, x, shadeY - 3f - 1f, z);
        }

        /// <summary>
        /// Builds one warehouse under parent, at the cached location and facing. Every child is
        /// placed in local layout units, with +z towards the water.
        /// </summary>
        public static void Begin(Transform parent)
        {
            var location = Location;
            // Height comes from the street surface at the location; Location itself carries none.
            var surfaceY = SwingCityBoxes.StreetSurfaceHeightAt(location.x, location.z);
            var position = new Vector3(location.x, surfaceY, location.z);
            var facing = FacingRotation;

            var district = new GameObject("Warehouse").transform;
            district.SetParent(parent, false);
            district.position = position / U;
            district.rotation = facing;

            var wallHeight = ((UpperFloors + 1) * FloorHeight) + RoofThickness;
            var halfW = Width * 0.5f;
            var halfD = Depth * 0.5f;
            var halfSlab = SlabThickness * 0.5f;

            // The yard, cut back wherever the quay's own outline ends.
            var apronWidth = Width + (2f * ApronMargin);
            var apronDepth = Depth + (2f * ApronMargin) + ApronFrontExtra;
            var apronCenter = ApronFrontExtra * 0.5f;
            BuildApron(district, position, facing, apronWidth, ApronTop, apronDepth, apronCenter);

            // The front wall, with a wide opening spanned by a header at the top.
            var frontSpan = 159.59999f;
            var sideWall = (Width - frontSpan) * 0.5f;
            var sideCenter = (frontSpan * 0.5f) + (sideWall * 0.5f);
            SolidWall(district, "WallFrontL", Wall, sideWall, wallHeight, WallThickness,
                -sideCenter, wallHeight * 0.5f, halfD, position, facing);
            SolidWall(district, "WallFrontR", Wall, sideWall, wallHeight, WallThickness,
                sideCenter, wallHeight * 0.5f, halfD, position, facing);
            // An 8-tall header centred at 290 spans 286 to 294, so the front stays open from the
            // ground up to 286.
            SolidWall(district, "WallFrontHeader", Wall, frontSpan, 8f, WallThickness,
                0f, wallHeight - 4f, halfD, position, facing);

            // Where a way runs behind the building, the back wall is built in two halves
            // with DoorW cut out of it, and a header over the door.
            var backDoor = BackDoor(out var backDoorOffset);
            if (backDoor)
            {
                // Example: with an offset of 0 the left piece is 148 wide, centred at -116, and
                // spans -190 to -42.
                var backDoorLeft = backDoorOffset - (DoorW * 0.5f);
                var backDoorRight = backDoorOffset + (DoorW * 0.5f);
                SolidWall(district, "WallBackL", Wall, backDoorLeft + halfW, wallHeight, WallThickness,
                    (backDoorLeft - halfW) * 0.5f, wallHeight * 0.5f, -halfD, position, facing);
                SolidWall(district, "WallBackR", Wall, halfW - backDoorRight, wallHeight, WallThickness,
                    (backDoorRight + halfW) * 0.5f, wallHeight * 0.5f, -halfD, position, facing);
                // Height 294 - 46 = 248, centred at 170, so it fills from the door top at 46 to
                // the wall top.
                SolidWall(district, "WallBackHeader", Wall, DoorW, wallHeight - DoorH, WallThickness,
                    backDoorOffset, (wallHeight + DoorH) * 0.5f, -halfD, position, facing);

                // A frame round the opening, and a sign over it.
                foreach (var side in new[] { -1f, 1f })
                {
                    // Jambs sit 2.5 outside each edge of the opening, 51 tall.
                    Deco(district, "DoorFrame", Trim, 5f, DoorH + 5f, 11f,
                        backDoorOffset + (side * ((DoorW * 0.5f) + 2.5f)), (DoorH + 5f) * 0.5f, -halfD);
                }
                Deco(district, "DoorFrame", Trim, DoorW + 10f, 5f, 11f, backDoorOffset, DoorH + 2.5f, -halfD);
                // Moved 5.5 behind the wall centre, so it sits against the wall's outer face.
                Deco(district, "DoorSign", Sign, DoorW + 10f, 9f, 3f, backDoorOffset, DoorH + 11f, -halfD - 4f - 1.5f);
            }
            else
            {
                SolidWall(district, "WallBack", Wall, Width, wallHeight, WallThickness,
                    0f, wallHeight * 0.5f, -halfD, position, facing);
            }
            // The side walls run the full depth at x = ±190, overlapping the ends of the front and
            // back walls.
            SolidWall(district, "WallLeft", Wall, WallThickness, wallHeight, Depth,
                -halfW, wallHeight * 0.5f, 0f, position, facing);
            SolidWall(district, "WallRight", Wall, WallThickness, wallHeight, Depth,
                halfW, wallHeight * 0.5f, 0f, position, facing);

            // The upper floors stop short of the front, leaving the shaft open.
            var floorD = Depth - ShaftDepth - (2f * WallThickness);
            var floorCenterZ = -halfD + WallThickness + (floorD * 0.5f);
            for (var floor = 1; floor <= UpperFloors; floor++)
            {
                var y = floor * FloorHeight;
                SolidBox(district, $"Floor{floor}", Slab, Width - (2f * WallThickness), SlabThickness, floorD, 0f, y, floorCenterZ);
                // A 22-tall rail sits on each slab top along its open front edge.
                SolidBox(district, $"Floor{floor}_Rail", Trim, Width - (2f * WallThickness), 22f, 4f, 0f, y + halfSlab + 11f, floorCenterZ + (floorD * 0.5f));
                // Registered with its top at the slab's upper face: 75, 145 or 215 above the
                // street.
                RegisterFloorBox(position, facing, 0f, floorCenterZ, Width - (2f * WallThickness), floorD, position.y + y + halfSlab);
            }

            // Covers the walls' outer footprint and sits on the wall tops, with its upper face at
            // 308.
            SolidBox(district, "Roof", Roof, Width + 2f * WallThickness, RoofThickness,
                Depth + (2f * WallThickness), 0f, wallHeight + (RoofThickness * 0.5f), 0f);
            RegisterFloorBox(position, facing, 0f, 0f, Width + (2f * WallThickness), Depth + (2f * WallThickness), position.y + wallHeight + RoofThickness, RoofThickness);

            for (var i = -1; i <= 1; i++)
            {
                // Skylights at z -130, 0 and 130 sit just above the roof top.
                Deco(district, "Skylight", Glass, 40f, 4f, 60f, 0f, wallHeight + RoofThickness + 2f, i * 130f);
            }

            // A colonnade of pillars down each side.
            var pillarHeight = wallHeight - RoofThickness;
            var pillarX = new[] { -halfW + 60f, halfW - 60f };
            var pillarZ = new[] { -halfD + 90f, -halfD + 90f + ApronFrontExtra, halfD - 90f };
            foreach (var px in pillarX)
            {
                foreach (var pz in pillarZ)
                {
                    SolidWall(district, "Pillar", Wall, 22f, pillarHeight, 22f,
                        px, pillarHeight * 0.5f, pz, position, facing);
                }
            }

            // The panel straddles the front wall's outer face, spanning 247 to 281 high above the
            // opening.
            Deco(district, "SignPanel", Sign, frontSpan + 20f, 34f, 6f, 0f, wallHeight - 8f - 22f, halfD + 4f);

            // Three rows of three lamps under the roof, and the rows that lie under the slab
            // beneath every floor, driven together by
            // <see cref="SwingWarehouseLamps"/>.
            var rowX = new[] { -halfW * 0.55f, 0f, halfW * 0.55f };
            var wallZ = new[] { -halfD + 90f, 0f, halfD - 90f };
            // Three levels of six lamps and the roof's nine make 27. The bay lamp added later makes 28.
            var glowing = new List<Transform>(36);
            for (var floor = 0; floor <= UpperFloors; floor++)
            {
                // Lower rows hang from the underside of the next slab up (65, 135, 205); the top
                // row hangs from the roof's underside at 294.
                var y = floor < UpperFloors ? (FloorHeight * (floor + 1)) - 5f : wallHeight;
                foreach (var x in rowX)
                {
                    foreach (var z in wallZ)
                    {
                        // Below the roof, a row out over the open shaft has no slab to hang from.
                        if (floor < UpperFloors && z > floorCenterZ + (floorD * 0.5f)) continue;
                        glowing.Add(HangingLight(district, x, y, z));
                    }
                }
            }

            // The bay Raze stands in (<see cref="RazorBay"/>), its markings, a lamp over it
            // and his own spotlight.
            var bayLength = 72f;
            var bayWidth = 40f;
            var nearX = backDoor ? backDoorOffset : 0f;
            var nearZ = backDoor ? -BayFromMiddle : BayFromMiddle;
            foreach (var sign in new float[] { -1f, 1f })
            {
                // Two 72-long side lines at ±20 and two cross lines at ±36. Laid 1.45 up, they sit
                // just above the yard top at 1.2.
                Deco(district, "BayLine", Sign, 2f, 0.5f, bayLength, nearX + (sign * bayWidth * 0.5f), 1.45f, nearZ);
                Deco(district, "BayLine", Sign, bayWidth + 2f, 0.5f, 2f, nearX, 1.45f, nearZ + (sign * bayLength * 0.5f));
            }

            // A back bay at z -160 lies under the first slab, so its lamp hangs at 65. The front
            // bay is in the open shaft and hangs from the roof.
            var ceilingY = backDoor ? FloorHeight - 5f : wallHeight;
            glowing.Add(HangingLight(district, nearX, ceilingY, nearZ));

            var razorLight = new GameObject("RazorLight~nomerge").transform;
            razorLight.SetParent(district, false);
            // Set 32 below the lamp's ceiling but no higher than 56: 33 for a back bay, 56 for a
            // front one.
            razorLight.localPosition = new Vector3(nearX, Mathf.Min(ceilingY - 32f, 56f), nearZ) / U;
            // Pitching 90° points the spotlight straight down.
            razorLight.localRotation = Quaternion.Euler(90f, 0f, 0f);
            RazorLight = razorLight.gameObject.AddComponent<Light>();
            RazorLight.type = LightType.Spot;
            RazorLight.spotAngle = 110f;
            RazorLight.innerSpotAngle = 60f;
            RazorLight.range = RoofThickness;
            RazorLight.intensity = 2.4f;
            RazorLight.color = new Color(1f, 0.93f, 0.82f);
            RazorLight.shadows = LightShadows.None;

            Built++;

            // Every bulb is handed to SwingWarehouseLamps, including the bay lamp.
            district.gameObject.AddComponent<SwingWarehouseLamps>().Bind(glowing);
        }
    }
}
