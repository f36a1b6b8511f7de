/*
 * Runs an "active" ragdoll that plays the animated pose under physics, then draws the body's
 * segments from the simulated joints. BeginActive captures the animated nodes into a
 * SwingRigRagdoll, swaps the node weights for spec masses, seeds velocities and hands the rig to
 * its brain. Each ActiveTick reads the animation again, records the segment transforms, feeds the
 * brain a local pose, eases the constraint lengths, sub-steps the rig and calls Draw. Draw blends
 * each segment from its animated pose toward the ragdoll pose by the weight w. Finish restores the
 * weights, and ActiveGiveBack puts recorded local transforms back on every body in the static
 * active list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace Swing.UnityPort
{
    public sealed partial class SwingGoreBody
    {
        /// <summary>
        /// _act holds the per-activation state and is null whenever the body is not active;
        /// _actives is shared by every instance and lists the bodies with live state.
        /// </summary>
        private ActState _act; private static readonly List<SwingGoreBody> _actives = new List<SwingGoreBody>();
        /// <summary>
        /// One driver component shared by all bodies, looked up or created on the first successful
        /// BeginActive.
        /// </summary>
        private static SwingActiveRagdollDriver _actDriver;
        public bool Active { get { return _act != null; } }
        /// <summary>
        /// Reports Done when there is no active state or no ragdoll, so callers can poll it without
        /// checking Active first.
        /// </summary>
        public SwingRagdollBrain.ActivePhase ActivePhase
        { get { return _act == null || _rag == null ? SwingRagdollBrain.ActivePhase.Done : _rag.Brain.APhase; } }
        public SwingRagdollBrain ActiveBrain { get { return _act == null || _rag == null ? null : _rag.Brain; } }
        public float ActiveDrawn { get { return _act == null ? 0f : _act.w; } }
        public bool ActiveEnding { get { return _act != null && _act.ending; } }
        /// <summary>
        /// Returns false, changing nothing but possibly creating the ragdoll, when the spec is
        /// null, the body is gone, dead, limp, cut or carried, has no node reader, already runs
        /// active, or its root is inactive in the hierarchy.
        /// </summary>
        public bool BeginActive(SwingRagdollBrain.ActiveSpec spec, float L, float g, Vector3 vel, Vector3 spin, float knock)
        {
            if (spec == null || Gone || Dead || _limp || _act != null || ReadNodes == null || _anyCut || Carried)
            { return false; }
            if (root != null && !root.gameObject.activeInHierarchy) { return false; }
            if (_rag == null)
            {
                _rag = new SwingRigRagdoll(plan);
                // Ground queries convert ragdoll units to metres for GroundAt, scale the height
                // back by U and add the probe radius r.
                if (GroundAt != null) { _rag.Ground = (p, r) => GroundAt(p / U) * U + r; }
                _rag.Brain.PlanGround = _rag.Ground;
            }
            int n = plan.Count;
            var A = new ActState { spec = spec,
                L = Mathf.Max(0.2f, L), g = Mathf.Max(1f, g),
                anim = new Vector3[n], local = new Vector3[n],
                ragM = new Vector3[n], wPlan = new float[n],
                segP = new Vector3[_segs.Count], segLP = new Vector3[_segs.Count], drawnP = new Vector3[_segs.Count],
                segQ = new Quaternion[_segs.Count], segLQ = new Quaternion[_segs.Count], drawnQ = new Quaternion[_segs.Count],
                segD = new Quaternion[_segs.Count], haveD = new bool[_segs.Count] };
            // Fade-out time scales with the pendulum time sqrt(L/g), e.g. outFor 0.5, L 1, g 9.81
            // gives 0.5 * 0.319 + 0.08 ≈ 0.24 s.
            A.outFor = Mathf.Max(0.05f, spec.outFor) * Mathf.Sqrt(A.L / A.g) + 0.08f;
            ReadNodes(A.anim);
            // A non-finite animated node aborts before any active state is committed.
            for (int u = 0; u < n; u++) { if (!Finite(A.anim[u])) { return false; } }
            // Reuses _cap when it is long enough, otherwise uses a temporary array that is not
            // kept.
            var cap = _cap.Length >= n ? _cap : new Vector3[n];
            for (int u = 0; u < n; u++) { cap[u] = A.anim[u] * U; }
            _rag.Capture(cap);
            _rag.NoCity = frame != null;
            var slot = new float[n];
            SwingRagdollBrain.ActiveMasses(plan, spec, slot);
            // The plan's weights are saved in wPlan so Finish can put them back after the spec
            // masses replace them.
            for (int u = 0; u < n; u++) { A.wPlan[u] = _rag.N[u].w; _rag.N[u].w = slot[u]; }
            float wSum = 0f; Vector3 wMean = Vector3.zero;
            // Each weight is treated as an inverse mass, so 1/w is the mass; e.g. weights 0.5 and
            // 1 give masses 2 and 1, putting the mean two thirds of the way toward the first node.
            // The 1e-4 floor stops a zero weight dividing by zero.
            for (int u = 0; u < n; u++) { float iw = 1f / Mathf.Max(1e-4f, slot[u]); wSum += iw; wMean += cap[u] * iw; }
            wMean /= Mathf.Max(1e-4f, wSum);
            // The step is fixed at 1/240 s here because the velocity seed below is encoded against
            // it.
            _rag.h = 1f / 240f;
            for (int u = 0; u < n; u++)
            {
                // Rigid-body velocity at the node, linear plus spin crossed with the offset from
                // the mass centre in metres, then scaled to ragdoll units.
                Vector3 cv = (vel + Vector3.Cross(spin, (cap[u] - wMean) / U)) * U;
                // The rig stores velocity implicitly as pos minus prev, so setting prev one step
                // back gives each node the velocity cv.
                _rag.N[u].prev = _rag.N[u].pos - cv * (1f / 240f);
            }
            _rag.Brain.BeginActive(_rag, plan, spec, A.L, A.g, knock);
            // Clears sleep and stillness and sets the blend timer to -1 so the new activation
            // starts fresh.
            _act = A; _asleep = false; _still = 0f; _blendT = -1f;
            if (!_actives.Contains(this)) { _actives.Add(this); }
            if (_actDriver == null)
            {
                // An existing driver in the scene is reused; otherwise a hidden GameObject that
                // survives scene loads carries a new one.
                _actDriver = Object.FindFirstObjectByType<SwingActiveRagdollDriver>();
                if (_actDriver == null)
                {
                    var dgo = new GameObject("~SwingActiveRagdoll") { hideFlags = HideFlags.HideAndDontSave };
                    Object.DontDestroyOnLoad(dgo);
                    _actDriver = dgo.AddComponent<SwingActiveRagdollDriver>();
                }
            }
            if (root != null) { SwingReplay.Touch(root); }
            return true;
        }
        /// <summary>
        /// Same start with no spin and no knock, then the brain is switched to controlled mode;
        /// fails exactly when BeginActive fails.
        /// </summary>
        public bool BeginControlled(SwingRagdollBrain.ActiveSpec spec, float L, float g, Vector3 vel)
        {
            if (!BeginActive(spec, L, g, vel, Vector3.zero, 0f)) { return false; }
            _rag.Brain.activeControlled = true;
            return true;
        }
        /// <summary>
        /// These forwarders do nothing while inactive; world positions and velocities are scaled by
        /// U into ragdoll units before reaching the brain.
        /// </summary>
        public void ActiveRelease() { if (_act != null && _rag != null) { _rag.Brain.ActiveRelease(); } }
        public void ActivePin(int k, Vector3 world, bool on)
        { if (_act != null && _rag != null) { _rag.Brain.ActivePin(k, world * U, on); } }
        public void ActiveGain(int k, float mul, bool chain)
        { if (_act != null && _rag != null) { _rag.Brain.ActiveGain(k, mul, chain); } }
        public void SetStrength(int k, float kp, float kd, float blend, bool chain = true)
        { if (_act != null && _rag != null) { _rag.Brain.SetStrength(k, kp, kd, blend, chain); } }
        /// <summary>
        /// Copies the local metre positions into a fresh array in ragdoll units so the caller's
        /// array is untouched; a null array passes through as null.
        /// </summary>
        public void ActiveOverride(Vector3[] localMetres, int k, float weight, float blend, bool chain = true)
        {
            if (_act == null || _rag == null) { return; }
            Vector3[] lc = null;
            if (localMetres != null)
            {
                lc = new Vector3[localMetres.Length];
                for (int i = 0; i < lc.Length; i++) { lc[i] = localMetres[i] * U; }
            }
            _rag.Brain.ActiveOverride(lc, k, weight, blend, chain);
        }
        public Vector3 ActiveMotorForce(int k)
        { return _act == null || _rag == null ? Vector3.zero : _rag.Brain.AMotorForce(k); }
        public Vector3 ActiveTorque(int k)
        { return _act == null || _rag == null ? Vector3.zero : _rag.Brain.ATorque(_rag, k); }
        /// <summary>
        /// Works whenever a ragdoll exists, even when not active, and returns the joint in metres;
        /// an out-of-range index gives zero.
        /// </summary>
        public Vector3 ActiveJoint(int k)
        { return _rag == null || k < 0 || k >= _rag.N.Length ? Vector3.zero : _rag.N[k].pos / U; }
        public void ActiveFollow(Vector3 world, Vector3 vel, float rate)
        { if (_act != null && _rag != null) { _rag.Brain.ActiveFollow(world * U, vel * U, rate); } }
        /// <summary>
        /// Stored in metres and clamped to be non-negative; the tick converts it to ragdoll units.
        /// </summary>
        public void ActiveStand(float metres) { if (_act != null) { _act.stand = Mathf.Max(0f, metres); } }
        /// <summary>
        /// Applies a velocity change by moving prev back along v: subtracting v*U*f*h from prev
        /// adds v*U*f to the implicit velocity, with f from 0.8 far from the hit to 1.15 near it.
        /// </summary>
        public void ActiveBlow(Vector3 v, Vector3 at, float knock)
        {
            if (_act == null || _rag == null) { return; }
            float bh = _rag.h > 0f ? _rag.h : 1f / 240f;
            Vector3 atM = at * U;
            Vector3 root = _rag.N[0].pos;
            for (int k = 0; k < _rag.N.Length; k++)
            {
                var nd = _rag.N[k];
                // A node at the hit point gives 1.2, clamped to 1, so f is 1.15; a node at the
                // full reference distance gives 0.2, so f ≈ 0.87. The divisor is at least 1.
                float near = Mathf.Clamp01(1.2f - Vector3.Distance(nd.pos, atM) / Mathf.Max(1f, Vector3.Distance(root, atM) + plan.R[0] * 2f));
                nd.prev -= v * U * Mathf.Lerp(0.8f, 1.15f, near) * bh;
            }
            _rag.Brain.ActiveKnock(knock);
            // A blow during the fade cancels it and lifts the blend weight to at least 0.5 so the
            // body stays visibly physical.
            if (_act.ending) { _act.ending = false; _act.w = Mathf.Max(_act.w, 0.5f); }
        }
        /// <summary>
        /// With now false only the ending flag is set and the tick fades out; with now true the
        /// recorded local transforms are restored first, then the state is dropped at once.
        /// </summary>
        public void EndActive(bool now)
        {
            var A = _act;
            if (A == null) { return; }
            if (!now) { A.ending = true; return; }
            if (A.rec)
            {
                for (int i = 0; i < _segs.Count && i < A.segLP.Length; i++)
                {
                    var t2 = _segs[i].t;
                    if (t2 != null) { t2.localPosition = A.segLP[i]; t2.localRotation = A.segLQ[i]; }
                }
            }
            Finish();
        }
        /// <summary>
        /// Undoes BeginActive's weight swap, tells the brain, and removes the body from the active
        /// list; calling it twice is harmless because _act is cleared.
        /// </summary>
        private void Finish()
        {
            var A = _act;
            if (A == null) { return; }
            if (_rag != null)
            {
                for (int i = 0; i < _rag.N.Length && i < A.wPlan.Length; i++) { _rag.N[i].w = A.wPlan[i]; }
                _rag.Brain.EndActive();
            }
            _act = null; _actives.Remove(this);
            if (root != null) { SwingReplay.Touch(root); }
        }
        /// <summary>
        /// Leaves each segment at its last drawn pose, ends the active state, and switches the body
        /// to limp with every segment held and OnLimp raised.
        /// </summary>
        private void ActiveHandOver()
        {
            var A = _act;
            if (A == null) { return; }
            if (A.drawn)
            {
                for (int i = 0; i < _segs.Count && i < A.drawnP.Length; i++)
                {
                    var t2 = _segs[i].t;
                    if (t2 != null) { t2.SetPositionAndRotation(A.drawnP[i], A.drawnQ[i]); }
                }
            }
            Finish();
            if (_rag == null) { return; }
            // Keeps the rig step at least 1/240 s for the limp simulation that follows.
            _rag.h = Mathf.Max(_rag.h, 1f / 240f);
            _limp = true;
            for (int i = 0; i < _segs.Count; i++) { if (_segs[i].t != null) { Hold(_segs[i]); } }
            if (OnLimp != null) { OnLimp(this, true); }
        }
        /// <summary>
        /// Wraps the tick body to time it in milliseconds with Stopwatch ticks.
        /// </summary>
        private void ActiveTick(float dt)
        {
            long t0 = Stopwatch.GetTimestamp();
            ActiveTickBody(dt);
            ActiveMs = (float)((Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency);
        }
        /// <summary>
        /// Mass-weighted centre of the animated pose in metres, updated each stepped tick.
        /// </summary>
        public Vector3 ActivePoseMiddle { get; private set; }
        public float ActiveMs { get; private set; }
        private void ActiveTickBody(float dt)
        {
            var A = _act;
            if (SwingReplay.Replaying) { return; }
            if (root != null && !root.gameObject.activeInHierarchy) { return; }
            // Runs at most once per frame even if called several times.
            if (A.frame == Time.frameCount) { return; }
            A.frame = Time.frameCount;
            int n = plan.Count;
            ReadNodes(A.anim);
            for (int u = 0; u < n; u++) { if (!Finite(A.anim[u])) { EndActive(true); return; } }
            int S = _segs.Count;
            // Grows the per-segment arrays if segments were added after activation; Array.Resize
            // keeps the existing entries.
            if (A.segP.Length < S)
            {
                System.Array.Resize(ref A.segP, S); System.Array.Resize(ref A.segQ, S);
                System.Array.Resize(ref A.segLP, S); System.Array.Resize(ref A.segLQ, S);
                System.Array.Resize(ref A.drawnP, S); System.Array.Resize(ref A.drawnQ, S);
                System.Array.Resize(ref A.segD, S); System.Array.Resize(ref A.haveD, S);
            }
            // Records each segment's animated world and local transform before Draw overwrites
            // them, which is what EndActive and ActiveGiveBack restore.
            for (int s = 0; s < S; s++)
            {
                var t = _segs[s].t; if (t == null) { continue; }
                t.GetPositionAndRotation(out A.segP[s], out A.segQ[s]);
                A.segLP[s] = t.localPosition; A.segLQ[s] = t.localRotation;
            }
            A.rec = true;
            // With no time to advance, only redraws from the current rig.
            if (dt <= 0f) { Draw(A); return; }
            // The local pose is each node's offset from the mass centre, rotated into the animated
            // body frame and scaled to ragdoll units.
            var inv = Quaternion.Inverse(FrameOf(A.anim));
            Vector3 cm = Vector3.zero; float wsum = 0f;
            for (int u = 0; u < n; u++)
            {
                float iw = 1f / Mathf.Max(1e-4f, _rag.N[u].w);
                cm += A.anim[u] * iw; wsum += iw;
            }
            cm /= Mathf.Max(1e-4f, wsum);
            for (int u = 0; u < n; u++) { A.local[u] = inv * (A.anim[u] - cm) * U; }
            ActivePoseMiddle = cm;
            // dt is capped at 0.1 s so a long frame cannot feed the brain or solver a huge step.
            _rag.Brain.ActivePose(A.local, A.stand * U, Mathf.Min(dt, 0.1f));
            // Exponential easing factor with time constant max(SoakReach, 0.25 sqrt(L/g)); e.g. L
            // 1, g 9.81 gives 0.080 s, and dt 1/60 gives 1 - exp(-0.209) ≈ 0.19 of the gap per
            // frame.
            float chain = 1f - Mathf.Exp(-Mathf.Min(dt, 0.1f) / Mathf.Max(SoakReach, 0.25f * Mathf.Sqrt(A.L / A.g)));
            var C = _rag.C;
            // Constraint rest lengths drift toward the animated joint distances; constraints
            // touching nodes beyond the plan, or with a near-zero target, are left alone.
            for (int bi = 0; bi < C.Length; bi++)
            {
                int u = C[bi].a, v = C[bi].b;
                if (u >= n || v >= n) { continue; }
                float target = Vector3.Distance(A.local[u], A.local[v]);
                if (target <= 1e-3f) { continue; }
                C[bi].len = Mathf.Lerp(C[bi].len, target, chain);
            }
            float slice = Mathf.Min(dt, 0.1f);
            // Sub-steps near 240 Hz: dt 1/60 gives ceil(3.999) = 4 steps, dt 0.1 gives 24. The
            // small epsilon stops float error adding a step at exact multiples.
            int steps = Mathf.Clamp(Mathf.CeilToInt(slice * 240f - 1e-3f), 1, 24);
            for (int i = 0; i < steps; i++) { _rag.Step(slice / steps); }
            // A non-finite simulated joint ends the activation at once and returns the segments to
            // their recorded local pose.
            for (int u = 0; u < n; u++)
            {
                if (!Finite(_rag.N[u].pos))
                {
                    Debug.LogWarning("[SWING] active ragdoll · " + what + " lost a joint: back to its keeper");
                    EndActive(true);
                    return;
                }
            }
            // Replay touches are throttled to one every 0.4 s.
            if (root != null && Time.time >= _touchAt) { _touchAt = Time.time + 0.4f; SwingReplay.Touch(root); }
            // When the brain reports Done the body starts fading back to its animation.
            if (!A.ending && _rag.Brain.APhase == SwingRagdollBrain.ActivePhase.Done) { A.ending = true; }
            if (A.ending)
            {
                // w falls by slice/outFor per tick; with outFor 0.24 s and dt 1/60 that is about
                // 0.07, so the fade takes roughly 15 frames. At zero the animated pose is drawn
                // once and the state is dropped.
                A.w -= slice / Mathf.Max(0.05f, A.outFor);
                if (A.w <= 0f) { A.w = 0f; Draw(A); Finish(); return; }
            }
            Draw(A);
        }
        /// <summary>
        /// qR turns the animated body frame into the ragdoll body frame; each segment is then
        /// rotated further so its bone from node a to node b follows the simulated bone.
        /// </summary>
        private void Draw(ActState A)
        {
            int n = plan.Count;
            for (int u = 0; u < n; u++) { A.ragM[u] = _rag.N[u].pos / U; }
            var qR = FrameOf(A.ragM) * Quaternion.Inverse(FrameOf(A.anim));
            // Smoothstep of w: 0.5 stays 0.5, 0.25 becomes 0.156, so the blend eases in and out.
            float w = A.w * A.w * (3f - 2f * A.w);
            for (int s = 0; s < _segs.Count; s++)
            {
                var sg = _segs[s]; if (sg.t == null) { continue; }
                var oa = A.anim[sg.a]; var oaM = A.ragM[sg.a];
                var q = qR;
                if (sg.b >= 0 && sg.b < n)
                {
                    Vector3 oldB = A.anim[sg.b] - oa, newB = A.ragM[sg.b] - oaM;
                    var wantB = qR * oldB;
                    if (oldB.sqrMagnitude > 1e-10f && newB.sqrMagnitude > 1e-10f)
                    {
                        // Bones more than about 127 degrees from where they should point (dot
                        // below -0.6) skip FromToRotation, which is unstable near opposite
                        // directions, and keep qR.
                        bool flip = Vector3.Dot(wantB.normalized, newB.normalized) < -0.6f;
                        var target = flip ? qR : Quaternion.FromToRotation(wantB, newB) * qR;
                        // With last frame's rotation known, it is turned by the smallest rotation
                        // that lines the bone up again, then pulled 15% toward the fresh target,
                        // which keeps the segment's twist from jumping between frames.
                        if (s < A.haveD.Length && A.haveD[s])
                        {
                            var old = A.segD[s];
                            q = Quaternion.FromToRotation(old * oldB, newB) * old;
                            if (!flip) { q = Quaternion.Slerp(q, target, 0.15f); }
                        }
                        else { q = target; }
                    }
                }
                if (s < A.segD.Length) { A.segD[s] = q; A.haveD[s] = true; }
                // The segment's animated offset from node a is carried rigidly onto the simulated
                // node a.
                var rp = oaM + q * (A.segP[s] - oa);
                var rq = q * A.segQ[s];
                // Below full weight the pose is interpolated from the recorded animated transform.
                if (w < 0.999f) { rp = Vector3.Lerp(A.segP[s], rp, w); rq = Quaternion.Slerp(A.segQ[s], rq, w); }
                sg.t.SetPositionAndRotation(rp, rq);
                // The drawn pose is kept so ActiveHandOver can leave the segments exactly where
                // they were shown.
                A.drawnP[s] = rp; A.drawnQ[s] = rq;
            }
            A.drawn = true;
        }
        /// <summary>
        /// Body frame from node positions: forward runs back to front, lateral runs latL to latR,
        /// or is up crossed with forward when both name the same node, and up is forward crossed
        /// with lateral. Degenerate vectors fall back to world axes.
        /// </summary>
        private Quaternion FrameOf(Vector3[] n)
        {
            var f = n[plan.front] - n[plan.back];
            var l = plan.latL != plan.latR ? n[plan.latR] - n[plan.latL] : Vector3.Cross(Vector3.up, f);
            if (f.sqrMagnitude < 1e-10f) { f = Vector3.forward; }
            var up = Vector3.Cross(f, l);
            if (up.sqrMagnitude < 1e-10f) { up = Vector3.up; }
            return Quaternion.LookRotation(f.normalized, up.normalized);
        }
        private static bool Finite(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
                && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
        }
        /// <summary>
        /// Walks backward so RemoveAt keeps the remaining indices valid; entries that are null,
        /// gone or without state are removed and their state cleared. Outside replay, recorded
        /// local transforms are put back on every other listed body.
        /// </summary>
        internal static void ActiveGiveBack()
        {
            for (int i = _actives.Count - 1; i >= 0; i--)
            {
                var b = _actives[i];
                if (b == null || b.Gone || b._act == null) { if (b != null && b._act != null) { b._act = null; } _actives.RemoveAt(i); continue; }
                var A = b._act;
                if (A.rec && !SwingReplay.Replaying)
                {
                    for (int k = 0; k < b._segs.Count && k < A.segLP.Length; k++)
                    {
                        var t = b._segs[k].t;
                        if (t != null) { t.localPosition = A.segLP[k]; t.localRotation = A.segLQ[k]; }
                    }
                }
            }
        }
        /// <summary>
        /// Fraction of the part not yet carved: 0 for a bad index or a gone part, 1 when it has no
        /// voxel data or an empty total; e.g. 30 carved of 120 gives 0.75.
        /// </summary>
        public float CarvedLeft(int k)
        {
            if (k < 0 || k >= plan.Count || _goneK[k]) { return 0f; }
            if (_vox == null || _vox[k] == null) { return 1f; }
            var vx = _vox[k];
            return vx.total <= 0L ? 1f : Mathf.Clamp01(1f - (float)vx.carved / vx.total);
        }
        /// <summary>
        /// Builds a cutting frame for node k: the axis runs from the parent to k, or for a root
        /// from k to halfway toward its first child, else two radii along body forward.
        /// LookRotation(up, ax) makes local Y the bone axis and local Z the chosen up.
        /// </summary>
        private void CutFrame(int k, Vector3[] n, Quaternion body, out Vector3 mid, out Quaternion q, out float len)
        {
            int p = plan.Parent[k];
            Vector3 a0, a1;
            if (p >= 0) { a0 = n[p]; a1 = n[k]; }
            else
            {
                int child = -1;
                for (int i = 0; i < plan.Count; i++) { if (plan.Parent[i] == k) { child = i; break; } }
                a0 = n[k];
                a1 = child >= 0 ? Vector3.Lerp(n[k], n[child], 0.5f) : n[k] + body * Vector3.forward * (RadiusM(k) * 2f);
            }
            var d = a1 - a0;
            len = d.magnitude;
            var ax = len > 1e-5f ? d / len : body * Vector3.forward;
            var up = body * Vector3.up;
            var part = plan.Parts[k];
            // Trunk and head parts take body down instead of up before it is made perpendicular to
            // the axis.
            if (part == SwingBodyPlan.Part.Trunk || part == SwingBodyPlan.Part.Head) { up = body * Vector3.down; }
            up -= ax * Vector3.Dot(up, ax);
            // If up is parallel to the axis, crosses with body right, then world right, as
            // fallbacks.
            if (up.sqrMagnitude < 1e-6f) { up = Vector3.Cross(ax, body * Vector3.right); }
            if (up.sqrMagnitude < 1e-6f) { up = Vector3.Cross(ax, Vector3.right); }
            up.Normalize();
            mid = (a0 + a1) * 0.5f;
            q = Quaternion.LookRotation(up, ax);
        }
        /// <summary>
        /// Radius is at least 0.004; the half-height is at least half the bone length, and for a
        /// root or head at least 0.8 of the radius, e.g. len 0.1 and rm 0.05 give max(0.05, 0.04) =
        /// 0.05.
        /// </summary>
        private void SkinOf(int k, float len, out float rm, out float hy)
        {
            rm = Mathf.Max(0.004f, _fitR[k]);
            bool end = plan.Parent[k] < 0 || plan.Parts[k] == SwingBodyPlan.Part.Head;
            hy = Mathf.Max(len * 0.5f, end ? rm * 0.8f : 0.005f);
        }

        private const float CarveReach = 250f;
        private const float CellMost = 0.025f, CellLeast = 0.006f;
        private const float BoneCost = 6f;
        private const float HoldsBy = 0.3f;
        public static bool LogPaths = false;
        private Vox[] _vox;
        private float[] _fitR;
        private const int VLungs = 1, VSpine = 2, VHeart = 3, VBrain = 4;
        private bool _lungsHis, _markOnly;
        private static readonly HashSet<string> FurShaders = new HashSet<string>
        { "Swing/Flesh", "Swing/PartPattern", "Swing/InkFlesh" };

        /// <summary>
        /// MostStains sizes the static stain buffers below, which every body reuses.
        /// </summary>
        public const int MostStains = 48, DrawnStains = 16, DrawnWet = 24;
        public const float HoleBleeds = 30f, BloodFresh = 20f, BloodDriesOver = 160f;
        public const byte SpotDrop = 0, SpotBite = 1, SpotPaw = 2;
        public static float WetLook = 0f, WetShine = 0.6f;
        public static bool WetLocks = true;
        public static Vector4 WetLockDials = new Vector4(1f, 0.85f, 0.35f, 0.15f);
        private static Vector4 _wetLockPushed = new Vector4(-1f, -1f, -1f, -1f);
        private static readonly int IdWetLock = Shader.PropertyToID("_WetLock");
        private bool _stateOn;
        private float[] _wet;
        private Vector4[] _wetLine;
        private float _rain; private bool _roofed;
        private bool _inWater;
        private float _drip;
        private bool _waterNear; private float _waterLookAt;
        private int[] _feetK; private bool[] _pawDown;
        private Vector3[] _pawLand, _pawWas;
        private float[] _pawLow;
        bool _coatShown;
        private static readonly Vector4[] _cwA = new Vector4[MostStains];
        private static readonly Vector4[] _cwB = new Vector4[MostStains];
        private static readonly Vector4[] _cwP = new Vector4[MostStains];
        private static readonly Vector4[] _csS = new Vector4[MostStains];
        private static readonly Vector4[] _csK = new Vector4[MostStains];
        private static readonly Vector4[] _csN = new Vector4[MostStains];
        private static readonly int[] _cPick = new int[MostStains];
        private static readonly float[] _cPickD = new float[MostStains];
        private static readonly int IdCoatLook = Shader.PropertyToID("_CoatLook");
        private static readonly int IdCoatN = Shader.PropertyToID("_CoatN");
        private static readonly int IdWetCount = Shader.PropertyToID("_WetCount");
        private static readonly int IdWetA = Shader.PropertyToID("_WetA"), IdWetB = Shader.PropertyToID("_WetB");
        private static readonly int IdWetP = Shader.PropertyToID("_WetP"), IdCoatRain = Shader.PropertyToID("_CoatRain");
        private static readonly int IdStainCount = Shader.PropertyToID("_StainCount");
        private static readonly int IdStains = Shader.PropertyToID("_Stains");
        private static readonly int IdStainK = Shader.PropertyToID("_StainK");
        private static readonly int IdStainN = Shader.PropertyToID("_StainN");
        private static readonly Dictionary<int, Material> _twin = new Dictionary<int, Material>();
        private static readonly Dictionary<string, Shader> _stateShader = new Dictionary<string, Shader>();
        /// <summary>
        /// Floor for the constraint easing time constant in ActiveTickBody.
        /// </summary>
        private const float SoakReach = 0.02f;
        private SwingSkeleton.Bone[] _skel;
        private Vector4[] _slicePl;
        private bool[] _sliceKF;
        private static readonly SwingAnatomySection.FleshLook _flLook = SwingAnatomySection.LookFor(SwingAnatomySection.FleshKind.Creature);
        private static readonly List<MeshRenderer> _mrs = new List<MeshRenderer>();
        private static readonly List<Vector3> _sear = new List<Vector3>();
        private static readonly List<SwingBodySlice.Halves> _jobs = new List<SwingBodySlice.Halves>();
        private static readonly List<bool> _jobFront = new List<bool>();
        private static readonly Dictionary<SwingBodySlice.Halves, Transform> _looseOf = new Dictionary<SwingBodySlice.Halves, Transform>();
        private static bool _flUnder;
        /// <summary>
        /// U converts metres into ragdoll units: positions are multiplied going in and divided
        /// coming out.
        /// </summary>
        const float U = 6.76f, ManKg = 80f, LightCap = 1.6f;
        private readonly int[] _rounds;
        private readonly bool[] _edgeCut;
        private readonly bool[] _goneK;
        private readonly int[] _piece;
        private readonly bool[] _pend;
        internal readonly bool[] baked;
        private bool _anyCut;
        private float[] _cutU;
        private bool _skinsMade;
        /// <summary>
        /// MostHoles sizes the static hole buffers below, which are shared by all bodies.
        /// </summary>
        public const int MostHoles = 96, DrawnHoles = 24;
        private static readonly Vector4[] _hw = new Vector4[MostHoles];
        private static readonly Vector4[] _hc = new Vector4[MostHoles], _hu = new Vector4[MostHoles];
        private static readonly Vector4[] _hf = new Vector4[MostHoles], _hs = new Vector4[MostHoles];
        private static readonly Vector4[] _hh = new Vector4[MostHoles];
        private static readonly float[] _hseed = new float[MostHoles], _hrun = new float[MostHoles];
        private static readonly Vector4[] _hblood = new Vector4[MostHoles], _hdeep = new Vector4[MostHoles];
        private static readonly int[] _pick = new int[MostHoles];
        private static readonly float[] _pickD = new float[MostHoles];
        private static UnityEngine.MaterialPropertyBlock _mpb;
        private static readonly int IdWounds = Shader.PropertyToID("_Wounds");
        private static readonly int IdSeeds = Shader.PropertyToID("_Seeds");
        private static readonly int IdCount = Shader.PropertyToID("_Count");
        private static readonly int IdC = Shader.PropertyToID("_C");
        private static readonly int IdU = Shader.PropertyToID("_U");
        private static readonly int IdF = Shader.PropertyToID("_F");
        private static readonly int IdS = Shader.PropertyToID("_S");
        private static readonly int IdH = Shader.PropertyToID("_H");
        private static readonly int IdRun = Shader.PropertyToID("_Run");
        private static readonly int IdBlood = Shader.PropertyToID("_Blood");
        private static readonly int IdDeep = Shader.PropertyToID("_Deep");
        private static readonly Vector4[] _hw2 = new Vector4[DrawnHoles];
        private static readonly int[] IdWoundV = { Shader.PropertyToID("_WoundV0"), Shader.PropertyToID("_WoundV1"), Shader.PropertyToID("_WoundV2"), Shader.PropertyToID("_WoundV3") };
        private static readonly int[] IdWoundF = { Shader.PropertyToID("_WoundF0"), Shader.PropertyToID("_WoundF1"), Shader.PropertyToID("_WoundF2"), Shader.PropertyToID("_WoundF3") };
        private static readonly List<Vector4> _cv4 = new List<Vector4>();
        private static readonly List<float> _cf1 = new List<float>();
        private static UnityEngine.MaterialPropertyBlock _cp;
        private bool _pushedEmpty;
        bool _figureMade;
        private Transform[] _own;
        /// <summary>
        /// plan gives node count, parents, parts and the front, back and lateral nodes used by
        /// FrameOf.
        /// </summary>
        public readonly SwingBodyPlan plan; public readonly Transform root;
        public object keeper; public Action<Vector3> Shoved;
        public string what;
        public float life, lifeMax, size;
        public bool corpseStays, cheap;
        public bool Burning, Charred;
        /// <summary>
        /// Fills the given array with the animated node positions in metres; BeginActive refuses to
        /// start without it.
        /// </summary>
        public Action<Vector3[]> ReadNodes;
        public Func<bool> Takes;
        public Func<Vector3, Vector3> DrawnAt;
        public HitTestFn HitTest;
        public Action<Vector3, Vector3, float, bool, int, Vector3> RoundBy;
        public Func<float, float, float, float, bool, Vector3, string, bool, bool> StruckBy;
        public Action<SwingGoreBody, bool> OnDied;
        public Action<SwingGoreBody, bool> OnLimp;
        public Action<SwingGoreBody> OnHurt;
        public Action<SwingGoreBody> OnGone;
        public Action<SwingGoreBody, int> OnSever;
        public Action<SwingGoreBody, int> OnPartGone;
        /// <summary>
        /// A non-null frame sets the rig's NoCity flag in BeginActive.
        /// </summary>
        public Transform frame;
        private Vector3 _framePos; private Quaternion _frameRot;
        private SwingRigRagdoll _rag;
        private bool _framed, _limp;
        /// <summary>
        /// Ground height in metres at a point; when set, the ragdoll ground is built from it in
        /// BeginActive.
        /// </summary>
        public Func<Vector3, float> GroundAt;
        public Func<Vector3, Vector2> WaterAt;
        public SkinnedMeshRenderer Skin;
        public Transform[] SkinBones;
        private bool _asleep;
        private float _still;
        private readonly Vector3[] _n;
        private float _touchAt;
        private Vector3 _lastV;
        private bool _hasV;
        bool _begunDead;
        private Vector3 _pinA, _pinB;
        private bool _pinOn;
        private float _fightAt;
    }
}
