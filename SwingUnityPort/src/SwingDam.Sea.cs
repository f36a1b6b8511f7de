/*
 * Builds the underwater effects hung under a parent transform: crossed-quad light shafts at fixed
 * spots, a box of drifting snow particles, and upward bubble columns. RaysOld writes its count of
 * kept shafts to _raysMadeOld and uses NearRouteOld to drop any shaft that would cross a route.
 * SnowOld stores its particle system in _snowOld. StepSnowOld, called repeatedly afterwards, then
 * removes snow particles that DryAtOld places inside solid volumes; until SnowOld has run it
 * returns at once. BubblesOld keeps no reference to its system, so its particles are never culled
 * this way.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingDam
    {
        /// <summary>
        /// Each candidate spot draws a width, a length and a texture variant from rng before its
        /// clearance test. The rng is therefore consumed three times per spot even when the shaft
        /// is skipped, so later spots get the same values whatever the earlier outcomes were.
        /// </summary>
        static void RaysOld(Transform g, System.Random rng)
        {
            var m = new MeshB();
            var uv = new List<Vector2>(160);
            // Sideways drift per unit of depth: the bottom centre lies len below the top and
            // lean*len to the side, and the clearance walk below follows the same slope.
            var lean = new Vector3(SearchLampR, 0, 0.18f);
            _raysMadeOld = 0;
            foreach (var spot in new[] {
                V2(SndPassNear,60), V2(55,49), V2(31,28), V2(ST1,43), V2(60,MegU0),
                V2(10,LiftBU), V2(64,TubeCU), V2(55,70), V2(TowerTop,ROut), V2(56,LiftBU)})
            {
                float half = 3.5f + (float)rng.NextDouble() * 3.5f;
                float len = ROut + (float)rng.NextDouble() * 4f;
                float variant = (float)rng.NextDouble();
                bool clear = false;
                // Walks down the shaft axis in steps of 0.5. At each step a row of 11 offsets
                // across the width is tested against the route with radius 1, once along x and
                // once along z to match the two crossed quads; any hit marks the whole shaft for
                // skipping.
                for (float t = 0; t <= len && !clear; t += 0.5f)
                {
                    float surf = -7.0526624f - t;
                    // Only samples between the two heights are tested. With the top at -7.05, t=3
                    // gives -10.05 and is skipped, while t=5 gives -12.05 and is checked, so only
                    // t from about 4.33 to 13.33 matters.
                    if (surf > -11.381657f || surf < -20.381657f) continue;
                    for (float o = -half * 0.5f; o <= half * 0.5f + 0.01f && !clear; o += half * 0.1f)
                        clear = NearRouteOld(spot.x + lean.x * t + o, spot.y + lean.z * t, 1f) ||
                                NearRouteOld(spot.x + lean.x * t, spot.y + lean.z * t + o, 1f);
                }
                if (clear) continue;
                _raysMadeOld++;
                var top = new Vector3(spot.x, -7.0526624f, spot.y);
                // Bottom centre of the shaft; each quad runs from the top down to here, and its
                // full width equals half.
                var lowC = top + Vector3.down * len + lean * len;
                for (int cross = 0; cross < 2; cross++)
                {
                    var s = cross == 0 ? Vector3.right : Vector3.forward;
                    var p = s * half * 0.5f;
                    // Four corners with a 0..1 UV square, v=0 along the bottom edge and v=1 along
                    // the top, and an upward normal on every vertex.
                    int a = m.Vert(lowC - p, Vector3.up, new Vector2(0, 0));
                    int b = m.Vert(lowC + p, Vector3.up, new Vector2(1, 0));
                    int c = m.Vert(top + p, Vector3.up, new Vector2(1, 1));
                    int dvx = m.Vert(top - p, Vector3.up, new Vector2(0, 1));
                    // The second UV channel gets one entry per vertex so it stays as long as the
                    // vertex list. Its x holds the spot's variant, offset by 0.37 on the crossing
                    // quad so the two planes differ.
                    for (int i = 0; i < 4; i++) uv.Add(new Vector2(variant + cross * 0.37f, 0));
                    m.t.Add(a); m.t.Add(b); m.t.Add(c);
                    m.t.Add(a); m.t.Add(c); m.t.Add(dvx);
                }
            }
            var mesh = m.Build("DamSeaRays");
            mesh.SetUVs(1, uv);
            // Bounds.Expand grows the box size by 4 on every axis, which is 2 beyond the vertices
            // on each side.
            var bb = mesh.bounds; bb.Expand(4); mesh.bounds = bb;
            MeshPiece(g, "Light shafts", _seaRaysMatOld, mesh, false, false);
        }

        /// <summary>
        /// Reports whether a point lies inside any of several hard-coded solid volumes, each grown
        /// by pad. The checks run in order and the first match returns true.
        /// </summary>
        static bool DryAtOld(Vector3 l, float pad)
        {
            if (l.z > 30.05f - pad && l.z < 74.149994f + pad &&
                Mathf.Abs(l.x - PierU) < 3.7f + pad && l.y > -19.481657f - pad)
            {
                // Inside a long box along z, points at or below -18.28 are solid. Above that the
                // section is a half-ellipse 3.65+pad wide and 4.95+pad high: with pad 0, a point
                // 1.825 off-centre and 2.475 up gives 0.25+0.25 < 1 and counts as solid.
                float above = l.y - -18.281656f;
                if (above <= 0) return true;
                float nx = (l.x - PierU) / (3.65f + pad), ny = above / (4.9500003f + pad);
                if (nx * nx + ny * ny < 1) return true;
            }
            // The second volume follows a circle of radius 13 about (TubeCU, 31) in the xz plane.
            // It applies only where dz is below 0.9+pad and the point lies within 1.45+pad of the
            // circle.
            float dx = l.x - TubeCU, dz = l.z - 31f;
            float rr = Mathf.Sqrt(dx * dx + dz * dz);
            if (dz < 0.9f + pad && Mathf.Abs(rr - 13f) < 1.4499999f + pad)
            {
                // The angle runs from 0 to pi around the half circle with negative dz, and
                // positive dz clamps to 0. For example dx=0, dz=-13 gives pi/2, so the floor there
                // sits 1.35 above SHFloor; over the full arc the floor climbs 2.7, and the solid
                // slab reaches 0.25 above it.
                float arc = Mathf.Clamp(-Mathf.Atan2(dz, dx), 0, Mathf.PI);
                float floor = SHFloor + 2.7f * arc / Mathf.PI, roof = floor + 0.25f;
                float up = l.y - roof;
                if (up <= 0 && l.y > floor - 0.5f - pad) return true;
                // Above the slab, an elliptical section YColRank+pad across and 2.75+pad high is
                // also solid.
                float nx = (rr - 13f) / (YColRank + pad), ny = up / (2.75f + pad);
                if (up > 0 && nx * nx + ny * ny < 1) return true;
            }
            // Two square columns of half-side 2.36+pad with no height limit come next. Then a
            // narrow strip running along z up to LiftBV is solid only below -12.73+pad.
            float tr = 2.36f + pad;
            if (Mathf.Abs(l.x - PierU) < tr && Mathf.Abs(l.z - LiftAV) < tr) return true;
            if (Mathf.Abs(l.x - LiftBU) < tr && Mathf.Abs(l.z - LiftBV) < tr) return true;
            if (Mathf.Abs(l.x - LiftBU) < 1.8599999f + pad && l.z > 30.88f - pad && l.z < LiftBV &&
                l.y < -12.731656f + pad) return true;
            return false;
        }

        /// <summary>
        /// Runs at most once per 0.25 s of Time.time. Each pass reads every live snow particle,
        /// kills those inside a volume with a 0.3 margin, and writes the set back.
        /// </summary>
        static void StepSnowOld()
        {
            if (_snowOld == null || Time.time < _snowAtOld) return;
            _snowAtOld = Time.time + 0.25f;
            // The buffer is reused between passes and reallocated only when maxParticles exceeds
            // its length.
            if (_snowBufOld == null || _snowBufOld.Length < _snowOld.main.maxParticles)
                _snowBufOld = new ParticleSystem.Particle[_snowOld.main.maxParticles];
            int n = _snowOld.GetParticles(_snowBufOld);
            bool any = false;
            for (int i = 0; i < n; i++)
            {
                // Snow simulates in world space, and each position goes through Loc before the
                // volume test.
                if (!DryAtOld(Loc(_snowBufOld[i].position), 0.3f)) continue;
                // A negative remaining lifetime makes the particle system discard the particle on
                // its next update.
                _snowBufOld[i].remainingLifetime = -1;
                any = true;
            }
            // Writes back only when at least one particle was killed, passing n so the particle
            // count stays the same.
            if (any) _snowOld.SetParticles(_snowBufOld, n);
        }

        /// <summary>
        /// Builds the snow volume once and stores it in _snowOld, which StepSnowOld needs before it
        /// does anything.
        /// </summary>
        static void SnowOld(Transform g)
        {
            var go = new GameObject("Marine snow");
            go.transform.SetParent(g, false);
            go.transform.localPosition = new Vector3(YDoorFaceV, -14.91716f, GateLine);
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared right after creation so the modules are set on an idle system;
            // Play at the end starts it with the final settings. Prewarm then fills the box as if
            // it had already been running.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var mn = ps.main;
            mn.loop = true; mn.playOnAwake = true; mn.maxParticles = 700; mn.prewarm = true;
            mn.startLifetime = new ParticleSystem.MinMaxCurve(MegY1, 24f);
            mn.startSpeed = new ParticleSystem.MinMaxCurve(0, 0.05f);
            mn.startSize = new ParticleSystem.MinMaxCurve(0.025f, PitHeight);
            mn.gravityModifier = 0.004f;
            mn.simulationSpace = ParticleSystemSimulationSpace.World;
            mn.startColor = new Color(SchJackLen, 0.9f, 1f, 0.45f);
            var em = ps.emission; em.rateOverTime = YDoorFaceV;
            var sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Box;
            sh.scale = new Vector3(56f, ROut, MegU0);
            var nz = ps.noise; nz.enabled = true; nz.strength = 0.12f; nz.frequency = 0.08f; nz.scrollSpeed = 0.05f;
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = OwnOld(new Material(Shader.Find("Sprites/Default")) { name = "DamSeaSnow (original)", mainTexture = _dotTexOld });
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            ps.Play();
            _snowOld = ps;
        }

        /// <summary>
        /// Builds one looping bubble column at foot, in the parent's space, rising towards SeaL.
        /// </summary>
        static void BubblesOld(Transform g, Vector3 foot)
        {
            var go = new GameObject("Bubbles");
            go.transform.SetParent(g, false);
            go.transform.localPosition = foot;
            // LookRotation(up) points the local z axis up, and the cone shape emits along local z.
            go.transform.localRotation = Quaternion.LookRotation(Vector3.up);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var mn = ps.main;
            mn.loop = true; mn.playOnAwake = true; mn.maxParticles = 160; mn.prewarm = true;
            // Lifetimes run from rise divided by the fastest start speed to rise divided by the
            // slowest; a rise of 16 gives 10 to about 14.5 s.
            float rise = (SeaL - foot.y);
            mn.startLifetime = new ParticleSystem.MinMaxCurve(rise / 1.6f, rise / 1.1f);
            mn.startSpeed = new ParticleSystem.MinMaxCurve(1.1f, 1.6f);
            mn.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.16f);
            mn.simulationSpace = ParticleSystemSimulationSpace.World;
            mn.startColor = new Color(0.85f, 0.95f, 1f, 0.6f);
            var em = ps.emission; em.rateOverTime = 7f;
            // A burst of 6 to 12 bubbles fires at time 0 and repeats every 3.7 s, on top of the
            // steady 7 per second; a cycle count of 0 repeats it indefinitely.
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)6, (short)12, 0, 3.7f) });
            var sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Cone; sh.angle = 6f; sh.radius = 0.25f;
            var nz = ps.noise; nz.enabled = true; nz.strength = 0.35f; nz.frequency = 0.6f;
            var so = ps.sizeOverLifetime; so.enabled = true;
            // Each bubble grows from 0.8 to 1.6 times its start size over its life.
            so.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, 0.8f, 1, 1.6f));
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = OwnOld(new Material(Shader.Find("Sprites/Default")) { name = "DamSeaBubble (original)", mainTexture = _bubbleTexOld });
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            ps.Play();
        }
    }
}
