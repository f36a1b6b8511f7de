/*
 * Runs the subway python fight as a state machine over Beat, with the player's feet passed into
 * Step each frame. The constructor builds the snake inside a bore, keeps track positions in
 * bore-local space, and starts at Arrival, FirstPass or, for a replay, Shed. Shape changes are
 * stepped every frame, and each is ended before the next beat begins. While a change runs, the
 * rival is held through TakeMan and handed back by ReleaseMan. Roof, Escape and Cross move the
 * snake by moving the local contact point through Drive. Close tears down the snake, croc, bore,
 * score cue and any train this fight held.
 */
using System;
using UnityEngine;

namespace Swing.UnityPort
{
    // The python fight in the subway, from its arrival to the shed croc's fall through the rails.
    internal sealed class SwingSubwaySnake
    {
        /// <summary>
        /// Beats run in declared order: Arrival (only with an elephant) to FirstPass, Shrink, Man,
        /// Grow, Tracks, Roof, Escape, Dark, Cross, Fight, Shed, Clear; a shed replay starts
        /// straight at Shed.
        /// </summary>
        private enum Beat : int
        {
            Arrival,
            FirstPass,
            Shrink,
            Man,
            Grow,
            Tracks,
            Roof,
            Escape,
            Dark,
            Cross,
            Fight,
            Shed,
            Clear
        }

        /// <summary>
        /// Quiet is the number of seconds the Dark beat waits before the cross strike can fire.
        /// </summary>
        private const float Length = 22f, Quiet = 9f;
        /// <summary>
        /// One key is shared by UnderCue, UnderSting and UnderOff, so Close and Clear both stop the
        /// same score.
        /// </summary>
        private const string Score = "apex.subway.snake";
        private readonly SwingPlayerMotor motor;
        private readonly SwingPlayerCombatState combat;
        private readonly SwingSnakeBore bore;
        /// <summary>
        /// True only when no train was already held and Hold(0) succeeded; Close lets a train go
        /// only in that case.
        /// </summary>
        private readonly bool heldService;
        private readonly int rival;
        private SwingFormChange form;
        private SkinnedMeshRenderer skin;
        /// <summary>
        /// Set from TowerTake's result and cleared by ReleaseMan, so the rival is never handed back
        /// twice.
        /// </summary>
        private bool ownsMan;
        private Vector3 manFeet;
        private SwingSnake snake;
        /// <summary>
        /// Rate limit on hit damage: it refills at 0.075 per second up to 0.075, so two 0.09 wounds
        /// in one frame on a full budget add only 0.075.
        /// </summary>
        private float offBackBudget = 0.075f;
        private Beat beat;
        /// <summary>
        /// The snake's drive point in bore-local space. x runs across, y up and z along the bore;
        /// Drive replaces it every time it moves.
        /// </summary>
        private Vector3 contact;
        private Vector3 lastSkull, lastSnout, lastChest, crossEnd;
        /// <summary>
        /// along is the snake's distance along the bore during Roof and Escape; its sine's sign
        /// also picks the flinch side. damage runs from 0 to 1, and incoming is this frame's wound
        /// sum.
        /// </summary>
        private float along, turn, speed, elapsed, nextBite, damage, incoming, flinchAt;
        private bool crossContact;
        private SwingReptileRig fallingCroc;
        private float dropTime;
        /// <summary>
        /// Gives a title only during the four beats that play a shape change, and null otherwise.
        /// </summary>
        public string ChangeFilm
        {
            get
            {
                switch (beat)
                {
                    case Beat.Arrival: return "THE SUBWAY · ELEPHANT TO PYTHON";
                    case Beat.Shed: return "THE SUBWAY · PYTHON TO CROC";
                    case Beat.Shrink: return "THE SUBWAY · OUT OF THE PYTHON";
                    case Beat.Grow: return "THE SUBWAY · BACK INTO THE PYTHON";
                    default: return null;
                }
            }
        }

        public bool ArrivalOver { get { return beat != Beat.Arrival; } }
        public Vector3 Breach { get; private set; }
        public bool Broken { get; private set; }
        public bool Clear { get { return beat == Beat.Clear; } }
        /// <summary>
        /// Divides the track half-width by 6.76, the units-per-metre scale, to place the start 1.1
        /// beyond the track side at platform height, 10 back along the bore.
        /// </summary>
        public Vector3 Start { get { return bore.World(new Vector3(-SwingSubway.Spec.train.trackHalf / 6.76f - 1.1f, bore.PlatformHeight, -10f)); } }
        public Vector3 Look { get { return snake.Head; } }
        // Lights the bore around the given feet.
        public void LightTracks(Vector3 feet) { bore.LightAt(bore.Local(feet).z); }

        public SwingSubwaySnake(SwingPlayerMotor player, int middle, int man,
            Vector3? arrival = null, SkinnedMeshRenderer elephant = null, bool replayShed = false)
        {
            motor = player;
            rival = man;
            combat = motor.GetComponent<SwingPlayerCombatState>();
            SwingSubwayTrain.Unboard();
            // Hold runs only when no train is already held.
            heldService = SwingSubwayTrain.HeldTrain < 0 && SwingSubwayTrain.Hold(0);
            bore = new SwingSnakeBore(middle);
            // Without an arrival point, the snake starts at x -1.15, which is the same spot
            // FirstPass retreats to.
            contact = arrival.HasValue ? bore.Local(arrival.Value) : new Vector3(-1.15f, 0f, 0f);
            if (replayShed) contact = new Vector3(0f, 0f, bore.Mouth);
            // Flattened to the floor; every floor-level contact keeps y at 0.
            contact.y = 0f;
            snake = SwingSnake.Make(null, SwingSnake.Look.Python, Length, bore.World(contact), 180f, 4219);
            snake.Drive(bore.World(contact), Vector3.zero);
            SwingGoreBody body = snake.Body;
            // Only hits flagged as his count. Each marks a round through the body and wounds by
            // 0.004 times the force, with force floored at 0.3, so force 0.1 gives 0.0012.
            body.RoundBy = (point, direction, force, his, _, __) =>
            {
                if (!his) return;
                Vector3 axis = direction.normalized;
                body.MarkRound(point - axis, point + axis, axis, force);
                Wound(0.004f * Mathf.Max(0.3f, force));
            };
            // A strike wounds by force/1800 clamped to 0.012–0.09: force 36 gives 0.02 and force
            // 900 gives 0.09. It reports true whether or not it counted.
            body.StruckBy = (_, __, force, ___, ____, _____, ______, his) =>
            {
                if (his) Wound(Mathf.Clamp(force / 1800f, 0.012f, 0.09f));
                return true;
            };
            // Wraps the body's prior Takes check. The body then takes hits only in FirstPass,
            // Tracks, Roof, Cross and Fight, and only when the old check also agrees.
            Func<bool> takes = body.Takes;
            body.Takes = () => beat != Beat.Shrink && beat != Beat.Man && beat != Beat.Grow && beat != Beat.Arrival
                && beat != Beat.Escape && beat != Beat.Dark && beat != Beat.Shed && beat != Beat.Clear && takes();
            skin = snake.GetComponentInChildren<SkinnedMeshRenderer>();
            // With an elephant, the fight opens on a change into the snake at the contact point,
            // with the snake skin hidden until the change shows it.
            if (elephant)
            {
                manFeet = bore.World(contact);
                TakeMan(manFeet, player.transform.position);
                form = SwingFormChange.Begin("ELEPHANT", "SNAKE", manFeet + Vector3.up, false, default(Vector3));
                form.From = elephant;
                form.To = skin;
                skin.forceRenderingOff = true;
                Change(Beat.Arrival);
            }
            else Change(replayShed ? Beat.Shed : Beat.FirstPass);
            SwingStoryApex.UnderCue(Score, "SNAKE");
        }

        public Vector3 ReplayFeet { get { return bore.World(contact); } }
        public Vector3 ReplaySubject { get { return fallingCroc == null ? ReplayFeet + Vector3.up : fallingCroc.driveAt + Vector3.up; } }
        /// <summary>
        /// Returns false, changing nothing, when the rival cannot be taken; otherwise it replays
        /// the grow or shrink change at the current contact.
        /// </summary>
        public bool ReplayMan(bool grow)
        {
            manFeet = ReplayFeet;
            if (!TakeMan(manFeet, motor.transform.position)) return false;
            if (grow) GrowPython(); else ShrinkPython();
            return true;
        }

        private void ShrinkPython()
        {
            // Drops any rider before the snake shrinks away.
            SwingGiantRide.LetGoOf(snake.transform);
            form = SwingFormChange.Begin("SNAKE", null, manFeet + Vector3.up, false, default(Vector3));
            form.From = skin;
            Change(Beat.Shrink);
        }

        private void GrowPython()
        {
            // Re-anchors the snake where the man ended the Man beat, since the snake was
            // deactivated in place at the end of Shrink.
            contact = bore.Local(manFeet);
            contact.y = 0f;
            snake.gameObject.SetActive(true);
            snake.Drive(bore.World(contact), Vector3.zero);
            SwingRival.ChangeMan(manFeet, Vector3.zero);
            form = SwingFormChange.Begin(null, "SNAKE", manFeet + Vector3.up, false, default(Vector3));
            form.To = skin;
            Change(Beat.Grow);
        }

        private void OfferRide()
        {
            SwingGoreBody body = snake.Body;
            SwingGiantRide.Giant giant = SwingGiantRide.Offer(body, "SNAKE", 1f, k => snake.Flinch(1f, k));
            giant.bore = bore;
            // One skin bone per riding link, picked along the skin's bone list by the link's station.
            Transform[] pool = skin.bones;
            int links = body.plan.Count;
            giant.skinJoints = new Transform[links];
            giant.skinLast = new Quaternion[links];
            giant.skinTurn = new Quaternion[links];
            for (int link = 0; link < links; link++)
            {
                // Maps the link's station, scaled by the bone count minus 3, to a bone index. For
                // example, At 0.25 with 40 bones gives round(9.25), bone 9.
                int bone = Mathf.RoundToInt(SwingBodyPlan.Sn.At[link] * (pool.Length - 3));
                giant.skinJoints[link] = pool[bone];
            }
            giant.strideGrip = 0.045f;
        }

        private bool TakeMan(Vector3 feet, Vector3 face)
        {
            // Builds the rival's tower setup centred on the given feet, marked as on the tracks.
            SwingRival.TowerSet set = new SwingRival.TowerSet { man = rival, mid = feet, deck = feet.y, turnAt = feet, onTracks = true, kind = 3, sprays = 2, hurtEnds = 0.36f };
            ownsMan = SwingRival.TowerTake(set, feet, face);
            return ownsMan;
        }

        // Hands the rival back if this fight holds him.
        private void ReleaseMan()
        {
            if (!ownsMan) return;
            SwingRival.ChangeManEnd();
            SwingRival.TowerLet();
            ownsMan = false;
        }

        /// <summary>
        /// Always banks the amount for Step's budgeted damage, but flinches at most once per 0.28
        /// seconds.
        /// </summary>
        private void Wound(float amount)
        {
            incoming += amount;
            if (Time.time < flinchAt) return;
            flinchAt = Time.time + 0.28f;
            snake.Flinch(Mathf.Sin(along) < 0f ? -1 : 1, 0.5f);
        }

        private void Change(Beat next)
        {
            beat = next;
            // Resets elapsed, so every beat's timers count from when that beat began.
            elapsed = 0f;
        }

        public void Step(Vector3 feet, float dt)
        {
            // A non-positive dt returns early, so Drive never divides by zero.
            if (Clear || dt <= 0f) return;
            Vector3 p = bore.Local(feet);
            bool riding = SwingGiantRide.Rides(snake.transform);
            elapsed += dt;
            bore.LightAt(p.z);
            // Damage accrues only in the beats where the body takes hits.
            if (beat == Beat.FirstPass || beat == Beat.Tracks || beat == Beat.Roof || beat == Beat.Fight)
            {
                offBackBudget = Mathf.Min(0.075f, offBackBudget + dt * 0.075f);
                float room = Mathf.Min(incoming, offBackBudget);
                offBackBudget -= room;
                string by;
                // Pouring replaces the budgeted amount with a steady fill of dt / max(0.2,
                // PourSecs). With PourSecs 0.5 and dt 0.02, that is 0.04 a frame.
                if (SwingGiantRide.PouringInto(snake.transform, out by)) room = dt / Mathf.Max(0.2f, SwingGiantRide.PourSecs);
                // Outside Fight, damage is capped at 0.55, so earlier beats cannot finish the
                // snake.
                damage = Mathf.Min(beat == Beat.Fight ? 1f : 0.55f, damage + room);
            }
            incoming = 0f;

            switch (beat)
            {
                case Beat.Arrival:
                    form.Step(dt);
                    if (ownsMan) SwingRival.ChangeManShown(form.ManShown);
                    if (form.Done)
                    {
                        form.End();
                        form = null;
                        ReleaseMan();
                        Change(Beat.FirstPass);
                    }
                    break;
                case Beat.FirstPass:
                    SwingJobs.Objective("FIGHT THE PYTHON ON THE TRACKS");
                    SwingMarker.Post(snake.Head, "THE SNAKE", SwingMarker.Kind.Danger);
                    // Beyond 25 units from the head, the snake waits and the beat's timer keeps
                    // running.
                    if (Vector3.Distance(feet, snake.Head) > 25f) break;
                    {
                        Vector3 retreat = new Vector3(-1.15f, 0f, 0f);
                        // Drifts the contact point toward the retreat spot at 3 units per second
                        // in bore space.
                        if (!snake.Busy) Drive(Vector3.MoveTowards(contact, retreat, dt * 3f), Vector3.up, dt);
                        TryBite(feet, 2.8f);
                        // Holds this beat at least 4.5 seconds, unless damage has already reached
                        // 0.1.
                        if (elapsed < 4.5f && damage < 0.1f) break;
                        if (snake.Busy) break;
                        manFeet = bore.World(contact);
                        // If the rival cannot be taken, the beat stays here and retries next
                        // frame.
                        if (TakeMan(manFeet, feet))
                        {
                            ShrinkPython();
                        }
                        break;
                    }
                case Beat.Shrink:
                    form.Step(dt);
                    if (form.ManShown) SwingRival.TowerShow(0f);
                    if (form.Done)
                    {
                        form.End();
                        form = null;
                        // Hides the snake once the shrink ends; GrowPython reactivates it.
                        snake.gameObject.SetActive(false);
                        SwingRival.TowerGo();
                        Change(Beat.Man);
                    }
                    break;
                case Beat.Man:
                    SwingJobs.Objective("FIGHT THROUGH HIS SNAKES");
                    // Waits until the tower reports him gone, then takes his last feet as the
                    // place to regrow.
                    if (SwingRival.TowerGone(out manFeet))
                    {
                        GrowPython();
                    }
                    break;
                case Beat.Grow:
                    form.Step(dt);
                    SwingRival.ChangeManShown(form.ManShown);
                    if (form.Done)
                    {
                        form.End();
                        form = null;
                        ReleaseMan();
                        // The roof run starts from wherever the snake regrew along the bore.
                        along = contact.z;
                        OfferRide();
                        Change(Beat.Tracks);
                    }
                    break;
                case Beat.Tracks:
                    SwingJobs.Objective("GET ON THE SNAKE");
                    SwingHud.Prompt(SwingAsk.Press(SwingBtn.A, "SPACE", "JUMP ONTO ITS BACK"), SwingHud.Pri.Interact);
                    // Riding the snake, or damage reaching 0.22, moves the fight onto the roof
                    // run.
                    if (riding || damage >= 0.22f) Change(Beat.Roof);
                    else TryBite(feet, 3.5f);
                    break;
                case Beat.Roof:
                    Roof(p, riding, dt);
                    break;
                case Beat.Escape:
                    SwingJobs.Objective("FOLLOW THE TRACKS");
                    Escape(dt);
                    break;
                case Beat.Dark:
                    SwingJobs.Objective("FIND A WAY THROUGH");
                    // The cross strike waits for Quiet seconds. The player must also be within 4.5
                    // of the mouth along the bore, within the walls plus 1, and below the roof.
                    if (elapsed < Quiet || Mathf.Abs(p.z - bore.Mouth) >= 4.5f || Mathf.Abs(p.x) >= bore.Half + 1f || p.y >= bore.Height) break;
                    Cross(p);
                    break;
                case Beat.Cross:
                    SwingJobs.Objective("MOVE");
                    // Lunges toward crossEnd at 14 units per second.
                    Vector3 pounce = Vector3.MoveTowards(contact, crossEnd, dt * 14f);
                    Drive(pounce, Vector3.up, dt);
                    // Sweep starts after 0.06 seconds; its last positions were recorded by Cross.
                    if (elapsed > 0.06f) Sweep(feet);
                    bore.DropBarricade(elapsed);
                    if (elapsed >= 1.25f)
                    {
                        Change(Beat.Fight);
                        // The first bite of the fight comes 1.4 seconds later.
                        nextBite = Time.time + 1.4f;
                    }
                    break;
                case Beat.Fight:
                    SwingJobs.Objective(riding ? "POUR A POWER INTO ITS BACK" : "FIGHT THE SNAKE");
                    SwingHud.Status("line.python", "THE SNAKE", "", 1f - damage);
                    if (damage >= 1f || snake.Dead)
                    {
                        SwingGiantRide.Withdraw(snake.Body);
                        SwingGiantTags.RaiseBroken(snake.transform, "SNAKE", "the fight on the line");
                        Change(Beat.Shed);
                    }
                    else if (!riding && !snake.Busy)
                    {
                        // Keep the snake near the mouth, closing on the player when out of reach.
                        Vector3 watch = new Vector3(Mathf.Clamp(p.x, -bore.Half + 0.9f, bore.Half - 0.9f), 0f,
                            Mathf.Clamp(p.z, bore.Mouth - 12f, bore.Mouth + 20f));
                        // Closes in while the player is beyond 70% of reach; otherwise it holds
                        // still and bites.
                        if (Vector3.Distance(bore.World(contact), feet) > snake.Reach * 0.7f)
                        {
                            Drive(Vector3.MoveTowards(contact, watch, 4f * dt), Vector3.up, dt);
                        }
                        else
                        {
                            snake.Drive(bore.World(contact), Vector3.zero);
                            TryBite(feet, 2.8f);
                        }
                    }
                    break;
                case Beat.Shed:
                    // Builds the croc and the change only once, and also runs on a replay that
                    // starts here.
                    if (form == null && fallingCroc == null)
                    {
                        manFeet = bore.World(contact);
                        TakeMan(manFeet, feet);
                        fallingCroc = new SwingReptileRig(SwingReptileRig.SpecOf(SwingReptileRig.Kind.Crocodile), null, manFeet, 180f, 7483);
                        fallingCroc.Resize(Mathf.Clamp(SwingApexGiant.CrocScale, 2f, 7f));
                        fallingCroc.driven = true;
                        fallingCroc.driveAt = manFeet;
                        // Grounds the croc at its own driven height, so the scripted fall path
                        // sets where it stands.
                        fallingCroc.groundAt = _ => fallingCroc.driveAt.y;
                        fallingCroc.Step(0.02f, true);
                        // Kept hidden until the change asks for the new body.
                        fallingCroc.Show(false);
                        form = SwingFormChange.Begin("SNAKE", "CROCODILE", manFeet + Vector3.up, false, default(Vector3));
                        form.From = skin;
                        form.To = fallingCroc.SkinRenderer;
                    }
                    if (form != null)
                    {
                        if (form.WantNew) fallingCroc.Show(true);
                        form.Step(dt);
                        if (ownsMan) SwingRival.ChangeManShown(form.ManShown);
                        if (form.Done)
                        {
                            form.End();
                            form = null;
                            ReleaseMan();
                            snake.gameObject.SetActive(false);
                        }
                    }
                    // The rails break under the change and the croc drops through.
                    if (!Broken && (form == null || form.Erupting))
                    {
                        // The breach follows the player along the bore but stays within 56 of the
                        // mouth.
                        float entry = Mathf.Clamp(p.z, bore.Mouth - 56f, bore.Mouth + 56f);
                        Breach = bore.World(new Vector3(0f, 0f, entry));
                        bore.BreakRails(entry);
                        SwingSubwayEntrance.BreakUnder(Breach.z);
                        Broken = true;
                        if (combat) combat.AddShake(0.85f);
                        SwingSfx.Scene("debris_rain", Breach, 1f, 36f, 22000f);
                    }
                    if (Broken)
                    {
                        dropTime += dt;
                        // Falls 5t², capped at 12: 5 after one second and 12 from about 1.55
                        // seconds. After one second it also drifts back at 5 per second.
                        float drop = Mathf.Min(12f, 5f * dropTime * dropTime);
                        Vector3 fall = Breach + Vector3.down * drop + Vector3.back * Mathf.Max(0f, dropTime - 1f) * 5f;
                        // The chase speed rises over time so the croc keeps up with its falling
                        // target.
                        fallingCroc.driveAt = Vector3.MoveTowards(fallingCroc.driveAt, fall, dt * (12f + 10f * dropTime));
                        fallingCroc.Step(dt, true);
                        // Clears only after 2.3 seconds of falling, and once the player is 3 below
                        // the breach.
                        if (dropTime > 2.3f && feet.y < Breach.y - 3f)
                        {
                            SwingStoryApex.UnderOff(Score);
                            Change(Beat.Clear);
                        }
                    }
                    break;
            }
        }

        private void TryBite(Vector3 feet, float interval)
        {
            // Skips while on cooldown, mid-strike, or with the feet beyond reach plus 1.2.
            if (Time.time < nextBite || snake.Busy || Vector3.Distance(snake.Head, feet) > snake.Reach + 1.2f) return;
            // The cooldown starts only if Strike accepts. The hit callback hurts only a player who
            // is not riding and whose chest is within 2.4 of the snout.
            if (snake.Strike(feet + Vector3.up * 0.9f, () =>
                {
                    if (!SwingGiantRide.Rides(snake.transform) && Vector3.Distance(snake.Snout, motor.transform.position + Vector3.up) < 2.4f)
                        Hurt(snake.Snout - snake.Body.Middle);
                }, 0.55f))
                nextBite = Time.time + interval;
        }

        private void Roof(Vector3 p, bool on, float dt)
        {
            SwingJobs.Objective(on ? "RIDE THE SNAKE" : "CATCH THE SNAKE");
            if (on && !SwingGiantRide.GripHard) SwingHud.Prompt(SwingAsk.Hold(SwingBtn.RB, "ALT", "HOLD ON", -1f), SwingHud.Pri.Interact);
            if (!on) SwingMarker.Post(snake.Body.Middle, "THE SNAKE", SwingMarker.Kind.Danger);
            // Ridden, speed rises from 23 to 65 as along goes from 40 to 160. Otherwise it chases
            // 1.5 times the player's lead plus 12, capped at 13. For example, p.z 30 with along 20
            // gives 33, which caps to 13.
            float target = on ? Mathf.Lerp(23f, 65f, Mathf.InverseLerp(40f, 160f, along)) : Mathf.Clamp((p.z + 12f - along) * 1.5f, 0f, 13f);
            speed = Mathf.MoveTowards(speed, target, (on ? 7f : 16f) * dt);
            along = Mathf.Min(bore.Entry - 11f, along + speed * dt);
            // The turn grows only while ridden past along 20, at 0.52 per second, so a full turn
            // takes about 1.9 seconds.
            turn = Mathf.MoveTowards(turn, on && along > 20f ? 1f : 0f, dt * 0.52f);
            float a = turn * 3.1415927f;
            // facing points up at turn 0, sideways at 0.5 and down at 1.
            Vector3 facing = new Vector3(Mathf.Sin(a), Mathf.Cos(a), 0f);
            // Roll from the floor up the wall and over onto the roof as the turn goes on.
            float across = -Mathf.Sin(a) * (bore.Half - 0.4f) - (1f - turn) * (1f - Mathf.Sin(a)) * 1.15f;
            Vector3 local = new Vector3(across, (1f - Mathf.Cos(a)) * 0.5f * (bore.Height - 0.12f), along);
            Drive(local, facing, dt);
            // along is capped at Entry-11, so the run ends on reaching that cap, or when an
            // unmounted player has fallen 15 behind.
            if (along < bore.Entry - 11.01f || (!on && p.z < along - 15f)) return;
            SwingGiantRide.LetGoOf(snake.transform);
            Change(Beat.Escape);
            SwingStoryApex.UnderCue(Score, "DARK", 1.2f);
            SwingSfx.Scene("debris_rain", snake.Head, 0.9f, 18f, 22000f);
        }

        private void Escape(float dt)
        {
            // Runs at 18 per second up to 5.8 short of the mouth.
            along = Mathf.Min(bore.Mouth - 5.8f, along + dt * 18f);
            float level = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(bore.Entry - 11f, bore.Entry - 1f, along));
            // The slide to the pocket finishes by Entry-1; the descent runs from Entry+1 to
            // Entry+13.
            float down = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(bore.Entry + 1f, bore.Entry + 13f, along));
            // Slide over to the pocket, then come down off the roof onto the floor.
            Vector3 local = new Vector3(Mathf.Lerp(0f, bore.PocketX, level), (1f - down) * (bore.Height - 0.12f), along);
            // forward turns from down (clinging to the roof) through sideways to up (on the floor)
            // as the descent goes on.
            Vector3 forward = new Vector3(-Mathf.Sin(down * 3.1415927f), -Mathf.Cos(down * 3.1415927f), 0f);
            Drive(local, forward, dt);
            if (along < bore.Mouth - 5.8f) return;
            // Settles upright on the floor before the Dark beat waits.
            snake.DriveOn(bore.World(contact), Vector3.zero, Vector3.up);
            Change(Beat.Dark);
        }

        private void Drive(Vector3 point, Vector3 normal, float dt)
        {
            // Velocity is the change from the last contact divided by dt, turned into a world
            // direction.
            Vector3 pass = bore.Direction((point - contact) / dt);
            // The plain Drive is used only for floor-up normals, and never during Escape.
            if (normal.y > 0.995f && beat != Beat.Escape) snake.Drive(bore.World(point), pass);
            else snake.DriveOn(bore.World(point), pass, bore.Direction(normal));
            contact = point;
        }

        private void Cross(Vector3 player)
        {
            // The strike ends at the left wall, level with the player but within 2.8 of the mouth.
            crossEnd = new Vector3(-bore.Half + 0.85f, 0f, Mathf.Clamp(player.z, bore.Mouth - 2.8f, bore.Mouth + 2.8f));
            lastSkull = snake.Head;
            lastSnout = snake.Snout;
            // Seeds Sweep's previous positions so its first test covers the motion from the
            // strike's start.
            lastChest = motor.transform.position + Vector3.up;
            Change(Beat.Cross);
            SwingStoryApex.UnderSting(Score, "STRIKE");
            snake.Strike(bore.World(crossEnd + Vector3.up), null, 0.18f);
        }

        private void Sweep(Vector3 feet)
        {
            Vector3 chest = feet + Vector3.up;
            Vector3 head = snake.Head, snout = snake.Snout;
            bool near = NearJaw(lastSkull - lastChest, head - chest)
                || NearJaw(lastSnout - lastChest, snout - chest)
                || NearJaw(head - chest, snout - chest);
            // crossContact is only ever set, so the cross strike hurts at most once per fight.
            if (!crossContact && near)
            {
                crossContact = true;
                Hurt(bore.Direction(Vector3.left));
            }
            lastSkull = head;
            lastSnout = snout;
            lastChest = chest;
        }

        /// <summary>
        /// a and b are positions relative to the chest. The closest point on segment a→b to the
        /// chest must lie within 1.75. For example, (-2,1,0) to (2,1,0) is closest at (0,1,0),
        /// distance 1: true.
        /// </summary>
        private static bool NearJaw(Vector3 a, Vector3 b)
        {
            Vector3 d = b - a;
            return (a + d * Mathf.Clamp01(-Vector3.Dot(a, d) / Mathf.Max(0.0001f, d.sqrMagnitude))).sqrMagnitude < 1.75f * 1.75f;
        }

        private void Hurt(Vector3 direction)
        {
            // Does nothing without a combat state, while control is locked, or once the player is
            // dead.
            if (!combat || combat.ControlLocked || SwingPlayerDamage.Dead) return;
            // Flattened so the knockdown pushes only along the ground.
            direction.y = 0f;
            direction.Normalize();
            SwingPlayerDamage.Hurt(combat, 1f, "the subway python");
            combat.Knockdown(direction.x, direction.z, 0.7f, 20f, 42f);
            combat.AddShake(0.7f);
            SwingSfx.Scene("impact_body", motor.transform.position, 1f, 15f, 22000f);
        }

        // Ends the fight: finishes any change, removes the snake and croc, and lets the held train go.
        public void Close()
        {
            // Ends an unfinished change first, so neither body is left half-shown.
            if (form != null) form.End();
            form = null;
            ReleaseMan();
            if (snake)
            {
                SwingGiantRide.Withdraw(snake.Body);
                snake.Gone();
                snake = null;
            }
            if (fallingCroc != null) fallingCroc.Destroy();
            bore.Close();
            // Lets go only if this fight took the hold and train 0 is still the held one.
            if (heldService && SwingSubwayTrain.HeldTrain == 0) SwingSubwayTrain.LetItGo();
            SwingStoryApex.UnderOff(Score);
        }
    }
}
