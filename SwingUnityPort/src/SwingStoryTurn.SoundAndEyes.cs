using System;
using System.Collections.Generic;
using Swing;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoryTurn : MonoBehaviour
    {
        private void LateUpdate()
        {
            // While idle, the only sound kept is the float pad under the title card; once the card
            // is down, the first idle frame turns everything off and later idle frames do nothing
            // more.
            if (_part == Part.Idle)
            {
                if (_sndOn && _score == Score.Float && SwingTitleCard.Up)
                {
                    SwingMusic.CueUnder(1f);
                    return;
                }
                if (_sndOn) SoundOff();
                return;
            }
            StepEyes();
            if (_motor == null) return;
            if (!_sndOn)
            {
                _sndOn = true;
                // The delegate is made once and kept, so SoundOff can compare it by reference and
                // clear SwingSfx.StepUnder only if it is still ours.
                _stepUnder ??= StepUnder;
                SwingSfx.StepUnder = _stepUnder;
            }
            // Comparing against the part last heard rather than the last frame's part means a jump
            // straight past a part still runs the cleanup for the one actually left.
            if (_part != _sndPart) PartChanged(_part);
            Vector3 me = _motor.transform.position;
            // -1 stands for "no film clock"; every step below treats a negative ft as "not timed
            // by a cutscene".
            float ft = _film != null && SwingCutscene.Playing ? _film.Now : -1f;
            StepScore(me, ft);
            StepWing(me, ft, Time.deltaTime);
            switch (_part)
            {
                case Part.Contained: StepWake(); break;
                case Part.Beam: StepBeamSound(ft); break;
                case Part.Escape: StepPanelSound(); break;
                case Part.Out: StepOutSound(); break;
                case Part.Float: StepFloatSound(ft); break;
            }
        }

        private void PartChanged(Part to)
        {
            Part from = _sndPart;
            _sndPart = to;
            // A part left takes whatever it alone was playing with it.
            if (from == Part.Escape) Stop("turn_panel_short");
            // The derelict hall also left the RUSH behind: a few seconds of emptying noise salted over
            // the whump, the pulse and the float, with no cause.
            if (from == Part.Out)
            {
                Stop("turn_alarm_tone");
                Stop("turn_water_rush");
            }
            // The column and the arc are the windup's, not the float's: left running they carry a
            // roaring global drone over every step under the water and a crackle over the cutscene.
            if (from == Part.Beam)
            {
                Stop("turn_column_roar");
                Stop("turn_arc_loop");
            }
            switch (to)
            {
                case Part.Walk:
                    // Everything on the shelf where we stand, and a long fuse on each of it.
                    _pawed.Clear();
                    _bedK = 1f;
                    float now = Time.time;
                    _filterAt = now + UnityEngine.Random.Range(4f, 9f);
                    _breathAt = now + 3f;
                    _eagleAt = now + 2f;
                    _rumbleAt = now + 4f;
                    _megAt = now + UnityEngine.Random.Range(6f, 12f);
                    break;
                case Part.Contained:
                    _woke = false;
                    _breathNext = 0f;
                    break;
                case Part.Beam:
                    _sndWind = _sndBrown = false;
                    _sndSurge = 0;
                    break;
                case Part.Out:
                    _hallGave = false;
                    _hallBursts = 0;
                    _hallBurstAt = Time.time + 4f;
                    break;
                case Part.Float:
                    _floatCued = _bubbled = false;
                    _floatEnd = FloatEnd();
                    _sinkAt = 0f;
                    _finAny = Time.time;
                    _floatMusic = MusicFloat;
                    _floatTop = FloatResolve;
                    // 99 reads as far away and -9 as long silent, so no shark pass fires on the
                    // first frames under water and any shark may sound at once.
                    for (int i = 0; i < _finD.Length; i++) { _finD[i] = _finWas[i] = 99f; _finSaid[i] = -9f; }
                    break;
                case Part.Cards:
                    // The cards are their own music: the room's beds stop under them.
                    foreach (string s in Beds) Stop(s);
                    break;
            }
        }

        /// <summary>Everything off.</summary>
        private void SoundOff()
        {
            _sndOn = false;
            foreach (string s in Beds) Stop(s);
            // Leaves the hook alone if something else has since set its own footstep reader.
            if (_stepUnder != null && SwingSfx.StepUnder == _stepUnder) SwingSfx.StepUnder = null;
            SwingMusic.CueThroughCard(false, Key);
            SwingMusic.CueOff(Key);
            SwingMusic.CueHush(false, Key);
            _score = Score.Game;
            _sndPart = Part.Idle;
        }

        // -- the score ---------------------------------------------------------

        /// <summary>The music layers follow the turn: a drone in the hall and at the desk, dread
        /// under the beam, and the float music that goes through the card screen.</summary>
        private void StepScore(Vector3 me, float ft)
        {
            Score want;
            switch (_part)
            {
                case Part.ToDam: want = _island ? Score.Game : Score.Hush; break;
                case Part.Walk:
                case Part.Desk: want = Score.Drone; break;
                case Part.Beam: want = ft >= 0f && ft < BQuiet ? Score.Dread : Score.Game; break;
                case Part.Waking:
                case Part.Contained: want = Score.Hush; break;
                case Part.Float:
                // Float is only kept, never started, here: ScoreTo(Score.Float) comes from
                // StepFloatSound when the music's cue time is reached, so until then these parts
                // play the game's music.
                case Part.Cards: want = _score == Score.Float ? Score.Float : Score.Game; break;
                default: want = Score.Hush; break;
            }
            // BeamWant may override the part's choice, so the score can still change within one
            // part.
            want = BeamWant(want, ft);
            if (want != _score) ScoreTo(want, ft);
            if (_score == Score.Drone)
            {
                SwingMusic.CueUnder(DroneK(me, ft));
                return;
            }
            if (_score == Score.Float)
            {
                SwingMusic.CueUnder(_part == Part.Float ? 0.8f : 1f);
                return;
            }
            if (_score == Score.Beam) BeamKeep(ft, false);
        }

        private void ScoreTo(Score want, float ft)
        {
            _score = want;
            switch (want)
            {
                case Score.Game:
                    SwingMusic.CueOff(Key);
                    SwingMusic.CueHush(false, Key);
                    break;
                case Score.Hush:
                    SwingMusic.CueOff(Key);
                    SwingMusic.CueHush(true, Key);
                    break;
                case Score.Drone:
                    SwingMusic.Cue(MusicDrone, Key);
                    break;
                case Score.Dread:
                    SwingMusic.Cue(MusicDread, Key);
                    // Joining the stinger late seeks the whole pad forward.
                    if (ft > 0.05f) SwingMusic.CueSeek(ft, Key);
                    break;
                case Score.Float:
                    SwingMusic.Cue(string.IsNullOrEmpty(_floatMusic) ? MusicFloat : _floatMusic, Key);
                    SwingMusic.CueThroughCard(true, Key);
                    break;
                case Score.Beam:
                    BeamOn(ft);
                    break;
            }
            Log("score: " + want);
        }

        /// <summary>
        /// The drone's level: set by the desk scene's clock at the desk, otherwise by how near the
        /// desk stand he is inside the dam.
        /// </summary>
        private float DroneK(Vector3 me, float ft)
        {
            if (_part == Part.Desk)
            {
                // Outside the desk film's first stretch (no clock, or at or past DeskMan) the
                // drone sits at the BeamTight level.
                if (ft < 0f || ft >= DeskMan) return BeamTight;
                return BlastGo;
            }
            if (!SwingDam.ApexIn(me)) return 0.3f;
            // Flat distance to the desk stand, less 3 m of full level, maps over HallU to a level
            // between BlastGo at the stand and 0.3 far off.
            return Mathf.Lerp(BlastGo, 0.3f, Mathf.Clamp01((Flat(me - SwingDam.ApexDeskStand) - 3f) / HallU));
        }

        // -- the hall's own noise ----------------------------------------------

        /// <summary>The hall's beds: its hum, its pumps and the nearest water tank's bubbles, faded by
        /// where he stands and which part this is.</summary>
        private void StepWing(Vector3 me, float ft, float dt)
        {
            float near;
            // Relies on the Part enum's order: the hall is heard only for parts from Walk to
            // Grant.
            if (_part >= Part.Walk && _part <= Part.Grant)
            {
                if (!SwingDam.ApexIn(me) && (_part == Part.Walk || _part == Part.Out))
                    near = Mathf.Clamp01(1f - Flat(me - SwingDam.ApexDoorAt) / 18f) * 0.5f;
                else
                    near = 1f;
            }
            else
            {
                near = 0f;
            }
            bool dead = (_part == Part.Beam && ft >= BQuiet) || _part == Part.White || _part == Part.Card;
            float bed = dead ? 0f
                : _part == Part.Desk && ft >= DeskMan ? 0.35f
                : _part == Part.Beam ? (ft >= BWind ? JetLife : 1f)
                : _part >= Part.Escape ? 0.6f : 1f;
            // In the silent stretches the big hums are still sent a zero level every frame so they
            // fade out over 14 s rather than hanging on.
            if (dead)
            {
                Vector3 hold = SwingDam.ApexHold;
                SwingSfx.LoopAt("turn_emitter_hum", 0f, hold, 7f, 1f, 14f);
                SwingSfx.LoopAt("aquarium_hum", 0f, hold, 40f, 1f, 14f);
                SwingSfx.LoopAt("core_hum", 0f, hold, 16f, 0.8f, 14f);
            }
            // A dead bed cuts at once; otherwise the level falls at 0.45 per second and rises at
            // BlastSlow per second.
            _bedK = bed <= 0f ? 0f : Mathf.MoveTowards(_bedK, bed, dt * (bed < _bedK ? 0.45f : BlastSlow));
            float k = near * _bedK;
            float fade = bed <= 0f ? 14f : SeaDrag;
            SwingSfx.LoopAt("turn_hall_hum", k, SwingDam.ApexAt(86f, 3f, 50f), 30f, 1f, fade);
            SwingSfx.LoopAt("turn_hall_pumps", k, SwingDam.ApexAt(86f, 5f, 62f), 24f, 1f, fade);
            SwingDam.ApexTank wet = null;
            float best = 1e9f;
            foreach (SwingDam.ApexTank t in SwingDam.ApexTanks)
            {
                if (!t.water) continue;
                // Squared distance is enough to find the nearest and saves the square root.
                float d = (t.front - me).sqrMagnitude;
                if (d >= best) continue;
                best = d;
                wet = t;
            }
            if (wet != null)
                SwingSfx.LoopAt("turn_tank_bubbles", k, wet.front + Vector3.up * 1.2f, 6f, 1f, fade);
            if (_part == Part.Walk || _part == Part.Contained || (_part == Part.Desk && ft >= 0f && ft < DeskMan))
                StepTankLife(me, near);
        }

        private static bool Beast(SwingDam.ApexTank t)
        {
            return t.kind == "lion" || t.kind == "tiger" || t.kind == "bears"
                || t.kind == "silverback" || t.kind == "wolves";
        }

        /// <summary>
        /// The exhibits' own noise: a paw on the glass the first time each beast is passed close by,
        /// breathing from the nearest beast, the eagles' wings, the elephant's rumble, a tank filter,
        /// and the meg passing behind the far wall.
        /// </summary>
        private void StepTankLife(Vector3 me, float k)
        {
            if (k <= 0.05f || SwingDam.ApexTanks.Count == 0) return;
            float now = Time.time;
            Vector3 up = Vector3.up;
            foreach (SwingDam.ApexTank t in SwingDam.ApexTanks)
            {
                // Each beast pawns the glass at most once per Walk, as _pawed is only cleared on
                // entering Walk; a failed 70% roll still counts as its one chance.
                if (!Beast(t) || _pawed.Contains(t) || Flat(t.front - me) > 3.2f) continue;
                _pawed.Add(t);
                if (UnityEngine.Random.value < 0.7f)
                    SwingSfx.Scene("turn_paw_glass", t.front + up * UnityEngine.Random.Range(0.6f, 1.3f), k, 5f);
            }
            if (now >= _breathAt)
            {
                _breathAt = now + UnityEngine.Random.Range(5f, 9f);
                // Wolves are beasts for the paw but are left out of the breathing.
                SwingDam.ApexTank b = NearestTank(me, "lion", "tiger", "bears", "silverback");
                if (b != null && Flat(b.front - me) < 12f)
                    SwingSfx.Scene("turn_beast_breath", b.front + up * 0.9f, k, 6f);
            }
            if (now >= _eagleAt)
            {
                _eagleAt = now + UnityEngine.Random.Range(6f, BLever);
                SwingDam.ApexTank e = SwingDam.ApexTankOf("eagles");
                if (e != null && Flat(e.front - me) < 14f)
                    SwingSfx.Scene("turn_eagle_wings", e.front + up * UnityEngine.Random.Range(SeaDrag, 3f), k, 7f);
            }
            if (now >= _rumbleAt)
            {
                _rumbleAt = now + UnityEngine.Random.Range(8f, 14f);
                SwingDam.ApexTank el = SwingDam.ApexTankOf("elephant");
                if (el != null && Flat(el.front - me) < BHit)
                    SwingSfx.Scene("turn_elephant_rumble", el.front + up * 2.5f, k, 12f);
            }
            // A filter clanking in a tank picked at random.
            if (now >= _filterAt)
            {
                _filterAt = now + UnityEngine.Random.Range(12f, BHit);
                // The tank is picked before the distance check, so a far pick is a silent turn
                // until the next timer.
                SwingDam.ApexTank f = SwingDam.ApexTanks[UnityEngine.Random.Range(0, SwingDam.ApexTanks.Count)];
                if (Flat(f.front - me) < BArc)
                    SwingSfx.Scene("turn_tank_filter", f.front + up * 0.4f, k, 8f);
            }
            if (now >= _megAt)
            {
                _megAt = now + UnityEngine.Random.Range(16f, 28f);
                // Through the far wall of the shelf, where the aquarium corridor is.
                float v = MegWindowV();
                if (Flat(SwingDam.ApexAt(86f, HallR, v) - me) < FloatEpicTop)
                    SwingSfx.Scene("turn_meg_pass", SwingDam.ApexAt(UnityEngine.Random.Range(80f, 92f), HallR, v), k, 16f);
            }
        }

        /// <summary>The meg's lane along the hall: just ahead of the near face of its window.</summary>
        private static float MegWindowV()
        {
            // Turns the meg's floor position into the hall's third ApexAt coordinate by projecting
            // onto that axis, then steps back half the meg's depth plus 0.2 m.
            Vector3 a = SwingDam.ApexAt(0f, 0f, 0f);
            Vector3 b = SwingDam.ApexAt(0f, 0f, 1f) - a;
            return Vector3.Dot(SwingDam.ApexMegFloor - a, b.normalized) - SwingDam.ApexMegSize.z * 0.5f - 0.2f;
        }

        private static SwingDam.ApexTank NearestTank(Vector3 me, string a, string b, string c, string d)
        {
            SwingDam.ApexTank best = null;
            float bd = 1e9f;
            foreach (SwingDam.ApexTank t in SwingDam.ApexTanks)
            {
                if (t.kind != a && t.kind != b && t.kind != c && t.kind != d) continue;
                float f = Flat(t.front - me);
                if (f >= bd) continue;
                bd = f;
                best = t;
            }
            return best;
        }

        // -- the room under -----------------------------------------------------

        /// <summary>Which floor his boots read inside the dam: grating when raised or at the hold,
        /// water everywhere else.</summary>
        private string StepUnder(Vector3 p)
        {
            // Not on the stage: the game's own floor.
            if (_part == Part.Idle || !SwingDam.ApexBuilt || !SwingDam.ApexIn(p)) return null;
            // More than 0.45 m above the dam's floor reads as raised grating.
            if (p.y - SwingDam.ApexAt(0f, 0f, 0f).y > 0.45f) return "footstep_grating";
            if (Flat(p - SwingDam.ApexHold) < 1.7f) return "footstep_grating";
            return "footstep_wet";
        }

        /// <summary>The clamps closing once his eyes are done, with a breath if the eyes gave none.</summary>
        private void StepWake()
        {
            // Waits for the eyes shot to end and the title card not to be silent before the clamps
            // sound; _woke makes it once per Contained.
            if (_woke || SwingTitleCard.Silent || _eyesOn) return;
            _woke = true;
            SwingSfx.Scene("turn_clamps_shut", SwingDam.ApexHold + Vector3.up * 1.1f, 1f, 6f);
            // The eye swell has started it already; a second breath on the same wake is a pileup.
            if (!_eyesBreathed) SwingSfx.Scene("turn_breath_wake", HisHead, 1f, 3f);
            _breathNext = Time.time + 3.2f;
        }

        private void Strained()
        {
            if (Time.time < _breathNext) return;
            _breathNext = Time.time + UnityEngine.Random.Range(FloatFade, 3.4f);
            SwingSfx.Scene("turn_breath_strain", HisHead, 1f, 3f);
        }

        private void StepBeamSound(float ft)
        {
            if (ft < 0f) return;
            Vector3 center = SwingDam.ApexHold;
            if (!_sndWind && ft >= 15.5f)
            {
                _sndWind = true;
                SwingSfx.Scene("turn_windup", center + Vector3.up * 2.5f, 1f, 18f);
            }
            if (!_sndBrown && ft >= BWind)
            {
                _sndBrown = true;
                SwingSfx.Scene("turn_brownout", SwingDam.ApexShaftTop, 1f, 20f);
            }
            bool beamRoar = ft >= BHit && ft < BQuiet;
            bool arc = ft >= BArc && ft < BQuiet;
            SwingSfx.LoopAt("turn_column_roar", beamRoar ? 1f : 0f, center + Vector3.up * 3f, 20f,
                1f, beamRoar ? 3f : 14f);
            SwingSfx.LoopAt("turn_arc_loop", arc ? 1f : 0f, Vector3.Lerp(HisHead, SwingDam.ApexPodGlass, 0.5f), 10f,
                1f, arc ? 3f : 14f);
            // Catches up on every surge counted since the last frame, so a skipped frame still
            // plays each strap and snap once.
            while (_sndSurge < _surge)
            {
                _sndSurge++;
                SwingSfx.Scene("turn_strap_strain", SwingDam.ApexPod + Vector3.up * 1.2f, 1f, 6f);
                SwingSfx.Scene("turn_arc_snap", Vector3.Lerp(HisHead, SwingDam.ApexPodGlass,
                    UnityEngine.Random.Range(0.2f, 0.8f)), 1f, 10f);
            }
            // The dread pad keeps to the film's clock while it plays.
            if (_score == Score.Dread && ft < 36.7f)
            {
                float mt = SwingMusic.CueTime;
                // A drift of over 0.3 s from the film is sought back; a negative cue time means
                // nothing is playing and is left alone.
                if (mt >= 0f && Mathf.Abs(mt - ft) > 0.3f) SwingMusic.CueSeek(ft, Key);
            }
        }

        private void StepPanelSound()
        {
            bool taking = _cut != null && _cut.Taking;
            // A gaze that lands near the panel is a press whether or not the panel has called it one
            // yet, and the sound must not lag the look.
            if (!taking && SwingLaserEyes.Landing(out Vector3 eyeAt))
                if ((eyeAt - SwingDam.ApexPanelAt).sqrMagnitude < 0.7f * 0.7f) taking = true;
            // The pitch rises with the panel's heat.
            SwingSfx.LoopAt("turn_panel_short", taking ? 1f : 0f, SwingDam.ApexPanelAt, 5f,
                1f + BlastSlow * Mathf.Clamp01(_panelHeat / 1.6f),
                taking ? 4f : SeaDrag);
        }

        private void StepOutSound()
        {
            SwingSfx.LoopAt("turn_alarm_tone", 1f, SwingDam.ApexAt(86f, HallR, 27f), 18f, 1f, 2f);
            Vector3 hall = SwingDam.ApexAt(HallU, 2.5f, 62f);
            // Two tank bursts along the hall, a few seconds apart.
            if (_hallBursts < 2 && Time.time >= _hallBurstAt)
            {
                _hallBursts++;
                _hallGave = true;
                _hallBurstAt = Time.time + UnityEngine.Random.Range(6f, 9f);
                SwingSfx.Scene("turn_tank_burst", hall + new Vector3(UnityEngine.Random.Range(-4f, 4f), 0f,
                    UnityEngine.Random.Range(-4f, 4f)), 1f, 14f);
                SwingRumble.Pulse(0.35f, 0.2f, 0.3f, 0f, 0f);
            }
            // Once a tank has burst, the hall is emptying.
            if (_hallGave) SwingSfx.LoopAt("turn_water_rush", 0.9f, hall, 14f, 1f, 0.5f);
        }

        /// <summary>Where the float ends on the film's clock, 1.1 s short of its layout.</summary>
        private float FloatEnd()
        {
            return FloatLayout(out _, out _, out _, out _, out _) - 1.1f;
        }

        // -- the float -----------------------------------------------------------

        private void StepFloatSound(float ft)
        {
            if (ft < 0f) return;
            bool under = ft >= UnderAt;
            // The rush is the blast keeping to the hall for a beat, and fading once he is under.
            float gush = ft < BlastGives ? 0f : !under ? 1.2f : 0.7f * Mathf.Clamp01(1f - (ft - UnderAt) / 4f);
            SwingSfx.LoopAt("turn_water_rush", gush, null, 10f, under ? 0.8f : 1f, under ? SeaDrag : 2f);
            SwingSfx.LoopAt("turn_underwater_deep", under ? 1f : 0f, null, 10f, 1f, 0.6f);
            if (under && !_bubbled)
            {
                _bubbled = true;
                SwingSfx.Scene("turn_bubbles_rise", FloatEar(0.4f, -0.6f), 1f, 4f);
                _sinkAt = Time.time + 2f;
            }
            // The float's music is timed to end with the float: joined late, it is sought forward.
            if (!_floatCued)
            {
                // The cue is placed so the music's top, _floatTop after it starts, lands 0.5 s
                // before the float's end; it never starts before he is under.
                float cueAt = _floatEnd - 0.5f - _floatTop;
                if (ft >= Mathf.Max(UnderAt, cueAt))
                {
                    _floatCued = true;
                    ScoreTo(Score.Float, ft);
                    // Joined after the cue point, the music is sought forward by the time missed,
                    // so it still ends on time.
                    if (ft - cueAt > 0.05f) SwingMusic.CueSeek(ft - cueAt, Key);
                }
            }
            else if (_score == Score.Float && ft < _floatEnd - SeaDrag)
            {
                // While it plays, the pad keeps to the film's clock.
                float expect = ft - (_floatEnd - 0.5f - _floatTop);
                float have = SwingMusic.CueTime;
                // The expected position is clamped at zero since the seek can't go before the
                // start.
                if (have >= 0f && Mathf.Abs(have - expect) > 0.4f)
                    SwingMusic.CueSeek(Mathf.Max(0f, expect), Key);
            }
            if (!under) return;
            // Sharks passing: a sound at each one's closest approach, and one at random when none
            // has passed for a while.
            Camera cam = Camera.main;
            for (int i = 0; i < _fins.Count && i < _finD.Length; i++)
            {
                Fin f = _fins[i];
                Vector3 at = FinAt(f, i);
                // With no main camera the fin's own radius stands in for the distance.
                float d = cam != null ? Vector3.Distance(at, cam.transform.position) : f.r;
                // A pass is heard when the last distance was a minimum (falling then rising)
                // within 9 m, no more often than every 3 s per shark.
                if (_finWas[i] > _finD[i] && d > _finD[i] && _finD[i] < 9f && Time.time - _finSaid[i] > 3f)
                {
                    _finSaid[i] = _finAny = Time.time;
                    SwingSfx.Scene("turn_shark_pass", at, 1f, 6f);
                }
                _finWas[i] = _finD[i];
                _finD[i] = d;
            }
            // After 7 s with no pass at all, a random shark is heard so the water is never long
            // quiet.
            if (_fins.Count > 0 && Time.time - _finAny > 7f)
            {
                _finAny = Time.time;
                Fin f = _fins[UnityEngine.Random.Range(0, _fins.Count)];
                SwingSfx.Scene("turn_shark_pass", FinAt(f, _fins.IndexOf(f)), 1f, 6f);
            }
            if (Time.time >= _sinkAt && _shards.Count > 0)
            {
                _sinkAt = Time.time + UnityEngine.Random.Range(2.5f, 5f);
                Transform sh = _shards[UnityEngine.Random.Range(0, _shards.Count)];
                if (sh != null) SwingSfx.Scene("turn_glass_sink", sh.position, 1f, 4f);
            }
        }

        // =====================================================================
        // HIS EYES — his own view as he comes to. It waits behind the title card; the lens clears
        // and his hearing opens up as it runs.
        // =====================================================================

        private static float EyesEase(float x)
        {
            x = Mathf.Clamp01(x);
            // Smoothstep: 0 and 1 at the ends with zero slope, e.g. 0.5 gives 0.5 and 0.25 gives
            // 0.156.
            return x * x * (3f - 2f * x);
        }

        private void PlayEyes()
        {
            Camera cam = Camera.main;
            if (_motor == null || cam == null) return;
            // Clears any eyes left running before a new one is set up.
            EyesAway();
            Vector3 head = HisHead;
            Vector3 fwd = FlatDir(SwingDam.ApexPodGlass - SwingDam.ApexHold);
            List<SwingCutscene.Shot> shots = new List<SwingCutscene.Shot>(2);
            // Two shots from his eyes, coming to and then clear; both follow the pose every frame.
            foreach ((float at, float len, string note) in new[]
            {
                (0f, EyesCleared, "HIS EYES · COMING TO"),
                (EyesCleared, 3f, "HIS EYES · CLEAR"),
            })
            {
                SwingCutscene.Shot k = new SwingCutscene.Shot
                {
                    at = at, len = len,
                    eye = head + fwd * 0.2f, look = head + fwd * 5f,
                    fov = 60f, hand = 0f, through = true, note = note,
                    eyeOn = () => _eyesEye, lookOn = () => _eyesEye + _eyesRot * Vector3.forward * 4f,
                    follow = 0f // the whole pose is in EyesPose
                };
                // Focus follows the same point as the look.
                k.focusOn = k.lookOn;
                shots.Add(k);
            }
            _eyesOn = true;
            _eyesBreathed = false;
            _eyesBreath = 0;
            _eyesBeatAt = BlastSlow;
            _eyesFov = 60f;
            _eyesEar = null;
            EyesPose(0f, out _eyesEye, out _eyesRot);
            _film = SwingCutscene.Play("THE TURN · HIS EYES", shots, new List<SwingCutscene.Cue>(0),
                    lines: null, ear: () => HisHead, end: EyesDone, skip: null)
                .Fades(0f, 0.35f)
                .Exposed()
                .WaitAt(0f, () => !SwingTitleCard.Up);
            AudioListener ear = _film != null ? _film.GetComponentInChildren<AudioListener>() : null;
            if (ear != null)
            {
                // The muffled hearing is a low pass on the film's own listener, starting at 380
                // Hz.
                _eyesEar = ear.gameObject.AddComponent<AudioLowPassFilter>();
                _eyesEar.cutoffFrequency = 380f;
                _eyesEar.lowpassResonanceQ = 1f;
            }
            _seen = cam.gameObject.AddComponent<EyesSeen>();
            _seen.it = this;
            Log("he comes to: his own eyes, " + EyesLen.ToString("0.0") + " s, then the clamps");
        }

        private void EyesDone()
        {
            EyesAway();
            Log("he's come to: his own view, the clamps on him");
        }

        private void EyesAway()
        {
            _eyesOn = false;
            if (_seen != null)
            {
                Destroy(_seen);
                _seen = null;
            }
            // Puts back only what this shot saved, and only if it saved it.
            if (_eyesLensTaken && _eyesLens != null)
            {
                _eyesLens.maxBlur = _eyesMax0;
                _eyesLens.vignette = _eyesVig0;
            }
            _eyesLensTaken = false;
            _eyesLens = null;
            if (_heart != null) _heart.pitch = 1f;
        }

        /// <summary>The eyes' state, stepped each LateUpdate.</summary>
        private void StepEyes()
        {
            if (_part == Part.Waking && !SwingTitleCard.Black) SwingFade.Set(EyesFade, 1f);
            if (!_eyesOn) return;
            // If the film stopped without calling EyesDone, the eyes are still torn down here.
            if (_film == null || !SwingCutscene.Playing)
            {
                EyesAway();
                return;
            }
            float now = _film.Now;
            EyesPose(now, out _eyesEye, out _eyesRot);
            _eyesFov = Mathf.Lerp(60f, 55f, EyesEase(now / EyesLen));

            Camera cam = Camera.main;
            if (cam != null)
            {
                if (_eyesLens == null) _eyesLens = cam.GetComponent<SwingCutsceneLens>();
                if (_eyesLens != null)
                {
                    if (!_eyesLensTaken)
                    {
                        _eyesLensTaken = true;
                        _eyesMax0 = _eyesLens.maxBlur;
                        _eyesVig0 = _eyesLens.vignette;
                    }
                    float aperture;
                    if (now < 2.6f)
                        aperture = Mathf.Lerp(18f, 13f, EyesEase((now - 1.1f) / SeaDrag));
                    else if (now < 4.6f)
                        aperture = Mathf.Lerp(13f, 6f, EyesEase((now - 2.6f) / 2f));
                    else
                        aperture = Mathf.Lerp(6f, 0f, EyesEase((now - 4.6f) / 1.3f));
                    // A swaying blur of up to 1.6 on top, fading out between 3 s and 6 s; it never
                    // goes below zero.
                    aperture = Mathf.Max(0f, aperture + 1.6f * Mathf.Sin(now * HallArchY)
                        * (1f - EyesEase((now - 3f) / 3f)));
                    float close = _man != null
                        ? Mathf.Clamp(Vector3.Distance(_eyesEye, _man.Chest), 0.5f, 30f) : 6f;
                    _eyesLens.maxBlur = 20f;
                    _eyesLens.aperture = aperture;
                    _eyesLens.focus = Mathf.Lerp(0.3f, close, EyesEase((now - FloatFade) / 3.2f));
                    _eyesLens.vignette = Mathf.Lerp(0.5f, 0.06f, EyesEase((now - 1.1f) / 4.5f));
                }
            }
            // Opens the filter on a log scale, so each stretch of time widens it by the same ratio
            // from 380 Hz to 22 kHz, between 0.8 s and 5.6 s.
            if (_eyesEar != null) _eyesEar.cutoffFrequency = Mathf.Exp(Mathf.Lerp(
                Mathf.Log(380f), Mathf.Log(22000f), EyesEase((now - 0.8f) / 4.8f)));
            // A heartbeat that quickens and fades as he comes to.
            if (now >= _eyesBeatAt)
            {
                float p = Mathf.Clamp01(now / EyesLen);
                // Over the shot the beat falls from 0.85 to 0.45 in level and rises from 0.86 to 1
                // in pitch, and the gap shrinks from 1.25 s to 0.98 s.
                Beat(Mathf.Lerp(0.85f, 0.45f, p), Mathf.Lerp(0.86f, 1f, p));
                _eyesBeatAt = now + Mathf.Lerp(1.25f, 0.98f, p);
            }
            // Two breaths while his eyes find the light, the second quieter.
            if (_eyesBreath == 0 && now >= 1.45f)
            {
                _eyesBreath = 1;
                // Marks the wake breath as given so StepWake won't play another.
                _eyesBreathed = true;
                SwingSfx.Scene("turn_breath_wake", HisHead, 0.9f, 3f);
            }
            if (_eyesBreath == 1 && now >= 5.6f)
            {
                _eyesBreath = 2;
                SwingSfx.Scene("turn_breath_wake", HisHead, 0.65f, 3f);
            }
        }
    }
}
