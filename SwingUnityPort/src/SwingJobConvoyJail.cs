/*
 * Builds a walled holding compound at a city plot: perimeter walls with towers, a sally port with
 * two sliding gates, an exercise yard, and a brick block holding an intake hall and two tiers of
 * cells. Build fixes a shared origin and a yaw of 0 or 180 degrees, then the piece builders lay
 * boxes in local units under two roots: a structural root and a dressing root that Update hides
 * when the main camera is far. Solid and Furniture also register city obstacle footprints and walk
 * blockers. The static World, Yaw, Inside and the mark fields let mission code place things in the
 * compound. Update eases the gates toward the targets set by Gates. Forget tears everything down.
 */
using System;
using System.Diagnostics;
using UnityEngine;

#nullable disable

namespace Swing.UnityPort
{
  /// <summary>
  /// Holding facility the convoy missions start and end at.
  /// </summary>
  public sealed class SwingJobConvoyJail : MonoBehaviour
  {
    /// <summary>
    /// The live component, set at the end of Build and cleared by Forget; Ready and Inside test it
    /// before trusting the other statics.
    /// </summary>
    private static SwingJobConvoyJail _it;
    /// <summary>
    /// _root holds every built piece; _inside is its child holding dressing and lights, which
    /// Update switches off by distance; the gates are unmerged children that Update slides.
    /// </summary>
    private static Transform _root, _inside, _outerGate, _innerGate;
    /// <summary>
    /// Only ever a yaw of 0 or 180 degrees, so local axis-aligned boxes stay axis-aligned in world
    /// space.
    /// </summary>
    private static Quaternion _rot = Quaternion.identity;
    /// <summary>
    /// World position of the local origin: the plot centre divided by U, lifted .02 above the
    /// sidewalk top.
    /// </summary>
    private static Vector3 _o;
    /// <summary>
    /// Current gate openness (_outer, _inner) and the targets Update moves them toward; 0 is shut
    /// and 1 is fully aside.
    /// </summary>
    private static float _outer, _inner, _outerTo, _innerTo;
    /// <summary>
    /// Unscaled time of the next camera distance check.
    /// </summary>
    private float _lookAt;

    /// <summary>
    /// Materials made afresh by Materials on each Build and shared by every piece built after it.
    /// </summary>
    private static Material _conc, _concDark, _asphalt, _paint, _yellow, _steel, _steelDark;
    private static Material _brick, _floor, _green, _cream, _glass, _tube, _warm, _screen, _red, _linen;
    private static Material _wood, _leaf;
    /// <summary>
    /// Resolved on the first Sign call and then kept; _text is the one label material shared by all
    /// signs.
    /// </summary>
    private static Font _font;
    private static Material _text;

    // Footprint, song-local; U converts to metres.
    private const float U = 6.76f;
    /// <summary>Walk-blocker group this set piece registers its furniture under.</summary>
    public const int Blockers = 57;
    /// <summary>
    /// Walls run along x = ±WallX from WallZ0 to WallZ1; the front wall at WallZ1 leaves a gap of
    /// ±GateHalf for the outer gate.
    /// </summary>
    private const float WallX = 16.60f, WallZ0 = -52f, WallZ1 = 51f, WallH = 5.2f;       // perimeter
    /// <summary>
    /// PortZ is where the inner gate and the yard fence stand; PortX is the x offset of the sally
    /// port's kerb walls.
    /// </summary>
    private const float PortZ = 36f, PortX = 4.6f, GateHalf = 4f;                           // sally port
    /// <summary>
    /// The block spans ±BlockX and BlockZ0 to BlockZ1, BlockH tall; its doors sit in both end
    /// walls.
    /// </summary>
    private const float BlockX = 13.0f, BlockZ0 = -47f, BlockZ1 = 8f, BlockH = 8.0f;    // the block
    /// <summary>
    /// DoorHalf is also reused as a step and a rail inset in Tower, Intake and the locker colour
    /// test.
    /// </summary>
    private const float T = 0.4f, DoorHalf = 1.4f, DoorH = 2.9f;
    /// <summary>
    /// Cell fronts stand at x = ±CellX; bays are CellW long between CellsZ0 and CellsZ1.
    /// </summary>
    private const float CellX = 8.4f, CellW = 3.2f, CellsZ0 = -45f, CellsZ1 = -6.6f;
    /// <summary>
    /// Tier is the upper floor height; WalkX is the inner edge of each upper walkway; StairX is
    /// also reused as a light height and a loop bound in Intake.
    /// </summary>
    private const float Tier = 3.5f, WalkX = 6.6f, StairX = 5.4f;
    /// <summary>
    /// Camera distance, in the same world units as _o, within which the dressing root stays active.
    /// </summary>
    private const float ShowAt = 170f;

    /// <summary>
    /// True only between a Build and the next Forget.
    /// </summary>
    public static bool Ready => _it != null;
    public static Vector3 Middle => _o;
    /// <summary>
    /// Rotates then offsets a local point. With yaw 180, local (0, 0, 53.5) (GateMouth) lands at _o
    /// + (0, 0, -53.5).
    /// </summary>
    public static Vector3 World(Vector3 local) => _o + _rot * local;
    public static Vector3 World(float x, float y, float z) => World(new Vector3(x, y, z));
    /// <summary>
    /// Adds 0 or 180 to a yaw given in the compound's frame.
    /// </summary>
    public static float Yaw(float localYaw) => _rot.eulerAngles.y + localYaw;

    /// <summary>Half a city cell, in song-local units.</summary>
    public static float StreetZ => SwingCityBoxes.CellZ * .5f / U;

    /// <summary>Sets where each gate slides to: 1 open, 0 shut.</summary>
    public static void Gates(bool inner, bool outer)
    {
      // Only sets targets; Update moves the gates over the following frames.
      _innerTo = inner ? 1f : 0f;
      _outerTo = outer ? 1f : 0f;
    }
    /// <summary>
    /// Both gates must be past .95. At Update's rate of 1/2.4 per second, a gate moving from shut
    /// passes this after about 2.3 s.
    /// </summary>
    public static bool GatesOpen => _inner > .95f && _outer > .95f;

    /// <summary>True when a world point lies within the walls and below the block's roof.</summary>
    public static bool Inside(Vector3 world)
    {
      // Before Build, or after Forget, nothing counts as inside.
      if (_it == null) return false;
      // Undoes the yaw and the offset so the bounds below can be tested in local units.
      Vector3 p = Quaternion.Inverse(_rot) * (world - _o);
      // Keeps .4 clear of the wall lines, so the front wall at z 51 ends the range at 50.6. The
      // height band runs from -2 to BlockH + .2, which is 8.2.
      return Mathf.Abs(p.x) < WallX - .4f && p.z > WallZ0 + .4f && p.z < WallZ1 - .4f && p.y < BlockH + .2f && p.y > -2f;
    }

    /// <summary>Squared distance from a candidate plot to the dam's bridge foot; infinite where the plaza would not be built or there is no foot.</summary>
    public static float Score(int gx, int gz, float cxSu, float czSu)
    {
      // A plot whose plaza would not be built, or with no bridge foot, scores infinity so it is
      // never the closest.
      if (!SwingPocketPlaza.WouldBeBuilt(gx, gz) || !SwingDam.BridgeFoot(out Vector2 foot, out _, out _, out _))
        return Mathf.Infinity;
      // Divides the plot centre by U so it is in the same units as the foot before subtracting.
      Vector2 f = new Vector2(cxSu, czSu) / U - foot;
      return f.sqrMagnitude;
    }

    /// <summary>
    /// Removes the compound and resets state so Ready reads false and a later Build starts from
    /// shut gates.
    /// </summary>
    public static void Forget()
    {
      // _root is this game object's transform, so destroying it takes every piece, both gates and
      // the dressing with it.
      if (_it != null) UnityEngine.Object.Destroy(_it.gameObject);
      _it = null;
      _innerGate = _outerGate = _inside = _root = null;
      _innerTo = _outerTo = _inner = _outer = 0f;
      // Drops every walk blocker the Furniture calls registered under this group.
      SwingWalkBlockers.Clear(Blockers);
    }

    /// <summary>Builds the facility centred on the plot, its front gate turned toward the dam's bridge foot.</summary>
    public static void Build(Transform parent, float cxSu, float czSu)
    {
      // Only timed for the log line at the end.
      Stopwatch sw = Stopwatch.StartNew();
      // Clears the group first so a rebuild does not stack new furniture blockers on old ones.
      SwingWalkBlockers.Clear(Blockers);
      SwingDam.BridgeFoot(out Vector2 foot, out _, out _, out _);
      // If the foot's z is at or beyond the plot's z, yaw 0 keeps the front wall (at +WallZ1)
      // facing it; otherwise the whole compound turns 180 degrees.
      _rot = Quaternion.Euler(0, foot.y >= czSu / U ? 0 : 180, 0);   // front gate faces the bridge foot
      // The plot centre is divided by U, so _o, like every B call below, is in the scaled units
      // the World helpers use.
      _o = new Vector3(cxSu / U, SwingCityBoxes.SidewalkTop / U + .02f, czSu / U);

      GameObject go = new GameObject("~JobJail~nomerge");
      go.transform.SetParent(parent, false);
      go.transform.SetPositionAndRotation(_o, _rot);
      _root = go.transform;
      // Kept separate from the structural root so Update can toggle the dressing alone.
      _inside = new GameObject("Jail, dressing~nomerge").transform;
      _inside.SetParent(_root, false);

      // Must run before the piece builders, which read the static materials; _root and _inside
      // must already exist too.
      Materials();
      Perimeter();
      SallyPort();
      Yard();
      Block();
      Intake();
      Cells();

      // Adding the component here starts Update, which slides the gates and culls the dressing.
      _it = go.AddComponent<SwingJobConvoyJail>();
      go.AddComponent<SwingBlackoutLamps>();
      // Solid has just added footprints, so any cached obstacle set is out of date.
      SwingCityBoxes.InvalidateObstacleCache();
      // Merged as two groups so the dressing can still be switched off on its own.
      SwingStaticMerge.Merge(_root, "jail");
      SwingStaticMerge.Merge(_inside, "jail, dressing");
      // The two gates are the only parts that move after Build.
      SwingReplay.Keep(_innerGate);
      SwingReplay.Keep(_outerGate);
      // Yaw 0 reads as the gate facing +z and yaw 180 as -z.
      UnityEngine.Debug.Log($"[SWING] jail · built at ({_o.x:0.0}, {_o.z:0.0}) m, gate toward {(_rot.eulerAngles.y < 90 ? "+z" : "-z")}, {sw.ElapsedMilliseconds} ms");
    }

    // ── Built pieces ────────────────────────────────────────────────────────────────────────────

    private static void Materials()
    {
      _conc     = SwingLairKit.Std("Jail concrete", new Color(.52f, .51f, .48f), .12f);
      _concDark = SwingLairKit.Std("Jail concrete, dark", new Color(.31f, .31f, .30f), .14f);
      _asphalt  = SwingLairKit.Std("Jail asphalt", new Color(.14f, .14f, .15f), .18f);
      _paint    = SwingLairKit.Std("Jail line paint", new Color(.85f, .85f, .80f), .2f);
      _yellow   = SwingLairKit.Std("Jail hazard paint", new Color(.86f, .66f, .12f), .3f);
      _steel    = SwingLairKit.Std("Jail steel", new Color(.50f, .53f, .55f), .55f, 0.7f);
      _steelDark = SwingLairKit.Std("Jail iron", new Color(.13f, .14f, .15f), .4f, 0.6f);
      _brick    = SwingLairKit.Std("Jail brick", new Color(.38f, .22f, .17f), .10f);
      _floor    = SwingLairKit.Std("Jail sealed floor", new Color(.36f, .38f, .36f), .62f);
      _green    = SwingLairKit.Std("Jail green", new Color(.27f, .40f, .35f), .35f);
      _cream    = SwingLairKit.Std("Jail cream", new Color(.72f, .69f, .58f), .25f);
      _linen    = SwingLairKit.Std("Jail blanket", new Color(.40f, .38f, .32f), .08f);
      _wood     = SwingLairKit.Std("Jail desk", new Color(.36f, .25f, .16f), .4f);
      _red      = SwingLairKit.Std("Jail red", new Color(.6f, .14f, .10f), .4f);
      _leaf     = SwingLairKit.Std("Jail weed", new Color(.20f, .27f, .14f), .05f);
      _glass    = SwingLairKit.Glass("Jail glass", new Color(.62f, .75f, .74f, .16f), .94f);
      _tube    = SwingLairKit.Lit("Jail tube", new Color(.90f, .95f, 1.00f), new Color(1.6f, 1.8f, 1.9f), .30f);
      _warm    = SwingLairKit.Lit("Jail sodium", new Color(1.00f, .75f, .45f), new Color(2.4f, 1.4f, .6f), .30f);
      _screen  = SwingLairKit.Lit("Jail monitor", new Color(.20f, .40f, .36f), new Color(.25f, .7f, .55f), .30f);
    }

    /// <summary>
    /// Forwards a box given by its min and max corners on each axis, in the parent's local space.
    /// </summary>
    private static Transform B(Transform under, float x0, float x1, float y0, float y1, float z0, float z1, Material m, bool solid, string name)
      => SwingLairKit.Span(under, x0, x1, y0, y1, z0, z1, m, solid, name);

    /// <summary>A solid part that also registers a city obstacle footprint when it starts near the ground.</summary>
    private static void Solid(float x0, float x1, float y0, float y1, float z0, float z1, Material m, string name)
    {
      // Always built under _root, so walls and other solids are never culled with the dressing.
      B(_root, x0, x1, y0, y1, z0, z1, m, true, name);
      // Pieces starting more than 1.5 up are left out of the city obstacles.
      if (y0 > 1.5f) return;     // trim up high has no footprint
      // The footprint uses the centre mapped to world space. The x and z extents need no rotating,
      // because the yaw is only 0 or 180.
      Vector3 c = World((x0 + x1) * .5f, 0f, (z0 + z1) * .5f);
      // Multiplies back by U into the units the plot came in; the height given is the piece's top
      // above the same base.
      SwingCityBoxes.Add(c.x * U, c.z * U, Mathf.Abs(x1 - x0) * U, Mathf.Abs(z1 - z0) * U, (_o.y + y1) * U, 0f);
    }

    /// <summary>A piece of furniture that also blocks walkers.</summary>
    private static void Furniture(float x0, float x1, float y1, float z0, float z1, Material m, string name)
    {
      // Always stands on the floor (y 0) under _inside, so it disappears with the dressing, but
      // its walk blocker stays.
      B(_inside, x0, x1, 0f, y1, z0, z1, m, true, name);
      // Centre at half height and size from the local extents, with the compound's yaw.
      SwingWalkBlockers.BoxMetres(Blockers, World((x0 + x1) * .5f, y1 * .5f, (z0 + z1) * .5f), new Vector3(Mathf.Abs(x1 - x0), y1, Mathf.Abs(z1 - z0)), _rot.eulerAngles.y);
    }

    private static void Sign(Transform under, string text, Vector3 at, Vector3 faces, float height, Color colour)
    {
      // The built-in font is looked up once; if it cannot be found, no sign is made.
      if (_font == null) _font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
      if (_font == null) return;
      GameObject go = new GameObject("Jail sign~nomerge");
      go.transform.SetParent(under, false);
      go.transform.localPosition = at;
      // A TextMesh reads from its -z side, so pointing its z along -faces makes the text readable
      // from the side named by faces.
      go.transform.localRotation = Quaternion.LookRotation(-faces, Vector3.up);
      TextMesh tm = go.AddComponent<TextMesh>();
      tm.text = text;
      tm.font = _font;
      tm.fontSize = 96;
      tm.fontStyle = FontStyle.Bold;
      tm.anchor = TextAnchor.MiddleCenter;
      tm.alignment = TextAlignment.Center;
      // Scales the letters from the requested height.
      tm.characterSize = height * .1f;
      tm.color = colour;
      // A material of its own, so the text renders with a 3D text shader where one is found.
      if (_text == null)
      {
        Shader label = Shader.Find("Swing/Label3D");
        if (label == null) label = Shader.Find("GUI/3D Text Shader");
        // Prefers a project label shader, then the stock 3D text shader; failing both, it falls
        // back to the font's own material.
        _text = label != null ? new Material(label) { name = "Jail label", mainTexture = _font.material.mainTexture } : _font.material;
        // Subscribed only once, since _text is made only once. When the font atlas is rebuilt for
        // new glyphs, this re-points the shared material at the new texture so text does not
        // garble.
        Font.textureRebuilt += f => { if (_text != null && f == _font) _text.mainTexture = f.material.mainTexture; };
      }
      go.GetComponent<MeshRenderer>().sharedMaterial = _text;
    }

    // ── Perimeter: walls, piers, razor wire, the name board, the towers ─────────────────────────

    private static void Perimeter()
    {
      // An asphalt slab just below zero over the whole walled area.
      B(_root, -WallX, WallX, -.12f, 0f, WallZ0, WallZ1, _asphalt, true, "Jail ground");
      // Each wall is .5 thick, centred on its line; the side walls run the full length.
      Solid(-WallX - .25f, -WallX + .25f, 0f, WallH, WallZ0, WallZ1, _conc, "Jail wall");
      Solid(WallX - .25f, WallX + .25f, 0f, WallH, WallZ0, WallZ1, _conc, "Jail wall");
      Solid(-WallX, WallX, 0f, WallH, WallZ0 - .25f, WallZ0 + .25f, _conc, "Jail wall");
      // The two front wall halves stop at ±GateHalf, leaving an 8-wide opening for the outer gate.
      Solid(-WallX, -GateHalf, 0f, WallH, WallZ1 - .25f, WallZ1 + .25f, _conc, "Jail front wall");
      Solid(GateHalf, WallX, 0f, WallH, WallZ1 - .25f, WallZ1 + .25f, _conc, "Jail front wall");
      // Piers every 7.5 from BlockZ0 up to 2 short of the front wall, on both side walls only.
      for (float z = BlockZ0; z < WallZ1 - 2; z += 7.5f) foreach (float s in new[] { -1f, 1f })
        B(_root, s * WallX - T, s * WallX + T, 0f, WallH + .1f, z - .3f, z + .3f, _concDark, false, "Wall pier");
      foreach (float s in new[] { -1f, 1f })
      {
        B(_root, s * WallX - .3f, s * WallX + .3f, 0f, .6f, WallZ0, WallZ1, _concDark, false, "Wall plinth");
        // Wire runs along both side walls, along each front half out from the gate edge, and along
        // the back wall below.
        Coil(new Vector3(s * WallX, WallH + .35f, WallZ0), new Vector3(s * WallX, WallH + .35f, WallZ1));
        Coil(new Vector3(s * GateHalf, WallH + .35f, WallZ1), new Vector3(s * WallX, WallH + .35f, WallZ1));
      }
      Coil(new Vector3(-WallX, WallH + .35f, WallZ0), new Vector3(WallX, WallH + .35f, WallZ0));

      // The name board on the outside of the front wall, west of the gate.
      B(_root, -16.0f, -PortX, 2.5f, WallH - .7f, WallZ1 + .25f, WallZ1 + .33f, _steelDark, false, "Sign board");
      // All three signs sit just proud of the board or wall, at WallZ1 + .3 or more, and face +z,
      // so they read from outside.
      Sign(_root, "HARBOR COUNTY", new Vector3(-10.3f, 3.95f, WallZ1 + .35f), Vector3.forward, .72f, new Color(.93f, .88f, .70f));
      Sign(_root, "CORRECTIONAL FACILITY", new Vector3(-10.3f, 3.1f, WallZ1 + .35f), Vector3.forward, .48f, new Color(.93f, .88f, .70f));
      // WalkX is reused here as an x position, east of the gate's 4-unit half width.
      Sign(_root, "NO STOPPING\nTRANSPORT GATE", new Vector3(WalkX, 2.4f, WallZ1 + .3f), Vector3.forward, .30f, new Color(.95f, .75f, .20f));

      foreach (float s in new[] { -1f, 1f })
      {
        // Corner towers are inset 1.7 from both walls; back towers aim their beams 14 toward the
        // front, and front towers 14 toward the back.
        Tower(s * (WallX - 1.7f), WallZ0 + 1.7f, Vector3.forward * 14f);
        Tower(s * (WallX - 1.7f), WallZ1 - 1.7f, Vector3.back * 14f);
      }
    }

    private static void Coil(Vector3 a, Vector3 b)
    {
      // Razor wire: a zigzag of short rods along the run, plus one straight rail above.
      Vector3 dir = b - a, side = Vector3.Cross(Vector3.up, dir.normalized) * .3f;
      // About one strand per 1.1 of run, at least 2; a 103-long side wall gives 94.
      int strands = Mathf.Max(2, Mathf.RoundToInt(dir.magnitude / 1.1f));
      Vector3 prev = a;
      for (int i = 1; i <= strands; i++)
      {
        // Points alternate sides on i's parity, and their height cycles -.12, 0, +.12 on i mod 3,
        // so the wire does not repeat in a plain zigzag.
        Vector3 p = a + dir * (i / (float)strands) + (i % 2 == 0 ? -side : side) + Vector3.up * ((i % 3) * .12f - .12f);
        SwingLairKit.Rod(_inside, prev, p, .035f, _steel, "Razor wire");
        prev = p;
      }
      // The straight rail runs .25 above both ends.
      SwingLairKit.Rod(_inside, a + Vector3.up * .25f, b + Vector3.up * .25f, .03f, _steel, "Razor wire's run");
    }

    private static void Tower(float x, float z, Vector3 beam)
    {
      // Four legs on a 2.2 square rise to the platform at WallH + 2.
      foreach (float sx in new[] { -1f, 1f }) foreach (float sz in new[] { -1f, 1f })
        B(_root, x + sx * 1.1f - .14f, x + sx * 1.1f + .14f, 0f, WallH + 2f, z + sz * 1.1f - .14f, z + sz * 1.1f + .14f, _steelDark, true, "Tower leg");
      B(_root, x - 1.6f, x + 1.6f, WallH + 2f, WallH + 2.25f, z - 1.6f, z + 1.6f, _concDark, true, "Tower floor");
      // The rails are thin strips along the platform edges, between DoorHalf and 1.5 from the
      // centre.
      B(_root, x - 1.5f, x + 1.5f, WallH + 2.25f, WallH + 3.15f, z + DoorHalf, z + 1.5f, _green, true, "Tower rail");
      B(_root, x - 1.5f, x + 1.5f, WallH + 2.25f, WallH + 3.15f, z - 1.5f, z - DoorHalf, _green, true, "Tower rail");
      B(_root, x - 1.5f, x - DoorHalf, WallH + 2.25f, WallH + 3.15f, z - 1.5f, z + 1.5f, _green, true, "Tower rail");
      B(_root, x + DoorHalf, x + 1.5f, WallH + 2.25f, WallH + 3.15f, z - 1.5f, z + 1.5f, _green, true, "Tower rail");
      foreach (float sx in new[] { -1f, 1f }) foreach (float sz in new[] { -1f, 1f })
        B(_root, x + sx * 1.43f - .07f, x + sx * 1.43f + .07f, WallH + 3.15f, WallH + 4.5f, z + sz * 1.43f - .07f, z + sz * 1.43f + .07f, _steelDark, false, "Tower post");
      B(_root, x - 1.9f, x + 1.9f, WallH + 4.5f, WallH + 4.72f, z - 1.9f, z + 1.9f, _steelDark, true, "Tower roof");
      // Rungs on one face of the tower, every .45 from .6 up to the platform.
      for (float y = 0.6f; y < WallH + 2; y += .45f) B(_inside, x - .3f, x + .3f, y, y + .05f, z + 1.12f, z + 1.17f, _steel, false, "Tower rung");
      B(_inside, x - .25f, x + .25f, WallH + 4.2f, WallH + 4.45f, z - .25f, z + .25f, _warm, false, "Searchlight");
      // Aims from the lamp toward the compound's centre line (x 0) at the tower's z, shifted by
      // the beam offset.
      SwingLairKit.Spot(_inside, new Vector3(x, WallH + 4.2f, z), new Vector3(0f, 0f, z) + beam, new Color(1f, .9f, .7f), 2.2f,34f, 48f, false, "Searchlight");
    }

    // ── The sally port: kerbs, fences, lamps, the two gates, painted stripes ────────────────────

    private static void SallyPort()
    {
      foreach (float s in new[] { -1f, 1f })
      {
        float x = s * PortX;
        // Kerb walls line the lane from the inner gate out to the front wall at x = ±PortX.
        Solid(x - .08f, x + .08f, 0f, 1f, PortZ, WallZ1, _concDark, "Port kerb wall");
        for (float z = PortZ; z <= WallZ1 - .5f; z += 2.4f)
          B(_root, x - .07f, x + .07f, 1f, PortX, z - .07f, z + .07f, _steelDark, true, "Port post");
        for (float y = 1.5f; y <= 4.5f; y += .6f) B(_inside, x - .02f, x + .02f, y, y + .05f, PortZ, WallZ1, _steel, false, "Port mesh rail");
        Coil(new Vector3(x, 4.8f, PortZ), new Vector3(x, 4.8f, WallZ1));
        // The yard fence closes each side from the lane out to the wall along PortZ, CellW high,
        // so the inner gate is the only way in.
        Solid(s * PortX, s * WallX, 0f, CellW, PortZ - .1f, PortZ + .1f, _steelDark, "Yard fence");
        B(_inside, s * 3.9f - .25f, s * 3.9f + .25f, WallH - .5f, WallH - .25f, PortZ + .4f, PortZ + .9f, _warm, false, "Port lamp");
        SwingLairKit.Point(_inside, new Vector3(s * 3.3f, 4.4f, 43f), new Color(1f, .78f, .5f), 1.6f, 12f, "Port lamp");
      }
      // Both gates are built shut at x 0; Update gives them their positions once the gate state
      // changes.
      _innerGate = Gate("Inner gate", PortZ);
      _outerGate = Gate("Outer gate", WallZ1);
      // Stripes are drawn while x is at least .4 inside each gate edge, one row just inside each
      // gate line.
      for (float x = -GateHalf + .4f; x < GateHalf - .4f; x += 1.2f)
      {
        B(_inside, x, x + .6f, 0f, .008f, 37f, 37.5f, _yellow, false, "Hazard stripe");
        B(_inside, x, x + .6f, 0f, .008f, 49.4f, 49.9f, _yellow, false, "Hazard stripe");
      }
      Furniture(-4.1f, -3.2f, 1.2f, 39f, 40f, _steelDark, "Inspection locker");
      // Mounted at x 4.5, at the lane's east side, and faces -x so it reads from inside the lane.
      Sign(_inside, "ENGINE OFF\nWAIT FOR INSPECTION", new Vector3(4.5f, 2.3f, 45f), Vector3.left, .26f, new Color(.9f, .9f, .85f));
    }

    private static Transform Gate(string name, float z)
    {
      // Its own child of _root, so moving it carries the rails, bars and collider together.
      Transform g = new GameObject(name + "~nomerge").transform;
      g.SetParent(_root, false);
      g.localPosition = new Vector3(0f, 0f, z);
      B(g, -GateHalf, GateHalf, .1f, .3f, -.07f, .07f, _steelDark, true, "Gate rail~nomerge");    // slides side to side
      B(g, -GateHalf, GateHalf, 4.1f, 4.3f, -.07f, .07f, _steelDark, true, "Gate rail~nomerge");
      // Bars are .45 apart across the gate's full 8 width.
      for (float x = -GateHalf + .15f; x < GateHalf; x += .45f)
        B(g, x - .04f, x + .04f, .3f, 4.1f, -.04f, .04f, _steel, false, "Gate bar~nomerge");
      // One collider covers the whole 8 × 4.4 leaf, so it blocks even where the bars leave gaps.
      BoxCollider bc = g.gameObject.AddComponent<BoxCollider>();
      bc.center = new Vector3(0f, 2.2f, 0f);
      bc.size = new Vector3(GateHalf * 2, 4.4f, .16f);
      return g;
    }

    // ── The yard: a half court, tables, weights, lamps ──────────────────────────────────────────

    private static void Yard()
    {
      // Half court east of the spine.
      B(_inside, 6f, 15.4f, 0f, .006f, 12f, 12.1f, _paint, false, "Court line");
      // The lines outline x 6 to 15.4 and z 12 to 30.1, with the key line across at 17.6.
      B(_inside, 6f, 15.4f, 0f, .006f, 30f, 30.1f, _paint, false, "Court line");
      B(_inside, 6f, 6.1f, 0f, .006f, 12f, 30.1f, _paint, false, "Court line");
      B(_inside, 15.3f, 15.4f, 0f, .006f, 12f, 30.1f, _paint, false, "Court line");
      B(_inside, 8.8f, 12.6f, 0f, .006f, 17.6f, 17.7f, _paint, false, "Court key");
      // The hoop post is Tier high; Tier is reused here as a height.
      B(_inside, 10.6f, 10.8f, 0f, Tier, 12.2f, 12.4f, _steelDark, true, "Hoop post");
      B(_inside, 9.8f, 11.6f, DoorH, 4.1f, 12.5f, 12.58f, _cream, false, "Backboard");
      B(_inside, 10.35f, 11.05f, 3.05f, 3.1f, 12.58f, 13.15f, _red, false, "Hoop");

      // Tables along the west side, each with a bench just in front and one just behind.
      foreach (float z in new[] { 14f, 19f, 24f })
      {
        Furniture(-14.2f, -12.4f, .75f, z, z + .8f, _steel, "Yard table");
        B(_inside, -14.2f, -12.4f, .4f, .46f, z - .55f, z - .2f, _steel, false, "Yard bench");
        B(_inside, -14.2f, -12.4f, .4f, .46f, z + 1.0f, z + 1.35f, _steel, false, "Yard bench");
      }
      Furniture(-14.6f, -12.8f, .5f, 29.5f, 30.2f, _steelDark, "Weights bench");
      // Cylinders turned 90 degrees about z so their flat faces point along the bar.
      foreach (float x in new[] { -14.9f, -12.5f })     // a plate at either end of the bar
        SwingLairKit.Shape(_inside, PrimitiveType.Cylinder, new Vector3(x, 1.05f, 29.9f), new Vector3(.62f, .08f, .62f), _steelDark, new Vector3(0, 0, 90), "Weight");
      SwingLairKit.Rod(_inside, new Vector3(-15.1f, 1.05f, 29.9f), new Vector3(-12.3f, 1.05f, 29.9f), .05f, _steel, "Weight bar");
      // Two lane lines at x ±2.3 from z 16 to 35, between the block door and the inner gate.
      foreach (float tx in new[] { -2.3f, 2.3f })
        B(_inside, tx - .08f, tx + .08f, 0f, .007f, 16f, 35f, _yellow, false, "Transport lane");
      // Even i goes to the west wall foot and odd i to the east, 2.6 apart; heights cycle .2, .3,
      // .4.
      for (int i = 0; i < 9; i++)
        B(_inside, i % 2 == 0 ? -16f : 15.8f, i % 2 == 0 ? -15.8f : 16f, 0f, .2f + (i % 3) * .1f, 11f + i * 2.6f, 11.3f + i * 2.6f, _leaf, false, "Weed");

      foreach (float s in new[] { -11f, 11f })
      {
        B(_inside, s - .1f, s + .1f, 0f, 6f, 33.6f, 33.8f, _steelDark, true, "Yard lamp post");
        B(_inside, s - .4f, s + .4f, 6f, 6.2f, 33.2f, 33.9f, _warm, false, "Yard lamp");
        // The light hangs at ±8.8, inside the lamp post at ±11, lower down and nearer the court.
        SwingLairKit.Point(_inside, new Vector3(s * .8f, 5.7f, 27f), new Color(1f, .76f, .48f), 1.7f, 17f, "Yard lamp");
      }
    }

    // ── The block: walls, slit windows, roof, doors, skylight ───────────────────────────────────

    private static void Block()
    {
      B(_root, -BlockX, BlockX, 0f, .03f, BlockZ0, BlockZ1, _floor, true, "Block floor");
      foreach (float s in new[] { -1f, 1f })
      {
        // Side walls at ±BlockX run the full length and are Solid, so they also block city
        // movement.
        Solid(s * BlockX - .2f, s * BlockX + .2f, 0f, BlockH, BlockZ0, BlockZ1, _brick, "Block wall");
        // End walls span from ±DoorHalf out, leaving a 2.8-wide doorway at each end.
        foreach (float z in new[] { BlockZ0, BlockZ1 }) Solid(s * DoorHalf, s * BlockX, 0f, BlockH, z - .2f, z + .2f, _brick, "Block end wall");
        // Two slits of light each bay, one low and one high.
        for (float z = CellsZ0 + 2f; z < 6f; z += CellW)
          foreach (float y in new[] { 1.7f, WallH })
          {
            // 13.22 puts the emissive strip just outside the wall face (BlockX + .2), one low at
            // 1.7 and one high at WallH.
            float x = s * 13.22f;
            B(_inside, x - .03f, x + .03f, y, y + 1.1f, z - .22f, z + .22f, _tube, false, "Slit window");
          }
        // Each roof half stops at ±3, leaving a 6-wide strip down the middle for the skylight.
        B(_root, s * BlockX, s * 3f, BlockH, BlockH + .3f, BlockZ0, BlockZ1, _concDark, true, "Block roof");
        B(_root, s * BlockX - .35f, s * BlockX + .35f, BlockH + .3f, BlockH + .9f, BlockZ0, BlockZ1, _conc, true, "Parapet");
      }
      foreach (float z in new[] { BlockZ0, BlockZ1 })
      {
        // A lintel closes the wall over each doorway from DoorH up to the roof.
        B(_root, -DoorHalf, DoorHalf, DoorH, BlockH, z - .2f, z + .2f, _brick, true, "Over the door");
        B(_inside, -DoorHalf - .12f, -DoorHalf, 0f, DoorH, z - .3f, z + .3f, _steelDark, false, "Door frame");
        B(_inside, DoorHalf, DoorHalf + .12f, 0f, DoorH, z - .3f, z + .3f, _steelDark, false, "Door frame");
      }
      // A door leaf only at the front (positive z) end, hinged at the west jamb and swung -18
      // degrees.
      SwingLairKit.Box(_inside, new Vector3(-DoorHalf, 1.4f, 8.95f), new Vector3(.1f, DoorH - .1f, DoorHalf - .1f), _green, true, -18f, "Block door, open");

      // A skylight down the middle of the roof.
      B(_root, -3f, 3f, 8.2f, 8.26f, BlockZ0, BlockZ1, _glass, true, "Skylight");
      for (float z = BlockZ0 + 1f; z < BlockZ1; z += 2.2f)
        B(_inside, -3f, 3f, 8.05f, 8.2f, z - .06f, z + .06f, _steelDark, false, "Skylight bar");
      B(_inside, -.07f, .07f, BlockH, 8.22f, BlockZ0, BlockZ1, _steelDark, false, "Skylight spine");

      // Placed at height Tier on the front face, above the door lamp.
      Sign(_root, "INTAKE  ·  RELEASE", new Vector3(0f, Tier, 8.22f), Vector3.forward, .42f, new Color(.93f, .88f, .70f));
      B(_inside, -.5f, .5f, 4.1f, 4.3f, 8.2f, 8.5f, _warm, false, "Door lamp");
      SwingLairKit.Point(_inside, new Vector3(0f, 4f, 9.6f), new Color(1f, .78f, .5f), 1.6f, 10f, "Door lamp");
    }

    // ── Intake: the control booth, the counter, the holding bench, the property lockers ─────────

    private static void Intake()
    {
      // Control: a glassed booth on the west side of the hall, with a desk and banks of monitors.
      B(_root, -5.1f, -4.9f, 0f, 1.1f, -4.6f, 6.4f, _green, true, "Control front");
      B(_root, -5.05f, -4.95f, 1.1f, 2.8f, -4.6f, 6.4f, _glass, true, "Control glass");
      B(_root, -5.1f, -4.9f, 2.8f, 3.4f, -4.6f, 6.4f, _green, true, "Control head");
      B(_root, -13f, -5f, 0f, 3.4f, -4.8f, -4.6f, _green, true, "Control side");
      // The booth runs from the west wall region (x -13) to the glass line at about x -5, and from
      // z -4.8 to 8.
      B(_root, -13f, -4.9f, 3.4f, 3.55f, -4.8f, 8f, _concDark, true, "Control ceiling");
      for (float z = -3f; z < 6f; z += 2.2f)
        B(_inside, -5.07f, -4.93f, 1.1f, 2.8f, z - .05f, z + .05f, _steelDark, false, "Control mullion");
      Furniture(-6.5f, -5.5f, .82f, -3.6f, 5.6f, _wood, "Control desk");
      // A monitor every DoorHalf (1.4) along the desk, from z -3 while below StairX.
      for (float z = -3f; z < StairX; z += DoorHalf)
      {
        B(_inside, -6.35f, -6.28f, .9f, 1.4f, z, z + 1f, _screen, false, "Monitor");
        B(_inside, -6.4f, -6.2f, .82f, .9f, z + .4f, z + .6f, _steelDark, false, "Monitor foot");
      }
      // Two rows of wall monitors .95 apart, each row every 1.6 along z.
      for (int i = 0; i < 2; i++) for (float z = -3.4f; z < 5.8f; z += 1.6f)
        B(_inside, -12.78f, -12.7f, 1.4f + i * .95f, 2.15f + i * .95f, z, z + 1.35f, _screen, false, "Wall monitor");
      Sign(_inside, "CONTROL", new Vector3(-4.88f, 3.1f, 1f), Vector3.right, .3f, new Color(.93f, .90f, .80f));
      SwingLairKit.Point(_inside, new Vector3(-8.5f, 3f, 1f), new Color(.55f, .95f, .8f), 1.1f, 8f, "Control");

      // Intake: the holding bench, the lockers, the counter with its paperwork, the height chart.
      Furniture(11.2f, 12.7f, .5f, -4f, 2.4f, _steel, "Holding bench");
      // Lockers every .7 along z; z mod 1.4 alternates the colours, so 3 gives .2 (green), 3.7
      // gives .9 (dark) and 4.4 gives green again.
      for (float z = 3f; z < 7.2f; z += .7f)
        B(_inside, 12f + .1f, 12.7f, 0f, 2f, z + .03f, z + .67f, z % DoorHalf < .7f ? _green : _steelDark, true, "Property locker");
      Furniture(6.2f, 7.4f, 1.05f, -3f, 3.4f, _concDark, "Intake counter");
      B(_inside, 6.1f, 7.5f, 1.05f, 1.12f, -3.1f, 3.5f, _steel, false, "Intake counter top");
      // Six sheets, each 1 further along z and a little taller than the last.
      for (int i = 0; i < 6; i++)
        B(_inside, 6.5f, 6.9f, 1.12f, 1.16f + i * .02f, -2.4f + i, -2f + i, _cream, false, "Paperwork");
      for (int i = 0; i < 7; i++)
        B(_inside, 8.2f, 10.4f, 1.2f + i * .15f, 1.22f + i * .15f, 7.74f, 7.78f, _steelDark, false, "Height chart");
      Sign(_inside, "EMPTY YOUR POCKETS", new Vector3(12.78f, 3f, -1f), Vector3.left, .3f, new Color(.95f, .75f, .20f));
      B(_inside, -0.3f, 0.3f, 7.5f, 7.6f, -2f, 4f, _tube, false, "Hall tube");
      // The light hangs at height StairX (5.4), over the hall's east half.
      SwingLairKit.Point(_inside, new Vector3(3f, StairX, 1f), new Color(1f, .85f, .65f), 1.5f, 13f, "Intake");
    }

    // ── Cells: two tiers each side, walkways, stairs, the day room ──────────────────────────────

    private static void Cells()
    {
      Sign(_inside, "B BLOCK", new Vector3(0, 6.6f, -46.78f), Vector3.forward, .8f, new Color(.90f, .86f, .70f));
      foreach (float s in new[] { -1f, 1f })
      {
        // x is the cell front line and back the rear wall, both mirrored by s.
        float x = s * CellX, back = s * 12.8f;
        // The walkway floor runs from WalkX out to the cell fronts, flush with the upper cell
        // floors at Tier.
        B(_root, s * WalkX, x, Tier - .16f, Tier, CellsZ0, CellsZ1, _steelDark, true, "Walkway");

        B(_root, x, back, Tier - .16f, Tier, CellsZ0, CellsZ1, _concDark, true, "Upper cell floor");
        B(_root, x, back, Tier + 3.4f, Tier + 3.5f, CellsZ0, CellsZ1, _concDark, true, "Upper cell ceiling");
        B(_root, s * WalkX - .03f, s * WalkX + .03f, 4.5f, 4.57f, CellsZ0, -10.9f, _yellow, true, "Walkway rail");
        for (float z = CellsZ0; z <= -10.9f; z += 1.6f)
          B(_inside, s * WalkX - .03f, s * WalkX + .03f, Tier, 4.5f, z - .03f, z + .03f, _steelDark, false, "Rail post");

        // 14 treads, each rising Tier/14 = .25 and stepping .3 toward -z, from z -5.3 down to
        // -9.2; a landing at Tier follows.
        for (int i = 0; i < 14; i++)
        {
          float y = (i + 1) * Tier / 14f, z = -5f - (i + 1) * .3f;
          B(_root, s * (WalkX - 1.3f), s * WalkX, y - .12f, y, z - .02f, z + .3f, _steel, true, "Stair tread");
        }
        B(_root, s * (WalkX - 1.3f), s * WalkX, Tier - .16f, Tier, -12f + 1.2f, -9.18f, _steelDark, true, "Stair landing");

        // The number of whole CellW bays between CellsZ0 and CellsZ1; the divider loop below draws
        // one wall more than this.
        int cells = Mathf.FloorToInt((CellsZ1 - CellsZ0) / CellW);
        for (int level = 0; level < 2; level++)
        {
          // Each level runs up to just under the next floor; the top level ends .16 below Tier +
          // Tier, the upper ceiling's height.
          float low = level * Tier, high = low + Tier - .16f;
          for (int i = 0; i <= cells; i++)
          {
            float z = CellsZ0 + i * CellW;
            B(_root, x, back, low, high, z - .08f, z + .08f, _cream, true, "Cell wall");
          }
          for (int i = 0; i < cells; i++)                // a barred front for each cell
          {
            float z0 = CellsZ0 + i * CellW + .1f, z1 = z0 + CellW - .2f;
            GameObject fb = new GameObject("Cell front");
            fb.transform.SetParent(_root, false);
            // The front's object sits at the bay centre, and since it has no rotation under _root,
            // _root-local offsets from mid are its own local coordinates.
            Vector3 mid = new Vector3(x, (low + high) * .5f, (z0 + z1) * .5f);   // bars are stored relative to the collider's centre
            fb.transform.localPosition = mid;
            // A thin collider fills the whole opening; SwingBars gets each bar shape below.
            fb.AddComponent<BoxCollider>().size = new Vector3(.08f, high - low, z1 - z0);
            SwingBars bars = SwingBars.On(fb);

            // Draws each piece as dressing and also registers it with the cell's SwingBars,
            // relative to mid, so the two stay matched.
            void Bar(float bx0, float bx1, float y0, float y1, float bz0, float bz1, Material m, string what)
            {
              B(_inside, bx0, bx1, y0, y1, bz0, bz1, m, false, what);
              bars.Bar(new Vector3(bx0, y0, bz0) - mid, new Vector3(bx1, y1, bz1) - mid);
            }

            Bar(x - .03f, x + .03f, low + 1.1f, low + 1.18f, z0, z1, _steelDark, "Bar rail");
            Bar(x - .03f, x + .03f, low + 2.5f, low + 2.58f, z0, z1, _steelDark, "Bar rail");
            // Vertical bars every .28 along the opening, starting .15 in.
            for (float by = z0 + .15f; by < z1; by += .28f)
              Bar(x - .025f, x + .025f, low, high, by - .025f, by + .025f, _steel, "Cell bar");

            // Bunk, bedding, toilet and light are offset from the back wall by s, so both sides
            // mirror.
            B(_inside, back - s * 2.1f, back, low + .45f, low + .55f, z0 + .05f, z0 + .85f, _steel, false, "Bunk");
            B(_inside, back - s * 2f, back - s * .45f, low + .55f, low + .63f, z0 + .08f, z0 + .82f, _linen, false, "Blanket");
            B(_inside, back - s * .42f, back - s * .05f, low + .55f, low + .66f, z0 + .2f, z0 + .7f, _cream, false, "Pillow");
            B(_inside, back - s * .55f, back - s * .05f, low, low + .42f, z1 - .55f, z1 - .12f, _steel, false, "Toilet");
            B(_inside, back - s * .1f, back - s * .02f, low + 2.4f, low + 2.5f, (z0 + z1) * .5f - .35f, (z0 + z1) * .5f + .35f, _tube, false, "Cell light");
          }
        }
      }

      // Five day room tables down the spine, from z -40 every 6.5, each between two benches.
      for (float z = -40f; z < -12f; z += 6.5f)
      {
        Furniture(-1.2f, 1.2f, .76f, z, z + .9f, _steel, "Day room table");
        B(_inside, -1.2f, 1.2f, .4f, .46f, z - .5f, z - .18f, _green, false, "Day room bench");
        B(_inside, -1.2f, 1.2f, .4f, .46f, z + 1.08f, z + 1.4f, _green, false, "Day room bench");
      }
      for (float z = -41f; z < -8f; z += 8f)
      {
        B(_inside, -.09f, .09f, 7.1f, 7.1f + .12f, z - 1.2f, z + 1.2f, _tube, false, "Day room tube");
        // The lights hang at 5.8 under tubes at 7.1, every 8 from z -41.
        SwingLairKit.Point(_inside, new Vector3(0f, 5.8f, z), new Color(1f, .86f, .64f), 1.3f, 12f, "Day room");
      }
    }

    // ── Marks for the missions, song-local ──────────────────────────────────────────────────────

    /// <summary>Just outside the front wall, east of the gate.</summary>
    public static readonly Vector3 Ring = new Vector3(8.6f, 0f, 53.4f);
    /// <summary>Where the prison van stands inside the compound.</summary>
    public static readonly Vector3 VanStand = new Vector3(0f, 0f, 20.9f);
    /// <summary>Where the escort cars hold inside the compound.</summary>
    public static readonly Vector3 EscortStand = new Vector3(0f, 0f, 31.4f);
    /// <summary>Just outside the block's front door.</summary>
    public static readonly Vector3 DoorOut = new Vector3(0f, 0f, 9.2f);
    /// <summary>Just inside the block's front door.</summary>
    public static readonly Vector3 DoorIn = new Vector3(0f, 0f, 4f);
    /// <summary>The van's drop point in front of the block.</summary>
    public static readonly Vector3 VanDoor = new Vector3(0f, 0f, 16.2f);
    /// <summary>Just outside the outer gate.</summary>
    public static readonly Vector3 GateMouth = new Vector3(0f, 0f, 53.5f);

    /// <summary>Four marks inside the cells.</summary>
    public static readonly Vector3[] CellMarks =
    {
      new Vector3(-10.4f, 0f, -11.4f), new Vector3(10.4f, 0f, -14.6f),
      new Vector3(-10.2f, 0f, -21f), new Vector3(10.6f, 0f, -27.4f),
    };

    // ── Upkeep ──────────────────────────────────────────────────────────────────────────────────

    void Update()
    {
      float dt = Time.deltaTime;
      // Skipped once both gates sit at their targets, so idle frames do no gate work.
      if (_outer != _outerTo || _inner != _innerTo)
      {
        // A step of dt/2.4 makes a full open or close take 2.4 s, for both gates.
        _outer = Mathf.MoveTowards(_outer, _outerTo, dt / 2.4f);    // both gates slide at the same rate
        _inner = Mathf.MoveTowards(_inner, _innerTo, dt / 2.4f);
        // Open slides the gate 8.2 sideways, clear of its 4-wide opening. Off shut, it also steps
        // out of line: the outer gate to WallZ1 + .42, its .07 half depth clear of the wall face
        // at .25; the inner gate to PortZ + .3, clear of the fence at .1.
        if (_outerGate != null) _outerGate.localPosition = new Vector3(_outer * 8.2f, 0, WallZ1 + (_outer > 0 ? .42f : 0));
        if (_innerGate != null) _innerGate.localPosition = new Vector3(_inner * 8.2f, 0, PortZ + (_inner > 0 ? .3f : 0));
      }

      // Checked every .4 s of unscaled time, so the culling still runs when time is scaled to
      // zero.
      if (Time.unscaledTime < _lookAt) return;
      _lookAt = Time.unscaledTime + .4f;
      Camera cam = Camera.main;
      if (cam == null || _inside == null) return;
      // The dressing root carries the interior lights too, so beyond ShowAt they go off with the
      // props, while the walls under _root stay.
      bool near = (cam.transform.position - _o).sqrMagnitude < ShowAt * ShowAt;
      // Only changes the active state when it differs.
      if (_inside.gameObject.activeSelf != near) _inside.gameObject.SetActive(near);
    }
  }
}
