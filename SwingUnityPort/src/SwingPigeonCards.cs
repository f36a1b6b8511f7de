/*
 * Keeps a set of distant pigeon flocks as single-mesh cards and moves them every frame. Update
 * handles replay first. Every half second it lets Crosshair seed a flock on the aimed roof, and on
 * every second of those checks Keep prunes and refills the set. A 7–13 s timer also makes one
 * visible flock take off. Live flocks move Perched → TakeOff → Wheel → Glide → Perched, or into
 * Leave, inside Fly, and every placement goes through PlaceAt, which rewrites the vertex buffer
 * and the bounds. _used holds the box indices claimed by a card's current or next perch, so roof
 * picking skips them; Remove and landing release them. Build must succeed before any mesh exists,
 * because cards share its material and property blocks.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort {
	// Distant pigeons, 190-1100 m out, drawn as cards: every bird is one quad
	// whose four vertices share a position, and the BirdCard shader turns it
	// to face the camera and picks its frame from a 416x32 sheet (one sitting
	// pose, twelve through the wingbeat).
	//
	// A flock perches in a line along one roof edge, takes off, wheels around
	// a rally point, then glides to another roof or leaves the band. Each bird
	// is the flock centre plus its own offset in flight, and its ledge spot
	// when perched. While SwingReplay records, every card keeps a tape of its
	// flock centre, blend and ledge, which is played back while replaying.
	public sealed class SwingPigeonCards : MonoBehaviour {
		/// <summary>
		/// City box positions and sizes are divided by U before being compared with positions used
		/// here.
		/// </summary>
		const float U = 6.76f;
		/// <summary>
		/// Keep and Crosshair fill the card list up to this count; Keep adds at most two cards per
		/// call.
		/// </summary>
		const int Target = 34;
		const float Near = 190f;
		const float Far = 1100f;
		/// <summary>
		/// Units per second for wheeling, gliding and leaving; it is also passed to the material as
		/// _Frames and used as the period in Paint's wingbeat cosine.
		/// </summary>
		const float Speed = 12f;

		/// <summary>
		/// Set in OnEnable so the static Disturb can reach the live component; null when none is
		/// enabled.
		/// </summary>
		static SwingPigeonCards _instance;
		List<Card> _cards = new();
		Material _mat;
		MaterialPropertyBlock _flyBlock, _sitBlock;
		SwingPlayerMotor _motor;
		float _checkAt;
		float _flightAt;
		int _keepTick;
		/// <summary>
		/// Count of cards ever created; it is only incremented.
		/// </summary>
		int _made;
		bool _said;
		/// <summary>
		/// True after any Replay call, so the first live frame afterwards runs Unreplay once.
		/// </summary>
		bool _replayed;
		/// <summary>
		/// Scratch list reused by PickBox to gather candidate box indices without allocating.
		/// </summary>
		readonly List<int> _pool = new(512);
		readonly HashSet<int> _used = new();

		enum Phase { Perched, TakeOff, Wheel, Glide, Leave }

		/// <summary>
		/// One flock, with one GameObject and mesh of n quads. perch holds the current ledge spots;
		/// nextBox and nextPerch hold the destination during Glide. t is the time spent in the
		/// current phase, and blend runs from 0 (on the ledge) to 1 (in flying formation).
		/// </summary>
		sealed class Card {
			public GameObject go;
			public Mesh mesh;
			public MeshRenderer mr;
			public Vector3[] perch, nextPerch, offs, verts;
			public int box = -1, nextBox = -1, n;
			public Phase phase;
			public float t, wheelFor, blend;
			public Vector3 centre, rally, glideFrom, glideTo, away;
			public float radius, angle, dir, glideTime;
			public bool leaving, gone, flyingShown;
			public float dwellUntil;
			/// <summary>
			/// Set by Crosshair; at the end of Wheel it is used instead of a PickBox search, then
			/// cleared.
			/// </summary>
			public Vector3[] forcedPerch;
			public int forcedBox = -1;
			/// <summary>
			/// Counts failed perch searches at the end of Wheel; the fourth failure sends the flock
			/// to Leave.
			/// </summary>
			public int retries;
			public List<Key> keys;
			public bool moving, hid;
			/// <summary>
			/// Time of the last Tape call, used to re-date the last still key when flight begins.
			/// </summary>
			public float seen;
		}

		struct Key {
			public float t, blend;
			public Vector3 flock;
			public Vector3[] ledge;
		}

		/// <summary>
		/// Paint draws frames 0 to WingFrames, which gives one sitting frame plus this many flap
		/// frames.
		/// </summary>
		public const int WingFrames = 12;

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
		static void Boot() {
			if (FindFirstObjectByType<SwingPigeonCards>() == null) new GameObject("SwingPigeonCards").AddComponent<SwingPigeonCards>();
		}

		void OnEnable() { _instance = this; }
		void OnDisable() { if (_instance == this) _instance = null; }

		/// <summary>
		/// The NoteBlock calls bracket the property-block change, true before and false after.
		/// flyingShown records the block now set, so Fly swaps only when the state changes.
		/// </summary>
		void SetBlock(Card c, bool flying) {
			SwingReplay.NoteBlock(c.mr, true);
			c.mr.SetPropertyBlock(flying ? _flyBlock : _sitBlock);
			c.flyingShown = flying;
			SwingReplay.NoteBlock(c.mr, false);
		}

		/// <summary>
		/// The first call stores a single key. Later calls trim old keys, add a key whenever flying
		/// starts or stops, and add one every 0.05 s while flying; a perched stretch adds nothing
		/// between its two ends.
		/// </summary>
		void Tape(Card c, float now) {
			bool flying = c.phase != Phase.Perched;
			var k = new Key { t = now, blend = c.blend, flock = c.centre,
				ledge = c.phase == Phase.Glide && c.nextPerch != null ? c.nextPerch : c.perch };
			if (c.keys == null) { c.keys = new List<Key>(8) { k }; c.moving = flying; c.seen = now; return; }
			int count = c.keys.Count;
			// Keys older than one second before the replay start are dropped, except the last one
			// before that floor, so interpolation at the start still has a left neighbour.
			// Example: floor 10 and keys at 8, 9, 11: start stops at 1, so only the key at 8 goes.
			float floor = SwingReplay.From - 1f;
			int start = 0;
			while (start + 1 < count && c.keys[start + 1].t < floor) start++;
			if (start > 0) { c.keys.RemoveRange(0, start); count -= start; }
			if (flying && !c.moving) { // re-dated to when they were still
				// Without this copy, replay would interpolate from the last still key across the
				// whole still stretch, and the flock would drift before it really took off.
				var still = c.keys[count - 1]; still.t = c.seen; c.keys.Add(still); count++;
			}
			// Key added when the state changed, or while flying once 0.05 s have passed since the
			// last key.
			if (flying != c.moving || flying && now - c.keys[count - 1].t >= 0.05f) c.keys.Add(k);
			c.moving = flying;
			c.seen = now;
		}

		/// <summary>
		/// Binary search leaves hi at the first key whose time is at or after t; a and b are the
		/// keys around it, clamped to the ends. Example: keys at 1.00 and 1.05 and t = 1.02 give hi
		/// = 1, u = 0.4. Past the last key, a and b are both the last key, so the flock holds
		/// there. The ledge switches at u = 0.5 rather than blending.
		/// </summary>
		void Replay(float t) {
			_replayed = true;
			foreach (var c in _cards) {
				var keys = c.keys;
				bool active = keys != null && keys.Count > 0 && t >= keys[0].t - 0.05f;
				// a card with nothing taped before t is hidden
				if (c.mr != null && c.mr.enabled != active) { c.mr.enabled = active; c.hid = !active; }
				if (!active) continue;
				int lo = 0, hi = keys.Count;
				while (lo < hi) { int mid = (lo + hi) >> 1; if (keys[mid].t < t) lo = mid + 1; else hi = mid; }
				var a = keys[Mathf.Max(0, hi - 1)];
				var b = keys[Mathf.Min(keys.Count - 1, hi)];
				float u = b.t - a.t > 1e-5f ? Mathf.Clamp01((t - a.t) / (b.t - a.t)) : 0;
				PlaceAt(c, Vector3.LerpUnclamped(a.flock, b.flock, u), Mathf.Lerp(a.blend, b.blend, u),
					u < 0.5f ? a.ledge : b.ledge, t);
			}
		}

		/// <summary>
		/// Returns every card to its live centre, blend and ledge after a replay ends.
		/// </summary>
		void Unreplay() {
			_replayed = false;
			foreach (var c in _cards) {
				if (c.hid && c.mr != null) c.mr.enabled = true;
				c.hid = false;
				Place(c, c.centre);
			}
		}

		void Update() {
			// Without a player motor the whole update is skipped, and the search is retried every
			// frame.
			if (_motor == null) { _motor = FindFirstObjectByType<SwingPlayerMotor>(); if (_motor == null) return; }
			var cam = Camera.main;
			if (cam == null) return;
			// A failed Build disables this component, so no cards are ever made.
			if (_mat == null && !Build()) { enabled = false; return; }

			var player = _motor.transform.position;
			var eye = cam.transform.position;
			var fwd = cam.transform.forward;
			// Cosine of a view half-angle: half the vertical FOV widened by aspect (when above 1)
			// plus 4°, capped at 80°. Example: FOV 60 and aspect 16:9 give 57.3°, cos ≈ 0.54; a
			// direction whose dot with forward exceeds this counts as in view.
			float cosHalf = Mathf.Cos(Mathf.Min(80f, cam.fieldOfView * 0.5f * Mathf.Max(1, cam.aspect) + 4f) * Mathf.Deg2Rad);
			// Capped so a long frame can't move flocks far in one step.
			float dt = Mathf.Min(Time.deltaTime, 0.05f);

			// rewatch
			if (SwingReplay.Replaying) { Replay(SwingReplay.PoseTime); return; }
			if (_replayed) Unreplay();

			// Nothing is seeded until the city has more than 50 boxes.
			if (Time.time >= _checkAt && SwingCityBoxes.Boxes.Count > 50) {
				_checkAt = Time.time + 0.5f;
				Crosshair(player, eye, fwd, cosHalf);
				if (++_keepTick % 2 == 0) Keep(player, eye, fwd, cosHalf);
			}
			if (Time.time >= _flightAt) {
				_flightAt = Time.time + Random.Range(7f, 13f);
				SomeGoUp(player, eye, fwd, cosHalf);
			}

			bool recording = SwingReplay.Recording;
			foreach (var c in _cards) {
				if (c.phase == Phase.Perched) {
					// Takeoff from a point 5 units behind the centre keeps the flock's existing
					// away direction.
					if (Time.time > c.dwellUntil) GoUp(c, c.centre - c.away * 5f);
				} else Fly(c, player, eye, fwd, cosHalf, dt);
				// Every card is taped every frame while recording; Tape thins the keys itself.
				if (recording) Tape(c, Time.time);
			}
		}

		/// <summary>
		/// Flying cards are only removed here once Leave has set gone.
		/// </summary>
		void Keep(Vector3 player, Vector3 eye, Vector3 fwd, float cosHalf) {
			// prune perched flocks outside the band; a too-near one in view takes off instead
			for (int i = _cards.Count - 1; i >= 0; i--) {
				var c = _cards[i];
				float d = Flat(c.centre - player).magnitude;
				if (c.gone) { Remove(i); continue; }
				if (c.phase == Phase.Perched) {
					// The keep band, 175–1250, is wider than the 190–1100 band used for picking
					// new roofs.
					if (d >= 175f && d <= 1250f) continue;
					Vector3 to = c.centre - eye;
					float m = to.magnitude;
					// A flock that is too near and in view takes off away from the player; any
					// other flock outside the band is removed.
					if (d < 175f && m > 1f && Vector3.Dot(to / m, fwd) > cosHalf) GoUp(c, player);
					else Remove(i);
				}
			}

			// fill up to the target, some flocks arriving from beyond the band
			for (int guard = 0; guard < 2 && _cards.Count < Target; guard++) {
				// Arrivals from beyond the band only start once half the target exists, and then
				// on half the passes.
				bool beyond = _cards.Count >= Target / 2 && Random.value < 0.5f;
				bool inView = Random.value < 0.65f;
				Vector3 beyondPos = default;
				if (beyond) {
					float ang = Random.value * Mathf.PI * 2f;
					float rr = Far + Random.Range(40f, 160f);
					// A start point 40–160 units past Far in a random direction, at height 60–140.
					beyondPos = new Vector3(player.x + Mathf.Cos(ang) * rr, Random.Range(60f, 140f), player.z + Mathf.Sin(ang) * rr);
				}
				// Arrivals need a roof within 520 of their start point, in any direction; the
				// others need one in view 65% of the time.
				int bi = beyond ? PickBox(player, eye, fwd, -2f, Near, Far, beyondPos, 520f)
					: PickBox(player, eye, fwd, inView ? cosHalf : -2f);
				// An in-view search that finds nothing is retried without the view limit.
				if (bi < 0 && !beyond && inView) bi = PickBox(player, eye, fwd, -2f);
				if (bi < 0) break;
				var c = new Card { n = Random.Range(25, 61) };
				c.perch = PerchOn(bi, eye, c.n);
				// A roof whose edge is too short is marked used so it isn't tried again; the pass
				// still counts toward the two-pass guard.
				if (c.perch == null) { _used.Add(bi); continue; }
				_used.Add(bi);
				MakeMesh(c);
				if (beyond) {
					// box stays -1 while arriving, and nextBox holds the claimed roof so Remove
					// can still release it.
					c.box = -1; c.nextBox = bi;
					c.nextPerch = c.perch; c.glideFrom = beyondPos;
					c.glideTo = Centre(c.perch);
					// Example: 1200 units at Speed 12 gives a 100 s glide.
					c.glideTime = Vector3.Distance(beyondPos, c.glideTo) / Speed;
					c.away = Flat(c.glideTo - beyondPos).normalized;
					c.phase = Phase.Glide; c.t = 0; c.blend = 1;
					c.centre = beyondPos;
					Place(c, beyondPos);
					SetBlock(c, true);
				} else {
					c.box = bi;
					c.dwellUntil = Time.time + Random.Range(30f, 150f);
					Vector3 a = Flat(c.centre - player);
					c.away = a.sqrMagnitude > 1f ? a.normalized : Vector3.forward;
				}
				_cards.Add(c);
				_made++;
			}
			if (!_said && _cards.Count >= Target / 2) {
				_said = true;
				Debug.Log($"[SWING] pigeons · {_cards.Count} distant flocks as cards, {Near:0}-{Far:0} m out.");
			}
		}

		/// <summary>
		/// Seeds a flock on the roof under the crosshair if it lies beyond Near and is unclaimed.
		/// At the target count, the perched flock with the lowest dot against forward is replaced,
		/// unless even that one is in view; then it is redirected to the aimed roof through
		/// forcedPerch. With no perched flock, nothing happens.
		/// </summary>
		void Crosshair(Vector3 player, Vector3 eye, Vector3 fwd, float cosHalf) {
			if (!SwingPigeons.AimHit(eye, fwd, Far, out var hit)) return;
			if (Flat(hit - player).magnitude < Near) return;
			int b = SwingPigeons.BoxAt(hit);
			if (b < 0 || _used.Contains(b)) return;
			if (_cards.Count >= Target) {
				// the perched flock least in view
				int worst = -1; float wd = float.MaxValue;
				for (int i = 0; i < _cards.Count; i++) {
					var c = _cards[i];
					if (c.phase != Phase.Perched) continue;
					Vector3 to = c.centre - eye;
					float m = to.magnitude;
					// A flock within 1 unit of the eye is scored 1, as fully in view.
					float d = m > 1f ? Vector3.Dot(to / m, fwd) : 1f;
					if (d < wd) { wd = d; worst = i; }
				}
				if (worst < 0) return;
				if (wd > cosHalf) { // all in view: send that flock to the aimed roof
					var w = _cards[worst];
					var p = PerchOn(b, eye, w.n);
					if (p == null) { _used.Add(b); return; }
					_used.Add(b); w.forcedBox = b; w.forcedPerch = p;
					GoUp(w, player);
					return;
				}
				Remove(worst);
			}
			var c2 = new Card { n = Random.Range(25, 61) };
			c2.perch = PerchOn(b, eye, c2.n);
			if (c2.perch == null) { _used.Add(b); return; }
			c2.box = b; _used.Add(b);
			MakeMesh(c2);
			c2.dwellUntil = Time.time + Random.Range(60f, 150f);
			Vector3 a = Flat(c2.centre - player);
			c2.away = a.sqrMagnitude > 1f ? a.normalized : Vector3.forward;
			_cards.Add(c2);
			_made++;
		}

		void SomeGoUp(Vector3 player, Vector3 eye, Vector3 fwd, float cosHalf) {
			// a random perched flock in view and within 900 m
			Card pick = null;
			int seen = 0;
			foreach (var c in _cards) {
				if (c.phase != Phase.Perched) continue;
				Vector3 to = c.centre - eye;
				float m = to.magnitude;
				if (m < 1f || Vector3.Dot(to / m, fwd) < cosHalf || m > 900f) continue;
				// Reservoir pick: the k-th eligible flock replaces the pick with chance 1/k, so
				// each eligible flock is equally likely in a single pass.
				if (Random.Range(0, ++seen) == 0) pick = c;
			}
			if (pick != null) GoUp(pick, player);
		}

		/// <summary>
		/// Releases both claimed boxes and destroys the object and mesh. Keep walks the list
		/// backward, so RemoveAt never shifts cards it has not yet visited.
		/// </summary>
		void Remove(int i) {
			var c = _cards[i];
			if (c.box >= 0) _used.Remove(c.box);
			if (c.nextBox >= 0) _used.Remove(c.nextBox);
			if (c.go) Destroy(c.go);
			if (c.mesh) Destroy(c.mesh);
			_cards.RemoveAt(i);
		}

		// ---- sites

		int PickBox(Vector3 player, Vector3 eye, Vector3 fwd, float cosHalf, float minD = Near, float maxD = Far,
			Vector3? nearTo = null, float within = 0) {
			// Candidates are unused boxes that are not floor-only, at least 5 by 5 after scaling,
			// with a top between 8 and 450. Each must lie within [minD, maxD] flat distance,
			// within `within` of nearTo when given, and in view when cosHalf > -1.5; callers pass
			// -2 to drop the view test. It returns -1 when no box qualifies.
			var boxes = SwingCityBoxes.Boxes;
			_pool.Clear();
			for (int i = 0; i < boxes.Count; i++) {
				var b = boxes[i];
				if (b.floorOnly || b.w / U < 5f || b.d / U < 5f || _used.Contains(i)) continue;
				float top = b.top / U;
				if (top < 8f || top > 450f) continue;
				var c = new Vector3(b.x / U, top, b.z / U);
				float d = Flat(c - player).magnitude;
				if (d < minD || d > maxD) continue;
				if (nearTo != null && Flat(c - (Vector3)nearTo).magnitude > within) continue;
				if (cosHalf > -1.5f) {
					Vector3 to = c - eye;
					float m = to.magnitude;
					if (m < 1f || Vector3.Dot(to / m, fwd) < cosHalf) continue;
				}
				_pool.Add(i);
			}
			if (_pool.Count == 0) return -1;
			int a = _pool[Random.Range(0, _pool.Count)];
			// Two independent draws, possibly the same box; keeping the closer one biases picks
			// toward nearer roofs.
			int bb = _pool[Random.Range(0, _pool.Count)]; // nearer roof of the two
			float Fd(int i) => Flat(new Vector3(boxes[i].x / U, 0, boxes[i].z / U) - player).sqrMagnitude;
			return Fd(a) <= Fd(bb) ? a : bb;
		}

		/// <summary>
		/// Returns n ledge spots along one roof edge, or null when the edge is too short. Sides 0
		/// and 1 are the +Z and -Z edges, 2 and 3 the +X and -X edges. The edge faced is found by
		/// comparing the eye direction scaled by the roof's other dimension.
		/// </summary>
		static Vector3[] PerchOn(int boxIndex, Vector3 eye, int n) {
			var b = SwingCityBoxes.Boxes[boxIndex];
			float minX = b.MinX / U, maxX = b.MaxX / U;
			float minZ = b.MinZ / U, maxZ = b.MaxZ / U;
			float y = b.top / U + 0.02f;
			Vector3 toEye = Flat(eye - new Vector3((minX + maxX) * 0.5f, 0, (minZ + maxZ) * 0.5f));
			// prefer the side they are being watched from
			int side = Mathf.Abs(toEye.x) * (maxZ - minZ) > Mathf.Abs(toEye.z) * (maxX - minX)
				? (toEye.x > 0 ? 2 : 3) : (toEye.z > 0 ? 0 : 1);
			if (Random.value < 0.25f) side = Random.Range(0, 4);
			// a line along that roof edge, just inside it
			Vector3 a, c;
			if (side == 0) { a = new Vector3(minX, y, maxZ - 0.12f); c = new Vector3(maxX, y, maxZ - 0.12f); }
			else if (side == 1) { a = new Vector3(minX, y, minZ + 0.12f); c = new Vector3(maxX, y, minZ + 0.12f); }
			else if (side == 2) { a = new Vector3(maxX - 0.12f, y, minZ); c = new Vector3(maxX - 0.12f, y, maxZ); }
			else { a = new Vector3(minX + 0.12f, y, minZ); c = new Vector3(minX + 0.12f, y, maxZ); }

			float len = (c - a).magnitude;
			// Example: n = 40 and len = 15 give 14 < 19.2, so two rows. span = min(14, 20 ×
			// 0.46–0.56) ≈ 9.2–11.2.
			int rows = len - 1f < n * 0.48f ? 2 : 1;
			float span = Mathf.Min(len - 1f, n / (float)rows * Random.Range(0.46f, 0.56f));
			// Spans under 2 make the caller mark the box used.
			if (span < 2f) return null;
			Vector3 along = (c - a) / len;
			Vector3 inward = Vector3.Cross(Vector3.up, along);
			Vector3 mid = new Vector3((minX + maxX) * 0.5f, y, (minZ + maxZ) * 0.5f);
			// The inward direction is flipped toward the roof middle, so a second row sits on the
			// roof, not past the edge.
			if (Vector3.Dot(inward, mid - a) < 0) inward = -inward;
			// The start is random, with at least 0.5 left free at each end of the edge.
			Vector3 start = a + along * Random.Range(0.5f, len - 0.5f - span);

			var p = new Vector3[n];
			int perRow = Mathf.CeilToInt(n / (float)rows);
			for (int i = 0; i < n; i++) {
				int row = i / perRow, k = i % perRow;
				// Each bird gets a jittered slot within its row; the second row sits 0.5 further
				// inward.
				p[i] = start + along * (span * (k + Random.Range(0.3f, 0.7f)) / perRow) + inward * (row * 0.5f);
			}
			float deckTop = b.top / U;
			for (int i = 0; i < n; i++) {
				Vector3 q = p[i];
				// Raycasts down from 60 above the deck to rest birds on real geometry. A hit
				// counts only if it faces up (normal y > 0.7) and lies between deck-1 and deck+55;
				// otherwise the flat deck height stays.
				if (Physics.Raycast(new Vector3(q.x, deckTop + 60f, q.z), Vector3.down, out var rh, 64f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
					&& rh.normal.y > 0.7f && rh.point.y > deckTop - 1f && rh.point.y < deckTop + 55f)
					p[i] = new Vector3(q.x, rh.point.y + 0.01f, q.z);
			}
			return p;
		}

		// ---- meshes

		void MakeMesh(Card c) {
			// All four vertices of a bird start at its perch spot. uv gives the quad corner, and
			// uv2 x is ±0.5 with y 0 or 1. Colour red gets a random value per bird and green a
			// coin-flip 0 or 1, the same on all four vertices.
			int n = c.n;
			c.verts = new Vector3[n * 4];
			var uvs = new Vector2[n * 4];
			var uv2 = new Vector2[n * 4];
			var cols = new Color[n * 4];
			var tris = new int[n * 6];
			c.offs = new Vector3[n];
			// each bird's place in the flying flock, flattened vertically
			float spread = 3f + n * 0.18f;
			for (int i = 0; i < n; i++) {
				var off = Random.insideUnitSphere;
				off.y *= 0.35f;
				c.offs[i] = off * spread;
				float wp = Random.value;
				float face = Random.value < 0.5f ? 1f : 0f;
				for (int k = 0; k < 4; k++) {
					int j = i * 4 + k;
					c.verts[j] = c.perch[i];
					uvs[j] = new Vector2(k == 1 || k == 2 ? 1 : 0, k >= 2 ? 1 : 0);
					uv2[j] = new Vector2(k == 1 || k == 2 ? 0.5f : -0.5f, k >= 2 ? 1 : 0);
					cols[j] = new Color(wp, face, 0, 1);
				}
				tris[i * 6 + 0] = i * 4; tris[i * 6 + 1] = i * 4 + 1; tris[i * 6 + 2] = i * 4 + 2;
				tris[i * 6 + 3] = i * 4;  tris[i * 6 + 4] = i * 4 + 2; tris[i * 6 + 5] = i * 4 + 3;
			}
			c.mesh = new Mesh { name = "PigeonCards" };
			// Marked dynamic because PlaceAt rewrites every vertex each frame.
			c.mesh.MarkDynamic();
			c.mesh.vertices = c.verts;
			c.mesh.uv = uvs;
			c.mesh.uv2 = uv2;
			c.mesh.colors = cols;
			c.mesh.triangles = tris;
			c.centre = Centre(c.perch);
			// The bounds start as 600 m around the first centre. Vertices move without bounds being
			// recalculated, so PlaceAt moves the bounds with the flock.
			c.mesh.bounds = new Bounds(c.centre, Vector3.one * 600f);

			c.go = new GameObject("PigeonCards", typeof(MeshFilter), typeof(MeshRenderer));
			c.go.transform.SetParent(transform, false);
			c.go.GetComponent<MeshFilter>().sharedMesh = c.mesh;
			c.mr = c.go.GetComponent<MeshRenderer>();
			c.mr.sharedMaterial = _mat;
			c.mr.shadowCastingMode = ShadowCastingMode.Off;
			c.mr.receiveShadows = false;
			c.mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
			c.mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
			// The sitting block matches flyingShown's default of false.
			c.mr.SetPropertyBlock(_sitBlock);
		}

		/// <summary>
		/// Starts takeoff away from `from`. The rally point lies 15–40 outward and 14–28 up, and
		/// the circle radius is 22–45. The start angle is the flock's bearing from the rally point,
		/// so the wheel begins on the side where the flock is. With leave set, the flock goes to
		/// Leave instead of Wheel.
		/// </summary>
		void GoUp(Card c, Vector3 from, bool leave = false) {
			c.phase = Phase.TakeOff; c.t = 0;
			c.leaving = leave;
			Vector3 a = Flat(c.centre - from);
			c.away = a.sqrMagnitude > 1f ? a.normalized : Vector3.forward;
			c.rally = c.centre + c.away * Random.Range(15f, 40f) + Vector3.up * Random.Range(14f, 28f);
			c.radius = Random.Range(22f, 45f);
			c.dir = Random.value < 0.5f ? -1f : 1f;
			c.angle = Mathf.Atan2(c.centre.z - c.rally.z, c.centre.x - c.rally.x);
			c.wheelFor = Random.Range(3f, 7f);
			c.glideFrom = c.centre;
		}

		// ---- flight

		void Fly(Card c, Vector3 player, Vector3 eye, Vector3 fwd, float cosHalf, float dt) {
			// Advances the current phase, then stores the new centre, places the birds, and swaps
			// the property block when blend crosses 0.3.
			c.t += dt;
			Vector3 pos;
			switch (c.phase) {
				case Phase.TakeOff: {
					// Smoothstep over 1.6 s. Example: at t = 0.8, b = 0.5, so the flock is 30% of
					// the way to the circle and 4 units up.
					float k = Mathf.Clamp01(c.t / 1.6f);
					float b = k * k * (3 - 2 * k);
					c.blend = b;
					var q = c.rally + new Vector3(Mathf.Cos(c.angle), 0, Mathf.Sin(c.angle)) * c.radius;
					pos = Vector3.Lerp(c.glideFrom, q, b * 0.6f) + Vector3.up * (8f * b);
					if (k >= 1f) { c.phase = c.leaving ? Phase.Leave : Phase.Wheel; c.t = 0; c.glideFrom = pos; }
					break;
				}
				case Phase.Wheel: {
					// Angle step Speed/radius keeps the ground speed at Speed; radius 30 gives 0.4
					// rad/s.
					c.angle += c.dir * Speed / c.radius * dt;
					var q = c.rally + new Vector3(Mathf.Cos(c.angle), 0, Mathf.Sin(c.angle)) * c.radius
						+ Vector3.up * (Mathf.Sin(c.t * 0.6f) * 3f);
					// Eases from the takeoff end point onto the circle over 2 s, so the flock
					// doesn't jump.
					pos = Vector3.Lerp(c.glideFrom, q, Mathf.Clamp01(c.t / 2f));
					if (c.t > c.wheelFor) {
						int nb;
						Vector3[] perch;
						if (c.forcedPerch != null) {
							nb = c.forcedBox; perch = c.forcedPerch;
							c.forcedPerch = null; c.forcedBox = -1;
						} else {
							// On 60% of tries only roofs in view count; a roof must lie 200–Far
							// from the player and within 420 of the rally point.
							nb = PickBox(player, eye, fwd, Random.value < 0.6f ? cosHalf : -2f, minD: 200f, maxD: Far, nearTo: c.rally, within: 420f);
							if (nb < 0) nb = PickBox(player, eye, fwd, -2f, minD: 200f, maxD: Far, nearTo: c.rally, within: 420f);
							perch = nb >= 0 ? PerchOn(nb, eye, c.n) : null;
						}
						if (perch != null) {
							c.nextBox = nb; _used.Add(nb);
							c.nextPerch = perch; c.retries = 0;
							c.glideFrom = pos; c.glideTo = Centre(perch);
							// Example: 120 units gives a 10 s glide; shorter glides last at least
							// 3 s.
							c.glideTime = Mathf.Max(3f, Vector3.Distance(pos, c.glideTo) / Speed);
							c.phase = Phase.Glide; c.t = 0;
						} else if (++c.retries < 4) c.wheelFor = c.t + Random.Range(3f, 5f); // nothing free nearby: wheel a while
						else { c.phase = Phase.Leave; c.t = 0; c.glideFrom = pos; }
					}
					break;
				}
				case Phase.Glide: {
					float k = Mathf.Clamp01(c.t / c.glideTime);
					float sm = k * k * (3 - 2 * k);
					pos = Vector3.Lerp(c.glideFrom, c.glideTo, sm) + Vector3.up * (Mathf.Sin(k * Mathf.PI) * 10f);
					// Blend stays 1 until the last 1.6 s, then falls to 0. Example: glideTime 3 at
					// t = 2.2 gives (2.2 - 1.4) / 1.6 = 0.5.
					c.blend = 1f - Mathf.Clamp01((c.t - (c.glideTime - 1.6f)) / 1.6f);
					if (k >= 1f) {
						// The old roof is released only on landing, and the new one stays claimed.
						if (c.box >= 0) _used.Remove(c.box);
						c.box = c.nextBox; c.nextBox = -1;
						c.perch = c.nextPerch; c.nextPerch = null;
						c.blend = 0f; c.phase = Phase.Perched;
						c.centre = Centre(c.perch);
						c.dwellUntil = Time.time + Random.Range(60f, 150f);
						Place(c, c.centre);
						SetBlock(c, false);
						// Returns early because landing has already placed the birds and set the
						// block.
						return;
					}
					break;
				}
				default: { // Leave
					// Straight out at Speed, climbing 1.8 per second; gone after 30 s or past Far
					// + 200, and Keep removes it later.
					pos = c.glideFrom + c.away * (Speed * c.t) + Vector3.up * (c.t * 1.8f);
					if (c.t > 30f || Flat(pos - player).magnitude > Far + 200f) { c.gone = true; return; }
					break;
				}
			}
			c.centre = pos;
			Place(c, pos);
			bool flying = c.blend > 0.3f;
			if (flying != c.flyingShown) SetBlock(c, flying);
		}

		// Perched (blend 0) birds sit on their ledge; in flight each keeps its offset plus a bob.
		void Place(Card c, Vector3 flock) { PlaceAt(c, flock, c.blend, c.phase == Phase.Glide && c.nextPerch != null ? c.nextPerch : c.perch, Time.time); }

		// also used by replay with taped values
		void PlaceAt(Card c, Vector3 flock, float blend, Vector3[] ledge, float t) {
			// Does nothing before a mesh or ledge exists.
			if (ledge == null || c.verts == null) return;
			for (int i = 0; i < c.n; i++) {
				var bob = c.offs[i];
				float a = 0.88f + 0.24f * Mathf.Repeat(i * 0.618034f, 1f); // 0.88..1.12, so their bobs drift apart
				float p = t * a;
				bob += new Vector3(Mathf.Sin(p * 1.3f + i * 1.7f), Mathf.Sin(p * 1.9f + i * 0.9f) * 0.4f,
					Mathf.Cos(p * 1.1f + i * 2.3f)) * 1.2f;
				// Blend 0 puts each bird exactly on its ledge spot, and 1 puts it at its bobbing
				// offset from the flock centre.
				var pos = Vector3.Lerp(ledge[i], flock + bob, blend);
				int j = i * 4;
				c.verts[j] = c.verts[j + 1] = c.verts[j + 2] = c.verts[j + 3] = pos;
			}
			c.mesh.vertices = c.verts;
			// The 600-unit bounds follow the blended centre, because vertices move without bounds
			// being recalculated.
			c.mesh.bounds = new Bounds(Vector3.Lerp(Centre(ledge), flock, blend), Vector3.one * 600f);
		}

		// ---- interface

		// Perched flocks within the radius take off.
		public static void Disturb(Vector3 at, float radius) {
			// Each perched flock within the radius takes off away from `at`; nothing happens
			// without a live instance.
			if (_instance == null) return;
			foreach (var c in _instance._cards)
				if (c.phase == Phase.Perched && (c.centre - at).sqrMagnitude < radius * radius)
					_instance.GoUp(c, at);
		}

		static Vector3 Centre(Vector3[] p) {
			var s = Vector3.zero;
			foreach (var v in p) s += v;
			// The mean of the points, or zero for an empty array.
			return p.Length == 0 ? Vector3.zero : s / p.Length;
		}
		static Vector3 Flat(Vector3 v) => new(v.x, 0, v.z);

		// 416x32: thirteen 32x32 frames, 0 sitting and 1..12 through the wingbeat.

		bool Build() {
			// Looks up the BirdCard shader, builds the material with its painted sheet, and makes
			// the flying and sitting property blocks; it returns false when the shader is absent
			// or unsupported.
			var sh = Shader.Find("Swing/BirdCard");
			if (sh == null || !sh.isSupported) {
				Debug.LogWarning("[SWING] pigeons · Swing/BirdCard is missing or unsupported: no distant birds.");
				return false;
			}
			_mat = new Material(sh) { name = "PigeonCard", mainTexture = Paint() };
			_mat.SetFloat("_Size", 0.48f);
			_mat.SetFloat("_Frames", Speed);
			_flyBlock = new MaterialPropertyBlock(); _flyBlock.SetFloat("_Flying", 1f);
			_sitBlock = new MaterialPropertyBlock(); _sitBlock.SetFloat("_Flying", 0f);
			return true;
		}

		static Texture2D Paint() {
			// A 416 × 32 texture with mipmaps.
			var t = new Texture2D(13 * 32, 32, TextureFormat.RGBA32, true) { name = "PigeonCardFrames" };
			t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear;
			const int F = 13; // 0 sitting, 1..12 along the flap
			const int Wing = 32; // each frame 32x32
			var px = new Color32[F * Wing * Wing];
			var trunk = new Color(0.6f, 0.63f, 0.7f);
			var trunkD = new Color(0.28f, 0.3f, 0.35f);
			var head = new Color(0.7f, 0.72f, 0.78f);
			var wingD = new Color(0.34f, 0.5f, 0.44f);
			for (int f = 0; f <= WingFrames; f++) {
				// s is 1 at frame 1 and -1 at frame 7; frame 0 uses s = 0. eu and ed split s into
				// its up and down parts.
				float s = f == 0 ? 0 : Mathf.Cos(Mathf.PI * 2 * (f - 1) / Speed);
				float eu = Mathf.Max(0, s), ed = Mathf.Max(0, -s);
				// Moves a wing parameter from its level value toward the up or down value. At
				// frame 4, s = 0, so the level values are used.
				float W(float level, float up, float down) => level + (up - level) * eu + (down - level) * ed;
				for (int y = 0; y < Wing; y++) {
					for (int x = 0; x < Wing; x++) {
						float px0 = x + 0.5f, py0 = y + 0.5f;
						Color c = new Color(0, 0, 0, 0);
						void Put(float v, Color col) {
							// Alpha is 1 wherever v ≤ 5/6 and fades to 0 at v = 1; later shapes
							// paint over earlier ones.
							if (v < 1) { float a = Mathf.Clamp01((1 - v) * 6); // soft edge
								c = Color.Lerp(c, new Color(col.r, col.g, col.b, 1), a); c.a = Mathf.Max(c.a, a); }
						}
						if (f == 0) { // sitting
							Put(Ell(px0, py0, 7.5f, 10f, 5.5f, 1.8f, -18), trunkD); // tail
							Put(Ell(px0, py0, 15, 11.5f, 8.5f, 5.4f, 8), trunk);
							Put(Ell(px0, py0, 15, 9, 7, 3, 8), head);
							Put(Ell(px0, py0, 13.5f, 12.5f, 5, .9f, 8), trunkD); // neck band shadow
							Put(Ell(px0, py0, 20.5f, 15.5f, 3.2f, 3.8f, 0), wingD);
							Put(Ell(px0, py0, 22.5f, 18.5f, 3.2f, 3.1f, 0), trunk);
							Put(Ell(px0, py0, 25.8f, 18, 1.6f, .7f, -10), trunkD);
							Put(Ell(px0, py0, 14.5f, 4.8f, .6f, 2, 0), new Color(0.75f, 0.42f, 0.42f));
							Put(Ell(px0, py0, 16.8f, 4.8f, .6f, 2, 0), new Color(0.75f, 0.42f, 0.42f));
						} else {
							Put(Ell(px0, py0, 7.5f, 15.5f, 4.5f, 1.5f, 4), trunkD);
							Put(Ell(px0, py0, 15.5f, 15.5f, 8, 3.3f, 0), trunk);
							Put(Ell(px0, py0, 15.5f, 14.2f, 6.5f, 1.8f, 0), head);
							Put(Ell(px0, py0, 23, 16.5f, 2.7f, 2.6f, 0), trunk);
							Put(Ell(px0, py0, 25.8f, 16.2f, 1.4f, .6f, -8), trunkD);
							Put(Ell(px0, py0, W(14.5f, 14, 14), W(18.2f, 23, 9), W(7.5f, 2.8f, 2.6f), W(1.8f, 7, 6.5f), W(0, 14, -14)), trunk);
							Put(Ell(px0, py0, W(8, 12.8f, 12.6f), W(18.2f, 28, 4), W(2, 1.6f, 1.5f), W(1.2f, 2.4f, 2.2f), W(0, 14, -14)), trunkD);
						}
						// Frame f takes columns f*32 to f*32+31, and each row is 416 pixels long.
						px[y * F * Wing + f * Wing + x] = c;
					}
				}
			}
			t.SetPixels32(px);
			// Builds the mipmaps and drops the CPU copy of the pixels.
			t.Apply(true, true);
			return t;
		}

		// Below 1 inside an ellipse centred at (cx, cy) with radii rx, ry, turned by rotDeg.
		static float Ell(float x, float y, float cx, float cy, float rx, float ry, float rotDeg) {
			// Rotates the offset into the ellipse's frame; the result is 1 on the boundary and
			// grows outside it.
			float a = rotDeg * Mathf.Deg2Rad;
			float dx = x - cx, dy = y - cy;
			float u = dx * Mathf.Cos(a) + dy * Mathf.Sin(a);
			float v = -dx * Mathf.Sin(a) + dy * Mathf.Cos(a);
			return u * u / (rx * rx) + v * v / (ry * ry);
		}
	} // class
} // namespace
