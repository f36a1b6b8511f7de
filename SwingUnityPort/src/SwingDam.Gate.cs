/*
 * Builds the dam's entrance gate under one "Gate" group: a painted forecourt and stop line, a
 * glazed security booth with its light and indoor zone, a striped barrier arm, a spike strip, a
 * sliding mesh gate leaf on its track, and a concrete portal with signs, lamps and cameras. Every
 * piece is placed relative to the lane centre sx, GateLine and ground height G. Gate also stores
 * the transforms and points that other code reads later: _barrier, _gateLeaf with its shut and
 * open positions, _gateLocal, the booth window, the vehicle stop point and a point beyond the
 * gate. StopSign, Lamp, Cctv and CctvPole place repeated fixtures; Gate calls the first three.
 */
using UnityEngine;
using Unity.Services.Leaderboards;
using UnityEngine.SceneManagement;
using System.Linq;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    public sealed partial class SwingDam : MonoBehaviour
    {
	static void Gate()
	{
		var dm = Group("Gate", _out);

		// Lane centre on x; every forecourt, booth, barrier and gate coordinate below is an offset
		// from it.
		float sx = -10.34f;

		// Forecourt.
		Deco(dm, "Forecourt asphalt", _asphalt,
			new Vector3(sx - GateHalf - ShaftT, G, GateLine - 0.3f), new Vector3(sx + GateHalf + ShaftT, G + 0.012f, _vMax));

		// Stop line with a painted "STOP" on the approach side.
		float setBack = GateLine + 2.6f;
		Deco(dm, "Stop line", _paintWhite,
			new Vector3(sx - GateHalf, G + 0.012f, setBack - 0.15f), new Vector3(sx + GateHalf, G + 0.02f, setBack + 0.15f));
		// The road lettering is laid flat by the 90° pitch and turned 180° on yaw, at a size of
		// 1.4.
		TextTurned(dm, "STOP", new Vector3(sx, G + 0.022f, setBack + 2.2f),
			Quaternion.Euler(90, 180, 0) * Quaternion.identity, 0.8f + 0.6f, new Color(0.94f, 0.94f, 0.9f));

		StopSign(dm, new Vector3(sx - GateHalf - 1.2f, G, setBack + 0.6f));

		// Gate anchor kept at lane centre on GateLine at ground height.
		_gateLocal = new Vector3(sx, G, GateLine);

		// Booth: a glazed guard house on one side of the forecourt.
		float bx = sx + GateHalf + ShaftT, bz = GateLine + 0.8f, bzE = bz + 4.0f;
		// The booth is 2.8 m wide from bx and 4 m deep from bz to bzE, with 0.2 m walls and a 2.9
		// m ceiling.
		float bH = 2.9f;
		// Front wall below sill height; its upper part up to bH is added further down.
		Wall(dm, "Booth wall", _concWall, new Vector3(bx, G, bz), new Vector3(bx + 2.8f, G + 0.95f, bz + 0.2f));
		Wall(dm, "Booth wall", _concWall, new Vector3(bx, G, bz), new Vector3(bx + 0.2f, G + 0.95f, bzE));
		// Header over the side wall from 2.35 m; the low wall below stops at 0.95 m, leaving the
		// window opening between them.
		Wall(dm, "Booth wall", _concWall, new Vector3(bx, G + 2.35f, bz), new Vector3(bx + 0.2f, G + bH, bzE));
		// Window and posts in the side wall, between sill and header.
		Box(dm, "Booth window post", _steelDark, new Vector3(bx + 0.1f, G + 1.65f, bz + 0.15f),
			new Vector3(0.18f, 0.8f + 0.6f, 0.3f), default, true);
		Box(dm, "Booth window post", _steelDark, new Vector3(bx + 0.1f, G + 1.65f, bzE - 0.15f),
			new Vector3(0.18f, 0.8f + 0.6f, 0.3f), default, true);
		// Window height 1.4 centred at 1.65 spans 0.95 to 2.35, exactly the opening between sill
		// and header, and its length is the 4 m depth minus 0.3 at each end (3.4 m), which leaves
		// room for the two posts.
		var window = Box(dm, "Booth window~nomerge", _glassBooth, new Vector3(bx + 0.1f, G + 1.65f, (bz + bzE) * 0.5f),
						 new Vector3(0.04f, 0.8f + 0.6f, bzE - bz - 0.3f - 0.3f), default, true, false);
		// The window keeps its own object (the ~nomerge suffix) because it carries the glass
		// component.
		window.gameObject.AddComponent<SwingApartmentGlass>().ConfigureFixed(false, false, false);
		GlassCentre(_glassBooth, W((bx + bx + 2.8f) * 0.5f, BayTop, (bz + bzE) * 0.5f));
		Box(dm, "Booth hatch tray", _galv, new Vector3(bx - 0.12f, G + 1.0f, (bz + bzE) * 0.5f),
			new Vector3(0.36f, 0.04f, 0.7f), default, false);
		Wall(dm, "Booth wall", _concWall, new Vector3(bx + 2.8f - 0.2f, G, bz), new Vector3(bx + 2.8f, G + bH, bzE));
		// Back wall split into two pieces so that the gap from bx + 0.9 to bx + ShaftIn is left as
		// the door opening.
		Wall(dm, "Booth wall", _concWall, new Vector3(bx, G, bzE - 0.2f), new Vector3(bx + 0.9f, G + bH, bzE));
		Wall(dm, "Booth wall", _concWall, new Vector3(bx + ShaftIn, G, bzE - 0.2f), new Vector3(bx + 2.8f, G + bH, bzE));
		// The door sits 0.02 m inside that opening, 0.96 m wide and 2.08 m tall, and the lintel
		// below fills the wall above it from 2.1 m.
		SwingDoor(dm, "Booth door", new Vector3(bx + 0.9f + 0.02f, G, bzE - 0.1f), Vector3.right, Vector3.back, 0.96f, 2.08f, _door, false, 0.2f);
		Deco(dm, "Booth lintel", _concWall, new Vector3(bx + 0.9f, G + 2.1f, bzE - 0.2f),
			new Vector3(bx + ShaftIn, G + bH, bzE));
		Wall(dm, "Booth wall", _concWall, new Vector3(bx, G + 0.95f, bz), new Vector3(bx + 2.8f, G + bH, bz + 0.2f));

		// Roof overhanging the walls.
		Box(dm, "Booth roof", _concDark, new Vector3((bx + bx + 2.8f) * 0.5f, G + bH + 0.15f, (bz + bzE) * 0.5f),
			new Vector3(2.8f + 0.2f + 0.2f + 0.2f, 0.3f, bzE - bz + 0.6f), default, true);
		// The roof is 3.4 m wide and 4.6 m deep, so it overhangs each wall by 0.3 m; FileWall
		// reaches from 0 up to the roof top and Block uses the booth's footprint.
		FileWall(new Vector3(bx, 0, bz), new Vector3(bx + 2.8f, G + bH + 0.3f, bzE));
		Block(bx, bz, bx + 2.8f, bzE);

		// Interior, desk along the wall with a monitor and phone.
		Box(dm, "Booth desk", _desk, new Vector3(bx + 0.55f, G + 0.85f, (bz + bzE) * 0.5f),
			new Vector3(0.7f, 0.06f, 2.4f), default, false);
		Box(dm, "Booth monitor", _monitor, new Vector3(bx + 0.7f, G + 1.12f, bz + 1.2f), new Vector3(0.05f, 0.32f, 0.45f), new Vector3(0, 0, 0), false);
		Box(dm, "Booth phone", _blackPaint, new Vector3(bx + 0.6f, G + 0.92f, bzE - 1), new Vector3(0.2f, 0.08f, 0.25f), default, false);
		// Ceiling tube and its light.
		Box(dm, "Booth lamp", _tube, new Vector3((bx + bx + 2.8f) * 0.5f, G + bH - 0.06f, (bz + bzE) * 0.5f), new Vector3(0.18f, 0.05f, 1.2f), default, false);
		Fitting("booth", new Vector3((bx + bx + 2.8f) * 0.5f, G + bH - 0.3f, (bz + bzE) * 0.5f), 6.0f, 0.9f, new Color(0.92f, 0.96f, 1.0f));
		// Indoor zone covering the booth's interior.
		AddZone("booth", new Vector3(bx + 0.2f, G - 0.2f, bz + 0.2f), new Vector3(bx + 2.8f - 0.2f, G + bH, bzE - 0.2f));
		Text(dm, "SECURITY", new Vector3(bx - 0.02f, G + bH - 0.2f, (bz + bzE) * 0.5f), Vector3.left, 0.24f, Color.white);
		Box(dm, "Booth sign band", _signBlue, new Vector3(bx - 0.01f, G + bH - 0.2f, (bz + bzE) * 0.5f),
			new Vector3(0.02f, 0.36f, 2.4f), default, false);
		// BoothWindowYaw goes with this point and uses YawL(-1, 0).
		BoothWindow = W(bx + 0.85f, G, (bz + bzE) * 0.5f);
		BoothWindowYaw = YawL(-1, 0);
		// Bollards, keeps cars out of the booth itself.
		for (int i = 0; i < 2; i++)
			Box(dm, "Bollard", _steelYellow, new Vector3(bx - 0.35f, G + 0.55f, bz + ShaftT + i * (bzE - bz - 0.8f)), new Vector3(0.24f, 1.1f, 0.24f), default, true);

		// Barrier arm, a striped kinematic bar pivoting from its post.
		float armZ = GateLine + 1.4f;
		// Post and motor sit just outside the lane edge at sx + GateHalf, on the arm's z line.
		Box(dm, "Barrier post", _steelDark, new Vector3(sx + GateHalf + 0.15f, G + 0.55f, armZ), new Vector3(0.5f, 1.1f, 0.5f), default, true);
		Box(dm, "Barrier motor", _steelYellow, new Vector3(sx + GateHalf + 0.15f, G + 1.2f, armZ), new Vector3(0.6f, 0.3f, 0.6f), default, false);
		// The arm is an empty pivot transform with its own ~nomerge object; the stripes are its
		// children, so turning it swings the whole bar.
		_barrier = new GameObject("Barrier arm~nomerge").transform;
		_barrier.SetParent(dm, false);
		_barrier.localPosition = new Vector3(sx + GateHalf - 0.05f, G + 1.08f, armZ);
		const float armL = 8.7f;
		const int armN = 8;
		for (int i = 0; i < armN; i++)
		{
			// Stripes run toward negative x from the pivot: each is 8.7 / 8 = 1.0875 m long,
			// centred at -(i + 0.5) × 1.0875, so stripe 0 is at -0.54 and stripe 7 at -8.16. Even
			// i gives red and odd gives white.
			Box(_barrier, "Barrier arm stripe", (i & 1) == 0 ? _signRed : _signWhite,
				new Vector3(-(i + 0.5f) * armL / armN, 0, 0), new Vector3(armL / armN, 0.12f, 0.1f), default, true, false);
		}
		// The counterweight sits 0.45 m on the opposite side of the pivot from the arm.
		Box(_barrier, "Barrier counterweight", _steelDark, new Vector3(0.45f, 0, 0), new Vector3(0.5f, SchBaitLen, 0.2f), default, false);
		// Kinematic with gravity off, so physics never moves the arm; only code that sets its
		// transform does.
		var armRb = _barrier.gameObject.AddComponent<Rigidbody>();
		armRb.isKinematic = true;
		armRb.useGravity = false;

		// Spike strip across the lane between the gate and the booth.
		const float SpineZ = 44.75f;
		for (int i = 0; i < 14; i++)
		{
			// Fourteen segments spread evenly from 0.3 m inside one lane edge to 0.3 m inside the
			// other: i = 0 gives sx - GateHalf + 0.3, and i = 13 gives sx + GateHalf - 0.3.
			// Segment colours alternate with i.
			float x = sx - GateHalf + 0.3f + i * (2 * GateHalf - 0.6f) / 13;
			Box(dm, "Spike strip", (i & 1) == 0 ? _paintYellow : _blackPaint,
				new Vector3(x, G + 0.03f, SpineZ), new Vector3(0.6f, 0.05f, 0.42f), default, false);
			Box(dm, "Spike", _galv, new Vector3(x, G + 0.09f, SpineZ - 0.1f), new Vector3(0.05f, 0.08f, 0.05f), new Vector3(0, PierU, 0), false);
			Box(dm, "Spike", _galv, new Vector3(x, G + 0.09f, SpineZ + 0.1f), new Vector3(0.05f, 0.08f, 0.05f), new Vector3(0, PierU, 0), false);
		}

		// Gate leaf, mesh panel in a frame, sliding along a track.
		const float tw = 9f;
		const float tr = tw * 0.5f;
		const float th = 3.4f;
		const float gateLeafY = G;
		const float leafZ = GateLine - 0.42f;
		_gateLeaf = new GameObject("Gate leaf~nomerge").transform;
		_gateLeaf.SetParent(dm, false);
		// Shut, the leaf is centred on the lane; open, it is moved 9 m (its full width tw) along
		// +x, clear of the lane.
		_leafShut = new Vector3(sx, gateLeafY, leafZ);
		_leafOpen = new Vector3(sx + tw, gateLeafY, leafZ);
		_gateLeaf.localPosition = _leafShut;
		{
			// Placed with a y from the half-height, then moved to y = 0.15 by the assignment, so
			// this becomes the bottom rail.
			Box(_gateLeaf, "Gate frame", _steelDark, new Vector3(0, th * 0.5f + 0.1f, 0), new Vector3(tr * 2, 0.12f, 0.12f), default, false, true)
				.localPosition = new Vector3(0, 0.15f, 0);
			Box(_gateLeaf, "Gate frame", _steelDark, new Vector3(0, th, 0), new Vector3(tr * 2, 0.12f, 0.12f), default, false, true);
			// Mid rail plus evenly spaced uprights.
			Box(_gateLeaf, "Gate frame", _steelDark, new Vector3(0, th * 0.55f, 0), new Vector3(tr * 2, 0.08f, 0.08f), default, false, true);
			int vp = 6;
			// With vp = 6 the loop runs 7 times, making uprights every 1.5 m from -4.5 to 4.5, so
			// both ends of the frame are covered.
			for (int i = 0; i <= vp; i++)
				Box(_gateLeaf, "Gate upright", _steelDark, new Vector3(-tr + i * (tr * 2) / vp, th * 0.5f + 0.08f, 0), new Vector3(0.1f, th - 0.1f, 0.1f), default, false, true);
			var gateM = new MeshB();
			// The same quad is added twice with opposite normals so the mesh panel is drawn from
			// both sides.
			gateM.Quad(new Vector3(-tr, 0.2f, 0), new Vector3(tr, 0.2f, 0), new Vector3(tr, th, 0), new Vector3(-tr, th, 0), Vector3.forward);
			gateM.Quad(new Vector3(-tr, 0.2f, 0), new Vector3(tr, 0.2f, 0), new Vector3(tr, th, 0), new Vector3(-tr, th, 0), Vector3.back);
			MeshPiece(_gateLeaf, "Gate mesh", _chain, gateM.Build("DamGateMesh"), false, false);
			// Razor wire along the top.
			var razor = new MeshB();
			SwingDam.Concertina(razor, new Vector3(-tr, th + 0.05f, 0), new Vector3(tr, th + 0.05f, 0), 0.5f, 0.32f);
			MeshPiece(_gateLeaf, "Gate wire", _wire, razor.Build("DamGateWire"), false, false);
			// Wheel sets at the bottom, where the leaf meets its track.
			Box(_gateLeaf, "Gate wheel", _rubber, new Vector3(-tw * 0.35f, 0.05f + 0.07f, 0), new Vector3(0.12f, 0.24f, 0.24f), default, false);
			Box(_gateLeaf, "Gate wheel", _rubber, new Vector3(tw * 0.35f, 0.05f + 0.07f, 0), new Vector3(0.12f, 0.24f, 0.24f), default, false);
		}
		// Collider sized to the leaf's full span.
		var gateCol = _gateLeaf.gameObject.AddComponent<BoxCollider>();
		// The collider spans the full 9 m width and 3.4 m height, centred at 1.8 m up the leaf.
		gateCol.center = new Vector3(0, th * 0.5f + 0.1f, 0);
		gateCol.size = new Vector3(tw, th, 0.2f);
		// Kinematic like the barrier, so the leaf moves only when its transform is set.
		var gateGate = _gateLeaf.gameObject.AddComponent<Rigidbody>();
		gateGate.isKinematic = true;
		gateGate.useGravity = false;
		// Track the leaf rolls along.
		Deco(dm, "Gate track", _steelDark, new Vector3(sx - tr - 0.2f, G, leafZ - 0.08f),
			new Vector3(sx + tw * 1.5f + ShaftT, G + 0.05f, leafZ + 0.08f));
		// The track runs from just past the shut leaf's left end to sx + 1.5 × tw, the open leaf's
		// right end (sx + 4.5 + 9), so it lies under the leaf in both positions; the end stop
		// stands 0.5 m beyond that.
		Box(dm, "Gate guide", _steelYellow, new Vector3(sx + GateHalf + 0.2f, G + 1.9f, leafZ - 0.3f),
			new Vector3(0.2f, 3.8f, 0.2f), default, true);
		// End stop where the leaf sits rolled open.
		Box(dm, "Gate stop", _steelYellow, new Vector3(sx + tw * 1.5f + 0.5f, G + 0.6f, leafZ),
			new Vector3(0.3f, 1.2f, 0.3f), default, true);
		// Called only after _gateLeaf, _leafShut and _leafOpen have been assigned above.
		GateOpen(false, true);

		// Portal frame, two legs straddling the forecourt with a beam
		// overhead.
		float legT = GateHalf + 4 * ShaftT;
		// legT is measured from sx, so the two pylons stand symmetrically outside the lane, each
		// FinSink wide on either side of its centre line.
		foreach (float side in new[] { -1f, 1 })
		{
			Wall(dm, "Gate pylon", _concWall, new Vector3(sx + side * legT - FinSink, 0, GateLine - FinSink), new Vector3(sx + side * legT + FinSink, G + 8.4f, GateLine + FinSink));
		}
		Box(dm, "Gate beam", _concWall, new Vector3(sx, G + 7.25f, GateLine), new Vector3(legT * 2 + FinSink * 2, 2.3f, 1f), default, true);
		Box(dm, "Gate name board", _signBlack, new Vector3(sx, G + 7.25f, GateLine + 0.52f), new Vector3(legT * 2 + 0.6f, ShaftIn, 0.04f), default, false);
		Text(dm, "HARBOR DAM", new Vector3(sx, G + 7.6f, GateLine + 0.56f), Vector3.forward, 0.82f, Color.white);
		Text(dm, "CITY WATER & POWER", new Vector3(sx, G + 6.72f, GateLine + 0.56f), Vector3.forward, 0.34f, SignYellow);
		// Board on the other face of the beam.
		Box(dm, "Gate name board", _signBlack, new Vector3(sx, G + 7.25f, GateLine - 0.52f), new Vector3(legT * 2 + 0.6f, ShaftIn, 0.04f), default, false);
		Text(dm, "HARBOR DAM", new Vector3(sx, G + 7.5f, GateLine - 0.56f), Vector3.back, 0.6f, Color.white);
		Text(dm, "SPEED LIMIT 5 MPH · ALL VISITORS REPORT TO SECURITY", new Vector3(sx, G + 6.75f, GateLine - 0.56f), Vector3.back, 0.2f, SignYellow);
		// Two lamp boxes under the beam, linked to the outdoor lights
		// shining either side of the gate.
		var ls0 = Lamp(dm, new Vector3(sx - 2.5f, G + 6f, GateLine + 0.55f), Vector3.forward);
		var ls1 = Lamp(dm, new Vector3(sx + 2.5f, G + 6f, GateLine + 0.55f), Vector3.forward);
		// lampBase is read before the two OutdoorLamp calls, so the loop links both glass
		// renderers to entries lampBase and lampBase + 1; this assumes each OutdoorLamp call adds
		// exactly one entry to _outdoorLamps.
		int lampBase = _outdoorLamps.Count;
		OutdoorLamp(new Vector3(sx, G + 6f, GateLine + 1.2f), new Vector3(0, -1, 0.6f), ST1, 1.6f);
		OutdoorLamp(new Vector3(sx, G + 6f, GateLine - 1.2f), new Vector3(0, -1, -0.6f), ST1, YColRank);
		for (int s = 0; s < 2; s++)
		{
			LinkLamp(ls0, lampBase + s);
			LinkLamp(ls1, lampBase + s);
		}
		// CCTV, hung beneath the tops of the pylons, one looking each way.
		Cctv(dm, new Vector3(sx - legT, G + 8.75f, GateLine + 0.3f), new Vector3(0.3f, -0.4f, 1), Vector3.down);
		Cctv(dm, new Vector3(sx + legT, G + 8.75f, GateLine - 0.3f), new Vector3(-0.3f, -0.4f, -1), Vector3.down);

		// Where a vehicle stops in front of the gate.
		GateStop = W(sx + 0.9f, G, setBack - 0.05f + 2.7218933f);
		// GateStop and OutsideGate both use YawL(0, -1), so a vehicle at either point has the same
		// heading.
		GateStopYaw = YawL(0, -1);
		// Point beyond the gate.
		OutsideGate = W(sx + 1f + 0.5f, G, 60f);
		OutsideGateYaw = YawL(0, -1);
	}
	/// <summary>
	/// Places a two-post stop sign at foot: a red STOP board at 2.45 m and a white search notice
	/// below it, with text 0.03 m in front of the boards on the +z face. Block is then given a 2 m
	/// by 0.6 m footprint around the foot.
	/// </summary>
	static void StopSign(Transform g, Vector3 foot)
	{
		var fwd = Vector3.forward;
		for (int s = -1; s <= 1; s += 2)
			Box(g, "Stop sign post", _steelDark, foot + new Vector3(s * LightBeamEnd, 0.45f + 1, -0.08f), new Vector3(0.08f, 2.9f, 0.08f), default, true);
		Box(g, "Stop board", _signRed, foot + new Vector3(0, 2.45f, 0), new Vector3(ShaftIn, 0.45f + 0.35f, 0.04f), default, false);
		Text(g, "STOP", foot + new Vector3(0, 2.45f, 0.03f), fwd, 0.5f, Color.white);
		Box(g, "Search board", _signWhite, foot + new Vector3(0, 1.62f, 0), new Vector3(ShaftIn, 0.45f + 0.27f, 0.04f), default, false);
		Text(g, "ALL VEHICLES", foot + new Vector3(0, 1.78f, 0.03f), fwd, 0.19f, SignRed);
		Text(g, "SUBJECT TO SEARCH", foot + new Vector3(0, 1.48f, 0.03f), fwd, 0.19f, SignRed);
		Block(foot.x - 1, foot.z - 0.3f, foot.x + 1, foot.z + 0.3f);
	}
	/// <summary>
	/// Places a housing and a thin glass plate just below it, nudged 0.02 m along facing, and
	/// returns the glass renderer so the caller can pass it to LinkLamp.
	/// </summary>
	static Renderer Lamp(Transform g, Vector3 at, Vector3 facing)
	{
		Box(g, "Lamp housing", _steelDark, at, new Vector3(0.45f, 0.18f, 0.3f), default, false);
		return Box(g, "Lamp glass", _lampHead, at + Vector3.down * 0.1f + facing * 0.02f, new Vector3(0.38f, 0.03f, 0.24f), default, false).GetComponent<Renderer>();
	}
	/// Camera body with a hood, lens and LED, on an arm to its mount.
	static void Cctv(Transform g, Vector3 at, Vector3 look) { Cctv(g, at, look, Vector3.up); }
	/// <summary>
	/// Builds a camera as its own child transform aimed along look, then adds an arm and mount
	/// plate in the parent's space. A mount shorter than 0.01 falls back to straight up. An
	/// up-facing mount comes from the three-argument overload.
	/// </summary>
	static void Cctv(Transform g, Vector3 at, Vector3 look, Vector3 mount)
	{
		look = look.normalized;
		mount = mount.sqrMagnitude > 0.0001f ? mount.normalized : Vector3.up;
		var cam = new GameObject("CCTV").transform;
		cam.SetParent(g, false);
		cam.localPosition = at;
		cam.localRotation = Quaternion.LookRotation(look, Vector3.up);
		Box(cam, "CCTV body", _signWhite, new Vector3(0, 0, 0.15f), new Vector3(0.18f, 0.16f, 0.42f), default, false);
		Box(cam, "CCTV hood", _signWhite, new Vector3(0, 0.1f, 0.2f), new Vector3(0.24f, 0.03f, 0.5f), default, false);
		Box(cam, "CCTV lens", _screenDark, new Vector3(0, 0, 0.37f), new Vector3(0.1f, 0.1f, 0.02f), default, false);
		Box(cam, "CCTV led", _redOn, new Vector3(0.06f, -0.06f, 0.37f), new Vector3(0.02f, 0.02f, 0.01f), default, false);
		// The arm runs from 0.05 m behind the camera to 0.3 m along the mount direction, and the
		// mount plate is placed there.
		var arm = at + mount * 0.3f;
		Bar(g, "CCTV arm", _steelDark, at - look * 0.05f, arm, 0.05f, false);
		// A nearly vertical mount (|y| > 0.9) is crossed with forward instead of up, so that the
		// cross product is never close to zero. For mount = down this gives fwd = (-1, 0, 0) and
		// right = (0, 0, -1), so the plate comes out 0.16 × 0.03 × 0.16.
		var fwd = Vector3.Cross(mount, Mathf.Abs(mount.y) > 0.9f ? Vector3.forward : Vector3.up).normalized;
		var right = Vector3.Cross(mount, fwd).normalized;
		Box(g, "CCTV mount", _steelDark, arm, Abs(right) * 0.16f + Abs(fwd) * 0.16f + Abs(mount) * 0.03f, default, false);
	}
	/// <summary>
	/// The pole is 5.2 m tall and centred at 2.6, so it spans the ground to 5.2 m. The camera sits
	/// at 5.25, just above the top, on the default upward mount.
	/// </summary>
	static void CctvPole(Transform g, Vector3 foot, Vector3 look)
	{
		Box(g, "CCTV pole", _galv, foot + Vector3.up * 2.6f, new Vector3(0.14f, 5.2f, 0.14f), default, true);
		Cctv(g, foot + Vector3.up * 5.25f, look);
		Box(g, "CCTV box", _galv, foot + Vector3.up * YColRank + new Vector3(0, 0, 0.1f), new Vector3(0.3f, ShaftT, 0.16f), default, false);
	}
	}
}
