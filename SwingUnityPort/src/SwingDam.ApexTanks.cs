/*
 * Builds the specimen tanks and the great viewing window with its chamber, plus helpers for glass
 * panes, crack webs and crazing. ApexTankAt puts together one tank: plinth, back wall, posts,
 * three glass panes, a movable lid, service runs, a gauge, a spot light, a tag and optional water
 * and bank. It then fills an ApexTank record and appends it to ApexTanks. ApexMegWindow cuts the
 * large window into the hall wall, encloses the chamber behind it and sets ApexMegFloor, which
 * stays at its default until that call runs. ApexPodWebs and ApexPodCraze only act on the static
 * pod fields and return early while those are null.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingDam : MonoBehaviour
    {
        /// <summary>
        /// Builds a console 0.5 deep against foot, split along its width into cells of about 0.7,
        /// each with a screen and four switches. faceX decides whether the depth runs along X or Z.
        /// </summary>
        private static void ApexPanel(Transform g, Vector3 foot, Vector3 facing, float width, bool tall)
        {
            float dep = 0.5f, h = tall ? 2.1f : 1.2f;
            // The centre is offset half the depth along facing and half the height up, so the back
            // face sits on foot and the bottom on its level.
            Vector3 c = foot + facing * (dep * 0.5f) + Vector3.up * (h * 0.5f);
            // facing is treated as axis-aligned: anything with |x| above 0.5 counts as facing
            // along X, everything else as along Z.
            bool faceX = Mathf.Abs(facing.x) > 0.5f;

            Vector3 bx = faceX ? new Vector3(dep, h, width) : new Vector3(width, h, dep);
            Box(g, "APEX panel", _steelDark, c, bx, Vector3.zero, true);

            // Places the face plane 0.006 past the box's front so the screens and switches stand
            // just proud of it.
            Vector3 face = foot + facing * (dep + 0.006f);
            // Cell count is width/0.7 rounded, at least 1. For example, width 2.1 gives 3 cells of
            // 0.7, and width 0.2 still gives 1.
            int cells = Mathf.Max(1, Mathf.RoundToInt(width / 0.7f));
            for (int i = 0; i < cells; i++)
            {
                // Centres the cells on foot: with 3 cells of 0.7, t comes out as -0.7, 0 and 0.7.
                float t = (i - (cells - 1) * 0.5f) * (width / cells);
                Vector3 side = faceX ? Vector3.forward : Vector3.right;
                Vector3 p = face + side * t + Vector3.up * (h - 0.45f);
                Vector3 sx = faceX ? new Vector3(0.012f, 0.32f, width / cells - 0.16f)
                                   : new Vector3(width / cells - 0.16f, 0.32f, 0.012f);
                // Every third screen, at i = 1, 4, and so on, takes the alternate screen material.
                Box(g, "APEX screen", i % 3 == 1 ? _axScreenB : _axScreen, p, sx);

                for (int k = 0; k < 4; k++)
                {
                    // Switch offsets are -0.18, -0.06, 0.06 and 0.18 from the cell centre,
                    // symmetric about it, and the third one is red.
                    Vector3 kp = face + side * (t - 0.18f + k * 0.12f) + Vector3.up * (h - 0.85f);
                    Box(g, "APEX switch", k == 2 ? _paintRed : _steel, kp, new Vector3(0.05f, 0.05f, 0.05f));
                }
            }
        }

        /// <summary>
        /// backU is the back wall's U. The tank runs depth toward +U when west and toward -U
        /// otherwise, and spans v0..v1 in V.
        /// </summary>
        private static void ApexTankAt(Transform g, float y, string kind, string tag, bool west,
            float backU, float v0, float v1, float depth, float height,
            bool water, float plinth = 0.5f, float bank = 0f)
        {
            var tank = new ApexTank { kind = kind, tag = tag, west = west, water = water, bank = bank };
            Transform tg = Group("APEX tank · " + kind, g);

            // Sorts the U range for either facing. West with backU 80 and depth 3 gives front 83
            // and u0..u1 = 80..83. East gives front 77 and u0..u1 = 77..80.
            float frontU = west ? backU + depth : backU - depth;
            float u0 = Mathf.Min(backU, frontU), u1 = Mathf.Max(backU, frontU);
            float fy = y + plinth, ceilY = fy + height;
            // sign points from the back toward the front. The hatch, tag, gauge face and bank
            // slope are all pushed along it.
            float sign = west ? 1f : -1f;

            Wall(tg, "APEX tank plinth", _concWall, new Vector3(u0 - 0.1f, y, v0 - 0.1f), new Vector3(u1 + 0.1f, fy, v1 + 0.1f));
            Deco(tg, "APEX plinth edge", _hazard, new Vector3(frontU - (west ? 0f : 0.02f) - 0.01f, y + 0.08f, v0),
                new Vector3(frontU + 0.12f * sign, y + 0.22f, v1));
            Deco(tg, "APEX tank floor", water ? _concDark : _floorChamber,
                new Vector3(u0 + 0.05f, fy - 0.02f, v0 + 0.05f), new Vector3(u1 - 0.05f, fy, v1 - 0.05f));

            // Only the back side gets a solid wall, 0.12 outside and 0.02 inside u0 or u1. The
            // front and the two V sides are glass.
            if (west) Wall(tg, "APEX tank back", _steelDark, new Vector3(u0 - 0.12f, fy, v0), new Vector3(u0 + 0.02f, ceilY, v1));
            if (!west) Wall(tg, "APEX tank back", _steelDark, new Vector3(u1 - 0.02f, fy, v0), new Vector3(u1 + 0.12f, ceilY, v1));

            Transform glassBox;
            float fu = frontU;
            // Front posts stand at both V ends and the midpoint. The two back posts sit 0.06
            // inside the back wall.
            foreach (float v in new[] { v0, (v0 + v1) * 0.5f, v1 })
            {
                Box(tg, "APEX tank post", _steel, new Vector3(fu, (fy + ceilY) * 0.5f, v), new Vector3(0.14f, height, 0.14f), Vector3.zero, true);
            }
            foreach (float v in new[] { v0, v1 })
            {
                Box(tg, "APEX tank post", _steel, new Vector3(west ? u0 + 0.06f : u1 - 0.06f, (fy + ceilY) * 0.5f, v), new Vector3(0.12f, height, 0.12f), Vector3.zero, true);
            }

            Deco(tg, "APEX tank sill", _steel, new Vector3(u0, fy, v0), new Vector3(u1, fy + 0.12f, v1));
            Deco(tg, "APEX tank head", _steel, new Vector3(u0, ceilY - 0.1f, v0 - 0.05f), new Vector3(u1, ceilY + 0.08f, v1 + 0.05f));

            // The front pane is yawed 90 degrees so its length runs along V. It is trimmed 0.14
            // for the posts, and the side panes are trimmed 0.12 in U.
            glassBox = Box(tg, "APEX tank glass~nomerge", _axGlass, new Vector3(fu, (fy + ceilY) * 0.5f, (v0 + v1) * 0.5f),
                new Vector3(v1 - v0 - 0.14f, height - 0.2f, 0.09f), new Vector3(0, 90, 0), true, false);
            Transform gE = Box(tg, "APEX tank glass~nomerge", _axGlass, new Vector3((u0 + u1) * 0.5f, (fy + ceilY) * 0.5f, v0),
                new Vector3(u1 - u0 - 0.12f, height - 0.2f, 0.09f), Vector3.zero, true, false);
            Transform gW = Box(tg, "APEX tank glass~nomerge", _axGlass, new Vector3((u0 + u1) * 0.5f, (fy + ceilY) * 0.5f, v1),
                new Vector3(u1 - u0 - 0.12f, height - 0.2f, 0.09f), Vector3.zero, true, false);
            // Swaps each pane's mesh, then records the colliders in the order front, v0 side, v1
            // side.
            ApexPane(glassBox); ApexPane(gE); ApexPane(gW);
            tank.glass.Add(glassBox.GetComponent<Collider>());
            tank.glass.Add(gE.GetComponent<Collider>());
            tank.glass.Add(gW.GetComponent<Collider>());
            // Passes FileWall a 0.12-thick slab centred on the front glass plane, running from
            // tank floor to ceiling.
            FileWall(new Vector3(fu - 0.06f, fy, v0), new Vector3(fu + 0.06f, ceilY, v1));

            // The lid is its own group at the top centre, so every lid part moves with its
            // localPosition. lidShut keeps that closed value.
            var lid = Group("APEX tank lid~nomerge", tg);
            lid.localPosition = new Vector3((u0 + u1) * 0.5f, ceilY + 0.08f, (v0 + v1) * 0.5f);
            Box(lid, "APEX lid", _steelDark, new Vector3(0, 0.07f, 0), new Vector3(u1 - u0 + 0.1f, 0.14f, v1 - v0 + 0.1f));
            Box(lid, "APEX lid hatch", _steel, new Vector3(sign * 0.6f, 0.17f, 0), new Vector3(1.1f, 0.06f, 1.1f));
            // The lamp's V size is the span less 1, capped at 1.2.
            Box(lid, "APEX lid lamp", _axLamp, new Vector3(0, -0.005f, 0), new Vector3(u1 - u0 - 0.9f, 0.02f, Mathf.Min(1.2f, v1 - v0 - 1f)));
            // d = ±0.35 of the V span places two lid ribs and two rams symmetrically.
            foreach (float d in new[] { -0.35f, 0.35f })
            {
                Box(lid, "APEX lid rib", _steel, new Vector3(0, 0.16f, d * (v1 - v0)), new Vector3(u1 - u0, 0.06f, 0.08f));
                Cyl(tg, "APEX ram", _steel, new Vector3(west ? u0 + 0.3f : u1 - 0.3f, ceilY + 0.15f, (v0 + v1) * 0.5f + d * (v1 - v0)), 0.12f, 0.9f);
            }
            tank.lid = lid;
            tank.lidShut = lid.localPosition;
            // lift is the gap from the lid top (ceilY + 0.22) up to y + 9.55, clamped to
            // 0.35..1.1. With plinth 0.5 and height 8, ceilY is 8.5 and the gap is 0.83. With
            // height 2.5 it would be 6.33, so it clamps to 1.1.
            tank.lift = Mathf.Clamp(y + 11f - 1.45f - (ceilY + 0.22f), 0.35f, 1.1f);

            // Three runs go from above the lid to fixed U near 76.1 (west) or 92.9 (east), 0.2
            // under routeY. The middle one is a straight conduit and the outer two are sagging
            // hoses.
            float routeY = y + 11f - 0.9f;
            for (int k = 0; k < 3; k++)
            {
                // k = 0, 1, 2 gives offsets of -0.6, 0, 0.6 in U and -0.5, 0, 0.5 in V from the
                // lid centre.
                float cu = (u0 + u1) * 0.5f + (k - 1) * 0.6f;
                float cv = (v0 + v1) * 0.5f + (k - 1) * 0.5f;
                Vector3 a = new Vector3(cu, ceilY + 0.25f, cv);
                Vector3 b = new Vector3(west ? 76.1f + k * 0.3f : 92.9f - k * 0.3f, routeY - 0.2f, cv + 0.8f);
                if (k == 1) Bar(tg, "APEX cable conduit", _galv, a, b, 0.09f);
                else Pipe2(tg, a, b, 0.06f);
            }

            // The gauge sits on the inside of the back wall, 1.9 above the tank floor and 0.45
            // short of v1.
            var dial = new Vector3(west ? u0 + 0.05f : u1 - 0.05f, fy + 1.9f, v1 - 0.45f);
            Cyl(tg, "APEX gauge", _steel, dial, 0.22f, 0.06f, new Vector3(0, 0, 90));
            Box(tg, "APEX gauge face", _paintWhite, dial + new Vector3(sign * 0.035f, 0f, 0f), new Vector3(0.01f, 0.16f, 0.16f));
            Box(tg, "APEX gauge needle", _paintRed, dial + new Vector3(sign * 0.042f, 0.02f, 0.02f), new Vector3(0.005f, 0.07f, 0.01f), new Vector3(30f, 0, 0));
            Cyl(tg, "APEX valve wheel", _paintRed, new Vector3(west ? u0 + 0.12f : u1 - 0.12f, fy + 1.1f, v0 + 0.5f), 0.36f, 0.05f, new Vector3(0, 0, 90));

            var light = new GameObject("APEX tank light · " + kind).AddComponent<Light>();
            light.transform.SetParent(tg, false);
            light.transform.localPosition = new Vector3((u0 + u1) * 0.5f, ceilY - 0.15f, (v0 + v1) * 0.5f);
            // LookRotation(down, forward) turns the spot's forward axis straight down from just
            // under the ceiling.
            light.transform.localRotation = Quaternion.LookRotation(Vector3.down, Vector3.forward);
            light.type = LightType.Spot;
            light.spotAngle = 105f;
            light.innerSpotAngle = 60f;
            light.range = height + 2.6f;
            light.color = water ? new Color(0.62f, 0.86f, 1f) : new Color(0.78f, 0.88f, 1f);
            // The "empty" kind is dimmed to 0.25. lampI keeps whichever base intensity was set.
            light.intensity = kind == "empty" ? 0.25f : 1.7f;
            light.shadows = LightShadows.None;
            tank.lamp = light;
            tank.lampI = light.intensity;

            // The tag sits just outside the front glass at y + AxPadR. Split breaks an "a · b" tag
            // into two sign lines.
            var tagP = new Vector3(fu + 0.06f * sign, y + AxPadR, v1 - 0.9f);
            Box(tg, "APEX tag", _axTag, tagP, new Vector3(0.012f, 0.24f, 0.62f));
            Sign(tg, tagP + new Vector3(0.008f * sign, 0.02f, 0f), new Vector3(sign, 0, 0), 0.028f, Look.Stencil, Split(tag));

            // Water level is 0.2 under the bank top when a bank exists, otherwise 0.35 under the
            // ceiling.
            float inY = bank > 0f ? fy + bank - 0.2f : ceilY - 0.35f;
            if (water)
            {
                Box(tg, "APEX water top", _axWater, new Vector3((u0 + u1) * 0.5f, inY, (v0 + v1) * 0.5f),
                    new Vector3(u1 - u0 - 0.1f, 0.01f, v1 - v0 - 0.1f));
            }
            if (bank > 0f)
            {
                // The bank fills from the back wall to 46% of the depth. Min/Max order the bounds
                // for both facings, and the slope box is tilted ±38 degrees at its front edge.
                float cu = west ? u0 + (u1 - u0) * 0.46f : u1 - (u1 - u0) * 0.46f;
                Wall(tg, "APEX tank bank", _concDark, new Vector3(Mathf.Min(cu, west ? u0 : u1), fy, v0 + 0.08f), new Vector3(Mathf.Max(cu, west ? u0 : u1), fy + bank, v1 - 0.08f));
                Deco(tg, "APEX tank mud", _floorChamber, new Vector3(Mathf.Min(cu, west ? u0 : u1), fy + bank - 0.01f, v0 + 0.08f), new Vector3(Mathf.Max(cu, west ? u0 : u1), fy + bank + 0.015f, v1 - 0.08f));
                Box(tg, "APEX tank slope", _concDark, new Vector3(cu - 0.35f * sign, fy + bank * 0.45f, (v0 + v1) * 0.5f), new Vector3(1f, 0.12f, v1 - v0 - 0.2f), new Vector3(0f, 0f, -38f * sign));
            }

            tank.floor = W((u0 + u1) * 0.5f, fy, (v0 + v1) * 0.5f);
            // Both horizontal sizes shrink by 0.3. The vertical size is the water depth for water
            // tanks and the full height otherwise.
            tank.size = new Vector3(u1 - u0 - 0.3f, water ? inY - fy : height, v1 - v0 - 0.3f);
            tank.yaw = YawL(sign, 0);
            // front is 0.5 outside the glass at the plinth base y, not the tank floor fy.
            tank.front = W(fu + 0.5f * sign, y, (v0 + v1) * 0.5f);
            // The inside box is inset 0.2 on every side except the floor.
            tank.inside = WorldBox(new Vector3(u0 + 0.2f, fy, v0 + 0.2f), new Vector3(u1 - 0.2f, ceilY - 0.2f, v1 - 0.2f));
            ApexTanks.Add(tank);
        }

        public static Vector3 ApexMegFloor { get; private set; }
        public static Vector3 ApexMegSize { get { return new Vector3(40f, 21f, 21.400002f); } }
        /// <summary>
        /// Passes U and V straight to W and offsets the height from AxY.
        /// </summary>
        public static Vector3 ApexMegAt(float u, float h, float v) { return W(u, AxY + h, v); }

        private static void ApexMegWindow(Transform h, float y)
        {
            // The hall wall is the plane V = 78. The window opening spans U 78.4..MwU1 and heights
            // y + 0.55..y + MwY1.
            float face = 78f;
            float bot = y + 0.55f, top = y + MwY1;
            float uc = 86f;

            // Four pieces frame the opening: full-height pieces left and right of it, and pieces
            // below and above it.
            Wall(h, "APEX hall wall", _concDark, new Vector3(73.1f, y, face), new Vector3(78.4f, y + 11f, face + 0.4f));
            Wall(h, "APEX hall wall", _concDark, new Vector3(MwU1, y, face), new Vector3(95.9f, y + 11f, face + 0.4f));
            Wall(h, "APEX hall wall", _concDark, new Vector3(78.4f, y, face), new Vector3(MwU1, bot, face + 0.4f));
            Wall(h, "APEX hall wall", _concDark, new Vector3(78.4f, top, face), new Vector3(MwU1, y + 11f, face + 0.4f));

            Transform glass = Box(h, "APEX great window~nomerge", _axGlass, new Vector3(uc, (bot + top) * 0.5f, face + 0.2f),
                new Vector3(MwU1 - 78.4f, top - bot, 0.4f), Vector3.zero, true, false);
            ApexPane(glass);
            // Only the great window's collider is kept, in _apexMegGlass.
            _apexMegGlass = glass.GetComponent<Collider>();
            FileWall(new Vector3(78.4f, bot, face), new Vector3(MwU1, top, face + 0.4f));

            Box(h, "APEX great window frame", _steel, new Vector3(uc, top + 0.1f, face - 0.08f), new Vector3(MwU1 - 78.4f + 0.5f, 0.3f, 0.3f));
            Box(h, "APEX great window frame", _steel, new Vector3(uc, bot - 0.1f, face - 0.08f), new Vector3(MwU1 - 78.4f + 0.5f, 0.3f, 0.3f));
            // Mullions stand at the two edges and at U 83.5 and 88.5. Their order in the array has
            // no effect.
            foreach (float u in new[] { 78.3f, 93.7f, 83.5f, 88.5f })
            {
                Box(h, "APEX great window mullion", _steelDark, new Vector3(u, (bot + top) * 0.5f, face - 0.08f), new Vector3(0.32f, top - bot, 0.32f));
            }
            Deco(h, "APEX great window sill", _hazard, new Vector3(78.4f, y + 0.01f, face - 1f), new Vector3(MwU1, y + 0.03f, face - 0.85f));

            var tp = new Vector3(83.5f, y + 1.6f, face - 0.25f);
            Box(h, "APEX tag", _axTag, tp, new Vector3(0.7f, 0.26f, 0.02f));
            Sign(h, tp + new Vector3(0f, 0.02f, -0.015f), Vector3.back, 0.03f, Look.Stencil, "APEX-00", "OTODUS MEGALODON");

            // The chamber floor is 7 below hall level. Floor, roof, back at V = 100 and the sides
            // close it off. The front pieces leave only the opening from U 78 to MegU1 - 12
            // between bot and top.
            float floor = y - 7f;
            float ceil = y + MegY1;
            Deco(h, "APEX chamber floor", _concDark, new Vector3(MegU0, floor - 0.4f, MegV0), new Vector3(MegU1, floor, 100f));
            Deco(h, "APEX chamber roof", _concDark, new Vector3(MegU0, ceil, MegV0), new Vector3(MegU1, ceil + 0.4f, 100f));
            Deco(h, "APEX chamber back", _concDark, new Vector3(MegU0, floor, 100f), new Vector3(MegU1, ceil, 100.4f));
            Deco(h, "APEX chamber side", _concDark, new Vector3(MegU0 - 0.4f, floor, MegV0), new Vector3(MegU0, ceil, 100f));
            Deco(h, "APEX chamber side", _concDark, new Vector3(MegU1, floor, MegV0), new Vector3(MegU1 + 0.4f, ceil, 100f));
            Deco(h, "APEX chamber front", _concDark, new Vector3(MegU0, floor, 78.2f), new Vector3(78f, ceil, MegV0));
            Deco(h, "APEX chamber front", _concDark, new Vector3(MegU1 - 12f, floor, 78.2f), new Vector3(MegU1, ceil, MegV0));
            Deco(h, "APEX chamber front", _concDark, new Vector3(78f, floor, 78.2f), new Vector3(MegU1 - 12f, bot, MegV0));
            Deco(h, "APEX chamber front", _concDark, new Vector3(78f, top, 78.2f), new Vector3(MegU1 - 12f, ceil, MegV0));

            foreach (float u in new[] { 76f, 96f })
            {
                var spot = new GameObject("APEX chamber light").AddComponent<Light>();
                spot.transform.SetParent(h, false);
                spot.transform.localPosition = new Vector3(u, ceil - 1.5f, 84f);
                // Both spots tilt toward +V by the 0.35 component while aiming down.
                spot.transform.localRotation = Quaternion.LookRotation(new Vector3(0, -1f, 0.35f), Vector3.forward);
                spot.type = LightType.Spot;
                spot.spotAngle = 85f;
                spot.innerSpotAngle = 35f;
                spot.range = 30f;
                spot.intensity = 2.2f;
                spot.color = new Color(0.5f, 0.78f, 0.86f);
                spot.shadows = LightShadows.None;
            }
            ApexMegFloor = W(86f, floor, 89.3f);
        }

        private static string[] Split(string tag)
        {
            // Only the first " · " counts, so "A · B · C" gives "A" and "B · C". A tag without the
            // separator stays one line.
            int sep = tag.IndexOf(" · ");
            if (sep < 0) return new[] { tag };
            return new[] { tag.Substring(0, sep), tag.Substring(sep + 3) };
        }

        /// <summary>
        /// Replaces the pane's mesh with the given one, or with AcrylicSlab when none is given. It
        /// does nothing when there is no transform or MeshFilter.
        /// </summary>
        private static void ApexPane(Transform t, Mesh mesh = null)
        {
            if (t == null) return;
            var mf = t.GetComponent<MeshFilter>();
            if (mf != null) mf.sharedMesh = mesh != null ? mesh : SwingZooAquarium.AcrylicSlab();
        }

        /// <summary>
        /// want is the target number of webs. Zero or less destroys every web and clears the list.
        /// A positive value only adds, one per crack point in order, and never removes webs when
        /// want falls.
        /// </summary>
        private static void ApexPodWebs(int want)
        {
            if (_apexPodGlassT == null || _apexPodFront == null) return;
            if (want <= 0)
            {
                foreach (var w in _apexWebs) if (w != null) UnityEngine.Object.Destroy(w);
                _apexWebs.Clear();
                return;
            }
            var r = _apexPodGlassT.GetComponent<Renderer>();
            if (r == null) return;
            while (_apexWebs.Count < want && _apexWebs.Count < _apexCracks.Count)
            {
                // The next crack is picked by _apexWebs.Count. A null crack still adds a null
                // entry, so the web and crack indices stay aligned.
                Transform s = _apexCracks[_apexWebs.Count];
                var web = s != null
                    ? SwingGlassCracks.Hole(_apexPodFront, r.bounds, _apexPodFront.forward, s.position, SwingGlassCracks.Round.Sniper)
                    : null;
                _apexWebs.Add(web);
            }
        }

        private static void ApexPodCraze(float k)
        {
            if (_apexPodMesh == null) return;
            _apexPodMesh.GetUVs(0, _apexPodUv);
            // Keeps each UV's x and overwrites y with k on channel 0. _apexPodUv is reused as the
            // buffer.
            for (int i = 0; i < _apexPodUv.Count; i++) _apexPodUv[i] = new Vector2(_apexPodUv[i].x, k);
            _apexPodMesh.SetUVs(0, _apexPodUv);
        }

        private static Transform Pipe2(Transform g, Vector3 a, Vector3 b, float dia)
        {
            // The midpoint is dropped 0.25, so the hose is drawn as two straight bars forming a
            // shallow V.
            Vector3 mid = (a + b) * 0.5f + Vector3.down * 0.25f;
            var p = Group("APEX hose", g);
            Bar(p, "APEX hose run", _axHose, a, mid, dia);
            Bar(p, "APEX hose run", _axHose, mid, b, dia);
            return p;
        }
    }
}
