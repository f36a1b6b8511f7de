/*
 * Drives two things for this body: fur coat shading and laser slicing. PushCoat gathers wet parts,
 * the nearest blood stains and rain into fixed arrays. It swaps coat renderers onto "State" shader
 * twins while anything needs drawing or wounds are open, and writes the arrays to each renderer
 * through a MaterialPropertyBlock. SliceBy finds up to four parent–child edges the blade crosses
 * and kills a living body before cutting. It then runs Prepare on each cut (mesh splits and cap
 * faces), then Cut, then Finish (kick, bleeding, sear); with nothing skinned and no edge crossed,
 * Slivers cuts meshes directly. SliceClean undoes the splits and clears the per-part planes that
 * SlicePlane reads.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingGoreBody
    {
        internal void PushCoat(Vector3 eye)
        {
            // Nothing is drawn for an unfurred body, one without coat renderers, or one that is
            // gone.
            if (_furred <= 0 || _coatR.Count == 0 || Gone) return;
            // Open holes with gore on turn the state shaders on even if nothing below ends up
            // drawn.
            if (!_stateOn && _holes.Count > 0 && SwingBreakable.GoreOn) StateShaders(true);
            var pts = Nodes;
            // Beyond 160 units from the eye (25600 is 160 squared) the call stops here, leaving
            // the coat data last written in place.
            if ((pts[0] - eye).sqrMagnitude > 25600f) return;
            int nw = 0, ns = 0;
            bool wetLive = false;
            // One live wet part is enough to fill the wet arrays for every remaining part.
            if (_wet != null)
                for (int k = 0; k < _wet.Length && !wetLive; k++)
                    if (_wet[k] > 0.004f && !_goneK[k]) wetLive = true;
            if (wetLive)
            {
                Quaternion frame = BodyFrameNow(pts);
                // Every part that is not gone gets an entry, up to 24, in part order; dry parts
                // get a zero-strength entry so the arrays stay aligned.
                for (int k = 0; k < _wet.Length && nw < 24; k++)
                {
                    if (_goneK[k]) continue;
                    SegOf(k, pts, out Vector3 sa, out Vector3 sb, out float sr);
                    _cwA[nw] = new Vector4(sa.x, sa.y, sa.z, sr);
                    if (_wet[k] > 0.004f)
                    {
                        // The wet line is held in the part's own frame (x along forward, y up, z
                        // side, w an offset), so turning it into world space keeps the wet
                        // boundary fixed to the moving part.
                        PartFrame(k, pts, frame, out Vector4 at, out Vector4 fwd, out Vector4 up, out Vector4 side, out _);
                        Vector4 rl = _wetLine[k];
                        Vector3 fl = rl.x * (Vector3)fwd + rl.y * (Vector3)up + rl.z * (Vector3)side;
                        float fm = fl.magnitude;
                        // A degenerate direction falls back to world up so the division below
                        // never divides by zero.
                        if (fm < 1e-5f) { fl = Vector3.up; fm = 1f; }
                        fl /= fm;
                        _cwB[nw] = new Vector4(sb.x, sb.y, sb.z, Mathf.SmoothStep(0f, 1f, _wet[k]));
                        // The plane offset is the stored offset scaled by the same length plus the
                        // part origin projected on the normal; e.g. rl.w 0.2, fm 2 and a dot of 1
                        // give 1.1.
                        _cwP[nw] = new Vector4(fl.x, fl.y, fl.z,
                            rl.w / fm + Vector3.Dot(fl, at));
                    }
                    else
                    {
                        _cwB[nw] = new Vector4(sb.x, sb.y, sb.z, 0f);
                        // An offset of −1e6 with zero strength in B marks the part as dry.
                        _cwP[nw] = new Vector4(0f, 1f, 0f, -1e6f);
                    }
                    nw++;
                }
            }
            if (SwingBreakable.GoreOn && _stains.Count > 0)
            {
                float nowPose = SwingReplay.PoseTime;
                for (int i = 0; i < _stains.Count; i++)
                {
                    var s = _stains[i];
                    // Stains without a transform, or born after the replay pose time, are left
                    // out.
                    if (s.t == null || s.born > nowPose + 1e-4f) continue;
                    // The gap is measured to the stain's rim, not its centre, so a large stain
                    // farther off can beat a small near one.
                    float gap = (s.t.TransformPoint(s.local) - eye).magnitude - s.r;
                    // The first DrawnStains stains fill the slots; after that a nearer stain
                    // replaces the farthest one held, so the kept set is the nearest ones,
                    // unordered.
                    if (ns < DrawnStains) { _cPick[ns] = i; _cPickD[ns] = gap; ns++; }
                    else
                    {
                        int worst = 0;
                        for (int k = 1; k < DrawnStains; k++)
                            if (_cPickD[k] > _cPickD[worst]) worst = k;
                        if (gap < _cPickD[worst]) { _cPick[worst] = i; _cPickD[worst] = gap; }
                    }
                }
                for (int k = 0; k < ns; k++)
                {
                    var s = _stains[_cPick[k]];
                    Vector3 wp = s.t.TransformPoint(s.local);
                    // A near-zero local normal is sent as zero rather than normalised.
                    Vector3 wn = s.localN.sqrMagnitude > 1e-6f ? s.t.TransformDirection(s.localN).normalized : Vector3.zero;
                    _csS[k] = new Vector4(wp.x, wp.y, wp.z, s.r);
                    _csK[k] = new Vector4(s.amount, Dry(s.dryAge), s.run, s.seed);
                    _csN[k] = new Vector4(wn.x, wn.y, wn.z, s.gap);
                }
            }
            bool wantRain = _rain > 0.004f;
            // With nothing to show, the coat is cleared once and the state shaders come off unless
            // open holes with gore on still need them.
            if (nw == 0 && ns == 0 && !wantRain)
            {
                if (_coatShown) { _coatShown = false; WriteCoat(0, 0, 0f); }
                if (_stateOn)
                {
                    if (_holes.Count == 0 || !SwingBreakable.GoreOn) StateShaders(false);
                }
                return;
            }
            // The twins are put on before the block is written so the state shaders receive these
            // values.
            if (!_stateOn) StateShaders(true);
            _coatShown = true;
            // Rain is eased with SmoothStep: 0.5 stays 0.5, 0.25 becomes about 0.156.
            WriteCoat(nw, ns, wantRain ? Mathf.SmoothStep(0f, 1f, _rain) : 0f);
        }

        static UnityEngine.Material Twin(UnityEngine.Material m)
        {
            // Only materials on the four coat and fur shaders get a twin; any other material is
            // returned unchanged.
            if (m == null || m.shader == null) return m;
            string nm = m.shader.name;
            if (nm != "Swing/BeastCoat" && nm != "Swing/BeastFur"
                && nm != "Swing/BigCatCoat" && nm != "Swing/BigCatFur") return m;
            int key = m.GetInstanceID();
            // Twins are cached by the source material's instance id; a destroyed cached twin
            // compares as null and is rebuilt.
            if (_twin.TryGetValue(key, out var hit) && hit != null) return hit;
            // The "State" shader is looked up per name; a stored null makes the next call search
            // again.
            if (!_stateShader.TryGetValue(nm, out var sh) || sh == null)
            {
                sh = UnityEngine.Shader.Find(nm + "State");
                _stateShader[nm] = sh;
            }
            // Without a supported state shader the original comes back, which the caller reads as
            // no swap.
            if (sh == null || !sh.isSupported) return m;
            // The copy keeps every property and the render queue of the source; only the shader
            // changes.
            hit = new UnityEngine.Material(m) { name = m.name + " (state)" };
            hit.shader = sh;
            hit.renderQueue = m.renderQueue;
            _twin[key] = hit;
            return hit;
        }

        void StateShaders(bool on)
        {
            // Repeating the current state does nothing, so _coatWas changes only on a real switch.
            if (on == _stateOn) return;
            _stateOn = on;
            while (_coatWas.Count < _coatR.Count) _coatWas.Add(null);
            for (int i = 0; i < _coatR.Count; i++)
            {
                var r = _coatR[i];
                if (r == null) { _coatWas[i] = null; continue; }
                var now = r.sharedMaterials;
                Material[] put;
                if (on)
                {
                    // Cloning leaves the renderer's current array intact so it can be saved as the
                    // original.
                    put = (Material[])now.Clone();
                    bool any = false;
                    for (int k = 0; k < put.Length; k++)
                    {
                        var tw = Twin(put[k]);
                        if (tw != put[k]) { put[k] = tw; any = true; }
                    }
                    // A renderer with no twinnable material records null, so switching off leaves
                    // it alone.
                    if (!any) { _coatWas[i] = null; continue; }
                    _coatWas[i] = now;
                }
                else
                {
                    var prev = _coatWas[i];
                    _coatWas[i] = null;
                    // Materials are restored only if every slot still holds the saved material or
                    // its twin; a change made by anything else in between is kept.
                    if (prev == null || prev.Length != now.Length) continue;
                    bool same = true;
                    for (int k = 0; k < now.Length && same; k++)
                        if (now[k] != prev[k] && now[k] != Twin(prev[k])) same = false;
                    if (!same) continue;
                    put = prev;
                }
                // The assignment is bracketed by NoteMaterials calls before and after.
                SwingReplay.NoteMaterials(r, true);
                r.sharedMaterials = put;
                SwingReplay.NoteMaterials(r, false);
            }
        }

        void WriteCoat(int nw, int ns, float rain)
        {
            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            // The global wet-lock vector is shared by all materials, so it is set only when the
            // dials change.
            if (_wetLockPushed != WetLockDials)
            {
                _wetLockPushed = WetLockDials;
                UnityEngine.Shader.SetGlobalVector(IdWetLock, WetLockDials);
            }
            // Rain sizes follow part 0's radius: at 0.5 they are 0.06 and 0.1; at 0.05 the floors
            // 0.01 and 0.03 take over.
            float bd = Mathf.Max(0.01f, 0.12f * RadiusM(0));
            float ba = Mathf.Max(0.03f, 0.2f * RadiusM(0));
            for (int i = 0; i < _coatR.Count; i++)
            {
                var r = _coatR[i];
                if (r == null) continue;
                // Reading the block first keeps other properties already set on the renderer.
                r.GetPropertyBlock(_mpb);
                // The total adds one entry for rain on top of the wet and stain entries.
                _mpb.SetFloat(IdCoatN, nw + ns + (rain > 0f ? 1 : 0));
                _mpb.SetFloat(IdWetCount, nw);
                _mpb.SetFloat(IdStainCount, ns);
                _mpb.SetVector(IdCoatRain, new Vector4(rain, bd, ba, _drip));
                _mpb.SetVector(IdCoatLook, new Vector4(
                    Mathf.Clamp(WetLook, 0f, 2f), Mathf.Clamp01(WetShine), WetLocks ? 1f : 0f, 0f));
                // With all counts zero the arrays are not sent again and stay as last written.
                if (nw > 0 || ns > 0 || rain > 0f)
                {
                    _mpb.SetVectorArray(IdWetA, _cwA);
                    _mpb.SetVectorArray(IdWetB, _cwB);
                    _mpb.SetVectorArray(IdWetP, _cwP);
                    _mpb.SetVectorArray(IdStains, _csS);
                    _mpb.SetVectorArray(IdStainK, _csK);
                    _mpb.SetVectorArray(IdStainN, _csN);
                }
                r.SetPropertyBlock(_mpb);
            }
        }

        /// <summary>
        /// Only segments with a transform are listed, while DrawnCount counts every segment.
        /// </summary>
        public void DrawnSegments(List<SwingBodyWorld.Drawn> into)
        {
            into.Clear();
            for (int i = 0; i < _segs.Count; i++)
            {
                var s = _segs[i];
                if (s.t == null) continue;
                into.Add(new SwingBodyWorld.Drawn { t = s.t, a = s.a, b = s.b, trunk = s.trunk });
            }
        }

        public int DrawnCount { get { return _segs.Count; } }

        /// <summary>
        /// The skeleton is built from plan on first use and cached.
        /// </summary>
        SwingSkeleton.Bone[] Skel { get { return _skel ?? (_skel = SwingSkeleton.Of(plan)); } }
        bool HasBone(int k) { return Skel[k].kind != SwingSkeleton.None; }

        /// <summary>
        /// Returns the nearest hole that s falls inside, looking only at holes on part, its parent
        /// or one of its children; -1 when none qualifies.
        /// </summary>
        int OpenAt(Vector3 s, int part)
        {
            int best = -1;
            float bestd = float.MaxValue;
            for (int i = 0; i < _holes.Count; i++)
            {
                var h = _holes[i];
                if (h.t == null) continue;
                if (h.k != part && plan.Parent[h.k] != part && plan.Parent[part] != h.k) continue;
                var c = h.t.TransformPoint(h.local);
                if (!SwingGore.IntoWound(s, c, h.r)) continue;
                float d = (s - c).sqrMagnitude;
                if (d < bestd) { bestd = d; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Ignores parts and wound size and returns the hole whose centre is nearest, or -1 when no
        /// hole has a transform.
        /// </summary>
        int NearestHole(Vector3 s)
        {
            int best = -1;
            float bestd = float.MaxValue;
            for (int i = 0; i < _holes.Count; i++)
            {
                var h = _holes[i];
                if (h.t == null) continue;
                float d = (s - h.t.TransformPoint(h.local)).sqrMagnitude;
                if (d < bestd) { bestd = d; best = i; }
            }
            return best;
        }

        void Opened(int w, int part, float f, bool fresh, PathOut path)
        {
            // A repeat hit widens the wound first; a fresh one keeps the radius it was made with.
            if (!fresh) Widen(w, part, f);
            var h = _holes[w];
            h.rounds++;
            float rr = Mathf.Max(0.01f, RadiusM(part));
            if (path.any)
            {
                // Depth only grows and stays between the hole radius and twice the part radius,
                // e.g. part 0.1, hole 0.05, path 0.3 gives 0.2.
                h.deep = Mathf.Clamp(Mathf.Max(h.deep, path.into + path.length), h.r, Mathf.Max(h.r, rr * 2f));
                // A part whose voxels pass clean through is marked full bone; otherwise each bone
                // hit adds 0.35, capped at 0.85.
                if (_vox != null && _vox[part] != null && _vox[part].through) h.bone = 1f;
                else if (path.bone) h.bone = Mathf.Min(0.85f, h.bone + 0.35f);
            }
            // The changed copy is written back to the list.
            _holes[w] = h;
        }

        void Widen(int w, int part, float f)
        {
            var h = _holes[w];
            float rr = Mathf.Max(0.01f, RadiusM(part));
            float add = SwingGore.WoundRadius(f, rr);
            // Growth adds in quadrature and is capped: part 0.1, hole 0.04, add 0.1 gives floor
            // 0.09 and √(0.0016+0.002)=0.06. A hole already at 0.9 of the part radius or 0.22 does
            // not grow.
            float floor = Mathf.Max(h.r, Mathf.Min(rr * 0.9f, 0.22f));
            if (h.r < floor) h.r = Mathf.Min(floor, Mathf.Sqrt(h.r * h.r + 0.2f * add * add));
            _holes[w] = h;
        }

        void SliceClean()
        {
            // Splits are undone newest first, so each one restores the state the next older split
            // left.
            for (int i = _splits.Count - 1; i >= 0; i--) SwingBodySlice.Unsplit(_splits[i]);
            _splits.Clear();
            for (int i = 0; i < _sliceMade.Count; i++)
                if (_sliceMade[i] != null && _sliceMade[i].GetComponent<Rigidbody>() == null
                    && _sliceMade[i].GetComponentInParent<Rigidbody>() == null)
                    UnityEngine.Object.Destroy(_sliceMade[i]);   // a brand-new empty piece doesn't outlive the wrap
            _sliceMade.Clear();
            if (_slicePl != null)
                for (int i = 0; i < _slicePl.Length; i++) _slicePl[i] = Vector4.zero;
        }

        internal bool SlicePlane(int k, out Plane p, out bool kFront)
        {
            p = default(Plane); kFront = false;
            if (_slicePl == null || k < 0 || k >= _slicePl.Length) return false;
            var v = _slicePl[k];
            // A zero normal means part k has no plane.
            if (v.x == 0f && v.y == 0f && v.z == 0f) return false;
            p = new Plane(new Vector3(v.x, v.y, v.z), v.w);
            kFront = _sliceKF[k];
            return true;
        }

        public bool SliceBy(SwingBodySlice.Blade blade, Vector3 way)
        {
            if (!SwingBodySlice.On || !blade.ok || Gone || !IsThere) return false;
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            var pts = Nodes;
            int hits = 0;
            var cuts = new List<int>(4);
            var us = new List<float>(4);
            // Scans each child part's edge to its parent, stopping at four cuts; cut edges and
            // edges touching a gone part are skipped, and trunk-to-trunk edges are skipped unless
            // Trunks is on.
            for (int k = 1; k < plan.Count && cuts.Count < 4; k++)
            {
                int p = plan.Parent[k];
                if (p < 0 || _edgeCut[k] || _goneK[k] || _goneK[p]) continue;
                if (plan.Parts[k] == SwingBodyPlan.Part.Trunk && plan.Parts[p] == SwingBodyPlan.Part.Trunk
                    && !SwingBodySlice.Trunks) continue;
                // The margin is 0.03, and u tells where along parent→child the blade crosses.
                if (blade.Crosses(pts[p], pts[k], 0.03f, out _, out float u))
                {
                    cuts.Add(k);
                    us.Add(u);
                }
            }
            if (cuts.Count > 0)
            {
                // A living body is killed before anything is cut.
                if (!_limp)
                {
                    life = 0f; LastHitByHim = true;
                    Die(way.normalized * 0.8f, true, way);
                }
                // This is checked again because Die may leave the body not limp, and then nothing
                // is cut.
                if (_limp)
                {
                    var did = new List<int>(cuts.Count);
                    var side = new List<bool>(cuts.Count);
                    // Only edges Prepare accepted go on to Cut and Finish, each with the side its
                    // child node was on.
                    for (int i = 0; i < cuts.Count; i++)
                        if (Prepare(cuts[i], us[i], blade, out bool kf))
                        { did.Add(cuts[i]); side.Add(kf); }
                    var saved = Skin;
                    for (int i = 0; i < did.Count; i++)
                    {
                        Skin = i == did.Count - 1 ? saved : null;   // hand the skinned renderers over once
                        Cut(did[i]);
                    }
                    Skin = saved;
                    // Finish runs after all the cuts so kicks and sears act on the pieces as
                    // finally split.
                    for (int i = 0; i < did.Count; i++) Finish(did[i], side[i], blade);
                    hits += did.Count;
                }
            }
            // With no skinned renderers and no edge crossed, a blade passing near a part still
            // slices its meshes.
            if (Skin == null && hits == 0 && Near(blade)) hits += Slivers(blade, way);
            if (hits == 0) return false;
            SwingBodySlice.Took(t0);
            Debug.Log("[SWING] laser · sliced " + what + ": " + hits + " cut(s) in "
                + SwingBodySlice.LastMs.ToString("0.0") + " ms");
            return true;
        }

        bool Prepare(int k, float u, SwingBodySlice.Blade blade, out bool kf)
        {
            kf = false;
            // Fails for the root part, an index out of range, an edge already cut, or a gone part.
            if (Gone || k <= 0 || k >= plan.Count || _edgeCut[k] || _goneK[k]) return false;
            int p = plan.Parent[k];
            var pts = Nodes;
            // kf records whether the child node lies on the front of the blade.
            kf = blade.Side(pts[k]) > 0f;
            if (_slicePl == null)
            {
                _slicePl = new Vector4[plan.Count];
                _sliceKF = new bool[plan.Count];
            }
            if (_cutU == null) { _cutU = new float[plan.Count]; for (int i = 0; i < _cutU.Length; i++) _cutU[i] = -1f; }
            // Stored as the normal with −n·eye, the plane through the blade's eye point.
            _slicePl[k] = new Vector4(blade.n.x, blade.n.y, blade.n.z, -Vector3.Dot(blade.n, blade.eye));
            _sliceKF[k] = kf;
            // Keeps the cut point at least SoakReach from the parent end and 0.02 from the child
            // end.
            _cutU[k] = Mathf.Clamp(u, SoakReach, 1f - 0.02f);
            if (root != null) SwingReplay.Touch(root);
            var edge = new List<Vector3>(64);
            // Two seed points, the cut point on the bone and one 1 cm above it, start the edge;
            // Finish drops them once mesh edge points follow.
            edge.Add(Vector3.Lerp(pts[p], pts[k], u));
            edge.Add(Vector3.Lerp(pts[p], pts[k], u) + Vector3.up * 0.01f);
            _searOf[k] = edge;
            var plane = blade.Plane;
            int segs = _segs.Count;
            _jobs.Clear();
            _jobFront.Clear();
            for (int i = 0; i < segs; i++)
            {
                var s = _segs[i];
                if (s.t == null) continue;
                // Only segments touching the parent or the child of this cut are split.
                if (s.a != p && s.a != k && s.b != p && s.b != k) continue;
                // For a segment in the child's subtree the kept half is the child's side;
                // otherwise it is the other side.
                bool under = Under(s.a, k);
                Riding(s.t);
                for (int m = 0; m < _mrs.Count; m++)
                {
                    var r = _mrs[m];
                    var mf = r.GetComponent<MeshFilter>();
                    if (mf == null || mf.sharedMesh == null) continue;
                    if (!blade.Cuts(r.transform, mf.sharedMesh.bounds, out _)) continue;
                    bool kept = under ? kf : !kf;
                    int who = under ? p : k;
                    int twin = Toward(who, k, p);
                    // Each cut half goes under a new holder sharing the segment's parent and pose.
                    var dump = new GameObject(r.name + " (sliced)~nomerge").transform;
                    dump.SetParent(s.t.parent, false);
                    dump.SetPositionAndRotation(s.t.position, s.t.rotation);
                    var halves = SwingBodySlice.Split(r, plane, kept, dump);
                    if (halves == null) { UnityEngine.Object.Destroy(dump.gameObject); continue; }
                    _splits.Add(halves);
                    _sliceMade.Add(dump.gameObject);
                    _jobs.Add(halves);
                    _jobFront.Add(kept);
                    AddDrawn(halves.other.GetComponent<MeshRenderer>());
                    SwingReplay.Adopt(dump.gameObject);
                    edge.AddRange(halves.edge);
                    // When the cut-off side is a lone child part with no joined neighbour, its
                    // half is thrown loose at once and the holder destroyed; otherwise the holder
                    // follows the nearest still-joined part.
                    if (twin < 0 && PieceSize(who, k) <= 1 && who == k)
                    {
                        var y = halves.other;
                        halves.other = null;
                        // _looseOf keeps the thrown half so it still gets a cap face below.
                        _looseOf[halves] = y.transform;
                        SwingBodySlice.Loose(y, Vector3.zero, ((kf ? blade.n : -blade.n) * 1.2f) + Vector3.up, root);
                        UnityEngine.Object.Destroy(dump.gameObject);
                    }
                    else Drive(dump, who, twin, twin < 0);
                }
            }
            // The under flags are worked out for all jobs together once every split exists.
            var under2 = SwingBodySlice.Under(_jobs);
            for (int i = 0; i < _jobs.Count; i++)
            {
                var h = _jobs[i];
                var F = _jobFront[i];
                _flUnder = under2[i];
                // Both halves get cap faces with opposite normals, each facing out of its own half
                // toward the cut.
                SliceFace(h.kept.transform, h.edge, h.edgeN, F ? -blade.n : blade.n, p, k);
                Transform loose = h.other != null ? h.other.transform : _looseOf.TryGetValue(h, out var y) ? y : null;
                if (loose != null)
                    SliceFace(loose, h.edge, h.edgeN, F ? blade.n : -blade.n, p, k);
                // Reset so SliceFace calls made elsewhere start without the flag.
                _flUnder = false;
            }
            _jobs.Clear();
            _jobFront.Clear();
            _looseOf.Clear();
            return true;
        }

        void Finish(int k, bool kf, SwingBodySlice.Blade blade)
        {
            int p = plan.Parent[k];
            // The kick scales with body size: size 2 gives 1.4 along the side normal, size 1 or
            // less gives 1.8, plus 0.7 up.
            Vector3 kick = (kf ? blade.n : -blade.n) * (1f + 0.8f * Mathf.Clamp01(1f / size)) + Vector3.up * 0.7f;
            int part = _piece[k];
            if (_rag != null)
                for (int i = 0; i < plan.Count; i++)
                    if (_piece[i] == part) _rag.N[i].prev -= kick * U * _rag.h;
            // Bleeding runs for 0.6 s, the first spurt 0.25 s from now.
            _bleed.Add(new Bleed { k = k, until = Time.time + 0.6f, next = Time.time + 0.25f });
            _asleep = false;
            _still = 0f;
            if (_searOf.TryGetValue(k, out var edge))
            {
                // The two seed points are dropped only when mesh edge points were added after
                // them.
                if (edge.Count > 2) edge.RemoveRange(0, 2);
                // The sear spans the parent's transform (part 0 when p is negative) and the cut
                // part's, sized by body size clamped to 0.2..LightCap.
                SwingBodySlice.Sear(edge, blade.n, PartTransform(Mathf.Max(0, p)), PartTransform(k),
                    Mathf.Clamp(size, 0.2f, LightCap));
                if (plan.feathers) Plumage(edge, blade.n);
                _searOf.Remove(k);
            }
            Debug.Log("[SWING] animal gore · " + what + ": its " + plan.Names[k] + " cut off by the beam");
        }

        /// <summary>True when the blade passes within reach of any part that is still there.</summary>
        bool Near(SwingBodySlice.Blade blade)
        {
            var pts = Nodes;
            for (int k = 0; k < plan.Count; k++)
            {
                if (_goneK[k]) continue;
                float side = blade.Side(pts[k]);
                float skimReach = RadiusM(k) + SoakReach;
                // A node counts when it lies within its radius plus SoakReach of the blade plane
                // and its foot on that plane is within the blade's reach.
                if (Mathf.Abs(side) < skimReach && blade.Reaches(pts[k] - blade.n * side, 0.03f)) return true;
            }
            return false;
        }

        /// <summary>j is k or below it in the current plan? Guarded against bad links so it can stop.</summary>
        bool Under(int j, int k)
        {
            // The 64-step guard ends the walk if parent links form a loop.
            for (int guard = 0; guard < 64 && j >= 0; guard++)
            {
                if (j == k) return true;
                // A cut edge breaks the chain, so parts below a cut no longer count as under
                // anything above it; k itself still matches first.
                if (_edgeCut[j]) return false;
                j = plan.Parent[j];
            }
            return false;
        }

        /// <summary>A part still joined to a: a child of k when a is k, otherwise a's parent or
        /// another of its children; -1 when there is none.</summary>
        int Toward(int a, int k, int p)
        {
            if (a == k)
            {
                for (int i = 0; i < plan.Count; i++)
                    if (plan.Parent[i] == k && !_edgeCut[i] && !_goneK[i]) return i;
                return -1;
            }
            int up = plan.Parent[a];
            // The parent counts only while a's own edge is uncut and the parent is not gone.
            if (up >= 0 && !_edgeCut[a] && !_goneK[up]) return up;
            for (int i = 0; i < plan.Count; i++)
                if (plan.Parent[i] == a && i != k && !_edgeCut[i] && !_goneK[i]) return i;
            return -1;
        }

        int PieceSize(int a, int k)
        {
            int n = 0;
            // Counts a and every part still joined below it.
            for (int i = 0; i < plan.Count; i++) if (Under(i, a)) n++;
            return n;
        }

        /// <summary>The cut part's own meshes only, never a child's sub model.</summary>
        void Riding(Transform t)
        {
            _mrs.Clear();
            foreach (var r in t.GetComponentsInChildren<MeshRenderer>())
            {
                if (!r.enabled || r.GetComponent<SwingAnatomySection.FleshFace>() != null) continue;
                if (r.GetComponent<SwingPlaneCut.SkipCut>() != null) continue;
                bool mine = false;
                // A renderer belongs to another segment if any transform from it up to, not
                // including, t is a segment transform; a renderer directly on t always counts.
                for (var x = r.transform; x != null && x != t && !mine; x = x.parent)
                    for (int j = 0; j < _segs.Count; j++)
                        if (_segs[j].t == x) { mine = true; break; }
                if (!mine) _mrs.Add(r);
            }
        }

        int Slivers(SwingBodySlice.Blade blade, Vector3 way)
        {
            int n = 0;
            var plane = blade.Plane;
            var pts = Nodes;
            int segs = _segs.Count;
            _sear.Clear();
            // Stops after four sliced meshes.
            for (int k = 0; k < segs && n < 4; k++)
            {
                var s = _segs[k];
                if (s.t == null || s.a < 0 || s.a >= plan.Count || _goneK[s.a]) continue;
                if (plan.Parts[s.a] == SwingBodyPlan.Part.Trunk && !SwingBodySlice.Trunks) continue;
                Riding(s.t);
                for (int m = 0; m < _mrs.Count && n < 4; m++)
                {
                    var r = _mrs[m];
                    var mf = r.GetComponent<MeshFilter>();
                    if (mf == null || mf.sharedMesh == null) continue;
                    if (!blade.Cuts(r.transform, mf.sharedMesh.bounds, out _)) continue;
                    // Here a node exactly on the plane counts as front, while Prepare needs a
                    // positive side.
                    bool kf = blade.Side(pts[s.a]) >= 0f;
                    if (!_limp)
                    {
                        var part = plan.Parts[s.a];
                        // Cutting a living body's trunk, neck or head kills it; if Die leaves it
                        // not limp, slicing stops with the count so far.
                        if (part == SwingBodyPlan.Part.Trunk || part == SwingBodyPlan.Part.Neck || part == SwingBodyPlan.Part.Head)
                        {
                            life = 0f; LastHitByHim = true;
                            Die(way.normalized * 0.8f, true, way);
                            if (!_limp) return n;
                        }
                    }
                    // The pieces go under the renderer's parent, or the renderer itself when it
                    // has none.
                    var halves = SwingBodySlice.Split(r, plane, kf,
                        r.transform.parent != null ? r.transform.parent : r.transform);
                    if (halves == null) continue;
                    _splits.Add(halves);
                    // The cap faces are tied to the segment's end part b (a when b is negative)
                    // and that part's parent, itself at the root.
                    int a = s.b >= 0 ? s.b : s.a;
                    SliceFace(r.transform, halves.edge, halves.edgeN, kf ? -blade.n : blade.n,
                        plan.Parent[a] >= 0 ? plan.Parent[a] : a, a);
                    SliceFace(halves.other.transform, halves.edge, halves.edgeN, kf ? blade.n : -blade.n,
                        plan.Parent[a] >= 0 ? plan.Parent[a] : a, a);
                    var y = halves.other;
                    halves.other = null;
                    // The severed half is thrown away from the kept side at 1.1, plus 0.6 up.
                    SwingBodySlice.Loose(y, Vector3.zero, (kf ? -blade.n : blade.n) * 1.1f + Vector3.up * 0.6f, root);
                    // Edges from all the slivers are gathered and seared in one call after the
                    // loop.
                    _sear.AddRange(halves.edge);
                    n++;
                }
            }
            if (n > 0)
            {
                SwingBodySlice.Sear(_sear, blade.n, root, null, Mathf.Clamp(size, 0.2f, LightCap));
                if (plan.feathers) Plumage(_sear, blade.n);
                _sear.Clear();
                _asleep = false;
                _still = 0f;
            }
            return n;
        }

        /// <summary>Feather puffs thrown off both sides of the cut, with burning flakes at its middle.</summary>
        void Plumage(List<Vector3> edge, Vector3 n)
        {
            if (edge == null || edge.Count == 0) return;
            var mid = SwingBodySlice.Middle(edge);
            // At size 1 this throws six feathers each way and five flakes; flakes never drop below
            // two.
            float sc = Mathf.Clamp(size, 0.4f, 2f);
            SwingFx.Feathers(mid, n + Vector3.up * 0.5f, 3f + 3f * sc, coat, sc);
            SwingFx.Feathers(mid, -n + Vector3.up * 0.5f, 3f + 3f * sc, coat, sc);
            SwingBreakable.Flakes(mid, Vector3.up * 0.4f,
                Mathf.Max(2, Mathf.RoundToInt(5f * sc)), coat, CellMost);
        }
    }
}
