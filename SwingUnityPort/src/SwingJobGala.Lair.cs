/*
 * Runs the gala job's lair sequence as a stage machine in `_lairStage` (Deck, then Pen, then
 * Handover, then Done). Each cutscene's end callback checks the stage it expects, advances it and
 * starts the next film. `LairDeckEnd` moves the player into the base; if that travel fails or the
 * base set is missing, `LairEndAtThePier` finishes the job at the pier instead. The scripted
 * positions are base-local offsets turned into world points by `LairW`, so `_lairBase` must be set
 * before any of them are used. Actors spawned for the scenes, and the player's hidden renderers,
 * are released again when the sequence ends.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingJobGala : MonoBehaviour
    {
        /// <summary>
        /// Called when the deck film ends; it clears the film handle and calls `LairKey` with false
        /// before checking the stage.
        /// </summary>
        private void LairDeckEnd()
        {
            _lairFilm = null;
            LairKey(false, default);
            // Only a call made while still at Deck goes on, so a repeated or late end callback
            // cannot start the base entry twice.
            if (_lairStage != LairStage.Deck) return;
            _lairStage = LairStage.Pen;
            if (_lairByShip)
            {
                // off the ship here, so the cameras have a world to be in.
                if (_riding || Aboard)
                {
                    // `LairQ * Vector3.right` turns the world right axis by `LairQ`, giving a
                    // sideways direction for stepping the player off the ship.
                    LairOffTheShip(LairQ * Vector3.right);
                    LairOntoTheDeck();
                }
            }
            // Pre-filled so the pier note still has a reason when `_motor` is null and `TravelIn`
            // is never called.
            string why = "no player";
            if (_motor != null && SwingStoryLair.TravelIn(_motor, "THE BASE", out why))
            {
                var set = SwingStoryLair.AirSet;
                // Travel worked but no set came back, so there is no base frame for `LairW`; the
                // job falls back to the pier ending.
                if (set == null)
                {
                    Note("the base woke without its set: passed at the pier");
                    LairEndAtThePier();
                    return;
                }
                _lairBase = set.centre; // WHERE the base's middle landed: the scripted take reads off it.
                Note("taken down to the base, its middle at " + _lairBase.ToString("F0"));
                SwingWanted.Forget();
                SwingSub.Home();
                // the sub waits under the pen until the surfacing cue.
                SwingSub.Berth(LairW(SwingStoryLairHouse.PenBerth + Vector3.down * 3.3f), Quaternion.Euler(0f, MeetFrom, 0f));
                _lairSubUnder = true;
                // The player is moved to his mark and hidden; the `_lairHim` actor plays him on
                // camera instead and waits hidden at the brow.
                LairPark(LairW(LairHimAt), hide: true);
                if (_motor != null) _motor.FaceYaw(KillerAfter);
                if (_lairHim != null)
                {
                    _lairHim.Place(LairW(LairBrowHead), KillerAfter);
                    _lairHim.Show(false);
                }
                if (_senator != null) _senator.Show(false);
                // Three base actors are spawned through `LairActor` at their base-local marks,
                // each with its own fixed yaw.
                _lairMan = LairActor("The Shark Man (the handover)", LairManLook(), LairW(LairManAt), MeetFrom);
                _lairEscort = LairActor("The Shark Man's head of security (the handover)", LairEscortLook(), LairW(LairEscortAt), 120f);
                _lairGuard = LairActor("The Shark Man's man (the pen)", LairGuardLook(), LairW(LairGuardAt), 220f);
                // The lambda is read each time it is called, so the actors keep tracking a point
                // 1.5 units above the berth; the second argument steps 0.2, 0.4, 0.6 from guard to
                // man.
                Func<Vector3> atHead = () => LairW(SwingStoryLairHouse.PenBerth) + Vector3.up * 1.5f;
                _lairGuard.LookAt(atHead, 0.2f);
                _lairEscort.LookAt(atHead, 0.4f);
                _lairMan.LookAt(atHead, 0.6f);
                LairPlayPen();
            }
            else
            {
                Note("couldn't take him down to the base (" + why + "): passed at the pier");
                LairEndAtThePier();
                return;
            }
        }

        // the base could not be entered: passed at the pier.
        private void LairEndAtThePier()
        {
            // Marking the stage Done first makes the pen and handover end callbacks return early
            // if they arrive after this.
            _lairStage = LairStage.Done;
            Vector3 at = LairOnHer(LairDeckLocal);
            if (_lairHim != null) { Destroy(_lairHim.gameObject); _lairHim = null; }
            if (_senator != null)
            {
                _senator.PutDown(at, _lairYaw, 0f);
                _senator.Show(false);
            }
            LairHideHim(false);
            // The player only turns to `_lairYaw` if the fast travel to the deck spot succeeded.
            if (_motor != null && SwingFastTravel.ToSpot(_motor, at, out _)) _motor.FaceYaw(_lairYaw);
            Pass();
        }

        // Base coordinates: the scripted takes are written in the base's local
        // frame; LairW puts that frame on top of where the base landed (_lairBase).
        private Vector3 LairW(Vector3 local) => _lairBase + local;

        // The pen: the sub surfacing, then her sail and hatch.
        private void LairPlayPen()
        {
            var shots = new List<SwingCutscene.Shot>();
            var cues = new List<SwingCutscene.Cue>();
            var lines = new List<SwingCutscene.Line>();
            var berth = LairW(SwingStoryLairHouse.PenBerth);
            // The sail point sits 0.55 right of and 2.2 above the berth; the "UP" shot aims 0.4
            // above it and the hatch sound plays there.
            var sail = LairW(SwingStoryLairHouse.PenBerth + new Vector3(0.55f, 2.2f, 0f));
            Vector3 lookA = LairW(new Vector3(-3.9f, 1.0f, -12.6f));
            // The eye point and the look point both come from the base frame;
            // `SwingJobFrame.Clear` is given the look point, 2.5 and the lens value along with the
            // eye.
            Vector3 eyeA = SwingJobFrame.Clear(LairW(new Vector3(-5f, TakeReach, -20.5f)), lookA, 2.5f, ShipCruise);
            var pen = Held(0f, B1, eyeA, lookA, ShipCruise, "THE PEN", () => lookA);
            PushIn(pen, 0.4f);
            shots.Add(pen);
            cues.Add(new SwingCutscene.Cue { at = 0.8f, sound = true,
                act = () => SwingSfx.Sea("sub_blow", berth + Vector3.down * 2f, 1.0f, AccuseAimFar) });
            SwingJobs.FilmSay(cues, lines, AtTheRail, "job_gala_lair_guard_up", "GUARD", "She's coming up.", LairMen, out float say);
            // At `B1` the sub is moved up to its berth, the same moment the wide shot ends.
            cues.Add(new SwingCutscene.Cue { at = B1, note = "surfaced", act = LairSurface });
            cues.Add(new SwingCutscene.Cue { at = 3.6f, sound = true,
                act = () =>
                {
                    SwingSfx.Sea("sub_surface", berth, 1.0f, AccuseAimFar);
                    SwingSfx.Sea("splash", berth + Vector3.up, 0.6f, 12f);
                } });
            var hoAt = SwingJobFrame.Clear(LairW(new Vector3(0.2f, TakeReach, -20.6f)), sail, DoorHalf, 40f);
            var ho = Held(3.6f, B1, hoAt, sail + Vector3.up * 0.40f, 40f, "UP", () => sail);
            PushIn(ho, 0.3f);
            shots.Add(ho);
            cues.Add(new SwingCutscene.Cue { at = 5.7f, sound = true,
                act = () => SwingSfx.Sea("sub_hatch", sail + Vector3.up * 0.4f, 1.0f, 12f) });
            // The focus lambda returns the sail point, `LairPenEnd` runs when the film ends, and
            // the fades are 0.8 in and 0.3 out.
            _lairFilm = SwingCutscene.Play("THE PEN", shots, cues, lines,
                () => sail, LairPenEnd).Fades(0.8f, 0.3f).Exposed();
        }

        // the sub comes up from under the pen to its berth.
        private void LairSurface()
        {
            // The flag makes this idempotent: the `B1` cue and `LairPenEnd` both call it, and only
            // the first moves the sub.
            if (!_lairSubUnder) return;
            _lairSubUnder = false;
            SwingSub.Berth(LairW(SwingStoryLairHouse.PenBerth), Quaternion.Euler(0f, MeetFrom, 0f));
        }

        private void LairPenEnd()
        {
            _lairFilm = null;
            // Ignores the callback unless the pen film is the current stage.
            if (_lairStage != LairStage.Pen) return;
            _lairStage = LairStage.Handover;
            // Surfaces the sub here too, so it is berthed even if the film ended before the `B1`
            // cue fired.
            LairSurface();
            LairPlayHandover();
        }

        // He carries her off the brow, sets her down, and the Shark Man talks.
        private void LairPlayHandover()
        {
            var shots = new List<SwingCutscene.Shot>();
            var cues = new List<SwingCutscene.Cue>();
            var lines = new List<SwingCutscene.Line>();
            Vector3 manHead = LairW(LairManAt) + Vector3.up * 1.64f;
            Vector3 herHead = LairW(LairHerAt) + Vector3.up * 1.58f;
            // Each focus lambda falls back to a fixed head height at the base mark when its actor
            // is null.
            Func<Vector3> onMan = () => _lairMan != null ? _lairMan.Head : manHead;
            Func<Vector3> onHer = () => _senator != null ? _senator.Head : herHead;
            Func<Vector3> onHim = () => _lairHim != null ? _lairHim.Head : LairW(LairHimAt) + Vector3.up * 1.62f;

            // With the player's actor present she is shown carried on its rig from the brow;
            // without it she is simply placed at her mark.
            if (_lairHim != null)
            {
                _lairHim.Show(true);
                _lairHim.Place(LairW(LairBrowHead), KillerAfter);
                if (_senator != null && _lairHim.Rig != null)
                {
                    _senator.Show(true);
                    _senator.Carry(_lairHim.Rig);
                }
            }
            else if (_senator != null)
            {
                _senator.Show(true);
                _senator.PutDown(LairW(LairHerAt), KillerAfter, 0f);
            }
            if (_lairMan != null) _lairMan.LookAt(onHim, 0f);
            if (_lairEscort != null) _lairEscort.LookAt(onHim, 0.3f);

            var waits = Held(0f, TalkLens,
                SwingJobFrame.Clear(LairW(new Vector3(-2.6f, TakeReach, -11.75f)), manHead, 0.9f, 34f),
                manHead, 34f, "HE WAITS", onMan);
            PushIn(waits, 0.3f);
            shots.Add(waits);
            cues.Add(new SwingCutscene.Cue { at = 0f, note = "to him off the brow", act = () =>
            {
                // At time 0 the player's actor walks from the brow to his mark.
                if (_lairHim != null) _lairHim.Walk(new[] { LairW(LairHimAt) }, 0.9f, KillerAfter);
            } });
            var setDown = Held(TalkLens, 3.6f,
                LairW(new Vector3(-3.25f, TakeReach, -11.35f)), LairW(new Vector3(-3.3f, 1.62f, -13.4f)), 50f, "SET DOWN", onHer);
            PushIn(setDown, 0.15f);
            shots.Add(setDown);
            cues.Add(new SwingCutscene.Cue { at = TalkLens, note = "at his mark", act = () =>
            {
                // By `TalkLens`, an actor still more than 0.2 units off his mark is snapped there,
                // and she is re-carried if the carry was lost.
                if (_lairHim != null && (_lairHim.Feet - LairW(LairHimAt)).magnitude > 0.2f) { _lairHim.Place(LairW(LairHimAt), KillerAfter); _lairHim.Settle(); }
                if (_senator != null && _lairHim != null && _lairHim.Rig != null && !_senator.Carried) _senator.Carry(_lairHim.Rig);
            } });
            cues.Add(new SwingCutscene.Cue { at = 3f, note = "set down in front of him", act = () =>
            {
                if (_senator == null) return;
                // At 3 s she is put down at her mark, her hands lowered, and she turns to look at
                // the Shark Man.
                _senator.PutDown(LairW(LairHerAt), KillerAfter, 0.9f);
                _senator.HandsUp(false, 0.45f);
                _senator.LookAt(onMan, DoorHalf);
            } });
            cues.Add(new SwingCutscene.Cue { at = 3f, sound = true,
                act = () => SwingSfx.Scene("cloth_turn", LairW(LairHerAt) + Vector3.up, 0.8f, 4f, 22000f) }); // her turn off the brow
            float sharkAt = 6.2f;
            SwingJobs.FilmSay(cues, lines, sharkAt + 0.5f, "job_gala_lair_shark_senator", "THE SHARK MAN", "Senator. Nobody here will hurt you. You'll have a room. In the morning we'll talk about where the money goes.", LairShark, out float sayA);
            float herAt = sharkAt + 0.5f + sayA + 0.6f;
            // This shot runs from `sharkAt` until her line's shot takes over at `herAt`.
            var shark = Held(sharkAt, herAt - sharkAt,
                LairW(new Vector3(-3.1f, 1.6f, -13.95f)), manHead, 32f, "THE SHARK MAN", onMan);
            PushIn(shark, 0.15f);
            shots.Add(shark);
            cues.Add(new SwingCutscene.Cue { at = sharkAt, act = () =>
            {
                if (_lairMan != null) _lairMan.LookAt(onHer, 0f);
            } });
            SwingJobs.FilmSay(cues, lines, herAt + 0.7f, "job_gala_lair_senator_look", "THE SENATOR", "People will come looking for me.", LairHer, out float sayB);
            float againAt = herAt + 0.7f + sayB + 0.8f;
            Vector3 herLook = LairW(LairHerAt) + Vector3.up * TakeReach;
            // Her single is framed from her mark toward the Shark Man's mark; the Shark Man's
            // single below uses the same call with the marks swapped and the opposite side sign.
            Vector3 herEye = SwingJobFrame.BestSingle(LairW(LairHerAt), LairW(LairManAt), 50f, 2.2f, -1f, 26f, null, TakeReach);
            var toHer = Held(herAt, againAt - herAt, herEye, herLook, 26f, "THE SENATOR", onHer);
            PushIn(toHer, 0.15f);
            shots.Add(toHer);
            SwingJobs.FilmSay(cues, lines, againAt + 0.4f, "job_gala_lair_shark_city", "THE SHARK MAN", "They'll look in the city.", LairShark, out float sayC);
            // `CarefulGapMin` leaves a pause after "They'll look in the city." before he turns
            // back to the player's actor.
            float turnAt = againAt + 0.4f + sayC + CarefulGapMin;
            cues.Add(new SwingCutscene.Cue { at = turnAt, act = () =>
            {
                if (_lairMan != null) _lairMan.LookAt(onHim, 0f);
            } });
            SwingJobs.FilmSay(cues, lines, turnAt + 0.5f, "job_gala_lair_shark_him", "THE SHARK MAN", "You brought her in alive. That's what I asked for.", LairShark, out float sayD);
            float doneAt = turnAt + 0.5f + sayD + 1.0f;
            Vector3 manLook = LairW(LairManAt) + Vector3.up * 1.68f;
            Vector3 manEye = SwingJobFrame.BestSingle(LairW(LairManAt), LairW(LairHerAt), 48f, 2.2f, 1f, 30f, null, TakeReach);
            var again = Held(againAt, doneAt - againAt, manEye, manLook, 30f, "THE SHARK MAN, AGAIN", onMan);
            PushIn(again, 0.2f);
            shots.Add(again);
            // The skip callback is also passed, so a skipped handover still leaves her standing at
            // her mark.
            _lairFilm = SwingCutscene.Play("THE HANDOVER", shots, cues, lines,
                () => LairW(LairHerAt) + Vector3.up * 1.5f, LairHandoverEnd, LairHandoverSkip).Fades(0.6f, 0.5f).Exposed();
        }

        // skipped: she is set down at her mark.
        private void LairHandoverSkip()
        {
            // Acts only while she is still carried, so calling it after a normal put-down changes
            // nothing; `LairHandoverEnd` relies on that.
            if (_senator != null && _senator.Carried) { _senator.PutDown(LairW(LairHerAt), KillerAfter, 0f); _senator.HandsUp(false, 0.45f); }
        }

        private void LairHandoverEnd()
        {
            _lairFilm = null;
            // Ignores the callback unless the handover is the current stage.
            if (_lairStage != LairStage.Handover) return;
            _lairStage = LairStage.Done;
            LairHandoverSkip();
            // The player reappears where his actor stood, or at the mark if there is no actor, and
            // the actor is removed before the renderers come back on.
            Vector3 at = _lairHim != null ? _lairHim.Feet : LairW(LairHimAt);
            if (_lairHim != null) { Destroy(_lairHim.gameObject); _lairHim = null; }
            LairHideHim(false);
            if (_motor != null && SwingFastTravel.ToSpot(_motor, at, out _)) _motor.FaceYaw(KillerAfter);
            var rig = UnityEngine.Object.FindFirstObjectByType<SwingCameraRig>();
            // The camera rig, if one exists, is snapped to face the same yaw as the player.
            if (rig != null) rig.SnapLook(KillerAfter, 4f);
            if (_lairMan != null) _lairMan.LookAt(() => _motor != null ? _motor.transform.position + Vector3.up * 1.6f : LairW(LairHimAt), 0f);
            if (_lairEscort != null && _senator != null)
            {
                // Locals are captured because `LairLetGoOfPeople` nulls the fields right after;
                // the lambdas here keep these objects instead of reading null.
                var fellow = _lairEscort;
                var her = _senator;
                SwingJobs.Speak("job_gala_lair_escort", "HEAD OF SECURITY", "This way, Senator.");
                // If she is gone the escort looks at his own head, so the lambda never
                // dereferences null.
                fellow.LookAt(() => her != null ? her.Head : fellow.Head, 0f);
                Vector3 g1 = LairW(new Vector3(-8.6f, 0f, -16.9f));
                Vector3 g2 = LairW(new Vector3(-13.5f, 0f, -17f));
                fellow.Walk(new[] { LairW(new Vector3(-4.8f, 0f, -12.6f)), LairW(new Vector3(-8.2f, 0f, -12.8f)), g1, g2 }, GrabReach);
                her.LookAway(2.5f);
                // Both walk paths end at `g2`; her third point is offset from `g1` so they do not
                // share that spot.
                her.Walk(new[] { LairW(new Vector3(-4.2f, 0f, -12.9f)), LairW(new Vector3(CoreZ, 0f, -13.2f)), g1 + new Vector3(0.6f, 0f, 0.4f), g2 }, 1f);
            }
            LairLetGoOfPeople();
            Note("the senator handed over in the base's bay");
            Pass();
        }

        // puts him at his feet for the scene, standing, and hides him if asked.
        private void LairPark(Vector3 feet, bool hide)
        {
            // Without a player there is nothing to park or hide; a failed travel is only noted,
            // and hiding still happens.
            if (_motor == null) return;
            if (_motor.Seated) _motor.StandUp();
            if (!SwingFastTravel.ToSpot(_motor, feet, out string why)) Note("couldn't put him at " + feet.ToString("F0") + ": " + why);
            LairHideHim(hide);
        }

        // switch the player's renderers off for a filmed pass, and back on after.
        private void LairHideHim(bool hide)
        {
            // Each renderer's enabled state is saved first, so showing him again re-enables only
            // those that were on; the `_lairHid` guard stops a second hide from overwriting that
            // record with all-false values.
            if (hide)
            {
                if (_lairHid || _motor == null) return;
                _lairHide = _motor.GetComponentsInChildren<Renderer>(true);
                _lairHideWas = new bool[_lairHide.Length];
                for (int i = 0; i < _lairHide.Length; i++)
                {
                    _lairHideWas[i] = _lairHide[i] != null && _lairHide[i].enabled;
                    if (_lairHide[i] != null) _lairHide[i].enabled = false;
                }
                _lairHid = true;
                SwingCutscene.HidesHim = true;
            }
            else
            {
                if (!_lairHid) return;
                if (_lairHide != null)
                {
                    for (int i = 0; i < _lairHide.Length; i++)
                    {
                        // Renderers destroyed while hidden are skipped.
                        if (_lairHide[i] != null && _lairHideWas[i]) _lairHide[i].enabled = true;
                    }
                }
                _lairHide = null;
                _lairHideWas = null;
                _lairHid = false;
                SwingCutscene.HidesHim = false;
            }
        }

        // him: a stand-in dressed as the player.
        private SwingActor LairStandIn(Vector3 feet, float yaw)
        {
            // Reuses the existing actor if there is one and only moves it; otherwise it builds one
            // in the suit look when `_suited`, else a clone of the player's look, else a loaded
            // skin.
            if (_lairHim == null)
            {
                var look = _suited ? SuitLook()
                    : SwingCharacterSkin.PlayerLook != null ? SwingCharacterSkin.PlayerLook.Clone() : SwingCharacterSkin.Load();
                _lairHim = LairActor("Him (to the lair)", look, feet, yaw);
            }
            else
            {
                _lairHim.Place(feet, yaw);
            }
            return _lairHim;
        }

        /// <summary>
        /// Every scripted actor is made here and parented under this component, keeping its world
        /// pose; height is kept, ghost is set, posture lift is set to `Upright` when a rig exists,
        /// and `notHisRound` gets a handler that does nothing.
        /// </summary>
        private SwingActor LairActor(string name, SwingCharacterSkinData look, Vector3 feet, float yaw)
        {
            var actor = SwingActor.Create(name, look, feet, yaw);
            actor.transform.SetParent(transform, true);
            actor.keepHeight = true;
            actor.slowestSteps = 0.5f;
            actor.ghost = true;
            if (actor.Rig != null) actor.Rig.postureLift = SwingSideJobs.Upright;
            actor.notHisRound = (w, d, h) => { };
            return actor;
        }

        // the base's people are put away once the handover is done.
        private void LairLetGoOfPeople()
        {
            // Each base actor is handed to `SwingUnseen.PutAway`, and the fields are nulled so
            // later null checks on them see nothing.
            Actor(_lairMan);
            Actor(_lairEscort);
            Actor(_lairGuard);
            _lairMan = _lairEscort = _lairGuard = null;
            if (_lairHim != null) { Destroy(_lairHim.gameObject); _lairHim = null; }

            void Actor(SwingActor actor)
            {
                if (actor != null) SwingUnseen.PutAway(actor.gameObject);
            }
        }

        private static SwingCharacterSkinData LairManLook() => Dressed(48, "#B07A55", "");
        private static SwingCharacterSkinData LairEscortLook() { var s = Dressed(28, "#5A3A28", "#141416"); s.headgear = 7; return s; } // the hat
        private static SwingCharacterSkinData LairGuardLook() => Dressed(46, "#2C2D33", "");
        /// <summary>
        /// Builds a `Slot` whose position, partner point and facing all lie on the ground plane (y
        /// = 0).
        /// </summary>
        private static SwingJobGala.Slot S(float x, float z, float wx, float wz, float fx, float fz) =>
            new SwingJobGala.Slot { at = new Vector3(x, 0f, z), with = new Vector3(wx, 0f, wz), faces = new Vector3(fx, 0f, fz) };

        /// <summary>
        /// `Random.Range` with ints excludes the upper bound, so the seed falls between 1 and
        /// `int.MaxValue` - 1 and is never 0.
        /// </summary>
        private static int NewSeed() => UnityEngine.Random.Range(1, int.MaxValue);
        /// <summary>
        /// 0 means no seed yet; the first read picks one, stores it, and every later read returns
        /// the same value.
        /// </summary>
        private int SeedNext => _seedNext == 0 ? (_seedNext = NewSeed()) : _seedNext;

        /// <summary>
        /// Starts from `Dressed` and adds the optional headgear and medals on top.
        /// </summary>
        private static SwingCharacterSkinData Look(int outfit, string skin, string colour,
            bool cap = false, bool medals = false)
        {
            var d = Dressed(outfit, skin, colour);
            if (cap) d.headgear = 12;
            if (medals) d.medals = 1;
            return d;
        }

        /// <summary>
        /// Both staff looks share one colour and differ only in outfit number.
        /// </summary>
        private static SwingCharacterSkinData StaffLook(bool woman, string skin) =>
            woman ? Look(40, skin, "#5A1822", false, false) : Look(45, skin, "#5A1822", false, false);

        private static SwingCharacterSkinData PoliceLook(string skin) => Look(1, skin, "#1C2740", true, false);

        private static SwingCharacterSkinData DetectiveLook(string skin) => Look(38, skin, "#5E4E3C", false, false);
    }
}
