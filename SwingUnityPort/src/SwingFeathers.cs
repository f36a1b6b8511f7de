using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    // ================================================================
    // SWING FEATHERS
    //
    // The wing, rebuilt as separate feathers.
    //
    // Every feather is its own quill: a top sheet and an underside laid down the shaft and
    // across the vane, so the rachis runs visibly through it. The primaries (some with a notched
    // tip), the secondaries, the tertials, the greater and median coverts, the primary coverts
    // and the alula's three short feathers are all built here, and the lesser coverts are one
    // cambered patch along the leading edge.
    //
    // The shader does all the motion, from the values Motion feeds it each frame.
    // ================================================================
    public static class SwingFeathers
    {
        // the kinds a vertex carries in uv0.z, which pick how the shader patterns it
        public const float KVane = 0f;
        public const float KContour = 1f;
        public const float KBare = 2f;
        public const float KGloss = 3f;
        public const float KDown = 4f;
        // the feather group in uv2.z
        public const float GPrimary = 0f;
        public const float GSecondary = 1f;
        public const float GCovert = 2f;
        public const float GRigid = 3f;      // parts that never move with the feathers

        // ------------------------------------------------------------
        // MATERIALS
        //
        // The feather surface is the "Swing/Feather" shader. Materials only
        // supply _Gloss and _Fringe; the shader reads _FHand, _FArm and
        // _FWrist for the feather motion.
        // ------------------------------------------------------------

        static Shader _sh;
        static bool _looked;

        // Statics are not reset when a domain reload is skipped, so drop the cached shader and
        // property block before the scene loads.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh()
        {
            _sh = null;
            _looked = false;
            _mpb = null;
            _idHand = -1;
        }

        public static Shader Surface
        {
            get
            {
                // Once looked up, even a failed Find is not retried; Fresh clears the flag so a
                // skipped domain reload searches again.
                if (!_looked)
                {
                    _looked = true;
                    _sh = Shader.Find("Swing/Feather");
                }
                return _sh;
            }
        }

        /// <summary>
        /// One feather surface. _Gloss is the gloss, _Fringe the soft edge.
        /// </summary>
        public static Material Mat(string name, float gloss = 0.2f, float fringe = 0.16f)
        {
            // Falls back to a vertex colour shader and then to Standard, so a material is always
            // made even when the feather shader is missing. The _Gloss and _Fringe values are set
            // only if the chosen shader declares them.
            Shader sh = Surface != null ? Surface : Shader.Find("Swing/VertexColorLit");
            if (sh == null) sh = Shader.Find("Standard");
            var m = new Material(sh) { name = name, enableInstancing = true };
            if (m.HasProperty("_Gloss")) m.SetFloat("_Gloss", gloss);
            if (m.HasProperty("_Fringe")) m.SetFloat("_Fringe", fringe);
            return m;
        }

        // a cheap repeatable 0..1 value from two numbers, for the per-feather jitter
        static float Hash(float a, float b)
        {
            // This is the common sin-fract hash: the same (a, b) always gives the same value in
            // [0, 1), which keeps per-feather jitter stable from build to build.
            float v = Mathf.Sin(a * 12.9898f + b * 78.233f) * 43758.5453f;
            return v - Mathf.Floor(v);
        }

        // ------------------------------------------------------------
        // THE WING
        //
        // Every position reads the plan's bone lengths and feather sizes, so a bigger plan is
        // the same construction scaled. A piece builds only the feathers on its own bones, and
        // shoulderFrame keeps the mesh's origin at the shoulder rather than at the piece's root.
        // ------------------------------------------------------------

        public static Mesh Wing(Plan w, float side, Piece piece, string name, bool shoulderFrame = false)
        {
            var b = new Builder { side = side, thick = w.thick };
            float W = w.Wrist;
            float end = w.End;
            float s = side;
            // ArmFore builds the arm and forearm feathers together but not the hand; only Whole
            // builds all three.
            bool hasArm = piece == Piece.Whole || piece == Piece.Arm || piece == Piece.ArmFore;
            bool hasFore = piece == Piece.Whole || piece == Piece.Fore || piece == Piece.ArmFore;
            bool hasHand = piece == Piece.Whole || piece == Piece.Hand;
            bool whole = piece == Piece.Whole;
            // from is the bone start of the piece. Without shoulderFrame the origin moves there,
            // so a Hand mesh has its origin at the wrist and a Fore mesh at the elbow.
            float from = piece == Piece.Hand ? W : piece == Piece.Fore ? w.arm : 0f;
            b.origin = shoulderFrame ? Vector3.zero : new Vector3(s * from, 0f, 0f);
            b.wrist = new Vector3(s * W, w.y0, 0f);
            float h = w.thick * 0.9f;   // the height step between stacked feathers
            int rows = w.rows;

            // the primaries, from the tip in to the wrist
            if (hasHand)
            {
                for (int m = 0; m < w.nP; m++)
                {
                    // A single feather sits at t = 0, the tip end, rather than dividing by zero.
                    float t = w.nP > 1 ? (float)m / (w.nP - 1) : 0f;
                    float x = Mathf.Lerp(end - 0.03f * w.hand, W + 0.08f * w.hand, t);
                    // Index lookups are clamped to the last entry, so pAng and pShape may be
                    // shorter than nP but must not be empty.
                    float ang = w.pAng[Mathf.Min(m, w.pAng.Length - 1)] * Mathf.Deg2Rad;
                    float length = w.pLen * w.pShape[Mathf.Min(m, w.pShape.Length - 1)];
                    // The first slots primaries, counted from the tip, get the notch. Depth eases
                    // from 0.5 to 0.32 and position from 0.42 to 0.55 along the feather as m
                    // grows; Max(1, slots) avoids dividing by zero when slots is 0.
                    bool slot = m < w.slots;
                    var q = new Q
                    {
                        root = At(x, w.y0 - 0.2f * w.thickOut + m * h * 0.6f, -0.18f * w.leadOut - 0.06f * w.leadOut * t),
                        dir = new Vector3(s * Mathf.Cos(ang), 0f, -Mathf.Sin(ang)),
                        len = length,
                        wid = w.pWid * w.pLen * (slot ? 1.02f : 1f) * Mathf.Lerp(0.92f, 1.08f, t),
                        inner = w.pInner,
                        curl = w.pCurl * length * (1f - 0.65f * t),
                        cup = 0.06f,
                        group = GPrimary,
                        spread = w.pAng[Mathf.Min(m, w.pAng.Length - 1)],
                        bend = w.pBend * length * Mathf.Lerp(1f, 0.45f, t),
                        outer = 1f - t,
                        seed = Hash(m, 1f),
                        hand = whole ? 1f : 0f,
                        notch = slot ? Mathf.Lerp(0.5f, 0.32f, (float)m / Mathf.Max(1, w.slots)) : 0f,
                        notchAt = slot ? Mathf.Lerp(0.42f, 0.55f, (float)m / Mathf.Max(1, w.slots)) : 0f,
                        round = w.roundTips,
                        layer = Layer.Primary,
                        i = m,
                        n = w.nP
                    };
                    b.Quill(in q, w.paint, rows);
                }
            }

            // the secondaries, from the wrist in to the elbow
            if (hasFore)
            {
                for (int k = 0; k < w.nS; k++)
                {
                    float t = w.nS > 1 ? (float)k / (w.nS - 1) : 0f;
                    float x = Mathf.Lerp(W - 0.03f * w.fore, w.arm + 0.03f * w.fore, t);
                    float ang = Mathf.Lerp(w.sOut, w.sIn, t) * Mathf.Deg2Rad;
                    float length = w.sLen * (0.93f + 0.07f * Mathf.Sin(t * Mathf.PI));
                    var q = new Q
                    {
                        root = At(x, w.y0 - 0.25f * w.Thick(x) + k * h * 0.35f, w.sRoot),
                        dir = new Vector3(s * Mathf.Sin(ang), 0f, -Mathf.Cos(ang)),
                        len = length,
                        wid = w.sWid * w.sLen,
                        inner = 0.6f,
                        curl = 0.015f * length,
                        cup = 0.05f,
                        group = GSecondary,
                        spread = 0f,
                        bend = 0.16f * length,
                        outer = 1f - t,
                        seed = Hash(k, 2f),
                        hand = 0f,
                        round = true,
                        layer = Layer.Secondary,
                        i = k,
                        n = w.nS
                    };
                    b.Quill(in q, w.paint, rows);
                }
            }

            // the tertials, on the arm
            if (hasArm)
            {
                for (int k = 0; k < w.nT; k++)
                {
                    float t = w.nT > 1 ? (float)k / (w.nT - 1) : 0f;
                    float x = Mathf.Lerp(w.arm * 0.92f, w.arm * 0.3f, t);
                    float ang = Mathf.Lerp(-6f, w.tAng, t) * Mathf.Deg2Rad;
                    float length = w.tLen * Mathf.Lerp(1f, 0.72f, t);
                    var q = new Q
                    {
                        root = At(x, w.y0 - 0.15f * w.Thick(x) + (w.nS + k) * h * 0.35f, w.sRoot + 0.1f * w.leadIn),
                        dir = new Vector3(s * Mathf.Sin(ang), 0f, -Mathf.Cos(ang)),
                        len = length,
                        wid = w.sWid * w.sLen * 1.08f,
                        inner = 0.55f,
                        curl = 0.01f * length,
                        cup = 0.05f,
                        group = GSecondary,
                        spread = 0f,
                        bend = 0.1f * length,
                        outer = 0f,
                        seed = Hash(k, 3f),
                        hand = 0f,
                        round = true,
                        layer = Layer.Tertial,
                        i = k,
                        n = w.nT
                    };
                    b.Quill(in q, w.paint, rows);
                }
            }

            // Coverts use two fewer row stations than the quills, but never fewer than 3. With
            // rows 7 that gives 5, so they use Rows5 and only 3 columns.
            int covRows = Mathf.Max(3, rows - 2);
            // The covert layer starts above the highest secondary and tertial, with two spare
            // steps, so coverts always sit over the flight feathers.
            float covY = w.y0 + 0.15f * w.thickOut + (w.nS + w.nT + 2) * h * 0.35f;

            if (hasFore | hasArm)
            {
                // the greater coverts, one over each secondary and tertial
                int nG = w.nS + w.nT;
                for (int g = 0; g < nG; g++)
                {
                    bool tert = g >= w.nS;
                    // Greater coverts are indexed across secondaries then tertials. An index whose
                    // bone is not in this piece is skipped, but i and n still count the full row
                    // so the painter sees the same identity in every piece.
                    if (tert ? !hasArm : !hasFore) continue;
                    float t = tert
                        ? (w.nT > 1 ? (float)(g - w.nS) / (w.nT - 1) : 0f)
                        : (w.nS > 1 ? (float)g / (w.nS - 1) : 0f);
                    float x = tert ? Mathf.Lerp(w.arm * 0.95f, w.arm * 0.28f, t)
                                   : Mathf.Lerp(W - 0.04f * w.fore, w.arm + 0.04f * w.fore, t);
                    float ang = (tert ? Mathf.Lerp(-4f, w.tAng * 0.8f, t) : Mathf.Lerp(w.sOut * 0.85f, w.sIn, t)) * Mathf.Deg2Rad;
                    float length = w.gcK * w.sLen * (tert ? Mathf.Lerp(0.95f, 0.8f, t) : 1f);
                    var q = new Q
                    {
                        root = At(x, covY + g * h * 0.25f, w.sRoot + 0.35f * w.Lead(x)),
                        dir = new Vector3(s * Mathf.Sin(ang), 0f, -Mathf.Cos(ang)),
                        len = length,
                        wid = w.sWid * w.sLen * 0.95f,
                        inner = 0.55f,
                        curl = 0.02f * length,
                        cup = 0.07f,
                        group = GCovert,
                        spread = 0f,
                        bend = 0.12f * length,
                        outer = 1f - (tert ? 1f : t),
                        seed = Hash(g, 4f),
                        hand = 0f,
                        round = true,
                        layer = Layer.GreaterCovert,
                        i = g,
                        n = nG
                    };
                    b.Quill(in q, w.paint, covRows);
                }

                // the median coverts, spaced over the span the piece covers
                float medY = covY + (nG + 2) * h * 0.25f;
                float mFrom = hasArm ? w.arm * 0.25f : w.arm;
                float mTo = hasFore ? W - 0.02f * w.fore : w.arm;
                // The median covert count scales with the share of the full arm-to-wrist span this
                // piece covers, with at least 2. For example, nG 14 over the whole span gives
                // round(16.1) = 16 feathers.
                int nM = Mathf.Max(2, Mathf.RoundToInt(nG * 1.15f * (mTo - mFrom) / Mathf.Max(1e-05f, W - 0.02f * w.fore - 0.25f * w.arm)));
                for (int k = 0; k < nM; k++)
                {
                    float t = nM > 1 ? (float)k / (nM - 1) : 0f;
                    float x = Mathf.Lerp(mTo, mFrom, t);
                    // Past the elbow the angle follows the secondaries' swing; inside it, the
                    // tertials'. InverseLerp clamps outside each range.
                    float ang = (x > w.arm
                        ? Mathf.Lerp(w.sIn, w.sOut * 0.7f, Mathf.InverseLerp(w.arm, W, x))
                        : Mathf.Lerp(w.tAng * 0.6f, -2f, Mathf.InverseLerp(w.arm * 0.25f, w.arm, x))) * Mathf.Deg2Rad;
                    float length = w.mcK * w.sLen;
                    var q = new Q
                    {
                        root = At(x, medY + k * h * 0.2f, 0.62f * w.Lead(x)),
                        dir = new Vector3(s * Mathf.Sin(ang), 0f, -Mathf.Cos(ang)),
                        len = length,
                        wid = length * 0.62f,
                        inner = 0.5f,
                        curl = 0.02f * length,
                        cup = 0.08f,
                        group = GCovert,
                        spread = 0f,
                        bend = 0.1f * length,
                        outer = 1f - t,
                        seed = Hash(k, 5f),
                        hand = 0f,
                        round = true,
                        layer = Layer.MedianCovert,
                        i = k,
                        n = nM
                    };
                    b.Quill(in q, w.paint, 3);
                }
            }

            if (hasHand)
            {
                // the primary coverts
                int nPC = Mathf.Max(1, w.nP - 1);
                for (int k = 0; k < nPC; k++)
                {
                    float t = nPC > 1 ? (float)k / (nPC - 1) : 0f;
                    float x = Mathf.Lerp(end - 0.08f * w.hand, W + 0.06f * w.hand, t);
                    float deg = w.pAng[Mathf.Min(k + 1, w.pAng.Length - 1)] * 0.8f;
                    float ang = deg * Mathf.Deg2Rad;
                    float length = w.pcK * w.pLen * Mathf.Lerp(0.95f, 0.75f, t);
                    var q = new Q
                    {
                        root = At(x, covY + k * h * 0.3f, 0.3f * w.Lead(x)),
                        dir = new Vector3(s * Mathf.Cos(ang), 0f, -Mathf.Sin(ang)),
                        len = length,
                        wid = w.pWid * w.pLen * 0.85f,
                        inner = 0.6f,
                        curl = 0.02f * length,
                        cup = 0.07f,
                        group = GCovert,
                        spread = deg,
                        bend = 0.12f * length,
                        outer = 1f - t,
                        seed = Hash(k, 6f),
                        hand = whole ? 1f : 0f,
                        round = true,
                        layer = Layer.PrimaryCovert,
                        i = k,
                        n = nPC
                    };
                    b.Quill(in q, w.paint, covRows);
                }

                // the alula's three short feathers, just past the wrist
                if (w.alula)
                {
                    for (int k = 0; k < 3; k++)
                    {
                        // The three alula feathers step outward by 7% of the hand and grow by 4.5%
                        // of the primary length each. Their angles run -16°, -8°, 0°.
                        float x = W + 0.02f * w.hand + k * 0.07f * w.hand;
                        float ang = (-16f + 8f * k) * Mathf.Deg2Rad;
                        float length = w.pLen * (0.2f + 0.045f * k);
                        var q = new Q
                        {
                            root = At(x, w.y0 + w.thickOut * 0.6f + k * h, 0.7f * w.leadOut),
                            dir = new Vector3(s * Mathf.Cos(ang), 0f, -Mathf.Sin(ang)),
                            len = length,
                            wid = length * 0.24f,
                            inner = 0.65f,
                            curl = 0.03f * length,
                            cup = 0.06f,
                            group = GCovert,
                            spread = 6f,
                            bend = 0.08f * length,
                            outer = 1f,
                            seed = Hash(k, 7f),
                            hand = whole ? 1f : 0f,
                            round = false,
                            layer = Layer.Alula,
                            i = k,
                            n = 3
                        };
                        b.Quill(in q, w.paint, 3);
                    }
                }
            }

            // the lesser coverts: one patch along the leading edge over the piece's span,
            // overlapping the next piece a little at each joint
            float pa = hasArm ? 0f : hasFore ? w.arm : W;
            float pb = hasHand ? end : hasFore ? W : w.arm;
            if (piece == Piece.Arm) pb = w.arm + 0.01f * w.fore;
            if (piece == Piece.Fore)
            {
                pa = w.arm - 0.01f * w.fore;
                pb = W + 0.01f * w.hand;
            }
            if (piece == Piece.Hand) pa = W - 0.01f * w.fore;
            // Columns scale with the share of the full wing length covered: 16 per full length at
            // 7 or more rows, else 11, plus 2, with at least 3. A whole wing at 7 rows gets 18.
            int cols = Mathf.Max(3, Mathf.RoundToInt((pb - pa) / Mathf.Max(0.0001f, end) * (w.rows >= 7 ? 16f : 11f)) + 2);
            b.Patch(cols, LeadEdge, BackEdge, Top, Bot, w.contour, w.paint, Layer.Lesser, HandAt);
            return b.Done(name, 0.2f);

            // This local function is declared after the return, which C# allows. It, and the
            // others below, capture pa and pb as finally set above.
            Vector3 At(float x, float y, float z) => new Vector3(s * x, y, z);

            // how much of the hand's rotation a point at x takes, eased in across the wrist
            float HandShare(float x)
            {
                // On a piece mesh the patch never takes the hand's rotation.
                if (!whole) return 0f;
                // The hand's share ramps smoothly from 6% of the forearm before the wrist to 8% of
                // the hand past it, so the patch does not crease at the joint.
                return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(W - 0.06f * w.fore, W + 0.08f * w.hand, x));
            }

            // how far back from the leading edge the patch reaches at x
            float Depth(float x)
            {
                // Inside the wrist the patch depth tracks the secondaries' roots plus 40% of their
                // length. Past the wrist it narrows toward the tip, and the 0.002 keeps it from
                // collapsing to zero there.
                if (x <= W)
                    return Mathf.Lerp(0.36f, 0.3f, x / Mathf.Max(1e-05f, W)) * (w.leadIn - w.sRoot + w.sLen * 0.4f);
                return Mathf.Lerp(0.3f * (w.leadOut - w.sRoot + w.sLen * 0.4f), 0.35f * w.leadTip + 0.002f,
                                  Mathf.Clamp01((x - W) / Mathf.Max(1e-05f, w.hand)));
            }

            Vector3 LeadEdge(float u)
            {
                float x = Mathf.Lerp(pa, pb, u);
                return At(x, w.y0 + 0.15f * w.Thick(x), w.Lead(x));
            }

            Vector3 BackEdge(float u)
            {
                float x = Mathf.Lerp(pa, pb, u);
                return At(x, w.y0 + 0.15f * w.Thick(x), w.Lead(x) - Depth(x));
            }

            float Top(float u) => w.Thick(Mathf.Lerp(pa, pb, u)) * 0.85f;

            float Bot(float u) => w.Thick(Mathf.Lerp(pa, pb, u)) * 0.6f;

            float HandAt(float u) => HandShare(Mathf.Lerp(pa, pb, u));
        }

        // ------------------------------------------------------------
        // THE BUILDER
        //
        // Besides position and colour, every vertex carries what the shader needs to move the
        // feathers: uv0 is (across, along, kind, seed or size), uv1 the root point and its
        // spread, uv2 (bend, outer, group, offset across the vane), uv3 the wrist and the hand's
        // share. All positions are relative to origin.
        // ------------------------------------------------------------

        public sealed class Builder
        {
            public readonly List<Vector3> v = new List<Vector3>(2048);
            public readonly List<Vector3> nrm = new List<Vector3>(2048);
            public readonly List<Color> c = new List<Color>(2048);
            public readonly List<Vector4> a = new List<Vector4>(2048);
            public readonly List<Vector4> pv = new List<Vector4>(2048);
            public readonly List<Vector4> fx = new List<Vector4>(2048);
            public readonly List<Vector4> wr = new List<Vector4>(2048);
            public readonly List<int> t = new List<int>(8192);

            // wing side: +1 right, -1 left
            public float side = 1f;
            // the point every position is taken relative to
            public Vector3 origin;
            // where the hand pivots
            public Vector3 wrist;
            public float thick = 0.0012f;

            // stations down the feather and across the vane
            static readonly float[] Rows7 = { 0f, 0.13f, 0.32f, 0.52f, 0.7f, 0.86f, 1f };
            static readonly float[] Rows5 = { 0f, 0.28f, 0.58f, 0.84f, 1f };
            static readonly float[] Rows3 = { 0f, 0.6f, 1f };
            static readonly float[] Cols5 = { -1f, -0.5f, 0f, 0.5f, 1f };
            static readonly float[] Cols3 = { -1f, 0f, 1f };

            public int V(Vector3 p, Vector3 n, Color col, Vector4 a0, Vector4 root, Vector4 f, float hand)
            {
                // Everything is stored relative to origin, including the root in uv1 and the wrist
                // in uv3, so the shader's pivots match the mesh's frame.
                v.Add(p - origin);
                nrm.Add(n);
                c.Add(col);
                a.Add(a0);
                pv.Add(new Vector4(root.x - origin.x, root.y - origin.y, root.z - origin.z, root.w));
                fx.Add(f);
                Vector3 w = wrist - origin;
                // The hand share carries the side sign in uv3.w, so a left wing rotates the
                // opposite way from a right one.
                wr.Add(new Vector4(w.x, w.y, w.z, hand * side));
                return v.Count - 1;
            }

            public void Tri(int i0, int i1, int i2) { t.Add(i0); t.Add(i1); t.Add(i2); }

            public void Quad(int i00, int i01, int i10, int i11, Vector3 outward)
            {
                // The face normal from the first corner decides the winding. If that corner is
                // degenerate, the other triangle's corner is used instead.
                Vector3 f = Vector3.Cross(v[i01] - v[i00], v[i10] - v[i00]);
                if (f.sqrMagnitude < 1e-16f) f = Vector3.Cross(v[i11] - v[i01], v[i10] - v[i01]);
                // Winding is chosen so the face points toward outward. Callers therefore never
                // need to order corners themselves.
                if (Vector3.Dot(f, outward) >= 0f)
                {
                    Tri(i00, i01, i10);
                    Tri(i01, i11, i10);
                }
                else
                {
                    Tri(i00, i10, i01);
                    Tri(i01, i10, i11);
                }
            }

            // ------------------------------------------------------------
            // THE FEATHER QUILL
            //
            // One feather as a top sheet and an underside over rows down the shaft and columns
            // across the vane, closed by a rim along both sides and the tip.
            //
            // u runs down the feather from the root to the tip, s across the vane from -1 to 1.
            // Along its length the feather droops by curl, and across the vane it cups by cup.
            // ------------------------------------------------------------

            public void Quill(in Q q, Paint paint, int rows)
            {
                // Any rows value below 5 falls to three stations, and only 7 or more gets five
                // columns.
                float[] K = rows >= 7 ? Rows7 : rows >= 5 ? Rows5 : Rows3;
                float[] CC = rows >= 7 ? Cols5 : Cols3;
                int nr = K.Length;
                int nc = CC.Length;

                // A zero direction falls back to +X instead of yielding NaN from normalize.
                Vector3 dir = q.dir.sqrMagnitude > 1e-10f ? q.dir.normalized : Vector3.right;
                // the cross section is normal to the mid-line, and as near to up as it can be
                Vector3 ups = Vector3.up - dir * Vector3.Dot(Vector3.up, dir);
                ups = ups.sqrMagnitude > 1e-8f ? ups.normalized : Vector3.forward;
                // The across axis flips with side, so inner and outer vanes mirror between the two
                // wings.
                Vector3 sd = Vector3.Cross(ups, dir).normalized * side;

                int[,] outer = new int[nr, nc];
                int[,] inner = new int[nr, nc];
                Vector4 root = new Vector4(q.root.x, q.root.y, q.root.z, q.spread * side);

                for (int r = 0; r < nr; r++)
                {
                    float u = K[r];
                    float wh = Width(q, u);
                    // inner sets the split of the width about the shaft. At 0.7, 30% of the width
                    // lies on the negative side and 70% on the positive side.
                    float lat = wh * (1f - q.inner);   // the negative side of the vane
                    float lon = wh * q.inner;          // the positive side
                    float near = thick * (1f - 0.55f * u);  // the sheet thickness, thinning toward the tip
                    for (int cI = 0; cI < nc; cI++)
                    {
                        float s = CC[cI];
                        float off = s < 0f ? s * lat : s * lon;
                        Vector3 o = q.root
                            + dir * (q.len * u)                   // the rachis
                            + ups * (q.curl * u * u)              // droop toward the tip
                            + sd * off
                            + ups * (q.cup * wh * (1f - s * s));  // the vane cups across its width
                        Vector4 aa = new Vector4(s, u, 0f, q.seed);
                        Vector4 ff = new Vector4(q.bend, q.outer, q.group, off);
                        // Passing a zero normal leaves the normal to RecalculateNormals in Done.
                        outer[r, cI] = V(o, Vector3.zero, paint(q.layer, q.i, q.n, u, s, o, false), aa, root, ff, q.hand);
                        // The underside sits one sheet thickness below the top along up. It thins
                        // to 45% of thick at the tip, and both sheets share the same uv data.
                        inner[r, cI] = V(o - ups * near, Vector3.zero, paint(q.layer, q.i, q.n, u, s, o, true), aa, root, ff, q.hand);
                    }
                }

                for (int r = 0; r + 1 < nr; r++)
                    for (int cI = 0; cI + 1 < nc; cI++)
                    {
                        Quad(outer[r, cI], outer[r, cI + 1], outer[r + 1, cI], outer[r + 1, cI + 1], ups);
                        Quad(inner[r, cI], inner[r, cI + 1], inner[r + 1, cI], inner[r + 1, cI + 1], -ups);
                    }
                // the rim closes the underside to the topside along every edge
                for (int r = 0; r + 1 < nr; r++)
                {
                    Quad(outer[r, 0], inner[r, 0], outer[r + 1, 0], inner[r + 1, 0], -sd);
                    Quad(outer[r, nc - 1], inner[r, nc - 1], outer[r + 1, nc - 1], inner[r + 1, nc - 1], sd);
                }
                for (int cI = 0; cI + 1 < nc; cI++)
                    Quad(outer[nr - 1, cI], outer[nr - 1, cI + 1], inner[nr - 1, cI], inner[nr - 1, cI + 1], dir);
                // the calamus end stays open
            }

            // Half the vane width at station t: the quick ease off the root, the tip, and the
            // optional notch.
            static float Width(in Q q, float t)
            {
                // The root starts at 70% width and reaches full width by 12% of the length.
                float ease = t < 0.12f ? Mathf.Lerp(0.7f, 1f, t / 0.12f) : 1f;
                float tip = q.round
                    ? (t < 0.72f ? 1f : Mathf.Lerp(1f, 0.3f, Mathf.Pow((t - 0.72f) / 0.28f, 1.6f)))
                    : Mathf.Lerp(1f, 0.1f, Mathf.Pow(Mathf.Max(0f, t - 0.12f) / 0.88f, 1.45f));
                float notch = q.notch > 0f
                    ? 1f - q.notch * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(q.notchAt - 0.08f, q.notchAt + 0.08f, t))
                    : 1f;
                return q.wid * ease * tip * notch;
            }

            // ------------------------------------------------------------
            // FLAT PANELS
            //
            // A cambered patch rather than a quill. Each column is a section from the leading
            // edge back; its rows run from the back over the top to the leading edge and back
            // under the belly, so the patch closes into a rounded edge.
            // ------------------------------------------------------------

            // lead and back: the leading and trailing point at u, along the patch. top and bot
            // are the camber above and below. hand is the hand's share at u, or null for none.
            public void Patch(int cols, Func<float, Vector3> lead, Func<float, Vector3> back,
                              Func<float, float> top, Func<float, float> bot,
                              float size, Paint paint, Layer layer, Func<float, float> hand)
            {
                // Thirteen stations: back edge, over the top, to the leading edge at index 6, then
                // under the belly back again. Because of this, r > 6 is the belly.
                float[] K = { 1f, 0.68f, 0.42f, 0.22f, 0.08f, 0.02f, 0f, 0.02f, 0.08f, 0.22f, 0.42f, 0.68f, 1f };
                int nr = K.Length;
                int[,] ti = new int[cols, nr];

                // the distance along the leading edge, carried over every section
                float along = 0f;
                Vector3 prev = lead(0f);
                for (int c = 0; c < cols; c++)
                {
                    float u = cols > 1 ? (float)c / (cols - 1) : 0f;
                    Vector3 le = lead(u);
                    Vector3 be = back(u);
                    if (c > 0) along += Vector3.Distance(le, prev);
                    prev = le;
                    float arc = Vector3.Distance(le, be);   // the depth of the patch at this section
                    float ht = hand != null ? hand(u) : 0f;

                    for (int r = 0; r < nr; r++)
                    {
                        float v = K[r];
                        bool belly = r > 6;
                        // The camber is zero at the leading edge (v = 0). At the back (v = 1) it
                        // is 0.32 of the height, and it peaks in between.
                        float rise = Mathf.Sqrt(v) * (1f - 0.68f * v);   // full camber out in the middle, pinched to a flat rim
                        float y = belly ? -bot(u) * rise : top(u) * rise;
                        Vector3 p = Vector3.Lerp(le, be, v) + Vector3.up * y;
                        // uv0.x is the distance along the leading edge in units of size. Its sign
                        // flips on the belly, so the shader can tell the two faces apart at equal
                        // distance.
                        Vector4 aa = new Vector4(along / Mathf.Max(1e-05f, size) * (belly ? -1f : 1f),
                                                 v * arc / Mathf.Max(1e-05f, size), 1f, size);
                        ti[c, r] = V(p, Vector3.zero, paint(layer, c, cols, v, 0f, p, belly), aa,
                                     new Vector4(p.x, p.y, p.z, 0f), new Vector4(0f, u, 3f, 0f), ht);
                    }
                }

                for (int c = 0; c + 1 < cols; c++)
                {
                    // This divides by cols - 1 and is reached only when cols ≥ 2, which the loop
                    // bound ensures.
                    Vector3 across = lead(c / (float)(cols - 1)) - back(c / (float)(cols - 1));
                    across.y = 0f;
                    for (int r = 0; r + 1 < nr; r++)
                    {
                        // up over the top, down under the belly, forward across the leading edge
                        Vector3 up = r < 5 ? Vector3.up : r > 6 ? Vector3.down : across.normalized;
                        Quad(ti[c, r], ti[c + 1, r], ti[c, r + 1], ti[c + 1, r + 1], up);
                    }
                }
            }

            // ------------------------------------------------------------
            // THE LOFT
            //
            // One tube down a spine of points, with the kind and scale the shader patterns by.
            //
            // rx is the sideways radius at each spine point, ryUp and ryDn the heights above and
            // below it. tipsToFirst counts the along coordinate from the last point, xAxis fixes
            // the sideways heading of every ring, alongK scales the along distance, and caps
            // closes both ends.
            // ------------------------------------------------------------

            public void Loft(Vector3[] ctr, float[] rx, float[] ryUp, float[] ryDn, int segs,
                             Func<float, float, Color> col, Vector3 upHint,
                             float kind, float size, bool tipsToFirst = true,
                             Vector3? xAxis = null, bool caps = true, float alongK = 1f)
            {
                int L = ctr.Length;
                int b = v.Count;

                // the arc length down the axis
                float[] axis = new float[L];
                for (int s = 1; s < L; s++)
                    axis[s] = axis[s - 1] + Vector3.Distance(ctr[s], ctr[s - 1]) * alongK;
                float arc = axis[L - 1];

                Vector3[] ring = new Vector3[segs];
                float[] red = new float[segs + 1];

                for (int s = 0; s < L; s++)
                {
                    // The tangent is a central difference, one-sided at the ends. Two coincident
                    // neighbours give a zero tangent and a degenerate ring.
                    Vector3 tn = (ctr[Mathf.Min(L - 1, s + 1)] - ctr[Mathf.Max(0, s - 1)]).normalized;
                    Vector3 xa, ya;
                    if (xAxis.HasValue)
                    {
                        // the cross section keeps the given heading, squared to the axis
                        xa = xAxis.Value.normalized;
                        // The given heading is re-orthogonalised against the tangent at every
                        // ring, so it cannot stay exactly parallel to the axis.
                        ya = Vector3.Cross(tn, xa).normalized;
                        xa = Vector3.Cross(ya, tn).normalized;
                    }
                    else
                    {
                        xa = Vector3.Cross(upHint, tn).normalized;
                        ya = Vector3.Cross(tn, xa);
                    }
                    float u = L > 1 ? (float)s / (L - 1) : 0f;
                    for (int k = 0; k < segs; k++)
                    {
                        float th = 2f * Mathf.PI * k / segs;
                        float cs = Mathf.Sin(th), cv = Mathf.Cos(th);
                        float vr = cv >= 0f ? ryUp[s] : ryDn[s];
                        ring[k] = ctr[s] + xa * (cs * rx[s]) + ya * (cv * vr);
                    }
                    // around the ring by arc length, folded at half the lap
                    red[0] = 0f;
                    for (int k = 1; k <= segs; k++) red[k] = red[k - 1] + Vector3.Distance(ring[k % segs], ring[k - 1]);
                    float lap = red[segs];
                    // By default the along coordinate counts from the last spine point, so the tip
                    // end reads 0.
                    float s2 = tipsToFirst ? arc - axis[s] : axis[s];
                    for (int k = 0; k < segs; k++)
                    {
                        float th = 2f * Mathf.PI * k / segs;
                        // The around coordinate is folded at half the lap, so it runs 0 to half
                        // and back. This gives a mirror-symmetric pattern with no seam where the
                        // ring closes.
                        float rd = Mathf.Min(red[k], lap - red[k]);
                        // contour and down kinds take both coordinates in units of size
                        Vector4 aa = kind == KContour || kind == KDown
                            ? new Vector4(rd / Mathf.Max(1e-05f, size), s2 / Mathf.Max(1e-05f, size), kind, size)
                            : new Vector4(rd, s2, kind, size);
                        V(ring[k], Vector3.zero, col(u, th), aa,
                          new Vector4(ring[k].x, ring[k].y, ring[k].z, 0f),
                          new Vector4(0f, 0f, GRigid, 0f), 0f);
                    }
                }
                for (int s = 0; s + 1 < L; s++)
                    for (int k = 0; k < segs; k++)
                    {
                        int i00 = b + s * segs + k, i01 = b + s * segs + (k + 1) % segs;
                        int i10 = i00 + segs, i11 = i01 + segs;
                        Vector3 mid = (ctr[s] + ctr[s + 1]) * 0.5f;
                        // the wall faces away from its own axis; vertices are origin-relative,
                        // so origin is added back before comparing with the spine
                        Quad(i00, i01, i10, i11, (v[i00] + v[i11]) * 0.5f + origin - mid);
                    }

                // the caps: a point just past each end, fanned to its ring
                if (!caps || L < 2) return;
                Vector3 a0 = (ctr[1] - ctr[0]).normalized;
                Vector3 aN = (ctr[L - 1] - ctr[L - 2]).normalized;
                Vector4 f0 = kind == KContour || kind == KDown
                    ? new Vector4(0f, (tipsToFirst ? arc : 0f) / Mathf.Max(1e-05f, size), kind, size)
                    : new Vector4(0f, 0f, kind, size);
                Vector4 fN = kind == KContour || kind == KDown
                    ? new Vector4(0f, (tipsToFirst ? 0f : arc) / Mathf.Max(1e-05f, size), kind, size)
                    : new Vector4(0f, 0f, kind, size);
                // Cap points sit 30% of the smaller radius past each end, giving a shallow dome
                // rather than a flat disc.
                Vector3 c0 = ctr[0] - a0 * (Mathf.Min(rx[0], ryUp[0]) * 0.3f);
                Vector3 cN = ctr[L - 1] + aN * (Mathf.Min(rx[L - 1], ryUp[L - 1]) * 0.3f);
                int i0 = V(c0, Vector3.zero, col(0f, Mathf.PI), f0,
                           new Vector4(c0.x, c0.y, c0.z, 0f), new Vector4(0f, 0f, GRigid, 0f), 0f);
                int iN = V(cN, Vector3.zero, col(1f, 0f), fN,
                           new Vector4(cN.x, cN.y, cN.z, 0f), new Vector4(0f, 0f, GRigid, 0f), 0f);
                int top = b + (L - 1) * segs;
                for (int k = 0; k < segs; k++)
                {
                    int i = b + k, j = b + (k + 1) % segs;
                    // Cap winding is tested against the outward end direction in origin-relative
                    // space; the difference of vertices cancels origin out.
                    if (Vector3.Dot(Vector3.Cross(v[i] - v[i0], v[j] - v[i0]), -a0) >= 0f)
                        { Tri(i0, i, j); } else { Tri(i0, j, i); }
                    int m = top + k, n2 = top + (k + 1) % segs;
                    if (Vector3.Dot(Vector3.Cross(v[m] - v[iN], v[n2] - v[iN]), aN) >= 0f)
                        { Tri(iN, m, n2); } else { Tri(iN, n2, m); }
                }
            }

            // ------------------------------------------------------------
            // A SOLID: a closed ellipsoid with exact normals, optionally turned.
            //
            // r holds the three radii. For the contour and down kinds the pattern coordinates
            // are arc lengths on a sphere of the mean radius, in units of size.
            // ------------------------------------------------------------
            public void Ellipsoid(Vector3 ctr, Vector3 r, int rings, int segs,
                                  Func<Vector3, Color> col, float kind, float size, Quaternion? turn = null)
            {
                Quaternion q = turn ?? Quaternion.identity;
                int b = v.Count;
                // Using the mean radius means the pattern spacing matches on every axis of a
                // stretched ellipsoid.
                float avg = (r.x + r.y + r.z) / 3f;       // one figure, so every tooth shares its spacing
                // There are rings + 1 latitude rows, poles included. Each pole row is segs
                // coincident vertices, giving degenerate quads there that Quad still winds.
                for (int ri = 0; ri <= rings; ri++)
                {
                    float th = Mathf.PI * ri / rings;
                    for (int k = 0; k < segs; k++)
                    {
                        float ph = 2f * Mathf.PI * k / segs;
                        Vector3 unit = new Vector3(Mathf.Sin(th) * Mathf.Cos(ph), Mathf.Cos(th), Mathf.Sin(th) * Mathf.Sin(ph));
                        Vector3 p = ctr + q * Vector3.Scale(unit, r);
                        // The normal divides by the radii, the gradient of the ellipsoid, rather
                        // than scaling. A zero radius is floored to avoid division by zero.
                        Vector3 n = q * new Vector3(unit.x / Mathf.Max(1e-06f, r.x), unit.y / Mathf.Max(1e-06f, r.y), unit.z / Mathf.Max(1e-06f, r.z));
                        // The around coordinate is folded at half the turn and scaled by
                        // sin(theta), so it shrinks toward the poles like arc length on the
                        // sphere.
                        float hx = Mathf.Min(ph, 2f * Mathf.PI - ph) * Mathf.Sin(th) * avg;
                        float hy = th * avg;
                        Vector4 aa = kind == KContour || kind == KDown
                            ? new Vector4(hx / Mathf.Max(1e-05f, size), hy / Mathf.Max(1e-05f, size), kind, size)
                            : new Vector4(unit.x, unit.y, kind, size);
                        V(p, n.normalized, col(unit), aa,
                          new Vector4(p.x, p.y, p.z, 0f), new Vector4(0f, 0f, GRigid, 0f), 0f);
                    }
                }
                for (int ri = 0; ri < rings; ri++)
                    for (int k = 0; k < segs; k++)
                    {
                        int i00 = b + ri * segs + k, i01 = b + ri * segs + (k + 1) % segs;
                        Quad(i00, i01, i00 + segs, i01 + segs, (v[i00] + v[i01 + segs]) * 0.5f + origin - ctr);
                    }
            }

            // ------------------------------------------------------------
            // A SCULPTED SOLID
            //
            // Rings are laid along a to b by SwingSculpt.Along; from each ring's centre every
            // spoke is marched out to the shape's surface, and the vertex takes the shape's own
            // normal there. The along coordinate counts back from tMax past b, the around one
            // by arc length folded at half the ring.
            // ------------------------------------------------------------
            public void Sculpt(SwingSculpt.Shape sh, Vector3 a, Vector3 b, Vector3 up, int count,
                               int capA, int capB, int around, float tMax,
                               Func<Vector3, Vector3, Color> col, float kind, float size)
            {
                var rings = SwingSculpt.Along(a, b, up, count, capA, capB);
                int rn = rings.Count;
                int b0 = v.Count;
                Vector3[,] pt = new Vector3[rn, around];
                Vector3[,] nrm = new Vector3[rn, around];
                // Each spoke starts its surface search from the previous ring's hit on the same
                // column. It is zero for the first ring.
                float[] seed = new float[around];   // the last exit per column, the warm start for the next ring
                for (int ri = 0; ri < rn; ri++)
                {
                    var ring = rings[ri];
                    Vector3 m = Vector3.Cross(ring.up, ring.ax).normalized;
                    Vector3 n = Vector3.Cross(ring.ax, m).normalized;
                    float cb = Mathf.Cos(ring.beta), sb = Mathf.Sin(ring.beta);
                    for (int k = 0; k < around; k++)
                    {
                        float ph = 2f * Mathf.PI * k / around;
                        Vector3 dir = (cb * (Mathf.Sin(ph) * m + Mathf.Cos(ph) * n) + sb * ring.ax).normalized;
                        float ex = sh.Exit(ring.o, dir, seed[k], tMax);
                        seed[k] = ex;
                        pt[ri, k] = ring.o + dir * ex;                  // the surface point
                        nrm[ri, k] = sh.Normal(pt[ri, k]);              // the shape's normal there
                    }
                }
                Vector3 uin = (b - a).normalized;
                // The along coordinate is measured back from tMax beyond b, so points at b read
                // tMax.
                float along = Vector3.Dot(b - a, uin) + tMax;
                for (int ri = 0; ri < rn; ri++)
                {
                    float rd = 0f;
                    // around the ring by arc length, folded at half the lap
                    var runS = new float[around + 1];
                    for (int k = 1; k <= around; k++) runS[k] = runS[k - 1] + Vector3.Distance(pt[ri, k % around], pt[ri, k - 1]);
                    rd = runS[around];
                    for (int k = 0; k < around; k++)
                    {
                        Vector3 p = pt[ri, k];
                        float to = along - Vector3.Dot(p - a, uin);
                        float lap = Mathf.Min(runS[k], rd - runS[k]);
                        Vector4 aa = kind == KContour || kind == KDown
                            ? new Vector4(lap / Mathf.Max(1e-05f, size), to / Mathf.Max(1e-05f, size), kind, size)
                            : new Vector4(lap, to, kind, size);
                        V(p, nrm[ri, k], col(p, nrm[ri, k]), aa,
                          new Vector4(p.x, p.y, p.z, 0f), new Vector4(0f, 0f, GRigid, 0f), 0f);
                    }
                }
                for (int ri = 0; ri + 1 < rn; ri++)
                    for (int k = 0; k < around; k++)
                    {
                        int i00 = b0 + ri * around + k, i01 = b0 + ri * around + (k + 1) % around;
                        int i10 = i00 + around, i11 = i01 + around;
                        // The winding hint is the sum of the shape's normals at two opposite
                        // corners.
                        Vector3 work = nrm[ri, k] + nrm[ri + 1, (k + 1) % around];
                        Quad(i00, i01, i10, i11, work);
                    }
            }

            public Mesh Done(string name, float pad = 0.2f)
            {
                var mesh = new Mesh { name = name };
                // Past 65000 vertices the 16-bit index limit would be exceeded, so 32-bit indices
                // are used.
                if (v.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
                mesh.SetVertices(v);
                mesh.SetColors(c);
                mesh.SetUVs(0, a);
                mesh.SetUVs(1, pv);
                mesh.SetUVs(2, fx);
                mesh.SetUVs(3, wr);
                mesh.SetTriangles(t, 0);
                // Normals are computed from the triangles first. Then every vertex that was given
                // a nonzero normal (ellipsoids and sculpts) overrides the computed one, and zero
                // normals keep the computed value.
                mesh.RecalculateNormals();
                Vector3[] computed = mesh.normals;
                bool overridden = false;
                for (int n = 0; n < computed.Length && n < nrm.Count; n++)
                    if (nrm[n].sqrMagnitude > 1e-10f) { computed[n] = nrm[n].normalized; overridden = true; }
                if (overridden) mesh.normals = computed;
                mesh.RecalculateTangents();
                mesh.RecalculateBounds();
                var bb = mesh.bounds;
                // The bounds are padded by a share of their diagonal, because the shader moves
                // vertices beyond the rest shape and the mesh would otherwise be culled early.
                bb.Expand(bb.size.magnitude * pad);
                mesh.bounds = bb;
                return mesh;
            }
        }

        // ------------------------------------------------------------
        // THE PLAN
        //
        // The bone lengths and feather sizes one wing is built from.
        // ------------------------------------------------------------

        public sealed class Plan
        {
            public float arm, fore, hand;          // the three bone lengths along X
            public float leadIn, leadOut, leadTip; // the leading edge's depth along each of them
            public float thickIn, thickOut, y0;    // the cross section's height, and where the plane sits
            /// <summary>
            /// pWid is the primary width as a share of pLen, so the width scales with the plan.
            /// </summary>
            public float pLen, pWid = 0.14f, pInner = 0.7f, pCurl = 0.05f, pBend = 0.24f;   // the primaries: length, width as a share of the length, inner-vane share, droop and bend as shares of the feather's length
            public float[] pShape;
            public float[] pAng;
            public int nP = 10;
            public int slots;                       // how many of the primaries have a notch
            public bool roundTips;                  // whether the primaries are round-tipped
            public int nS = 11; public float sLen, sWid = 0.3f, sOut = 22f, sIn = -3f, sRoot = -0.01f;   // sOut/sIn (degrees) = the secondaries' angle at the wrist and at the elbow; sRoot = the roots' depth
            public int nT = 3; public float tAng = -18f, tLen;
            public float gcK = 0.5f, mcK = 0.28f, pcK = 0.32f;
            public float contour;
            public bool alula = true;
            public int rows = 7;
            public SwingFeathers.Paint paint;
            public float thick = 0.0012f;

            public float Wrist => arm + fore;        // the hand's pivot
            public float End => arm + fore + hand;   // the tip of the hand

            // The leading edge's depth at x, eased from the shoulder to the wrist, then from the
            // wrist to the tip.
            public float Lead(float x) { float wr = Wrist; return x <= wr ? Mathf.Lerp(leadIn, leadOut, Mathf.Clamp01(x / Mathf.Max(1e-05f, wr))) : Mathf.Lerp(leadOut, leadTip, Mathf.Clamp01((x - wr) / Mathf.Max(1e-05f, hand))); }

            // The cross section's height at x, the same way.
            public float Thick(float x)
            {
                float wr = Wrist;
                return x <= wr ? Mathf.Lerp(thickIn, thickOut, Mathf.Clamp01(x / Mathf.Max(1e-05f, wr)))
                               : Mathf.Lerp(thickOut, thickOut * 0.45f, Mathf.Clamp01((x - wr) / Mathf.Max(1e-05f, hand)));
            }
        }

        public enum Layer : int
        {
            Primary, Secondary, Tertial, GreaterCovert, MedianCovert,
            Lesser, PrimaryCovert, Alula, Tail
        }

        // Colour is decided per vertex by the caller, which gets the feather's identity, its
        // place on the feather and the vertex's position.
        public delegate Color Paint(Layer layer, int i, int n, float t, float a, Vector3 at, bool under);

        public enum Piece : int { Whole, Arm, Fore, Hand, ArmFore }

        // A quill, described.
        public struct Q
        {
            public Vector3 root;   // where it leaves the wing
            public Vector3 dir;    // mid-line direction, any length
            public float len;
            public float wid;      // the vane's width
            public float inner;    // the share of the width on the positive side of the shaft
            public float curl;     // droop along its length
            public float cup;      // cup across the vane
            public float group;    // uv2.z: 0 primary 1 secondary 2 covert 3 rigid
            public float spread;   // signed degrees, carried to the shader with the root
            public float bend;     // how far it bends along its length (shader uses this)
            public float outer;    // how far out on its row it lies, carried into the shader
            public float seed;     // a value per feather
            public float hand;     // the share of the hand's rotation it takes
            public float notch;    // how deep the tip notch cuts in, 0 for none
            public float notchAt;
            public bool round;     // round tipped rather than pointed
            public Layer layer;    // identity for the painter
            public int i, n;       // index and count within its row
        }

        // ------------------------------------------------------------
        // MOTION
        //
        // The springs that drive the feathers, stepped per frame from how hard the wing is
        // pushed, bent, opened and flared, and sent to the renderers as shader values.
        // ------------------------------------------------------------

        public struct Motion
        {
            // hand = (shut, inner spread, outer spread, fold); arm = (arm spread, twist, beat phase, 0);
            // wrist is sent as it is set
            public Vector4 hand, arm, wrist;
            float _sp, _spV, _fi, _fiV, _fo, _foV, _fs, _fsV, _tw, _twV, _ru, _ruV, _ph; bool _set, _sent;

            // the last values sent, so Send can skip a write that would change nothing
            int _since;
            Vector4 _h0, _a0, _w0;

            public void Step(float dt, float push, float bend, float open, float size, float speed, float flare, float extra = 0f)
            {
                open = Mathf.Clamp01(open);
                push = Mathf.Clamp01(push);
                bend = Mathf.Clamp01(bend);
                flare = Mathf.Clamp01(flare);
                // how shut the fan sits: nearly open at rest, set by push, bend and flare as the
                // wing opens; extra holds it at least that far
                float shut = Mathf.Lerp(0.02f, Mathf.Clamp01(0.68f + 0.32f * push - 0.42f * bend + 0.38f * flare), open);
                // The extra argument can only hold the fan more shut, never less.
                shut = Mathf.Clamp01(Mathf.Max(shut, extra));
                float spread = open * (0.22f + 1.05f * push - 0.6f * bend + 0.35f * flare);
                float folded = open * (0.2f * push - 0.34f * bend);
                // Speed saturates at 16. Above that, only push and flare add twist.
                float twist = open * (0.55f * Mathf.Clamp01(speed / 16f) + 0.3f * push + 0.3f * flare);

                // The first Step after construction or Reset snaps every spring to its target with
                // zero velocity, so the wing does not swing in from zero. The beat phase starts at
                // a repeatable value seeded from size and speed.
                if (!_set)
                {
                    _set = true;
                    _sp = shut; _fi = _fo = spread; _fs = 0.8f * spread; _tw = folded; _ru = twist;
                    _spV = _fiV = _foV = _fsV = _twV = _ruV = 0f; _ph = SwingFeathers.Hash(size, speed) * 6.28f;
                }

                // the springs run slower on a bigger wing
                if (dt > 0f)
                {
                    // The stiffness falls with the square root of size and is clamped to 1.2..15
                    // Hz. Size 1 gives 6.2 and size 4 gives 3.1; size is floored at 0.05 so the
                    // square root never divides by zero.
                    float reef = Mathf.Clamp(6.2f / Mathf.Sqrt(Mathf.Max(0.05f, size)), 1.2f, 15f);
                    SwingFeathers.Spring(ref _fi, ref _fiV, spread, reef * 1.15f, 0.55f, dt);   // the inner hand's spread
                    SwingFeathers.Spring(ref _fo, ref _foV, spread * 1.18f, reef * 0.82f, 0.40f, dt);   // the outer hand leads it, so the wing unfolds rather than moving as a block
                    SwingFeathers.Spring(ref _fs, ref _fsV, spread * 0.8f, reef, 0.6f, dt);   // the arm, a little shallower than the hand
                    SwingFeathers.Spring(ref _sp, ref _spV, shut, reef * 0.55f, 0.95f, dt);   // the fan, slower than the rest
                    SwingFeathers.Spring(ref _tw, ref _twV, folded, reef * 0.7f, 0.7f, dt);
                    // The twist spring has a fixed 2.2 Hz and critical damping, regardless of wing
                    // size.
                    SwingFeathers.Spring(ref _ru, ref _ruV, twist, 2.2f, 1f, dt);

                    if (_ru > 0.005f)
                    {
                        // the beat phase advances only while there is twist, faster on a small
                        // wing and with speed
                        _ph += dt * 2f * Mathf.PI * Mathf.Clamp(15f / Mathf.Sqrt(Mathf.Max(0.05f, size)), 2.5f, 24f) * (0.55f + 0.45f * Mathf.Clamp01(speed / 16f));
                        // 628.3185 is one hundred full turns of 2π, so subtracting it leaves sin()
                        // unchanged while keeping the phase small enough for float precision.
                        if (_ph > 628.3185f) _ph -= 628.3185f;                   // keep sin() exact in float
                    }
                }

                // The fan value is clamped to -0.05..1.1, so spring overshoot reaches the shader
                // only a little past its range.
                hand = new Vector4(Mathf.Clamp(_sp, -0.05f, 1.1f), _fi, _fo, _tw);
                // The twist is sent at half strength and never negative.
                arm = new Vector4(_fs, Mathf.Max(0f, _ru) * 0.5f, _ph, 0f);
            }

            /// <summary>
            /// Clearing _sent forces the next Send to write, whatever the change.
            /// </summary>
            public void Reset() { _set = false; _sent = false; }

            // The block is written only when it would say something different, and at least
            // every 41st call.
            public void Send(Renderer r0, Renderer r1 = null, Renderer r2 = null, Renderer r3 = null)
            {
                // Writes are skipped only after a first send, and at most 40 calls in a row; the
                // 41st call always writes. The beat phase is compared only while the twist (arm.y)
                // is above 0.002, so a stalled phase on a still wing never forces a write.
                if (_sent && ++_since <= 40
                    && (hand - _h0).sqrMagnitude <= 2e-6f
                    && (wrist - _w0).sqrMagnitude <= 1e-2f
                    && Mathf.Abs(arm.x - _a0.x) <= 1e-3f
                    && !(arm.y > 0.002f && Mathf.Abs(arm.z - _a0.z) > 1e-3f)
                    && Mathf.Abs(arm.y - _a0.y) <= 1e-3f) return;
                _sent = true; _since = 0; _h0 = hand; _a0 = arm; _w0 = wrist;
                Put(r0, hand, arm, wrist); Put(r1, hand, arm, wrist); Put(r2, hand, arm, wrist); Put(r3, hand, arm, wrist);
            }

            /// <summary>
            /// The property block is shared by every renderer. It is read back from each renderer
            /// before the vectors are set, so other properties already on that renderer are kept.
            /// </summary>
            static void Put(Renderer r, Vector4 h, Vector4 a, Vector4 w)
            {
                if (r == null) return;
                // The shared block is created lazily. Fresh clears it on subsystem registration,
                // so a run that skips domain reload starts with a new one.
                if (_mpb == null) _mpb = new MaterialPropertyBlock();
                // _idHand set to -1 marks that none of the three IDs has been looked up yet. Fresh
                // resets only this one, which is enough to make all three be fetched again.
                if (_idHand < 0) { _idHand = Shader.PropertyToID("_FHand"); _idArm = Shader.PropertyToID("_FArm"); _idWrist = Shader.PropertyToID("_FWrist"); }
                r.GetPropertyBlock(_mpb);
                _mpb.SetVector(_idHand, h); _mpb.SetVector(_idArm, a); _mpb.SetVector(_idWrist, w);
                r.SetPropertyBlock(_mpb);
            }
        }

        static MaterialPropertyBlock _mpb;
        static int _idHand = -1;

        // ------------------------------------------------------------
        // SPRING
        //
        // Semi-implicit Euler, substepped so each step stays a small fraction of the period.
        // ------------------------------------------------------------

        public static void Spring(ref float x, ref float v, float to, float hz, float zeta, float dt)
        {
            float w = 6.2831855f * hz;
            // Substeps are sized so that each one covers at most 0.3 radians of the spring's
            // period, clamped to 1..12. For example, hz 10 and dt 0.02 gives w ≈ 62.8 and
            // 0.02·62.8/0.3 ≈ 4.2, so 5 substeps. A very long dt is capped at 12, and the step can
            // then go unstable.
            int n = Mathf.Clamp(Mathf.CeilToInt(dt * w / 0.3f), 1, 12);
            float h = dt / n;
            float k = w * w, c = 2f * zeta * w;
            for (int i = 0; i < n; i++)
            {
                // The velocity is updated before the position (semi-implicit), which keeps the
                // spring from gaining energy the way explicit Euler would.
                v += (-k * (x - to) - c * v) * h;
                x += v * h;
            }
        }

        static int _idArm = -1, _idWrist = -1;
    }
}
