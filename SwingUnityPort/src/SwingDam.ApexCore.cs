/*
 * Builds the APEX core chamber under a new group parented to `g`, placing every part at
 * coordinates offset from the floor height `y`. The parts are the walls and doorway, the pad with
 * its frame and clamps, the field emitters, the containment panel, the shaft and its lights, the
 * coil stacks, the floor cables, the operator pod and the transfer column. Transforms, renderers,
 * lights and line renderers that other methods may need are kept in static fields and lists, and
 * each list is cleared just before it is refilled, so a rebuild does not stack duplicates. Effect
 * parts such as scorch, fog, cracks, the shadow quad, beam parts, lights and arcs are created
 * inactive or disabled. World-space anchors are published through `W`, `Dir` and `YawL`, and they
 * mark where the agent stands and where the lever, button, glass and readouts are.
 */
using System;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingDam : MonoBehaviour
    {
        /// <summary>
        /// Everything is built in one pass; `y` is the chamber floor, and every vertical coordinate
        /// below is `y` plus a fixed offset.
        /// </summary>
        static void ApexCore(Transform g, float y)
        {
            var ac = Group("APEX core", g);
            // Local helper for one clamp: a yellow box with a lit lamp child. Each call appends to
            // `_apexClamps`, `_apexClampShut` and `_apexClampOut` together, so index i in all
            // three lists refers to the same clamp: its transform, its starting local position and
            // the `opens` vector given for it.
            void Clamp(Vector3 n, Vector3 size, string name, Vector3 opens)
            {
                var c = Box(ac, name + "~nomerge", _steelYellow, n, size);
                Box(c, name + " lamp", _axEmitterLit, new Vector3(0, 0, -0.52f), new Vector3(ShaftT, 0.3f, 0.1f));
                _apexClamps.Add(c); _apexClampShut.Add(c.localPosition); _apexClampOut.Add(opens);
            }
            // `ay` is the back edge of the chamber and `ay1 = 24` is the doorway line; the floor,
            // back wall, lintel and jambs all span between these two depths.
            var ay = AxV0;
            const float ay1 = 24f;
            ApexCoreMaterials();
            Deco(ac, "APEX core floor", _floorChamber, new Vector3(AxU0, y - 0.01f, ay), new Vector3(AxU1, y + 0.005f, ay1));
            // The back wall is `ShaftT` thick and sits entirely behind `ay`, so the chamber
            // interior starts exactly at `ay`.
            Wall(ac, "APEX core wall", _concDark, new Vector3(76.6f, y, ay - ShaftT), new Vector3(95.4f, y + AxH, ay));
            // The lintel and the two jambs frame a doorway 4.4 high, running from x 79.6 to 92.4.
            // That opening is 12.8 wide and centred on x 86, which is why the hazard stripe below
            // is 12.8 wide at x 86.
            Wall(ac, "APEX core lintel", _concDark, new Vector3(AxU0, y + 4.4f, ay1 - 0.2f), new Vector3(AxU1, y + AxH, ay1 + 0.2f));
            Wall(ac, "APEX core jamb", _concDark, new Vector3(AxU0, y, ay1 - 0.2f), new Vector3(79.6f, y + 4.4f, ay1 + 0.2f));
            Wall(ac, "APEX core jamb", _concDark, new Vector3(92.4f, y, ay1 - 0.2f), new Vector3(AxU1, y + 4.4f, ay1 + 0.2f));
            Box(ac, "APEX core lintel stripe", _hazard, new Vector3(86, y + 4.25f, ay1 + 0.21f), new Vector3(12.8f, 0.3f, 0.02f));
            Sign(ac, new Vector3(86, y + 5.2f, ay1 + 0.23f), Vector3.forward, 0.14f, Look.Danger, "EXPOSURE CORE", "NO ENTRY DURING CYCLE");
            // Only the pad base gets a `BoxCollider` added here; the ring, plate and mark stacked
            // on it have none.
            Cyl(ac, "APEX pad", _steelDark, new Vector3(86, y, 19.4f), 3.1f, 0.18f, default, false, true).gameObject.AddComponent<BoxCollider>();
            // Ring, plate and mark are laid at y+0.181, y+0.186 and y+0.192. Each disc sits a few
            // thousandths above the one before, so the thin discs stay distinct layers on top of
            // the pad.
            Cyl(ac, "APEX pad ring", _hazard, new Vector3(86, y + 0.181f, 19.4f), 3.05f, 0.005f);
            Cyl(ac, "APEX pad plate", _floorChamber, new Vector3(86, y + 0.186f, 19.4f), 2.8f, 0.005f);
            Cyl(ac, "APEX mark", _paintYellow, new Vector3(86, y + 0.192f, 19.4f), LightBeamEnd, 0.004f);
            const float onY = 19.4f;
            // `speY` is just above the pad surface, and `speZ` (19.72) places the frame 0.32
            // behind the pad centre at z 19.4.
            float speY = y + 0.19f, speZ = 19.72f;
            // Each post is 2.4 tall and centred 1.2 up, so it spans `speY` to `speY`+2.4, which is
            // exactly where the frame head is placed.
            foreach (float dx in new[] { -0.95f, 0.95f }) Box(ac, "APEX frame post", _steel, new Vector3(86 + dx, speY + 1.2f, speZ), new Vector3(0.14f, 2.4f, 0.14f));
            Box(ac, "APEX frame head", _steel, new Vector3(86, speY + 2.4f, speZ), new Vector3(2.04f, 0.16f, 0.16f));
            Box(ac, "APEX frame back", _steelDark, new Vector3(86, speY + 1.15f, speZ + 0.06f), new Vector3(0.5f, 1.5f, 0.06f));
            // These lists must be cleared before the `Clamp` calls below, or a rebuild would
            // append a second set and break the index pairing.
            _apexClamps.Clear(); _apexClampShut.Clear(); _apexClampOut.Clear();
            float onZ = 19.4f;
            // Clamps come in mirrored pairs about x 86: the wrists sit 0.31 either side and the
            // ankles 0.13 either side. The x of each `opens` vector carries the same sign as the
            // clamp's side, so -1 goes with 85.69 and +1 with 86.31.
            Clamp(new Vector3(85.69f, speY + 0.86f, onZ + 0.01f), new Vector3(0.13f, 0.13f, 0.15f), "APEX wrist clamp", new Vector3(-1, 0, 0.3f));
            Clamp(new Vector3(86.31f, speY + 0.86f, onZ + 0.01f), new Vector3(0.13f, 0.13f, 0.15f), "APEX wrist clamp", new Vector3(1, 0, 0.3f));
            Clamp(new Vector3(85.87f, speY + 0.1f, onZ + 0.02f), new Vector3(0.13f, 0.1f, 0.19f), "APEX ankle clamp", new Vector3(-1, 0, ShaftT));
            Clamp(new Vector3(86.13f, speY + 0.1f, onZ + 0.02f), new Vector3(0.13f, 0.1f, 0.19f), "APEX ankle clamp", new Vector3(1, 0, ShaftT));
            // The chest band lies slightly in front of the agent at `onZ`-0.16, and its `opens`
            // vector points up and toward -z. The collar's vector points up and toward +z.
            Clamp(new Vector3(86f, speY + 1.27f, onZ - 0.16f), new Vector3(0.5f, 0.08f, 0.05f), "APEX chest band", new Vector3(0, 0.15f, -1));
            Clamp(new Vector3(86, speY + 1.5f, onZ + 0.02f), new Vector3(0.2f, PitHeight, 0.2f), "APEX collar", new Vector3(0, 0.6f, 1));
            // One arm per side runs from x 86±0.88 at the frame depth inward to x 86±0.38, at the
            // same height as the wrist clamps.
            foreach (float s in new[] { -1f, 1f }) Bar(ac, "APEX wrist arm", _steel, new Vector3(86 + s * 0.88f, speY + 0.86f, speZ), new Vector3(86 + s * 0.38f, speY + 0.86f, onZ + 0.03f), 0.05f);
            _apexEmitterCaps.Clear();
            // Four field emitters stand on a circle of radius 1.75 around the pad centre, 90°
            // apart, starting at `PierU` degrees.
            for (int i = 0; i < 4; i++)
            {
                float ao = PierU + i * 90f;
                // For example, if `ao` is 0 the emitter lands at (87.75, y, 19.4); each step of
                // `i` rotates that point another 90°.
                var p = new Vector3(86 + Mathf.Cos(ao * Mathf.Deg2Rad) * 1.75f, y, onY + Mathf.Sin(ao * Mathf.Deg2Rad) * 1.75f);
                Cyl(ac, "APEX field emitter", _steelDark, p, 0.18f, 2.3f, default, true);
                for (int k = 0; k < 4; k++) Cyl(ac, "APEX emitter coil", _paintRed, p + Vector3.up * (0.5f + k * ShaftT), 0.24f, 0.08f);
                // The cap renderers are stored in `_apexEmitterCaps`, which was cleared above; the
                // coils and emitter bodies are not stored.
                var cap = Cyl(ac, "APEX emitter cap", _axEmitterLit, p + Vector3.up * 2.3f, 0.24f, 0.18f); _apexEmitterCaps.Add(cap.GetComponent<Renderer>());
                // The cable runs radially outward from the emitter base to 1.6 times its distance
                // from the pad centre, that is 2.8 from the centre, ending at floor height.
                Bar(ac, "APEX emitter cable", _axHose, p + Vector3.up * 0.1f, new Vector3(86 + (p.x - 86) * 1.6f, y + 0.04f, onY + (p.z - onY) * 1.6f), 0.05f);
            }
            // APEX containment panel
            _apexPanelScreens.Clear();
            {
                // The panel group is placed at (`px`, y, `pz`) and rotated by `IndoorFar` about Y,
                // so every child below uses panel-local coordinates.
                float px = 87.35f, pz = 17.1f;
                var panel = Group("APEX containment panel~nomerge", ac);
                panel.localPosition = new Vector3(px, y, pz);
                panel.localRotation = Quaternion.Euler(0f, IndoorFar, 0f);
                Box(panel, "APEX panel stand", _steelDark, new Vector3(0, 0.55f, 0), new Vector3(0.18f, 1.1f, 0.18f), default, true);
                Box(panel, "APEX panel body", _steelDark, new Vector3(0, 1.32f, 0), new Vector3(1.0f, LightBeamEnd, 0.16f), new Vector3(SeaHallW, 0, 0), true);
                // Three screens at local x -0.3, 0 and 0.3, tilted by `SeaHallW`; their renderers
                // go into `_apexPanelScreens` in left-to-right order.
                for (int s = 0; s < 3; s++) { var sc = Box(panel, "APEX panel screen", _axScreen, new Vector3(-0.3f + s * 0.3f, YColRank, -0.09f), new Vector3(0.24f, 0.2f, 0.01f), new Vector3(SeaHallW, 0, 0)); _apexPanelScreens.Add(sc.GetComponent<Renderer>()); }
                // Six keys spaced 0.13 apart; only the sixth (k == 5) is red.
                for (int k = 0; k < 6; k++) Box(panel, "APEX panel key", k == 5 ? _paintRed : _steelYellow, new Vector3(-0.32f + k * 0.13f, 1.14f, -0.06f), new Vector3(PitHeight, 0.04f, 0.04f), new Vector3(SeaHallW, 0, 0));
                Sign(panel, new Vector3(0, 1.056f, -0.04f), Vector3.back, 0.04f, Look.Stencil, "CONTAINMENT · CLAMPS ENGAGED");
                // scorch marks over the panel
                _apexPanelScorch = Group("APEX panel scorch", panel);
                Box(_apexPanelScorch, "APEX panel soot", _axScorch, new Vector3(0, 1.36f, -0.1f), new Vector3(1.02f, 0.66f, 0.01f), new Vector3(SeaHallW, 0, 0));
                // The soot layer is built but its group starts inactive.
                _apexPanelScorch.gameObject.SetActive(false);
                // The panel root, a world point at screen height and a cleared `ApexPanelBlown`
                // flag are set on every build, so a rebuild starts with the panel intact.
                ApexPanelRoot = panel;
                ApexPanelAt = W(new Vector3(px, y + YColRank, pz));
                ApexPanelBlown = false;
                // cable bundle from the pad to the panel
                for (int h = 0; h < 3; h++) Bar(ac, "APEX panel bundle", _axHose, new Vector3(px - 0.1f + h * 0.08f, y + 0.05f, pz + 0.1f), new Vector3(86.85f, y + 0.05f + h * 0.03f, 19.68f), 0.05f);
            }
            // agent inside the pad frame
            ApexHold = W(86, speY, onZ); ApexHoldYaw = YawL(0, -1);
            // `ApexMark` starts at the same world point as `ApexHold`.
            ApexMark = ApexHold;
            // `shaft1` is the chamber ceiling at `y`+`AxH`; the shaft, its lights and the column
            // top are all measured from it.
            float shaft1 = y + AxH;
            Cyl(ac, "APEX shaft collar", _steel, new Vector3(86, shaft1 - 0.25f, 19.4f), 4.7999997f, 0.3f);
            // Seven rings, each 1.6 tall, stack upward from the ceiling with alternating
            // materials, so they reach about 11.2 above `shaft1`.
            for (int i = 0; i < 7; i++) Cyl(ac, "APEX shaft ring", i % 2 == 0 ? _steelDark : _concDark, new Vector3(86, shaft1 + i * 1.6f, 19.4f), 4.6f, 1.6f);
            // top light ring with emitters and a downlight
            Cyl(ac, "APEX shaft dark", _glassDark, new Vector3(86, shaft1 + 11, 19.4f), 4.7f, 0.2f);
            // `ApexShaftTop` is at `shaft1`+10, the same height the transfer column reaches (see
            // `colH` below).
            ApexShaftTop = W(86, shaft1 + 10, 19.4f);
            // The standby spotlight hangs 0.75 below the ceiling and points straight down onto the
            // pad; unlike the column and pad lights it is left enabled.
            var apexStandby = new GameObject("APEX shaft standby light").AddComponent<Light>();
            _apexStandby = apexStandby; apexStandby.transform.SetParent(ac, false);
            apexStandby.transform.localPosition = new Vector3(86, shaft1 - 0.75f, 19.4f); apexStandby.transform.localRotation = Quaternion.LookRotation(Vector3.down, Vector3.forward);
            apexStandby.type = LightType.Spot; apexStandby.spotAngle = GateLine; apexStandby.innerSpotAngle = ROut; apexStandby.range = 11f; apexStandby.intensity = 2f;
            apexStandby.color = new Color(0.66f, 0.82f, 1f); apexStandby.shadows = LightShadows.Hard;
            for (int i = 0; i < 6; i++)
            {
                // Six emitter housings sit on a ring of radius 2.6 every 60°, each with a lens
                // just under it.
                float a = i * 60f; var p = new Vector3(86 + Mathf.Cos(a * Mathf.Deg2Rad) * 2.6f, shaft1 - 0.55f, 19.4f + Mathf.Sin(a * Mathf.Deg2Rad) * 2.6f);
                Box(ac, "APEX emitter", _steel, p, new Vector3(0.3f, 0.5f, 0.3f));
                Box(ac, "APEX emitter lens", _axScreen, p + Vector3.down * 0.27f, new Vector3(0.18f, 0.04f, 0.18f));
            }
            // coil stacks on both sides of the pad
            for (int k = 0; k < 6; k++)
            {
                // Stacks 0–2 stand at x 78.2 and stacks 3–5 at x 93.8. `k % 3` spaces them along z
                // at 14.6, 17.8 and 21.0, so each side gets the same three positions.
                float cx = k < 3 ? 78.2f : 93.8f, cz = 14.6f + k % 3 * 3.2f; var cp = new Vector3(cx, y, cz);
                Cyl(ac, "APEX coil", _steelDark, cp, 0.9f, 3.6f, default, true);
                for (int i = 0; i < 6; i++) Cyl(ac, "APEX coil winding", _paintRed, cp + Vector3.up * (0.6f + i * HybridRoomLux), 0.96f, 0.16f);
                // A conduit runs from the top of each 3.6-tall coil to `ShaftT` below the ceiling.
                Bar(ac, "APEX conduit", _galv, cp + Vector3.up * 3.6f, new Vector3(cp.x, y + AxH - ShaftT, cp.z), 0.16f);
            }
            // cables on the floor
            _apexCables.Clear(); _apexCableAt.Clear();
            // Five floor cables; each transform and its starting local position go into
            // `_apexCables` and `_apexCableAt` at the same index.
            for (int i = 0; i < 5; i++)
            {
                // Start points are 0.5 apart from x 85, end points are `ShaftT` apart from x 85.2,
                // so the cables fan between the two spacings.
                var c = Bar(ac, "APEX floor cable~nomerge", _axHose, new Vector3(85 + i * 0.5f, y + 0.05f, 17.8f), new Vector3(85.2f + i * ShaftT, y + 0.05f, CtrlCeil), PitHeight);
                _apexCables.Add(c); _apexCableAt.Add(c.localPosition);
            }
            // operator pod with lever and button
            float pdx0 = 85, pdx1 = 87;
            // The pod spans x 85–87 and runs from `AxPodV0` to z 13; its back panel stops at
            // 10.94.
            Wall(ac, "APEX pod side", _steelDark, new Vector3(pdx0 - 0.12f, y, AxPodV0), new Vector3(pdx0, y + 2.7f, 13f));
            Wall(ac, "APEX pod side", _steelDark, new Vector3(pdx1, y, AxPodV0), new Vector3(pdx1 + 0.12f, y + 2.7f, 13f));
            Deco(ac, "APEX pod roof", _steelDark, new Vector3(pdx0 - 0.12f, y + 2.7f, AxPodV0), new Vector3(pdx1 + 0.12f, y + 2.7f + 0.18f, 13.1f));
            Deco(ac, "APEX pod floor", _floorChamber, new Vector3(pdx0, y, AxPodV0), new Vector3(pdx1, y + 0.12f, 13f));
            Deco(ac, "APEX pod back", _steel, new Vector3(pdx0, y + 0.12f, AxPodV0), new Vector3(pdx1, y + 2.7f, 10.94f));
            // Three straps on the pod back, at heights `AxPadR`, 1.25 and 0.6 above the floor.
            foreach (float hy in new[] { AxPadR, 1.25f, 0.6f }) Deco(ac, "APEX pod strap", _axHose, new Vector3(85.68f, y + hy, 10.95f), new Vector3(86.32f, y + hy + PitHeight, 10.98f));
            Box(ac, "APEX pod lamp", _axLamp, new Vector3(86, y + 2.66f, 11.95f), new Vector3(YColRank, 0.03f, 0.8f));
            // This pod spotlight aims down and toward -z into the pod and casts no shadows.
            _apexPodLamp = new GameObject("APEX pod light").AddComponent<Light>();
            _apexPodLamp.transform.SetParent(ac, false); _apexPodLamp.transform.localPosition = new Vector3(86, y + 2.45f, 12.7f);
            _apexPodLamp.transform.localRotation = Quaternion.LookRotation(new Vector3(0, -1, -0.6f), Vector3.forward);
            _apexPodLamp.type = LightType.Spot; _apexPodLamp.spotAngle = 90; _apexPodLamp.range = 4.5f; _apexPodLamp.intensity = YColRank;
            _apexPodLamp.color = new Color(0.8f, 0.9f, 1f); _apexPodLamp.shadows = LightShadows.None;
            // pod front: acrylic pane, frame, fog and cracks
            _apexPodFront = Group("APEX pod front~nomerge", ac); _apexPodFront.localPosition = new Vector3(pdx1, y, 13f);
            // `Instantiate` gives this pane its own copy of the acrylic slab mesh, separate from
            // the one `AcrylicSlab` returns; the frost level is reset to 0 with it.
            _apexPodMesh = UnityEngine.Object.Instantiate(SwingZooAquarium.AcrylicSlab()); _apexPodMesh.name = "APEX pod acrylic"; _apexPodFrost = 0f;
            // The glass box is then handed to `ApexPane` together with that mesh copy.
            _apexPodGlassT = Box(_apexPodFront, "APEX pod glass", _axGlass, new Vector3(-1f, CastMantaSpeed, 0), new Vector3(1.96f, 2.6000001f, PitHeight), default, true, false); ApexPane(_apexPodGlassT, _apexPodMesh);
            Box(_apexPodFront, "APEX pod frame", _steel, new Vector3(-1f, 0.06f, 0), new Vector3(2f, 0.12f, 0.1f));
            Box(_apexPodFront, "APEX pod frame", _steel, new Vector3(-1f, 2.65f, 0), new Vector3(2f, 0.1f, 0.1f));
            Box(_apexPodFront, "APEX pod frame", _steel, new Vector3(-0.04f, CastMantaSpeed, 0), new Vector3(0.08f, 2.7f, 0.1f));
            Box(_apexPodFront, "APEX pod frame", _steel, new Vector3(-1.96f, CastMantaSpeed, 0), new Vector3(0.08f, 2.7f, 0.1f));
            // The fog sheet sits 0.05 in front of the glass on the -z side and starts inactive.
            _apexFog = Box(_apexPodFront, "APEX pod fog", _axFog, new Vector3(-1f, 1.215f, -0.05f), new Vector3(ShaftIn, 2.16f, 0.01f), default, false, false); _apexFog.gameObject.SetActive(false);
            // The fixed seed 77 makes the six cracks land in the same places on every build.
            _apexCracks.Clear(); var rng = new System.Random(77);
            // Each crack is centred within ±0.45 of local x -1 and between 1.1 and 2.2 high. It is
            // 0.25 to 0.7 long, tilted by a random Z rotation within ±half of `IndoorFar`, and
            // created inactive.
            for (int i = 0; i < 6; i++) { var cr = Box(_apexPodFront, "APEX pod crack", _paintWhite, new Vector3(-1f + (float)(rng.NextDouble() - 0.5) * 0.9f, 1.1f + (float)rng.NextDouble() * 1.1f, 0.04f), new Vector3(LightFloorLift, 0.25f + (float)rng.NextDouble() * 0.45f, 0.004f), new Vector3(0, 0, (float)(rng.NextDouble() - 0.5) * IndoorFar)); cr.gameObject.SetActive(false); _apexCracks.Add(cr); }
            _apexPodScorch = Group("APEX pod scorch", ac);
            // Two soot layers cover the pod back and the pod floor, each inset 0.02 from the side
            // walls; the scorch group is turned off right after.
            Deco(_apexPodScorch, "APEX pod soot", _axScorch, new Vector3(pdx0 + 0.02f, y + 0.13f, 10.945f), new Vector3(pdx1 - 0.02f, y + 2.68f, 10.96f));
            Deco(_apexPodScorch, "APEX pod soot", _axScorch, new Vector3(pdx0 + 0.02f, y + 0.121f, 10.95f), new Vector3(pdx1 - 0.02f, y + 0.125f, 12.95f));
            _apexPodScorch.gameObject.SetActive(false);
            // The lever group is the pivot; the arm and grip are its children, so rotating this
            // group swings them together while the box stays fixed.
            _apexLever = Group("APEX lever~nomerge", ac); _apexLever.localPosition = new Vector3(pdx1 - 0.1f, y + 1.15f, 11.95f);
            Box(ac, "APEX lever box", _steelDark, new Vector3(pdx1 - 0.06f, y + 1.1f, 11.95f), new Vector3(0.12f, 0.3f, SchBaitLen));
            Box(_apexLever, "APEX lever arm", _steel, new Vector3(-0.12f, 0.2f, 0), new Vector3(0.04f, ShaftT, 0.04f));
            Box(_apexLever, "APEX lever grip", _paintRed, new Vector3(-0.12f, 0.42f, 0), new Vector3(PitHeight, 0.1f, PitHeight));
            // `ApexLever`, `ApexButton`, `ApexPod`, `ApexPodGlass` and `ApexPodBack` are
            // world-space anchors converted by `W` from these local coordinates.
            ApexLever = W(pdx1 - SchBaitLen, y + 1.57f, 11.95f);
            Box(ac, "APEX button box", _steelDark, new Vector3(pdx1 - PitHeight, y + 1.2f, 11.32f), new Vector3(0.14f, 0.24f, 0.24f));
            Cyl(ac, "APEX button", _axRed, new Vector3(pdx1 - 0.14f, y + 1.2f, 11.32f), 0.1f, 0.06f, new Vector3(0, 0, 90));
            Box(ac, "APEX lever lamp", _axScreenB, new Vector3(pdx1 - PitHeight, y + 1.82f, 11.95f), new Vector3(0.03f, 0.05f, 0.14f));
            Sign(ac, new Vector3(pdx1 - 0.03f, y + 1.72f, 11.95f), Vector3.left, 0.025f, Look.Stencil, "ARMED");
            ApexButton = W(pdx1 - 0.18f, y + 1.2f, 11.32f);
            ApexPod = W(86, y + 0.12f, 11.45f); ApexPodYaw = YawL(0, 1);
            ApexPodGlass = W(86, y + 1.5f, 13f); ApexPodBack = W(86, y + 1.5f, 10.96f);
            Sign(ac, new Vector3(86, y + 2.7f + 0.45f, 13.12f), Vector3.forward, 0.09f, Look.Dark, "RECEIVER", "TRANSFER CHAMBER");
            _apexShadow = SwingPrimitives.Create(ac, "APEX pod shadow~nomerge", PrimitiveType.Quad, _axShadowMat);
            var asmf = _apexShadow.GetComponent<MeshFilter>();
            // When a shared mesh exists, it is duplicated and every vertex colour on the copy is
            // set to white, so the built-in quad mesh itself is left unchanged.
            if (asmf != null && asmf.sharedMesh != null)
            {
                var asm = UnityEngine.Object.Instantiate(asmf.sharedMesh); asm.name = "ApexShadowQuad";
                var scols = new Color[asm.vertexCount]; for (int i = 0; i < scols.Length; i++) scols[i] = Color.white;
                asm.colors = scols; asmf.sharedMesh = asm;
            }
            // The shadow quad sits at z 10.97, just in front of the pod back at 10.96, facing -z;
            // it casts no shadow and starts inactive.
            _apexShadow.localPosition = new Vector3(86, y + 1.45f, 10.969999f); _apexShadow.localRotation = Quaternion.LookRotation(Vector3.back, Vector3.up);
            _apexShadow.localScale = new Vector3(ShaftIn, 2.5f, 1f);
            _apexShadow.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _apexShadow.gameObject.SetActive(false);
            // readouts beside the pod
            _apexReadout.Clear();
            Box(ac, "APEX readouts", _steelDark, new Vector3(pdx1 + 1f, y + 1f, 11.4f), new Vector3(1.2f, 2f, FinSink), default, true);
            // Three readout faces 0.38 apart; their renderers go into `_apexReadout`, which was
            // cleared above.
            for (int i = 0; i < 3; i++) { var rd = Box(ac, "APEX readout", _axReadoutLit, new Vector3(pdx1 + LightBeamEnd + i * 0.38f, y + AxPadR, 11.759999f), new Vector3(0.32f, 0.26f, 0.01f)); _apexReadout.Add(rd.GetComponent<Renderer>()); }
            ApexReadouts = W(pdx1 + 1f, y + AxPadR, 11.799999f);
            // anchors for the agent's shadow
            ApexShadowWall = ApexPodBack; ApexShadowNormal = Dir(Vector3.forward);
            // `ApexUpAisle` uses the same world direction as `ApexShadowNormal`, both taken from
            // local +z via `Dir`.
            ApexUpAisle = Dir(Vector3.forward);
            // containment lamps
            ApexRedLamp(ac, new Vector3(78.4f, y + 4f, ay + 0.3f), true);
            // Two red lamps flank the chamber 0.3 inside the back wall, 4 above the floor.
            ApexRedLamp(ac, new Vector3(MwU1, y + 4f, ay + 0.3f), true);
            // APEX transfer column
            _apexBeamParts.Clear();
            // Both additive materials are created with alpha 0, so they add no light until their
            // alpha is raised.
            _axBeamGlow = Additive("ApexBeamGlow", new Color(0.45f, 0.65f, 1f, 0f));
            _axBeamHaze = Additive("ApexBeamHaze", new Color(ShaftT, 0.55f, 0.9f, 0f));
            // `colH` runs from just above the pad (`y`+0.2) to the shaft top (`shaft1`+10). For
            // example, with `AxH` 6 it is 6+10-0.2 = 15.8.
            float colH = shaft1 + 10f - (y + 0.2f);
            // solid core plus glow and haze sheets
            _apexBeam = Cyl(ac, "APEX column~nomerge", _axBeam, new Vector3(86, y + 0.2f, 19.4f), 0.36f, colH);
            _apexBeamParts.Add(_apexBeam);
            // The glow and haze materials share one generated profile texture.
            var beamProfile = BeamProfile(); _axBeamGlow.mainTexture = beamProfile; _axBeamHaze.mainTexture = beamProfile;
            _apexBeamParts.Add(BeamSheets(ac, "APEX column glow", _axBeamGlow, new Vector3(86, y + 0.2f, 19.4f), 2.2f, colH));
            _apexBeamParts.Add(BeamSheets(ac, "APEX column haze", _axBeamHaze, new Vector3(86, y + 0.05f, 19.4f), CorrHB, colH));
            // Every renderer under each beam part, including inactive children, is set to cast no
            // shadows, and each part is deactivated. The whole column therefore starts hidden.
            foreach (var bp in _apexBeamParts) { foreach (var r in bp.GetComponentsInChildren<MeshRenderer>(true)) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; bp.gameObject.SetActive(false); }
            _apexPadLight = new GameObject("APEX pad light").AddComponent<Light>();
            _apexPadLight.transform.SetParent(ac, false); _apexPadLight.transform.localPosition = new Vector3(86, y + 0.6f, 18.5f);
            _apexPadLight.type = LightType.Point; _apexPadLight.range = 11f; _apexPadLight.color = new Color(0.72f, 0.85f, 1f);
            // The pad light is placed 0.9 in front of the pad centre and starts disabled.
            _apexPadLight.shadows = LightShadows.None; _apexPadLight.enabled = false;
            _apexBeamLight = new GameObject("APEX column light").AddComponent<Light>();
            _apexBeamLight.transform.SetParent(ac, false); _apexBeamLight.transform.localPosition = new Vector3(86, shaft1 - 0.6f, 19.4f);
            _apexBeamLight.transform.localRotation = Quaternion.LookRotation(Vector3.down, Vector3.forward);
            _apexBeamLight.type = LightType.Spot; _apexBeamLight.spotAngle = GateLine; _apexBeamLight.innerSpotAngle = MegY1;
            // The column spotlight starts with intensity 0 and disabled, so enabling it alone
            // gives no light until the intensity is raised too.
            _apexBeamLight.range = 26f; _apexBeamLight.color = new Color(SchJackLen, 0.88f, 1f); _apexBeamLight.intensity = 0f;
            _apexBeamLight.shadows = LightShadows.Hard; _apexBeamLight.enabled = false;
            // APEX arcs
            var arcGo = new GameObject("APEX arc"); arcGo.transform.SetParent(ac, false);
            // The main arc uses 24 world-space points, so its vertices are set in world
            // coordinates rather than relative to its object.
            _apexArc = arcGo.AddComponent<LineRenderer>(); _apexArc.useWorldSpace = true; _apexArc.positionCount = 24;
            _apexArc.widthMultiplier = 0.09f; _apexArc.sharedMaterial = _axArcMat; _apexArc.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _apexArc.receiveShadows = false; _apexArc.enabled = false;
            var arcHaloGo = new GameObject("APEX arc halo"); arcHaloGo.transform.SetParent(ac, false);
            // The halo line also has 24 points and uses the glow material, but it keeps the
            // default width.
            _apexArcHalo = arcHaloGo.AddComponent<LineRenderer>(); _apexArcHalo.useWorldSpace = true; _apexArcHalo.positionCount = 24;
            _apexArcHalo.sharedMaterial = _axArcGlowMat; _apexArcHalo.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _apexArcHalo.receiveShadows = false; _apexArcHalo.enabled = false;
            _apexArcs.Clear();
            // Two thinner 9-point branch lines are added to `_apexArcs`; like the main arc and
            // halo, they start disabled.
            for (int b = 0; b < 2; b++)
            {
                var bg = new GameObject("APEX arc branch"); bg.transform.SetParent(ac, false);
                var b2 = bg.AddComponent<LineRenderer>(); b2.useWorldSpace = true; b2.positionCount = 9; b2.widthMultiplier = 0.04f;
                b2.sharedMaterial = _axArcMat; b2.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; b2.receiveShadows = false; b2.enabled = false;
                _apexArcs.Add(b2);
            }
            // The arc light gets no position here, only its type, range and colour, and it starts
            // disabled.
            _apexArcLight = new GameObject("APEX arc light").AddComponent<Light>();
            _apexArcLight.transform.SetParent(ac, false); _apexArcLight.type = LightType.Point; _apexArcLight.range = 9f;
            _apexArcLight.color = new Color(FinSink, 0.85f, 1f); _apexArcLight.shadows = LightShadows.None; _apexArcLight.enabled = false;
            // `_apexAll` and `_apexAllI` are only emptied here; nothing in this method adds to
            // them.
            _apexAll.Clear(); _apexAllI.Clear();
        }
    }
}
