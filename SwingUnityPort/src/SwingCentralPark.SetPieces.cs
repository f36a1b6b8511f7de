// Central Park set-pieces: a fenced playground, a carousel near the east avenue, and gazebos
// scattered among the paths. Everything merges into the shared per-material batches, except the
// parts named "~nomerge" which keep their own transforms.
using UnityEngine;
using System.Collections.Generic;

namespace Swing.UnityPort
{
    public static partial class SwingCentralPark
    {
        // ---------------------------------------------------------------- playground

        static void BuildPlayground(Transform root)
        {
            if (!_playOK) return;
            // The rubber mat below is 0.8 tall and centred at ground + 0.4, so its top lies at
            // ground + 0.8; every fixture in the playground stands on that deck height.
            float px = _play.x, pz = _play.y, ground = _top, deck = ground + 0.8f;
            // The mat is PlayHX * 2 wide and 80 deep, which matches the fence corners at pz ± 40
            // built further down.
            _kRubber.Box(px, ground + 0.4f, pz, PlayHX * 2, 0.8f, 80f);
            Vector2 gate = PlayGate();
            // Puts posts about 8 apart along one wall and two rails over its whole length. Posts
            // within 8 of the gate are left out, and the rails break into two pieces around it
            // when the gate lies on this wall.
            void FenceRun(Vector2 a, Vector2 b)
            {
                // Walls shorter than 1 are skipped, which also keeps the division that follows
                // from using a zero length.
                float len = (b - a).magnitude; if (len < 1f) return;
                Vector2 dir = (b - a) / len;
                // For example, an 80-long wall gives seg = 10 and 11 posts, one at each end and
                // one every 8 units between them.
                int seg = Mathf.Max(1, Mathf.RoundToInt(len / 8f));
                for (int i = 0; i <= seg; i++) { Vector2 p = a + dir * (len * i / seg);
                    if ((p - gate).magnitude >= 8f) _kIron.Box(p.x, deck + 3f, p.y, 0.6f, 6f, 0.6f); }
                // ov is how far along the wall, measured from a, the gate's projection lands.
                float ov = Vector2.Dot(gate - a, dir);                       // does the gate sit on this wall?
                // The gate counts as on this wall only when it is less than 1 away from the wall
                // line and its projection falls strictly between the two ends.
                bool on = Mathf.Abs(Vector2.Dot(gate - a, new Vector2(dir.y, -dir.x))) < 1f && ov > 0 && ov < len;
                // When the gate is on the wall, each rail stops 8 before the gate and starts again
                // 8 past it, leaving a 16-wide opening. That matches the band of posts left out
                // above.
                foreach (float y in new[] { 2.2f, 5.6f })                    // two rails, full length, gapped at the gate
                { if (on) { RailSeg(a, a + dir * (ov - 8f), deck + y); RailSeg(a + dir * (ov + 8f), b, deck + y); }
                  else RailSeg(a, b, deck + y); }
            }
            // A, B, C and D go round the rectangle in order, so the four runs below join end to
            // end into a closed fence.
            Vector2 A = new Vector2(px - PlayHX, pz - 40f), B = new Vector2(px + PlayHX, pz - 40f),
                    C = new Vector2(px + PlayHX, pz + 40f), D = new Vector2(px - PlayHX, pz + 40f);
            FenceRun(A, B); FenceRun(B, C); FenceRun(C, D); FenceRun(D, A);
            // --- swing set: top beam on two A-frames, three swings hanging from it.
            float tw = px + 6f, pw = px + 46f, pn = pz + SouthHalf, ptop = deck + SouthRun;
            // _kColour keeps its col from one call to the next, so every part sets the colour it
            // needs before adding geometry.
            _kColour.col = new Color(0.16f, 0.32f, 0.58f);
            _kColour.Strut(new Vector3(tw, ptop, pn), new Vector3(pw, ptop, pn), 1.3f);   // top beam
            // Each end of the beam has two legs. They rise from pn − 8 and pn + 8 at deck level to
            // meet 0.4 above the beam at pn, which forms an A.
            foreach (float tx in new[] { tw, pw }) foreach (float tz in new[] { -8f, 8f })  // its two A-frames
            { _kColour.Strut(new Vector3(tx, deck, pn + tz), new Vector3(tx, ptop + 0.4f, pn), 1f);
              // A solid block sits at the foot of each leg. It uses 0.85 of the leg's z offset so
              // that it stays under the sloping leg.
              _kSolid.Box(tx, deck + 3f, pn + tz * 0.85f, 1.2f, 6f, 1.2f); }
            // The swing is built around a local origin at its hanging point. Its chains drop to
            // −12 and its seat hangs just below them at −12.2, so the object's position alone sets
            // where the swing hangs.
            var sw = new Kit(true, false) { col = new Color(0.55f, 0.56f, 0.58f) };   // one shared swing mesh: two chains and a seat
            sw.Strut(new Vector3(-2f, 0f, 0f), new Vector3(-2f, -12f, 0f), 0.3f);
            sw.Strut(new Vector3(2f, 0f, 0f), new Vector3(2f, -12f, 0f), 0.3f);
            sw.col = new Color(0.12f, 0.12f, 0.13f);
            sw.Box(0f, -12.2f, 0f, 4.8f, 0.6f, 1.9f);
            // All three swing objects below share this one mesh.
            Mesh swing = sw.Make("ParkSwing");
            // The beam runs from px + 6 to px + 46, so offsets 14, 26 and 38 space the swings 12
            // apart inside it.
            foreach (float off in new[] { 14f, 26f, 38f })   // three swings along the beam
            { var go = new GameObject("ParkSwing~nomerge", typeof(MeshFilter), typeof(MeshRenderer));
              // Kit coordinates are divided by U to get the world position. The hanging point sits
              // 0.6 under the beam centre, and each transform goes into _swings for use outside
              // this method.
              go.transform.SetParent(root, false); go.transform.position = new Vector3(px + off, ptop - 0.6f, pn) / U;
              go.GetComponent<MeshFilter>().sharedMesh = swing;
              go.GetComponent<MeshRenderer>().sharedMaterial = _mColour;
              _swings.Add(go.transform); }

            // --- slide: four legs, a platform under a pyramid roof, a ladder and the chute.
            float sx = px - 32f, sz = pz + 18f, sy = deck + 8f;
            _kColour.col = new Color(0.86f, 0.68f, 0.14f);
            foreach (float lx in new[] { -5f, 5f }) foreach (float lz in new[] { -5f, 5f })   // legs
            { _kColour.Box(sx + lx, deck + 7f, sz + lz, 1.2f, NorthRun, 1.2f); }
            // The same 11 × 1 × 11 slab goes into the timber kit for looks and into the solid kit
            // for collision. Its top is at sy.
            _kTimber.Box(sx, sy - 0.5f, sz, 11f, 1f, 11f);    // platform
            _kSolid.Box(sx, sy - 0.5f, sz, 11f, 1f, 11f);
            _kColour.col = new Color(0.72f, 0.16f, 0.14f);
            // The four-sided prism narrows from 7.6 to 0, so it ends in an apex. Turning it by π/4
            // puts its edges parallel to the x and z axes.
            _kColour.Prism(sx, sz, deck + NorthRun, deck + 18.5f, 7.6f, 0f, 4, Mathf.PI * 0.25f, false, true);  // pyramid roof
            _kColour.col = new Color(0.86f, 0.68f, 0.14f);
            // The stringers rise from 4 west of the platform's west edge at deck level up to that
            // edge at sy + 3. They sit 2.2 either side of the centre line.
            for (int side = 0; side < 2; side++)   // ladder: two stringers up to the platform's west edge
            { _kColour.Strut(new Vector3(sx - 5.5f - 4f, deck, sz + (side == 0 ? -2.2f : 2.2f)),
                                new Vector3(sx - 5.5f, sy + 3f, sz + (side == 0 ? -2.2f : 2.2f)), 0.6f); }
            // The rungs sit at 1/6 to 5/6 of the way up the ladder centre line, so none lies at
            // either end. For example, i = 3 gives fr = 0.5: x = sx − 7.5 and y = deck + 5.5,
            // because sy + 3 is deck + 11.
            for (int i = 1; i <= 5; i++)           // rungs
            { float fr = i / 6f;
              Vector3 tread = Vector3.Lerp(new Vector3(sx - 9.5f, deck, sz), new Vector3(sx - 5.5f, sy + 3f, sz), fr);
              _kColour.Box(tread.x, tread.y, tread.z, 0.5f, 0.5f, 4.4f); }
            _kColour.col = new Color(0.78f, 0.2f, 0.16f);
            // The chute runs from the platform's east edge at sy down to sx + 24, 1.6 above the
            // deck.
            Vector3 boardW = new Vector3(sx + 5.5f, sy, sz), boardE = new Vector3(sx + 24f, deck + 1.6f, sz);   // chute
            _kColour.Strut(boardW + Vector3.down * 0.3f, boardE + Vector3.down * 0.3f, 0.6f);
            // side takes only −1 and 1, so there are two rails, each 2.6 to one side of the chute
            // and 1 above it.
            for (int side = -1; side <= 1; side += 2)   // side rails along the chute
            { _kColour.Strut(boardW + new Vector3(0, 1f, side * 2.6f), boardE + new Vector3(0, 1f, side * 2.6f), 0.5f); }
            // The same slab is added twice: as 0.4-thick visible geometry and as a 0.6-thick
            // solid. The extra thickness goes to the solid.
            SlabStrut(_kColour, boardW, boardE, 5.2f, 0.4f);
            SlabStrut(_kSolid, boardW, boardE, 5.2f, 0.6f);   // the sliding surface's collider

            // --- climbing dome.
            DomeBars(px + 32f, deck, pz - 18f, 12f);

            // --- sandpit: a timber frame and the sand inside it.
            float pitX = px - 32f, pitZ = pz - ApronIn;
            // The long sides are 26 long at z ± 8. The short sides are 17.2 long, which is the 16
            // gap plus one 1.2 board thickness, so they cover the corners.
            _kTimber.Box(pitX, deck + 0.7f, pitZ - 8f, 26f, 1.4f, 1.2f);
            _kTimber.Box(pitX, deck + 0.7f, pitZ + 8f, 26f, 1.4f, 1.2f);
            _kTimber.Box(pitX - 13f, deck + 0.7f, pitZ, 1.2f, 1.4f, 17.2f);
            _kTimber.Box(pitX + 13f, deck + 0.7f, pitZ, 1.2f, 1.4f, 17.2f);
            _kColour.col = new Color(0.84f, 0.76f, 0.58f);
            // The sand is 24.6 × 14.8, which is 26 − 1.4 by 16 − 1.2. That keeps it inside the
            // timber boards.
            _kColour.Box(pitX, deck + 0.5f, pitZ, 24.6f, 1f, 14.8f);

            // --- see-saw: pivot block, tilted board, two handles following the board's slope.
            _kColour.col = new Color(0.2f, 0.45f, 0.24f);
            // The pivot is 2.6 tall and centred at deck + 1.3, so its top is at deck + 2.6.
            _kColour.Box(px, deck + 1.3f, pz - 28f, 1.6f, 2.6f, 2.4f);
            // The board climbs from deck + 1 at the west end to deck + 3.9 at the east end, a rise
            // of 2.9 over 22.
            _kTimber.Strut(new Vector3(px - 11f, deck + 1f, pz - 28f), new Vector3(px + 11f, deck + 3.9f, pz - 28f), 1.4f);
            _kColour.col = new Color(0.3f, 0.3f, 0.32f);
            foreach (float lx in new[] { -8.5f, 8.5f })    // handles
            { float rise = (lx + 11f) / 22f * 2.9f;
              _kColour.Strut(new Vector3(px + lx, deck + 1.4f + rise, pz - 28f), new Vector3(px + lx, deck + 3.6f + rise, pz - 28f), 0.4f); }

            // --- spring rockers
            foreach (var (rx, rz, coat) in new[] { (-4f, 4f, new Color(0.25f, 0.6f, 0.3f)), (8f, 2f, new Color(0.92f, 0.62f, 0.12f)) })
            { _kColour.col = new Color(0.18f, 0.18f, 0.2f); _kColour.Prism(px + rx, pz + rz, deck, deck + 2.4f, 0.7f, 0.7f, 6, 0f, false, false);
              // The coat-coloured body sits on top of the dark spring, and the smaller box 2
              // further along +z makes the head.
              _kColour.col = coat; _kColour.Box(px + rx, deck + 3.4f, pz + rz, 1.8f, 2.2f, 4.6f);
              _kColour.Box(px + rx, deck + 5f, pz + rz + 2f, 1.4f, 2f, 1.8f); }

            // --- two benches
            foreach (float sgn in new[] { -1f, 1f })
            { float rx = px + sgn * 49f;
              _kTimber.Box(rx, deck + 3f, pz - 4f, 3.8f, 0.7f, 12f);
              // The back is moved 1.8 outward by sgn, so each bench's back faces away from the
              // playground centre.
              _kTimber.Box(rx + sgn * 1.8f, deck + 5.2f, pz - 4f, 0.6f, 3.6f, 12f);
              // The two iron legs at pz − 9 and pz + 1 sit just inside the seat, which runs from
              // pz − 10 to pz + 2.
              _kIron.Box(rx, deck + 1.4f, pz - 9f, 3.4f, 2.8f, 0.8f);
              _kIron.Box(rx, deck + 1.4f, pz + 1f, 3.4f, 2.8f, 0.8f); }
        }

        /// <summary>
        /// Adds one iron rail between two ground points at height y. The box is centred on the
        /// midpoint with its length along local z, and it is turned by Atan2(dx, dz) so that length
        /// follows a→b. Pieces shorter than 1 are dropped.
        /// </summary>
        static void RailSeg(Vector2 a, Vector2 b, float y)
        { float len = (b - a).magnitude; if (len < 1f) return;
          _kIron.Box((a.x + b.x) * 0.5f, y, (a.y + b.y) * 0.5f, 0.35f, 0.35f, len, Mathf.Atan2(b.x - a.x, b.y - a.y)); }

        /// <summary>
        /// Adds a closed box with a rectangular cross-section along any sloping line from c0 to c1.
        /// lat is horizontal, so c0 and c1 must not be straight above one another, or lat and up
        /// both become zero.
        /// </summary>
        static void SlabStrut(Kit k, Vector3 c0, Vector3 c1, float wide, float thick)     // wide × thick closed slab strut
        {
            Vector3 axis = (c1 - c0).normalized;
            Vector3 lat = Vector3.Cross(Vector3.up, axis).normalized * (wide * 0.5f);
            // up is perpendicular to both the axis and lat, so on a sloping chute it tilts with
            // the slope instead of pointing straight up.
            Vector3 up = Vector3.Cross(axis, lat).normalized * (thick * 0.5f);
            // a0 to a3 go round the cross-section at c0 in order: bottom-left, bottom-right,
            // top-right, top-left. b0 to b3 repeat that order at c1.
            Vector3 a0 = c0 - lat - up, a1 = c0 + lat - up, a2 = c0 + lat + up, a3 = c0 - lat + up;
            Vector3 b0 = c1 - lat - up, b1 = c1 + lat - up, b2 = c1 + lat + up, b3 = c1 - lat + up;
            // Each quad gets its outward normal, so all six faces shade as a solid box.
            k.Quad(a0, a1, b1, b0, -up); k.Quad(a1, a2, b2, b1, lat);   // bottom, one side
            k.Quad(a2, a3, b3, b2, up);  k.Quad(a3, a0, b0, b3, -lat);  // top, other side
            k.Quad(a0, a3, a2, a1, -axis); k.Quad(b0, b1, b2, b3, axis);// end caps
        }

        /// <summary>
        /// Takes the upper half of the icosphere, scales it to radius r and flattens its height to
        /// 0.85 of r. With r = 12, the dome is 24 across and 10.2 tall.
        /// </summary>
        static void DomeBars(float x, float y, float z, float r)   // hemisphere of pipes along the edges of a unit icosphere
        {
            var ico = UnitIco();
            HashSet<long> seen = new HashSet<long>();
            _kColour.col = new Color(0.8f, 0.24f, 0.16f);
            for (int t = 0; t < ico.tris.Count; t += 3)
                for (int k = 0; k < 3; k++)
                { int A = ico.tris[t + k], C = ico.tris[t + (k + 1) % 3];
                  // The smaller index goes in the high 32 bits. That makes edge (5, 2) and edge
                  // (2, 5) the same key, and the uint cast keeps the low half from spilling into
                  // the high bits.
                  long key = A < C ? ((long)A << 32 | (uint)C) : ((long)C << 32 | (uint)A);
                  if (!seen.Add(key)) continue;                              // each triangle edge once
                  Vector3 P = ico.pts[A], Q = ico.pts[C];
                  // Points down to −0.05 are allowed so that the ring at the equator is kept.
                  // Max(0, …) then flattens them onto the base at y.
                  if (P.y < -0.05f || Q.y < -0.05f) continue;                // upper hemisphere only
                  Vector3 a = new Vector3(x + P.x * r, y + Mathf.Max(0, P.y) * r * 0.85f, z + P.z * r);
                  Vector3 c = new Vector3(x + Q.x * r, y + Mathf.Max(0, Q.y) * r * 0.85f, z + Q.z * r);
                  _kColour.Strut(a, c, 0.55f); }                             // pipe stroke, uniform gauge
        }

        // ---------------------------------------------------------------- carousel

        static void BuildCarousel(Transform root)
        {
            // When no carousel site is set, nothing is built.
            if (!_caroOK) return;
            // The carousel ground is 1.6 above the park surface. The kerb ring fills the step from
            // _top up to just above it.
            float cx = _caro.x, cz = _caro.y, ground = _top + 1.6f, deck = ground + CaroDeckY;

            // paved apron + stone kerb ring
            _kPave.Disc(cx, cz, ground, CaroApron, 36, true, 0f);
            _kStone.Ring(cx, cz, _top, ground + 0.3f, 48.4f, 50.5f, 36);

            // striped skirt around the deck edge
            for (int i = 0; i < 24; i++)
            {
                // 24 segments of 15° each alternate between the two skirt colours.
                _kColour.col = (i % 2 == 0) ? new Color(0.62f, 0.12f, 0.12f) : new Color(0.9f, 0.82f, 0.6f);
                float a0 = i * Mathf.PI * 2 / 24, a1 = (i + 1) * Mathf.PI * 2 / 24;
                // mid points outward through the middle of the segment and is used as the normal
                // of its panel.
                Vector3 mid = new Vector3(Mathf.Cos((a0 + a1) * 0.5f), 0, Mathf.Sin((a0 + a1) * 0.5f));
                _kColour.Quad(new Vector3(cx + Mathf.Cos(a0) * CaroR, ground, cz + Mathf.Sin(a0) * CaroR),
                              new Vector3(cx + Mathf.Cos(a1) * CaroR, ground, cz + Mathf.Sin(a1) * CaroR),
                              new Vector3(cx + Mathf.Cos(a1) * CaroR, deck - 0.2f, cz + Mathf.Sin(a1) * CaroR),
                              new Vector3(cx + Mathf.Cos(a0) * CaroR, deck - 0.2f, cz + Mathf.Sin(a0) * CaroR), mid);
            }
            // peg points toward the nearest path. If that point is the carousel centre, peg
            // becomes zero, every dot product is 0, and the fence has no gap.
            Vector2 c2 = NearestPathPoint(cx, cz, out _, out _) - _caro;
            Vector2 peg = c2.normalized;                                     // direction of the nearest path
            const int Q = 40;
            for (int i = 0; i < Q; i++)                            // low rail fence, gap on the path face
            { float a = i * 2 * Mathf.PI / Q;
              var dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
              // A dot product above 0.93 means a direction within about 21.6° of peg. With posts
              // 9° apart, that leaves four or five posts out, which opens the path face.
              if (Vector2.Dot(dir, peg) <= 0.93f)
              { float rr = 46f; _kIron.Box(cx + dir.x * rr, ground + 3f, cz + dir.y * rr, 0.6f, 6f, 0.6f);
                float a2 = (i + 1) * 2 * Mathf.PI / Q;
                var dir2 = new Vector2(Mathf.Cos(a2), Mathf.Sin(a2));
                // A rail is drawn only when both of its posts exist. For i = 39 the next angle is
                // 2π, so the ring closes back at post 0.
                if (Vector2.Dot(dir2, peg) <= 0.93f) foreach (float h in new[] { 2.2f, 5.6f }) RailSeg(new Vector2(cx, cz) + dir * rr, new Vector2(cx, cz) + dir2 * rr, ground + h); } }

            // colliders: the deck drum and the roof cone
            _kSolid.Prism(cx, cz, ground, deck, CaroR, CaroR, 16, 0f, true, false);
            // The roof collider rises from the canopy rim (radius 39, deck + 19.5) and narrows to
            // radius 4 at deck + 27, near the canopy apex at deck + 27.5.
            _kSolid.Prism(cx, cz, deck + 19.5f, deck + 27f, 39f, 4f, 16, 0f, true, true);

            // cr's origin is the centre of the deck surface. Everything in kb, ks, kh and kl is
            // placed in coordinates relative to that point, with y = 0 at the deck.
            Transform cr = new GameObject("ParkCarousel~nomerge").transform; cr.SetParent(root, false); cr.position = new Vector3(cx, deck, cz) / U;

            // body (platform, centre column, canopy), built in local positions around cr
            var kb = new Kit(true, false); var kh = new Kit(true, false); var ks = new Kit(true, false); var kl = new Kit(false, false);
            kb.col = new Color(0.5f, 0.36f, 0.24f); kb.Disc(0, 0, 0f, 33.6f, 24, true, 0f);
            // The centre column is 16 panels of alternating colour at radius 9, rising from the
            // deck to the canopy underside at 19.5.
            for (int i = 0; i < 16; i++) { kb.col = (i % 2 == 0) ? new Color(0.85f, 0.72f, 0.36f) : new Color(0.78f, 0.82f, 0.86f);
                float a0 = i * Mathf.PI / 8, a1 = (i + 1) * Mathf.PI / 8;
                kb.Quad(new Vector3(Mathf.Cos(a0) * 9f, 0, Mathf.Sin(a0) * 9f), new Vector3(Mathf.Cos(a1) * 9f, 0, Mathf.Sin(a1) * 9f),
                        new Vector3(Mathf.Cos(a1) * 9, 19.5f, Mathf.Sin(a1) * 9f), new Vector3(Mathf.Cos(a0) * 9f, 19.5f, Mathf.Sin(a0) * 9f), new Vector3(Mathf.Cos((a0+a1)*0.5f), 0, Mathf.Sin((a0+a1)*0.5f))); }
            for (int i = 0; i < 24; i++) { kb.col = (i % 2 == 0) ? new Color(0.7f, 0.12f, 0.13f) : new Color(0.93f, 0.88f, 0.76f);
                float a0 = i * Mathf.PI / 12, a1 = (i + 1) * Mathf.PI / 12;
                Vector3 mid2 = new Vector3(Mathf.Cos((a0 + a1) * 0.5f), 0, Mathf.Sin((a0 + a1) * 0.5f));
                Vector3 r0 = new Vector3(Mathf.Cos(a0) * 39, 19.5f, Mathf.Sin(a0) * 39), r1 = new Vector3(Mathf.Cos(a1) * 39f, 19.5f, Mathf.Sin(a1) * 39);
                kb.Tri(r0, r1, new Vector3(0, 19.5f + 8f, 0), new Vector3(Mathf.Cos((a0 + a1) * 0.5f), 1.6f, Mathf.Sin((a0 + a1) * 0.5f)));
                // A second downward-facing fan at the rim height closes the canopy from below.
                kb.col = new Color(0.45f, 0.1f, 0.12f); kb.Tri(r0, r1, new Vector3(0, 19.5f, 0), Vector3.down);   // canopy underside
                // The colour is the opposite of this segment's roof stripe, so the valance stripes
                // are out of step with the canopy stripes.
                kb.col = (i % 2 == 0) ? new Color(0.93f, 0.88f, 0.76f) : new Color(0.7f, 0.12f, 0.13f);
                // Each valance panel hangs from just outside the rim (0.4 out) down to LampPostH
                // at radius 39.4. lm adds a point at 16.2 in the middle of the segment.
                Vector3 outN = mid2, lo0 = new Vector3(Mathf.Cos(a0) * 39.4f, LampPostH, Mathf.Sin(a0) * 39.4f), lo1 = new Vector3(Mathf.Cos(a1) * 39.4f, LampPostH, Mathf.Sin(a1) * 39.4f), lm = new Vector3(Mathf.Cos((a0 + a1) * 0.5f) * 39.4f, 16.2f, Mathf.Sin((a0 + a1) * 0.5f) * 39.4f);
                kb.Quad(lo0, lo1, r1 + outN * 0.4f, r0 + outN * 0.4f, outN);   // valance, outer face, pointed hem, inner face
                kb.Tri(lo0, lm, lo1, outN);
                // The same quad is added again facing inward, so the valance shows from both
                // inside and outside.
                kb.Quad(lo0, lo1, r1 + outN * 0.4f, r0 + outN * 0.4f, -outN);
                // The bulbs go into kl, which is emitted separately with the glow material.
                kl.Box(Mathf.Cos((a0 + a1) * 0.5f) * 39.8f, 18.4f, Mathf.Sin((a0 + a1) * 0.5f) * 39.8f, 0.7f, 0.7f, 0.7f); }   // bulbs along the valance
            kb.col = new Color(0.85f, 0.72f, 0.36f);
            kb.Prism(0, 0, 27f, 30f, 3.2f, 3.2f, 8, 0, true, false);
            kb.Prism(0, 0, 30f, 32.5f, 3.8f, 0f, 8, 0, true, false);          // finial cone
            kb.Strut(new Vector3(0, 32.5f, 0), new Vector3(0, 37f, 0), 0.3f);   // flagpole
            kb.col = new Color(0.72f, 0.12f, 0.13f);
            // The pennant is 3.4 wide and centred 1.8 from the pole, so its near edge sits 0.1
            // from the pole axis.
            kb.Box(1.8f, 36.0f, 0, 3.4f, 1.8f, 0.15f);                        // pennant, hoist edge at the pole

            // carousel horses: rings of 12, 8 and 6, coats cycled, split between two meshes
            Color[] coats = { new Color(0.94f, 0.92f, 0.86f), new Color(0.15f, 0.14f, 0.14f), new Color(0.55f, 0.32f, 0.18f), new Color(0.72f, 0.72f, 0.7f), new Color(0.9f, 0.82f, 0.62f) };
            // coat counts all 26 horses across the three rings. Even counts go to ks and odd
            // counts to kh, so each mesh gets 13.
            int coat = 0;
            foreach (var (arm, n) in new[] { (30f, 12), (22f, 8), (14f, 6) })
            for (int i = 0; i < n; i++)
            { float a = i * Mathf.PI * 2 / n + arm * 0.05f; float x = Mathf.Cos(a) * arm, z = Mathf.Sin(a) * arm;
              kb.col = new Color(0.86f, 0.72f, 0.34f); Vector3 top = new Vector3(x, LampPostH, z);
              kb.Strut(new Vector3(x, 0, z), top, 0.45f);   // pole
              // This equals −a. Horse turns it into the direction (−sin a, cos a), which is
              // tangent to the ring, so each horse faces along the circle.
              float yaw = Mathf.Atan2(-Mathf.Sin(a), Mathf.Cos(a));
              // The coat index is (coat * 7 + i) mod 5. For example, coat 0, i 0 gives 0, and coat
              // 1, i 1 gives 8 mod 5 = 3.
              Horse(coat % 2 == 0 ? ks : kh, x, 5.8f, z, yaw, coats[(coat * 7 + i) % coats.Length]); coat++; }
            kb.Emit(cr, "ParkCarouselBody", _mColour, true, false, null);
            _horsesA = Child(cr, "ParkCarouselHorsesA", ks, _mColour);
            _horsesB = Child(cr, "ParkCarouselHorsesB", kh, _mColour);
            var bulbs = kl.Emit(cr, "ParkCarouselBulbs", _mGlow, false, false, null);
            // The bulb renderer is kept only when Emit returned an object. cr is kept as the one
            // transform that carries the whole carousel.
            _caroBulbs = bulbs ? bulbs.GetComponent<Renderer>() : null;
            _caroSpin = cr;
        }

        /// <summary>
        /// Emits a kit as a child of parent using the same flags as the carousel body. It returns
        /// the child's transform, or null when Emit gives no object.
        /// </summary>
        static Transform Child(Transform parent, string name, Kit k, Material m)
        {
            GameObject go = k.Emit(parent, name, m, true, false, null);
            return go != null ? go.transform : null;
        }

        /// <summary>
        /// outN is the facing direction at yaw and side is perpendicular to it. Lm places a point
        /// by its offset sideways, upward and forward from the body centre. The front legs sit at
        /// +2.4 forward, the back legs at −2.4, the head 5 forward and the tail behind.
        /// </summary>
        static void Horse(Kit k, float x, float y, float z, float yaw, Color coat)   // one carousel horse facing along yaw
        {
            float co = Mathf.Cos(yaw), si = Mathf.Sin(yaw);
            Vector3 outN = new Vector3(si, 0f, co), side = new Vector3(co, 0f, -si), P = new Vector3(x, y, z);
            Vector3 Lm(float s, float up, float o) => P + side * s + Vector3.up * up + outN * o;
            k.col = coat;
            k.Box(x, y, z, 2.2f, 2.8f, 6.6f, yaw);
            k.Strut(Lm(0, 0.8f, 2.6f), Lm(0, 4.0f, 4.2f), 1.6f);
            Vector3 hd = Lm(0, 4.4f, 5f); k.Box(hd.x, hd.y, hd.z, 1.3f, 1.6f, 3.2f, yaw);
            k.Strut(Lm(-0.6f, -1f, 2.4f), Lm(-0.6f, -3.4f, 4.4f), 0.7f);
            k.Strut(Lm(0.6f, -1f, 2.4f), Lm(0.6f, -3.2f, 3.6f), 0.7f);
            k.Strut(Lm(-0.6f, -1f, -2.4f), Lm(-0.6f, -3.6f, -3.8f), 0.7f);
            k.Strut(Lm(0.6f, -1f, -2.4f), Lm(0.6f, -3.4f, -4.4f), 0.7f);
            // Multiplying by 0.6 also scales alpha, so alpha is set back to 1 afterwards.
            k.col = coat * 0.6f; k.col.a = 1f;
            k.Strut(Lm(0, 0.6f, -3.2f), Lm(0, -1.8f, -4.4f), 0.8f);   // tail and mane in a darker shade
            k.Strut(Lm(0, 3.2f, 3.6f), Lm(0, 5.4f, 4.2f), 0.6f);
            k.col = new Color(0.66f, 0.1f, 0.12f);
            // The body is 2.8 tall, so its top is 1.4 above centre. The saddle, centred at 1.6,
            // rests on it.
            Vector3 ped = Lm(0, 1.6f, 0f); k.Box(ped.x, ped.y, ped.z, 2.5f, 0.5f, 2.8f, yaw);   // saddle
        }

        // ---------------------------------------------------------------- gazebos

        static void BuildGazebos(Transform root)
        {
            foreach (var g in _gazebos)
            {
                // Each gazebo's ground follows the knoll height at its own position.
                float ground = _top + KnollAt(g.x, g.y);
                Vector2 path = NearestPathPoint(g.x, g.y, out _, out _) - g;   // the face toward the nearest path stays open
                Vector2 rad = path.normalized;
                // Adding π/8 puts the middle of side 7 exactly on radAng, because yaw + 7.5 · π/4
                // = radAng + 2π. The open side is therefore centred on the path, and every other
                // side is at least 45° away.
                float radAng = Mathf.Atan2(rad.y, rad.x), yaw = radAng + Mathf.PI / 8;
                _kTimber.Prism(g.x, g.y, ground - 1.5f, ground + 1.6f, ApronIn, ApronIn, 8, yaw, true, false);   // raised deck
                for (int i = 0; i < 8; i++)
                { float aa = yaw + i * Mathf.PI * 2 / 8, ab = yaw + (i + 1) * Mathf.PI * 2 / 8;
                    Vector3 a = new Vector3(g.x + Mathf.Cos(aa) * 18, 0, g.y + Mathf.Sin(aa) * 18);
                    Vector3 b = new Vector3(g.x + Mathf.Cos(ab) * 18, 0, g.y + Mathf.Sin(ab) * 18);
                    // The column is placed before the open-side check, so all eight columns stand
                    // even where a side has no railing.
                    _kPaint.Prism(a.x, a.z, ground + 1.6f, ground + LampPostH, LampPostR, 0.6f, 6, 0f, false, false);   // tapered column
                    // DeltaAngle works in degrees and handles wrap-around, so the 20° test holds
                    // across the ±180° seam.
                    if (Mathf.Abs(Mathf.DeltaAngle((aa + ab) * 0.5f * Mathf.Rad2Deg, radAng * Mathf.Rad2Deg)) < 20f) continue;   // open toward the path
                    // ang follows the same Atan2(dx, dz) rule as RailSeg, so each box's length
                    // lies along its side. At radius 18 a side is about 13.8 long.
                    Vector3 mid = (a + b) * 0.5f; float span = (b - a).magnitude, ang = Mathf.Atan2(b.x - a.x, b.z - a.z);
                    _kPaint.Box(mid.x, ground + 6.6f, mid.z, 0.5f, 0.6f, span, ang);
                    _kPaint.Box(mid.x, ground + CaroDeckY, mid.z, 0.4f, 0.4f, span, ang);   // top and bottom rails
                    for (int r = 1; r <= 4; r++)     // balusters
                    { Vector3 q = Vector3.Lerp(a, b, r / 5f); _kPaint.Box(q.x, ground + 4.5f, q.z, 0.35f, 4.2f, 0.35f, ang); }
                    // The bench is moved 2.6 from the side's midpoint toward the centre, and it is
                    // 0.8 of the side length.
                    Vector3 post = mid + (new Vector3(g.x, 0, g.y) - mid).normalized * 2.6f;   // bench just inside the railing
                    _kTimber.Box(post.x, ground + 3.9f, post.z, 2.6f, 0.5f, span * 0.8f, ang); }
                _kPaint.Prism(g.x, g.y, ground + LampPostH, ground + 18.3f, 23f, 23f, 8, yaw, false, true);  // eave band
                _kRoof.Prism(g.x, g.y, ground + 18.3f, ground + 27, 23.5f, 2.6f, 8, yaw, true, false);
                // The cupola drum starts at 26.6, just below the roof top at 27, so the two
                // overlap and leave no gap.
                _kPaint.Prism(g.x, g.y, ground + 26.6f, ground + 29.2f, 2.6f, 2.6f, 8, yaw, false, false);   // cupola drum
                _kRoof.Prism(g.x, g.y, ground + 29.2f, ground + 32, 3.4f, 0f, 8, yaw, false, false);
                _kIron.Strut(new Vector3(g.x, ground + 31.5f, g.y), new Vector3(g.x, ground + 34.5f, g.y), 0.25f);
                _kIron.Strut(new Vector3(g.x, ground + LampPostH, g.y), new Vector3(g.x, ground + 15.4f, g.y), 0.15f);
                // The lamp is 2 tall and centred 1 below the rod's lower end, so its top meets the
                // rod at ground + 15.4. GlowAt chooses the kit from the gazebo's position.
                GlowAt(g.x, g.y).Box(g.x, ground + 15.4f - 1f, g.y, 1.4f, 2f, 1.4f, yaw);   // hanging lamp
                _kIron.Prism(g.x, g.y, ground + 15.4f, ground + 15.4f + 0.7f, 1.1f, 0.2f, 4, Mathf.PI * 0.25f, false, false);   // lamp cap
            }
        }
    }
}
