using UnityEngine;
using Object = UnityEngine.Object;
#if ENABLE_INPUT_SYSTEM
using UnityEngine.InputSystem;
#endif
#if UNITY_EDITOR
using UnityEditor;
#endif

namespace Swing.UnityPort
{
    public sealed partial class SwingDam : MonoBehaviour
    {
        // Scene art: story block.
        private static void Dressing()
        {
            StoryMaterials();
            float bk = -10.34f;

            var bay = Group("Assay bench", _story);
            float bx0 = bk - 14.3f;
            float bx1 = bk - 10.7f;
            float bz = AV0 + 0.42f;
            float top = 1.0383432f;
            // The bench.
            Box(bay, "Bench", _galv,
                new Vector3((bx0 + bx1) * 0.5f, 0.56834316f, bz),
                new Vector3(bx1 - bx0, 0.9f, 0.8f));
            Box(bay, "Bench top", _blackPaint,
                new Vector3((bx0 + bx1) * 0.5f, top - 0.01f, bz),
                new Vector3(bx1 - bx0 + 0.04f, 0.04f, 0.84f), default, false);
            Sign(bay, new Vector3((bx0 + bx1) * 0.5f, 2.468343f, AV0 + 0.06f),
                Vector3.forward, SchBaitLen, Look.Dark, "ASSAY");
            // Brass assay balance.
            float sx = bx0 + FinSink;
            Box(bay, "Balance base", _brass,
                new Vector3(sx, top + 0.03f, bz),
                new Vector3(0.3f, 0.04f, 0.16f), default, false);
            Box(bay, "Balance post", _brass,
                new Vector3(sx, top + 0.21f, bz), new Vector3(0.025f, 0.34f, 0.025f), default, false);
            Box(bay, "Balance beam", _brass,
                new Vector3(sx, top + 0.375f, bz),
                new Vector3(0.44f, 0.014f, 0.014f), new Vector3(0f, 0f, 6f), false);
            foreach (float pan in new float[] { -1f, 1f })
            {
                Box(bay, "Balance pan", _brass,
                    new Vector3(sx + pan * 0.2f, top + 0.2f - pan * 0.02f, bz),
                    new Vector3(0.13f, LightFloorLift, 0.13f), default, false);
                Box(bay, "Balance chain", _brass,
                    new Vector3(sx + pan * 0.2f, top + 0.29f - pan * 0.02f, bz),
                    new Vector3(0.006f, 0.17f, 0.006f), default, false);
            }
            // A stone on one pan.
            Stone(bay, new Vector3(sx - 0.2f, top + 0.24f, bz), 0.05f, 1);
            // Steel assay lamp, clipped over the bench.
            float lx = (bx0 + bx1) * 0.5f;
            Box(bay, "Assay lamp arm", _steelDark,
                new Vector3(lx, top + 0.3f, bz - 0.3f),
                new Vector3(0.03f, 0.6f, 0.03f), default, false);
            Box(bay, "Assay lamp head", _steelDark,
                new Vector3(lx, top + 0.58f, bz - 0.12f),
                new Vector3(0.34f, 0.05f, 0.34f), default, false);
            Box(bay, "Assay lamp glass", _backlight,
                new Vector3(lx, top + 0.55f, bz - 0.12f),
                new Vector3(SearchLampR, LightFloorLift, SearchLampR), default, false);
            // Ore on the bench: a tray of stones.
            Box(bay, "Assay tray", _velvet,
                new Vector3(lx, top + 0.02f, bz + 0.02f),
                new Vector3(FinSink, 0.03f, 0.44f), default, false);
            for (int j = 0; j < 5; j++)
            for (int k = 0; k < 3; k++)
                Stone(bay, new Vector3(
                        lx - 0.26f + j * 0.13f, top + 0.065f,
                        bz - 0.1f + k * 0.12f),
                    0.036f + LightFloorLift * ((j * 3 + k) % 3), j + k * 2);
            // Jeweller's loupe.
            Box(bay, "Loupe", _steelDark,
                new Vector3(lx + 0.5f, top + 0.03f, bz + 0.1f),
                new Vector3(PitHeight, 0.05f, PitHeight), default, false);
            // Bench ledger.
            Box(bay, "Ledger", _signWhite,
                new Vector3(bx1 - 0.55f, top + LightFloorLift, bz + 0.08f),
                new Vector3(0.3f, 0.02f, 0.42f), new Vector3(0f, MegY1, 0f), false);

            // An open box on the bench.
            HollisBox(bay, new Vector3(bx1 - 1.25f, top, bz - 0.05f),
                0.44f, 0.16f, 0.32f, -8f, Vector3.back, false);
            Box(bay, "Open box tray", _velvet,
                new Vector3(bx1 - 1.25f, top + 0.165f, bz - 0.05f),
                new Vector3(0.38f, LightFloorLift, 0.26f), new Vector3(0f, -8f, 0f), false);
            Box(bay, "Open box lid", _hollisGreen,
                new Vector3(bx1 - 1.25f, top + 0.3f, bz - 0.27f),
                new Vector3(0.44f, 0.32f, 0.02f), new Vector3(-12f, -8f, 0f), false);

            // Boxes stacked beside the bench.
            float gssx = bx1 + 0.55f;
            HollisBox(bay, new Vector3(gssx, G, AV0 + 0.36f),
                0.9f, 0.5f, 0.6f, 4f, Vector3.back, true);
            HollisBox(bay, new Vector3(gssx + 1.0f, G, AV0 + 0.34f),
                FinSink, 0.42f, 0.55f, -6f, Vector3.back, true);
            HollisBox(bay, new Vector3(gssx + 0.1f, 0.6183432f, AV0 + 0.36f),
                LightBeamEnd, 0.36f, 0.5f, YT4U, Vector3.back, true);
            HollisBox(bay, new Vector3(gssx + 1.75f, G, AV0 + 0.32f),
                0.52f, 0.34f, 0.46f, 12f, Vector3.back, true);
            HollisBox(bay, new Vector3(gssx + 1.05f, 0.5383432f, AV0 + BerthCalm),
                0.46f, 0.26f, ShaftT, 20f, Vector3.back, false);
            // A loot bag and a spilled stone.
            Box(bay, "Loot bag", _cloth,
                new Vector3(gssx + 2.35f, 0.3183432f, AV0 + 0.3f),
                new Vector3(0.5f, ShaftT, ShaftT), new Vector3(0f, 25f, 8f), false);
            Stone(bay, new Vector3(gssx + LightBeamEnd, 0.14834319f, AV0 + 0.86f),
                SeamW, 3);

            // Swivel chair with a jacket over its back.
            float chx = bx0 + 1.5f;
            float chz = bz + 0.95f;
            Box(bay, "Chair seat", _blackPaint,
                new Vector3(chx, 0.5783432f, chz), new Vector3(0.5f, PitHeight, 0.5f), default, false);
            Box(bay, "Chair back", _blackPaint,
                new Vector3(chx, 0.95834315f, chz + 0.24f),
                new Vector3(HybridRoomLux, FinSink, 0.05f), default, false);
            Box(bay, "Chair post", _steelDark,
                new Vector3(chx, 0.3383432f, chz),
                new Vector3(PitHeight, 0.44f, PitHeight), default, false);
            Box(bay, "Chair foot", _steelDark,
                new Vector3(chx, 0.13834319f, chz),
                new Vector3(0.52f, 0.04f, 0.52f), new Vector3(0f, PierU, 0f), false);
            Box(bay, "Jacket back", _cloth,
                new Vector3(chx, 0.9783432f, chz + 0.285f),
                new Vector3(0.56f, 0.72f, 0.03f), new Vector3(3f, 0f, 0f), false);
            Box(bay, "Jacket shoulders", _cloth,
                new Vector3(chx, 1.3283433f, chz + 0.245f),
                new Vector3(0.6f, 0.05f, 0.12f), default, false);
            Box(bay, "Jacket collar", _silk,
                new Vector3(chx, 1.3433433f, chz + 0.2f),
                new Vector3(0.2f, 0.024f, 0.05f), default, false);
            foreach (float side in new float[] { -1f, 1f })
            {
                Box(bay, "Jacket front", _cloth,
                    new Vector3(chx + side * 0.17f, 1.0983433f, chz + 0.2f),
                    new Vector3(0.2f, 0.46f, 0.03f), new Vector3(-4f, 0f, side * 3f), false);
                Box(bay, "Jacket sleeve", _cloth,
                    new Vector3(chx + side * BerthCalm, 0.9783432f, chz + 0.27f),
                    new Vector3(SchAnthiasLen, 0.66f, 0.1f), new Vector3(4f, 0f, side * 5f), false);
            }

            // Three glass cases of core stones, each with a lot number.
            Transform gsg = Group("Stone cases", _story);
            float scz = 24.93f;
            float[] scx = { 12.6f, RIn, 16.4f };
            Sign(gsg, new Vector3(RIn, 2.418343f, 24.66f),
                Vector3.forward, 0.2f, Look.Dark, "CORE STONES");
            int scno = 12;
            for (int j = 0; j < scx.Length; j++)
            {
                Box(gsg, "Stone case", _steelDark,
                    new Vector3(scx[j], 0.5283432f, scz), new Vector3(1.6f, 0.82f, 0.58f), default, true);
                Box(gsg, "Stone case tray", _velvet,
                    new Vector3(scx[j], 0.95334315f, scz),
                    new Vector3(1.5f, 0.03f, HybridRoomLux), default, false);
                Box(gsg, "Stone case glass~nomerge", _caseGlass,
                    new Vector3(scx[j], 1.0783432f, scz),
                    new Vector3(1.56f, 0.24f, 0.54f), default, false);
                Box(gsg, "Stone case light", _backlight,
                    new Vector3(scx[j], 1.1883433f, scz - 0.25f),
                    new Vector3(1.5f, 0.02f, 0.03f), default, false);
                foreach (float sx2 in new float[] { -0.79f, 0.79f })
                    Box(gsg, "Stone case post", _steelDark,
                        new Vector3(scx[j] + sx2, 1.0783432f, scz + SearchLampR),
                        new Vector3(0.03f, 0.26f, 0.03f), default, false);
                for (int k = 0; k < 7; k++)
                    for (int r = 0; r < 3; r++)
                    {
                        Stone(gsg, new Vector3(
                                scx[j] - 0.6f + k * 0.2f, 0.9933432f,
                                scz - 0.14f + r * 0.14f),
                            0.03f + LightFloorLift * ((k + r * 2 + scno) % 4), k * 2 + r);
                        if (r == 2)
                            Box(gsg, "Stone tag", _signWhite,
                                new Vector3(scx[j] - 0.6f + k * 0.2f, 0.97134316f, scz + 0.215f),
                                new Vector3(0.05f, 0.002f, 0.03f), default, false);
                    }
                Text(gsg, "LOT " + scno, new Vector3(scx[j], 0.6183432f, scz + 0.296f),
                    Vector3.forward, 0.12f, new Color(0.86f, 0.88f, 0.9f),
                    TextAnchor.MiddleCenter);
                scno += j == 0 ? 2 : 3;
            }
            // TAGGED fin screens.
            float ftz = 28.54f;
            Mesh finMesh = FinMesh();
            Text(gsg, "TAGGED", new Vector3(16.4f, 2.738343f, ftz + 0.025f), Vector3.back,
                0.16f, ScreenCyan, TextAnchor.MiddleCenter);
            int fi = 0;
            foreach ((float fx, string fno) in new (float, string)[]
                { (14.9f, "C-07"), (16.4f, "C-11"), (17.9f, "C-14") })
            {
                Box(gsg, "Fin screen case", _steelDark,
                    new Vector3(fx, 1.9683433f, ftz + 0.015f),
                    new Vector3(1.36f, 1.0f, 0.05f), default, false);
                Box(gsg, "Fin screen", _screenDark,
                    new Vector3(fx, 1.9683433f, ftz - 0.015f),
                    new Vector3(1.28f, 0.92f, LightFloorLift), default, false);
                Transform fin = MeshPiece(gsg, "Fin", _monitor, finMesh, false, false);
                fin.localPosition = new Vector3(fx + 0.05f * (fi - 1), 1.9983432f, ftz - 0.024f);
                fin.localRotation = Quaternion.LookRotation(Vector3.forward, Vector3.up);
                fin.localScale = new Vector3(1.25f, 1.25f, 1f) * (1f + 0.08f * fi);
                Box(gsg, "Fin water line", _monitor,
                    new Vector3(fx, 1.7183433f, ftz - 0.023f),
                    new Vector3(1.1f, LightFloorLift, 0.004f), default, false);
                Box(gsg, "Fin tag", _amberOn,
                    new Vector3(fx + 0.12f, 2.138343f, ftz - 0.028f),
                    new Vector3(PitHeight, SchAnthiasLen, 0.006f), default, false);
                Text(gsg, fno, new Vector3(fx, BayTop, ftz - 0.024f), Vector3.back,
                    0.13f, ScreenCyan, TextAnchor.MiddleCenter);
                fi++;
            }
            // Three mounted jaws on plaques, each numbered.
            Transform jsg = Group("Mounted jaws", _story);
            Mesh jawMesh = JawMesh();
            foreach ((float jz, float js, string jno) in new (float, float, string)[]
                { (17.6f, 0.95f, "07"), (14.4f, 1.15f, "11"), (12.2f, YColRank, "14") })
            {
                float jwy = FloorB(jz) + 1.95f;
                float jwx = 32.47f;
                Box(jsg, "Jaw plaque", _blackPaint,
                    new Vector3(jwx - 0.02f, jwy, jz),
                    new Vector3(0.04f, 0.86f * js, 0.98f * js), default, false);
                Transform jaw = MeshPiece(jsg, "Jaws", _bone, jawMesh, false, false);
                jaw.localPosition = new Vector3(jwx - 0.085f, jwy + 0.02f * js, jz);
                jaw.localRotation = Quaternion.LookRotation(Vector3.right, Vector3.up);
                jaw.localScale = Vector3.one * js;
                Box(jsg, "Jaw tag", _brass,
                    new Vector3(jwx - 0.05f, jwy - 0.5f * js - 0.02f, jz),
                    new Vector3(LightFloorLift, 0.16f, 0.3f), default, false);
                Text(jsg, jno, new Vector3(jwx - 0.06f, jwy - 0.5f * js - 0.02f, jz), Vector3.left,
                    SchAnthiasLen, Ink, TextAnchor.MiddleCenter);
            }
            // AGGRESSION tracking wall: a bar chart and a running attack count.
            Transform tsg = Group("Tracking wall", _story);
            float tx0 = -33.5f;
            float tx1 = -29.7f;
            float ty0 = 2.5683432f;
            float ty1 = 4.7683434f;
            float tz = 8.035f;
            float tmx = (tx0 + tx1) * 0.5f;
            Box(tsg, "Tracking wall case", _steelDark,
                new Vector3(tmx, (ty0 + ty1) * 0.5f, tz),
                new Vector3(tx1 - tx0 + 0.12f, ty1 - ty0 + 0.12f, 0.05f), default, false);
            Box(tsg, "Tracking wall face", _screenDark,
                new Vector3(tmx, (ty0 + ty1) * 0.5f, tz + 0.03f),
                new Vector3(tx1 - tx0, ty1 - ty0, LightFloorLift), default, false);
            Text(tsg, "AGGRESSION", new Vector3(tx1 - CastMantaSpeed, ty1 - 0.34f, tz + 0.04f),
                Vector3.forward, 0.3f, CountRed, TextAnchor.MiddleCenter);
            _trackBars.Clear();
            for (int j = 0; j < 8; j++)
            {
                float h = 0.18f + 0.15f * j + 0.05f * ((j * 5) % 3);
                Transform bar = Box(tsg, "Tracking bar~nomerge", j >= 6 ? _redOn : _amberOn,
                    new Vector3(tx1 - 0.3f - j * 0.3f, ty0 + 0.2f + h * 0.5f, tz + 0.042f),
                    new Vector3(0.2f, h, 0.008f), default, false);
                _trackBars.Add(bar);
            }
            Box(tsg, "Tracking base line", _monitor,
                new Vector3(tx1 - CastMantaSpeed, ty0 + 0.17f, tz + 0.04f),
                new Vector3(2.5f, 0.014f, 0.006f), default, false);
            Text(tsg, "ATTACKS", new Vector3(tx0 + 0.72f, ty1 - 0.36f, tz + 0.04f),
                Vector3.forward, 0.17f, ScreenCyan, TextAnchor.MiddleCenter);
            Transform count = Text(tsg, _trackN.ToString(),
                new Vector3(tx0 + 0.72f, ty0 + 0.82f, tz + 0.04f),
                Vector3.forward, LightBeamEnd, CountAmber, TextAnchor.MiddleCenter);
            _trackCount = count != null ? count.GetComponent<TextMesh>() : null;
            _trackAt = 0f;
        }

        private static void StepStory(Vector3 me, float dt)
        {
            if (_trackCount == null) return;
            if ((me - _o).sqrMagnitude > 25600f) return;
            _trackAt += dt;
            if (_trackAt > 13f && _trackN < 99)
            {
                _trackAt = 0f;
                _trackN++;
                _trackCount.text = _trackN.ToString();
            }
            _trackCount.color = _trackAt < 0.9f
                ? Color.Lerp(Color.white, CountAmber, _trackAt / 0.9f)
                : CountAmber;
            // The red bars wobble.
            for (int i = 6; i < _trackBars.Count; i++)
            {
                Transform bar = _trackBars[i];
                if (bar == null) continue;
                Vector3 s = bar.localScale;
                float h = 0.18f + 0.15f * i + 0.05f * ((i * 5) % 3)
                          + 0.06f * Mathf.Sin(Time.time * (1.7f + i * ShaftT));
                Vector3 p = bar.localPosition;
                p.y += (h - s.y) * 0.5f;
                s.y = h;
                bar.localPosition = p;
                bar.localScale = s;
            }
        }

        // ---- built meshes ----------------------------------------------------

        /// <summary>The mounted jaws: a ring of bone with teeth set along it.</summary>
        private static Mesh JawMesh()
        {
            const int n = 30;
            Vector3 P(int i, float k)
            {
                float t = (i / SndPassNear) * Mathf.PI * 2f;
                return new Vector3(Mathf.Cos(t) * 0.38f * k, Mathf.Sin(t) * 0.31f * k, 0f);
            }
            var m = new MeshB();
            for (int i = 0; i < n; i++)
            {
                Prism(m, P(i, 1f), P(i + 1, 1f), 0.034f);
                float c = Mathf.Abs(Mathf.Cos((i + 0.5f) / SndPassNear * Mathf.PI * 2f));
                if (c > 0.9f) continue;
                Vector3 mid = (P(i, 0.6f) + P(i + 1, 0.6f)) * 0.5f + Vector3.back * 0.02f;
                m.Tri(P(i, 0.95f) + Vector3.back * 0.03f, P(i + 1, 0.95f) + Vector3.back * 0.03f,
                    mid, Vector3.back);
                Vector3 mid2 = (P(i, RiverScale) + P(i + 1, RiverScale)) * 0.5f;
                Vector3 e1 = (P(i + 1, 0.97f) - P(i, 0.97f)) * 0.5f;
                Vector3 e2 = (P(i + 2, 0.97f) - P(i + 1, 0.97f)) * 0.5f;
                m.Tri(P(i, 0.97f) + e1, P(i + 1, 0.97f) + e2,
                    mid2 + (P(i + 1, RiverScale) - P(i, RiverScale)) * 0.5f, Vector3.back);
            }
            return m.Build("DamJaws");
        }

        /// <summary>The TAGGED fin: a fan of triangles from its root.</summary>
        private static Mesh FinMesh()
        {
            var m = new MeshB();
            Vector3[] v =
            {
                V(RvWalkTurn, -0.22f), V(-0.2f, -0.04f), V(-0.03f, 0.16f), V(0.13f, 0.30f),
                V(0.20f, 0.30f), V(0.21f, 0.14f), V(0.25f, 0.02f), V(0.31f, -0.1f),
                V(0.38f, -0.22f),
            };
            Vector3 root = V(0.06f, -0.22f);
            for (int i = 0; i + 1 < v.Length; i++)
                m.Tri(root, v[i], v[i + 1], Vector3.back);
            return m.Build("DamFin");
        }

        /// <summary>The tooth mark: a ring around a star of teeth. Built once
        /// and shared.</summary>
        private static Mesh ToothMark()
        {
            if (_toothMesh != null) return _toothMesh;
            var m = new MeshB();
            const int seg = 32;
            for (int i = 0; i < seg; i++)
            {
                float a0 = i / TubeCU * 6.2832f;
                float a1 = (i + 1) / TubeCU * 6.2832f;
                Vector3 c0 = new Vector3(Mathf.Cos(a0), Mathf.Sin(a0), 0f);
                Vector3 c1 = new Vector3(Mathf.Cos(a1), Mathf.Sin(a1), 0f);
                m.Quad(c0 * 0.2f, c1 * 0.2f, c1 * 0.235f, c0 * 0.235f, Vector3.back);
            }
            Vector3[] teeth =
            {
                V(-0.115f, 0.10f), V(-0.040f, 0.125f), V(0f, 0.095f), V(0.040f, 0.125f),
                V(0.115f, 0.10f), V(0.05f, -0.02f), V(0f, -0.15f), V(-0.05f, -0.02f),
            };
            Vector3 hub = V(0f, 0.03f);
            for (int i = 0; i < teeth.Length; i++)
                m.Tri(hub, teeth[i], teeth[(i + 1) % teeth.Length], Vector3.back);
            return _toothMesh = m.Build("DamToothMark");
        }

        // The red wash's strength: held low while the chamber is locked down.
        private static float WashFactor => _lockdown ? 0.55f : 1f;

        /// <summary>Seals the chamber: while on, the floods stay out and the
        /// red wash is held low. Never on while the level isn't built.</summary>
        public static void ChamberLockdown(bool on)
        {
            if (!Built) on = false;
            if (_lockdown == on) return;
            _lockdown = on;
            Debug.Log("[SWING] dam · chamber lockdown " +
                      (on ? "on: floods out, the red wash low" : "off"));
        }

        // Darkens (or restores) the zone's fitting nearest to a point.
        public static void DarkFitting(string zone, Vector3 near, bool dark = true)
        {
            if (!Built || zone == null) return;
            int hit = -1;
            float best = float.MaxValue;
            for (int i = 0; i < _fixtures.Count; i++)
                if (_fixtures[i].zone == zone)
                {
                    float d = (_fixtures[i].at - near).sqrMagnitude;
                    if (d < best) { best = d; hit = i; }
                }
            if (hit < 0) return;
            Vector3 at = _fixtures[hit].at;
            int at2 = -1;
            for (int i = 0; i < _darkFittings.Count; i++)
                if (_darkFittings[i].Item1 == zone && _darkFittings[i].Item2 == at) { at2 = i; break; }
            if (dark && at2 < 0) { _darkFittings.Add((zone, at)); return; }
            if (!dark && at2 >= 0) _darkFittings.RemoveAt(at2);
        }

        private static bool FittingDark(string zone, Vector3 at)
        {
            // The chamber is dark while the lockdown holds.
            if (_lockdown && zone == "chamber") return true;
            // The hall escape darkens only the listed fittings, by position.
            if (_hallEscape && zone == "hall")
                for (int i = 0; i < _hallDead.Count; i++) if (_hallDead[i].Item1 == at) return true;
            for (int i = 0; i < _darkFittings.Count; i++)
                if (_darkFittings[i].Item1 == zone && _darkFittings[i].Item2 == at) return true;
            if (CorrBurst(zone, at)) return true;
            return false;
        }

        // The control room's glass pane: shots at it leave cracks and are
        // counted, and the glass can be made to read through to the chamber.
        public static Collider ControlRoomPane
            => (Built && _ctrlPane != null) ? _ctrlPane : null;

        public static void ControlGlassClear(bool on)
        {
            if (!Built) on = false;
            if (_glassClear == on) return;
            _glassClear = on;
            GlassCentre(_glassControl, on ? ChamberCentre : _ctrlGlassHome);
            Debug.Log("[SWING] dam · the control room's glass " +
                (on ? "reads through from the chamber" : "as built"));
        }

        public static int PaneHits { get; private set; }
        public static Vector3 PaneHitAt { get; private set; }

        private static void PaneShot(Vector3 at)
        {
            PaneHits++;
            PaneHitAt = at;
            CrackPane(at);
        }

        /// <summary>Cracks the pane where the shot landed; false when there
        /// is no pane, the crack limit is reached, or no crack was made.</summary>
        public static bool CrackPane(Vector3 at)
        {
            var pane = ControlRoomPane;
            if (pane == null) return false;
            SwingSfx.Scene("glass_crack", at, 1f, 12f, 22000f);
            for (int i = _paneCracks.Count - 1; i >= 0; i--)
                if (_paneCracks[i] == null) _paneCracks.RemoveAt(i);
            if (_paneCracks.Count >= PaneCracksMost) return false;
            var hole = SwingGlassCracks.Hole(pane.transform.parent, pane.bounds,
                ControlRoomWindowNormal, at, SwingGlassCracks.Round.Sniper);
            if (hole == null) return false;
            hole.transform.localScale *= 2.2f;
            _paneCracks.Add(hole);
            return true;
        }

        /// <summary>Removes every crack and resets the pane's hit record.</summary>
        public static void ClearPane()
        {
            for (int i = 0; i < _paneCracks.Count; i++)
                if (_paneCracks[i] != null) Object.Destroy(_paneCracks[i]);
            _paneCracks.Clear();
            PaneHits = 0;
            PaneHitAt = Vector3.zero;
        }

        /// <summary>Door i's centre and its flat outward normal.
        /// Not built, or no such door: false.</summary>
        public static bool DoorWay(int i, out Vector3 mid, out Vector3 normal)
        {
            mid = Vector3.zero;
            normal = Vector3.forward;
            var d = Built ? DoorAt(i) : null;
            if (d == null) return false;
            mid = d.at;
            Vector3 n = d.way != null ? Dir(d.way.normal) : Vector3.zero;
            n.y = 0f;
            if (n.sqrMagnitude > 1e-6f) normal = n.normalized;
            return true;
        }

        /// <summary>Puts a slab over the aperture in the roof, or removes it.</summary>
        public static void CapAperture(bool on)
        {
            if (!on || !Built)
            {
                if (_apertureCap != null) Object.Destroy(_apertureCap);
                _apertureCap = null;
                return;
            }
            if (_apertureCap != null) return;
            var cap = Box(_root, "Aperture cap~nomerge", _concDark, Vector3.zero,
                new Vector3(4.3f, 0.3f, 4.3f));
            cap.position = new Vector3(LightTop.x, LightTop.y - 5.9f + 0.17f,
                LightTop.z);
            _apertureCap = cap.gameObject;
            Debug.Log("[SWING] dam · the roof's hole over the chamber capped");
        }

        private static void ResetWayOut()
        {
            ChamberLockdown(false);
            ControlGlassClear(false);
            ClearPane();
            _darkFittings.Clear();
            CapAperture(false);
            HallEscape(false);
            CorridorsEscape(false);
        }
    }
}
