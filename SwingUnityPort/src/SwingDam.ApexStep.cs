/*
 * Runs the APEX wing each frame. StepApex first decides whether the wing is drawn, from the
 * player's body and eye positions (ApexIn, ApexNear) or a force flag, and on a change toggles the
 * wing object and calls ApexLifeShow. While the wing is drawn, it eases the door, tank lids,
 * lever, clamp and pod front toward their targets. It also turns level fields (beam, charge,
 * brownout, arc, fog, crack, shadow, emitter) into light intensities, materials, line shapes and
 * looping sounds. The emergency lights, exit signs and panel lamp all follow one timer through
 * ApexEmergencyApply. All state lives in static fields shared with the rest of the partial class,
 * and the door step runs before the drawn check, so the door keeps moving while the wing is put
 * away.
 */
using System;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Swing.UnityPort
{
    public sealed partial class SwingDam : MonoBehaviour
    {
        /// <summary>Wake/sleep hook: the snake ground hook and the wing's hums follow whether the wing is drawn.</summary>
        private static void ApexLifeShow(bool on)
        {
            // The hook is installed only when ours is not already in place; otherwise the
            // remembered previous hook would become our own delegate and the chain would call
            // itself.
            if (on && SwingSnake.GroundHook != _axSnakeHook)
            {
                // Remembers whichever hook was there before, so heights outside the snake tank
                // still come from it.
                _axSnakeHookWas = SwingSnake.GroundHook;
                SwingSnake.GroundHook = _axSnakeHook =
                    (p, from) =>
                    {
                        // Inside the snake tank's footprint the ground is the tank floor. The test
                        // point is moved to the box's centre height, so only x and z decide: a
                        // point well above the tank still counts as inside.
                        var tk = ApexTankOf("snakes");
                        if (tk != null && tk.inside.Contains(new Vector3(p.x, tk.inside.center.y, p.z)))
                            return tk.floor.y;
                        // Outside the tank the earlier hook answers; with no earlier hook, NaN is
                        // returned.
                        return _axSnakeHookWas != null ? _axSnakeHookWas(p, from) : float.NaN;
                    };
            }
            else if (!on && SwingSnake.GroundHook == _axSnakeHook)
                SwingSnake.GroundHook = _axSnakeHookWas;
            if (!on)
            {
                // Putting the wing away fades both hums to zero volume with no position.
                SwingSfx.LoopAt("aquarium_hum", 0f, null, 14f, 1f, 3f);
                SwingSfx.LoopAt("core_hum", 0f, null, 14f, 1f, 3f); // the lab's reactor
                return;
            }
            // MakeApexLife runs at most once: the flag is set before the call, so a build that
            // throws is logged and not retried on the next wake.
            if (_lifeMade) return;
            _lifeMade = true;
            try { MakeApexLife(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>
        /// Builds one exit sign under g: a dark housing box, a face box whose material is swapped
        /// when lit, and the EXIT text, hidden until the emergency lighting reaches it. Abs keeps
        /// box extents positive whichever way facing points. The face sits SeamW in front of the
        /// housing and the word a further 0.011 in front, so each layer shows over the one behind
        /// it.
        /// </summary>
        private static void ApexExit(Transform g, Vector3 at, Vector3 facing)
        {
            // An EXIT sign: a dark housing, a face that lights, and the word, hidden until lit.
            Vector3 across = Abs(Vector3.Cross(Vector3.up, facing));
            Box(g, "APEX exit sign", _steelDark, at, across * 0.72f + Vector3.up * 0.30f + Abs(facing) * 0.08f);
            _apexExitFaces.Add(Box(g, "APEX exit sign face", _axExitDead, at + facing * SeamW,
                across * 0.64f + Vector3.up * 0.23f + Abs(facing) * 0.01f).GetComponent<Renderer>());
            var word = Text(g, "EXIT", at + facing * (SeamW + 0.011f), facing, 0.15f);
            // Text may return null; in that case the sign has only its housing and face.
            if (word != null) { word.gameObject.SetActive(false); _apexExitWords.Add(word.gameObject); }
        }

        /// <summary>Whether a light runs off the wing's own battery:
        /// the panel lamp or one of the emergency lights.</summary>
        private static bool ApexOnBattery(Light l)
        {
            // StepApex uses this to keep these lights out of its brownout list, so brownout
            // scaling never dims them.
            if (l == null) return false;
            if (l == _apexPanelLamp) return true;
            for (int k = 0; k < _apexEmerg.Count; k++) if (_apexEmerg[k].light == l) return true;
            return false;
        }

        private static void ApexPanelLamp(bool lit)
        {
            // The flag is stored even when the lamp is missing; ApexEmergencyApply compares
            // against it so that this method runs only on a change.
            _apexPanelLit = lit;
            if (_apexPanelLamp) _apexPanelLamp.enabled = lit;
            if (_apexPanelLampLens) _apexPanelLampLens.sharedMaterial = lit ? _axEmergLit : _axEmergDead;
            // Once the panel is blown, its screens keep whatever material they have. Otherwise
            // they show the live material only if it exists, and fall back to the plain screen.
            if (!ApexPanelBlown) foreach (var s in _apexPanelScreens)
                if (s) s.sharedMaterial = lit && _axPanelLive ? _axPanelLive : _axScreen;
        }

        /// <summary>The emergency lighting comes up in sequence once switched on.</summary>
        private static void ApexEmergencyStep()
        {
            // The age passed on is the seconds since the switch was thrown, or -1 while the switch
            // is off.
            ApexEmergencyApply(_apexEmergOn ? Time.time - _apexEmergAt : -1f);
        }

        /// <summary>Sets the emergency lights, exit signs and panel lamp for the time
        /// since the switch was thrown; a negative age means off.</summary>
        private static void ApexEmergencyApply(float age)
        {
            // Each unit waits its own beat, then flickers before it stays lit.
            for (int k = 0; k < _apexEmerg.Count; k++)
            {
                var e = _apexEmerg[k];
                // Unit k catches 0.25 + 0.12·k seconds after the switch. For the next 0.2 s it is
                // lit only where Perlin noise exceeds 0.4, then it stays steady. For example, unit
                // 2 starts at 0.49 s and holds from 0.69 s.
                float dQ = age - 0.25f - k * 0.12f;
                bool lit = age >= 0f && dQ > 0f && (dQ > 0.2f || Mathf.PerlinNoise(dQ * 38f, k * 1.7f) > 0.4f);
                if (e.light)
                {
                    // Enabled is written only on a change.
                    if (e.light.enabled != lit) e.light.enabled = lit;
                    if (lit) e.light.intensity = e.i; // keep the level the meshes were built for
                }
                // Switching off rearms every clunk, so the next power-up plays them again.
                if (age < 0f) e.heard = false;
                else if (lit && !e.heard && e.light != null)
                {   // a relay clunk as each unit catches
                    e.heard = true;
                    SwingSfx.Scene("relay_clunk", e.light.transform.position, 0.55f, 12f, 22000f);
                }
                // Materials are swapped only when the state flips; e.lit carries that state across
                // frames.
                if (lit != e.lit)
                {
                    e.lit = lit;
                    var m = lit ? _axEmergLit : _axEmergDead;
                    if (e.a != null) e.a.sharedMaterial = m;
                    if (e.b != null) e.b.sharedMaterial = m;
                }
            }
            // The exit faces and words switch together as a group, 0.05 s before unit 0 can catch.
            bool exitLit = age > 0.2f;        // the word lights as the first red is still catching
            if (exitLit != _apexExitLit)
            {
                _apexExitLit = exitLit;
                foreach (var r in _apexExitFaces) if (r) r.sharedMaterial = exitLit ? _axExitLit : _axExitDead;
                foreach (var w in _apexExitWords) if (w) w.SetActive(exitLit);
            }
            // The panel lamp follows the switch directly, but stays dark once the panel is blown.
            bool paLit = age >= 0f && !ApexPanelBlown;
            if (paLit != _apexPanelLit) ApexPanelLamp(paLit);
        }

        private static void StepApex(Vector3 eye, Vector3 me, float dt)
        {
            // Nothing runs until the wing has been built and its root exists.
            if (!ApexBuilt || _apex == null) return;

            // THE DOOR slides up along an eased curve.
            if (_apexDoor != null && !Mathf.Approximately(_apexDoorK, _apexDoorTo))
            {
                float wasD = _apexDoorK;
                // A full travel takes 1.6 s, and the smoothstep eD eases both ends. At _apexDoorK
                // 0.5, eD is 0.5 and the door sits 1.135 m above its shut height of AxY + 1.125;
                // at 1 it is 2.27 m up.
                _apexDoorK = Mathf.MoveTowards(_apexDoorK, _apexDoorTo, dt / 1.6f);
                float eD = _apexDoorK * _apexDoorK * (3f - 2f * _apexDoorK);
                var dp = _apexDoor.localPosition;
                dp.y = AxY + 1.125f + eD * 2.27f;
                _apexDoor.localPosition = dp;
                Vector3 dAt = ApexDoorAt + Vector3.up * 1.6f;
                // wasD is exactly 0 or 1 only on the first frame after leaving fully shut or fully
                // open, so each sound plays once per movement: the unlock as the door starts
                // opening, the motor as it starts closing.
                if (wasD == 0f) SwingSfx.Scene("turn_door_unlock", dAt, 1f, 14f);
                else if (wasD == 1f) SwingSfx.Scene("gate_motor", dAt, 0.8f);
                // MoveTowards lands exactly on the target, so this logs once, when travel ends.
                if (_apexDoorK == _apexDoorTo)
                    Debug.Log($"[SWING] dam · THE DOOR {(_apexDoorK > 0.5f ? "open" : "shut")}: {dp.y - AxY - 1.125f:0.00} m up in the sea hall's end wall at ({ApexDoorAt.x:0.0}, {ApexDoorAt.y:0.0}, {ApexDoorAt.z:0.0})");
            }

            // THE WING, on and off: drawn when forced, when the door is open and you are
            // near it, or when you are inside.
            bool want = _apexForce || (_apexDoorK > 0.01f && (ApexNear(me) || ApexNear(eye)))
                     || ApexIn(me) || ApexIn(eye);
            if (want != _apexOn)
            {
                // The flag, the wing object and the snake hook all change together, and only on a
                // change.
                _apexOn = want;
                _apex.gameObject.SetActive(want);
                Debug.Log("[SWING] dam · the APEX wing " + (want ? "drawn" : "put away"));
                ApexLifeShow(want);
            }
            // Everything below touches the wing's children and runs only while the wing is drawn.
            if (!want) return;
            // THE LIDS of the tanks rise and settle along an eased curve.
            if (!Mathf.Approximately(_apexLidK, _apexLidTo))
            {
                float wasD = _apexLidK;
                // Lids take 2.4 s. Each rises to t.lift above its shut position along the same
                // smoothstep as the door, and the motor sounds at every tank once when a movement
                // starts from either end.
                _apexLidK = Mathf.MoveTowards(_apexLidK, _apexLidTo, dt / 2.4f);
                float e2 = _apexLidK * _apexLidK * (3f - 2f * _apexLidK);
                foreach (var t in ApexTanks) if (t.lid != null) t.lid.localPosition = t.lidShut + Vector3.up * (t.lift * e2);
                if (wasD == 0f || wasD == 1f)
                    foreach (var t in ApexTanks) SwingSfx.Scene("gate_motor", t.front + Vector3.up * 4f, 0.5f, 14f);
            }
            // THE LEVER swings toward its target, with a sound when it is thrown.
            if (_apexLever != null && !Mathf.Approximately(_apexLeverK, _apexLeverTo))
            {
                float wasD = _apexLeverK;
                // A throw takes 0.35 s and tips the lever to -70° about x. The sound plays only
                // when the lever leaves rest toward on, not on the way back.
                _apexLeverK = Mathf.MoveTowards(_apexLeverK, _apexLeverTo, dt / 0.35f);
                _apexLever.localRotation = Quaternion.Euler(-70f * _apexLeverK, 0, 0);
                if (wasD <= 0f && _apexLeverTo > 0.5f)
                    SwingSfx.Scene("turn_lever_throw", ApexLever, 1f);
            }
            // Beam parts are toggled only when their active state differs.
            bool beam = _apexBeamK > 0.001f;
            foreach (var t in _apexBeamParts)
                if (t != null && t.gameObject.activeSelf != beam) t.gameObject.SetActive(beam);
            // the beam: lights and materials flickering with the beam level
            float flk = beam
                ? 0.82f + 0.18f * Mathf.PerlinNoise(Time.time * 7f, 0.1f) + 0.12f * Mathf.Sin(Time.time * 23f)
                : 0f;
            // flk wanders roughly between 0.70 and 1.12, from the noise plus a 23 rad/s sine. The
            // beam and pad lights scale by flk and by _apexBeamK, and both are off when the beam
            // is off.
            if (_apexBeamLight)
            {
                _apexBeamLight.enabled = beam;
                _apexBeamLight.intensity = 4f * _apexBeamK * flk;
            }
            if (_apexPadLight)
            {
                _apexPadLight.enabled = beam;
                _apexPadLight.intensity = 2.2f * _apexBeamK * flk;
            }
            // Material colours are updated only while the beam is on. The beam's alpha is clamped
            // to 1, while the haze pulses slowly and ignores flk.
            if (beam && _axBeam != null) _axBeam.color = new Color(0.85f, 0.93f, 1f, Mathf.Clamp01(0.95f * _apexBeamK * flk));
            if (beam && _axBeamGlow != null) _axBeamGlow.color = new Color(0.55f, 0.72f, 1f, 0.3f * _apexBeamK * flk);
            if (beam && _axBeamHaze != null) _axBeamHaze.color = new Color(0.4f, 0.55f, 0.9f, (0.07f + 0.03f * Mathf.Sin(Time.time * 3.1f)) * _apexBeamK);
            // The brownout list is filled on the first drawn frame it is empty. It takes every
            // light under the wing, inactive ones included, except the beam, pad, arc, standby and
            // battery lights, and keeps each light's starting intensity beside it. If no such
            // light exists, the scan repeats every frame.
            if (_apexAll.Count == 0)
                foreach (var l in _apex.GetComponentsInChildren<Light>(true))
                    if (l != _apexBeamLight && l != _apexPadLight && l != _apexArcLight && l != _apexStandby && !ApexOnBattery(l))
                    { _apexAll.Add(l); _apexAllI.Add(l.intensity); }
            // The standby light brightens and jitters as the charge builds.
            if (_apexStandby != null)
            {
                // s is the charge level. At s = 0 the intensity is 2·(0.3 + 0.7·brownout); at s =
                // 1 it is 2·2.8 = 5.6, times a noise factor blended 75% toward Perlin·1.4. As s
                // rises the cone narrows from 44° to 30° and the colour whitens. The standby light
                // is dark whenever the beam is on.
                float s = _apexChargeK;
                float vny = s > 0.01f
                    ? Mathf.Lerp(1f, Mathf.PerlinNoise(Time.time * 17f, 4.2f) * 1.4f, 0.35f + 0.4f * s) : 1f;
                _apexStandby.enabled = !beam;
                _apexStandby.intensity =
                    2f * Mathf.Lerp(0.3f + 0.7f * _apexBrown, 1f, s) * (1f + 1.8f * s * s) * vny;
                _apexStandby.color = Color.Lerp(new Color(0.66f, 0.82f, 1f), new Color(0.9f, 0.95f, 1f), s);
                _apexStandby.spotAngle = Mathf.Lerp(44f, 30f, s);
            }
            // Below 0.98 brownout, every listed light dims together to between 65% and 100% of its
            // scaled level, on one shared noise. At 0.98 and above, each light is its stored
            // intensity times _apexBrown.
            float noV = _apexBrown < 0.98f ? Mathf.Lerp(0.65f, 1f, Mathf.PerlinNoise(Time.time * 9f, 0.3f)) : 1f;
            for (int k = 0; k < _apexAll.Count; k++)
                if (_apexAll[k] != null) _apexAll[k].intensity = _apexAllI[k] * _apexBrown * noV;
            // The emergency sequence runs after the brownout scaling, and the red pulse below
            // multiplies whatever intensity the red lights hold at that point.
            ApexEmergencyStep();
            if (ApexRedPulse > 0.001f)
                for (int k = 0; k < _apexRed.Count; k++)
                    if (_apexRed[k] != null) _apexRed[k].intensity *= 1f + 3f * ApexRedPulse;
            if (_apexPodLamp != null && _apexPodGlow > 0.001f)
            {
                // The pod lamp is pulled each frame toward a random value between 1.1 and 2.3, by
                // the glow level. At glow 1 it jumps freely; at low glow it drifts.
                _apexPodLamp.intensity = Mathf.Lerp(_apexPodLamp.intensity, 2f * Random.Range(0.55f, 1.15f), _apexPodGlow);
                _apexPodLamp.color = Color.Lerp(new Color(0.8f, 0.9f, 1f), new Color(0.92f, 0.97f, 1f), _apexPodGlow);
            }
            // The clamp moves toward its target pose.
            if (!Mathf.Approximately(_apexClampK, _apexClampTo))
            {
                // The clamp covers its full range in 0.18 s; ApexClampPose applies the new pose.
                _apexClampK = Mathf.MoveTowards(_apexClampK, _apexClampTo, dt / 0.18f);
                ApexClampPose();
            }
            // The cables shake, each out of phase with the others.
            for (int k = 0; k < _apexCables.Count; k++)
                if (_apexCables[k] != null)
                    _apexCables[k].localPosition = _apexCableAt[k]
                        + Vector3.up * (_apexCablesK * 0.06f * Mathf.Max(0f, Mathf.Sin(Time.time * (23f + k * 7f) + k)));
            // THE ARC: a jagged bolt to the pod glass, a halo along it, a light, and side branches.
            if (_apexArc != null)
            {
                // The bolt, halo, light and branches are shown only above a 1% arc level.
                bool strike = _apexArcK > 0.01f;
                _apexArc.enabled = strike;
                if (_apexArcHalo) _apexArcHalo.enabled = strike;
                if (!strike)
                    foreach (var ar in _apexArcs) if (ar != null) ar.enabled = false;  // the branches stand down too
                if (_apexArcLight) _apexArcLight.enabled = strike;
                if (strike)
                {
                    // The bolt runs from _apexArcFrom to 0.1 m above the pod glass. side is the
                    // horizontal direction across the bolt, used for its sideways wander.
                    Vector3 from = _apexArcFrom;
                    Vector3 to = ApexPodGlass + Vector3.up * 0.1f;
                    int n = _apexArc.positionCount;
                    Vector3 side;
                    {
                        var across = Vector3.Cross(to - from, Vector3.up);
                        side = across.normalized;
                    }
                    // The bolt's shape is reseeded every few frames rather than sliding along.
                    if (Time.time >= _apexArcSeedAt)
                    {
                        _apexArcSeedAt = Time.time + 0.07f;
                        _apexArcSeed = Random.Range(0f, 100f);
                    }
                    // The point buffer is reused and is reallocated only when the line's point
                    // count changes.
                    if (_apexArcPts == null || _apexArcPts.Length != n) _apexArcPts = new Vector3[n];
                    for (int i = 0; i < n; i++)
                    {
                        // Each point lies on the straight line, bowed up by as much as 0.45 m by
                        // sin(πt), plus Perlin wander scaled by the same envelope and a ±0.05 m
                        // jitter. The end factor zeroes the wander and jitter at the first and
                        // last points, so the bolt meets both of its ends. With 9 points, for
                        // example, the middle one (t = 0.5) gets the full bow and wander.
                        float t = (float)i / (n - 1);
                        float env = Mathf.Sin(Mathf.PI * t);
                        float end = (i == 0 || i == n - 1) ? 0f : 1f;
                        float nx = (Mathf.PerlinNoise(t * 3.6f, _apexArcSeed) - 0.5f) * 1.5f;
                        float ny = (Mathf.PerlinNoise(t * 3.6f + 11.3f, _apexArcSeed) - 0.5f) * 1.2f;
                        Vector3 p = Vector3.Lerp(from, to, t) + Vector3.up * (env * 0.45f)
                            + (side * (nx * env + Random.Range(-0.05f, 0.05f)) + Vector3.up * (ny * env + Random.Range(-0.05f, 0.05f))) * end;
                        _apexArcPts[i] = p;
                    }
                    _apexArc.SetPositions(_apexArcPts);
                    // Width and light intensity are redrawn at random each frame for flicker; the
                    // halo copies the bolt's points at a wider width.
                    _apexArc.widthMultiplier = 0.06f + 0.08f * _apexArcK * Random.Range(0.6f, 1.2f);
                    if (_apexArcHalo)
                    {
                        _apexArcHalo.positionCount = n;
                        _apexArcHalo.SetPositions(_apexArcPts);
                        _apexArcHalo.widthMultiplier = (0.45f + 0.35f * _apexArcK) * Random.Range(0.8f, 1.1f);
                    }
                    if (_apexArcLight)
                    {
                        // The arc light sits at the bolt's straight-line midpoint, with a fixed 10
                        // m range.
                        _apexArcLight.transform.position = Vector3.Lerp(from, to, 0.5f);
                        _apexArcLight.intensity = 4f * _apexArcK * Random.Range(0.4f, 1.2f);
                        _apexArcLight.range = 10f;
                    }
                    // THE BRANCHES: fine lines forking sideways off the bolt, each shown at random.
                    for (int k = 0; k < _apexArcs.Count; k++)
                    {
                        var ar = _apexArcs[k];
                        if (ar == null) continue;
                        // Each branch shows on about 70% of frames.
                        bool show = Random.value < 0.7f;
                        ar.enabled = show;
                        if (!show) continue;
                        // A branch starts at the bolt point nearest a random spot 15–75% of the
                        // way along, read back from the line just set. It sprays mostly downward,
                        // with branch 0 leaning to one side and every other branch to the opposite
                        // side.
                        float t = Random.Range(0.15f, 0.75f);
                        Vector3 origin = _apexArc.GetPosition(Mathf.Clamp(Mathf.RoundToInt(t * (n - 1)), 0, n - 1));
                        var spray = Random.onUnitSphere * 0.7f + Vector3.down * 0.5f + side * (k == 0 ? 0.6f : -0.6f);
                        var dir = spray.normalized;
                        for (int i = 0; i < ar.positionCount; i++)
                        {
                            float d = (float)i / (ar.positionCount - 1);
                            // Points run out 0.9–1.8 m per unit of d along dir, with scatter that
                            // grows toward the tip; the first point sits exactly at the origin.
                            ar.SetPosition(i, origin + dir * (d * Random.Range(0.9f, 1.8f)) + Random.insideUnitSphere * 0.1f * d);
                        }
                        ar.widthMultiplier = 0.025f + 0.03f * _apexArcK;
                    }
                }
            }
            // THE FOG sheet, shown and scaled by its level.
            if (_apexFog != null)
            {
                // Below a 2% fog level the sheet is hidden. Above it, the sheet's height is 2.16
                // times the level clamped to 0.2–1, so it never drops below 0.432.
                bool fog = _apexFogK > 0.02f;
                _apexFog.gameObject.SetActive(fog);
                if (fog)
                    _apexFog.localScale = new Vector3(1.9f, 2.16f * Mathf.Clamp(_apexFogK, 0.2f, 1f), 0.01f);
            }
            // The cracks: each web appears once the crack level passes its share.
            {
                // Web k shows once the crack level passes (k + 0.5)/count. With 4 cracks the
                // thresholds are 0.125, 0.375, 0.625 and 0.875, so a level of 0.5 gives 2 webs.
                // ApexPodWebs is called only when the count changes.
                int webs = 0;
                for (int k = 0; k < _apexCracks.Count; k++)
                    if (_apexCrackK > (k + 0.5f) / _apexCracks.Count) webs++;
                if (webs != _apexWebs.Count) ApexPodWebs(webs);
                // THE POD GLASS clouds as it cracks.
                if (_apexPodMesh != null && Mathf.Abs(_apexPodFrost - _apexCrackK) > 0.02f)
                {
                    // Frost catches up with the crack level only after the two differ by more than
                    // 0.02, so ApexPodCraze is not rerun every frame; crazing reaches 0.75 at full
                    // crack.
                    _apexPodFrost = _apexCrackK;
                    ApexPodCraze(_apexPodFrost * 0.75f);
                }
                if (!Mathf.Approximately(_apexPodOpenK, _apexPodOpenTo))
                {
                    // The pod front opens over 0.8 s, and ApexPodFront applies each step.
                    _apexPodOpenK = Mathf.MoveTowards(_apexPodOpenK, _apexPodOpenTo, dt / 0.8f);
                    ApexPodFront();
                }
                // THE SHADOW decal: the current silhouette, faded by its level.
                if (_apexShadow != null)
                {
                    // Shape 0 means no silhouette; any other value indexes _axShadowTex directly.
                    bool show = _apexShadowShape > 0 && _apexShadowK > 0.02f;
                    _apexShadow.gameObject.SetActive(show);
                    if (show && _axShadowTex != null)
                    {
                        _axShadowMat.mainTexture = _axShadowTex[_apexShadowShape];
                        _axShadowMat.color = new Color(0, 0, 0, 0.85f * _apexShadowK);
                    }
                }

                // THE EMITTER'S hum, placed just above the hold.
                if (_apexEmitK > 0.01f) SwingSfx.LoopAt("turn_emitter_hum", _apexEmitK, ApexHold + Vector3.up * 1.4f, 7f, 1f, 3f);
                else SwingSfx.LoopAt("turn_emitter_hum", 0f, null, 14f, 1f, 3f);
                // tank lamps are only lit within 30 units of the eye
                foreach (var t in ApexTanks)
                    if (t.lamp)
                    {
                        // Distances are compared squared against 900, so there is no square root
                        // per tank; the tank's floor point stands for the tank.
                        var d = (t.floor - eye).sqrMagnitude < 30f * 30f;
                        if (t.lamp.enabled != d) t.lamp.enabled = d;
                    }
                // The wing's life step runs last, and only while the wing is drawn.
                ApexLifeStep(eye, me, dt);
            }
        }
        public static bool ApexIn(Vector3 world)
        {
            // Points are tested in the local frame from Loc, first against a height band from AxY
            // - 1 to AxY + 13, then against five boxes in x and z. The boxes overlap at each seam
            // (entry to hall, hall to lab, lab to spine, spine to room), so no gap opens between
            // rooms.
            if (!ApexBuilt) return false;
            Vector3 lo = Loc(world);
            if (!(lo.y >= AxY - 1f && lo.y <= AxY + 11f + 2f)) return false;

            // The entry, the hall, the lab, the spine and the room beyond it.
            bool entry   = lo.x > 46.85f && lo.x < 50.9f && lo.z > 73.2f && lo.z < 78.3f;
            bool hall    = lo.x > 50.4f && lo.x < 58.7f && lo.z > 74.3f && lo.z < 77.7f;
            bool lab     = lo.x > 58.2f && lo.x < 73.7f && lo.z > 69.7f && lo.z < 78.7f;
            bool spine   = lo.x > 73.1f && lo.x < 95.9f && lo.z > 23.6f && lo.z < 78.4f;
            bool room    = lo.x > 76.6f && lo.x < 95.4f && lo.z > 10.1f && lo.z < 24.4f;
            return entry || hall || lab || spine || room;
        }

        /// <summary>The approach in front of the door.</summary>
        private static bool ApexNear(Vector3 world)
        {
            // A box in the local frame: x within 5 of 45, z from 52.1 to 74.2, and height from AxY
            // - 2 to AxY + 7. StepApex uses it, with the door at least 1% open, to draw the wing
            // before you step inside.
            Vector3 lo = Loc(world);
            return lo.y < AxY + 7f && lo.y > AxY - 2f && Mathf.Abs(lo.x - 45f) < 5f && lo.z > 52.1f && lo.z < 74.2f;
        }
    }
}
