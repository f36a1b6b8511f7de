/*
 * Builds the submarine at run time entirely from code: a hull turned from a profile, dome, sail,
 * fins, duct, propeller, lamps, cabin interior, colliders and a kinematic rigidbody, all under one
 * child object of this component. Build() is the single entry point; the static helpers supply
 * hull profiles, generated textures and object factories that parent each new piece under a given
 * transform with local placement. Build stores the parts that move or change later (hatch hinge,
 * sail planes, flap hinges, propeller pivot, yoke, lamp, strobe and screen materials) in the
 * class's fields, and it records rest rotations before anything can change them. HullRadiusAt must
 * stay in step with HullProfile, because the fins are seated on the surface that the profile
 * produces.
 */
using System.Collections.Generic;
using UnityEngine;
using static Swing.UnityPort.SwingPrimitives;

namespace Swing.UnityPort
{
    public sealed partial class SwingSub : MonoBehaviour
    {
        static List<Vector2> HullProfile()
        {
            // Point list ordered from the stern forward: 17 taper stations from TailEnd to
            // BodyAft, then 6 straight stations up to CollarZ, so 23 points fit within the
            // reserved capacity.
            var p = new List<Vector2>(40);
            const int n = 16;
            for (int i = 0; i <= n; i++)
            {
                // c runs from 1 down to 0, so the first point is at TailEnd and the last taper
                // point is at BodyAft.
                float c = 1f - i / (float)n;
                float z = Mathf.Lerp(BodyAft, TailEnd, c);
                // Elliptic taper: at c = 0 the radius is 1.2; at c = 1 it is 1.2·sqrt(0.03) ≈
                // 0.208, which the floor lifts to 0.21 so the stern keeps a small blunt end.
                float r = Mathf.Max(0.21f, 1.2f * Mathf.Sqrt(Mathf.Max(0f, 1f - 0.97f * c * c)));
                p.Add(new Vector2(z, r));
            }
            const int stops = 6;
            // Starts at i = 1 because the taper loop already emitted the BodyAft point at radius
            // 1.2, so no duplicate station is added.
            for (int i = 1; i <= stops; i++)   // the cylindrical body, full width to the collar
                p.Add(new Vector2(Mathf.Lerp(BodyAft, CollarZ, i / (float)stops), 1.2f));
            return p;
        }

        /// <summary>
        /// Radius formula matching the points of HullProfile for stations from TailEnd to CollarZ,
        /// plus the forward ellipse whose 1.3 length matches the viewport dome; used to place the
        /// tail fins on the hull surface.
        /// </summary>
        static float HullRadiusAt(float z)   // outer wall at a body-local station
        {
            if (z >= BodyAft && z <= CollarZ) return 1.2f;
            // Forward of the collar the radius falls off as an ellipse: at CollarZ + 0.65 it is
            // 1.2·sqrt(0.75) ≈ 1.04, and from CollarZ + 1.3 onward the clamp holds it at 0.
            if (z > CollarZ) return 1.2f * Mathf.Sqrt(Mathf.Max(0f, 1f - Sq((z - CollarZ) / 1.3f)));
            // Inverts the Lerp in HullProfile, so the same c and radius come out; stations behind
            // TailEnd clamp to c = 1 and return 0.21.
            float c = Mathf.Clamp01((BodyAft - z) / (BodyAft - TailEnd));
            return Mathf.Max(0.21f, 1.2f * Mathf.Sqrt(Mathf.Max(0f, 1f - 0.97f * c * c)));
        }
        static float Sq(float x) => x * x;

        /// <summary>
        /// Each call allocates a new texture, so the on and off lens materials each get their own
        /// copy.
        /// </summary>
        static Texture2D LensTex()
        {
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "Lamp lens (sub)" };
            var px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // Distance from the texel centre to the texture centre, scaled so 1 is the
                    // midpoint of an edge; corners reach about 1.39 and fall in the outermost
                    // band.
                    float d = new Vector2(x + 0.5f - 32f, y + 0.5f - 32f).magnitude / 32f;
                    // Four stepped bands, truncated by the byte cast: 255 in the core, then 140,
                    // 63 and 20 toward the rim.
                    float v = (d < 0.62f ? 1f : d < 0.8f ? 0.55f : d < 0.92f ? 0.25f : 0.08f) * 255f;
                    byte c = (byte)v;
                    px[y * 64 + x] = new Color32(c, c, c, 255);
                }
            t.SetPixels32(px); t.Apply();
            return t;
        }

        /// <summary>0 = sonar rings with a sweep, 1 = chart with a coastline and a track line,
        /// 2 = depth sounding against a descending depth line.</summary>
        static Texture2D ScreenTex(int kind)
        {
            // Every call builds a new 96×64 texture; any kind other than 0 or 1 falls through to
            // the depth sounding.
            var t = new Texture2D(96, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "Console screen (sub)" };
            var px = new Color32[96 * 64];
            // SetPixels32 treats row 0 as the bottom row, so larger y means higher on the screen.
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 96; x++)
                {
                    float r = 0.02f, g = 0.08f, b = 0.10f;   // dim screen background
                    if (kind == 0)
                    {
                        // Radius scaled so 1.0 lands about 29.4 texels from the centre, just
                        // inside the 32-texel half-height.
                        float rr = new Vector2(x - 48f, y - 32f).magnitude / 29.44f;
                        float a = Mathf.Atan2(y - 32f, x - 48f);
                        bool ring = Mathf.Abs(rr - 0.33f) < 0.025f || Mathf.Abs(rr - 0.66f) < 0.025f || Mathf.Abs(rr - 1f) < 0.03f;
                        // Sweep brightness is 1 at angle 0.6 rad and falls linearly to 0 at 1.8
                        // rad; Repeat wraps angles below 0.6 close to 2π, so they give 0, for
                        // example 1.2 rad gives 0.5.
                        float swp = rr < 1f ? Mathf.Clamp01(1f - Mathf.Repeat(a - 0.6f, 6.2831853f) / 1.2f) : 0f;
                        if (ring) { r = 0.1f; g = 0.75f; b = 0.6f; }
                        // Sweep is added on top of the ring colour and can exceed 1; the clamp at
                        // the pixel write limits it.
                        g += swp * 0.55f; b += swp * 0.35f;
                        // Blip placed at 1.9 rad, just past where the sweep fades to zero.
                        if (Mathf.Abs(rr - 0.52f) < 0.05f && Mathf.Abs(a - 1.9f) < 0.12f)   // a contact blip
                        { r = 0.9f; g = 0.95f; b = 0.6f; }
                    }
                    else if (kind == 1)
                    {   // a chart with a coastline, a grid and an own-track line
                        // Grid lines every 12 texels in both directions, including row and column
                        // 0.
                        bool grid = (x % 12 == 0) || (y % 12 == 0);
                        float coast = Mathf.Sin(x * 0.11f) * 7f + 40f;
                        // Texels above the sine coastline (y between 33 and 47) are drawn as land.
                        bool land = y > coast;
                        if (land) { r = 0.08f; g = 0.12f; b = 0.10f; }
                        if (grid) { g += 0.12f; b += 0.12f; }
                        // Track line about 2.6 texels thick following y = 10 + 0.33x plus a
                        // wobble, limited to columns 9 to 83.
                        if (Mathf.Abs(y - (10f + x * 0.33f + Mathf.Sin(x * 0.07f) * 5f)) < 1.3f && x > 8 && x < 84)
                        { r = 1f; g = 0.78f; b = 0.25f; }
                    }
                    else
                    {   // a depth sounding
                        float depth = 39.68f - Mathf.Sin(x * 0.09f) * 9f - x * 0.15f;   // trace descends
                        bool line = Mathf.Abs(y - depth) < 1.2f;
                        if (line) { r = 0.3f; g = 0.95f; b = 1f; }
                        // Boundary sits Cell below the trace with its own wobble; everything under
                        // it takes the seabed colour, drawn after the trace so it wins where they
                        // overlap.
                        bool water = y < depth - Cell - Mathf.Sin(x * 0.21f) * 3f;
                        if (water) { r = 0.16f; g = 0.12f; b = 0.08f; }             // seabed below the trace
                        if (x % 16 == 0 && y % 3 == 0) { g += 0.10f; b += 0.12f; }  // range ticks
                    }
                    // Channels are clamped before scaling because the additive sweep, grid and
                    // tick terms can push them past 1.
                    px[y * 96 + x] = new Color32((byte)(Mathf.Clamp01(r) * 255), (byte)(Mathf.Clamp01(g) * 255), (byte)(Mathf.Clamp01(b) * 255), 255);
                }
            t.SetPixels32(px); t.Apply();
            return t;
        }

        /// <summary>
        /// Factory for a mesh object; passing false to SetParent makes the local position, rotation
        /// and scale act relative to the parent, and the shared mesh and material are assigned
        /// without per-object copies. Note the order: rotation comes before scale here, the reverse
        /// of Prim.
        /// </summary>
        static Transform Piece(Transform parent, string name, Mesh mesh, Material m,
                               Vector3 local, Quaternion rot, Vector3 scale, bool shadows = true)
        {
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local; go.transform.localRotation = rot; go.transform.localScale = scale;
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            var rd = go.GetComponent<MeshRenderer>();
            rd.sharedMaterial = m;
            if (!shadows) { rd.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; rd.receiveShadows = false; }
            return go.transform;
        }
        /// <summary>
        /// Same as Piece for primitive shapes created through SwingPrimitives.Create; scale comes
        /// before rotation in this signature, and the renderer check lets a shape without a
        /// Renderer pass through.
        /// </summary>
        static Transform Prim(Transform parent, string name, PrimitiveType type, Material m,
                              Vector3 local, Vector3 scale, Quaternion rot, bool shadows = true)
        {
            var t = SwingPrimitives.Create(parent, name, type, m);
            t.localPosition = local; t.localRotation = rot; t.localScale = scale;
            if (!shadows) { var r = t.GetComponent<Renderer>(); if (r) { r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false; } }
            return t;
        }
        /// <summary>
        /// The size is applied as local scale, so children of the returned box would inherit that
        /// stretch.
        /// </summary>
        static Transform Box(Transform parent, string name, Material m, Vector3 local, Vector3 size, Quaternion rot)
            => Prim(parent, name, PrimitiveType.Cube, m, local, size, rot);
        /// <summary>
        /// The size is baked into a new mesh at unit scale, so the rounding radius stays round;
        /// each call generates its own mesh.
        /// </summary>
        static Transform RBox(Transform parent, string name, Material m, Vector3 local, Vector3 size, float radius, Quaternion rot)
            => Piece(parent, name, SwingPrimitives.RoundedBox(size, radius, 10, 16), m, local, rot, Vector3.one);

        /// <summary>
        /// Assumes the fields _flaps and _flapBase hold at least four entries and that _cols,
        /// _floods and _navLights already exist, since this method writes to them without creating
        /// them.
        /// </summary>
        void Build()
        {
            // Everything is built under this new child rather than on this object, so the
            // rigidbody and colliders below belong to the child.
            var docks = new GameObject("The sub (SwingSub)"); _root = docks.transform; _root.SetParent(transform, false);
            _body = docks.AddComponent<Rigidbody>();
            // Kinematic, so physics never moves it and script must; interpolation smooths its
            // rendered motion between physics steps.
            _body.isKinematic = true; _body.useGravity = false;   // an always-kinematic body
            _body.interpolation = RigidbodyInterpolation.Interpolate;

            var hullM   = Std("Hull", new Color(0.030f, 0.032f, 0.036f), 0.82f, 0.25f);   // near-black iron
            var finM    = Std("Fins", new Color(0.035f, 0.037f, 0.040f), 0.55f, 0.2f);
            var deckM   = Std("Casing deck", new Color(0.075f, 0.078f, 0.085f), 0.12f, 0f);
            var trimM   = Std("Trim", new Color(0.78f, 0.62f, 0.36f), 0.8f, 0.95f);     // brass collar
            var propM   = Std("Propeller", new Color(0.62f, 0.45f, 0.26f), 0.72f, 0.95f);
            var hardM   = Std("Fittings", new Color(0.32f, 0.33f, 0.35f), 0.6f, 0.85f);
            var paneM   = Std("Window band", new Color(0.010f, 0.012f, 0.016f), 0.95f, 0.1f);
            var seatM   = Std("Seat leather", new Color(0.78f, 0.70f, 0.58f), 0.38f, 0f); // cream
            var consoleM= Std("Console", new Color(0.05f, 0.052f, 0.058f), 0.6f, 0.3f);
            var liningM = Std("Cabin lining", new Color(0.62f, 0.60f, 0.56f), 0.25f, 0f);
            var floorM  = Std("Cabin floor", new Color(0.20f, 0.17f, 0.14f), 0.35f, 0f);
            _glass = GlassMat();

            // ── HULL: a long lathe hull with a tapered stern.
            Piece(_root, "Hull", Lathe("Hull", HullProfile(), 40, false, 0f), hullM,
                  Vector3.zero, Quaternion.identity, Vector3.one);

            // Collar — the brass trim ring.
            var collarProfile = new List<Vector2> { new(CollarZ - 0.10f, 1.19f), new(CollarZ - 0.06f, 1.25f), new(CollarZ + 0.10f, 1.25f), new(CollarZ + 0.14f, 1.18f), new(CollarZ + 0.04f, 1.12f) };
            // Closed five-point cross-section straddling CollarZ, swept to a ring whose outer
            // radius of 1.25 stands just proud of the 1.2 hull.
            Piece(_root, "Collar", RingMesh("Collar", collarProfile, 40), trimM, Vector3.zero, Quaternion.identity, Vector3.one);

            // ── VIEWPORT DOME: a glass quarter-ellipse lathe in front of the collar.
            var domeGlass = new List<Vector2>();
            // Quarter ellipse from (CollarZ, 1.17) to (CollarZ + 1.3, 0); the 1.17 radius tucks
            // just inside the collar's 1.19 inner edge.
            const int domeSegs = 12;
            for (int i = 0; i <= domeSegs; i++) {
                float a = i / (float)domeSegs * (Mathf.PI / 2f);
                domeGlass.Add(new Vector2(CollarZ + 1.3f * Mathf.Sin(a), 1.17f * Mathf.Cos(a)));
            }
            // Glass casts and receives no shadows (last argument false).
            Piece(_root, "Viewport", Lathe("Viewport", domeGlass, 40, false, 0f), _glass,
                  Vector3.zero, Quaternion.identity, Vector3.one, false);

            // Trim line along both sides of the hull.
            for (int side = -1; side <= 1; side += 2)
                Box(_root, "Trim line", trimM, new Vector3(side * (1.2f + 0.004f), 0.05f, 0.75f),
                    new Vector3(0.012f, 0.045f, 5.1f), Quaternion.identity);

            // ── CASING DECK: a rounded box along the top of the hull.
            RBox(_root, "Casing deck", deckM, new Vector3(0f, 1.13f, 0.15f),
                 new Vector3(1.25f, 0.14f, 5.9f), 0.05f, Quaternion.identity);

            // Small cleats along the deck, alternating sides.
            for (int i = 0; i < 6; i++)
                Box(_root, "Cleat", hardM, new Vector3((i % 2 == 0 ? -1 : 1) * 0.52f, 1.215f, -2.2f + i * 1.0f),
                    new Vector3(0.05f, 0.03f, 0.18f), Quaternion.identity);

            // ── SAIL on top, with window bands and a brass cap.
            Piece(_root, "Sail", SailMesh(), hullM, Vector3.zero, Quaternion.identity, Vector3.one);
            // Shared height for all three window bands.
            float windowV = 2.13f;
            for (int side = -1; side <= 1; side += 2)   // side window bands
            { float zL = CabinZ0 - 0.26f, x = side * 0.36f;
              // Side bands sit at x = ±0.36, yawed ±23° so they follow the sail's taper.
              Box(_root, "Window band", paneM, new Vector3(x, windowV, zL), new Vector3(0.02f, 0.16f, 0.75f), Quaternion.Euler(0f, side * 23f, 0f)); }
            Box(_root, "Window band", paneM, new Vector3(0f, windowV, 0.04f + CabinZ0),   // the forward window
                new Vector3(0.4f, 0.16f, 0.04f), Quaternion.identity);
            // Passed twice to Foil as the two size values; the cap is then stretched 3% in x and
            // 2% in z.
            float capR = 2.236f;
            Piece(_root, "Sail cap", Foil("Sail cap", 0.025f, capR, capR, 0f, 0.34615386f, 1), trimM,
                  new Vector3(0f, 2.545f, 0.04f + CabinZ0), Quaternion.identity, new Vector3(1.03f, 1f, 1.02f));

            // ── HATCH: coaming, hinged lid and wheel.
            Prim(_root, "Hatch coaming", PrimitiveType.Cylinder, hardM, HatchLocal + new Vector3(0f, 0.03f, 0f), new Vector3(0.74f, 0.03f, 0.74f), Quaternion.identity);
            // Pivot sits 0.36 behind the hatch centre and the lid is offset 0.36 forward on it, so
            // rotating this transform swings the lid about its rear edge with the wheel following.
            var hin = new GameObject("Hatch hinge").transform; hin.SetParent(_root, false); hin.localPosition = HatchLocal + new Vector3(0f, 0.065f, -0.36f);
            _hatchLid = hin;
            Prim(hin, "Hatch lid", PrimitiveType.Cylinder, finM, new Vector3(0f, 0f, 0.36f), new Vector3(0.7f, 0.035f, 0.7f), Quaternion.identity);
            Prim(hin, "Hatch wheel", PrimitiveType.Cylinder, hardM, new Vector3(0f, 0.04f, 0.36f), new Vector3(0.32f, 0.012f, 0.32f), Quaternion.identity);

            // ── MAST and SAIL PLANES (port / starboard, pivoting about their base rotation).
            Prim(_root, "Mast", PrimitiveType.Cylinder, finM, new Vector3(0f, 2.77f, 1.35f), new Vector3(0.06f, 0.22f, 0.06f), Quaternion.identity);
            // One mesh shared by both planes; the port copy is rolled +90° and the starboard copy
            // −90°.
            var planeG = Foil("Sail plane", 1.05f, 0.7f, 0.42f, 0.18f, 0.12f, 4);
            float planeZ = 1.75f, planeY = 1.7f;
            _planeR = Piece(_root, "Sail plane (starboard)", planeG, finM, new Vector3(0.36f, planeY, planeZ), Quaternion.Euler(0f, 0f, -90f), Vector3.one);
            _planeL = Piece(_root, "Sail plane (port)", planeG, finM, new Vector3(-0.36f, planeY, planeZ), Quaternion.Euler(0f, 0f, 90f), Vector3.one);
            // Rest rotations captured right after placement, so later deflection can be applied
            // relative to them.
            _planeRBase = _planeR.localRotation;
            _planeLBase = _planeL.localRotation;

            // Four tail fins around the stern, 90° apart starting at 45°, each with a hinged flap.
            const int deflectors = 4;
            // One fin mesh and one flap mesh shared by all four fins.
            var finG = Foil("Fin", 0.86f, 0.62f, 0.38f, 0.32f, 0.11f, 4);
            var flapL = Foil("Flap", 0.86f, 0.30f, 0.2f, 0.1f, 0.08f, 4);
            for (int i = 0; i < deflectors; i++)
            {
                // Mount angles 45°, 135°, 225°, 315°; the −90° roll turns Vector3.up into each
                // direction, e.g. i = 0 rolls −45° giving (0.707, 0.707, 0), upper starboard.
                float ax = 45f + i * 90f;
                var nozzleRot = Quaternion.Euler(0f, 0f, ax - 90f);
                float nozzleZ = -3.15f;
                // Radius sampled 0.3 aft of the fin station and reduced by 0.04 so the root sinks
                // into the tapering hull.
                float blRadius = HullRadiusAt(nozzleZ - 0.3f) - 0.04f;   // set slightly into the hull surface
                var nozzleDir = nozzleRot * Vector3.up;
                Piece(_root, "Fin", finG, finM, nozzleDir * blRadius + new Vector3(0f, 0f, nozzleZ), nozzleRot, Vector3.one);
                var hinge = new GameObject("Flap hinge").transform;
                hinge.SetParent(_root, false);
                // Flap pivot sits 0.03 further in and 0.6 aft of the fin, oriented like the fin,
                // so turning the hinge pivots the flap about the fin's trailing edge.
                hinge.localPosition = nozzleDir * (blRadius - 0.03f) + new Vector3(0f, 0f, nozzleZ - 0.6f);
                hinge.localRotation = nozzleRot;
                Piece(hinge, "Flap", flapL, finM, Vector3.zero, Quaternion.identity, Vector3.one);
                // The hinge and its rest rotation are stored per slot for later deflection.
                _flaps[i] = hinge; _flapBase[i] = nozzleRot;
            }

            // ── DUCT RING around the propeller.
            var ringProfile = new List<Vector2>(16);
            const int nozzleSteps = 12;
            // Twelve-point closed cross-section around z = −5, radius 0.7: 0.36 long in z, bulging
            // 0.06 outward and 0.035 inward, with the aft half nudged up to 0.04 forward; at a = 0
            // the point is (−4.64, 0.7), the duct's leading edge.
            for (int i = 0; i < nozzleSteps; i++) { float a = i / (float)nozzleSteps * Mathf.PI * 2f; float s = Mathf.Sin(a); ringProfile.Add(new Vector2(-5f + 0.36f * Mathf.Cos(a) + (Mathf.Cos(a) > 0 ? 0f : 0.04f * s), 0.7f + (s > 0 ? 0.06f : 0.035f) * s)); }
            Piece(_root, "Duct", RingMesh("Duct", ringProfile, 36), finM, Vector3.zero, Quaternion.identity, Vector3.one);
            Box(_root, "Duct lamp mount", hardM, new Vector3(0f, 0.8f, -5f), new Vector3(0.06f, 0.06f, 0.12f), Quaternion.identity);

            // Four struts holding the duct.
            var strutCrossG = Foil("Strut", AsternK, 0.22f, 0.2f, 0.02f, 0.14f, 2);
            // Struts at 0°, 90°, 180°, 270°, 0.3 out from the axis at z = −4.64, the same station
            // as the duct's leading edge.
            for (int i = 0; i < 4; i++) { var rot = Quaternion.Euler(0f, 0f, 90f * i); Piece(_root, "Duct strut", strutCrossG, finM, rot * Vector3.up * 0.3f + new Vector3(0f, 0f, -4.64f), rot, Vector3.one); }

            // ── REAR PROPELLER: hub and blades on their own child spinning about local Z.
            var hubProfile = new List<Vector2>();
            // Absolute z stations from −5.42 to −4.75, radius growing from 0.02 to 0.21.
            hubProfile.Add(new Vector2(-5.42f, 0.02f));
            hubProfile.Add(new Vector2(-5.3f, 0.12f));
            hubProfile.Add(new Vector2(-5.1f, 0.19f));
            hubProfile.Add(new Vector2(-4.75f, 0.21f));
            // The pivot sits on the axis at z = −4.95, so spinning it about local Z turns the hub
            // and blades around the hull's centreline.
            _prop = new GameObject("Propeller").transform; _prop.SetParent(_root, false); _prop.localPosition = new Vector3(0f, 0f, -4.95f);
            // The +4.95 offset cancels the pivot position, so the hub profile's absolute z values
            // land where written.
            Piece(_prop, "Hub", Lathe("Hub", hubProfile, 20, false, 0f), propM, new Vector3(0f, 0f, 4.95f), Quaternion.identity, Vector3.one);

            // Five pitched blades, 72° apart.
            const int cbL = 5;
            for (int i = 0; i < cbL; i++)
            { float ang = i * 360f / cbL;
              var blade = new GameObject("Blade").transform;
              blade.SetParent(_prop, false);
              // Each blade gets its own pivot turned by 0°, 72°, 144°, 216°, 288°, so one offset
              // and pitch serve all five.
              blade.localRotation = Quaternion.Euler(0f, 0f, ang);
              // Blade centred 0.38 out along the pivot's Y, pitched 32° about Y and raked −6°
              // about X.
              RBox(blade, "Blade", propM, new Vector3(0f, 0.38f, -0.02f), new Vector3(0.2f, 0.42f, 0.022f), 0.009f, Quaternion.Euler(0f, 32f, 0f) * Quaternion.Euler(-6f, 0f, 0f));
            }

            // ── LAMPS ──
            _lensOn = Glow("Lamp lens", new Color(7f, 7.4f, 7.6f), LensTex());
            // Off lens reuses the same pattern with a near-black colour, so switching material
            // dims the lamp without a layout change.
            _lensOff = Glow("Lamp lens (off)", new Color(0.05f, 0.055f, 0.06f), LensTex());
            // Positive X rotation tips the beam 9° downward; yaw ±7° splays the two spots outward.
            Lamp(LampL, Quaternion.Euler(9f, -7, 0f), true, finM, hardM);    // port spot
            Lamp(LampR, Quaternion.Euler(9f, 7, 0f), true, finM, hardM);    // starboard spot
            // Chin floods point 52° down to light the area below the bow.
            Lamp(ChinL, Quaternion.Euler(52f, -10, 0f), false, finM, hardM); // port chin flood
            Lamp(ChinR, Quaternion.Euler(52f, 10, 0f), false, finM, hardM);  // starboard chin flood

            // Nav lights: port, starboard, masthead, stern.
            Nav("Port light", new Vector3(-0.47f, 2.23f, 1.48f), new Color(5f, 0.25f, 0.18f), new Color(1f, 0.1f, 0.06f));
            Nav("Starboard light", new Vector3(0.47f, 2.23f, 1.48f), new Color(0.2f, 5f, 0.9f), new Color(0.1f, 1f, 0.35f));
            Nav("Masthead light", new Vector3(0, 3.02f, 1.35f), new Color(5f, 5f, 4.6f), new Color(1f, 0.96f, 0.85f));
            Nav("Stern light", new Vector3(0, 0.86f, -5f), new Color(5f, 5f, 4.6f), new Color(1f, 0.96f, 0.85f));
            _strobeOn = Glow("Strobe", new Color(14f, 14f, 15f), null); _strobeOff = Glow("Strobe (off)", new Color(0.15f, 0.15f, 0.16f), null);
            // Strobe starts with its off material; its Renderer is kept so the material can be
            // swapped.
            _strobeR = Prim(_root, "Strobe", PrimitiveType.Capsule, _strobeOff, new Vector3(0f, 2.61f, 0f), Vector3.one * 0.07f, Quaternion.identity, false).GetComponent<Renderer>();
            // Light placed 0.15 above the strobe capsule.
            _strobeLight = PointLight(_strobeR.transform.localPosition + Vector3.up * 0.15f, Color.white, 0f, 9f, "Strobe");

            // ── INTERIOR: lined cabin, floor, bulkhead, hatch trunk and ladder,
            //    two seats, helm console with screens, yoke, cabin light and trim lights.
            var liningProfile = new List<Vector2> { new(1.85f, 1.14f), new(2.6f, 1.14f), new(3.22f, 1.14f) };
            // Constant radius of 1.14, just inside the 1.2 hull, spanning the cabin from z 1.85 to
            // 3.22; it casts and receives no shadows.
            Piece(_root, "Cabin lining", Lathe("Cabin lining", liningProfile, 36, true, 0f), liningM,
                  Vector3.zero, Quaternion.identity, Vector3.one, false);
            // Half-chord where the horizontal plane at FloorY cuts the 1.14 lining circle; for
            // example FloorY = −0.78 would give sqrt(1.2996 − 0.6084) ≈ 0.83, a floor 1.66 wide.
            // FloorY must not exceed 1.14 in size or the root is NaN.
            float floorDepth = Mathf.Sqrt(Sq(1.14f) - Sq(FloorY));   // half-width of the floor where it meets the curved wall
            Box(_root, "Cabin floor", floorM, new Vector3(0, -0.78f, SailTop), new Vector3(floorDepth * 2, 0.06f, 1.45f), Quaternion.identity);
            // A 90° turn about X stands the flat disc upright across the hull axis.
            Prim(_root, "Bulkhead", PrimitiveType.Cylinder, liningM, new Vector3(0, 0, CabinZ0), new Vector3(2.32f, 0.03f, 2.32f), Quaternion.Euler(90, 0, 0), false);
            Prim(_root, "Trunk ring", PrimitiveType.Cylinder, hardM, new Vector3(0, 0.55f, 1.84f), new Vector3(0.62f, 0.02f, 0.62f), Quaternion.Euler(90, 0, 0), false);
            // Door sits 0.01 forward of the ring so the two discs do not occupy the same plane.
            Prim(_root, "Trunk door", PrimitiveType.Cylinder, finM, new Vector3(0, 0.55f, 1.83f), new Vector3(0.56f, 0.015f, 0.56f), Quaternion.Euler(90, 0, 0), false);
            for (int side = -1; side <= 1; side += 2) Prim(_root, "Ladder rail", PrimitiveType.Cylinder, hardM, new Vector3(side * 0.2f, -0.1f, 1.95f), new Vector3(0.035f, 0.62f, 0.035f), Quaternion.identity, false);
            // Rungs at y −0.45, −0.15, 0.15, 0.45, turned about Z to run across the ladder.
            for (int i = 0; i < 4; i++) Prim(_root, "Ladder rung", PrimitiveType.Cylinder, hardM, new Vector3(0, -0.45f + i * 0.3f, 1.95f), new Vector3(0.03f, 0.2f, 0.03f), Quaternion.Euler(0, 0, 90), false);
            for (int side = -1; side <= 1; side += 2) Seat(side * SeatX, seatM, consoleM, hardM);
            // Console tilted −28° about X; the screens below are its children so they follow the
            // tilt.
            var console = RBox(_root, "Console", consoleM, new Vector3(0, -0.48f, 3.14f), new Vector3(1.55f, 0.36f, 0.32f), 0.05f, Quaternion.Euler(-28, 0, 0));
            _screenSonar = Glow("Screen · sonar", new Color(1.4f, 1.4f, 1.4f), ScreenTex(0));
            _screenNav = Glow("Screen · chart", new Color(1.3f, 1.3f, 1.3f), ScreenTex(1));
            _screenDepth = Glow("Screen · depth", new Color(1.3f, 1.3f, 1.3f), ScreenTex(2));
            // Order sets placement: chart at x = −0.47, sonar centred, depth at +0.47.
            var scr = new[] { _screenNav, _screenSonar, _screenDepth };
            // y = 0.184 puts each quad 0.004 above the console's 0.18 half-height so it does not
            // sit in the same plane as the surface.
            for (int i = 0; i < 3; i++) Prim(console, "Screen", PrimitiveType.Quad, scr[i], new Vector3((i - 1) * 0.47f, 0.184f, 0.01f), new Vector3(0.4f, 0.25f, 1), Quaternion.Euler(90, 0, 0), false);
            // Yoke pivot sits in front of the −SeatX seat; the bar and grips are its children and
            // turn with it.
            _yoke = new GameObject("Yoke").transform; _yoke.SetParent(_root, false); _yoke.localPosition = new(-SeatX, 0.02f, 2.86f);
            // Column is parented to the root, not the yoke, so it stays fixed when the yoke moves.
            Prim(_root, "Yoke column", PrimitiveType.Cylinder, hardM, new Vector3(-SeatX, -0.12f, 3f), new Vector3(0.04f, 0.16f, 0.04f), Quaternion.Euler(-40, 0, 0), false);
            Box(_yoke, "Yoke bar", consoleM, Vector3.zero, new Vector3(0.36f, 0.035f, 0.035f), Quaternion.identity);
            for (int side = -1; side <= 1; side += 2) Prim(_yoke, "Yoke grip", PrimitiveType.Cylinder, seatM, new Vector3(side * 0.17f, 0.05f, 0), new Vector3(0.04f, 0.07f, 0.04f), Quaternion.identity, false);
            _cabinLight = PointLight(new Vector3(0, 0.55f, 2.4f), new Color(1f, 0.82f, 0.62f), 0.9f, 3.2f, "Cabin");
            var stripM = Lit("Cabin trim light", new Color(0.10f, 0.10f, 0.10f), new Color(0.2f, 0.75f, 0.9f) * 1.6f, 0.3f);
            // Strips sit 0.02 in from the floor's edge and 0.04 above the floor's top face at
            // −0.75.
            for (int side = -1; side <= 1; side += 2) Box(_root, "Cabin trim light", stripM, new Vector3(side * (floorDepth - 0.02f), -0.71f, SailTop), new Vector3(0.02f, 0.015f, 1.3f), Quaternion.identity);

            // ── COLLIDERS on the root: a capsule along the hull, a box for the sail, a box for the deck.
            var col = docks.AddComponent<CapsuleCollider>();
            // direction 2 runs the capsule along local Z; height 9.6 centred at −0.1 spans z from
            // −4.9 to 4.7, with the hull radius.
            col.direction = 2; col.radius = 1.2f; col.height = 9.6f; col.center = new Vector3(0, 0, -0.1f);
            var colDome = docks.AddComponent<BoxCollider>();
            // Box around the sail; its length along Z is taken from SeatZ.
            colDome.center = new Vector3(0f, 1.875f, 0.72f); colDome.size = new Vector3(0.82f, 1.35f, SeatZ);
            var colDeck = docks.AddComponent<BoxCollider>();
            // Follows the casing deck's footprint, 0.02 thinner and 0.01 higher than the visual
            // deck.
            colDeck.center = new Vector3(0, 1.14f, 0.15f);
            colDeck.size = new Vector3(1.25f, 0.12f, 5.9f);
            // Colliders are registered in _cols; SwingSubHatch is added on the same object and
            // given a back-reference to this component.
            _cols.Add(col); _cols.Add(colDome); _cols.Add(colDeck);
            _hatch = docks.AddComponent<SwingSubHatch>(); _hatch.sub = this;

            SetLights(_lights, true);
            // Renderer count includes inactive children (the true argument).
            Debug.Log($"[SWING] sub · built: {_root.GetComponentsInChildren<Renderer>(true).Length} pieces, {_floods.Count + _navLights.Count + 2} lights");
        }
    }
}
