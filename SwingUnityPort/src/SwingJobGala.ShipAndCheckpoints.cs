/*
 * Runs the gala job's helicopter teardown, the street-to-roof cradle, one-shot cuts and checkpoint
 * restarts. Drop, StrikeShipOnly and StrikeShip remove the ship (and with StrikeShip the police)
 * at once, while PutAwayShip waits until each is out of sight. FindFoot picks the street spot that
 * BuildCradles and BuildFootEnd build on, and StepCradle moves the player between that spot and
 * the top end. Reached only moves _stage forward and re-registers Checkpoint, whose callback Again
 * strikes the job and rebuilds it for that stage through Restore. LetGo unwinds whatever phase is
 * running when the player leaves.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingJobGala : MonoBehaviour
    {
        List<Man> _men = new List<Man>(20);
        float _loudAt = -99f, _powerAt = -99f;
        int _shotsWas = -1;
        List<(bool lines, int stage, bool heroShown, Kind kind)> _due =
            new List<(bool, int, bool, Kind)>(8);

        SwingCastDresser _dress = new SwingCastDresser("the gala");
        List<float> _policeAt2 = new List<float>(4);

        SwingJobHands _hands = new SwingJobHands();

        List<Man> _shipMen = new List<Man>(4);

        int _uSoldiers = -1, _uSwap = -1;
        Quaternion _rideRot = Quaternion.identity;
        float _rideEnd = 1f;

        int _beganFrame = -1;
        /// <summary>
        /// Last seed handed to WantLooks by Prepare; -1 means none, so the next Prepare asks again.
        /// </summary>
        int _wantedFor = -1;

        // When each ask was given, for the ask that asks AGAIN.
        List<float> _askedAt2 = new List<float>(8);

        Vector3 _herMark = new Vector3(-4.6f, 0f, 2.55f);

        float _armyAt = -1f, _sayAt = -1f;
        float _killerAt = 270f;
        readonly List<Pane> _panes = new List<Pane>(32);
        List<Gunman> _gunmen = new List<Gunman>(12);
        List<Folk> _folk = new List<Folk>(24);
        List<int> _notes = new List<int>(6);

        /// <summary>
        /// Sets the player down at _dropAt. A failed move is only logged: he is still turned,
        /// unsuited and the ship still struck.
        /// </summary>
        void Drop()
        {
            if (_motor == null) return;
            if (_motor.Seated) _motor.StandUp();   // do not tip the chair as well as the man
            _dropAt = ClearGround(_dropAt);
            string why;
            if (!SwingFastTravel.ToSpot(_motor, _dropAt, out why))
                Note("couldn't set him down: " + why);
            _motor.FaceYaw(_dropYaw);
            Suit(false);
            // Only the ship goes now; the police have their own line.
            StrikeShipOnly();
            // The police helicopter is left in the world and sent off along _n.
            if (_police != null && !_police.Down) _police.Escape(_n);
            Vector3 look = _dropAt + Vector3.up * AtTheRail;
            // Camera sits 4.6 out along _n, DoorHalf to the side and 1.7 up, looking at the drop
            // spot.
            Vector3 eye = _dropAt + _n * 4.6f + _r * DoorHalf + Vector3.up * 1.7f;
            Cut("THE SHORE", eye, look, null);
            Note("set down at the shore, the police on him");
        }
        /// <summary>
        /// Clears every ship field, so later code sees no ship and ShipStep.None.
        /// </summary>
        void StrikeShipOnly()
        {
            if (Aboard) _motor.StandUp();
            _riding = false;
            if (_seat != null) { Object.Destroy(_seat.gameObject); _seat = null; }
            if (_ship != null)
            {
                SwingReplay.Ghost(_ship.gameObject);
                Object.Destroy(_ship.gameObject);
            }
            _ship = null; _shipBody = null; _shipStep = ShipStep.None;
        }
        /// <summary>
        /// Also drops the police and the pending-ship state, so the next ship is made from scratch.
        /// </summary>
        void StrikeShip()
        {
            StrikeShipOnly();
            if (_police != null)
            {
                SwingReplay.Ghost(_police.gameObject);
                Object.Destroy(_police.gameObject);
            }
            _police = null; _policeMade = false; _shipPending = false; _shipDue = 0; _shipMen.Clear();
            _menGoneT = 0f;
        }

        // Both helicopters go once nobody is looking at them; the ship only
        // while he is not aboard it.
        void PutAwayShip()
        {
            // The helicopters are copied into locals so each deferred callback destroys the one it
            // was queued for, even if a newer ship has taken the field by then.
            SwingStoryDamChopper ship = _ship;
            if (ship != null && !Aboard)
                SwingUnseen.When(() => SwingUnseen.Of(ship.transform), () =>
                {
                    // The ship may already have been destroyed by the time it goes unseen.
                    if (ship == null) return;
                    SwingReplay.Ghost(ship.gameObject);
                    // The seat is dropped from the field because destroying the ship also destroys
                    // its children.
                    if (_seat != null && _seat.transform.IsChildOf(ship.transform)) _seat = null;
                    Object.Destroy(ship.gameObject);
                    // Clears the field only if it still holds this ship, not a replacement.
                    if (_ship == ship) { _ship = null; _shipBody = null; }
                }, ship.transform, null);
            SwingStoryDamChopper police = _police;
            if (police != null)
                SwingUnseen.When(() => SwingUnseen.Of(police.transform), () =>
                {
                    if (police == null) return;
                    SwingReplay.Ghost(police.gameObject);
                    Object.Destroy(police.gameObject);
                    if (_police == police) _police = null;
                }, police.transform, null);
        }

        void Note(string what)
        {
            Vector3 me = _motor != null ? _motor.transform.position : Vector3.zero;
            // The set-local position is added only once the set is placed.
            Debug.Log($"[SWING] job · the gala · {what} · {_phase}, stage {_stage}, him at {me:F1}"
                + (_placed ? $" ({L(me):F1} in the set)" : "")
                + $", {_t:0} s");
        }

        // The cradle's bottom end, in the street: the first clear spot of
        // pavement in front of the tower, nothing overhead.
        void FindFoot(float half)
        {
            // Tries 7 side offsets, nearest the middle first, and for each 5 distances out from
            // the tower, nearest first: 35 spots at most, the first that passes wins. With half 10
            // the first spot is 12.2 out along _n and 6.8 along -_r.
            Vector3 o2 = new Vector3(_o.x, 0f, _o.z);
            foreach (float sd in new[] { -6.8f, 0f, 6.8f, -12f, 12f, -18f, 18f })
            {
                foreach (float soff in new[] { 2.2f, 3.5f, 5f, 8f, 11f })
                {
                    Vector3 o = o2 + _n * (half + soff) + _r * sd;
                    // The street and standing-spot queries take coordinates multiplied by U, so
                    // the height is divided back.
                    o.y = SwingCityBoxes.StreetSurfaceHeightAt(o.x * U, o.z * U) / U;
                    if (!SwingOpponentAI.StandingSpotFree(o.x * U, o.z * U, o.y * U)) continue;
                    // All layers but Unity's layer 2 (Ignore Raycast) count. The capsule checks
                    // room for a body from 0.8 to 1.7 up; the ray checks for anything within 6
                    // overhead.
                    if (Physics.CheckCapsule(o + Vector3.up * 0.8f, o + Vector3.up * 1.7f, 0.7f, ~(1 << 2), QueryTriggerInteraction.Ignore)) continue;
                    if (Physics.Raycast(o + Vector3.up * 0.5f, Vector3.up, 6f, ~(1 << 2), QueryTriggerInteraction.Ignore)) continue;
                    _foot = o;
                    return;
                }
            }
            // On failure _foot keeps whatever it held before.
            Debug.LogWarning($"[SWING] job · the gala · no clear pavement at the tower's foot: the cradle stands at {_foot:F1}");
        }

        // The cradle's two ends: the top one with its davits now, the street
        // one once its spot is out of sight.
        void BuildCradles(Material steel, Material warn, Material bulb)
        {
            // One builder delegate, holding the materials, is shared by both ends.
            System.Action<Transform> Platform = new CradleBuild { steel = steel, warn = warn, bulb = bulb, set = _set, gala = this }.BuildCradle;
            Transform top = new GameObject("The cradle, up top").transform;
            top.SetParent(_set, false);
            top.localPosition = new Vector3(CradleTop.x, 0f, 11.15f);
            Platform(top);
            foreach (float side in new[] { -1.3f, AtTheRail })
            {
                SwingLairKit.Rod(_set, new Vector3(CradleTop.x + side, 0f, 10f), new Vector3(CradleTop.x + side, SoldierPace, 10f), CalmRate, steel, "Davit");
                // These arm ends at (CradleTop.x + side, SoldierPace, 11.15) are the points
                // BuildFootEnd runs its cables to.
                SwingLairKit.Rod(_set, new Vector3(CradleTop.x + side, SoldierPace, 10f), new Vector3(CradleTop.x + side, SoldierPace, 11.15f), 0.1f, steel, "Davit's arm");
            }
            Transform set = _set;
            Bounds at = new Bounds(_foot + Vector3.up * AtTheRail, new Vector3(3.6f, 2.8f, 3.6f));
            // The foot end waits until a fixed box around _foot goes unseen; if the set is gone by
            // then, nothing is built.
            SwingUnseen.When(() => at, () =>
            {
                if (set == null) return;
                BuildFootEnd(steel, warn, bulb, Platform);
            }, set, null);
        }

        // The street end, and a cable from each davit arm down to it.
        void BuildFootEnd(Material steel, Material warn, Material bulb, System.Action<Transform> Platform)
        {
            Transform foot = new GameObject("The cradle, in the street").transform;
            foot.SetParent(_set, false);
            foot.SetPositionAndRotation(_foot, Quaternion.Euler(0f, SetYaw, 0f));
            Platform(foot);
            foreach (float side in new[] { -1.3f, AtTheRail })
            {
                // The cable's low end is a point on the street cradle, brought into set-local
                // space by L.
                Vector3 low = L(foot.TransformPoint(new Vector3(side, TalkApartMax, 0f)));
                Vector3 high = new Vector3(CradleTop.x + side, SoldierPace, 11.15f);
                SwingLairKit.Quiet(SwingLairKit.Rod(_set, low, high, 0.03f, steel, "Cradle's cable"));
            }
        }

        /// <summary>
        /// The phases in which StepCradle works at all.
        /// </summary>
        bool CradleOpen => _phase == Phase.Find || _phase == Phase.Guard || _phase == Phase.Walk || _phase == Phase.Passed
            || _phase == Phase.Failed;

        // Your own steps, up the shaft and back down it.
        void StepCradle(Vector3 me)
        {
            if (!CradleOpen || SwingPlayerDamage.Dead || SwingCutscene.Playing || SwingDriver.Active
                || SwingDriver.Transitioning || _motor.Seated) return;
            Vector3 top = W(CradleTop);
            // Counts as below while within 12 above the foot spot.
            bool below = me.y < _foot.y + 12f;
            float nearBottom = Flat(me - _foot);
            if (below && _phase == Phase.Find && _todo && nearBottom < CradleShownAt && SwingHud.Play)
                SwingMarker.Post(_foot + Vector3.up * TalkLens, "THE CRADLE UP TO THE GALA", SwingMarker.Kind.Place, null, false);
            // The bottom needs him within 2.2 flat and 2.5 up or down; the top only within 2.2 in
            // 3D. If both hold, the ride goes up.
            bool atBottom = below && nearBottom < 2.2f && Mathf.Abs(me.y - _foot.y) < 2.5f;
            bool atTop = (me - top).magnitude < 2.2f;
            if (!atBottom && !atTop) return;
            _atCradle = true;
            SwingHud.Prompt(SwingAsk.Interact(atBottom ? "RIDE THE CRADLE UP" : "RIDE THE CRADLE DOWN"), SwingHud.Pri.Interact);
            if (_input == null || !_input.InteractPressed) return;
            // The press is consumed before the move, so a failed ride still eats it.
            _input.ConsumeInteract();
            // Going down lands 1.6 out along _n from the foot, not on the cradle itself.
            Vector3 dest = atBottom ? top + Vector3.up * 0.05f : _foot + _n * 1.6f + Vector3.up * 0.05f;
            string why;
            if (!SwingFastTravel.ToSpot(_motor, dest, out why))
                { Note("the cradle wouldn't go: " + why); return; }
            // He ends facing the opposite way going up and going down.
            _motor.FaceYaw(atBottom ? SetYaw + 180f : SetYaw);
            Note(atBottom ? "rode the cradle up" : "rode the cradle down");
            // The cut looks at where he lands, from beside it.
            Vector3 look = atBottom ? W(0f, TakeReach, 0f) : _foot + Vector3.up * CarefulGapMin;
            Vector3 eye = atBottom
                ? W(CradleTop.x + 1.5f, 1.9f, CradleTop.z - 0.6f)
                : _foot + _n * 5f + Vector3.up * 1.9f;
            Cut("THE CRADLE", eye, look, null);
        }

        // One shot, faded in and out.
        void Cut(string name, Vector3 eye, Vector3 look, System.Action end)
        {
            // A single shot with no cues or lines; the end action may be null.
            List<SwingCutscene.Shot> shots = new List<SwingCutscene.Shot>();
            shots.Add(SwingJobs.FilmShot(0f, AtTheRail, eye, look, 46f, name, () => look));
            List<SwingCutscene.Shot> al = shots;
            SwingCutscene.Play(name, al, new List<SwingCutscene.Cue>(), new List<SwingCutscene.Line>(), () => look,
                () => { end?.Invoke(); }, null).Fades(0.45f, 0.3f).Exposed();
        }

        // A checkpoint at its start.
        Vector3 StagePoint(int stage)
        {
            // Trace: stage 0 is the lift car; stage 1, or any later stage as Hero, is beside the
            // guarded man; non-Hero stage 2 reaches the last line; non-Hero stage 3 or more is
            // beside RailOut.
            if (stage == 0) return W(LiftCar);
            if (Hero || stage == 1) return W((Hero ? HeroHer : _herMark) + BesideHer);
            if (stage != 2) return W(RailOut + new Vector3(1.6f, 0f, -1.2f));
            return W(0f, 0f, 0.6f);
        }
        void Checkpoint()
        {
            // Re-registering means a later death restarts from the newest stage through Again.
            SwingJobs.Stage(StageWord, StagePoint(_stage), StageYaw, () => Again());
        }

        void Reached(int stage)
        {
            // E.g. at stage 2, reaching stage 1 changes nothing.
            if (stage <= _stage) return;              // going back is not a checkpoint
            _stage = stage;
            Checkpoint();
            Note("a checkpoint");
        }

        // What each start is called, for the pill.
        string StageWord
        {
            get
            {
                if (_stage == 0) return Hero ? "FIND THE SHARK MAN'S MAN" : "FIND SENATOR HALE";
                if (Hero)
                {
                    if (_stage == 1) return "THE SHARK MAN'S MAN";
                    if (_stage == 2) return "AFTER ATTACK 1";
                    return "THE HELICOPTER";
                }
                if (_stage == 1) return "TAKE THE SENATOR";
                if (_stage == 2) return "THROUGH THE GLASS";
                return "THE HELICOPTER";
            }
        }

        float StageYaw
        {
            get
            {
                if (_stage == 0) return SetYaw;
                if (!Hero && _stage != 1)
                {
                    if (_stage == 2) return SetYaw + Yaw(Vector3.right);
                    return SetYaw;
                }
                // The start point is her mark plus BesideHer, so facing -BesideHer looks back at
                // her.
                return SetYaw + Yaw(-BesideHer);
            }
        }

        // The phase each start is played in.
        Phase StagePhase
        {
            get
            {
                if (_stage == 0) return Phase.Find;
                // Every Hero stage after the first plays in Guard.
                if (Hero) return Phase.Guard;
                if (_stage >= 3) return Phase.Ship;
                if (_stage == 2) return Phase.Glass;
                return Phase.Walk;
            }
        }

        // Start at a checkpoint. The job is rebuilt behind the fade, the
        // whole cast back before the player is put down.
        void Again()
        {
            // The stage is held in a local and written back after StrikeAll, so the restart keeps
            // it whatever the strike clears.
            int at = _stage;
            StrikeAll();                              // what's in the world is old
            if (_raisedStars) { SwingWanted.Forget(); _raisedStars = false; }
            _stage = at; _t = 0;
            Stand();
            Restore(at);
            Go(Phase.Film);
            _cut = true;
            // The run picks up as if the opening film had just ended.
            FilmEnd();
            Checkpoint();
            Note("again, from the stage");
        }

        // The player leaving the job.
        void LetGo()
        {
            if (_phase == Phase.Find) return;
            // While covered, or on the very frame the job began, everything is struck without
            // failing the job.
            if (SwingJobs.Covered || Time.frameCount == _beganFrame)
            {
                StrikeAll();
                Suit(false);
                return;
            }
            if (!Live) return;
            if (_phase == Phase.Lair) LairQuit();
            if (_phase == Phase.Board) BoardCut();
            if (Aboard) Drop();
            if (_carried) SetHerDown();
            // The card time is set more than CardFor in the past.
            Go(Phase.Failed); _failed = null; _cardAt = Time.unscaledTime - CardFor - 1f;
            StopMusic(); Suit(false);
            Note("let go");
        }
        void Restore(int stage)
        {
            if (stage == 0) return;
            _found = true;
            // From stage 2 every guest but the senator is at their hiding spot, facing the set's
            // origin, hands up.
            if (stage >= 2)
                foreach (Folk f in _folk)
                    if (f.a != null && f.a != _senator)
                    {
                        Vector3 h = HideOf(f); f.a.Place(W(h), SetYaw + Yaw(-h)); f.a.HandsUp(true, 0.05f);
                    }

            if (Hero)
            {
                _killerOut = true;
                if (stage >= 2 && _killer != null)
                {
                    if (_killer.a != null) Object.Destroy(_killer.a.gameObject);
                    _folk.Remove(_killer);
                    _killer = null;
                    CallArmy(RideHoldNose);
                }
                // Stage 1 gives wave 0, stage 3 wave 2.
                _wave = stage - 1;
                return;
            }
            if (stage == 1) return;
            // Non-Hero stage 2 or more starts with the senator already carried, the doors shut and
            // the ship made.
            _carried = true;
            _senator.ghost = true;
            SwingProceduralRig rig = HisRig();
            if (rig != null) _senator.Carry(rig, 0f);
            ShutDoors();
            MakeShip(false);
            PrepStandIn();
        }
        void Restaged()
        {
            // The alarm is raised again only for stages from 2 on.
            if (_stage >= 2) Alarm();
        }

        // Near the tower, before the job starts: warm the suit, then the
        // looks for the side now in play.
        void Prepare(Vector3 me)
        {
            // Only while the job is still to do and he is within PrepAt, flat, of the foot spot or
            // the tower.
            if (!_todo || _phase != Phase.Find || (Flat(me - _foot) > PrepAt && Flat(me - _o) > PrepAt)) return;
            if (!_suitWarm)
            {
                _suitWarm = true;
                SwingCharacterSkin.Warm(SuitLook());
                // Returning here leaves the looks for a later call.
                return;
            }
            bool hero = SwingJobs.SideNow == SwingSides.Side.Military;
            // Looks are asked for again only when the seed or the side has changed.
            if (_wantedFor == SeedNext && _wantedHero == hero) return;
            _wantedFor = SeedNext;
            _wantedHero = hero;
            WantLooks(SeedNext, hero);
        }
        void StrikeSpares()
        {
            _dress.Clear();
            // Forgetting the seed makes the next Prepare ask for looks again.
            _wantedFor = -1;
        }
    }
}
