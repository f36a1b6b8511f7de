/*
 * Applies an explosion at a point to everything around it, builds and caches the missile mesh, and
 * holds the jet's cross-pilot hooks and its arcade controls. Blow works in a fixed order: a ray
 * fan for windows and props, then an overlap sphere that damages and pushes colliders, then
 * traffic cars, vans, cop cars, burning cars, bystanders, actors, rivals and opponents, and
 * finally the player when he is on foot. Most targets lose strength with distance, and several
 * also lose it by a sight test, so anything under cover is skipped or hit less. The cross pilot
 * hands in flight state through Drive, and DrivenStep replays the driver delegate every physics
 * step until ParkAt or StepOut clears it. ArcadeBoard resets the aim state when the jet is
 * boarded; ArcadeControls then reads keyboard, mouse and gamepad each frame into the _sf fields,
 * using stored previous-press flags to detect taps.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    // ---------------------------------------------------------------
    //  The player's stunt jet: an arcade flight model ported from the web,
    //  its missiles and the blast they set off.
    // ---------------------------------------------------------------
    public sealed partial class SwingAircraft : MonoBehaviour
    {
        // ---------------------------------------------------------
        //  The blast. It sends 28 rays out for windows and props, then hits
        //  every collider, car, van, cop car, driver, bystander, actor and
        //  opponent in the radius, and him when he is on foot.
        // ---------------------------------------------------------
        static void Blow(Vector3 at, float radius)
        {
            // The 28 ray directions are spread evenly over a sphere: y steps from near 1 down to
            // near -1, k is the radius of the ring at that height, and each step turns by the
            // golden angle. For example, i = 0 gives y = 1 - 0.5/28*2 ≈ 0.964 and k ≈ 0.265.
            for (int i = 0; i < 28; i++)
            {
                float y = 1 - (i + 0.5f) / 28 * 2, k = Mathf.Sqrt(1 - y * y), a = i * 2.39996f;
                Vector3 d = new Vector3(Mathf.Cos(a) * k, y, Mathf.Sin(a) * k);
                // Rays reach 1.4 times the radius, so glass and props a little beyond the blast
                // edge can still break.
                if (Physics.Raycast(at, d, out RaycastHit h, radius * 1.4f, Env, QueryTriggerInteraction.Ignore))
                {
                    // The shatter sound plays only when TryBreak reports a hit and LastWasOpen is
                    // not set.
                    if (SwingWindowBreak.TryBreak(h, d) && !SwingWindowBreak.LastWasOpen)
                        SwingSfx.WindowShatter(h.point);
                    // Every ray hit gets the fixed strength of 4, whether or not a window broke.
                    SwingBreakable.HitCollider(h.collider, h.point, d, 4f);
                }
            }

            SwingBlastReach.Reach(at, radius);

            SwingPieces.Wake(at, radius, Vector3.zero);

            // The result count is at most the length of the preallocated _blastCols buffer.
            int n = Physics.OverlapSphereNonAlloc(at, radius, _blastCols, Env, QueryTriggerInteraction.Ignore);
            // Both sets are cleared for each blast, so a body with several colliders is pushed
            // once, and a debris body is struck once.
            _blastPushed.Clear();
            _blastShot.Clear();
            // Bodies are read up front for the sight test and the debris check; the push further
            // down reads attachedRigidbody again.
            for (int i = 0; i < n; i++) _blastBodies[i] = _blastCols[i] != null ? _blastCols[i].attachedRigidbody : null;
            for (int i = 0; i < n; i++)
            {
                Collider c = _blastCols[i];
                // A slot can be null, or a destroyed object that compares equal to null, after an
                // earlier HitCollider in this same loop.
                if (c == null) continue;
                // From the surface once we have it — see ProbeBlast.cs.
                Vector3 cp = SafeClosestPoint(c, at), d = cp - at;
                float dist = d.magnitude;
                // Linear falloff from the nearest surface point: at dist 3 with radius 6 it is
                // 0.5, and at the rim it is 0.
                float falloff = 1 - Mathf.Clamp01(dist / radius);
                // If the blast centre sits inside the collider, dist is about 0, so the direction
                // falls back to straight up.
                Vector3 dir = dist > 1e-3f ? d / dist : Vector3.up;
                Rigidbody rb = _blastBodies[i];
                // A large static collider is hit without the sight test.
                float reached = 1;
                // Bodies and small statics (bounds diagonal under 5) must pass the sight test;
                // large statics keep reached = 1.
                if (rb != null || c.bounds.size.magnitude < 5)
                {
                    // The sample point moves 3 cm back toward the blast so that it does not start
                    // on the surface it is testing.
                    reached = SwingBlastSight.Point(cp + (dist > 1e-3f ? -dir * 0.03f : Vector3.zero), rb != null ? rb.transform : c.transform);
                    // A target that is almost fully shadowed gets neither damage nor push.
                    if (reached < 0.05f) continue;
                    falloff *= reached;
                }
                // Debris bodies are struck only on their first collider per blast, through the
                // HashSet Add; everything else is struck for each collider. The strength runs from
                // 3 at the rim to 10 at the centre, so falloff 0.5 gives 6.5.
                if (rb == null || rb.GetComponent<SwingDebris>() == null || _blastShot.Add(rb))
                    SwingBreakable.HitCollider(c, cp, dir, 3 + 7 * falloff);
                Rigidbody b = c.attachedRigidbody;
                // Kinematic bodies and bodies already pushed in this blast are skipped.
                if (b == null || b.isKinematic || !_blastPushed.Add(b)) continue;
                // The impulse is the smaller of 900·√mass and AssistBrake·mass, then scaled by
                // reached; a 4 kg body gets at most 1800. The upward modifier of 1.5 lifts bodies
                // as they are pushed.
                b.AddExplosionForce(Mathf.Min(900f * Mathf.Sqrt(b.mass), AssistBrake * b.mass) * reached, at, radius, 1.5f, ForceMode.Impulse);
            }

            // Drivers stay in their cars unless some car is exploding right now, and even then
            // they stay during HisRound.
            bool keepDriver = SwingCarFire.Exploding == null || SwingCabCrew.HisRound;
            SwingTraffic tr = SwingTraffic.Instance;
            if (tr != null)
            {
                // The loop walks a copy, so changes the calls inside make to tr.Cars do not break
                // the enumeration.
                foreach (SwingTraffic.Car car in new List<SwingTraffic.Car>(tr.Cars))
                {
                    if (car == null || car.root == null || !car.root.gameObject.activeInHierarchy) continue;
                    // The car that is exploding is left to SwingCarFire.
                    if (car == SwingCarFire.Exploding) continue;
                    Vector3 d = car.root.position - at;
                    float dist = d.magnitude;
                    if (dist > radius) continue;
                    // Car falloff is measured from the root position, not from the car's surface
                    // as it is for vans.
                    float falloff = 1 - dist / radius;
                    d.y = 0;
                    // Only the horizontal direction is kept; a car directly above or below the
                    // blast is thrown along +Z.
                    d = d.sqrMagnitude > 1e-4f ? d.normalized : Vector3.forward;
                    SwingLooseCars.GoLoose(car, d.x * 11f * falloff * U, d.z * 11f * falloff * U,
                        UnityEngine.Random.Range(-3f, 3f) * falloff, 60f * falloff, keepDriver);
                    // Lift and tumble apply only in the inner part of the radius (falloff above
                    // 0.35), and only to cars not already Blown.
                    if (falloff > 0.35f && !SwingCarFire.Blown(car))
                    {
                        SwingLooseCars.AddLift(car, (AssistFloor + 4.5f * falloff) * falloff * U);
                        SwingLooseCars.Tumble(car, UnityEngine.Random.Range(-1f, 1f) * AssistFloor * falloff,
                            UnityEngine.Random.Range(-1f, 1f) * 1.5f * falloff);
                    }
                }
            }

            // The vans, last first.
            var vans = SwingVanController.AllVans;
            // When the list is null the index starts at -1, so the loop does not run.
            for (int vi = vans != null ? vans.Count - 1 : -1; vi >= 0; vi--)
            {
                SwingVan v = vans[vi];
                // Uninitialized vans, driven vans and inactive vans are skipped.
                if (v == null || v.root == null || !v.initialized || v.driven || !v.root.gameObject.activeInHierarchy) continue;
                if (v.Shell != null && v.Shell == SwingCarFire.Exploding) continue;
                // Army vans are skipped while SwingArmy.Cause is "blast".
                if (v.army && SwingArmy.Cause == "blast") continue;
                // Distance is taken to the nearest point on the van's box, so a long van is
                // reached by its near side, while the push direction is taken from the box middle.
                Vector3 d = v.NearestOnBox(at) - at;
                float dist = d.magnitude;
                if (dist > radius) continue;
                float falloff = 1 - dist / radius;
                Vector3 away = v.root.TransformPoint(v.BoxMidLocal) - at;
                away.y = 0;
                away = away.sqrMagnitude > 1e-4f ? away.normalized : Vector3.forward;
                // Uses the same 0.35 threshold and lift formula as the traffic cars, passed in
                // here as an argument.
                float lift = falloff > 0.35f && !SwingCarFire.Blown(v.Shell) ? (AssistFloor + 4.5f * falloff) * falloff * U : 0f;
                // The fourth value scales with maxHp/6, so a van with maxHp 12 gets twice the car
                // figure at the same falloff.
                v.GoLoose(away.x * 11f * falloff * U, away.z * 11f * falloff * U,
                    UnityEngine.Random.Range(-3f, 3f) * falloff, 60f * falloff * v.maxHp / 6f, lift, keepDriver);
            }

            // Cop cars take JS units.
            SwingCopCars.StrikeAt(at * U, radius * U, (at + Vector3.down * 2f) * U, 120f, 32f, 2f, true);

            // — Burning cars.
            SwingCarFire.Blast(at, radius);

            Blasted(at, radius);

            // — The bystanders on the pavement.
            SwingBystanders.Blast(at, radius, 200f);

            // — And the actors.
            SwingActor.Ring(at, radius, AssistMaxPitch, 200, 40f, 100, "caught in a blast", 0.35f, downToo: true);
            // Rivals get the same ring values as the actors, without the cause text.
            SwingRival.Ring(at, radius, AssistMaxPitch, 200, 40f, 100, 0.35f, downToo: true);

            SwingOpponentDirector opps = Director();
            if (opps != null)
                foreach (SwingOpponent o in opps.Opponents)
                {
                    if (o == null || o.Dead || SwingOpponentDirector.Off(o) || o.corpseRemoved || o.vanPassenger) continue;
                    // N[1].pos is divided by U to bring it into the same units as at.
                    Vector3 cp = o.N[1].pos / U;
                    Vector3 dd = cp - at;
                    float dist = dd.magnitude;
                    if (dist > radius) continue;
                    float falloff = 1 - dist / radius;
                    // The planar length is floored at 0.01 so a body right above the blast does
                    // not divide by zero.
                    float planar = Mathf.Max(0.01f, new Vector2(dd.x, dd.z).magnitude);
                    // A lying body is tested lying, a standing one standing.
                    float seen = (o.state == "ragdoll" || o.state == "dead") ? SwingBlastSight.Lying(cp, 1.7f) : SwingBlastSight.Standing(o.N[1].pos / U - Vector3.up * 1.3f, 1.8f);
                    if (seen < 0.05f) continue;
                    falloff *= seen;
                    // The push goes horizontally away from the blast; at falloff 0.5 the damage is
                    // 200.
                    SwingOpponentDamage.Hit(o, dd.x / planar, dd.z / planar,
                        260f * falloff, 120f * falloff, attacker: null, damage: 400f * falloff, worldAttacker: true);
                }

            SwingPigeons.Disturb(at, AssistMaxPitch);

            SwingRangeTarget.Blast(at, radius);

            // The player is blasted only when he is not piloting.
            if (!Piloting) BlastHim(at, radius);
        }

        /// <summary>
        /// Affects the player on foot, with a reach of 1.5 times the radius: radius 6 gives r = 9,
        /// and a hip 4.5 away gets falloff 0.5 before the sight test.
        /// </summary>
        static void BlastHim(Vector3 at, float radius)
        {
            // The motor is looked up once and kept in _him.
            if (_him == null) _him = FindFirstObjectByType<SwingPlayerMotor>();
            if (_him == null || !_him.isActiveAndEnabled) return;
            Vector3 hip = _him.transform.position + Vector3.up * 1.1f;
            // 1.5x the radius.
            float r = radius * 1.5f;
            Vector3 d = hip - at;
            float dist = d.magnitude;
            if (dist > r) return;
            float falloff = 1 - dist / r;
            // Not under cover (BlastReach.cs).
            float reached = SwingBlastSight.Standing(_him.transform.position, 1.8f, _him.transform);
            if (reached < 0.05f) return;
            falloff *= reached;
            SwingCape.Blast(at, falloff);
            // The push direction tilts upward by adding 0.7 up before normalizing; at falloff 0.5
            // the speed added is 5 + 24·0.5 = 17.
            Vector3 away = (dist > 1e-3f ? d / dist : Vector3.up) + Vector3.up * 0.7f;
            Vector3 push = away.normalized * (5 + 24 * falloff);
            // No push while SwingDriver is active, but the damage and shake below still apply.
            if (!SwingDriver.Active)
            {
                Rigidbody rb = _him.GetComponent<Rigidbody>();
                if (rb != null && !rb.isKinematic)
                {
                    // Off the floor the same instant, or the snap eats the push.
                    rb.linearVelocity += push;
                    _him.LeaveGroundForImpulse();
                    SwingApexGiant.Knocked(push, "a blast");
                }
            }
            // Damage grows with the square of falloff: 0.5 gives 7·0.25 = 1.75.
            SwingPlayerDamage.Hurt(_him, 7 * falloff * falloff, "a blast");
            SwingCombat c = _him.GetComponent<SwingCombat>();
            // Shake runs from 0.25 at the rim to 0.85 at the centre.
            if (c != null) c.RaiseShake(0.25f + 0.6f * falloff);
        }

        /// <summary>
        /// Built on first use and cached. That first call also creates _missileMat and _trailMat,
        /// so those are null until it has run. The tube has 10 sides and a 0.065 radius, spanning z
        /// -1.45 to +1.16 with a cone nose to +1.45, plus 4 tail fins. It uses 94 vertices in all.
        /// </summary>
        static Mesh MissileMesh()
        {
            if (_missileMesh != null) return _missileMesh;
            _missileMat = new Material(Shader.Find("Standard")) { name = "Missile", color = new Color(0.86f, 0.87f, 0.85f) };
            _missileMat.SetFloat("_Glossiness", 0.45f);
            _trailMat = new Material(Shader.Find("Sprites/Default")) { name = "MissileSmoke" };

            var vs = new List<Vector3>();
            var tris = new List<int>();
            const float r = 0.065f, half = 2.9f;
            for (int i = 0; i < 10; i++)
            {
                float a = i * Mathf.PI * 2 / 10, b = (i + 1) * Mathf.PI * 2 / 10;
                var p = new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, 0);
                var q = new Vector3(Mathf.Cos(b) * r, Mathf.Sin(b) * r, 0);
                int s = vs.Count;
                // The tail end sits at -half·0.5 = -1.45 and the shoulder at +half·0.4 = 1.16.
                vs.Add(p + Vector3.back * half * 0.5f); vs.Add(q + Vector3.back * half * 0.5f);
                vs.Add(q + Vector3.forward * half * 0.4f); vs.Add(p + Vector3.forward * half * 0.4f);
                // Two triangles close each side quad of the tube.
                tris.Add(s); tris.Add(s + 2); tris.Add(s + 1); tris.Add(s); tris.Add(s + 3); tris.Add(s + 2);
                int t = vs.Count;
                // Each side also gets one nose-cone triangle to the tip at +1.45.
                vs.Add(p + Vector3.forward * half * 0.4f); vs.Add(q + Vector3.forward * half * 0.4f); vs.Add(Vector3.forward * half * 0.5f);
                tris.Add(t); tris.Add(t + 2); tris.Add(t + 1);
            }
            for (int i = 0; i < 4; i++)
            {
                // The fins sit at 45°, 135°, 225° and 315° around the axis.
                var rot = Quaternion.Euler(0, 0, i * 90 + 45);
                var p = rot * new Vector3(r, 0, -half * 0.5f);
                // A fin root runs from z -1.45 to -0.812, and its outer point sits 0.24 out at the
                // very tail.
                var q = rot * new Vector3(r, 0, -half * 0.28f);
                var w = rot * new Vector3(0.24f, 0, -half * 0.5f);
                int s = vs.Count;
                vs.Add(p); vs.Add(q); vs.Add(w);
                tris.Add(s); tris.Add(s + 1); tris.Add(s + 2);
                int u = vs.Count;
                // Each fin is emitted a second time with reversed winding so it shows from both
                // sides.
                vs.Add(p); vs.Add(q); vs.Add(w);
                tris.Add(u); tris.Add(u + 2); tris.Add(u + 1);
            }
            var m = new Mesh { name = "Missile" };
            m.SetVertices(vs); m.SetTriangles(tris, 0);
            m.RecalculateNormals(); m.RecalculateBounds();
            return _missileMesh = m;
        }

        // ---------------------------------------------------------
        //  The cross-pilot surface: what a ride talks to, and the driving
        //  path itself.
        // ---------------------------------------------------------
        internal bool IsDriven => driver != null;
        /// <summary>
        /// True only for a parked jet that is not the one being flown.
        /// </summary>
        internal bool ParkedNow => _mode == Mode.Parked && Flown != this;
        internal Vector3 FlownVelocity3 => _vel;

        /// <summary>One physics step under the cross pilot, if one is up. False is
        /// the cockpit path.</summary>
        bool DrivenStep(float dt)
        {
            // A null driver means the cockpit path handles this step.
            if (driver == null) return false;
            driver(dt);
            // The driver updates _pos and _rot, which are then pushed to the body through
            // MovePosition and MoveRotation.
            _body.MovePosition(_pos);
            _body.MoveRotation(_rot);
            if (Flown == this) PinPilot();
            return true;
        }

        /// <summary>Hands over the flight state: position, rotation, velocity,
        /// throttle, boost and gear; the aim settles on the nose's heading.</summary>
        internal void Drive(Vector3 p, Quaternion r, Vector3 v, float throttle, bool boost, bool gear)
        {
            // Puts the jet in flight, off the ground, with the aim yaw set to the nose heading and
            // the aim pitch and roll zeroed.
            _mode = Mode.Flying;
            _onGround = false;
            _pos = p; _rot = r; _vel = v;
            _throttle = throttle; _abHeld = boost; _gearDown = gear;
            var f = r * Vector3.forward;
            // Atan2(x, z) gives 0° for +Z; a nose pointing along +X gives 90°.
            _sfYaw = _sfAimYaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
            _sfPitch = _sfAimPitch = 0; _sfRoll = 0;
        }

        /// <summary>Parks the jet on a deck, facing the given way, gear down.
        /// <paramref name="parent"/> reparents it when given; null keeps its parent.</summary>
        internal void ParkAt(Transform parent, Vector3 deck, Quaternion facing)
        {
            // Clearing driver makes DrivenStep fall back to the cockpit path.
            driver = null;
            // The world pose is kept when reparenting.
            if (parent != null && transform.parent != parent) transform.SetParent(parent, true);
            _mode = Mode.Parked;
            _vel = Vector3.zero; _w = Vector3.zero; _throttle = 0; _abK = 0; _abHeld = false;
            _gearDown = true; _gearK = 1;
            cat = _homeCat = -1;
            _adrift = false;
            _onGround = true; _sfCruise = 0; _sfBoostK = 0; _sfBarrel = -1;
            // Home is raised by wheelDrop along the facing's up, so the gear rests on the deck.
            SetHome(deck + facing * Vector3.up * rig.wheelDrop, facing);
            // Every renderer is switched back on, including those on inactive children.
            foreach (var rend in GetComponentsInChildren<Renderer>(true)) rend.enabled = true;
        }

        /// <summary>Boards as a passenger in the back seat.</summary>
        internal static void BoardRide(SwingAircraft a)
        {
            // Boarding is refused while any aircraft is being flown.
            if (Flown != null || a == null) return;
            a.passenger = true;
            Enter(a);
        }

        /// <summary>Boards as the pilot.</summary>
        internal static void TakeSeat(SwingAircraft a)
        {
            if (Flown != null || a == null) return;
            a.passenger = false;
            Enter(a);
        }

        /// <summary>Steps out of the flown aircraft.</summary>
        internal static void StepOut()
        {
            SwingAircraft a = Flown;
            if (a == null) return;
            // driver is cleared before Leave, and passenger is reset only after it, so Leave still
            // sees the seat the rider had.
            a.driver = null;
            Leave(false);
            a.passenger = false;
        }

        // The back seat: a helmet, visor and shoulders under the canopy frame,
        // shown only while a passenger rides the flown jet and it is no wreck.
        void RideSeat()
        {
            // The seat is hidden when its rider is not a passenger, when this is not the flown
            // jet, or when the jet is a wreck.
            bool show = passenger && Flown == this && !(_mode == Mode.Wreck);
            if (!show)
            {
                if (_backSeat != null && _backSeat.gameObject.activeSelf) _backSeat.gameObject.SetActive(false);
                return;
            }
            // Built once, under CanopyFrame when that child exists and under rig.root otherwise,
            // 0.95 behind and 0.05 below the pilot's head.
            if (_backSeat == null)
            {
                var frame = rig.root.Find("CanopyFrame");
                var go = new GameObject("BackSeat").transform;
                go.SetParent(frame != null ? frame : rig.root, false);
                go.localPosition = rig.head + new Vector3(0, -0.05f, -0.95f);
                Material h = SwingLairKit.Std("Helmet", new Color(0.85f, 0.86f, 0.84f), 0.6f, 0f);
                var viz = SwingLairKit.Std("Visor", new Color(0.35f, 0.25f, 0.05f), 0.95f, 0.8f);
                Material ns = SwingLairKit.Std("Flight suit", new Color(0.28f, 0.3f, 0.22f), 0.2f, 0f);
                SwingLairKit.Shape(go, PrimitiveType.Sphere, Vector3.zero, Vector3.one * 0.32f, h, default, "Helmet");
                SwingLairKit.Shape(go, PrimitiveType.Sphere, new Vector3(0, 0.01f, 0.10f), Vector3.one * 0.26f, viz, default, "Visor");
                SwingLairKit.Box(go, new Vector3(0, -0.32f, -0.05f), new Vector3(0.46f, 0.26f, 0.3f), ns, false, 0, "Shoulders");
                // The back-seat figure casts no shadows.
                foreach (var rend in go.GetComponentsInChildren<Renderer>()) rend.shadowCastingMode = ShadowCastingMode.Off;
                _backSeat = go;
            }
            if (!_backSeat.gameObject.activeSelf) _backSeat.gameObject.SetActive(true);
        }

        // ---------------------------------------------------------
        //  The arcade model — ported from the web's State update and
        //  Aircraft.setControls.
        // ---------------------------------------------------------
        void ArcadeBoard()
        {
            // Only runs when _space is set.
            if (!_space) return;
            // Settle on the nose's own heading so the bank nulls.
            var f = _rot * Vector3.forward;
            _sfYaw = _sfAimYaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
            // Pitch comes from the nose's climb: f.y = 0.5 gives 30°. On the ground or parked it
            // is 0.
            _sfPitch = _sfAimPitch = _onGround || _mode == Mode.Parked ? 0 : Mathf.Asin(Mathf.Clamp(f.y, -1, 1)) * Mathf.Rad2Deg;
            _sfRoll = 0; _sfBarrel = -1; _sfBoostK = _sfDriftK = 0;
            // Cruise starts at the forward part of the current velocity, or 0 when parked.
            _sfCruise = _mode == Mode.Parked ? 0 : Vector3.Dot(_vel, f);
            _sfCamHas = false;
            _assist = true;
            _retro = false;
        }

        // throttle = min(1, |cruise| / cruiseMax * 0.85 + |lift| * 0.15 + 0.08).
        void ArcadeControls(bool fEdge, bool yEdge, bool exitHeld)
        {
            float thr = 0, side = 0, lift = 0, aimY = 0, aimP = 0;
            bool boost = false, stop = false, drift = false;
            bool left = false, right = false, fire = false, cockpit = false;
            bool dpadL = false, dpadR = false, missile = false;

            // Keyboard and stick values add together and are clamped to [-1, 1] further down;
            // buttons are OR-ed across devices.
            var k = Keyboard.current;
            if (k != null)
            {
                if (k.wKey.isPressed) thr += 1;
                if (k.sKey.isPressed) thr -= 1;
                if (k.dKey.isPressed) side += 1;
                if (k.aKey.isPressed) side -= 1;
                if (k.spaceKey.isPressed) lift += 1;
                if (k.leftCtrlKey.isPressed) lift -= 1;
                boost |= k.leftShiftKey.isPressed;
                stop |= k.rKey.isPressed || k.bKey.isPressed;
                drift |= k.leftAltKey.isPressed;
                left = k.qKey.isPressed;
                right = k.eKey.isPressed;
                cockpit |= k.cKey.isPressed;
                if (k.rightArrowKey.isPressed) aimY += 1;
                if (k.leftArrowKey.isPressed) aimY -= 1;
                if (k.upArrowKey.isPressed) aimP += 1;
                if (k.downArrowKey.isPressed) aimP -= 1;
            }
            var mo = Mouse.current;
            if (mo != null)
            {
                fire |= mo.leftButton.isPressed;
                missile |= mo.rightButton.isPressed;
            }
            var g = Gamepad.current;
            if (g != null)
            {
                missile |= g.buttonEast.isPressed;
                Vector2 st = g.leftStick.ReadValue();
                thr += Dz(st.y); side += Dz(st.x);
                lift += g.rightTrigger.ReadValue() - g.leftTrigger.ReadValue();
                boost |= g.buttonSouth.isPressed;
                stop |= g.rightShoulder.isPressed;
                drift |= g.leftShoulder.isPressed;
                dpadL = g.dpad.left.isPressed;
                dpadR = g.dpad.right.isPressed;
                fire |= g.buttonWest.isPressed;
                cockpit |= g.selectButton.isPressed || g.rightStickButton.isPressed;
            }

            float dt = Time.deltaTime;
            float t = Time.time;
            // Aim from the look input and the arrows; the camera rig's invert-Y
            // setting flips the pitch.
            Vector2 look = _input != null ? _input.Look : Vector2.zero;
            if (_sfRig == null && Camera.main != null)
                _sfRig = Camera.main.GetComponent<SwingCameraRig>();
            bool invertY = _sfRig != null && _sfRig.invertY;
            // The arrows turn the aim 90°/s and the look input adds directly; both are scaled by
            // SfAim, and the yaw wraps into 0–360.
            _sfAimYaw = Mathf.Repeat(_sfAimYaw + (look.x + aimY * 90f * dt) * SfAim, 360f);
            // Pitch is clamped to ±85°.
            _sfAimPitch = Mathf.Clamp(_sfAimPitch + ((invertY ? look.y : -look.y) + aimP * 70f * dt) * SfAim, -85f, 85f);

            _sfThr = Mathf.Clamp(thr, -1, 1); _sfSide = Mathf.Clamp(side, -1, 1); _sfLift = Mathf.Clamp(lift, -1, 1);
            _sfBoost = boost; _sfStop = stop; _sfDrift = drift;
            // rollDir is -1, 0 or 1, and holding both sides gives 0.
            int rollDir = (right || dpadR ? 1 : 0) - (left || dpadL ? 1 : 0);

            // Double-tap Q/E (or the d-pad) for a one-shot barrel roll (0.32 s window).
            bool qOut = left && !_sfQPrev || dpadL && !_sfDlPrev, eOut = right && !_sfEPrev || dpadR && !_sfDrPrev;
            // A second tap within 0.32 s of the previous one rolls, and each tap restarts the
            // window.
            if (qOut) { if (t - _sfTapQ < 0.32f) Barrel(-1); _sfTapQ = t; }
            if (eOut) { if (t - _sfTapE < 0.32f) Barrel(1); _sfTapE = t; }

            _sfQPrev = left; _sfEPrev = right;
            _sfDlPrev = dpadL; _sfDrPrev = dpadR;
            _sfRollIn = rollDir; _firing = fire;
            // A missile fires only on the press edge, and only while airborne.
            if (missile && !_sfMissilePrev && !_onGround) FireMissile();
            _sfMissilePrev = missile;

            // C, SELECT or the right stick swaps the view, once per press.
            if (cockpit && !_sfViewPrev) { _view = (_view + 1) % 2; _sfCamHas = false; }
            _sfViewPrev = cockpit;

            // With cruise at half of SfCruise and full lift, throttle is 0.425 + 0.15 + 0.08 =
            // 0.655. Max(1, …) avoids dividing by zero.
            _throttle = Mathf.Clamp01(Mathf.Abs(_sfCruise) / Mathf.Max(1, SfCruise) * 0.85f + Mathf.Abs(_sfLift) * 0.15f + 0.08f);

            _abHeld = _sfBoost && !_sfStop;
            // The direct pitch, roll and yaw inputs are zeroed here.
            _pitch = _roll = _yaw = 0; _brake = false; _retro = false;

            // On the ground (or stopped) an exit press leaves the aircraft;
            // airborne, the exit has to be held.
            bool parked = _onGround || _mode == Mode.Parked || _vel.magnitude < 4f;
            if (parked && (fEdge || yEdge)) { Leave(false); return; }
            if (!parked && exitHeld)
            {
                // The hold time builds only while airborne and held; past 0.6 s the jet is left
                // with true, and letting go resets it.
                _exitHeld += dt;
                if (_exitHeld > 0.6f) { Leave(true); return; }
            }
            else _exitHeld = 0;
        }

        void Barrel(float dir)
        {
            // _sfBarrel is -1 when idle, so a roll is refused while one is running or while on the
            // ground.
            if (_sfBarrel >= 0 || _onGround) return;
            _sfBarrel = 0; _sfBarrelDir = dir;
            // The sideways kick of 16·dir follows the heading's right vector and ignores pitch.
            var f = Quaternion.Euler(0, _sfYaw, 0) * Vector3.right;
            _vel += f * (dir * 16f);
            SwingSfx.Sea("rcs_puff", _pos, 1f, SfReverse);
            SwingSfx.Sea("swing_whoosh", _pos, 0.8f, SfReverse);
            Shake(0.25f);
        }
    }
}
