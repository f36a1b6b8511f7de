/*
 * Runs two scripted story sequences: the harbour dam's ending and the street drop. HoldDamEnding
 * plays a short film whose finish calls FinishDamEnding, which saves progress, tears down the dam
 * set through ClearDamEnding and EndDamAim, and chains title cards and credits. PlayDrop computes
 * where the drop happens, solves a ballistic leap, spawns the wolf and elephant hidden, cuts the
 * road, and then picks six camera lenses by scoring candidate spots. The leap fields it sets
 * (_dTake, _dT, _dVx, _dVy0, _dLeapL, _dLeapDir) are shared by ArcMid, so those must be written
 * before any camera closure that calls ArcMid runs.
 */
using System;
using System.Collections.Generic;
using static Swing.UnityPort.SwingLockOn;
using UnityEngine;

namespace Swing.UnityPort
{
	public sealed partial class SwingStoryApex : MonoBehaviour, IThing
	{
		/// <summary>
		/// Draws a short-lived jagged discharge as 17 points from 'from' to 'to'; only the 15 inner
		/// points are jittered by up to 0.48, so both ends stay pinned. With impact off the line
		/// lives only 0.035 s instead of 0.18 s.
		/// </summary>
		void DamBolt(Vector3 from, Vector3 to, bool sound = true, bool impact = true)
		{
			if (impact) SwingFx.Zap(to, Vector3.up, 1f);
			if (sound) SwingSfx.Zap(to, true);
			var go = new GameObject("Receiver discharge");
			var lr = go.AddComponent<LineRenderer>();
			lr.sharedMaterial = SwingSubwayTrain.LampMaterial;
			lr.startColor = Color.white;
			lr.endColor = new Color(0.55f, 0.72f, 1f);
			lr.startWidth = 0.16f;
			lr.endWidth = 0.07f;
			lr.positionCount = 17;
			for (int i = 0; i <= 16; i++)
				lr.SetPosition(i, Vector3.Lerp(from, to, i / 16f) + (i == 0 || i == 16 ? Vector3.zero : UnityEngine.Random.insideUnitSphere * 0.48f));
			UnityEngine.Object.Destroy(go, impact ? 0.18f : 0.035f);
		}
		/// <summary>
		/// Does nothing unless the story is at the dam's end. The film's finish callback clears
		/// _film before FinishDamEnding, which repeats the same part check.
		/// </summary>
		void HoldDamEnding()
		{
			if (_part != Part.DamEnd) return;
			Vector3 water = damMan.Body, head = HisHeadNow(_motor.transform.position + Vector3.up * RevealStandFor);
			// One 3.6 s shot from the hero's head towards the dam man's body, with the focus held
			// on that position.
			_film = SwingCutscene.Play("HARBOR DAM", new List<SwingCutscene.Shot> { Shot(0f, 3.6f, head, head, water, 48f, "THE WATER SETTLES", 0.015f) }, new List<SwingCutscene.Cue>(), null, () => water, delegate { _film = null; FinishDamEnding(); });
		}
		void FinishDamEnding()
		{
			if (_part != Part.DamEnd) return;
			SwingShark.Unring();
			// Progress is written only in a real, non-test story run that is not lent; otherwise
			// the sequence still plays but nothing is saved.
			if (!_test && SwingSaveGame.InStory && !SwingSaveGame.Lent)
			{
				PlayerPrefs.SetInt(SeaKey, 3);
				PlayerPrefs.Save();
			}
			ClearDamEnding();
			SeaOver("");
		// Title card, then credits, then the final card: each step starts only from the previous
		// one's completion callback.
		SwingTitleCard.Cut(null, "YOU WERE EXPOSED AGAIN", _hero ? "YOU UNLOCKED THE COLONEL'S POWERS" : "YOU UNLOCKED THE SHARK MAN'S POWERS", delegate {
			SwingCredits.Roll(delegate { SwingTitleCard.Cut(null, "YOU COMPLETED THE MAIN MISSION", null, delegate { }, 3f); });
		}, 2.5f);
		}
		void EndDamAim()
		{
			ClearStrikeWarning();
			if (chargeAura) UnityEngine.Object.Destroy(chargeAura.gameObject);
			// The shared smoke material is skipped so that only a per-aura material copy is
			// destroyed.
			if (auraMaterial && auraMaterial != SwingSmokeSprite.Material) UnityEngine.Object.Destroy(auraMaterial);
			chargeAura = null;
			auraMaterial = null;
			auraBones = null;
			auraParticles = null;
			fieldCharge = heldAge = 0f;
		}
		/// <summary>
		/// Order matters: the receiver is unpowered before the pull, aim and forms are ended. The
		/// animals are sent off only once, because the flag is cleared. Unring runs again whenever
		/// damMan existed, even though FinishDamEnding also calls it.
		/// </summary>
		void ClearDamEnding()
		{
			receiverPowered = false;
			EndDishPull();
			EndDamAim();
			EndDamForms();
			if (damAnimals)
			{
				SwingApexBeasts.SendOff(true);
				damAnimals = false;
			}
			if (damMan)
			{
				UnityEngine.Object.Destroy(damMan.gameObject);
				damMan = null;
				SwingShark.Unring();
			}
		}

		// ===================== THE STREET · THE DROP =====================

		static void DropLog(string s) { Log("the drop: " + s); }

		/// <summary>
		/// Positions here are kept divided by U and multiplied by U for the city and street
		/// queries. If there are no stations, the default z is used as it is. The result sits on
		/// LineX at the street surface height there.
		/// </summary>
		static Vector3 DropAt()
		{
			// The station nearest the drop's default spot along the line.
			float z = -140.53255f;
			float best = z;
			var sts = SwingSubway.Stations;
			if (sts != null && sts.Count > 0)
			{
				float bd = float.MaxValue;
				for (int i = 0; i < sts.Count; i++)
				{
					float z2 = sts[i].z / U;
					if (Mathf.Abs(z2 - z) < bd) { bd = Mathf.Abs(z2 - z); best = z2; }
				}
			}
			var d = new Vector3(LineX, 0f, best);
			d.y = SwingCityBoxes.StreetSurfaceHeightAt(d.x * U, d.z * U) / U;
			return d;
		}

		// The body's middle on the leap's arc at time t, and its velocity.
		Vector3 ArcMid(float t, out Vector3 vel)
		{
			// a is the time into the flight, clamped to [0, _dT]. Before take-off the body sits at
			// the launch (x/z of _dLeapL, height _dY0); after landing it stays at the landing
			// point. Velocity is zero outside the flight.
			float a = Mathf.Clamp(t - _dTake, 0f, _dT);
			vel = (t <= _dTake || t >= _dTake + _dT) ? Vector3.zero
				: _dLeapDir * _dVx + Vector3.up * (_dVy0 - 9.81f * a);
			var m = _dLeapL + _dLeapDir * (_dVx * a);
			// Plain projectile height with g = 9.81: for example _dVy0 = 9.81 and a = 1 gives _dY0
			// + 9.81 - 4.905 = _dY0 + 4.905, the apex.
			m.y = _dY0 + _dVy0 * a - 9.81f * 0.5f * a * a;
			return m;
		}

		// A smoothed bump: 0 outside (a, b), 1 at the peak.
		static float Bump(float t, float a, float peak, float b)
		{
			// Triangular ramp up to the peak and down to b, then smoothstep. With a=0, peak=1, b=3
			// and t=2, c = 1 - 1/2 = 0.5, which returns 0.5·0.5·(3-1) = 0.5.
			if (t <= a || t >= b) return 0f;
			float c = t < peak ? (t - a) / Mathf.Max(0.001f, peak - a) : 1f - (t - peak) / Mathf.Max(0.001f, b - peak);
			c = Mathf.Clamp01(c);
			return c * c * (3f - 2f * c);
		}

		void PlayDrop()
		{
			// Every beat flag is reset here, so the drop can be replayed from a clean state.
			_dropDue = false;
			_st = St.Drop;
			_dropLanded = _dropManGone = false;
			_dWolfGrown = _dWolfGone = _dGathered = _dLeapt = _dManBack = _dManGone2 = _dEleGrown = _dEleUp = _dEleStood = _dRootSet = false;
			_holeOn = false;
			_armyLeaving = true;
			SwingApexBeasts.SendOff();

			var up = Vector3.up;
			_dropD = DropAt();
			_dropAxis = Vector3.forward;
			var side = Vector3.Cross(up, _dropAxis);

			_eleS = Mathf.Clamp(SwingApexGiant.ElephantScale, 1f, 6f);
			_eleH = 2.9f * _eleS;
			_eleLen = 3.6f * _eleS;
			// Mass grows with the cube of the scale: ×2 gives 3500·8 = 28000 kg.
			_eleKg = 3500f * _eleS * _eleS * _eleS;
			_wolfS = Mathf.Clamp(SwingApexGiant.WolfScale, 1.5f, 12f);
			float wg = FillSeconds * _wolfS;
			_wolfHm = 0.6f * _wolfS;
			// The hole is sized from the elephant's length plus a bank, and its depth is half the
			// elephant's height.
			_holeR = 0.6f * _eleLen + HoleBank;
			_holeDeep = 0.5f * _eleH;

			// The landing's wide lens, picked up front: the best one also
			// decides which end of the street the leap comes from.
			Vector3 eye5 = _dropD + _dropAxis * 46f + up * 1.3f, aim5 = _dropD + up * (0.35f * _eleH + 3f);
			float dist = Mathf.Max(3.2f * _eleLen, 32f), sgn = 1f;
			{
				float bestCost = float.MaxValue;
				// Both ends of the street are tried. A launch spot that blocks a walker costs 60
				// more, and each candidate eye is lifted 1.3 above the street there. A later
				// candidate must beat the best by more than 0.5, so on near ties the first
				// direction (+1) and the earlier offsets win.
				foreach (float dir in new[] { 1f, -1f })
				{
					Vector3 launch = _dropD - _dropAxis * dir * LeapX;
					bool offSt = SwingCityBoxes.BlocksWalker(launch.x * U, launch.z * U, (_dropD.y + 0.5f) * U, 2f);
					foreach (var cand in new[] { new Vector2(46f, 4f), new Vector2(46f, -4f), new Vector2(52f, 0f), new Vector2(40f, 5f), new Vector2(58f, 0f), new Vector2(40f, -5f) })
					{
						var candEye = _dropD + _dropAxis * dir * cand.x + side * cand.y;
						candEye.y = SwingCityBoxes.StreetSurfaceHeightAt(candEye.x * U, candEye.z * U) / U + 1.3f;
						float candFov = FovForWidth(dist, cand.x, 18f, 46f);
						float candCost = LensCost(candEye, aim5, candFov, 20f, FinHoldFor) + 3f * SwingJobFrame.Blocked(candEye, aim5, 20f, candFov) + (offSt ? 60f : 0f);
						if (candCost < bestCost - 0.5f) { bestCost = candCost; eye5 = candEye; sgn = dir; }
					}
				}
				// The winning lens fixes the leap direction, so the launch point is LeapX back
				// from the drop along it, set on the street surface.
				_dLeapDir = _dropAxis * sgn;
				_dropYaw = YawOf(_dLeapDir);
				_dLeapL = _dropD - _dLeapDir * LeapX;
				_dLeapL.y = SwingCityBoxes.StreetSurfaceHeightAt(_dLeapL.x * U, _dLeapL.z * U) / U;
			}

			// The arc: up off the street, down onto the body's top.
			float halfH = 0.5f * _eleH;
			_dY0 = _dLeapL.y + _wolfHm;
			float topY = _dropD.y + halfH;
			// The apex clears both the start and the elephant's top by LeapUp. Rise time is v/g
			// and fall time is √(2h/g). With a 4.905 climb, _dVy0 = 9.81 and the rise takes 1 s.
			// The horizontal speed spreads LeapX evenly over the whole flight.
			float apexY = Mathf.Max(_dY0, topY) + LeapUp;
			_dVy0 = Mathf.Sqrt(2f * 9.81f * (apexY - _dY0));
			float up3 = _dVy0 / 9.81f;
			float down2 = Mathf.Sqrt(2f * (apexY - topY) / 9.81f);
			_dT = up3 + down2;
			_dVx = LeapX / _dT;

			// The day's clock.
			_dSwell1 = 0.55f;
			_dGone1 = _dSwell1 + 0.45f;
			_dWolf = _dGone1 + 0.45f;
			// Beat times are offsets from the film start. Take-off is at 1.85 s, then _dTA is the
			// apex and _dTL the landing. With a 1 s rise, _dShrink = 2.65, _dMan = 2.95, _dSwell2
			// = 3.35, _dGone2 = 3.6 and _dEle = 4.0.
			_dTake = _dWolf + 0.4f;
			_dTA = _dTake + up3;
			_dShrink = _dTA - 0.2f;
			_dMan = _dShrink + 0.3f;
			_dSwell2 = _dMan + 0.4f;
			_dGone2 = _dSwell2 + 0.25f;
			_dEle = _dGone2 + 0.4f;
			_dTL = _dTake + _dT;
			float t1 = _dGone1 + 0.1f;
			float t2 = _dTake + 0.7f;
			float tT = _dShrink - 0.25f, tBack = _dGone2 - 0.06f, tEle = _dEle + 0.45f;
			float tHeld = _dTL + 1.7f;
			float tRate = _dTL + 6f;
			SwingRival.StreetStand(_dLeapL, _dropD);
			SwingBystanders.TriggerAlert(_dLeapL.x * U, _dLeapL.z * U, 12f, 4f);

			// The bodies: the wolf at the launch, the elephant waiting
			// under the arc, both hidden until their beats.
			if (!_dropRoot) _dropRoot = new GameObject("~THE STREET · the drop~nomerge").transform;
			// Any bodies left from a previous run are struck and dropped before new ones are made.
			if (_ele) { _ele.Strike(); _ele = null; }
			if (_wolf) { _wolf.Strike(); _wolf = null; }
			// A failed spawn is logged and leaves the body null; later code checks it before use,
			// so the film still plays.
			try
			{
				_wolf = SwingBeast.Make(SwingBeast.Kind.Wolf, _dropRoot, _dLeapL, _dropYaw, 9327, _wolfS);
				if (_wolf)
				{
					_wolf.corpseStays = true;
					_wolf.Mood = -1f;
					_wolf.animEvery = 1;
					_wolf.Drive(_dLeapL, Vector3.zero, false);
					// The wolf faces the apex of its own arc.
					_wolf.LookAt = ArcMid(_dTA, out _);
					_wolf.Show(false);
					var wg2 = _wolf.Gore;
					if (wg2 != null) wg2.Takes = () => false;
				}
			}
			catch (Exception ex) { Debug.LogException(ex); _wolf = null; }
			// The elephant waits where the arc will be at _dGone2, lowered by half its height.
			Vector3 eleReady = ArcMid(_dGone2, out _) - up * halfH;
			try
			{
				_ele = SwingElephant.Make(SwingElephant.Kind.Cow, _dropRoot, eleReady, _dropYaw, 9400, _eleS);
			}
			catch (Exception ex) { Debug.LogException(ex); _ele = null; }
			if (_ele)
			{
				_ele.fullRate = true;
				_ele.Drive(eleReady, Vector3.zero, _dropYaw, true);
				_ele.Show(false);
				var eg = _ele.Gore;
				if (eg != null)
				{
					eg.Takes = () => false;
					Action<SwingGoreBody, bool> was = eg.OnLimp;
					// The earlier limp handler is kept: going limp pins the elephant, and any
					// other change is passed on to it.
					eg.OnLimp = (body, limp) => { if (limp) PinLimpElephant(body); else was?.Invoke(body, limp); };
				}
			}

			// The road: the hole, if it can be opened.
			bool opened = CutRoad(_dropD, _holeR, 20);
			// If the road can't be cut, the depth drops to 0.3, which later places the held shot's
			// look point only slightly below the street.
			if (!opened) _holeDeep = 0.3f;

			var shots = new List<SwingCutscene.Shot>(6);
			var cues = new List<SwingCutscene.Cue>(12);
			var head = _dLeapL + up * 1.7f;
			// 1 · Him: a close lens beside his head.
			var wp = Vector3.Cross(up, _dLeapDir);
			float fov1 = 30f;
			Vector3 eye1 = head + wp * 8f + _dLeapDir * 2f;
			{
				float best = float.MaxValue;
				// Candidates are checked in order, and the search stops once one costs under 3.
				// The field of view is then refit to the real distance so the head stays framed.
				foreach (var cand in new[] { new Vector2(8f, 2f), new Vector2(-8f, 2f), new Vector2(7f, 4f), new Vector2(-7f, 4f), new Vector2(10f, 0f), new Vector2(-10f, 0f) })
				{
					var candEye = head + wp * cand.x + _dLeapDir * cand.y;
					float candCost = LensCost(candEye, head, fov1, 1f, 0.7f);
					if (candCost < best - 0.5f) { best = candCost; eye1 = candEye; }
					if (best < 3f) break;
				}
			}
			float d1 = (head - eye1).magnitude;
			fov1 = FovFor(1.9f, d1, 0.5f, 24f, 46f);
			var aim1 = head - up * 0.35f;
			var shot1 = Shot(0f, t1, eye1, eye1 + (aim1 - eye1).normalized * FinHoldFor, aim1, fov1, "HIM", 0.04f);
			shot1.focusOn = () => head;
			shots.Add(shot1);

			// 2 · The leap: a lens down the street ahead of the wolf.
			var wolfWatchA = _dLeapL + up * (_wolfHm + FinHoldFor);
			// The leap lens is framed at least 16 wide, or 2.2 times the wolf's grown size if that
			// is wider.
			float wg3 = Mathf.Max(2.2f * wg, 16f);
			var rest = _dLeapL + _dLeapDir * 30f + up * 1.2f;
			float bestR = float.MaxValue;
			foreach (var cand in new[] { new Vector2(30f, 4f), new Vector2(30f, -4f), new Vector2(36f, 0f), new Vector2(26f, 5f), new Vector2(26f, -5f), new Vector2(42f, 0f) })
			{
				var candEye = _dLeapL + _dLeapDir * cand.x + side * cand.y;
				candEye.y = SwingCityBoxes.StreetSurfaceHeightAt(candEye.x * U, candEye.z * U) / U + 1.2f;
				float candFov = FovForWidth(wg3, cand.x, 18f, 46f);
				float candCost = LensCost(candEye, wolfWatchA, candFov, FinHoldFor * wg, FinHoldFor);
				if (candCost < bestR - 0.5f) { bestR = candCost; rest = candEye; }
				if (bestR < 3f) break;
			}
			float d2 = (wolfWatchA - rest).magnitude;
			float fov2 = FovForWidth(wg3, d2, 18f, 46f);
			var shot2 = Shot(t1, t2 - t1, rest, rest + (wolfWatchA - rest).normalized * 0.5f, wolfWatchA, fov2, "THE LEAP", 0.04f);
			shot2.focusOn = () => _wolf && _wolf.Gore != null ? _wolf.Gore.Middle : wolfWatchA;
			shot2.room = 0.5f * wg;
			shots.Add(shot2);

			// 3 · The change: a lens riding beside the arc, clear of the set.
			var off3 = _dLeapDir * 10f + side * 4f;
			// Each offset is probed at four points of the arc between tT and tBack. The first one
			// that hits nothing in SetMask is used; if none is clear, the default 10 ahead and 4
			// aside is kept.
			foreach (var cand in new[] { new Vector2(10f, 4f), new Vector2(10f, -4f), new Vector2(11f, 0f), new Vector2(8f, 6f), new Vector2(8f, -6f) })
			{
				var probe = _dLeapDir * cand.x + side * cand.y;
				bool ok = true;
				for (int k = 0; k <= 3 && ok; k++)
				{
					if (Physics.CheckSphere(ArcMid(Mathf.Lerp(tT, tBack, k / 3f), out _) + probe, HoleBank, SetMask, QueryTriggerInteraction.Ignore)) ok = false;
				}
				if (ok) { off3 = probe; break; }
			}
			float fov3 = FovFor(1.9f, off3.magnitude, 0.42f, LeapUp, 50f);
			// This camera moves with the body: eye, look and focus are recomputed from ArcMid at
			// the film's current time, and follow is 0.
			Func<Vector3> eye3 = () => ArcMid(FilmNow, out _) + off3;
			var from3 = ArcMid(tT, out _) + off3;
			var shot3 = Shot(tT, tBack - tT, from3, from3, from3 - off3, fov3, "THE CHANGE", 0.02f);
			shot3.eyeOn = eye3;
			shot3.lookOn = () => ArcMid(FilmNow, out _);
			shot3.follow = 0f;
			shot3.focusOn = () => ArcMid(FilmNow, out _);
			shot3.room = 0.5f * wg;
			shots.Add(shot3);

			// 4 · The elephant: a wider lens trailing the arc, held level.
			var off4 = _dLeapDir * 24f + side * 8f;
			foreach (var cand in new[] { new Vector2(24f, 8f), new Vector2(24f, -8f), new Vector2(28f, 0f), new Vector2(20f, 10f), new Vector2(20f, -10f), new Vector2(32f, 4f) })
			{
				var probe = _dLeapDir * cand.x + side * cand.y;
				bool ok = true;
				for (int k = 0; k <= 4 && ok; k++)
				{
					var probe2 = ArcMid(Mathf.Lerp(tBack, tEle, k / 4f), out _) + probe;
					// The probes are held at the arc's height at tBack plus 0.3, matching the
					// level that eye4 keeps the camera at.
					probe2.y = ArcMid(tBack, out _).y + 0.3f;
					if (Physics.CheckSphere(probe2, 2f, SetMask, QueryTriggerInteraction.Ignore)) ok = false;
				}
				if (ok) { off4 = probe; break; }
			}
			float lvl4 = ArcMid(tBack, out _).y + 0.3f;
			float fov4 = FovFor(_eleH * 1.35f, off4.magnitude, 0.55f, 26f, 56f);
			Func<Vector3> eye4 = () =>
				{
					// The time is clamped at 0 so the eye stays on the arc if the film clock reads
					// below zero.
					var e = ArcMid(Mathf.Max(0f, FilmNow), out _) + off4;
					e.y = lvl4;
					return e;
				};
			Func<Vector3> lApex = () => ArcMid(Mathf.Max(0f, FilmNow), out _);
			Func<Vector3> focusApex = () => ArcMid(Mathf.Max(0f, FilmNow), out _);
			var from4 = eye4();
			var shot4 = Shot(tBack, tEle - tBack, from4, from4, ArcMid(tBack, out _), fov4, "THE ELEPHANT", 0.02f);
			shot4.eyeOn = eye4;
			shot4.lookOn = lApex;
			shot4.follow = 0f;
			shot4.focusOn = focusApex;
			shot4.room = 0.5f * _eleLen;
			shots.Add(shot4);

			// 5 · The impact, through the wide lens picked up front.
			float d5 = (_dropD - eye5).magnitude, fov5 = FovForWidth(dist, d5, 18f, 46f);
			// This reuses eye5 and dist from the lens search that chose the leap direction.
			var shot5 = Shot(tEle, tHeld - tEle, eye5, eye5, aim5, fov5, "THE IMPACT", 0.04f);
			shot5.focusOn = () => DropEleMid(_dropD);
			shot5.room = 0.5f * _eleLen;
			shot5.through = true;
			shots.Add(shot5);

			// 6 · The hole, held from its edge.
			var aim6 = _dropD + up * HoleBank;
			var e6 = _dropD + _dLeapDir * (_holeR + 6f) + side * 4f + up * 3.2f;
			float bestH = float.MaxValue;
			// Each candidate is (distance along the leap beyond the hole's rim, side offset,
			// height above the street).
			foreach (var cand in new[] { new Vector3(_holeR + 6f, 4f, 3.2f), new Vector3(_holeR + 6f, -4f, 3.2f), new Vector3(_holeR + 8f, 0f, 3.6f), new Vector3(_holeR + 5f, 6f, 3f), new Vector3(_holeR + 5f, -6f, 3f) })
			{
				var eye2 = _dropD + _dLeapDir * cand.x + side * cand.y;
				eye2.y = SwingCityBoxes.StreetSurfaceHeightAt(eye2.x * U, eye2.z * U) / U + cand.z;
				float c = LensCost(eye2, aim6, 50f, 2f, 0.5f);
				if (c < bestH - 0.5f) { bestH = c; e6 = eye2; }
				if (bestH < 3f) break;
			}
			// The held shot's flat direction is stored in _dHeldDir.
			_dHeldDir = FlatDir(e6 - _dropD);
			var heldLook = _dropD - up * (0.4f * _holeDeep); // the dust and the hole's far side
			var farth = 1.2f * _eleLen;
			float dBack = (heldLook - e6).magnitude, fov6 = FovFor(farth, dBack, 0.85f, 30f, 62f);
			var shot6 = Shot(tHeld, tRate - tHeld, e6, e6 + (heldLook - e6).normalized * 0.9f, heldLook, fov6, "HELD", 0.04f);
			shot6.lookOn = () => DropAimLook();
			shot6.follow = 2f;
			shot6.focusOn = () => _dropD + up * 2f;
			shot6.room = 0.5f * _eleLen;
			shot6.through = true;
			shots.Add(shot6);

			// Each cue fires DropBeat with a strength: one at the change, one at the elephant's
			// beat, and four around landing, rising to 1 at 0.9 s after it.
			void Beat(float at, float k) => cues.Add(new SwingCutscene.Cue { at = at, act = () => DropBeat(k) });
			Beat(tT, 0.35f);
			Beat(_dEle, 0.5f);
			Beat(_dTL - 0.3f, 0.25f);
			Beat(_dTL + 0.15f, 0.45f);
			Beat(_dTL + 0.5f, 0.7f);
			Beat(_dTL + 0.9f, 1f);
			// The film follows the elephant's body middle, or the drop point if there is none.
			Func<Vector3> wry = () => _ele?.Gore?.Middle ?? _dropD;
			DropLog("from " + _dLeapL.ToString("0") + " along the avenue to over the middle station at " + _dropD.ToString("0")
				+ ": the leap " + LeapX.ToString("0") + " m, " + LeapUp.ToString("0") + " m up (" + _dT.ToString("0.0") + " s, " + _dVx.ToString("0") + " m/s along it); the wolf ×" + _wolfS.ToString("0.0") + ", the elephant ×" + _eleS.ToString("0.0") + " (" + Mathf.RoundToInt(_eleKg / 1000f) + " t); the hole " + (2f * _holeR).ToString("0") + " m across, " + _holeDeep.ToString("0.0") + " m down" + (opened ? "" : " (the road couldn't be opened: a dish)") + "; lenses " + d1.ToString("0") + " / " + d2.ToString("0") + " / " + off3.magnitude.ToString("0") + " / " + off4.magnitude.ToString("0") + " / " + d5.ToString("0") + " / " + dBack.ToString("0") + " m, the leap from the " + (sgn > 0f ? "south" : "north"));
			// The film fades over FinHoldFor and calls DropOver when it ends.
			_film = SwingCutscene.Play("THE STREET · THE DROP", shots, cues, null, wry, DropOver).Fades(0f, FinHoldFor).Exposed();
		}

		// Where the elephant's middle is for the lens: its drive, or the
		// body's own limp once that takes over.
		Vector3 DropEleMid(Vector3 or)
		{
			// The fallback is returned until the elephant has grown. After that its driven middle
			// is used, and once its body goes limp the body's own middle.
			if (!_ele || !_dEleGrown) return or;
			var g = _ele.Gore;
			return g == null || !g.Limp ? _ele.Middle : g.Middle;
		}
	}
}
