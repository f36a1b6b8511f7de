using UnityEngine;

namespace Swing.UnityPort
{
    // Members the warehouse pieces call that no other piece declares.
    public sealed partial class SwingStoryWarehouse : MonoBehaviour
    {
        // Trim boxes with no solid flag are decoration: no collider (chosen).
        Transform Box(Transform parent, string name, Material m, Vector3 centre, Vector3 size)
            => Box(parent, name, m, centre, size, false);

        Transform BoxMM(Transform parent, string name, Material m, float x0, float x1, float y0, float y1, float z0, float z1)
            => BoxMM(parent, name, m, x0, x1, y0, y1, z0, z1, false);

        // A blow with no heard flag is one the player hears (chosen).
        private void Blow(Vector3 l, float side, float amount, float reach, Way way, float bruise)
            => Blow(l, side, amount, reach, way, bruise, true);

        /// <summary>Switches the player's powers on or off through the wheel's story block.</summary>
        void Powers(bool on)
        {
            SwingAbilityWheel.StoryBlock = !on;
            _powersOff = !on;
        }

        /// <summary>While held, fire and arcs don't shove the player.</summary>
        void HoldShove(bool hold)
        {
            SwingFirePower.StoryNoShove = hold;
            SwingElectricArc.StoryNoShove = hold;
        }

        /// <summary>The floor guards leave: their unit is cleared out of sight.</summary>
        void GuardsAway()
        {
            if (_guardUnit < 0) return;
            SwingArmy.ClearUnseen();
            _guardUnit = -1;
        }

        /// <summary>Respawns land on the current chapter's spot while the set stands.</summary>
        Vector3? RespawnHere()
        {
            if (_set == null) return null;
            SpotFor(_at, out var at, out _);
            return at;
        }

        /// <summary>
        /// The player's spot per chapter: 0 outside the front of the building (chosen: just past
        /// the building's south edge), otherwise on the desk's mark in front of the glass.
        /// </summary>
        static void SpotFor(int chapter, out Vector3 at, out float yaw)
        {
            if (chapter <= 0)
            {
                at = W(0f, Apron, -34.5f);
                yaw = YawOf(Vector3.forward);
                return;
            }
            at = DeskMark;
            yaw = DeskYaw;
        }

        /// <summary>A round stopped in the glass: the time of the latest one.</summary>
        void RoundInGlass() { _lastStarAt = Time.time; }

        /// <summary>The arrival cut ended or was skipped: the player has to get out of the car.</summary>
        void Arrived()
        {
            if (_phase != Phase.Arrive) return;
            _cut = null;
            SwingMusic.Hush = false;
            if (_watching) { EndWatch(); return; }
            _phase = Phase.GetOut; _phaseT = 0f;
        }

        // ---------------- the chapter's driver ----------------

        /// <summary>Floor guards standing when the floor began; fewer left means he fought them.</summary>
        private int _menAt;

        /// <summary>When the defy moment was armed: the nudge clock.</summary>
        private float _defyAt;

        /// <summary>
        /// Stages the chapter for a path (1: the couch deal taken, 2: refused). Standing only
        /// raises the set as the story left it (the glass gone, the room wrecked) for the next
        /// chapter; otherwise the saved checkpoint picks the first phase.
        /// </summary>
        void Make(int path, bool stand)
        {
            if (!Frame()) { Log("no warehouse in this city: nothing staged"); return; }
            StrikeAll();
            _watching = false;
            _path = path;
            _motor = FindFirstObjectByType<SwingPlayerMotor>();
            _at = PlayerPrefs.GetInt(AtKey, 0);
            BuildSet();
            MakeShark();
            StandDoorMan();
            if (SwingPlayerDamage.RespawnOverride == null) SwingPlayerDamage.RespawnOverride = RespawnHere;
            if (stand || _at >= 3)
            {
                // The room as he left it: the doors shut, the charges gone off, the glass through.
                ShutDoors(true); BayShut(true); TrapOpen(true); SubGone(); Wreck(true);
                if (_shark != null) _shark.Show(false);
                PremeltGlass();
                _phase = Phase.Over; _phaseT = 0f;
                Log("stood as the story left it (path " + path + ")");
                return;
            }
            HoldSwat(true);
            _fight = PlayerPrefs.GetInt(FoughtKey, 0) == 1;
            if (_at >= 2)
            {
                // The checkpoint at the glass: he's gone, the room sealed, the glass still to break.
                ShutDoors(true); BayShut(true); TrapOpen(true); SubGone(); Wreck(true);
                if (_shark != null) _shark.Show(false);
                ToSpot(HisMark, HisYaw);
                Powers(true);
                if (Defied) DefyArm(false); else HandFire();
                HoldShove(true);
                _phase = Phase.Melt; _phaseT = 0f;
                Log("from the checkpoint: BREAK THROUGH THE GLASS");
                return;
            }
            Powers(false);                                   // the dart's still in him
            if (_at == 1)
            {
                ShutDoors(true); BayShut(true); DoorUnlock(true);
                ToOffice();
                return;
            }
            SwingArmy.Begin(SwingStoryDam.Villain);
            StandGuards();
            _menAt = SwingArmy.LeftIn(_guardUnit);
            _phase = Phase.Arrive; _phaseT = 0f;
            PlayArrival();
        }

        /// <summary>Into the office: the checkpoint, and his scene for the path taken.</summary>
        void ToOffice()
        {
            _at = 1; Save();
            if (_fight && !_watching) { PlayerPrefs.SetInt(FoughtKey, 1); PlayerPrefs.Save(); }
            _monitorsWanted = true;
            if (_path == 1) PlayOfficeAccept();
            else if (_fight) PlayOfficeDecline();
            else PlayOfficeWalked();
        }

        void Update()
        {
            if (_set == null) return;
            // Out of a story game (and not just watching) the chapter comes down.
            if (!_watching && !SwingSaveGame.InStory) { if (_powersOff) Powers(true); StrikeAll(); return; }
            float dt = Time.deltaTime;
            _t += dt; _phaseT += dt;
            if (_motor == null) _motor = FindFirstObjectByType<SwingPlayerMotor>();
            Vector3 me = _motor != null ? _motor.transform.position : HisMark;
            StepSet(dt, me);
            StepGlass(dt);
            StepSmoke(dt);
            StepFall(dt);
            if (_watching) return;                           // a watch moves nothing of the story
            switch (_phase)
            {
                case Phase.GetOut:
                    if (!SwingDriver.Active) { _phase = Phase.Floor; _phaseT = 0f; Log("out of the car: the floor"); }
                    break;
                case Phase.Floor:
                    StepFloor(me);
                    break;
                case Phase.Shoot:
                    // Once the shower has stopped (no new round in the glass for 2.5 s) or 20 s
                    // have passed, he gets his one more chance (both chosen).
                    bool hit = _stars.Count > _starsAtShoot && _lastStarAt > 0f;
                    if ((hit && Time.time - _lastStarAt > 2.5f) || _phaseT > 20f)
                    {
                        SwingPlayerDamage.Heal();
                        PlayChance();
                    }
                    break;
                case Phase.Talk:
                    if (_shattered) { PlayDrop(true); break; }
                    // He claps on while the partner takes it in, checks his watch, then goes
                    // (timings chosen).
                    if (_phaseT < _talkAt) break;
                    if (_talkStep == 0) { _talkAt = _phaseT + 6f; _talkStep = 1; }
                    else if (_talkStep == 1) { Clap(false); Watch(true); _talkAt = _phaseT + 1.5f; _talkStep = 2; }
                    else PlayDrop(false);
                    break;
                case Phase.Refused:
                    // The glass is his to try; the power going (or the glass) ends his patience.
                    if (_powerOff || _shattered) { PlayDrop(true); break; }
                    if (_refStep == 0 && _phaseT > 1.5f) { Watch(true); _refStep = 1; _refAt = _phaseT; }
                    else if (_refStep == 1 && _phaseT - _refAt > 6f) { Watch(false); Tap(true); _refStep = 2; }
                    break;
                case Phase.Melt:
                    if (_shattered || MeltedThrough)
                    {
                        _phase = Phase.Leaving; _phaseT = 0f;
                        Log("the glass " + ThroughBy + ": through, after him");
                    }
                    break;
                case Phase.Leaving:
                    if (InHisHalf(me)) Finish();
                    break;
            }
        }

        /// <summary>The floor: into the building (the big doors shut behind him), up the stair,
        /// the office door opens at the landing, and his side of the glass is the office.</summary>
        void StepFloor(Vector3 me)
        {
            if (!_fight && _guardUnit >= 0 && SwingArmy.LeftIn(_guardUnit) < _menAt) { _fight = true; Log("he's fighting the floor"); }
            if (!_floorClear && _guardUnit >= 0 && SwingArmy.LeftIn(_guardUnit) == 0) { _floorClear = true; Log("the floor's clear"); }
            if (!_inside && Inside(me) && !SwingDriver.Active)
            {
                _inside = true;
                ShutDoors(false, true);
                BayShut(true);
            }
            if (_good != null && !_saidGood && Flat(_good.Feet - me) < AtHand)
            {
                _saidGood = true;
                GuardSays(_good, "ch2_door_up", "He's expecting you. Up you go.");
            }
            if (OnLanding(me)) DoorUnlock(false);
            if (InPlayersHalf(me)) ToOffice();
        }

        /// <summary>Through the glass: the chapter is done and its globals handed back.</summary>
        void Finish()
        {
            _phase = Phase.Over; _phaseT = 0f;
            _at = 3; Save();
            HoldShove(false);
            HoldSwat(false);
            if (_liveHush) { SwingMusic.Hush = false; _liveHush = false; }
            Log("through the glass: the chapter's done");
        }

        void LateUpdate()
        {
            // Arms and slung rifles go on over this frame's animated pose.
            if (_set == null) return;
            StepSharkArms(Time.deltaTime);
            StepCrewRifles();
        }

        void OnGUI() => DrawOverlay();

        /// <summary>
        /// Arms the defy-the-glass moment on the refusing path: the live locks hold the glass
        /// until the power goes. told: the player has already been told how (no nudge then).
        /// The nudge clock starts now; ELECTRIC, if he has it, is pulsed on the wheel.
        /// </summary>
        void DefyArm(bool told)
        {
            _glassTold = told;
            _defyAt = Time.time;
            _defy = Defied && !_powerOff;
            if (_defy && HasElectric) SwingAbilityWheel.Pulse("ELECTRIC", 6f);
        }

        /// <summary>The HUD's objective for the phase.</summary>
        string Line(Vector3 me)
        {
            switch (_phase)
            {
                case Phase.GetOut: return "GET OUT OF THE CAR";
                case Phase.Floor: return _inside ? "GO UP TO THE OFFICE" : "GO INTO THE WAREHOUSE";
                case Phase.Shoot: return "SHOOT AT THE GLASS";
                case Phase.Talk: return "HEAR HIM OUT";
                case Phase.Refused:
                case Phase.Melt:
                    if (Defied && !_powerOff && !_shattered && !_glassTold && Time.time - _defyAt > DefyNudge)
                        return "GET THROUGH THE GLASS  ·  OVERLOAD ITS MAG-LOCK";
                    return _phase == Phase.Melt ? "BREAK THROUGH THE GLASS" : "GET THROUGH THE GLASS";
                case Phase.Leaving: return "GO THROUGH THE GLASS";
                default: return null;
            }
        }

        /// <summary>The button prompt for the phase.</summary>
        bool Ask(Vector3 me, out string key, out string what)
        {
            key = what = null;
            switch (_phase)
            {
                case Phase.GetOut:
                    key = SwingPrompt.Interact; what = "GET OUT";
                    return true;
                case Phase.Refused:
                case Phase.Melt:
                    if (_shattered) return false;
                    if (Defied && !_powerOff)
                    {
                        if (SwingAbilityWheel.SelectedName != "ELECTRIC") return false;
                        key = SwingPrompt.RT; what = "HOLD  ·  OVERLOAD THE LOCKS";
                        return true;
                    }
                    if (SwingAbilityWheel.SelectedName != "FIRE") return false;
                    key = SwingPrompt.RT; what = "HOLD  ·  MELT THE GLASS";
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>The waypoint for the phase: the stair and office door, the glass, the gap.</summary>
        bool MarkAt(Vector3 me, out Vector3 at, out Vector3 floor, out string label, out bool column)
        {
            at = floor = Vector3.zero; label = null; column = false;
            if (_set == null) return false;
            switch (_phase)
            {
                case Phase.Floor:
                    bool up = OnStair(me) || OnLanding(me);
                    floor = up ? W(-3.5f, Yf, 23f) : W(StairFootX, Apron, StairZ);
                    label = up ? "THE OFFICE" : "THE STAIR";
                    column = !up;
                    break;
                case Phase.Refused:
                case Phase.Melt:
                    if (Defied && !_powerOff && _panel != null) { floor = _panel.position; label = "MAG-LOCK"; }
                    else { floor = W(GXm, Yf, 27.95f); label = "THE GLASS"; }
                    break;
                case Phase.Leaving:
                    var gap = GlassGap();
                    floor = gap != Vector3.zero ? gap : W(GXm, Yf, 27.95f);
                    label = "THROUGH";
                    break;
                default:
                    return false;
            }
            at = floor + Vector3.up * 1.5f;
            return true;
        }
    }
}
