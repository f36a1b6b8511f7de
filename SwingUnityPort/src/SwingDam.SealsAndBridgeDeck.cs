/*
 * Builds the apex's three laser-cut seal doors and the dam bridge, and steers a body across the
 * bridge's launch gap. ApexSealsBuild rebuilds the whole seal set under one inactive root: it
 * calls SealLeaf for each door, which registers the seal in _axSeals, then dresses the door with
 * SealBorder and SealLamp, whose glass renderers collect in _axSealLamps. Bridge lays the deck as
 * three BuildDeck stretches and puts the middle one in a separate opening span that is active only
 * while _holdOpen is false. The launch ramp is active only while _holdOpen is true. GuideBridgeRun
 * works in the bridge's local frame through Loc, _inv and _rot, and measures distance along the
 * deck as s, which falls as local z rises (see BP).
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    public sealed partial class SwingDam : MonoBehaviour
    {
        // The apex seals: three doors that start closed and are cut open by the player's laser.
        private static void ApexSealsBuild()
        {
            // Destroy the previous root so a level rebuild (rare) cannot stack a second set and leave stale
            // _axSeals entries whose hot materials are already destroyed.
            if (_axSealRoot != null) { _axSealRoot.gameObject.SetActive(false); Destroy(_axSealRoot.gameObject); }
            // Each seal's hot material comes from its own Emissive call rather than from the
            // hierarchy, so it has to be destroyed on its own.
            foreach (ApexSeal s in _axSeals) if (s.hot != null) Destroy(s.hot);
            // The lamp list holds renderers under the old root, so it is cleared together with the
            // seal list.
            _axSeals.Clear(); _axSealLamps.Clear();
            float y = AxY;
            Transform root = _axSealRoot = Group("APEX sealed doors~nomerge", _apex);
            // Every leaf and lamp below is parented here, so the whole set stays hidden until this
            // root is set active.
            root.gameObject.SetActive(false);                         // built inactive

            // ── blast door ────────────────────────────────────
            ApexSeal big = SealLeaf("BLAST DOOR", new Vector3(86f, y, 24f), 0f, 0f,
                4.45f, 0.95f, x0: -6.42f, x1: 6.42f, y0: 0f, y1: 11.3f, t: 0.30f, slab: _steelDark,
                hx0: -0.7f, hx1: 0.7f, hy0: 0f, hy1: 2.3f, tp: 0.18f, plate: _steel,
                startSnd: "blast_door", stopSnd: "blast_door_stop");
            // Only the blast door sets rumble. The shutter and the hatch keep the default.
            big.rumble = true;
            Transform bl = big.leaf;
            foreach (float x in new[] { -4.6f, -2.4f, 2.4f, 4.6f })           // rib cadence
                BoxAB(bl, "APEX seal rib", _steel, new Vector3(x - 0.07f, 0f, -0.19f), new Vector3(x + 0.07f, 4.4f, -0.15f));
            BoxAB(bl, "APEX seal chevrons", _hazard, new Vector3(-6.3f, 0.08f, -0.17f), new Vector3(-0.92f, 0.42f, -0.15f));
            BoxAB(bl, "APEX seal chevrons", _hazard, new Vector3(0.92f, 0.08f, -0.17f), new Vector3(6.3f, 0.42f, -0.15f));
            SealBorder(bl, big, zFace: -0.15f, w: 0.16f);
            Box(big.panel, "APEX seal handle", _steelDark, new Vector3(0.48f, 1.05f, -0.12f), new Vector3(0.05f, 0.3f, 0.06f));
            Sign(bl, new Vector3(-3.5f, 2.9f, -0.165f), Vector3.back, 0.13f, Look.Stencil, new[] { "CORE ISOLATION", "B6-E  ·  01" });
            SealLamp(root, new Vector3(93.2f, y + 3.9f, 23.74f), Vector3.back);

            // ── water gate: SECOND, a ribbed louvre shutter. ─
            float wz = 74.2f;
            // The positional 73.3f and y are the origin. Yaw -90 turns the leaf so its local x
            // runs along the parent's z, and tilt 1 leans it by one degree about its own z.
            ApexSeal water = SealLeaf("SHUTTER", new Vector3(73.3f, y, wz), -90f, 1f,
                drop: 6.7f, fall: 1.3f, x0: -3.08f, x1: 3.08f, y0: 0.3f, y1: PortH, t: 0.12f, slab: _galv,
                hx0: -0.8f, hx1: 0.8f, hy0: 0.3f, hy1: 2.6f, tp: 0.1f, plate: _galv,
                startSnd: "gate_motor", stopSnd: "blast_door_stop");
            Transform gl = water.leaf;
            // Each height gets a rib on each side of the opening, plus a matching rib on the
            // cuttable panel, so the louvres line up across the piece until it is cut free.
            foreach (float yy in new[] { 0.95f, 1.65f, 2.35f })    // louvre rhythm, per side
            { BoxAB(gl, "APEX shutter rib", _steel, new Vector3(-3f, yy, -0.09f), new Vector3(-0.95f, yy + 0.07f, -0.06f));
              BoxAB(gl, "APEX shutter rib", _steel, new Vector3(0.95f, yy, -0.09f), new Vector3(3f, yy + 0.07f, -0.06f));
              BoxAB(water.panel, "APEX shutter rib", _steel, new Vector3(-0.74f, yy, -0.08f), new Vector3(0.74f, yy + 0.07f, -0.05f)); }
            // These ribs are above the opening's top (hy1 2.6) and span the full width, because no
            // hole interrupts them there.
            foreach (float yy in new[] { 3.15f, 3.95f, 4.75f, 5.55f })
                BoxAB(gl, "APEX shutter rib", _steel, new Vector3(-3f, yy, -0.09f), new Vector3(3f, yy + 0.07f, -0.06f));
            BoxAB(gl, "APEX shutter foot", _steelDark, new Vector3(-3.06f, 0.3f, -0.08f), new Vector3(-0.8f, 0.42f, 0.08f));
            BoxAB(gl, "APEX shutter foot", _steelDark, new Vector3(0.8f, 0.3f, -0.08f), new Vector3(3.06f, 0.42f, 0.08f));
            BoxAB(water.panel, "APEX shutter foot", _steelDark, new Vector3(-0.8f, 0.3f, -0.07f), new Vector3(0.8f, 0.42f, 0.07f));
            SealBorder(gl, water, zFace: -0.06f, w: 0.1f);
            Sign(gl, new Vector3(0f, 2.95f, -0.07f), Vector3.back, 0.09f, Look.Stencil, new[] { "RESCUE ACCESS" });
            SealLamp(root, new Vector3(73.81f, y + 5.2f, 77.55f), Vector3.right);

            // ── hatch: LAST, the human one — a bulkhead door. ───────────────
            float hz = 76f;
            // With yaw -90, local x maps onto the parent's z. Leaf x0 = AxCorV0 - hz - 0.02 and x1
            // = AxCorV1 - hz + 0.02 therefore make the wall run from AxCorV0 to AxCorV1 with 0.02
            // of overlap at each end.
            ApexSeal hatch = SealLeaf("HATCH", new Vector3(54.5f, y, hz), -90f, 0f,
                drop: 0f, fall: 0f, x0: -(hz - AxCorV0) - 0.02f, x1: AxCorV1 - hz + 0.02f, y0: 0f, y1: 4.3f, t: 0.24f, slab: _steelDark,
                hx0: -0.55f, hx1: 0.55f, hy0: 0.1f, hy1: 2.05f, tp: 0.16f, plate: _steel,
                startSnd: null, stopSnd: "blast_door_stop");
            Transform hl = hatch.leaf;
            SealBorder(hl, hatch, zFace: -0.12f, w: 0.1f);
            foreach (float n in new[] { -1f, 1f })         // latch pegs locked in the frame
                foreach (float yy in new[] { 0.55f, 1.6f })
                    Box(hl, "APEX hatch dog", _steel, new Vector3(n * 0.6f, yy, -0.16f), new Vector3(0.24f, 0.1f, 0.08f));
            // The wheel and hub sit on the panel rather than the leaf, so they go with the cut
            // piece.
            Cyl(hatch.panel, "APEX hatch wheel", _steelYellow, new Vector3(0f, 1.1f, -0.08f), 0.42f, 0.04f, new Vector3(-90f, 0f, 0f));
            Cyl(hatch.panel, "APEX hatch hub", _steelDark, new Vector3(0f, 1.1f, -0.1f), 0.08f, 0.06f, new Vector3(-90f, 0f, 0f));               // hub
            Sign(hl, new Vector3(0f, 2.55f, -0.125f), Vector3.back, 0.075f, Look.Stencil, new[] { "WATERTIGHT BULKHEAD", "B6-W  ·  02" });
            // This lamp is parented to the hatch leaf rather than to the root, so it moves with
            // that leaf.
            SealLamp(hl, new Vector3(1f, 3.3f, -0.18f), Vector3.back);
        }

        /// <summary>
        /// The leaf is a frame of slab walls around an opening from (hx0, hy0) to (hx1, hy1). The
        /// panel inside the opening is the laser-cuttable part. When the cut completes, the
        /// callback hands this same seal to ApexSealCutThrough.
        /// </summary>
        private static ApexSeal SealLeaf(string word, Vector3 origin, float yaw, float tilt,
            float drop, float fall, float x0, float x1, float y0, float y1, float t, Material slab,
            float hx0, float hx1, float hy0, float hy1, float tp, Material plate,
            string startSnd, string stopSnd)
        {
            ApexSeal s = new ApexSeal { word = word, drop = drop, fall = fall, hx0 = hx0, hx1 = hx1, hy0 = hy0, hy1 = hy1,
                depth = t + 0.04f, startSnd = startSnd, stopSnd = stopSnd };
            Transform leaf = s.leaf = Group("APEX seal · " + word.ToLowerInvariant(), _axSealRoot);
            leaf.localPosition = s.home = origin;
            leaf.localRotation = Quaternion.Euler(0f, yaw, tilt);
            leaf.gameObject.AddComponent<ApexSealPart>();
            // The slab is centred on the leaf's local z = 0, with half its thickness on each side.
            float zB = -t * 0.5f, zF = t * 0.5f;
            // walls around the opening: both sides, the crown, and the sill when the opening does not
            // start at the bottom of the leaf
            BoxAB(leaf, "APEX seal plate", slab, new Vector3(x0, y0, zB), new Vector3(hx0, y1, zF), true, false);
            BoxAB(leaf, "APEX seal plate", slab, new Vector3(hx1, y0, zB), new Vector3(x1, y1, zF), true, false);
            BoxAB(leaf, "APEX seal plate", slab, new Vector3(hx0, hy1, zB), new Vector3(hx1, y1, zF), true, false);
            // A sill is built only when the opening starts above the slab's bottom edge. The hatch
            // (hy0 0.1, y0 0) gets a 0.1 sill. The blast door (0 and 0) and the shutter (0.3 and
            // 0.3) get none.
            if (hy0 > y0 + 0.01f) BoxAB(leaf, "APEX seal sill", slab, new Vector3(hx0, y0, zB), new Vector3(hx1, hy0, zF), true, false);
            // Plate, glowing edges and any details added later go under this panel group, so they
            // move as one piece.
            s.panel = Group("APEX seal piece · " + word.ToLowerInvariant(), leaf);
            s.plate = BoxAB(s.panel, "APEX seal piece plate", plate, new Vector3(hx0, hy0, -tp * 0.5f), new Vector3(hx1, hy1, tp * 0.5f), true, false);
            s.cut = SwingLaserCuttable.Make(s.panel.gameObject, ApexSealSeconds,
                delegate(SwingLaserCuttable c) { ApexSealCutThrough(s); });
            // Every seal gets its own hot material instance. That is why the rebuild destroys them
            // one by one.
            s.hot = Emissive("ApexSealHot", SealWarm);
            // cut seams, hidden until the cut starts
            for (int q = 0; q < 3; q++) { s.seams[q] = Box(leaf, "APEX seal cut", s.hot, Vector3.zero, Vector3.one * 0.01f); s.seamR[q] = s.seams[q].GetComponent<Renderer>(); if (s.seamR[q] != null) s.seamR[q].enabled = false; }
            // glowing edges around the plate, hidden until the cut starts
            float zE = tp + 0.03f;
            // Only the left, top and right edges are made. The bottom of the plate has no glowing
            // edge.
            s.edges[0] = Box(s.panel, "APEX seal cut edge", s.hot, new Vector3(hx0, (hy0 + hy1) * 0.5f, 0f), new Vector3(SeamW, hy1 - hy0, zE));
            s.edges[1] = Box(s.panel, "APEX seal cut edge", s.hot, new Vector3((hx0 + hx1) * 0.5f, hy1, 0f), new Vector3(hx1 - hx0, SeamW, zE));
            s.edges[2] = Box(s.panel, "APEX seal cut edge", s.hot, new Vector3(hx1, (hy0 + hy1) * 0.5f, 0f), new Vector3(SeamW, hy1 - hy0, zE));
            for (int q = 0; q < 3; q++) { s.edgeR[q] = s.edges[q].GetComponent<Renderer>(); if (s.edgeR[q] != null) s.edgeR[q].enabled = false; }
            _axSeals.Add(s);
            return s;
        }

        /// <summary>
        /// Three hazard strips frame the left, right and top of the opening, each 0.012 deep and
        /// ending at zFace. The side strips rise to hy1 + w, so they also fill the two top corners.
        /// The opening's bottom gets no strip.
        /// </summary>
        private static void SealBorder(Transform leaf, ApexSeal s, float zFace, float w)
        {
            // hazard frame around the whole hole, set slightly forward of the face
            BoxAB(leaf, "APEX seal border", _hazard, new Vector3(s.hx0 - w, s.hy0, zFace - 0.012f), new Vector3(s.hx0, s.hy1 + w, zFace));
            BoxAB(leaf, "APEX seal border", _hazard, new Vector3(s.hx1, s.hy0, zFace - 0.012f), new Vector3(s.hx1 + w, s.hy1 + w, zFace));
            BoxAB(leaf, "APEX seal border", _hazard, new Vector3(s.hx0, s.hy1, zFace - 0.012f), new Vector3(s.hx1, s.hy1 + w, zFace));
        }

        private static void SealLamp(Transform p, Vector3 at, Vector3 facing)
        {
            // Abs keeps the box sizes positive whichever way facing points. For Vector3.back the
            // cross product is (-1, 0, 0), which gives side (1, 0, 0) and a housing of 0.26 × 0.16
            // × 0.12.
            Vector3 side = Abs(Vector3.Cross(Vector3.up, facing));
            Box(p, "APEX seal lamp", _steelDark, at, side * 0.26f + Vector3.up * 0.16f + Abs(facing) * 0.12f);
            // The glass is offset 0.065 along facing and is 0.02 deep, so it spans 0.055 to 0.075
            // and stands just past the housing's front face at 0.06.
            Renderer r = Box(p, "APEX seal lamp glass", _axEmergDead, at + facing * 0.065f,
                side * 0.2f + Vector3.up * 0.1f + Abs(facing) * 0.02f).GetComponent<Renderer>();
            if (r != null) _axSealLamps.Add(r);
        }

        private static float TopL { get { return 35.118343f; } }
        /// <summary>
        /// Converts deck distance s, lateral offset lat and height y to a local point. The centre
        /// line is x = -10.34, and z = CityV - s, so s grows toward -z.
        /// </summary>
        private static Vector3 BP(float s, float lat, float y) { return new Vector3(-10.34f + lat, y, CityV - s); }
        /// <summary>
        /// Cable height is interpolated from the city anchor to TopL over s 4.5..ST1, and from TopL
        /// to the island anchor over ST2..IsleAnchorS. Between those it sags along a parabola with
        /// u = (s - ST1) / 141, and at u = 0.5 the drop is 132 × 0.25 = 33 below TopL.
        /// </summary>
        private static float CableYL(float s) { if (s <= ST1) return Mathf.Lerp(CityAnchorTopL, TopL, Mathf.InverseLerp(4.5f, ST1, s)); if (s >= ST2) return Mathf.Lerp(TopL, IsleAnchorTopL, Mathf.InverseLerp(ST2, IsleAnchorS, s)); float u = (s - ST1) / 141f; return TopL - 132f * u * (1f - u); }
        private static float CityAnchorTopL { get { return -2.0816567f; } }
        private static float IsleAnchorTopL { get { return 2.3183432f; } }

        private static bool OnPier(float u, float v, out float y)
        {
            // y is always set to PierYL, even when the point is not on the pier.
            y = PierYL;
            // The first test is a 4.4-wide neck from v 86.6 to PierHeadV0. The second is a 46-wide
            // head from PierHeadV0 to PierHeadV1.
            if (Mathf.Abs(u - PierU) <= 2.2f && v >= 86.6f && v <= PierHeadV0) return true;
            if (Mathf.Abs(u - PierU) <= 23f && v >= PierHeadV0 && v <= PierHeadV1) return true;
            return false;
        }

        /// <summary>
        /// InverseLerp clamps, so the rise is 0 at s 84 and 3 at GapLip. Halfway between them it is
        /// 1.5.
        /// </summary>
        private static float RampRise(float s) { return 3f * Mathf.InverseLerp(84f, GapLip, s); }

        internal static Vector3 RunLanding { get { return W(BP(41f, 0f, DeckYL(41f))); } }

        /// <summary>
        /// The run travels toward falling s and lands at s 41 (see RunLanding), so reaching s 43 or
        /// less counts as clear of the gap.
        /// </summary>
        internal static bool PastRunGap(Vector3 p) { return DeckS(Loc(p).z) <= 43f; }

        // Steers a body up the launch ramp while the span is open and carries it over the gap once launched.
        internal static bool GuideBridgeRun(Rigidbody body, bool grounded, bool jumping, ref bool launched, float dt)
        {
            // Any reason to stop guiding also clears launched, so a later run starts fresh.
            if (!_holdOpen || !_launchRamp || dt <= 0f || body.isKinematic) { launched = false; return false; }
            Vector3 p = Loc(body.position);
            Vector3 v = _inv * body.linearVelocity;
            float s = DeckS(p.z);
            float lat = p.x + 10.34f;
            // Outside s 42..BridgeLen, or more than 5 off the centre line, the body is left alone.
            // Falling below 42 ends a launch.
            if (s < 42f || s > BridgeLen || Mathf.Abs(lat) > 5f) { launched = false; return false; }
            if (!launched)
            {
                // A body is picked up only if it is not jumping, moves toward falling s at 6 or
                // more, is at or beyond GapLip, and sits near the deck. The height tolerance is
                // 1.6 when grounded and 0.4 when airborne, and an airborne body must also have
                // |v.y| of 5 or less.
                if (jumping || v.z < 6f || s < GapLip || Mathf.Abs(p.y - DeckYL(s)) > (grounded ? 1.6f : 0.4f) || (!grounded && Mathf.Abs(v.y) > 5f))
                    return false;
                if (s > 88f)
                {
                    // still on the approach: hold the body to the deck and ease it toward the centre line
                    v.x = Mathf.Lerp(v.x, Mathf.Clamp(-lat, -4f, 4f), 1f - Mathf.Exp(-5f * dt));
                    float next = s - v.z * dt;
                    // v.y is chosen so the body reaches the deck height at its next s in exactly
                    // one step.
                    v.y = (DeckYL(next) - p.y) / dt;
                    body.linearVelocity = _rot * v;
                    return false;
                }
                // Between s 88 and GapLip the run switches to the launch path that follows.
                launched = true;
            }
            // Clamping to at least 23 means a slow run still gets carried across the gap.
            float speed = Mathf.Clamp(v.z, 23f, 52f);
            float ahead = s - speed * dt;
            // k goes from 0 at the lip to 1 at 27 m beyond it. At dt 0.02 and speed 30, each step
            // moves ahead by 0.6 m.
            float k = Mathf.Clamp01((GapLip - ahead) / 27f);
            // While still above the lip, the target follows the ramp surface. Past it, the target
            // blends from the ramp top toward the deck at s 42, plus an arc 16k(1-k) that peaks at
            // 4 m when k is 0.5.
            float y = ahead > GapLip ? DeckYL(ahead) + RampRise(ahead)
                : Mathf.Lerp(DeckYL(GapLip) + 3f, DeckYL(42f), k) + 16f * k * (1f - k);
            // The 0.08 lift keeps the body just above the target height. Lateral speed pulls back
            // toward the centre line at three times the offset, capped at 8.
            body.linearVelocity = _rot * new Vector3(Mathf.Clamp(-3f * lat, -8f, 8f), (y + 0.08f - p.y) / dt, speed);
            return true;
        }

        private static void Bridge()
        {
            Transform g = Group("Bridge", null);
            _bridge = g;
            // The necklace material is created only while _necklace is null, so a rebuild reuses
            // the existing one.
            if (_necklace == null) { _necklaceHdr = new Color(1f, 0.86f, 0.62f) * 3.2f; _necklace = Emissive("DamNecklace", _necklaceHdr); }
            BuildDeck(g, -6f, GapCity);
            _crossingSpan = Group("Opening span~nomerge", g);
            // The opening span needs its own group so it can be toggled apart from the two fixed
            // stretches on either side.
            BuildDeck(_crossingSpan, GapCity, GapLip);
            BuildDeck(g, GapLip, BridgeLen);
            _launchRamp = Group("Launch ramp~nomerge", g);
            Vector3 ramp0 = BP(84f, 0f, DeckYL(84f)), ramp1 = BP(GapLip, 0f, DeckYL(GapLip) + RampRise(GapLip));
            Vector3 rampD = ramp1 - ramp0;
            // The slab is lowered by half its 0.28 thickness, which puts its top surface on the
            // line from ramp0 to ramp1.
            Transform rampTop = Box(_launchRamp, "Steel ramp", _steelDark, (ramp1 + ramp0) * 0.5f - Vector3.up * 0.14f,
                new Vector3(9f, 0.28f, rampD.magnitude), Quaternion.LookRotation(rampD).eulerAngles, true);
            // i runs from 1 to 5, which places five strips at sixths along the ramp and leaves
            // both ends bare.
            for (int i = 1; i < 6; i++) Box(_launchRamp, "Yellow grip strip", _paintYellow, Vector3.Lerp(ramp0, ramp1, i / 6f) + Vector3.up * 0.025f, new Vector3(8.099999f, 0.04f, 0.18f), rampTop.localEulerAngles);
            _launchRamp.gameObject.SetActive(_holdOpen);
            _crossingSpan.gameObject.SetActive(!_holdOpen);
            BuildSuspension(g);
            // The wall BridgeShut raises for the yard's fight: unseen, across the deck 12 m out
            // from the island's end and down both its sides to it, 30 m high (chosen).
            _bridgeWall = Group("Bridge wall~nomerge", g);
            DeckBox(_bridgeWall, "Bridge wall", BridgeLen - 12f, BridgeLen - 11.7f, -7.4f, 7.4f, -1f, 30f);
            foreach (float side in new[] { -1f, 1f })
                DeckBox(_bridgeWall, "Bridge wall", BridgeLen - 12f, BridgeLen, side * 7.2f - 0.15f, side * 7.2f + 0.15f, -1f, 30f);
            _bridgeWall.gameObject.SetActive(_bridgeShut);
        }

        // one stretch of deck between s0 and s1: road, barriers, girder, rails, centre line and colliders
        private static void BuildDeck(Transform g, float s0, float s1)
        {
            const float DTop = 0.15f, Rail = 1.3f, Slab = 1.3f;
            MeshB mB = new MeshB { uvScale = 1f / 2.4f }, mT = new MeshB { uvScale = 1f / 3f }, mG = new MeshB(), mR = new MeshB(), mW = new MeshB();
            Transform col = Group("Deck colliders", g);
            for (float s = s0; s < s1 - 0.01f; s += 3f)
            {
                float s2 = Mathf.Min(s + 3f, s1);
                float y0 = DeckYL(s), y1 = DeckYL(s2);
                mT.Quad(BP(s, -4.5f, y0 + 0.02f), BP(s2, -4.5f, y1 + 0.02f), BP(s2, 4.5f, y1 + 0.02f), BP(s, 4.5f, y0 + 0.02f), Vector3.up);
                foreach (float side in new[] { -1f, 1f })
                {
                    float barIn = side * Barrier, barOut = side * 7.2f;
                    // This is the walkway top between the barrier and the deck edge at 7.2. The
                    // quad below it hangs the girder's outer face from DTop down to -Slab.
                    mB.Quad(BP(s, barIn, y0 + DTop), BP(s2, barIn, y1 + DTop), BP(s2, barOut, y1 + DTop), BP(s, barOut, y0 + DTop), Vector3.up);
                    mG.Quad(BP(s, barOut, y0 + DTop), BP(s2, barOut, y1 + DTop), BP(s2, barOut, y1 - Slab), BP(s, barOut, y0 - Slab), new Vector3(side, 0f, 0f));
                    float yOut = side * 4.5f, ySide = side * Barrier;
                    // These three quads are the crash barrier's road-side face at 4.5, its 0.85
                    // top, and its back face at Barrier.
                    mB.Quad(BP(s, yOut, y0), BP(s2, yOut, y1), BP(s2, yOut, y1 + 0.85f), BP(s, yOut, y0 + 0.85f), new Vector3(-side, 0f, 0f));
                    mB.Quad(BP(s, yOut, y0 + 0.85f), BP(s2, yOut, y1 + 0.85f), BP(s2, ySide, y1 + 0.85f), BP(s, ySide, y0 + 0.85f), Vector3.up);
                    mB.Quad(BP(s, ySide, y0 + DTop), BP(s2, ySide, y1 + DTop), BP(s2, ySide, y1 + 0.85f), BP(s, ySide, y0 + 0.85f), new Vector3(side, 0f, 0f));
                }
                // underbelly
                mG.Quad(BP(s, -7.2f, y0 - Slab), BP(s2, -7.2f, y1 - Slab),
                        BP(s2, 7.2f, y1 - Slab), BP(s, 7.2f, y0 - Slab), Vector3.down);
                // dashed centre line
                if (Mathf.Repeat(s, 9f) < 3f) mW.Quad(BP(s + 0.2f, -0.08f, y0 + 0.03f), BP(s2 - 0.2f, -0.08f, y1 + 0.03f), BP(s2 - 0.2f, 0.08f, y1 + 0.03f), BP(s + 0.2f, 0.08f, y0 + 0.03f), Vector3.up);
                DeckBox(col, "Deck", s, s2, -7.2f, 7.2f, -Slab, 0f);
                foreach (float side in new[] { -1f, 1f })
                {
                    // Min and Max put the lateral bounds in order on both sides, because on the -1
                    // side the values are negative.
                    DeckBox(col, "Crash barrier", s, s2, Mathf.Min(side * 4.5f, side * Barrier),
                        Mathf.Max(side * 4.5f, side * Barrier), 0f, 0.85f);
                    DeckBox(col, "Bridge rail", s, s2, side * 7.1f - 0.05f, side * 7.1f + 0.05f, DTop, Rail);
                }
            }
            foreach (float side in new[] { -1f, 1f })
            {
                // Posts every 2 m include the end at s1 because of the +0.01. The top and mid
                // rails run in the same 3 m steps as the deck.
                for (float s = s0; s <= s1 + 0.01f; s += 2f) Prism(mR, BP(s, side * 7.1f, DeckYL(s) + DTop), BP(s, side * 7.1f, DeckYL(s) + Rail), 0.035f);
                for (float s = s0; s < s1 - 0.01f; s += 3f)
                {
                    float s2 = Mathf.Min(s + 3f, s1);
                    Prism(mR, BP(s, side * 7.1f, DeckYL(s) + Rail), BP(s2, side * 7.1f, DeckYL(s2) + Rail), 0.03f);
                    Prism(mR, BP(s, side * 7.1f, DeckYL(s) + Rail - 0.55f), BP(s2, side * 7.1f, DeckYL(s2) + Rail - 0.55f), 0.025f);
                }
            }
            MeshPiece(g, "Bridge deck", _concDark, mB.Build("DamBridgeConcrete"), collider: true);
            MeshPiece(g, "Bridge road", _asphalt, mT.Build("DamBridgeRoad"), collider: true);
            MeshPiece(g, "Bridge girder", _steelDark, mG.Build("DamBridgeGirder"), collider: true);
            MeshPiece(g, "Bridge rails", _galv, mR.Build("DamBridgeRails"), collider: true);
            // Only the painted line is left without a collider. The box colliders above cover the
            // walkable shapes as well.
            MeshPiece(g, "Bridge line", _paintWhite, mW.Build("DamBridgeLine"), collider: false);
        }
    }
}
