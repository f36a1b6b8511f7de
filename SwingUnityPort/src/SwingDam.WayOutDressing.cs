using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The dam level: the hall's pit water, the way-out dressing (fins, the
    /// SHOOT HERE block, blood in the water) and the corridors' lamp banks.
    /// </summary>
    public sealed partial class SwingDam : MonoBehaviour
    {
        /// <summary>Back to build-time state: the control glass home, the lockdown lifted, the way out's dressing and hooks forgotten.</summary>
        static void ForgetWayOut()
        {
            // The glass is moved back home only while it's clear; the flag is reset just after, so
            // this check has to come first.
            if (_glassClear) { GlassCentre(_glassControl, _ctrlGlassHome); }
            _lockdown = false;
            _glassClear = false;
            _ctrlPane = null;
            _apertureCap = null;
            _paneCracks.Clear();
            _darkFittings.Clear();
            PaneHits = 0;
            PaneHitAt = Vector3.zero;
            // The loop is stopped before _finLoop is cleared, or a playing fin loop would be left
            // running with nothing to stop it.
            if (_finLoop) { SwingSfx.LoopAt("shark_fin_loop", 0f, null, MegY1, 1f, 3f); }    // the fins are going — so is the loop
            _hallEscape = false;
            _finLoop = false;
            _hallDress = null; _hallBlockT = null; _fins[0] = _fins[1] = null; _finMesh = null;
            _hallBloods.Clear();
            // The hooks go last, after the dressing, so that every static the escape reads is back
            // to zero before a rebuild.
            ForgetHallHooks();
            ForgetCorrHooks();
        }

        // ---------------------------------------------------------------
        // The way out. The pit's water, its level and the stairs up it are
        // the hall's hooks for the escape.
        // ---------------------------------------------------------------
        /// <summary>The pit's water level — 0 until the dam is built.</summary>
        public static float HallWaterY { get; private set; }
        /// <summary>The breach block.</summary>
        public static Vector3 HallBlock { get; private set; }

        /// <summary>The hook's west end. Zero until the dam is built.</summary>
        public static Vector3 HallWestEnd { get; private set; }

        /// <summary>The hook's east end.</summary>
        public static Vector3 HallEastEnd { get; private set; }
        /// <summary>The spawn in the hall.</summary>
        public static Vector3 HallStart { get; private set; }
        /// <summary>Its facing.</summary>
        public static float HallStartYaw { get; private set; }
        /// <summary>The west stair's foot, for the hook's coords.</summary>
        public static Vector3 HallWestStairFoot { get; private set; }
        /// <summary>Where the authored lamps sit — the way out's lamps fold in with these, no clash.</summary>
        public static IReadOnlyList<Vector3> HallPosts { get { return _hallPosts; } }

        /// <summary>Drawn lamp glass, tracked — after the escape, the way-out lamps go dead.</summary>
        static void HallDeadLamp(Vector3 at, Renderer glass)
        {
            _hallDead.Add((at, glass));
        }

        /// <summary>Back to build-time nulls, so a rebuild starts clean.</summary>
        static void ForgetHallHooks()
        {
            _hallPosts.Clear();
            _hallDead.Clear();
            _hallLandingE = _hallStairFootW = Vector3.zero;
            HallWaterY = 0f; HallStartYaw = 0f;
            HallWestStairFoot = HallStart = HallEastEnd = HallWestEnd = HallBlock
                = Vector3.zero;
            _pitBox = default;
        }

        /// <summary>The pit's south wall (local z) at hall-u, interpolated along the wall's notches.</summary>
        static float PitSouthAt(float u)
        {
            // Maps hall-u from the pit's west end (-19.5) across RvWalkHi onto the notch array,
            // clamped so points past either end take the end notch's value.
            float f = Mathf.Clamp01((u + 19.5f) / RvWalkHi) * (_pitSouth.Length - 1);
            // Capped at Length-2 so that i+1 stays in range when u lands exactly on the far end
            // and f equals Length-1.
            int i = Mathf.Min((int)f, _pitSouth.Length - 2);
            return Mathf.Lerp(_pitSouth[i], _pitSouth[i + 1], f - i);
        }

        /// <summary>Is this world point in the dam's hall pit — inside its ends and north wall, between the pool floor and the walkway, north of the south wall?</summary>
        public static bool InHallPit(Vector3 world)
        {
            if (!Built) { return false; }
            Vector3 p = Loc(world);
            // The hall's faces are the sides it's entered: the west end, the
            // east end, the north wall — the pit stops there.
            if (p.x <= -19.5f || p.x >= 19.5f || p.z >= HallN) { return false; }
            // Between the pool floor and the walkway; the south side has the
            // mouth cut in it (notched as the wall's footprint shrinks).
            if (p.y < -0.8816568f || p.y > 19.4f) { return false; }
            return p.z > PitSouthAt(p.x);
        }

        /// <summary>Is the pit's water the sea's shader?</summary>
        static bool PitIsSea { get { return _pitSea != null; } }

        /// <summary>The hall water — the sea's shader where it's supported, else the Standard water.</summary>
        static Material PitWater()
        {
            Material sea = PitSea();
            if (sea != null) { return sea; }
            if (_pitWater != null) { return _pitWater; }
            Material w = Std("DamPitWater", 0, 0.12f, 0.1f);
            w.color = new Color(LightFloorLift, 0.035f, 0.03f);                            // the pool-water tint, under the pit's upper light
            Texture swing = _water != null ? _water.GetTexture("_BumpMap") : null;
            if (swing != null)
            {
                w.SetTexture("_BumpMap", swing);
                w.SetFloat("_BumpScale", 0.35f);
                w.EnableKeyword("_NORMALMAP");
                w.SetTextureScale("_BumpMap", new Vector2(0.12f, 0.12f));
            }
            return _pitWater = w;
        }

        /// <summary>The sea's own shader (SwingOceanWaves) with the pit's numbers: indoors, a pool's waves and ripples, and a black shore mask until the pit is carved.</summary>
        static Material PitSea()
        {
            if (_pitSea != null) { return _pitSea; }
            Shader sh = Resources.Load<Shader>("SwingOceanWaves");
            if (sh == null || !sh.isSupported) { return null; }                 // falls back to PitWater
            var m = new Material(sh) { name = "DamPitSea" };
            m.SetTexture("_Detail", SwingOcean.Ripples);
            m.SetFloat("_Indoor", 1f);
            m.SetFloat("_RipScale", 3f);
            m.SetFloat("_Height", PitHeight);
            m.SetFloat("_Length", 4f);                                         // the pit is a room — shorter than the sea's open ocean, which wants long slow rollers
            m.SetFloat("_Chop", 0.35f);
            m.SetFloat("_Speed", 1f);
            m.SetFloat("_FoamAmt", 0.55f);
            m.SetFloat("_Ripple", 0.55f);
            m.SetFloat("_Gloss", 0.92f);
            m.SetFloat("_DiscA", 26f);
            m.SetFloat("_DiscB", 1000f);
            m.SetColor("_Deep", new Color(0.01f, SeamW, 0.075f));
            m.SetColor("_Shallow", new Color(0.021f, 0.112f, 0.126f));
            m.SetColor("_Crest", new Color(0.03f, 0.135f, 0.126f));
            m.SetColor("_Foam", new Color(0.88f, 0.92f, 0.93f));
            m.SetTexture("_Shore", Texture2D.blackTexture);                     // the map fills in once the pit is carved (PitWaterLaid)
            m.SetVector("_ShoreRect", new Vector4(-1e6f, -1e6f, 1f, 1f));
            m.SetTexture("_SwingReflTex", Texture2D.blackTexture);
            m.SetFloat("_SwingReflOn", 0f);                                     // off until the pit is carved and its reflection camera runs (PitWaterLaid)
            Debug.Log("[SWING] dam · the turbine pit's water is the sea's (Swing/OceanWaves, its own numbers: indoors, a pool's waves and ripples)");
            return _pitSea = m;
        }

        /// <summary>The pit mesh is built: its bounds become the hall's water box, and with the sea in, the shore map bakes — each texel by its distance to the nearest mouth — and the pit gets its own reflection.</summary>
        static void PitWaterLaid(Transform pit, List<Vector2> mouths)
        {
            var r = pit != null ? pit.GetComponent<Renderer>() : null;
            if (r == null) { return; }
            Bounds b = r.bounds;
            Vector3 lo = b.min, hi = b.max;
            // The box's height comes from the pool floor and the walkway rather than the mesh
            // bounds, so it spans the same slab that InHallPit tests.
            lo.y = W(0f, -0.8816568f, 0f).y; hi.y = W(0f, 19.4f, 0f).y;             // the pool floor and the walkway
            _pitBox = new Bounds(); _pitBox.SetMinMax(lo, hi);
            // The box is laid first so that PitFace works with either water; only the sea's
            // material gets the shore map and the reflection.
            if (_pitSea == null || r.sharedMaterial != _pitSea) { return; }          // no ocean in this run — the Standard water stands alone
            _pitSea.SetTexture("_Detail", SwingOcean.Ripples);
            Vector3 wd = Dir(Vector3.forward);
            _pitSea.SetFloat("_Wind", Mathf.Atan2(wd.z, wd.x) * Mathf.Rad2Deg);
            // The mask covers the pit's footprint plus a metre all round, so the bilinear edge
            // texels sit outside the water.
            float mx = lo.x - 1f, mz = lo.z - 1f, mw = hi.x - lo.x + 2f, md = hi.z - lo.z + 2f;
            const float mpx = 0.25f;
            // About 0.25 m per texel, held between SchSlots and 512 on each side; a 40 m span
            // gives 162 texels.
            int iw = Mathf.Clamp(Mathf.CeilToInt(mw / mpx), SchSlots, 512), ih = Mathf.Clamp(Mathf.CeilToInt(md / mpx), SchSlots, 512);
            // A rebuild bakes a new map, so the old texture is destroyed here rather than left
            // behind.
            if (_pitShore != null) { Destroy(_pitShore); }
            var tex = new Texture2D(iw, ih, TextureFormat.RGBA32, false, true) { name = "DamPitIntakes" };   // linear — a mask isn't a colour
            tex.wrapMode = TextureWrapMode.Clamp;                                     // no halo off an outside edge
            tex.filterMode = FilterMode.Bilinear;
            _pitShore = tex;
            var pix = new Color32[iw * ih];
            for (int py = 0; py < ih; py++)
            {
                for (int px = 0; px < iw; px++)
                {
                    // Texel centres are sampled in world space and turned into the dam's local
                    // frame, because the mouths are given in local x/z.
                    Vector3 p = Loc(new Vector3(mx + (px + 0.5f) * mw / iw, 0f, mz + (py + 0.5f) * md / ih));
                    var q = new Vector2(p.x, p.z);
                    // With no mouths, d stays at 1e6, and after the clamp below every texel is
                    // full red.
                    float d = 1e6f;
                    for (int i = 0; i < mouths.Count; i++) { d = Mathf.Min(d, MouthDist(q, mouths[i])); }
                    // Two slopes: the first 3.5 m rise gently to 0.09, then it climbs 0.25 per
                    // metre. For example, d = 1 gives about 0.026, and d = 7.14 reaches 1.0.
                    float dw = d <= 3.5f ? d * (0.09f / 3.5f) : 0.09f + (d - 3.5f) * 0.25f;
                    // Adding 0.5 rounds to the nearest byte. Only red carries the distance.
                    pix[py * iw + px] = new Color32((byte)(Mathf.Clamp01(dw) * 255f + 0.5f), 0, 0, 255);
                }
            }
            tex.SetPixels32(pix);
            tex.Apply(false, false);
            _pitSea.SetTexture("_Shore", tex);
            _pitSea.SetVector("_ShoreRect", new Vector4(mx, mz, mw, md));
            // Its own reflection, restricted to this one material.
            var rp = pit.gameObject.AddComponent<SwingWaterReflection>();
            rp.seaY = pit.position.y;
            rp.only = _pitSea;
        }

        /// <summary>A point's distance to a mouth — to the nearest point of its two-metre-wide half-span along x.</summary>
        static float MouthDist(Vector2 p, Vector2 m)
        {
            // Clamping the offset along x measures to the nearest point on a 4 m segment centred
            // on the mouth, so a point beside the span gets its plain z distance.
            float dx = Mathf.Clamp(p.x - m.x, -2f, 2f);
            return Vector2.Distance(p, new Vector2(m.x + dx, m.y));
        }

        /// <summary>The hall water's level at p when p is in the pit's water box — false (y 0) elsewhere or unbuilt.</summary>
        public static bool PitFace(Vector3 p, out float y)
        {
            y = 0f;
            // The cheap box test comes before the notched-wall test; the box is default, and
            // empty, until PitWaterLaid has run.
            if (!Built || !_pitBox.Contains(p) || !InHallPit(p)) { return false; }
            y = HallWaterY;                                                     // pit level
            return true;
        }

        /// <summary>The pit's sharks: feed the shark pool while the swimmer is in the hall's box, gated by the pit.</summary>
        static void StepPitShark(Vector3 me)
        {
            // HallWaterY stays 0 until the dam is built, so 0 here means there is no water to swim
            // yet.
            if (_hallEscape || HallWaterY == 0f) { return; }                     // only once the hall can be swum
            Vector3 p = Loc(me);
            if (Mathf.Abs(p.x) >= HallU || p.z <= 0f || p.z >= HallN || p.y <= -0.8816568f || p.y >= 19.4f) { return; }
            // The method group is cached once so that each frame passes the same delegate and
            // doesn't allocate a new one.
            if (_pitIn == null) { _pitIn = InHallPit; }                         // the pit's bowl, gated in the pool
            SwingShark.Pool(_pitIn, HallWaterY);
        }

        /// <summary>The way out: ropes off, the hall's lamps dead, fins and the block in; off again puts the hall back as built.</summary>
        public static bool HallEscapeOn { get { return _hallEscape; } }
        public static void HallEscape(bool on)
        {
            // An unbuilt dam can only be switched off, so the escape can never be left on with
            // nothing to dress.
            if (!Built) { on = false; }
            // A repeated call with the same state returns early, so the fins and the block are
            // never built twice.
            if (_hallEscape == on) { return; }
            _hallEscape = on;
            for (int i = 0; i < Ropes.Count; i++)
            { if (Ropes[i] != null) { Ropes[i].enabled = !on; } }
            for (int i = 0; i < _hallDead.Count; i++)
            { if (_hallDead[i].Item2 != null) { _hallDead[i].Item2.sharedMaterial = on ? _steelDark : _lampWarm; } }
            if (on && _root != null)
            {
                _hallDress = Group("Hall way out~nomerge", null);               // fins + block
                MakeFins();
                MakeBlock();
            }
            else
            {
                if (_finLoop) { SwingSfx.LoopAt("shark_fin_loop", 0f, null, MegY1, 1f, 3f); }    // the fins are going — so is the loop
                _finLoop = false;
                if (_hallDress != null) { Destroy(_hallDress.gameObject); }
                _hallDress = null; _hallBlockT = null; _fins[0] = _fins[1] = null; _hallBloods.Clear();
            }
            // The dive is reset both ways so that fresh fins start at the surface and not partway
            // down.
            _finDepth = 0f; _finsUnderUntil = 0f;
            Debug.Log("[SWING] dam · the hall " + (on ? "dressed for the way out: ropes off, hoist dead, five lamps (one shadowed), fins, the block" : "as built"));
        }

        /// <summary>The fin's triangle soup — two sides of one profile, built once.</summary>
        static Mesh HallFinMesh()
        {
            if (_finMesh != null) { return _finMesh; }
            var m = new MeshB();
            var pr = new Vector3[] { new Vector3(0, -0.2f, ShaftT), new Vector3(0, 0.55f, -0.30f), new Vector3(0, 0.14f, -0.20f), new Vector3(0, -0.2f, -0.35f) };
            foreach (float sx in new[] { -1f, 1f })
            {
                Vector3 c = new Vector3(sx * 0.03f, 0f, 0.02f);
                for (int j = 0; j < pr.Length; j++)
                {
                    Vector3 a = pr[j], b = pr[(j + 1) % pr.Length];
                    Vector3 n = Vector3.Cross(a - c, b - c).normalized;
                    // Each side's normal is flipped to point outward along its own x sign, so both
                    // faces of the two-sided fin light correctly.
                    if (n.x * sx < 0f) { n = -n; }
                    m.Tri(c, a, b, n);
                }
            }
            return _finMesh = m.Build("DamHallFin");
        }

        /// <summary>Two fins, one on each path (A and B).</summary>
        static void MakeFins()
        {
            if (_finMat == null) { _finMat = Std("DamHallFin", 0, 0.55f, 0f); }
            _finMat.color = SwingShark.SlateColour;
            for (int i = 0; i < 2; i++)
            {
                _fins[i] = MeshPiece(_hallDress, "Shark fin", _finMat, HallFinMesh(), false, false);
                _finRoll[i] = 0f;
            }
            // The second fin starts FirstLightTo along its path, so the two don't begin in the
            // same place.
            _finAlong[0] = 0f; _finAlong[1] = FirstLightTo;
            // A zero step poses the fins at once, so they don't show at the origin for a frame.
            StepFins(0f);
        }

        /// <summary>Path A: a circle of five metres round (0, 15.6), banked into the turn.</summary>
        static void FinA(float along, out Vector3 p, out Vector3 d, out float bank)
        {
            // With the angle negative in "along", the fin runs clockwise seen from above, and the
            // tangent below matches that direction.
            float th = -along / 5f;                                            // east → north negative: the curve
            p = new Vector3(Mathf.Cos(th) * 5f, 0f, 5f + 10.6f + Mathf.Sin(th) * 5f);
            d = new Vector3(Mathf.Sin(th), 0f, -Mathf.Cos(th));
            bank = 7f * (-1f);
        }

        /// <summary>Path B: a rounded rectangle — east along z 10, north, west along the north side, south — with quarter arcs at the corners.</summary>
        static void FinB(float along, out Vector3 p, out Vector3 d, out float bank)
        {
            const float rcb = 13f;
            const float ru = 2f * rcb;
            const float rv = 19.1f - 12.5f;
            const float arc = Mathf.PI * 0.5f * 2.5f;
            // The loop's length is two straights of each kind plus four quarter arcs of radius
            // 2.5. Mathf.Repeat wraps any distance onto one lap.
            float total = 2f * (ru + rv) + 4f * arc;
            float s = Mathf.Repeat(along, total);
            bank = 0f;
            if (s < ru) { p = new Vector3(-rcb + s, 0f, 10f); d = Vector3.right; return; }
            s -= ru;
            if (s < arc) { FinArc(rcb, 5f + 7.5f, -90f, s, out p, out d, out bank); return; }
            s -= arc;
            if (s < rv) { p = new Vector3(FinBU, 0f, 12.5f + s); d = Vector3.forward; return; }     // north
            s -= rv;
            if (s < arc) { FinArc(rcb, 19.1f, 0f, s, out p, out d, out bank); return; }
            s -= arc;
            if (s < ru) { p = new Vector3(rcb - s, 0f, FinBV1); d = Vector3.left; return; }         // west again
            s -= ru;
            if (s < arc) { FinArc(-rcb, 19.1f, 90f, s, out p, out d, out bank); return; }
            s -= arc;
            if (s < rv) { p = new Vector3(-15.5f, 0f, 19.1f - s); d = Vector3.back; return; }       // south
            s -= rv;
            FinArc(-rcb, 12.5f, 180f, s, out p, out d, out bank);                 // …round the corner, east again
        }

        /// <summary>A quarter round of radius 2.5 — from angle θ at centre and along: p = c + r·(cos, sin), tangent d = (-sin, cos).</summary>
        static void FinArc(float cu, float cv, float fromDeg, float s, out Vector3 p, out Vector3 d, out float bank)
        {
            float th = fromDeg * Mathf.Deg2Rad + s / 2.5f;
            p = new Vector3(cu + Mathf.Cos(th) * 2.5f, 0f, cv + Mathf.Sin(th) * 2.5f);
            d = new Vector3(-Mathf.Sin(th), 0f, Mathf.Cos(th));
            bank = 10f;
        }

        /// <summary>Advance both fins and pose them: the depth easing toward the dive while they're sent under, along each path.</summary>
        static void StepFins(float dt)
        {
            // The depth moves at 1.75 m/s toward FinSink while _finsUnderUntil is in the future,
            // then back up to the surface.
            _finDepth = Mathf.MoveTowards(_finDepth, Time.time < _finsUnderUntil ? FinSink : 0f, 1.75f * dt);
            for (int i = 0; i < 2; i++)
            {
                Transform t = _fins[i];
                if (t == null) { continue; }
                _finAlong[i] += (i == 0 ? 2.2f : 2.6f) * dt;
                Vector3 p; Vector3 d; float bank;
                if (i == 0) { FinA(_finAlong[i], out p, out d, out bank); }
                else { FinB(_finAlong[i], out p, out d, out bank); }
                // Clamped on the path's own x, so any part of a path that crosses the south
                // notches slides north rather than cutting into the wall.
                p.z = Mathf.Max(p.z, PitSouthAt(p.x) + 1.5f);                        // kept off the south wall
                // The bank is eased at 25°/s, so a fin rolls in over the arcs instead of snapping.
                _finRoll[i] = Mathf.MoveTowards(_finRoll[i], bank, 25f * dt);        // the banking lag — a turn at the arc, none along the straight
                p.y = PoolY + 0.03f * Mathf.Sin(Time.time * 1.7f + i * 2.1f) - _finDepth;   // the surface bob, out of phase, and the dive
                t.localPosition = p;
                t.localRotation = Quaternion.LookRotation(d, Vector3.up) * Quaternion.Euler(0f, 0f, _finRoll[i]);
            }
        }

        /// <summary>Send the fins under for the given seconds.</summary>
        public static void HallFinsUnder(float seconds)
        {
            if (!_hallEscape) { return; }
            // Max keeps the later deadline, so a short call never cuts a longer dive short, and
            // negative seconds add nothing.
            _finsUnderUntil = Mathf.Max(_finsUnderUntil, Time.time + Mathf.Max(0f, seconds));
        }

        /// <summary>The SHOOT HERE block over the pit: one glowing box, its words on the west, east and under faces.</summary>
        static void MakeBlock()
        {
            if (_blockMat == null) { _blockMat = Glow("DamHallBlock", SwingUI.SwingC * 0.6f, SwingUI.SwingC * 4f); }
            _hallBlockT = Group("SHOOT HERE block", _hallDress);
            _hallBlockT.localPosition = new Vector3(0f, 18.9f, 19.5f);
            Box(_hallBlockT, "Block", _blockMat, Vector3.zero, new Vector3(1f, 1f, 2f), default(Vector3), true, false);   // east/west faces end-on down the hall
            // The text sits 0.51 m out from a 1 m box's face, clear of the surface so it doesn't
            // z-fight.
            Text(_hallBlockT, "SHOOT\nHERE", new Vector3(-0.51f, 0f, 0f), Vector3.left, 0.36f);        // west face
            Text(_hallBlockT, "SHOOT\nHERE", new Vector3(0.51f, 0f, 0f), Vector3.right, 0.36f);        // east face
            TextTurned(_hallBlockT, "SHOOT\nHERE", new Vector3(0f, -0.51f, 0f),
                Quaternion.LookRotation(Vector3.up, Vector3.left), 0.36f);     // face down: reads through the water
        }

        /// <summary>Blood in the hall water, when gore is on and the water isn't the sea's: a patch on the surface, at most three — the eldest goes for a fresh one.</summary>
        public static void HallBlood(Vector3 at)
        {
            if (!_hallEscape || _hallDress == null || !SwingBreakable.GoreOn) { return; }
            // Patches are only laid on the plain water.
            if (PitIsSea) { return; }
            Vector3 p = Loc(at);
            p.x = Mathf.Clamp(p.x, -17.9f, 17.9f);                                    // inside the pit's ends
            // x is clamped first because the south limit is read at the clamped x.
            p.z = Mathf.Clamp(p.z, PitSouthAt(p.x) + 1.6f, ST1);                      // off the south wall
            // Holding three patches: the oldest is at index 0, since patches are appended in time
            // order.
            if (_hallBloods.Count >= 3)
            {
                if (_hallBloods[0].tf != null) { Destroy(_hallBloods[0].tf.gameObject); }
                _hallBloods.RemoveAt(0);
            }
            if (_bloodMat == null) { _bloodMat = Fade("DamHallBlood", BloodColour); }
            Transform cyl = Cyl(_hallDress, "Blood in the water", _bloodMat, new Vector3(p.x, 0.82834315f, p.z), 1f, 0.01f);
            _hallBloods.Add(new HallBloodPatch { tf = cyl, r = cyl.GetComponent<Renderer>(), t0 = Time.time });
        }

        /// <summary>Each patch grows to three times its width over eight seconds, fades out from twelve to twenty-five (through a shared MaterialPropertyBlock), then goes.</summary>
        static void StepBlood()
        {
            for (int i = _hallBloods.Count - 1; i >= 0; i--)
            {
                HallBloodPatch b = _hallBloods[i];
                float el = Time.time - b.t0;
                // Walked backwards so that RemoveAt doesn't skip the next patch. A patch destroyed
                // elsewhere is dropped here too.
                if (b.tf == null || el > 25f)
                {
                    if (b.tf != null) { Destroy(b.tf.gameObject); }
                    _hallBloods.RemoveAt(i);
                    continue;
                }
                // Smoothstep over 8 s: at 4 s the width is 2. After 8 s it stays at 3.
                float w = Mathf.Lerp(1f, 3f, Mathf.SmoothStep(0f, 1f, el / 8f));
                b.tf.localScale = new Vector3(w, 0.005f, w);
                if (b.r != null)
                {
                    // One block is shared and reset before each SetPropertyBlock, which copies its
                    // values into the renderer.
                    if (_bloodBlock == null) { _bloodBlock = new MaterialPropertyBlock(); }
                    Color c = BloodColour;
                    // Alpha is full until 12 s, then falls linearly to 0 at 25 s; at 18.5 s it's
                    // half.
                    c.a *= 1f - Mathf.InverseLerp(12f, 25f, el);
                    _bloodBlock.SetColor("_Color", c);
                    b.r.SetPropertyBlock(_bloodBlock);
                }
            }
        }

        // ---------------------------------------------------------------
        // The way out II. The corridors: the dark way's spawn, the posts and
        // their facings, the rooms' lamp banks.
        // ---------------------------------------------------------------
        /// <summary>The dark way's own spawn, with its facing.</summary>
        public static Vector3 CorrBStart { get; private set; }
        public static float CorrBStartYaw { get; private set; }

        /// <summary>The corridors' posts, for the hooks.</summary>
        public static IReadOnlyList<Vector3> CorrPostsFire { get { return _corrFire; } }
        public static IReadOnlyList<Vector3> CorrPostsFile { get { return _corrFile; } }
        public static IReadOnlyList<Vector3> CorrPostsKnot { get { return _corrKnot; } }
        public static float CorrFireYaw { get; private set; }
        public static float CorrFileYaw { get; private set; }
        public static float CorrKnotYaw { get; private set; }

        /// <summary>Is the tube's glass broken?</summary>
        static bool TubeShot(CorrTube t) { return t.glass != null && t.glass.Broken; }

        /// <summary>The zone's room — -1 the rest.</summary>
        static int CorrRoom(string zone) { return zone == "corridorB" ? 0 : zone == "corridorA" ? 1 : zone == "checkpoint" ? 2 : -1; }

        /// <summary>File a bank's tube under its room: its renderer, where it hangs, its fix point, and whether it's a fitting.</summary>
        static void CorrTubeFile(string zone, Vector3 fix, Renderer r, bool fitting)
        {
            if (r == null) { return; }
            // at is the renderer's world position, used for nearness; fix is the authored point,
            // turned to world, and is the key CorrTubeAt matches on.
            _corrTubes.Add(new CorrTube { room = CorrRoom(zone), at = r.transform.position,
                fix = W(fix), r = r, fitting = fitting });
        }

        static void ForgetCorrHooks()
        {
            _corrTubes.Clear(); _corrFire.Clear(); _corrFile.Clear(); _corrKnot.Clear();
            _corrFoot = null;
            _corrEscape = false;
            for (int i = 0; i < 3; i++) { _corrK[i] = _corrKTo[i] = 1f; _corrKRate[i] = 0f; _corrMost[i] = 0; _corrLook[i] = 0; }
            CorrBStart = Vector3.zero; CorrBStartYaw = CorrFireYaw = CorrFileYaw = CorrKnotYaw = 0f;
            _d5 = null; _d5Light = null; _d5On = _d5Police = false; _d5Phase = -1;
        }

        /// <summary>The room's fitting at fix (within a tenth of a metre), or null.</summary>
        static CorrTube CorrTubeAt(int room, Vector3 fix)
        {
            for (int i = 0; i < _corrTubes.Count; i++)
            {
                var t = _corrTubes[i];
                // The test is on squared distance, so 0.01 means within 0.1 m.
                if (t.fitting && t.room == room && (t.fix - fix).sqrMagnitude < 0.01f) { return t; }
            }
            return null;
        }

        /// <summary>Is the room's fitting at this point burst?</summary>
        static bool CorrBurst(string zone, Vector3 at)
        {
            // An empty list means nothing has been filed yet, so every fitting reads as not burst.
            if (_corrTubes.Count == 0) { return false; }                          // nothing built yet
            int room = CorrRoom(zone);
            if (room < 0) { return false; }
            var t = CorrTubeAt(room, at);
            return t != null && t.burst;
        }

        /// <summary>Is the room's fitting at this point switched off — the whole bank dark, or capped out?</summary>
        static bool CorrLightOff(string zone, Vector3 at)
        {
            int room = CorrRoom(zone);
            if (room < 0) { return false; }
            // A bank below 0.01 counts as dark whatever the cap. With no cap, individual fittings
            // aren't switched off.
            if (_corrK[room] < 0.01f) { return true; }
            if (_corrMost[room] <= 0) { return false; }
            var t = CorrTubeAt(room, at);
            // Under a cap, a point with no fitting filed there counts as off.
            return t == null || t.off;
        }

        /// <summary>The room's light level — 0 off, 1 full; 1 outside the rooms.</summary>
        static float CorrFactor(string zone)
        {
            int room = CorrRoom(zone);
            return room >= 0 ? _corrK[room] : 1f;
        }

        /// <summary>A fitting or a bank changed: have the lights updated right away.</summary>
        static void PoolNow()
        {
            // Zeroing the instance's light timer makes the next update refresh at once rather than
            // wait for its interval.
            if (_it != null) { _it._lightsAt = 0f; }
        }

        /// <summary>A room's tubes, as the switches left them: lit, dimmed, or cut (dark steel).</summary>
        static void CorrDress(int room)
        {
            float k = _corrK[room];
            // The look is 0 when lit (0.99 and up), 1 when dimmed, and 2 when dark (0.01 and
            // below), the same dark threshold CorrLightOff uses.
            int look = k <= 0.01f ? 2 : (k < 0.99f ? 1 : 0);
            _corrLook[room] = look;
            if (look == 1 && _tubeDim == null)
            { _tubeDim = Glow("DamStripLightDim", new Color(0.5f, 0.52f, 0.54f), new Color(0.92f, 0.97f, 1f) * 0.85f, ShaftT); }
            Material mat = look == 1 ? _tubeDim : _tube;
            for (int i = 0; i < _corrTubes.Count; i++)
            {
                CorrTube t = _corrTubes[i];
                if (t.room != room || t.r == null) { continue; }
                Material m = t.burst || t.off || look == 2 ? _steelDark : mat;
                // The material is only assigned when it differs, to avoid needless renderer
                // updates.
                if (m != null && t.r.sharedMaterial != m) { t.r.sharedMaterial = m; }
            }
        }

        /// <summary>The bank's cap: with a cap, all the room's tubes go off, then the fittings nearest the view (not burst or shot) come back on, up to the cap.</summary>
        static void CorrCap(int room)
        {
            int most = _corrMost[room];
            // With a cap, every tube in the room goes off first, plain tubes included; only
            // fittings are turned back on below.
            for (int i = 0; i < _corrTubes.Count; i++) { if (_corrTubes[i].room == room) { _corrTubes[i].off = most > 0; } }
            if (most <= 0) { return; }
            Camera cam = Camera.main;
            // With no main camera, the pick falls back to _o.
            Vector3 pos = cam != null ? cam.transform.position : _o;
            // Each pass turns on the nearest fitting still off. The loop stops early once no
            // usable fitting is left, so the cap may go unfilled.
            for (int k = 0; k < most; k++)
            {
                CorrTube bp = null;
                float bd = float.MaxValue;
                for (int i = 0; i < _corrTubes.Count; i++)
                {
                    CorrTube t = _corrTubes[i];
                    if (t.room != room || !t.fitting || t.burst || !t.off || TubeShot(t)) { continue; }
                    float d = (t.at - pos).sqrMagnitude;
                    if (d < bd) { bd = d; bp = t; }
                }
                if (bp == null) { break; }
                bp.off = false;
            }
        }

        /// <summary>Set a room's lights: k the level, faded over @seconds if greater than zero; @most caps how many fittings stay on (0 no cap).</summary>
        public static void ZoneLights(string zone, float k, float seconds = 0f, int most = 0)
        {
            int room = CorrRoom(zone);
            if (!Built || room < 0) { return; }
            k = Mathf.Clamp01(k);
            _corrKTo[room] = k;
            // With zero seconds the level snaps. Otherwise the rate is set so that the fade covers
            // the gap in exactly those seconds; 1→0.25 over 3 s gives 0.25 per second.
            if (seconds <= 0f) { _corrK[room] = k; _corrKRate[room] = 0f; }
            else { _corrKRate[room] = Mathf.Abs(k - _corrK[room]) / seconds; }
            _corrMost[room] = Mathf.Max(0, most);
            // The cap runs before the dressing, because the dressing reads the off flags the cap
            // sets.
            CorrCap(room); CorrDress(room);
            PoolNow();
        }

        /// <summary>Burst the room's nearest lit fitting, and the lit tube nearest it with it: sparks and a click where it hung, which comes back in at.</summary>
        public static bool BurstFitting(string zone, Vector3 near, out Vector3 at)
        {
            at = near;
            int room = CorrRoom(zone);
            if (!Built || room < 0) { return false; }
            CorrTube bp = null;
            float bd = float.MaxValue;
            for (int i = 0; i < _corrTubes.Count; i++)
            {
                CorrTube t = _corrTubes[i];
                // Only a fitting that's lit and whole can burst: not off under a cap, not burst
                // already, and not shot.
                if (t.room != room || !t.fitting || t.burst || t.off || TubeShot(t)) { continue; }
                float d = (t.at - near).sqrMagnitude;
                if (d < bd) { bd = d; bp = t; }
            }
            if (bp == null) { return false; }
            bp.burst = true;
            at = bp.at;
            CorrTube tube = null;                                                 // the bank's lit tube goes with it
            bd = float.MaxValue;
            for (int i = 0; i < _corrTubes.Count; i++)
            {
                CorrTube t = _corrTubes[i];
                // The second search takes plain tubes only, and the nearest one to the burst
                // fitting goes dark with it.
                if (t.room != room || t.fitting || t.burst || t.off || TubeShot(t)) { continue; }
                float d = (t.at - at).sqrMagnitude;
                if (d < bd) { bd = d; tube = t; }
            }
            if (tube != null) { tube.burst = true; }
            CorrDress(room);
            PoolNow();
            SwingFire.Sparks(at + Vector3.down * 0.2f, CastBarracuda, 5f);
            SwingSfx.Scene("lamp_burst", at, 1f, ROut, 22000f);
            return true;
        }

        /// <summary>The room's fittings neither burst nor shot.</summary>
        public static int FittingsLit(string zone)
        {
            int room = CorrRoom(zone);
            int n = 0;
            if (!Built || room < 0) { return 0; }
            for (int i = 0; i < _corrTubes.Count; i++)
            {
                // Fittings switched off by a cap still count as lit; only burst or shot ones drop
                // out.
                if (_corrTubes[i].room == room && _corrTubes[i].fitting && !_corrTubes[i].burst && !TubeShot(_corrTubes[i])) { n++; }
            }
            return n;
        }
    }
}
