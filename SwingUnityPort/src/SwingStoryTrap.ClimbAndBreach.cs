using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoryTrap : MonoBehaviour
    {
        void Update()
        {
            // Time.deltaTime is scaled, so this step follows the slowed world; the fades and
            // pulses below read Time.unscaledTime so they keep real pace.
            float dt = Time.deltaTime;
            StepRing();

            if (_phase == Phase.Idle)
            {
                if (_lingerUntil > Time.unscaledTime)
                    SwingFade.Set(FadeOwner, Mathf.Clamp01((_lingerUntil - Time.unscaledTime) / 0.35f), false, false);
                // The wreck is dropped only once the warehouse is no longer sealed. Both flags are
                // cleared so this runs a single time.
                if (_officeLaid && _room != null && !SwingStoryWarehouse.Sealed)
                {
                    DropRoom();
                    _framed = _officeLaid = false;
                    Log("the office struck: the wreck with it");
                }
                return;
            }

            // out of a story game, the scene is taken back down

            if (_officeLaid && !_watching && !SwingSaveGame.InStory)
            {
                Log("struck: no longer a story game");
                TakeDown(true);
                _framed = _officeLaid = false;
                return;
            }

            // Fireproofing is held through every phase but Black. It is only written when it
            // changes, so other writers of StoryFireproof are not overwritten each frame.
            bool fp = _phase != Phase.Black;
            if (fp != _fireproofed)
            {
                SwingFirePower.StoryFireproof = fp;
                _fireproofed = fp;
            }
            // The motor is looked up lazily and retried every frame while it is missing. Until
            // then, positions fall back to the origin of the world.
            if (_motor == null)
            {
                _motor = FindFirstObjectByType<SwingPlayerMotor>();
                _input = _motor != null ? _motor.GetComponent<SwingInput>() : null;
            }
            Vector3 me = (_motor != null) ? _motor.transform.position : Vector3.zero;
            if (_lid != null)
                _lid.enabled = _phase != Phase.Flash && _phase != Phase.Black && !SwingAbilityWheel.NoAbility;

            Flicker();

            switch (_phase)
            {
                case Phase.Look:
                    _phaseT += dt;
                    // Looking up only counts once the fade has finished. After 4 s the scene moves
                    // on anyway, so a player who never looks cannot stall it.
                    if ((_phaseT > FadeReal && LookingUp()) || _phaseT > 4f)
                    {
                        _phase = SwingAbilityWheel.NoAbility ? Phase.Climb : Phase.Switch;
                        _phaseT = 0f;
                        if (_phase == Phase.Climb) _climbPhaseAt = Time.time;
                        Log(_phase == Phase.Climb ? "on NONE already: CLIMB OUT" : "SWITCH TO NO POWERS");
                    }
                    break;

                case Phase.Switch:
                    // The wheel already reads NONE, so the pulse here only marks the pick before
                    // the climb starts.
                    if (SwingAbilityWheel.NoAbility)
                    {
                        SwingAbilityWheel.Pulse("NONE");
                        _phase = Phase.Climb;
                        _phaseT = 0f;
                        _climbPhaseAt = Time.time;
                        Log("on NONE: CLIMB OUT");
                    }
                    else if (Time.unscaledTime >= _pulseAt)
                    {
                        // The pulse lasts 2.5 s but repeats every 2 s, so the prompt never lapses
                        // while the player has not switched.
                        _pulseAt = Time.unscaledTime + 2f;
                        SwingAbilityWheel.Pulse("NONE", 2.5f);
                    }
                    break;

                case Phase.Climb:
                    // If he picks a power again mid-climb during play, the scene goes back to
                    // asking for NONE. The climb flags are kept, so events already fired do not
                    // fire again.
                    if (!_watching && !SwingAbilityWheel.NoAbility)
                    {
                        _phase = Phase.Switch;
                        _pulseAt = 0f;
                        break;
                    }
                    StepClimb(dt, me);
                    break;

                case Phase.Flash:
                    // If no cutscene came up, the flash phase still ends 0.5 real seconds after
                    // the breach rather than hanging.
                    if (_cut == null && Time.unscaledTime - _breachT > 0.5f)
                        End();
                    break;

                case Phase.Black:
                    StepBlack();
                    break;
            }
        }

        // is he looking at the hole: inside 25 degrees of the camera axis

        bool LookingUp()
        {
            Camera cam = Camera.main;
            if (cam == null) return false;
            Vector3 to = HoleMid() - cam.transform.position;
            if (to.sqrMagnitude <= 0.01f) return false;
            return Vector3.Angle(cam.transform.forward, to) < 25f;
        }

        void StepClimb(float dt, Vector3 me)
        {
            float baseY = _origin.y;
            // _climbAt stays negative until he first rises 1 m above the origin. cl is -1 until
            // then, and each `cl >= x` test below treats that as not yet climbing.
            if (me.y > baseY + 1f && _climbAt < 0f) { _climbAt = Time.time; Log("climbing"); }
            float cl = _climbAt >= 0f ? Time.time - _climbAt : -1f;
            float sinceClimb = Time.time - _climbPhaseAt;

            if (_partner)
            {
                // with the partner: static comes up on the speakers, the lights dim, the doors
                // roll up, and the apology plays before the breach.
                if (!_crackled && (cl >= 0f || sinceClimb > 4f))
                {
                    _crackled = true;
                    _saidAt = Time.time + 0.45f;
                    SwingSfx.Scene("pa_crackle", _paAt, FastMost, 12f, 22000f);
                    DimRoom(0.55f);
                    BigDoors(false);
                }
                if (_crackled && !_said && Time.time >= _saidAt)
                {
                    _said = true;
                    AudioClip apology = Resources.Load<AudioClip>("VO/ch2_secret");
                    // Without the clip, 3.6 s stands in for its length, so the subtitle and the
                    // breach still run on time.
                    float len = apology != null ? apology.length : 3.6f;
                    if (apology != null && _paSource != null) { _paSource.clip = apology; _paSource.Play(); }
                    SwingSubtitle.Say("THE SHARK MAN", "I am sorry about this. But its location is top secret.", len);
                    // The breach waits for the line to end, plus 0.35 s.
                    _breachAt = Time.time + len + 0.35f;
                    Log("the apology over the speakers");
                }
                if (_said && Time.time >= _breachAt) Breach();
                return;
            }

            // with the military the hangar doors are blown in: darkness, dust, the boom.
            if (cl >= 0f && _military && !_boomed && cl >= Slow)
            {
                _boomed = true;
                BigDoors(true);
                Vector3 boom;
                { bool real; boom = BigDoorsAt(out real); SwingSfx.Scene("boom_sub", boom, 2.2f, real ? 120f : 60f, 22000f);
                  SwingSfx.Scene("blast_door", boom, FadeReal, real ? 90f : 40f, 22000f); }
                SwingSfx.Scene("debris_rain", Lc(new Vector3(0f, H - 0.3f, D * 0.5f)), 0.8f, 8f, 22000f);
                SwingRumble.Pulse(0.55f, Slow, 0.45f);
                // Marks the blast for Flicker, which stutters the room lights for the next 1.4 s.
                _jumpAt = Time.time;
                Vector3[] dustAt = {
                    new Vector3(-1.2f * Sx, H - 0.2f, 3.6f * Sz),
                    new Vector3(RopeX, H - FastMost, RopeZ),
                    new Vector3((L3x0 + L3x1) * 0.5f, Lv2 - 0.15f, (L3z0 + L3z1) * 0.5f),
                    new Vector3((HoleX0 + HoleX1) * 0.5f, H - 0.15f, HoleZ0 + 0.1f),
                    new Vector3(2.6f * Sx, H - 0.2f, 2.2f * Sz),
                    new Vector3(-2.8f * Sx, H - 0.2f, 8.4f * Sz),
                    new Vector3((L2x0 + L2x1) * 0.5f, H - 0.2f, (L2z0 + L2z1) * 0.5f) };
                foreach (Vector3 d in dustAt)
                    Puffs(_dust, Lc(d), 5, 0.3f, CheckPace, new Color(0.44f, 0.41f, 0.37f, 0.24f), 6f);
                Log("the hangar doors blown, downstairs: the boom, the lights, the dust");
            }

            // his own crew knock: boots and gear at the door, and the big doors rolled up for them
            if (cl >= 0f && !_military && !_knocked && cl >= 0.45f)
            {
                _knocked = true;
                BigDoors(false);
                Vector3 knockAt = DoorAt - DoorInward * 1.4f + Vector3.up * 0.2f;
                SwingSfx.Scene("boot_step", knockAt, 1.3f, 10f, 22000f);
                SwingSfx.Scene("gear_rattle", knockAt, 1.1f, 8f, 22000f);
            }

            float delay = _military ? 1.5f : 1.1f;

            // watching: the breach comes on the clock alone
            if (_watching)
            {
                // While watching, the position of the player is ignored. The breach comes a fixed
                // time after the climb clock starts: 1.5 + CheckFor for the military, 1.1 + 0.5
                // otherwise.
                if (cl >= delay + (_military ? CheckFor : 0.5f)) Breach();
                return;
            }

            // once he's up, or at 2.4 s of climbing; with no climb at all, after twelve seconds
            bool up = me.y > baseY + Lv2 - 0.4f;
            // Breach guards against repeats, so it can be reached from here on every later frame
            // without harm.
            if (cl >= delay && (up || cl >= 2.4f)) Breach();
            if (cl < 0f && sinceClimb > 12f)
            {
                // A military scene never breaches without its blast. Backdating the climb clock
                // 0.3 s lets the boom fire on a following frame, and the breach comes after it.
                if (_military && !_boomed) { _climbAt = Time.time - 0.3f; return; }
                Breach();
            }
        }

        // open the warehouse's big doors, blown or rolled up
        void BigDoors(bool blown)
        {
            // This does nothing without the office laid, or while watching before the watch setup
            // stands.
            if (!_officeLaid || (_watching && !_watchStood)) return;
            SwingStoryWarehouse.OpenBigDoors(blown);
            // blown doors throw a fireball in past them
            if (blown && SwingStoryWarehouse.BigDoors(out Vector3 bx, out Vector3 bright, out Vector3 bout))
                SwingFire.Explosion(bx + bright * 1.5f + Vector3.up * 1.5f, 6f);
            Log(blown ? "the hangar doors blown (OpenBigDoors(true))"
                      : "the hangar doors rolled up for them (OpenBigDoors(false))");
        }

        // where the blast is: where the doors are when they're the office's, the old spot when not
        Vector3 BigDoorsAt(out bool real)
        {
            real = false;
            if (_officeLaid && SwingStoryWarehouse.BigDoors(out Vector3 c, out Vector3 rt, out Vector3 o))
            {
                real = true;
                return c;
            }
            // Fallback blast spot: 6 m below the origin and 18 m behind it along _forward.
            return _origin - Vector3.up * 6f - _forward * 18f;
        }

        // ---- the breach ----

        void Flicker()
        {
            if (_flicker != null)
            {
                float t = Time.time;
                // Two Perlin streams at different rates are ORed, giving short, fast blinks over a
                // slower on/off pattern.
                bool on = Mathf.PerlinNoise(t * 7.3f, 0.7f) > ThrowRelease || Mathf.PerlinNoise(t * 1.1f, RunMost) > FastMost;
                _flicker.intensity = on ? CheckFor : 0.08f;
            }
            // after a blast the room's lights stutter, then settle back at full
            float dt = Time.time - _jumpAt;
            // Lights are only touched within 1.4 s of a blast. From 1.2 s they are set to full, so
            // the stutter always ends at full intensity.
            if (dt < 0f || dt > 1.4f) return;
            // Above the 0.45 noise threshold a light shows full; below it, a light drops to 20%.
            float j = dt > 1.2f ? 1f : (Mathf.PerlinNoise(Time.time * 23f, 1.3f) > 0.45f ? 1f : 0.2f);
            for (int i = 0; i < _roomLights.Count; i++)
                if (_roomLights[i] != null) _roomLights[i].intensity = _roomLit[i] * j;
        }

        void DimRoom(float k)
        {
            // _roomLit holds each light's full intensity and is indexed in step with _roomLights.
            // k scales from that, so repeated calls do not compound.
            for (int i = 0; i < _roomLights.Count; i++)
                if (_roomLights[i] != null) _roomLights[i].intensity = _roomLit[i] * k;
        }

        // slow to RampFrom, then a ramp up to the fast speed
        float SpeedAt(float r)
        {
            if (r < RampFrom) return Slow;
            // This is the end of the 1.5 s ramp. It has to agree with the same constant in Gone.
            if (r >= 4.1499996f) return _fast;
            return Mathf.Lerp(Slow, _fast, (r - RampFrom) / 1.5f);
        }

        // game time from the flush to a looking time r
        float Fr(float r) { return _tFlash + Gone(r); }

        // game time gone since a looking time r
        float Gone(float r)
        {
            // Game time is the integral of SpeedAt: slow up to RampFrom, a linear ramp over 1.5 s,
            // then _fast. The ramp term is u·Slow + (fast−slow)·u²/3, since the slope is
            // (fast−slow)/1.5. For example, with Slow 0.2, _fast 1 and RampFrom 2, r = 3 gives 0.4
            // + 0.2 + 0.267 ≈ 0.87.
            float g = Mathf.Min(r, RampFrom) * Slow;
            if (r > RampFrom)
            {
                float u = Mathf.Min(r - RampFrom, 1.5f);
                g += u * Slow + (_fast - Slow) * u * u / 3f;
            }
            if (r > 4.1499996f) g += (r - RampFrom - 1.5f) * _fast;
            return g;
        }

        // and the other way: the looking time another point of game time comes at
        float RealAt(float g)
        {
            // Bisection over Gone, which rises with r while speeds are positive. After 32
            // halvings, the 40 s span is exact to float precision. Returning hi gives the first
            // looking time at or after g. A g past Gone(40) returns 40.
            float lo = 0f, hi = 40f;
            for (int i = 0; i < 32; i++)
            {
                float mid = 0.5f * (lo + hi);
                if (Gone(mid) < g) lo = mid; else hi = mid;
            }
            return hi;
        }

        // the door: the office's when the office has given one, the stand-in's otherwise
        static bool Fed { get { return _doorFed && _officeLaid; } }
        Vector3 DoorAt { get { return Fed ? _doorAtW : Lc(new Vector3(Hw, 0f, DoorZ)); } }
        Vector3 DoorInward { get { return Fed ? -_doorOutW : Rot * Vector3.left; } }
        float DoorWd { get { return Fed ? _doorWd : 1.4f; } }
        float DoorHt { get { return Fed ? _doorHt : 2.4f; } }

        // they come through a window when the office gives a spot to come through
        bool Via { get { return Fed && _through != Vector3.zero; } }

        // tell the office what's happening, if the office is there to be told.
        static void Tell(int what)
        {
            if (!Fed || _doorTell == null) return;
            // A throwing listener is logged, so the breach and its cues still go on.
            try { _doorTell.Invoke(what); } catch (Exception e) { Debug.LogException(e); }
        }

        void Breach()
        {
            // Once the flash or black has begun, later calls are ignored. This makes Breach safe
            // to call every frame.
            if (_phase == Phase.Flash || _phase == Phase.Black) return;
            _phase = Phase.Flash;
            _flashAt = -1f;
            _breachT = Time.unscaledTime;
            if (!_watching)
            {
                // The capture is recorded only in play, not while watching: 1 is the military, 2
                // his own crew.
                PlayerPrefs.SetInt(TakenKey, _military ? 1 : 2);
                PlayerPrefs.Save();
            }
            SwingAbilityWheel.Pulse("NONE");
            if (!_partner) DimRoom(1f);
            _blown = _military;

            Camera cam = Camera.main;
            _eye0 = (_watching && _leadIn != null) ? _leadEye : HisEye();
            _look0 = cam != null ? cam.transform.forward : (_motor != null ? _motor.transform.forward : _forward);
            // keep the pitch the camera held within bounds
            _look0.y = Mathf.Clamp(_look0.y, -0.3f, 0.5f);
            _look0.Normalize();
            _feet = new Vector3(_eye0.x, FloorUnder(_eye0, _eye0.y - FadeReal, 6f), _eye0.z);

            // where they came in, and where he is now in all this
            Vector3 hole = DoorAt;
            Vector3 inward = DoorInward;
            Vector3 side = Vector3.Cross(Vector3.up, inward);
            _through = Vector3.zero;
            if (Fed && _doorThroughF != null) { try { _through = _doorThroughF.Invoke(); } catch (Exception e) { Debug.LogException(e); } }
            // the can is thrown from past the window, or from just inside the door
            _throwFrom = Via ? _through + _forward * 1.2f : hole + inward * 0.35f;
            _doorLook = hole + Vector3.up * 0.55f * DoorHt;

            // i / 2 is integer division, so the men stand in two rows of two: i = 0 and 1 at
            // CheckFor back, i = 2 and 3 a further 0.8 m back. Even indices take the left side and
            // odd indices the right, 0.45 m each way.
            for (int i = 0; i < 4; i++)
                _outside[i] = hole - inward * (CheckFor + 0.8f * (i / 2)) + side * (i % 2 == 0 ? -0.45f : 0.45f);

            // ---- the clock ----
            Vector3 awayFromShow = _throwFrom - _feet; awayFromShow.y = 0f;
            float gap = Mathf.Max(0.5f, awayFromShow.magnitude);
            // If he stands on the throw spot, away falls back to -_forward to avoid normalising a
            // zero vector.
            Vector3 away = awayFromShow.sqrMagnitude > 1e-4f ? awayFromShow.normalized : -_forward;
            PlanCanister(away, gap);
            _canFrom = _throwFrom + Vector3.up * 1.45f + inward * 0.2f;
            PlanDown(away);
            FallClock();
            _doorGoAt = 0.1f;
            // a gate takes a moment beyond its hinge to be down enough to go through
            float doorClear = _blown ? 0f : (Fed ? 1.5f : 1.1f);
            _leadGoAt = _blown ? 0.45f : _doorGoAt + doorClear * 0.8f;
            // the lead's pace: a little quicker through a window
            float leadPace = Via ? 3.2f : 2.6f;
            _throwAt = _leadGoAt + PathLength(_outside[0], LeadWay()) / leadPace + 0.35f + ThrowRelease;
            // Flight grows 0.065 s per metre from a 0.3 s base and is clamped to 0.5–1.1 s. A 5 m
            // throw takes 0.625 s.
            _flight = Mathf.Clamp(0.3f + Vector3.Distance(_canFrom, _canLand) * 0.065f, 0.5f, 1.1f);
            _tFlash = _throwAt + _flight + 0.3f + 0.18f;
            // Whip grows by 0.15 s per 90° the view must turn to face the door.
            _whip = 0.3f + Vector3.Angle(_look0, _doorLook - _eye0) / 600f;
            _followLook = Vector3.zero;
            _followCan = Vector3.zero;

            // ---- a timetable fast enough for the lead to reach him ----
            // The world speeds up as far as FastMost; past that the lead runs instead.
            float pathNow = PathLength(_throwFrom, WayTo(0, _throwFrom));
            float arriveNow = 0.3f + RunLen(pathNow) / GoPace;     // out to where he is now
            _fast = Slow;
            _leadPace = GoPace;
            // Up to 1.1875 s of arrival, the world stays slow. Beyond that, _fast rises with the
            // excess at 1.6 s of arrival per unit of speed, capped at FastMost.
            if (arriveNow > 1.1875f)
            {
                float amplitude = 1.6000001f;
                _fast = Mathf.Clamp((arriveNow - 0.59999996f - 0.1875f) / amplitude, Slow, FastMost);
                if (_fast >= FastMost)
                {
                    // at full speed and still not there: the lead runs the rest of the way
                    _leadPace = Mathf.Min(RunMost, RunLen(pathNow) / Mathf.Max(0.5f, Gone(5f) - Gone(Slow) - 0.3f));
                }
            }
            float leadArrive = RealAt(Gone(Slow) + 0.3f + RunLen(pathNow) / _leadPace);

            // Black comes 3 s after the lead is over him, kept within AfterReal and 10.6 looking
            // seconds.
            _endReal = Mathf.Clamp(leadArrive + 3f, AfterReal, 10.6f);
            float live = _endReal - AfterReal;
            // The line comes 0.4 s before he is reached. It never comes before he is down plus
            // CheckFor, and never before 3.6 s.
            float flashAt = Mathf.Clamp(leadArrive - 0.4f, Mathf.Max(3.6f, _tLie + CheckFor), 6.4f + live);

            float heading = Mathf.Atan2(inward.x, inward.z) * Mathf.Rad2Deg;
            for (int i = 0; i < _men.Count; i++)
            {
                SwingActor a = _men[i];
                if (a == null) continue;
                a.Place(_outside[i], heading);
                ShowMan(i, false);
                // The look target is a closure, so each man tracks _feet as it stands when
                // evaluated.
                a.LookAt(() => _feet + Vector3.up * 1.2f, 0f, 200f);
            }
            HideHim(true);
            SwingMusic.Hush = true;
            _hushed = true;

            // ---- the cutscene ----
            _camEye = _eye0;
            List<SwingCutscene.Shot> shots = new List<SwingCutscene.Shot>();
            List<SwingCutscene.Cue> cues = new List<SwingCutscene.Cue>();
            List<SwingCutscene.Line> lines = new List<SwingCutscene.Line>();

            // three shots: the door as they come in, the can at his feet, and him down
            shots.Add(new SwingCutscene.Shot { at = 0f, len = _throwAt + 0.12f,
                eye = _eye0, eyeTo = _eye0, look = _doorLook, lookTo = _doorLook, fov = 62f, aperture = 0.5f, hand = 0f, note = "AT THE DOOR" });
            shots.Add(new SwingCutscene.Shot { at = _throwAt + 0.12f, len = _tFlash - _throwAt - 0.12f,
                eye = _eye0, eyeTo = _eye0, look = _canRest, lookTo = _canRest, fov = 62f, aperture = 0.5f, hand = 0f, note = "AT HIS FEET" });
            shots.Add(new SwingCutscene.Shot { at = _tFlash, len = Fr(_endReal) - _tFlash,
                eye = _lieEye, eyeTo = _lieEye, look = _marks[0] + Vector3.up * 1.4f, lookTo = _marks[0] + Vector3.up * 1.4f,
                fov = 60f, aperture = 9f, hand = 0f, note = "DOWN" });

            Cue(cues, _doorGoAt, DoorGoes);
            Cue(cues, _leadGoAt, StepIn);
            // through a window they go one at a time, the rest behind the first
            if (Via) for (int i = 1; i < 4; i++) { int k = i; Cue(cues, _leadGoAt + 0.45f + 0.35f * k, () => Stack(k)); }
            Cue(cues, _throwAt - ThrowRelease, Throw);
            Cue(cues, _throwAt, () => {
                _canHeld = false;
                // The can leaves from where the held can actually is at release, not from the
                // planned spot.
                if (_can != null) { _canFrom = _can.position; _can.gameObject.SetActive(true); }
                SwingSfx.Scene("whoosh", _canFrom, 0.5f, 5f, 22000f);
            });
            Cue(cues, _tFlash, () => Flash());

            // Fr turns looking times into cutscene times, so the four men set off 0.4 looking
            // seconds apart and arrive 0.35 s apart.
            Cue(cues, Fr(Slow), () => Go(0, leadArrive));
            Cue(cues, Fr(0.55f), () => Go(1, leadArrive + 0.35f));
            Cue(cues, Fr(0.95f), () => Go(2, leadArrive + 0.70f));
            Cue(cues, Fr(1.35f), () => Go(3, leadArrive + 1.05f));
            Cue(cues, Fr(FastMost), () => { if (_men.Count > 0 && _men[0] != null) SwingSfx.Scene(_military ? "cop_shout" : "crook_shout", _men[0].Head, 1.5f, 10f, 22000f); });
            Cue(cues, Fr(_tLie), () => {
                SwingSfx.Scene("body_fall", _lieEye, 1.1f, 4f, 22000f);
                SwingRumble.Pulse(FastMost, 0.30f, 0.20f);
            });

            if (_military)
            {
                // the soldiers call him out, and a second shout after
                Say(cues, lines, flashAt, 1.8f, "ch2_soldier_here", "SOLDIER", "He's here! Here!");
                Cue(cues, Fr(Mathf.Min(flashAt + 2.4f, 7.4f)),
                    () => { if (_men.Count > 2 && _men[2] != null) SwingSfx.Scene("cop_shout", _men[2].Head, 1.2f, 10f, 22000f); });
            }
            else if (!_partner)
                // his own crew's line; with the partner nobody speaks here
                Say(cues, lines, flashAt, 2.2f, "ch2_crew_breathing", "CREW", "Easy. Boss wants him breathing.");

            _cut = SwingCutscene.Play("the trap: flashbang", shots, cues, lines,
                () => _camEye,
                () => End(), () => End()).Fades(0f, FadeReal * SpeedAt(_endReal));
            _leadIn = null;
            // muffle what the cutscene's ears hear
            AudioListener ear = _cut != null ? _cut.GetComponentInChildren<AudioListener>() : null;
            if (ear != null)
            {
                // The low-pass starts open at 22 kHz so it is inaudible until the flash lowers it.
                _earLp = ear.gameObject.AddComponent<AudioLowPassFilter>();
                _earLp.cutoffFrequency = 22000f;
                _earLp.lowpassResonanceQ = 1.0f;
                _earGain = ear.gameObject.AddComponent<Deaf>();
            }

            Log("BREACH: " + (_military ? "the military blow the door in" : "his men open the door") +
                " (" + (Fed ? "the office's" : "the stand-in's") + (Via ? ", on through the glass" : "") + "), "
                + (string.Format("he's {0} {1:0.0} m from where it's thrown; the bang at {2:0.00} s; the lead {3:0.0} m to him",
                    _high ? "up on the wreckage" : "on the floor", gap, _tFlash, pathNow))
                + (_fast > 0.26f ? string.Format(", the world back up to {0:0.00}", _fast) : "")
                + string.Format(", the line at {0:0.0} s; over him at {1:0.0} s, the black at {2:0.0} s",
                    flashAt, leadArrive, _endReal));
        }

        // the door goes: blown in, or opened with their keys
        void DoorGoes()
        {
            Vector3 hole = DoorAt;
            Vector3 inward = DoorInward;
            Vector3 side = Vector3.Cross(Vector3.up, inward);
            float h = DoorHt;
            float w = DoorWd;

            // 1 means blown and 2 means opened. Listeners are told only when the office fed the
            // door.
            Tell(_blown ? 1 : 2);   // his office hears the door start to go the moment he blows or opens it

            if (_blown)
            {
                // a detonation at the door; light, sparks, sound and smoke from where it is
                SwingFire.Explosion(hole - inward * 1.0f + Vector3.up * 1.2f, 2f);
                Vector3 blast = hole + Vector3.up * 0.5f * h;
                SwingFire.Sparks(blast + inward * 0.15f, 18, 5f);
                SwingSfx.Scene("blast_door", blast, 1.8f, 40f, 22000f);
                SwingSfx.Scene("boom_sub", blast, 1.2f, 40f, 22000f);
                SwingSfx.Scene("metal_tear", blast, 1.0f, 16f, 22000f);
                SwingSfx.Scene("debris_metal", blast + inward * 2.5f, CheckFor, 14f, 22000f);
                SwingRumble.Pulse(0.7f, FastMost, 0.35f);
                _jumpAt = Time.time;
                if (_blastLight != null)
                {
                    _blastLight.transform.position = blast + inward * FastMost;
                    _blastLight.enabled = true;
                    _blastAt = Time.unscaledTime;
                }
                if (_doorFire != null)
                {
                    _doorFire.transform.position = hole + inward * 0.35f + Vector3.up * 0.5f + side * (w * 0.45f);
                    _doorFire.enabled = true;
                }
                for (int i = 0; i < 18; i++)
                {
                    Vector3 at = blast + inward * UnityEngine.Random.Range(0.1f, 2.8f)
                                       + side * UnityEngine.Random.Range(-w * 0.7f, w * 0.7f)
                                       + Vector3.up * UnityEngine.Random.Range(-1f, CheckFor);
                    Puffs(_doorSmoke, at, 1, 0.5f, UnityEngine.Random.Range(CheckFor, 1.7f), new Color(0.30f, 0.29f, 0.27f, 0.32f), 9f);
                }
                // the leaf is thrown in off its frame
                if (_leaf != null)
                {
                    SwingReplay.Touch(_leaf);
                    _leaf.gameObject.SetActive(true);
                    // A fresh Rigidbody is added here, so the leaf must not already carry one.
                    Rigidbody lr = _leaf.gameObject.AddComponent<Rigidbody>();
                    lr.mass = 70f; lr.linearDamping = 0.05f; lr.angularDamping = 0.2f;
                    lr.linearVelocity = inward * 7f + Vector3.up * 1.4f;
                    lr.angularVelocity = side * -5f + Vector3.up * UnityEngine.Random.Range(-1f, 1f);
                    SwingReplay.Touch(_leaf);
                }
                // and bits of the frame come off either side
                for (int i = 0; i < 8; i++)
                    Bit(hole + Vector3.up * UnityEngine.Random.Range(0.2f, h) + side * (i % 2 == 0 ? -1f : 1f) * (w * 0.5f + 0.06f), inward, side);
                Log("the door blown in");
                return;
            }

            // An office-fed door plays its own opening. The key, latch and roll-up sounds only
            // play for the fallback door.
            if (!Fed)
            {
                SwingSfx.Scene("keycard_beep", hole - inward * 0.4f + Vector3.up * 1.2f + side * CheckFor, CheckFor, 8f, 22000f);
                SwingSfx.Scene("latch_pop", hole + Vector3.up * 0.5f * h, CheckFor, 8f, 22000f);
                SwingSfx.Scene("truck_rollup", hole + Vector3.up * (h + 0.2f), CheckFor, 12f, 22000f);
                _rollAt = Time.time;
            }
            Log("the door opened: their keys");
        }

        // a bit of the frame, thrown off
        void Bit(Vector3 at, Vector3 inward, Vector3 side)
        {
            Transform p = SwingPrimitives.Create(_set, "The door's frame, in pieces", PrimitiveType.Cube, _mConcrete);
            float sz = UnityEngine.Random.Range(0.08f, 0.2f);
            p.position = at; p.localScale = new Vector3(sz, sz * 0.7f, sz * 1.2f);
            p.rotation = UnityEngine.Random.rotation;
            p.gameObject.AddComponent<BoxCollider>();
            Rigidbody rb = p.gameObject.AddComponent<Rigidbody>();
            rb.mass = 3f;
            rb.linearVelocity = inward * UnityEngine.Random.Range(4f, 8f) + side * UnityEngine.Random.Range(-1.5f, 1.5f) + Vector3.up * UnityEngine.Random.Range(0.5f, 2.5f);
            rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 10f;
            // Adopted pieces go to the replay system and are not destroyed here.
            SwingReplay.Adopt(p.gameObject);
        }

        void StepIn()
        {
            for (int i = 0; i < _men.Count; i++)   // they come in, each to his act
            {
                ShowMan(i, true);
                if (i < _acts.Count) _acts[i].on = true;
            }
            // the can comes in in the front man's hand
            SwingActor lead = _men.Count > 0 ? _men[0] : null;
            // With no lead there is no one to carry the can, so it stays hidden. The others are
            // still shown.
            if (lead == null) return;
            if (_can != null) { _canHeld = true; _can.gameObject.SetActive(true); }
            // the lead walks the way in at one pace and ends facing him
            List<Vector3> way = LeadWay(); List<float> lp = new List<float>();
            float legPace = Via ? 3.2f : 2.6f;
            for (int i = 0; i < way.Count; i++) lp.Add(legPace);
            Vector3 aw = _feet - _throwFrom; aw.y = 0f;
            // If the throw spot sits on his feet, no final heading is passed.
            lead.WalkTimed(way, lp, aw.sqrMagnitude > 1e-4f ? Mathf.Atan2(aw.x, aw.z) * Mathf.Rad2Deg : (float?)null, legPace);
        }
    }
}
