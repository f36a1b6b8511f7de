using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
public sealed partial class SwingJewelryStore : MonoBehaviour
{
	// World units per metre of the store.
	const float U = 6.76f;

	// ===== Building (metres from the front-wall midpoint) =====
	const float W = 9f;		// width, x
	const float D = 17f;		// depth, z
	const float H = 7.9f;
	const float WallT = 0.3f;	// wall thickness
	const float HW = W * 0.5f;
	const float InX = HW - WallT;	// inner sides of the side walls
	const float Base = -0.06f;	// street wall's base
	const float FloorLift = 0.05f;	// floor plane above the pave

	// ===== The shop room — the main floor (metres from its own base) =====
	const float Setback = 1.6f;
	const float SillY = 0.55f;
	const float HeadY = 2.75f;	// bay sill and head
	const float WinX = 4.05f;		// outside face of each bay
	const float DoorHalf = 0.7f;
	const float DoorH = 2.45f;	// the doorway
	const float JambW = 0.1f;

	// Ceiling of the shop room alone, under the second-floor deck.
	const float ShopCeil = 3.6f;

	// ===== The second floor =====
	const float UpDeck0 = 3.75f;	// first floor's ceiling
	const float UpY = 4.05f;
	const float UpCeil = 6.9f;
	const float DeckY = 7.2f;
	const float DeckTop = 7.45f;	// flat deck's top

	// Second-floor planes (metres, same building frame)
	const float PartZ = 10.4f;	// party wall face
	const float PartT = 0.16f;
	const float BackZ0 = PartZ + PartT;
	const float BackZ1 = D - WallT;

	// Cross-wall with the window hole
	const float UpWallZ = 5f;
	const float UpWallT = 0.16f;
	const float UpSill = 5f;	// the hole's sill, head and half-width
	const float UpHead = 6.45f;
	const float LineOverSill = 1.15f;	// where the line meets the ledge
	const float PerchAside = 0.32f;	// the perch sits just clear of the glass

	// Ledge escape (windows on the front)
	const float EscX0 = -3.3f, EscX1 = -1.5f;	// window 1's jambs
	const float RightX0 = 1.5f, RightX1 = 3.3f;	// window 2's jambs

	// Back doorway
	const float GrilleX0 = -3.6f, GrilleX1 = -2.4f;	// 1.2 m wide
	const float GrilleH = 2.2f;
	const float RoomDoorX0 = -0.5f, RoomDoorX1 = 0.5f;	// 1.0 m wide
	const float RoomDoorH = 2.1f;
	const float CageX1 = -1.6f;
	const float RoomX0 = -1.4f, RoomX1 = 1.4f;
	const float GalleryX0 = 1.6f;

	// Workshop door
	const float WsDoorX0 = 2.2f, WsDoorX1 = 3.4f;
	const float WsDoorH = 2.2f;

	// Back office's own door
	const float BackDoorX0 = 1.7f, BackDoorX1 = 2.9f;
	const float BackDoorH = 2.2f;

	// The stock room's own door
	const float StockDoorX0 = 0.2f, StockDoorX1 = 1.4f;
	const float StairX0 = 3f;
	const float LandZ0 = 5.3f, LandZ1 = 6.1f;
	const float LandY = 1.5f;
	const float FlightZ1 = 9.5f;

	// Safe
	const float SafeX0 = 2.45f, SafeX1 = 3.65f, SafeZ0 = 3.7f, SafeZ1 = 5.3f;
	const float SafeH = 1.5f;

	// The hole in the workshop floor over the sales room
	const float HoleX0 = -3.6f, HoleX1 = 1.2f, HoleZ0 = 12.2f, HoleZ1 = 15.6f;

	// Placement: least distance from the other set pieces, the street run
	// checked past the store, and clearances around it
	const float MinApart = 250f;
	const float AwayRun = 90f;
	const float SideClear = 0.7f;
	const float RearClear = 1.8f;

	static SwingJewelryStore _it;
	static Transform _root;
	static Vector3 _o;		// building base, world
	static Rect _lot;		// paved plot, local metres
	static float _pave;	// pavement height at the build spot
	static int _seed;

	// The front wall
	static SwingBreakable _front;

	// True while the grid is out for the dark beat; the lit colours are kept
	// to restore the glow and strip materials.
	static bool _gridDark;
	static Color _glowLit, _stripLit;

	// Radius within which the store's lamps count as near.
	const float NearLit = 12f;
	float _nearAt;

	static Transform _wayToHim;
	static Font _font;
	static Material _textMat;
	static bool _textHooked;

	// ===== Materials =====
	static Material _brick, _plaster, _ceiling, _floorShop, _floorBack, _floorUp, _roof, _coping,
		_granite, _green, _brass, _steel, _darkSteel, _shutter, _canvasG, _canvasC, _walnut,
		_walnutTop, _maple, _pine, _kraft, _kraft2, _tape, _velvet, _velvetNavy, _rugBorder,
		_curtain, _coat, _timber, _board, _insulation, _debris, _dust, _safe, _soot, _charcoal,
		_paper, _cream, _black, _card, _red, _gold, _silver, _diamond, _glow, _strip, _screen,
		_exit, _leather, _rearDoor, _cable, _copper, _clockGreen, _glass, _glassFallback,
		_caseGlass, _shard, _emergBox, _emergLamp, _glowTape;

	// ===== What the scene uses =====
	public static bool Ready => _it != null;
	public static Vector3 Door { get; private set; }
	public static Vector3 Entrance { get; private set; }
	public static float FrontYaw { get; private set; }			// the street wall's outward face
	public static Vector3 CounterSpot { get; private set; }
	public static Vector3 CustomerSpot { get; private set; }
	public static Vector3 BackSpot { get; private set; }
	public static float ClerkYaw { get; private set; }
	public static float CustomerYaw { get; private set; }
	public static float FourYaw { get; private set; }

	public static Transform Beam { get; private set; }

	// All the rubble that settled on the first floor
	public static IReadOnlyList<Transform> Rubble => _rubble;

	public static Vector3 SafeSpot { get; private set; }

	public static Vector3 BackDoor { get; private set; }
	public static Vector3 BackDoorInside { get; private set; }
	public static Vector3 Kerb { get; private set; }
	public static float KerbYaw { get; private set; }
	public static Vector3 StreetAway { get; private set; }

	public static IReadOnlyList<Vector3> FireSeeds => _seeds;

	public static IReadOnlyList<Vector3> Path => _path;

	public static IReadOnlyList<Vector3> WindowWait => _windowWait;

	public static IReadOnlyList<Vector3> ClerkWay => _clerkWay;
	public static IReadOnlyList<Vector3> CustomerWay => _customerWay;

	public static IReadOnlyList<Vector3> FourWay => _fourWay;

	public static Vector3 Sill { get; private set; }
	public static Vector3 WindowPerch { get; private set; }

	// The upstairs window and the line beneath it
	public static Vector3 LineTop { get; private set; }		// where the line is fixed
	public static Vector3 LineGrab { get; private set; }
	public static Vector3 LineBottom { get; private set; }
	public static SwingZipLine Line { get; private set; }

	public static Vector3 ClimbAt { get; private set; }
	public static Vector3 DropAt { get; private set; }
	public static Vector3 WorkshopDoorway { get; private set; }

	public static Transform StockDoor { get; private set; }
	public static Vector3 StockDoorway { get; private set; }
	public static Vector3 StairsTop { get; private set; }

	public static Transform Padlock { get; private set; }

	public static Transform Grille { get; private set; }

	public static Transform Barricade { get; private set; }
	public static Vector3 BarricadeAt { get; private set; }

	public static Transform RoomDoor { get; private set; }
	public static Transform WorkshopDoor { get; private set; }

	public static Transform CrashBeam { get; private set; }
	public static Pose CrashBeamDown { get; private set; }	// its resting pose on the floor
	public static Transform CrashRubble { get; private set; }
	public static Transform BackDoorLeaf { get; private set; }

	public static SwingRope Cable { get; private set; }

	/// <summary>True inside the building's own airspace.</summary>
	public static bool Holds(Vector3 p)
	{
		if (_it == null) { return false; }
		Vector3 l = _inv * (p - _o);
		return Mathf.Abs(l.x) < InX && l.z > WallT && l.z < BackZ1 && l.y > -1f
			&& l.y < DeckY;
	}

	/// <summary>True inside one of the way's boxes.</summary>
	public static bool OnPath(Vector3 p)
	{
		if (_it == null) { return false; }
		Vector3 l = _inv * (p - _o);
		// WayBoxes holds six floats per box: min x, y, z, then max x, y, z. A trailing partial
		// group is ignored.
		for (int i = 0; i + 5 < WayBoxes.Length; i += 6)
		{
			if (l.x > WayBoxes[i] && l.y > WayBoxes[i + 1] && l.z > WayBoxes[i + 2]
				&& l.x < WayBoxes[i + 3] && l.y < WayBoxes[i + 4]
				&& l.z < WayBoxes[i + 5]) { return true; }
		}
		return false;
	}

	/// <summary>Metres from p to the nearest bit of the way.</summary>
	public static float WayDistance(Vector3 p)
	{
		// When no store exists, this returns 99 as "far from everything". The same sentinel is the
		// starting best inside the loop.
		if (_it == null) { return 99f; }
		Vector3 l = _inv * (p - _o);
		float best = 99f;
		for (int i = 0; i + 5 < WayBoxes.Length; i += 6)
		{
			Vector3 c = new Vector3(Mathf.Clamp(l.x, WayBoxes[i], WayBoxes[i + 3]),
				Mathf.Clamp(l.y, WayBoxes[i + 1], WayBoxes[i + 4]),
				Mathf.Clamp(l.z, WayBoxes[i + 2], WayBoxes[i + 5]));
			best = Mathf.Min(best, (c - l).magnitude);
		}
		return best;
	}

	/// <summary>
	/// Pushes p off the way by at least clear, in up to four steps; `true` once
	/// p is clear of the way and still inside the building.
	/// </summary>
	public static bool OffTheWay(ref Vector3 p, float clear)
	{
		if (_it == null) { return true; }
		for (int cut = 0; cut < 4; cut++)
		{
			Vector3 l = _inv * (p - _o);
			float best = 99f;
			int on = -1;
			Vector3 nearest = default;
			for (int i = 0; i + 5 < WayBoxes.Length; i += 6)
			{
				Vector3 c = new Vector3(Mathf.Clamp(l.x, WayBoxes[i], WayBoxes[i + 3]),
					Mathf.Clamp(l.y, WayBoxes[i + 1], WayBoxes[i + 4]),
					Mathf.Clamp(l.z, WayBoxes[i + 2], WayBoxes[i + 5]));
				float d = (c - l).magnitude;
				if (d < best) { best = d; on = i; nearest = c; }
			}
			// The push stops once the nearest box is at least clear away. The result is then only
			// whether p is still inside the building.
			if (on < 0 || best >= clear) { return !Out(p, 0f); }

			// Outside a box: push straight away from it; inside one: out through
			// its nearest side.
			Vector3 push = l - nearest;
			push.y = 0f;
			// A zero horizontal offset means p is inside a box, or directly above or below it. It
			// leaves through the nearest vertical side, moved by that depth plus clear plus 0.02.
			if (push.sqrMagnitude < 0.000001f)
			{
				float dw = l.x - WayBoxes[on];
				float de = WayBoxes[on + 3] - l.x;
				float ds = l.z - WayBoxes[on + 2];
				float dn = WayBoxes[on + 5] - l.z;
				float m = Mathf.Min(Mathf.Min(dw, de), Mathf.Min(ds, dn));
				Vector3 dir = m == dw ? Vector3.left
					: m == de ? Vector3.right
					: m == ds ? Vector3.back : Vector3.forward;
				l += dir * (m + clear + 0.02f);
			}
			else { l += push.normalized * (clear - push.magnitude + 0.02f); }
			p = _rot * l + _o;
		}
		// A point that cannot be pushed clear within four steps passes at 90% of clear, as long as
		// it stays inside.
		return WayDistance(p) >= clear * 0.9f && !Out(p, 0f);
	}

	/// <summary>True past any edge of the building beyond a margin.</summary>
	public static bool Out(Vector3 p, float margin)
	{
		if (_it == null) { return true; }
		Vector3 l = _inv * (p - _o);
		return Mathf.Abs(l.x) > InX + margin || l.z < WallT - margin
			|| l.z > BackZ1 + margin || l.y < -1f - margin
			|| l.y > DeckY + margin;
	}

	/// <summary>A world vector in the building's own rotation.</summary>
	public static Vector3 Dir(Vector3 local) { return _rot * local; }

	/// <summary>True in the mouth of the front window, just outside the wall.</summary>
	public static bool InWindowMouth(Vector3 p)
	{
		if (_it == null) { return false; }
		Vector3 l = _inv * (p - _o);
		return l.x > -4.05f && l.x < -0.8f && l.z > -1f
			&& l.z < 0.35f && l.y > -1f && l.y < HeadY + 0.4f;
	}

	/// <summary>True on the upper floor.</summary>
	public static bool Upstairs(Vector3 p)
	{
		if (_it == null) { return false; }
		Vector3 l = _inv * (p - _o);
		return l.y > UpDeck0 - 0.2f && l.y < DeckY && Mathf.Abs(l.x) < InX
			&& l.z > WallT && l.z < BackZ1;
	}

	/// <summary>True in the second-floor workshop behind the party wall.</summary>
	public static bool InWorkshop(Vector3 p)
	{
		if (_it == null) { return false; }
		Vector3 l = _inv * (p - _o);
		return l.y > UpDeck0 - 0.3f && l.y < DeckY && Mathf.Abs(l.x) < InX
			&& l.z > BackZ0 + 0.35f && l.z < BackZ1;
	}

	/// <summary>True in the stock room, behind the party wall on the ground floor.</summary>
	public static bool InStockRoom(Vector3 p)
	{
		if (_it == null) { return false; }
		Vector3 l = _inv * (p - _o);
		return l.y > -1f && l.y < UpDeck0 - 0.3f && Mathf.Abs(l.x) < InX
			&& l.z > PartZ && l.z < BackZ1;
	}

	// In the stock room, on its east side
	public static bool PastTheSwing(Vector3 p)
	{
		if (!InStockRoom(p)) { return false; }
		Vector3 l = _inv * (p - _o);
		return l.x > 1.5f;
	}

	/// <summary>The ceiling (world y) above p: the shop ceiling, open over the
	/// stair, and the workshop's ceiling over the hole in its floor.</summary>
	public static float CeilingOver(Vector3 p)
	{
		if (_it == null) { return p.y + 2f; }
		Vector3 l = _inv * (p - _o);
		// This uses the hole's x span, with -3.6 matching HoleX0.
		bool over = l.x > -3.6f && l.x < HoleX1 && l.z > HoleZ0 && l.z < HoleZ1;
		float cx;
		if (l.y < UpDeck0)
		{
			if (l.z < PartZ)
			{
				// Over the stair well (east of StairX0, between the landing and the top of the
				// flight), the ground floor is open up to the upper ceiling.
				cx = l.x > StairX0 && l.z > LandZ0
					&& l.z < FlightZ1 ? UpCeil : ShopCeil;
			}
			else { cx = over ? 6.94f : 3.51f; }
		}
		else
		{
			// Upstairs behind the party wall, only the part over the floor hole is raised to 6.94.
			cx = l.z > PartZ && over ? 6.94f : UpCeil;
		}
		return _o.y + cx;
	}

	/// <summary>Which way horizontally the smoke in this room gets out.
	/// Zero where it's simply up.</summary>
	public static Vector3 SmokeOut(Vector3 p)
	{
		if (_it == null) { return Vector3.zero; }
		Vector3 l = _inv * (p - _o);
		Vector3 to;
		if (l.z < PartZ)
		{
			// Front ground-floor smoke heads for the store's door at the origin. Upstairs-front
			// smoke heads for the grille's x at z 0.
			to = l.y < UpDeck0 ? V(0f, 0f, 0f) : V(GrilleX1, 0f, 0f);
		}
		else
		{
			to = l.y < UpDeck0 ? V(2.3f, 0f, BackZ1) : V(-1.2f, 0f, 13.9f);
		}
		Vector3 d = to - l;
		d.y = 0f;
		// Under 0.1 m from the target, the direction is zero, meaning the smoke simply rises.
		return d.sqrMagnitude > 0.01f ? _rot * d.normalized : Vector3.zero;
	}

	/// <summary>The restart spot and facing for a stage of the scene.</summary>
	public static Vector3 CheckpointAt(int stage, out float yaw)
	{
		// Every checkpoint faces into the store, away from the street wall's outward face.
		yaw = FrontYaw + 180f;
		switch (stage)
		{
			case 0: return World(V(0f, -0.05f, -1f));	// before the store's door
			case 1: return World(V(EscX1, UpY, UpDeck0));	// the ledge
			case 2: return World(V(0.8f, 0f, 9.1f));	// the drop
			case 3: return World(V(1.1f, 0f, BackZ0 + 0.9f));	// the stock room
			default: return World(V(2.95f, 0f, 11.35f));	// the workshop's
		}
	}

	// Clears every static before the first scene loads, and whenever the
	// store goes, so the next Build starts clean.
	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
	static void Fresh()
	{
		// The grid is turned back on before the lit colours are dropped.
		GridDark(false);
		_it = null; _root = null; Beam = null; StockDoor = null; BackDoorLeaf = null; CrashRubble = null;
		CrashBeam = null; WorkshopDoor = null; RoomDoor = null; Barricade = null; Grille = null;
		Padlock = null; Line = null; Cable = null; BackDoor = BackDoorInside = Kerb = StreetAway = SafeSpot
			= BackSpot = CustomerSpot = CounterSpot = Entrance = Door = BarricadeAt = LineBottom = LineTop
			= Sill = StairsTop = StockDoorway = WorkshopDoorway = DropAt = ClimbAt = LineGrab
			= WindowPerch = default;
		_near.Clear();
		_nearLamp.Clear();
		_shotLamps.Clear();
		CrashBeamDown = Pose.identity;
		KerbYaw = FrontYaw = ClerkYaw = CustomerYaw = FourYaw = 0f;
		_o = Vector3.zero;
		_rot = _inv = Quaternion.identity;
		_seeds.Clear();
		_hidden.Clear();
		_file.Clear();
		_burns.Clear();
		_front = null;
		_rubble.Clear();
		_path.Clear();
		_windowWait.Clear();
		_clerkWay.Clear();
		_customerWay.Clear();
		_fourWay.Clear();
		// Only generated meshes are destroyed here. The scene's objects go with the store's own
		// GameObject.
		for (int i = 0; i < _meshes.Count; i++)
		{
			if (_meshes[i] != null) { Destroy(_meshes[i]); }
		}
		_meshes.Clear();
	}

	/// <summary>Done with the store: it goes, and whatever it hid shows again.</summary>
	public static void Strike()
	{
		// Destroy is deferred, so OnDestroy runs later. By then _it is already null, so its check
		// stops a second Unhide and Fresh.
		if (_it != null) { Destroy(_it.gameObject); }
		Unhide();
		Fresh();
	}

	static void Unhide()
	{
		for (int i = 0; i < _hidden.Count; i++)
		{
			if (_hidden[i] != null) { _hidden[i].SetActive(true); }
		}
		_hidden.Clear();
	}

	void OnDestroy()
	{
		// A stray second instance being destroyed must not wipe the live store's state.
		if (_it != this) { return; }
		Unhide();
		Fresh();
	}

	/// <summary>
	/// Builds the one jewelry store on the best pocket-plaza edge: one that
	/// fronts a usable street, lies far enough from the range, the course and
	/// the tower, and has nothing already standing there. False when no plot fits.
	/// </summary>
	public static bool Build()
	{
		// Build is idempotent: while a store stands, it reports success without building a second
		// one.
		if (_it != null) { return true; }

		IReadOnlyList<SwingPocketPlaza.Plot> corners = SwingPocketPlaza.Plots;
		if (corners == null || corners.Count == 0)
		{
			Debug.LogWarning("[SWING] jewelry store · this city has no open pocket plaza to put it on — no store this time.");
			return false;
		}
		// The other set pieces the store must keep away from.
		var avoid = new System.Collections.Generic
			.List<(string name, Vector3 pos)>(3);
		if (SwingGunRange.Built) { avoid.Add(("the range", SwingGunRange.Entrance)); }
		if (SwingAlleyCourse.BlockBuilt) { avoid.Add(("the course", SwingAlleyCourse.StartPoint)); }
		if (SwingSkyStop.Ready) { avoid.Add(("the tower", SwingSkyStop.FootSpot)); }
		else
		{
			// The tower isn't built yet: its site is the generator's roof spawn.
			SwingCityGenerator gen = FindFirstObjectByType<SwingCityGenerator>();
			// A roof spawn at 20 or lower is not treated as a tower site.
			if (gen != null && gen.RoofSpawnPoint.y > 20f)
			{
				avoid.Add(("the tower", gen.RoofSpawnPoint));
			}
		}
		Vector3 want = new Vector3(0f, 0f,
			(SwingCityBoxes.GridZMin + SwingCityBoxes.GridZMax) * 0.5f * SwingCityBoxes.CellZ / U);

		var sites = new List<Site>(16);
		int small = 0, wrongStreet = 0, apart = 0;
		float nearestGap = float.MaxValue;
		string nearestWhat = "";
		for (int pi = 0; pi < corners.Count; pi++)
		{
			for (int f = 0; f < Outs.Length; f++)
			{
				if (!Measure(corners[pi], f, out Site s, out bool too))
				{
					if (too) { small++; } else { wrongStreet++; }
					continue;
				}

				// Never on top of the range, the course or the tower.
				bool apartIs = false;
				foreach (var (aname, apos) in avoid)
				{
					// The distance is measured flat, so height differences between the door and
					// the other set piece never count toward MinApart.
					float d = Flat(s.door - apos);
					if (d >= MinApart) { continue; }
					apartIs = true;
					if (d < nearestGap) { nearestGap = d; nearestWhat = aname; }
				}
				if (apartIs) { apart++; continue; }

				// The score is the flat distance from the middle of the grid's z range. A
				// side-street edge (not end) carries a 120 m penalty, so an end edge wins unless a
				// side edge is more than 120 m nearer the middle.
				s.score = Flat(s.door - want) + (s.end ? 0f : 120f);
				sites.Add(s);
			}
		}
		// Sorting happens before the Blocked and PlazaOf checks. Only the overlap queries that are
		// needed run, best site first, and the loop stops at the first clear one.
		sites.Sort((a, b) => a.score.CompareTo(b.score));

		// The best site with nothing already standing on it.
		int topped = 0; string toppedWhat = null;
		foreach (Site s in sites)
		{
			Transform at = PlazaOf(s);
			if (Blocked(s, at, out string what)) { topped++; toppedWhat ??= what; continue; }
			Raise(s, at, avoid);
			return true;
		}
		Debug.LogWarning("[SWING] jewelry store · no plot fits — " + corners.Count + " open pocket plaza"
			+ (corners.Count == 1 ? "" : "s") + ", " + corners.Count * 4 + " edges: " + apart
			+ " within " + MinApart.ToString("0") + " m of the range, the course or the tower"
			+ (apart > 0 ? " (nearest " + nearestGap.ToString("0") + " m from " + nearestWhat + ")" : "")
			+ ", " + wrongStreet + " with no street fit for the van in front (sea, park, Broadway, a building)"
			+ ", " + small + " too small"
			+ (topped > 0 ? ", " + topped + " with something already standing there (" + toppedWhat + ")" : "")
			+ " — no store this time.");
		return false;
	}

	/// <summary>
	/// One pocket plaza, one outer edge: false when the plot is too small, when
	/// the street in front is too near or too far, or when the lane along it is
	/// not open road for the whole run past the store.
	/// </summary>
	static bool Measure(SwingPocketPlaza.Plot p, int e, out Site s, out bool tooSmall)
	{
		s = default;
		tooSmall = false;

		float x = p.cx / U;
		float z = p.cz / U;
		float w = p.w / U;
		float d = p.d / U;
		Vector3 n = Outs[e];
		bool onX = Mathf.Abs(n.z) > 0.5f;
		float along = (onX ? w : d) * 0.5f;
		float away = onX ? d : w;
		// Plot sizes here are in metres, after dividing the cell units by U. The half-length along
		// the street must reach 5.7 m, just over half the 9 m width plus the side clearance. The
		// depth must reach 21.4 m, the 17 m building plus setback and rear clearance. Failing
		// either counts the edge as too small rather than as a wrong street.
		if (along < 5.7f || away < 21.4f) { tooSmall = true; return false; }
		// The street wall sits 1.6 m inside the plot's edge.
		Vector3 o = new Vector3(x + n.x * (w * 0.5f - 1.6f), 0f, z + n.z * (d * 0.5f - 1.6f));

		bool onZ = !onX;
		float outs = onX ? n.z : n.x;
		float fixd = onX ? o.z : o.x;
		// The road centre is sampled 8 m out from the street wall along the normal. It is taken in
		// world units, so the result is divided by U before comparing. toRoad is positive only
		// when the road lies on the outward side.
		float roadc = SwingRoads.CentreLine(onZ, (fixd + outs * 8f) * U);
		float toRoad = (roadc / U - fixd) * outs;
		// The street centre must be 3.6 to 25.6 m out from the wall. Any nearer and the pavement
		// is too tight; any farther and the street is not the one the store faces.
		if (toRoad < 3.6f || toRoad > 25.6f) { return false; }

		// The parking lane along the street, and the way the traffic runs in it.
		float lane = roadc - outs * SwingRoads.ParkCentre(onZ);
		float travel = -outs * SwingRoads.LaneSide(onZ);
		float start = (onX ? o.x : o.z) * U;
		// The lane is sampled every 7 m, from 8 m behind the store to AwayRun (90 m) ahead in the
		// traffic direction. That gives fifteen samples: -8, -1, 6 … 90. The 0.01 slack keeps the
		// last sample despite float drift. Any sample off road, near Broadway, inside a footprint
		// or raised above 0.4 rejects the edge.
		for (float ai = -8f; ai <= 90.01f; ai += 7f)
		{
			float at = start + travel * ai * U;
			float px = onZ ? lane : at;
			float pz = onZ ? at : lane;
			if (!SwingRoads.RoadAllowed(px, pz, 0f)
				|| SwingRoads.OnBroadwayStreet(px, pz, 40f)
				|| SwingCityBoxes.FootprintAt(px, pz, 0f)
				|| SwingCityBoxes.StreetSurfaceHeightAt(px, pz) > 0.4f)
			{ return false; }
		}
		// After the point samples, the whole run from 8 m back to 90 m ahead is checked once more
		// as one continuous span.
		if (!SwingRoads.LaneDry(onZ, lane, start - travel * 8f * U, start + travel * AwayRun * U)) { return false; }

		Vector3 from = onZ ? new Vector3(lane, 0f, start) : new Vector3(start, 0f, lane);
		Vector3 to = from + (onZ ? Vector3.forward : Vector3.right) * (travel * AwayRun * U);

		s = new Site
		{
			plot = p, n = n, o = o, end = onX, alongZ = onZ,
			travel = travel, gx = Mathf.RoundToInt(p.cx / SwingCityBoxes.CellX),
			gz = Mathf.RoundToInt(p.cz / SwingCityBoxes.CellZ),
			door = o - n * 1.2f,
			kerb = new Vector3(from.x / U, SwingCityBoxes.StreetSurfaceHeightAt(from.x, from.z) / U, from.z / U),
			away = new Vector3(to.x / U, SwingCityBoxes.StreetSurfaceHeightAt(to.x, to.z) / U, to.z / U),
			street = SwingRoads.HalfWidth(onZ) * 2f / U, face = OutNames[e] };
		return true;
	}

	/// <summary>The plaza parcel under a Site — its Plaza_i_j root when one is
	/// named so, otherwise one found by raycasting down onto its plane.</summary>
	static Transform PlazaOf(Site s)
	{
		GameObject named = GameObject.Find("Plaza_" + s.gx + "_" + s.gz);
		if (named != null) { return named.transform; }
		// The ray starts 8.5 m into the plot, mid-footprint. It casts from 12 above the guessed
		// pavement over a length of 14, so it reaches 2 below it.
		Vector3 deep = s.o - s.n * 8.5f;
		foreach (RaycastHit hit in Physics.RaycastAll(
			new Vector3(deep.x, PaveGuess() + 12f, deep.z), Vector3.down,
			14f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
		{
			// Only a collider named Plaza whose parent is a Plaza_ root counts. The parent is
			// returned as the parcel.
			if (hit.collider != null && hit.collider.name.StartsWith("Plaza")
				&& hit.collider.transform.parent != null
				&& hit.collider.transform.parent.name.StartsWith("Plaza_"))
			{
				return hit.collider.transform.parent;
			}
		}
		return null;
	}

	/// <summary>
	/// Whatever of the world already stands where this store would go: any
	/// static collider in its box that isn't part of the plaza or of a store.
	/// </summary>
	static bool Blocked(Site s, Transform group, out string what)
	{
		what = null;
		// The box is turned to face into the plot (-n). Its centre sits 8.5 m in, which is
		// mid-depth of the 17 m building. Its half extents of 4.7 × 3.8 × 8.7 m just exceed the 9
		// × 7.6 × 17 m shell.
		Quaternion rot = Quaternion.LookRotation(-s.n, Vector3.up);
		Vector3 c = new Vector3(s.o.x, PaveGuess() + WallT + 3.8f, s.o.z)
			+ rot * new Vector3(0f, 0f, 8.5f);	// mid-footprint
		Vector3 half = rot * new Vector3(4.7f, 3.8f, 8.7f);	// x/y/z
		// The half extents are rotated and then made absolute, so the query box stays
		// axis-aligned. For a turned site it is the swapped-axes box, not an oriented one.
		Collider[] hits = Physics.OverlapBox(c, new Vector3(Mathf.Abs(half.x),
			 Mathf.Abs(half.y),
			 Mathf.Abs(half.z)), Quaternion.identity, Physics.DefaultRaycastLayers,
			QueryTriggerInteraction.Ignore);
		for (int i = 0; i < hits.Length; i++)
		{
			Collider h = hits[i];
			// Anything with a rigidbody is skipped, so loose props never block a plot. Only static
			// colliders do.
			if (h == null || h.attachedRigidbody != null) { continue; }
			// The plot's own plaza parcel and any earlier store are ignored. Otherwise every site
			// would be blocked by its own ground.
			if (group != null && h.transform.IsChildOf(group)) { continue; }
			if (h.GetComponentInParent<SwingJewelryStore>() != null) { continue; }
			what = h.name;
			return true;
		}
		return false;
	}
}
}
