/*
 * Builds the dam's approach road, pier, dock lamps, nav lights, rock marks and power-line
 * crossing, and drives the bridge signs and night lighting each frame. ShutNote records a
 * time-stamped history of bridge open/shut changes in _shutAt/_shutWas, and ShutShown replays it
 * against the pose clock so the signs follow a Replay. DockMaterials lazily creates the shared
 * pool, stud and lamp-glass materials that StepNight later fades with the time of day. NavLight
 * registers each flasher in _navLamps for StepNight to blink. ForgetBridge clears the bridge
 * references, the nav lamps and the history.
 */
using System.Collections.Generic;
using UnityEngine;
using static UnityEngine.Mathf;

namespace Swing.UnityPort
{
    public sealed partial class SwingDam : MonoBehaviour
    {
        // === Bridge signs + night marks ==================================

        /// <summary>Records a thrown stroke for the signs to follow. A Replay's no-op.</summary>
        private static void ShutNote(bool closed)
        {
            // A Replay must not write into the history it is reading back.
            if (SwingReplay.Replaying) return;
            float t = Time.time;
            int n = _shutAt.Count;
            // Repeats of the last recorded state are dropped, so entries after the first only mark
            // real changes of state.
            if (n > 0 && _shutWas[n - 1] == closed) return;
            // Trims at most one entry per call, and only when the second entry is over 200 s old.
            // The new first entry is then itself older than the window, so the state at any time
            // in the last 200 s can still be read. For example, at t = 500 with _shutAt[1] = 250,
            // entry 0 goes.
            if (n > 2 && _shutAt[1] < t - 200f) { _shutAt.RemoveAt(0); _shutWas.RemoveAt(0); }
            _shutAt.Add(t);
            _shutWas.Add(closed);
        }

        /// <summary>Does the bridge show shut at this moment? On a Replay, as of the
        /// pose time.</summary>
        private static bool ShutShown(out float t)
        {
            // Outside the Replay branch, t reports the live clock.
            t = Time.time;
            // Uses the live flag when not replaying, when playing from a file, or when there is no
            // history to read.
            if (!SwingReplay.Replaying || SwingReplay.PlayingFile || _shutAt.Count == 0)
            {
                // _shutPosed means the signs were last set from history; they are put back to the
                // live state once, on the first live call.
                if (_shutPosed) { _shutPosed = false; Signs(_bridgeClosed); }
                return _bridgeClosed;
            }
            t = SwingReplay.PoseTime;
            // Times before the first entry take the opposite of the first recorded state.
            bool sh = !_shutWas[0];
            // The last entry at or before the pose time wins. With entries (10 s, shut) and (40 s,
            // open), pose 25 gives shut, and pose 5 gives open from the default.
            for (int i = 0; i < _shutAt.Count && _shutAt[i] <= t; i++) sh = _shutWas[i];
            _shutPosed = true;
            Signs(sh);
            return sh;
        }

        private static void Signs(bool shut)
        {
            // SetActive is called only when the visibility actually changes; the closed sign shows
            // exactly when shut and the open sign exactly when not.
            if (_closedSign != null && _closedSign.gameObject.activeSelf != shut) _closedSign.gameObject.SetActive(shut);
            if (_openSign != null && _openSign.gameObject.activeSelf == shut) _openSign.gameObject.SetActive(!shut);
        }

        private static void ForgetBridge()
        {
            _bridge = null; _openSign = null; _closedSign = null; _blocker = null; _boom = null;
            _bridgeFlash.Clear();
            float z = 0f;
            _boomClear = _boomWait = _blockK = _boomK = z; _holdOpen = false;
            _navLamps.Clear();
            // Resetting _shutPosed stops the next ShutShown from re-posing signs that no longer
            // exist.
            _shutAt.Clear(); _shutWas.Clear(); _shutPosed = false;
        }

        /// <summary>The dam's night lighting: the necklace, the dock pools, studs and
        /// lamp glass, and the nav lights' flashing.</summary>
        private static void StepNight()
        {
            // Ramps from 0 at LampNight 0.2 to 1 at 0.7, so LampNight 0.45 gives 0.5. The same
            // value gates the nav flashing below.
            float night = Clamp01((SwingTimeOfDay.LampNight - 0.2f) / 0.5f);
            if (_necklace != null) _necklace.SetColor("_Color", _necklaceHdr * night);
            if (_dockPoolMat != null)
            {
                float tn = SwingTimeOfDay.LampNight;
                // The pools fade in later and more softly than the necklace, over LampNight 0.45
                // to 0.9.
                float night2 = SmoothStep(0f, 1f, InverseLerp(0.45f, 0.9f, tn));
                // The stud and glass level rises from LampNight 0.12 up to ShaftT.
                float lit = SmoothStep(0f, 1f, InverseLerp(0.12f, ShaftT, tn));
                // Material properties are written only when either level moves by more than 0.01.
                // DockMaterials seeds both at -1, so the first call always writes.
                if (Abs(night2 - _dockNight) > 0.01f || Abs(lit - _dockLit) > 0.01f)
                {
                    _dockNight = night2; _dockLit = lit;
                    // The pool's alpha peaks at 0.14 at full night; its colour stays DockWarm.
                    _dockPoolMat.color = new Color(DockWarm.r, DockWarm.g, DockWarm.b, 0.14f * night2);
                    var hot = DeckStudHdr * lit;
                    // The glass keeps 2% of its brightness at lit 0, so the lamps never read fully
                    // black.
                    var glass = DockGlassHdr * Mathf.Lerp(0.02f, 1f, lit);
                    _deckStud.SetColor("_Color", hot);
                    // The emission colour is set only where the shader exposes that property.
                    if (_deckStud.HasProperty("_EmissionColor")) _deckStud.SetColor("_EmissionColor", hot);
                    _dockGlass.SetColor("_Color", glass);
                    if (_dockGlass.HasProperty("_EmissionColor")) _dockGlass.SetColor("_EmissionColor", glass);
                }
            }
            // The nav lights flash at night, on the pose clock during a Replay.
            if (_navLamps.Count > 0)
            {
                // Using the pose clock during a Replay makes the flashes repeat exactly on
                // replayed frames.
                float t = SwingReplay.Replaying ? SwingReplay.PoseTime : Time.time;
                for (int i = 0; i < _navLamps.Count; i++)
                {
                    var l = _navLamps[i];
                    // A renderer that has been destroyed compares equal to null in Unity and is
                    // skipped.
                    if (l.r == null) continue;
                    // Repeat gives the fraction through the lamp's cycle, and the lamp is on for
                    // the first duty part of it. With period 2.5, duty 0.3 and phase 0, the lamp
                    // is lit for 0.75 s of every 2.5 s. Lamps stay off until night passes 0.05.
                    var m = night > 0.05f && Repeat(t / l.period + l.phase, 1f) < l.duty ? l.on : _navOff;
                    // Swapping sharedMaterial only on change avoids reassigning it every frame.
                    if (l.r.sharedMaterial != m) l.r.sharedMaterial = m;
                }
            }
        }

        // === The dam's own ground ========================================

        /// <summary>The approach road up to the gate.</summary>
        private static void Approach()
        {
            Transform g = Group("Approach road");
            // yT and yE bound the road along the third axis, from the gate end to the far end.
            float yT = 52.14f, yE = 82f;
            Deco(g, "Approach asphalt", _asphalt, new Vector3(-14.84f, G, yT - 0.3f), new Vector3(-5.84f, 0.13234319f, yE + 0.2f));
            Deco(g, "Approach line", _paintWhite, new Vector3(-10.42f, 0.13234319f, yT + 2f), new Vector3(-10.26f, 0.13834319f, yE - 1f));
            // Both sides mirror about the road's centre line at x = -10.34.
            foreach (float side in new[] { -1f, 1f })
            {
                float xo = -10.34f + side * 4.5f, xVeg = -10.34f + side * 9f;
                // The 0.45-wide barrier sits outside xo on either side: from xo outward on the +1
                // side, and from xo - 0.45 to xo on the -1 side.
                Wall(g, "Approach barrier", _concDark, new Vector3(xo - (side > 0 ? 0f : 0.45f), 0, yT + 0.3f), new Vector3(xo + (side > 0 ? 0.45f : 0f), 0.9683432f, yE + 0.2f));
                Wall(g, "Approach barrier", _concDark, new Vector3(Min(xo, xVeg), 0, yT - 0.15f), new Vector3(Max(xo, xVeg), 0.9683432f, yT + 0.3f));
                // Lamps every 9 from yT + 6 while short of yE - 2: z ≈ 58.1, 67.1 and 76.1, three
                // per side.
                for (float y = yT + 6f; y < yE - 2f; y += 9f)
                {
                    Box(g, "Approach lamp", _steelDark, new Vector3(-10.34f + side * CorrHB, 3.618343f, y), new Vector3(0.18f, 7f, 0.18f), default, true);
                    Box(g, "Approach lamp head", _lampHead, new Vector3(-10.34f + side * 4.8f, 7.068343f, y), new Vector3(YColRank, 0.14f, 0.36f), default, false);
                    // Each light aims down and tilts toward the road's centre, since -side points
                    // inward.
                    OutdoorLamp(new Vector3(-10.34f + side * 4.6f, 6.9183435f, y), new Vector3(-side * 0.3f, -1f, 0f), CastGridU, 1.2f);
                }
            }
            Block(-19.34f, yT, -1.3400002f, yE + 1f);
            PostSign(g, new Vector3(-16.74f, G, yE - 4f), Vector3.forward, SchBaitLen, 1.1f, Look.Restricted, "HARBOR DAM", "RESTRICTED AREA");
            PostSign(g, new Vector3(-3.94f, G, yE - 4f), Vector3.forward, 0.2f, 1.1f, Look.Deadly,
                "YOU ARE ENTERING", "A RESTRICTED AREA", "USE OF DEADLY FORCE AUTHORIZED");
            PostSign(g, new Vector3(-3.94f, G, yT + 9f), Vector3.forward, 0.2f, 1f, Look.Notice, "ALL VEHICLES", "STOP AT THE GATE");
        }

        private static void Pier()
        {
            Transform g = Group("Pier");
            // foot is the slab underside, FinSink below the deck.
            float deck = PierYL, foot = PierYL - FinSink;
            Slab(g, "Pier stem", _concDam, new Vector3(42.8f, foot, 85.5f), new Vector3(YT2V, deck, PierHeadV0));
            Slab(g, "Pier T-head", _concDam, new Vector3(ST1, foot, PierHeadV0), new Vector3(68f, deck, PierHeadV1));
            Wall(g, "T-head face", _concDam, new Vector3(ST1, -9.952662f, 115.9f), new Vector3(68f, foot, PierHeadV1));
            Deco(g, "Pier deck paint", _paintYellow, new Vector3(22.2f, deck + 0.004f, 116.05f), new Vector3(67.8f, deck + 0.01f, 116.2f));
            // Pairs of piles every 6 down the stem, 1.7 either side of its centre line. Each runs
            // from DamFoot up to the slab underside at deck - FinSink.
            for (float z = 89.5f; z < PierHeadV0; z += 6f)
                foreach (float side in new[] { -1f, 1f })
                    Cyl(g, "Pile", _concDark, new Vector3(PierU + side * 1.7f, DamFoot, z), FinSink, deck - FinSink - DamFoot, default, false);
            for (float x = 24f; x <= MegU0; x += 6f)
                Cyl(g, "Pile", _concDark, new Vector3(x, DamFoot, 113f), FinSink, deck - FinSink - DamFoot, default, false);
            // All rail posts and bars collect into one mesh built after the loop. The colliders
            // are separate invisible boxes.
            var bats = new MeshB();
            var rails = Group("Pier rail colliders", g);
            foreach (float side in new[] { -1f, 1f })
            {
                float ox = PierU + side * 2.1200001f;
                // Posts every 2 down the stem; the 112.01 limit lets float steps still include z =
                // 112.
                for (float z = PierStemV0; z <= 112.01f; z += 2f)
                    Prism(bats, new Vector3(ox, deck, z), new Vector3(ox, deck + 1.1f, z), 0.03f);
                Prism(bats, new Vector3(ox, deck + 1.1f, PierStemV0), new Vector3(ox, deck + 1.1f, PierHeadV0), 0.03f);
                Prism(bats, new Vector3(ox, deck + 0.55f, PierStemV0), new Vector3(ox, deck + 0.55f, PierHeadV0), 0.025f);
                var rl = new GameObject("Pier rail").transform; rl.SetParent(rails, false);
                rl.localPosition = new Vector3(ox, deck + 0.55f, 99.25f);
                // One box along the stem, 25.5 long and centred at 99.25, so it spans z 86.5 to
                // 112.
                rl.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.08f, 1.1f, 25.5f);
                // The T-head rail runs either side of the stem.
                float xa = side < 0 ? ST1 : YT2V, xb = side < 0 ? 42.8f : 68f;
                // The +0.01 keeps the last post at xb despite float accumulation.
                for (float x = xa; x <= xb + 0.01f; x += 2f) Prism(bats, new Vector3(x, deck, 112.08f), new Vector3(x, deck + 1.1f, 112.08f), 0.03f);
                Prism(bats, new Vector3(xa, deck + 1.1f, 112.08f), new Vector3(xb, deck + 1.1f, 112.08f), 0.03f);
                var rlo = new GameObject("Pier rail").transform; rlo.SetParent(rails, false);
                rlo.localPosition = new Vector3((xa + xb) * 0.5f, deck + 0.55f, 112.08f);
                rlo.gameObject.AddComponent<BoxCollider>().size = new Vector3(xb - xa, 1.1f, 0.08f);
            }
            MeshPiece(g, "Pier rails", _galv, bats.Build("DamPierRails"), false, true);
            // Fenders every 3.5 hang 2.3 below the deck on the seaward face.
            for (float x = 23.5f; x <= 66.6f; x += 3.5f)
                Cyl(g, "Fender", _rubber, new Vector3(x, deck - 2.3f, 116.72f), 0.42f, 2.3f, default, false);
            // Bollards every 8 from x 25: 25, 33, 41, 49, 57 and 65.
            for (float x = 25f; x <= 65.1f; x += 8f)
            {
                Cyl(g, "Bollard", _steelDark, new Vector3(x, deck, 115.6f), 0.42f, 0.55f, default, true);
                Cyl(g, "Bollard cap", _steelDark, new Vector3(x, deck + 0.55f, 115.6f), 0.6f, 0.1f, default, false);
            }
            // The cleats sit at the same x values later published as BerthCleatA and BerthCleatB.
            foreach (float x in new[] { SndPassNear, 60f })
            {
                Box(g, "Cleat", _galv, new Vector3(x, deck + 0.08f, 116.15f), new Vector3(0.45f, 0.08f, 0.08f), default, false);
                Box(g, "Cleat foot", _galv, new Vector3(x, deck + 0.03f, 116.15f), new Vector3(0.12f, 0.06f, 0.1f), default, false);
            }
            foreach (float x in new[] { 25f, 50f })
                for (int i = 0; i < 7; i++) Box(g, "Ladder rung", _galv, new Vector3(x, deck - 0.35f - i * ShaftT, 116.58f), new Vector3(0.5f, 0.04f, 0.05f), default, false);
            // Dock lights the berth works under
            var pools = new MeshB();
            // Min/max corners in (x, z) of the T-head and stem slabs. Each pool is clipped to
            // both, so a light near the junction covers both slabs without spilling onto water.
            Vector2
                tB = new Vector2(ST1, PierHeadV0), tA = new Vector2(68f, PierHeadV1),
                sB = new Vector2(42.8f, 85.5f), sA = new Vector2(YT2V, PierHeadV0);
            int dockStd = 0;
            // Six standards on the T-head's landward edge, arms leaning seaward along +z.
            foreach (float x in new[] { -20f, -12f, -4f, 7.2f, MegY1, RampB0 })
            {
                Vector3 lamp = DockStandard(g, new Vector3(PierU + x, deck, 112.45f), Vector3.forward, 5.2f, 2.3f, 0f, true);
                DockPool(pools, lamp, 6.5f, tB, tA); DockPool(pools, lamp, 6.5f, sB, sA);
                dockStd++;
            }
            // Three stem standards at z 90, 97 and 104 on alternating sides. Vector3.left * side
            // turns each arm back over the stem; the +1 side, at PierU + 1.98, leans toward -x.
            foreach (var off in new[] { (90f, 1f), (97f, -1f), (104f, 1f) })
            {
                Vector3 lamp = DockStandard(g, new Vector3(PierU + off.Item2 * 1.98f, deck, off.Item1), Vector3.left * off.Item2, 5.2f, 1.6f, 0f, true);
                DockPool(pools, lamp, 6.5f, sB, sA); DockPool(pools, lamp, 6.5f, tB, tA);
                dockStd++;
            }
            Box(g, "Dock flood", _steelDark, new Vector3(59f, deck + 4.86f, 114.2f), new Vector3(0.3f, 0.2f, 0.3f), new Vector3(28f, -12f, 0f), false);
            Box(g, "Dock flood glass", _dockGlass, new Vector3(58.97f, deck + 4.76f, 114.3f), new Vector3(0.24f, 0.03f, 0.24f), new Vector3(28f, -12f, 0f), false);
            // DockLight is given a world position and direction, so the group-local values go
            // through g.
            DockLight(g.TransformPoint(new Vector3(58.97f, deck + 4.7f, 114.3f)),
                      g.TransformDirection(new Vector3(-0.2f, -1f, 0.52f)), Ring1, 2.2f, 100f);
            int studs = 0;
            // Deck studs along the T-head's edge, across its ends and down the stem.
            for (float x = 23f; x <= 67.1f; x += 2f) { DeckStud(g, new Vector3(x, deck + 0.018f, 116.36f), 0f); studs++; }
            foreach (float side in new[] { -1f, 1f })
            {
                // Across each end at PierU ± 22.86, z 112.5, 113.8 and 115.1.
                for (float z = 112.5f; z < 116.2f; z += 1.3f) { DeckStud(g, new Vector3(PierU + side * 22.86f, deck + 0.018f, z), 0f); studs++; }
                for (float z = YStartV; z < 111.5f; z += 3f) { DeckStud(g, new Vector3(PierU + side * 1.9000001f, deck + 0.018f, z), 0f); studs++; }
            }
            // Built only after every standard has added its pools.
            DockPoolsDone(g, pools, "DamPierPools");
            UnityEngine.Debug.Log($"[SWING] dam · lights on the island's pier: {dockStd} standards 5.2 m up (six along the T-head, three down the stem), a flood over the gangway, {studs} studs along the deck's edges, each standard's pool painted on the deck; the real light is the yard's pool — the nearest six lamps from sunset on (four on the forward path), two with shadows; nothing of it shows by day");
            PostSign(g, new Vector3(49.2f, deck, 112.7f), Vector3.forward, 0.16f, 1f, Look.Restricted, "HARBOR DAM · PIER 1", "AUTHORIZED VESSELS ONLY");
            Sign(g, new Vector3(47.25f, deck + 1.7f, 90.5f), Vector3.right, 0.13f, Look.Danger, "DEEP WATER", "NO SWIMMING");
            // Green at the east end and red at the west share period 2.5 and duty 0.3. Red's phase
            // of 0.5 puts its flash half a cycle later, so the two alternate.
            NavLight(g, new Vector3(67.6f, deck, 116.1f), _navGreenMat(), 2.5f, 0.3f, 0f);
            NavLight(g, new Vector3(22.4f, deck, 116.1f), _navRedMat(), 2.5f, 0.3f, 0.5f);
            // The berth lies at sea level seaward of the T-head face, on the stem's centre line.
            BoatBerth = new Pose(W(PierU, SeaL, 121.3f), Quaternion.Euler(0, YawL(-1f, 0f), 0));
            BerthApproach = W(115f, SeaL, 121.3f + 4f);
            BerthCleatA = W(SndPassNear, deck + 0.12f, 116.15f);
            BerthCleatB = W(60f, deck + 0.12f, 116.15f);
            BerthGangway = W(ShowHushCaseS, deck, 115.7f);
            // The zone box covers the T-head footprint from 1 below the deck to 4 above, out to z
            // 117.5.
            AddZone("pier", new Vector3(ST1, deck - 1f, PierHeadV0), new Vector3(68f, deck + 4f, 117.5f));
        }

        // === Dock lamps ===================================================

        private static void DockMaterials()
        {
            // Creates the materials once; later calls return at once. Callers invoke this before
            // touching _deckStud or _dockGlass.
            if (_dockPoolMat != null) return;
            // A radial falloff: alpha is (1 - 2d)³ for distance d from the centre. The centre
            // gives 1, d = 0.25 gives 0.125, and d = 0.5 or more gives 0.
            _dockPoolTex = Paint(64, 64, (u, v) =>
            {
                float r = Clamp01(1f - Vector2.Distance(new Vector2(u, v), new Vector2(0.5f, 0.5f)) * 2f);
                return new Color(1f, 1f, 1f, r * r * r);
            }, true, false);
            // Clamp keeps the zero-alpha border from wrapping into a clipped pool's edge.
            _dockPoolTex.wrapMode = TextureWrapMode.Clamp;
            // Starts fully transparent; StepNight raises the alpha with the night.
            _dockPoolMat = Additive("DamDockPool", new Color(DockWarm.r, DockWarm.g, DockWarm.b, 0f));
            _dockPoolMat.mainTexture = _dockPoolTex;
            // Pull the pools forward in depth so they don't fight the deck.
            if (_dockPoolMat.HasProperty("_OffsetFactor")) { _dockPoolMat.SetFloat("_OffsetFactor", -4f); _dockPoolMat.SetFloat("_OffsetUnits", -4f); }
            _deckStud = Emissive("DamDeckStud", DeckStudHdr);
            _dockGlass = Emissive("DamDockLampGlass", DockGlassHdr);
            // -1 can't match any smoothstep level, so StepNight's first pass always writes.
            _dockNight = _dockLit = -1f;
        }

        /// <summary>A dock lamp standard and its arm; returns the point on the deck
        /// under its head.</summary>
        private static Vector3 DockStandard(Transform parent, Vector3 foot, Vector3 lean, float height, float arm, float drop, bool solid)
        {
            DockMaterials();
            // lean is flattened and normalised. A purely vertical lean becomes a zero vector,
            // which gives yaw 0 and an arm of zero length.
            lean.y = 0f; lean.Normalize();
            // Atan2(x, z) makes +z a yaw of 0° and +x a yaw of 90°, matching the Euler y rotation
            // used on each box.
            float yaw = Atan2(lean.x, lean.z) * Mathf.Rad2Deg;
            Vector3 cap = foot + Vector3.up * height;
            Vector3 head = cap + lean * arm;
            Box(parent, "Dock lamp post", _steelDark, foot + Vector3.up * (height * 0.5f), new Vector3(0.14f, height, 0.14f), new Vector3(0f, yaw, 0f), solid);
            Box(parent, "Dock lamp arm", _steelDark, cap + lean * (arm * 0.5f - 0.03f) + Vector3.down * 0.05f, new Vector3(0.1f, 0.1f, arm + 0.2f), new Vector3(0f, yaw, 0f), false);
            // The brace is tilted -48° about its own x axis between post and arm.
            Box(parent, "Dock lamp brace", _steelDark, cap + lean * 0.42f + Vector3.down * 0.5f, new Vector3(0.06f, 0.06f, 1.25f), new Vector3(-48f, yaw, 0f), false);
            Box(parent, "Dock lamp head", _steelDark, head + Vector3.down * 0.02f, new Vector3(0.44f, 0.16f, RiverScale), new Vector3(0f, yaw, 0f), false);
            Box(parent, "Dock lamp glass", _dockGlass, head + Vector3.down * SchAnthiasLen, new Vector3(0.36f, 0.04f, 0.64f), new Vector3(0f, yaw, 0f), false);
            // The light starts 0.16 below the head, with a range of the drop height plus 9.
            DockLight(parent.TransformPoint(head + Vector3.down * 0.16f), Vector3.down, height + drop + 9f, 2f, 118f);
            // Returns the head's x and z at foot height minus drop. A T-head standard at z 112.45
            // leaning +z with arm 2.3 gives z 114.75 on the deck.
            return new Vector3(head.x, foot.y - drop, head.z);
        }

        /// <summary>One standard's pool of light on the deck, clipped to the given
        /// rectangle.</summary>
        private static void DockPool(MeshB m, Vector3 under, float radius, Vector2 min, Vector2 max)
        {
            // Maps the full square of side 2 × radius onto 0..1 UVs centred under the lamp. A
            // clipped quad keeps the full pool's UVs, so the cut edge shows the matching slice of
            // the falloff.
            Vector2 UV(float x, float z) => new Vector2((x - under.x) / (2f * radius) + 0.5f, (z - under.z) / (2f * radius) + 0.5f);
            // Intersects the pool's square with the slab rectangle; min.y and max.y hold z bounds.
            float x0 = Max(under.x - radius, min.x), x1 = Min(under.x + radius, max.x);
            float z0 = Max(under.z - radius, min.y), z1 = Min(under.z + radius, max.y);
            // A clip narrower than 0.2 on either axis adds no quad, which covers a slab out of
            // reach of the lamp.
            if (x1 - x0 < 0.2f || z1 - z0 < 0.2f) return;
            // Lifted 0.03 above the surface, on top of the depth offset set in DockMaterials.
            float y = under.y + 0.03f;
            int a = m.Vert(new Vector3(x0, y, z0), Vector3.up, UV(x0, z0));
            int b = m.Vert(new Vector3(x0, y, z1), Vector3.up, UV(x0, z1));
            int c = m.Vert(new Vector3(x1, y, z1), Vector3.up, UV(x1, z1));
            int d = m.Vert(new Vector3(x1, y, z0), Vector3.up, UV(x1, z0));
            // Two triangles sharing a and c make up the quad.
            m.t.Add(a); m.t.Add(b); m.t.Add(c); m.t.Add(a); m.t.Add(c); m.t.Add(d);
        }

        private static void DockPoolsDone(Transform parent, MeshB m, string name)
        {
            // An empty builder yields no object at all.
            if (m.v.Count == 0) return;
            DockMaterials();
            MeshPiece(parent, "Dock light pools~nomerge", _dockPoolMat, m.Build(name), false, false);
        }

        /// <summary>A deck stud light.</summary>
        private static void DeckStud(Transform parent, Vector3 at, float yaw = 0f)
        {
            DockMaterials();
            Box(parent, "Deck stud", _deckStud, at, new Vector3(0.14f, 0.036f, 0.14f), new Vector3(0f, yaw, 0f), false);
        }

        // === Nav lights ===================================================

        private static Material _navGreenMat() => _navGreen ?? (_navGreen = Emissive("DamNavGreen", new Color(0.1f, 1f, 0.3f) * 5f));
        /// <summary>
        /// Each nav colour's emissive material is made on first request and cached in its field.
        /// </summary>
        private static Material _navRedMat() => _navRed ?? (_navRed = Emissive("DamNavRed", new Color(1f, 0.08f, 0.05f) * 5f));
        private static Material _navWhiteMat() => _navWhite ?? (_navWhite = Emissive("DamNavWhite", new Color(1f, 0.97f, 0.9f) * 6f));

        private static void NavLight(Transform g, Vector3 foot, Material on, float period, float duty, float phase)
        {
            // One dark material is shared by every nav lamp while unlit.
            if (_navOff == null) _navOff = Std("DamNavOff", 0x1A1D20, ShaftT, 0f);
            Box(g, "Nav post", _steelDark, foot + Vector3.up * 1f, new Vector3(0.14f, 2f, 0.14f), default, true);
            // The ball starts unlit; StepNight swaps its sharedMaterial to on during each flash.
            Transform l = Ball(g, "Nav light~nomerge", _navOff, foot + Vector3.up * 2.15f, 0.3f);
            // Registration is what makes the lamp flash. ForgetBridge's clearing of _navLamps
            // stops it.
            _navLamps.Add(new NavLamp { r = l.GetComponent<Renderer>(), on = on, period = period, duty = duty, phase = phase });
        }

        // === Rock marks on the open water =================================
        // Two cairns, each with a beacon tower and a white flasher.

        private static void NavMarks()
        {
            Transform g = Group("Rock marks");
            // One mark at x = -100 and one at YStartV, each 5 less than CoastV at its x.
            foreach (var mark in new[] { (-100f, 0f), (YStartV, 0f) })
            {
                float x = mark.Item1, z = CoastV(x) - 5f;
                // Adding x to the seed gives each cairn a different boulder.
                Transform c = MeshPiece(g, "Cairn", _rockDark, Boulder(39441 + (int)x, true, "DamCairn"), false, true);
                c.localPosition = new Vector3(x, -6.7526627f, z);
                c.localScale = new Vector3(4.5f, 3.2f, 4f);
                // The collider size is in the cairn's local units, so localScale stretches it with
                // the mesh.
                c.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.82f, RiverScale, 0.82f);
                Box(g, "Beacon tower", _signBlack, new Vector3(x, -3.9526625f, z), new Vector3(0.5f, GateHalf, 0.5f), default, true);
                Box(g, "Beacon band", _signYellow, new Vector3(x, -3.1526625f, z), new Vector3(0.52f, 0.9f, 0.52f), default, false);
                // A 10 s cycle with duty 0.08 gives 0.8 s of light. A mark with x > 0 gets phase
                // 0.35, so the two need not flash together.
                NavLight(g, new Vector3(x, -1.9526625f, z), _navWhiteMat(), 10f, 0.08f, x > 0f ? 0.35f : 0f);
            }
        }

        // === Lines out ====================================================
        // Eight conductors from the switchyard over the channel on two crossing
        // towers, the far one on a caisson, with spurs from the shore pylons and
        // feeds down to the caisson's terminals.

        private static void LinesOut()
        {
            Transform g = Group("Lines out");
            Vector3 st = BP(193f, ST1, G), ca = BP(8f, ST1, -3.8816566f);
            var lat = new MeshB(); var wire = new MeshB(); var term = new MeshB();
            // The caisson spans 3.5 either way around ca, from an absolute height of -13.95 up to
            // ca's height.
            BoxAB(g, "Crossing caisson", _concDam, ca + new Vector3(-3.5f, -13.952662f - ca.y, -3.5f), ca + new Vector3(3.5f, 0f, 3.5f), true, true);
            // ends[0] holds the switchyard tower's eight attachment points and ends[1] the caisson
            // tower's, in the same order.
            var ends = new List<Vector3>[2];
            int n2 = 0;
            foreach (Vector3 u in new[] { st, ca })
            {
                LatticeTower(lat, u, 6f, 2.4f, FirstLightTo, 9);
                var aim = new List<Vector3>(8);
                // Per tower, the lower row's four points come first (indices 0-3), then the upper
                // row's (4-7).
                foreach (float rowY in new[] { 26f, 31f })
                {
                    LatticeBeam(lat, u + new Vector3(-7f, rowY, 0), u + new Vector3(7f, rowY, 0), 0.9f, 7);
                    foreach (float off in new[] { -6.2f, -3.6f, 3.6f, 6.2f })
                    {
                        Insulator(g, u + new Vector3(off, rowY - 0.1f, 0), 1.6f, 0.26f, true);
                        // Each conductor hangs 1.7 below its cross-arm, at the foot of a 1.6
                        // insulator.
                        aim.Add(u + new Vector3(off, rowY - 1.7f, 0));
                    }
                }
                Transform bl = Ball(g, "Crossing light~nomerge", _aviationOff, u + Vector3.up * 34.5f, 0.45f);
                // The beacon is registered in _aviationLamps, the list kept for the crossing
                // lights.
                _aviationLamps.Add(bl.GetComponent<Renderer>());
                var trg = new GameObject("Crossing tower").transform; trg.SetParent(g, false);
                trg.localPosition = u + Vector3.up * Ring1;
                trg.gameObject.AddComponent<BoxCollider>().size = new Vector3(GateHalf, FirstLightTo, GateHalf);
                ends[n2++] = aim;
            }
            Block(st.x - 3.2f, st.z - 3.2f, st.x + 3.2f, st.z + 3.2f);
            FileWall(st + new Vector3(-3, -0.11834319f, -3), st + new Vector3(3, FirstLightTo, 3));
            // Same index on both towers, so each conductor crosses to its counterpart, with a sag
            // of 7.5.
            for (int i = 0; i < 8; i++) Catenary(wire, ends[0][i], ends[1][i], 7.5f, 0.035f);
            /* spurs from the shore catenary's conductors up to the towers */
            for (int i = 0; i < 8 && i < _pylonArms.Count; i++)
            {
                int row = i < 4 ? 0 : 5;
                Vector3 pole = _pylonArms[Min(_pylonArms.Count - 1, row + i % 4)];
                Catenary(wire, pole, ends[0][i], 1.2f, 0.035f);
            }
            for (int i = 0; i < 8; i++)                            // feeds down to the caisson's terminals
            {
                Vector3 top = ends[1][i];
                // Stubs form two rows of four at x -4.2, -1.4, 1.4 and 4.2, 2.2 above the caisson
                // top. The lower row is on the -z side and the upper row on +z.
                Vector3 stub = ca + new Vector3(-4.2f + (i % 4) * 2.8f, 2.2f, i < 4 ? -2f : 2f);
                Catenary(wire, top, stub, ShaftT, 0.035f);
                // Each terminal post rises from the caisson top straight up to its stub.
                Prism(term, ca + new Vector3(stub.x - ca.x, 0, stub.z - ca.z), stub, 0.08f);
            }
            MeshPiece(g, "Crossing towers", _galv, lat.Build("DamCrossingTowers"), true, true);
            MeshPiece(g, "Lines across", _cable, wire.Build("DamLinesAcross"), false, false);
            MeshPiece(g, "Cable terminals", _galv, term.Build("DamCableTerminals"), false, true);
            UnityEngine.Debug.Log($"[SWING] dam · lines out: 8 conductors from the switchyard over the channel beside the bridge, crossing towers at ({W(st).x:0}, {W(st).z:0}) and ({W(ca).x:0}, {W(ca).z:0})");
        }
    }
}
