using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    // The jet that hunts the sub on the carrier job.
    //
    // She circles until she is sure of the boat, then runs in and drops a
    // pair of depth charges across its course. Shot down, she falls into the
    // sea, and after a while a fresh jet climbs off the ramp.
    public sealed class SwingJobCarrierHunter
    {
        const float U = 6.76f;

        const float Pace = 95f;
        const float RunPace = 110f;
        const float Orbit = 480f; // how wide the jet circles
        const float OrbitAlt = 150f;
        const float RunAlt = 70f;
        const float TurnRate = 34f;
        const float SinkRate = 7f;
        const float KillRadius = 15f;      // how close a depth charge has to come to count
        const float RelaunchAfter = 45f;   // how long she stays gone before a new jet goes up
        const float SeesWithin = 1700f;    // how close the boat has to be to be seen

        Transform _under;
        SwingAircraftBuild.Rig _rig;
        Doing _doing;
        float _speed = Pace;
        Vector3 _pos;
        Vector3 _dir;
        Vector3 _known;            // where the boat was seen last, so the run is built while it is true
        float _bank;
        float _since;              // how long since the last run
        float _doingFor;           // how long in the current thing
        float _smokeAt;
        Material _chargeMat;
        readonly List<Charge> _charges = new List<Charge>(4);

        public float Suspicion { get; private set; }
        public bool Aloft => _doing != Doing.Falling && _doing != Doing.Gone;
        public bool Attacking => _doing == Doing.Running || _charges.Count > 0;

        // Where she is, while she flies.
        public Transform Body => Aloft && _rig != null ? _rig.root : null;
        public System.Action OnRun;   // the moment she commits to a run
        public System.Action OnHurt;

        /// <summary>
        /// A new hunter starts already orbiting, on the far side of the point from the sea's Out
        /// direction, one Orbit radius away and at OrbitAlt above the sea.
        /// </summary>
        public static SwingJobCarrierHunter Make(Transform under, Vector3 round)
        {
            var h = new SwingJobCarrierHunter { _under = under };
            var at = round - SwingJobCarrierSea.Out * Orbit;
            at.y = SwingJobCarrierSea.Sea + OrbitAlt;
            h.PutUp(at, SwingJobCarrierSea.Fwd, Doing.Orbiting);
            return h;
        }

        // (Re)build her at a point. A jet that went down is gone for good, so
        // a relaunch is a new jet, not the old one mended.
        void PutUp(Vector3 at, Vector3 dir, Doing doing)
        {
            // Any rig still standing is destroyed first, so two jets never exist together for one
            // hunter.
            Drop();
            _pos = at;
            _dir = dir.normalized;
            _speed = Pace;
            _rig = SwingAircraftBuild.Build(SwingAircraftBuild.Type.Lightning, _under, at,
                Quaternion.LookRotation(_dir, Vector3.up));
            _rig.root.name = "The jet that hunts her (carrier job)";
            // airborne: the gear comes in, the flames run long, the glass and
            // the colliders are off.
            foreach (var g in _rig.gear) if (g != null) g.gameObject.SetActive(false);
            foreach (var f in _rig.flames) if (f != null) f.localScale = new Vector3(1f, 1f, 1.5f);
            foreach (var g in _rig.root.GetComponentsInChildren<SwingCarGlass>(true)) g.enabled = false;
            foreach (var c in _rig.root.GetComponentsInChildren<Collider>(true)) c.enabled = false;
            if (_rig.flameMat != null) _rig.flameMat.color = new Color(1f, 0.55f, 0.25f, 0.4f);
            Set(doing);
            SwingSub.Sight(_rig.root, "THE JET", 18f, null);
            SwingReplay.Keep(_rig.root);
        }

        void Set(Doing d) { _doing = d; _doingFor = 0f; }

        // A launch gives the boat away at once: she grows much surer and
        // learns where it is.
        public void SawLaunch(){
            Suspicion = Mathf.Min(1f, Suspicion + 0.55f);
            _known = SwingSub.Position;
        }

        public void Step(float dt, Vector3 round, bool hunting)
        {
            // A zero or negative step would divide by zero in Fly's yaw rate, so it does nothing
            // at all.
            if (dt <= 0f) return;
            _doingFor += dt;
            _since += dt;
            // Charges keep falling and exploding even while she is falling or gone.
            StepCharges(dt);
            var sea = SwingJobCarrierSea.Sea;

            if (_doing == Doing.Gone) {
                // She comes back. Once she has been gone long enough, and the
                // ramp is out of sight, a fresh jet climbs off it and the whole
                // thing can start over.
                if (!hunting || _doingFor < RelaunchAfter) return;
                // A relaunch waits until the ramp point is out of sight, so the new jet never pops
                // into view.
                if (!SwingOutOfSight.Of(SwingJobCarrierSea.OffTheBow, null, 20f)) return;
                PutUp(SwingJobCarrierSea.OffTheBow, SwingJobCarrierSea.Fwd + Vector3.up * 0.15f, Doing.Climbing);
                SwingSfx.Sea("jet_catapult", _pos, 1f, 60f);
                return;
            }
            if (_doing == Doing.Falling) { Fall(dt, sea); return; }

            // Suspicion only changes while hunting; otherwise it holds its last value.
            if (hunting) Watch(dt);

            Vector3 want;
            switch (_doing) {
                case Doing.Running: want = RunIn(sea); break;
                case Doing.Climbing: {
                    var away = new Vector3(_dir.x, 0f, _dir.z).normalized;
                    // The climb steers level with her heading and pitches up by at most 0.35,
                    // easing towards OrbitAlt; after 5 seconds she goes back to orbiting.
                    want = away + Vector3.up * Mathf.Clamp((sea + OrbitAlt - _pos.y) / 160f, -0.2f, 0.35f);
                    if (_doingFor > 5f) Set(Doing.Orbiting);
                    break;
                }
                default: {   // orbiting: until she is sure of the boat
                    want = Circle(round, sea);
                    // A run needs full suspicion and at least 9 seconds since the last run or
                    // abandoned run, so runs are spaced out.
                    if (hunting && Suspicion >= 1f && _since > 9f) {
                        Set(Doing.Running);
                        OnRun?.Invoke();
                    }
                    break;
                }
            }
            Fly(dt, want, sea);
        }

        // She grows sure of the boat while it is near and shows itself:
        // surfaced, scope raised, or running shallow and fast. Otherwise she
        // forgets it, faster when it runs deep.
        void Watch(float dt)
        {
            if (!SwingSub.Piloting) return;
            var p = SwingSub.Position;
            var away = p - _pos; away.y = 0f;
            // Distance is horizontal only; depth does not hide the boat from this check.
            var near = away.sqrMagnitude < SeesWithin * SeesWithin;
            var light = 0f;
            if (near) {
                if (SwingSub.Surfaced) light = 0.16f;
                else if (SwingSub.ScopeRaised) light = 0.055f;
                else if (SwingSub.Depth < 7f && SwingSub.Speed > 5f) light = 0.030f;
            }
            if (light > 0f) {
                // Surfaced, full suspicion from zero takes about 6 seconds (1 / 0.16); scope up
                // about 18; shallow and fast about 33.
                Suspicion = Mathf.Min(1f, Suspicion + light * dt);
                _known = p;
            } else
                Suspicion = Mathf.Max(0f, Suspicion - (SwingSub.Depth > 9f ? 0.07f : 0.025f) * dt);
        }

        // Clockwise round the point at Orbit, holding OrbitAlt.
        Vector3 Circle(Vector3 round, float sea)
        {
            var away = _pos - round; away.y = 0f;
            var dist = away.magnitude;
            // Directly over the centre the direction is undefined, so any fixed direction stands
            // in.
            var out0 = dist > 1f ? away / dist : Vector3.right;
            var clockwise = new Vector3(out0.z, 0f, -out0.x);
            // Outside the ring this is negative and pulls her in; 220 units off the ring already
            // gives a full sideways pull, capped at 1.6.
            var inward = (Orbit - dist) / 220f;
            return (clockwise + out0 * Mathf.Clamp(inward, -1.6f, 1.6f)).normalized
                 + Vector3.up * Mathf.Clamp((sea + OrbitAlt - _pos.y) / 180f, -0.3f, 0.3f);
        }

        // Straight at where the boat was seen last, down at RunAlt.
        Vector3 RunIn(float sea)
        {
            var to = _known - _pos; to.y = 0f;
            var dist = to.magnitude;
            // The fall time uses at least 20 of height, so release timing never comes from a
            // near-zero drop.
            var drop = Mathf.Max(20f, _pos.y - sea);
            // Free-fall time from the current height: at 70 above the sea, sqrt(2 * 70 / 9.81) is
            // about 3.8 seconds.
            var fall = Mathf.Sqrt(2f * drop / 9.81f);
            var fwd = new Vector3(_dir.x, 0f, _dir.z);
            // Release at the point where a charge dropped now would land
            // roughly on her, with the nose within 25 degrees of her.
            var closing = dist < (_speed * fall) + 25f && dist > 40f
                       && Vector3.Angle(fwd, to) < 25f;
            // A run that never lines up is given up after 22 seconds, and she
            // goes back for another orbit instead.
            if (closing) { Release(sea, fall); Set(Doing.Climbing); }
            else if (_doingFor > 22f) { Suspicion = 0.5f; _since = 0f; Set(Doing.Climbing); }
            return (dist > 1f ? to / dist : fwd)
                 + Vector3.up * Mathf.Clamp((sea + RunAlt - _pos.y) / 120f, -0.3f, 0.3f);
        }

        void Fly(float dt, Vector3 want, float sea)
        {
            // Speed eases 12 units a second towards the run or cruise pace, so the change from 95
            // to 110 takes about 1.25 seconds.
            _speed = Mathf.MoveTowards(_speed, _doing == Doing.Running ? RunPace : Pace, dt * 12f);
            var oldYaw = Mathf.Atan2(_dir.x, _dir.z) * Mathf.Rad2Deg;
            if (want.sqrMagnitude > 0.0001f)
                _dir = Vector3.RotateTowards(_dir, want.normalized, TurnRate * Mathf.Deg2Rad * dt, 0f).normalized;
            // The yaw rate drives the bank; it is per second, which is why dt must be positive.
            var yawRate = Mathf.DeltaAngle(oldYaw, Mathf.Atan2(_dir.x, _dir.z) * Mathf.Rad2Deg) / dt;
            // A rate of 30 degrees a second asks for 69 degrees of bank; the result is smoothed so
            // the roll never snaps.
            _bank = Mathf.Lerp(_bank, Mathf.Clamp(yawRate * 2.3f, -70f, 70f), 1f - Mathf.Exp(-dt * 3f));
            _pos += _dir * _speed * dt;
            // She never goes below 35 above the sea, whatever the steering asks for.
            _pos.y = Mathf.Max(_pos.y, sea + 35f);
            _rig.root.SetPositionAndRotation(_pos,
                Quaternion.LookRotation(_dir, Vector3.up) * Quaternion.Euler(0f, 0f, -_bank));
            SwingSfx.LoopAt("jet_engine", 0.90f, _pos, 90f, 1f, 1f);
        }

        void Release(float sea, float fall)
        {
            // After a release suspicion drops to 0.25 and the run timer restarts, so another run
            // needs fresh sightings and 9 more seconds.
            Suspicion = 0.25f;
            _since = 0f;
            // The aim leads the boat by its horizontal velocity over the fall time plus one second
            // for the sinking.
            var lead = SwingSub.Velocity * (fall + 1f); lead.y = 0f;
            // Charges go off at the boat's depth, held between 3 and 45 below the sea.
            var keepFrom = Mathf.Clamp(SwingSub.Depth, 3f, 45f); // the depth the charges go off at
            var right = new Vector3(_dir.x, 0f, _dir.z).normalized;
            if (_chargeMat == null)
                _chargeMat = new Material(Shader.Find("Standard")) { name = "Depth charge", color = new Color(0.16f, 0.18f, 0.14f) };
            // Two charges, at side -1 and 1, land 9 units either side of the aim plus up to 3 of
            // random scatter.
            for (int side = -1; side <= 1; side += 2) {
                // A spread across her course, not a ring.
                var aim = _known + lead + right * (side * 9f) + new Vector3(Random.Range(-3f, 3f), 0f, Random.Range(-3f, 3f));
                var t = SwingPrimitives.Create(_under, "Depth charge", PrimitiveType.Capsule, _chargeMat);
                t.localScale = new Vector3(0.5f, 0.7f, 0.5f);
                t.SetPositionAndRotation(_pos - Vector3.up * 1.5f, Quaternion.LookRotation(_dir, Vector3.up) * Quaternion.Euler(90f, 0f, 0f));
                _charges.Add(new Charge {
                    t = t, pos = t.position,
                    vel = new Vector3((aim.x - _pos.x) / fall, 0f, (aim.z - _pos.z) / fall),
                    at = sea - keepFrom
                });
                SwingReplay.Adopt(t.gameObject);
            }
        }

        void StepCharges(float dt)
        {
            var sea = SwingJobCarrierSea.Sea;
            // The list is walked backwards because spent charges are removed during the loop.
            for (int i = _charges.Count - 1; i >= 0; i--) {
                var c = _charges[i];
                if (!c.wet) {
                    c.vel.y -= 9.81f * dt;
                    c.pos += c.vel * dt;
                    if (c.pos.y <= sea) {
                        c.wet = true;
                        c.pos.y = sea;
                        // In the water a charge sinks at a steady 7 a second, so a charge set for
                        // 45 deep takes about 6.4 seconds to go off.
                        c.vel = Vector3.down * 7f;
                        SwingBoats.Splash(c.pos, Vector3.up * 7f, 2.4f);
                    }
                } else c.pos += c.vel * dt;
                if (c.t != null) c.t.position = c.pos;
                if (!c.wet || c.pos.y > c.at) continue;
                if (c.t != null) { SwingReplay.Ghost(c.t.gameObject); Object.Destroy(c.t.gameObject); }
                _charges.RemoveAt(i);
                var where = new Vector3(c.pos.x, sea, c.pos.z);
                SwingAircraftFx.Boom(where, true);
                SwingBoats.Splash(where, Vector3.up * 14f, 5f);
                SwingSfx.Sea("jet_explosion", where, 1f, 70f);
                // The distance is three-dimensional, measured from the charge at its firing depth,
                // not from the surface point.
                var gap = (SwingSub.Position - c.pos).magnitude;
                // The blast shakes the boat well beyond the kill radius.
                if (gap < KillRadius * 4f)
                    SwingRumble.Pulse(Mathf.Clamp01(1f - gap / 70f), 0.5f, 0.35f, 0f, 0f);
                // Only a charge within 15 of the boat while the player is at the helm counts as a
                // hit.
                if (gap < KillRadius && SwingSub.AtHelm) OnHurt?.Invoke();
            }
        }

        // A hit close enough to her brings her down.
        public bool TakeHit(Vector3 at)
        {
            // A hit further than 30 from her, or while she is already falling or gone, does
            // nothing and returns false.
            if (!Aloft || (at - _pos).sqrMagnitude > 30f * 30f) return false;
            SwingSub.Unsight(_rig.root);
            Set(Doing.Falling);
            Suspicion = 0f;
            SwingSfx.LoopAt("jet_engine", 0f, null, 14f, 1f, 3f);
            return true;
        }

        void Fall(float dt, float sea)
        {
            // Nose over and fall, rolling and smoking, until she hits the water.
            _dir = Vector3.RotateTowards(_dir, Vector3.down, 0.35f * dt, 0f).normalized;
            // Falling speed eases towards RunAlt's value, used here only as a number.
            _speed = Mathf.MoveTowards(_speed, RunAlt, 10f * dt);
            _bank += 170f * dt;
            _pos += _dir * _speed * dt + Vector3.down * 8f * dt;
            if (_rig != null)
                _rig.root.SetPositionAndRotation(_pos,
                    Quaternion.LookRotation(_dir, Mathf.Abs(_dir.y) > 0.98f ? Vector3.forward : Vector3.up)
                    * Quaternion.Euler(0f, 0f, _bank));
            if (Time.time >= _smokeAt) { _smokeAt = Time.time + 0.08f; SwingAircraftFx.Smoke(_pos); }
            if (_pos.y > sea + 1f) return;
            var where = new Vector3(_pos.x, sea, _pos.z);
            SwingAircraftFx.Boom(where, true);
            SwingBoats.Splash(where, Vector3.up * 12f, 6f);
            SwingSfx.Sea("jet_explosion", where, 1f, 70f);
            Drop();
            Set(Doing.Gone);
        }

        void Drop()
        {
            // A rig whose object is already destroyed is just forgotten.
            if (_rig == null || _rig.root == null) { _rig = null; return; }
            SwingSub.Unsight(_rig.root);
            SwingReplay.Ghost(_rig.root.gameObject);
            Object.Destroy(_rig.root.gameObject);
            _rig = null;
        }

        // The run's end. Everything of hers goes, charges included.
        public void Strike()
        {
            SwingSfx.LoopAt("jet_engine", 0f, null, 14f, 1f, 3f);
            // Charges still in flight are removed without going off.
            foreach (var c in _charges) if (c.t != null) Object.Destroy(c.t.gameObject);
            _charges.Clear();
            Drop();
            if (_chargeMat != null) Object.Destroy(_chargeMat);
            Set(Doing.Gone);
        }

        sealed class Charge
        {
            public Transform t;
            public Vector3 pos;
            public Vector3 vel;
            public float at;
            public bool wet;
        }

        enum Doing { Orbiting, Running, Climbing, Falling, Gone }
    }
}
