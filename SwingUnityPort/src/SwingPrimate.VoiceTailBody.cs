/*
 * Gives one primate its voice, its tail and its ragdoll body. Call and Foley scale pitch by age,
 * sex or size and play clips at the head. Tail runs a damped spring chain each frame, and Noise,
 * Smooth and QDamp are shared smoothing helpers. MakeBody builds a SwingGoreBody from a body plan
 * cached per kind and size, binds bones to node indices that ReadNodes fills in the same layout,
 * and hooks hurt, death and limp callbacks. Limp hands any held grip to the ragdoll, and on
 * recovery puts the animated body back where the ragdoll lay.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort {
	public sealed partial class SwingPrimate {
		public enum Act { Ground, Climb, Shift, Leap, Hang, BarLeap, Ride, Air }
		public enum Busy { None, Groom, Groomed, Eat, Scratch, Hands, Sun, Sleep, Watch, Slap, Song, Threat }
		static readonly Vector3 Up = Vector3.up;

		/// <summary>
		/// A gap of 0, as Died uses, never blocks unless the clock has run behind the last call;
		/// any other call within gap seconds of the last accepted one is dropped, and _calledAt
		/// moves only on success.
		/// </summary>
		public bool Call(string name, float loud, float gap, float near = 12f) {
			if (Out && !name.EndsWith("death") && !name.EndsWith("hurt")) return false;
			if (_clock - _calledAt < gap) return false; _calledAt = _clock;
			// Pitch before jitter is 1.45 for an infant, 1.22 for a young one, 0.9 for a male and
			// 1 otherwise, so a male lands between 0.846 and 0.954.
			float pr = (infant ? 1.45f : young ? 1.22f : male ? 0.9f : 1f) * Rnd(0.94f, 1.06f);
			_voiceSrc = Sound(name, loud, near, pr); _voiceName = name;
			// The first match wins, so a song opens the mouth to 0.7 and alarms, threats, hurts,
			// deaths and hoots to 1; names matching none of these leave the mouth alone.
			if (name.Contains("alarm") || name.Contains("threat") || name.Contains("hurt") ||
				name.Contains("death") || name.Contains("hoot") || name.Contains("song")) Mouth(name.Contains("song") ? 0.7f : 1f);
			else if (name.Contains("coo")) Mouth(0.35f);
			else if (name.Contains("chatter") || name.Contains("play")) Mouth(0.45f);
			return true;
		}
		// cut our own voice clip only, never the scene's
		void CutVoice() { if (_voiceSrc != null && _voiceSrc.isPlaying && _voiceSrc.clip != null && _voiceName != null && _voiceSrc.clip.name.StartsWith(_voiceName)) _voiceSrc.Stop(); _voiceSrc = null; }
		/// <summary>
		/// Returns null with no root or no loudness; the clip plays at the head centre, or at _P
		/// while _headC is still the zero vector.
		/// </summary>
		AudioSource Sound(string name, float loud, float near, float pitch) {
			if (loud <= 0f || root == null) return null;
			return SwingSfx.BodyImpact(name, _headC.sqrMagnitude > 0 ? _headC : _P, loud, near, pitch, 1f, 0.12f, 0f);
		}
		/// <summary>
		/// Bigger bodies sound lower: size 4 gives pitch 0.5, and any size under 0.3 is clamped,
		/// topping out near 1.83.
		/// </summary>
		public void Foley(string name, float loud, float near) => Sound(name, loud, near, 1f / Mathf.Sqrt(Mathf.Max(0.3f, size)));
		public SwingGoreBody Body => _gore;
		public bool Dead => _gore?.Dead == true;
		/// <summary>
		/// Out is true with no body, or a body that is gone, dead or limp; Call and Show both check
		/// it.
		/// </summary>
		public bool Out => _gore == null || _gore.Gone || _gore.Dead || _gore.Limp;
		public bool Gone => _gore == null || _gore.Gone;
		public void SetRagFrame(Transform t) { ragFrame = t; if (_gore != null) _gore.frame = t; }

		// --- the ragdoll body, published nodes, limp cascade ------
		// The tail: a chain, each bead follows its parent at the joint's own spacing,
		// the pitch is the spring. Up on alert and in a run; a low hang when climbing.
		void Tail(float dt) {
			// A chain needs at least two joints to have any segment.
			if (a.tail.Length < 2) return;
			int W = a.tail.Length;
			// Bead arrays are rebuilt whenever the joint count changes, seeded in the rest pose
			// around the hips so the first step does not snap.
			if (_tailP == null || _tailP.Length != W) {
				_tailP = new Vector3[W]; _tailV = new Vector3[W];
				for (int i = 0; i < W; i++) _tailP[i] = _Ph + _hipsQ * (a.tail[i] - a.pelvis) * size;
			}
			// Running on the ground takes priority over fear, so a frightened runner still carries
			// the tail at 0.5 rather than 0.85.
			_tailWant = act == Act.Ground && _runK > 0.5f ? 0.5f : fear > 0.4f ? 0.85f : act == Act.Climb ? -0.2f : 0f;
			_tailUp = Mathf.SmoothDamp(_tailUp, _tailWant, ref _tailUpV, 0.3f, float.PositiveInfinity, dt);
			_tailP[0] = _Ph + (_hipsQ * ((a.tail[0] - a.pelvis) * size));
			float sway = Mathf.Sin(_clock * 1.3f * _tailRate + _swayPh) * 0.35f;
			// Lift turns into pitch at 35 degrees per unit, so 0.85 gives about -29.75 degrees,
			// and the sway adds at most ±4.2 degrees of yaw.
			Quaternion q = _hipsQ * Quaternion.Euler(-_tailUp * 35f, sway * 12f, 0);
			// Segments are equal: tailLen 0.6 over 7 joints at size 1 gives 0.1 each.
			float seg = a.tailLen / (W - 1) * size;
			for (int k = 1; k < W; k++) {
				Vector3 want = (q * (a.tail[k] - a.tail[k - 1]).normalized);
				Vector3 target = _tailP[k - 1] + want * seg;
				if (dt > 0f) {
					// Stiffness falls down the chain and damping keeps a 0.42 ratio; at k = 1, w =
					// 75 and dmp is about 7.27.
					float w = 120f / (1f + k * 0.6f), dmp = 2f * Mathf.Sqrt(w) * 0.42f;
					int substeps = 0;
					// Steps are at most 1/240 s; if MaxSubsteps is reached, the rest of dt is
					// dropped for that bead.
					for (float rem = dt; rem > 1e-6f && substeps++ < MaxSubsteps;) {
						float hh = Mathf.Min(rem, 1f / 240); rem -= hh;
						_tailV[k] += ((target - _tailP[k]) * w - _tailV[k] * dmp - Up * (2f / (1f + k))) * hh;
						_tailP[k] += _tailV[k] * hh;
					}
				}
				Vector3 d = _tailP[k] - _tailP[k - 1];
				// The spring only bends the tail; this projection restores the exact segment
				// length, using the wanted direction when two beads coincide.
				_tailP[k] = _tailP[k - 1] + (d.sqrMagnitude > 1e-10f ? d.normalized : want) * seg; // length exact
			}
			// each bone runs from its bead to the next, rolled about the hips' right
			Vector3 side = _hipsQ * Vector3.right;
			// Only the first five segments drive bones 27 to 31, whatever the joint count.
			for (int k = 0; k < 5 && k + 1 < W; k++) Aim(27 + k, _tailP[k], _tailP[k + 1] - _tailP[k], side);
		}

		/// <summary>
		/// Hashes integer lattice points with seed and channel into 0..1 and blends neighbours with
		/// a quintic fade; each channel is shifted by 17.3 so channels do not move together.
		/// </summary>
		float Noise(float t, int ch) { // smooth value noise per keeper and channel
			float H(int x) {
				uint f = (uint)(x * 374761393 + seed * 668265263 + ch * 2246822519L);
				uint g = (f ^ f >> 13) * 1274126177u;
				return ((g ^ g >> 16) & 65535u) / 65535f;
			}
			t += _noiseOff + ch * 17.3f;
			int i = Mathf.FloorToInt(t); float u = t - i; u = u * u * u * (u * (u * 6 - 15) + 10);
			return Mathf.Lerp(H(i), H(i + 1), u);
		}
		/// <summary>
		/// Clamps to 0..1, then smoothstep: 0.25 maps to 0.15625.
		/// </summary>
		static float Smooth(float x) { x = Mathf.Clamp01(x); return x * x * (3 - 2 * x); }
		static Vector3 Flat(Vector3 v) { v.y = 0; return v; }
		/// <summary>
		/// Damps each quaternion component with SmoothDamp, velocity kept in v, then renormalises;
		/// the target is flipped into q's hemisphere so the turn takes the short way.
		/// </summary>
		static Quaternion QDamp(Quaternion q, Quaternion target, ref Vector4 v, float time, float dt) {
			if (dt <= 0f) return q;
			if (Quaternion.Dot(q, target) < 0f) target = new Quaternion(-target.x, -target.y, -target.z, -target.w);
			Quaternion r = new Quaternion(Mathf.SmoothDamp(q.x, target.x, ref v.x, time, float.PositiveInfinity, dt),
				Mathf.SmoothDamp(q.y, target.y, ref v.y, time, float.PositiveInfinity, dt),
				Mathf.SmoothDamp(q.z, target.z, ref v.z, time, float.PositiveInfinity, dt),
				Mathf.SmoothDamp(q.w, target.w, ref v.w, time, float.PositiveInfinity, dt));
			float m = Mathf.Sqrt(r.x * r.x + r.y * r.y + r.z * r.z + r.w * r.w);
			return m < 1e-6f ? target : new Quaternion(r.x / m, r.y / m, r.z / m, r.w / m);
		}

		static readonly Quaternion[][] _invBind = new Quaternion[3][];
		static readonly Quaternion[][] _backFix = new Quaternion[3][];
		/// <summary>
		/// Public statics, so one change applies to every primate at once.
		/// </summary>
		public static float ApeWristMost = 50f, ApeGripClose = 0.05f;
		public static float ApeGirdleHz = 1.7f, ApeGirdleZeta = 0.6f, ApeGirdleGive = 14f, ApeHangTilt = 1f;
		public static float ApeLegTone = 1.25f, ApeLegTuckTone = 3.6f, ApeLegZeta = 0.62f, ApeLegAccMost = 4f;
		public static float ApeLegDrag = 0.004f, ApeLegDephase = 1f, ApeLegTurnMost = 1300f, ApeHookTurn = 0f;
		public static float ApeClimbBackK = 1f, ApeClimbShoulderK = 1f;
		static readonly float[] DiagWalk = { 0.75f, 0.25f, 0f, 0.5f };
		static readonly float[] GorillaWalk = { 0.45f, 0.95f, 0f, 0.5f };
		static readonly float[] HalfBound = { 0.53f, 0.62f, 0f, 0.93f };
		static readonly float[] Biped = { 0f, 0.5f, 0f, 0.5f };
		public static float GorillaBackK = 1f;
		static readonly float[] GorillaShare = { 0f, 0.14f, 0.3f, 0.47f, 0.64f, 0.82f, 1f };
		static readonly float[] GorillaGive = { 0f, 0.9f, 1f, 1.1f, 1.1f, 1f, 0f };
		public static float GorillaKinkDeg = 1.5f, GorillaClimbBendDeg = 4f;
		static readonly float[] ClimbOff = { 0f, 0.5f, 0.5f, 0f };
		/// <summary>
		/// Shared by all instances and keyed by kind times 1000 plus size in twentieths.
		/// </summary>
		static readonly Dictionary<int, SwingBodyPlan> _plans = new Dictionary<int, SwingBodyPlan>(8);
		static readonly Func<bool> NotInAFilm = () => !SwingCutscene.Playing && !SwingIntroCutscene.Playing;
		SwingBodyPlan PlanFor() {
			// Size is rounded to twentieths and clamped to 4..999, so kind 2 at size 1.03 gives
			// key 2021 and PlanSize 1.05.
			int f = (int)kind * 1000 + Mathf.Clamp(Mathf.RoundToInt(size * 20f), 4, 999);
			PlanSize = (f % 1000) / 20f;
			if (_plans.TryGetValue(f, out var pl) && pl != null) return pl;
			float s = (f % 1000) / 20f;
			// Mass grows with the cube of size, floored at 0.4: a.kg 6 at s 1.05 gives about 6.95.
			float kg = Mathf.Max(0.4f, a.kg * s * s * s);
			pl = SwingBodyPlan.Primate(Gibbon ? "a gibbon" : Gorilla ? "a gorilla" : "a macaque", a.trunk * s,
				(a.upper + a.fore + a.palm * 0.5f) * s, (a.thigh + a.shin) * s, a.tailLen * s, kg, (Gibbon ? 0.39f : Gorilla ? 0.25f : 0.255f) * s);
			_plans[f] = pl; return pl;
		}

		/// <summary>
		/// Builds once; needs a root to attach to.
		/// </summary>
		void MakeBody() {
			if (_gore != null || root == null) return;
			SwingBodyPlan plan = PlanFor();
			_gore = new SwingGoreBody(plan, root, Gibbon ? "a gibbon" : Gorilla ? "a gorilla" : "a macaque", -1f);
			_gore.keeper = this;
			_gore.coat = Gibbon ? (coat == 1 ? new Color(0.12f, 0.1f, 0.08f) : new Color(0.75f, 0.64f, 0.48f)) : Gorilla ? new Color(0.06f, 0.055f, 0.055f) : new Color(0.45f, 0.39f, 0.3f);
			_gore.ReadNodes = ReadNodes;
			_gore.Takes = () => !Ridden && NotInAFilm();
			// With no gym there is no ground lookup.
			_gore.GroundAt = gym != null ? (Vector3 p) => gym.Under(p) : (Func<Vector3, float>)null;
			// Indoors there is no water; outside, a point in the lake but not on an island reports
			// water and bed heights, anywhere else a NaN pair.
			if (gym != null && !gym.house) _gore.WaterAt = (Vector3 p) => // the lake snatches a fallen one
				SwingZooPlan.InLake(SwingZooLand.L(p), 0f) && !gym.OnIsland(p) ? new Vector2(gym.waterY, gym.bedY) : new Vector2(float.NaN, float.NaN);
			_gore.frame = ragFrame;
			// The index pairs follow ReadNodes' layout: 0 hips, 1 chest, 2 head, 3 to 8 the arms,
			// 9 to 14 the legs, 15 to 17 the tail.
			_gore.Drive(_b[0], 0, 1, true); _gore.Drive(_b[1], 0, 1, true);
			foreach (int h in new[] { 32, 33, 34, 35 }) _gore.Drive(_b[h], 0, 1, true);
			_gore.Drive(_b[2], 0, 1, true);
			for (int i = 0; i < 2; i++) _gore.Drive(_b[SwingPrimateBody.ArmBone(i, 0)], 0, 1, true);
			foreach (int h in new[] { 3, 36, 4, 5, 6 }) _gore.Drive(_b[h], 1, 2, false);
			for (int i = 0; i < 2; i++) {
				int j = i == 0 ? 3 : 6;
				_gore.Drive(_b[SwingPrimateBody.ArmBone(i, 1)], j, j + 1, false);
				for (int k = 2; k < 6; k++) _gore.Drive(_b[SwingPrimateBody.ArmBone(i, k)], j + 1, j + 2, false);
				int g = i == 0 ? 9 : 12;
				_gore.Drive(_b[SwingPrimateBody.LegBone(i, 0)], g, g + 1, false);
				for (int k = 1; k < 4; k++) _gore.Drive(_b[SwingPrimateBody.LegBone(i, k)], g + 1, g + 2, false);
			}
			// With tail nodes, bone 27 spans hips to 15, bones 28 and 29 span 15 to 16, and bones
			// 30 and 31 span 16 to 17.
			if (plan.Count > 17) for (int t = 0; t < 5; t++) _gore.Drive(_b[27 + t], t == 0 ? 0 : 15 + ((t - 1) >> 1), t == 0 ? 15 : 16 + ((t - 1) >> 1), false);
			_gore.Own(2, _b[4]);
			// A limp body takes the hurt silently, but fear still goes to full and the event is
			// still raised.
			_gore.OnHurt = (g) => { if (!g.Limp) Call("monkey_hurt", 0.9f, 0.35f, 14f); _fearWant = 1f; onHurt?.Invoke(this); };
			_gore.OnDied = Died; _gore.OnLimp = Limp; _gore.Skin = _smr;
			_gore.OnGone = (g) => onGone?.Invoke(this);
		}
		void ReadNodes(Vector3[] n) {
			n[0] = _Ph; n[1] = _C; n[2] = _headC;
			for (int i = 0; i < 2; i++) {
				int ja = i == 0 ? 3 : 6, vu = i == 0 ? 9 : 12;
				n[ja] = _S[i]; n[ja + 1] = _E[i];
				Transform w = _b[SwingPrimateBody.ArmBone(i, 3)];
				// The hand node sits halfway from wrist to knuckle in the bone's frame; without
				// the bone, the limb's target point stands in.
				n[ja + 2] = w != null ? w.position + (w.rotation * ((a.knuckle[i] - a.wrist[i]) * 0.5f * size)) : _L[i].at;
				n[vu] = _Hp[i]; n[vu + 1] = _Kn[i];
				Transform ft = _b[SwingPrimateBody.LegBone(i, 2)];
				n[vu + 2] = ft != null ? ft.position + ft.rotation * new Vector3(0, -0.012f, 0.02f) * size : _L[2 + i].at;
			}
			// Tail nodes take beads 1, 3 and 5 once the chain has six beads, otherwise fixed
			// points behind the hips.
			if (n.Length > 17 && _tailP != null && _tailP.Length > 5) { n[15] = _tailP[1]; n[16] = _tailP[3]; n[17] = _tailP[5]; }
			else if (n.Length > 17) { n[15] = _P + _hipsQ * new Vector3(0, -0.02f, -0.10f) * size; n[16] = _P + _hipsQ * new Vector3(0, -0.06f, -0.17f) * size; n[17] = _P + _hipsQ * new Vector3(0, -0.10f, -0.24f) * size; }
		}
		void Died(SwingGoreBody g, bool his) {
			// Cutting our own clip first clears the way; the death call passes Call's Out check
			// because its name ends in "death".
			CutVoice();
			Call("monkey_death", 0.8f, 0, 12f);
			Debug.Log("[SWING] monkeys · " + what + " killed" + (his ? ", his hand" : ""));
			onDied?.Invoke(this);
		}
		/// <summary>
		/// A dead or limp body that is not gone refuses to hide and stays on show.
		/// </summary>
		public void Show(bool on) { if (!on && Out && !Gone) return; if (root != null && root.gameObject.activeSelf != on) root.gameObject.SetActive(on); _gore?.Show(on); }
		public void Draw(bool on) { if (_smr != null && _smr.enabled != on) _smr.enabled = on; }
		// --- the body going limp, and coming back ---------------------------------------------------
		void Limp(SwingGoreBody g, bool limp) {
			// Going limp drops any route and passes a held hand to the ragdoll; a dead body holds
			// on for 0.5 to 1.6 s, a living one for 0.2 to 0.5 s.
			if (limp) {
				_route.Clear(); _routeAt = -1; _walking = false; _travel = false;
				// a body that goes limp mid-grip keeps its hold for a moment
				int hold = act == Act.Hang ? _grip : act == Act.Climb ? (_L[0].down ? 0 : _L[1].down ? 1 : -1) : -1;
				// A stored death hold is used only when no hand is currently gripping, and it is
				// consumed here.
				if (hold < 0 && deathHold.HasValue && g.Ragdoll != null) { g.Ragdoll.Brain.GripPlan(deathHand == 0 ? 5 : 8, deathHold.Value * U, g.Dead ? deathHoldFor : Mathf.Min(0.5f, deathHoldFor)); deathHold = null; }
				if (hold >= 0 && g.Ragdoll != null) {
					int ja = hold == 0 ? 5 : 8; float for2 = g.Dead ? Rnd(0.5f, 1.6f) : Rnd(0.2f, 0.5f);
					Transform kn = _b[SwingPrimateBody.ArmBone(hold, 3)];
					Vector3 knP = kn != null ? kn.position + (kn.rotation * ((a.knuckle[hold] - a.wrist[hold]) * 0.5f * size)) : _L[hold].at;
					g.Ragdoll.Brain.GripPlan(ja, knP * U, for2);
				}
				if (mother != null) mother = null; return;
			}
			// Coming back stands the body on the floor under the midpoint of hips and chest,
			// facing where the ragdoll faced.
			var n = g.Nodes; Vector3 mid = (n[0] + n[1]) * 0.5f; surf = gym != null ? gym.SurfAt(mid) : 0;
			Vector3 floor = mid; floor.y = StandY(mid);
			_yaw = g.FacingNow; _fearWant = 1f; Inertia(0.35f); ResetSpine();
			LandOn(floor, _yaw, 0f);
			// keep the hips where the body lay
			_P = n[0]; _Pv = Vector3.zero;
		}
		/// <summary>
		/// Root becomes null, so Sound and MakeBody do nothing afterwards.
		/// </summary>
		public void Free() {
			if (_gore != null) { _gore.Dispose(); _gore = null; }
			if (root != null) { SwingReplay.Ghost(root.gameObject); UnityEngine.Object.Destroy(root.gameObject); }
			root = null;
		}

		/// <summary>
		/// Per-limb state; arms are _L[0] and _L[1], legs _L[2] and _L[3], and at is the fallback
		/// point when a hand or foot bone is missing.
		/// </summary>
		sealed class Limb {
			public int i; public bool arm; public int side;
			public Vector3 at; public float curl; public bool down;
			public Vector3 pAt, pDir, pN; public float pCurl; public int pKind;
			public bool swing; public float s, dur, lift;
			public Vector3 fAt, fDir, fN; public float fCurl;
			public Vector3 wAt; public float wCurl;
			public float freeK, freeV;
			public Transform on; public Vector3 onAt;
			public float shiftAt; public Vector3 shiftW, shiftD, shiftN; public float shiftC; public bool shifted;
			public Vector3 v; public bool vInit;
			public Vector3 dir = Vector3.forward, n = Vector3.down;
			public float curl2 = -1f;
			public Vector3 wDir = Vector3.forward, wN = Vector3.down;
		}
		public sealed class BlowPose {
			public int pin; public Vector3 shift;
			public float yaw, pitch, roll, twist, bend, curl, arch, sway;
			/// <summary>
			/// Counts as a trunk pose only when the shift is nonzero or yaw, pitch or roll is set.
			/// </summary>
			public bool Trunk => shift.sqrMagnitude > 1e-10f || yaw != 0f || pitch != 0f || roll != 0f;
			public readonly bool[] exact = new bool[2];
			public readonly float[] @set = new float[2];
		}
	}
}
