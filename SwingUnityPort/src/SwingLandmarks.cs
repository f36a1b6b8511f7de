/*
 * Builds five hand-placed landmark buildings out of boxes, tapered prisms, ring bands, roof discs
 * and steel masts, sized in source units that each builder scales by FootScale and HeightScale and
 * then divides by U into world units. Init must run before any builder, because it creates the
 * root transform, stores the shared facade and roof materials and the beacon list, clears the
 * public lists, and derives the tinted materials. Spawn then maps a grid cell to one landmark
 * builder through Builder. Solid pieces are registered with SwingCityBoxes through Record, and
 * each landmark adds its name to Pins. The Empire builder also fills the public tier, cornice and
 * mast fields, which EmpireBuilt checks and SwingRooftops.ForEmpire consumes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort {
    /// <summary>
    /// Handbuilt architecture for the pinned landmarks, built in source units and scaled into world units.
    /// </summary>
    public static class SwingLandmarks {
        /// <summary>
        /// Divisor from source units to world units, so 6.76 source units make one world unit.
        /// </summary>
        private const float U = 6.76f;
        /// <summary>
        /// The source texture tile size, used only by Prism to choose how many tiles fit across
        /// each side face and up its height.
        /// </summary>
        private const float TileWidthSource = 352f;
        private const float TileHeightSource = 736f;
        /// <summary>
        /// Each builder multiplies footprints by FootScale and heights (including baseY) by
        /// HeightScale before dividing by U. For example, a 250-unit-tall box becomes 287.5 source
        /// units, or about 42.53 world units.
        /// </summary>
        private const float FootScale = 1.1f;
        private const float HeightScale = 1.15f;

        /// <summary>
        /// Box calls this only when the material carries a texture map. It receives a position and
        /// size that are already in world units, and a null result makes Box fall back to a
        /// primitive cube.
        /// </summary>
        public delegate GameObject FacadeBoxBuilder(string name, Vector3 position, Vector3 size,
            Material material);
        /// <summary>
        /// Stays null unless Init is given a builder, in which case every Box takes the
        /// primitive-cube path.
        /// </summary>
        private static FacadeBoxBuilder _facadeBox;

        /// <summary>
        /// Parent of every object the builders create, so any builder called before Init has no
        /// root to attach to.
        /// </summary>
        private static Transform _root;
        private static Material _stone, _dark, _glass, _steel, _trimLight, _trimDark, _roof;
        private static Material[] _facades;
        /// <summary>
        /// May be null. Mast and Flatiron add to it with ?. so beacons are skipped when Init gets
        /// no list.
        /// </summary>
        private static List<Vector3> _beacons;

        /// <summary>Pinned landmark names for the labels.</summary>
        public static readonly List<string> Pins = new List<string>(8);

        // The colliders of the Empire's solid tiers.
        public static readonly List<Collider> EmpireTiers = new List<Collider>(5);

        // The Empire's tier and cornice volumes in world units.
        public static readonly List<Bounds> EmpireBoxes = new List<Bounds>(5);
        /// <summary>
        /// Filled by Empire with its three non-solid cornice plates.
        /// </summary>
        public static readonly List<Bounds> EmpireCornices = new List<Bounds>(3);

        /// <summary>The Empire's mast as built: its collider, its foot, height and radii in world units.
        /// </summary>
        public static Collider EmpireMast;
        /// <summary>
        /// Left at Vector3.zero until Empire runs, and EmpireBuilt treats zero as not built. Init
        /// resets the foot and collider but leaves the height and radii from any earlier build.
        /// </summary>
        public static Vector3 EmpireMastFoot;
        public static float EmpireMastH, EmpireMastR0, EmpireMastR1;

        /// <summary>
        /// True only for the five cells listed in Builder.
        /// </summary>
        public static bool IsLandmarkCell(int gx, int gz) => Builder(gx, gz) != null;

        /// <summary>
        /// Returns the key that Spawn switches on, or null for any other cell.
        /// </summary>
        private static string Builder(int gx, int gz) {
            if (gx == 1 && gz == 0) return "empire";
            if (gx == 2 && gz == 0) return "chrysler";
            if (gx == -2 && gz == 2) return "oneworld";
            if (gx == 4 && gz == -1) return "un";
            if (gx == 0 && gz == 1) return "flatiron";
            return null;
        }

        /// <summary>
        /// Each call creates a fresh root under parent and empties Pins and the Empire lists, so
        /// records from an earlier build are dropped before new landmarks are spawned.
        /// </summary>
        public static void Init(Transform parent, Material[] facades, Material roof,
                                List<Vector3> beaconPoints, FacadeBoxBuilder facadeBox = null) {
            _facadeBox = facadeBox;
            _root = new GameObject("Landmarks").transform;
            _root.SetParent(parent, false);
            _facades = facades; _roof = roof; _beacons = beaconPoints;
            Pins.Clear(); EmpireTiers.Clear(); EmpireBoxes.Clear(); EmpireCornices.Clear();
            EmpireMast = null; EmpireMastFoot = Vector3.zero;

            // Stone, dark and glass clone facade slots 1, 0 and 2. A missing slot falls back to a
            // new Standard material.
            _stone    = Tint(facades, 1, "LandmarkStone", 0xC8C0AA, 0.78f, 0.08f);
            _dark     = Tint(facades, 0, "LandmarkDark",  0x77818B, 0.48f, 0.30f);
            _glass    = Tint(facades, 2, "LandmarkGlass", 0x86B1C3, 0.22f, 0.48f);
            // Steel and both trims never use a facade texture, so they stay on the Standard
            // shader.
            _steel    = Plain("LandmarkSteel", 0xC4CBD0, 0.28f, 0.78f);
            _trimLight= Plain("LandmarkTrimL", 0xD5D0C2, 0.68f, 0.16f);
            _trimDark = Plain("LandmarkTrimD", 0x303945, 0.46f, 0.42f);
        }

        /// <summary>Clones a facade material (or a plain Standard one), tints it, and switches it to the
        /// facade interior shader when it carries a map.</summary>
        private static Material Tint(Material[] facades, int i, string name, int rgb, float rough, float metal) {
            // The Unity bool conversion on facades[i] treats a null or destroyed material as
            // absent.
            Material src = facades != null && i < facades.Length && facades[i] ? facades[i] : null;
            Material mt = src != null ? new Material(src) :
                new Material(Shader.Find("Standard"));
            mt.name = name;
            // The tint passes through SwingCityLook.Unify with 0.28 before it is applied, so
            // landmarks are coloured through the same routine as the rest of the city's look.
            SetCol(mt, SwingCityLook.Unify(Hex(rgb), 0.28f));
            SetSurface(mt, rough, metal);
            // The shader swap happens only when Swing/FacadeInterior exists and the cloned
            // material has a texture. Otherwise the clone keeps its source shader.
            Shader unified = Shader.Find("Swing/FacadeInterior");
            if (unified != null && HasMap(mt)) {
                mt.shader = unified;
                // The seed differs per slot: 17.3, 22.4 and 27.5 for slots 0, 1 and 2.
                mt.SetFloat("_Seed", 17.3f + i * 5.1f);
                mt.SetFloat("_Office", 1f);
                SwingCityLook.UnifyGlass(mt, 0.45f);
                SwingCityLook.UnifySurface(mt, 0.22f);
            }
            return mt;
        }

        // Untextured trim: a material per colour over the Standard shader.
        private static Material Plain(string name, int rgb, float rough, float metal) {
            Material mt = new Material(Shader.Find("Standard")) { name = name };
            SetCol(mt, Hex(rgb));
            SetSurface(mt, rough, metal);
            return mt;
        }

        /// <summary>
        /// Writes whichever colour property the shader exposes, _Color or _BaseColor, so both
        /// property naming schemes are covered.
        /// </summary>
        private static void SetCol(Material m, Color c) {
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
        }

        private static void SetSurface(Material m, float rough, float metal) {
            // Roughness is stored inverted as smoothness; for example, stone's 0.78 roughness
            // becomes 0.22.
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 1f - rough);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 1f - rough);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metal);
        }

        /// <summary>
        /// False for a null material, and true only when a main or base texture is actually
        /// assigned, not merely declared.
        /// </summary>
        private static bool HasMap(Material m) => m &&
            ((m.HasProperty("_MainTex") && m.GetTexture("_MainTex")) ||
             (m.HasProperty("_BaseMap") && m.GetTexture("_BaseMap")));

        /// <summary>
        /// Splits a packed 0xRRGGBB value into 0..1 channels; for example, 0xFF8000 gives (1,
        /// 0.502, 0).
        /// </summary>
        private static Color Hex(int rgb) => new Color(((rgb >> 16) & 255) / 255f,
            ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f);

        // ---------------------------------------------------------------------- builders

        /// <summary>A box in source units, centred on (x, baseY + h/2, z).</summary>
        private static GameObject Box(string name, Material mat, float w, float h, float d,
                                      float x, float baseY, float z, bool solid = true) {
            // baseY is scaled with the height, so a tier placed at the previous tier's top in
            // source units still lands exactly on the scaled top.
            w *= FootScale; d *= FootScale; h *= HeightScale; baseY *= HeightScale;
            // For the Empire base (h 250, baseY 0), the scaled height is 287.5, so the centre sits
            // at 143.75 source units, or about 21.27 world units.
            Vector3 p = new Vector3(x, baseY + h * 0.5f, z) / U;
            Vector3 s = new Vector3(w, h, d) / U;
            // The textured builder is used only for mapped materials. Untextured trim always
            // becomes a primitive cube.
            if (_facadeBox != null && HasMap(mat)) {
                GameObject textured = _facadeBox(string.IsNullOrEmpty(name) ? "LandmarkTrim" : name,
                    p, s, mat);
                if (textured) {
                    textured.transform.SetParent(_root, true);
                    // Non-solid pieces lose any BoxCollider the delegate added. DestroyImmediate
                    // makes it vanish at once, so a later BoxSize call falls back to the
                    // transform's lossyScale.
                    if (!solid) {
                        BoxCollider removed = textured.GetComponent<BoxCollider>();
                        if (removed) Object.DestroyImmediate(removed);
                    }
                    else Record(x, z, w, d, baseY, baseY + h);
                    return textured;
                }
            }
            // The primitive cube is a unit cube, so its localScale equals the box size, and a
            // plain BoxCollider added afterwards matches it exactly.
            Transform t = SwingPrimitives.Create(_root, string.IsNullOrEmpty(name) ? "Trim" : name,
                PrimitiveType.Cube, mat);
            t.position = p;
            t.localScale = s;
            if (solid) {
                Record(x, z, w, d, baseY, baseY + h);
                t.gameObject.AddComponent<BoxCollider>();
            }
            return t.gameObject;
        }

        /// <summary>A regular prism tapered from r0 at the bottom to r1 at the top, rot in radians,
        /// with a roof disc on top. r0 == r1 makes a straight-sided prism.</summary>
        private static void Taper(string name, Material mat, float r0, float r1, float h,
                                  float x, float baseY, float z, int sides, float rot,
                                  bool solid = true) {
            // Radii take FootScale and heights take HeightScale, matching Box, so tapers stack
            // flush on boxes.
            r0 *= FootScale; r1 *= FootScale; h *= HeightScale; baseY *= HeightScale;
            GameObject host = new GameObject(string.IsNullOrEmpty(name) ? "Taper" : name,
                typeof(MeshFilter), typeof(MeshRenderer));
            host.transform.SetParent(_root, false);
            // Prism takes the top radius first, hence r1 before r0. The mesh is open-ended;
            // RoofDisc closes the top and the bottom stays open.
            Mesh m = Prism(r1 / U, r0 / U, h / U, sides, true);
            host.GetComponent<MeshFilter>().sharedMesh = m;
            host.GetComponent<MeshRenderer>().sharedMaterial = mat;
            host.transform.position = new Vector3(x, baseY + h * 0.5f, z) / U;
            // 57.29578 converts radians to degrees for Quaternion.Euler.
            host.transform.rotation = Quaternion.Euler(0f, rot * 57.29578f, 0f);
            // The radius and top height are passed already scaled, because RoofDisc only divides
            // by U.
            RoofDisc(r1, sides, x, baseY + h, z, rot);
            if (solid) {
                // The footprint is the axis-aligned extent of the wider end after rotation. For
                // One World's first section (r0 138.6, four sides, yaw π/4), that is a 196-unit
                // square.
                Bounds2 b = RadialBounds(Mathf.Max(r0, r1), sides, rot);
                Record(x + b.cx, z + b.cz, b.w, b.d, baseY, baseY + h);
                host.AddComponent<MeshCollider>().sharedMesh = m;
            }
            // The window overlay is attached only for mapped materials, so steel tapers get none.
            if (HasMap(mat)) SwingTaperWindows.Attach(host, m);
        }

        /// <summary>A flat closed ring plate for set-back mouldings; not solid.</summary>
        private static void Band(Material mat, float r, float h, float x, float baseY, float z, int sides, float rot) {
            // Not recorded and given no collider, so bands never block anything.
            r *= FootScale; h *= HeightScale; baseY *= HeightScale;
            GameObject host = new GameObject("Band", typeof(MeshFilter), typeof(MeshRenderer));
            host.transform.SetParent(_root, false);
            Mesh m = Prism(r / U, r / U, h / U, sides, false);
            host.GetComponent<MeshFilter>().sharedMesh = m;
            host.GetComponent<MeshRenderer>().sharedMaterial = mat;
            host.transform.position = new Vector3(x, baseY + h * 0.5f, z) / U;
            host.transform.rotation = Quaternion.Euler(0f, rot * 57.29578f, 0f);
        }

        /// <summary>Flat N-gon cap at an already scaled radius and height - a triangle fan around the
        /// centre, in the roof material.</summary>
        private static void RoofDisc(float radiusScaled, int sides, float x, float yScaled, float z, float rot) {
            // Vertex k lies at angle 2πk/sides, with sine on x and cosine on z, the same layout
            // Prism uses, so the disc edges meet the prism's top ring.
            Vector3[] verts = new Vector3[sides + 1];
            int[] tris = new int[sides * 3];
            verts[0] = Vector3.zero;
            for (int k = 0; k < sides; k++) {
                float a = (float)k / sides * Mathf.PI * 2f;
                verts[k + 1] = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * (radiusScaled / U);
            }
            // The last triangle wraps back to vertex 1; three sides give (0,1,2), (0,2,3) and
            // (0,3,1).
            for (int k = 0; k < sides; k++) { tris[k * 3] = 0; tris[k * 3 + 1] = k + 1; tris[k * 3 + 2] = (k + 1) % sides + 1; }
            Mesh m = new Mesh { name = "RoofDisc" };
            m.SetVertices(verts); m.SetTriangles(tris, 0);
            m.RecalculateNormals(); m.RecalculateBounds();
            GameObject host = new GameObject("RoofDisc", typeof(MeshFilter), typeof(MeshRenderer));
            host.transform.SetParent(_root, false);
            host.GetComponent<MeshFilter>().sharedMesh = m;
            host.GetComponent<MeshRenderer>().sharedMaterial = _roof;
            // yScaled already includes HeightScale, so only the division by U remains.
            host.transform.position = new Vector3(x, yScaled, z) / U;
            host.transform.rotation = Quaternion.Euler(0f, rot * 57.29578f, 0f);
        }

        /// <summary>Flat roof plate over a box top; not solid.</summary>
        private static void Cap(float x, float z, float w, float d, float y) {
            // A 2-unit plate laid on top of the box below it. Callers pass footprints 4 units
            // wider so the plate overhangs the walls.
            Box(string.Empty, _roof, w, 2f, d, x, y, z, solid: false);
        }

        /// <summary>A solid vertical steel mast tapering from r0 to r1; a beacon sits just above its top.</summary>
        private static GameObject Mast(float x, float z, float baseY, float h,
                                       float r0, float r1) {
            // The same scaling as Box and Taper, so a mast placed at a tier's source-unit top sits
            // on its scaled top.
            baseY *= HeightScale; h *= HeightScale; r0 *= FootScale; r1 *= FootScale;
            GameObject host = new GameObject("Mast", typeof(MeshFilter), typeof(MeshRenderer));
            host.transform.SetParent(_root, false);
            // Eight sides with closed ends, unlike Taper, so no RoofDisc is needed.
            Mesh m = Prism(r1 / U, r0 / U, h / U, 8, false);
            host.GetComponent<MeshFilter>().sharedMesh = m;
            host.GetComponent<MeshRenderer>().sharedMaterial = _steel;
            host.transform.position = new Vector3(x, baseY + h * 0.5f, z) / U;
            host.AddComponent<MeshCollider>().sharedMesh = m;
            // Recorded as a square with the base diameter on each side.
            Record(x, z, r0 * 2f, r0 * 2f, baseY, baseY + h);
            // The beacon sits 2 units above the tip; that 2 is not scaled by HeightScale.
            _beacons?.Add(new Vector3(x, baseY + h + 2f, z) / U);
            return host;
        }

        /// <summary>Registers a solid mass with the city's box list.</summary>
        private static void Record(float x, float z, float w, float d, float baseY, float top) =>
            SwingCityBoxes.Add(x, z, w, d, top, baseY);

        /// <summary>
        /// Width, depth and the centre offset of a rotated polygon's axis-aligned box.
        /// </summary>
        private struct Bounds2 { public float w, d, cx, cz; }

        /// <summary>
        /// The rotation formula matches the Quaternion.Euler yaw applied to the meshes, so the
        /// recorded footprint follows the rendered shape.
        /// </summary>
        private static Bounds2 RadialBounds(float radius, int sides, float rot) {
            float minx = float.MaxValue, maxx = float.MinValue, minz = float.MaxValue, maxz = float.MinValue;
            float cr = Mathf.Cos(rot), sr = Mathf.Sin(rot);
            for (int k = 0; k < sides; k++) {
                float a = k * Mathf.PI * 2f / sides;
                float px = radius * Mathf.Sin(a), pz = radius * Mathf.Cos(a);
                float qx = px * cr + pz * sr, qz = -px * sr + pz * cr;
                minx = Mathf.Min(minx, qx); maxx = Mathf.Max(maxx, qx);
                minz = Mathf.Min(minz, qz); maxz = Mathf.Max(maxz, qz);
            }
            // The offset is nonzero for odd side counts. For a triangle at rot 0, z runs from -r/2
            // to r, so the depth is 1.5r and cz is 0.25r.
            return new Bounds2 { w = maxx - minx, d = maxz - minz, cx = (minx + maxx) * 0.5f, cz = (minz + maxz) * 0.5f };
        }

        /// <summary>
        /// A regular prism centred on its mid-height, 'rTop' the top radius and 'rBottom' the bottom one;
        /// 'openEnded' leaves the end caps off. The side UVs tile by the source texture size.
        /// </summary>
        private static Mesh Prism(float rTop, float rBottom, float h, int sides, bool openEnded) {
            List<Vector3> verts = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> tris = new List<int>();
            float hh = h * 0.5f;
            // Builds sides+1 columns. The last column repeats the first position so the seam can
            // carry its own u value instead of wrapping to 0.
            for (int k = 0; k <= sides; k++) {
                float a = (float)k / sides * Mathf.PI * 2f;
                float sx = Mathf.Sin(a), cz = Mathf.Cos(a);
                verts.Add(new Vector3(rTop * sx, hh, rTop * cz));
                verts.Add(new Vector3(rBottom * sx, -hh, rBottom * cz));
                // The side-face width in source units is the chord 2·r·sin(π/sides) at the mean
                // radius, multiplied back up by U.
                float tw = 2f * (rTop + rBottom) * 0.5f * U * Mathf.Sin(Mathf.PI / sides);
                // Each face spans a whole number of 1/32 tiles, at least one. For a mean radius of
                // 100 on four sides, the chord is 141.4, 141.4/352·32 rounds to 13, and u advances
                // 13/32 per face.
                float u = k * Mathf.Max(1f, Mathf.Floor(tw / TileWidthSource * 32f + 0.5f)) / 32f;
                // The same rounding is applied to the height, so v is identical for every column.
                float v = Mathf.Max(1f, Mathf.Floor(h * U / TileHeightSource * 32f + 0.5f)) / 32f;
                uvs.Add(new Vector2(u, v));
                uvs.Add(new Vector2(u, 0));
            }
            for (int k = 0; k < sides; k++) {
                int i = k * 2;
                // Two triangles per face: even indices are top-ring vertices and odd indices are
                // bottom-ring vertices of column k.
                tris.Add(i); tris.Add(i + 1); tris.Add(i + 2);
                tris.Add(i + 2); tris.Add(i + 1); tris.Add(i + 3);
            }
            if (!openEnded) {
                // End caps (flat plates).
                int topCenter = verts.Count;
                verts.Add(new Vector3(0, hh, 0));
                uvs.Add(new Vector2(0.5f, 0.5f));
                int botCenter = verts.Count;
                verts.Add(new Vector3(0, -hh, 0));
                uvs.Add(new Vector2(0.5f, 0.5f));
                for (int k = 0; k < sides; k++) {
                    // The bottom fan lists its ring vertices in the opposite order to the top fan,
                    // so the two caps face opposite ways.
                    tris.Add(topCenter);
                    tris.Add(k * 2);
                    tris.Add(k * 2 + 2);
                    tris.Add(botCenter);
                    tris.Add(k * 2 + 3);
                    tris.Add(k * 2 + 1);
                }
            }
            Mesh m = new Mesh { name = $"Prism_{sides}" };
            m.SetVertices(verts);
            m.SetUVs(0, uvs);
            m.SetTriangles(tris, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            // Runs after the UVs and normals are set, because tangents are derived from both.
            m.RecalculateTangents();
            return m;
        }

        // ---------------------------------------------------------------------- the five

        /// <summary>
        /// Builds the landmark of a cell, if it has one, at the cell centre.
        /// broadwayAngle is only read for the Flatiron.
        /// </summary>
        public static void Spawn(int gx, int gz, float cx, float cz, float broadwayAngle) {
            // Cells without a landmark fall through the switch and build nothing.
            switch (Builder(gx, gz)) {
                case "empire":   Empire(cx, cz);              break;
                case "chrysler": Chrysler(cx, cz);            break;
                case "oneworld": OneWorld(cx, cz);            break;
                case "un":       UnitedNations(cx, cz);       break;
                case "flatiron": Flatiron(cx, cz, broadwayAngle); break;
            }
        }

        /// <summary>The facade material at index i, or pale stone when there is none.</summary>
        private static Material Facade(int i) => _facades == null || i >= _facades.Length || !_facades[i]
            ? _stone : _facades[i];

        /// <summary>
        /// Stacked, set-back tiers with cornices and corner brackets, topped by the mast.
        /// </summary>
        private static void Empire(float cx, float cz) {
            // Tier 2 starts at 252 rather than 250 because the 2-unit cap occupies 250 to 252.
            // Each later tier starts at the previous top: 944, 1156, 1328.
            Tier(Box("Empire State Building", Facade(1), 190f, 250f, 270f, cx, 0f, cz));
            Cap(cx, cz, 194f, 274f, 250f);
            Tier(Box("Empire State Building", Facade(1), 154f, 690f, 206f, cx, 252f, cz));
            Tier(Box("Empire State Building", _stone, 126f, 210f, 164f, cx, 944f, cz));
            Tier(Box("Empire State Building", _stone, 92f, 170f, 116f, cx, 1156f, cz));
            Tier(Box("Empire State Building", _dark, 56f, 105f, 70f, cx, 1328f, cz));
            // Each cornice is 8 tall and ends exactly at the next tier's base; for example, 936 +
            // 8 = 944.
            Cornice(Box(string.Empty, _trimLight, 170f, 8f, 222f, cx, 936f, cz, solid: false));
            Cornice(Box(string.Empty, _trimLight, 140f, 8f, 180f, cx, 1148f, cz, solid: false));
            Cornice(Box(string.Empty, _trimLight, 106f, 8f, 132f, cx, 1320f, cz, solid: false));
            // Four vertical corner strips at ±68 on x and ±88 on z, running from 954 to 1144.
            foreach (int sx in new[] { -1, 1 })
                foreach (int sz in new[] { -1, 1 })
                    Box(string.Empty, _trimLight, 5f, 190f, 7f, cx + sx * 68, 954f, cz + sz * 88, solid: false);
            // 1433 is the top of the last tier (1328 + 105).
            GameObject mast = Mast(cx, cz, 1433f, 260f, 5.5f, 0.7f);
            EmpireMast = mast != null ? mast.GetComponent<Collider>() : null;
            // Repeats Mast's own scaling: 1433 × 1.15 / 6.76 gives a foot height of about 243.8
            // world units.
            EmpireMastFoot = new Vector3(cx, 1433f * HeightScale, cz) / U;
            // The height is 260 × 1.15 / 6.76, about 44.2 world units, and the radii are scaled
            // the same way in world units.
            EmpireMastH = 260f * HeightScale / U; EmpireMastR0 = 5.5f * FootScale / U; EmpireMastR1 = 0.7f * FootScale / U;
            Pins.Add("Empire State Building");
            // Tier adds bounds even when a tier has no collider, so this check depends only on all
            // five Box calls returning objects.
            if (EmpireBoxes.Count == 5)
                SwingRooftops.ForEmpire(EmpireBoxes, EmpireMastFoot, EmpireMastR0, EmpireMastR1, EmpireMastH);
        }

        /// <summary>
        /// Unlike the rooftop check in Empire, this also requires every tier to have carried a
        /// collider.
        /// </summary>
        public static bool EmpireBuilt => EmpireBoxes.Count == 5 && EmpireTiers.Count == 5 && EmpireMastFoot != Vector3.zero;

        private static void Tier(GameObject go) {
            if (go == null) return;
            Collider solid = go.GetComponent<Collider>();
            if (solid != null) EmpireTiers.Add(solid);
            // The bounds are in world units: the object's position as centre and BoxSize as
            // extent.
            EmpireBoxes.Add(new Bounds(go.transform.position, BoxSize(go)));
        }

        private static void Cornice(GameObject go) {
            if (go != null) EmpireCornices.Add(new Bounds(go.transform.position, BoxSize(go)));
        }

        /// <summary>
        /// On the primitive cube the collider size is 1, so the result equals lossyScale. A
        /// textured object's collider may differ, which is why its size is multiplied in.
        /// </summary>
        private static Vector3 BoxSize(GameObject go) {
            BoxCollider box = go.GetComponent<BoxCollider>();
            return box != null ? Vector3.Scale(box.size, go.transform.lossyScale) : go.transform.lossyScale;
        }

        // ---------------------------------------------------------------------- Chrysler Building

        /// <summary>
        /// A square base and shaft, three octagonal steel tapers with dark belts between them, and a mast.
        /// </summary>
        private static void Chrysler(float cx, float cz) {
            // π/8 turns each octagon so its faces, not its corners, point along the axes, lining
            // them up with the square shaft.
            const float yaw = Mathf.PI * 0.125f;
            Box("Chrysler Building",
                Facade(2), 166f, 230f, 228f, cx, 0f, cz);                    // base 166 x 228, 230 tall
            Cap(cx, cz, 170f, 232f, 230f);                                  // its flat roof
            Box("Chrysler Building",
                Facade(2), 128f, 770f, 166f, cx, 232f, cz);                  // shaft
            // The tapers stack with 2-unit gaps: the shaft ends at 1002, and the tapers start at
            // 1004, 1136 and 1243, ending at 1325 where the mast begins.
            Taper("Chrysler Building", _steel, 76f, 55f, 130f, cx, 1004f, cz, 8, yaw);
            Taper("Chrysler Building", _steel, 55f, 32f, 105f, cx, 1136f, cz, 8, yaw);
            Taper("Chrysler Building", _steel, 32f, 12f, 82f, cx, 1243f, cz, 8, yaw);
                                                                             // the spire
            Band(_trimDark, 79f, 6f, cx, 998f, cz, 8, yaw);                       // dark belts under
            // Each 6-unit band ends exactly at the base of the taper above it and is slightly
            // wider than that taper's bottom.
            Band(_trimDark, 58f, 6f, cx, 1130f, cz, 8, yaw);                       // each of the three
            Band(_trimDark, 35f, 6f, cx, 1237f, cz, 8, yaw);                       // tapers
            // The base height equals the top of the third taper (1243 + 82).
            Mast(cx, cz, 1325f, 245f, 4f, 0.55f);
            Pins.Add("Chrysler Building");
        }

        // ---------------------------------------------------------------------- One World Trade Center

        /// <summary>
        /// A dark square podium, three tapering glass sections turned alternately, steel bands at the
        /// set-backs, a steel parapet block and the antenna mast.
        /// </summary>
        private static void OneWorld(float cx, float cz) {
            // With four sides, rot 0 puts corners on the axes (a diamond) and π/4 gives an
            // axis-aligned square, so the middle section is the one turned.
            const float yaw = Mathf.PI * 0.25f;
            const float bandYaw = Mathf.PI * 0.125f;
            Box("One World Trade Center", _dark, 178f, 118f, 178f, cx, 0f, cz);
            Cap(cx, cz, 182f, 182f, 118f);
            // The sections stack at 120, 552 and 984, each 2 above the previous top, and the
            // parapet block at 1406 reaches 1440, where the mast starts.
            Taper("One World Trade Center", _glass, 126f, 104f, 430f, cx, 120f, cz, 4, yaw);
            Taper("One World Trade Center", _glass, 104f, 82f, 430f, cx, 552f, cz, 4, 0f);
            Taper("One World Trade Center", _glass, 82f, 58f, 420f, cx, 984f, cz, 4, yaw);
            // Each band spans the 6 units just below a set-back, covering the 2-unit gap between
            // sections.
            Band(_steel, 106f, 6f, cx, 546f, cz, 8, bandYaw);
            Band(_steel, 84f, 6f, cx, 978f, cz, 8, bandYaw);
            Band(_steel, 60f, 6f, cx, 1398f, cz, 8, bandYaw);
            Box("One World Trade Center", _steel, 72f, 34f, 72f, cx, 1406f, cz);
            Mast(cx, cz, 1440f, 315f, 5f, 0.45f);
            Pins.Add("One World Trade Center");
        }

        // ---------------------------------------------------------------------- United Nations

        /// <summary>A stone plinth under a tall, narrow glass slab.</summary>
        private static void UnitedNations(float cx, float cz) {
            // The glass slab starts at 78, 2 above the 76-unit plinth.
            Box("United Nations Secretariat", _stone, 210f, 76f, 410f, cx, 0f, cz);
            Box("United Nations Secretariat", _glass, 72f, 650f, 330f, cx, 78f, cz);
            // Stone end walls on both sides of the glass, then dark window ledges up both faces.
            Box(string.Empty, _stone, 84f, 650f, 8f, cx, 78f, cz - 185.9f);
            // The offset 185.9 is the scaled glass half-depth (330 × 1.1 / 2 = 181.5) plus the
            // scaled wall half-depth (4.4), so each wall touches a glass face.
            Box(string.Empty, _stone, 84f, 650f, 8f, cx, 78f, cz + 185.9f);
            foreach (float wy in new[] { 170f, 270f, 370f, 470f, 570f, 670f }) {
                // Similarly, 41.2 is roughly the glass half-width (39.6) plus the ledge half-width
                // (1.65), placing the ledges against each face.
                Box(string.Empty, _trimDark, 3f, 4f, 326f, cx - 41.2f, wy, cz, solid: false);
                Box(string.Empty, _trimDark, 3f, 4f, 326f, cx + 41.2f, wy, cz, solid: false);
            }
            // The cap sits at 728, the top of the slab (78 + 650).
            Cap(cx, cz, 84f, 340f, 728f);
            Pins.Add("United Nations Secretariat");
        }

        /// <summary>
        /// A triangular trunk turned along Broadway, a dark crown on top, light bands up the trunk,
        /// a small triangular top taper and a beacon above it.
        /// </summary>
        private static void Flatiron(float cx, float cz, float broadwayAngle) {
            float trx = cx + 4f;
            // Adding 30° to the Broadway angle sets how the triangle's corners face relative to
            // that angle.
            float yaw = broadwayAngle + Mathf.PI / 6f;
            GameObject trunk = new GameObject("Flatiron", typeof(MeshFilter), typeof(MeshRenderer));
            trunk.transform.SetParent(_root, false);
            // The radii and height are written already scaled (for example, 586.5 = 510 × 1.15)
            // because Prism is called directly, bypassing the builders' scaling. The 293.25 centre
            // is half that height.
            Mesh tm = Prism(123.2f / U, 129.8f / U, 586.5f / U, 3, openEnded: true);
            trunk.GetComponent<MeshFilter>().sharedMesh = tm;
            trunk.GetComponent<MeshRenderer>().sharedMaterial = _stone;
            // The collider uses the open-ended mesh, so it has no top or bottom faces.
            trunk.AddComponent<MeshCollider>().sharedMesh = tm;
            trunk.transform.position = new Vector3(trx, 293.25f, cz) / U;
            trunk.transform.rotation = Quaternion.Euler(0f, yaw * 57.29578f, 0f);
            SwingTaperWindows.Attach(trunk, tm);
            GameObject crown = new GameObject("FlatironCrown", typeof(MeshFilter), typeof(MeshRenderer));
            crown.transform.SetParent(_root, false);
            Mesh cm = Prism(124.3f / U, 124.3f / U, 20.7f / U, 3, openEnded: true);
            crown.GetComponent<MeshFilter>().sharedMesh = cm;
            crown.GetComponent<MeshRenderer>().sharedMaterial = _dark;
            crown.transform.position = new Vector3(trx, 596.85f, cz) / U;
            crown.transform.rotation = Quaternion.Euler(0f, yaw * 57.29578f, 0f);
            crown.AddComponent<MeshCollider>().sharedMesh = cm;
            SwingTaperWindows.Attach(crown, cm);
            // The crown's top is 586.5 + 20.7 = 607.2, and this disc closes it using the
            // pre-scaled radius.
            RoofDisc(124.3f, 3, trx, 607.2f, cz, yaw);
            // These heights go through Band's own scaling, so 506 becomes about 582, below the
            // trunk top.
            foreach (float by in new[] { 138f, 278f, 418f, 506f })
                Band(_trimLight, 120f, 4f, trx, by, cz, 3, yaw);
            // Taper scales its base, and 528 × 1.15 = 607.2 puts it exactly on the crown top.
            Taper("Flatiron Building", _trimLight, 64f, 56f, 30f, trx, 528f, cz, 3, yaw);
            // Uses the trunk's wider bottom radius. Its numbers are already scaled, so they go
            // straight to Record.
            Bounds2 b = RadialBounds(129.8f, 3, yaw);
            Record(trx + b.cx, cz + b.cz, b.w, b.d, 0f, 607.2f);
            // 647.45 is above the top taper's scaled top, 607.2 + 34.5 = 641.7.
            _beacons?.Add(new Vector3(trx, 647.45f, cz) / U);
            Pins.Add("Flatiron Building");
        }
    }
}
