/*
 * Tracks the player against the flooded hall, the tube and the lifts, runs the staged glass flash,
 * and pushes the results to shader globals, alongside reset, teardown, per-module fault isolation
 * and logged build and perf checks. SeaWhere and SeaShowValues sample positions each frame into
 * shared static fields. FlashBegin only queues a flash; SeaFlashStep must run afterwards to start
 * its envelope and produce SeaFlash. SeaGlobalsMore then sends SeaFlash, the flood lights and the
 * shadow slots to shaders. Each shadow slot's strength is zeroed after it is sent, so SeaShadowSet
 * has to be called again before every SeaGlobalsMore call to keep a shadow visible.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingDam : MonoBehaviour
    {
        /// <summary>
        /// Hybrid mode is checked first and can switch a module off whatever the mode index is.
        /// Mode 0 switches nothing off, mode 5 switches off reef, schools, cast and light together,
        /// and any other mode switches off just the module whose name sits at that index in
        /// SeaOffNames.
        /// </summary>
        static bool SeaOff(string module)
        {
            if (SeaHybrid && HybridOff(module)) return true;
            if (_seaOffMode == 0) return false;
            if (_seaOffMode == 5) return module == "reef" || module == "schools" || module == "cast" || module == "light";
            return SeaOffNames[_seaOffMode] == module;
        }

        static void SeaOffCycle()
        {
            // The modulo wraps the last mode back to 0, so repeated calls walk through every entry
            // and return to everything on.
            _seaOffMode = (_seaOffMode + 1) % SeaOffNames.Length;
            foreach (KeyValuePair<string, Transform> kv in _seaRoots)
            {
                // Roots whose Transform has been destroyed are skipped; every other root is shown
                // or hidden to match the new mode.
                if (kv.Value != null) kv.Value.gameObject.SetActive(!SeaOff(kv.Key));
            }
            Debug.Log("[SWING] dam · sea tune · off: " + SeaOffNames[_seaOffMode]);
        }

        static bool CaseOnItsWay { get { return SwingCase.It != null && SwingStoryGuide.CaseStage == 2; } }
        /// <summary>Is the player down in the sea volume — feeds the underwater look.</summary>
        public static bool SeaUnder { get { return _seaUnder; } }
        /// <summary>0 above the surface, 1 at the sea floor.</summary>
        public static float SeaUnder01 { get { return _seaUnder01; } }

        static void SeaWhere(Vector3 me)
        {
            if (_sea == null) { _seaUnder = false; _seaUnder01 = 0f; return; }
            // The sample point is lifted half a unit before it is moved into the local frame, so
            // the test uses a point above the feet.
            Vector3 l = Loc(me + Vector3.up * 0.5f);
            bool inside = false;
            // Only points below the water line are tested against the four sea zones, each grown
            // by a 1.5 margin on every axis.
            if (l.y < -0.8816568f)
            {
                for (int i = 0; i < _zones.Count && !inside; i++)
                {
                    Zone z = _zones[i];
                    if (z.name == "seahall" || z.name == "seatube" || z.name == "pierlift" || z.name == "yardlift")
                        inside = l.x > z.a.x - 1.5f && l.x < z.b.x + 1.5f && l.y > z.a.y - 1.5f && l.y < z.b.y + 1.5f && l.z > z.a.z - 1.5f && l.z < z.b.z + 1.5f;
                }
            }
            // Being inside a zone is not enough to count as under: the sample must also be at or
            // below -7.88.
            _seaUnder = inside && l.y <= -7.8816566f;
            // The Min picks -5.08, so depth maps to 0 at -5.08 and to 1 at -15.88, clamped. For
            // example, y = -10.48 gives (-10.48 + 5.08) / (-15.88 + 5.08) = 0.5, and any point
            // between the water line and -5.08 gives 0.
            _seaUnder01 = inside ? Mathf.InverseLerp(Mathf.Min(-0.8816568f, -5.0816565f), -15.881657f, l.y) : 0f;
        }

        /// <summary>Is a local-frame point below the water inside the hall, the tube or a lift.</summary>
        static bool SeaDown(Vector3 l)
        {
            // This is the same zone test as SeaWhere, without the half-unit lift, and it returns
            // as soon as one zone matches.
            if (l.y >= -0.8816568f) return false;
            for (int i = 0; i < _zones.Count; i++)
            {
                Zone z = _zones[i];
                if (z.name == "seahall" || z.name == "seatube" || z.name == "pierlift" || z.name == "yardlift")
                {
                    if (l.x > z.a.x - 1.5f && l.x < z.b.x + 1.5f && l.y > z.a.y - 1.5f && l.y < z.b.y + 1.5f && l.z > z.a.z - 1.5f && l.z < z.b.z + 1.5f) return true;
                }
            }
            return false;
        }

        static void SeaShowValues(Vector3 eye, Vector3 me, float dt)
        {
            SeaT += dt; _seaMe = me;
            Vector3 l = Loc(me);
            string zn = ZoneOf(me); SeaZone = zn == "seahall" ? 1 : (zn == "seatube" ? 2 : 0);
            float ss = RouteS(l);
            // Speeds are smoothed only when an earlier sample exists, time has passed and the
            // route position moved less than 4. A larger jump resets both speeds to zero instead
            // of being counted as speed.
            if (_seaMeHas && dt > 0.0001f && Mathf.Abs(ss - SeaHimS) < 4f)
            {
                // This is exponential smoothing with a 0.3 s time constant. At dt = 0.0167, k is 1
                // - e^-0.0557, about 0.054, so each frame moves the average about 5% toward the
                // new value.
                float k = 1f - Mathf.Exp(-dt / 0.3f);
                SeaHimSpeed = Mathf.Lerp(SeaHimSpeed, (ss - SeaHimS) / dt, k);
                // Planar speed drops the vertical part, so rising or sinking alone does not count
                // as movement for the stillness timer.
                Vector3 dp = l - _seaMeWas; dp.y = 0f;
                _seaPlanar = Mathf.Lerp(_seaPlanar, dp.magnitude / dt, k);
            }
            else { SeaHimSpeed = 0f; _seaPlanar = 0f; }
            // SeaStill builds up while planar speed stays under 0.3 and goes back to zero as soon
            // as it doesn't.
            SeaStill = _seaPlanar < 0.3f ? SeaStill + dt : 0f;
            SeaHimS = ss; _seaMeWas = l; _seaMeHas = true;
            SwingCase c = SwingCase.It; SeaStory = CaseOnItsWay; SeaCaseS = -1f;
            // The case is sampled 0.3 above its pivot. SeaCaseS stays -1 unless that point is
            // under water inside a sea zone.
            if (c != null) { Vector3 cw = Loc(c.transform.position + Vector3.up * 0.3f); if (SeaDown(cw)) SeaCaseS = RouteS(cw); }
            SeaEye = Loc(eye);
            Camera cam = Camera.main;
            // SeaEyeFwd keeps its previous value on frames with no main camera.
            if (cam != null) SeaEyeFwd = _inv * cam.transform.forward;
            SeaThudAge += dt;
        }

        static void SeaShadowSet(int slot, Vector3 frame, float radius, float strength)
        {
            // Out-of-range slots are silently ignored. Only the first four slots ever reach the
            // shader.
            if (slot < 0 || slot >= _seaShadow.Length) return;
            Vector3 w = W(frame);
            _seaShadow[slot] = new Vector4(w.x, w.z, radius, strength);
        }

        /// <summary>
        /// Classifies a frame-space point: 1 for inside the hall, 2 for inside the tube, 0 for
        /// elsewhere. floor returns the walking floor height there, which climbs along the tube.
        /// </summary>
        static int SeaLensZone(Vector3 f, out float floor)
        {
            floor = SHFloor;
            if (f.z >= 31f && f.z <= 78.3f && Mathf.Abs(f.x - PierU) < 3.5f && f.y > SHFloor - 0.1f)
            { // inside the hall ellipse
                float ly = f.y - -18.281656f, lx = (f.x - PierU) / 3.5f, lzv = ly / 4.8f;
                // The ellipse is in the x-y cross-section, with half-widths 3.5 and 4.8 centred at
                // y -18.28. Points at or below its centre height pass on the box test alone.
                if (ly <= 0f || lx * lx + lzv * lzv < 1f) return 1;
            }
            float dx = f.x - TubeCU, dz = f.z - 31f;
            // The tube is a ring band of radius 13 ± 1.3 around (TubeCU, 31), limited to its half
            // with z below 31 plus the short x-below-centre stub up to z 36.5.
            if (Mathf.Abs(Mathf.Sqrt(dx * dx + dz * dz) - 13f) < 1.3f && (dz < 0f || (dx < 0f && f.z < 36.5f)))
            {
                // p is the angle along the half-turn, from 0 to π, and the floor rises 2.7 across
                // it. At p = π/2 the floor is SHFloor + 1.35. The stub past z 31 uses the top of
                // the ramp.
                float p = dz > 0f ? Mathf.PI : Mathf.Clamp(-Mathf.Atan2(dz, dx), 0f, Mathf.PI);
                floor = SHFloor + 2.7f * p / Mathf.PI;
                if (f.y > floor - 0.1f && f.y < floor + 2.9f) return 2;
            }
            floor = SHFloor;
            return 0;
        }

        static void SeaGlobalsMore(Vector3 eyeWorld)
        {
            // The matrix translates by -_o and then rotates by _inv, the same world-to-frame
            // mapping the CPU code gets from Loc.
            Shader.SetGlobalMatrix("_SeaWorldToFrame", Matrix4x4.Rotate(_inv) * Matrix4x4.Translate(-_o));
            Vector3 ef = Loc(eyeWorld);
            float floor;
            int lens = SeaLensZone(ef, out floor);
            // The w component carries the lens zone from SeaLensZone, so shaders get the eye
            // position and its zone in one vector.
            Shader.SetGlobalVector("_SeaEye", new Vector4(ef.x, ef.y, ef.z, lens));
            Shader.SetGlobalFloat("_SeaEyeFloor", floor);
            // These dimensions must match the constants hard-coded in SeaLensZone, HallExitCpu and
            // TubeExitCpu, or the shader's air pockets will disagree with the CPU's.
            Shader.SetGlobalVector("_SeaHallDim", new Vector4(PierU, -18.281656f, 3.5f, 4.8f));
            Shader.SetGlobalVector("_SeaTubeDim", new Vector4(TubeCU, 31f, 11.7f, 14.3f));
            Shader.SetGlobalFloat("_SeaFlash", SeaFlash);
            Shader.SetGlobalFloat("_SeaHush", SeaHush);
            // The angle wraps within one turn, and 0.838 rad/s gives a surge period of 7.5 s with
            // an amplitude of 0.18.
            float ang = Mathf.Repeat(Time.time * 0.83775806f, 6.2831855f);
            SeaSurgeM = 0.18f * Mathf.Sin(ang);
            Vector3 sd = Dir(Vector3.back);
            Shader.SetGlobalVector("_SeaSurge", new Vector4(sd.x * SeaSurgeM, sd.z * SeaSurgeM, ang, 0f));
            // Hush dims the flood lights by up to 25%, and flash brightens them by 60% per unit of
            // SeaFlash. With SeaHush 1 and SeaFlash 0.5 the factor is 0.75 × 1.3 = 0.975.
            float floodK = (1f - 0.25f * Mathf.Clamp01(SeaHush)) * (1f + 0.6f * SeaFlash);
            for (int i = 0; i < PaneCracksMost; i++)
            {
                Vector3 fw = W(new Vector3(SeaFloods[i].x, SeaFloods[i].y, SeaFloods[i].z));
                // w is sent as a reciprocal, with the source value floored at 0.1, so it never
                // goes above 10.
                _floodPosNow[i] = new Vector4(fw.x, fw.y, fw.z, 1f / Mathf.Max(0.1f, SeaFloods[i].w));
                _floodColNow[i] = SeaFloodCols[i] * floodK;
            }
            Shader.SetGlobalVectorArray("_SeaFloodPos", _floodPosNow);
            Shader.SetGlobalVectorArray("_SeaFloodCol", _floodColNow);
            Shader.SetGlobalVector("_SeaHim", new Vector4(_seaMe.x, _seaMe.y, _seaMe.z, 3f));
            // Strength is zeroed after copying, so a slot that is not set again before the next
            // call reaches the shader with zero strength.
            for (int i = 0; i < 4; i++) { _shadowNow[i] = _seaShadow[i]; _seaShadow[i].w = 0f; }
            Shader.SetGlobalVectorArray("_SeaShadow", _shadowNow);
        }

        /// <summary>Where a ray from inside the hall's ellipse leaves it.</summary>
        static float HallExitCpu(Vector3 o, Vector3 d)
        {
            // The ellipse is scaled to a unit circle, and the far root of the half-B quadratic
            // gives the exit distance. An origin already outside returns 0. A ray running straight
            // along z never leaves, so it returns 1000.
            const float a = 3.5f, b = 4.8f; float ox = (o.x - PierU) / a, oz = (o.y - -18.281656f) / b, dx = d.x / a, dz = d.y / b;
            float A = dx * dx + dz * dz, B = ox * dx + oz * dz, C = ox * ox + oz * oz - 1f;
            if (C >= 0f) return 0f;
            if (A < 1e-6f) return 1000f;
            return (-B + Mathf.Sqrt(B * B - A * C)) / A;
        }

        static float TubeExitCpu(Vector3 o, Vector3 d, float lidY)
        {
            // The tube wall is the band between radius 11.7 and 14.3. t1 starts at 1000, so a
            // vertical ray is limited only by the lid.
            float ox = o.x - TubeCU, oz = o.z - 31f, A = d.x * d.x + d.z * d.z, t1 = 1000f;
            if (A > 1e-6f)
            {
                float B = ox * d.x + oz * d.z, rr = 11.7f, rt = 14.3f, Cr = ox * ox + oz * oz - rt * rt, Cw = ox * ox + oz * oz - rr * rr;
                // An origin outside the band returns 0.
                if (Cr >= 0f || Cw <= 0f) return 0f;
                t1 = (-B + Mathf.Sqrt(Mathf.Max(0f, B * B - A * Cr))) / A;
                float disc = B * B - A * Cw;
                // A ray heading inward (B < 0) that meets the inner wall exits there, if that is
                // closer than the outer wall.
                if (disc > 0f && B < 0f) t1 = Mathf.Min(t1, (-B - Mathf.Sqrt(disc)) / A);
            }
            // The lid height passed in caps rising rays; a ray already above it gives 0.
            if (d.y > 0.0001f) t1 = Mathf.Min(t1, Mathf.Max(0f, (lidY - o.y) / d.y));
            return t1;
        }

        static float SeaAirPathCpu(Vector3 eye, int lens, float eyeFloor, Vector3 pf)
        {
            // Returns how much of the eye-to-point segment runs through the air of the hall or
            // tube. Outside both (lens 0) there is none.
            if (lens == 0) return 0f;
            Vector3 d = pf - eye; float pl = d.magnitude;
            if (pl < 0.001f) return 0f;
            d /= pl;
            float eyeY = eyeFloor + 2.9f, t;
            if (lens == 1)
            {
                t = HallExitCpu(eye, d);
                // Leaving the hall toward lower z and crossing the plane z = 31 within 1.3 of the
                // pier line continues into the tube, so the tube's stretch is added. The tube
                // branch below mirrors this for rays heading back into the hall.
                if (d.z < -0.0001f) { float tw = (31f - eye.z) / d.z; if (tw >= 0f && tw < t) { Vector3 p = eye + d * tw; t = tw; if (Mathf.Abs(p.x - PierU) < 1.3f) t += TubeExitCpu(p, d, eyeY); } }
            }
            else
            {
                t = TubeExitCpu(eye, d, eyeY);
                if (d.z > 0.0001f) { float tw = (31f - eye.z) / d.z; if (tw >= 0f && tw < t) { Vector3 p = eye + d * tw; t = tw; if (Mathf.Abs(p.x - PierU) < 1.3f) t += HallExitCpu(p, d); } }
            }
            // The air stretch is clamped to the segment length, so it never exceeds the path it is
            // taken from.
            return Mathf.Min(t, pl);
        }

        static void SeaBuildChecks()
        {
            // The ground at the design's spot checks: the worst miss is reported.
            float worst = 0f; int worstAt = 0;
            for (int i = 0; i + 2 < GroundSpots.Length; i += 3)
            {
                // GroundSpots holds triples of x, z and expected height. Any trailing entries that
                // do not make a full triple are ignored by the loop bound.
                float wnt = Mathf.Abs(SeaGround(GroundSpots[i], GroundSpots[i + 1]) + Rise - GroundSpots[i + 2]);
                if (wnt > worst) { worst = wnt; worstAt = i; }
            }
            string gln = string.Format("[SWING] dam · sea ground: {0} spot checks against the design, the worst off by {1:0.00} m at ({2:0.#}, {3:0.#})",
                GroundSpots.Length / 3, worst, GroundSpots[worstAt], GroundSpots[worstAt + 1]);
            // A miss of 0.25 m or less is logged normally; anything larger is logged as a warning.
            if (worst <= 0.25f) Debug.Log(gln); else Debug.LogWarning(gln + ": the shelf is not where the reef was laid out");
            // Fog on coral off the east glass, with and without the hall's air taken out of the path.
            float yw = Yw(-12.46f);
            // k2 is the sample height as a fraction of the hall's vertical half-axis, and so2 is
            // the ellipse's half-width at that height. The probe point sits 1 m beyond the glass
            // and 15 m back along z.
            float k2 = (yw - -18.281656f) / 4.8f; float so2 = Mathf.Sqrt(Mathf.Max(0f, 1f - k2 * k2));
            Vector3 hw = new Vector3(PierU, yw, SHV1), pp = new Vector3(PierU + 3.5f * so2 + 1f, yw, SHV1 - 15f);
            float path = (pp - hw).magnitude;
            float mpath = path - SeaAirPathCpu(hw, 1, SHFloor, pp);
            float sk = Mathf.Clamp01((SeaL - yw) / Mathf.Max(1f, 19.928993f)), at = Mathf.Clamp01((37f - pp.x) / ST1);
            // Fog uses only the water part of the path, after the hall air found by SeaAirPathCpu
            // is subtracted. The full-path figure on the next line is logged beside it for
            // comparison.
            float sunk = 1f - Mathf.Exp(-mpath * 0.034f * Mathf.Lerp(1.15f, LightBeamEnd, at) * (0.75f + FinSink * sk));
            float old = 1f - Mathf.Exp(-path * 0.034f * (0.75f + FinSink * sk));
            Debug.Log(string.Format("[SWING] dam · sea fog check: coral 1 m off the east glass 15 m down the hall: water {0:0.0} m, {1:0}% (was {2:0}%)", mpath, sunk * 100f, old * 100f));
            // The reef's keep-outs against the shelf's own model: a lane sample below the ground under it, or one the
            // ground model does not recognise as cavern, is a reef piece standing where the shelf is.
            int bad = 0; string first = null;
            for (int i = 0; i < _seaLanes.Count; i++)
            {
                Vector3[] p = _seaLanes[i].p;
                for (int j = 0; j < p.Length; j++)
                {
                    // A sample counts as bad when it sits less than 1 above the ground model or
                    // falls outside the cavern test. Only the first bad one is named in the log.
                    if (p[j].y - 1f < SeaGround(p[j].x, p[j].z) || !InCavern(p[j].x, p[j].z, 1f))
                    { bad++; if (first == null) first = string.Format("{0} at ({1:0.0}, {2:0.0})", _seaLanes[i].name, p[j].x, p[j].z); }
                }
            }
            string ln = string.Format("[SWING] dam · sea keep-out: {0} lanes, {1} bands; reef pieces tried {2}, dropped {3}; lane samples inside rock: {4}",
                _seaLanes.Count, _seaBands.Count + 5, _seaTried, _seaDropped, bad);
            if (bad == 0) Debug.Log(ln); else Debug.LogWarning(ln + " — the first: " + first);
        }

        /// <summary>Bolts are held back under the sea: during the hush before the reveal, a hold, or soon after a flash.</summary>
        public static bool SeaBoltsHeld { get { return _seaUnder && ((SeaHush > 0.01f && SeaRevealAge < 0f) || Time.time < SeaHoldUntil || Time.time - _seaFlashAt < 12f); } }

        /// <summary>Flare the glass — the mission's bolt.</summary>
        public static void SeaBolt(float strength = 1f) { FlashBegin(strength, false, false); }
        /// <summary>A flash that also lights the sky; the reveal when asked for.</summary>
        static bool SeaStrike(float strength, bool reveal) { return FlashBegin(strength, reveal, true); }
        /// <summary>
        /// Only queues the flash; SeaFlashStep starts it on its next call. Ordinary flashes are
        /// refused while one is queued or running and within 12 s of the last, and they are capped
        /// at 0.55. The reveal skips both limits.
        /// </summary>
        static bool FlashBegin(float strength, bool reveal, bool sky)
        {
            if (_sea == null || !_seaOn) return false;
            if (!reveal)
            {
                if (_flashWaiting || _flashStage != 0 || Time.time - _seaFlashAt < 12f) return false;
                strength = Mathf.Min(strength, 0.55f);
            }
            if (strength < 0.02f) return false;
            _flashWaiting = true; _flashWaitReveal = reveal;
            _flashWaitPeak = strength;
            // This timestamp also drives the 12 s window in SeaBoltsHeld.
            _seaFlashAt = Time.time;
            // The sky gets 1.25 for the reveal whatever strength was asked for.
            if (sky) SwingTimeOfDay.FlashSky(reveal ? 1.25f : strength);
            Debug.Log(string.Format("[SWING] dam · sea flash: {0}, {1:0.00}, he is at s {2:0.0}", reveal ? "THE REVEAL" : sky ? "the sea's own" : "the mission's bolt", strength, SeaHimS));
            return true;
        }

        static void SeaFlashStep(float dt)
        {
            if (_flashWaiting)
            { // this step is the flash's first real frame
                // The first frame does not add dt, so stage timing starts from zero on the frame
                // the flash first shows.
                _flashWaiting = false;
                _flashReveal = _flashWaitReveal; _flashPeak = _flashWaitPeak;
                _flashStage = 1; _flashStageT = 0f; _flashFrames = 0;
                SeaFlashAge = 0f;
            }
            else
            {
                SeaFlashAge += dt;
                if (_flashStage != 0) { _flashStageT += dt; _flashFrames++; }
            }
            switch (_flashStage)
            {
                // The envelope has four stages: a peak, a dip to 15%, a second peak, and then a
                // linear fade. A stage ends only when both its minimum time and its minimum frame
                // count are met, so every stage shows for at least one frame even at low frame
                // rates.
                case 1: if (_flashStageT >= (_flashReveal ? 0.1f : 0.09f) && _flashFrames >= (_flashReveal ? 3 : 1)) { _flashStage = 2; _flashStageT = 0f; _flashFrames = 0; _flashLevel = _flashPeak * 0.15f; } else _flashLevel = _flashPeak; break;
                case 2: if (_flashStageT >= PitHeight && _flashFrames >= (_flashReveal ? 2 : 1)) { _flashStage = 3; _flashStageT = 0f; _flashFrames = 0; _flashLevel = _flashPeak; } else _flashLevel = _flashPeak * 0.15f; break;
                case 3: if (_flashStageT >= (_flashReveal ? 0.45f : 0.1f) && _flashFrames >= (_flashReveal ? PaneCracksMost : 1)) { _flashStage = 4; _flashStageT = 0f; _flashFrames = 0; _flashLevel = _flashPeak * (1f - (_flashReveal ? 1.6f : 3.2f) * dt); } else _flashLevel = _flashPeak; break;
                // The fade drops by 3.2 × peak each second, so a flash is gone in about 0.31 s.
                // The reveal's rate of 1.6 takes about 0.63 s.
                case 4: _flashLevel -= (_flashReveal ? 1.6f : 3.2f) * _flashPeak * dt; if (_flashLevel <= 0f) { _flashLevel = 0f; _flashStage = 0; } break;
                default: _flashLevel = 0f; break;
            }
            // After the gain is applied, ordinary flashes are clamped to 0.55 and the reveal to
            // 1.5.
            SeaFlash = _flashReveal ? Mathf.Clamp(_flashLevel * SeaFlashGain, 0f, 1.5f) : Mathf.Clamp(_flashLevel * SeaFlashGain, 0f, 0.55f);
        }

        /// <summary>Back to the beginning: the reef's lighting, no flash, and whatever the next step shows.</summary>
        public static void SeaReset()
        {
            SeaT = 0f; SeaStill = 0f; SeaHimSpeed = 0f; _seaPlanar = 0f; _seaMeHas = false;
            SeaHush = 0f; SeaHushT = -1f; SeaRevealAge = -1f; SeaHoldUntil = 0f;
            SeaScaleShark = -1; SeaScaleGo = false; SeaThudAge = 999f;
            _flashStage = 0; _flashWaiting = false; _flashLevel = SeaFlash = 0f; SeaFlashAge = 999f;
            _seaWarmLeft = 3;
            // Clearing _seaFault lets modules that threw before step again.
            _seaFault = 0; _seaStepSaid = false;
            for (int i = 0; i < _seaShadow.Length; i++) _seaShadow[i] = Vector4.zero;
            if (_sea == null) { Debug.Log("[SWING] dam · sea reset (the made sea is not built: nothing to put back)"); return; }
            // Each module reset runs on its own, so one reset that throws is logged without
            // stopping the ones after it. Built objects are kept; only ForgetSeaKit destroys them.
            try { LifeReset(); } catch (System.Exception e) { Debug.LogException(e); }
            try { SchoolsReset(); } catch (System.Exception e) { Debug.LogException(e); }
            try { CastReset(); } catch (System.Exception e) { Debug.LogException(e); }
            try { ShowReset(); } catch (System.Exception e) { Debug.LogException(e); }
            try { LightReset(); } catch (System.Exception e) { Debug.LogException(e); }
            try { SoundReset(); } catch (System.Exception e) { Debug.LogException(e); }
            Debug.Log("[SWING] dam · sea reset");
        }

        static void ForgetSeaKit()
        {
            // Modules forget their own state first, and only then are the owned objects destroyed
            // and the registries cleared.
            try { ReefForget(); } catch (System.Exception e) { Debug.LogException(e); }
            try { SchoolsForget(); } catch (System.Exception e) { Debug.LogException(e); }
            try { CastForget(); } catch (System.Exception e) { Debug.LogException(e); }
            try { ShowForget(); } catch (System.Exception e) { Debug.LogException(e); }
            try { LightForget(); } catch (System.Exception e) { Debug.LogException(e); }
            try { SoundForget(); } catch (System.Exception e) { Debug.LogException(e); }
            foreach (Object o in _seaOwned) if (o != null) Destroy(o);
            _seaOwned.Clear();
            _seaKinds.Clear(); _seaWarm.Clear(); _seaRoots.Clear(); _seaLanes.Clear(); _seaBands.Clear();
            _seaTried = _seaDropped = 0; _seaWarmLeft = 0; _seaFault = 0; _seaStepSaid = false; _seaBuilding = "life";
            _seaUnder = false; _seaUnder01 = 0f; _seaMeHas = false;
            SeaT = 0f; SeaZone = 0; SeaHimS = 0f; SeaCaseS = -1f;
            SeaHimSpeed = 0f; SeaStill = 0f; SeaStory = false;
            SeaHush = 0f; SeaHushT = -1f; SeaFlash = 0f; SeaFlashAge = 999f; SeaThudAge = 999f;
            SeaScaleShark = -1; SeaScaleGo = false; SeaRevealAge = -1f; SeaHoldUntil = 0f;
            // Setting the last flash time to -99 clears SeaBoltsHeld's 12 s window right away.
            _flashStage = 0; _flashWaiting = false; _flashLevel = 0f; _seaFlashAt = -99f;
            _perfT = 0f; _perfFrames = 0;
            // Shaders keep the last global value they were given, so the flash is zeroed here
            // directly.
            Shader.SetGlobalFloat("_SeaFlash", 0f);
        }

        static void SeaFault(int bit, string module, System.Exception e)
        {
            // Each fault bit is reported once. The module stays faulted until reset or teardown
            // clears _seaFault.
            if ((_seaFault & bit) != 0) return;
            _seaFault |= bit;
            // When the show module fails (bit 4), its hush, hold and reveal state is cleared, so
            // those conditions in SeaBoltsHeld no longer hold bolts back.
            if (bit == 4) { SeaHush = 0f; SeaHushT = -1f; SeaHoldUntil = 0f; SeaScaleGo = true; if (SeaRevealAge >= 0f) SeaRevealAge = 999f; }
            Debug.LogError("[SWING] dam · sea · the " + module + " module's step threw: it is not stepped again until the sea is reset or rebuilt. " + e);
        }

        static void SeaModuleSteps(float dt)
        {
            // The modules step in this fixed order. A throw in one marks its bit and does not stop
            // the later modules in the same frame.
            if ((_seaFault & 1) == 0) { try { SchoolsStep(dt); } catch (System.Exception e) { SeaFault(1, "schools", e); } }
            if ((_seaFault & 2) == 0) { try { CastStep(dt); } catch (System.Exception e) { SeaFault(2, "cast", e); } }
            if ((_seaFault & 4) == 0) { try { ShowStep(dt); } catch (System.Exception e) { SeaFault(4, "show", e); } }
            if ((_seaFault & 8) == 0) { try { LightStep(dt); } catch (System.Exception e) { SeaFault(8, "light", e); } }
            if ((_seaFault & 16) == 0) { try { SoundStep(dt); } catch (System.Exception e) { SeaFault(16, "sound", e); } }
        }

        /// <summary>Steps the sound module once more, a throw reported as its fault.</summary>
        static void SeaLastSound(float dt) { try { SoundStep(dt); } catch (System.Exception e) { SeaFault(16, "sound", e); } }

        static void SeaPerf()
        {
            // Runs only in the editor or in debug builds.
            if (!Application.isEditor && !Debug.isDebugBuild) return;
            float dt = Time.unscaledDeltaTime;
            if (_perfFrames == 0) { _perfS0 = _perfS1 = SeaHimS; _perfWorst = 0f; _perfZone = SeaZone; }
            _perfFrames++; _perfT += dt; _perfWorst = Mathf.Max(_perfWorst, dt);
            _perfS0 = Mathf.Min(_perfS0, SeaHimS); _perfS1 = Mathf.Max(_perfS1, SeaHimS);
            if (SeaZone != 0) _perfZone = SeaZone;
            // A report goes out every 5 s of unscaled time. For example, 300 frames with a worst
            // frame of 0.05 s logs 60 average and 20 worst. The zone shown is the last non-zero
            // zone seen, or lift when there was none.
            if (_perfT < 5f) return;
            Debug.Log(string.Format("[SWING] dam · sea perf{0} · {1} s {2:0}-{3:0} · {4:0.0} avg {5:0.0} worst · off: {6}",
                SeaHybrid ? " (hybrid)" : "", _perfZone == 1 ? "hall" : (_perfZone == 2 ? "tube" : "lift"), _perfS0, _perfS1, _perfFrames / _perfT, 1f / Mathf.Max(0.0001f, _perfWorst), SeaOffNames[_seaOffMode]));
            _perfT = 0f; _perfFrames = 0;
        }
    }
}
