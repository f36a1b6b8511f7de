/*
 * Spawns the per-frame visuals of a burning object (flames, base flames, smoke, embers, pops and
 * shimmer) and handles fire on bodies and charred materials. BurnNow turns per-second rates into
 * whole particles through fractional carry fields (_carryF, _carryB, _carryS, _carryE). These keep
 * their remainders across frames, and every spawn point comes from Sample. Two looks exist: with
 * _tongues or _puffs set it calls Tongue and Puff, otherwise OldFlame and Smoke. DoLateBodies
 * drains the queued body requests in _bodyQ and then calls StickFlames. BodySegs fills the shared
 * _sa/_sb/_sr capsule arrays, and Anchor and StickEmit pin body-flame particles to a BodyNow's
 * segments, keeping each one in _sticks under its id.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingFire : MonoBehaviour
    {
        /// <summary>
        /// Emits one frame's worth of fire for an emitter of the given shape. Heat scales most
        /// rates, dt turns them into counts, and car switches to car rates. When car is set and a
        /// look is switched off, car also suppresses that look's old-style output entirely.
        /// </summary>
        private void BurnNow(Shape shape, Vector3 at, Vector3 n, Vector3 half, Quaternion rot, Transform[] pts,
                             SwingOpponent opp, Vector3 vel, float size, float heat, Fuel fuel, float dt, bool car)
        {
            Build();
            // Most formulas use the clamped sz, but the old-style Disc branches below use the raw
            // size. For example, size 9 gives sz 4, root 2 and a tongue rise of 1.5 + 1.1·2 = 3.7.
            float sz = Mathf.Clamp(size, 0.1f, 4f);
            float root = Mathf.Sqrt(sz);
            Vector3 wind = Wind();
            float rise = 1.5f + 1.1f * root;
            float smokeRise = 1.2f + 0.9f * root;
            // extras only feeds the puff rate and the puff life below.
            float extras = car ? SwingFx.CarExtras : SwingFx.FireExtras;
            float fid = SwingFx.FidK;
            float fine = SwingFx.FineK;
            // Points and Nodes sample discrete positions: they get a ring offset, narrower flames,
            // no base flames, no pops and a fixed ember rate.
            bool spots = shape == Shape.Points || shape == Shape.Nodes;
            // t1 and t2 span the plane at right angles to n. The helper axis switches to right
            // when n is near vertical (|n.y| ≥ 0.9), so the cross product never collapses. Only
            // Disc sampling uses them.
            Vector3 t1 = Vector3.Cross(n, Mathf.Abs(n.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            Vector3 t2 = Vector3.Cross(n, t1);
            // lean is 0 for a disc facing straight up and 1 for a vertical disc; it pushes disc
            // flames out along n.
            float lean = shape == Shape.Disc ? Mathf.Clamp01(1f - Mathf.Abs(n.y)) : 0f;
            // With the old look, a car emits no flames at all, and the early return further down
            // also skips its embers, pops and shimmer.
            bool carNoTongues = car && !_tongues;
            bool carNoPuffs = car && !_puffs;

            if (_tongues)
            {
                // Flames per second before heat and budget. For example, a non-car Box with sz 1
                // gives 14 + 36 = 50.
                float rate = shape switch
                {
                    Shape.Box => car ? 45f + 55f * sz : 14f + 36f * sz,
                    Shape.Disc => 7f + 40f * sz * sz,
                    _ => 55f,
                };
                // The carry keeps the fractional part between frames, so low rates still emit. At
                // 50/s, heat 1, budget 1 and dt 0.016, the carry is 0.8 (nothing emitted), then
                // 1.6 on the next frame (one flame, 0.6 kept).
                _carryF += rate * heat * _budgetK * dt;
                while (_carryF >= 1f)
                {
                    _carryF -= 1f;
                    // back is a random moment inside this frame. The point is pulled back along
                    // vel and then advanced by v·back at emission, so a moving source leaves
                    // flames spread along its path instead of bunched at one point.
                    float back = Random.value * dt;
                    Vector3 pos = Sample(shape, at, t1, t2, half, rot, pts, opp, n) - vel * back;
                    if (spots)
                    {
                        // Ring of radius 0.08–0.18 around the point, raised 0.06, so flames on
                        // points sit around the point rather than on it.
                        Vector2 ring = Random.insideUnitCircle.normalized * Random.Range(0.08f, 0.18f);
                        pos += new Vector3(ring.x, 0.06f, ring.y);
                    }
                    Vector3 lift = Vector3.up * rise * Random.Range(0.7f, 1.35f) + wind * 0.4f + n * lean * 0.7f
                                   + Random.insideUnitSphere * 0.3f;
                    Vector3 v = vel * 0.85f + lift;
                    // Spot flames are 0.18–0.36 wide. Others are clamped to 0.16–0.6 and then
                    // jittered; a non-car sz 1 gives 0.34 × 0.6–1.35.
                    float w = spots
                        ? Random.Range(0.18f, 0.36f)
                        : Mathf.Clamp(car ? 0.2f + 0.12f * sz : 0.16f + 0.18f * sz, 0.16f, 0.6f) * Random.Range(0.6f, 1.35f);
                    // The fifth argument is 1.3–2.6 times the width. The last value rises with
                    // heat and is clamped to at most 1.
                    Tongue(pos + v * back, v, lift - vel * 0.5f, w, w * Random.Range(1.3f, 2.6f),
                           Random.Range(0.35f, 0.8f) * (spots ? 0.75f : 1f), fuel,
                           Mathf.Clamp01(Random.Range(0.45f, 0.65f) + 0.4f * heat));
                }
                // Base flames use their own carry, so their rate never mixes with the main flames.
                if (!spots)
                {
                    // For example, a Disc with sz 1 and heat 1 gives 1.5 + 5 = 6.5 base flames per
                    // second.
                    _carryB += (shape == Shape.Disc ? 1.5f + 5f * sz : car ? 4f + 3f * sz : 2f + 3f * sz) * heat * _budgetK * dt;
                    while (_carryB >= 1f)
                    {
                        _carryB -= 1f;
                        Vector3 pos = Sample(shape, at, t1, t2, half, rot, pts, opp, n);
                        // A Disc's base flame spans its full diameter (2·half.x). Other shapes are
                        // capped at 1.2, and all get 0.15 added.
                        float w = (shape == Shape.Disc ? half.x * 2f : Mathf.Min(1.2f, 0.25f * sz + 0.3f))
                                  * Random.Range(0.8f, 1.3f) + 0.15f;
                        Vector3 v = vel + Vector3.up * rise * Random.Range(0.25f, 0.45f) + wind * 0.25f;
                        Tongue(pos + Vector3.up * w * 0.1f, v, v - vel, w, w * Random.Range(0.45f, 0.75f),
                               Random.Range(0.5f, 0.9f), fuel, Random.Range(0.45f, 0.65f));
                    }
                }
            }
            else if (!carNoTongues)
            {
                // covered is only true with Fluid on, outside replay taping, for a Box or a Disc
                // whose raw size exceeds 0.55, where SwingFluidFire.Covers(at) holds. It then cuts
                // the flame rate and the disc flame width.
                bool covered = Fluid && !SwingReplay.Taping
                               && (shape == Shape.Disc ? size > 0.55f : shape == Shape.Box)
                               && SwingFluidFire.Covers(at);
                // The Disc rate uses raw size squared: size 1 gives 80/s, or 20/s when covered.
                float rate = shape switch
                {
                    Shape.Box => (14f + 40f * sz) * (covered ? 0.3f : 1f),
                    Shape.Disc => (10f + 70f * size * size) * (covered ? 0.25f : 1f),
                    _ => 55f,
                };
                _carryF += rate * heat * _budgetK * dt;
                while (_carryF >= 1f)
                {
                    _carryF -= 1f;
                    Vector3 pos = Sample(shape, at, t1, t2, half, rot, pts, opp, n);
                    Vector3 lift = shape switch
                    {
                        Shape.Box => Vector3.up * (1.3f + sz * 0.6f) + wind * 0.45f,
                        Shape.Disc => Vector3.up * (1.2f + size * 1.1f) + wind * 0.45f + n * (0.4f + lean * 0.6f),
                        _ => Vector3.up * 1.6f + wind * 0.4f,
                    };
                    float w = shape switch
                    {
                        Shape.Box => 0.3f + sz * 0.25f,
                        Shape.Disc => (0.3f + size * 0.55f) * (covered ? 0.6f : 1f),
                        _ => Random.Range(0.25f, 0.55f),
                    };
                    // Disc and Box flames live 0.35–0.75; other shapes live 0.3–0.6.
                    OldFlame(pos, vel * 0.85f + lift, lift - vel * 0.5f, w,
                             shape == Shape.Disc || shape == Shape.Box ? Random.Range(0.35f, 0.75f) : Random.Range(0.3f, 0.6f));
                }
            }

            if (_puffs)
            {
                float rate = shape switch
                {
                    Shape.Box => car ? 4f + 3.5f * sz : 1.5f + 3f * sz,
                    Shape.Disc => 1.2f + 3.5f * sz,
                    _ => 3f,
                };
                // perSec has no heat or _budgetK term: heat enters at the carry step, and crowding
                // replaces the budget.
                float perSec = rate * (1f + 0.35f * extras) * fid * PuffMore;
                // Extras up to 1 add as much as 55% to puff life, and each unit beyond 1 adds 15%.
                // Extras 2 gives 4.2 × 1.7 = 7.14.
                float life = 4.2f * (1f + 0.55f * Mathf.Min(extras, 1f) + 0.15f * Mathf.Max(0f, extras - 1f));
                // Puffs start above the fire by this height, which grows with root and drops to
                // 40% at heat 0.
                float over = (spots ? 0.35f : 0.3f + 0.4f * root) * Mathf.Clamp01(0.4f + 0.6f * heat);
                // Throttles puffs once the smoke system holds over 2000 particles. At 3200 the
                // factor is 1 − 1200/2400 = 0.5, and the 0.35 floor is reached at 3560.
                float crowd = Mathf.Clamp(1f - (_smoke.particleCount - 2000f) / 2400f, 0.35f, 1f);
                _carryS += perSec * crowd * Mathf.Clamp01(0.3f + 0.7f * heat) * dt;
                while (_carryS >= 1f)
                {
                    _carryS -= 1f;
                    float back = Random.value * dt;
                    Vector3 pos = Sample(shape, at, t1, t2, half, rot, pts, opp, n) + Vector3.up * over - vel * back;
                    Vector3 v = vel * 0.3f + Vector3.up * smokeRise * Random.Range(0.8f, 1.2f) + wind * 0.55f
                                + Random.insideUnitSphere * 0.25f;
                    float w = (spots ? 0.55f : car ? 0.8f + 0.25f * sz : 0.4f + 0.4f * sz) * fine * PuffSize;
                    // Smoke tint comes from the fuel; spot puffs get 0.75 where others get 1.
                    Puff(pos + v * back, v, w, life * Random.Range(0.8f, 1.3f), Albedo(fuel), spots ? 0.75f : 1f, 0f, 0.85f);
                }
            }
            else if (!carNoPuffs)
            {
                bool covered = Fluid && !SwingReplay.Taping
                               && (shape == Shape.Disc ? size > 0.55f : shape == Shape.Box)
                               && SwingFluidFire.Covers(at);
                // Old-style smoke runs at a fraction of the matching old flame rate. A covered
                // disc emits no smoke at all, and point or node shapes use a flat 8.25/s.
                float rate = shape switch
                {
                    Shape.Box => (14f + 40f * sz) * (covered ? 0.3f : 1f) * 0.18f,
                    Shape.Disc => covered ? 0f : (10f + 70f * size * size) * (0.12f + size * 0.08f),
                    _ => 8.25f,
                };
                _carryS += rate * heat * _budgetK * dt;
                while (_carryS >= 1f)
                {
                    _carryS -= 1f;
                    Vector3 pos = Sample(shape, at, t1, t2, half, rot, pts, opp, n);
                    Vector3 lift = shape switch
                    {
                        Shape.Box => Vector3.up * (1.3f + sz * 0.6f) + wind * 0.45f,
                        Shape.Disc => Vector3.up * (1.2f + size * 1.1f) + wind * 0.45f + n * (0.4f + lean * 0.6f),
                        _ => Vector3.up * 1.6f + wind * 0.4f,
                    };
                    // Each shape raises its smoke by a different offset; the Disc offset grows
                    // with raw size.
                    if (shape == Shape.Disc)
                        Smoke(pos + Vector3.up * (0.4f + size * 0.5f), vel + lift * 0.5f + wind * 0.4f, 0.6f + size * 1.1f,
                              Random.Range(2.5f, 5f), 0.6f);
                    else if (shape == Shape.Box)
                        Smoke(pos + Vector3.up * 0.6f, vel + lift * 0.5f + wind * 0.4f, 0.7f + sz * 0.5f,
                              Random.Range(3f, 5f), 0.6f);
                    else
                        Smoke(pos + Vector3.up * 0.5f, vel * 0.5f + Vector3.up * 1.2f + wind * 0.4f, 0.7f, 3f, 0.6f);
                }
                // Only on this old-puff path, a spot shape with a valid first point also calls
                // SwingFx.Burning there at half heat.
                if (spots && pts != null && pts.Length != 0 && pts[0] != null)
                    SwingFx.Burning(pts[0].position, Vector3.up, 0.5f * heat, dt);
            }

            if (carNoTongues) return;

            // Embers are not scaled by _budgetK. For example, sz 1 and heat 1 give 0.8 + 2.2 = 3
            // per second.
            _carryE += (spots ? 2.5f : 0.8f + 2.2f * sz) * heat * dt;
            while (_carryE >= 1f)
            {
                _carryE -= 1f;
                Vector3 pos = Sample(shape, at, t1, t2, half, rot, pts, opp, n);
                Ember(pos, vel * 0.6f + Vector3.up * Random.Range(1.5f, 4f) + Random.insideUnitSphere * 1.4f + wind * 0.35f);
            }
            // A per-frame chance of dt·rate gives about rate pops per second while dt·rate stays
            // well below 1; sz 1 and heat 1 give 0.75/s.
            if (!spots && Random.value < dt * (0.25f + 0.5f * sz) * heat)
                Pop(Sample(shape, at, t1, t2, half, rot, pts, opp, n) + Vector3.up * 0.2f);

            // A Points shape whose first entry is null falls through to at, because the Nodes test
            // fails for it.
            Vector3 centre = shape == Shape.Points && pts != null && pts.Length != 0 && pts[0] != null
                ? pts[0].position
                : shape == Shape.Nodes && opp != null ? opp.N[1].pos / U : at;
            if (Random.value < dt * (spots ? 2.5f : 2f + 4f * sz) * heat)
                Shimmer(centre + Vector3.up * (0.6f + 0.4f * sz), 0.8f + 0.6f * sz);
            if (spots) Consider(centre, 3f);
        }

        /// <summary>
        /// Returns one random spawn point on the emitter. Disc picks uniformly within radius half.x
        /// in the t1/t2 plane, 0.05 off the surface. Box picks in the rotated box, inset to 0.9
        /// sideways and biased upward (−0.3 to 1 of half.y). Points tries up to three random
        /// transforms and skips null ones. Every other shape picks a random opponent entry divided
        /// by U. Points and the default case fall back to at when nothing is usable.
        /// </summary>
        private Vector3 Sample(Shape shape, Vector3 at, Vector3 t1, Vector3 t2, Vector3 half, Quaternion rot,
                               Transform[] pts, SwingOpponent opp, Vector3 n)
        {
            switch (shape)
            {
                case Shape.Disc:
                    Vector2 d = Random.insideUnitCircle * half.x;
                    return at + t1 * d.x + t2 * d.y + n * 0.05f;
                case Shape.Box:
                    return at + rot * Vector3.Scale(half, new Vector3(Random.Range(-0.9f, 0.9f), Random.Range(-0.3f, 1f),
                                                                       Random.Range(-0.9f, 0.9f)));
                case Shape.Points:
                    if (pts != null && pts.Length != 0)
                    {
                        // Three tries limit the cost when many transforms are destroyed; if all
                        // three picks are null the point is at.
                        for (int tries = 0; tries < 3; tries++)
                        {
                            Transform t = pts[Random.Range(0, pts.Length)];
                            if (t != null) return t.position + Random.insideUnitSphere * 0.15f;
                        }
                    }
                    return at;
                default:
                    if (opp != null && opp.N != null && opp.N.Length != 0)
                        return opp.N[Random.Range(0, opp.N.Length)].pos / U + Random.insideUnitSphere * 0.14f;
                    return at;
            }
        }

        /// <summary>
        /// Adds burning and occasional cinders for a box-shaped object. span is its diagonal
        /// clamped to 0.3–4. Cinders start in the upper part of the box (0.2–1 of extents up) and
        /// fly horizontally away from the centre. A start directly above the centre has zero
        /// horizontal direction and only rises. Cinder sizes reach up to 0.07 + 0.04·min(span, 2),
        /// at most 0.15.
        /// </summary>
        private void BoxBits(Bounds bb, float dt, float k)
        {
            float span = Mathf.Clamp(bb.size.magnitude, 0.3f, 4f);
            SwingFx.Burning(bb.center, Vector3.up, span * 0.5f * k, dt);
            if (Random.value < dt * (0.5f + 0.7f * span) * k)
            {
                Vector3 from = bb.center + Vector3.Scale(bb.extents,
                    new Vector3(Random.Range(-1f, 1f), Random.Range(0.2f, 1f), Random.Range(-1f, 1f)));
                Vector3 away = from - bb.center;
                away.y = 0f;
                SwingCinders.Shed(from, away.normalized * Random.Range(0.4f, 1.6f) + Vector3.up * Random.Range(0.3f, 1.8f),
                                  Random.Range(0.04f, 0.07f + 0.04f * Mathf.Min(span, 2f)), false);
            }
        }

        // one charred material per fuel kind and tint, cached
        public static Material CharredAs(Burnt kind, Material was)
        {
            Material baseMat = Charred;
            // Without the expected shader the base material is handed back unchanged, so no
            // per-kind copies are made.
            if (baseMat == null || baseMat.shader == null || baseMat.shader.name != "Swing/Charred") return baseMat;
            Color tint = new Color(0.32f, 0.3f, 0.28f);
            if (was != null)
            {
                // The tint comes from _Color, then _BaseColor; only a flesh material with neither
                // gets the warmer default.
                if (was.HasProperty("_Color")) tint = was.GetColor("_Color");
                else if (was.HasProperty("_BaseColor")) tint = was.GetColor("_BaseColor");
                else if (kind == Burnt.Flesh) tint = new Color(0.42f, 0.3f, 0.22f);
            }
            // The kind sits at bit 24 and each channel is rounded to 16 levels in 4-bit fields, so
            // nearby tints share one material. The default tint (0.32, 0.3, 0.28) rounds to r 5, g
            // 4 (RoundToInt sends 4.5 to the even 4) and b 4.
            int key = (int)kind << 24
                      | Mathf.RoundToInt(Mathf.Clamp01(tint.r) * 15f) << 8
                      | Mathf.RoundToInt(Mathf.Clamp01(tint.g) * 15f) << 4
                      | Mathf.RoundToInt(Mathf.Clamp01(tint.b) * 15f);
            // A cached material that Unity has destroyed compares equal to null and is rebuilt.
            if (_charAs.TryGetValue(key, out Material mat) && mat != null) return mat;
            // Once more than 96 entries exist, the cache is emptied wholesale rather than trimmed.
            if (_charAs.Count > 96) _charAs.Clear();
            mat = new Material(baseMat) { name = "Charred " + kind };
            mat.SetFloat("_Kind", (int)kind);
            // Alpha is forced to 1 whatever the source tint's alpha was.
            mat.SetColor("_Color", new Color(tint.r, tint.g, tint.b, 1f));
            _charAs[key] = mat;
            return mat;
        }

        /// <summary>
        /// Only Soft chars as fabric; every other stuff chars as wood.
        /// </summary>
        private static Burnt BurntOf(SwingBreakable.Stuff s) =>
            s == SwingBreakable.Stuff.Soft ? Burnt.Fabric : Burnt.Wood;

        private static Fuel FuelOf(SwingBreakable.Stuff s) => s switch
        {
            SwingBreakable.Stuff.Foliage => Fuel.Foliage,
            SwingBreakable.Stuff.Soft => Fuel.Cloth,
            _ => Fuel.Wood,
        };

        /// <summary>
        /// Static entry point for the body pass; it does nothing when no instance is set in _it.
        /// </summary>
        internal static void LateBodies()
        {
            if (_it != null) _it.DoLateBodies();
        }

        /// <summary>
        /// Skips work only when nothing is queued and no body flames are alive, so StickFlames
        /// keeps running while flames remain even with an empty queue.
        /// </summary>
        private void DoLateBodies()
        {
            if (_bodyQ.Count == 0 && (_bodyFlames == null || _bodyFlames.particleCount == 0)) return;
            long start = System.Diagnostics.Stopwatch.GetTimestamp();
            try
            {
                for (int i = 0; i < _bodyQ.Count; i++)
                {
                    BodyQ q = _bodyQ[i];
                    // Each body has its own try, so one failing body doesn't stop the rest.
                    // _bodyFault keeps the log to the first error.
                    try
                    {
                        BodyFire(q.b, q.o, q.k, q.dt);
                    }
                    catch (System.Exception ex)
                    {
                        if (!_bodyFault)
                        {
                            _bodyFault = true;
                            Debug.LogError("[SWING] fire's look · a body: " + ex);
                        }
                    }
                }
                try
                {
                    StickFlames();
                }
                catch (System.Exception ex)
                {
                    if (!_bodyFault)
                    {
                        _bodyFault = true;
                        Debug.LogError("[SWING] fire's look · a body's flames: " + ex);
                    }
                }
            }
            finally
            {
                // The queue is cleared even after an exception, so a request is never replayed on
                // the next frame.
                _bodyQ.Clear();
                // Converts elapsed timestamp ticks to milliseconds: at a Frequency of 10,000,000,
                // 25,000 ticks add 2.5 ms.
                _lookAcc += (System.Diagnostics.Stopwatch.GetTimestamp() - start) * 1000f / System.Diagnostics.Stopwatch.Frequency;
            }
        }

        /// <summary>
        /// Civ blazes take their rig from the civ's mesh and other kinds use b.rig; a missing link
        /// at any step gives null.
        /// </summary>
        private SwingProceduralRig RigOf(Blaze b)
        {
            if (b == null) return null;
            if (b.kind == Kind.Civ)
            {
                SwingBystanders.Civ civ = b.civ;
                if (civ == null || civ.mesh == null) return null;
                return civ.mesh.Rig;
            }
            return b.rig;
        }

        /// <summary>
        /// Appends one capsule between two transforms. A null bone or full arrays (MaxSegs) just
        /// drops that segment, so n never exceeds MaxSegs.
        /// </summary>
        private static void Seg(Vector3[] sa, Vector3[] sb, float[] sr, ref int n, Transform a, Transform b, float r)
        {
            if (a == null || b == null || n >= MaxSegs) return;
            sa[n] = a.position;
            sb[n] = b.position;
            sr[n] = r;
            n++;
        }

        /// <summary>
        /// Same as Seg for plain points; only the capacity check applies.
        /// </summary>
        private static void SegP(Vector3[] sa, Vector3[] sb, float[] sr, ref int n, Vector3 a, Vector3 b, float r)
        {
            if (n >= MaxSegs) return;
            sa[n] = a;
            sb[n] = b;
            sr[n] = r;
            n++;
        }

        // the limb segments of a body: from the rig's bones when it has them, else from the opponent's nodes
        private int BodySegs(Blaze b, SwingOpponent o)
        {
            // Reads the opponent entry for a joint, divided by U like the other node positions in
            // this file.
            Vector3 Joint(SwingOpponent.J j) => o.N[(int)j].pos / U;

            int n = 0;
            SwingProceduralRig rig = RigOf(b);
            // The rig path needs a built rig with lumbar and upper-body bones. Otherwise it falls
            // back to the opponent's entries.
            if (rig != null && rig.RigBuilt && rig.BoneLumbar != null && rig.BoneUpperBody != null)
            {
                Seg(_sa, _sb, _sr, ref n, rig.BoneLumbar, rig.BoneUpperBody, 0.16f);
                Seg(_sa, _sb, _sr, ref n, rig.BoneHipL, rig.BoneHipR, 0.12f);
                // Head to head gives a zero-length segment, which Anchor treats as a sphere of
                // radius 0.11.
                Seg(_sa, _sb, _sr, ref n, rig.BoneHead, rig.BoneHead, 0.11f);
                Seg(_sa, _sb, _sr, ref n, rig.BoneShoulderL, rig.BoneElbowL, 0.055f);
                Seg(_sa, _sb, _sr, ref n, rig.BoneElbowL, rig.BoneWristL, 0.045f);
                Seg(_sa, _sb, _sr, ref n, rig.BoneShoulderR, rig.BoneElbowR, 0.055f);
                Seg(_sa, _sb, _sr, ref n, rig.BoneElbowR, rig.BoneWristR, 0.045f);
                Seg(_sa, _sb, _sr, ref n, rig.BoneHipL, rig.BoneKneeL, 0.075f);
                Seg(_sa, _sb, _sr, ref n, rig.BoneKneeL, rig.BoneAnkleL, 0.055f);
                Seg(_sa, _sb, _sr, ref n, rig.BoneHipR, rig.BoneKneeR, 0.075f);
                Seg(_sa, _sb, _sr, ref n, rig.BoneKneeR, rig.BoneAnkleR, 0.055f);
                return n;
            }
            // The node path needs at least 16 entries; without them, or with a null o, the body
            // has 0 segments.
            if (o != null && o.N != null && o.N.Length >= 16)
            {
                SegP(_sa, _sb, _sr, ref n, Joint(SwingOpponent.J.Pelvis), Joint(SwingOpponent.J.Chest), 0.16f);
                SegP(_sa, _sb, _sr, ref n, Joint(SwingOpponent.J.HipL), Joint(SwingOpponent.J.HipR), 0.12f);
                SegP(_sa, _sb, _sr, ref n, Joint(SwingOpponent.J.Head), Joint(SwingOpponent.J.Head), 0.11f);
                SegP(_sa, _sb, _sr, ref n, Joint(SwingOpponent.J.ShL), Joint(SwingOpponent.J.ElL), 0.055f);
                SegP(_sa, _sb, _sr, ref n, Joint(SwingOpponent.J.ElL), Joint(SwingOpponent.J.HaL), 0.045f);
                SegP(_sa, _sb, _sr, ref n, Joint(SwingOpponent.J.ShR), Joint(SwingOpponent.J.ElR), 0.055f);
                SegP(_sa, _sb, _sr, ref n, Joint(SwingOpponent.J.ElR), Joint(SwingOpponent.J.HaR), 0.045f);
                SegP(_sa, _sb, _sr, ref n, Joint(SwingOpponent.J.HipL), Joint(SwingOpponent.J.KnL), 0.075f);
                SegP(_sa, _sb, _sr, ref n, Joint(SwingOpponent.J.KnL), Joint(SwingOpponent.J.FtL), 0.055f);
                SegP(_sa, _sb, _sr, ref n, Joint(SwingOpponent.J.HipR), Joint(SwingOpponent.J.KnR), 0.075f);
                SegP(_sa, _sb, _sr, ref n, Joint(SwingOpponent.J.KnR), Joint(SwingOpponent.J.FtR), 0.055f);
            }
            return n;
        }

        /// <summary>
        /// Colour runs from near-white through orange and red to dark over life. Alpha fades in to
        /// 0.95 by 8% of life, drops to 0.55 at 60% and ends at 0.
        /// </summary>
        private static Gradient OldFlameColours()
        {
            var g = new Gradient();
            g.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(1f, 0.95f, 0.75f), 0f),
                    new GradientColorKey(new Color(1f, 0.58f, 0.14f), 0.28f),
                    new GradientColorKey(new Color(0.9f, 0.2f, 0.04f), 0.65f),
                    new GradientColorKey(new Color(0.3f, 0.06f, 0.02f), 1f),
                },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(0.95f, 0.08f),
                    new GradientAlphaKey(0.55f, 0.6f),
                    new GradientAlphaKey(0f, 1f),
                });
            return g;
        }

        // rebuilt when the flame style is toggled
        private ParticleSystem BodyFlames()
        {
            // Reused as long as the flame style matches the one it was built for.
            if (_bodyFlames != null && _bodyTongues == _tongues) return _bodyFlames;
            if (_bodyFlames != null)
            {
                Destroy(_bodyFlames.gameObject);
                // The _sticks entries describe particles of the destroyed system, so they go with
                // it.
                _sticks.Clear();
            }
            _bodyTongues = _tongues;
            // Resets the shared emit parameters, so size settings from the other style don't carry
            // into new emissions.
            _bpe = default;
            if (_tongues)
            {
                _bodyFlames = Ps("BodyFlames", _lookFlameMat, 2000, 0f, true);
                var main = _bodyFlames.main;
                main.startSize3D = true;
                var sizeOver = _bodyFlames.sizeOverLifetime;
                sizeOver.enabled = true;
                sizeOver.size = new ParticleSystem.MinMaxCurve(1f, TongueSize);
                var renderer = _bodyFlames.GetComponent<ParticleSystemRenderer>();
                renderer.renderMode = ParticleSystemRenderMode.Billboard;
                renderer.maxParticleSize = 3f;
                renderer.minParticleSize = 0f;
                renderer.SetActiveVertexStreams(FlameStreams);
            }
            else
            {
                _bodyFlames = Ps("BodyFlames", FlameMaterial, 2000, 0f, true);
                var colourOver = _bodyFlames.colorOverLifetime;
                colourOver.enabled = true;
                colourOver.color = new ParticleSystem.MinMaxGradient(OldFlameColours());
                var sizeOver = _bodyFlames.sizeOverLifetime;
                sizeOver.enabled = true;
                sizeOver.size = new ParticleSystem.MinMaxCurve(1f, OldFlameSize);
                UseFlipbook(_bodyFlames);
            }
            return _bodyFlames;
        }

        /// <summary>
        /// Finds the world point where a clung flame sits on segment st.seg of a BodyNow. Segments
        /// under 0.01 long are spheres, and the point is st.sph scaled by the radius. Otherwise it
        /// lerps along the axis by st.along and turns st.round radians around it at the segment
        /// radius. Grounded flames are pinned 0.02 above bn.lowest.
        /// </summary>
        private static Vector3 Anchor(BodyNow bn, in Clung st)
        {
            int s = st.seg;
            Vector3 A = bn.a[s], B = bn.b[s];
            float wd = bn.r[s];
            Vector3 P;
            if ((B - A).sqrMagnitude < 1e-4f) P = A + st.sph * wd;
            else
            {
                Vector3 axis = (B - A).normalized;
                // The forward term keeps r0 nonzero when the axis is vertical. The Cross fallback
                // covers the one axis direction, along up + 0.2·forward, where the two projections
                // cancel.
                Vector3 r0 = Vector3.ProjectOnPlane(Vector3.up, axis) + Vector3.ProjectOnPlane(Vector3.forward, axis) * 0.2f;
                r0 = r0.sqrMagnitude > 1e-6f ? r0.normalized : Vector3.Cross(axis, Vector3.right).normalized;
                Vector3 r1 = Vector3.Cross(axis, r0);
                P = Vector3.Lerp(A, B, st.along) + (r0 * Mathf.Cos(st.round) + r1 * Mathf.Sin(st.round)) * wd;
            }
            if (st.ground) P.y = bn.lowest + 0.02f;
            return P;
        }

        /// <summary>
        /// Emits one flame pinned to a body and records it. The id serves as both the _sticks key
        /// and the particle's randomSeed, which ties the two together. Ids skip 0 when the counter
        /// wraps. dieAt gives 0.25 s of slack past the particle's life. The size field must match
        /// the style the system was built with, since only the tongue style enables startSize3D.
        /// </summary>
        private void StickEmit(UnityEngine.ParticleSystem ps, Clung st, BodyNow bn, float life, float width, float height, Color col)
        {
            uint id = _stickSeed++;
            if (_stickSeed == 0u) _stickSeed = 1u;
            st.dieAt = Time.time + life + 0.25f;
            _sticks[id] = st;
            _bpe.position = Anchor(bn, st) + Vector3.up * height * 0.2f;
            _bpe.velocity = Vector3.zero;
            _bpe.randomSeed = id;
            _bpe.startLifetime = life;
            _bpe.startColor = col;
            _bpe.rotation = 0f;
            if (_bodyTongues) _bpe.startSize3D = new Vector3(width, height, width);
            else _bpe.startSize = width;
            ps.Emit(_bpe, 1);
        }
    }
}
