using UnityEngine;

namespace Swing.UnityPort {
  public static partial class SwingZooBuild {
    // ---------- exhibit: the bear grotto ----------
    // A dry pit below grade with a glazed viewing gallery on its front, a stair down from
    // the terrace, a tunnel ramp on the east and park trees on the brow above.
    static void Bears() {
      Rect bg = SwingZooPlan.Bears;
      // The pit floor sits 3.5 below grade. The rock lips below use -floorY + 0.05 as their
      // height, so they rise from the floor to just above ground level.
      float floorY = -3.5f;
      float frontZ = -95.2f;     // the pit's front edge, where the gallery glazing stands
      Rect gal = SwingZooPlan.BearGallery;
      Rect st = SwingZooPlan.BearStair;
      Begin("The bear grotto", true, 0f);
      // dry pit floor
      PitFloor(Rect.MinMaxRect(bg.xMin, bg.yMin, bg.xMax, frontZ), floorY, null);
      // ---- bear cliff: a rock face on the back wall ----
      BearCliff(_m.rock);
      // ---- rock walls: west, east ----
      RockRun(_m.rock, new Vector2[]{new Vector2(187.4f, -95.6f), new Vector2(187.2f, -114f), new Vector2(187.4f, -133.6f)},
              4.2f, 9f, 1.4f, 4031, 1f, floorY, 0.30f, 0.20f, null, true, 40, 0.38f);
      BearEastWall(_m.rock);
      // low rock lip along the front on either side of the gallery
      RockRun(_m.rock, new Vector2[]{new Vector2(gal.xMin, frontZ - 0.1f), new Vector2(bg.xMin, frontZ - 0.1f)},
              -floorY + 0.05f, -floorY + 0.05f, 0.5f, 4051, 1f, floorY, 0.15f, 0.05f, null, true, 40, 0.38f);
      RockRun(_m.rock, new Vector2[]{new Vector2(bg.xMax, frontZ - 0.1f), new Vector2(gal.xMax, frontZ - 0.1f)},
              -floorY + 0.05f, -floorY + 0.05f, 0.5f, 4052, 1f, floorY, 0.15f, 0.05f, null, true, 40, 0.38f);
      // ---- viewing gallery on the pit's front ----
      float my1 = 206f, my2 = 220f; // glazed span
      // This is 0.2 above the pit floor. The stair and the tiled gallery floor both end at this
      // height.
      float deckY = -3.3f;    // gallery floor
      // These are the solid wall parts either side of the glazed span my1..my2. They run from 0.3
      // below the floor up to grade.
      Span(_m.concrete, gal.xMin, my1, floorY - 0.3f, 0, frontZ - 0.2f, frontZ + 0.2f);
      Span(_m.concrete, my2, gal.xMax, floorY - 0.3f, 0, frontZ - 0.2f, frontZ + 0.2f);
      // lintel above the glazing
      Span(_m.concrete, my1, my2, floorY + 2.9f, 0, frontZ - 0.2f, frontZ + 0.2f);
      // The sill and lintel bound the glazing: it fills floorY + 0.12 up to floorY + 2.9, the
      // exact gap left between them.
      Span(_m.concrete, my1, my2, floorY - 0.3f, floorY + 0.12f, frontZ - 0.2f, frontZ + 0.2f); // sill
      Glazing(new Vector2(my1, frontZ), new Vector2(my2, frontZ),
              floorY + 0.12f, floorY + 2.9f, 2.8f, 0.09f, false);
      Rect terr = SwingZooPlan.BearTerrace;
      Parapet(new Vector2(terr.xMin, frontZ + 0.2f), new Vector2(terr.xMax, frontZ + 0.2f), 1.02f, 0.4f);
      Stair(new Vector2(st.xMin + 0.1f, st.center.y),
            new Vector2(st.xMax, st.center.y),
            0f, deckY, st.height - 0.5f);
      // The tiles start 0.2 inside gal.yMin so they do not overlap the front wall, whose slab
      // reaches frontZ + 0.2.
      FlatRect(_m.floorTile, Rect.MinMaxRect(st.xMax, gal.yMin + 0.2f, gal.xMax, gal.yMax), deckY);
      // A hidden slab under the deck gives it a 0.6-deep collider.
      Span(null, st.xMax, gal.xMax, deckY - 0.6f, deckY, gal.yMin, gal.yMax, true);
      // gallery walls: north + east
      Span(_m.concrete, st.xMin, gal.xMax, floorY - 0.3f, 0, gal.yMax - 0.2f, gal.yMax + 0.2f);
      Span(_m.concrete, gal.xMax - 0.2f, gal.xMax + 0.2f, floorY - 0.3f, 0, gal.yMin, gal.yMax);
      // The roof slab stands 0.02 proud of grade so it reads as a walkable plate over the gallery.
      Span(_m.concrete, st.xMax, gal.xMax + 0.2f, -0.32f, 0.02f, gal.yMin - 0.2f, gal.yMax + 0.2f); // roof
      // sign strip under the roof edge
      Span(_m.signGlow, st.xMax + 0.4f, gal.xMax - 0.4f, -0.45f, -0.40f, gal.yMax - 0.25f, gal.yMax - 0.21f, false);
      // observation benches in the gallery, facing the glazing
      for (int i = 0; i < 3; i++) Bench(new Vector2(my1 + 2.5f + i * 4.5f, gal.yMax - 0.9f), 180f, deckY);
      WindowSign("BROWN BEAR", L3((my1 + my2) * 0.5f, deckY + 2.25f, gal.yMax - 0.24f), 180f, 6.4f);
      Railing(new Vector2(st.xMin, st.yMax + 0.1f),
              new Vector2(st.xMax, st.yMax + 0.1f), 1.05f, 0f);
      // the terrace around the stair head
      FlatRect(_m.blocks, Rect.MinMaxRect(terr.xMin, terr.yMin, st.xMin, terr.yMax), 0.03f);
      FlatRect(_m.blocks, Rect.MinMaxRect(st.xMin, st.yMax, st.xMax, terr.yMax), 0.03f);
      FlatRect(_m.blocks, Rect.MinMaxRect(st.xMax, terr.yMin, terr.xMax, terr.yMax), 0.04f);
      for (int t = 0; t < 3; t++) Bench(new Vector2(192f + t * 18f, terr.yMax - 0.9f), 180f, 0.03f);
      Sign("THE BEAR GROTTO", new Vector2(terr.xMin + 1.5f, terr.yMax - 1.0f), 0f);
      // sign posts on the stair's flanks
      foreach (float bx in new[]{st.xMin + 0.3f, st.xMax - 0.3f}) {
        Rod(_m.iron, L3(bx, 0f, st.yMax + 0.35f), L3(bx, 3.4f, st.yMax + 0.35f), 0.06f, 6);
      }
      WindowSign("BROWN BEARS · THE CAVE", L3(st.center.x, 3.1f, st.yMax + 0.35f), 0f, 6.2f);
      Mast(new Vector2(terr.xMin + 1.2f, -93.6f), 6.5f, new Vector2(208f, -108f), 1.7f, "the bears");
      Mast(new Vector2(terr.xMax - 1.2f, -93.6f), 6.5f, new Vector2(224f, -112f), 1.5f, "the bears");
      // back wall of the dry pit, with a door-wide opening and its jambs
      Span(null, bg.xMin, 213.1f, floorY, floorY + 9f, bg.yMin - 0.6f, bg.yMin + 0.4f);
      Span(null, 216.9f, bg.xMax, floorY, floorY + 9f, bg.yMin - 0.6f, bg.yMin + 0.4f);
      Span(null, 213.1f, 214f, floorY, floorY + 2.8f, bg.yMin - 0.75f, bg.yMin - 0.55f);
      Span(null, 216f, 216.9f, floorY, floorY + 2.8f, bg.yMin - 0.75f, bg.yMin - 0.55f);
      var tun = SwingZooPlan.BearTunnel;
      // tunnel: a flat floor at pit level, then a ramp up to ground level and a walkable gully
      float my = 223f;           // foot of the ramp
      float gx = 237.5f;         // head of the ramp
      // The floor is lifted 0.01 above floorY so it does not z-fight with the pit floor.
      FlatRect(_m.concrete, Rect.MinMaxRect(tun.xMin, tun.yMin, my, tun.yMax), floorY + 0.01f);
      Span(null, tun.xMin, my, floorY - 0.6f, floorY, tun.yMin, tun.yMax);
      // sloped surface between the pit floor and the grade
      { var b = Of(_m.concrete); int s = b.v.Count;
        b.v.Add(L3(my, floorY, tun.yMin)); b.v.Add(L3(my, floorY, tun.yMax)); b.v.Add(L3(gx, 0.01f, tun.yMax)); b.v.Add(L3(gx, 0.01f, tun.yMin));
        for (int k = 0; k < 4; k++) b.uv.Add(Vector2.zero); b.t.Add(s); b.t.Add(s+1); b.t.Add(s+2); b.t.Add(s); b.t.Add(s+2); b.t.Add(s+3);
        // The collider is a box tilted about Z by the ramp's rise angle. With my = 223, gx = 237.5
        // and floorY = -3.5, the run is 14.5, the angle is atan2(3.5, 14.5), about 13.6 degrees,
        // and the length is sqrt(14.5² + 3.5²), about 14.9.
        float sl = gx - my, sa = Mathf.Atan2(-floorY, sl) * Mathf.Rad2Deg;
        // The centre sits 0.2 below the slope's mid-height, which is half the box's 0.4 thickness,
        // so the box's top face lies on the visible surface.
        SolidQ(L3((my + gx) * 0.5f, floorY * 0.5f - 0.2f, tun.center.y), new Vector3(Mathf.Sqrt(sl*sl + floorY*floorY), 0.4f, tun.height), Quaternion.Euler(0, 0, sa));
      }
      FlatRect(_m.concrete, Rect.MinMaxRect(gx, tun.yMin, tun.xMax, tun.yMax), 0.012f);        // walkable gully
      Retaining(new Vector2(tun.xMin, tun.yMax), new Vector2(tun.xMax, tun.yMax), floorY - 0.3f, 0f, -1, null, false);
      Retaining(new Vector2(tun.xMax, tun.yMin), new Vector2(tun.xMin, tun.yMin), floorY - 0.3f, 0f, -1, null, true);
      Retaining(new Vector2(tun.xMin, tun.yMin), new Vector2(tun.xMin, tun.yMax), floorY - 0.3f, 0f, -1, null, false);
      // The lintel covers only the first 13 units from tun.xMin. From there east the open side is
      // guarded by the railing.
      Span(_m.concrete, tun.xMin, tun.xMin + 13f, -0.32f, 0.02f, tun.yMin - 0.2f, tun.yMax + 0.2f); // lintel, west part
      Railing(new Vector2(tun.xMin + 13f, tun.yMin - 0.1f), new Vector2(tun.xMax, tun.yMin - 0.1f), 1.05f, 0f);
      End();

      // ---------- inside the pit: dry rock pool, logs, boulders, ferns ----------
      Begin("The bear grotto's floor", true, floorY);
      Vector2 pool = SwingZooPlan.BearPool;
      Vector2 pr2 = SwingZooPlan.BearPoolR;
      // The heights in this block are relative to the floorY passed to Begin, so 0.025 sits just
      // above the pit floor.
      FlatRect(_m.earth, Rect.MinMaxRect(bg.xMin + 2f, frontZ - 2.4f, bg.xMax - 2f, frontZ - 0.05f), 0.025f, 4f);
      Flat(_m.earth, Ellipse(new Vector2(215f, -124.2f), 4.2f, 2.6f, 20), 0.025f, 3f);
      Flat(_m.mud, Ellipse(pool, pr2.x + 1.4f, pr2.y + 1.2f, 28), 0.03f, 3f);
      Flat(_m.water, Ellipse(pool, pr2.x, pr2.y, 28), 0.08f, 4f);
      // This skips every angle whose sine exceeds 0.45, which drops about 4 of the 14 boulders.
      // That keeps the pool's edge on the +z side clear of rock.
      for (int r = 0; r < 14; r++) { float a = r * Mathf.PI * 2 / 14f; if (Mathf.Sin(a) > 0.45f) continue; // front arc stays open
        Boulder(_m.rockPool, L3(pool.x + Mathf.Cos(a) * (pr2.x + 0.9f), 0.15f, pool.y + Mathf.Sin(a) * (pr2.y + 0.9f)),
          new Vector3(1.0f, 0.50f, MapCellM), r * 31f, r); }
      Outcrop(_m.rockPool, new Vector2(203.5f, -103.2f), new Vector2(2.1f, 1.8f), 3.2f, 20f, 4302, true, 0f);
      Log(L3(222f, 0.35f, -112f), L3(230f, 0.40f, -108f), 0.35f, 1);
      Log(L3(196f, 0.30f, -121f), L3(201f, 0.35f, -117f), 0.30f, 2);
      Rod(_m.trunk, L3(234f, 0f, -118f), L3(233f, 6.0f, -117.5f), 0.32f, 7);
      Rod(_m.trunk, L3(233.4f, 3.5f, -117.7f), L3(236f, 5.2f, -116f), 0.14f, 5);
      Rod(_m.trunk, L3(233.2f, 4.6f, -117.6f), L3(230.6f, 6.2f, -119f), 0.12f, 5);
      for (int b = 0; b < 5; b++) Boulder(_m.rock, L3(220f + b * 4f, 0.5f, -104f - (b % 2) * 6f),
        new Vector3(1.3f, MapCellM, 1.1f), b * 70f, b + 2);
      for (int f = 0; f < 12; f++) Fern(new Vector2(191f + f * 4.6f + (f % 2), -126.5f + (f % 3) * 0.2f), 0.7f, f * 0.9f);
      // slate panel in the back wall's opening
      Span(_m.slate, 213.2f, 216.8f, 0f, 2.7f, bg.yMin - 0.85f, bg.yMin - MapCellM, false);
      End();

      // ---------- the brow above the pit's back wall: park trees and shrubs ----------
      Begin("The bear grotto's brow", true, floorY + 7.6f);
      ParkTree(new Vector2(194f, -131.5f), 8.0f, 2, 0.4f, false);
      ParkTree(new Vector2(203f, -132.5f), 7.0f, 0, 1.9f, false);
      ParkTree(new Vector2(229f, -132f), 8.5f, 2, 3.1f, false);
      ParkTree(new Vector2(238f, -131f), 6.5f, 1, 4.4f, false);
      for (int b = 0; b < 9; b++) Shrub(new Vector2(190f + b * 6.4f, -132.2f + (b % 2) * MapCellM), 1.3f + (b % 3) * 0.25f, b, b * 50f);
      End();
    }

    // ---------- exhibit: the grey wolf woods ----------
    // A fenced enclosure under tree cover, with a ramp up the east flank, a roofed viewing
    // hide on the south side, an outcrop with deadwood and a pond.
    static void Wolves() {
      Rect wb = SwingZooPlan.Wolves;
      // The enclosure floor sits 3 below grade. The walls, ramp and retaining heights below are
      // all measured from it.
      float gy = -3.0f;
      Rect wbd = SwingZooPlan.WolfBunker;
      Begin("The wolf woods' walls", true, 0f);
      Span(null, wb.xMin, wb.xMax, gy - 0.6f, gy, wb.yMin, wb.yMax);
      // low rock and fence along the south edge, either side of the hide
      RockRun(_m.rock, new[]{new Vector2(wb.xMin, wb.yMin + 0.1f), new Vector2(wbd.xMin, wb.yMin + 0.1f)},
              -gy + 0.15f, -gy + 0.15f, MapCellM, 4601, 1f, gy, 0.2f, 0.08f, null, true, 30, 0.45f);
      RockRun(_m.rock, new[]{new Vector2(wbd.xMax, wb.yMin + 0.1f), new Vector2(wb.xMax, wb.yMin + 0.1f)},
              -gy + 0.15f, -gy + 0.15f, MapCellM, 4602, 1f, gy, 0.2f, 0.08f, null, true, 30, 0.45f);
      FenceRun(new Vector2(wb.xMin, wb.yMin), new Vector2(wbd.xMin, wb.yMin), 1.4f, null, 0);
      FenceRun(new Vector2(wbd.xMax, wb.yMin), new Vector2(wb.xMax, wb.yMin), 1.4f, null, 0);
      Retaining(new Vector2(wb.xMax, wb.yMin), new Vector2(wb.xMax, wb.yMax), gy, 0f, 1, null, true);
      // north side left open between 134.5 and 137.5
      Retaining(new Vector2(wb.xMax, wb.yMax), new Vector2(137.5f, wb.yMax), gy, 0f, 1, null, true);
      Retaining(new Vector2(134.5f, wb.yMax), new Vector2(wb.xMin, wb.yMax), gy, 0f, 1, null, true);
      Retaining(new Vector2(wb.xMin, wb.yMax), new Vector2(wb.xMin, wb.yMin), gy, 0f, 1, null, true);
      FenceRun(new Vector2(wb.xMax, wb.yMin), new Vector2(wb.xMax, wb.yMax), 2.2f, null, 1);
      FenceRun(new Vector2(wb.xMax, wb.yMax), new Vector2(137.5f, wb.yMax), 2.2f, null, 1);
      FenceRun(new Vector2(134.5f, wb.yMax), new Vector2(wb.xMin, wb.yMax), 2.2f, null, 1);
      FenceRun(new Vector2(wb.xMin, wb.yMax), new Vector2(wb.xMin, wb.yMin), 2.2f, null, 1);
      // ---- the ramp up the east flank ----
      Rect wr = SwingZooPlan.WolfRamp;
      float rTop = 139.0f, dkTop = 153.5f;
      FlatRect(_m.concrete, Rect.MinMaxRect(wr.xMin, wr.yMin, rTop, wr.yMax), gy + 0.01f);
      Span(null, wr.xMin, rTop, gy - 0.6f, gy, wr.yMin, wr.yMax);
      // sloped surface from the enclosure floor up to the deck
      { var b = Of(_m.concrete); int s = b.v.Count;
        b.v.Add(L3(rTop, gy, wr.yMin)); b.v.Add(L3(rTop, gy, wr.yMax)); b.v.Add(L3(dkTop, 0.01f, wr.yMax)); b.v.Add(L3(dkTop, 0.01f, wr.yMin));
        for (int k = 0; k < 4; k++) b.uv.Add(Vector2.zero); b.t.Add(s); b.t.Add(s+1); b.t.Add(s+2); b.t.Add(s); b.t.Add(s+2); b.t.Add(s+3);
        // Same tilt as the bear tunnel ramp. rTop = 139 and dkTop = 153.5 give a run of 14.5 over
        // a rise of 3, an angle of about 11.7 degrees and a length of about 14.8.
        float sl = dkTop - rTop, sa = Mathf.Atan2(-gy, sl) * Mathf.Rad2Deg;
        // Half the 0.4 thickness is dropped below the mid-slope height so the box's top face meets
        // the drawn ramp.
        SolidQ(L3((rTop + dkTop) * 0.5f, gy * 0.5f - 0.2f, wr.center.y), new Vector3(Mathf.Sqrt(sl*sl + gy*gy), 0.4f, wr.height), Quaternion.Euler(0, 0, sa));
      }
      FlatRect(_m.concrete, Rect.MinMaxRect(dkTop, wr.yMin, wr.xMax, wr.yMax), 0.012f);         // deck
      Retaining(new Vector2(wr.xMax, wr.yMax), new Vector2(wr.xMin, wr.yMax), gy, 0f, 1, null, true);
      Retaining(new Vector2(wr.xMin, wr.yMax), new Vector2(wr.xMin, wr.yMin), gy, 0f, 1, null, false);
      Railing(new Vector2(wr.xMin, wr.yMax + 0.1f), new Vector2(dkTop, wr.yMax + 0.1f), 1.05f, 0f);
      // ---- viewing hide on the south side ----
      float gst = -2.8f;
      // The stair runs west to east as far as wExT. The glazing fills wEnT..gndT on the north
      // wall, with solid wall either side of it.
      float wExT = 131f, wEnT = 131.6f, gndT = 144.4f;
      // The hide's deck is at -2.8, 0.2 above the enclosure floor gy.
      Stair(new Vector2(wbd.xMin + 0.1f, wbd.center.y), new Vector2(wExT, wbd.center.y), 0f, gst, wbd.height - 0.6f, _m.deck);
      FlatRect(_m.deck, Rect.MinMaxRect(wExT, wbd.yMin + 0.2f, wbd.xMax, wbd.yMax), gst);
      Span(null, wExT, wbd.xMax, gst - 0.6f, gst, wbd.yMin, wbd.yMax);
      Span(_m.concrete, wbd.xMin, wbd.xMax, gy - 0.3f, 0, wbd.yMin - 0.2f, wbd.yMin + 0.2f);
      Span(_m.concrete, wbd.xMax - 0.2f, wbd.xMax + 0.2f, gy - 0.3f, 0, wbd.yMin, wbd.yMax);                 // east wall
      Span(_m.concrete, wbd.xMin, wEnT, gy - 0.3f, 0, wbd.yMax - 0.2f, wbd.yMax + 0.2f);
      Span(_m.concrete, gndT, wbd.xMax, gy - 0.3f, 0, wbd.yMax - 0.2f, wbd.yMax + 0.2f);
      Span(_m.concrete, wEnT, gndT, gst + 2.15f, 0, wbd.yMax - 0.2f, wbd.yMax + 0.2f);                      // strip lintel
      Span(_m.concrete, wEnT, gndT, gy - 0.3f, gst + 0.12f, wbd.yMax - 0.2f, wbd.yMax + 0.2f);
      Glazing(new Vector2(wEnT, wbd.yMax), new Vector2(gndT, wbd.yMax), gst + 0.12f, gst + 2.15f, 2.6f, 0.08f, false);
      Span(_m.timber, wExT, wbd.xMax + 0.2f, -0.32f, 0.02f, wbd.yMin - 0.2f, wbd.yMax + 0.2f);              // roof
      Span(_m.signGlow, wExT + 0.4f, wbd.xMax - 0.4f, -0.45f, -0.40f, wbd.yMin + 0.21f, wbd.yMin + 0.25f, false);
      for (int k = 0; k < 3; k++) Bench(new Vector2(wEnT + 2f + k * 4.2f, wbd.yMin + 0.9f), 0f, gst);
      WindowSign("GREY WOLF", L3((wEnT + gndT) * 0.5f, gst + 2.0f, wbd.yMin + 0.25f), 0f, 5.6f);
      Railing(new Vector2(wbd.xMin, wbd.yMin - 0.1f), new Vector2(wExT, wbd.yMin - 0.1f), 1.05f, 0f);
      // timber posts along both long sides of the hide
      foreach (float px in new[]{wbd.xMin + 0.2f, wExT, (wExT + wbd.xMax) * 0.5f, wbd.xMax - 0.2f})
        foreach (float pz in new[]{wbd.yMin - 0.3f, wbd.yMax + 0.1f}) {
          Rod(_m.timber, L3(px, 0f, pz), L3(px, 2.6f, pz), 0.10f, 6);
          // Each timber post gets a 0.2-square collider matching its 2.6 height.
          Solid(L3(px, 1.3f, pz), new Vector3(0.2f, 2.6f, 0.2f), 0f);
        }
      // straw thatch over the roof
      Span(_m.straw, wbd.xMin - 0.5f, wbd.xMax + 0.5f, 2.6f, 2.9f, wbd.yMin - MapCellM, wbd.yMax + 0.5f);
      Label(_chunk, "WOLF WOODS", L3(wbd.center.x, 2.4f, wbd.yMin - 0.86f), 0f, 0.4f, new Color(0.95f, 0.85f, 0.55f), false);
      Vector2 aim = new Vector2(152f, wb.yMax - 8.0f);
      // lantern on the hide, its floodlight aimed at the outcrop
      Box(_m.lantern, L3(wbd.center.x + 4f, 2.45f, wbd.yMax + 0.3f), new Vector3(0.45f, 0.18f, 0.25f), 0f);
      // The floodlight aims 2 west and 5 south of the outcrop centre, at floor depth.
      Flood(L3(wbd.center.x + 4f, 2.4f, wbd.yMax + 0.45f), L3(aim.x - 2f, gy, aim.y - 5f),
            1.4f, 34f, 62f, "the wolves");
      End();

      // ---------- inside the enclosure: trees, the outcrop, the pond, logs, boulders, ferns ----------
      Begin("The wolf woods", true, gy);
      WornFlat(RectPoly(wb), 0f);
      // The fixed seed makes the tree and fern layout the same on every build. The ferns draw from
      // the same generator after the trees, so changing the tree count moves every fern.
      System.Random g = new System.Random(1717);
      Vector2 mdw = new Vector2(152f, wb.yMax - 8.0f), crk = new Vector2(118f, 96f);   // outcrop, pond
      for (int i = 0; i < 60; i++) {
        Vector2 p = new Vector2(wb.xMin + 2f + (float)g.NextDouble() * (wb.width - 4f), wb.yMin + 3f + (float)g.NextDouble() * (wb.height - 5f));
        // Trees are kept 7 (the square root of 49) away from the outcrop and the pond centres.
        // Rejected points are skipped rather than redrawn, so fewer than 60 trees get placed.
        if ((p - mdw).sqrMagnitude < 49f || (p - crk).sqrMagnitude < 49f) continue;
        // No trees go within 6 either side of x = 136 in the first 6 units inside the south edge.
        if (Mathf.Abs(p.x - 136f) < 6f && p.y < wb.yMin + 6f) continue; // front gate corridor
        Tree(p, 8f + (float)g.NextDouble() * 6f, g.NextDouble() < 0.55, i % 3, (float)g.NextDouble() * 6.28f, true);
      }
      // slate outcrop with a length of deadwood lying against it
      Outcrop(_m.rockDark, mdw, new Vector2(3.4f, 2.6f), 2.3f, 0f, 4701, false, 0f,
        new[]{(pos: new Vector3(mdw.x, 0.5f, mdw.y - 3f), size: new Vector3(0.62f, 0.55f, 1.7f))});
      Lump(_m.meadow, L3(mdw.x + 0.3f, 2f, mdw.y + 0.4f), new Vector3(2.5f, 0.55f, 1.9f), 15f, 0f);
      Span(_m.slate, mdw.x - 0.6f, mdw.x + 0.6f, 0f, 1f, mdw.y - 1.45f, mdw.y - 1.35f, false);
      // invisible block around the outcrop
      Solid(L3(mdw.x, 0.9f, mdw.y), new Vector3(7f, 1.8f, 5.5f), 0f);
      // pond with a mud rim and boulders round it
      Flat(_m.water, Ellipse(crk, 5.0f, 4.0f, 20), 0.07f, 3f);
      Rim(_m.mud, Ellipse(crk, 5.0f, 4.0f, 20), -0.02f, 0.05f, 1.4f, -0.5f);
      for (int r = 0; r < 6; r++) { float a = r * 1.05f + 0.3f;
        Boulder(_m.rockPool, L3(crk.x + Mathf.Cos(a) * 5.3f, 0.12f, crk.y + Mathf.Sin(a) * 4.3f), new Vector3(0.6f, 0.35f, 0.5f), r * 60f, r); }
      Log(L3(130f, 0.3f, 94f), L3(139f, 0.4f, 98f), 0.3f, 3);
      Log(L3(165f, 0.3f, 86f), L3(158f, 0.25f, 90f), 0.26f, 4);
      for (int b = 0; b < 7; b++)
        Boulder(b % 2 == 0 ? _m.rock : _m.rockDark, L3(106f + b * 10f, 0.5f, 86f + (b * 7 % 5) * 3f),
          new Vector3(1.5f, 0.9f, 1.2f), b * 50f, b + 1);
      for (int f = 0; f < 46; f++) {
        Vector2 p = new Vector2(wb.xMin + 2f + (float)g.NextDouble() * (wb.width - 4f), wb.yMin + 2.5f + (float)g.NextDouble() * (wb.height - 4f));
        // Ferns use smaller clearances than trees: about 5.5 from the outcrop and 6.3 from the
        // pond.
        if ((p - mdw).sqrMagnitude < 30f || (p - crk).sqrMagnitude < 40f) continue;
        Fern(p, 0.55f + (float)g.NextDouble() * 0.45f, (float)g.NextDouble() * 6.28f);
      }
      End();
    }
  }
}
