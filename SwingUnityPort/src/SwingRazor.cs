using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort {
	/// <summary>
	/// The Razor: a single exotic car of the "super" kind, parked in its own bay in the
	/// warehouse district. It is laid there again whenever it is missing, can be left
	/// behind (whole or as a wreck; only the last three are kept), and wrecks are taken
	/// away once far from the player and hidden from view.
	/// </summary>
	public sealed class SwingRazor : MonoBehaviour {
		/// <summary>
		/// Game positions are in units of U per metre: lane and pos multiply metres by U, and
		/// widths divide by it.
		/// </summary>
		const float U = 6.76f;
		public const string Name = "THE RAZOR";
		static readonly Color Paint = new Color(0.95f, 0.3f, 0.02f);
		const string KindName = "super";
		static SwingRazor _it;
		SwingTraffic.Car _car;
		const int MostWrecks = 3;       // the last this many left-behind cars are kept
		readonly List<SwingTraffic.Car> _wrecks = new List<SwingTraffic.Car>(4);
		int _builtFor;
		float _lookAt;                  // next look, once a second
		const float LightOnM = 160f;    // the bay light is on while the player is this close
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
		static void Boot() {
			if (Object.FindFirstObjectByType<SwingRazor>() != null) return;
			var go = new GameObject("~SwingRazor"); Object.DontDestroyOnLoad(go);
			_it = go.AddComponent<SwingRazor>();
		}
		void Awake() => _it = this;
		/// <summary>True for the Razor itself or any car he left behind.</summary>
		public static bool Is(SwingTraffic.Car c) => c != null && _it != null && (c == _it._car || _it._wrecks.Contains(c));

		/// <summary>True while the player is driving the Razor.</summary>
		static bool InIt => _it != null && SwingDriver.Active && SwingDriver.Instance != null && SwingDriver.Instance.Car == _it._car;

		/// <summary>Engine life down — damaged or burned out.</summary>
		public static bool Spent(SwingTraffic.Car c) => c != null && SwingCarDamage.Engine(c) * SwingCarFire.EngineLeft(c) <= 0.06f;
		/// <summary>Where the Razor is; false when there is none or the player is in it.</summary>
		public static bool At(out Vector3 at) {
			at = default;
			if (_it == null || _it._car == null || _it._car.root == null || InIt) return false;
			at = _it._car.root.position; return true;
		}

		/// <summary>A spot beside the Razor, clear of its side.</summary>
		public static bool StandBy(out Vector3 at) {
			if (!At(out at)) return false;
			var c = _it._car;
			// Half the car's width in metres plus 1.1 m clear, taken to the left of the car.
			at = at - c.root.right * (c.kind.w * 0.5f / U + 1.1f);
			return true;
		}
		/// <summary>The Razor stands in its bay.</summary>
		public static bool AtHome {
			get {
				if (!At(out var at)) return false;
				SwingWarehouseDistrict.RazorBay(out var bayPos, out _);
				// Within 2 m of the bay counts as home (4 is the squared distance).
				return (at - bayPos).sqrMagnitude < 4f;
			}
		}
		/// <summary>
		/// Puts a car back in the Razor's bay, parked. A car he left behind is hidden instead
		/// and taken away on the next look.
		/// </summary>
		public static void PutHome(SwingTraffic.Car c) {
			if (c == null || c.root == null) return;
			// Left-behind cars are not moved back; hiding them and marking _wreckGoes lets Wrecks
			// despawn them on its next run.
			if (_it != null && _it._wrecks.Contains(c)) { c.root.gameObject.SetActive(false); _it._wreckGoes = c; return; }
			SwingWarehouseDistrict.RazorBay(out var bayPos, out var bayRot);
			var fwd = bayRot * Vector3.forward;
			// The car runs along whichever axis the bay faces most; dir is the sign along that
			// axis.
			c.alongZ = Mathf.Abs(fwd.z) > Mathf.Abs(fwd.x); c.dir = (c.alongZ ? fwd.z : fwd.x) >= 0f ? 1f : -1f;
			c.root.SetPositionAndRotation(bayPos, bayRot);
			// Lane is the cross-axis coordinate and pos the along-axis one, both scaled to game
			// units.
			c.lane = (c.alongZ ? bayPos.x : bayPos.z) * U; c.pos = (c.alongZ ? bayPos.z : bayPos.x) * U;
			// Clearing hasPreviousWorld and turn stops the traffic from carrying old motion into
			// the new spot.
			c.parked = true; c.loose = false; c.speed = 0f; c.vel = 0f; c.cruise = 0f; c.hasPreviousWorld = false; c.turn = null;
			c.root.gameObject.SetActive(true);
			SwingCarShadow.Settle(c);
		}

		/// <summary>
		/// The Razor — null if there is none.
		/// </summary>
		public static SwingTraffic.Car Car => _it != null && _it._car != null && _it._car.root != null ? _it._car : null;

		/// <summary>
		/// Put the Razor at <paramref name="at"/>, facing level along <paramref name="facing"/>,
		/// parked. A spent Razor is replaced by a fresh one first.
		/// </summary>
		public static SwingTraffic.Car PutAt(Vector3 at, Quaternion facing) {
			var t = SwingTraffic.Instance;
			if (_it == null || t == null || InIt) return null;
			// A spent Razor is never moved; it is despawned and a fresh shell spawned in its
			// place.
			if (_it._car != null && _it._car.root != null && Spent(_it._car)) { t.DespawnCar(_it._car); _it._car = null; }
			if (_it._car == null || _it._car.root == null) {
				_it._car = t.SpawnParkedShell(KindName, Paint);
				if (_it._car == null || _it._car.root == null) { _it._car = null; return null; }
			}
			var c = _it._car;
			if (c.loose) SwingLooseCars.Release(c);
			SwingCarDamage.Forget(c);
			// Only the level heading is kept; a facing straight up or down falls back to world
			// forward.
			var f = facing * Vector3.forward; f.y = 0f;
			if (f.sqrMagnitude < 0.0001f) f = Vector3.forward; f.Normalize();
			facing = Quaternion.LookRotation(f, Vector3.up);
			c.alongZ = Mathf.Abs(f.z) > Mathf.Abs(f.x);
			c.dir = (c.alongZ ? f.z : f.x) >= 0f ? 1f : -1f;
			c.root.SetPositionAndRotation(at, facing);
			c.lane = (c.alongZ ? at.x : at.z) * U; c.pos = (c.alongZ ? at.z : at.x) * U;
			c.parked = true; c.loose = false; c.speed = 0f; c.vel = 0f; c.cruise = 0f;
			c.hasPreviousWorld = false; c.turn = null;
			c.root.gameObject.SetActive(true);
			SwingCarShadow.Settle(c);
			Debug.Log($"[SWING] razor · put at {at} m by the story");
			return c;
		}

		/// <summary>Leave the spent Razor where it lies; a fresh one comes next.</summary>
		public static bool LeaveWreck() => Leave(true);

		/// <summary>
		/// Leave the whole Razor where it stands; a fresh one comes next.
		/// </summary>
		public static bool LeaveBehind() => Leave(false);

		static bool Leave(bool wreck) {
			if (_it == null || _it._car == null || _it._car.root == null || InIt) return false;
			// A wreck can only be left when spent, a whole car only when not.
			if (Spent(_it._car) != wreck) return false;
			var t = SwingTraffic.Instance;
			// Drops the oldest first so at most MostWrecks stay, leaving room for the one added
			// next.
			while (_it._wrecks.Count >= MostWrecks) {
				var old = _it._wrecks[0]; _it._wrecks.RemoveAt(0);
				if (t != null && old != null && old.root != null) t.DespawnCar(old);
			}
			_it._wrecks.Add(_it._car);
			Debug.Log($"[SWING] razor · {(wreck ? "the wreck" : "a whole one in his sight")} left where it lies at {_it._car.root.position:0} m: a new one next");
			// Clearing the car lets the next Update lay a fresh Razor in the bay.
			_it._car = null;
			return true;
		}

		/// <summary>
		/// Hand the Razor back to the traffic, releasing it first if it is loose.
		/// </summary>
		public static void SendHome() {
			var t = SwingTraffic.Instance;
			if (_it == null || t == null || _it._car == null || _it._car.root == null || InIt) return;
			if (_it._car.loose) SwingLooseCars.Release(_it._car);
			t.RestoreToTraffic(_it._car);
		}

		void Lay(SwingTraffic traffic) {
			_car = traffic.SpawnParkedShell(KindName, Paint);
			if (_car == null || _car.root == null) { _car = null; return; }
			PutHome(_car);
			Debug.Log($"[SWING] razor · in its bay at {_car.root.position} m");
		}

		/// <summary>
		/// Fast-travel the player to the Razor, laying a fresh one in its bay first if it is
		/// missing or spent, and seat the player in it shortly after landing.
		/// </summary>
		public static bool Go() {
			if (_it == null || InIt) return false;
			var t = SwingTraffic.Instance;
			var driver = Object.FindAnyObjectByType<SwingPlayerMotor>();
			if (t == null || driver == null) return false;
			// Despawned before laying so Lay spawns a fresh Razor rather than keeping the spent
			// one.
			if (_it._car != null && _it._car.root != null && Spent(_it._car)) { t.DespawnCar(_it._car); _it._car = null; }
			if (_it._car == null || _it._car.root == null) _it.Lay(t);
			// The player leaves any car or boat before the jump.
			if (SwingDriver.Active && SwingDriver.Instance != null) SwingDriver.Instance.ExitNow();
			SwingBoats.LetGo();
			if (!StandBy(out var at)) return false;
			if (!SwingFastTravel.ToSpot(driver, at, out var reason)) { Debug.Log($"[SWING] razor · can't go: {reason}"); return false; }
			// Seating waits 0.3 s of unscaled time so it runs after landing, even while paused.
			_it._seatAt = Time.unscaledTime + 0.3f;
			return true;
		}

		float _seatAt = -1f;      // unscaled time to seat the player in the Razor; -1 when none is due

		void Update() {
			// Checked every frame, before the once-a-second look, so seating is not delayed up to
			// a second.
			if (_seatAt >= 0f && Time.unscaledTime >= _seatAt) {
				_seatAt = -1f;
				if (_car != null && _car.root != null && !SwingDriver.Active && SwingDriver.Instance != null)
					SwingDriver.Instance.Enter(_car, seatNow: false);
			}
			if (Time.unscaledTime < _lookAt) return;
			_lookAt = Time.unscaledTime + 1f;
			var traffic = SwingTraffic.Instance;
			if (traffic == null || SwingWarehouseDistrict.Built == 0) return;   // no bay before the district is built
			// A changed Built count means the district was rebuilt; this look puts the Razor and
			// every wreck away at once.
			bool newCity = _builtFor != SwingWarehouseDistrict.Built;
			_builtFor = SwingWarehouseDistrict.Built;
			var driver = Object.FindAnyObjectByType<SwingPlayerMotor>();
			if (_wrecks.Count > 0) Wrecks(traffic, driver, newCity);
			// Return after laying: Lay already puts the car in its bay.
			if (_car == null || _car.root == null) { Lay(traffic); return; }
			if (driver == null) return;
			// Light stays on while in the Razor or getting in or out.
			if (InIt || SwingDriver.Transitioning) { BayLight(true); return; }
			var player = driver.transform.position;
			if (newCity) PutHome(_car);
			else if (Spent(_car)) {
				// A spent Razor is swapped only when over WreckAwayM and hidden from view, so the
				// player never sees it vanish.
				if ((_car.root.position - player).magnitude > WreckAwayM && SwingBystanders.HiddenFromView(_car.root.position * U)) {
					traffic.DespawnCar(_car); _car = null; Lay(traffic);
				}
			}
			SwingWarehouseDistrict.RazorBay(out var bayPos, out _);
			BayLight((player - bayPos).magnitude < LightOnM);
		}

		/// <summary>
		/// Takes away the cars he left behind: at once when gone, on a new city or when just
		/// put back home; otherwise once far from the player and hidden from view, unless driven.
		/// </summary>
		const float WreckAwayM = 120f;
		SwingTraffic.Car _wreckGoes;          // a left-behind car PutHome just hid; taken away on the next Wrecks call
		void Wrecks(SwingTraffic traffic, SwingPlayerMotor motor, bool newCity) {
			var put = _wreckGoes; _wreckGoes = null;
			// Backwards so RemoveAt does not skip entries.
			for (int i = _wrecks.Count - 1; i >= 0; i--) {
				var w = _wrecks[i];
				bool gone = w == null || w.root == null;
				// Gone cars, a new city or the car PutHome just hid are taken away regardless of
				// distance or sight.
				bool care = gone || newCity || w == put;
				if (!care && motor == null) continue;
				// A wreck the player is driving is never taken.
				if (!care && SwingDriver.Active && SwingDriver.Instance != null && SwingDriver.Instance.Car == w) continue;
				if (!care) {
					if ((w.root.position - motor.transform.position).magnitude <= WreckAwayM || !SwingBystanders.HiddenFromView(w.root.position * U)) continue;
				}
				_wrecks.RemoveAt(i);
				// Already destroyed: the entry is only dropped from the list.
				if (gone) continue;
				Debug.Log($"[SWING] razor · the {(Spent(w) ? "wreck" : "car")} he left at {w.root.position:0} m taken away");
				traffic.DespawnCar(w);
			}
		}

		/// <summary>
		/// Assigns only on change to avoid needless writes each look.
		/// </summary>
		static void BayLight(bool on) { var l = SwingWarehouseDistrict.RazorLight; if (l != null && l.enabled != on) l.enabled = on; }
	}
}
