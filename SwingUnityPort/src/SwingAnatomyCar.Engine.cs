/*
 * Builds a car's engine and gearbox as named mesh parts, each created through Part with a
 * mesh-building callback and then given a stands value. Engine derives one or two cylinder banks
 * from the engine description. It reuses that list and the per-bank cylinder count for the block,
 * heads, internals, intake and one exhaust manifold per bank. Every cylinder feature therefore
 * sits at the same axial spot, m0 + pitch*(k + 0.5) from the bank's start. Engine also writes a
 * throttle point into _throttle and appends collector outlets to _collectors, and Gearbox writes
 * its end point into _gearboxEnd.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort {
  /// <summary>
  /// Purely mechanical anatomy.
  /// </summary>
  public static partial class SwingAnatomyCar {

    /// <summary>
    /// In-line shows one bank; a V shows both on their own lean angles. Each manifold
    /// collects its bank's exhaust ports into one collector. Intake and the accessory
    /// drive live here too.
    /// </summary>
    static void Engine(Ctx c, Eng e, bool mid) {
      // Every position below is built in this frame: al runs from the front face into the engine,
      // ac comes from Across(al), and up is world up rather than a bank direction.
      Vector3 al = e.along.normalized, ac = Across(al), up = Vector3.up;
      float L = e.Len;
      // a is the block centre on the crank axis, half the length behind the front face; block,
      // heads and intake place their parts relative to it.
      Vector3 a = e.front + al * (L * 0.5f);

      // bank directions from vertical: in-line leans with tilt, V splits 45 each side
      List<(Vector3 up, float off)> banks = new List<(Vector3, float)>();
      // A V gets two banks rotated 45 degrees either way about the crank axis; the second is
      // shifted half a pitch so opposing cylinders stagger, and that offset is added to axial
      // positions on that bank.
      if (e.vee) {
        banks.Add((Quaternion.AngleAxis(45, al) * up, 0));
        banks.Add((Quaternion.AngleAxis(-45, al) * up, e.pitch * 0.5f));
      } else
        banks.Add((Quaternion.AngleAxis(e.tilt, al) * up, 0));

      // Integer division: a V with n = 8 gives 4 per bank, and the loops over both banks draw
      // 2*per cylinders.
      int per = e.vee ? e.n / 2 : e.n;   // cylinders per bank
      // axial centres measured from the front face
      float m0 = 0.25f;   // offset of the first bore from the front face

      { var part = Part("engineBlock", SwingAnatomy.Kind.Block, SwingAnatomy.Sys.Engine, SwingAnatomy.Stuff.Iron, SwingAnatomy.Section.Alloy, e.vee ? 95 : 80, a + up * 0.4f,
          V(e.vee ? 4.4f : 2.8f, 3.4f, L + 0.4f), true, m => {
            m.Col(Tone.Iron);
            foreach (var (bv, off) in banks) {
              // bs is the bank's sideways direction, perpendicular to both the bank axis and the
              // crank, and serves as the deck outline's second axis.
              Vector3 bs = Vector3.Cross(bv, al).normalized;
              Vector3 b = e.front + bv * e.deckH + al * off;
              // Rectangle in (along, across) deck coordinates; on a V it stops half a pitch short
              // so the staggered bank still ends within L.
              Vector2[] footprint = { new Vector2(0, -e.width*0.5f), new Vector2(L-(e.vee?e.pitch*0.5f:0), -e.width*0.5f), new Vector2(L-(e.vee?e.pitch*0.5f:0), e.width*0.5f), new Vector2(0, e.width*0.5f) };
              List<IList<Vector2>> holes = new List<IList<Vector2>>();
              // Bore centres use m0 + pitch*(k + 0.5), the same formula the heads, internals,
              // intake and exhaust use, so changing it here alone misaligns them; m0 = 0.25 and
              // pitch 1 give 0.75, 1.75, 2.75.
              for (int k = 0; k < per; k++)
                holes.Add(AnatomyMesh.Circle(new Vector2(m0 + e.pitch*(k+.5f), 0), e.bore, m.Seg(20), true));
              // Extruded along -bv, so the deck reaches depth below deck height toward the crank.
              m.Prism(footprint, holes, b, al, bs, -bv, e.depth);   // deck with the bores cut through
              // head-stud heads, regularly spaced, clear of the openings
              m.Col(Tone.DarkSteel);
              // Studs sit on every second bore boundary m0 + pitch*k; per = 4 gives k = 0, 2, 4,
              // three pairs at 0.42 of the width either side.
              for (int k = 0; k <= per; k += 2)
                foreach (float s in new[] { -1f, 1f })
                  m.Cyl(b + al*(m0 + e.pitch*k) + bs*(s*e.width*0.42f) + bv*(e.headH-0.02f),
                        b + al*(m0 + e.pitch*k) + bs*(s*e.width*0.42f) + bv*(e.headH+0.08f), 0.07f, 6);
              m.Col(Tone.Iron);
            }
            // crankcase: U-section walls along the block, closed by a front and a rear plate
            float floor = 0.95f;
            // On a V, (deckH - depth)*0.707 matches the height of a 45-degree bank's deck bottom
            // (cos 45), so the crankcase reaches up to the banks; an in-line top sits just above
            // its deck bottom.
            float top = e.vee ? (e.deckH - e.depth) * 0.707f + 0.25f : e.deckH - e.depth + 0.05f;
            float half = e.vee ? (e.deckH - e.depth) * 0.707f + e.width * 0.36f + 0.25f : e.width * 0.5f + 0.25f;
            // The eight points outline a U open at the top with 0.14-thick walls and floor, in the
            // (ac, up) plane, extruded along the crank for L; the floor 0.95 below the front face
            // is where the sump starts.
            m.Prism(new[] { new Vector2(-half, top), new Vector2(-half, -floor), new Vector2(half, -floor), new Vector2(half, top),
                            new Vector2(half - 0.14f, top), new Vector2(half - 0.14f, -floor + 0.14f),
                            new Vector2(-half + 0.14f, -floor + 0.14f), new Vector2(-half + 0.14f, top) },
              null, e.front, ac, up, al, L);
            Vector2[] plate = { new Vector2(-half, -floor), new Vector2(half, -floor), new Vector2(half, top), new Vector2(-half, top) };
            // The front plate sits 0.02 ahead of the front face, and its 0.3-radius hole lies at
            // the plate origin, on the crank axis.
            m.Prism(plate, new List<IList<Vector2>> { AnatomyMesh.Circle(new Vector2(0, 0), 0.3f, 10, true) },
              e.front - al * 0.02f, ac, up, al, 0.14f);   // front plate, crank nose through it
            // The rear plate starts at L - 0.12 so its 0.14 thickness closes the back of the U.
            m.Prism(plate, null, e.front + al * (L - 0.12f), ac, up, al, 0.14f);
            m.Col(Tone.Alloy).RBox(e.front - al * 0.12f + up * (e.vee ? 0.7f : 1f), V(half * 1.7f, e.vee ? RailX : 3f, 0.18f), 0.12f,
              Quaternion.LookRotation(al, up), 2);
          }); part.stands = 160; }
      { var part = Part("engineHeads", SwingAnatomy.Kind.Head, SwingAnatomy.Sys.Engine, SwingAnatomy.Stuff.Alloy, SwingAnatomy.Section.Head, e.vee ? 36 : 24, a + up * 1.6f,
          V(e.vee ? 5.2f : RailX, 2.0f, L + 0.2f), true, m => {
            foreach (var (bv, off) in banks) {
              Vector3 bs = Vector3.Cross(bv, al).normalized;
              // Forward along the crank and up along the bank, so the box sizes below read
              // (across, bank height, length).
              Quaternion hr = Quaternion.LookRotation(al, bv);
              float cylLen = L - (e.vee ? e.pitch * 0.5f : 0);
              // hc is the middle of the bank's cylinder run on its deck plane; cylLen matches the
              // deck footprint length.
              Vector3 hc = e.front + bv * e.deckH + al * (off + cylLen * 0.5f);
              // head block above the cylinders
              m.Col(Tone.Alloy).RBox(hc + bv * (e.headH * 0.5f), V(e.width + 0.16f, e.headH, cylLen + 0.06f), 0.06f, hr, 1);
              // dark line at the head mating face
              m.Col(Tone.Black).Box(hc + bv * 0.02f, V(e.width + 0.18f, 0.04f, cylLen + 0.08f), hr);
              // The cover centre sits on top of the head block, half the cover height higher.
              Vector3 cov = hc + bv * (e.headH + e.coverH * 0.5f);
              m.Col(e.vee ? Tone.Black : Tone.Alloy).Shell(cov, V(e.width - 0.02f, e.coverH, cylLen - 0.04f), 0.14f, 0.06f, hr, 2);
              m.Col(Tone.Black);   // cam-cover bolts
              // Four bolt strips at (k - 1.5)*0.22 of the cover length: -0.33, -0.11, 0.11 and
              // 0.33 of cylLen from its centre.
              for (int k = 0; k < 4; k++)
                m.Box(cov + bv * (e.coverH * 0.5f + 0.02f) + al * ((k - 1.5f) * cylLen * 0.22f), V(e.width * 0.7f, 0.05f, 0.06f), hr);
              // The cover centre is at off + cylLen/2, so subtracting cylLen/2 puts each well over
              // its bore at off + m0 + pitch*(k + 0.5).
              for (int k = 0; k < per; k++)   // plug wells tight to the cylinder spacing
                m.RBox(cov + bv * (e.coverH * 0.5f + 0.12f) + al * (-cylLen * 0.5f + m0 + e.pitch*(k+.5f)) + bs*0f,
                       V(0.32f, 0.22f, 0.36f), 0.05f, hr, 1);
            }
            // coolant temp sender on top of the first bank's cover
            var aB = banks[0];
            // Uses only the first bank at 0.3 of L; the 0.02 lift keeps the sender just above the
            // cover top at deckH + headH + coverH.
            Vector3 sp = e.front + aB.up * (e.deckH + e.headH + e.coverH + 0.02f) + al * (L * 0.3f);
            m.Col(Tone.Yellow).Cyl(sp, sp + aB.up * 0.16f, 0.2f, 12);
          }); part.stands = 90; }

      { var part = Part("engineInternals", SwingAnatomy.Kind.Engine, SwingAnatomy.Sys.Engine, SwingAnatomy.Stuff.Steel, SwingAnatomy.Section.Alloy, 40,
                        a, V(3.0f, 3.0f, L), true, m => {
        // The crank throw is 0.55 bores, so piston travel is 1.1 bores.
        float sH = e.bore * 0.55f;   // stroke radius
        // crank
        m.Col(Tone.Steel).Cyl(e.front - al * 0.25f, e.front + al * (L + 0.1f), 0.24f, 12);
        // j numbers cylinders across both banks and sets each crank angle.
        int j = 0;
        foreach (var (bv, off) in banks) {
          Vector3 bs = Vector3.Cross(bv, al).normalized;
          for (int k = 0; k < per; k++, j++) {
            // Spreads the cylinders over two turns: an in-line n = 4 gives 0, 180, 360 and 540
            // degrees, and the second V bank adds 90.
            float ang = j * 720f / e.n + (e.vee && off > 0 ? 90 : 0);
            float af = ang * Mathf.Deg2Rad;
            float cx = m0 + off + e.pitch * (k + 0.5f);
            Vector3 ax = e.front + al * cx;
            Vector3 dk = ax + bv * e.deckH;
            // At 0 degrees the crown is 0.14 below the deck; at 180 it has dropped a further 2*sH.
            float cr = 0.14f + sH * (1 - Mathf.Cos(af));   // piston drop below the deck
            Vector3 pin = dk - bv * cr;
            // The piston body runs 1.15 bores down from the crown point pin.
            Vector3 pis = dk - bv * (cr + e.bore * 1.15f);
            // piston
            m.Col(Tone.Alloy).Cyl(pin, pis, e.bore * 0.96f, m.Seg(16), true);
            m.Col(Tone.DarkSteel).Torus(pin - bv * 0.09f, bv, e.bore * 0.965f, 0.018f, m.Seg(12), 3);   // ring landings at the crown
            // conrod to big-end pin
            Vector3 gb = dk - bv * (cr + e.bore * 0.62f);
            // The crank pin circles the axis at radius sH in the bank's plane; at 0 degrees it
            // points up the bank, matching the highest piston.
            Vector3 cp = ax + (bv * Mathf.Cos(af) + bs * Mathf.Sin(af)) * sH;
            m.Col(Tone.Steel).Sweep(new List<Vector3> { gb, cp }, 0.1f);   // rod, a single straight blade
            m.Cyl(cp - al * 0.18f, cp + al * 0.18f, 0.2f, 10);   // big-end disc
            // The centre works out to ax - 0.3*(cp - ax), opposite the pin across the axis, with
            // the box's up along the throw.
            m.Col(Tone.DarkSteel).Box((ax + cp) * 0.5f - (cp - ax) * 0.8f, V(0.9f, 0.9f, 0.16f), Quaternion.LookRotation(al, (cp - ax).normalized));  // counterweight
          }
          float span = L - (e.vee ? e.pitch * 0.5f : 0);
          // camshafts and their lobes over each bank
          foreach (float side in new[] { -1f, 1f }) {
            // Two camshafts per bank at ±0.22 of the width, 0.4 into the cover height; cam already
            // holds the bank offset, so lobes add only m0 + pitch*(k + 0.5).
            Vector3 cam = e.front + bv * (e.deckH + e.headH + e.coverH * 0.4f) + bs * (side * e.width * 0.22f) + al * off;
            m.Col(Tone.Steel).Cyl(cam + al * 0.1f, cam + al * (span - 0.1f), 0.11f, 8);
            for (int k = 0; k < per; k++)
              m.Box(cam + al * (m0 + e.pitch * (k + 0.5f)), V(0.3f, 0.3f, 0.12f), Quaternion.LookRotation(al, Quaternion.AngleAxis(k * 90f, al) * bv));
          }
        }
      }); part.stands = 120; }
      // sump under the crankcase, a hollow shell
      float sumpTop = e.front.y - 0.95f;
      // Zero counts as unset and falls back to -2.28, so a bottom at exactly 0 cannot be
      // requested; sumpTop matches the crankcase floor 0.95 below the front face.
      float sumpBot = e.sumpBot != 0 ? e.sumpBot : -2.28f;
      float sw = e.vee ? RailX : 2.0f, sl = L * 0.92f;
      Vector3 sc = e.front + al * (L * 0.5f);
      // sumpTop and sumpBot are world heights, so only y is replaced and the centre stays midway
      // along the crank.
      sc.y = (sumpTop + sumpBot) * 0.5f;
      Quaternion sq = Quaternion.LookRotation(al, up);
      { var part = Part("sump", SwingAnatomy.Kind.Sump, SwingAnatomy.Sys.Engine, SwingAnatomy.Stuff.Steel, SwingAnatomy.Section.Panel, 5, sc,
          V(sw, sumpTop - sumpBot, sl), true, m => {
          m.Col(Tone.DarkSteel).Shell(sc, new Vector3(sw, sumpTop - sumpBot, sl), 0.2f, 0.06f, sq, 2);
        }); part.stands = 25; }
      // Oil fills the lowest 55% of the sump; with front.y = 0 the sump spans -2.28 to -0.95 and
      // oil tops out near -1.55.
      float oilTop = sumpBot + (sumpTop - sumpBot) * 0.55f;
      Vector3 oc = sc; oc.y = (sumpBot + 0.07f + oilTop) * 0.5f;
      // oil pool filling the lower part of the sump
      { var part = Part("engineOil", SwingAnatomy.Kind.Sump, SwingAnatomy.Sys.Engine, SwingAnatomy.Stuff.Fluid, SwingAnatomy.Section.Oil, 5, oc,
          V(sw - 0.14f, oilTop - sumpBot, L * 0.9f), true, m => {
          // Starting 0.07 above the bottom and 0.16 narrower and shorter keeps the oil inside the
          // shell walls.
          m.Col(Tone.Oil).RBox(oc, V(sw - 0.16f, oilTop - sumpBot - 0.08f, sl - 0.16f), 0.1f, sq, 1);
        }); part.stands = 5; }

      // accessory drive on the front face: pulley centre (across, up) and radius
      Vector3 face = e.front - al * 0.42f;
      // Centres are (across, up) offsets from face, 0.42 ahead of the front face; (0, 0) lies on
      // the crank axis.
      List<(Vector2 pos, float r)> pulleys = new List<(Vector2, float)> {
        (new Vector2(0, 0), 0.62f),
        (new Vector2(0, 1.55f), 0.42f),
        (new Vector2(1.9f, 1.35f), 0.3f),
        (new Vector2(-2f, -0.25f), 0.45f),
        (new Vector2(-1.75f, 1.15f), 0.36f),
        (new Vector2(0.95f, 0.55f), 0.24f),
      };
      { var part = Part("engineFront", SwingAnatomy.Kind.Belt, SwingAnatomy.Sys.Engine, SwingAnatomy.Stuff.Rubber, SwingAnatomy.Section.Rubber, 14, face + up * 0.6f,
          V(4.8f, 3.2f, 1.6f), true, m => {
          foreach (var (pos, r) in pulleys) {
            Vector3 pc = face + ac * pos.x + up * pos.y;
            // grooved pulley
            m.Col(Tone.Steel).Lathe(pc - al * 0.12f, al, new[] { new Vector2(0, 0), new Vector2(r, 0), new Vector2(r * 0.88f, 0.06f),
                new Vector2(r, 0.12f), new Vector2(r * 0.88f, 0.18f), new Vector2(r, 0.24f), new Vector2(0, 0.24f) },
              m.Seg(20), false, 0f, Mathf.PI * 2f);
            m.Col(Tone.DarkSteel).Cyl(pc - al * 0.16f, pc + al * 0.14f, 0.09f, 8);
          }
          // belt: convex hull around all pulleys
          List<Vector2> rim = new List<Vector2>();
          // Each pulley gives 16 points on a circle 0.03 beyond its radius, 96 for the six listed,
          // and the hull of these traces the belt's outer run.
          foreach (var (pos, r) in pulleys)
            for (int k = 0; k < 16; k++) {
              float t = k / 16f * Mathf.PI * 2f;
              rim.Add(pos + new Vector2(Mathf.Cos(t), Mathf.Sin(t)) * (r + 0.03f));
            }
          List<Vector3> path = new List<Vector3>();
          foreach (Vector2 p in AnatomyMesh.Hull(rim))
            path.Add(face + ac * p.x + up * p.y);
          // Repeating the first point closes the loop for the sweep.
          path.Add(path[0]);
          Vector2[] beltSection = { new Vector2(-0.03f, -0.12f), new Vector2(0.03f, -0.12f), new Vector2(0.03f, 0.12f), new Vector2(-0.03f, 0.12f) };
          m.Col(Tone.Belt).SweepShape(path, beltSection, null, 1f, false, false, al);
          // ribbed unit on the upper right pulley
          Vector3 ribbed = face + ac * 1.9f + up * 1.35f + al * 0.25f;
          // The ribbed, low and high units copy the third, fourth and fifth pulley coordinates and
          // start 0.25 behind the face, so moving those pulleys needs the same change here.
          m.Col(Tone.Alloy).Cyl(ribbed, ribbed + al * 0.9f, 0.52f, m.Seg(16));
          m.Col(Tone.DarkSteel);
          // Six rings 0.13 apart from 0.12 back span most of the unit's 0.9 length.
          for (int k = 0; k < 6; k++)
            m.Torus(ribbed + al * (0.12f + k * 0.13f), al, 0.53f, 0.03f, m.Seg(16), 4);
          Vector3 lowUnit = face + ac * -2f + up * -0.25f + al * 0.25f;
          m.Col(Tone.Alloy).Cyl(lowUnit, lowUnit + al * 1f, 0.48f, m.Seg(16));
          Vector3 highUnit = face + ac * -1.75f + up * 1.15f + al * 0.25f;
          m.Col(Tone.Steel).Cyl(highUnit, highUnit + al * 0.6f, 0.34f, m.Seg(12));
          m.Col(Tone.Black).RBox(highUnit + al * 0.3f + up * 0.45f, V(0.5f, 0.35f, 0.5f), 0.08f, Quaternion.LookRotation(al, up), 1);
        }); part.stands = 50; }

      { var part = Part("intake", SwingAnatomy.Kind.Intake, SwingAnatomy.Sys.Engine, SwingAnatomy.Stuff.Alloy, SwingAnatomy.Section.Intake, 12, a + up * 2.2f,
          V(e.vee ? 3f : RailX, 1.6f, L), true, m => {
          float span = L - (e.vee ? e.pitch * 0.5f : 0);
          if (e.vee) {
            // plenum in the valley, runners from the inner side of each head
            Vector3 plenum = e.front + up * (e.deckH * 0.707f + 0.75f) + al * (L * 0.5f);
            // The height deckH*0.707 + 0.75 puts the plenum above the 45-degree decks in the
            // valley; the throttle body and _throttle repeat this expression.
            m.Col(Tone.Alloy).Shell(plenum, V(1.3f, 0.8f, L * 0.86f), 0.25f, 0.06f, Quaternion.LookRotation(al, up), 2);
            foreach (var (bv, off) in banks) {
              Vector3 bs = Vector3.Cross(bv, al).normalized;
              // inward is always the negation of the exhaust sign below, so runners leave each
              // head on the side away from its exhaust ports.
              float inward = Vector3.Dot(bs, ac) > 0 ? -1f : 1f;
              for (int k = 0; k < per; k++) {
                Vector3 port = e.front + bv * (e.deckH + e.headH * 0.5f) + al * (off + m0 + e.pitch * (k + 0.5f)) + bs * (inward * e.width * 0.55f);
                // Inlets step 0.2 L from -0.38 L, and the second bank shifts half a step; per = 4
                // gives -0.38, -0.18, 0.02, 0.22 L and -0.28, -0.08, 0.12, 0.32 L, interleaved.
                Vector3 inlet = plenum + al * (-L * 0.38f + (k + (off > 0 ? 0.5f : 0)) * L * 0.2f) + up * 0.1f;
                // The middle point is the halfway point lifted 0.25, so each runner arches.
                m.SweepTube(new List<Vector3> { port, Vector3.Lerp(port, inlet, 0.5f) + up * 0.25f, inlet }, 0.17f, 0.12f, 8);
              }
            }
            m.Col(Tone.Steel);   // fuel rails
            foreach (var (bv, off) in banks) {
              Vector3 bs = Vector3.Cross(bv, al).normalized;
              float inward = Vector3.Dot(bs, ac) > 0 ? -1f : 1f;
              Vector3 rail = e.front + bv * (e.deckH + e.headH + 0.1f) + bs * (inward * e.width * TyreHalf) + al * (off + 0.1f);
              m.Cyl(rail, rail + al * (span - 0.2f), 0.09f, 8);
            }
          } else {
            // plenum alongside the head, runners curving over to it
            Vector3 bv = banks[0].up;
            Vector3 bs = Vector3.Cross(bv, al).normalized;
            // side follows the same rule as the V runners, so the plenum lies across the head from
            // the manifold.
            float side = Vector3.Dot(bs, ac) > 0 ? -1f : 1f;
            Vector3 plenum = e.front + bv * (e.deckH + e.headH * 0.4f) + bs * (side * 1.75f) + al * (L * 0.5f) + up * 0.3f;
            m.Col(Tone.Alloy).Shell(plenum, V(0.8f, 0.9f, L * 0.86f), 0.25f, 0.06f, Quaternion.LookRotation(al, up), 2);
            for (int k = 0; k < per; k++) {
              Vector3 port = e.front + bv * (e.deckH + e.headH * 0.5f) + bs * (side * e.width * 0.55f) + al * (m0 + e.pitch * (k + 0.5f));
              // The inlet is pulled 0.3 back toward the head from the plenum centre line.
              Vector3 inlet = plenum + al * (-L * 0.43f + m0 + e.pitch * (k + 0.5f)) - bs * side * 0.3f;
              m.SweepTube(new List<Vector3> { port, port + bs * side * 0.35f + up * 0.25f, inlet }, 0.16f, 0.11f, 8);
            }
            // fuel rail
            Vector3 rail = e.front + bv * (e.deckH + e.headH + 0.05f) + bs * (side * e.width * 0.7f);
            m.Col(Tone.Steel).Cyl(rail + al * 0.15f, rail + al * (span - 0.15f), 0.09f, 8);
          }
          // throttle body at the front of the plenum
          Vector3 tb = e.vee
            ? e.front + up * (e.deckH * 0.707f + 0.75f) + al * (L * 0.07f)
            : e.front + banks[0].up * (e.deckH + e.headH * 0.4f)
              + Vector3.Cross(banks[0].up, al).normalized * (Vector3.Dot(Vector3.Cross(banks[0].up, al), ac) > 0 ? -1.75f : 1.75f)
              + up * 0.3f + al * (L * 0.07f);
          // tb repeats the plenum position at 0.07 L instead of half length, so plenum edits need
          // mirroring in it; the body reaches 0.55 forward from there.
          m.Col(Tone.Alloy).Cyl(tb, tb - al * 0.55f, 0.36f, m.Seg(14));
          m.Col(Tone.Black).Box(tb - al * 0.25f + ac * 0.42f, V(0.2f, 0.36f, 0.3f));
        }); part.stands = 30; }
      // On a V this is the throttle body point moved 0.5 forward, near the body's front end; an
      // in-line uses a fixed point 1.6 above the front face instead of the side plenum.
      _throttle = e.vee ? e.front + up * (e.deckH * 0.707f + 0.75f) - al * 0.5f + al * (L * 0.07f) : e.front + up * 1.6f - al * 0.5f;

      // exhaust: one manifold per bank, ports on the outer side into a collector
      int d = 0;
      foreach (var (bv, off) in banks) {
        Vector3 bs = Vector3.Cross(bv, al).normalized;
        // sign gives outward a non-negative component along ac.
        float sign = Vector3.Dot(bs, ac) > 0 ? 1f : -1f;
        // Exhaust ports open on the face opposite the intake; on a V that is the face away
        // from the valley.
        Vector3 outward = bs * sign;
        string name = banks.Count > 1 ? (d == 0 ? "manifoldA" : "manifoldB") : "manifold";
        // The collector starts just under deck height, 0.75 outside the head, 0.3 behind the bank
        // start and 0.55 lower; runners and the tail pipe are laid out from it.
        Vector3 collector0 = e.front + bv * (e.deckH - 0.2f) + outward * (e.width * 0.5f + 0.75f) + al * (off + 0.3f) - up * 0.55f;
        var part = Part(name, SwingAnatomy.Kind.Manifold, SwingAnatomy.Sys.Engine, SwingAnatomy.Stuff.Iron, SwingAnatomy.Section.Metal, 9, collector0 + al * (L * 0.5f),
          V(1.4f, 1.6f, L + 0.6f), true, m => {
          m.Col(Tone.Heat);
          for (int k = 0; k < per; k++) {
            Vector3 port = e.front + bv * (e.deckH + e.headH * 0.45f) + outward * (e.width * 0.55f) + al * (off + m0 + e.pitch * (k + 0.5f));
            // join adds only m0 + pitch*(k + 0.5) because collector0 already holds off, so each
            // runner meets the collector abreast of its cylinder.
            Vector3 join = collector0 + al * (m0 + e.pitch * (k + 0.5f));
            m.SweepTube(new List<Vector3> { port, port + outward * 0.35f - up * 0.05f,
                Vector3.Lerp(port + outward * 0.35f, join, 0.6f) - up * 0.15f, join }, 0.15f, 0.1f, 8);
            m.Col(Tone.Heat).RBox(port, V(0.4f, 0.45f, 0.4f), 0.05f, Quaternion.LookRotation(al, bv), 1);   // port flange
          }
          // The collector runs past the block to L + 0.2, then bends down 0.45; that end is the
          // point recorded below.
          m.SweepTube(new List<Vector3> { collector0 - al * 0.1f, collector0 + al * (L + 0.2f), collector0 + al * (L + 0.55f) - up * 0.45f },
            0.25f, 0.19f, 10);
        });
        part.stands = 40;
        // One outlet is appended per bank on every call, so a V adds two and repeated calls keep
        // adding.
        _collectors.Add(collector0 + al * (L + 0.55f) - up * 0.45f);
        d++;
      }
    }

    /// <summary>
    /// Bell housing and gear case along the drive line; a transaxle gets a differential
    /// housing at the end, otherwise a tail cone and a shifter stub.
    /// </summary>
    static void Gearbox(Ctx c, Vector3 at, Vector3 along, float len, bool transaxle) {
      Vector3 al = along.normalized;
      var part = Part("gearbox", SwingAnatomy.Kind.Gearbox, SwingAnatomy.Sys.Drivetrain, SwingAnatomy.Stuff.Alloy, SwingAnatomy.Section.Alloy, transaxle ? 55 : 45,
        at + al * (len * 0.5f), V(RailX, 2.4f, len), true, m => {
        // bell housing
        m.Col(Tone.Alloy).Lathe(at, al, new[] { new Vector2(0, 0), new Vector2(1.25f, 0), new Vector2(SubR, 0.4f), new Vector2(0.9f, 1.3f), new Vector2(0, 1.3f) },
          m.Seg(20), false, 0f, Mathf.PI * 2f);
        // gear case
        m.RBox(at + al * (1.3f + (len - 1.9f) * 0.5f), V(1.5f, 1.4f, Mathf.Max(0.5f, len - 1.9f)), 0.3f, Quaternion.LookRotation(al, Vector3.up), 2);
        // The gear case above is centred at 1.3 + (len - 1.9)/2 and is at least 0.5 long, so for
        // len >= 2.4 it spans 1.3 to len - 0.6, just behind the bell housing.
        m.Col(Tone.DarkSteel);
        // Four ribs in equal steps from 1.6 to len - 0.8; len = 6 puts them at 1.6, 2.8, 4.0 and
        // 5.2.
        for (int k = 0; k < 4; k++)
          m.Box(at + al * (1.6f + k * (len - 2.4f) / 3f) + Vector3.up * 0.72f, V(SubR, 0.06f, 0.08f), Quaternion.LookRotation(al, Vector3.up));
        if (!transaxle) {
          // The tail cone runs from len - 0.6 to len + 0.3, narrowing from 0.55 to 0.4.
          m.Col(Tone.Alloy).Cone(at + al * (len - 0.6f), at + al * (len + 0.3f), 0.55f, 0.4f, m.Seg(14), true);
          m.Col(Tone.DarkSteel).Cyl(at + al * 2.2f + Vector3.up * 0.6f, at + al * 2.2f + Vector3.up * 1.15f, 0.25f, 10);
          // Returning here skips the differential housing.
          return;
        }
        // differential housing
        m.Col(Tone.Iron).Lathe(at + al * (len - 0.9f), al, new[] { new Vector2(0, 0), new Vector2(0.95f, 0), new Vector2(1.1f, 0.45f), new Vector2(0.95f, 0.9f), new Vector2(0, 0.9f) },
          m.Seg(16), false, 0f, Mathf.PI * 2f);
      });
      part.stands = 110;
      // len + 0.3 is the tail cone tip without a transaxle; with one it lies 0.3 past the
      // differential housing, which ends at len.
      _gearboxEnd = at + al * (len + 0.3f);
    }
  }
}
