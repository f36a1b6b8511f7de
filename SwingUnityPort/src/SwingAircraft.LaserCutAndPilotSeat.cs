/*
 * Cuts the jet with a beam plane and keeps a seated pilot body in her cockpit, with static helpers
 * for missile lock marks, catapult restocking and a filming autopilot. LaserCut picks a part and a
 * plane and hands the renderers it crosses to SwingPlaneCut.Cut. It keeps one piece as a parented
 * stub and lets the other fall, then records hidden renderers, stubs and flight damage in fields
 * that LaserFlight reads to override the controls and LaserMend resets. For the pilot, StepPilot
 * asks MakePilot for a bystander body when an eye is near. SitPilot stores the seated pose in
 * seat-frame coordinates, and PlacePilot reapplies it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingAircraft : MonoBehaviour
    {
        // Her drawn box in her own space: the cut box grown by every mesh she carries.
        Bounds Drawn()
        {
            // With no meshes under her, or only meshes lacking a shared mesh, the result is just
            // the cut box _boxA.
            Bounds box = new Bounds(_boxA.center, _boxA.size);
            foreach (MeshFilter mf in GetComponentsInChildren<MeshFilter>())
            {
                if (mf.sharedMesh == null)
                    continue;
                Bounds mb = mf.sharedMesh.bounds;
                // Composes mesh-local to world to her local space, so rotated or scaled children
                // land in her frame; the result stays axis-aligned there and can be looser than
                // the turned mesh.
                Matrix4x4 toLocal = transform.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                // Bits of k choose each corner's sign per axis: k = 5 (binary 101) gives (+1, -1,
                // +1) times the extents, and k = 0 to 7 visits all eight corners.
                for (int k = 0; k < 8; k++)
                    box.Encapsulate(toLocal.MultiplyPoint3x4(mb.center + Vector3.Scale(mb.extents,
                        new Vector3((k & 1) == 0 ? -1 : 1, (k & 2) == 0 ? -1 : 1, (k & 4) == 0 ? -1 : 1))));
            }
            return box;
        }

        // A renderer the beam may cut: shown, not a burner flame, not the pilot figure, not marked to skip.
        bool Hers(MeshRenderer r)
        {
            if (r == null || !r.enabled || !r.gameObject.activeInHierarchy)
                return false;
            // Burner flames and the pilot figure are never cut, so the beam cannot slice them off
            // with a wing or the fuselage.
            if (rig.flameR.Contains(r) || r == rig.figure)
                return false;
            if (r.GetComponent<SwingPlaneCut.SkipCut>() != null)
                return false;
            return true;
        }

        // True when every corner of the box lies on the given side of the plane.
        static bool AllOn(Bounds b, Vector3 at, Vector3 n, bool plus)
        {
            for (int k = 0; k < 8; k++)
            {
                Vector3 corner = b.center + Vector3.Scale(b.extents,
                    new Vector3((k & 1) == 0 ? -1 : 1, (k & 2) == 0 ? -1 : 1, (k & 4) == 0 ? -1 : 1));
                // Reads as (dot > 0) != plus; a corner exactly on the plane has dot 0 and so
                // counts on the minus side, failing a plus test.
                if (Vector3.Dot(n, corner - at) > 0f != plus)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true only when a cut was made; want forces the part, and body turns an
        /// unresolved hit into a fuselage cut.
        /// </summary>
        public bool LaserCut(Vector3 at, Vector3 n, Vector3 along, LaserPart want = LaserPart.None, bool body = false)
        {
            // A normal shorter than 1e-4 (squared 1e-8) is refused before Normalize, so a
            // degenerate plane never reaches the cutter.
            if (!LaserMay || n.sqrMagnitude < 1e-08f)
                return false;
            n.Normalize();
            LaserPart part = want != LaserPart.None ? want : LaserWhere(at, n);
            // The single & evaluates both sides, but with two bools it gives the same result as
            // &&.
            if (part == LaserPart.None & body)
                part = LaserPart.Fuselage;
            if (part == LaserPart.None)
                return false;
            bool airborne = _mode == Mode.Flying && !_onGround;
            bool stab = part == LaserPart.StabL || part == LaserPart.StabR;
            Transform stabT = stab ? (part == LaserPart.StabL ? rig.stabL : rig.stabR) : null;
            if (stab)
            {
                // Each tailplane half is cut at most once: its flag is set after a successful cut
                // and cleared only by LaserMend.
                if (stabT == null || (part == LaserPart.StabL ? _laserStabL : _laserStabR))
                    return false;
                StabEnds(stabT, out Vector3 root, out Vector3 tip);
                // Root and tip on the same side means the given plane does not cross the
                // tailplane, so a new plane is built across its span.
                if (SideOf(root, at, n) > 0f == SideOf(tip, at, n) > 0f)
                {
                    // the plane misses the tailplane: cut it square across, part way out
                    float x = Mathf.Clamp(transform.InverseTransformPoint(at).x, Mathf.Min(root.x, tip.x), Mathf.Max(root.x, tip.x));
                    // Keeps the cut between 20% and 85% of the span; with root.x = 1, tip.x = 3
                    // and a hit at local x = 1.1, InverseLerp gives 0.05, clamped to 0.2, so x =
                    // 1.4.
                    x = Mathf.Lerp(root.x, tip.x, Mathf.Clamp(Mathf.InverseLerp(root.x, tip.x, x), 0.2f, 0.85f));
                    at = transform.TransformPoint(new Vector3(x, root.y, root.z));
                    n = transform.right;
                }
            }
            // keepPlus names the side that stays attached: the side holding the tailplane root for
            // a stab cut, else the side holding the cut box centre.
            bool keepPlus = stab ? SideOf(StabRootOf(stabT), at, n) > 0f : SideOf(_boxA.center, at, n) > 0f;
            SwingAnatomy.Expose(transform);
            List<MeshRenderer> cut = new List<MeshRenderer>(16);
            foreach (MeshRenderer r in GetComponentsInChildren<MeshRenderer>())
            {
                if (!Hers(r))
                    continue;
                // A stab cut only considers renderers under that stabilizer's transform.
                if (stab && !r.transform.IsChildOf(stabT))
                    continue;
                // A fuselage cut takes every eligible renderer; other parts take only renderers
                // whose world bounds are not wholly on the kept side, meaning ones straddling the
                // plane or lying beyond it.
                if (part == LaserPart.Fuselage || !AllOn(r.bounds, at, n, keepPlus))
                    cut.Add(r);
            }
            if (cut.Count == 0)
                return false;
            // Piece mass is her full _mass for the fuselage, 2.5% for a stabilizer and 12%
            // otherwise; with _mass 10000 that is 250 or 1200.
            if (!SwingPlaneCut.Cut(transform, cut, at, n, _vel,
                    part == LaserPart.Fuselage ? _mass : _mass * (stab ? 0.025f : 0.12f),
                    SwingPlaneCut.Inside.Section, -1f, out GameObject pieceA, out GameObject pieceB))
                return false;
            for (int k = 0; k < cut.Count; k++)
            {
                // Renderers already carrying SwingAnatomy.Piece are left enabled; the rest are
                // hidden and listed in _laserHid.
                if (cut[k] == null || cut[k].GetComponent<SwingAnatomy.Piece>() != null)
                    continue;
                cut[k].enabled = false;
                _laserHid.Add(cut[k]);
            }
            if (part == LaserPart.Fuselage)
            {
                // A fuselage cut hides every renderer still enabled under her, not only those that
                // were cut, and records each in _laserHid.
                foreach (Renderer r in GetComponentsInChildren<Renderer>())
                {
                    if (r != null && r.enabled)
                    {
                        r.enabled = false;
                        _laserHid.Add(r);
                    }
                }
                Crash(at, Vector3.up, false, true);
                // Turns off contacts between each half's live colliders and her own live colliders
                // so the halves fall without striking the hull.
                foreach (GameObject half in new[] { pieceA, pieceB })
                {
                    Collider[] halfCols = half.GetComponentsInChildren<Collider>();
                    foreach (Collider own in GetComponentsInChildren<Collider>())
                    {
                        if (!SwingLaserTargets.Live(own))
                            continue;
                        for (int k = 0; k < halfCols.Length; k++)
                            if (SwingLaserTargets.Live(halfCols[k]))
                                Physics.IgnoreCollision(halfCols[k], own);
                    }
                }
                // Each half gets a HeliHalf pointing at the other, linking the pair.
                SwingHeliDamage.HeliHalf halfA = pieceA.AddComponent<SwingHeliDamage.HeliHalf>();
                SwingHeliDamage.HeliHalf halfB = pieceB.AddComponent<SwingHeliDamage.HeliHalf>();
                halfA.other = halfB;
                halfB.other = halfA;
                SwingFire.Burst(at, Vector3.up, 30, 7f, true, true);
                SwingSfx.Sea("car_crash", at, 1f, AssistBrake);
                UnityEngine.Debug.Log("[SWING] jet · the beam cut her fuselage: she breaks apart");
                return true;
            }
            // The code takes pieceA as the piece on the plus side: the loose piece is whichever
            // lies opposite keepPlus.
            GameObject loose = keepPlus ? pieceB : pieceA;
            GameObject stub = keepPlus ? pieceA : pieceB;
            // the stub stays on her: no body, no colliders
            Rigidbody stubBody = stub.GetComponent<Rigidbody>();
            // Destroy takes effect only at the end of the frame, so the body is made kinematic
            // first to stop it moving the stub meanwhile.
            if (stubBody != null)
            {
                stubBody.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
                stubBody.isKinematic = true;
                Destroy(stubBody);
            }
            // Colliders are disabled at once for the same reason, before their deferred Destroy.
            foreach (Collider col in stub.GetComponents<Collider>())
            {
                col.enabled = false;
                Destroy(col);
            }
            SwingPlaneCut.CutGlow glow = stub.GetComponent<SwingPlaneCut.CutGlow>();
            if (glow != null)
                glow.keep = true;
            SwingAnatomySlice.SlicePiece slice = stub.GetComponent<SwingAnatomySlice.SlicePiece>();
            if (slice != null)
                Destroy(slice);
            // worldPositionStays keeps the stub where it was cut; under the stabilizer transform
            // for stab cuts so it follows that part, and LaserMend later destroys every stub
            // listed here.
            stub.transform.SetParent(stab ? stabT : transform, true);
            _laserStubs.Add(stub);
            // the loose piece falls away without hitting her
            Collider[] looseCols = loose.GetComponentsInChildren<Collider>();
            foreach (Collider own in GetComponentsInChildren<Collider>())
            {
                if (!SwingLaserTargets.Live(own))
                    continue;
                for (int k = 0; k < looseCols.Length; k++)
                    if (SwingLaserTargets.Live(looseCols[k]))
                        Physics.IgnoreCollision(looseCols[k], own);
            }
            Rigidbody looseBody = loose.GetComponent<Rigidbody>();
            if (looseBody != null)
            {
                // Loose piece keeps her velocity plus 2 m/s away from the kept side, and spins up
                // to 3 rad/s in the air or 0.8 rad/s on the ground.
                looseBody.linearVelocity = _vel + (keepPlus ? -n : n) * 2f;
                looseBody.angularVelocity = Random.insideUnitSphere * (airborne ? 3f : 0.8f);
                SwingDebris debris = loose.AddComponent<SwingDebris>();
                debris.stuff = SwingBreakable.Stuff.Metal;
                debris.lands = SwingDebris.Lands.CarPart;
            }
            bool wing = part == LaserPart.WingL || part == LaserPart.WingR;
            if (wing)
            {
                // A wing cut trails fuel from the falling piece for 5 s and from a leak object at
                // the cut point for 8 s; the leak is listed as a stub so LaserMend removes it.
                loose.AddComponent<FuelStream>().seconds = 5f;
                GameObject leak = new GameObject("Fuel leak");
                leak.transform.SetParent(transform, false);
                leak.transform.position = at;
                leak.AddComponent<FuelStream>().seconds = 8f;
                _laserStubs.Add(leak);
                if (_shell != null)
                    SwingCarFire.Heat(_shell, 4f, true);
            }
            if (part == LaserPart.StabL)
                _laserStabL = true;
            if (part == LaserPart.StabR)
                _laserStabR = true;
            // Flight damage applies only if she was flying and off the ground when cut; on the
            // ground only the pieces change.
            if (airborne)
            {
                _laserCut = true;
                if (wing)
                {
                    // _laserS0 stores the undamaged _S once, so a second wing cut still leaves
                    // half the original: _S = 30 becomes 15 after either or both cuts.
                    if (_laserS0 < 0f)
                        _laserS0 = _S;
                    _S = _laserS0 * 0.5f;
                    // A left wing cut rolls toward -1 and a right toward +1; if both are cut, the
                    // later one sets the roll.
                    _laserRoll = part == LaserPart.WingL ? -1f : 1f;
                }
                else if (!stab)
                {
                    // Any other airborne part that is not a wing or stabilizer gets the yaw
                    // wobble; the fuselage never reaches here because it returned earlier.
                    _laserYaw = 1f;
                }
            }
            SwingFire.Sparks(at, 24, 7f);
            SwingSfx.Sea("car_crash", at, 0.7f, AssistBrake);
            UnityEngine.Debug.Log("[SWING] jet · the beam cut her " + part
                + (airborne ? (stab ? ": her nose drops and she rolls toward it" : ": she goes out of hand") : "")
                + " (" + SwingPlaneCut.LastMs.ToString("F1") + " ms)");
            return true;
        }

        // What a cut leaves of her controls: the stick is taken from the pilot.
        void LaserFlight()
        {
            // Runs only after an airborne cut has set _laserCut, and then overwrites the stick
            // values the pilot or AI left in _roll, _pitch and _yaw.
            if (!_laserCut)
                return;
            // Tailplane-only damage: each jet's phase is offset by the low 8 bits of its instance
            // ID times 0.29 s, up to 73.95 s, so damaged jets do not wobble in step.
            if (_laserRoll == 0f && (_laserStabL || _laserStabR))
            {
                float t = Time.time + (GetInstanceID() & 255) * 0.29f;
                bool both = _laserStabL && _laserStabR;
                // With both halves gone, roll swings by 0.3 and the nose is held at -0.7; with one
                // half gone, roll leans 0.55 toward that side, plus or minus 0.2, and pitch runs
                // from -0.65 to 0.05.
                _roll = both ? Mathf.Sin(t * 1.3f) * 0.3f : (_laserStabL ? -0.55f : 0.55f) + Mathf.Sin(t * 1.7f) * 0.2f;
                _pitch = both ? -0.7f : -0.3f + Mathf.Sin(t * 2.3f) * 0.35f;
            }
            // A wing cut takes precedence over the tailplane wobble, holding a full roll with the
            // nose down at -0.35.
            if (_laserRoll != 0f)
            {
                _roll = _laserRoll;
                _pitch = -0.35f;
            }
            if (_laserYaw != 0f)
            {
                // Yaw mixes two sines for an irregular swing of up to 1.35, and roll adds up to
                // 0.4 on top of whatever _roll holds at this point.
                _yaw = Mathf.Sin(Time.time * 2.7f) * _laserYaw + Mathf.Sin(Time.time * 6.1f) * 0.35f;
                _roll += Mathf.Sin(Time.time * 1.9f) * 0.4f;
            }
        }

        Vector3 StabRootOf(Transform stab)
        {
            StabEnds(stab, out Vector3 root, out Vector3 tip);
            return root;
        }

        // Puts her back whole: stubs gone, drag and controls restored.
        void LaserMend()
        {
            // Destroys stubs and fuel leaks still alive; entries already destroyed compare equal
            // to null and are skipped.
            for (int k = 0; k < _laserStubs.Count; k++)
                if (_laserStubs[k] != null)
                    Destroy(_laserStubs[k]);
            _laserStubs.Clear();
            _laserHid.Clear();
            // _S is restored only when a wing cut saved it; -1 marks that no value is saved.
            if (_laserS0 > 0f)
                _S = _laserS0;
            _laserS0 = -1f;
            _laserCut = false;
            _laserRoll = _laserYaw = 0f;
            _laserStabL = _laserStabR = false;
            SwingLaserCarve.Uncarve(transform, null);
            SwingAnatomy.Forget(transform);
        }

        public static event System.Action<Vector3> Burst;

        /// <summary>
        /// SubsystemRegistration runs before a scene loads, so static subscribers and marks from an
        /// earlier play session are dropped even without a domain reload.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void MissilesFresh()
        {
            Burst = null;
            _jobMarks.Clear();
        }

        // Marks (or unmarks) a transform a missile may lock onto.
        public static void LockMark(Transform t, bool on)
        {
            // Removing t first keeps each transform listed at most once; destroyed marks are
            // pruned on every call.
            _jobMarks.RemoveAll(x => x == null || x == t);
            if (on && t != null)
                _jobMarks.Add(t);
        }

        // The nearest marked target in the cone ahead of her.
        bool MarkAhead(Vector3 fwd, out Lock found)
        {
            found = default(Lock);
            float best = float.MaxValue;
            for (int k = 0; k < _jobMarks.Count; k++)
            {
                Transform mark = _jobMarks[k];
                if (mark == null)
                    continue;
                Vector3 to = mark.position - _pos;
                float dist = to.magnitude;
                // Accepts marks between AssistBrake and 2500 units within a cone of about 22
                // degrees (cosine 0.927) of fwd; dist >= best skips anything no nearer than the
                // current pick.
                if (dist < AssistBrake || dist > 2500f || dist >= best || Vector3.Dot(to / dist, fwd) < 0.927f)
                    continue;
                best = dist;
                found = new Lock { kind = 1, t = mark, idx = -1, pos = mark.position };
            }
            // kind stays 0 from default when nothing qualifies, which is how failure is reported.
            return found.kind != 0;
        }

        static void TellBurst(Vector3 at)
        {
            if (Burst == null)
                return;
            try
            {
                // A throwing subscriber stops the later handlers in the multicast, but the
                // exception is logged rather than passed to the caller.
                Burst(at);
            }
            catch (System.Exception e)
            {
                UnityEngine.Debug.LogException(e);
            }
        }

        internal static void MissileLook(out Mesh body, out Material paint, out Material smoke)
        {
            body = MissileMesh();
            paint = _missileMat;
            smoke = _trailMat;
        }

        internal static void MissileOff(Vector3 at, bool sea, bool his)
        {
            if (!his)
            {
                Detonate(at, 14f, sea, "jet_explosion");
                return;
            }
            // HisRound is set only for the length of the detonation, and finally clears it even if
            // Detonate throws.
            SwingCabCrew.HisRound = true;
            try
            {
                Detonate(at, 14f, sea, "jet_explosion");
            }
            finally
            {
                SwingCabCrew.HisRound = false;
            }
        }

        public static bool FlownOnCat => Flown != null && Flown._mode == Mode.Cat && !Flown._catFired;

        // The nearest jet waiting on a catapult.
        public static SwingAircraft ReadyOnCat(Vector3 from)
        {
            SwingAircraft best = null;
            float bestSq = float.MaxValue;
            foreach (SwingAircraft jet in All)
            {
                // Skips jets marked _space, with no catapult, or not in catapult mode; the nearest
                // is chosen by squared distance, and null is returned when none qualify.
                if (jet == null || jet._space || jet.cat < 0 || jet._mode != Mode.Cat)
                    continue;
                float sq = (jet.transform.position - from).sqrMagnitude;
                if (sq < bestSq)
                {
                    bestSq = sq;
                    best = jet;
                }
            }
            return best;
        }

        public static bool FlownOnDeck => Flown != null && Flown._mode != Mode.Cat && Flown._onGround;

        // Puts jets back on their own catapults when free and, unless forced, unseen.
        public static void StockCats(bool cut)
        {
            for (int k = 0; k < All.Count; k++)
            {
                SwingAircraft jet = All[k];
                // The jet being flown is never moved, nor jets with no home catapult.
                if (jet == null || jet._space || jet._homeCat < 0 || jet == Flown)
                    continue;
                if (jet.cat == jet._homeCat && jet._mode == Mode.Cat)
                    continue;
                bool taken = false;
                // A home catapult counts as taken if any other jet, the flown one included, sits
                // on it.
                foreach (SwingAircraft other in All)
                    if (other != null && other != jet && other.cat == jet._homeCat)
                        taken = true;
                if (taken)
                    continue;
                // && binds tighter than ||: a forced restock respawns at once, otherwise both her
                // current spot and her home must be out of sight.
                if (cut || SwingOutOfSight.Of(jet.transform.position, null, SfLand) && SwingOutOfSight.Of(jet._home, null, SfLand))
                    jet.Respawn();
            }
        }

        // Filming: the flown jet holds a level course, climbing when low.
        public static void FilmFly(float dt)
        {
            SwingAircraft jet = Flown;
            if (jet == null || jet._mode != Mode.Flying || jet._onGround)
                return;
            Vector3 flat = jet._vel;
            flat.y = 0f;
            // Ground speed is held at least 125; under 1 m/s horizontal the nose heading supplies
            // the direction, and a vertical nose with no heading gives up.
            float speed = Mathf.Max(125f, flat.magnitude);
            if (flat.sqrMagnitude < 1f)
            {
                flat = jet._rot * Vector3.forward;
                flat.y = 0f;
            }
            if (flat.sqrMagnitude < 0.001f)
                return;
            // Climbs at 28 while below 180 above sea level, else flies level.
            float climb = jet._pos.y < SeaLevel + 180f ? 28f : 0f;
            Vector3 want = flat.normalized * speed + Vector3.up * climb;
            // 1 - exp(-dt * rate) makes the blend frame-rate independent: at dt = 1/60 velocity
            // moves about 9.5% and rotation about 6.4% toward the target per frame.
            jet._vel = Vector3.Lerp(jet._vel, want, 1f - Mathf.Exp(-dt * 6f));
            jet._rot = Quaternion.Slerp(jet._rot, Quaternion.LookRotation(want, Vector3.up), 1f - Mathf.Exp(-dt * 4f));
            // Spin, inputs, gun, afterburner and brake are cleared on every call so nothing fights
            // the held course.
            jet._w = Vector3.zero;
            jet._throttle = 0.85f;
            jet._firing = false;
            jet._pitch = jet._roll = jet._yaw = 0f;
            jet._abHeld = false;
            jet._brake = false;
        }

        public float NetThrottle => _mode != Mode.Wreck ? Mathf.Clamp01(_throttle) : 0f;

        public float NetBurner => _abK;

        public float NetGear => _gearK;

        public void NetHome()
        {
            Respawn();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void FreshPilots()
        {
            // Frame markers start at -1 so the first frame's once-per-frame checks run;
            // _pilotMadeFrame = -100 lets MakePilot's three-frame gap pass at once.
            _laid.Clear();
            _laidFrame = -1;
            _pilotMadeFrame = -100;
            _seated.Clear();
            _seatAt.Clear();
            _seatsFrame = -1;
        }

        static bool PilotEye(out Vector3 eye)
        {
            if (_pilotCamFrame != Time.frameCount)          // main is stable all frame; one lookup per frame
            {
                _pilotCamFrame = Time.frameCount;
                _pilotCam = Camera.main;
            }
            eye = _pilotCam != null ? _pilotCam.transform.position : Vector3.zero;   // a destroyed camera compares equal to null
            return _pilotCam != null;
        }

        static Material JetVisor
        {
            get
            {
                // The visor is cloned from the crew visor only once; while that source is null
                // this returns null and tries again on the next read.
                if (_jetVisor == null)
                {
                    Material v = SwingHeliBuild.CrewVisor;
                    if (v != null)
                        _jetVisor = new Material(v)
                        {
                            name = "JetPilotVisor",
                            color = new Color(0.35f, 0.25f, 0.05f).gamma,
                        };
                }
                return _jetVisor;
            }
        }

        void PilotSetup()
        {
            _crewed = rig != null && rig.figure != null && _homeCat >= 0;   // no figure or no home CAT = no crew
            if (!_crewed)
            {
                if (rig != null && rig.figure != null) rig.figure.enabled = false;
                return;
            }
            // The seat sits at the rig's head mark; jets without crew keep _seat null, which
            // StepPilot treats as no crewman.
            Transform seat = new GameObject("PilotSeat").transform;
            seat.SetParent(transform, false);
            seat.localPosition = rig.head;
            seat.localRotation = Quaternion.identity;        // the seat faces her nose
            _seat = new PilotSeat { frame = seat };
        }

        void StepPilot()
        {
            // During replay no pilot state changes.
            if (SwingReplay.Replaying)
                return;
            if (_laidFrame != Time.frameCount)        // one step per frame, shared by every jet
            {
                _laidFrame = Time.frameCount;
                StepLaid();
            }
            PilotSeat s = _seat;
            if (s == null)                            // no seated crewman: her own figure shows only while the player flies her
            {
                if (rig != null && rig.figure != null && _mode != Mode.Wreck)
                {
                    bool live = Flown == this;
                    if (rig.figure.enabled != live) rig.figure.enabled = live;
                }
                return;
            }
            // A finished slump is dropped, and a body whose root object is gone goes through
            // PilotLost.
            if (s.slump != null && s.slump.Over) s.slump = null;
            if (s.civ != null && !s.civ.root) PilotLost(s);
            if (Flown == this || _mode == Mode.Wreck)
                return;
            if (s.civ == null)                        // no body yet: her figure stands in until one is made
            {
                bool on = !_seatTaken && !s.dead;
                if (rig.figure.enabled != on) rig.figure.enabled = on;
                if (on) MakePilot(s);
                return;
            }
            // Bodies are made only within 300 and released beyond 450, so a jet near either
            // distance does not make and free a body every frame; wounded or dead pilots are kept.
            if (!s.wounded && !s.dead && PilotEye(out Vector3 eye) && (eye - s.frame.position).sqrMagnitude > 450f * 450f)
                PutPilotAway(s);                      // too far from the eye: give the body back
        }

        // A seat's body, made by the bystanders and put where the figure was.
        void MakePilot(PilotSeat s)
        {
            if (Time.time < s.retryAt || Time.frameCount - _pilotMadeFrame < 3 || SwingBystanders.Instance == null)   // back off a failed sit and rate-limit the body-makes
                return;
            if (!PilotEye(out Vector3 e) || (e - s.frame.position).sqrMagnitude > 300f * 300f)
                return;                               // no body for a jet no eye is near
            // The body spot 0.3 below the seat must be out of sight before a body appears there;
            // otherwise it retries after 0.5 s.
            if (!SwingBystanders.OutOfSight((s.frame.position - transform.up * 0.3f) * U, 0.5f))
            {
                s.retryAt = Time.time + 0.5f;
                return;
            }
            _pilotMadeFrame = Time.frameCount;
            // The low 10 bits of the counter keep serials in 35000 to 36023; the mask keeps the
            // skin index non-negative, hair alternates with parity and every sixth serial is a
            // woman.
            int serial = 35_000 + (_pilotSerial++ & 0x3FF);
            int skin = SwingHeliCrew.Skins[(serial & 0x7FFFFFFF) % SwingHeliCrew.Skins.Length];
            SwingBystanders.Outfit kit = new()
            {
                head = skin, chest = 0x484E3E, pelvis = 0x5C634E, arms = 0x5C634E, hands = 0x3A2E24,
                legs = 0x5C634E, feet = 0x141210, hair = (serial & 1) == 0 ? 0x2D1A10 : 0x14110F,
                woman = serial % 6 == 0,
            };
            SwingBystanders.Civ c = SwingBystanders.SeatBody(serial, s.frame.position - transform.up * 0.7f, kit,
                m => SwingHeliCrew.Helmet(m, SwingHeliBuild.CrewHelmet, JetVisor, true));   // the helmet and visor go on with the body
            // An incomplete body is handed back and the figure keeps standing in for ten seconds
            // before another try.
            if (c == null || c.mesh == null || c.mesh.Rig == null || !c.root)
            {
                if (c != null) SwingBystanders.DiscardSeated(c);
                s.retryAt = Time.time + 10f;          // do not ask again every frame
                UnityEngine.Debug.LogWarning("[SWING] aircraft · " + label + "'s pilot: the street could not make a body — her figure stands for him");
                return;
            }
            s.civ = c;
            c.isDead = false;                         // a seated body is made dead-posed; this one is alive
            c.side = SwingBystanders.Side.Officer;
            // worldPositionStays keeps the body where it was made while tying it to the seat so it
            // moves with her.
            c.root.SetParent(s.frame, true);
            SitPilot(s);
            FitPilot(s);
            c.mesh.CastShadows(false);
            c.root.GetComponentsInChildren(true, s.drawn);   // gathered once for PilotLod
            PilotLod(s);
            rig.figure.enabled = false;               // his body now; her figure is hidden
            UnityEngine.Debug.Log("[SWING] aircraft · the " + label + "'s pilot is the street's body now: "
                + s.limbs.Count + " parts a round can find, " + s.drawn.Count + " drawn");
        }

        // Seats the body: trunk reclined in the seat, hips under the head mark,
        // feet on the pedals, hands on the throttle and the stick.
        void SitPilot(PilotSeat s)
        {
            SwingProceduralRig body = s.civ.mesh.Rig;
            SwingRigRagdoll rag = SwingBystanders.EnsureRagdoll(s.civ, false);
            Vector3[] joints = body.ReadRagdollJointsSource();
            // The code pairs joints 3–5 and 9–11 with its L marks and 6–8 and 12–14 with its R
            // marks; limb lengths average both sides so one odd limb does not skew the pose.
            float spine = (joints[1] - joints[0]).magnitude;
            s.upper = ((joints[4] - joints[3]).magnitude + (joints[7] - joints[6]).magnitude) * 0.5f;
            s.fore = ((joints[5] - joints[4]).magnitude + (joints[8] - joints[7]).magnitude) * 0.5f;
            float thigh = ((joints[10] - joints[9]).magnitude + (joints[13] - joints[12]).magnitude) * 0.5f;
            float shin = ((joints[11] - joints[10]).magnitude + (joints[14] - joints[13]).magnitude) * 0.5f;
            Transform frame = s.frame;
            // The seat frame is tipped back 14 degrees about its x axis, and side comes from up ×
            // fwd of that reclined frame.
            Quaternion recline = Quaternion.Euler(-14f, 0f, 0f);
            Vector3 up = frame.TransformDirection(recline * Vector3.up).normalized;
            Vector3 fwd = frame.TransformDirection(recline * Vector3.forward).normalized;
            Vector3 side = Vector3.Cross(up, fwd).normalized;
            float bend = 1.8252001f;
            // First guess at the hips, used only to measure how far joint 2 sits above the hip
            // midpoint.
            Vector3 hip = frame.TransformPoint(new Vector3(0f, -0.7f, 0.18f)) * U;
            Vector3 neck = hip + up * spine;
            SwingHeliCrew.Trunk(rag, hip, neck, side, up, bend, s.upper + s.fore, thigh + shin);
            body.PoseFromRagdoll(rag);
            Vector3[] first = body.ReadRagdollJointsSource();
            // Places the hips so joint 2 lands on HeadMark: the mark minus the measured offset
            // from hip midpoint to joint 2.
            Vector3 seatAt = frame.TransformPoint(HeadMark) * U - (first[2] - (first[9] + first[12]) * 0.5f);
            hip = seatAt;
            neck = seatAt + up * spine;
            // Two passes shift hip and neck by the leftover gap between the posed hip midpoint and
            // seatAt, since posing does not put the hips exactly where asked.
            for (int pass = 0; pass < 2; pass++)
            {
                SwingHeliCrew.Trunk(rag, hip, neck, side, up, bend, s.upper + s.fore, thigh + shin);
                body.PoseFromRagdoll(rag);
                Vector3[] now = body.ReadRagdollJointsSource();
                Vector3 miss = seatAt - (now[9] + now[12]) * 0.5f;
                hip += miss;
                neck += miss;
            }
            SwingHeliCrew.Trunk(rag, hip, neck, side, up, bend, s.upper + s.fore, thigh + shin);
            body.PoseFromRagdoll(rag);
            Vector3[] sat = body.ReadRagdollJointsSource();
            s.hips = frame.InverseTransformPoint(seatAt / U);
            // The knee hint points forward and somewhat up so the legs bend upward toward the
            // pedals.
            Vector3 kneeHint = fwd + up * 0.5f;
            Vector3 footL = frame.TransformPoint(s.hips + PedalL) * U;
            Vector3 footR = frame.TransformPoint(s.hips + PedalR) * U;
            rag.N[10].pos = SwingHeliCrew.Reach(sat[9], footL, thigh, shin, kneeHint);
            rag.N[11].pos = footL;
            rag.N[13].pos = SwingHeliCrew.Reach(sat[12], footR, thigh, shin, kneeHint);
            rag.N[14].pos = footR;
            // The pose is stored in seat-frame coordinates, unscaled by U, so PlacePilot can
            // reapply it wherever the jet has moved.
            for (int k = 0; k < 15; k++)
                s.pose[k] = frame.InverseTransformPoint(rag.N[k].pos / U);
            // Joint 2 and the shoulders come from the posed skeleton, while the hands are
            // overwritten with the throttle and stick marks relative to the hips.
            s.pose[2] = frame.InverseTransformPoint(sat[2] / U);
            s.shL = frame.InverseTransformPoint(sat[3] / U);
            s.shR = frame.InverseTransformPoint(sat[6] / U);
            s.pose[5] = s.hips + ThrottleMark;
            s.pose[8] = s.hips + StickMark;
            PlacePilot(s);
        }

        // Applies the stored seat pose, bending the elbows so the hands reach throttle and stick.
        static void PlacePilot(PilotSeat s)
        {
            if (s.civ == null || s.civ.mesh == null || s.civ.mesh.Rig == null)
                return;
            SwingRigRagdoll rag = SwingBystanders.EnsureRagdoll(s.civ, false);
            Transform frame = s.frame;
            // Rebuilds world joint positions from the stored frame-local pose on every call,
            // scaling back up by U.
            for (int k = 0; k < 15; k++)
                rag.N[k].pos = frame.TransformPoint(s.pose[k]) * U;
            Vector3 handL = rag.N[5].pos;
            Vector3 handR = rag.N[8].pos;
            Vector3 shoulderL = frame.TransformPoint(s.shL) * U;
            Vector3 shoulderR = frame.TransformPoint(s.shR) * U;
            Vector3 up = frame.up;
            Vector3 across = (shoulderR - shoulderL).normalized;
            // Elbows are re-solved each time from shoulder to hand; the hints point down, outward
            // on each side and slightly back.
            rag.N[4].pos = SwingHeliCrew.Reach(shoulderL, handL, s.upper, s.fore, -up * 0.7f - across * 0.6f - frame.forward * 0.2f);
            rag.N[7].pos = SwingHeliCrew.Reach(shoulderR, handR, s.upper, s.fore, -up * 0.7f + across * 0.6f - frame.forward * 0.2f);
            s.civ.mesh.Rig.PoseFromRagdoll(rag);
        }
    }
}
