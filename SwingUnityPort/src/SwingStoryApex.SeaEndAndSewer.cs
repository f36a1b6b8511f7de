/*
 * Runs the later stretch of the tower story: the sea fight's end, the crater drop, the subway
 * line, the flooded sewer that leads out to sea, and the start of the street and eagle fights. The
 * sea body `_sea`, the man by the rocks `_seaMan`, the running film `_film`, `subwaySnake` and
 * `sewerHall` are fields shared across these methods, and each is torn down and nulled when its
 * stage ends. Control moves by `Go(Part...)`, and `StepSewerRoute` branches on the current part.
 * The usual order is Crater, then SewerLine, then Sewer, then `SeaBegin`. At the sea's end,
 * `PlaySeaEnd` calls back into `SeaEndOver`, which starts the last exchange. Progress is written
 * to `PlayerPrefs` only outside test runs, while in story and not lent.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using static Swing.UnityPort.SwingLockOn;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoryApex : MonoBehaviour, IThing
    {
        /// <summary>
        /// Closes the sea fight with a closing line and moves the story to the After part.
        /// </summary>
        private void SeaOver(string line)
        {
            // The film is stopped only while a cutscene is actually playing, but the field is
            // cleared either way.
            if (_film != null && SwingCutscene.Playing) _film.Stop(false);
            _film = null;
            // Test runs skip `SwingJobs.Done`, so the job is not recorded.
            if (!_test) SwingJobs.Done(Key, 1, FinHoldFor, false);
            else Log("a test run: nothing saved");
            // Clears the giant-tag allowance only if it still holds this story's tag, so a tag set
            // by anything else is kept.
            if (SwingGiantTags.Allow == AllowTag) SwingGiantTags.Allow = null;
            ArmyOff();
            SwingApexMegalodons.SeaHunt = false;
            SwingApexMegalodons.SeaCentre = null;

            // These end fields are set before `Go(Part.After)`, so they are in place when the part
            // switches.
            _endText = line;
            _endRings = false; _endLine = 6f;
            _seaEnded = true;
            Go(Part.After);
        }

        // ---- the sea that takes it back --------------------------------------

        private void SeaStrike(bool now)
        {
            // Tears down every piece of the sea fight: the change, the body, the megalodon hunt
            // flags and the man by the rocks. Any leftover from a previous try is cleared here.
            seaChange?.End();
            seaChange = null;
            if (_sea != null) { _sea.Dispose(); _sea = null; }
            SwingApexMegalodons.SeaHunt = false;
            SwingApexMegalodons.SeaCentre = null;
            if (_seaMan != null)
            {
                UnityEngine.Object.Destroy(_seaMan.gameObject);
                _seaMan = null;
            }
            // -1 marks the man as not yet risen; `StepSeaMan` and `SeaEndOver` test for this
            // value.
            _seaManUp = -1f; _seaManHeld = false;
            _seaDown = _seaFilmed = _seaEnded = false;
        }

        /// <summary>Steps the dead body until it has sunk out of sight. True while
        /// it's still there.</summary>
        private bool SeaAway(float dt)
        {
            // With no body there is nothing left to show, so the caller gets false.
            if (_sea == null) return false;
            // A body that is not dead is disposed at once rather than stepped, so only a dead body
            // is ever left to sink.
            if (!_sea.Dead)
            {
                _sea.Dispose(); _sea = null;
                return false;
            }
            _sea.Step(dt);
            // Once sunk, the body is dropped when the player's head is above water or when a cube
            // of side `Length` around its middle is unseen. For example, with `Length` 40 that is
            // a 40 m box.
            if (_sea.Sunk && (!SwingSwim.HeadUnder ||
                !SwingJobUnseen.Seen(new Bounds(_sea.Middle, Vector3.one * _sea.Length), null)))
            {
                _sea.Dispose();
                _sea = null;
                SeaLog("its body put away (sunk)");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Forwards the late-update pass to the body; it does nothing when there is none.
        /// </summary>
        private void SeaLate()
        {
            if (_sea != null) _sea.Late();
        }

        /// <summary>How close the foe is to the dam, from 0 (far) to 1 (near).</summary>
        private float SeaNearDam
        {
            get
            {
                // Zero outside the sea part, with no body, after the body is down, or when no dam
                // is built.
                if (_part != Part.Sea || _sea == null || _seaDown || !SwingDam.Built)
                    return 0f;
                // Flat distance to the dam top maps linearly: 150 m or less gives 1, 275 m gives 1
                // - 125/250 = 0.5, and 400 m or more gives 0.
                return Mathf.Clamp01(1f - (Flat(_sea.Middle - SwingDam.LightTop) - 150f) / 250f);
            }
        }
        /// <summary>
        /// The point the army aims at: the outfall before any body exists, the body's middle while
        /// it is up, and its top point otherwise.
        /// </summary>
        private Vector3 SeaFoe
        {
            get
            {
                if (_sea == null) return _outfall;
                return _sea.Up ? _sea.Middle : _sea.TopPoint;
            }
        }

        /// <summary>Rockets come at it while it's above water, unless the hero
        /// is riding it.</summary>
        private bool SeaArmyFires =>
            _part == Part.Sea && _sea != null && !_seaDown && _sea.Up && !(_hero && _sea.Ridden);

        /// <summary>
        /// True only for the current sea body's root transform, during the sea part.
        /// </summary>
        private bool SeaHis(Transform giant) =>
            _part == Part.Sea && _sea != null && giant != null && giant == _sea.Root;

        /// <summary>The helis circle without firing and the jets hold off
        /// while the sea fight is on.</summary>
        private void ArmySea()
        {
            // Cancels any army exit and swatter run, so nothing else takes over the helis during
            // the sea fight.
            _armyLeaving = false;
            _swatter = null;
            _swatDone = true;
            int n = 0;
            foreach (Heli h in _helis)
            {
                // Helis that are missing or down are skipped and not counted.
                if (h.c == null || h.c.Down) continue;
                n++;
                h.gun = false;
                h.c.plan = SwingStoryDamChopper.Plan.Circle;
                // Each heli's next cycle is staggered 4 to 8 s out, so they do not all change at
                // once.
                h.cycleAt = Time.time + UnityEngine.Random.Range(4f, 8f);
            }
            // The count of live helis becomes `_heliMade`. The next heli comes in 10 s if any are
            // still flying, or 4 s if none are.
            _heliMade = n;
            _heliNext = Time.time + (n > 0 ? 10f : 4f);
            _jetNext = Time.time + 24f;
        }

        /// <summary>The score for the hunt.</summary>
        private Score SeaWant()
        {
            // Down wins over a playing film, so the fall score plays even during a cutscene once
            // the body is down.
            if (_seaDown) return Score.Fall;
            return _film != null ? Score.Hush : Score.Sea;
        }

        /// <summary>The hunt's own takes when they're in the build; the crown's
        /// takes otherwise.</summary>
        private static string[] SeaTakes =>
            Resources.Load<AudioClip>("Music/sea_hunt_a") != null
                ? Turn(SeaCue, SeaTakesSet) : Turn(CrownCue, CrownTakes);

        // ---- the man by the rocks ---------------------------------------------

        private void SeaManMake()
        {
            // Any earlier man is destroyed first, so at most one exists.
            if (_seaMan != null) { Destroy(_seaMan.gameObject); _seaMan = null; }
            // A zero shore point is taken as no riprap having been placed.
            if (!SwingDam.Built || SwingDam.SpillwayShore == Vector3.zero)
            {
                SeaLog("no riprap at the dam's foot: no man by the rocks");
                return;
            }
            // Feet sit 4.7 m out along the shore heading and the rock grip 3.9 m out. The man
            // faces back toward the shore.
            Vector3 w = SwingDam.SpillwayShore;
            Vector3 d = FwdAt(SwingDam.SpillwayShoreYaw);
            _seaManFeet = w + d * 4.7f;
            _seaManYaw = SwingDam.SpillwayShoreYaw + 180f;
            _seaManRock = w + d * 3.9f;
            // The rock grip is lifted 0.55 m above the local wave surface.
            _seaManRock.y = SwingOpenSea.SeaLevel + SwingOcean.HeightAt(_seaManRock.x, _seaManRock.z) + 0.55f;
            try
            {
                // The hero run uses the shark-man look, and otherwise the colonel. A failed create
                // is logged and leaves `_seaMan` null.
                _seaMan = SwingActor.Create(Who, SwingFinalVillain.LookOf(_hero
                    ? SwingFinalVillain.Who.SharkMan : SwingFinalVillain.Who.Colonel),
                    SeaManFeetNow(), _seaManYaw, null);
            }
            catch (Exception e) { Debug.LogException(e); _seaMan = null; }
            // The man starts hidden and not risen; the "he comes up" cue in `PlaySeaEnd` reveals
            // him.
            if (_seaMan == null) return;
            _seaMan.keepHeight = true;
            _seaMan.shotproof = true;
            _seaMan.noPickUp = true;
            _seaMan.Show(false);
            _seaManUp = -1f;
            _seaManHeld = false;
        }

        /// <summary>Down with the slope under him; up with the water to his collar.</summary>
        private Vector3 SeaManFeetNow()
        {
            // Height follows the water at his feet, so he bobs with the waves.
            Vector3 f = _seaManFeet;
            float water = SwingOpenSea.SeaLevel + SwingOcean.HeightAt(f.x, f.z);
            // t stays 0 until the rise has begun, which keeps him fully under.
            float t = _seaManUp < 0f ? 0f : RoundSmooth(_seaManUp);
            // At t = 0 his feet are 3.78 m below the surface (1.38 + 2.4). At t = 1 they are 1.38
            // m below, which puts the water at his collar.
            f.y = water - 1.38f - (1f - t) * 2.4f;
            return f;
        }

        /// <summary>
        /// Drives the man each frame: his rise, his grip on the rock, and his removal once the
        /// player is far off.
        /// </summary>
        private void StepSeaMan(float dt)
        {
            if (_seaMan == null) return;
            // The rise runs from 0 to 1 over 1.3 s, and only after a cue has set it to 0.
            if (_seaManUp >= 0f && _seaManUp < 1f)
                _seaManUp = Mathf.Min(1f, _seaManUp + dt / 1.3f);
            // He is placed every step, even before rising, so he keeps tracking the water height.
            _seaMan.Ride(SeaManFeetNow(), _seaManYaw);
            // Past 0.55 of the rise he reaches for the rock once; `_seaManHeld` stops this from
            // repeating.
            if (_seaManUp >= 0.55f && !_seaManHeld)
            {
                _seaManHeld = true;
                Vector3 at = _seaManRock;
                // The grip point is copied into a local, so the reach target does not follow later
                // changes to `_seaManRock`.
                _seaMan.Reach(() => at, 0.5f);
                _seaMan.LookAt(at + Vector3.up * 0.3f, 0.2f, 75f);
            }
            // Marker and removal apply only once he is fully up and a player motor exists.
            if (_seaManUp < 1f || _motor == null) return;
            Vector3 p = _motor.transform.position;
            if (_part == Part.After || _part == Part.Apex)
            {
                // A story marker shows while the player is more than 14 m away on the flat and no
                // cutscene is playing.
                if (Flat(p - _seaManFeet) > 14f && SwingCutscene.Playing == false)
                    SwingMarker.Post(_seaManFeet + Vector3.up * 2f, Who, SwingMarker.Kind.Story, null, true);
                // In the apex part he is removed when the player is over 400 m off and he is out
                // of view.
                if (_part == Part.Apex && Flat(p - _seaManFeet) > 400f && !SwingJobUnseen.Seen(_seaMan))
                {
                    Destroy(_seaMan.gameObject);
                    _seaMan = null;
                    _seaManUp = -1f;
                    SeaLog("the man by the rocks put away (he went off)");
                }
            }
        }

        // ---- the end film: the rock over the sea ------------------------------

        private void PlaySeaEnd()
        {
            // Marks the end film as played before building it.
            _seaFilmed = true;
            Vector3 up = Vector3.up;
            // With no body, `LeapUp` stands in for the length and the player's position for the
            // top point.
            float Ls = _sea != null ? _sea.Length : LeapUp;
            Vector3 S = _sea != null ? _sea.TopPoint : _motor.transform.position;
            var shots = new List<SwingCutscene.Shot>(2);
            var cues = new List<SwingCutscene.Cue>(6);

            // Shot A looks along the body's flat heading from middle to head, or world forward
            // with no body.
            Vector3 fw = _sea != null ? FlatDir(_sea.Head - _sea.Middle) : Vector3.forward;
            Vector3 side = Vector3.Cross(up, fw);
            Vector3 center = S - up * 1f;
            var pts = new List<Vector3>(6);
            // Five candidate camera spots around and above the top point, scaled by body length.
            // `Pick` chooses among them for `center`.
            pts.Add(S + side * (0.9f * Ls) - fw * (0.3f * Ls) + up * (0.45f * Ls + 4f));
            pts.Add(S - side * (0.9f * Ls) - fw * (0.3f * Ls) + up * (0.45f * Ls + 4f));
            pts.Add(S - fw * (1.1f * Ls) + up * (0.5f * Ls + 4f));
            pts.Add(S + side * (1.2f * Ls) + up * (FinHoldFor * Ls + 5f));
            pts.Add(S - side * (1.2f * Ls) + up * (FinHoldFor * Ls + 5f));
            Vector3 camA = Pick(pts, center, 40f, 0.5f * Ls);
            // The field of view is sized to frame 1.3 body lengths at the chosen distance.
            float fov = FovFor(1.3f * Ls, (center - camA).magnitude, 0.75f, 28f, 55f);
            // Shot A runs from 0 to `RocksT1` and drifts from `camA` toward the centre by
            // `HoleBank`.
            var shotA = Shot(0f, RocksT1, camA, camA + (center - camA).normalized * HoleBank, center, fov, "STILL", 0.03f);
            shotA.room = 0.5f * Ls;
            shots.Add(shotA);

            Vector3 B;
            Vector3 target;
            // With the man present, shot B aims just above the water at his feet, 0.7 m back along
            // the shore heading, from spots 7 to 12 m out.
            if (_seaMan != null)
            {
                Vector3 outFw = FwdAt(SwingDam.SpillwayShoreYaw);
                Vector3 outSide = Vector3.Cross(up, outFw);
                float water = SwingOpenSea.SeaLevel + SwingOcean.HeightAt(_seaManFeet.x, _seaManFeet.z);
                Vector3 dry = new Vector3(_seaManFeet.x, water + 0.25f, _seaManFeet.z);
                target = dry - outFw * 0.7f + up * 0.25f;
                pts.Clear();
                pts.Add(dry + outFw * 9f + outSide * 3f + up * 0.9f);
                pts.Add(dry + outFw * 9f - outSide * 3f + up * 0.9f);
                pts.Add(dry + outFw * 12f + up * RevealStandFor);
                pts.Add(dry + outFw * 7f + outSide * 5f + up * 0.8f);
                pts.Add(dry + outFw * 7f - outSide * 5f + up * 0.8f);
                B = Pick(pts, target, 32f, 1.2f);
            }
            else { target = S; B = camA; }
            float fovB = FovFor(3.2f, (target - B).magnitude, FinHoldFor, LeapUp, 40f);
            var shotB = Shot(RocksT1, RocksT2, B, B + (target - B).normalized * RevealStandFor, target, fovB, "THE ROCKS", 0.03f);
            shotB.room = 1.2f;
            shots.Add(shotB);

            // At 3.9 s into the film the man is shown, his rise starts from 0, and a splash and
            // sound come from the water surface at his feet. If he is gone by then, nothing
            // happens.
            cues.Add(new SwingCutscene.Cue { at = 3.9f, note = "he comes up", act = () =>
            {
                if (_seaMan == null) return;
                _seaMan.Show(true); _seaManUp = 0f;
                Vector3 at = new Vector3(_seaManFeet.x,
                    SwingOpenSea.SeaLevel + SwingOcean.HeightAt(_seaManFeet.x, _seaManFeet.z), _seaManFeet.z);
                SwingBoats.Splash(at, Vector3.up * 2f, 0.7f);
                SwingSfx.Sea("resurface", at, 0.9f, 20f);
            } });

            // The camera position switches from `camA` to `B` at `RocksT1`, matching the two
            // shots.
            Func<Vector3> shoot = () => FilmNow < RocksT1 ? camA : B;
            SeaLog("THE ROCKS: over it " + (center - camA).magnitude.ToString("0") +
                " m off, then the man by the rocks at " + _seaManFeet.ToString("0") +
                " from " + (target - B).magnitude.ToString("0") + " m");
            // `SeaEndOver` runs when the film finishes.
            _film = SwingCutscene.Play("THE SEA · THE ROCKS", shots, cues, null, shoot,
                SeaEndOver, null).Fades(0.3f, FinHoldFor).Exposed();
        }

        private void SeaEndOver()
        {
            _film = null;
            // If the reveal cue never ran, the man is shown fully risen at once.
            if (_seaMan != null && _seaManUp < 0f) { _seaMan.Show(true); _seaManUp = 1f; }
            // The sea stage is stored as 2 only in a saved story run that is neither a test nor
            // lent.
            if (!_test && SwingSaveGame.InStory && !SwingSaveGame.Lent)
            { PlayerPrefs.SetInt(SeaKey, 2); PlayerPrefs.Save(); }
            LastExchangeBegin();
        }

        /// <summary>
        /// A point on the platform at a given origin, offset sideways and set at the hull floor
        /// height. The index must lie within `Origins`.
        /// </summary>
        private static Vector3 Platform(int index)
        {
            var spec = SwingSubway.Spec;
            return (SwingSubway.Origins[index] + new Vector3(
                (spec.train.trackHalf + spec.hull.X1 - 4f) * 0.5f,
                spec.hull.floorY, 0f)) / U;
        }

        /// <summary>
        /// Requires at least one origin and both the train and hull specs.
        /// </summary>
        private static bool LineReady =>
            SwingSubway.Origins.Count > 0 && SwingSubway.Spec?.train != null && SwingSubway.Spec.hull != null;
        private void PlayMapSubwayChange(string name)
        {
            // Needs two or more origins so the middle index is above zero.
            if (!LineReady || SwingSubway.Origins.Count < 2) return;
            // Uses the middle origin; for example, 5 origins gives index 2.
            int stay = SwingSubway.Origins.Count / 2;
            bool tail = name == PythonFilm;
            Vector3 platform = Platform(stay);
            // x is taken from the origin itself, and y drops by the same amount `StepSewerRoute`
            // subtracts for the rail height.
            platform.x = SwingSubway.Origins[stay].x / U;
            platform.y -= 1.4053254f;
            // Only the python film spawns the elephant, standing still on the platform facing 180.
            if (tail)
            {
                _ele = SwingElephant.Make(SwingElephant.Kind.Cow, _set, platform, 180f, 9400, SwingApexGiant.ElephantScale);
                _ele.Drive(platform, Vector3.zero, 180f, false);
            }
            // The snake gets the elephant's skin only for the python film; the last flag is set
            // for the croc film.
            subwaySnake = new SwingSubwaySnake(_motor, stay, _hero ? 2 : 1, platform,
                tail ? _ele.SkinRenderer : null, name == CrocFilm);
            // For the man replays, a failed `ReplayMan` returns before the part changes or any
            // film plays.
            if (name == SnakeManFilm || name == ManSnakeFilm)
            {
                if (!subwaySnake.ReplayMan(name == ManSnakeFilm))
                    return;
            }
            Go(Part.SewerLine);
            PlaySubwayChange(name);
        }

        /// <summary>
        /// Films a change at the replay's feet from a fixed offset. The shot lasts 4.8 s for the
        /// croc, 3.6 s for the python and 2.1 s otherwise.
        /// </summary>
        private void PlaySubwayChange(string name)
        {
            bool tail = name == PythonFilm;
            Vector3 at = subwaySnake.ReplayFeet;
            Vector3 camA = at + Vector3.right * FillSeconds + Vector3.up * 2.6f + Vector3.forward * 11f;
            if (_mapFilm) SwingJobCut.Put(_motor, camA - Vector3.up * HoleBank, at);
            var shot = Shot(0f, name == CrocFilm ? 4.8f : tail ? 3.6f : 2.1f,
                camA, camA, at, 56f, name, 0.05f);
            // Look and focus both follow the replay subject each frame instead of the fixed `at`.
            shot.lookOn = () => subwaySnake.ReplaySubject;
            shot.focusOn = shot.lookOn;
            _film = SwingCutscene.Play(name, new List<SwingCutscene.Shot> { shot },
                new List<SwingCutscene.Cue>(), null, shot.lookOn, () => _film = null, null);
        }

        /// <summary>
        /// Closes the crater and zeroes the fall before `Go`, so `StepSewerRoute` starts the crater
        /// from the closed state.
        /// </summary>
        private void ReachCrater()
        {
            StreetLetMan();
            ArmyOff();
            craterOpen = false;
            fallSpeed = 0f;
            Go(Part.Crater);
        }

        private void StepSewerRoute(Vector3 player)
        {
            // Nothing advances while the player is dead, a cutscene or title card is up, a retry
            // is running, or the subway line is not set up.
            if (SwingPlayerDamage.Dead || SwingCutscene.Playing || SwingJobs.Retrying || SwingTitleCard.Up ||
                !LineReady)
                return;
            if (_part == Part.Crater)
            {
                if (!craterOpen)
                {
                    SwingJobs.Objective(_partT < 3f ? "HE'S COME DOWN ON THE AVENUE" : "REACH THE CRATER");
                    SwingMarker.Post(_dropD, "THE CRATER", SwingMarker.Kind.Place, null, true);
                    // The floor opens only after 3 s in the part and within max(12, `_holeR` + 3)
                    // of the drop point; for example, `_holeR` 15 gives 18 m.
                    if (_partT < 3f || Vector3.Distance(player, _dropD) > Mathf.Max(12f, _holeR + 3f)) return;
                    craterOpen = true;
                    BreakCraterFloor();
                    _motor.GetComponent<SwingPlayerCombatState>()?.AddShake(FinHoldFor);
                }
                SwingJobs.Objective("DROP THROUGH TO THE TRACKS");
                SwingMarker.Post(_dropD + Vector3.down * 12f, "THE TRACKS", SwingMarker.Kind.Place, null, true);
                Vector3 tr = Platform(SwingSubway.Origins.Count / 2);
                float railY = tr.y - 1.4053254f;
                // Fall speed grows by gravity each frame, and the hole deepens by it, capped at
                // the full depth down to the rail.
                fallSpeed += Time.deltaTime * 9.81f;
                _holeDeep = Mathf.Min(_dropD.y - railY, _holeDeep + fallSpeed * Time.deltaTime);
                if (_ele != null)
                {
                    _eleRest.y = _dropD.y - _holeDeep;
                    // The elephant rides the hole's bottom down at fall speed until within 0.05 m
                    // of the rail, then stops.
                    _ele.Drive(_eleRest, _eleRest.y > railY + 0.05f ? Vector3.down * fallSpeed : Vector3.zero,
                        _eleRestYaw, false);
                }
                StepChunks(Time.deltaTime);
                // The line begins once the hole reaches the rail and the player has dropped 4 m
                // below the crater rim.
                if (_dropD.y - _holeDeep <= railY + 0.05f && player.y < _dropD.y - 4f)
                {
                    StrikeArmy(true);
                    EnterLine(false);
                }
                return;
            }
            if (_part == Part.SewerLine)
            {
                if (subwaySnake != null && !subwaySnake.Clear)
                {
                    // A change film plays only when `ChangeFilm` becomes a new non-null value, not
                    // on every step.
                    string before = subwaySnake.ChangeFilm;
                    subwaySnake.Step(player, Time.deltaTime);
                    if (subwaySnake.ChangeFilm != null && before != subwaySnake.ChangeFilm)
                        PlaySubwayChange(subwaySnake.ChangeFilm);
                    // The elephant is removed once the snake reports the arrival over.
                    if (_ele != null && subwaySnake.ArrivalOver)
                    {
                        _ele.Strike();
                        _ele = null;
                    }
                    // The hall is built once, at the breach, as soon as the snake has broken
                    // through.
                    if (subwaySnake.Broken && !sewerHall) BuildHallAt(subwaySnake.Breach);
                }
                // A cleared line leads straight into the gate, without a checkpoint.
                if (subwaySnake != null && subwaySnake.Clear) EnterGate(false);
                return;
            }
            // The player's position is taken in the hall's local frame, so every threshold below
            // is relative to the hall.
            Vector3 local = sewerHall.transform.InverseTransformPoint(player);
            sewerHall.Glimpse(local, Time.deltaTime, SewerScore);
            // The hall counts as entered once the gate is released and the player is past local z
            // -70 and within 15 m of its axis.
            if (sewerHall.GateReleased && local.z > -70f && Mathf.Abs(local.x) < 15f) enteredHall = true;
            bool croc = enteredHall && !sewerHall.Leaving && SwingCrocHall.FightingCroc != null;
            // Objectives are checked in priority order: croc fight, leaving, inside, gate open,
            // then by depth and height along the approach.
            SwingJobs.Objective(croc ? "DRIVE THE CROC BACK"
                : sewerHall.Leaving ? "FOLLOW THE CROC THROUGH THE OUTFALL"
                : enteredHall ? "SWIM THROUGH THE OUTFALL"
                : sewerHall.GateReleased ? "SWIM THROUGH THE GATE"
                : local.z < -137f ? (local.y > 44f ? "DIVE FROM THE BROKEN LEDGE" : "SWIM UNDER THE LIT OPENING")
                : local.z < -105f ? "FOLLOW THE LIGHTS TO THE GATE"
                : "CUT BOTH YELLOW HINGES");
            if (!enteredHall) return;
            // Shows the croc's life as a rounded-up percentage bar while it is fought; otherwise
            // the outfall lip is marked.
            if (croc)
            { var g = SwingCrocHall.FightingCroc; SwingHud.Status("sewer.croc", "CROCODILE", Mathf.CeilToInt(g.life) + "%", g.life / g.lifeMax, SwingUI.Ink, 10); }
            else SwingMarker.Post(sewerHall.Lip, "OUTFALL", SwingMarker.Kind.Place, null, true);
            // The sea begins when the hall reports open sea and the player is within 1 m of the
            // pipe end.
            if (sewerHall.AtSea && local.z >= sewerHall.PipeEnd - 1f)
            {
                UnderOff(SewerScore);
                SeaBegin();
            }
        }

        /// <summary>
        /// Retry entry for the line: it re-enters as a checkpoint.
        /// </summary>
        private void StartSewerLine()
        {
            EnterLine(true);
        }

        private void EnterLine(bool checkpoint)
        {
            // A checkpoint entry first clears any snake and hall left from before.
            if (checkpoint) LeaveSewer(false);
            int stay = SwingSubway.Origins.Count / 2;
            // A snake is made only when the middle index is above zero. The elephant's rest spot
            // and skin go to it only when arriving by the fall with an elephant.
            if (stay > 0)
                subwaySnake = new SwingSubwaySnake(_motor, stay, _hero ? 2 : 1,
                    checkpoint || _ele == null ? null : (Vector3?)_eleRest,
                    !checkpoint && _ele != null ? _ele.SkinRenderer : null, false);
            // Without a snake, the start falls back to the middle platform.
            Vector3 start = subwaySnake != null ? subwaySnake.Start : Platform(stay);
            if (checkpoint) SwingJobCut.Put(_motor, start, subwaySnake != null ? subwaySnake.Look : Platform(0));
            // Registers `StartSewerLine` as the retry for this stage.
            SwingJobs.Stage("THE LINE", start, 180f, StartSewerLine);
            Go(Part.SewerLine);
            // The python arrival film plays only if the snake's arrival has not already finished.
            if (subwaySnake != null && !subwaySnake.ArrivalOver) PlaySubwayChange(PythonFilm);
        }

        private void BuildHallAt(Vector3 landing)
        {
            // The hall is built only once; later calls do nothing while one exists.
            if (sewerHall) return;
            GameObject hall = new GameObject("Flooded sewer~nomerge");
            // The hall is placed 65 m below and 169 m behind the landing, turned 180 degrees.
            hall.transform.SetPositionAndRotation(landing + new Vector3(0f, -65f, -169f),
                Quaternion.Euler(0f, 180f, 0f));
            sewerHall = hall.AddComponent<SwingCrocHall>();
            sewerHall.BuildApproach();
        }

        private void StartGate() { EnterGate(true); }

        private void EnterGate(bool checkpoint)
        {
            if (!LineReady) return;
            // A checkpoint clears everything through `LeaveSewer`; otherwise only the snake is
            // closed.
            if (checkpoint) LeaveSewer(false);
            else if (subwaySnake != null) { subwaySnake.Close(); subwaySnake = null; }
            // With no hall yet, one is built from platform 0.
            if (!sewerHall) BuildHallAt(Platform(0));
            enteredHall = false;
            Go(Part.Sewer);
            Vector3 at = sewerHall.transform.TransformPoint(new Vector3(0f, 56.25f, -168f));
            if (checkpoint) SwingJobCut.Put(_motor, at, at + Vector3.back * 12f);
            SwingJobs.Stage("THE FLOODED GATE", at, 180f, StartGate);
            // The street stage is raised to 3 only if lower, so it is never lowered.
            if (!_test && SwingSaveGame.InStory && !SwingSaveGame.Lent &&
                PlayerPrefs.GetInt(StreetKey, 0) < 3)
            { PlayerPrefs.SetInt(StreetKey, 3); PlayerPrefs.Save(); }
            UnderCue(SewerScore, "CROC", -1f);
        }

        private void LeaveSewer(bool returnToPlatform)
        {
            if (subwaySnake != null) { subwaySnake.Close(); subwaySnake = null; }
            SwingSubwayEntrance.RestoreBed();
            if (sewerHall == null) return;
            // The player is moved back to platform 0 only when asked, with the line ready and the
            // player inside the hall.
            if (returnToPlatform && LineReady && sewerHall.InSet(_motor.transform.position))
            {
                Vector3 pf = Platform(0);
                SwingJobCut.Put(_motor, pf, pf + Vector3.forward * 10f);
            }
            // Deactivated first, so the hall stops acting this frame before Unity's deferred
            // `Destroy` removes it.
            sewerHall.gameObject.SetActive(false);
            Destroy(sewerHall.gameObject);
            sewerHall = null;
            UnderOff(SewerScore);
        }

        // ---- dev -------------------------------------------------------------

        public static void DevFloodGate()
        {
            // Needs the story running with a motor, a ready line and no retry in progress;
            // otherwise it shows a notice and stops.
            SwingStoryApex me = _it;
            if (!Running || me._motor == null || !LineReady || SwingJobs.Retrying)
            { SwingCompass.Say("START THE TOWER FIRST", SwingUI.Ink, 3f); return; }
            if (me._film != null && SwingCutscene.Playing) me._film.Stop(false);
            me._film = null;
            me.RoundsLetGo();
            me.Strike(true);
            me.VoiceLetGo();
            // In a story save this run becomes a test, so later steps that check `_test` write
            // nothing.
            if (SwingSaveGame.InStory) me._test = true;
            me.StartGate();
        }

        // ---- the street --------------------------------------------------------

        private static void StreetLog(string s) { Log("the street: " + s); }

        /// <summary>
        /// True only while the story exists and is in the street part.
        /// </summary>
        public static bool StreetOn =>
            _it != null && _it._part == Part.Street;
        /// <summary>
        /// With no `_from` set, the street start comes from `StreetFromY` or a saved street stage
        /// of exactly 1. Otherwise it is `_from` 3 or 4.
        /// </summary>
        private bool StartsAtStreet => _from < 0
            ? StreetFromY || (!_test && SwingSaveGame.InStory && !SwingSaveGame.Lent &&
                PlayerPrefs.GetInt(StreetKey, 0) == 1)
            : _from == 3 || _from == 4;

        /// <summary>
        /// Sets up the street fight, either taking over a given cat or placing one, then stages its
        /// retry and moves to the street part.
        /// </summary>
        private void StreetBegin(SwingBigCat cat, bool black = false)
        {
            FindTower();
            if (_set == null) _set = new GameObject("~THE TOWER~nomerge").transform;
            SwingGiantTags.Reset();
            if (SwingGiantTags.Allow == AllowTag) SwingGiantTags.Allow = null;

            // The start is the cat's feet. A black retry reuses the last street spot if one was
            // set; otherwise `StreetStartAt` is used.
            _streetL = cat != null ? cat.Feet
                : black && _streetL != Vector3.zero ? _streetL : StreetStartAt();
            _streetSet = MakeStreetSet(_streetL);
            bool ok;
            if (cat != null)
                ok = SwingRival.StreetTake(_streetSet, cat);
            else { float yaw; Vector3 claw = StreetCatSpot(black, out yaw);
                ok = SwingRival.StreetCatAt(_streetSet, claw, yaw); }
            // Without a rival, any given cat is released and put away, and the street ends at
            // once.
            if (!ok)
            {
                StreetLog("no rival in the scene to be the man: the street can't be fought (the cat goes)");
                if (cat != null) { cat.Undrive(); cat.PutAway(); }
                _st = St.None;
                StreetOver("HE'S GONE INTO THE STREETS", false);
                return;
            }
            _streetTaken = true;
            _streetMet = false;
            _st = St.Cat;
            // The first reach of the street sets the stage to 1 and saves a checkpoint, only if it
            // was below 1.
            if (!_test && SwingSaveGame.InStory && !SwingSaveGame.Lent &&
                PlayerPrefs.GetInt(StreetKey, 0) < 1)
            { PlayerPrefs.SetInt(StreetKey, 1); PlayerPrefs.Save();
              SwingSaveGame.Checkpoint();
              StreetLog("the street is his checkpoint (saved)"); }
            Vector3 retry = StreetRetrySpot;
            // The retry spot faces toward the street start.
            SwingJobs.Stage("THE STREET", retry, YawOf(_streetL - retry), StreetAgain);
            ArmyStreet();
            // The voice comes from the rival's form when it is out, or from 6 m above the street
            // start.
            ManSpeaks(() =>
            {
                if (SwingRival.StreetFormOut(out Vector3 o, out Vector3 s))
                    return s;
                return _streetL + Vector3.up * 6f;
            }, "CAT", null);
            StreetLog("begins at " + _streetL.ToString("0")
                + (cat != null ? " (THE BIG FALL's cat)"
                    : black ? " (a retry: his cat at the street's start)"
                        : " (his cat, out of his sight)")
                + "; the route " + RouteNote(_streetSet.route));
            Go(Part.Street);
        }

        // ---- the eagle ---------------------------------------------------------

        /// <summary>The eagle being fought, or null when it's down, missing,
        /// captive or ridden.</summary>
        internal static SwingGoreBody FightingEagle =>
            _it == null || _it.eagleDown || _it.chaseBird == null || _it.captive ||
            SwingGiantRide.Rides(_it.chaseBird.root) ? null : _it.chaseBird.gore;

        /// <summary>Where the eagle is on its loop around the orbit centre at a phase.</summary>
        private Vector3 EaglePath(float phase)
        {
            // The loop is an ellipse around the orbit centre: 29 m along `eagleOut` and 34 m
            // across. Phase 0 gives centre + 29·dir, and phase π/2 gives centre + 34·side.
            Vector3 dir = FlatDir(eagleOut); Vector3 side = RightOf(dir);
            return orbitCentre + dir * (29f * Mathf.Cos(phase))
                + side * (34f * Mathf.Sin(phase));
        }

        /// <summary>Adds burn to the eagle from the player's own hits, at most
        /// once every 0.3 s, between 0.1 and 0.2 a hit.</summary>
        private void HurtEagle(float force, bool his)
        {
            // Only the player's own hits count, and not while the eagle is down or ridden, or
            // within 0.3 s of the last counted hit.
            if (!his || eagleDown || SwingGiantRide.Rides(chaseBird.root) ||
                Time.time < nextEagleHit)
                return;
            nextEagleHit = Time.time + 0.3f;
            // The burn added is force × 0.12, clamped to between 0.1 and 0.2. Force 1 adds 0.12,
            // force 0.5 adds 0.1 and force 3 adds 0.2.
            eagleBurn += Mathf.Clamp(force * 0.12f, 0.1f, 0.2f);
        }
    }
}
