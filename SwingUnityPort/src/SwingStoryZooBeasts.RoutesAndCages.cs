using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Swing.UnityPort {
	public sealed partial class SwingStoryZooBeasts : MonoBehaviour {
		/// <summary>
		/// Picks a ground spot and a roof point the beast leaps to, from the yard or from just past
		/// the backyard wall, whichever is the shorter walk from `from`. Returns false when neither
		/// applies; then `way` stays float.MaxValue.
		/// </summary>
		bool Foot(int i, Vector3 from, out Vector3 foot, out Vector3 on, out float way) {
			Roof r = _roofs [i];
			bool ok = false;
			on = foot = new Vector3();
			way = float.MaxValue;
			// the house's yard: the nearest in-yard point to the roof (roofs can stick out of it)
			if(_house != null && Has(_house.Yard)) {
				Vector3 a = ClampXZ(_house.Yard, r.stand, 0.6f), toA = ClampXZ(r.over, a, 0);
				Vector3 away = FlatV(a - toA);
				// A roof that is more than 5 m from the yard, or one that already sits on the
				// clamped point (under 0.1 m off), gives no usable direction.
				if(away.magnitude <= 5f && away.sqrMagnitude > 0.01f) {
					away.Normalize();
					Vector3 g = ClampXZ(_house.Yard, toA + away * 3.5f, 0.6f);
					g.y = _house.Yard.min.y;
					foot = G(g);
					// `on` is pulled back inside the roof by ApeLipIn along the same line, so the
					// leap lands on the deck and not on its edge.
					on = toA - away * ApeLipIn;
					on.y = r.stand.y;
					way = WayLen(from, foot);
					ok = true;
				}
			}
			// the backyard wall, on the roof's own side
			if(_hasWing) {
				Bounds rb = r.over;
				float near = rb.min.z - _wing.min.z, far = _wing.max.z - rb.max.z;
				float west = rb.min.x - _wing.min.x, east = _wing.max.x - rb.max.x;
				// The nearest of the four wall sides decides the edge used; ties go to near, then
				// far, then west.
				float side = Mathf.Min(Mathf.Min(near, far), Mathf.Min(west, east));
				const float Reach = 1f, Step = 3.5f; // past the wall: a leap lands well clear, not on it
				if(side < Reach) {
					Vector3 a = ClampXZ(rb, r.stand, 0), b;
					Vector3 step;
					if(side == near) {
						a.z = rb.min.z;
						step = -Vector3.forward;
					} else if(side == far) {
						a.z = rb.max.z;
						step = Vector3.forward;
					} else if(side == west) {
						a.x = rb.min.x;
						step = -Vector3.right;
					} else {
						a.x = rb.max.x;
						step = Vector3.right;
					}
					b = a + step * Step;
					b.y = _wing.min.y;
					b = G(b);
					float w = WayLen(from, b);
					// The wall candidate replaces the yard one only when its ground is dry and its
					// walk is strictly shorter.
					if(Dry(b) && w < way) {
						foot = b;
						on = a - step * ApeLipIn;
						on.y = r.stand.y;
						way = w;
						ok = true;
					}
				}
			}
			return ok;
		}

		void LayoutRungs() {
			_rungs.Clear();
			_chain.Clear();
			_tops.Clear();
			if(_roofs.Count == 0) return;
			// work down from the top roof: each lower roof must face the roof above; failing that,
			// a roof beside it takes its place; climbing stops where neither is found
			int top = _roofs.Count - 1, cur = top;
			_chain.Add(top);
			// The `dep` bound caps the walk at one step per roof. The loop ends once the current
			// roof is low enough to reach from the ground (ApeUpMost).
			for(int dep = 0; dep < _roofs.Count && RoofHeight(cur) > ApeUpMost; dep++) {
				int next = -1;
				for(int j = 0; j < _roofs.Count; j++)
					if(!_chain.Contains(j) && Face(j, cur, out _, out _)) {
						// Among the roofs that face the current one, the lowest stand is
						// preferred, so each step drops as far as it can.
						if(next < 0 || _roofs[j].stand.y < _roofs[next].stand.y) next = j;
					}
				for(int j = 0; j < _roofs.Count && next < 0; j++)
					if(!_chain.Contains(j) && Beside(j, cur)) next = j;
				if(next < 0) break;
				_chain.Add(next);
				cur = next;
			}
			// the way up starts at the silverback's outer gate, or its den
			SwingZooBackHouse.Room balcony = Room(1);
			Vector3 prev = balcony != null && Has(balcony.gateOut) ? balcony.gateOut : ApeDen;
			Vector3 ride, launch;
			float len;
			// With no yard or wall foothold, a ground spot 3.5 m past the roof's far z edge is
			// used, 1.3 m below its stand, so a way up still exists.
			if(!Foot(cur, prev, out ride, out launch, out len)) {
				ride = G(new Vector3(_roofs[cur].stand.x,
					_roofs[cur].stand.y - 0.7f - 0.6f,
					_roofs[cur].over.max.z + 3.5f));
				launch = _roofs[cur].stand;
				len = WayLen(prev, ride);
			}
			// a low roof beside the lowest one, reached by a clearly shorter way, takes its place
			for(int q = 0; q < _roofs.Count; q++)
				if(!_chain.Contains(q) && Beside(q, cur) && RoofHeight(q) <= ApeUpMost
						&& Foot(q, prev, out Vector3 rFoot, out Vector3 rOn, out float rLen)
						&& rLen <= len - 3f) {
					_chain.Add(q);
					cur = q;
					ride = rFoot;
					launch = rOn;
					len = rLen;
					break;
				}
			// Rungs always begin with a ground point and then a leap onto the first roof. HuntPlan
			// treats fewer than two rungs as having no roof.
			_rungs.Add(new Rung { p = ride, leap = false });
			_rungs.Add(new Rung { p = launch, leap = true });
			Vector3 at = launch;
			// The chain is walked from its lowest roof up to the top. Facing roofs need a leap,
			// roofs that are beside each other are walked across, and any other pair gets a leap
			// from stand to stand.
			for(int i = _chain.Count - 1; i > 0; i--) {
				int hi = _chain[i], lo = _chain[i - 1];
				Vector3 eH, eL;
				if(Face(hi, lo, out eH, out eL)) {
					RoofWalk(at, eH);
					_rungs.Add(new Rung { p = eL, leap = true });
					at = eL;
				} else if(Beside(hi, lo)) {
					Vector3 e = ClampXZ(_roofs[lo].over, at, ApeEdgeIn); // on the lower deck: no leap; it stops at its edge
					e.y = _roofs[lo].stand.y;
					RoofWalk(at, e);
					at = e;
				} else {
					RoofWalk(at, _roofs[hi].stand);
					_rungs.Add(new Rung { p = _roofs[lo].stand, leap = true });
					at = _roofs[lo].stand;
				}
			}
			RoofWalk(at, _roofs[top].stand);
			// Every roof beside the top roof also counts as a top stand, for DropFor.
			_tops.Add(top);
			for(int i = 0; i < _roofs.Count; i++)
				if(i != top && Beside(i, top)) _tops.Add(i);
		}

		// the best drop off any top: just past one of its edges, the nearest to him
		bool DropFor(Vector3 him, out int top, out Vector3 edge, out Vector3 ground) {
			top = -1;
			float best = float.MaxValue;
			edge = ground = new Vector3();
			// Checks each top's four edges. A drop is skipped when it lands inside the wing but
			// outside the yard, or on wet ground.
			const float OffReach = 3.76f;
			for(int t = 0; t < _tops.Count; t++) {
				Roof r = _roofs[_tops[t]];
				Bounds b = r.over;
				for(int side = 0; side < 4; side++) {
					Vector3 e;
					switch(side) {
					case 2:
						e = Vector3.right;
						break;
					case 1:
						e = Vector3.back;
						break;
					case 0:
						e = Vector3.forward;
						break;
					default:
						e = -Vector3.right;
						break;
					}
					// just inside the edge, then out past it, down at the wing's floor when there is one
					Vector3 land = ClampXZ(b, r.stand, ApeLipIn);
					if(side == 0) land.z = b.max.z - ApeLipIn;
					else if(side == 1) land.z = b.min.z + ApeLipIn;
					else if(side == 2) land.x = b.max.x - ApeLipIn;
					else land.x = b.min.x + ApeLipIn;
					Vector3 drop = land + e * OffReach;
					// Without a wing, the landing height is estimated as the roof's stand height
					// minus the roof's height.
					drop.y = _hasWing ? _wing.min.y : r.stand.y - RoofHeight(_tops[t]);
					if(Region(drop) == Where.In || !Dry(drop)) continue;
					float d = Flat(drop - him);
					if(d >= best) continue;
					best = d;
					top = _tops[t];
					land.y = r.stand.y;
					edge = land;
					ground = G(drop);
				}
			}
			return top >= 0;
		}

		string HuntPlan() {
			var sb = new StringBuilder(256);
			sb.Append(_hasField ? "the lion's ground round " + At(_field) : "no open ground known");
			sb.Append(_hasShore ? ", the crocodile's shore at " + At(_shore) : ", no water's edge known");
			if(_rungs.Count < 2) {
				sb.Append(", no roof for the silverback: it holds the ground");
				return sb.ToString();
			}
			sb.Append(", the silverback's way up:");
			for(int i = 0; i < _rungs.Count; i++)
				sb.Append(_rungs[i].leap ? " ^" : " ").Append(string.Format("({0:0.0}, {1:0.0}, {2:0.0})", _rungs[i].p.x, _rungs[i].p.y, _rungs[i].p.z));
			sb.Append(string.Format(" (^ a leap); {0} stand{1} at the top", _tops.Count, _tops.Count == 1 ? "" : "s"));
			return sb.ToString();
		}
		enum Where { Out, In, Yard }

		// ------------------------------------------------------------------ the pens
		Where Region(Vector3 p) {
			// Points outside the wing, with a 0.6 m margin, are Out. Inside it, the yard with a
			// 0.3 m margin is Yard and anything else is In.
			if(!_hasWing || !InXZ(_wing, p, 0.6f)) return Where.Out;
			if(_house == null || !Has(_house.Yard) || !InXZ(_house.Yard, p, 0.3f)) return Where.In;
			return Where.Yard;
		}
		bool Reachable(Vector3 p) { return Region(p) != Where.In; }

		bool CanBeHurt() {
			return !SwingDriver.Active && !SwingCutscene.Playing && !SwingPlayerDamage.Dead && Time.time >= _calmUntil;
		}

		// ------------------------------------------------------------------ ways round the wing
		static bool Clip(float p, float q, ref float t0, ref float t1) {
			if(Mathf.Abs(p) < 1e-8f) return q >= 0;
			float r = q / p;
			if(p < 0) {
				if(r > t1) return false;
				if(r > t0) t0 = r;
			} else {
				if(r < t0) return false;
				if(r < t1) t1 = r;
			}
			return true;
		}
		// does the straight a−b cross the house wing, a metre round it
		bool Crosses(Vector3 a, Vector3 b) {
			if(!_hasWing) return false;
			const float Reach = 1f;
			float minX = _wing.min.x - Reach, maxX = _wing.max.x + Reach,
				minZ = _wing.min.z - Reach, maxZ = _wing.max.z + Reach;
			float t0 = 0, t1 = 1;
			float dx = b.x - a.x, dz = b.z - a.z;
			if(!Clip(-dx, a.x - minX, ref t0, ref t1) || !Clip(dx, maxX - a.x, ref t0, ref t1)
					|| !Clip(-dz, a.z - minZ, ref t0, ref t1) || !Clip(dz, maxZ - a.z, ref t0, ref t1))
				return false;
			// A segment that only grazes the grown box (a length fraction of 0.0001 or less) does
			// not count as crossing.
			return t1 - t0 > 0.0001f;
		}
		/// <summary>
		/// Goes around the wing through one or two of the four _ring corners, picking the cheapest
		/// dry path. When no corner works, only b is added.
		/// </summary>
		void Round(Vector3 a, Vector3 b, List<Vector3> into) {
			if(Crosses(a, b)) {
				int best = -1, bestSecond = -1;
				float bestD = float.MaxValue;
				for(int i = 0; i < 4; i++) {
					if(!Dry(_ring[i])) continue;
					if(Crosses(a, _ring[i])) continue;
					float first = Flat(_ring[i] - a) + CornerCost(i);
					if(!Crosses(_ring[i], b)) {
						float d = first + Flat(b - _ring[i]);
						if(d < bestD) {
							bestD = d;
							best = i;
							bestSecond = -1;
						}
					}
					// With s set to 1 or 3, j is one of the two neighbouring corners, never the
					// opposite one.
					for(int s = 1; s <= 3; s += 2) { // alternate sides
						int j = (i + s) & 3;
						if(!Dry(_ring[j]) || Crosses(_ring[j], b)) continue;
						float d = first + Flat(_ring[j] - _ring[i]) + Flat(b - _ring[j]) + CornerCost(j);
						if(d < bestD) {
							bestD = d;
							best = i;
							bestSecond = j;
						}
					}
				}
				if(best >= 0) into.Add(_ring[best]);
				if(bestSecond >= 0) into.Add(_ring[bestSecond]);
			}
			into.Add(G(b));
		}
		// a corner on the wing's east side costs extra
		float CornerCost(int i) {
			// The extra RoundAvoidCost pushes paths toward the corners west of the wing's centre.
			return (_ring[i].x - _wing.center.x) > 0 ? RoundAvoidCost : 0;
		}

		// `into` takes way points. Inside the wing stays a straight run. Out: round what's
		// between, and go through the gate when leaving or entering the yard
		void Way(Vector3 from, Vector3 to, List<Vector3> into) {
			Where rf = Region(from), rt = Region(to);
			// With no gate, or when starting inside the wing, no gate is used. Only an Out-to-Out
			// trip goes around the wing.
			if(rf == Where.In || !_hasGate) {
				if(rf == Where.Out && rt == Where.Out) Round(from, to, into);
				else into.Add(G(to));
				return;
			}
			if(rf == Where.Yard) {
				// out the gate
				if(rt == Where.Yard) {
					into.Add(G(to));
					return;
				}
				into.Add(_gateIn);
				into.Add(_gateOut);
				if(rt == Where.Out) Round(_gateOut, to, into);
				return;
			}
			// out in the world: round the wing to the gate, then in through it
			if(rt == Where.Out) {
				Round(from, to, into);
				return;
			}
			// An In target gets the gate points but no final point of its own.
			Round(from, _gateOut, into);
			into.Add(_gateIn);
			if(rt == Where.Yard) into.Add(G(to));
		}

		// ------------------------------------------------------------------ caging and loose
		void HuntAwake() {
			// Each catch callback maps the SwingAnimalCatch back to its Book. Callbacks for
			// watches that no longer belong to a beast are ignored.
			_onCaged = x => {
				Book b = BookOf(x);
				if(b != null) Cage(b);
			};
			_onWoke = x => {
				Book b = BookOf(x);
				if(b != null) InCage(b);
			};
			_onLoose = x => {
				Book b = BookOf(x);
				if(b != null) Say(b.who, "up before its cage was: loose again");
			};
			_onLift = x => {
				Book b = BookOf(x);
				if(b != null) SettleForLift(b);
			};
			_onAway = x => {
				Book b = BookOf(x);
				if(b != null) Away(b);
			};
			_onNoShip = x => {
				Book b = BookOf(x);
				if(b != null) AwayUnseen(b);
			};
			_lionFacing = () => _lion != null ? _lion.Yaw : 0;
			_apeFacing = () => _ape != null ? _ape.Yaw : 0;
			_crocFacing = () => _croc != null ? _croc.yaw : 0;
		}
		Book BookOf(SwingAnimalCatch x) {
			for(int i = 0; i < 3; i++) if(_b[i].grab == x) return _b[i];
			return null;
		}
		static bool Up(Book k) {
			// A beast counts as up only if it has been released, is not caught, dead or limp,
			// still has a body, and its catch watch, if any, is not down.
			return k.released && !k.caught && !k.dead && !k.limp
				&& k.body != null && !k.body.Gone && (k.grab == null || !k.grab.DownNow);
		}

		public void Release() {
			if(!Ready("Release") || _released) return;
			LetOut(4f);
		}

		// every beast still out of a cage is let loose, each by its own gate; nothing goes for
		// him for `calm` seconds
		void LetOut(float calm) {
			// Beasts that are already caged or dead, or have no body, keep their state. Only the
			// others get new gate times and fresh watches.
			_stage = 2;
			_released = true;
			float t = Time.time;
			_calmUntil = t + calm;
			int eyes = 0;
			for(int i = 0; i < 3; i++) {
				Book k = _b[i];
				if(k.caught || k.dead || k.body == null) continue;
				k.released = true;
				k.outAt = t + OutAfter[i];
				k.darts = 0;
				k.charging = false;
				k.limp = false;
				SwingLooseAnimals.Loose(k.mark, i == 0 ? SwingLooseAnimals.Kind.Lion
					: i == 1 ? SwingLooseAnimals.Kind.Gorilla : SwingLooseAnimals.Kind.Crocodile, k.where);
				Grab(k);
				eyes++;
			}
			// the lion: at its gate, standing, watching him
			if(_lion != null && !_lion.Down && _b[0].released && !_b[0].caught) {
				_lion.Attacking = true;
				_lion.StrikeAt(false, Vector3.zero);
				_lion.Do(SwingBigCat.Doing.Stand);
				_lion.LookAt(_lookHim);
				_lionSt = LionSt.Door;
				_lionT = 0;
				_lionCool = 0;
				_lionRinged = false;
			}
			if(_ape != null && _ape.root != null && _b[1].released && !_b[1].caught) {
				_apeEats = false;
				_apeFR = _apeFL = null;
				_apeRearTo = 0;
				_apeWantsDown = false;
				_apeThrowing = false;
				_apeChest = 0;
				_apeCool = 0;
				_apeSt = ApeSt.Door;
				_apeT = 0;
			}
			if(_croc != null && _croc.root != null && _b[2].released && !_b[2].caught) {
				_crocSt = CrocSt.Door;
				_crocT = 0;
				_crocCool = 0;
				_crocShifts = 0;
				_crocSpot = _shore;
			}
			if(_lioness != null && !_lioness.Down && _lionessSt != 1) LionessPace();
			if(_swim != null && _swim.root != null && _swimSt != SwimSt.Done) {
				_swim.Show(false);
				_swimSt = SwimSt.Done;
			}
			_swimPassed = true;
			Say("the beasts", string.Format("the doors: {0} to come out by their own gates; nothing goes for him for {1:0.0} s", eyes, calm));
		}

		// a catch watch on the loose body; one already caged is left as it is
		void Grab(Book k) {
			if(k.grab != null) {
				// The old watch is struck before a new one replaces it, so only one watch ever
				// drives a beast's callbacks.
				if(k.grab.Caught) return; // in the cage: the watch takes it from here
				k.grab.Strike();
				k.grab = null;
			}
			if(k.body == null) return;
			SwingAnimalCatch w = SwingAnimalCatch.Watch(k.body, CageOf[(int) k.who], transform, k.name);
			if(w == null) return;
			w.groundAt = _ground;
			w.facing = k.who == Who.Lion ? _lionFacing : k.who == Who.Silverback ? _apeFacing : _crocFacing;
			w.onCaged = _onCaged;
			w.onWoke = _onWoke;
			w.onLoose = _onLoose;
			k.grab = w;
		}
		void Cage(Book k) {
			// Callbacks that repeat are ignored, so onCaged fires once per beast.
			if(k.caught) return;
			k.caught = true;
			k.charging = false;
			if(k.mark != null) SwingLooseAnimals.Caught(k.mark);
			switch(k.who) {
			case Who.Lion:
				_lionSt = LionSt.Caged;
				if(_lion != null) _lion.Attacking = false;
				break;
			case Who.Silverback:
				_apeSt = ApeSt.Caged;
				break;
			default:
				_crocSt = CrocSt.Caged;
				break;
			}
			int loose = 0;
			for(int i = 0; i < 3; i++)
				if(!_b[i].caught) loose++;
			Say(k.who, string.Format("caged, {0} left", loose));
			var f = onCaged;
			if(f != null) f(k.who);
		}
		// the beast woke in its cage: set it on the cage's floor
		void InCage(Book k) {
			SwingAnimalCatch w = k.grab;
			if(w == null || w.Cage == null) return;
			switch(k.who) {
			case Who.Lion:
				SwingBigCat l = _lion;
				if(l == null || l.Down) return;
				Vector3 p = w.Cage.InverseTransformPoint(l.Feet);
				// The lion is clamped inside the cage floor, keeping DoorOpenAt off the x sides
				// and 1.75 m off the z sides. A cage too small for that clamps it to the centre.
				// It faces the way within 90° of the cage yaw, either along the cage or turned
				// 180°.
				float rx = Mathf.Max(0, w.Size.x * 0.5f - DoorOpenAt), rz = Mathf.Max(0, w.Size.z * 0.5f - 1.75f);
				p.x = Mathf.Clamp(p.x, -rx, rx);
				p.z = Mathf.Clamp(p.z, -rz, rz);
				p.y = w.Floor + 0.012f;
				l.Ride(w.Cage, p, Mathf.Abs(Mathf.DeltaAngle(w.Yaw, l.Yaw)) <= 90 ? 0 : 180);
				l.Do(SwingBigCat.Doing.Lie);
				l.LookAt(_lookHim);
				l.Growl();
				_lionSt = LionSt.Caged;
				break;
			case Who.Silverback:
				_apeFeet = w.Cage.TransformPoint(0, w.Floor, 0);
				_apeYaw = w.Yaw;
				_apeSpeed = 0;
				_apeFR = _apeFL = null;
				_apeRearTo = 1;
				_apeSt = ApeSt.Caged;
				break;
			default:
				_crocSt = CrocSt.Caged;
				break;
			}
			Say(k.who, "awake in its cage");
		}

		// a helicopter for each caged beast, toward the dam
		public void Lift() {
			var eyes = new List<SwingAnimalCatch>(3);
			for(int i = 0; i < 3; i++) {
				Book k = _b[i];
				// Only beasts that are caged, alive and not yet sent, with a cage transform, are
				// lifted. The destination comes from the first cage.
				if(!k.caught || k.dead || k.grab == null || !k.grab.Caught || k.grab.Sent || k.grab.Cage == null) continue;
				k.grab.onLift = _onLift;
				k.grab.onAway = _onAway;
				eyes.Add(k.grab);
			}
			if(eyes.Count == 0) {
				Say("the beasts", "the lift: nothing caged to lift");
				return;
			}
			int together = SwingAnimalCatch.SendFor(eyes, SwingAnimalCatch.ToDam(eyes[0].Cage.position), transform,
				null, _onNoShip);
			Say("the beasts", string.Format("the lift: {0} of {1} helicopters sent for the cages, toward the dam", together, eyes.Count));
		}

		// the hook has the cage: the lion lies down for the ride
		void SettleForLift(Book k) {
			SwingAnimalCatch w = k.grab;
			if(w == null || w.Cage == null) return;
			if(k.who == Who.Lion && _lion != null && !_lion.Down) _lion.Do(SwingBigCat.Doing.Lie);
			Say(k.who, "the hook has its cage: settled for the ride");
		}

		// the cage has been carried off: the beast is gone
		void Away(Book k) {
			if(k.mark != null) SwingLooseAnimals.Caught(k.mark);
			switch(k.who) {
			case Who.Lion:
				StrikeCat(ref _lion);
				break;
			case Who.Silverback:
				StrikeApe(ref _ape);
				break;
			default:
				StrikeRig(ref _croc);
				_crocEyeL = _crocEyeR = null;
				break;
			}
			k.body = null;
			k.mark = null;
			k.grab = null;
			k.limp = false;
			k.charging = false;
			Say(k.who, "gone with its helicopter, toward the dam");
		}

		// no helicopter could come: the cage and its body go once they're out of sight
		void AwayUnseen(Book k) {
			SwingAnimalCatch w = k.grab;
			// With no cage to wait on, the beast goes at once.
			if(w == null || w.Cage == null) { Away(k); if(w != null) w.Strike(); return; }
			Transform cage = w.Cage;
			Transform body = k.who == Who.Lion ? (_lion != null ? _lion.transform : null)
				: k.who == Who.Silverback ? (_ape != null ? _ape.root : null) : _croc != null ? _croc.root : null;
			SwingUnseen.When(() => {
				if(cage == null) return new Bounds();
				Bounds box = SwingUnseen.Of(cage);
				if(body != null) box.Encapsulate(SwingUnseen.Of(body));
				return box;
			}, () => {
				// This runs later. If the beast's watch has been replaced by then, the Book is
				// left alone, and only the old watch is struck.
				if(k.grab == w) Away(k);
				if(w != null) w.Strike();
			}, w.transform);
		}
		// each caged body is carried with its cage
		void LateUpdate() {
			if(SwingReplay.Replaying) return;
			var ape = _b[1].grab;
			if(ape != null && ape.Carrying && _ape != null && _ape.root != null && !_ape.Out)
				ape.RiderCarry(_ape.root);
			var crog = _b[2].grab;
			if(crog != null && crog.Carrying && _croc != null && _croc.root != null && !_croc.limp)
				crog.RiderCarry(_croc.root);
		}

		// the hunt took one down: its mark stops counting it
		void Killed(Who w) {
			Book k = _b[(int) w];
			if(k.dead) return;
			k.dead = true;
			k.charging = false;
			if(k.mark != null) SwingLooseAnimals.Caught(k.mark);
			Say(w, "killed" + (k.caught ? " in its cage" : _released ? ": it can't be caged now" : " in its pen"));
			var f = onKilled;
			if(f != null) f(w);
		}

		// the hunt again: every beast not in a cage goes back to its pen and is let out anew
		void AgainHunt() {
			ClearThrown();
			_threat = 0;
			for(int i = 0; i < 3; i++) {
				Book k = _b[i];
				// Caged beasts keep their cage. Everything else, including dead beasts, is rebuilt
				// at its pen.
				if(k.caught && k.grab != null) continue; // in the cage: left there
				Drop(k, true);
				// back at the pens: just inside each one's gate
				SwingZooBackHouse.Room pen = Room(i);
				Vector3 near = i == 0 ? LionPaceA : i == 1 ? ApeDen : CrocRest;
				float face = 0;
				if(pen != null && Has(pen.gate)) {
					Vector3 side = Has(pen.pen) ? FlatV(pen.pen.center - pen.gate) : Vector3.zero;
					// The start point is 2.4 m from the gate toward the pen centre, when the pen
					// has a size.
					near = G(InPen(i, pen.gate + (side.sqrMagnitude > 0.01f ? side.normalized * 2.4f : Vector3.zero), 0.3f));
					face = Flat(pen.gate - near) > ApeOnGlass ? YawOf(pen.gate - near) // looking at the gate
						: Has(pen.gateOut) ? YawOf(pen.gateOut - pen.gate) : 0; // at the gate, looking the way out
				}
				if(i == 0) MakeLion(near, face);
				else if(i == 1) MakeApe(near, face);
				else {
					MakeCroc(near, face);
					_croc.driven = false;
				}
			}
			for(int i = 0; i < 3; i++) _scared[i] = true;
			if(_monkey != null && _monkey.root != null) {
				_monkey.Show(false);
				_monkeySt = MonkeySt.Gone;
			}
			_monkeyZapped = null;
			_monkeyNoWayAt = -1;
			// LetOut would otherwise still run here, but clearing _released keeps the state
			// consistent before it sets it again.
			_released = false;
			LetOut(2.5f);
			Say("the beasts", "again from the hunt: " + (_b[0].caught ? "the lion caged" : "the lion at its gate") + ", "
				+ (_b[1].caught ? "the silverback caged" : "the silverback at its gate") + ", "
				+ (_b[2].caught ? "the crocodile caged" : "the crocodile at its gate"));
		}

		// the pen's inner gate open for one beast on the way out: from the house's door, or,
		// failing that, from its own clock
		bool DoorOpenFor(int i) {
			Book k = _b[i];
			float now = Time.time;
			if(now < k.outAt) return false;
			// Three seconds after its own time, the gate counts as open even when the house door
			// has not opened.
			return (_house != null && _house.DoorOpen(i) >= DoorOpenAt) || now > k.outAt + 3;
		}

		// the way out of the pens: through the inner gate, then the outer one
		Vector3 ThroughGate(int room, Vector3 from, List<Vector3> into) {
			SwingZooBackHouse.Room r = Room(room);
			// Only the gates that exist are added. With no room, `from` is returned unchanged.
			if(r == null) return from;
			if(Has(r.gate)) {
				into.Add(G(r.gate));
				from = r.gate;
			}
			if(Has(r.gateOut)) {
				into.Add(G(r.gateOut));
				from = r.gateOut;
			}
			return from;
		}

	}
}
