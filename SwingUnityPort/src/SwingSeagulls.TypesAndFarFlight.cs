/*
 * Runs the gulls as near flocks of individual birds and as distant groups drawn as one card mesh
 * per group, and declares the data types and pools both use. A distant group rests (phase 0) until
 * FarDisturb launches it through FarUp. FarFly then advances it each frame through take-off,
 * wheeling, gliding to a new coastal spot or flying away, and writes its card positions through
 * FarPlace and FarPlaceAt. FarBuild makes the card material from the strip painted by PaintCards,
 * and OnDestroy releases the meshes, materials and distant groups.
 */
using System.Collections.Generic;
using static Swing.UnityPort.SwingAnimals;
using UnityEngine;

namespace Swing.UnityPort
{
	/// <summary>
	/// The coastal strip's herring gulls: flocks near the player, and distant groups drawn as silhouette cards.
	/// </summary>
	public sealed partial class SwingSeagulls : MonoBehaviour, IFlock, IFlockDrawn, IFlockApart
	{
		enum Site { Rail, Promenade, Pier, Bollards, Roof, Water, Perch, PierHang, Beach, Ground }
		enum State { Perched, Float, Scatter, Circle, Land, Travel, Kite, Leave, Wait }
		/// <summary>
		/// Indexed by Site, so it must keep the same order and count as that enum: ten entries for
		/// ten values.
		/// </summary>
		static readonly string[] SiteNames = { "on the rail", "on the promenade", "along a pier", "on a pier's bollards", "on a roof on the front", "on the water", "on a perch", "hanging off a pier", "on the beach", "on the ground" };

		static readonly float[] ArmU = { 0f, 0.34f, 0.68f, 1f };
		static readonly float[] HandU = { 0f, 0.22f, 0.42f, 0.52f, 0.56f, 0.72f, 0.86f, 0.94f, 1f };
		static readonly float[] Rows = { 0f, 0.45f, 0.84f, 1f };

		sealed class Species { public string name; public float share, k; public float span, bill, depth, hook; public Color white, back, tips, mirror, bill0, bill1, bill2, spot, legs, eye, hood, under; public bool ring, redSpot, hooded, speckled, paleEye; public int mirrors; public float beat, arm, hand, tipFold, standH; public float floatH; public Vector3 shoulder, neck; public Mesh stand, tucked, head, armR, armL, handR, handL, armFR, armFL, handFR, handFL, legR, legL; public Vector3 hip; public float leg; }
		sealed class Bird
		{
			public int sp, act; public GameObject go; public Transform root, head, armR, armL, handR, handL; public MeshFilter body; public MeshRenderer[] parts;
			public Transform legR, legL;
			public Vector3 pos, vel, slot, walkDir = Vector3.forward; public float yaw, pitch, roll, slotYaw, fold = 1f, sitW = 1f, legW = 1f, foldV, sitWV, headYaw, headPitch, headYawTo, headPitchTo, headNext, flap, spread; public float yawV, rateK = 1f, ampK = 1f, size = 1f, wl, wh, kiteW, kiteWV, life = 1f, legWV;
			public float walk, walkV, dip, dipV;
			public bool legsDown = true, shadows = true;
			public int legsAs;
			public bool settle;
			public float actT, actLen, turnTo, launchAt; public bool airborne, landed, wet, floating;
			public float bank, flapFor, nextFlap, flare, run, runLen; public Vector3 runDir, kiteOff;
			public float seed; public bool leader, kite, called;
			public SwingWingbeat wb; public bool fine, taken; public SwingFeathers.Motion featherMotion;
		}

		sealed class Flock
		{
			// A spare flock is reset here before reuse; the pooled lists keep their capacity.
			public void Reset()
			{
				birds.Clear(); roofs.Clear(); slots.Clear(); local.Clear(); slotYaws.Clear();
				state = State.Perched; site = Site.Rail; t = circleFor = nextTry = dwellUntil = callAt = radius = kiteUntil = 0f;
				offshore = drift = driftT = rallyY = climbUntil = patchR = 0f; circleDir = 1f; lift = 0.25f; poseUntil = float.MaxValue;
				c = rally = threat = a = b = outward = patch = dest = hover = Vector3.zero; roofsAt = new Vector3(1e9f, 0f, 1e9f);
				hasDest = wander = toKite = gone = lost = climbing = false; shadows = true; alarm = false; alarmAt = peckAt = 0f;
				flaps = lands = 0; coast = 0; box = pier = perch = -1; driftI = 0; want = 0; anchor = null;
			}
			public readonly List<Bird> birds = new List<Bird>(32);
			public readonly List<SwingCityBoxes.Box> roofs = new List<SwingCityBoxes.Box>(32);
			public readonly List<Vector3> slots = new List<Vector3>(32), local = new List<Vector3>(8); public readonly List<float> slotYaws = new List<float>(32);
			public State state; public Site site;
			public float t, circleFor, circleDir, nextTry, dwellUntil, callAt, poseUntil, radius, lift, kiteUntil, offshore, drift, driftT, rallyY, climbUntil, patchR;
			public Vector3 c, rally, threat, a, b, outward, patch, dest, hover, roofsAt; public bool hasDest, wander, toKite, gone, lost, shadows, climbing; public int coast, box, pier, perch, driftI, want;
			public Transform anchor; public bool alarm; public float alarmAt, peckAt; public int flaps, lands;
		}

		sealed class Far
		{
			public GameObject go; public Mesh mesh; public MeshRenderer mr; public Vector3[] sit, next, offs, verts; public int n, coast, phase, retries;
			public bool water, nextWater, flyingShown, gone, leaving; public float t, dwellUntil, wheelFor, blend, glideTime;
			public float radius, angle, dir; public Vector3 centre, rally, from, to, away;
			public List<FarKey> keys; public bool moving, hid; public float seen;
		}

		struct FarKey { public float t; public float blend; public Vector3 flock; public Vector3[] ledge; public bool wet; }

		struct PerchPoint { public int id; public Vector3 point; public Transform anchor; public bool anchored; public int room; public float yaw; }

		readonly List<Flock> _flocks = new List<Flock>();
		readonly Stack<Flock> _spareFlocks = new Stack<Flock>();
		/// <summary>
		/// Fixed buffers of seven; the two arrays are parallel, so _nearD[i] belongs to _near[i].
		/// </summary>
		readonly Bird[] _near = new Bird[7];
		readonly float[] _nearD = new float[7];
		/// <summary>
		/// Static, so one hit buffer of eight is shared by every instance of this component.
		/// </summary>
		static readonly RaycastHit[] _los = new RaycastHit[8];
		static readonly List<PerchPoint> _perches = new List<PerchPoint>();
		float _cosHalf = 0.5f;
		int _built = -1;
		readonly List<int> _front = new List<int>(64);
		int _frontCount = -1;
		/// <summary>
		/// Starts at float.MaxValue.
		/// </summary>
		float _pd = 3.4028235e+38f;
		readonly List<Vector3> _s = new List<Vector3>(64); readonly List<float> _y = new List<float>(64);
		readonly List<int> _pick = new List<int>(256);
		readonly List<Bird> _all = new List<Bird>(256);
		readonly List<Flock> _allOf = new List<Flock>(256);
		readonly SwingPigeons.Fallen _fallen = new SwingPigeons.Fallen(12);
		readonly List<Far> _far = new List<Far>();

		/// <summary>
		/// Static, so these values are shared by all instances.
		/// </summary>
		static float _otherNear = 40f; static int _otherFrame = -10;

		// Resting distant groups within 'radius' of 'at' take off.
		void FarDisturb(Vector3 at, float radius)
		{
			for (var i = 0; i < _far.Count; i++)
			{
				var far = _far[i];
				// Only resting groups (phase 0) react. Squared distances are compared, so no
				// square root is taken: a radius of 30 tests against 900.
				if (far.phase == 0 && (far.centre - at).sqrMagnitude < radius * radius) FarUp(far, at, false);
			}
		}

		// Phases: 1 take-off, 2 wheel over the rally point, 3 glide to new spots, else fly away.
		void FarFly(Far far, Vector3 player, float dt)
		{
			// far.t is the time spent in the current phase, and each phase transition resets it to
			// zero.
			far.t += dt;
			Vector3 pos;
			switch (far.phase)
			{
				case 1:
				{
					// Smoothstep over 2.2 s. At t = 1.1, k = 0.5 and s = 0.5, so the group is 30%
					// of the way to its ring point and 3 units up; at 2.2 s it reaches 60% and 6
					// up.
					float k = Mathf.Clamp01(far.t / 2.2f);
					float s = k * k * (3f - 2f * k);
					far.blend = s;
					Vector3 ring = far.rally + new Vector3(Mathf.Cos(far.angle), 0f, Mathf.Sin(far.angle)) * far.radius;
					pos = Vector3.Lerp(far.from, ring, s * 0.6f) + Vector3.up * (6f * s);
					if (k >= 1f)
					{
						far.phase = far.leaving ? 4 : 2;
						far.t = 0f;
						// The next phase starts from where this one ended, so the group does not
						// jump.
						far.from = pos;
					}
					break;
				}
				case 2:
				{
					// The angular step is 9 / radius, which keeps the speed along the ring near 9
					// units per second: a radius of 30 turns 0.3 rad/s.
					far.angle += far.dir * 9f / far.radius * dt;
					Vector3 ring = far.rally + new Vector3(Mathf.Cos(far.angle), 0f, Mathf.Sin(far.angle)) * far.radius + Vector3.up * (Mathf.Sin(far.t * 0.35f) * 3f);
					// Eases from the take-off end point onto the ring over 2.5 s, while the ring
					// bobs up and down by ±3 units.
					pos = Vector3.Lerp(far.from, ring, Mathf.Clamp01(far.t / 2.5f));
					if (far.t > far.wheelFor)
					{
						// Offsets the nearest coast index by -6..6 (the int Range excludes 7).
						// Adding _n before the modulo keeps the result non-negative for an index
						// in 0.._n-1.
						var coast = (CoastNear(far.rally.x, far.rally.z, out _) + Random.Range(-6, 7) + _n) % _n;
						var dist = Flat(V3(_coast[coast], 0f) - player).magnitude;
						var water = Random.value < 0.6f;
						// A new spot is tried only between 225 units and FarMax from the player,
						// and only when FarTaken reports no group within 50 units. 60% of tries
						// pick water.
						var spots = dist > 225f && dist < FarMax && !FarTaken(_coast[coast], 50f) ? FarSpots(coast, far.n, water) : null;
						if (spots != null)
						{
							far.next = spots;
							far.nextWater = water;
							far.coast = coast;
							far.retries = 0;
							far.from = pos;
							far.to = FarCentre(spots);
							// Glides at about 9 units per second, with a minimum of 4 s: 90 units
							// takes 10 s, and 20 units still takes 4 s.
							far.glideTime = Mathf.Max(4f, Vector3.Distance(pos, far.to) / 9f);
							far.phase = 3;
							far.t = 0f;
						}
						else if (++far.retries < 4)
						{
							far.wheelFor = far.t + Random.Range(5f, 12f);
						}
						else
						{
							far.phase = 4;
							far.t = 0f;
							far.from = pos;
							// far.away is used as a direction in the fly-away phase, here taken
							// from _out at the group's current coast index.
							far.away = V3(_out[far.coast], 0f);
						}
					}
					break;
				}
				case 3:
				{
					float k = Mathf.Clamp01(far.t / far.glideTime);
					float s = k * k * (3f - 2f * k);
					// A sine arc lifts the group up to 8 units at mid-glide and brings it back
					// down on arrival.
					pos = Vector3.Lerp(far.from, far.to, s) + Vector3.up * (Mathf.Sin(k * 3.1415927f) * 8f);
					// Blend holds at 1 until the last 2 s, then falls to 0. With glideTime 10 at t
					// = 9, blend is 0.5.
					far.blend = 1f - Mathf.Clamp01((far.t - (far.glideTime - 2f)) / 2f);
					if (k >= 1f)
					{
						// On arrival the new spots become the resting ones. The group rests for 50
						// to 160 s and its away direction points from the player, or forward when
						// it lies within 1 unit.
						far.sit = far.next;
						far.next = null;
						far.water = far.nextWater;
						far.blend = 0f;
						far.phase = 0;
						far.centre = FarCentre(far.sit);
						far.dwellUntil = Time.time + Random.Range(50f, 160f);
						var away = Flat(far.centre - player);
						far.away = away.sqrMagnitude > 1f ? away.normalized : Vector3.forward;
						FarPlace(far, far.centre);
						far.mesh.bounds = new Bounds(far.centre, Vector3.one * 700f);
						FarBlock(far, false);
						// Placement and FarBlock have already run here, so returning skips the
						// shared placement below.
						return;
					}
					break;
				}
				default:
					// Moves 9 units per second along far.away and climbs 1.5 units per second.
					pos = far.from + far.away * (9f * far.t) + Vector3.up * (far.t * 1.5f);
					if (far.t > 45f || Flat(pos - player).magnitude > 1200f)
					{
						// Marked gone after 45 s or 1200 flat units from the player, without
						// placing the cards again.
						far.gone = true;
						return;
					}
					break;
			}
			far.centre = pos;
			FarPlace(far, pos);
			far.mesh.bounds = new Bounds(pos, Vector3.one * 700f);
			// A blend above 0.3 counts as flying. FarBlock is called only when this differs from
			// flyingShown.
			var flying = far.blend > 0.3f;
			if (flying != far.flyingShown) FarBlock(far, flying);
		}

		void FarPlace(Far far, Vector3 flock)
		{
			// During a glide the birds blend toward the new spots; otherwise they blend toward the
			// current ones.
			var gliding = far.phase == 3 && far.next != null;
			FarPlaceAt(far, flock, far.blend, gliding ? far.next : far.sit, gliding ? far.nextWater : far.water, Time.time);
		}

		// Each bird is one card (four vertices at the same point), blended between its resting spot and its place in the flying group.
		void FarPlaceAt(Far far, Vector3 flock, float blend, Vector3[] ledge, bool wet, float t)
		{
			// Without vertices nothing is drawn. A blend below 0.999 needs resting spots, so a
			// null ledge also skips the update.
			if (far.verts == null || ledge == null && blend < 0.999f) return;
			for (var i = 0; i < far.n; i++)
			{
				// Golden-ratio steps spread each bird's rate over 0.88..1.12, so birds bob out of
				// step: i = 1 gives 0.618, which is a rate of about 1.028.
				var rate = 0.88f + 0.24f * Mathf.Repeat(i * 0.618034f, 1f);
				var time = t * rate;
				// Wobbles each bird by up to 1.8 units across and 0.9 vertically around its
				// formation offset.
				var drift = far.offs[i] + new Vector3(Mathf.Sin(time * 0.9f + i * 1.7f), Mathf.Sin(time * 1.3f + i * 0.9f) * 0.5f, Mathf.Cos(time * 0.7f + i * 2.3f)) * 1.8f;
				Vector3 p;
				if (blend >= 0.999f)
				{
					p = flock + drift;
				}
				else
				{
					var seat = ledge[i];
					// Birds on water take the water height at their spot, minus 0.1.
					if (wet) seat.y = Water(seat.x, seat.z) - 0.1f;
					p = blend <= 0.001f ? seat : Vector3.Lerp(seat, flock + drift, blend);
				}
				// verts must hold at least 4 * n entries; the card's corners are spread by the
				// shader.
				var v = i * 4;
				far.verts[v] = far.verts[v + 1] = far.verts[v + 2] = far.verts[v + 3] = p;
			}
			// The whole vertex array is reassigned on each call.
			far.mesh.vertices = far.verts;
		}

		bool FarBuild()
		{
			var shader = Shader.Find("Swing/BirdCard");
			if (shader == null || !shader.isSupported)
			{
				// _cardFailed records the failure, and the method returns false, so no material is
				// made.
				_cardFailed = true;
				Debug.LogWarning("[SWING] gulls · Swing/BirdCard is missing or unsupported: no distant gulls.");
				return false;
			}
			_cardTex = PaintCards();
			_cardMat = new Material(shader) { name = "GullCard", mainTexture = _cardTex };
			_cardMat.SetFloat("_Size", 1f);
			_cardMat.SetFloat("_Frames", 12f);
			// The two blocks differ only in _Flying (1 or 0), so sitting and flying groups share
			// one material.
			_cardFly = new MaterialPropertyBlock();
			_cardFly.SetFloat("_Flying", 1f);
			_cardSit = new MaterialPropertyBlock();
			_cardSit.SetFloat("_Flying", 0f);
			return true;
		}

		// Frame 0 is the resting gull, frames 1..12 one wingbeat, each a 64 px cell in one strip.
		static Texture2D PaintCards()
		{
			// Returns a rotated ellipse's normalised value: below 1 inside, exactly 1 on the edge.
			float Ell(float x, float y, float cx, float cy, float rx, float ry, float rotDeg)
			{
				var rad = rotDeg * 0.017453292f;
				float dx = x - cx, dy = y - cy;
				var along = dx * Mathf.Cos(rad) + dy * Mathf.Sin(rad);
				var across = -dx * Mathf.Sin(rad) + dy * Mathf.Cos(rad);
				return along * along / (rx * rx) + across * across / (ry * ry);
			}

			// 832 = 13 × 64: the resting frame and twelve wingbeat frames side by side.
			var tex = new Texture2D(832, 64, TextureFormat.RGBA32, true) { name = "GullCardFrames", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
			var pixels = new Color32[832 * 64];
			var white = new Color(0.93f, 0.93f, 0.92f);
			var back = new Color(0.72f, 0.75f, 0.79f);
			var wing = new Color(0.8f, 0.82f, 0.85f);
			var dark = new Color(0.08f, 0.08f, 0.09f);
			var yellow = new Color(0.93f, 0.8f, 0.28f);
			for (var frame = 0; frame <= 12; frame++)
			{
				for (var y = 0; y < 64; y++)
				{
					for (var x = 0; x < 64; x++)
					{
						float u = x + 0.5f, v = y + 0.5f;
						var c = new Color(0f, 0f, 0f, 0f);
						void Put(float e, Color col)
						{
							if (e >= 1f) return;
							// Alpha ramps from the edge to full once e ≤ 5/6, giving a soft rim.
							// Later Put calls paint over earlier ones.
							var w = Mathf.Clamp01((1f - e) * 6f);
							c = Color.Lerp(c, new Color(col.r, col.g, col.b, 1f), w);
							c.a = Mathf.Max(c.a, w);
						}
						if (frame == 0)
						{
							// Shape coordinates are stretched about x = 32 and from the bottom, so
							// the resting gull comes out at 70% size.
							u = 32f + (u - 32f) / 0.7f;
							v /= 0.7f;
							Put(Ell(u, v, 29f, 3.5f, 0.8f, 3.6f, 0f), yellow);
							Put(Ell(u, v, 33f, 3.5f, 0.8f, 3.6f, 0f), yellow);
							Put(Ell(u, v, 18f, 9.5f, 4.5f, 1.8f, 10f), white);
							Put(Ell(u, v, 31f, 11.5f, 12f, 5.5f, 8f), white);
							Put(Ell(u, v, 29f, 13.5f, 11f, 3.6f, 8f), back);
							Put(Ell(u, v, 16f, 11.2f, 7f, 1.7f, 12f), dark);
							Put(Ell(u, v, 12f, 10.8f, 1.2f, 0.9f, 0f), white);
							Put(Ell(u, v, 40f, 16f, 4f, 5.5f, -20f), white);
							Put(Ell(u, v, 43.5f, 21f, 5f, 4f, -5f), white);
							Put(Ell(u, v, 50.5f, 20.2f, 3.4f, 1f, -6f), yellow);
							Put(Ell(u, v, 51.5f, 20.1f, 0.6f, 1.1f, 0f), dark);
							Put(Ell(u, v, 45f, 22f, 0.8f, 0.8f, 0f), dark);
						}
						else
						{
							// Frame 1 lifts the wings by 1.2 and frame 7 lowers them to -1.0,
							// giving one cosine beat over twelve frames.
							var lift = 0.1f + 1.1f * Mathf.Cos(6.2831855f * (frame - 1) / 12f);
							for (var side = -1; side <= 1; side += 2)
							{
								// The right wing mirrors the left across the 64 px cell.
								float Across(float at) => side >= 0 ? 64f - at : at;
								Put(Ell(u, v, Across(22f), 34.75f + lift * 0.5f, 7.6f, 2.3f, side * -18f), wing);
								Put(Ell(u, v, Across(8.75f), 33.75f + lift * 0.5f, 7.2f, 1.7f, side * 28f), wing);
								Put(Ell(u, v, Across(5f), 31.8f + lift * 0.2f, 3.3f, 1.5f, side * 28f), dark);
							}
							Put(Ell(u, v, 32f, 27.8f, 2.2f, 1.6f, 0f), white);
							Put(Ell(u, v, 32f, 31f, 3.6f, 3.2f, 0f), white);
							Put(Ell(u, v, 32f, 34.3f, 2.4f, 2.2f, 0f), white);
						}
						// Frame f occupies columns f*64 to f*64+63 of every row.
						pixels[y * 832 + frame * 64 + x] = c;
					}
				}
			}
			tex.SetPixels32(pixels);
			// Builds mipmaps and drops the CPU-side copy, so the texture can no longer be read or
			// painted.
			tex.Apply(true, true);
			return tex;
		}

		void OnDestroy()
		{
			_fallen.Clear();
			if (_mat) Destroy(_mat);
			if (_sp != null)
			{
				foreach (var s in _sp)
				{
					if (s.stand) Destroy(s.stand);
					if (s.tucked) Destroy(s.tucked);
					if (s.head) Destroy(s.head);
					if (s.armR) Destroy(s.armR);
					if (s.armL) Destroy(s.armL);
					if (s.handR) Destroy(s.handR);
					if (s.handL) Destroy(s.handL);
					if (s.armFR) Destroy(s.armFR);
					if (s.armFL) Destroy(s.armFL);
					if (s.handFR) Destroy(s.handFR);
					if (s.handFL) Destroy(s.handFL);
				}
			}
			if (_featherMat) Destroy(_featherMat);
			// Walks backwards so that removing by index does not shift the entries still to be
			// visited.
			for (var i = _far.Count - 1; i >= 0; i--) FarRemove(i);
			if (_cardMat) Destroy(_cardMat);
			if (_cardTex) Destroy(_cardTex);
		}
	}
}
