/*
 * Runs the ragdoll side of a gore body. GoLimp copies the current node positions into a
 * SwingRigRagdoll scaled by U, and Hold records where each segment transform sits relative to a
 * frame built on its nodes. Each Tick then advances the ragdoll and Pose writes the segment
 * transforms back from the moved nodes, with water, carrying, pinning, struggling, landing damage
 * and bleeding handled around that step. The state flags _limp, _asleep, _still, _blendT and _hasV
 * are shared between these methods and are reset together when the body goes limp or is released.
 * Up and BlendBack ease transforms back from the ragdoll pose. The static constructor allocates
 * shared per-type buffers and caches shader property IDs.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
	public sealed partial class SwingGoreBody
	{
		/// <summary>
		/// Climbs the Parent chain from k and returns the first own transform. Failing that, it
		/// returns the non-trunk segment ending at k, then the first segment starting at k, then
		/// the first trunk segment, then root. For example, if k has no own transform but its
		/// parent does, the parent's is returned.
		/// </summary>
		public Transform PartTransform(int k)
		{
			// The walk stops at a negative parent index or after 32 steps, so a cyclic Parent
			// table still ends.
			for (int i = k, guard = 0; i >= 0 && guard < 32; guard++)
			{
				if (_own != null && _own[i] != null)
				{
					return _own[i];
				}
				i = plan.Parent[i];
			}
			Transform fromStart = null;
			for (int i = 0; i < _segs.Count; i++)
			{
				Seg s = _segs[i];
				if (s.b == k && !s.trunk)
				{
					return s.t;
				}
				if (fromStart == null && s.a == k)
				{
					fromStart = s.t;
				}
			}
			if (fromStart != null)
			{
				return fromStart;
			}
			for (int i = 0; i < _segs.Count; i++)
			{
				if (_segs[i].trunk)
				{
					return _segs[i].t;
				}
			}
			return root;
		}

		private Quaternion BodyFrame()
		{
			return BodyFrameNow(Nodes);
		}

		/// <summary>
		/// Converts a ragdoll node back to world space by dividing by U, undoing the multiply
		/// applied when nodes were captured.
		/// </summary>
		private Vector3 NodeM(int i)
		{
			return _rag.N[i].pos / U;
		}

		/// <summary>
		/// Builds a frame whose forward axis points from node a to node b. Trunk segments, segments
		/// anchored only to a (b &lt; 0), and segments of near-zero length fall back to the body
		/// frame.
		/// </summary>
		private Quaternion SegFrameAtCapture(Seg s, Quaternion body)
		{
			if (s.trunk || s.b < 0)
			{
				return body;
			}
			Vector3 along = NodeM(s.b) - NodeM(s.a);
			if (along.sqrMagnitude < 1e-10f)
			{
				return body;
			}
			Vector3 up = body * Vector3.up;
			// If the segment lies within about 11.5 degrees of body up (cosine 0.98), LookRotation
			// would get a nearly parallel up hint, so body forward is used instead.
			if (Mathf.Abs(Vector3.Dot(along.normalized, up)) > 0.98f)
			{
				up = body * Vector3.forward;
			}
			return Quaternion.LookRotation(along.normalized, up);
		}

		/// <summary>
		/// Snapshots the segment's frame, its direction and the transform's pose local to that
		/// frame around node a, which Pose later inverts. Because NodeM reads _rag.N, this must run
		/// after Capture.
		/// </summary>
		private void Hold(Seg s)
		{
			Quaternion body = BodyFrame();
			s.F = SegFrameAtCapture(s, body);
			// A segment anchored only to a gets a placeholder direction, which Pose never reads
			// because it updates dir only while b >= 0.
			s.dir = s.b >= 0 ? NodeM(s.b) - NodeM(s.a) : Vector3.forward;
			Quaternion inv = Quaternion.Inverse(s.F);
			s.lp = inv * (s.t.position - NodeM(s.a));
			s.lq = inv * s.t.rotation;
		}

		/// <summary>
		/// After a cut, a segment whose end nodes fall in different pieces, or whose end node is
		/// gone, is re-anchored to node a alone.
		/// </summary>
		private void ReanchorAcross()
		{
			for (int i = 0; i < _segs.Count; i++)
			{
				Seg s = _segs[i];
				if (s.b >= 0 && !s.trunk)
				{
					if (_piece[s.a] != _piece[s.b] || _goneK[s.b])
					{
						s.b = -1;
						if (s.t != null)
						{
							// Re-holding at the current node positions keeps the transform where
							// it is instead of snapping to stale offsets.
							Hold(s);
						}
					}
				}
			}
		}

		/// <summary>
		/// Moves every segment transform to follow its nodes, using the offsets stored by Hold.
		/// </summary>
		private void Pose()
		{
			Quaternion body = BodyFrame();
			for (int i = 0; i < _segs.Count; i++)
			{
				Seg s = _segs[i];
				if (s.t == null)
				{
					continue;
				}
				if (s.trunk)
				{
					// Trunk segments follow the body frame only while their start node shares node
					// 0's piece. A trunk piece cut away keeps its last F and only translates with
					// node a.
					if (_piece[s.a] == _piece[0])
					{
						s.F = body;
					}
				}
				else if (s.b >= 0)
				{
					Vector3 along = NodeM(s.b) - NodeM(s.a);
					if (along.sqrMagnitude > 1e-10f && s.dir.sqrMagnitude > 1e-10f)
					{
						// F accumulates the shortest rotation from last tick's direction to the
						// current one, so twist about the segment axis is never applied.
						s.F = Quaternion.FromToRotation(s.dir, along) * s.F;
					}
					// dir is stored even when the rotation was skipped, so the next delta is
					// measured from this tick.
					s.dir = along;
				}
				// Inverse of Hold: position is node a plus F times lp, and rotation is F times lq.
				s.t.SetPositionAndRotation(NodeM(s.a) + s.F * s.lp, s.F * s.lq);
			}
		}

		public SwingRigRagdoll Ragdoll
		{
			get { return _rag; }
		}

		public void GoLimp(bool dead, Vector3 v, float force, float downFor, Vector3 at)
		{
			if (Gone)
			{
				return;
			}
			// Any active control is handed over first, so the passive ragdoll starts from that
			// state.
			if (_act != null)
			{
				ActiveHandOver();
			}
			if (_rag == null)
			{
				_rag = new SwingRigRagdoll(plan);
				// The ground callback is given world positions (p / U) and its result is scaled
				// back into ragdoll units, plus r.
				if (GroundAt != null)
				{
					_rag.Ground = (p, r) => GroundAt(p / U) * U + r;
				}
				_rag.Brain.PlanGround = _rag.Ground;
			}
			// Capture and segment holding happen only on the first switch to limp; later calls
			// just add impulses and replan.
			if (!_limp)
			{
				_frame = -1;
				ReadNodes?.Invoke(_n);
				// _cap is reused when it is large enough; otherwise a fresh array is used for this
				// call only.
				Vector3[] cap = _cap.Length >= plan.Count ? _cap : new Vector3[plan.Count];
				for (int i = 0; i < plan.Count; i++)
				{
					cap[i] = _n[i] * U;
				}
				_rag.Capture(cap);
				_rag.h = 1f / 60f;
				_limp = true;
				for (int i = 0; i < _segs.Count; i++)
				{
					if (_segs[i].t != null)
					{
						Hold(_segs[i]);
					}
				}
				// When dying, every pending node not already cut is cleared. _pendSever keeps the
				// last such index.
				for (int i = 0; i < plan.Count; i++)
				{
					if (dead && _pend[i] && !_edgeCut[i])
					{
						_pend[i] = false;
						_pendSever = i;
					}
				}
				OnLimp?.Invoke(this, true);
			}
			_asleep = false;
			_still = 0f;
			_blendT = -1f;
			_hasV = false;
			Kick(v, at);
			// A live body replans on every call, but a dead body plans only on its first dead
			// call, because _begunDead is then true.
			if (!dead || !_begunDead)
			{
				_rag.Brain.BeginPlan(_rag, plan, v, force, !dead, downFor);
				_begunDead = dead;
			}
			if (_anyCut)
			{
				_rag.Brain.PlanPieces(_piece);
			}
			// The test is > 0, so node 0 is never severed here. _pendSever is reset before Sever
			// runs.
			if (_pendSever > 0)
			{
				int k = _pendSever;
				_pendSever = -1;
				Sever(k, v);
			}
		}

		/// <summary>
		/// Adds velocity dv to each surviving node by shifting prev back by dv times the step,
		/// since the ragdoll's velocity is implied by pos minus prev.
		/// </summary>
		private void Kick(Vector3 v, Vector3 at)
		{
			if (_rag == null || !_limp)
			{
				return;
			}
			float step = _rag.h > 0f ? _rag.h : 1f / 60f;
			Vector3 centre = _rag.N[0].pos;
			Vector3 hit = at * U;
			int hitPiece = -1;
			float best = float.MaxValue;
			// On a cut body, the piece holding the surviving node nearest the hit gets the full
			// share and other pieces get 0.15.
			if (_anyCut)
			{
				for (int i = 0; i < _rag.N.Length; i++)
				{
					if (!_goneK[i])
					{
						float d2 = (_rag.N[i].pos - hit).sqrMagnitude;
						if (d2 < best)
						{
							best = d2;
							hitPiece = _piece[i];
						}
					}
				}
			}
			for (int i = 0; i < _rag.N.Length; i++)
			{
				SwingRigRagdoll.Node node = _rag.N[i];
				if (_goneK[i])
				{
					continue;
				}
				// lm of 0 gives a factor of 0.55 and lm of 1 gives 1.0.
				float mass = 0.55f + 0.45f * node.lm;
				// A node at the hit point clamps near to 1, giving a 1.15 scale. A node whose
				// distance equals the denominator gets near 0.2, giving about 0.79. The
				// denominator is never below 1.
				float near = Mathf.Clamp01(1.2f - Vector3.Distance(node.pos, hit) / Mathf.Max(1f, Vector3.Distance(centre, hit) + plan.R[0] * 2f));
				float share = hitPiece < 0 || _piece[i] == hitPiece ? 1f : 0.15f;
				Vector3 dv = v * U * mass * Mathf.Lerp(0.7f, 1.15f, near) * share;
				node.prev -= dv * step;
			}
			_asleep = false;
			_still = 0f;
		}

		internal void Tick(float dt)
		{
			if (Gone)
			{
				return;
			}
			if (_lungsAt >= 0f)
			{
				Lungs();
			}
			if (_figureMade)
			{
				ShowFigure();
			}
			if (_blendT >= 0f)
			{
				BlendBack(dt);
			}
			// While under active control the passive ragdoll is not stepped at all.
			if (_act != null)
			{
				ActiveTick(dt);
				return;
			}
			if (!_limp || _rag == null)
			{
				return;
			}
			if (SwingReplay.Replaying)
			{
				return;
			}
			if (root != null && !root.gameObject.activeInHierarchy)
			{
				return;
			}
			if (WaterAt != null)
			{
				// An x of NaN means no water. A NaN y is passed on as an infinite depth bound.
				Vector2 water = WaterAt(_rag.N[0].pos / U);
				if (!float.IsNaN(water.x))
				{
					_rag.Brain.Water(water.x * U, float.IsNaN(water.y) ? float.PositiveInfinity : water.y * U, Vector3.zero);
					_asleep = false;
				}
				else
				{
					_rag.Brain.Dry();
				}
			}
			// Carry moves the nodes with the carrying frame before the solver steps, so the step
			// starts from the carried pose.
			Carry();
			if (Carried)
			{
				_asleep = false;
				Struggle(dt);
			}
			if (!_asleep && dt > 0f)
			{
				float moved = _rag.Advance(dt);
				if (Carried)
				{
					// Pin runs after Advance so pinned nodes override whatever the solver
					// produced.
					Pin();
				}
				Pose();
				if (!Carried)
				{
					Landing(dt);
				}
				// A dead body with its brain off that moves less than SoakReach per tick and is
				// out of water falls asleep after 1.5 s. Any other tick resets the timer.
				if (Dead && _rag.Brain.mode == SwingRagdollBrain.Mode.Off && moved < SoakReach && !_rag.Brain.InWater)
				{
					_still += dt;
					if (_still > 1.5f)
					{
						_asleep = true;
					}
				}
				else
				{
					_still = 0f;
				}
				// Replay touches are throttled to one every 0.4 s.
				if (root != null && Time.time >= _touchAt)
				{
					_touchAt = Time.time + 0.4f;
					SwingReplay.Touch(root);
				}
			}
			// Iterates backward so RemoveAt does not skip entries. Bleed is a struct, so the
			// edited copy is written back.
			for (int i = _bleed.Count - 1; i >= 0; i--)
			{
				Bleed b = _bleed[i];
				if (Time.time > b.until || !SwingBreakable.GoreOn)
				{
					_bleed.RemoveAt(i);
				}
				else if (Time.time >= b.next)
				{
					b.next = Time.time + Random.Range(0.18f, 0.32f);
					// Spray starts at the parent of node k, or at node 0 when k has no parent
					// (-1).
					Vector3 from = _rag.N[Mathf.Max(0, plan.Parent[b.k])].pos / U;
					SwingCoatBlood.From = this;
					SwingBreakable.BloodSpray(from, (Random.onUnitSphere + Vector3.up).normalized, 6f * size * SwingBreakable.GoreForce);
					SwingCoatBlood.From = null;
					_bleed[i] = b;
				}
			}
			if (Knocked && _rag.Brain.Recovered)
			{
				Up();
			}
		}

		/// <summary>
		/// Moves every node rigidly by the carrying frame's rotation and translation since the last
		/// call. pos and prev move together, so carrying adds no velocity of its own.
		/// </summary>
		private void Carry()
		{
			_rag.NoCity = frame != null;
			if (frame == null)
			{
				_framed = false;
				return;
			}
			Vector3 pos = frame.position;
			Quaternion rot = frame.rotation;
			// The first tick with a frame only records it, which avoids a jump from stale values.
			if (_framed)
			{
				if (pos != _framePos || rot != _frameRot)
				{
					Quaternion turn = rot * Quaternion.Inverse(_frameRot);
					Vector3 from = _framePos * U;
					Vector3 to = pos * U;
					for (int i = 0; i < _rag.N.Length; i++)
					{
						SwingRigRagdoll.Node node = _rag.N[i];
						node.pos = turn * (node.pos - from) + to;
						node.prev = turn * (node.prev - from) + to;
					}
					Pose();
				}
			}
			_framePos = pos;
			_frameRot = rot;
			_framed = true;
		}

		/// <summary>
		/// Derives root velocity from pos minus prev over h and treats a sudden change while
		/// falling faster than 2 downward as a landing.
		/// </summary>
		private void Landing(float dt)
		{
			Vector3 vel = (_rag.N[0].pos - _rag.N[0].prev) / Mathf.Max(0.0001f, _rag.h) / U;
			if (_hasV)
			{
				float impact = (_lastV - vel).magnitude;
				if (impact > SwingCarry.HurtImpact && _lastV.y < -2f)
				{
					Vector3 at = _rag.N[0].pos / U;
					if (!Dead)
					{
						if (impact >= SwingCarry.LethalImpact)
						{
							SwingCoatBlood.From = this;
							SwingGore.Blow(at, _lastV, impact / SwingCarry.LethalImpact, size);
							SwingCoatBlood.From = null;
							Die(Vector3.zero, LastHitByHim, _lastV);
						}
						else
						{
							// Damage scales linearly between the two thresholds. An impact halfway
							// between them takes 17.5% of lifeMax.
							life -= lifeMax * 0.35f * (impact - SwingCarry.HurtImpact) / (SwingCarry.LethalImpact - SwingCarry.HurtImpact);
						}
						if (!Dead && life <= 0f)
						{
							Die(Vector3.zero, LastHitByHim, _lastV);
						}
					}
					else if (impact >= SwingCarry.LethalImpact && SwingBreakable.GoreOn)
					{
						// A dead body only shows gore on lethal-strength landings, with a blood
						// pool radius clamped to 0.08 to 0.35.
						SwingBreakable.Pool(at + Vector3.up * 0.2f, Mathf.Clamp(0.1f + 0.2f * size, 0.08f, 0.35f));
						Bite(0, impact / SwingCarry.LethalImpact, _lastV);
					}
				}
			}
			_lastV = vel;
			_hasV = true;
		}

		public bool Carried { get; private set; }

		/// <summary>
		/// Ensures the body is limp, switches its brain off and marks it carried. Struggling begins
		/// after a 0.2 s delay. Returns false when gone, absent, or no ragdoll exists.
		/// </summary>
		public bool TakeUp()
		{
			if (Gone || !IsThere)
			{
				return false;
			}
			if (!_limp)
			{
				GoLimp(Dead, Vector3.zero, 0f, 0.6f, Nodes[0]);
			}
			if (_rag == null)
			{
				return false;
			}
			_rag.Brain.mode = SwingRagdollBrain.Mode.Off;
			Carried = true;
			_pinOn = false;
			_fightAt = Time.time + 0.2f;
			LastHitByHim = true;
			if (root != null)
			{
				SwingReplay.Touch(root);
			}
			return true;
		}

		/// <summary>
		/// Stores pin targets in world space; Pin applies them each tick.
		/// </summary>
		public void HoldAt(Vector3 back, Vector3 front)
		{
			_pinA = back;
			_pinB = front;
			_pinOn = true;
		}

		public void LetDown(Vector3 v)
		{
			if (!Carried)
			{
				return;
			}
			Carried = false;
			_pinOn = false;
			// Unpin restores the saved node weights. Clearing _hasV stops Landing from reading the
			// release as an impact.
			Unpin();
			_hasV = false;
			if (_rag == null)
			{
				return;
			}
			if (!Dead)
			{
				// A live body replans with downFor 0.8, or the remaining sleep time if it is
				// sedated, whichever is larger.
				_rag.Brain.BeginPlan(_rag, plan, v, 60f, true, SwingSedation.Asleep(this) ? Mathf.Max(0.8f, SwingSedation.SleepLeft(this)) : 0.8f);
				if (_anyCut)
				{
					_rag.Brain.PlanPieces(_piece);
				}
			}
			AddVelocity(v);
			_asleep = false;
			_still = 0f;
			if (root != null)
			{
				SwingReplay.Touch(root);
			}
		}

		/// <summary>
		/// On the first call, saves the w of the back and front nodes and zeroes them; a negative
		/// _wA marks that nothing is saved. Setting pos, prev and lastGood to one point leaves each
		/// pinned node with no velocity.
		/// </summary>
		private void Pin()
		{
			if (!_pinOn || _rag == null)
			{
				return;
			}
			int backK = plan.back;
			int frontK = plan.front;
			if (_wA < 0f)
			{
				_wA = _rag.N[backK].w;
				_wB = _rag.N[frontK].w;
				_rag.N[backK].w = 0f;
				_rag.N[frontK].w = 0f;
			}
			SwingRigRagdoll.Node back = _rag.N[backK];
			back.pos = back.prev = back.lastGood = _pinA * U;
			// The front node is pinned only while it is still on the body.
			if (OnBody(frontK))
			{
				SwingRigRagdoll.Node front = _rag.N[frontK];
				front.pos = front.prev = front.lastGood = _pinB * U;
			}
		}

		private void Unpin()
		{
			if (_rag == null || _wA < 0f)
			{
				return;
			}
			_rag.N[plan.back].w = _wA;
			_rag.N[plan.front].w = _wB;
			_wA = _wB = -1f;
		}

		/// <summary>
		/// Strength is 0.7 for fliers, 1 at 8 kg or more, and 0.55 otherwise. At 0.55, the next
		/// push comes 0.22 to 0.64 s later.
		/// </summary>
		private void Struggle(float dt)
		{
			if (Dead || _rag == null || Time.time < _fightAt || SwingSedation.Asleep(this))
			{
				return;
			}
			bool flier = plan.feathers;
			float strength = flier ? 0.7f : plan.kg >= 8f ? 1f : 0.55f;
			_fightAt = Time.time + Random.Range(0.12f, 0.35f) / Mathf.Max(0.4f, strength);
			int count = plan.Count;
			// Up to six random nodes from 1 to count - 1 are tried. Pin nodes, off-body nodes and
			// trunk parts are skipped, and if all six miss, nothing is pushed.
			for (int tries = 0; tries < 6; tries++)
			{
				int k = Random.Range(1, count);
				if (k != plan.front && k != plan.back && OnBody(k) && plan.Parts[k] != SwingBodyPlan.Part.Trunk)
				{
					Vector3 push = (Random.onUnitSphere + Vector3.up * (flier ? 0.8f : 0.2f)).normalized * Random.Range(1.5f, 4.5f) * strength;
					_rag.N[k].prev -= push * U * (_rag.h > 0f ? _rag.h : 1f / 60f);
					return;
				}
			}
		}

		/// <summary>
		/// Records each transform's ragdoll pose as the blend start and starts BlendBack from zero.
		/// </summary>
		private void Up()
		{
			_limp = false;
			for (int i = 0; i < _segs.Count; i++)
			{
				Seg s = _segs[i];
				if (s.t != null)
				{
					s.blendP = s.t.position;
					s.blendQ = s.t.rotation;
				}
			}
			_blendT = 0f;
			OnLimp?.Invoke(this, false);
		}

		/// <summary>
		/// Eases each transform from its recorded ragdoll pose toward the pose it currently holds
		/// over 0.35 s, using smoothstep. At a quarter of the time, w = 0.25 becomes 0.15625.
		/// </summary>
		private void BlendBack(float dt)
		{
			_blendT += dt;
			float w = Mathf.Clamp01(_blendT / 0.35f);
			w = w * w * (3f - 2f * w);
			for (int i = 0; i < _segs.Count; i++)
			{
				Seg s = _segs[i];
				if (s.t == null)
				{
					continue;
				}
				s.t.SetPositionAndRotation(Vector3.Lerp(s.blendP, s.t.position, w), Quaternion.Slerp(s.blendQ, s.t.rotation, w));
			}
			if (w >= 1f)
			{
				_blendT = -1f;
			}
		}

		public void Nudge(Vector3 v, Vector3 at)
		{
			if (_limp)
			{
				_asleep = false;
				Kick(v, at);
			}
		}

		/// <summary>
		/// Toggles mark renderers. Figure objects stay hidden unless gore is on and UnderSkin is
		/// false.
		/// </summary>
		public void Show(bool on)
		{
			for (int i = 0; i < _marks.Count; i++)
			{
				if (_marks[i] != null)
				{
					foreach (Renderer r in _marks[i].GetComponentsInChildren<Renderer>())
					{
						r.enabled = on;
					}
				}
			}
			for (int i = 0; i < _figure.Count; i++)
			{
				if (_figure[i] != null)
				{
					_figure[i].SetActive(on && !SwingBreakable.UnderSkin && SwingBreakable.GoreOn);
				}
			}
		}

		/// <summary>
		/// Collects up to six distinct segment transforms: trunk segments, head and trunk parts,
		/// and legs only while fewer than four are held. Falls back to root when none qualify.
		/// </summary>
		public Transform[] BurnPoints()
		{
			List<Transform> points = new List<Transform>(6);
			for (int i = 0; i < _segs.Count && points.Count < 6; i++)
			{
				Seg s = _segs[i];
				if (s.t == null)
				{
					continue;
				}
				SwingBodyPlan.Part part = plan.Parts[s.a];
				if (s.trunk || part == SwingBodyPlan.Part.Head || part == SwingBodyPlan.Part.Trunk || points.Count < 4 && part == SwingBodyPlan.Part.Leg)
				{
					if (!points.Contains(s.t))
					{
						points.Add(s.t);
					}
				}
			}
			if (points.Count == 0 && root != null)
			{
				points.Add(root);
			}
			return points.ToArray();
		}

		/// <summary>
		/// Runs once: after Gone is set, later calls return at once.
		/// </summary>
		internal void Let()
		{
			if (Gone)
			{
				return;
			}
			Gone = true;
			_limp = false;
			_bleed.Clear();
			Clean();
			SwingAnimals.Unlist(this);
			OnGone?.Invoke(this);
		}

		private void Clean()
		{
			for (int i = 0; i < _marks.Count; i++)
			{
				if (_marks[i] != null)
				{
					Object.Destroy(_marks[i]);
				}
			}
			_marks.Clear();
			for (int i = 0; i < _figure.Count; i++)
			{
				if (_figure[i] != null)
				{
					Object.Destroy(_figure[i]);
				}
			}
			_figure.Clear();
			// Skin state is reset only when skins exist.
			if (_skins.Count > 0)
			{
				_holes.Clear();
				_pushedEmpty = false;
				Set(0, 0f);
			}
			CoatClean();
			CutClean();
			SliceClean();
		}

		/// <summary>
		/// Unlike Let, this has no Gone guard, keeps the bleed list and does not raise OnGone.
		/// </summary>
		public void Dispose()
		{
			Clean();
			SwingAnimals.Unlist(this);
			Gone = true;
		}

		/// <summary>
		/// Marks the body dead and credits the kill, then goes limp with no force, no down time and
		/// the impulse centred on node 0.
		/// </summary>
		public void Carcass(Vector3 v, bool his)
		{
			Dead = true;
			KilledByHim = his;
			LastHitByHim = his;
			life = 0f;
			DiedAt = Time.time;
			SwingBodyImpacts.AnimalDied(this);
			SwingMorality.Animal(this, true, his, null, default(Vector3));
			GoLimp(true, v, 0f, 0f, Nodes[0]);
			SwingAnimals.Died(this);
		}

		/// <summary>
		/// Allocates the shared per-type buffers once: 24-slot wound and wet arrays and
		/// DrawnStains-sized stain arrays, plus cached shader property IDs.
		/// </summary>
		static SwingGoreBody()
		{
			_actives = new List<SwingGoreBody>(4);
			FurShaders = new HashSet<string>
			{
				"Swing/BeastCoat",
				"Swing/BeastFur",
				"Swing/BigCatCoat",
				"Swing/BigCatFur",
				"Swing/BeastCoatState",
				"Swing/BeastFurState",
				"Swing/BigCatCoatState",
				"Swing/BigCatFurState"
			};
			WetLook = 1f;
			WetShine = 0.5f;
			WetLocks = true;
			WetLockDials = new Vector4(1.4f, 4.5f, 0.5f, 0.62f);
			_wetLockPushed = new Vector4(-1f, 0f, 0f, 0f);
			IdWetLock = Shader.PropertyToID("_SwingWetLock");
			_cwA = new Vector4[24];
			_cwB = new Vector4[24];
			_cwP = new Vector4[24];
			_csS = new Vector4[DrawnStains];
			_csK = new Vector4[DrawnStains];
			_csN = new Vector4[DrawnStains];
			_cPick = new int[DrawnStains];
			_cPickD = new float[DrawnStains];
			IdCoatLook = Shader.PropertyToID("_CoatLook");
			IdCoatN = Shader.PropertyToID("_CoatN");
			IdWetCount = Shader.PropertyToID("_WetCount");
			IdWetA = Shader.PropertyToID("_WetA");
			IdWetB = Shader.PropertyToID("_WetB");
			IdWetP = Shader.PropertyToID("_WetP");
			IdCoatRain = Shader.PropertyToID("_CoatRain");
			IdStainCount = Shader.PropertyToID("_StainCount");
			IdStains = Shader.PropertyToID("_Stains");
			IdStainK = Shader.PropertyToID("_StainK");
			IdStainN = Shader.PropertyToID("_StainN");
			_twin = new Dictionary<int, Material>(DrawnStains);
			_stateShader = new Dictionary<string, Shader>(4);
			_flLook = new SwingAnatomySection.FleshLook();
			_mrs = new List<MeshRenderer>(DrawnStains);
			_sear = new List<Vector3>(256);
			_jobs = new List<SwingBodySlice.Halves>(8);
			_jobFront = new List<bool>(8);
			_looseOf = new Dictionary<SwingBodySlice.Halves, Transform>(4);
			_hw = new Vector4[24];
			_hc = new Vector4[24];
			_hu = new Vector4[24];
			_hf = new Vector4[24];
			_hs = new Vector4[24];
			_hh = new Vector4[24];
			_hseed = new float[24];
			_hrun = new float[24];
			_hblood = new Vector4[24];
			_hdeep = new Vector4[24];
			_pick = new int[24];
			_pickD = new float[24];
			IdWounds = Shader.PropertyToID("_Wounds");
			IdSeeds = Shader.PropertyToID("_WoundSeeds");
			IdCount = Shader.PropertyToID("_WoundCount");
			IdC = Shader.PropertyToID("_WPartC");
			IdU = Shader.PropertyToID("_WPartU");
			IdF = Shader.PropertyToID("_WPartF");
			IdS = Shader.PropertyToID("_WPartS");
			IdH = Shader.PropertyToID("_WPartH");
			IdRun = Shader.PropertyToID("_WoundRun");
			IdBlood = Shader.PropertyToID("_WoundBlood");
			IdDeep = Shader.PropertyToID("_WoundDeep");
			_hw2 = new Vector4[24];
			// IdWoundV groups the vector-array wound properties and IdWoundF the float-array ones.
			IdWoundV = new int[] { IdWounds, IdC, IdU, IdF, IdS, IdH, IdBlood, IdDeep };
			IdWoundF = new int[] { IdSeeds, IdRun };
			_cv4 = new List<Vector4>(24);
			_cf1 = new List<float>(24);
		}

		private sealed class ActState
		{
			public SwingRagdollBrain.ActiveSpec spec;
			public float L;
			public float g;
			public float outFor;
			public float stand;
			public Vector3[] anim;
			public Vector3[] local;
			public Vector3[] ragM;
			public Vector3[] segP;
			public Vector3[] segLP;
			public Vector3[] drawnP;
			public Quaternion[] segQ;
			public Quaternion[] segLQ;
			public Quaternion[] drawnQ;
			public float[] wPlan;
			public Quaternion[] segD;
			public bool[] haveD;
			public bool rec;
			public bool drawn;
			public bool ending;
			public float w = 1f;
			public int frame = -1;
		}

		private sealed class Vox
		{
			public int nx;
			public int ny;
			public int nz;
			public float v;
			public float rm;
			public float hy;
			public ulong[] gone;
			public BoneBox[] bones;
			public int mainCount;
			public int disk;
			public int[] blay0;
			public int[] rem;
			public int[] brem;
			public long total;
			public long carved;
			public bool through;
			public bool off;
			public Vector3 mid;
			public Quaternion q;
			public Quaternion iq;

			/// <summary>
			/// Bit i lives in word i &gt;&gt; 6 at position i &amp; 63; for example, i = 130 is bit
			/// 2 of word 2.
			/// </summary>
			public bool Gone(int i)
			{
				return (gone[i >> 6] & (1UL << (i & 63))) != 0UL;
			}

			/// <summary>
			/// Sets the bit and increments carved on every call.
			/// </summary>
			public void Take(int i)
			{
				gone[i >> 6] |= 1UL << (i & 63);
				carved++;
			}

			public int cutLayer = -1;
		}

		private struct BoneBox
		{
			public Vector3 c;
			public Vector3 h;

			/// <summary>
			/// Stores half extents, so the box spans c - h to c + h.
			/// </summary>
			public BoneBox(Vector3 c, Vector3 size)
			{
				this.c = c;
				h = size * 0.5f;
			}
		}

		private sealed class SkinRec
		{
			public Renderer r;
			public float scale;
		}

		/// <summary>
		/// Positions and rotations lp and lq are local to frame F at node a. A b of -1 means the
		/// segment is anchored to a alone, and blendP and blendQ hold the start pose for BlendBack.
		/// </summary>
		private sealed class Seg
		{
			public Transform t;
			public int a;
			public int b;
			public bool trunk;
			public Vector3 lp;
			public Quaternion lq;
			public Quaternion F;
			public Vector3 dir;
			public Vector3 blendP;
			public Quaternion blendQ;
		}

		private struct Bit
		{
			public Vector3 at;
			public float t;
			public float vol;
			public bool bone;
		}

		/// <summary>
		/// k is the node whose parent sprays, until is the time bleeding stops, and next is the
		/// time of the next spray.
		/// </summary>
		private struct Bleed
		{
			public int k;
			public float until;
			public float next;
		}

		public delegate bool HitTestFn(Vector3 a, Vector3 b, out float t, out int part, out Vector3 at, out Vector3 normal);

		private struct HoleRec
		{
			public Transform t;
			public Vector3 local;
			public float r;
			public float seed;
			public float born;
			public float rinse;
			public int k;
			public bool exit;
			public float deep;
			public float bone;
			public int rounds;
		}

		private struct Organs
		{
			public bool any;
			public bool brain;
			public bool chest;
			public bool spine;
			public bool hindAll;
			public Vector3 brainC;
			public float brainR;
			public float rm;
			public float hy;
		}

		private struct PathK
		{
			public float rIn;
			public float rOut;
			public float reach;
			public float rRun;
			public float energy;
			public float rBone;
			public bool blunt;
		}

		private struct PathOut
		{
			public bool any;
			public bool exits;
			public bool bone;
			public float into;
			public float length;
			public Vector3 exitAt;
			public int exitPart;
			public float meatL;
			public float boneL;
			public int pieces;
			public float piece;
			public int vital;
			public bool hind;
		}

		private struct Span
		{
			public int k;
			public float t0;
			public float t1;
		}

		private struct Stain
		{
			public Transform t;
			public Vector3 local;
			public Vector3 localN;
			public float gap;
			public float r0;
			public float r;
			public float amount;
			public float born;
			public float dryAge;
			public float run;
			public float runMost;
			public float seed;
			public int k;
			public byte kind;
		}
	}
}
