// SwingApexGiant.AirThrows.cs -- the giant bodies' air throws, car hits, megalodon ragdoll
// and the giant ape's per-frame moves.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingApexGiant : MonoBehaviour
    {
    // ==================================================================
    // LIVE: AIR PHYSICS (owns the thrown bodies' feel)
    // ==================================================================

        // Hands the form's body to its gore ragdoll and lets the throw carry it.
        private bool AirBegin(string why, Vector3 dv, Vector3 spin, float knock)
        {
            SwingRagdollBrain.ActiveSpec spec;
            // Refuses the throw, with no state changed, unless there is a form whose name is
            // listed in AirForms and has a spec in AirSpecs.
            if (_form == null || !AirForms.Contains(_form.name) || !AirSpecs.TryGetValue(_form.name, out spec)) return false;
            // Without a gore body there is nothing to hand the form to, so the refusal is logged
            // and nothing is set up.
            SwingGoreBody gore = AirGore();
            if (gore == null)
            {
                Say("no body to throw for the " + _form.name);
                return false;
            }
            // For the shark, the current pose is snapshotted into the fields MegaNodes reads, so
            // the ragdoll's nodes are laid out from where the shark is drawn right now.
            if (_body is SharkBody) MegaAnimNow();

            // Height is floored at 0.5 so that the stand height and the time scale sqrt(height /
            // gravity) used later never collapse to zero.
            float height = Mathf.Max(0.5f, _body.Height);
            Vector3 vel = _rb.linearVelocity + dv;
            // The launch velocity is capped at 4·sqrt(g·L) + 60, with g and L each floored at 1.
            // For g = 9.81 and L = 10 that is 4·9.90 + 60 ≈ 99.6 m/s. AirRagAfter uses the same
            // cap for its per-frame jump test and its velocity filter.
            vel = Vector3.ClampMagnitude(vel, 4f * Mathf.Sqrt(Mathf.Max(1f, _motor.gravity) * Mathf.Max(1f, _body.Length)) + 60f);
            Vector3 fromV = _body.Middle - _rb.position;
            float vExcess = fromV.y;
            fromV.y = 0f;
            // A drawing that lags the rigidbody is not thrown. The horizontal gap must stay within
            // 0.75·L + 1 (7 m for L = 8), and the vertical gap within RoomHeadroom·height + 1.
            if (fromV.magnitude > 0.75f * Mathf.Max(1f, _body.Length) + 1f
                || Mathf.Abs(vExcess) > RoomHeadroom * height + 1f)
            {
                Say("its drawing is " + fromV.magnitude.ToString("0.0") + " m off him (not caught up): not thrown (" + why + ")");
                return false;
            }
            // Nothing about the throw has been stored yet, so failing here leaves the giant
            // exactly as he was.
            if (!gore.BeginActive(spec, height, Mathf.Max(1f, _motor.gravity), vel, spin, knock))
            {
                Say("its body couldn't be thrown (" + why + ")");
                return false;
            }
            // The stand height is _arStand when that is positive, otherwise 0.55·height.
            // AirRagAfter repeats the same rule.
            gore.ActiveStand(_arStand > 0f ? _arStand : 0.55f * height);
            // The body's own Takes delegate is kept so that AirEnd can put it back when the throw
            // ends.
            _arTakes = gore.Takes;
            // while thrown, the body takes no blows
            gore.Takes = () => false;
            _ar = gore;
            _arBody = _body;
            _arWhy = why;
            _arStart = Time.time;
            // -9 sits below any landing stamp the brain is expected to report, so the first
            // landing after this throw counts as new in AirRagAfter.
            _arLandSeen = -9f;
            _arGlide = false;

            // the lead: the ragdoll's weighted centre relative to him
            Vector3 centre = _body.Middle;
            SwingRigRagdoll ragdoll = gore.Ragdoll;
            if (ragdoll != null && ragdoll.N != null && ragdoll.N.Length != 0)
            {
                Vector3 sum = Vector3.zero;
                float weight = 0f;
                for (int n = 0; n < ragdoll.N.Length; n++)
                {
                    // Each node weighs 1 / w, with w floored at 0.0001 so a zero cannot divide.
                    // Nodes with w = 0.5 and w = 1 weigh 2 and 1, which puts the centre two thirds
                    // of the way toward the first node.
                    float w = 1f / Mathf.Max(0.0001f, ragdoll.N[n].w);
                    sum += ragdoll.N[n].pos * w;
                    weight += w;
                }
                // Dividing by U is the same conversion AirRagAfter applies to brain.ACom, so the
                // centre is compared in the rigidbody's space.
                if (weight > 0f) centre = sum / weight / U;
            }
            Vector3 offset = centre - _rb.position;
            Vector3 flatOffset = new Vector3(offset.x, 0f, offset.z);
            // A horizontal lead wider than half the body length is treated as unreliable and
            // dropped to zero. The vertical lead is kept between 0 and 2·height.
            if (flatOffset.magnitude > 0.5f * Mathf.Max(1f, _body.Length)) flatOffset = Vector3.zero;
            // _arLead0 is where he starts relative to the ragdoll's centre. AirRagAfter blends it
            // toward a point straight below the centre by the stand height.
            _arLead0 = new Vector3(flatOffset.x, Mathf.Clamp(offset.y, 0f, 2f * height), flatOffset.z);
            _arCapAt = _rb.position;
            _arCapV = vel;
            // With the capture cleared, the first AirRagAfter frame seeds the ground spring and
            // skips the jump test and the velocity smoothing.
            _arCapHave = false;
            _arAirborne = false;
            Let();

            // The shake grows with knock, from 0.25 at no knock to 0.75 at a knock of 1.
            if (_combat != null) _combat.RaiseShake(0.25f + 0.5f * knock);
            // The logged T = sqrt(height / g) is the same time scale AirRagAfter uses to ramp him
            // from the lead to the stand point.
            Say(_form.name.ToLowerInvariant() + " out of his control: " + why + " · its body powered (L " + height.ToString("0.0") + " m, T "
                + Mathf.Sqrt(height / Mathf.Max(1f, _motor.gravity)).ToString("0.00") + " s, knock " + knock.ToString("0.00") + ")");
            return true;
        }

        // THE BEAT that ends it. Idempotent.
        private void AirEnd(string why)
        {
            // The thrown body is read before the fields are cleared, because the face reset below
            // must check it against the current form.
            Body gb = _arBody;
            _arEndAt = Time.time;
            // _arEndAir records whether the ragdoll was still in its air phase at the moment
            // control came back.
            _arEndAir = _ar != null && _ar.Ragdoll != null && _ar.Ragdoll.Brain.APhase == SwingRagdollBrain.ActivePhase.Air;
            // On a second call _ar is already null, so the delegate is not restored twice.
            if (_ar != null) _ar.Takes = _arTakes;            // the throw ends: the body takes blows again
            _arTakes = null;
            _ar = null;
            _arBody = null;
            _arAirborne = false;
            // Every frame of the throw wrote his position directly, so the motor's remembered safe
            // position is dropped again here.
            if (_motor != null) _motor.ForgetSafePosition();
            // only while the throw still owns the form
            if (gb != null && gb == _body)
            {
                // Face(float.NaN) is applied only to cat, elephant and snake bodies, and only when
                // the throw still owned the current form.
                if (gb is CatBody || gb is ElephantBody || gb is SnakeBody) gb.Face(float.NaN);
            }
            // _arStart and _arWhy are never cleared, so the log always reports the most recent
            // throw.
            Say((_form != null ? _form.name.ToLowerInvariant() : "its body") + " back in his control: " + why + " (" + (Time.time - _arStart).ToString("0.00") + " s after " + _arWhy + ")");
        }

        // After the ragdoll steps: he follows the thrown body's centre, held above
        // a sprung ground height, with his velocity eased toward the captured motion.
        internal void AirRagAfter()
        {
            // During a replay, or when no throw is live, the giant is left alone.
            if (_ar == null || !_ar.Active || _rb == null || _motor == null || SwingReplay.Replaying) return;
            SwingRagdollBrain brain = _ar.ActiveBrain;
            if (brain == null) return;

            // Landings are detected by comparing timestamps. Each new brain.ALandedAt triggers
            // AirLanded exactly once.
            if (brain.ALandedAt > _arLandSeen)
            {
                _arLandSeen = brain.ALandedAt;
                AirLanded(brain.ALanding);
            }

            Vector3 drawing = brain.ACom / U;
            float height = Mathf.Max(0.5f, _body != null ? _body.Height : 1f);
            // The fallbacks (height 1, length 4) apply only when no body is set.
            float length = Mathf.Max(1f, _body != null ? _body.Length : 4f);
            float stand = _arStand > 0f ? _arStand : 0.55f * height;
            float t = Mathf.Sqrt(height / Mathf.Max(1f, _motor.gravity));
            // The ramp is a smoothstep over RoomHeadroom·T seconds, never shorter than 0.1 s.
            // Halfway through that time it reads 0.5, and at the end it reads 1.
            float ramp = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Time.time - _arStart) / Mathf.Max(0.1f, RoomHeadroom * t)));

            // At ramp 0 he keeps the offset he had at launch. At ramp 1 he sits directly under the
            // ragdoll's centre, at the stand height below it.
            Vector3 stageAt = Vector3.Lerp(_arLead0, new Vector3(0f, stand, 0f), ramp);
            float ground = SwingCityBoxes.GroundHeightAt(drawing.x * U, drawing.z * U, (drawing.y + 0.5f) * U) / U;
            // A NaN ground or centre skips the whole frame, leaving his position, velocity and
            // capture untouched.
            if (float.IsNaN(ground) || float.IsNaN(drawing.x) || float.IsNaN(drawing.y) || float.IsNaN(drawing.z)) return;

            // the ground under him follows on a spring, never by a jump
            float dt = Time.deltaTime;
            if (!_arCapHave || float.IsNaN(_arGy))
            {
                // On the first frame, or after a NaN, the spring starts at the probed ground with
                // zero velocity, so nothing jumps.
                _arGy = ground;
                _arGyV = 0f;
            }
            else if (dt > 0f)
            {
                // Stiffness 225 and damping 30 give ω = 15 and a damping ratio of 30 / (2·15) = 1.
                // The spring is critically damped, so it settles onto a new ground height without
                // overshoot.
                float accel = -225f * (_arGy - ground) - 30f * _arGyV;
                _arGyV += accel * dt;
                _arGy += _arGyV * dt;
            }
            // He is never placed below the sprung ground height, even when the ragdoll's centre
            // dips lower.
            Vector3 at = new Vector3(drawing.x - stageAt.x, Mathf.Max(_arGy, drawing.y - stageAt.y), drawing.z - stageAt.z);

            if (_arCapHave && dt > 1e-05f)
            {
                float jump = (at - _arCapAt).magnitude;
                // The allowed move per frame is cap·dt + 0.5·L. With a cap of 99.6, dt = 1/60 and
                // L = 10 that is 1.66 + 5 ≈ 6.7 m. Anything larger ends the throw without moving
                // him this frame.
                if (jump > (4f * Mathf.Sqrt(Mathf.Max(1f, _motor.gravity) * length) + 60f) * dt + 0.5f * length)
                {
                    _ar.EndActive(false);
                    AirEnd("its thrown body flew apart (" + jump.ToString("0") + " m in a frame): he stays where he was");
                    return;
                }
            }
            if (_arCapHave && dt > 1e-05f)
            {
                // The implied velocity is ignored when it exceeds the launch cap, so teleport-like
                // frames cannot enter the captured motion.
                Vector3 v = (at - _arCapAt) / dt;
                if (v.magnitude < 4f * Mathf.Sqrt(Mathf.Max(1f, _motor.gravity) * length) + 60f)
                {
                    // This is exponential smoothing with a 0.05 s time constant. At dt = 1/60 each
                    // frame moves 1 − e^(−1/3) ≈ 28% of the way toward the new velocity.
                    _arCapV = Vector3.Lerp(_arCapV, v, 1f - Mathf.Exp(-dt / 0.05f));
                }
            }
            _arCapAt = at;
            _arCapHave = true;
            _rb.position = at;
            // The rigidbody and the motor's transform are both written, so they agree on where he
            // is.
            _motor.transform.position = at;
            if (!_rb.isKinematic) _rb.linearVelocity = _arCapV;
            // A safe position remembered mid-throw would point into the air, so it is forgotten
            // every frame.
            _motor.ForgetSafePosition();
        }

        /// <summary>
        /// Between AirRagAfter calls, each physics step reasserts the captured velocity so the
        /// rigidbody does not drift from the ragdoll's motion.
        /// </summary>
        internal void AirRagFixed()
        {
            if (_ar == null || !_ar.Active || _rb == null || _rb.isKinematic || SwingReplay.Replaying) return;
            if (_arCapHave) _rb.linearVelocity = _arCapV;
        }

        // The thrown body came down hard enough to be felt.
        private void AirLanded(float hard)
        {
            // Landings softer than SwallowFor are not felt at all.
            if (_body == null || hard < SwallowFor) return;
            SwingRagdollBrain brain = _ar != null ? _ar.ActiveBrain : null;
            Vector3 at = brain != null ? brain.ACom / U : _body.Middle;
            // The effects are placed on the probed ground under the ragdoll's centre, or under the
            // body's middle when no brain is available.
            at.y = SwingCityBoxes.GroundHeightAt(at.x * U, at.z * U, (at.y + 0.5f) * U) / U;
            // k is how far the impact reaches past SwallowFor, scaled by 2.2 and clamped to 0..1.
            // An impact of SwallowFor + 1.1 gives k = 0.5.
            float k = Mathf.Clamp01((hard - SwallowFor) / 2.2f);
            Shake(0.35f + ApeSpinFor * k);
            SwingSfx.Scene("land_heavy", at, 1f + 0.6f * k, 30f + 20f * k);
            // Above k = 0.25 a concrete impact sound is added on top of the landing thud.
            if (k > 0.25f) SwingSfx.Scene("impact_concrete", at, 1f + AimHold * k, ApeAimPlant);
            if (!Application.isBatchMode) SwingRumble.Pulse(0.3f + GrabHunt * k, 0.2f + 0.5f * k, 0.2f + 0.25f * k, 0f, 0f);
            // Above k = 0.12 the landing also hits things around it, and the flag passed with k >
            // 0.5 marks the hardest landings.
            if (k > 0.12f)
            {
                Hit(at, Vector3.zero, 0.5f * _body.Length, -1f, 110f + 170f * k, 35f + 45f * k, 50f + 130f * k, k > 0.5f, "his landing", true);
            }
            // The log prints hard in units of √gL.
            Say(_form != null ? _form.name.ToLowerInvariant() + " came down: " + hard.ToString("0.00") + " √gL" : "came down");
        }

        // Traffic driving into the thrown body knocks it along.
        private void CarsIntoIt(float dt)
        {
            SwingTraffic traffic = SwingTraffic.Instance;
            // A one-second cooldown after any car hit stops the same collision from pushing the
            // body every frame.
            if (traffic == null || dt <= 0f || _body == null || Time.time - _arCarHitAt < 1f) return;
            Vector3 middle = _body.Middle;
            Vector3 fwd = _body.Forward;
            float length = Mathf.Max(1f, _body.Length);
            // The body is modelled as a capsule running from tail to nose, AimHold·length either
            // side of the middle, with radius 0.35·max(SpinCatch, height).
            float radius = 0.35f * Mathf.Max(SpinCatch, _body.Height);
            Vector3 tail = middle - fwd * (AimHold * length);
            Vector3 nose = middle + fwd * (AimHold * length);
            IReadOnlyList<SwingTraffic.Car> cars = traffic.Cars;
            for (int i = 0; i < cars.Count; i++)
            {
                SwingTraffic.Car car = cars[i];
                // Inactive cars, and entries that have a jet or a boat, are skipped.
                if (car == null || car.root == null || !car.root.gameObject.activeInHierarchy || car.jet != null || car.boat != null) continue;
                Vector3 pos = car.root.position;
                // Cars farther than length + 12 m have their stored position forgotten, so a car
                // that comes back is sampled afresh.
                if ((pos - middle).sqrMagnitude > (length + 12f) * (length + 12f))
                {
                    _arCarAt.Remove(car.root);
                    continue;
                }
                Vector3 was;
                bool seen = _arCarAt.TryGetValue(car.root, out was);
                _arCarAt[car.root] = pos;
                // A car's velocity comes from the difference between two calls, so on its first
                // sighting the position is only recorded.
                if (!seen) continue;
                Vector3 carV = (pos - was) / dt;
                float speed = new Vector2(carV.x, carV.z).magnitude;
                // Only horizontal speeds between 6 and 90 m/s count as a drive-in.
                if (speed < 6f || speed > 90f) continue;
                Vector3 axis = nose - tail;
                // The car is projected onto the capsule axis and the parameter is clamped to 0..1,
                // so the distance is measured to the nearest point of the segment.
                float u = Mathf.Clamp01(Vector3.Dot(pos - tail, axis) / Mathf.Max(0.0001f, axis.sqrMagnitude));
                Vector3 off = pos - (tail + axis * u);
                off.y = 0f;
                float carR = car.truck != null ? ApeFlipFor : 1f;
                // A truck's radius is ApeFlipFor and any other car's is 1, with a 0.6 m margin.
                // The car must also be within max(3, height) vertically.
                if (off.magnitude > radius + carR + 0.6f || Mathf.Abs(pos.y - middle.y) > Mathf.Max(3f, _body.Height)) continue;
                Vector3 rel = new Vector3(carV.x, 0f, carV.z) - new Vector3(_rb.linearVelocity.x, 0f, _rb.linearVelocity.z);
                // -off points from the car toward the axis. Only a relative velocity heading that
                // way is a car closing in; one moving away does not push.
                if (Vector3.Dot(rel, -off) <= 0f) continue;
                float carKg = car.truck != null ? 9000f : 1500f;
                float kg = AirKg();
                // The share of velocity passed on is carKg / (carKg + kg). A 1500 kg car against a
                // 1500 kg body passes half, times ApeFlipFor.
                Vector3 push = rel * (ApeFlipFor * carKg / (carKg + kg));
                // The push gets an upward part equal to a quarter of its horizontal size.
                push.y = 0.25f * push.magnitude;
                _arCarHitAt = Time.time;
                Say("a " + (car.truck != null ? "truck" : "car") + " into it at " + speed.ToString("0") + " m/s: " + push.magnitude.ToString("0.0") + " m/s into its " + kg.ToString("0") + " kg");
                _rb.linearVelocity += push;
                AirKnock(push, car.truck != null ? "hit by a truck" : "hit by a car", true);
                // At most one car pushes per call. Returning here also skips the cache trim below.
                return;
            }
            // The position cache is cleared whenever it grows past 200 entries.
            if (_arCarAt.Count > 200) _arCarAt.Clear();
        }

    // ================================================================== MEGALODON RAGDOLL ==

        private SwingGoreBody MegaGore()
        {
            // The cached ragdoll is reused only while it belongs to the current body and has not
            // gone. Otherwise it is disposed and rebuilt.
            if (_mgGore != null && _mgGoreOf == _body && !_mgGore.Gone) return _mgGore;
            if (_mgGore != null)
            {
                _mgGore.Dispose();
                _mgGore = null;
            }
            float length = 7.15f * MegaScale;
            // Length scales linearly with MegaScale and mass with its cube. At MegaScale 2 that
            // gives 14.3 m and 8800 kg.
            float kg = 1100f * MegaScale * MegaScale * MegaScale;
            SwingGoreBody gore = new SwingGoreBody(SwingBodyPlan.Shark("his megalodon", length, kg), _root, "his megalodon", -1f)
            {
                corpseStays = true,
                cheap = false
            };
            // The shark ragdoll never takes blows.
            gore.Takes = () => false;
            // The nodes are read from the pose that MegaAnimNow snapshots.
            gore.ReadNodes = MegaNodes;
            // The ground probe starts one unit above the queried point.
            gore.GroundAt = q => SwingCityBoxes.GroundHeightAt(q.x * U, q.z * U, (q.y + 1f) * U) / U;
            gore.WaterAt = q =>
            {
                float surface;
                bool deep;
                // The returned x is the water surface where SwingSwim finds water and SwingOcean
                // does not report land. Otherwise both components are NaN.
                return SwingSwim.SurfaceAt(q, out surface, out deep) && !SwingOcean.IsLand(q.x * U, q.z * U)
                    ? new Vector2(surface, float.NaN)
                    : new Vector2(float.NaN, float.NaN);
            };
            _mgGore = gore;
            _mgGoreOf = _body;
            return gore;
        }

        private void MegaAnimNow()
        {
            // This snapshot is what MegaNodes lays the ragdoll out from. It is taken both at throw
            // start and each AirRagMega frame.
            _mgAnimPos = _mPos;
            _mgAnimRot = _mRot;
        }

        private void MegaNodes(Vector3[] n)
        {
            float length = 7.15f * MegaScale;
            // Only as many nodes are written as both arrays hold. Each is a joint offset scaled by
            // the shark length, rotated and placed at the snapshot pose.
            for (int i = 0; i < n.Length && i < MegaJointAt.Length; i++)
            {
                n[i] = _mgAnimPos + _mgAnimRot * (MegaJointAt[i] * length);
            }
        }

        // The shark's pose follows its ragdoll nodes while the throw draws it.
        internal void AirRagMega()
        {
            // The snapshot comes first, so MegaNodes has the current pose even on frames that
            // return early below.
            MegaAnimNow();
            if (_mgGore == null || _mgGoreOf != _body || !_mgGore.Active) return;
            Vector3[] nodes = _mgGore.Nodes;
            // The pose needs at least 9 nodes. With fewer, or with a degenerate spine, the shark
            // keeps its drawn pose.
            if (nodes == null || nodes.Length < 9) return;
            Vector3 spine = nodes[1] - nodes[3];
            Vector3 across = nodes[7] - nodes[6];
            if (spine.sqrMagnitude < 1e-06f) return;
            // Up is spine × across, where across runs from node 6 to node 7. World up is the
            // fallback when the two are parallel.
            Vector3 up = Vector3.Cross(spine, across);
            if (up.sqrMagnitude < 1e-06f) up = Vector3.up;
            Quaternion rot = Quaternion.LookRotation(spine.normalized, up.normalized);
            float length = 7.15f * MegaScale;
            // The root is placed so that joint 0, at its scaled offset under the new rotation,
            // lands on nodes[0].
            Vector3 pos = nodes[0] - rot * (MegaJointAt[0] * length);
            // k comes from how strongly the ragdoll is drawn, and blends position, rotation and
            // bend toward the ragdoll together.
            float k = Smooth(_mgGore.ActiveDrawn);
            _mPos = Vector3.Lerp(_mPos, pos, k);
            _mRot = Quaternion.Slerp(_mRot, rot, k);
            Vector3 tail = nodes[4] - nodes[3];
            float bend = Vector3.SignedAngle(spine, tail, up.normalized) * Mathf.Deg2Rad;
            // The tail's signed angle from the spine, about up, is converted to radians, scaled by
            // JumpCoilRun and clamped to [-0.07, GrabClose].
            _dBend = Mathf.Lerp(_dBend, Mathf.Clamp(bend * JumpCoilRun, -0.07f, GrabClose), k);
        }

        private void EnsureAirHooks()
        {
            // Once the hooks exist this returns at once. The -= before the += keeps
            // AirStumbledStatic subscribed to Stumbled only once.
            if (_arHooks != null) return;
            Stumbled -= AirStumbledStatic;
            Stumbled += AirStumbledStatic;
            _arHooks = gameObject.GetComponent<SwingApexGiantAirRagHooks>();
            // An existing hooks component on the object is reused, and one is added only when none
            // is present.
            if (_arHooks == null) _arHooks = gameObject.AddComponent<SwingApexGiantAirRagHooks>();
            _arHooks.giant = this;
        }

    // ==================================================================
    // 3. APE / GORILLA
    // ==================================================================

        private SwingApexGiant.ApeBody Ape
        {
            get
            {
                return _body as SwingApexGiant.ApeBody;
            }
        }


        private float ApeS
        {
            get
            {
                // The ape scale is clamped to 4..30, and every size, mass and time below derives
                // from it.
                return Mathf.Clamp(ApeScale, 4f, 30f);
            }
        }


        private float ApeKg
        {
            get
            {
                SwingPrimateBody.Anatomy y = SwingPrimateBody.Of(SwingPrimateBody.Kind.Gorilla);
                // Mass grows with the cube of the scale, so ApeS = 10 weighs 1000 gorilla masses.
                return y.kg * ApeS * ApeS * ApeS;
            }
        }


        private float ApeStandOff
        {
            get
            {
                SwingPrimateBody.Anatomy y = SwingPrimateBody.Of(SwingPrimateBody.Kind.Gorilla);
                return y.trunkR * ApeS * ApeLineMost;
            }
        }


        private float ApeT
        {
            get
            {
                // ApeT is 1 s at ApeS = 9 and about 1.33 s at ApeS = 16, and sets the pace of
                // swings and smashes.
                return Mathf.Sqrt(ApeS / 9f);
            }
        }


        private int EnvMask
        {
            get
            {
                if (!(_motor != null))
                {
                    // Without a motor the mask is -5, the same value as Unity's
                    // Physics.DefaultRaycastLayers: every layer but layer 2.
                    return -5;
                }
                return (int)_motor.environmentMask;
            }
        }


        private static Vector3 FlatV(Vector3 v)
        {
            v.y = 0f;
            return v;
        }


        private bool ApeMovesNow(float now)
        {
            SwingApexGiant.ApeBody ape;
            if ((ape = Ape) == null || ape.Primate == null)
            {
                // Everything below needs a primate body to drive.
                return true;                            // no body = stay on the finger path
            }
            float s = ApeS, dt = Time.deltaTime;
            Vector3 fwd = _body.Forward;
            Vector3 side = Vector3.Cross(Vector3.up, fwd).normalized;
            Vector3 middle = _body.Middle;
            // The rig root is the stance frame, and footfalls and landings take their ground
            // height from it.
            Vector3 shin = _rig.transform.position; // the stance frame (root)
            bool climbing = _motor.Climbing;
            bool grounded = _motor.Grounded;
            if (climbing)
            {
                // The last wall contact and its time are kept so that a jump just after leaving
                // the wall can kick off it.
                _apeLastWallN = _motor.ClimbNormal;
                _apeLastWallP = _motor.ClimbContactPoint;
                _apeWallSeen = now;
            }
            if (grounded) _apeGroundAt = now;

            // RESET, then let each verb drive. Anything not driven relaxes.
            _apF[0] = _apF[1] = null;
            _apO[0] = _apO[1] = 0f;
            _apRear = _apLean = _apCrouch = _apPitch = _apTwist = 0f;
            _apLook = null;

            // CARRYING ENDS THE MOMENT THERE IS NOTHING HELD -- whatever put it down.
            if (!Held) ape.Carrying = false;

            float hd = SwingPlayerDamage.HurtAt;
            if (hd > _apeHurtSeen + 0.0001f)
            {
                _apeHurtSeen = hd;
                // A new hurt stamp makes the ape flinch only if the hurt is under 0.25 s old.
                if (now - hd < 0.25f) ape.Flinch();
            }

            // BITE: two taps inside the window.
            if (_input.GiantBitePressed)
            {
                // The second tap within 0.3 s smashes, as long as nothing is held and the grab is
                // not of kind 1. The first tap starts a grab and opens the window.
                if (_apeBWait && now - _apeBAt <= 0.3f)
                {
                    _apeBWait = false;
                    if (!Held && _apeGrabKind != 1) { ApeCut(); ApeSmash(grounded || climbing); }
                }
                else
                {
                    _apeBWait = true;
                    _apeBAt = now;
                    ApeGrab(now);
                }
            }
            if (_apeBWait && now - _apeBAt > 0.3f) _apeBWait = false;   // a lone bite times out

            if (_input.GiantGrabPressed) ApeGrab(now);
            // SWING THE HANDS. A swing asked while one is in flight waits in the queue.
            if (_input.GiantSwipePressed && _apeSmashT < 0f && _apeGrabKind < 0
                && !climbing && _apeH[0].state != 1 && _apeH[1].state != 1)
            {
                // While hanging, a swing needs a free hand. The swing then goes to the other hand
                // from the one returned (0 gives 1).
                int felt = ApeFreeHand();
                if (!_apeHanging || felt >= 0)
                {
                    // On the ground the combo continues only if the last hit landed within
                    // 0.9·ApeT. A swing already in flight queues one swing, then a second.
                    if (_apeKind < 0) ApeSwing(_apeHanging ? (felt == 0 ? 1 : 0)
                        : (now - _apeLastHit < 0.9f * ApeT ? _apeCombo : 0));
                    else if (_apeQueued) _apeQueue2 = true; else _apeQueued = true;
                }
            }
            // The order matters: holds are released first, so triggers, hands, fists, smash and
            // grab all work from the same frame's state.
            ApeHandsLetGoOf();
            ApeTriggers(now, grounded, climbing, fwd);
            ApeBeatAsked(now, grounded, climbing);
            ApeHands(now, dt, grounded);
            ApeFists(now, dt, fwd, side, middle, shin);
            ApeSmashStep(dt, fwd, side, middle, shin);
            ApeGrabStep(now, dt, fwd, side, middle);

            // ---------------------------------------------------------- CHARGE --
            ApeCharge(now, s, fwd, middle);

            // ----------------------------------------------------- FOOTFALLS --
            Vector3 flat = _motor.Velocity;
            flat.y = 0f;
            if (grounded && !climbing && flat.magnitude > BwFat)
            {
                _apeStride += flat.magnitude * dt;
                // A plant falls every 0.42·S metres of ground travel, 4.2 m at S = 10, alternating
                // left and right of the path.
                float period = 0.42f * s;
                if (_apeStride >= period)
                {
                    _apeStride -= period;
                    _apePlant ^= 1;
                    Vector3 at = middle + fwd * (HeaveUp * s) + side * ((_apePlant == 0 ? -1f : 1f) * 0.12f * s);
                    at.y = shin.y + 0.05f;
                    // A footfall counts as a hit while charging recently or above 9 m/s. A hit is
                    // heavier and also breaks things and shakes.
                    bool hit = now - _charging < ApeSpinFor || flat.magnitude > 9f;
                    SwingBodyImpacts.Landing(at, ApeKg * (hit ? HeaveUp : 0.08f), hit ? 7f : 3.5f, true);
                    SwingElephantFx.Dust(at, Vector3.up, hit ? 260f : 70f, 0.10f, false);
                    if (hit)
                    {
                        SwingBreakable.BreakInFront(at + Vector3.up, YawOf(fwd), 0.25f * s, RoomHeadroom);
                        Shake(0.25f);
                    }
                }
            }
            else _apeStride = 0f;

            // --------------------------------------- CRAWL on hands and feet -----
            ApeCrawl(true);

            // ------------------------------------------------ WALL KICK ------
            // Jump just after leaving a wall = the kick off it.
            if (_apeWasClimbing && !climbing && !grounded && !_apeHanging && now - _apeWallSeen < 0.1f)
            {
                if (_input.JumpHeld || _input.GiantJumpPressed)
                {
                    ape.Kick(_apeLastWallN);
                    SwingElephantFx.Dust(_apeLastWallP, _apeLastWallN, 260f, 0.1f, false);
                    SwingBreakable.BreakInFront(_apeLastWallP + _apeLastWallN * RoomHeadroom, YawOf(-_apeLastWallN), PlungePullG, 2f);
                }
            }
            // This must follow the kick check, which needs the previous frame's climbing state.
            _apeWasClimbing = climbing;

            // ------------------------------------------------ LUNGE / LEAP ------
            if (_input.GiantJumpPressed && climbing && !_apeHanging && ApeFaceJump)
            {
                // A lunge already under way queues the next one instead of starting another.
                if (_apeLungeAt >= 0f) _apeLungeNext = true;
                else _apeLungeAsk = true;
            }
            if (_input.GiantJumpPressed && _apeHanging && _rb != null)
            {
                ApeCut();
                SwingApexGiant.ApeHandState main = _apeMainHand;
                bool leapable = main != null && (main.kind == SwingApexGiant.ApeHoldKind.Forearm
                    || main.kind == SwingApexGiant.ApeHoldKind.Ledge || main.kind == SwingApexGiant.ApeHoldKind.Corner);
                // Leaping from a hang needs a forearm, ledge or corner hold and a successful wall
                // leap. Otherwise every hold is released.
                if (!leapable || !WallLeapFromHang()) ApeLetGoAll(true, true);
            }

            if (_motor.JumpSerial != _apeJumpSeen)
            {
                // int.MinValue marks the first sighting, which is never a hop. A hop needs ground
                // within 0.2 s and no hang.
                bool hop = _apeJumpSeen != int.MinValue && now - _apeGroundAt < 0.2f && !_apeHanging;
                _apeJumpSeen = _motor.JumpSerial;
                if (hop) { ApeCut(); ape.Squash(0.75f); }
            }

            // --------------------------------------------------- LANDING / PLUNGE --
            if (!grounded && !climbing && !_apeHanging)
            {
                _apeWasAir = true;
                // While in the air the fastest downward speed is kept, because the landing below
                // is measured from it.
                _apeFall = Mathf.Max(_apeFall, -_motor.Velocity.y);
            }
            else if (_apeWasAir)
            {
                _apeWasAir = false;
                float fell = _apeFall;
                _apeFall = 0f;
                if (grounded && fell > 4f)
                {
                    flat = FlatV(_motor.Velocity);
                    // A fast run-in landing is stamped only when no swing, smash or grab is
                    // active.
                    if (flat.magnitude > 4f && _apeKind < 0 && _apeSmashT < 0f && _apeGrabKind < 0) _apeLandedAt = now;
                }

                // ---- the landing made of measurements ----
                float gav = Mathf.Max(5f, _motor.gravity);
                // h is the drop height that would produce the fall speed, v²/2g. At 10 m/s with g
                // = 9.81, h ≈ 5.1 m.
                float h = fell * fell / (2f * gav);
                // ratio is the load in body weights when stopping over ApeStop of give. For S =
                // 10, ApeStop is 2 m, so h = 5.1 gives 3.55.
                float ratio = 1f + h / ApeStop;
                float peak = ApeKg * gav * ratio / ApeContact;
                // The land pose strength is 0.22 + 0.10·ratio, clamped; a ratio of 3.55 gives
                // 0.575.
                if (grounded && fell > 2f) ape.Land(Mathf.Clamp01(0.22f + 0.10f * ratio));
                // The heavy landing needs both more than 2.2 body weights and a pressure past
                // ApeCrackPa. spite runs from 0 there, for example 0.17 at a ratio of 3.55.
                if (grounded && ratio > 2.2f && peak > ApeCrackPa)
                {
                    float spite = Mathf.Clamp01((ratio - 2.2f) / 8f);
                    Say(string.Format("lands from {0:0.0} m: {1:0.0} its weight over {2:0.0} m of give, {3:0.0} MPa under it",
                        h, ratio, ApeStop, peak / 1e6f));
                    SwingBodyImpacts.Landing(shin, ApeKg, fell, true);
                    Contact(0f, 0f, 0.2f,
                        Both(Parts(SwingContact.Strikes.Feet), Parts(SwingContact.Strikes.Chest)),
                        120f + 220f * spite, MegaLine + MegaLine * spite, MegaLine + 140f * spite, true, "his landing");
                    // Six dust puffs are spaced 60° apart and four breaks 90° apart, all around
                    // the stance point.
                    for (int r = 0; r < 6; r++)
                        SwingElephantFx.Dust(shin + Quaternion.Euler(0f, r * 60f, 0f) * Vector3.forward * (0.3f * s),
                            Vector3.up, 300f + 400f * spite, 0.1f, false);
                    for (int r = 0; r < 4; r++) SwingBreakable.BreakInFront(shin + Vector3.up, r * 90f, (AimHold + 0.3f * spite) * s, 2.0f);
                    Shake(0.6f + 0.9f * spite);
                    SwingSfx.Scene("land_heavy", shin, BwFat + 0.5f * spite, 34f);
                    if (_apeSmashAir) ApeSmashDown(shin, fwd, 1f + spite);
                }
                if (_apeSmashAir)
                {
                    _apeSmashAir = false;
                    // A smash started in the air finishes on the ground, holding for half of ApeT.
                    _apeSmashT = 0.5f * ApeT;
                    _apeSmashLanded = true;
                    ape.Squash(1f);
                }
            }

            // ---------------------------------------------- CLIMBING ----
            ApeClimbNow(now, grounded, climbing);

            // While hanging or topping out, this set's wheel slots lose their climb flag.
            if (_apeHanging || _apeTopAt >= 0f)
            {
                // Slots matching SetName lose their climb flag every frame the ape hangs or tops
                // out.
                if (SwingAbilityWheel.Instance != null)
                {
                    SwingAbilityWheel.Slot[] slots = SwingAbilityWheel.Instance.slots;
                    for (int n = 0; n < slots.Length; n++)
                    {
                        if (slots[n].name == SetName && slots[n].climb) slots[n].climb = false;
                    }
                }
            }

            // -------------------------------------------------- COMPOSE -------
            ApeCompose(ape);
            ApeRowNames(now, grounded, climbing, fwd);
            return true;
        }


        private static float YawOf(Vector3 f)
        {
            // Yaw is in degrees: 0 faces +z and 90 faces +x.
            return Mathf.Atan2(f.x, f.z) * 57.29578f;
        }


        // ---------------------------------------------------------------------------
        // LANDING METRICS
        // ---------------------------------------------------------------------------
        private float ApeStop
        {
            // ApeStop is the stopping distance, 2 m at S = 10.
            get { return 0.2f * ApeS; }
        }


        private float ApeContact
        {
            // The contact area scales with the square of the size, 1.24 at S = 10. Weight over
            // this area gives the pressure logged in MPa.
            get { return 0.0124f * ApeS * ApeS; }
        }


        // ================================================ EASES ================

        private static float EaseOut(float t) { t = Mathf.Clamp01(t); float k = 1f - t; return 1f - k * k * k; }
        /// <summary>
        /// EaseOut gives 1 − (1 − t)³, so 0.875 at t = 0.5. EaseIn gives t², so 0.25 at t = 0.5.
        /// </summary>
        private static float EaseIn(float t) { t = Mathf.Clamp01(t); return t * t; }
        // ---------------------------------------------------------------------------
        // COMPOSE
        // ---------------------------------------------------------------------------
        private void ApeCompose(SwingApexGiant.ApeBody ab)
        {
            Vector3? armL = null, armR = null;
            float ol = 0f, orr = 0f;
            for (int i = 0; i < 2; i++)
            {
                SwingApexGiant.ApeHandState h = _apeH[i];
                Vector3? at = null;
                float o = _apO[i];
                // State 2 leaves the hand free and closed. State 1 keeps the hand at its hold with
                // its own openness. Any other state chases the finger target a verb set this
                // frame.
                if (h.state == 2) { at = null; o = 0f; }
                else if (h.state == 1) { at = h.handAt; o = h.open; }   // it holds itself steady
                else at = _apF[i];                                      // chase the finger bone
                // The hold normal is passed only for forearm, ledge and corner holds that were
                // found. Every other case gets zero.
                ab.Primate.reachN[i] = h.state == 1 && h.found && (h.kind == SwingApexGiant.ApeHoldKind.Forearm || h.kind == SwingApexGiant.ApeHoldKind.Ledge || h.kind == SwingApexGiant.ApeHoldKind.Corner) ? h.n : Vector3.zero;
                if (h.state == 1 && h.found)
                {
                    ApeGripFrame(h);
                    SwingPrimate p = ab.Primate;
                    p.reachAt[i] = h.gAt;
                    p.reachSurf[i] = h.gN1;
                    p.reachOver[i] = h.gN2;
                    p.reachTip[i] = h.gTip;
                    p.gripAvoid[i] = h.gAvoid;
                    p.gripAvoidAt[i] = h.gAvoidAt;
                    // The catch eta depends on whether the motor is grounded.
                    p.reachEta[i] = ApeCatchEta(h, _motor != null && _motor.Grounded);
                }
                else ab.Primate.reachAt[i] = null;
                // a free hand in the air stays half open
                if (h.state == 0 && !at.HasValue && _motor != null && !_motor.Grounded) o = 0.6f;
                if (i == 0) { armL = at; ol = o; } else { armR = at; orr = o; }
            }
            ab.Fists(armL, armR);
            ab.Open(ol, orr);
            ab.Rear(_apRear);
            ab.Lean(_apLean);
            ab.Crouch(_apCrouch);
            ab.Pitch(_apPitch);
            ab.Twist(_apTwist);
            ab.Look(_apLook);
        }


        private void ApeCut()
        {
            _apeKind = -1;
            _apeQueued = false;
            // Grabs of kind 0 and 2 are cut, but kind 1 survives.
            if (_apeGrabKind == 0 || _apeGrabKind == 2) _apeGrabKind = -1;
            // An airborne smash survives the cut, so it can still land through the smash code in
            // ApeMovesNow.
            if (!_apeSmashAir) _apeSmashT = -1f;
            _apeCoiling = false;
            ApeBlowCut();
        }
    }
}
