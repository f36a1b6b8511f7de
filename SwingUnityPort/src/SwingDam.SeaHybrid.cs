using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    public sealed partial class SwingDam : MonoBehaviour
    {
        // ======================================================================
        // SEA · the hybrid: the first walk's fish and lights inside the
        // second walk's sea
        // ======================================================================
        private static void HybridFrame(Vector3 me, float dt) {
            // A new root means a new build, so the old sea must be tried again; without this reset
            // a fresh root would keep the last root's result.
            if (!ReferenceEquals(_hybridFor, _root)) { _hybridFor = _root; _hybridOldTried = false; }
            // Passing true marks the try as final even when it fails, so a missing first-walk sea
            // is logged once and not retried every frame.
            if (!_hybridOldTried) HybridReady(true);
            // the caustics, the water's light and the lightning, each scaled
            // by its own slider
            Shader.SetGlobalFloat("_SeaCausticStrength", Shader.GetGlobalFloat("_SeaCausticStrength")
                                              * Mathf.Clamp01(HybridCaustics));
            // The unscaled light colour is kept so the room light's tint follows the sea light and
            // not the slider-scaled value.
            _hybridSeaLight   = Shader.GetGlobalColor("_SeaLightColor");
            Shader.SetGlobalColor("_SeaLightColor", _hybridSeaLight * Mathf.Max(0f, HybridLight));
            Shader.SetGlobalFloat("_SeaFlash", SeaFlash * Mathf.Clamp01(HybridFlash));
            // the reef's pools, scaled
            float fl = Mathf.Max(0f, HybridFloods);
            // The pools are scaled into a separate array each frame, so the slider never compounds
            // on _floodColNow across frames.
            for (int i = 0; i < PaneCracksMost; i++) _hybridFlood[i] = _floodColNow[i] * fl;
            Shader.SetGlobalVectorArray("_SeaFloodCol", _hybridFlood);
            // a container to hang the borrowed pieces on
            if (_hybridHold == null && _sea != null) {
                // The container is made only once a sea exists; while _sea is null it stays null,
                // and the borrow and the room light both wait on it.
                _hybridHold = new GameObject("Sea hybrid~nomerge").transform;
                _hybridHold.SetParent(_sea, false);
                _hybridHold.gameObject.AddComponent<HybridGuard>();
            }
            HybridRoomLight();
            bool wantSpots  = HybridSpots  && _seaOld != null;
            bool wantShafts = HybridShafts && _seaOld != null;
            // Borrowing runs only when a wish changes, because HybridBorrow first gives everything
            // back and then reparents children again.
            if (wantSpots != _hybridSpotsIn || wantShafts != _hybridShaftsIn)
                HybridBorrow(wantSpots, wantShafts);
            // the first walk's fish: its own roots
            bool wantFish = HybridOldFish;
            // The roots are toggled only when the fish switch flips, not every frame.
            if (wantFish != _hybridRootsFish) HybridRoots();
            // With the first walk's fish off, its life is neither stepped nor drawn.
            if (!wantFish) return;
            StepLifeOld(me, dt);
            DrawLifeOld();
        }

        // after the build: the first walk's sea, if it can be had; a failure
        // is logged
        private static void HybridBuilt() {
            // After a build a failed try is not final (last is false), so HybridFrame tries once
            // more with last set to true.
            try { HybridReady(false); }
            catch (Exception e) { Debug.LogException(e); }
        }

        // the first walk's own sea, whatever it could be drawn with
        private static void HybridReady(bool last) {
            _hybridFor = _root;
            string why = null;
            // Shaders are checked before building; without them the old sea is never built.
            if (!SeaShadersOld()) why = "a shader of the first walk's is not here";
            else if (_seaOld == null) {
                try { SeaOld(); }
                catch (Exception e) {
                    Debug.LogException(e);
                    // A half-built old sea is forgotten first, then its object is destroyed, so no
                    // reference points at a destroyed root.
                    Transform h = _seaOld; SeaForgetOld(true);
                    if (h != null) Destroy(h.gameObject);
                }
                if (_seaOld == null) why = "the first walk's sea could not be built";
            }
            // The try counts as done on success or on the last chance; otherwise the method
            // returns quietly and the summary is not logged.
            _hybridOldTried = last || why == null;
            if (!_hybridOldTried) return;
            Debug.Log("[SWING] dam · sea (hybrid) · the sea walk: the reef and the room are the "
                      + "second walk's; "
                      + (why != null ? "the first walk's fish and lights are LEFT OUT (" + why
                                      + "): the second walk's own stay; "
                                      : "fish " + (HybridFirstFish ? "the first walk's" : "the second walk's")
                                        + ", the walkway's spot lights " + (HybridSpots ? "in" : "out")
                                        + ", shafts from above " + (HybridShafts ? "in" : "out") + "; ")
                      + string.Format("the reef's pools at {0:0}%, the net outside at {1:0}%, the water's "
                                  + "light at {2:0}%, the lightning at {3:0}%, the light over the room at {4:0}%",
                                  HybridFloods * 100f, HybridCaustics * 100f, HybridLight * 100f,
                                  HybridFlash * 100f, HybridRoom * 100f));
        }
        /// <summary>
        /// Errors while putting away are logged, not thrown, so teardown goes on.
        /// </summary>
        private static void HybridPutAway() {
            try { HybridRoomLightOff(); HybridGiveBack(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        // the first walk's fish: its module roots on or off
        private static void HybridRoots() {
            // The flag is recorded before the loop so HybridFrame sees the change handled even if
            // no roots exist.
            _hybridRootsFish = HybridOldFish;
            foreach (var kv in _seaRoots)
                if (kv.Value != null)
                    kv.Value.gameObject.SetActive(!SeaOff(kv.Key));
        }

        // the first walk's spot lights and shafts, taken from the first
        // walk's root and hung under the second walk's sea
        private static void HybridBorrow(bool spots, bool shafts) {
            // Every earlier borrow is returned first, so the borrowed list only ever holds the
            // current set.
            HybridGiveBack();
            // The wishes are recorded even when nothing can be borrowed below, so HybridFrame does
            // not call again every frame.
            _hybridSpotsIn = spots; _hybridShaftsIn = shafts;
            if (_seaOld == null || _sea == null || !(spots || shafts)) return;
            if (_hybridHold == null) return;
            // Walked from the end, since SetParent takes children out of _seaOld and would shift
            // the indices ahead.
            for (int i = _seaOld.childCount - 1; i >= 0; i--) {
                Transform t = _seaOld.GetChild(i);
                string nm = t.name;
                // Ordinal prefix matching; any child whose name starts so is taken, not only an
                // exact name.
                bool mine = (spots  && nm.StartsWith("Tank flood", StringComparison.Ordinal))
                         || (shafts && nm.StartsWith("Light shafts", StringComparison.Ordinal));
                if (!mine) continue;
                t.SetParent(_hybridHold, false);
                _hybridBorrowed.Add(t);
            }
            Debug.Log($"[SWING] dam · sea (hybrid) · {_hybridBorrowed.Count} of the first walk's "
                      + "pieces hung under this sea (the walkway's spot lights "
                      + (spots ? "in" : "out") + ", the shafts from above "
                      + (shafts ? "in" : "out") + ")");
        }
        private static void HybridGiveBack() {
            for (int i = 0; i < _hybridBorrowed.Count; i++) {
                Transform t = _hybridBorrowed[i];
                if (t == null) continue;
                // A piece returns to the old root if that still exists; with no root left to hold
                // it, it is destroyed instead of staying under this sea.
                if (_seaOld != null) t.SetParent(_seaOld, false);
                else Destroy(t.gameObject);
            }
            _hybridBorrowed.Clear();
            _hybridSpotsIn = _hybridShaftsIn = false;
        }

        private static void HybridRoomLight() {
            var cam = Camera.main;
            // The room light needs the hybrid, a slider above 1%, the deferred path, an HDR main
            // camera and the container; failing any of these detaches it.
            bool on = SeaHybrid && HybridRoom > 0.01f && SwingRenderPath.Deferred
                      && cam != null && cam.allowHDR && _hybridHold != null;
            if (!on) { HybridRoomLightOff(); return; }
            if (_hybridRoomMat == null) {
                Shader sh = Shader.Find("Swing/SeaRoomLight");
                if (sh == null || !sh.isSupported) {
                    // The missing-shader warning is said only once per run.
                    if (!_hybridRoomSaid) { _hybridRoomSaid = true;
                        Debug.LogWarning("[SWING] dam · sea (hybrid) · the light over the room is left "
                                         + "out: Swing/SeaRoomLight " + (sh == null ? "is not here" : "does not run on this machine")); }
                    return;
                }
                _hybridRoomMat = new Material(sh) { name = "DamSeaRoomLight (hybrid)" };
            }
            if (_hybridCube == null)
                _hybridCube = Resources.GetBuiltinResource<Mesh>("Cube.fbx");
            if (_hybridCube == null) return;
            if (_hybridCb == null) _hybridCb = new CommandBuffer
                { name = "SWING hybrid sea: the light over the room" };
            // the command buffer is filled and attached once per camera; the
            // properties are set every frame, so the slider is live
            if (!ReferenceEquals(_hybridCbCam, cam)) {
                HybridRoomLightOff();
                // The volume covers the pier shafts and at least 17.7 to 46.3 on x, padded by
                // ShaftT on each side.
                float xLo = Mathf.Min(PierShaftU0, 17.7f) - ShaftT;
                float xHi = Mathf.Max(PierShaftU1, 46.3f) + ShaftT;
                float zLo = 16.3f, zHi = 73.6f;
                // the volume spans both rooms, from below the hall's floor
                // to above its crown
                float yLo = -19.281656f;
                // At least 5.6 of crown is counted above the floor, plus the ShaftT pad.
                float yHi = SHFloor + Mathf.Max(SHCrown, 5.6f) + ShaftT;
                Vector3 c = new Vector3((xLo + xHi) * 0.5f, (yLo + yHi) * 0.5f, (zLo + zHi) * 0.5f);
                // The box centre goes through W and _rot, so the volume turns with the dam.
                Matrix4x4 m = Matrix4x4.TRS(W(c), _rot,
                    new Vector3(xHi - xLo, yHi - yLo, zHi - zLo));
                _hybridCb.Clear();
                _hybridCb.DrawMesh(_hybridCube, m, _hybridRoomMat, 0, 0);
                // Drawn before the opaque image effects, so it lights the scene before post
                // effects run on it.
                cam.AddCommandBuffer(CameraEvent.BeforeImageEffectsOpaque, _hybridCb);
                _hybridCbCam = cam;
                Debug.Log("[SWING] dam · sea (hybrid) · the light over the room is on the camera "
                          + "(three projections)");
            }
            // These values are set every frame after the buffer is filled, so slider changes show
            // without rebuilding it.
            _hybridRoomMat.SetVector(HybridRoomA,
                new Vector4(31f, SHV1, 0.6f, 2.9f));
            _hybridRoomMat.SetVector(HybridRoomB, new Vector4(2.7f,
                HybridRoomLux * Mathf.Max(0f, HybridRoom), 0f, 1.6f));
            _hybridRoomMat.SetColor(HybridRoomTint, _hybridSeaLight);
        }
        private static void HybridRoomLightOff() {
            // Safe to call repeatedly; with no camera attached it only clears the field.
            if (_hybridCbCam != null && _hybridCb != null)
                _hybridCbCam.RemoveCommandBuffer(CameraEvent.BeforeImageEffectsOpaque, _hybridCb);
            _hybridCbCam = null;
        }

        // in the hybrid the first walk's floor lights are off, and its flood
        // heads and beams too while its spot lights are borrowed
        private static void HybridLightPieces() {
            if (_ltRoot == null) {
                _hybridBeams = _hybridHeads = _hybridFloorTube = _hybridFloorHall = null;
                _hybridLightFor = null;
                return;
            }
            if (!ReferenceEquals(_hybridLightFor, _ltRoot)) {
                _hybridLightFor = _ltRoot;
                _hybridFloorHall = _ltRoot.Find("Floor light (hall)");
                _hybridFloorTube = _ltRoot.Find("Floor light (tube)");
                _hybridHeads = _ltRoot.Find("Flood heads");
                _hybridBeams = _ltRoot.Find("Flood beams");
            }
            // SetActive is called only on a change, to avoid needless activation work each frame.
            void Show(Transform t, bool on) {
                if (t != null && t.gameObject.activeSelf != on) t.gameObject.SetActive(on);
            }
            bool oldSpots = !SeaHybrid;
            // Flood heads and beams go out only in the hybrid while the spot lights are borrowed,
            // so the walkway is not lit twice.
            bool seaSpots = !SeaHybrid || !_hybridSpotsIn;
            Show(_hybridFloorHall, oldSpots);
            Show(_hybridFloorTube, oldSpots);
            Show(_hybridHeads, seaSpots);
            Show(_hybridBeams, seaSpots);
        }

        // a large-scene height on the sea's frame, the rise taken off
        private static float Yw(float worldY) { return worldY - Rise; }

        // ======================================================================
        // SEA · the shared frame and the two rooms' profiles
        // ======================================================================
        private static float RouteS(Vector3 frame) {
            // sx is the point's projection on the pier line, clamped between v=31 and SHV1.
            float sx = Mathf.Clamp(frame.z, 31f, SHV1);
            float h = (frame.x - PierU) * (frame.x - PierU) + (frame.z - sx) * (frame.z - sx);
            float ax = frame.x - TubeCU, az = frame.z - 31f;
            // Angle on the tube's half circle: 0 east, π west; any point with z above 31 snaps to
            // one end.
            float th = az > 0f ? (ax >= 0f ? 0f : Mathf.PI)
                               : Mathf.Clamp(-Mathf.Atan2(az, ax), 0f, Mathf.PI);
            float ccx = TubeCU + 13f * Mathf.Cos(th), ccz = 31f - 13f * Mathf.Sin(th);
            float t = (frame.x - ccx) * (frame.x - ccx) + (frame.z - ccz) * (frame.z - ccz);
            // Pier and tube both measure s from SHV1; the pier covers 0 to 42.2, so 42.2 should
            // equal SHV1 - 31 for the two parts to meet.
            if (h <= t) return (SHV1 - sx);                 // measured back along the pier
            // Arc length on a radius of 13: at th=π/2, s = 42.2 + 20.42 = 62.62.
            return 42.2f + th * 13f;                        // measured along the tube
        }
        // The route's point and its axes at a measure along it: the pier
        // first, then the tube.
        private static Vector3 RouteAt(float s, out Vector3 fwd, out Vector3 right) {
            s = Mathf.Clamp(s, 0f, RouteLen);
            if (s <= 42.2f) {
                fwd = Vector3.back; right = Vector3.left;
                return new Vector3(PierU, SHFloor, SHV1 - s);
            }
            return TubeAt(s - 42.2f, out fwd, out right);
        }
        private static float Smooth(float a, float b, float x) {
            // Eased step: 0 at or below a, 1 at or above b, 0.5 halfway. When a > b it runs
            // downward, as in Smooth(5.5f, 2f, edge).
            float t = Mathf.Clamp01((x - a) / (b - a)); return t * t * (3f - 2f * t);
        }
        // Profile of (distance, height) pairs, eased between points; before
        // the first point the first height applies, beyond the last the
        // last height does.
        private static float Prof(float[] p, float a) {
            // p must hold at least two numbers, with distances increasing; e.g. {0,1, 4,3} gives 2
            // at a=2.
            if (a <= p[0]) return p[1];
            for (int i = 0; i + 3 < p.Length; i += 2)
                if (a <= p[i + 2]) return Mathf.Lerp(p[i + 1], p[i + 3], Smooth(p[i], p[i + 2], a));
            return p[p.Length - 1];
        }
        // A low ripple on the mouths' ground.
        private static float GroundNoise(float u, float v) {
            return 0.6f * Mathf.Sin(u * 0.9f + v * 0.5f) + ShaftT * Mathf.Sin(u * 0.37f - v * 1.1f + 2f);
        }
        // The sea's own floor at a point of the two rooms, as a height on
        // the sea's frame.
        private static float SeaGround(float u, float v) {
            float a = SandY(u, v) + Rise;
            // Outside the cavern the large scene's floor is returned as it is; the Rise is added
            // in the line above and taken off here.
            if (!InCavern(u, v, 0f)) return a - Rise;// OPEN: the large scene's floor, as it is
            float b = a;
            float upD = Mathf.Max(0f, SHV1 - v);
            // one mouth's ground, from the glass outwards
            void Mouth(bool east) {
                float d = east ? (u - PierShaftU1) : (PierShaftU0 - u);
                // The first 0.8 m beside the glass keeps the large scene's floor.
                if (d < 0.8f) return;
                float cap = east ? 13f : 9.5f;
                float nb = 1f - Smooth(cap - 2f, cap + 2f, upD);
                float sill = Prof(east ? ProfFlatE : ProfLipW, d);
                if (east) sill += 0.2f * GroundNoise(u, v) * Smooth(1.5f, 3.5f, d)
                                                           * (1f - Smooth(10f, 11.5f, d));
                float own = Mathf.Lerp(Mathf.Lerp(sill, Prof(ProfCanyon, d), nb),
                                       Prof(east ? ProfGateE : ProfGateW, d),
                                       Smooth(RecvV, 38.5f, upD));
                // Max only raises the ground; the blend toward PadV fades in across v 29.5 to 31
                // and out near AxU0.
                b = Mathf.Max(b, Mathf.Lerp(PadV, own, Smooth(29.5f, 31f, v)
                                                       * (1f - Smooth(74.5f, AxU0, v))));
            }
            if (v > 29.5f && v < AxU0) { Mouth(false); Mouth(true); }
            float ddx = u - TubeCU, ddz = 31f - v;
            float dd = Mathf.Sqrt(ddx * ddx + ddz * ddz);
            // rim is the angle around the tube's centre in degrees; only the side past -40° gets
            // the mouth.
            float rim = Mathf.Atan2(ddz, ddx) * Mathf.Rad2Deg;
            if (rim > -40f) {                               // the hall-to-tube mouth
                float mg = SeaHallW + 2.7f * Mathf.Clamp01(rim / 180f) - 1.5f + 0.2f * GroundNoise(u, v);
                float beam = 1f - Smooth(SndPassNear, 31.5f, v);
                b = Mathf.Max(b, Mathf.Lerp(PadV, mg, Smooth(7f, 9.7f, dd) * (1f - Smooth(94f, 99f, rim)) * beam));
                // the gate's fin across the tube's doorway, near the
                // cavern's edge
                float edge = DistToCavernEdge(u, v);
                // The fin is built only outside radius FinBU and within 5.5 m of the cavern's
                // edge, dropping to -7 as it nears the edge.
                if (dd > FinBU && edge < 5.5f) {
                    float own = Mathf.Lerp(mg, -7f, Smooth(5.5f, 2f, edge));
                    b = Mathf.Max(b, Mathf.Lerp(PadV, own,
                                   (1f - Smooth(98f, PierHeadV0, rim)) * beam));
                }
            }
            // The deck and both lift shafts reset to the large scene's floor, overriding every
            // raise above, so these run last.
            if (Mathf.Abs(u - PierU) < 4.3f && v > SndPassNear && v < 74.2f) b = a;       // the walkway's deck
            // the two lift shafts stand on the large scene's floor
            if (Mathf.Abs(u - PierU) < 3.2f && Mathf.Abs(v - LiftAV) < 3.2f) b = a;
            if (Mathf.Abs(u - LiftBU) < 3.2f && v > 31f && v < 37.8f) b = a;
            return b - Rise;
        }
        // ======================================================================
        // SEA · keep-outs
        // ======================================================================
        // Distance from the glass of the hall's arch and the tube's arch.
        private static float SeaGlassOff(Vector3 f) {
            // 99 stands for far from every glass, when neither arch applies.
            float band = 99f;
            // the hall's arch
            if (f.z > 28f && f.z < 76.2f) {
                float ax = Mathf.Abs(f.x - PierU);            // the arch's two sides are one
                float ky = f.y - -18.281656f;                  // the hall's base
                float off = ArchOff(ax, ky, 3.5f, 4.8f);
                // Past the hall's ends the distance along z is combined with the arch distance,
                // Euclidean outside and plain z when inside the section.
                float off2 = Mathf.Max(0f, Mathf.Max(31.4f - f.z, f.z - 72.8f));
                if (off2 > 0f) off = off > 0f ? Mathf.Sqrt(off * off + off2 * off2) : off2;
                band = Mathf.Min(band, off);
            }
            // the tube: an arch along a half circle of 13 m round the tube's
            // centre, rising 2.7 m along it
            float tx = f.x - TubeCU, tz = f.z - 31f;
            if (tz < 3f) {
                float rr = Mathf.Sqrt(tx * tx + tz * tz);
                float th = tz > 0f ? (tx >= 0f ? 0f : Mathf.PI)
                                   : Mathf.Clamp(-Mathf.Atan2(tz, tx), 0f, Mathf.PI);
                float ky = f.y - (SHFloor + 2.7f * th / Mathf.PI + 0.25f);
                float off = ArchOff(Mathf.Abs(rr - 13f), ky, 1.3f, 2.65f);
                if (tz > 0f) off = off > 0f ? Mathf.Sqrt(off * off + tz * tz) : tz;
                band = Mathf.Min(band, off);
            }
            return band;
        }
        // Distance from an arch: half an ellipse of half-widths a and b over
        // a straight foot; negative inside, positive outside (an estimate
        // above the foot)
        private static float ArchOff(float ax, float ky, float a, float b) {
            // Below the foot the arch is a straight wall a wide: distance to its corner outside,
            // negative depth inside.
            if (ky <= 0f) { float min = ax - a; return min >= 0f ? Mathf.Sqrt(min * min + ky * ky) : Mathf.Max(min, ky); }
            float x = ax / a, y = ky / b;
            float m = Mathf.Sqrt(x * x + y * y);
            if (m < 1e-4f) return -Mathf.Min(a, b);
            // The ellipse's implicit value divided by its gradient, a first-order distance; it
            // grows less exact away from the curve.
            float gr = Mathf.Sqrt(x * x / (a * a) + y * y / (b * b)) / m;
            return (m - 1f) / Mathf.Max(1e-4f, gr);
        }
        private static void SeaLaneAdd(string name, IList<Vector3> framePts, float radius) {
            if (framePts == null || framePts.Count == 0) return;
            var l = new SeaLaneOut { name = name, p = new Vector3[framePts.Count], r = radius,
                                     lo = framePts[0], hi = framePts[0] };
            for (int i = 0; i < l.p.Length; i++) {
                l.p[i] = framePts[i];
                l.lo = Vector3.Min(l.lo, l.p[i]);
                l.hi = Vector3.Max(l.hi, l.p[i]);
            }
            // Bounds are grown by the lane's radius so InLane's box test rejects early without
            // missing a hit.
            l.lo -= Vector3.one * radius; l.hi += Vector3.one * radius;
            _seaLanes.Add(l);
        }
        private static void SeaBandAdd(string name, Vector3 frameCentre, Vector3 radii) {
            // Radii are held at 0.05 or more so the ellipsoid test never divides by zero.
            _seaBands.Add(new SeaBandOut { name = name, c = frameCentre,
                                           r = Vector3.Max(radii, Vector3.one * 0.05f) });
        }
        // whether a point is kept out: dry space, the hit's corridor, the
        // glass band, the river's bands, the barracuda's lane and the added
        // bands and lanes; tries and drops are counted
        private static bool SeaKeepOut(Vector3 frame, float r) {
            _seaTried++;
            // Each call counts as a try; only a point kept out counts as a drop.
            if (SeaKeepOutWhy(frame, r) == null) return false;
            _seaDropped++; return true;
        }
        /// <summary>
        /// Returns the first reason that applies, in this order, or null when the point is free;
        /// glassBand false skips only the 0.8 m glass test.
        /// </summary>
        private static string SeaKeepOutWhy(Vector3 f, float r, bool glassBand = true) {
            if (DryAt(f, 0.35f + r)) return "a dry space";
            if (f.x > 25f - r && f.x < 40.7f + r && f.z > TowerTop - r && f.z < SndReefEnd0 + r
                && f.y + r > Yw(-13.3f)) return "the hit's corridor";
            float band = SeaGlassOff(f);
            if (glassBand && band < 0.8f + r) return "the glass band";
            if (band < 3f + r) {
                // the river's own inside bands, along the hall's arch and
                // the tube's
                float dy = f.y - -18.281656f;
                if (f.z >= 31f && f.z <= SHV1 && dy + r > 0f && band > 1f - r && band < 2.8f + r) {
                    float ang = Mathf.Atan2(Mathf.Max(0f, dy) / 4.8f, (PierU - f.x) / 3.5f);
                    // Angles on the hall's arch, normalised by its 3.5 and 4.8 half-widths, in
                    // radians.
                    if (ang > 0.42123893f && ang < 1.6207963f)
                        return "the river's band (hall)";
                }
                float tx = f.x - TubeCU, tz = f.z - 31f;
                if (tz <= 0f) {
                    float th = Mathf.Clamp(-Mathf.Atan2(tz, tx), 0f, Mathf.PI);
                    float rr = 42.2f + th * 13f;
                    float ky = f.y - (SHFloor + 2.7f * th / Mathf.PI + 0.25f);
                    if (rr > GateLine - r && rr < SndReefEnd0 + r
                        && ky + r > 0f && band > 0.6f - r && band < 2.2f + r)
                        return "the river's band (tube)";
                }
            }
            float ex = f.x - TubeCU, ez = f.z - 31f;
            float er = Mathf.Sqrt(ex * ex + ez * ez);
            // Only in the tube's south half, a ring 15.9 to 17.7 m from the centre, between
            // heights -12.2 and -10.4 on the large scene's frame.
            if (ez <= 0f && er > 15.9f - r && er < 17.7f + r
                && f.y + r > Yw(-12.2f) && f.y - r < Yw(-10.4f)) {
                float th = Mathf.Clamp(-Mathf.Atan2(ez, ex), 0f, Mathf.PI);
                float rr = 42.2f + th * 13f;
                if (rr > 53f - r && rr < 65f + r)
                    return "the barracuda's lane";
            }
            // the added bands
            foreach (SeaBandOut b in _seaBands) {
                // r pads each ellipsoid's radii, so the test treats a sphere of radius r.
                float ux = (f.x - b.c.x) / (b.r.x + r), uy = (f.y - b.c.y) / (b.r.y + r),
                      uz = (f.z - b.c.z) / (b.r.z + r);
                if (ux * ux + uy * uy + uz * uz < 1f) return b.name;
            }
            // the added lanes
            foreach (SeaLaneOut l in _seaLanes)
                if (InLane(l, f, r)) return l.name;
            return null;
        }
        private static bool InLane(SeaLaneOut l, Vector3 f, float r) {
            if (f.x < l.lo.x - r || f.x > l.hi.x + r || f.y < l.lo.y - r || f.y > l.hi.y + r
                || f.z < l.lo.z - r || f.z > l.hi.z + r) return false;
            float r2 = (l.r + r) * (l.r + r);
            // A single point is a sphere; otherwise each segment is tested by closest point.
            if (l.p.Length == 1) return (f - l.p[0]).sqrMagnitude < r2;
            for (int i = 0; i + 1 < l.p.Length; i++) {
                Vector3 a = l.p[i], d = l.p[i + 1] - a;
                // The clamp keeps the closest point within the segment; the 1e-6 floor handles
                // repeated points.
                float mh = Mathf.Clamp01(Vector3.Dot(f - a, d) / Mathf.Max(1e-6f, d.sqrMagnitude));
                if ((a + d * mh - f).sqrMagnitude < r2) return true;
            }
            return false;
        }
        // How many of a mesh's vertices lie in a dry space or in a
        // swimmer's lane, said to the console.
        private static int SeaCheckMesh(string name, Mesh m) { return SeaCheckMeshAt(name, m, null, true); }
        private static int SeaCheckMeshAt(string name, Mesh m, Transform t, bool lanes) {
            if (m == null) return 0;
            _checkBuf.Clear();
            // The shared buffer is reused, so this is not reentrant.
            m.GetVertices(_checkBuf);
            int dry = 0, lane = 0;
            string why = null;
            for (int i = 0; i < _checkBuf.Count; i++) {
                // With a transform the vertices go to world space and then to the sea's frame;
                // without one they are taken as frame points already.
                Vector3 f = t != null ? Loc(t.TransformPoint(_checkBuf[i])) : _checkBuf[i];
                if (DryAt(f, 0f)) dry++;
                else if (lanes) for (int j = 0; j < _seaLanes.Count; j++) if (InLane(_seaLanes[j], f, 0f)) {
                    lane++; why = _seaLanes[j].name; break; }
            }
            if (dry + lane > 0) Debug.LogWarning($"[SWING] dam · sea check · '{name}': {dry} of its "
                + $"{_checkBuf.Count} vertices in a dry space, {lane} in a swimmer's lane"
                + (why != null ? " (" + why + ")" : ""));
            return dry + lane;
        }
        // A second-walk shader by name, or null with one console line:
        // an absent shader is said, never a white or empty draw.
        private static Shader SeaShader(string name) {
            Shader sh = Shader.Find(name);
            if (sh != null && sh.isSupported) return sh;
            // HashSet.Add is false for a repeat, so each shader is warned about once.
            if (_seaShaderWarned.Add(name))
                Debug.LogWarning("[SWING] dam · sea · the shader " + name + " is "
                    + (sh == null ? "missing" : "not supported here")
                    + ": what it draws is not made");
            return null;
        }

        // Swing/SeaFish: an instanced fish material with its swim, sheen
        // and brightness
        private static Material SeaFishMat(string name, Texture2D tex, float length,
                                           float wave, float waves, float speed, float sheen,
                                           float flap = 0f, float halfSpan = 1f,
                                           float lit = 1.55f, float rim = 0.3f) {
            Shader fsh = SeaShader("Swing/SeaFish");
            if (fsh == null) return null;
            var m = new Material(fsh) { name = name, mainTexture = tex, enableInstancing = true };
            m.SetFloat("_Length", length);
            m.SetFloat("_Wave", wave);
            m.SetFloat("_Waves", waves);
            m.SetFloat("_Speed", speed);
            m.SetFloat("_Sheen", sheen);
            m.SetFloat("_Flap", flap);
            m.SetFloat("_HalfSpan", halfSpan);
            // lit above 1 overbrightens the texture; the default is 1.55.
            m.SetColor("_Color", new Color(lit, lit, lit, 1f));
            m.SetFloat("_Rim", rim);
            return SeaOwn(m);
        }
        // one kind of second-walk fish: a mesh, its material and its count
        private static Kind SeaKind(string name, Mesh mesh, Material mat, int count) {
            // At least one fish, so the arrays are never empty.
            count = Mathf.Max(1, count);
            var k = new Kind { name = name, mesh = mesh, mat = mat, count = count,
                               m = new Matrix4x4[count], phase = new float[count],
                               swim = new float[count], props = new MaterialPropertyBlock(),
                               module = _seaBuilding };
            // Seeded from the name's hash; string hashing can differ between runtimes, so phases
            // are not stable everywhere.
            var rg = new System.Random(name.GetHashCode());
            for (int i = 0; i < count; i++) {
                k.phase[i] = (float)rg.NextDouble() * 6.28f;
                k.swim[i] = 1f;
                // Each fish starts far below the scene until it is stepped.
                k.m[i] = Matrix4x4.TRS(new Vector3(0f, -9999f, 0f), Quaternion.identity, Vector3.one);
            }
            _seaKinds.Add(k);
            // Shared primitive meshes are not put on the release list, so releasing this sea
            // leaves them alone.
            if (mesh != null && mesh != SwingPrimitives.Cube
                && mesh != SwingPrimitives.Cylinder && mesh != SwingPrimitives.Sphere) SeaOwn(mesh);
            SeaOwn(mat);
            SeaWarmAdd(mesh, mat, true);
            return k;
        }
        // one of the second walk's own, on its release list
        private static T SeaOwn<T>(T o) where T : UnityEngine.Object {
            if (o != null) _seaOwned.Add(o);
            return o;
        }
        private static void SeaWarmAdd(Mesh m, Material mat, bool instanced) {
            if (m == null || mat == null) return;
            for (int i = 0; i < _seaWarm.Count; i++)
                if (_seaWarm[i].mesh == m && _seaWarm[i].mat == mat) return;
            _seaWarm.Add(new SeaWarm { mesh = m, mat = mat, inst = instanced });
        }
        // the second walk's own prewarm: every material its fish use, drawn
        // tiny in front of the camera for a few frames, so the driver
        // compiles it before it is shown
        private static void SeaWarmDraw() {
            if (_seaWarmLeft <= 0) return;
            Camera cam = Camera.main;
            if (cam == null) return;
            // Counted down only when a camera exists, so the frames are not spent without drawing.
            _seaWarmLeft--;
            Vector3 at = cam.transform.position + cam.transform.forward;
            if (_warmProps == null) _warmProps = new MaterialPropertyBlock();
            for (int i = 0; i < _seaWarm.Count; i++) {
                SeaWarm w = _seaWarm[i];
                if (w.mesh == null || w.mat == null) continue;
                Matrix4x4 m = Matrix4x4.TRS(at, cam.transform.rotation,
                    Vector3.one * (0.0005f / Mathf.Max(0.0005f, w.mesh.bounds.size.magnitude)));
                if (w.inst && SystemInfo.supportsInstancing) {
                    _warmM[0] = m;
                    // The instanced fish shader reads _Phase and _Swim arrays, so they are set
                    // even for one instance.
                    _warmProps.SetFloatArray("_Phase", _warmF);
                    _warmProps.SetFloatArray("_Swim", _warmF);
                    Graphics.DrawMeshInstanced(w.mesh, 0, w.mat, _warmM, 1, _warmProps,
                        UnityEngine.Rendering.ShadowCastingMode.Off, false, 0, cam,
                        UnityEngine.Rendering.LightProbeUsage.Off);
                } else Graphics.DrawMesh(w.mesh, m, w.mat, 0, cam, 0, null, false, false, false);
            }
        }
        // the second walk's own container for a module, on or off by the
        // module's switch
        private static Transform SeaRoot(string module) {
            if (_sea == null) return null;
            Transform t;
            // A destroyed root (null by Unity's comparison) is rebuilt under the current sea.
            if (_seaRoots.TryGetValue(module, out t) && t != null) return t;
            t = new GameObject("Sea " + module).transform;
            t.SetParent(_sea, false);
            t.gameObject.SetActive(!SeaOff(module));
            _seaRoots[module] = t;
            return t;
        }
    }
}
