using UnityEngine;

namespace Swing.UnityPort
{
    // The shoulder ride step, ghosting the load against his own colliders, throwing it, and the
    // throw-arc preview.
    public sealed partial class SwingCarry : MonoBehaviour
    {
        // Gravity's pull as a positive number, in m/s².
        static float G => Mathf.Max(0.1f, -Physics.gravity.y);

        // Ring size at the landing of a body or thing, and of a grenade (chosen).
        const float LandRing = 0.6f;
        const float GrenadeRing = 1.5f;
        // How long after letting go the load still passes through him (chosen).
        const float UnghostAfter = 0.6f;

        /// <summary>Hands every torso and head bone back the pose it had before Turn wrote it.</summary>
        void RestoreAll()
        {
            Restore(_rig != null ? _rig.BoneLumbar : null, ref _tLumbar);
            Restore(_rig != null ? _rig.BoneUpperBody : null, ref _tChest);
            Restore(_rig != null ? _rig.BoneHead : null, ref _tHead);
        }

        static void Restore(Transform bone, ref Turned tw)
        {
            // Only a bone that still holds this class's own write is put back; a fresh animated
            // pose is left alone.
            if (bone != null && tw.on && Mathf.Abs(Quaternion.Dot(bone.localRotation, tw.set)) > 1f - 1e-6f)
                bone.localRotation = tw.from;
            tw.on = false;
        }

        /// <summary>Why a ride that is no longer valid ended, for the log.</summary>
        string Gone(Person w)
        {
            if (w.animal != null)
                return w.animal.Gone ? "it's gone" : !w.animal.Carried ? "it got loose" : "its body is gone";
            if (w.actor != null)
                return !w.actor.Carried ? "the job took him back" : "on someone else's shoulder now";
            if (w.civ != null)
            {
                SwingBystanders.Civ c = w.civ;
                if (c.root == null || !c.root.gameObject.activeInHierarchy || c.rag == null) return "gone from the street";
                return c.rag.Brain.mode != SwingRagdollBrain.Mode.Held ? "knocked off his shoulder" : "let go";
            }
            SwingOpponent o = w.opp;
            if (o == null || SwingOpponentDirector.Off(o) || o.corpseRemoved) return "gone from the street";
            return o.Brain.mode != SwingRagdollBrain.Mode.Held ? "knocked off his shoulder" : "let go";
        }

        /// <summary>The load on his shoulder never collides with his own colliders.</summary>
        void Ghost(Ride r)
        {
            Transform root = r.who.Root;
            if (root == null) return;
            // A new load ends any wait to unghost the last one; the same one picked up again keeps
            // its ghosting.
            if (_unghostWho != null)
            {
                if (_unghostWho.Same(r.who)) { _unghostWho = null; _unghostAt = -1f; }
                else UnghostNow();
            }
            // The body's colliders are looked up again four times a second, so parts added while
            // carried are ghosted too.
            if (Time.time - _ghostAt < 0.25f) return;
            _ghostAt = Time.time;
            _scan.Clear();
            root.GetComponentsInChildren<Collider>(true, _scan);
            for (int i = 0; i < _scan.Count; i++)
            {
                Collider c = _scan[i];
                if (c == null || _ghosted.Contains(c)) continue;
                for (int k = 0; k < _his.Count; k++)
                    if (_his[k] != null) Physics.IgnoreCollision(c, _his[k], true);
                _ghosted.Add(c);
            }
        }

        /// <summary>Collisions with the load come back a moment after it leaves his shoulder.</summary>
        void Unghost(Person who)
        {
            // The next load is looked over at once.
            _ghostAt = -1f;
            if (_ghosted.Count == 0) return;
            _unghostWho = who;
            _unghostAt = Time.time + UnghostAfter;
        }

        void StepUnghost()
        {
            if (_unghostWho == null || Time.time < _unghostAt) return;
            // A body still lying against him waits, at most three seconds past the time.
            if (_motor != null && _unghostWho.HasBody && Time.time < _unghostAt + 3f
                && (_unghostWho.ChestM - (_motor.transform.position + Vector3.up)).sqrMagnitude < 1f) return;
            UnghostNow();
        }

        void UnghostNow()
        {
            foreach (Collider c in _ghosted)
            {
                if (c == null) continue;
                for (int k = 0; k < _his.Count; k++)
                    if (_his[k] != null) Physics.IgnoreCollision(c, _his[k], false);
            }
            _ghosted.Clear();
            _unghostWho = null;
            _unghostAt = -1f;
        }

        /// <summary>
        /// Keeps a bystander or opponent on his shoulder: the body moves rigidly with the seat, its
        /// loose limbs lag behind sudden moves, and the brain is given the carry frame.
        /// </summary>
        void RideStep(Ride r, float dt)
        {
            Person w = r.who;
            SwingRagdollBrain brain = w.Brain;
            Transform upper = _rig.RigBuilt ? _rig.BoneUpperBody : null;
            Transform sr = _rig.BoneShoulderR, sl = _rig.BoneShoulderL;
            if (brain == null || !w.HasBody || upper == null || sr == null || sl == null) return;
            Vector3 side = upper.right, rise = upper.up, fwd = upper.forward;
            // The seat is on the dominant shoulder, in sim units, as for a carried actor.
            Vector3 seat = ((Vector3.Dot(sr.position - sl.position, side) >= 0f ? sr : sl).position
                + rise * 0.19f + side * 0.09f) * U;
            Quaternion q = upper.rotation;
            float h = w.Rag != null ? w.Rag.h : 1f / 60f;
            Vector3 vel = Vector3.zero, spin = Vector3.zero;
            if (r.framed)
            {
                Quaternion turn = q * Quaternion.Inverse(r.cQ);
                for (int i = 0; i < w.Count; i++)
                    w.Set(i, seat + turn * (w.Pos(i) - r.cA), seat + turn * (w.Prev(i) - r.cA));
                r.from = seat + turn * (r.from - r.cA);
                // A seat jump of over 3 m in one frame is a teleport: no push.
                if ((seat - r.cA).sqrMagnitude <= 9f * U * U)
                {
                    vel = (seat - r.cA) / dt;
                    turn.ToAngleAxis(out float deg, out Vector3 axis);
                    if (deg > 180f) deg -= 360f;
                    spin = Mathf.Abs(deg) > 0.001f && !float.IsNaN(axis.x) && !float.IsInfinity(axis.x)
                        ? axis * (deg * Mathf.Deg2Rad / dt) : Vector3.zero;
                    Vector3 de = Vector3.ClampMagnitude(vel - r.cV, 45f);
                    Vector3 dw = Vector3.ClampMagnitude(spin - r.cW, 40f);
                    for (int k = 0; k < Lurch.Length; k++)
                    {
                        int i = w.NodeOf(k);
                        Vector3 p = w.Pos(i);
                        Vector3 push = Vector3.ClampMagnitude(de + Vector3.Cross(dw, p - seat), 45f);
                        w.Set(i, p, w.Prev(i) + push * (Lurch[k] * h));
                    }
                }
            }
            r.cV = vel; r.cW = spin;
            r.cA = seat; r.cQ = q; r.framed = true;
            CarriedInWater(brain, w.opp != null ? (ISwingRagBody)w.opp : w.Rag, _rig, r.cV, dt);

            r.t += dt;
            float u = r.lift > 0f ? Mathf.Clamp01(r.t / r.lift) : 1f;
            u = u * u * (3f - 2f * u);
            // From where it was picked up to the seat, arcing 0.12 m over the straight line.
            Vector3 pass = Vector3.Lerp(r.from, seat, u) + rise * (0.12f * U * Mathf.Sin(u * Mathf.PI));
            Transform wp = _rig.BoneRoot, bn = _rig.BoneHead;
            Vector3 wPt = (upper.position + rise * 0.12f) * U;
            Vector3 hPt = ((wp != null ? wp.position : upper.position) - rise * 0.36f) * U;
            Vector3 bPt = (bn != null ? bn.position : upper.position + rise * 0.5f) * U;
            brain.HoldFrame(pass, side, rise, fwd, wPt, hPt, 0.13f * U, bPt, 0.15f * U);
            if (r.snap)
            {
                // No lift: straight into the held pose, with no velocity.
                r.snap = false;
                brain.HeldPoseNow();
                for (int k = 0; k < Lurch.Length; k++)
                {
                    Vector3 p = brain.HeldTarget(k);
                    w.Set(w.NodeOf(k), p, p);
                }
            }
        }

        /// <summary>An animal lies across his shoulders, its back and front ends pinned either side.</summary>
        void AnimalRideStep(Ride r, float dt)
        {
            SwingGoreBody b = r.who.animal;
            Transform upper = _rig.RigBuilt ? _rig.BoneUpperBody : null;
            Transform sr = _rig.BoneShoulderR, sl = _rig.BoneShoulderL;
            if (b == null || b.Ragdoll == null || upper == null || sr == null || sl == null) return;
            Vector3 side = upper.right, rise = upper.up;
            Vector3 back0 = r.from / U;
            if (!r.framed)
            {
                // The back-to-front offset it was lying in, so the lift swings it round smoothly.
                r.cA = r.who.Pos(b.plan.front) / U - back0;
                r.framed = true;
            }
            r.t += dt;
            float u = r.snap || r.lift <= 0f ? 1f : Mathf.Clamp01(r.t / r.lift);
            u = u * u * (3f - 2f * u);
            Vector3 mid = (sr.position + sl.position) * 0.5f + rise * 0.19f - upper.forward * 0.05f;
            Vector3 half = side * (r.span * 0.5f);
            Vector3 back = Vector3.Lerp(back0, mid - half, u) + rise * (0.12f * Mathf.Sin(u * Mathf.PI));
            Vector3 front = back + Vector3.Lerp(r.cA, half * 2f, u);
            b.HoldAt(back, front);
        }

        /// <summary>Where a body leaves his hands and the speed it leaves at, along the aimed arc.</summary>
        Vector3 BodyVel(Person w, out Vector3 from)
        {
            from = (w.PelvisM + w.ChestM) * 0.5f;
            Aim(from, 1, out Vector3 to);
            Vector3 v = Solve(from, to, false);
            // Never faster than the throw speed setting.
            return v.magnitude > ThrowSpeed ? v.normalized * ThrowSpeed : v;
        }

        /// <summary>Throws the load on his shoulder, along the aimed arc or as a short toss ahead.</summary>
        void Throw(Ride r, bool aimed)
        {
            Person w = r.who;
            if (!w.HasBody) { Off(r, "nothing left to throw"); return; }
            Vector3 from, v;
            if (aimed) v = BodyVel(w, out from);
            else
            {
                from = (w.PelvisM + w.ChestM) * 0.5f;
                float yaw = AimYaw() * Mathf.Deg2Rad;
                // A toss: a third of the throw speed ahead, rising FlingApex metres.
                v = new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw)) * (ThrowSpeed * 0.3f)
                    + Vector3.up * Mathf.Sqrt(2f * G * FlingApex);
            }
            Vector3 dir = new Vector3(v.x, 0f, v.z);
            dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector3.forward;
            float loft = aimed ? AimLoft : StraightLoft;
            Off(r, null);
            if (w.civ != null)
            {
                SwingBystanders.Civ c = w.civ;
                c.carried = false;
                c.hitCd = 0.24f;
                c.rag.Launch(v * U, dir.x, dir.z, 0f, loft);
                c.rag.Think(dir, 30f, -1, !c.isDead, true, c.rag.N[1].pos);
            }
            else if (w.opp != null)
            {
                SwingOpponent o = w.opp;
                o.carried = false;
                o.corpseSleeping = false;
                o.settleT = 0f;
                o.WantsRecovery = false;
                o.cd = 0f;
                // Velocity is pos - prev over one 60 Hz step, as for the ragdolls.
                for (int i = 0; i < w.Count; i++)
                {
                    Vector3 p = w.Pos(i);
                    w.Set(i, p, p - (v * U + Vector3.up * loft) / 60f);
                }
                o.Brain.Begin(o, SwingOpponent.JMap, dir, 30f, -1, !o.Dead, true, o.N[1].pos);
            }
            else if (w.actor != null) w.actor.Fling(v, dir);
            else if (w.animal != null) w.animal.LetDown(v);

            if (w.animal == null)
            {
                Flight old = FlightOf(w.Key);
                if (old != null) _flights.Remove(old);
                _flights.Add(new Flight { who = w, his = true, peakY = from.y, look = _flights.Count % 3,
                    how = aimed ? "thrown off his shoulder" : "tossed off his shoulder" });
            }
            // The throw pose plays from here; the load is already gone, so it does not coil.
            _poseT = 0f;
            _released = true;
            _coilAt0 = _coilNow;
            _poseEnd = PoseAll;
            _void = true; _voidL = true;
            Transform rt = w.Root;
            if (rt != null) SwingReplay.Touch(rt);
            SwingSfx.Scene("whoosh", from, 0.8f, 8f, 22000f);
            Debug.Log("[SWING] carry · " + Name(w) + (aimed ? " thrown at " : " tossed at ")
                + v.magnitude.ToString("0.0") + " m/s");
        }

        void HideArc()
        {
            if (_arc == null) return;
            _arc.enabled = false;
            _arcEdge.enabled = false;
            _ring.enabled = false;
            _ringEdge.enabled = false;
            _fuseRing.enabled = false;
        }

        /// <summary>Draws where the aimed body, grenade or thing will fly and land; hides it otherwise.</summary>
        internal void ThrowArc()
        {
            if (_rig == null || _motor == null || _input == null || Quiet()) { HideArc(); return; }
            int kind;
            if (_ride != null && _aiming && _ride.who.HasBody) kind = 1;
            else if (_grenade != null && _grenadeThrowT < 0f && (_aiming || _cookT >= 0f)) kind = 2;
            else if (_thingUp && _thing != null && _grenadeThrowT < 0f && _aiming) kind = 3;
            else { HideArc(); return; }

            Vector3 from, v;
            Transform own;
            if (kind == 1)
            {
                v = BodyVel(_ride.who, out from);
                own = _ride.who.Root;
            }
            else
            {
                from = ReleasePoint(AimYaw());
                own = kind == 3 ? _thing : null;
                _passesNow = kind == 3 && _thingHow != null ? _thingHow.passes : null;
                Aim(from, kind, out Vector3 to);
                v = Solve(from, to, kind == 2);
            }
            Fly(from, v, kind, own, _arcPts, _arcTimes, out Vector3 rest, out Vector3 normal);
            _passesNow = null;

            int colour = 0;
            float fuse01 = -1f, radius = LandRing;
            int burst = -1;
            if (kind == 2)
            {
                colour = 2;
                radius = GrenadeRing;
                float left = _grenade.FuseLeft;
                for (int i = 0; i < _arcTimes.Count; i++)
                    if (_arcTimes[i] >= left) { burst = i; break; }
                if (burst < 0) fuse01 = (left - _arcTimes[_arcTimes.Count - 1]) / SwingGrenade.Fuse;
            }
            else if (kind == 3) colour = _thingHow != null && _thingHow.counts != null && _thingHow.counts(rest) ? 1 : 0;
            else colour = SomeoneAt(rest, _ride.who) ? 1 : 0;
            DrawLook(true, from, true, rest, normal, radius, colour, fuse01, burst);
        }

        // Whether a standing person other than the thrown one is within a metre of a landing spot.
        static bool SomeoneAt(Vector3 at, Person thrown)
        {
            var civs = SwingBystanders.Instance != null ? SwingBystanders.Instance.Civs : null;
            if (civs != null)
                for (int i = 0; i < civs.Count; i++)
                {
                    var c = civs[i];
                    if (c != null && c != thrown.civ && c.state == "stand" && !c.carried
                        && (c.pos / U - at).sqrMagnitude < 1f) return true;
                }
            var dir = SwingOpponentDirector.Live;
            if (dir != null)
                for (int i = 0; i < dir.Opponents.Count; i++)
                {
                    var o = dir.Opponents[i];
                    if (o != null && o != thrown.opp && o.state == "stand" && !o.Dead
                        && (o.N[0].pos / U - at).sqrMagnitude < 1f) return true;
                }
            SwingActor a = SwingActor.Near(at, 1f);
            return a != null && a != thrown.actor;
        }
    }
}
