/*
 * Handles two jobs for a gore body: deciding when a carved voxel part is cut through and should
 * come off, and keeping a fur coat layer of blood stains, wetness, rain soak and bloody paw
 * prints. CoatTick drives the coat once per tick: CoatWater sets _inWater and the per-part
 * _wet/_wetLine values, CoatRain sets _roofed and _rain, CoatPaws adds or refreshes paw stains,
 * and CoatAge then fades, spreads and removes stains using those results. The Furred property
 * gates nearly all coat work; it lazily scans renderers for fur shaders and caches the answer.
 * Stains live in the shared _stains list, stored local to a part transform so they follow the
 * animated body.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

namespace Swing.UnityPort {
    public sealed partial class SwingGoreBody {
        /// <summary>
        /// Turns carving damage on part k into a sever. A fully carved part goes to PartOff.
        /// Otherwise the first cut-through layer is found and latched, then several guards may
        /// defer. CutAtFor picks the segment to cut, and SwingGore.SeverHeld may veto. Only then is
        /// the part flagged off and Sever called.
        /// </summary>
        void Settle(int k, Vector3 d, Vector3 at) {
            // Also returns while MarkRound has _markOnly set, so marking a wound never severs a
            // part.
            if (_vox == null || k < 0 || k >= plan.Count || _vox[k] == null || _goneK[k] || Gone || _markOnly) {
                return;
            }
            // No severing while SwingLaserEyes.Firing holds and SwingGiantRide.Whole reports this
            // body.
            if (SwingLaserEyes.Firing && SwingGiantRide.Whole(this)) {
                return;
            }
            Vox v = _vox[k];

            // When every voxel is carved, the whole part is removed through PartOff rather than
            // cut at a layer.
            if (v.carved >= v.total) {
                PartOff(k, d);
                return;
            }
            // through latches, so the layer scan runs only until a layer first qualifies. When
            // disk > 0, layers with rem below 70% of disk are skipped (disk 10, rem 6: 6 < 7,
            // skipped). With mainCount > 0, a layer qualifies when blay0[L] is positive and
            // brem[L] is at least blay0[L]. Otherwise any unskipped layer qualifies when disk > 0.
            if (!v.through) {
                for (int L = 0; L < v.ny; L++) {
                    if (v.disk > 0 && v.rem[L] < (float)v.disk * 0.7f)
                        continue;
                    if (v.mainCount > 0 ? (v.blay0[L] > 0 && !(v.brem[L] < (float)v.blay0[L])) : v.disk > 0) {
                        v.through = true;
                        v.cutLayer = L;
                        break;
                    }
                }
            }
            // _offFrame allows at most one sever per body per frame. A second part that qualifies
            // on the same frame leaves off unset and is tried again on a later call.
            if (!v.through || v.off || _offFrame == Time.frameCount) {
                return;
            }
            // Distant cheap bodies skip the sever without setting off, so a later Settle can still
            // sever once the body is seen closer.
            if (cheap && SwingCritterView.Seen(Middle) > 14f) {
                return;
            }
            int seg = CutAtFor(k, at);
            // No segment to cut: flag the part off so it is not retried, without severing
            // anything.
            if (seg < 0) {
                v.off = true;
                return;
            }
            // The first argument is true when either the chosen segment or the carved part is the
            // trunk. A true result defers the sever and leaves off unset for a retry.
            if (SwingGore.SeverHeld(plan.Parts[seg] == SwingBodyPlan.Part.Trunk || plan.Parts[k] == SwingBodyPlan.Part.Trunk, _rounds[k])) {
                return;
            }
            // Both flags are set before Sever, so anything Sever triggers that re-enters Settle
            // for this part or frame returns early.
            _offFrame = Time.frameCount;
            v.off = true;
            // Only when the part itself is cut and it is not the root: the cut layer becomes a
            // fraction along the bone. yAt is the layer centre measured from -hy. Adding half the
            // bone length and dividing by the length maps it to 0..1. Example: hy 0.1, v.v 0.02,
            // cutLayer 2, len 0.2 gives yAt -0.05 and (−0.05+0.1)/0.2 = 0.25. The clamp keeps the
            // cut off the joints.
            if (seg == k && k > 0 && v.cutLayer >= 0) {
                int par = plan.Parent[k];
                float len = par >= 0 ? Vector3.Distance(Nodes[par], Nodes[k]) : 2f * v.hy;
                float yAt = -v.hy + (v.cutLayer + 0.5f) * v.v;
                // Allocated on first use. -1 marks parts with no recorded cut position.
                if (_cutU == null) {
                    _cutU = new float[plan.Count];
                    for (int i = 0; i < _cutU.Length; i++)
                        _cutU[i] = -1f;
                }
                _cutU[k] = Mathf.Clamp((yAt + len * 0.5f) / Mathf.Max(0.001f, len), 0.06f, 0.94f);
            }
            Sever(seg, d);
        }



        /// <summary>
        /// Forwards carving notifications straight to Settle.
        /// </summary>
        void CarvedAway(int part, Vector3 d, Vector3 at) {
            Settle(part, d, at);
        }



        /// <summary>
        /// Starts a blow trace from a point behind the impact along the direction of travel. The
        /// offset is 1.5 radii of the nearest part, never less than 0.1. A near-zero direction
        /// falls back to straight down.
        /// </summary>
        void Crush(Vector3 at, Vector3 dir, float man) {
            if (!SwingBreakable.GoreOn || Gone) {
                return;
            }
            Vector3 f = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.down;
            int k = NearestPart(at, out float gap);
            Vector3 front = at - f * Mathf.Max(0.1f, RadiusM(k) * 1.5f);
            Trace(k, front, f, BlowPath(man));
        }

        /// <summary>
        /// Dropping the voxel data makes Settle return early until the data is rebuilt.
        /// </summary>
        void CutClean() {
            _vox = null;
            _fitR = null;
        }

        /// <summary>
        /// Estimates one radius per part. With a skinned mesh, it bakes the pose and assigns each
        /// sampled vertex to the nearest bone segment, running from parent node to node (a point
        /// for the root), then averages those distances. Without a mesh it uses FigureFit. Results
        /// are held near the RadiusM prior and then shrunk as a group if their summed volume
        /// exceeds what the plan's weight allows.
        /// </summary>
        float[] SkinRadii(Vector3[] n) {
            int K = plan.Count;
            float[] r = new float[K];
            float[] sum = new float[K];
            int[] cnt = new int[K];
            if (Skin != null && Skin.sharedMesh != null) {
                Mesh m = new Mesh();
                Skin.BakeMesh(m, true);
                Vector3[] v = m.vertices;
                Vector3 wp = Skin.transform.position;
                Quaternion wr = Skin.transform.rotation;
                // Caps the sampling at roughly 6000 vertices: 18000 vertices give step 3, and any
                // count below 6000 gives step 1.
                int step = Mathf.Max(1, v.Length / 6000);
                for (int i = 0; i < v.Length; i += step) {
                    Vector3 w = wp + wr * v[i];
                    int bestK = -1;
                    float bd = float.MaxValue;
                    for (int k = 0; k < K; k++) {
                        int par = plan.Parent[k];
                        Vector3 a = par >= 0 ? n[par] : n[k];
                        Vector3 seg = n[k] - a;
                        float ll = seg.sqrMagnitude;
                        // Projects the vertex onto the bone and clamps it to the segment, so
                        // points beyond either end measure to the nearest endpoint.
                        float tt = ll > 1e-8f ? Mathf.Clamp01(Vector3.Dot(w - a, seg) / ll) : 0f;
                        float d2 = (a + seg * tt - w).sqrMagnitude;
                        if (d2 < bd) {
                            bd = d2;
                            bestK = k;
                        }
                    }
                    if (bestK >= 0) {
                        sum[bestK] += Mathf.Sqrt(bd);
                        cnt[bestK]++;
                    }
                }
                // The baked mesh is a temporary object and is destroyed once the distances are
                // gathered.
                UnityEngine.Object.Destroy(m);
                for (int k = 0; k < K; k++)
                    r[k] = cnt[k] > 0 ? sum[k] / cnt[k] : 0f;
            } else {
                float[] f = FigureFit(n);
                for (int k = 0; k < K; k++)
                    r[k] = f[k];
            }
            for (int k = 0; k < K; k++) {
                float prior = RadiusM(k);
                // Measurements under 2 mm fall back to the prior. Others stay within 0.6–1.5 times
                // it: prior 0.05 and measured 0.1 give 0.075.
                r[k] = r[k] < 0.002f ? prior : Mathf.Clamp(r[k], prior * 0.6f, prior * 1.5f);
            }
            float mass = 0f;
            for (int k = 0; k < K; k++) {
                int par = plan.Parent[k];
                // Sums cylinder volumes. The root has no bone, so it uses r*LightCap as its
                // length, and no cylinder is counted shorter than its radius.
                float len = par >= 0 ? Vector3.Distance(n[par], n[k]) : r[k] * LightCap;
                mass += Mathf.PI * r[k] * r[k] * Mathf.Max(len, r[k]);
            }
            // kg/1000 is the volume in cubic metres at water's density, plus 25%. Volume scales
            // with r², so multiplying every radius by sqrt(budget/mass) brings the total to the
            // budget. Example: 40 kg gives budget 0.05, and a sum of 0.08 gives s ≈ 0.79. No part
            // drops below 0.4 of its prior.
            float budget = Mathf.Max(0.0005f, plan.kg / 1000f) * 1.25f;
            if (mass > budget) {
                float s = Mathf.Sqrt(budget / mass);
                for (int k = 0; k < K; k++)
                    r[k] = Mathf.Max(r[k] * s, RadiusM(k) * 0.4f);
            }
            return r;
        }
        /// <summary>
        /// Puts a wound where segment a→b hits the plan without allowing any sever. Returns false
        /// when gore is off, the body is gone, or nothing is hit. A near-zero direction falls back
        /// to forward.
        /// </summary>
        public bool MarkRound(Vector3 a, Vector3 b, Vector3 dir, float hole) {
            if (!SwingBreakable.GoreOn || Gone || plan == null) {
                return false;
            }
            if (!PlanHit(a, b, out float dist, out int k, out Vector3 at, out Vector3 tHit)) {
                return false;
            }
            _markOnly = true;
            // finally clears _markOnly even if Wounds throws, so later real carving can still
            // sever.
            try {
                Wounds(k, at, dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.forward, hole, tHit);
            } finally {
                _markOnly = false;
            }
            return true;
        }

        /// <summary>
        /// Runs at subsystem registration, before scenes load, so this static starts from the same
        /// value on every play start.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void FreshWetLock() {
            _wetLockPushed = new Vector4(-1f, 0f, 0f, 0f);
        }

        /// <summary>
        /// Upper limit for how far merging can grow a stain's base radius: 0.09, scaled up by
        /// woundScale but never below 0.09.
        /// </summary>
        float StainMost => 0.09f * Mathf.Max(1f, woundScale);

        /// <summary>
        /// _furred is tri-state. Positive means furred. Zero means not furred, with a rescan every
        /// 4 unscaled seconds unless the plan has feathers or swims. Any other value forces a scan.
        /// Each scan only adds renderers not already in _coatR.
        /// </summary>
        public bool Furred {
            get {
                if (_furred > 0)
                    return true;
                if (_furred == 0) {
                    if (plan.feathers || plan.swims || Time.unscaledTime < _furLookAt) {
                        return false;
                    }
                }
                // Sets the next rescan time before scanning.
                _furLookAt = Time.unscaledTime + 4f;
                int looked = 0;

                if (root != null) {
                    foreach (Renderer q in root.GetComponentsInChildren<Renderer>(true)) {
                        looked++;
                        AddFur(q);
                    }
                }
                if (Skin != null) {
                    looked++;
                    AddFur(Skin);
                }
                _furred = _coatR.Count > 0 ? 1 : 0;
                // Renderers were found but none use a fur shader, so rescans stop for good. If
                // nothing was found yet, the 4 s retry stays.
                if (_furred == 0 && looked > 0) {
                    _furLookAt = float.MaxValue;
                }
                return _furred > 0;
            }
        }

        /// <summary>
        /// Registers a renderer once, on its first material whose shader name is in FurShaders.
        /// Particle, line and trail renderers and duplicates are skipped.
        /// </summary>
        void AddFur(Renderer r) {
            if (r == null || r is UnityEngine.ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer || _coatR.Contains(r))
                return;
            Material[] m = r.sharedMaterials;
            for (int i = 0; i < m.Length; i++) {
                Material mt = m[i];
                if (mt != null && mt.shader != null && FurShaders.Contains(mt.shader.name)) {
                    _coatR.Add(r);
                    // While _stateOn, _coatWas is padded with nulls so its indexes match _coatR.
                    // The original array is stored only when Twin swaps at least one material. The
                    // swap sits between two SwingReplay.NoteMaterials calls, before and after.
                    if (_stateOn) {
                        while (_coatWas.Count < _coatR.Count)
                            _coatWas.Add(null);
                        Material[] t = (Material[])m.Clone();
                        bool any = false;
                        for (int k = 0; k < t.Length; k++) {
                            Material tw = Twin(t[k]);
                            if (tw != t[k]) {
                                t[k] = tw;
                                any = true;
                            }
                        }
                        if (any) {
                            _coatWas[_coatR.Count - 1] = m;
                            SwingReplay.NoteMaterials(r, true);
                            r.sharedMaterials = t;
                            SwingReplay.NoteMaterials(r, false);
                        }
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Drying time scale: 75 for the smallest bodies, rising linearly to 165 at size 1.6 and
        /// above. Size 0.8 gives 120.
        /// </summary>
        float DryFor => Mathf.Lerp(75f, 165f, Mathf.Clamp01(size / 1.6f));

        /// <summary>
        /// Tries the body's own WaterAt, then the keeper beast's, then SwingSwim.SurfaceAt. NaN
        /// means no water was found, and every caller tests for it.
        /// </summary>
        float WaterTop(Vector3 p) {
            if (WaterAt != null) {
                Vector2 w = WaterAt(p);
                if (!float.IsNaN(w.x))
                    return w.x;
            }
            SwingBeast s = keeper as SwingBeast;
            if (s != null && s.WaterAt != null) {
                float t = s.WaterAt(p);
                if (!float.IsNaN(t))
                    return t;
            }
            if (SwingSwim.SurfaceAt(p, out float top, out bool _))
                return top;
            return float.NaN;
        }

        /// <summary>
        /// Gives part k's capsule. It spans parent node to node unless k is the root, its edge is
        /// cut, or the parent is gone; in those cases it collapses to a point at the node. The
        /// radius takes the larger of the part's and the parent's, but a trunk parent of a
        /// non-trunk part counts at half: trunk 0.2 and leg 0.06 give 0.1.
        /// </summary>
        void SegOf(int k, Vector3[] n, out Vector3 a, out Vector3 b, out float r) {
            int par = plan.Parent[k];
            bool seg = par >= 0 && !_edgeCut[k] && !_goneK[par];
            a = seg ? n[par] : n[k];
            b = n[k];
            r = Mathf.Max(RadiusM(k), seg ? RadiusM(par) * ((plan.Parts[par] == SwingBodyPlan.Part.Trunk && plan.Parts[k] != SwingBodyPlan.Part.Trunk) ? 0.5f : 1f) : 0f);
        }

        /// <summary>
        /// R is the box's half-extent projected onto normal nl. The result maps level dl from -R to
        /// +R onto 0..1: 0 at -R, 0.5 at the centre, 1 at +R. The small constant keeps a zero-size
        /// box from dividing by zero.
        /// </summary>
        static float Cover(Vector3 nl, float dl, Vector4 H) {
            float R = Mathf.Abs(nl.x) * H.x + Mathf.Abs(nl.y) * H.y + Mathf.Abs(nl.z) * H.z + 0.0001f;
            return Mathf.Clamp01((dl + R) / (2f * R));
        }

        /// <summary>
        /// Adds blood to the coat, or merges it into a nearby stain. Does nothing unless gore is
        /// on, the body is furred and the amount exceeds 0.01. An invalid or gone part is replaced
        /// by the nearest one. runMost defaults to 2.5 radii.
        /// </summary>
        public void CoatBlood(Vector3 at, int part, float radius, float amount, byte kind = 0, float runMost = -1f) {
            if (!SwingBreakable.GoreOn || Gone || amount <= 0.01f || radius <= 0f || !Furred) {
                return;
            }
            Transform t;
            if (part < 0 || part >= plan.Count || _goneK[part]) {
                part = NearestPart(at, out float _);
            }
            t = PartTransform(part);
            if (t == null)
                return;
            amount = Mathf.Clamp01(amount);
            if (runMost < 0f)
                runMost = radius * 2.5f;
            float now = Time.time;
            // Only the first non-paw stain on the same transform within 0.9 of the larger radius
            // merges. Kind 2 paw stains are managed by CoatPaws.
            for (int i = 0; i < _stains.Count; i++) {
                Stain x = _stains[i];
                if (x.t != t || x.kind == 2 || x.t == null) {
                    continue;
                }
                Vector3 g = x.t.TransformPoint(x.local) - at;
                if (g.magnitude > Mathf.Max(x.r0, radius) * 0.9f) {
                    continue;
                }
                x.amount = Mathf.Min(1f, x.amount + amount * 0.5f);
                // Areas add at half weight. The result may grow up to the larger of the old
                // radius, the new one and StainMost, and never shrinks. Example: r0 0.05 and
                // radius 0.05 give 0.0612.
                float grown = Mathf.Sqrt(x.r0 * x.r0 + 0.5f * radius * radius);
                x.r0 = Mathf.Min(grown, Mathf.Max(x.r0, Mathf.Max(radius, StainMost)));
                x.dryAge = 0f;
                x.runMost = Mathf.Max(x.runMost, runMost);
                // A kind 1 hit upgrades a merged stain to kind 1, and the kind is never
                // downgraded.
                if (kind == 1) {
                    x.kind = 1;
                }
                _stains[i] = x;
                return;
            }
            // At MostStains, the non-paw stain with the smallest amount×r0 is evicted. If every
            // stain is a paw stain, the new blood is dropped.
            if (_stains.Count >= MostStains) {
                int drop = -1;
                float least = float.MaxValue;
                for (int i = 0; i < _stains.Count; i++) {
                    if (_stains[i].kind == 2)
                        continue;
                    float sum = _stains[i].amount * _stains[i].r0;
                    if (sum < least) {
                        least = sum;
                        drop = i;
                    }
                }
                if (drop < 0) {
                    return;
                }
                _stains.RemoveAt(drop);
            }
            // The outward direction runs from the nearest point on the part's capsule axis to the
            // hit point, falling back to up when the hit lies on the axis. The point and direction
            // are stored in the part's local space.
            Vector3[] n = Nodes;
            SegOf(part, n, out Vector3 segA, out Vector3 segB, out float segR);
            Vector3 seg = segB - segA;
            float ll = seg.sqrMagnitude;
            Vector3 onAxis = segA + seg * (ll > 1e-8f ? Mathf.Clamp01(Vector3.Dot(at - segA, seg) / ll) : 0f);
            Vector3 off = at - onAxis;
            Vector3 outward = off.sqrMagnitude > 1e-8f ? off.normalized : Vector3.up;
            float gap = kind == 1 ? 0.04f + HoldsBy * segR : 0.05f + 0.8f * segR;
            _stains.Add(new Stain {
                t = t,
                local = t.InverseTransformPoint(at),
                localN = t.InverseTransformDirection(outward),
                gap = gap,
                r0 = radius,
                r = radius,
                amount = amount,
                born = now,
                seed = UnityEngine.Random.value * 9.7f,
                runMost = runMost,
                k = part,
                kind = kind,
            });
        }

        /// <summary>
        /// Turns a small drop into a stain of 2.4 times its radius, clamped to CellLeast–0.08, with
        /// amount 0.9, kind 0 and a run of up to 7 radii.
        /// </summary>
        internal void CoatDrop(Vector3 at, int part, float r) {
            CoatBlood(at, part, Mathf.Clamp(r * 2.4f, CellLeast, 0.08f), 0.9f, 0, r * 7f);
        }

        /// <summary>
        /// Static entry point for contact touches. Cut edges are ignored, as is any Who ordered
        /// after Dying other than Animal. The body comes from the touching part's gore link, or
        /// else from a root lookup with the part chosen nearest to the contact.
        /// </summary>
        public static void Bloodied(SwingContact.Touch t) {
            if (!SwingBreakable.GoreOn || t.part == null || t.w == null) {
                return;
            }
            SwingContact.Edge e = t.part.edge;
            if (e == SwingContact.Edge.Cut) {
                return;
            }
            SwingContact.Who r = t.who;
            if (r > SwingContact.Who.Dying && r != SwingContact.Who.Animal) {
                return;
            }
            SwingGoreBody b = t.part.gore;
            int k = t.part.to;
            if (b == null) {
                b = OfRoot(t.w.self);
                k = -1;
            }
            if (b == null || b.Gone || !b.Furred) {
                return;
            }
            if (k < 0 || k >= b.plan.Count) {
                k = b.NearestPart(t.at, out float miss);
            }
            // Radius is RadiusM scaled by fat (at least 0.5) and scale (at least 0.05), never
            // under 0.012.
            float radius = Mathf.Max(0.012f, b.RadiusM(k) * Mathf.Max(0.5f, t.part.fat) * Mathf.Max(0.05f, t.part.scale));
            Vector3 spatter = t.at;
            // When the touching part reports a capsule, the spatter moves to 0.9 of that capsule's
            // radius out from its axis, and the stain is at least that wide.
            if (t.part.Where(out Vector3 ta, out Vector3 tb, out float tr)) {
                Vector3 sa = tb - ta;
                float l2 = sa.sqrMagnitude;
                Vector3 axis = ta + sa * (l2 > 1e-8f ? Mathf.Clamp01(Vector3.Dot(t.at - ta, sa) / l2) : 0f);
                Vector3 off = t.at - axis;
                spatter = axis + (off.sqrMagnitude > 1e-8f ? off.normalized : Vector3.down) * tr * 0.9f;
                radius = Mathf.Max(radius, tr);
            }
            bool alive = e == SwingContact.Edge.Bite;
            // Amount runs from 0.55 to 1.0 with t.k, times GoreForce clamped to 0.4–1.4. Example:
            // t.k 1 and force 1 give 1.0, and CoatBlood clamps anything above 1. Bites make kind 1
            // stains that are wider and run further.
            float amt = (0.55f + 0.45f * Mathf.Clamp01(t.k)) * Mathf.Clamp(SwingBreakable.GoreForce, 0.4f, 1.4f);
            b.CoatBlood(spatter, k, radius * (alive ? 1.5f : 1.1f), amt, alive ? (byte)1 : (byte)0, radius * (alive ? 2.8f : 1.4f));
        }

        /// <summary>
        /// Linear search over SwingAnimals.Bodies. The first body whose root equals self, contains
        /// self, or lies under self is returned.
        /// </summary>
        static SwingGoreBody OfRoot(Transform self) {
            if (self == null)
                return null;
            var bodies = SwingAnimals.Bodies;
            for (int i = 0; i < bodies.Count; i++) {
                SwingGoreBody g = bodies[i];
                if (g == null || g.Gone || g.root == null)
                    continue;
                if (g.root == self || self.IsChildOf(g.root) || g.root.IsChildOf(self)) {
                    return g;
                }
            }
            return null;
        }

        /// <summary>
        /// Order matters: CoatWater sets _inWater, CoatRain sets _roofed and _rain, and _drip and
        /// CoatAge read them afterwards. Nothing runs during replay or while the root is inactive.
        /// _wet and _wetLine are reallocated, and so reset, when the part count changes.
        /// </summary>
        internal void CoatTick(float dt) {
            if (Gone || dt <= 0f || SwingReplay.Replaying || !Furred) {
                return;
            }
            if (root == null || !root.gameObject.activeInHierarchy)
                return;
            Vector3[] n = Nodes;
            if (_wet == null || _wet.Length != plan.Count) {
                _wet = new float[plan.Count];
                _wetLine = new Vector4[plan.Count];
            }
            CoatWater(n, dt);
            CoatRain(n, dt);
            float rainW = _roofed ? 0f : Mathf.Clamp01(SwingWeather.Rain + 0.5f * SwingWeather.Storm) * _rain;
            // _drip is 1 in water. Otherwise it falls from 1 to 0 over 7 s but never below the
            // current rain level.
            _drip = _inWater ? 1f : Mathf.Max(rainW, _drip - dt / 7f);
            if (SwingBreakable.GoreOn) {
                CoatPaws(n, dt);
            }
            CoatAge(dt);
        }

        /// <summary>
        /// The full water probe runs every call while _waterNear holds, otherwise at most every
        /// 0.25 s. It first checks whether water at node 0 reaches the body's lowest point within
        /// HoldsBy*max(1,size), then each foot. Touching parts record a waterline plane in the part
        /// frame and wet up over 0.4 s. Other parts dry over DryFor while their waterline sinks.
        /// </summary>
        void CoatWater(Vector3[] n, float dt) {
            int K = plan.Count;
            bool body = false;
            if (_waterNear || Time.time >= _waterLookAt) {
                _waterLookAt = Time.time + 0.25f;
                float low = float.MaxValue;
                for (int k = 0; k < K; k++)
                    if (!_goneK[k])
                        low = Mathf.Min(low, n[k].y - RadiusM(k));
                float whole = WaterTop(n[0]);
                if (!float.IsNaN(whole) && whole > low - HoldsBy * Mathf.Max(1f, size)) {
                    body = true;
                } else {
                    if (_feetK == null) {
                        Feet();
                    }
                    for (int j = 0; j < _feetK.Length && !body; j++) {
                        int k = _feetK[j];
                        if (_goneK[k])
                            continue;
                        float w = WaterTop(n[k]);
                        if (!float.IsNaN(w) && w > n[k].y - RadiusM(k) - HoldsBy)
                            body = true;
                    }
                }
                _waterNear = body;
            }
            _inWater = false;
            Quaternion frame = body ? BodyFrameNow(n) : Quaternion.identity;
            float allow = 0.15f * RadiusM(0);
            for (int k = 0; k < K; k++) {
                if (_goneK[k]) {
                    _wet[k] = 0f;
                    continue;
                }
                bool fill = false;
                if (body) {
                    float s = WaterTop(n[k]);
                    SegOf(k, n, out Vector3 a, out Vector3 b, out float rr);
                    if (!float.IsNaN(s) && s > Mathf.Min(a.y, b.y) - rr) {
                        fill = true;
                        _inWater = true;
                        PartFrame(k, n, frame, out Vector4 c, out Vector4 xv, out Vector4 uv, out Vector4 zv, out Vector4 H);
                        Vector3 nLocal = new Vector3(xv.y, uv.y, zv.y);
                        float depth = s + allow - c.y;
                        float cov = Cover(nLocal, depth, H);
                        // An almost dry part reports -1, so any coverage replaces its old line.
                        // Otherwise the line keeps whichever plane covers more of the part.
                        float had = _wet[k] > 0.05f ? Cover(_wetLine[k], _wetLine[k].w, H) : -1f;
                        if (cov > had) {
                            _wetLine[k] = new Vector4(nLocal.x, nLocal.y, nLocal.z, depth);
                        }
                        _wet[k] = Mathf.MoveTowards(_wet[k], 1f, dt * 2.5f);
                    }
                }
                if (!fill && _wet[k] > 0f) {
                    _wet[k] = Mathf.Max(0f, _wet[k] - dt / DryFor);
                    Vector4 l = _wetLine[k];
                    // The waterline sinks (2.2·radius + 0.05)/DryFor per second: radius 0.1 and
                    // DryFor 120 give 0.00225.
                    l.w -= dt * (2.2f * RadiusM(k) + 0.05f) / DryFor;
                    _wetLine[k] = l;
                }
            }
            if (!_inWater) {
                return;
            }
            // Wound holes at or below the water surface rinse toward 1 at 0.7 per second.
            for (int q = 0; q < _holes.Count; q++) {
                HoleRec h = _holes[q];
                if (h.t == null)
                    continue;
                Vector3 p = h.t.TransformPoint(h.local);
                float s = WaterTop(p);
                if (!float.IsNaN(s) && !(s < p.y)) {
                    h.rinse = Mathf.MoveTowards(h.rinse, 1f, dt * 0.7f);
                    _holes[q] = h;
                }
            }
        }

        /// <summary>
        /// While it rains, a roof raycast runs every 1.5–2.5 s upward from above the root node.
        /// Unroofed, _rain rises over 45/soak seconds; under a roof or without rain it falls over
        /// DryFor.
        /// </summary>
        void CoatRain(Vector3[] n, float dt) {
            float soak = Mathf.Clamp01(SwingWeather.Rain + 0.5f * SwingWeather.Storm);
            if (soak > 0.02f && Time.time >= _roofAt) {
                _roofAt = Time.time + 1.5f + UnityEngine.Random.value;
                _roofed = Physics.Raycast(n[0] + Vector3.up * (Reach + 0.3f), Vector3.up, 120f, -5, QueryTriggerInteraction.Ignore);
            }
            if (soak > 0.02f && !_roofed) {
                _rain = Mathf.MoveTowards(_rain, 1f, dt * soak / 45f);
            } else if (_rain > 0f) {
                _rain = Mathf.Max(0f, _rain - dt / DryFor);
            }
        }

        /// <summary>
        /// Collects Foot parts and sizes every paw array to match. _pawLow starts at MaxValue, so
        /// the first tick sets it to the real gap.
        /// </summary>
        void Feet() {
            List<int> l = new List<int>(4);
            for (int i = 0; i < plan.Count; i++) {
                if (plan.Parts[i] == SwingBodyPlan.Part.Foot)
                    l.Add(i);
            }
            _feetK = l.ToArray();
            _pawDown = new bool[_feetK.Length];
            _pawLand = new Vector3[_feetK.Length];
            _pawWas = new Vector3[_feetK.Length];
            _pawLow = new float[_feetK.Length];
            for (int i = 0; i < _pawLow.Length; i++)
                _pawLow[i] = float.MaxValue;
        }

        /// <summary>
        /// CoatPaws creates at most one kind 2 stain per foot part, so the first match is the only
        /// one.
        /// </summary>
        int PawStain(int k) {
            for (int i = 0; i < _stains.Count; i++) {
                if (_stains[i].kind == 2 && _stains[i].k == k)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Skipped for dead or limp bodies. For each foot it finds the ground height and checks
        /// whether the foot is planted. A planted foot picks up or refreshes a paw stain from blood
        /// under it. On the tick a foot lands, it stamps a print that fades with distance walked
        /// since the last landing.
        /// </summary>
        void CoatPaws(Vector3[] n, float dt) {
            if (_feetK == null) {
                Feet();
            }
            if (_feetK.Length == 0 || Dead || _limp) {
                return;
            }
            Vector3 fwd = Vector3.zero;
            for (int j = 0; j < _feetK.Length; j++) {
                int k = _feetK[j];
                if (_goneK[k])
                    continue;
                Vector3 p = n[k];
                float r = RadiusM(k);
                float ground = GroundAt != null ? GroundAt(p) : SwingCityBoxes.StreetSurfaceHeightAt(p.x * U, p.z * U) / U;
                // Without usable ground the foot counts as lifted, so the next valid contact is
                // treated as a fresh landing.
                if (float.IsNaN(ground) || float.IsInfinity(ground)) {
                    _pawDown[j] = false;
                    continue;
                }
                float gap = p.y - ground;
                float scale = Mathf.Max(0.5f, r / 0.07f);
                float spd = dt > 0f ? new Vector2(p.x - _pawWas[j].x, p.z - _pawWas[j].z).magnitude / dt : 0f;
                _pawWas[j] = p;
                // The running low creeps up 0.05 per second, so the reference follows ground that
                // slowly rises.
                _pawLow[j] = Mathf.Min(_pawLow[j] + dt * 0.05f, gap);
                // Planted means near the ground, near the running low, and slow horizontally. The
                // speed limit is 0.6 to stay down but 0.25 to land, scaled by r/0.07 with a floor
                // of 0.5.
                bool planted = gap < r * 2.5f + 0.05f
                    && gap < _pawLow[j] + 0.06f * scale
                    && (_pawDown[j] ? spd < 0.6f * scale : spd < 0.25f * scale);
                if (planted) {
                    Vector3 at = new Vector3(p.x, ground, p.z);
                    float soak = SwingCarGore.BloodUnder(at) * Mathf.Clamp(SwingBreakable.GoreForce, 0.4f, 1.3f);
                    int i = PawStain(k);
                    if (soak > 0.04f) {
                        if (i < 0) {
                            Transform t = PartTransform(k);
                            if (t != null && _stains.Count < MostStains) {
                                _stains.Add(new Stain {
                                    t = t,
                                    local = t.InverseTransformPoint(p - Vector3.up * (r * 0.6f)),
                                    localN = Vector3.zero,
                                    gap = r * 0.8f,
                                    r0 = r * 1.7f,
                                    r = r * 1.7f,
                                    amount = Mathf.Clamp01(soak),
                                    born = Time.time,
                                    seed = UnityEngine.Random.value * 9.7f,
                                    runMost = 0f,
                                    k = k,
                                    kind = 2,
                                });
                            }
                        } else {
                            Stain s = _stains[i];
                            s.amount = Mathf.Max(s.amount, Mathf.Clamp01(soak));
                            s.dryAge = 0f;
                            _stains[i] = s;
                        }
                        i = PawStain(k);
                    }
                    // Landing only: the stain's amount decays with distance since the last landing
                    // when that is under 4*max(1,size). Example: 1 m at size 1 leaves exp(-0.2) ≈
                    // 0.82. A print needs amount above 0.08 and movement beyond the foot radius.
                    // The forward direction is computed at most once per call.
                    if (!_pawDown[j]) {
                        if (i >= 0) {
                            Stain s = _stains[i];
                            float moved = new Vector2(p.x - _pawLand[j].x, p.z - _pawLand[j].z).magnitude;
                            if (moved < 4f * Mathf.Max(1f, size)) {
                                s.amount *= Mathf.Exp(-moved / (5f * Mathf.Max(0.5f, size)));
                            }
                            if (s.amount > 0.08f && moved > r) {
                                if (fwd == Vector3.zero) {
                                    fwd = BodyFrameNow(n) * Vector3.forward;
                                    fwd.y = 0f;
                                }
                                SwingCarGore.PawPrint(at, fwd, r * 2.6f, s.amount);
                                s.amount *= 0.93f;
                            }
                            _stains[i] = s;
                        }
                        _pawLand[j] = p;
                    }
                }
                _pawDown[j] = planted;
            }
        }

        /// <summary>
        /// Walks backwards so RemoveAt keeps the remaining indexes valid. Stains whose transform
        /// was destroyed are dropped. Underwater stains fade with a 1.6 s time constant, and rain
        /// fades them over 90/soak seconds.
        /// </summary>
        void CoatAge(float dt) {
            float now = Time.time;
            float soak = Mathf.Clamp01(SwingWeather.Rain + 0.5f * SwingWeather.Storm);
            bool rained = soak > 0.02f && !_roofed;
            for (int i = _stains.Count - 1; i >= 0; i--) {
                Stain s = _stains[i];
                if (s.t == null) {
                    _stains.RemoveAt(i);
                    continue;
                }
                bool submerged = false;
                if (_inWater) {
                    Vector3 p = s.t.TransformPoint(s.local);
                    float w = WaterTop(p);
                    submerged = !float.IsNaN(w) && w > p.y;
                }
                if (submerged) {
                    s.amount *= Mathf.Exp(-dt / 1.6f);
                } else if (rained) {
                    s.amount *= Mathf.Exp(-dt * soak / 90f);
                }
                // Any wetness, including the part's _wet above 0.5, winds dryAge back at twice
                // real time. Otherwise it ages.
                if (submerged || rained || (s.k >= 0 && _wet != null && s.k < _wet.Length && _wet[s.k] > 0.5f)) {
                    s.dryAge = Mathf.Max(0f, s.dryAge - dt * 2f);
                } else {
                    s.dryAge += dt;
                }
                // Runs grow only while dryAge is under 20, the point where Dry starts rising.
                if (s.dryAge < 20f && s.run < s.runMost) {
                    s.run = Mathf.Min(s.runMost, s.run + dt * 0.03f * Mathf.Max(0.3f, s.amount));
                }
                // Spread grows linearly from r0 to 1.4·r0 over the first 6 s after birth.
                s.r = s.r0 * (1f + 0.4f * Mathf.Clamp01((now - s.born) / 6f));
                if (s.amount < 0.03f) {
                    _stains.RemoveAt(i);
                } else {
                    _stains[i] = s;
                }
            }
            if (Dead) {
                return;
            }
            // For living bodies, hole rinse fades over 12 s, but only for holes born within the
            // last 30 s.
            for (int i = 0; i < _holes.Count; i++) {
                HoleRec h = _holes[i];
                if (h.rinse <= 0f || now - h.born > 30f)
                    continue;
                h.rinse = Mathf.Max(0f, h.rinse - dt / 12f);
                _holes[i] = h;
            }
        }

        /// <summary>
        /// A shake leaves 38% of each part's wetness and of the rain soak.
        /// </summary>
        public void CoatShake() {
            if (_wet != null) {
                for (int i = 0; i < _wet.Length; i++) {
                    _wet[i] *= 0.38f;
                }
            }
            _rain *= 0.38f;
        }

        /// <summary>
        /// 0 until dryAge 20, then a smooth rise to 1 at dryAge 180.
        /// </summary>
        static float Dry(float dryAge) {
            return Mathf.SmoothStep(0f, 1f, (dryAge - 20f) / 160f);
        }

        /// <summary>
        /// WriteCoat runs only when the coat was shown, and the flag is cleared first so repeated
        /// calls write once.
        /// </summary>
        void CoatClean() {
            _stains.Clear();
            _rain = 0f;
            _inWater = false;
            if (_wet != null)
                Array.Clear(_wet, 0, _wet.Length);

            if (_coatShown) {
                _coatShown = false;
                WriteCoat(0, 0, 0f);
            }
        }
    }
}
