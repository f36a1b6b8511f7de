using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoryDam : MonoBehaviour
    {
        bool ArmsRunning { get { return _oaStep > 0; } }
        public static bool ArmsLesson { get { return _it != null && _it.ArmsRunning; } }

        void PreStageCorridors(Vector3 me)
        {
            try
            {
                // Staging is tried only once the truck is staged and _otDoor8 is set; when
                // StageCorridors fails to stage, the trickle waits for a later call.
                if (!_ocStaged)
                {
                    if (!_otStaged || !_otDoor8)
                    {
                        return;
                    }
                    StageCorridors(true);
                    if (!_ocStaged)
                    {
                        return;
                    }
                }
                CorrTrickle();
            }
            catch (Exception ex) { Oops("the corridors' staging from the hall", ex); }
        }

        static bool RoomBehind(Transform root, float tail, out float ground)
        {
            // ground is first set to the root's height so the out value holds something even when
            // the ground probe fails.
            ground = root.position.y;
            // The ground a little way out behind its tail
            if (!GroundAt(root.TransformPoint(new Vector3(0f, 1.2f, tail - OgNameLen)), out ground))
            {
                return false;
            }
            // and a strip behind the tail that holds nothing but the truck
            // itself and him.
            Vector3 gw = root.TransformPoint(new Vector3(0f, 0f, tail - 3.3f));
            gw.y = ground + 1.15f;
            // ~4 takes every layer except layer 2, and triggers are ignored; any collider outside
            // the truck's own hierarchy and the player's body makes the strip count as blocked.
            foreach (Collider hit in Physics.OverlapBox(gw,
                new Vector3(1.0f, 0.75f, PlankIn), Quaternion.Euler(0f, root.eulerAngles.y, 0f), ~4, QueryTriggerInteraction.Ignore))
            {
                if (hit != null && !hit.transform.IsChildOf(root) && hit.GetComponentInParent<SwingPlayerMotor>() == null)
                {
                    return false;
                }
            }
            return true;
        }

        // The ramp itself: a pivot at the truck's rear lip and a slide under
        // it carrying the plate, its yellow edges and the treads. The plate
        // collides only once the ramp has come down.
        void BuildTruckRamp(Transform root, float ground)
        {
            LoadingMaterials();
            float tail = -3.4023666f;
            Vector3 pivot = root.TransformPoint(new Vector3(0f, 1.1242603f, tail - 0.08f));
            float lift = Mathf.Max(0.2f, pivot.y - ground);
            // The ramp tilts down by the height of the lip above the ground.
            _truckRampAngle = Mathf.Asin(Mathf.Clamp(lift / TruckRampLen, 0.05f, 0.85f)) * Mathf.Rad2Deg;
            _truckRamp = new GameObject("Truck ramp (dam)~nomerge").transform;
            _truckRamp.SetParent(Set, false);
            _truckRamp.SetPositionAndRotation(pivot,
                Quaternion.LookRotation(-Flatten(root.forward).normalized, Vector3.up));
            _truckRampSlide = new GameObject("Ramp slide").transform;
            _truckRampSlide.SetParent(_truckRamp, false);
            float len = TruckRampLen;
            const float wide = PlankW;
            Transform plate = SwingPrimitives.Create(_truckRampSlide, "Ramp plate", PrimitiveType.Cube, _rampSteel);
            plate.localPosition = new Vector3(0f, -0.03f, len * 0.5f);
            plate.localScale = new Vector3(wide, 0.06f, len);
            _truckRampCol = plate.gameObject.AddComponent<BoxCollider>();
            // The plate stays off until the ramp lands, so it cannot knock the truck or him while
            // sliding and tilting.
            _truckRampCol.enabled = false;
            foreach (float edge in new[] { -1f, 1f })
            {
                Transform rail = SwingPrimitives.Create(_truckRampSlide, "Ramp edge", PrimitiveType.Cube, _rampYellow);
                rail.localPosition = new Vector3(edge * (wide * 0.5f - 0.05f), 0.03f, len * 0.5f);
                rail.localScale = new Vector3(0.1f, 0.06f, len);
            }
            // Treads start 0.3 in from the pivot and step by DuckBark up to the ramp's length.
            for (float u = 0.3f; u < len; u += DuckBark)
            {
                Transform tread = SwingPrimitives.Create(_truckRampSlide, "Ramp tread", PrimitiveType.Cube, _rampSteel);
                tread.localPosition = new Vector3(0f, 0.004f, u);
                tread.localScale = new Vector3(wide - 0.3f, 0.012f, 0.04f);
            }
            // The slide starts tucked 0.95 of its length forward under the truck and 0.12 down;
            // StepRollOut eases it out to zero.
            _truckRampSlide.localPosition = new Vector3(0f, -0.12f, -len * 0.95f);
            // He walks to a spot just past the ramp's far end, so the case
            // comes down toward him.
            float reach = Mathf.Sqrt(Mathf.Max(0.25f,
                len * len - lift * lift)); /* the ramp's run along the ground */
            // The target is 0.45 past the run, measured backward from the pivot, and set to ground
            // height.
            _approachTo = pivot - Flatten(root.forward).normalized * (reach + 0.45f);
            _approachTo.y = ground;
            _approach = true;
            _approachThere = false;
        }

        void FixedApproach()
        {
            if (!_approach || _motor == null)
            {
                return;
            }
            // The rigidbody is looked up once and cached.
            if (_hisBody == null)
            {
                _hisBody = _motor.GetComponent<Rigidbody>();
            }
            // A kinematic or missing body cannot be steered by velocity, so the walk is given up;
            // StepRollOut reads this as leave to draw the case.
            if (_hisBody == null || _hisBody.isKinematic)
            {
                _approach = false;
                return;
            }
            Vector3 to = _approachTo - _hisBody.position;
            to.y = 0f;
            // Within 0.25 units flat he is there: horizontal motion stops and the arrival flag is
            // raised.
            if (to.magnitude < 0.25f)
            {
                _approachThere = true;
                _hisBody.linearVelocity = new Vector3(0f, _hisBody.linearVelocity.y, 0f);
                return;
            }
            // The velocity that would cover the whole gap in one physics step, capped at 4.2 units
            // a second; vertical velocity is kept so gravity still acts.
            Vector3 run = Vector3.ClampMagnitude(to / Time.fixedDeltaTime, 4.2f);
            _hisBody.linearVelocity = new Vector3(run.x, _hisBody.linearVelocity.y, run.z);
            _motor.FaceYaw(Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg);
        }

        // Per frame: opens the truck's doors, builds the ramp behind it (or
        // stands the case by the truck when there is no room), lowers it,
        // and draws the case out once he has reached its end. A ramp left
        // over folds away when the truck leaves or the case is gone.
        void StepRollOut()
        {
            // Only a ramp already built and a roll-out already retired (_rollAt below zero) come
            // here; the ramp is kept until the truck moves more than 0.4 units from _truckWas
            // (0.16 is 0.4 squared) or is driven, or until the case is stowed or, unled, strays
            // more than 9 units flat from the ramp's pivot.
            if (_truckRamp != null && _rollAt < 0f)
            {
                SwingVan gone = SwingDepot.HisTruck;
                SwingCase cs = SwingCase.It;
                bool left = gone == null || gone.root == null
                            || (gone.root.position - _truckWas).sqrMagnitude > 0.16f || SwingDriver.Active;
                if (left
                    || (cs == null || cs.Stowed
                        || (!cs.Led && Flat(cs.Feet - _truckRamp.position) > 9f)))
                {
                    Destroy(_truckRamp.gameObject);
                    _truckRamp = null;
                    _truckRampCol = null;
                }
                // The doors shut only when the truck itself has left, not when the ramp goes
                // because of the case.
                if (left && gone != null && gone.root != null)
                {
                    // a truck on its way shuts its doors
                    gone.SetDoors(0f, 0f);
                }
                return;
            }
            // A negative _rollAt means no roll-out is under way; StepRollOut does nothing until
            // something sets a start time.
            if (_rollAt < 0f)
            {
                return;
            }
            SwingVan truck = SwingDepot.HisTruck;
            if (truck == null || truck.root == null)
            {
                // With no truck to open, the roll-out is retired without drawing any case.
                _rollAt = -1f;
                return; /* nothing left to open; retire */
            }
            float since = Time.time - _rollAt;
            // The two doors swing open, the second a beat behind the first.
            const float duck = 1.32f, door = 1.32f;
            truck.SetDoors(duck * Smooth(since / SeaBoltSky), door * Smooth((since - 0.08f) / SeaBoltSky));
            float tail = -3.4023666f;
            // The room check and the ramp's build run once, 0.12 s in, and only while neither the
            // ramp nor the case's roll has begun.
            if (!_rollBegun && _truckRamp == null && since > 0.12f)
            {
                float ground;
                if (!RoomBehind(truck.root, tail, out ground))
                {
                    _rollBegun = true; /* no room for the ramp: the case stands by the truck instead */
                    StandCaseByTruck(truck.root);
                    return;
                }
                BuildTruckRamp(truck.root, ground);
            }
            if (_truckRamp != null)
            {
                // The ramp slides out, then tilts down to the ground.
                float reach = Smooth((since - 0.12f) / 0.3f);
                float level = Smooth((since - 0.42f) / 0.22f);
                _truckRampSlide.localPosition = new Vector3(0f, Mathf.Lerp(-0.12f, 0f, reach), Mathf.Lerp(-TruckRampLen * 0.95f, 0f, reach));
                _truckRamp.rotation = Quaternion.LookRotation(-Flatten(truck.root.forward).normalized, Vector3.up)
                    * Quaternion.Euler(_truckRampAngle * level, 0f, 0f);
                // level reaches 1 near 0.64 s; _rollClanged makes the collider switch-on and the
                // sound happen once.
                if (level >= 1f && !_rollClanged)
                {
                    // The clang at its far end the frame it lands.
                    _rollClanged = true;
                    _truckRampCol.enabled = true;
                    SwingSfx.Scene("impact_sheetmetal", _truckRamp.TransformPoint(new Vector3(0f, 0f, TruckRampLen)), OgSurgeLen, HvOfferFor, 22000f);
                }
                // The case comes out once he stands at the ramp's end, or
                // his walk was given up, or after a while regardless.
                if (_rollClanged && !_rollBegun)
                {
                    // The 1.25 s cap keeps the case from waiting on a walk that never arrives.
                    if (_approachThere || !_approach || since > 1.25f)
                    {
                        _rollBegun = true;
                        _approach = false;
                        DrawOut(truck.root);
                    }
                }
            }
            // Retiring needs _rollBegun, so a roll that has not yet drawn the case keeps stepping
            // past 1.4 s until it does; that moves StepRollOut into its clean-up branch above.
            if ((since > 1.4f) && _rollBegun)
            {
                _rollAt = -1f;
            }
        }

        // The case backs out of the truck and down its ramp on its own,
        // turns to face the dock where there is room for it, and ends up in
        // his hands.
        void DrawOut(Transform root)
        {
            float tail = -3.4023666f;
            float tailYaw = root.eulerAngles.y;
            Vector3 behind = -Flatten(root.forward).normalized;
            const float lip = 0.78f;
            Vector3 from = root.TransformPoint(new Vector3(0f, 1.1242603f, tail + lip));
            Vector3 mid = root.TransformPoint(new Vector3(0f, 1.1242603f, tail - 0.08f));
            Vector3 rampTop = _truckRamp.TransformPoint(new Vector3(0f, 0f, TruckRampLen));
            // The route: onto the ramp, down it, and a step out past its end.
            Vector3 end = rampTop + behind * 1.35f;
            // The final step's height comes from the ground under it; the ramp's foot is only
            // raised, never lowered, so it never sinks below the ramp's own end.
            if (GroundAt(end + Vector3.up, out float group))
            {
                end.y = group;
            }
            if (GroundAt(rampTop + Vector3.up, out float runway))
            {
                rampTop.y = Mathf.Max(rampTop.y, runway);
            }
            SwingCase drawn = SwingCase.Make(from, tailYaw);
            drawn.Open(0f);
            var lead = new List<Vector3> { mid, rampTop, end };
            var leadYaw = new List<float> { tailYaw, tailYaw, tailYaw };
            // Turn toward the dock's side first, the other way if that is
            // cramped, and not at all if neither fits.
            Vector3 bearing = Flatten(DockFoot - end);
            // With the dock more than 1 unit away and to the truck's left of the case's facing,
            // the turn is −90°, otherwise +90°.
            float turn = bearing.sqrMagnitude > 1f && Vector3.Dot(bearing, Quaternion.Euler(0f, tailYaw + 90f, 0f) * Vector3.forward) < 0f ? -90f : 90f;
            foreach (float cove in new[] { turn, -turn })
            {
                float coveYaw = Mathf.Repeat(tailYaw + cove, 360f);
                // turn1 is 1.5 units behind the turned case; that clearance sphere must be free as
                // well as the case's own footprint.
                Vector3 turn1 = end - Quaternion.Euler(0f, coveYaw, 0f) * Vector3.forward * 1.5f;
                if (SwingCase.Fits(end, coveYaw) && !Physics.CheckSphere(turn1 + Vector3.up * 1f, 0.4f, ~4, QueryTriggerInteraction.Ignore))
                {
                    // The extra waypoint repeats end, so the case turns where it stands rather
                    // than moving on.
                    lead.Add(end);
                    leadYaw.Add(coveYaw);
                    break;
                }
            }
            SwingSfx.Scene("case_load", mid, 0.8f, 8f, 22000f);
            drawn.Lead(lead, leadYaw, 2.2f, delegate
            {
                SwingCase c = SwingCase.It;
                if (c == null) { return; }
                c.Free(c.Feet, c.Yaw);
                c.Grab();
                SwingSfx.Scene("case_bump", c.Feet + Vector3.up * 0.3f, 0.6f, 6f, 22000f);
                Log("the case is out of the truck, down its ramp, in his hands at " + c.Feet.ToString("0.0"));
            });
            // The leg list holds three points unless a turn was added, so more than three means
            // the case turned.
            Log("drawing the case out of the truck" + (lead.Count > 3 ? ", and round to face the dock" : ""));
        }

        // No room behind the truck for its ramp: the case steps down a couple of
        // units behind the tail, and a step to either side if the spot is
        // cramped.
        void StandCaseByTruck(Transform root)
        {
            float tail = -3.4023666f;
            Vector3[] spots =
            {
                new Vector3(0f, 0f, tail - YardShutAbort),
                new Vector3(-2.3f, 0f, tail - 0.6f),
                new Vector3(2.3f, 0f, tail - 0.6f)
            };
            float[] yaws = { 180f, -90f, 90f };
            Vector3 to = root.TransformPoint(spots[0]);
            float yaw = root.eulerAngles.y + yaws[0];
            // Each spot is tried in order behind, left, right; when none has ground and fits, the
            // first spot is used at its unprobed height.
            for (int i = 0; i < spots.Length; i++)
            {
                Vector3 p = root.TransformPoint(spots[i]);
                float g;
                if (!GroundAt(p + Vector3.up, out g))
                {
                    continue;
                }
                p.y = g;
                float y = root.eulerAngles.y + yaws[i];
                if (SwingCase.Fits(p, y))
                {
                    to = p;
                    yaw = y;
                    break;
                }
            }
            SwingCase drawn = SwingCase.Make(to, yaw);
            drawn.Open(0f);
            SwingSfx.Scene("case_load", drawn.Feet, 1f, 7f, 22000f);
            SwingSfx.Scene("case_bump", drawn.Feet + Vector3.up * 0.3f, OgSurgeLen, 6f, 22000f);
            drawn.Grab();
            Log("no room behind the truck for its ramp: the case stood by its tail at " + drawn.Feet.ToString("0.0"));
        }

        // Where the case sits on her deck, and which way it faces.
        Vector3 StowSpot(Transform mako, out float yaw, out bool solid)
        {
            float side = DockSide(mako);
            yaw = Mathf.Repeat(mako.eulerAngles.y - side * 90f, 360f);
            return DeckAt(mako, -side * 0.25f, PlankZ, out solid);
        }

        // The case stands on her deck: by the plank line, inboard of the
        // rail on the given side, at the deck's height.
        bool OnHerDeck(SwingCase c, Transform mako, float side)
        {
            if (c == null || c.Stowed || c.Gliding || mako == null)
            {
                return false;
            }
            Vector3 l = mako.InverseTransformPoint(c.Feet);
            float tall, half, length;
            SwingBoats.StoryMakoSize(out tall, out half, out length);
            if (tall <= 0f)
            {
                tall = YardShutAbort;
            }
            // The case counts as on deck within 0.8 of the plank line, 0.2 to 3.1 inboard of the
            // given side's rail, and within DuckBark of the deck top 0.05 below tall.
            return Mathf.Abs(l.z - PlankZ) < 0.8f
                && l.x * side < -0.2f && l.x * side > -3.1f
                && Mathf.Abs(l.y - (tall - 0.05f)) < DuckBark;
        }

        // The case is stowed on her deck, then the two straps close one
        // after the other; true once both hold.
        bool StepStraps(SwingCase c, Transform mako)
        {
            // A negative _strapAt marks the first call: the case is stowed, the clock starts, and
            // no strap is yet closed.
            if (_strapAt < 0f)
            {
                c.Let(true);
                c.Stow(mako, c.Feet, c.Yaw, false);
                _caseSeated = true;
                _strapAt = Time.time;
                _strapN = 0;
                SwingSfx.Scene("case_load", c.Middle, 0.7f, 7f, 22000f);
                Log("the case is on her aft deck: the straps");
                return false;
            }
            float since = Time.time - _strapAt;
            if (_strapN == 0 && since > 0.35f)
            {
                _strapN = 1;
                c.Strap(1);
            }
            if (_strapN == 1 && since > 0.95f)
            {
                _strapN = 2;
                c.Strap(2);
            }
            // Strap 1 closes at 0.35 s, strap 2 at 0.95 s, and the whole holds from 1.45 s.
            return _strapN == 2 && since > 1.45f;
        }

        // The snap: the straps loosen, and a moment later the case is free.
        void Unstrap()
        {
            SwingCase c = SwingCase.It;
            // Unstrapping starts only for a stowed case with no strap timer running and none
            // already undone.
            if (c == null || !c.Stowed || _strapAt >= 0f || _unstrapped)
            {
                return;
            }
            _strapAt = Time.time;
            // _strapN is set to 2 so that StepStraps, keyed on 0 and 1, closes nothing while the
            // loosening runs.
            _strapN = 2;
            c.Strap(1);
            Log("unstrapping the case");
        }

        void StepUnstrap()
        {
            if ((_strapAt < 0f) || _unstrapped)
            {
                return;
            }
            SwingCase c = SwingCase.It;
            if (c == null)
            {
                _strapAt = -1f;
                return;
            }
            // The case stays loosened for SeaBoltSky seconds before it is freed.
            if (Time.time - _strapAt < SeaBoltSky)
            {
                return;
            }
            c.Strap(0);
            c.Free(c.transform.position, c.transform.eulerAngles.y);
            _strapAt = -1f;
            _unstrapped = true;
            Log("the case is unstrapped, free on her deck at " + c.Feet.ToString("0.0"));
        }

        // Held at a gangplank for a moment, the case is walked across it in
        // his hands: aboard onto her deck, or ashore onto the dock.
        void StepPlankStuck(SwingCase c, Transform mako, SwingStoryDam.Plank p, bool aboard)
        {
            if (p == null || c == null || mako == null || c.Gliding || c.Stowed)
            {
                _plankT = 0f;
                return;
            }
            // Going ashore, a case already more than 60° past the crest toward the dock is left
            // alone, since it has crossed.
            if (!aboard)
            {
                Vector3 ahead = Flatten(c.Feet - p.crest);
                if (Vector3.Dot(ahead, Flatten(p.crest - mako.TransformPoint(p.footLocal)).normalized) > 0.5f)
                {
                    _plankT = 0f;
                    return;
                }
            }
            bool held = SwingCase.Held && Flat(c.Feet - p.crest) < (aboard ? 3.6f : 9f);
            // While held near the crest the timer fills at full rate; away, it drains at 0.3 of
            // that, so a brief slip keeps most progress.
            _plankT = held ? _plankT + Time.deltaTime : Mathf.Max(0f, _plankT - Time.deltaTime * 0.3f);
            if (_plankT < DuckBark)
            {
                return;
            }
            _plankT = 0f;
            // Straight lines only: along the plank between its crest and its
            // foot on her deck, then on into the deck or out on the dock.
            Vector3 shore = mako.TransformPoint(p.footLocal) + Vector3.up * PlankT;
            Vector3 shoreIn = mako.TransformPoint(new Vector3(-p.side * 0.6f, p.footLocal.y, PlankZ));
            var lead = new List<Vector3>(5);
            if (aboard)
            {
                Vector3 dir = Flatten(p.crest - shore).normalized;
                Vector3 tee = p.crest + dir * 0.6f - Vector3.up * PlankT;
                Vector3 inner = p.crest + dir * PlankIn;
                inner.y = _dkTop;
                // A case more than 0.8 out on the dock side of the crest is first led in and to
                // the plank's top.
                if (Vector3.Dot(c.Feet - p.crest, dir) > 0.8f)
                {
                    lead.Add(inner);
                    lead.Add(tee);
                }
                lead.Add(p.crest);
                lead.Add(shore);   /* down the slope */
                lead.Add(shoreIn); /* then into the deck */
            }
            else
            {
                Vector3 dir = Flatten(p.crest - shore).normalized;
                Vector3 dockline = p.crest + dir * OgNameLen;
                dockline.y = p.crest.y - PlankT;
                lead.Add(shore);
                lead.Add(p.crest);
                lead.Add(dockline); /* then out on the dock */
            }
            c.Lead(lead, null, 1.5f, delegate
            {
                SwingCase it0 = SwingCase.It;
                if (it0 != null)
                {
                    it0.Free(it0.Feet, it0.Yaw);
                    it0.Grab();
                }
            });
            Log(aboard ? "at the gangplank with it: walked aboard in his hands" : "at the gangplank with it: walked ashore in his hands");
        }

        // The drive and its loading ended: the planks, the wedge and the
        // ramp go, and the loading starts over from nothing.
        void StrikeLoading()
        {
            if (_dockPlank != null && _dockPlank.t != null)
            {
                Destroy(_dockPlank.t.gameObject);
            }
            if (_islePlank != null && _islePlank.t != null)
            {
                Destroy(_islePlank.t.gameObject);
            }
            if (_wedge != null)
            {
                Destroy(_wedge.gameObject);
            }
            if (_truckRamp != null)
            {
                Destroy(_truckRamp.gameObject);
            }
            // References are cleared even when their objects were already gone, so the next
            // loading starts clean.
            _dockPlank = _islePlank = null;
            _wedge = null;
            _truckRamp = null;
            _truckRampCol = null;
            _rollAt = -1f;
            _rollBegun = false;
            _approach = false;
            _strapAt = -1f;
            _strapN = 0;
            _unstrapped = false;
            _steady = 0f;
            _plankT = 0f;
        }

        static string OaKeyL { get { return SwingPrompt.Key("LT", "Q / RIGHT CLICK"); } }
        static string OaKeyR { get { return SwingPrompt.Key("RT", "E / LEFT CLICK"); } }

        // Starts the arms lesson (unless it was passed before) and its
        // marker (unless that went before); the wall's prompts may follow.
        bool ArmsBegin(bool wall)
        {
            // The marker shows unless it was saved as gone, and the lesson runs unless it was
            // saved as passed.
            _oaMarker = !Did(OaGone);
            _oaAsked = 0f;
            _oaSwings = 0;
            _oaSide = 0;
            _oaHadL = _oaHadR = _oaAirL = _oaAirR = false;
            _oaThenWall = wall;
            _oaStep = Did(OaPassed) ? 0 : 1;
            if (_oaStep > 0)
            {
                OutLog("lesson · the arms: asked, " + 6f.ToString("0") + " s an arm at most");
            }
            return _oaStep > 0;
        }

        // Which arm reaches an anchor, by the side of the camera it lies on
        // (the last side holds while it is straight ahead).
        string ArmFor(Vector3 anchor, out string arm)
        {
            Camera cam = Camera.main;
            if (cam != null)
            {
                float across = Vector3.Dot((anchor - cam.transform.position).normalized, cam.transform.right);
                // Within ±0.1 of straight ahead the side is left as it was; it starts at 0, which
                // counts as right.
                if (across < -0.1f)
                {
                    _oaSide = -1;
                }
                else if (across > 0.1f)
                {
                    _oaSide = 1;
                }
            }
            arm = _oaSide < 0 ? "LEFT ARM" : "RIGHT ARM";
            return _oaSide >= 0 ? OaKeyR : OaKeyL;
        }

        void StepArms()
        {
            // Nothing to do once the lesson, the marker and the wall prompts are all over.
            if (_oaStep == 0 && !_oaMarker && !_oaThenWall)
            {
                return;
            }
            if (_oaWebs == null && _motor != null)
            {
                _oaWebs = _motor.GetComponent<SwingWebSystem>();
            }
            if (_oaWebs == null)
            {
                return;
            }
            SwingWebSystem.HandState left = _oaWebs.leftHand;
            SwingWebSystem.HandState right = _oaWebs.rightHand;
            bool onL = left != null && (left.attached || left.flying);
            bool onR = right != null && (right.attached || right.flying);
            float now = Time.unscaledTime;
            // Lesson done and both webs in: the wall's own prompts, if he is on it.
            if (_oaThenWall && _oaStep == 0 && !onL && !onR)
            {
                _oaThenWall = false;
                if (_motor.Climbing)
                {
                    _owCrawl = 0f;
                    Do("crawl", OutKeyStick, "CRAWL", null, () => _owCrawl > 0.6f);
                    Do("letgo", OutKeyB, "JUMP OFF THE WALL", null,
                        () => _owWasClimbing && _motor != null && !_motor.Climbing);
                    Do("slam", OutKeySlam, "SLAM", null, () => _motor != null && _motor.AirSlamActive);
                }
            }
            // A web just out lights its box for half a second.
            if (onL && !_oaHadL)
            {
                _oaLitL = now + 0.5f;
            }
            if (onR && !_oaHadR)
            {
                _oaLitR = now + 0.5f;
            }
            _oaHadL = onL;
            _oaHadR = onR;
            if (_oaStep > 0)
            {
                StepArmsLesson(onL, onR);
            }
            if (_oaStep > 0 || !_oaMarker)
            {
                return;
            }
            // Each swing through the air on an anchored web counts once;
            // three of them and the marker goes.
            bool swingL = left != null && left.attached && SwingCombatWeb.GrabL == null && !_motor.Grounded && !_motor.Climbing;
            bool swingR = right != null && right.attached && SwingCombatWeb.GrabR == null && !_motor.Grounded && !_motor.Climbing;
            if (swingL && !_oaAirL)
            {
                _oaSwings++;
            }
            if (swingR && !_oaAirR)
            {
                _oaSwings++;
            }
            _oaAirL = left != null && left.attached && (swingL || _oaAirL);
            _oaAirR = right != null && right.attached && (swingR || _oaAirR);
            if (_oaSwings >= 3)
            {
                ArmsMarkerDone(_oaSwings + " swings");
            }
        }

        // Asks for the left arm, then the right; each passes when fired or
        // after six seconds, and the lesson is saved as passed.
        void StepArmsLesson(bool onL, bool onR)
        {
            // The lesson's timer pauses under the title card, surge, wheel, or a card, using
            // unscaled time so slow-motion does not speed it.
            if (!SwingHud.Play || SwingTitleCard.Up || OgSurging || SwingAbilityWheel.Open || _card != null)
            {
                return;
            }
            _oaAsked += Time.unscaledDeltaTime;
            bool leftAsked = _oaStep == 1;
            // With webs off, both prompts are withdrawn, but the six-second timer still runs.
            if (SwingAbilityWheel.WebsEnabled)
            {
                if (leftAsked)
                {
                    Do("armleft", OaKeyL, "LEFT ARM", null, null);
                }
                else
                {
                    Do("armright", OaKeyR, "RIGHT ARM", null, null);
                }
            }
            else
            {
                Undo("armleft");
                Undo("armright");
            }
            bool fired = leftAsked ? onL : onR;
            if (!fired && _oaAsked < 6f)
            {
                return;
            }
            Undo("armleft");
            Undo("armright");
            OutLog("lesson · the arms: " + (leftAsked ? "left" : "right")
                + (fired ? " fired" : " passes itself after " + 6f.ToString("0") + " s"));
            if (fired)
            {
                SwingSfx.Ui("checkpoint");
            }
            _oaAsked = 0f;
            if (leftAsked)
            {
                _oaStep = 2;
                return;
            }
            _oaStep = 0;
            PlayerPrefs.SetInt("swing.story.did.arms", 1);
            PlayerPrefs.Save();
            OutLog("lesson · the arms: passed");
            SwingSaveGame.Checkpoint();
            // A pending wall hit time is restarted from now, so it does not expire during the
            // lesson.
            if (_owHitAt >= 0f)
            {
                _owHitAt = Time.time;
            }
        }

        void ArmsMarkerDone(string why)
        {
            // This runs once; later calls do nothing.
            if (!_oaMarker)
            {
                return;
            }
            _oaMarker = false;
            PlayerPrefs.SetInt("swing.story.did.armsgone", 1);
            PlayerPrefs.Save();
            OutLog("the arms' marker goes: " + why);
        }

        // The two arm boxes, low on the screen either side of its middle.
        void DrawArms(float W, float H, float k)
        {
            if (!_oaMarker || _step != WayOut || !_owStaged)
            {
                return;
            }
            if (!SwingHud.Play || SwingHomeScreen.HudSuppressed || SwingCutscene.Playing || _card != null || OgSurging)
            {
                return;
            }
            float now = Time.unscaledTime;
            float off = 372f * k;
            float y = H - 102f * k;
            OaBox(W * 0.5f - off, y, k, "L", _oaHadL, _oaLitL - now, _oaStep == 1, now);
            OaBox(W * 0.5f + off, y, k, "R", _oaHadR, _oaLitR - now, _oaStep == 2, now);
        }

        // One box: pulsing when asked, lit while its web is out, flashing
        // white as it fires.
        static void OaBox(float cx, float y, float k, string letter, bool on, float flash, bool asked, float now)
        {
            float w = 104f * k;
            float h = 58f * k;
            Rect box = new Rect(Mathf.Round(cx - w * 0.5f), Mathf.Round(y - h * 0.5f), Mathf.Round(w), Mathf.Round(h));
            if (asked)
            {
                // The outline grows and shrinks between 1 and 5 pixels times k, three times a
                // second or so.
                float pulse = (3f + 2f * Mathf.Sin(now * 6f)) * k;
                SwingUI.Fill(new Rect(box.x - pulse, box.y - pulse, box.width + 2f * pulse, box.height + 2f * pulse), SwingUI.SwingC);
            }
            bool lit = on || flash > 0f;
            if (lit)
            {
                // A fresh web starts white and fades to the swing colour over the half second.
                SwingUI.Pill(box, flash > 0f
                    ? Color.Lerp(SwingUI.SwingC, Color.white, Mathf.Clamp01(flash / 0.5f))
                    : SwingUI.SwingC);
            }
            else
            {
                SwingUI.Plate(box, SeaBoltSky);
            }
            Color ink = lit ? SwingUI.Black : asked ? SwingUI.SwingC : SwingUI.Dim;
            Rect letterRect = new Rect(box.x, box.y, box.width * 0.42f, box.height);
            Rect wordRect = new Rect(box.x + box.width * 0.42f, box.y, box.width * 0.58f - 8f * k, box.height);
            SwingUI.Text(letterRect, letter, 28f, ink, TextAnchor.MiddleCenter, true);
            SwingUI.Text(wordRect, "ARM", 16f, ink, TextAnchor.MiddleLeft, true);
        }

        void StrikeArms()
        {
            _oaStep = 0;
            _oaMarker = false;
            _oaThenWall = false;
            _oaWebs = null;
            _oaAsked = 0f;
            _oaSwings = 0;
            _oaSide = 0;
            _oaHadL = _oaHadR = _oaAirL = _oaAirR = false;
            _oaLitL = _oaLitR = 0f;
        }

        static string CorrBlastKey { get { return SwingPrompt.Pad ? "LT + RT" : "RIGHT CLICK + LEFT CLICK"; } }

        /// <summary>
        /// Under WebBuild the cap is 6, otherwise 8.
        /// </summary>
        static int CorrCap { get { return WebBuild ? 6 : 8; } }
    }
}
