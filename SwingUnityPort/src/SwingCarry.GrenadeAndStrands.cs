/*
 * Handles three jobs for the carrying player: the breath meter of a person on the shoulder,
 * catching airborne people on the two web strands, and readying, cooking and throwing a grenade.
 * Static members reach the live instance through _it. The ride's breath runs AirStart, then
 * AirStep each frame, then AirEnd, and a job's meter persists between carries in _airWords. Each
 * strand is stepped against the grab it rides on, and a person is caught in the air, reeled in or
 * lowered, then let go. A grenade moves from ReadyGrenade through GrenadeUpdate to StartThrow and
 * Release; _cookT and _grenadeThrowT hold -1 when idle.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingCarry : MonoBehaviour
    {
        /// <summary>
        /// Drops the actor's job meter. If that actor is on the shoulder now, the ride keeps its
        /// current air but switches back to its own label and stops counting as a job meter.
        /// </summary>
        public static void AirForget(SwingActor a)
        {
            if (a == null) return;
            _airWords.Remove(a);
            if (_it != null && _it._ride != null && _it._ride.who.actor == a) { _it._ride.jobAir = false; _it._ride.airSay = TheirAir; }
        }
        /// <summary>
        /// Gives -1 when there is no instance or the actor is not the one being carried. Otherwise
        /// it gives the ride's remaining air in seconds.
        /// </summary>
        public static float AirLeft(SwingActor a)
        {
            return (_it != null && _it._ride != null && a != null && _it._ride.who.actor == a) ? _it._ride.air : -1f;
        }
        /// <summary>
        /// Gives true while the carried actor's head has been under for some time this stretch.
        /// AirStep resets under to zero on surfacing.
        /// </summary>
        public static bool AirUnder(SwingActor a)
        {
            return _it != null && _it._ride != null && a != null && _it._ride.who.actor == a && _it._ride.under > 0f;
        }
        /// <summary>
        /// Clears the job mark both from the actor set and from the ride in progress when it is
        /// that actor.
        /// </summary>
        public static void Release(SwingActor a)
        {
            if (_it == null || a == null) return;
            _it._jobActors.Remove(a);
            if (_it._ride != null && _it._ride.who.actor == a) _it._ride.job = false;
        }

        /// <summary>
        /// Runs per step for a ragdoll carried by some rig. Any rig other than this instance's rig
        /// just gets dried. Body positions are in U-scaled units, so they are divided by U for
        /// SwingSwim and multiplied back for the brain.
        /// </summary>
        public static void CarriedInWater(SwingRagdollBrain brain, ISwingRagBody body, SwingProceduralRig by,
            Vector3 velSu, float dt)
        {
            if (brain == null || body == null) return;
            if (_it == null || by == null || by != _it._rig)           // not ours: don't touch
            { if (brain.InWater) brain.Dry(); return; }
            Vector3 pelviS = body.NodePos(brain.NodeOf(0)) / U;
            float surf; bool deep;
            if (!SwingSwim.SurfaceAt(pelviS, out surf, out deep)) { if (brain.InWater) brain.Dry(); return; }
            bool swimming = SwingSwim.Holding || SwingSwim.Wet;
            // wetOut counts seconds since the carrier last swam or held in water, and stays zero
            // while swimming.
            brain.wetOut = swimming ? 0f : brain.wetOut + dt;          // swim out, or a brief wade back
            // Without swimming, the body stays wet only if it is already in water, its lowest
            // point is below the surface and it has been out under 1.2 s. For example, at wetOut
            // 1.3 it dries even while still below the surface.
            if (!swimming && !(brain.InWater && brain.LowestSu(body) < surf * U && brain.wetOut < 1.2f))
            { if (brain.InWater) brain.Dry(); return; }                // ashore (and dry landed)
            // Deep water has no floor. Shallow water uses the sea bed height when SwingOpenSea is
            // ready, otherwise a floor 20 below the surface.
            float floor = deep ? float.PositiveInfinity
                : (SwingOpenSea.Ready ? SwingOpenSea.BedY(pelviS.x, pelviS.z) : surf - 20f) * U;   // shallow banks: gravel
            // The water drag is fed the carrier's velocity reversed and capped at 54.08 in length.
            brain.Water(surf * U, floor, Vector3.ClampMagnitude(-velSu, 54.08f));
        }

        /// <summary>
        /// Starts with the ride's own full meter. An actor with a job entry takes that job's max,
        /// its remaining air clamped into [0, max] and its label, and jobAir marks that AirEnd must
        /// write the air back.
        /// </summary>
        void AirStart(Ride r)
        {
            r.airMax = AirMax; r.air = AirMax; r.under = 0f; r.airSay = TheirAir; r.jobAir = false;
            var a = r.who.actor;
            if (a != null && _airWords.TryGetValue(a, out var w))      // a run carry: their job's meter, its label
            { r.airMax = w.max; r.air = Mathf.Clamp(w.left, 0f, w.max); r.airSay = w.say; r.jobAir = true; }
        }
        void AirEnd(Ride r)
        {
            // Dries the body and restores full breathing will. For a job ride, it writes the air
            // left back into the entry so the next carry resumes from it.
            var brain = r.who.Brain;                                   // off the shoulder: breathing again
            if (brain != null) { if (brain.InWater) brain.Dry(); brain.breathWill = 1f; }
            if (r.jobAir && r.who.actor != null && _airWords.TryGetValue(r.who.actor, out var w)) w.left = r.air;
        }
        /// <summary>
        /// Called every frame for the ride. It does nothing for the dead, animals, bodies without a
        /// brain, cutscenes, a dead player or a non-positive dt.
        /// </summary>
        void AirStep(Ride r, float dt)
        {
            var w = r.who;
            var brain = w.Brain;
            if (brain == null || !w.Alive || w.animal != null) return;
            if (SwingCutscene.Playing || SwingPlayerDamage.Dead || dt <= 0f) return;
            Vector3 head = Vector3.zero;
            // HeadUnder is tested only when the brain is in water, so head stays zero otherwise.
            bool under = brain.InWater && HeadUnder(w, out head);
            if (under) { r.air = Mathf.Max(0f, r.air - dt); r.under += dt; }
            else
            {
                // A gasp happens only after at least GaspAfter seconds under, and only if the body
                // is still in water.
                if (r.under >= GaspAfter && brain.InWater) Surfaced(r, head);
                r.under = 0f;
                // The refill rate is airMax/3 per second. With airMax 60 it refills at 20 per
                // second, so going from 0 to full takes three seconds.
                r.air = Mathf.MoveTowards(r.air, r.airMax, dt * r.airMax / 3f);   // back to full in three seconds
            }
            // Maps air onto breathing will: 2 s or less gives 0, 12 s or more gives 1, and 7 s
            // gives 0.5.
            brain.breathWill = Mathf.Clamp01((r.air - 2f) / 10f);
            // An empty meter drowns the person and skips the HUD this frame.
            if (r.air <= 0f) { Drown(r, head); return; }
            // The HUD shows while the head is under or while the meter is more than 0.05 short of
            // full. At air 9.2 it reads "10 S" in the danger colour, because the text rounds up
            // but the colour test uses the raw value.
            if (under || r.air < r.airMax - 0.05f)
            {
                Color col = r.air < 10f ? SwingUI.DangerC : r.air < 25f ? new Color(1f, 0.72f, 0.3f) : SwingUI.GoodC;
                SwingHud.Status(AirKey, r.airSay, Mathf.CeilToInt(r.air).ToString() + " S", r.air / r.airMax, col, 0);
            }
        }
        /// <summary>
        /// Uses node 2 as the head. The head counts as under only if a surface is found and the
        /// head is more than 0.05 below it.
        /// </summary>
        static bool HeadUnder(Person w, out Vector3 head)
        {
            head = w.Pos(w.NodeOf(2)) / U;
            return SwingSwim.SurfaceAt(head, out float surf, out _) && head.y < surf - 0.05f;
        }
        void Surfaced(Ride r, Vector3 head)
        {
            var brain = r.who.Brain;
            if (brain != null) brain.Surfaced();
            // The gasp sound plays only for the ride's own meter, not for job meters.
            if (!r.jobAir) SwingSfx.CivGasp(head);                     // a civilian spluttering; a crook coughs on his own
            Debug.Log($"[SWING] carry · {Name(r.who)} up to the air after {r.under:0.0} s under, {r.air:0} s of air left");
        }
        /// <summary>
        /// Dispatches on civilian, opponent or actor. Someone already dead returns early with air
        /// zeroed but no sound or log. mine is passed to the actor so it can tell its own meter
        /// from a job's.
        /// </summary>
        void Drown(Ride r, Vector3 head)                               // his meter's to call, whatever the carry is
        {
            var w = r.who;
            var chest = w.ChestM;
            r.air = 0f;
            bool mine = !r.jobAir;
            // Marks the civilian dead with downT 30, stops the rag brain and its hold will, and
            // records the death as an innocent drowned.
            if (w.civ != null) { var c = w.civ; if (c.isDead) return; c.isDead = true; c.downT = 30f;
                if (c.rag != null) { c.rag.Brain.alive = false; c.rag.Brain.heldWill = 0f; }
                SwingBystanders.ByHim(c, true, 1f, "innocent drowned", chest); }
            else if (w.opp != null) { var o = w.opp; if (o.Dead) return; o.carried = false; o.cd = 0f;
                SwingOpponentDamage.Hit(o, 0f, 0f, 0f, 0f, null, 9999f); o.carried = true;
                // The body wakes into a held pose with a random phase between 0 and 10.
                o.corpseSleeping = false; o.settleT = 0f; o.WantsRecovery = false; o.Brain.Hold(o, SwingOpponent.JMap, Random.value * 10f, 0f); }
            else if (w.actor != null) w.actor.Drowned(mine);
            SwingSfx.Sea("sink_bubbles", head, 0.8f, 8f);
            Debug.Log($"[SWING] carry · {Name(w)} drowned on his shoulder" + (mine ? " (his hand: the meter's)" : " (a job's charge: its fail, not his hand)"));
        }

        /// <summary>
        /// Counts as airborne when the civilian is a loose, uncarried, ungrounded ragdoll whose
        /// root node is at least U above ground, in the same scale as the nodes.
        /// </summary>
        public static bool InAir(SwingBystanders.Civ c)
        { return c != null && c.state == "ragdoll" && c.rag != null && !c.carried && !c.rag.Grounded && OverGroundSu(c.rag.N[0].pos) >= U; }
        /// <summary>
        /// Opponents count in the ragdoll or dead state, when not carried and not switched off by
        /// the director, and at least U above ground.
        /// </summary>
        public static bool InAir(SwingOpponent o)
        {
            return o != null && !o.carried && (o.state == "ragdoll" || o.state == "dead")
                   && !SwingOpponentDirector.Off(o) && OverGroundSu(o.N[0].pos) >= U;
        }
        /// <summary>
        /// Actors count when down, or when heaved and still tracked as a flight, with a rag at
        /// least U above ground.
        /// </summary>
        public static bool InAir(SwingActor a)
        { return a != null && !a.Carried && (a.Down || (a.Heaved && _it != null && _it.Flies(a)))
                 && a.Rag != null && OverGroundSu(a.Rag.N[0].pos) >= U; }
        /// <summary>
        /// Gives true if the opponent hangs on either the left or the right strand.
        /// </summary>
        public static bool OnStrand(SwingOpponent o) { return _it != null && o != null && (_it._sL != null && _it._sL.who.opp == o || _it._sR != null && _it._sR.who.opp == o); }

        /// <summary>
        /// Gives the first of civilian, opponent or actor set on a valid grab, otherwise null.
        /// </summary>
        static Person PersonOf(SwingCombatWeb.Grab g)
        {
            if (g == null || !g.Valid) return null;
            if (g.civ != null) return Person.Of(g.civ);
            if (g.o != null) return Person.Of(g.o);
            if (g.actor != null) return Person.Of(g.actor);
            return null;
        }
        /// <summary>
        /// Checks that the grab still points at the same person, comparing the field that matches
        /// the person's kind. A null grab means the line is gone.
        /// </summary>
        static bool StillOn(SwingCombatWeb.Grab g, Person w)
        {
            if (g == null) return false;
            if (w.civ != null && g.civ == w.civ) return true;
            if (w.opp != null && g.o == w.opp) return true;
            return w.actor != null && g.actor == w.actor;
        }
        /// <summary>
        /// Picks the InAir overload by whichever person field is set, and falls through to the
        /// actor one.
        /// </summary>
        static bool AirNow(Person w)
        { return w.civ != null ? InAir(w.civ) : (w.opp != null ? InAir(w.opp) : InAir(w.actor)); }

        void StepStrands(float dt)
        {
            _sL = StepStrand(_sL, true, dt);
            _sR = StepStrand(_sR, false, dt);
            // Stores this frame's grabs after stepping, so next frame StepStrand can tell a new
            // grab from one already seen.
            _gL = SwingCombatWeb.GrabL; _gR = SwingCombatWeb.GrabR;
        }
        Strand StepStrand(Strand s, bool left, float dt)
        {
            var g = left ? SwingCombatWeb.GrabL : SwingCombatWeb.GrabR;
            // The grab has left this person, so Released can turn a heaved actor back into a
            // tracked flight.
            if (s != null && !StillOn(g, s.who)) { Released(s); s = null; }
            if (s == null)
            {
                // An unchanged grab that holds no strand was already seen and either rejected or
                // let go, so it is not caught again.
                if (g == (left ? _gL : _gR)) return null;                 // no new grab to catch
                var w = PersonOf(g);
                // Only a person with a body who is airborne now can be caught.
                if (w == null || !w.HasBody || !AirNow(w)) return null;
                s = Catch(w, left);
            }
            // Once the body is gone, the web target is cleared and the strand ends.
            if (!s.who.HasBody) { LetGoLine(s); return null; }

            s.t += dt;
            Vector3 wri = _rig.GetWristWorld(left), chest = s.who.ChestM;
            if (s.reel)
            {
                // Reeling shortens the line toward 0.8 at ReelSpeed per second.
                s.L = Mathf.MoveTowards(s.L, 0.8f, ReelSpeed * dt);
                // Falls back to a point 1.5 above the motor when there is no right shoulder bone.
                Vector3 shoulder = _rig.BoneShoulderR != null ? _rig.BoneShoulderR.position : (_motor.transform.position + Vector3.up * 1.5f);
                // The hand-over happens when the chest is within 1.8 of the shoulder or the line
                // is 0.85 or shorter. make is read before the line is cleared, and credit is given
                // only if Take succeeds with nothing already on the shoulder.
                if ((chest - shoulder).sqrMagnitude < 1.8f * 1.8f || s.L <= 0.85f)  // in: hand over
                { var who = s.who; bool make = s.rescue && who.Alive; LetGoLine(s); if (_ride == null && Take(who, 0.15f) && make) Rescued(who); return null; }
            }
            else if (s.t > 3f)
            {
                // After 3 s unreeled, the line pays out 1.8 per second. Once the pelvis is under
                // 0.9 above ground, the person is set down, any rescue is credited and the line
                // ends.
                s.L += 1.8f * dt;                                        // after a while: pay the line out
                if (OverGround(s.who.PelvisM) < 0.9f) { if (s.rescue && s.who.Alive) Rescued(s.who); LetGoLine(s); Released(s); return null; }  // down
            }
            Hang(s.who, wri, s.L);
            return s;
        }

        /// <summary>
        /// Takes over from any flight tracking this person, keeping whether it was his own throw,
        /// and makes the brain stop gripping and uncover its head.
        /// </summary>
        Strand Catch(Person who, bool left)
        {
            var fl = FlightOf(who.Key); bool his = fl != null && fl.his;
            if (fl != null) { Calm(fl); _flights.Remove(fl); }
            var brain = who.Brain;
            if (brain != null) { brain.LetGo(); brain.coverHead = false; }
            Vector3 wri = _rig.GetWristWorld(left); float y = OverGround(who.PelvisM);
            var s = new Strand { who = who, left = left, his = his,
                L = Mathf.Max(1.2f, Vector3.Distance(wri, who.ChestM)) };                // the reach he was caught at
            // Credit requires a living innocent civilian not in his own throw, at least 4 up, and
            // not rescued in the last 20 s. For example, a catch at 5 m only 12 s after the last
            // rescue earns nothing.
            s.rescue = who.civ != null && !his && who.Alive && who.civ.side == SwingBystanders.Side.Innocent  // a life held up in the air:
                       && y >= 4f && (!_rescued.TryGetValue(who.Key, out var last) || Time.time - last >= 20f);  // not in his own throw, not same one twice
            var at = who.Root;
            if (at != null) SwingReplay.Touch(at);
            Debug.Log($"[SWING] carry · caught {Name(who)} on a line, {y:0.0} m up" + (his ? " (his own throw)" : ""));
            return s;
        }

        /// <summary>
        /// Acts as a rope that only pulls. If the chest is beyond L from the wrist, every node
        /// moves back by the overshoot, scaled by U because nodes are in U units. For example, dist
        /// 3 and L 2 move each node 1·U toward the wrist.
        /// </summary>
        static void Hang(Person w, Vector3 wrist, float L)
        {
            Vector3 d = w.ChestM - wrist; float dist = d.magnitude;
            if (dist <= L || dist < 0.001f) return;
            Vector3 n = d / dist; Vector3 corr = -n * ((dist - L) * U);
            for (int i = 0; i < w.Count; i++)
            {
                // The previous position gets the same shift, so the move itself adds no Verlet
                // velocity.
                Vector3 p = w.Pos(i) + corr, pv = w.Prev(i) + corr;
                float va = Vector3.Dot(p - pv, n);
                // A positive va means the node is moving away from the wrist. Moving pv along n
                // cancels that part of its velocity while inward motion is kept.
                if (va > 0f) pv += n * va;                              // strip the outward component: the impulse of a hard stop
                w.Set(i, p, pv);
            }
        }

        /// <summary>
        /// Only a heaved actor not already in a flight gets a new flight, starting at its current
        /// pelvis height and marked as not his throw.
        /// </summary>
        void Released(Strand s)
        {
            var a = s.who.actor;
            if (a == null || !a.Heaved || FlightOf(a) != null) return;  // ragdolls and civilians by themselves
            _flights.Add(new Flight { who = s.who, his = false, peakY = s.who.PelvisM.y, look = 0 });
        }
        /// <summary>
        /// Civilians and opponents clear their web target. An actor clears the hand side its strand
        /// was on.
        /// </summary>
        static void LetGoLine(Strand s)
        {
            var w = s.who;
            if (w.civ != null) SwingCombatWeb.ClearTarget(w.civ);
            else if (w.opp != null) SwingCombatWeb.ClearTarget(w.opp);
            else SwingCombatWeb.ClearHand(s.left);
        }
        /// <summary>
        /// Stamps the time that Catch's 20 s rule reads, and adds a morality help.
        /// </summary>
        void Rescued(Person w) { _rescued[w.Key] = Time.time; SwingMorality.Help(1f, "caught someone falling", false); }

        /// <summary>
        /// Prefers the left strand if it is not reeling. It returns true whenever some strand is
        /// unreeled, whether or not Y is free or pressed, and false only when no strand is.
        /// </summary>
        bool OfferReel()
        {
            var s = (_sL != null && !_sL.reel) ? _sL : (_sR != null && !_sR.reel) ? _sR : null;
            if (s == null) return false;
            if (!YFree()) return true;
            SwingHud.Prompt(SwingAsk.Interact("REEL IN"), SwingHud.Pri.Interact);
            if (!_input.InteractPressed) return true;
            _input.ConsumeInteract();
            s.reel = true;
            SwingSfx.Scene("whoosh", s.who.ChestM, 0.6f, 8f, 22000f);
            SwingRumble.Pulse(0.3f, 0.5f, 0.2f);
            return true;
        }

        /// <summary>
        /// Counts as aiming while aim is held or while the grenade is cooking, since cooking means
        /// _cookT ≥ 0.
        /// </summary>
        public static bool GrenadeAiming { get { return _it != null && _it._grenade != null && (_it._aiming || _it._cookT >= 0f); } }
        public static bool GrenadeCooking { get { return _it != null && _it._grenade != null && _it._cookT >= 0f; } }
        public static int GrenadesThrown { get; private set; }
        public static int GrenadesPutAway { get; private set; }

        // Put the grenade in hand away; a cooking one is dropped live.
        public static void Pocket()
        {
            // A cooking grenade is dropped live through Release(true). One that is not cooking is
            // just put away.
            if (_it == null || _it._grenade == null) return;
            if (_it._cookT >= 0f) _it.Release(true);
            else _it.PutAwayGrenade();
        }
        /// <summary>
        /// Counts the gun as away while carrying, holding a grenade or thing, or while the throw
        /// pose runs.
        /// </summary>
        public static bool GunAway { get { return _it != null && (_it._ride != null || _it._grenade != null || _it._thingUp || _it._poseT >= 0f); } }
        public static bool GunInOffHand
        {
            get
            {
                // Never while riding. It needs something in hand or a pose running, and it also
                // needs the gunner enabled.
                if (_it == null || _it._ride != null) return false;
                if (_it._grenade == null && !_it._thingUp && _it._poseT < 0f) return false;
                return SwingAbilityWheel.GunnerEnabled;
            }
        }
        public static bool ThrowFacing(out float yaw)
        {
            yaw = 0f;
            var c = _it;
            // Facing is reported only while StepThrow has set the face weight.
            if (c == null || c._faceW <= 0.01f) return false;
            yaw = c._faceYaw;
            return true;
        }
        public static float CameraSide
        {
            get
            {
                if (_it == null) return 0f;
                float x = _it._aim;
                // Scales a smoothstep of _aim by -0.5. _aim 0 gives 0, 0.5 gives -0.25 and 1 gives
                // -0.5.
                return -0.5f * x * x * (3f - 2f * x);
            }
        }

        bool GunLive()
        {
            // The grenade path is closed whenever the gunner is off or busy, or when the player is
            // driving, riding, piloting, parachuting, swimming-held or holding a shark.
            if (!SwingAbilityWheel.GunnerEnabled || _gunner == null || Quiet()) return false;
            if (SwingDriver.Active || SwingRide.On || SwingBoats.AtHelm || SwingAircraft.Piloting
                || SwingParachute.Holding || SwingShark.Holding) return false;
            if (_gunner.Reloading || _gunner.IsSwapping || SwingGunner.WheelUp || SwingBulletCam.Active || SwingSwim.Holding) return false;
            return true;
        }
        void OfferGrenade()
        {
            if (!GunLive()) return;
            // The pad uses the Y hold. Keys use interact, which is consumed only on the keyboard
            // path.
            bool pad = _input.PadYHoldPressed && YFree();
            bool key = _input.InteractPressed && _input.InteractFromKeys && YFree();
            if (!pad && !key) return;
            if (key) _input.ConsumeInteract();
            ReadyGrenade();
        }
        bool ReadyGrenade()
        {
            // Refuses while a grenade is already in hand, with no gunner, or during a throw. A
            // carried thing is put away and the scope is left first.
            if (_grenade != null || _gunner == null || _grenadeThrowT >= 0f) return false;
            if (_thingUp) PutAwayThing("a grenade");
            if (_gunner.Scoped) _gunner.LeaveScope();
            _grenade = SwingGrenade.Make();
            _cookT = -1f;
            // While set, _void blocks the throw press and _voidL blocks aiming in GrenadeUpdate.
            _void = true; _voidL = true;
            PlaceHeld();
            SwingSfx.Scene("cloth_turn", _motor.transform.position + Vector3.up * 1.3f, 0.6f, 3f, 22000f);
            Debug.Log("[SWING] carry · a grenade in his hand");
            return true;
        }
        void GrenadeUpdate(float dt, bool aimHeld)
        {
            bool held = _input.CarryThrowHeld;
            // During the wind-up it releases once at ThrowRelease, holds the aim until 0.31 s, and
            // ends the throw at ThrowAll.
            if (_grenadeThrowT >= 0f)
            {
                _grenadeThrowT += dt;
                if (!_released && _grenadeThrowT >= ThrowRelease) Release(false);
                if (_grenadeThrowT < 0.31f) _aimWant = 1f;                   // facing and arm holding through the follow-through
                if (_grenadeThrowT >= ThrowAll) _grenadeThrowT = -1f;
                return;
            }
            // A grenade that is gone is cleared. If it was cooking, it went off in hand and the
            // cook timer resets.
            if (_grenade != null && _grenade.Gone) _grenade = null;
            if (_grenade == null && !_thingUp)
            {
                if (_cookT >= 0f) { Debug.Log($"[SWING] carry · his grenade went off in his hand, cooked {_cookT:0.00} s"); _cookT = -1f; }
                return;
            }
            bool cooking = _grenade != null && _cookT >= 0f;
            if (Quiet()) return;
            if (_grenade != null)
            {
                // Losing gun readiness drops a cooking grenade live and pockets one that is not
                // cooking.
                if (!GunLive()) { if (cooking) Release(true); else PutAwayGrenade(); return; }
                // Interact while not cooking pockets the grenade and counts it as put away.
                if (!cooking && _input.InteractPressed && YFree())
                { _input.ConsumeInteract(); PutAwayGrenade(); GrenadesPutAway++; return; }
            }
            _aiming = aimHeld && !_voidL;
            if (cooking)
            {
                _cookT += dt;
                // Plays one tick per whole second cooked. The while loop catches up if a frame
                // skips past more than one second.
                while (_ticks < Mathf.FloorToInt(_cookT)) { _ticks++; SwingSfx.Scene("grenade_tick", HandAt(), 0.55f, 2.5f, 22000f); }
                // After 0.6 s of cooking once, CookTaught hides the cook hint from the aim prompt.
                if (_cookT > 0.6f) CookTaught = true;
                // The prompt fill is the fuse left as a fraction of 2.5 s.
                float left01 = _grenade.FuseLeft / 2.5f;
                SwingHud.Prompt(SwingAsk.Hold(SwingBtn.RT, "LEFT CLICK", "LET GO TO THROW", left01), SwingHud.Pri.Vehicle);
                _aimWant = 1f;
                // Letting go of the throw button starts the throw at whatever cook time has
                // passed.
                if (!held) StartThrow();                                // let go, wound or full
                return;
            }
            if (!_aiming) SwingHud.Prompt(SwingAsk.Aim("AIM"), SwingHud.Pri.Vehicle);
            else if (_grenade != null && !CookTaught) SwingHud.Prompt(SwingAsk.Fire("THROW"), SwingAsk.Hold(SwingBtn.RT, "LEFT CLICK", "COOK", -1f), SwingHud.Pri.Vehicle);
            else SwingHud.Prompt(SwingAsk.Fire("THROW"), SwingHud.Pri.Vehicle);
            if (_aiming) _aimWant = 1f;
            // A press arms the grenade while ignoring the player's colliders and starts cooking at
            // 0. If the button is already up that frame, it throws at once as a tap. With no
            // grenade, the held thing is thrown.
            if (_input.CarryThrowPressed && _aiming && !_void)
            {
                if (_grenade != null)
                {
                    _grenade.Arm(_motor.GetComponentsInChildren<Collider>());
                    _cookT = 0f; _ticks = 0;
                    if (!held) StartThrow();
                }
                else StartThrow();
            }
        }
        void StartThrow()
        {
            // Zeroes the throw and pose timers and records the coil at the start. The pose lasts
            // 0.5 s with the gunner, otherwise PoseAll.
            _grenadeThrowT = 0f; _poseT = 0f; _released = false;
            _coilAt0 = _coilNow;
            _poseEnd = SwingAbilityWheel.GunnerEnabled ? 0.5f : PoseAll;
            SwingSfx.Scene("whoosh", _motor.transform.position + Vector3.up * 1.6f, 0.5f, 6f, 22000f);
        }
        void Release(bool drop)            // at the point in the wind-up (or hold)
        {
            _released = true;
            float yaw = AimYaw();
            // A drop leaves from the hand, while a throw leaves from ReleasePoint along the aim
            // yaw.
            Vector3 rel = drop ? HandAt() : ReleasePoint(yaw);
            if (_grenade != null)
            {
                Vector3 v;
                if (drop)
                {
                    Vector3 fwd = new Vector3(Mathf.Sin(yaw * Mathf.Deg2Rad), 0f, Mathf.Cos(yaw * Mathf.Deg2Rad));
                    // A drop is a small lob: the body's velocity plus 1.2 forward and 0.8 up.
                    v = (_rb != null ? _rb.linearVelocity : Vector3.zero) + fwd * 1.2f + Vector3.up * 0.8f;
                }
                else { Vector3 p; Aim(rel, 2, out p); v = Solve(rel, p, true); }
                var g = _grenade;
                // Places the grenade at the release point before throwing it, ignoring the
                // player's colliders.
                g.Hold(rel, g.transform.rotation);
                g.Throw(v, _motor.GetComponentsInChildren<Collider>());
                _grenade = null; GrenadesThrown++;
                Debug.Log($"[SWING] carry · grenade {(drop ? "dropped live" : "thrown at " + v.magnitude.ToString("0.0") + " m/s")}, cooked {Mathf.Max(0f, _cookT):0.00} s, fuse left {g.FuseLeft:0.00} s");
                _cookT = -1f;
            }
            else if (_thingUp) ReleaseThing(rel);
            // Set after any release, so the same press cannot aim or throw again.
            _void = true; _voidL = true;
        }
        void PutAwayGrenade()
        {
            if (_grenade != null) _grenade.PutAway();
            // Resets both timers, so a pocketed grenade leaves no cook or throw state behind.
            _grenade = null; _grenadeThrowT = -1f; _cookT = -1f;
        }

        // Timers, face, and the flights.
        void StepThrow(float dt)
        {
            if (_poseT >= 0f)
            {
                // While a throw runs, the pose timer follows the throw timer. Otherwise it
                // advances on its own until _poseEnd, then returns to -1.
                _poseT = _grenadeThrowT >= 0f ? _grenadeThrowT : _poseT + dt;   // coupled to the wind-up while it lasts
                if (_poseT >= _poseEnd) _poseT = -1f;
            }
            StepThingFlights(dt);
            bool holding = _grenade != null || _thingUp;
            // Smoothsteps the coil. The face weight is 1 during a pose, or while holding something
            // with a smoothed coil above 0.02.
            float sm = _coilNow * _coilNow * (3f - 2f * _coilNow);
            _faceW = (_poseT >= 0f || (holding && sm > 0.02f)) ? 1f : 0f;
            _faceYaw = AimYaw();
        }
        /// <summary>
        /// Builds a three-segment smoothstep curve: start to the release value by ThrowRelease,
        /// then to the follow value by 0.3 s, then to the end value over the rest of the pose. The
        /// divisor never drops below 0.05.
        /// </summary>
        float Keys(float t, float a0, float aRel, float aFol, float aEnd)
        {
            if (t <= ThrowRelease) { float a = t / ThrowRelease; return Mathf.Lerp(a0, aRel, a * a * (3f - 2f * a)); }
            if (t <= 0.3f) { float a = (t - ThrowRelease) / (0.3f - ThrowRelease); return Mathf.Lerp(aRel, aFol, a * a * (3f - 2f * a)); }
            float b = Mathf.Clamp01((t - 0.3f) / Mathf.Max(0.05f, _poseEnd - 0.3f));
            return Mathf.Lerp(aFol, aEnd, b * b * (3f - 2f * b));
        }
        float AimYaw()
        {
            var cam = Camera.main;
            // Uses the camera's flattened forward. A camera looking almost straight down, or no
            // camera, falls back to the motor's facing.
            if (cam != null) { var fw = cam.transform.forward; fw.y = 0f; if (fw.sqrMagnitude > 1e-4f) return Mathf.Atan2(fw.x, fw.z) * Mathf.Rad2Deg; }
            return _motor != null ? _motor.FacingYaw : 0f;
        }
        Vector3 ReleasePoint(float yaw)                           // the camera's gun point in the eye, the chest-line point under the third
        {
            // In first person, it leaves just in front of the camera, a little right and low.
            if (FirstPersonNow())
            {
                var cam = Camera.main;
                if (cam != null) { var t = cam.transform; return t.position + t.right * 0.14f - t.up * 0.07f + t.forward * 0.55f; }
            }
            var upper = _rig != null ? _rig.BoneUpperBody : null;
            Vector3 chest = upper != null ? upper.position : _motor.transform.position + Vector3.up * 1.15f;
            Vector3 fwd = new Vector3(Mathf.Sin(yaw * Mathf.Deg2Rad), 0f, Mathf.Cos(yaw * Mathf.Deg2Rad));
            // Turns fwd 90° clockwise seen from above. Yaw 0 gives fwd (0,0,1) and right (1,0,0).
            Vector3 rgt = new Vector3(fwd.z, 0f, -fwd.x);
            return chest + Vector3.up * 0.62f + rgt * 0.24f + fwd * 0.66f;
        }
        bool FirstPersonNow()
        {
            return (SwingAbilityWheel.GunnerEnabled && _gunner != null && _gunner.FirstPersonActive) || SwingCameraRig.PlainFirstPerson;
        }

        // Whatever layer 2 collides with, less layers 2 and 6.
        static int GrenadeMask
        {
            get
            {
                // -1 marks the mask as not yet built. After the first call, the cached value is
                // returned.
                if (_grenadeMask != -1) return _grenadeMask;
                int m = 0;
                for (int l = 0; l < 32; l++)
                {
                    switch (l) { case 2: case 6: continue; }
                    // Adds layer l when layer 2 collides with it, skipping 2 and 6.
                    if (!Physics.GetIgnoreLayerCollision(2, l)) m |= 1 << l;
                }
                return _grenadeMask = m;
            }
        }
        // Every layer but 2 and 6.
        static int ThingMask { get { return ~((1 << 2) | (1 << 6)); } }
        bool Skip(Collider c, int kind, Transform thing)
        {
            // Skips null colliders, the player's own body, and parts of the thing itself. For kind
            // 3, it also skips whatever _passesNow accepts.
            if (c == null) return true;
            if (_motor != null && c.transform.IsChildOf(_motor.transform)) return true;
            if (thing != null && c.transform.IsChildOf(thing)) return true;
            return kind == 3 && _passesNow != null && _passesNow(c);
        }
    }
}
