/*
 * Paints two fish skins from per-texel colour functions, builds a lofted shark body mesh with
 * fins, gill slashes and eyes, and works out where that body may stand and drift in the sea
 * cavern. The mesh and placement code share static state: GiantMake sets up the material, the mesh
 * and the fitting grid. GiantPlace stores a lens position and axis, and GiantPlaceAgain turns them
 * into a start spot, a room to drift, a speed and a side. GiantTravel then maps swim time to
 * distance, and GiantDraw or GiantReplay draws the pose live or from a recording. The last region
 * tracks whether the plain version 2 sea is picked in place of the hybrid, and drops that choice
 * when a save loads or the dam story stops.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Swing.UnityPort
{
    public sealed partial class SwingDam : MonoBehaviour
    {
        #region Cast skins

        /// <summary>
        /// Paints a 128 by 128 texture with Paint. Each texel's region is chosen first by v (below
        /// 0.19 is the head), then by u (below 0.47 is the belly plate, above it the shell). A
        /// small patch in the top right corner gets one flat colour before any region test.
        /// </summary>
        private static Texture2D CastTurtleSkin()
        {
            return Paint(128, 128, (float u, float v) =>
            {
                if (u > 0.95f && v > 0.95f)
                {
                    return new Color(SchBaitLen, 0.26f, 0.15f);
                }

                Color moss = new Color(0.32f, 0.37f, 0.18f);
                Color ochre = new Color(0.52f, 0.43f, 0.2f);
                Color seam = new Color(0.12f, 0.14f, PitHeight);
                Color cream = new Color(0.88f, 0.84f, LightBeamEnd);
                Color olive = new Color(0.2f, 0.24f, 0.13f);

                // The head: a rippled olive over cream, with one eye.
                if (v < 0.19f)
                {
                    // The product of two warped sines, taken as an absolute value, stays in 0..1.
                    // It sets the olive weight, and the next line fades the result back toward
                    // cream along u.
                    float ripple = Mathf.Abs(
                        Mathf.Sin(u * SndPassNear + Mathf.Sin(v * 50f) * 1.2f)
                        * Mathf.Sin(v * 64f + Mathf.Sin(u * CastGridU) * 1.5f));
                    Color head = Color.Lerp(cream, olive, Smooth(0.1f, 0.32f, ripple));
                    head = Color.Lerp(cream, head, Smooth(SearchLampR, 0.5f, u));
                    // v is scaled by 5, so the 0..0.19 head strip spans 0..0.95 and the eye reads
                    // as round. Its centre at 0.3 is v 0.06. Within 0.032 of the centre the texel
                    // is black, and from 0.032 to 0.05 it is a brown ring.
                    float eye = Vector2.Distance(new Vector2(u, v * 5f), new Vector2(LightBeamEnd, 0.3f));
                    if (eye < 0.05f)
                    {
                        head = eye < 0.032f
                            ? new Color(0.02f, 0.02f, 0.02f)
                            : new Color(0.55f, 0.45f, 0.2f);
                    }

                    return head;
                }

                // The fraction along the body below the head, 0 at v 0.19, rising by FinSink per
                // unit of v and clamped to 1. Both the belly ribs and the shell plates are laid
                // out on it.
                float along = Mathf.Clamp01((v - 0.19f) / FinSink);

                // The belly plate, ribbed across.
                if (u < 0.47f)
                {
                    Color belly = cream * (0.9f + 0.1f * SmoothNoise(u * CastGridU, v * CastGridU));
                    // Splits the belly into six ribs. Texels within 0.04 of a rib boundary, or in
                    // the u < 0.035 strip, are darkened to 80 percent.
                    float rib = Mathf.Repeat(along * 6f, 1f);
                    if (Mathf.Min(rib, 1f - rib) < 0.04f || u < 0.035f)
                    {
                        belly *= 0.8f;
                    }

                    // Near the belly's shell edge at u 0.47 the colour blends into a tan, so belly
                    // and shell meet softly.
                    return Color.Lerp(belly, new Color(LightBeamEnd, 0.6f, 0.36f), Smooth(ShaftT, 0.47f, u));
                }

                // The shell: three bands of plates with dark seams between.
                int plates;
                float bandLo;
                float bandHi;
                if (u < 0.58f)
                {
                    plates = 11;
                    bandLo = 0.47f;
                    bandHi = 0.58f;
                }
                else if (u < 0.84f)
                {
                    plates = 4;
                    bandLo = 0.58f;
                    bandHi = 0.84f;
                }
                else
                {
                    plates = 5;
                    bandLo = 0.84f;
                    bandHi = 1f;
                }

                // Position inside the current plate along the body. The four-plate band is shifted
                // by half a plate so its seams fall between those of its neighbours: at along
                // 0.25, four plates give 0.5 (mid plate) while five give 0.25.
                float across = Mathf.Repeat(along * plates + (plates == 4 ? 0.5f : 0f), 1f);
                // Fraction across the current band, 0 at bandLo and 1 at bandHi.
                float inBand = (u - bandLo) / (bandHi - bandLo);
                // Distance to the nearest seam. It is the smaller of the along-body distance
                // (divided by the plate count so long plates are not favoured) and the distance to
                // the band's u edges, so seams run both between plates and between bands.
                float edge = Mathf.Min(
                    Mathf.Min(across, 1f - across) / plates * FinSink,
                    Mathf.Min(u - bandLo, bandHi - u) * 0.9f);
                // Angle around the plate's centre. sin(angle * 7), warped by noise, gives streaks
                // radiating from each plate centre between moss and ochre.
                float angle = Mathf.Atan2(across - 0.5f, (inBand - 0.5f) * YColRank);
                Color plate = Color.Lerp(moss, ochre,
                    0.5f + 0.5f * Mathf.Sin(angle * 7f + SmoothNoise(u * 40f, v * 40f) * 3f));
                plate *= 0.82f + 0.3f * SmoothNoise(u * ST1 + 3f, v * ST1);
                // Forces a seam for the first and last 2 percent along the body, so the shell is
                // outlined at both ends.
                if (along < 0.02f || along > 0.98f)
                {
                    edge = 0f;
                }

                // An edge distance below 0.006 gives seam colour and above 0.02 plate colour, with
                // a blend between.
                return Color.Lerp(seam, plate, Smooth(0.006f, 0.02f, edge));
            }, false, false);
        }

        /// <summary>
        /// Paints a 64 by 128 texture. Low u is belly and high u is back, with the tone split at u
        /// = FinSink. Dark slanted bars, a darkening past v 0.86 and one eye are laid on top.
        /// </summary>
        private static Texture2D CastBarracudaSkin()
        {
            return Paint(64, 128, (float u, float v) =>
            {
                if (u > 0.95f && v > 0.95f)
                {
                    return new Color(0.16f, 0.18f, 0.2f);
                }

                Color back = new Color(0.16f, 0.24f, 0.3f);
                Color flank = new Color(0.8f, 0.84f, 0.87f);
                Color belly = new Color(0.95f, 0.96f, 0.96f);
                // Above u = FinSink the colour goes from flank toward back; below it, from belly
                // toward flank.
                Color skin = u > FinSink
                    ? Color.Lerp(flank, back, Smooth(FinSink, 0.86f, u))
                    : Color.Lerp(belly, flank, Smooth(0.2f, 0.42f, u));

                // Slanted bars along the upper flank.
                if (v > 0.2f && v < 0.86f && u > 0.5f && u < 0.86f)
                {
                    // Gives 24 bar periods over the banded v range. Offsetting by |u - 0.66| bends
                    // each bar into a chevron pointing at u 0.66, and bar < 0.38 darkens 38
                    // percent of each period.
                    float bar = Mathf.Repeat((v - 0.2f) * 24f + Mathf.Abs(u - 0.66f) * 4.5f, 1f);
                    // Softens the bars at the box's lower and upper u edges and at its low v edge,
                    // so they do not end in hard lines.
                    float fade = Smooth(0.5f, 0.56f, u) * (1f - Smooth(0.8f, 0.86f, u)) * Smooth(0.2f, 0.26f, v);
                    if (bar < 0.38f)
                    {
                        skin = Color.Lerp(skin, new Color(0.08f, SchAnthiasLen, 0.15f), SchJackLen * fade);
                    }
                }

                if (v > 0.86f)
                {
                    skin = Color.Lerp(skin, new Color(0.13f, 0.15f, 0.17f), Smooth(0.86f, 0.92f, v));
                }

                // v is scaled by 6, so the eye centre 0.66 lies at v 0.11. Inside 0.065 the texel
                // is near black; out to SchAnthiasLen it is a pale ring.
                float eye = Vector2.Distance(new Vector2(u, v * 6f), new Vector2(LightBeamEnd, 0.66f));
                if (eye < SchAnthiasLen)
                {
                    skin = eye < 0.065f
                        ? new Color(0.02f, 0.02f, 0.03f)
                        : new Color(0.88f, 0.86f, FinSink);
                }

                return skin;
            }, false, false);
        }

        #endregion

        #region The giant's mesh

        /// <summary>
        /// Returns false and leaves the giant unset when the shader is missing. Property IDs are
        /// fetched before the material uses them. The mesh and the fitting grid are built last, so
        /// a true return means GiantFitted can run at once.
        /// </summary>
        private static bool GiantMake()
        {
            var shader = SeaShader("Swing/SeaGiant");
            if (shader == null)
            {
                return false;
            }

            GiantIdsOnce();
            _giantMat = SeaOwn(new Material(shader) { name = "DamSeaGiant" });
            _giantMat.SetFloat("_Length", 7.15f);
            _giantMat.SetFloat("_Wave", 0.42f);
            _giantMat.SetFloat("_Waves", 0.55f);
            _giantMat.SetFloat("_FogScale", 0.85f);
            _giantMat.SetFloat("_Lit", 0.5f);
            _giantMat.SetFloat(_giantIdPresence, 1f);
            _giantMat.SetFloat(_giantIdPhase, GiantPhase0);
            _giantMesh = GiantMesh();
            SeaWarmAdd(_giantMesh, _giantMat, false);
            GiantGrid();
            return true;
        }

        /// <summary>
        /// Looks up the shader property IDs once; the flag is not cleared by GiantForget, so they
        /// survive a forget.
        /// </summary>
        private static void GiantIdsOnce()
        {
            if (_giantIds)
            {
                return;
            }

            _giantIds = true;
            _giantIdPresence = Shader.PropertyToID("_Presence");
            _giantIdPhase = Shader.PropertyToID("_Phase");
            _giantIdFlash = Shader.PropertyToID("_SeaFlash");
        }

        /// <summary>
        /// Drops the mesh and material references and sets the grid scale to -1. The next
        /// GiantFitted then sees the scale as changed and rebuilds the grid.
        /// </summary>
        private static void GiantForget()
        {
            _giantMesh = null;
            _giantMat = null;
            _giantGridScale = -1f;
            _giantDoubtOn = false;
        }

        // The body is lofted through the shark's loft table as elliptic rings,
        // capped at nose and tail, with fins, gill slashes and eyes laid on.
        private static Mesh GiantMesh()
        {
            // Builds GiantSections rings of 40 vertices each from the loft table, then stitches
            // neighbouring rings into quads. The first and last rings are closed with fans to a
            // nose point and a tail point, and the tail fan reads ring 27 as the last ring. Fins,
            // eyes and gills are added as separate surfaces on top.
            float[,] loft = SwingShark.Loft;
            int rows = loft.GetLength(0);
            var mesh = new SeaMesh();
            int[,] ring = new int[GiantSections, 40];
            Vector3[] centre = new Vector3[GiantSections];
            for (int k = 0; k < GiantSections; k++)
            {
                float z, halfW, halfH, midY;
                // Section k is read at row k/27 of the loft, so section 0 lands on the first row
                // and section 27 on the last, with Catmull-Rom values in between.
                GiantLoftAt(loft, k / 27f * (rows - 1), out z, out halfW, out halfH, out midY);
                // All z values are shifted by GiantMidZ, so the mesh sits about that point along
                // its length.
                centre[k] = new Vector3(0f, midY, z - GiantMidZ);
                // The belly-slate boundary wobbles with z. A vertex's tint eases over a band of
                // 0.12 either side of the waterline. At the top (sin 1) the ratio is (1 + 0.2 +
                // 0.12) / 0.24 = 5.5, which clamps to slate; at the bottom (sin -1) it is -2.83,
                // which clamps to belly.
                float waterline = -0.2f + 0.1f * Mathf.Sin(z * 2.3f);
                for (int q = 0; q < 40; q++)
                {
                    float angle = q / 40f * Mathf.PI * 2f;
                    Color tint = Color.Lerp(GiantBelly, GiantSlate,
                        GiantEase((Mathf.Sin(angle) - waterline + 0.12f) / 0.24f));
                    ring[k, q] = mesh.Vert(
                        new Vector3(Mathf.Cos(angle) * halfW, midY + Mathf.Sin(angle) * halfH, z - GiantMidZ),
                        Vector3.up, tint);
                }
            }

            for (int k = 0; k + 1 < GiantSections; k++)
            {
                for (int q = 0; q < 40; q++)
                {
                    // Wraps vertex 39 back to 0, so each ring band closes.
                    int next = (q + 1) % 40;
                    int v00 = ring[k, q];
                    int v01 = ring[k, next];
                    int v11 = ring[k + 1, next];
                    int v10 = ring[k + 1, q];
                    Vector3 mid = (centre[k] + centre[k + 1]) * 0.5f;
                    // The outward hint runs from the mid point of the two section centres to the
                    // quad's diagonal mid point, and GiantTri uses it to wind both triangles
                    // facing out.
                    Vector3 outward = (mesh.v[v00] + mesh.v[v11]) * 0.5f - mid;
                    GiantTri(mesh, v00, v01, v11, outward);
                    GiantTri(mesh, v00, v11, v10, outward);
                }
            }

            // Single vertices at z 3.58 (nose) and -2.72 (tail), before the GiantMidZ shift. Each
            // is fanned to its end ring below.
            int nose = mesh.Vert(new Vector3(0f, -0.05f, 3.58f - GiantMidZ), Vector3.forward, GiantSlate);
            int tail = mesh.Vert(new Vector3(0f, 0f, -2.72f - GiantMidZ), Vector3.back, GiantSlate);
            for (int q = 0; q < 40; q++)
            {
                int next = (q + 1) % 40;
                GiantTri(mesh, nose, ring[0, q], ring[0, next], Vector3.forward);
                GiantTri(mesh, tail, ring[27, q], ring[27, next], Vector3.back);
            }

            Color finTop = Color.Lerp(GiantSlate, GiantBelly, 0.15f);
            Color finUnder = Color.Lerp(GiantSlate, GiantBelly, FinSink);

            // Dorsal fin.
            GiantFin(mesh, V3(0f, 0.68f, 0.98f), V3(0f, 0.6f, -0.3f), V3(0f, 1.75f, -0.4f),
                V3(0f, 1.42f, 0.38f), V3(0f, 1.02f, -0.12f), 0.06f, Vector3.right, GiantSlate, GiantSlate);

            // Pectoral fins.
            foreach (float side in new float[] { -1f, 1f })
            {
                // One fin per side, mirrored in x. Passing Vector3.up makes each fin's top face
                // its upper side, which takes the finTop tint.
                GiantFin(mesh, V3(side * 0.6f, -0.3f, 1.42f), V3(side * 0.64f, -0.38f, 0.66f),
                    V3(side * YStartLat, -0.8f, 0.15f), V3(side * 1.3f, -0.5f, 1.1f),
                    V3(side * 1.18f, -0.62f, LightBeamEnd), 0.06f, Vector3.up, finTop, finUnder);
            }

            // Tail lobes.
            GiantFin(mesh, V3(0f, 0.13f, -2.5f), V3(0f, -0.02f, -3.02f), V3(0f, YColRank, -3.85f),
                V3(0f, 0.88f, -3.06f), V3(0f, 0.8f, -3.3f), 0.06f, Vector3.right, GiantSlate, GiantSlate);
            // The lower tail lobe, shorter than the upper one and pointing down.
            GiantFin(mesh, V3(0f, -0.13f, -2.55f), V3(0f, 0.02f, -3.02f), V3(0f, -0.95f, -3.55f),
                V3(0f, -0.66f, -2.98f), V3(0f, -0.58f, -3.2f), 0.06f, Vector3.right, GiantSlate, GiantSlate);

            // Anal fin.
            Color analTint = Color.Lerp(GiantSlate, GiantBelly, 0.6f);
            // The anal fin is built thinner than the other fins, at 0.04 against 0.06.
            GiantFin(mesh, V3(0f, -0.4f, -1.2f), V3(0f, -0.3f, -1.72f), V3(0f, -0.82f, -1.84f),
                V3(0f, -0.66f, -1.38f), V3(0f, -0.5f, -1.66f), 0.04f, Vector3.right, analTint, analTint);

            foreach (float side in new float[] { -1f, 1f })
            {
                // One eye and five gill slashes per side. The slashes step back 0.12 from z 1.62,
                // giving 1.62, 1.50, 1.38, 1.26 and 1.14.
                GiantEye(mesh, loft, side, 2.35f, 0.1f, SeamW);
                for (int slash = 0; slash < 5; slash++)
                {
                    GiantGill(mesh, loft, side, 1.62f - slash * 0.12f, -0.25f, 0.21f);
                }
            }

            // Counts are kept for GiantBuildLine.
            _giantVerts = mesh.v.Count;
            _giantTris = mesh.t.Count / 3;
            return mesh.Build("DamFishGiant", true, 0.5f);
        }

        // Catmull-Rom read of the loft table at a fractional row.
        private static void GiantLoftAt(float[,] L, float u, out float z, out float w, out float h, out float yc)
        {
            // k is clamped to rows - 2 so that k + 1 is always a valid row, and t is clamped to
            // 0..1. For example, u 2.4 reads segment 2 at t 0.4, and any u past the last row
            // returns the last row.
            int rows = L.GetLength(0);
            int k = Mathf.Clamp(Mathf.FloorToInt(u), 0, rows - 2);
            float t = Mathf.Clamp01(u - k);
            z = GiantCR(L, k, 0, t);
            // Width and height are floored at 0.02, so rings never collapse to a line and
            // GiantSkin never divides by zero.
            w = Mathf.Max(0.02f, GiantCR(L, k, 1, t));
            h = Mathf.Max(0.02f, GiantCR(L, k, 2, t));
            yc = GiantCR(L, k, 3, t);
        }

        /// <summary>
        /// Uniform Catmull-Rom interpolation between rows k and k + 1, returning row k at t 0 and
        /// row k + 1 at t 1. A missing neighbour at either end is extrapolated as the mirror of the
        /// inner row, for example p0 = 2 * p1 - p2.
        /// </summary>
        private static float GiantCR(float[,] L, int k, int col, float t)
        {
            int rows = L.GetLength(0);
            float p1 = L[k, col];
            float p2 = L[k + 1, col];
            float p0 = k > 0 ? L[k - 1, col] : 2f * p1 - p2;
            float p3 = k + 2 < rows ? L[k + 2, col] : 2f * p2 - p1;
            float t2 = t * t;
            float t3 = t2 * t;
            return 0.5f * (2f * p1 + (p2 - p0) * t
                + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2
                + (3f * p1 - p0 - 3f * p2 + p3) * t3);
        }

        // The body's section at a given z, found by bisection over the loft.
        private static void GiantBodyAt(float[,] L, float z, out float w, out float h, out float yc)
        {
            // Bisects the fractional row whose z matches the target. It assumes z falls as the row
            // index rises (nose first), which is why atZ > z moves the search tailward. After 24
            // halvings the row is within (rows - 1) / 2^24; a z outside the table converges to its
            // nearest end.
            float lo = 0f;
            float hi = L.GetLength(0) - 1;
            for (int step = 0; step < 24; step++)
            {
                float mid = (lo + hi) * 0.5f;
                float atZ, midW, midH, midY;
                GiantLoftAt(L, mid, out atZ, out midW, out midH, out midY);
                if (atZ > z)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid;
                }
            }

            float foundZ;
            GiantLoftAt(L, (lo + hi) * 0.5f, out foundZ, out w, out h, out yc);
        }

        /// <summary>
        /// Finds the skin point on side sd (-1 or 1) at height y and body z by solving the section
        /// ellipse for x. rel is clamped to ±0.97, so x is never zero. The outward direction is the
        /// ellipse's gradient (x / a², y / b²) in the cross-section only, ignoring taper along z.
        /// </summary>
        private static Vector3 GiantSkin(float[,] L, float sd, float y, float z, out Vector3 outward)
        {
            float halfW, halfH, midY;
            GiantBodyAt(L, z, out halfW, out halfH, out midY);
            float rel = Mathf.Clamp((y - midY) / halfH, -0.97f, 0.97f);
            float x = sd * halfW * Mathf.Sqrt(1f - rel * rel);
            outward = new Vector3(x / (halfW * halfW), (y - midY) / (halfH * halfH), 0f).normalized;
            return new Vector3(x, y, z - GiantMidZ);
        }

        // A fin between two quadratic Bezier edges, thickest at the root.
        private static void GiantFin(SeaMesh mesh, Vector3 rootLead, Vector3 rootTrail, Vector3 tip,
            Vector3 lead, Vector3 trail, float thick, Vector3 up, Color top, Color under)
        {
            // Fin normal from the root edge and the tip, flipped to agree with up, so callers
            // control which face counts as the top.
            Vector3 normal = Vector3.Cross(rootTrail - rootLead, tip - rootLead).normalized;
            if (Vector3.Dot(normal, up) < 0f)
            {
                normal = -normal;
            }

            // The trailing edge ends a little behind the tip, offset by PitHeight times the root
            // chord, so the tip is not a single point.
            Vector3 tipTrail = tip + (rootTrail - rootLead) * PitHeight;
            Vector3 shift = new Vector3(0f, 0f, SearchLampR);
            int[,] upper = new int[7, 5];
            int[,] lower = new int[7, 5];
            for (int i = 0; i <= 6; i++)
            {
                float span = i / 6f;
                Vector3 front = GiantBez(rootLead, lead, tip, span);
                Vector3 back = GiantBez(rootTrail, trail, tipTrail, span);
                // Half thickness tapers by FinSink along the span and is forced to 0 on the tip
                // row, so the two skins meet there.
                float half = i == 6 ? 0f : thick * 0.5f * (1f - FinSink * span);
                for (int n = 0; n <= 4; n++)
                {
                    float chord = n / 4f;
                    Vector3 p = Vector3.Lerp(front, back, chord) + shift;
                    // The bulge is zero at both the leading and trailing edges. It peaks where
                    // chord^0.75 = 0.5, at chord about 0.4, so the fin is thickest ahead of mid
                    // chord. The upper and lower skins share their edge positions and need no side
                    // walls.
                    float bulge = half * Mathf.Sin(Mathf.PI * Mathf.Pow(chord, 0.75f));
                    upper[i, n] = mesh.Vert(p + normal * bulge, normal, top);
                    lower[i, n] = mesh.Vert(p - normal * bulge, -normal, under);
                }
            }

            // Six span rows by four chord columns, two triangles per cell on each skin, makes 96
            // triangles per fin.
            for (int r = 0; r < 6; r++)
            {
                for (int s = 0; s < 4; s++)
                {
                    GiantTri(mesh, upper[r, s], upper[r + 1, s], upper[r + 1, s + 1], normal);
                    GiantTri(mesh, upper[r, s], upper[r + 1, s + 1], upper[r, s + 1], normal);
                    GiantTri(mesh, lower[r, s], lower[r + 1, s], lower[r + 1, s + 1], -normal);
                    GiantTri(mesh, lower[r, s], lower[r + 1, s + 1], lower[r, s + 1], -normal);
                }
            }
        }

        /// <summary>
        /// Lays a thin dark strip from y0 to y1 at a fixed z, in seven cross-sections lifted 0.006
        /// off the skin. Its half width runs from 0.003 at the ends to 0.014 in the middle,
        /// measured along z. Each new pair of vertices is joined to the previous pair, so the first
        /// pass (d 0) only records vertices.
        /// </summary>
        private static void GiantGill(SeaMesh mesh, float[,] L, float sd, float z, float y0, float y1)
        {
            int prevFront = -1;
            int prevBack = -1;
            for (int d = 0; d <= 6; d++)
            {
                float t = d / 6f;
                Vector3 outward;
                Vector3 at = GiantSkin(L, sd, Mathf.Lerp(y0, y1, t), z, out outward);
                at += outward * 0.006f;
                float half = 0.003f + 0.011f * Mathf.Sin(Mathf.PI * t);
                int front = mesh.Vert(at + Vector3.forward * half, outward, GiantInk);
                int back = mesh.Vert(at - Vector3.forward * half, outward, GiantInk);
                if (d > 0)
                {
                    GiantTri(mesh, prevFront, prevBack, back, outward);
                    GiantTri(mesh, prevFront, back, front, outward);
                }

                prevFront = front;
                prevBack = back;
            }
        }

        /// <summary>
        /// An eight-sided disc fanned from a hub, lifted 0.005 off the skin. across is the forward
        /// axis laid flat on the skin's tangent plane, and over is perpendicular to it within that
        /// plane.
        /// </summary>
        private static void GiantEye(SeaMesh mesh, float[,] L, float sd, float z, float y, float radius)
        {
            Vector3 outward;
            Vector3 at = GiantSkin(L, sd, y, z, out outward);
            at += outward * 0.005f;
            Vector3 across = Vector3.ProjectOnPlane(Vector3.forward, outward).normalized;
            Vector3 over = Vector3.Cross(outward, across);
            int hub = mesh.Vert(at, outward, GiantInk);
            int first = -1;
            int prev = -1;
            for (int j = 0; j < 8; j++)
            {
                float angle = j / 8f * Mathf.PI * 2f;
                int rim = mesh.Vert(
                    at + (across * Mathf.Cos(angle) + over * Mathf.Sin(angle)) * radius, outward, GiantInk);
                if (j == 0)
                {
                    first = rim;
                }
                else
                {
                    GiantTri(mesh, hub, prev, rim, outward);
                }

                prev = rim;
            }

            // The loop adds seven triangles; this one closes the fan from the last rim vertex back
            // to the first.
            GiantTri(mesh, hub, prev, first, outward);
        }

        // A triangle wound so that it faces outward.
        private static void GiantTri(SeaMesh mesh, int i0, int i1, int i2, Vector3 outward)
        {
            if (Vector3.Dot(Vector3.Cross(mesh.v[i1] - mesh.v[i0], mesh.v[i2] - mesh.v[i0]), outward) < 0f)
            {
                mesh.Tri(i0, i2, i1);
                return;
            }

            mesh.Tri(i0, i1, i2);
        }

        /// <summary>
        /// Quadratic Bezier point at t, from from (t 0) to to (t 1).
        /// </summary>
        private static Vector3 GiantBez(Vector3 from, Vector3 control, Vector3 to, float t)
        {
            float s = 1f - t;
            return from * (s * s) + control * (2f * s * t) + to * (t * t);
        }

        /// <summary>
        /// Smoothstep on a clamped t: 0 stays 0, 0.5 gives 0.5 and 1 gives 1.
        /// </summary>
        private static float GiantEase(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        #endregion

        #region The giant's water

        /// <summary>
        /// Takes the lower of Yw's value and a ceiling that keeps the body top (1.75 * scale above
        /// centre) at or below -7.7526627. That ceiling is 0.2 below the limit GiantFits enforces.
        /// </summary>
        private static float GiantY()
        {
            return Mathf.Min(Yw(GiantWorldY), -7.7526627f - 1.75f * GiantScale);
        }

        /// <summary>
        /// Grid nodes sit 0.5 m apart, starting at x 5 and z 25; the nine i values cover x 5 to 9.
        /// </summary>
        private static Vector3 GiantNode(int i, int j)
        {
            return new Vector3(5f + 0.5f * i, GiantY(), 25f + 0.5f * j);
        }

        // Which grid spots hold the giant, and how far it can drift north from each.
        private static void GiantGrid()
        {
            // Records the scale the grid was built for, so GiantFitted can tell when it is stale.
            _giantGridScale = GiantScale;
            for (int i = 0; i < 9; i++)
            {
                for (int j = 0; j < GiantGVAll; j++)
                {
                    // The fit pass covers GiantGVAll columns, more than the GiantGV spawn columns,
                    // so the look-ahead below can see past the last spawn row.
                    _giantFitsAt[i * GiantGVAll + j] = GiantFits(GiantNode(i, j));
                }
            }

            int fits = 0;
            for (int i = 0; i < 9; i++)
            {
                for (int j = 0; j < GiantGV; j++)
                {
                    float room = -1f;
                    if (_giantFitsAt[i * GiantGVAll + j])
                    {
                        int ahead = 1;
                        // Counts consecutive fitting nodes toward +z, capped at ReceivingDoorIndex
                        // steps. If j, j + 1 and j + 2 fit but j + 3 does not, ahead ends at 3 and
                        // room is (3 - 1) * 0.5 = 1 m. Spots that do not fit keep -1.
                        while (ahead <= ReceivingDoorIndex
                               && j + ahead < GiantGVAll
                               && _giantFitsAt[i * GiantGVAll + j + ahead])
                        {
                            ahead++;
                        }

                        room = (ahead - 1) * 0.5f;
                        fits++;
                    }

                    _giantRoomAt[i * GiantGV + j] = room;
                }
            }

            _giantGridFits = fits;
        }

        /// <summary>
        /// Rejects a spot at the first failed test. Nose, both tail corners and both pectoral tips
        /// must pass InCavern. DryAt must be false at both fin tips, at one point forward on the +x
        /// side, and at seven points along the axis spaced one scale apart. The floor must lie at
        /// least 1 m below the body's underside at centre, nose and tail, and 1 m below each fin
        /// tip. The body top must stay under -7.5526624.
        /// </summary>
        private static bool GiantFits(Vector3 at)
        {
            float scale = GiantScale;
            float noseZ = at.z + 3.58f * scale;
            float tailZ = at.z - 3.57f * scale;
            float tailHalf = 0.45f * scale;
            float finZ = at.z + 0.43f * scale;
            float finSpan = YStartLat * scale;
            float finY = at.y - 0.8f * scale;
            if (!InCavern(at.x, noseZ, 2f))
            {
                return false;
            }

            if (!InCavern(at.x - tailHalf, tailZ, 2f) || !InCavern(at.x + tailHalf, tailZ, 2f))
            {
                return false;
            }

            if (!InCavern(at.x - finSpan, finZ, 2f) || !InCavern(at.x + finSpan, finZ, 2f))
            {
                return false;
            }

            if (DryAt(new Vector3(at.x + finSpan, finY, finZ), 1.2f)
                || DryAt(new Vector3(at.x - finSpan, finY, finZ), 1.2f))
            {
                return false;
            }

            if (DryAt(new Vector3(at.x + 1.2f * scale, at.y - 0.55f * scale, at.z + 0.75f * scale), 1.2f))
            {
                return false;
            }

            for (int j = -3; j <= 3; j++)
            {
                if (DryAt(new Vector3(at.x, at.y, at.z + j * scale), 0.85f * scale + 0.6f))
                {
                    return false;
                }
            }

            float floorMax = at.y - 0.85f * scale - 1f;
            if (SeaGround(at.x, at.z) > floorMax
                || SeaGround(at.x, noseZ) > floorMax
                || SeaGround(at.x, tailZ) > floorMax)
            {
                return false;
            }

            if (SeaGround(at.x - finSpan, finZ) > finY - 1f || SeaGround(at.x + finSpan, finZ) > finY - 1f)
            {
                return false;
            }

            if (at.y + 1.75f * scale > -7.5526624f)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Aims along the flattened lens forward, turned 3 degrees about up, pushes out by range,
        /// and clamps into the x 5..8, z 25..33 rectangle.
        /// </summary>
        private static Vector3 GiantSpot(Vector3 lens, Vector3 lensFwd, float range)
        {
            Vector3 axis = GiantFlat(lensFwd);
            axis = Quaternion.AngleAxis(-3f, Vector3.up) * axis;
            Vector3 spot = lens + axis * range;
            return new Vector3(Mathf.Clamp(spot.x, 5f, 8f), GiantY(), Mathf.Clamp(spot.z, 25f, 33f));
        }

        /// <summary>
        /// If the forward is nearly vertical, the route direction at SeaHimS is used instead. If
        /// that is still degenerate or NaN (the negated compare catches NaN), it falls back to
        /// Vector3.back.
        /// </summary>
        private static Vector3 GiantFlat(Vector3 fwd)
        {
            Vector3 flat = new Vector3(fwd.x, 0f, fwd.z);
            if (flat.sqrMagnitude < 0.0001f)
            {
                Vector3 up;
                RouteAt(SeaHimS, out flat, out up);
                flat.y = 0f;
            }

            if (!(flat.sqrMagnitude > 1e-06f))
            {
                return Vector3.back;
            }

            return flat.normalized;
        }

        // The fitting grid spot nearest to the wish, favouring spots with room to drift.
        private static Vector3 GiantFitted(Vector3 near, out float room)
        {
            // Rebuilds the grid whenever GiantScale has changed since the last build.
            if (_giantGridScale != GiantScale)
            {
                GiantGrid();
            }

            int bestI = -1;
            int bestJ = -1;
            float best = float.NegativeInfinity;
            room = 0f;
            for (int i = 0; i < 9; i++)
            {
                for (int j = 0; j < GiantGV; j++)
                {
                    float spotRoom = _giantRoomAt[i * GiantGV + j];
                    if (spotRoom < 0f)
                    {
                        continue;
                    }

                    // The score is minus the Manhattan distance, less 0.6 per metre of room short
                    // of 5. A spot 1 m away with room 5 scores -1, and one 0.5 m away with room 2
                    // scores -0.5 - 1.8 = -2.3, so the farther spot wins. Ties keep the first spot
                    // found.
                    float score = -(Mathf.Abs(5f + 0.5f * i - near.x) + Mathf.Abs(25f + 0.5f * j - near.z))
                                  - 0.6f * Mathf.Max(0f, 5f - spotRoom);
                    if (score > best)
                    {
                        best = score;
                        bestI = i;
                        bestJ = j;
                        room = spotRoom;
                    }
                }
            }

            // With no fitting spot the wish is returned unchanged, with no room to drift.
            if (bestI < 0)
            {
                room = 0f;
                return near;
            }

            return GiantNode(bestI, bestJ);
        }

        /// <summary>
        /// Lens and axis must be stored before GiantPlaceAgain, which reads them. The swim clocks
        /// restart at zero.
        /// </summary>
        private static void GiantPlace(Vector3 lens, Vector3 lensFwd)
        {
            _giantLens = lens;
            _giantAxis = GiantFlat(lensFwd);
            GiantPlaceAgain();
            _giantSwimT = 0f;
            _giantT = 0f;
        }

        private static void GiantPlaceAgain()
        {
            _giantAt0 = GiantFitted(GiantSpot(_giantLens, _giantAxis, GiantRange), out _giantRoom);
            // Speed is room / 5.7, clamped to 0.5..1.5: room 1 gives 0.5 after clamping, and room
            // 5 gives about 0.88. The side is +1 when the lens is at or east of the spot.
            _giantSpeed = Mathf.Clamp(_giantRoom / 5.7f, 0.5f, 1.5f);
            _giantSide = _giantLens.x - _giantAt0.x >= 0f ? 1f : -1f;
            SeaGiantAt = _giantAt0;
        }

        // Distance swum after t seconds: steady, then easing into the last metre of room.
        private static float GiantTravel(float t)
        {
            float run = _giantSpeed * Mathf.Max(0f, t);
            float straight = Mathf.Max(0f, _giantRoom - 1f);
            float easing = _giantRoom - straight;
            if (run <= straight)
            {
                return run;
            }

            if (easing < 0.01f)
            {
                return straight;
            }

            return straight + easing * (1f - Mathf.Exp(-(run - straight) / easing));
        }

        /// <summary>
        /// Takes the route pose at s, flattens its forward, and places the lens 1.54 m up and 3.55
        /// m back. A vertical forward normalises to zero, leaving no step back.
        /// </summary>
        private static Vector3 GiantRestLens(float s, out Vector3 fwd)
        {
            Vector3 up;
            Vector3 at = RouteAt(s, out fwd, out up);
            fwd.y = 0f;
            fwd.Normalize();
            return at + Vector3.up * 1.54f - fwd * 3.55f;
        }

        /// <summary>
        /// Skipped while a replay runs, since GiantReplay draws then. Nothing is drawn at presence
        /// 0.002 or below, or without a mesh, material or main camera. The pose and shader values
        /// are recorded through SwingReplay.Drawn before drawing, and the mesh is drawn only to the
        /// main camera with shadows and light probes off.
        /// </summary>
        private static void GiantDraw(Vector3 at, float bank, float presence, float phase)
        {
            if (SwingReplay.Replaying)
            {
                return;
            }

            if (presence <= 0.002f || _giantMesh == null || _giantMat == null)
            {
                return;
            }

            Camera cam = Camera.main;
            if (cam == null)
            {
                return;
            }

            _giantMat.SetFloat(_giantIdPresence, Mathf.Clamp01(presence));
            _giantMat.SetFloat(_giantIdPhase, phase);
            _giantM[0] = Pose(at, Vector3.forward, bank, GiantScale);
            _giantPr[0] = presence;
            _giantPh[0] = phase;
            SwingReplay.Drawn("sea.giant", _giantM, _giantPr, _giantPh, 1);
            Graphics.DrawMesh(_giantMesh, _giantM[0], _giantMat, 0, cam, 0, null, false, false, false);
        }

        /// <summary>
        /// Draws the first recorded giant entry while replaying, using its presence and phase, and
        /// does nothing when there is no usable record.
        /// </summary>
        private static void GiantReplay()
        {
            if (!SwingReplay.Replaying || _giantMesh == null || _giantMat == null)
            {
                return;
            }

            Matrix4x4[] poses;
            float[] presences;
            float[] phases;
            int count;
            if (!SwingReplay.DrawnAt("sea.giant", out poses, out presences, out phases, out count, 0f, 0.2f)
                || count < 1 || presences == null || phases == null)
            {
                return;
            }

            Camera cam = Camera.main;
            if (cam == null)
            {
                return;
            }

            _giantMat.SetFloat(_giantIdPresence, Mathf.Clamp01(presences[0]));
            _giantMat.SetFloat(_giantIdPhase, phases[0]);
            Graphics.DrawMesh(_giantMesh, poses[0], _giantMat, 0, cam, 0, null, false, false, false);
        }

        /// <summary>
        /// Builds a log line of mesh size and fit count, plus where the giant would stand from the
        /// resting lens at s 67. A positive signed angle about up is reported as right.
        /// </summary>
        private static string GiantBuildLine()
        {
            Vector3 fwd;
            Vector3 lens = GiantRestLens(67f, out fwd);
            float room;
            Vector3 spot = GiantFitted(GiantSpot(lens, fwd, GiantRange), out room);
            float turn = Vector3.SignedAngle(fwd, new Vector3(spot.x - lens.x, 0f, spot.z - lens.z), Vector3.up);
            return string.Format(
                       "[SWING] dam · sea show · the giant: {0} vertices, {1} triangles, {2:0.0} m long; it fits at {3} of {4} spots of its water; ",
                       _giantVerts, _giantTris, 7.15f * GiantScale, _giantGridFits, 153)
                   + string.Format(
                       "from the resting lens at s 67 it would stand at ({0:0.0}, {1:0.0}), {2:0.0} m out, {3:0.0} deg {4} of the axis, {5:0.0} m to drift north",
                       spot.x, spot.z, (spot - lens).magnitude, Mathf.Abs(turn), turn >= 0f ? "right" : "left", room);
        }

        #endregion

        #region Version 2 and the hybrid

        /// <summary>
        /// True while the version 2 sea is picked. SeaHybrid holds only when neither this nor
        /// SeaOriginal is set.
        /// </summary>
        public static bool SeaPlain { get; private set; }

        public static bool SeaHybrid
        {
            get { return !SeaOriginal && !SeaPlain; }
        }

        private static bool HybridOldFish
        {
            get { return SeaHybrid && HybridFirstFish && _sharkOld != null; }
        }

        /// <summary>
        /// Turns off the life, schools and cast modules only when the hybrid runs with the old
        /// first fish.
        /// </summary>
        private static bool HybridOff(string module)
        {
            return HybridOldFish && (module == "life" || module == "schools" || module == "cast");
        }

        /// <summary>
        /// Resets every hybrid static and unhooks the save-load handler when the subsystem
        /// registers, so no state carries into the next play session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void FreshSeaHybrid()
        {
            SeaPlain = false;
            _hybridFor = null;
            _hybridOldTried = false;
            _hybridHold = null;
            _hybridBorrowed.Clear();
            _hybridRootsFish = false;
            _hybridShaftsIn = false;
            _hybridSpotsIn = false;
            _hybridBeams = null;
            _hybridHeads = null;
            _hybridFloorTube = null;
            _hybridFloorHall = null;
            _hybridLightFor = null;
            _hybridCb = null;
            _hybridCbCam = null;
            _hybridRoomMat = null;
            _hybridCube = null;
            _hybridRoomSaid = false;
            SwingSaveGame.Loaded -= SeaPlainKeysTaken;
        }

        /// <summary>
        /// false lets version 2 go, and a repeat pick of true does nothing. The original is let go
        /// and the hybrid put away before the flag is set. Exceptions from setup are logged, not
        /// thrown, so the flag stays set. The handler is removed before being added, so it is never
        /// hooked twice.
        /// </summary>
        public static void SeaPlainPick(bool plain, string chapter)
        {
            if (!plain)
            {
                SeaPlainLetGo("another chapter picked");
                return;
            }

            if (SeaPlain)
            {
                return;
            }

            if (SeaOriginal)
            {
                SeaOriginalLetGo("version 2 was picked");
            }

            HybridPutAway();
            SeaPlain = true;
            try
            {
                HybridRoots();
                HybridLightPieces();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }

            SwingSaveGame.Loaded -= SeaPlainKeysTaken;
            SwingSaveGame.Loaded += SeaPlainKeysTaken;
            Debug.Log("[SWING] dam · sea (version 2) · selected (" + chapter
                      + "): the second sea walk as it was built; the hybrid's fish, lights and grade put away");
        }

        /// <summary>
        /// Does nothing unless version 2 is picked.
        /// </summary>
        public static void SeaPlainLetGo(string why)
        {
            if (!SeaPlain)
            {
                return;
            }

            SeaPlain = false;
            SwingSaveGame.Loaded -= SeaPlainKeysTaken;
            Debug.Log("[SWING] dam · sea (version 2) · let go (" + why + "): the hybrid is the sea walk again");
        }

        /// <summary>
        /// Hooked to SwingSaveGame.Loaded, so loading a save drops version 2.
        /// </summary>
        private static void SeaPlainKeysTaken()
        {
            SeaPlainLetGo("another game took the keys");
        }

        /// <summary>
        /// Drops version 2 on any step in which the dam story is not running.
        /// </summary>
        private static void StepSeaPlain()
        {
            if (!SwingStoryDam.Running)
            {
                SeaPlainLetGo("chapter 5 is not running");
            }
        }

        #endregion
    }
}
