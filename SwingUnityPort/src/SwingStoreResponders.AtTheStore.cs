/*
 * Handles the store scene for the responders: it measures the street in front of the store, plans
 * where the engine and two cruisers park, calls them in, runs per-tick duties, and tears
 * everything down again. ReadyStore must succeed first; it creates the root object, sets live and
 * queues the vehicle and crew spawns. AtDoor and Waiting decide when CallStore fires. CallStore
 * settles the three trucks onto their planned spots before PostsStore derives the tape, perimeter
 * and traffic posts from them. Clear resets all shared state and destroys what the scene owns, and
 * Tidy calls it once the player has left. Holed and Outside cut openings into meshes, recording
 * each result in _made so that Clear can release it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace Swing.UnityPort {
public sealed partial class SwingStoreResponders : MonoBehaviour {
private sealed partial class Response {
	/// <summary>
	/// Builds a copy of src that drops faces chosen by dropFace and removes whatever lies inside
	/// any cut box. Each triangle becomes a list of convex pieces, which are clipped against each
	/// box in turn and then fan-triangulated into fresh, unshared vertices.
	/// </summary>
	Mesh Holed(Mesh src, Func<Vector3, bool> dropFace, params Bounds[] cut) {
		Vector3[] verts = src.vertices;
		Vector3[] norms = src.normals;
		Vector2[] uvs = src.uv;
		int[] tris = src.triangles;
		// Normals and UVs are used only when there is exactly one per vertex; otherwise corners
		// get zero and normals are recalculated at the end.
		bool hasN = norms != null && norms.Length == verts.Length;
		bool hasU = uvs != null && uvs.Length == verts.Length;
		var outV = new List<Vector3>(tris.Length * 2);
		var outN = new List<Vector3>(tris.Length * 2);
		var outU = new List<Vector2>(tris.Length * 2);
		var outT = new List<int>(tris.Length * 2);
		var pieces = new List<List<Corner>>(8);
		var next = new List<List<Corner>>(8);
		for (int t = 0; t + 2 < tris.Length; t += 3) {
			Vector3 a = verts[tris[t]], b = verts[tris[t + 1]], c = verts[tris[t + 2]];
			Vector3 face = Vector3.Cross(b - a, c - a);
			// Degenerate triangles, with a cross product near zero, are never passed to dropFace,
			// since normalizing them would be meaningless.
			if (dropFace != null && face.sqrMagnitude > 1e-14f && dropFace(face.normalized)) continue;
			var tri = new List<Corner>(3);
			for (int k = 0; k < 3; k++) {
				int v = tris[t + k];
				tri.Add(new Corner { p = verts[v], n = hasN ? norms[v] : Vector3.zero, u = hasU ? uvs[v] : Vector2.zero });
			}
			pieces.Clear();
			pieces.Add(tri);
			for (int h = 0; cut != null && h < cut.Length; h++) {
				next.Clear();
				for (int q = 0; q < pieces.Count; q++) {
					List<Corner> poly = pieces[q];
					// Pieces whose bounding box misses this cut pass through untouched, so
					// clipping is only done where it can change something.
					var box = new Bounds(poly[0].p, Vector3.zero);
					for (int k = 1; k < poly.Count; k++) box.Encapsulate(poly[k].p);
					if (!box.Intersects(cut[h])) next.Add(poly);
					else Outside(poly, cut[h], next);
				}
				// Swapping the two lists reuses their storage; after the last box, pieces holds
				// the surviving polygons.
				var swap = pieces; pieces = next; next = swap;
			}
			for (int q = 0; q < pieces.Count; q++) {
				List<Corner> poly = pieces[q];
				int first = outV.Count;
				for (int k = 0; k < poly.Count; k++) {
					outV.Add(poly[k].p);
					// Interpolated normals can shrink or cancel out, so each one is renormalized,
					// and one that is near zero falls back to up.
					outN.Add(poly[k].n.sqrMagnitude > 1e-12f ? poly[k].n.normalized : Vector3.up);
					outU.Add(poly[k].u);
				}
				// Fan triangulation from corner 0 is valid because every piece stays convex: a
				// triangle clipped by half-spaces. A pentagon yields 3 triangles.
				for (int k = 1; k + 1 < poly.Count; k++) {
					outT.Add(first);
					outT.Add(first + k);
					outT.Add(first + k + 1);
				}
			}
		}
		var m = new Mesh { name = src.name + " (its doorways open)" };
		// The 16-bit index format tops out at 65535, so large results switch to 32-bit indices.
		if (outV.Count > 60000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
		m.SetVertices(outV);
		m.SetUVs(0, outU);
		m.SetTriangles(outT, 0);
		if (hasN) m.SetNormals(outN);
		else m.RecalculateNormals();
		m.RecalculateBounds();
		_made.Add(m);
		return m;
	}
	/// <summary>
	/// Appends to into the parts of the convex polygon that lie outside box. Each of the six face
	/// planes in turn splits what is left: the part beyond that plane is emitted, and the part on
	/// the box side is clipped further. Whatever lies inside all six planes is dropped.
	/// </summary>
	static void Outside(List<Corner> poly, Bounds box, List<List<Corner>> into) {
		var left = new List<Corner>(poly);
		for (int side = 0; side < 6; side++) {
			// side 0..5 maps to axis 0,0,1,1,2,2, taking the min plane on even sides and the max
			// plane on odd sides.
			int axis = side >> 1;
			bool low = (side & 1) == 0;
			float plane = low ? box.min[axis] : box.max[axis];
			_clipIn.Clear();
			_clipOut.Clear();
			for (int i = 0; i < left.Count; i++) {
				Corner a = left[i];
				Corner b = left[(i + 1) % left.Count];
				// A positive distance means the box side of this plane. For the max plane the sign
				// is flipped so the test stays da >= 0.
				float da = low ? a.p[axis] - plane : plane - a.p[axis];
				float db = low ? b.p[axis] - plane : plane - b.p[axis];
				if (da >= 0f) _clipIn.Add(a);
				else _clipOut.Add(a);
				if ((da >= 0f) != (db >= 0f)) {
					// This is the fraction along a→b where the edge meets the plane. For example,
					// da = 0.5 and db = -1.5 give k = 0.25.
					float k = da / (da - db);
					var cross = new Corner { p = Vector3.LerpUnclamped(a.p, b.p, k), n = Vector3.LerpUnclamped(a.n, b.n, k), u = Vector2.LerpUnclamped(a.u, b.u, k) };
					_clipIn.Add(cross);
					_clipOut.Add(cross);
				}
			}
			// _clipIn and _clipOut are shared buffers that get cleared on the next side, so they
			// are copied before being kept.
			if (_clipOut.Count >= 3) into.Add(new List<Corner>(_clipOut));
			// Once less than a triangle remains on the box side, nothing more can lie outside the
			// later planes.
			if (_clipIn.Count < 3) return;
			left = new List<Corner>(_clipIn);
		}
	}
	/// <summary>
	/// Builds a box from min/max extents: the centre is the midpoint minus at, and both centre and
	/// size are divided by U. For example, x 1..3 with at.x 0 and U 2 gives centre x 1 and size x
	/// 1.
	/// </summary>
	static Bounds Cut(float x0, float x1, float y0, float y1, float z0, float z1, Vector3 at) {
		return new Bounds((new Vector3(x0 + x1, y0 + y1, z0 + z1) * 0.5f - at) / U, new Vector3(x1 - x0, y1 - y0, z1 - z0) / U);
	}
	/// <summary>
	/// Drops p onto the highest static surface found within 2 above to 4 below it. Hits on the
	/// scene's own objects, the motor, non-kinematic bodies and actors are ignored. With no hit, p
	/// falls back to the street height, scaled through U.
	/// </summary>
	Vector3 Ground(Vector3 p) {
		// Layer 2 is Unity's built-in Ignore Raycast layer, which is masked out. Hits beyond the
		// size of _down are lost.
		int n = Physics.RaycastNonAlloc(p + Vector3.up * 2f, Vector3.down, _down, 6f, ~(1 << 2), QueryTriggerInteraction.Ignore);
		float best = float.NegativeInfinity;
		for (int i = 0; i < n; i++) {
			Collider c = _down[i].collider;
			if (c == null) continue;
			if (_root != null && c.transform.IsChildOf(_root)) continue;
			if (Motor != null && c.transform.IsChildOf(Motor.transform)) continue;
			if (c.attachedRigidbody != null && !c.attachedRigidbody.isKinematic) continue;
			if (c.GetComponentInParent<SwingActor>() != null) continue;
			if (_down[i].point.y > best) best = _down[i].point.y;
		}
		if (best > float.NegativeInfinity) {
			p.y = best;
			return p;
		}
		p.y = SwingCityBoxes.StreetSurfaceHeightAt(p.x * U, p.z * U) / U;
		return p;
	}
	/// <summary>
	/// A spot counts as clear only near the origin's height, within 0.45 at the store and 1.5
	/// elsewhere, and only if a body-sized capsule from 0.35 to 1.5 up overlaps nothing.
	/// </summary>
	bool StandClear(Vector3 at) {
		if (Mathf.Abs(at.y - _o.y) > (store ? 0.45f : 1.5f)) return false;
		return !Physics.CheckCapsule(at + Vector3.up * 0.35f, at + Vector3.up * 1.5f, 0.28f, ~(1 << 2), QueryTriggerInteraction.Ignore);
	}
	bool InSight(Vector3 at) {
		Camera cam = Cam != null ? Cam : Camera.main;
		if (cam == null) return false;
		Vector3 vp = cam.WorldToViewportPoint(at);
		// The point must be in front of the camera, within 520 deep, and inside the viewport with
		// a 12% margin on each edge.
		if (vp.z <= 0f || vp.z > 520f || vp.x < -0.12f || vp.x > 1.12f || vp.y < -0.12f || vp.y > 1.12f) return false;
		Vector3 eye = cam.transform.position;
		Vector3 to = at - eye;
		float dist = to.magnitude;
		if (dist < 1f) return true;
		// The ray stops 0.5 short so the target's own surface does not count. Any remaining hit
		// that belongs neither to this scene nor to the motor blocks the view, whatever its order.
		int n = Physics.RaycastNonAlloc(eye, to / dist, _sight, dist - 0.5f, ~(1 << 2), QueryTriggerInteraction.Ignore);
		for (int i = 0; i < n; i++) {
			Collider c = _sight[i].collider;
			if (c == null) continue;
			if (_root != null && c.transform.IsChildOf(_root)) continue;
			if (Motor != null && c.transform.IsChildOf(Motor.transform)) continue;
			return false;
		}
		return true;
	}
	public void Clear(string why, bool now = false) {
		// Captured first because live and _root are reset below; the log at the end only fires if
		// something was actually up.
		bool was = live || _root != null;
		foreach (Rescued r in _rescued) {
			if (r.blanket != null) Destroy(r.blanket.gameObject);
			if (r.mask != null) Destroy(r.mask.gameObject);
			if (r.bottle != null) Destroy(r.bottle.gameObject);
			if (r.tube != null) Destroy(r.tube.gameObject);
		}
		_rescued.Clear();
		_tubes.Clear();
		if (_cuffs != null) Destroy(_cuffs.gameObject);
		_cuffs = null;
		_fourA = null;
		_fourBody = null;
		_cop = null;
		_arrest = -1;
		_fourDownAt = -1f;
		foreach (Hand h in _hands) {
			if (h.talk != null) Destroy(h.talk);
			h.talk = null;
			if (h.carry != null) Destroy(h.carry.gameObject);
			h.carry = null;
			if (h.c != null) h.c.crouch = 0f;
			// now is passed through to Release for each hand.
			Release(h.s, now);
		}
		// Seat bodies are discarded before the rides are cleared.
		foreach (Truck tr in _trucks)
			if (tr.seatBody != null && !tr.seatBody.Over) tr.seatBody.Discard();
		foreach (Hand h in _hands) {
			if (h.ride != null) SwingCabCrew.Clear(h.ride);
			h.ride = null;
		}
		foreach (Truck tr in _trucks) {
			// Vans listed in _takenEngines keep their damage record; every other van shell is
			// forgotten.
			if (tr.van != null && tr.van.Shell != null && !_takenEngines.Contains(tr.van)) SwingCarDamage.Forget(tr.van.Shell);
			if (tr.shell != null) {
				if (SwingLooseCars.Holds(tr.shell)) SwingLooseCars.Release(tr.shell);
				tr.loose = false;
				SwingCarDamage.Forget(tr.shell);
			}
		}
		if (_root != null) Destroy(_root.gameObject);
		_root = null;
		// Generated meshes are handed to SwingFidelityCar.Release rather than destroyed here.
		for (int i = 0; i < _made.Count; i++) SwingFidelityCar.Release(_made[i]);
		_made.Clear();
		for (int i = 0; i < _ownedMats.Count; i++)
			if (_ownedMats[i] != null) Destroy(_ownedMats[i]);
		_ownedMats.Clear();
		_hands.Clear();
		_trucks.Clear();
		_tapes.Clear();
		_tapeBuilt.Clear();
		_coneSpots.Clear();
		_coneLine.Clear();
		_medicFor.Clear();
		_queue.Clear();
		_queued = 0;
		_amb = null;
		_p1 = _p2 = _engine = null;
		_anyWreck = false;
		_cones = null;
		_roll = null;
		_bundle = null;
		_nozzle = null;
		_drops = null;
		_mist = null;
		_hoseSound = null;
		_hoseLp = null;
		_wet = null;
		_hoseMesh = null;
		_hoseT = null;
		_lineLaid = _charged = _waterOn = _flowing = _nozzleHeld = _packing = _leftOff = false;
		_quietFor = 0f;
		_laid = 0f;
		_chargeFront = -1f;
		_laidAt = _chargedAt = -1f;
		_wetK = 0f;
		_route.Clear();
		_routeAt.Clear();
		_routeLen = 0f;
		live = called = over = false;
		_subText = null;
		// Marks the blockers for rebuilding after the scene is gone.
		_blockersDirty = true;
		if (was && why != null) Debug.Log("[SWING] responders · put away (" + why + ")");
	}
	public bool PoliceParked { get { return _p1 != null && _p1.parked; } }
	public bool EngineParked { get { return _engine != null && _engine.parked; } }
	/// <summary>
	/// Fails if the store isn't ready or either flattened axis has a squared length below 0.5. away
	/// is +1 or -1, depending on which side of the kerb StreetAway lies along _ax.
	/// </summary>
	bool MeasureStore() {
		if (!SwingJewelryStore.Ready) return false;
		_o = SwingJewelryStore.InStore(Vector3.zero);
		_ax = Flat(SwingJewelryStore.Dir(Vector3.right));
		_az = Flat(SwingJewelryStore.Dir(Vector3.forward));
		if (_ax.sqrMagnitude < 0.5f || _az.sqrMagnitude < 0.5f) return false;
		_ax.Normalize();
		_az.Normalize();
		Vector3 kerb = SwingJewelryStore.Kerb;
		float away = Vector3.Dot(SwingJewelryStore.StreetAway - kerb, _ax) >= 0f ? 1f : -1f;
		return Lanes(kerb, away);
	}
	public bool ReadyStore() {
		// This is set even when measuring fails; it is zero when the store isn't ready.
		fireAt = SwingJewelryStore.Ready ? SwingJewelryStore.Door : Vector3.zero;
		if (!MeasureStore()) {
			Debug.Log("[SWING] responders · no street in front of the store to come in along (" + _run.ToString("0") + " m): none this time");
			return false;
		}
		// Nothing is created when measuring fails, so live stays false and AtDoor does nothing.
		_root = new GameObject("~StoreResponders~nomerge").transform;
		SwingReplay.Container(_root);
		live = true;
		PlanStore();
		_queue.Clear();
		_queued = 0;
		// The spawns are queued in order: the two cruisers, the engine, the ambulance, then the
		// crew. _queued restarts at zero.
		_queue.Add(() => _p1 = MakeCruiser(1));
		_queue.Add(() => _p2 = MakeCruiser(2));
		_queue.Add(() => _engine = MakeEngine());
		_queue.Add(() => _amb = MakeAmbulance());
		_queue.Add(Crew);
		Debug.Log("[SWING] responders · ready: the street measured (the near lanes run " + (_flow > 0f ? "+x" : "-x") + ", the kerb line " + (-_zEdge).ToString("0.0") + " m out); when the five's van goes they come in from the " + (_far ? "van's end down the far lane" : "other end down the near lane") + " (" + _run.ToString("0") + " m of street); cruisers angled in at " + _angle.ToString("0") + " deg");
		return true;
	}
	void PlanStore() {
		_headE = new Vector2(_dir, 0f);
		_spotE = new Vector2(-11.053254f, _zEdge - 0.22f - 1.2721894f);
		Angle();
		float sin = Mathf.Sin(_angle * Mathf.Deg2Rad);
		float cos = Mathf.Cos(_angle * Mathf.Deg2Rad);
		_headP = new Vector2(_dir * cos, sin);
		// halfX is half the x-extent of a car of CarL by CarW rotated by _angle, and z insets that
		// car's rotated half-depth from _zEdge by 0.3. If CarL were 4.8 and CarW 2 at 30°, halfX
		// is about 2.58, nearX 8.48 and farX 14.94.
		float halfX = (CarL * cos + CarW * sin) * 0.5f;
		float z = _zEdge - 0.3f - (CarL * sin + CarW * cos) * 0.5f;
		float nearX = 5.9f + halfX;
		// The far car starts 1.3 past the near car's far edge, and the near car's near edge sits
		// at x 5.9.
		float farX = nearX + 2f * halfX + 1.3f;
		bool up = _dir > 0f;
		_spotP1 = new Vector2(up ? farX : nearX, z);
		_spotP2 = new Vector2(up ? nearX : farX, z);
	}
	void CallStore(string why) {
		// PostsStore runs after the three Settle calls and reads each truck's spotL and headL.
		_wailAt = _t + SirensAfter;
		Settle(_engine, _spotE, _headE);
		Settle(_p1, _spotP1, _headP);
		Settle(_p2, _spotP2, _headP);
		PostsStore();
		float due = _t + PoliceAfter + UnityEngine.Random.Range(-1.2f, 1.2f);
		Due(_p1, due);
		Due(_p2, due + SecondCar);
		// The second cruiser follows the first by SecondCar. The engine follows by EngineAfter,
		// with its own jitter of ±0.8 on top of the shared ±1.2.
		Due(_engine, due + EngineAfter + UnityEngine.Random.Range(-0.8f, 0.8f));
		Debug.Log("[SWING] responders · called (" + why + "): sirens in " + SirensAfter.ToString("0.0") + " s; the police due at the kerb in " + (due - _t).ToString("0") + " s, the engine " + (due + EngineAfter - _t).ToString("0") + " s; in from the " + (_far ? "van's end, down the far lane and across" : "far end, down the near lane") + "; engine at x " + _engine.spotL.x.ToString("0.0") + ", cruisers at x " + _p1.spotL.x.ToString("0.0") + " and " + (_p2 != null ? _p2.spotL.x.ToString("0.0") : "-"));
	}
	void PostsStore() {
		_targetL = new Vector2(-2.95f, SirenPeak);
		_target = P(_targetL.x, _targetL.y) + Vector3.up * 1.15f;
		_aimGoal = _target;
		// With _zEdge at -4 this gives -2.75. With _zEdge at -3.5 the lower bound of -2.65 wins.
		_nozzleL = new Vector2(-6.4f, Mathf.Clamp(-2.75f, _zEdge + 0.85f, -2.5f));
		PostsCrew();
		_xTapeE = 5.6f;
		// The west tape sits at -9.6 or further west, and always at least 1.4 beyond both the
		// captain's spot and the crosslay.
		_xTapeW = Mathf.Min(-9.6f, Mathf.Min(Loc(_captainSpot).x, Loc(_crosslay).x) - 1.4f);
		float postZ = Mathf.Max(_zEdge * 0.5f, -3.2f);
		_perimPost = Pg(_xTapeE + 0.75f, postZ);
		_perimOut = _ax;
		float lo = float.MaxValue;
		float hi = float.MinValue;
		// lo and hi span the x-extent of every parked truck's corners, and they define the scene
		// span.
		foreach (Truck tr in new Truck[] { _engine, _p1, _p2 }) {
			if (tr == null) continue;
			Corners(tr.spotL, tr.headL, tr.len, tr.wid, _c4);
			for (int i = 0; i < 4; i++) {
				lo = Mathf.Min(lo, _c4[i].x);
				hi = Mathf.Max(hi, _c4[i].x);
			}
		}
		// The traffic post sits SirensAfter beyond the upstream end of that span, with yaw facing
		// against the flow.
		float trafficX = _flow > 0f ? lo - SirensAfter : hi + SirensAfter;
		_trafficL = new Vector2(trafficX, _zKerb);
		_trafficSpot = OnRoad(_trafficL);
		_trafficYaw = YawOf(_ax * -_flow);
		_sceneLo = lo;
		_sceneHi = hi;
	}
	public void AtDoor() {
		if (called || !live) return;
		if (SwingStoreFire.Van == null) {
			// With no van at the kerb, the responders are called at once; otherwise only the first
			// time at the door is recorded.
			Call("he's at the door, no van at the kerb");
			return;
		}
		if (_doorSeenAt < 0f) _doorSeenAt = _t;
	}
	void Waiting() {
		if (called || _doorSeenAt < 0f) return;
		// Calls when the van is gone, or, unless HoldVan is set, once 30 s have passed since the
		// door was first seen.
		if (SwingStoreFire.Van == null || !SwingStoreFire.HoldVan && _t - _doorSeenAt > 30f)
			Call(SwingStoreFire.Van == null ? "the five's van is gone" : "he's been at the door half a minute, the van still there");
	}
	void StoreTick(float dt) {
		Rescue();
		Arrest(dt);
		Talkers();
		Tidy(dt);
	}
	void Tidy(float dt) {
		if (!over || _t - _overAt < 20f) return;
		// 52900 is 230 squared, so the player counts as far beyond 230 on the ground plane.
		bool far = Flat(Me() - _o).sqrMagnitude > 52900f;
		_farFor = far ? _farFor + dt : 0f;
		// This waits 20 s after the scene is over, then needs 8 s of being continuously far, with
		// the origin out of sight and no wreck seen, before everything is cleared and dead is set.
		if (_farFor < 8f || InSight(_o + Vector3.up * 2f) || AnyWreckSeen()) return;
		Clear("he's long gone", false);
		dead = true;
	}
	}
}
}
