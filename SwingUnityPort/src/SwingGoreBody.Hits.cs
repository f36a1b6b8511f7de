/*
 * Takes rounds, blows, darts, cars and fire on an animal's body plan, turns each into wounds and
 * lost life, and kills the body when life runs out. Hits are found by testing a segment against a
 * capsule per part (parent node to own node) or a sphere where the joint is cut. A round goes
 * Round → RoundShared → Wounds → life loss → Die or hurt → Severs and Bite, and a blow goes Struck
 * → DeadBlow or Die or GoLimp. The per-part arrays made in the constructor (_piece, _goneK,
 * _edgeCut) and the node array returned by Nodes are read by every test. SliceFace lays out the
 * flesh, bones and organs drawn on a cut face.
 */
using System.Collections.Generic;
using UnityEngine;

// ════════════════════════════════════════════════════════════════════════════
// SwingGoreBody  —  GORE FOR EVERY ANIMAL, ON ITS OWN BODY PLAN.
//
//   Each animal has one anatomy: its SwingBodyPlan. Rounds, blows, darts,
//   vehicles and fire are all taken on the plan's parts, which wound, sever,
//   slice and kill the body the same way whatever species it is.
// ════════════════════════════════════════════════════════════════════════════
namespace Swing.UnityPort {

public sealed partial class SwingGoreBody {

    // Flesh shown on a sliced face: coat, skin, fat, bones and the organs of
    // the part that was cut, flattened onto the cut plane.
    internal void SliceFace(Transform onto, List<Vector3> edge, List<Vector3> edgeN, Vector3 facing, int p, int k) {
        // With fewer than six edge points nothing is built.
        if (onto == null || edge == null || edge.Count < 6) return;
        // The shared look is cleared first so bones and organs from an earlier slice never carry
        // over.
        SwingAnatomySection.FleshLook look = _flLook;
        look.Clear();
        // Both indices are pulled into the plan's range, so a bad index uses the nearest end part
        // instead of throwing.
        p = Mathf.Clamp(p, 0, plan.Count - 1);
        k = Mathf.Clamp(k, 0, plan.Count - 1);
        SwingBodyPlan.Part part = plan.Parts[k], parent = plan.Parts[p];
        // The cut radius is the larger of the part's own radius and 0.7 of the parent's, at least
        // 0.01; e.g. own 0.05 and parent 0.2 give max(0.05, 0.14) = 0.14.
        float r = Mathf.Max(0.01f, Mathf.Max(RadiusM(k), RadiusM(p) * 0.7f));
        // Bird and fish come from the part kind or from substrings of the species name; a null
        // name leaves only the part test.
        bool bird = part == SwingBodyPlan.Part.Wing || (what != null && (what.Contains("gull") || what.Contains("pigeon") || what.Contains("eagle") || what.Contains("hawk") || what.Contains("owl")));
        bool fish = part == SwingBodyPlan.Part.Fin || (what != null && (what.Contains("shark") || what.Contains("ray") || what.Contains("fish")));
        look.outer = coat;
        look.skin = new Color(0.82f, 0.6f, 0.55f);
        // Coat thickness: fish 0.003 + 0.004·size, birds CellLeast·max(0.3, size), others 0.004 +
        // 0.012·size, so a size-1 mammal gets 0.016.
        look.outerThick = fish ? 0.003f + 0.004f * size : bird ? CellLeast * Mathf.Max(0.3f, size) : 0.004f + 0.012f * size;
        // Fish get no skin layer under the coat.
        look.skinUnder = !fish;
        look.fat = fish ? 0.002f : 0.003f + 0.01f * size;
        look.wall = 0.25f * r;
        look.skull = 0.12f * r;
        Vector3 mid = SwingBodySlice.Middle(edge);
        // Up and side come from the body frame, so organs sit by the animal's own orientation, not
        // the world's.
        Quaternion frame = BodyFrame();
        Vector3 up = frame * Vector3.up, side = frame * Vector3.left;
        look.back = up;
        // The look is chosen from the cut link: head, neck (or a child of the neck) with two
        // bones, trunk-to-trunk as chest or belly, foot or fin as a hand, and anything else as a
        // limb.
        if (part == SwingBodyPlan.Part.Head) {
            look.kind = SwingAnatomySection.FleshKind.Head;
        } else if (part == SwingBodyPlan.Part.Neck || parent == SwingBodyPlan.Part.Neck) {
            look.kind = SwingAnatomySection.FleshKind.Neck;
            look.Bone(mid + up * 0.3f * r, 0.24f * r, false);
            look.Bone(mid - up * 0.32f * r, 0.17f * r, true);
        } else if (part == SwingBodyPlan.Part.Trunk && parent == SwingBodyPlan.Part.Trunk) {
            // A trunk cut counts as chest when either end of the link is the plan's front node.
            bool chest = k == plan.front || p == plan.front;
            look.kind = fish ? SwingAnatomySection.FleshKind.Solid : chest ? SwingAnatomySection.FleshKind.Chest : SwingAnatomySection.FleshKind.Belly;
            look.Bone(mid + up * 0.55f * r, 0.16f * r, false);
            if (chest && !fish) {
                // The chest gets a lung on each side, slightly raised, and the heart below the
                // middle.
                look.Organ(mid + side * 0.42f * r + up * 0.1f * r, 0.5f * r, SwingAnatomySection.Organ.Lung);
                look.Organ(mid - side * 0.42f * r + up * 0.1f * r, 0.5f * r, SwingAnatomySection.Organ.Lung);
                look.Organ(mid - up * 0.3f * r, 0.28f * r, SwingAnatomySection.Organ.Heart);
            } else if (!fish) {
                // A belly gets liver and stomach on opposite sides, a little below the middle.
                look.Organ(mid - side * 0.3f * r - up * 0.15f * r, 0.4f * r, SwingAnatomySection.Organ.Liver);
                look.Organ(mid + side * 0.32f * r - up * 0.1f * r, 0.3f * r, SwingAnatomySection.Organ.Stomach);
            }
        } else if (part == SwingBodyPlan.Part.Foot || part == SwingBodyPlan.Part.Fin) {
            look.kind = SwingAnatomySection.FleshKind.Hand;
            if (!fish) look.Bone(mid, 0.25f * r, false);
        } else {
            look.kind = SwingAnatomySection.FleshKind.Limb;
            // Tails get a thicker bone, 0.3·r against 0.24·r.
            look.Bone(mid, (part == SwingBodyPlan.Part.Tail ? 0.3f : 0.24f) * r, false);
        }
        // Everything inside lies on the cut plane.
        for (int i = 0; i < look.bones.Count; i++) {
            SwingAnatomySection.FleshBone bone = look.bones[i];
            bone.at -= facing * Vector3.Dot(bone.at - mid, facing);
            look.bones[i] = bone;
        }
        // Organs are flattened onto the plane the same way.
        for (int i = 0; i < look.organs.Count; i++) {
            SwingAnatomySection.FleshOrgan organ = look.organs[i];
            organ.at -= facing * Vector3.Dot(organ.at - mid, facing);
            look.organs[i] = organ;
        }
        look.under = _flUnder;
        GameObject made = SwingAnatomySection.Flesh(edge, edgeN, facing, onto, look);
        // Only a built face is recorded.
        if (made != null) _sliceMade.Add(made);
    }

    public bool Dead { get; private set; }
    public bool Gone { get; private set; }
    public bool Limp { get { return _limp; } }
    /// <summary>
    /// Knocked means limp while still alive.
    /// </summary>
    public bool Knocked { get { return _limp && !Dead; } }
    /// <summary>
    /// Set on every hit that reaches the damage code; KilledByHim is set only at death.
    /// </summary>
    public bool LastHitByHim { get; private set; }
    public bool KilledByHim { get; private set; }

    int _offFrame = -1;
    public string LastPath { get; private set; } = "";

    readonly List<Span> _spans = new List<Span>(16);
    readonly List<Bit> _bits = new List<Bit>(1024);
    float _lungsAt = -1f;
    readonly List<Renderer> _coatR = new List<Renderer>(2);
    readonly List<Material[]> _coatWas = new List<Material[]>(2);
    int _furred = -1;
    float _furLookAt = -99f;
    readonly List<Stain> _stains = new List<Stain>(8);
    float _roofAt = -99f;
    readonly List<SwingBodySlice.Halves> _splits = new List<SwingBodySlice.Halves>(4);
    readonly List<GameObject> _sliceMade = new List<GameObject>(8);
    readonly Dictionary<int, List<Vector3>> _searOf = new Dictionary<int, List<Vector3>>(4);

    public Color coat = new Color(0.45f, 0.42f, 0.38f);
    public float woundScale = 1f;

    public float DiedAt { get; private set; } = -1f;

    readonly List<GameObject> _marks = new List<GameObject>(16);
    int _frame = -1;                      // frame Nodes was gathered on
    float _struckAt = -9f;
    readonly List<Bleed> _bleed = new List<Bleed>(4);
    readonly List<HoleRec> _holes = new List<HoleRec>(8);
    readonly List<SkinRec> _skins = new List<SkinRec>(8);
    readonly List<GameObject> _figure = new List<GameObject>(24);
    readonly List<Seg> _segs = new List<Seg>(40);
    float _blendT = -1f;
    readonly Vector3[] _cap = new Vector3[64];
    int _pendSever = -1;
    float _wA = -1f;
    float _wB = -1f;

    /// <summary>
    /// Every per-part array has plan.Count entries, indexed like the plan's parts.
    /// </summary>
    public SwingGoreBody(SwingBodyPlan plan, Transform root, string what, float sizeK = -1f) {
        this.plan = plan; this.root = root; this.what = what;
        int K = plan.Count;
        _n = new Vector3[K]; _rounds = new int[K]; _pend = new bool[K];
        _edgeCut = new bool[K]; _goneK = new bool[K]; _piece = new int[K]; baked = new bool[K];
        // Life is 100·√(kg/80), clamped to 5…220: 80 kg gives 100, 20 kg gives 50, and 800 kg
        // (316) is held at 220.
        lifeMax = life = Mathf.Clamp(100f * Mathf.Sqrt(plan.kg / 80f), 5f, 220f);
        // Size is the cube root of kg/80, clamped to 0.15…1.6, unless a positive sizeK is given;
        // 10 kg gives 0.5.
        size = sizeK > 0f ? sizeK : Mathf.Clamp(Mathf.Pow(plan.kg / 80f, 1f / 3f), 0.15f, 1.6f);
        cheap = plan.Small;
        // The new body registers itself with SwingAnimals.
        SwingAnimals.List(this);
    }
    /// <summary>
    /// Present only when not gone, the root exists and is active, and the Takes callback, if set,
    /// agrees.
    /// </summary>
    bool IsThere { get { return !Gone && root != null && root.gameObject.activeInHierarchy && (Takes == null || Takes()); } }

    public bool There { get { return IsThere; } }

    /// <summary>
    /// Returns the same shared array each time, so its values change under any caller holding it.
    /// </summary>
    public Vector3[] Nodes { get {
        // While limp or acting with a ragdoll, nodes are copied from the ragdoll (divided by U) on
        // every access.
        if (_limp || _act != null) {
            if (_rag != null) {
                for (int k = 0; k < _n.Length; k++) _n[k] = _rag.N[k].pos / U;
                return _n;
            }
        }
        // Otherwise ReadNodes fills the array at most once per frame; with no reader the array
        // keeps its last values.
        if (_frame != Time.frameCount && ReadNodes != null) { _frame = Time.frameCount; ReadNodes(_n); }
        return _n; } }

    public Vector3 Middle { get { return Nodes[0]; } }
    public Vector3 RootNow { get { return Nodes[0]; } }

    public float FacingNow {
        // Yaw in degrees from the back node to the front node, flattened; (1,0,0) gives 90, and a
        // near-zero flat span gives 0.
        get { Vector3[] n = Nodes; Vector3 d = n[plan.front] - n[plan.back]; d.y = 0f;
            return d.sqrMagnitude > 1e-6f ? Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg : 0f; }
    }

    public float Reach {
        // Compares squared distances from the root for every part not gone, takes one square root,
        // and adds the root's radius.
        get { float d = 0f; Vector3[] n = Nodes;
            for (int k = 1; k < n.Length; k++) if (!_goneK[k]) d = Mathf.Max(d, (n[k] - n[0]).sqrMagnitude);
            return Mathf.Sqrt(d) + plan.R[0] / U; }
    }

    // What has come off the body.
    public bool HasPieces { get { return _anyCut; } }

    /// <summary>
    /// A part is on the body when it shares the root's piece id and is not gone.
    /// </summary>
    public bool OnBody(int k) { return k >= 0 && k < _piece.Length && _piece[k] == _piece[0] && !_goneK[k]; }

    internal int PieceOf(int k) { return k < 0 || k >= _piece.Length ? -1 : _piece[k]; }

    internal float CutFraction(int k) { return _cutU == null || k < 0 || k >= _cutU.Length ? -1f : _cutU[k]; }

    internal float RadiusOf(int k) { return RadiusM(k); }

    /// <summary>
    /// Uses the first drawn segment with this transform and returns the piece of its first node, or
    /// -1.
    /// </summary>
    internal int PieceOfDrawn(Transform t) {
        for (int i = 0; i < _segs.Count; i++) {
            if (_segs[i].t != t) continue;
            int a = _segs[i].a;
            return a < 0 || a >= _piece.Length ? -1 : _piece[a];
        }
        return -1;
    }

    public bool PartGone(int k) { return k >= 0 && k < _goneK.Length && _goneK[k]; }

    /// <summary>
    /// The root, k = 0, never counts as severed.
    /// </summary>
    public bool Severed(int k) { return k > 0 && k < _edgeCut.Length && _edgeCut[k]; }

    float RadiusM(int k) { return plan.R[k] / U; }

    public bool PlanHit(Vector3 a, Vector3 b, out float t, out int part, out Vector3 at, out Vector3 normal) {
        return Hit(a, b, false, out t, out part, out at, out normal);
    }

    public bool PieceHit(Vector3 a, Vector3 b, out float t, out int part, out Vector3 at, out Vector3 normal) {
        return Hit(a, b, true, out t, out part, out at, out normal);
    }

    /// <summary>
    /// Returns t as a fraction of a→b at the nearest entry, the part hit, the point and its outward
    /// normal.
    /// </summary>
    bool Hit(Vector3 a, Vector3 b, bool piecesOnly, out float t, out int part, out Vector3 at, out Vector3 normal) {
        t = float.MaxValue; part = -1; at = a; normal = Vector3.up;
        Vector3[] n = Nodes; Vector3 ext = b - a; float len = ext.magnitude;
        if (len < 1e-5f) return false;
        for (int k = 0; k < n.Length; k++) {
            if (_goneK[k]) continue;
            // For piece hits, parts still on the root's piece are skipped.
            if (piecesOnly && _piece[k] == _piece[0]) continue;
            int p = plan.Parent[k];
            // While the joint holds, the part is a capsule from its parent node; once cut or the
            // parent is gone, a sphere at its own node.
            bool joint = p >= 0 && !_edgeCut[k] && !_goneK[p];
            Vector3 A = joint ? n[p] : n[k], B = n[k];
            // The radius is the larger of the part's and the parent's, with the parent's halved
            // when a trunk parent holds a non-trunk child.
            float R = Mathf.Max(RadiusM(k), joint ? RadiusM(p) * (plan.Parts[p] == SwingBodyPlan.Part.Trunk && plan.Parts[k] != SwingBodyPlan.Part.Trunk ? 0.5f : 1f) : 0f);
            SegSeg(a, b, A, B, out float s, out float u);
            Vector3 pa = a + ext * s, pb = A + (B - A) * u;
            float d = Vector3.Distance(pa, pb);
            if (d > R) continue;
            // The entry is backed off from the closest point by √(R²−d²)/len; e.g. len 2, R 0.3, d
            // 0 and s 0.5 give q 0.15 and t 0.35.
            float q = Mathf.Sqrt(Mathf.Max(0f, R * R - d * d)) / len;
            float ts = Mathf.Max(0f, s - q);
            if (ts < t) { t = ts; part = k; at = a + ext * ts;
                Vector3 nv = at - pb;
                // The normal points from the axis to the entry; on the axis it falls back to
                // facing against the ray.
                normal = nv.sqrMagnitude > 1e-8f ? nv.normalized : -ext / len; }
        }
        return part >= 0;
    }

    // Closest points between segments a–b and c–d.
    static void SegSeg(Vector3 a, Vector3 b, Vector3 c, Vector3 d, out float s, out float u) {
        Vector3 d1 = b - a, d2 = d - c, r = a - c;
        float aa = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
        if (aa < 1e-9f && e < 1e-9f) { s = u = 0f; return; }
        if (aa < 1e-9f) { s = 0f; u = Mathf.Clamp01(f / e); return; }
        float c2 = Vector3.Dot(d1, r);
        if (e < 1e-9f) { u = 0f; s = Mathf.Clamp01(-c2 / aa); return; }
        float b2 = Vector3.Dot(d1, d2), den = aa * e - b2 * b2;
        s = den > 1e-9f ? Mathf.Clamp01((b2 * f - c2 * e) / den) : 0f;
        u = (b2 * s + f) / e;
        if (u < 0f) { u = 0f; s = Mathf.Clamp01(-c2 / aa); }
        else if (u > 1f) { u = 1f; s = Mathf.Clamp01((b2 - c2) / aa); }
    }

    /// <summary>
    /// The distance is to the part's surface (axis distance minus radius), so it goes negative
    /// inside; if every part is gone it returns 0 with dist at MaxValue.
    /// </summary>
    public int NearestPart(Vector3 p, out float dist) {
        Vector3[] n = Nodes;
        int best = 0; dist = float.MaxValue;
        for (int k = 0; k < n.Length; k++) {
            if (_goneK[k]) continue;
            int par = plan.Parent[k];
            // A part's surface is its length when that reaches its parent,
            // and its own point where there is no parent to reach.
            Vector3 A = par >= 0 && !_edgeCut[k] && !_goneK[par] ? n[par] : n[k], B = n[k];
            Vector3 db = B - A; float l2 = db.sqrMagnitude;
            float u = l2 > 1e-8f ? Mathf.Clamp01(Vector3.Dot(p - A, db) / l2) : 0f;
            float d = Vector3.Distance(p, A + db * u) - RadiusM(k);
            if (d < dist) { dist = d; best = k; }
        }
        return best;
    }

    // How much a hit on part k hurts.
    float Where(int k) {
        // Front trunk 1.35, other trunk 1, and kinds not listed, such as tails, 0.2.
        switch (plan.Parts[k]) {
            case SwingBodyPlan.Part.Head: return 2.6f;
            case SwingBodyPlan.Part.Neck: return 1.6f;
            case SwingBodyPlan.Part.Trunk: return k == plan.front ? 1.35f : 1f;
            case SwingBodyPlan.Part.Leg: return 0.6f;
            case SwingBodyPlan.Part.Foot: return 0.4f;
            case SwingBodyPlan.Part.Wing: return 0.6f;
            case SwingBodyPlan.Part.Fin: return 0.35f;
        }
        return 0.2f;
    }

    public void Round(Vector3 at, Vector3 dir, float force, bool his, int part = -1, Vector3 normal = default(Vector3)) {
        if (Gone) return;
        // A carried animal is dropped by a round that is not his.
        if (Carried && !his) LetDown(Vector3.zero);
        // A RoundBy handler, when set, takes the whole round in place of the shared path.
        if (RoundBy != null) { RoundBy(at, dir, force, his, part, normal); return; }
        RoundShared(at, dir, force, his, part, normal);
    }

    public void RoundShared(Vector3 at, Vector3 dir, float force, bool his, int part = -1, Vector3 normal = default(Vector3)) {
        if (Gone) return;
        Vector3 d = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.forward;
        // A missing, out-of-range or gone part is replaced by the nearest remaining part.
        if (part < 0 || part >= plan.Count || _goneK[part]) part = NearestPart(at, out _);
        LastHitByHim = his;
        if (root != null) SwingReplay.Touch(root);
        Wounds(part, at, d, force, normal, null, default(Vector3));
        // Damage is 44·max(0.3, force)·Where; force 1 on the head gives 114.4, more than the 100
        // life of an 80 kg animal.
        float dmg = 44f * Mathf.Max(0.3f, force) * Where(part);
        Bone(part, force);
        // Only hits on the piece still joined to the root cost life; hits on cut-off pieces just
        // kick them while limp.
        bool onBody = _piece[part] == _piece[0];
        if (!Dead && onBody) {
            life -= dmg;
            if (life <= 0f) Die(d * (1.2f * force), his, d);
            else {
                SwingBodyImpacts.AnimalHurt(this, force);
                OnHurt?.Invoke(this);
                if (_limp) Kick(d * (0.8f * force), at);
            }
        } else if (_limp) Kick(d * (0.8f * force), at);
        if (!Dead && onBody) SwingMorality.Animal(this, false, his, null, default(Vector3));
        // Both carve the part; Severs passes the hit point, Bite a zero point.
        Severs(part, d, at);
        Bite(part, Mathf.Max(0.4f, force), d);
    }

    public void Wounds(int part, Vector3 at, Vector3 d, float force, Vector3 normal = default(Vector3), Transform on = null, Vector3 surf = default(Vector3)) {
        // With gore off, no wound, blood or outright kill happens here.
        if (!SwingBreakable.GoreOn) return;
        if (part < 0 || part >= plan.Count) part = NearestPart(at, out _);
        // A given surface point is used as the entry; otherwise the hit point.
        Vector3 entry = surf.sqrMagnitude > 0f ? surf : at;
        float dmg = force * Mathf.Max(0.1f, SwingBreakable.GoreForce);
        float r = Mathf.Max(0.01f, RadiusM(part));
        Transform onT = on != null ? on : PartTransform(part);
        // An existing hole near the entry is reused, and only a new one counts as fresh.
        int hole = OpenAt(entry, part);
        bool fresh = hole < 0;
        if (fresh) hole = AddHole(onT, entry, part, SwingGore.WoundRadius(dmg, r), false);
        // Full effects show unless the body is cheap and the view measure is 9 or more.
        bool near = !cheap || SwingCritterView.Seen(at) < 9f;
        // Coat blood is credited to this body only while the blood calls run, and cleared before
        // any early return below.
        SwingCoatBlood.From = this;
        // A small body hit hard enough is killed outright once the path confirms the round went
        // in.
        bool small = !_markOnly && SmallFor(force);
        PathOut path = Trace(part, entry, d, RoundPath(dmg, small));
        bool exits; Vector3 exitAt; int exitPart;
        if (path.any || path.exits) {
            exits = path.exits; exitAt = path.exitAt;
            exitPart = path.exitPart >= 0 ? path.exitPart : part;
        } else {
            float depth = 2f * r;
            exits = depth < SwingGore.Through(force);
            exitAt = entry + d * depth;
            exitPart = part;
        }
        if (hole >= 0) Opened(hole, part, dmg, fresh, path);
        if (fresh && near) {
            int style = SwingBreakable.GoreStyle;
            // Flakes by style: 3 or more gives 3–5, 2 gives 2–3, else 1–2, since integer
            // Random.Range excludes the top.
            int flakes = style >= 3 ? Random.Range(3, 6) : style >= 2 ? Random.Range(2, 4) : Random.Range(1, 3);
            SwingBreakable.Flakes(entry, d, flakes, coat, Mathf.Min(SwingGore.WoundRadius(dmg, r), r) * 0.5f);
        }
        if (near) SwingGore.RoundBlood(at, d, force, size, coat, plan.feathers);
        else SwingGore.Cheap(at, d, size, coat, plan.feathers);
        // An exit wound is made only on a part still there.
        if (exits && !_goneK[exitPart]) {
            float er = Mathf.Max(0.01f, RadiusM(exitPart));
            int open = OpenAt(exitAt, exitPart);
            Transform et = exitPart == part ? onT : PartTransform(exitPart);
            if (et == null || et == root) et = onT;
            // A new exit hole is 1.3 times the wound radius but capped at 0.95 of the exit part's
            // radius; an existing one is widened.
            if (open < 0) AddHole(et, exitAt, exitPart, Mathf.Min(SwingGore.WoundRadius(dmg) * 1.3f, er * 0.95f), true);
            else Widen(open, exitPart, dmg);
            if (near) SwingGore.ExitBlood(exitAt, d, force, size);
        }
        SwingCoatBlood.From = null;
        // Death and vital damage need a real path and a live body.
        if (!_markOnly && !Dead && !Gone && (path.any || path.exits)) {
            if (small) {
                Debug.Log("[SWING] animal gore · " + what + ": a round through a body its size: dead");
                Die(d * 1.6f, LastHitByHim, d);
                return;
            }
            if (path.vital > 0) Vital(path.vital, path.hind, d);
        }
    }

    /// <summary>
    /// Only counts rounds taken per part.
    /// </summary>
    public void Bone(int part, float force) {
        if (part < 0 || part >= plan.Count) return;
        _rounds[part]++;
    }

    public void Bite(int part, float amount, Vector3 d) {
        if (!SwingBreakable.GoreOn || part < 0 || part >= plan.Count || _goneK[part]) return;
        CarvedAway(part, d, default(Vector3));
    }

    public void Severs(int part, Vector3 d, Vector3 at = default(Vector3)) {
        if (!SwingBreakable.GoreOn || part < 0 || part >= plan.Count || _goneK[part]) return;
        CarvedAway(part, d, at);
    }

    // The part a cut at `at` takes off: the part itself, or for the root the
    // nearest intact child of it.
    int CutAtFor(int part, Vector3 at) {
        // A non-root part is its own cut unless already cut or gone (-1); for the root, the
        // nearest intact direct child to `at` (or to the root node when `at` is zero), or -1 if
        // none.
        if (part > 0) return !_edgeCut[part] && !_goneK[part] ? part : -1;
        Vector3[] n = Nodes;
        float best = float.MaxValue; int pick = -1;
        Vector3 from = at.sqrMagnitude > 0f ? at : n[0];
        for (int k = 1; k < plan.Count; k++) {
            if (plan.Parent[k] != 0 || _edgeCut[k] || _goneK[k]) continue;
            float d2 = (n[k] - from).sqrMagnitude;
            if (d2 < best) { best = d2; pick = k; }
        }
        return pick;
    }

    public bool Struck(float nx, float nz, float force, float up, bool lethal, Vector3 at, string by, bool his = true) {
        // Returns false when the blow had no effect.
        if (!IsThere) return false;
        if (Carried) {
            // His own blow on a carried animal does nothing; any other drops it first.
            if (his) return false;
            LetDown(Vector3.zero);
        }
        if (by == "a dart") return SwingSedation.Darted(this, nx, nz, at);
        if (StruckBy != null) return StruckBy(nx, nz, force, up, lethal, at, by, his);
        // A second non-lethal blow on a live body within 0.3 s is ignored.
        if (!lethal && !Dead && Time.time - _struckAt < 0.3f) return false;
        _struckAt = Time.time;
        LastHitByHim = his;
        if (root != null) SwingReplay.Touch(root);
        // Velocity scale is ManKg/kg capped at 1.6, over U, so light animals fly farther; kg equal
        // to ManKg gives 1/U.
        float scale = Mathf.Min(ManKg / Mathf.Max(0.05f, plan.kg), 1.6f) / U;
        Vector3 v = new Vector3(nx, 0f, nz) * (force * scale) + Vector3.up * (up * scale);
        if (Dead) { DeadBlow(v, force, up, lethal, at, by); return true; }
        // Electric blows skip the blood spray and the crush.
        bool electric = by != null && (by.Contains("bolt") || by.Contains("ELECTRIC"));
        float dmg = SwingOpponentDamage.HitDamage(force, up, null);
        life -= dmg;
        if (lethal || life <= 0f) {
            float man = ManOfBlow(force, up, by);
            if (!electric) {
                SwingCoatBlood.From = this;
                SwingGore.Blow(at, v, man, size);
                SwingCoatBlood.From = null;
            }
            Die(v, his, v);
            if (!electric && man >= 0.6f) Crush(at, v, man);
            return true;
        }
        // Goes limp when flat speed exceeds 2.2 or upward speed 2.5, for 0.8 s plus up to 1.4 s by
        // force/200; force 100 gives 1.5 s.
        if (new Vector2(v.x, v.z).magnitude > 2.2f || v.y > 2.5f)
            GoLimp(false, v, force, 0.8f + Mathf.Clamp01(force / 200f) * 1.4f, at);
        else if (_limp) Kick(v, at);
        // Hurt strength is damage against a quarter of full life, clamped to 0…1.
        SwingBodyImpacts.AnimalHurt(this, Mathf.Clamp01(dmg / Mathf.Max(1f, lifeMax * 0.25f)));
        SwingMorality.Animal(this, false, his, null, default(Vector3));
        OnHurt?.Invoke(this);
        return true;
    }

    float ManOfBlow(float force, float up, string by) {
        // ManOf (at least 1) times ManKg/kg clamped to 1…3, over 3; slams and dives are scaled
        // further.
        float man = Mathf.Max(1f, SwingBystanders.ManOf(force, up)) * Mathf.Clamp(ManKg / Mathf.Max(0.05f, plan.kg), 1f, 3f) / 3f;
        if (by != null && (by.Contains("slam") || by.Contains("dive"))) man *= SwingBystanders.SlamGore;
        return man;
    }

    void DeadBlow(Vector3 v, float force, float up, bool lethal, Vector3 at, string by) {
        if (Gone) return;
        // The corpse is always thrown at 0.6 of the blow's velocity before any gore test.
        GoLimp(true, v * 0.6f, force, 0f, at);
        if (!SwingBreakable.GoreOn || (by != null && (by.Contains("bolt") || by.Contains("ELECTRIC")))) return;
        float man = ManOfBlow(force, up, by);
        // Non-lethal blows make gore only at man 1.2 or more.
        if (!lethal && man < 1.2f) return;
        SwingCoatBlood.From = this;
        SwingGore.Blow(at, v, man, size);
        SwingCoatBlood.From = null;
        Crush(at, v, man);
    }

    public void BlowOnDead(Vector3 v, float force, float up, bool lethal, Vector3 at, string by) {
        DeadBlow(v, force, up, lethal, at, by);
    }

    public bool Sedate(float downFor, Vector3 v, Vector3 at) {
        // A carried animal reports success without going limp; otherwise it stays down at least
        // 0.5 s.
        if (Dead || Gone || !IsThere) return false;
        if (root != null) SwingReplay.Touch(root);
        if (Carried) return true;
        GoLimp(false, v, 0f, Mathf.Max(0.5f, downFor), at);
        return true;
    }

    public void CarStruck(Transform car, Vector3 vel, bool his) {
        if (!IsThere) return;
        Vector3 flat = new Vector3(vel.x, 0f, vel.z);
        float speed = flat.magnitude;
        // Flat speeds under 3 do nothing.
        if (speed < 3f) return;
        Vector3[] n = Nodes;
        // The car is told of the strike at a point one root radius below the root node.
        SwingCarGore.StruckRival(car, vel, n[0] + Vector3.down * Mathf.Max(0.05f, RadiusM(0)), null, default(Color), null, null);
        Vector3 d = flat / speed;
        float force = speed * U * 0.9f;
        // Lethality uses speed times √(ManKg/kg clamped to 1…9), a factor of 1…3; a ratio of 4
        // doubles the speed.
        bool lethal = SwingCarGore.Lethal(speed * Mathf.Sqrt(Mathf.Clamp(ManKg / plan.kg, 1f, 9f)));
        Struck(d.x, d.z, force, force * 0.25f, lethal, n[0], "hit by a car", his);
        // Lethal strikes above 19 also crush the body.
        if (lethal && speed > 19f) Crush(n[0], d, speed / 8f);
    }

    public void Obliterated(bool his) {
        if (Gone) return;
        LastHitByHim = his;
        // Marks the body dead directly, without Die's ragdoll or death notices, then Let.
        if (!Dead) {
            Dead = true;
            KilledByHim = his;
            DiedAt = Time.time;
            SwingMorality.Animal(this, true, his, null, default(Vector3));
            OnDied?.Invoke(this, his);
        }
        Let();
    }

    public void Burnt(bool his) {
        if (Dead || Gone) return;
        // Thrown gently in a random flat direction, slightly up.
        float ang = Random.value * Mathf.PI * 2f;
        Die(new Vector3(Mathf.Cos(ang), 0.2f, Mathf.Sin(ang)) * 0.8f, his, Vector3.down);
    }

    public void Die(Vector3 v, bool his, Vector3 d) {
        // Only the first death on a body that is not gone acts.
        if (Dead || Gone) return;
        Dead = true;
        KilledByHim = his;
        life = 0f;
        DiedAt = Time.time;
        if (root != null) SwingReplay.Touch(root);
        Debug.Log("[SWING] animal gore · " + what + " killed" + (his ? ", his hand" : ""));
        SwingBodyImpacts.AnimalDied(this);
        SwingMorality.Animal(this, true, his, null, default(Vector3));
        OnDied?.Invoke(this, his);
        // Goes limp at the root node after every notice has been sent.
        GoLimp(true, v, 0f, 0f, Nodes[0]);
        SwingAnimals.Died(this);
    }

}
}
