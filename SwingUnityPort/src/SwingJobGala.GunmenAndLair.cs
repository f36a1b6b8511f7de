using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingJobGala : MonoBehaviour
    {
        /// <summary>A film shot with a little hand in it.</summary>
        private static SwingCutscene.Shot Held(float at, float len, Vector3 eye, Vector3 look, float fov,
                                               string note, Func<Vector3> on = null)
        {
            var s = SwingJobs.FilmShot(at, len, eye, look, fov, note, on);
            s.hand = 0.04f;
            return s;
        }

        /// <summary>The eye drifts metres along its view over the shot; negative pulls back.</summary>
        private static void PushIn(SwingCutscene.Shot s, float metres)
        {
            s.eyeTo = s.eye + (s.look - s.eye).normalized * metres;
        }

        /// <summary>
        /// Something loud before the alarm: while they move her quietly it breaks the quiet and
        /// sounds the alarm; otherwise the room's suspicion takes a hard rise, once a second at most.
        /// </summary>
        private void Loud(string why)
        {
            if (!Live || _alarm)
                return;
            if (_quiet)
            {
                Note("loud while they moved her: " + why);
                Alarm();
                return;
            }
            if (_t - _loudAt < 1f)
                return;
            _loudAt = _t;
            Suspect(1f, why, true);
        }

        // ── The colonel's soldiers, as hired hands ──────────────────────────────────────────────

        /// <summary>Readies the hands for the soldiers before the room is cast: a unit on the room's posts.</summary>
        private void GunmenAhead()
        {
            _hands.Ahead(SwingArmyBodies.Look.Soldier);
            _hands.Begin(Hero, false);
            var posts = new List<Vector3>(Posts.Length);
            foreach (var p in Posts)
                posts.Add(W(p));
            _uSoldiers = _hands.AddUnit("the colonel's soldiers", posts, SetYaw, SwingArmyBodies.Look.Soldier);
        }

        /// <summary>
        /// A soldier hired at where and walked in by at and outside to his post; false when nobody
        /// could be hired there (seen, or none free), and the caller makes an actor instead.
        /// </summary>
        private bool SoldierIn(Vector3 where, Vector3 at, Vector3 outside, Vector3 post)
        {
            if (_uSoldiers < 0 || _gunmen.Count >= SoldiersAtMost)
                return false;
            var o = _hands.NextAt(_uSoldiers, W(where));
            if (o == null)
                return false;
            _hands.Send(o, new[] { W(at), W(outside), W(post) }, SoldierPace);
            _gunmen.Add(new Gunman { o = o, kind = Kind.Soldier });
            return true;
        }

        /// <summary>True while a hired soldier is still up.</summary>
        private bool GunmenLeft
        {
            get
            {
                foreach (var g in _gunmen)
                    if (!g.down && g.o != null)
                        return true;
                return false;
            }
        }

        /// <summary>Marks the fallen, walks the rest and keeps them within GunmenRange of the room.</summary>
        private void StepGunmen(Vector3 me)
        {
            foreach (var g in _gunmen)
                if (!g.down && (g.o == null || g.o.Dead))
                {
                    g.down = true;
                    Note(g.kind + " down (hired)");
                }
            if (_gunmen.Count == 0)
                return;
            _hands.Walks();
            _hands.Keep(_o, GunmenRange);
        }

        /// <summary>Dismisses the soldiers: they fight on or walk home, out of the job's hands.</summary>
        private void GunmenOver()
        {
            _hands.Over();
        }

        /// <summary>Gives every hired soldier back at once and forgets them.</summary>
        private void GunmenNow()
        {
            _hands.Now();
            _gunmen.Clear();
            _uSoldiers = -1;
        }

        // ── The police in the room, and the quiet walk ──────────────────────────────────────────

        /// <summary>The nearest officer of the room still standing; free skips men already sent.</summary>
        private Man NearestPolice(Vector3 me, bool free)
        {
            Man near = null;
            var best = float.MaxValue;
            foreach (var g in _men)
            {
                if (g.a == null || g.a.Down || g.a.Carried || g.a.Heaved)
                    continue;
                if (g.kind != Kind.Police && g.kind != Kind.Detective)
                    continue;
                if (free && (g.hot || g.grabs))
                    continue;
                var d = (g.a.Feet - me).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    near = g;
                }
            }
            return near;
        }

        /// <summary>The room has had enough of him: her detail walks her out quietly, no alarm.</summary>
        private void MoveHerQuietly(string why)
        {
            if (!Live || _quiet)
                return;
            Note("they move her quietly: " + why);
            _quiet = true;
            _quietHeld = false;
            Go(Phase.Walk);
            DetailTakesHer();
        }

        /// <summary>
        /// While they move her quietly: once one of the detail has her, losing her (his hands on her,
        /// or her man down) wakes the room.
        /// </summary>
        private void StepQuiet(Vector3 me)
        {
            if (Holder != null)
            {
                _quietHeld = true;
                return;
            }
            if (!_quietHeld)
            {
                DetailTakesHer();
                return;
            }
            _quiet = _quietHeld = false;
            Alarm();
        }

        /// <summary>He is a guest no more: his own clothes back, and no quiet walk left over.</summary>
        private void ForgetGuest()
        {
            Suit(false);
            _quiet = _quietHeld = false;
        }

        // ── Meeting her ─────────────────────────────────────────────────────────────────────────

        /// <summary>
        /// He has found the senator and speaks to her: a short two-shot film, framed from whichever
        /// side keeps both cameras in the room with the least in the way.
        /// </summary>
        private void PlayTalk()
        {
            if (_senator == null || _motor == null)
                return;
            Go(Phase.Talk);
            var tf = new TalkFrame { gala = this, herAt = _senator.Feet, himAt = _motor.transform.position };
            tf.inRoom = tf.Indoors;
            tf.hisHead = tf.PlayerHead();
            tf.eyesOfHim = tf.hisHead;
            tf.eyesOfHer = tf.HerHead();
            float sd = tf.FrameCost(1f) <= tf.FrameCost(-1f) ? 1f : -1f;
            _senator.LookAt(tf.HisHead, 0.3f);

            var shots = new List<SwingCutscene.Shot>();
            var cues = new List<SwingCutscene.Cue>();
            var lines = new List<SwingCutscene.Line>();
            SwingJobs.FilmSay(cues, lines, 0.4f, "job_gala_senator_shark_1", "THE SENATOR",
                "You're not on my list. Have we met?", LairHer, out float sayA);
            float hisAt = 0.4f + sayA + 0.4f;
            var onHer = Held(0f, hisAt,
                SwingJobFrame.BestSingle(tf.herAt, tf.himAt, 32f, TalkLens, sd, 28f, tf.inRoom, TakeReach),
                tf.HerHead(), 28f, "THE SENATOR", tf.SenatorHead);
            PushIn(onHer, 0.15f);
            shots.Add(onHer);
            SwingJobs.FilmSay(cues, lines, hisAt + 0.3f, "job_gala_shark_her", "THE SHARK MAN",
                "That's her. Take her alive.", LairShark, out float sayB);
            float endAt = hisAt + 0.3f + sayB + 0.6f;
            var onHim = Held(hisAt, endAt - hisAt,
                SwingJobFrame.BestSingle(tf.himAt, tf.herAt, 32f, TalkLens, -sd, 28f, tf.inRoom, TakeReach),
                tf.HisHead(), 28f, "HIM", tf.HisHead);
            PushIn(onHim, 0.15f);
            shots.Add(onHim);
            _film = SwingCutscene.Play("THE SENATOR", shots, cues, lines, tf.HerHead, TalkEnd, null).Fades(0.3f, 0.3f).Exposed();
        }

        /// <summary>The talk is over: she is found, a checkpoint, and now he takes her.</summary>
        private void TalkEnd()
        {
            _film = null;
            // Reached from the film's end and from Update once nothing plays: only the first moves on.
            if (_phase != Phase.Talk)
                return;
            _found = true;
            if (_senator != null)
                _senator.LookAway();
            Reached(1);
            Go(Phase.Walk);
        }

        // ── The sub at the old pier, and the way down to the base ───────────────────────────────

        /// <summary>Where the sub lies alongside the old pier and her heading (cap); false with no pier.</summary>
        private bool LairRendezvous(out Vector3 at, out float cap) => SwingSub.OldPier(out at, out cap);

        /// <summary>The sub's deck at the pier, in the world; callers ask LairRendezvous first.</summary>
        private Vector3 LairDeck
        {
            get
            {
                LairRendezvous(out Vector3 at, out float cap);
                return at + Quaternion.Euler(0f, cap, 0f) * LairDeckLocal;
            }
        }

        /// <summary>The sub's turn, as taken when the lair began.</summary>
        private Quaternion LairQ => Quaternion.Euler(0f, _lairYaw, 0f);

        /// <summary>A point on the sub in her own frame, put in the world where she lay when the lair began.</summary>
        private Vector3 LairOnHer(Vector3 local) => _lairAt + LairQ * local;

        /// <summary>The foot of the old pier; the deck when the pier has none.</summary>
        private Vector3 LairPierFeet() => SwingSub.OldPierFeet(out Vector3 at) ? at : LairDeck;

        /// <summary>While she is his to carry off, the base's people are dressed ahead, once.</summary>
        private void LairHold()
        {
            if (_lairWarm)
                return;
            _lairWarm = true;
            SwingCharacterSkin.Warm(LairManLook());
            SwingCharacterSkin.Warm(LairEscortLook());
            SwingCharacterSkin.Warm(LairGuardLook());
        }

        /// <summary>
        /// He has her at the sub: the sub is laid alongside the pier, and the deck film plays, lit
        /// by a key light at her hatch; its end (LairDeckEnd) takes him down to the base.
        /// </summary>
        private void LairBegin(bool byShip)
        {
            _lairByShip = byShip;
            if (!LairRendezvous(out _lairAt, out _lairYaw))
            {
                _lairStage = LairStage.Done;
                Note("no sub at the pier after all: passed");
                Pass();
                return;
            }
            _lairStage = LairStage.Deck;
            LairHold();
            SwingSub.JobHome();
            if (!byShip)
                LairOntoTheDeck();
            var shots = new List<SwingCutscene.Shot>();
            var cues = new List<SwingCutscene.Cue>();
            var lines = new List<SwingCutscene.Line>();
            Vector3 deck = LairOnHer(LairDeckLocal);
            Vector3 look = LairOnHer(LairSailFoot) + Vector3.up * 1.2f;
            LairKey(true, LairOnHer(LairHatch) + Vector3.up * 1.5f);
            Vector3 eye = SwingJobFrame.Clear(LairOnHer(new Vector3(7f, 3f, -6f)), look, 1.5f, 40f);
            var wide = Held(0f, B3, eye, look, 40f, "THE SUBMARINE", () => look);
            PushIn(wide, 0.6f);
            shots.Add(wide);
            SwingJobs.FilmSay(cues, lines, 1f, "job_gala_lair_guard_deck", "GUARD", "Down the hatch. Bring her.", LairMen, out _);
            _lairFilm = SwingCutscene.Play("THE SUBMARINE", shots, cues, lines, () => deck, LairDeckEnd, null).Fades(0.4f, 0.4f).Exposed();
        }

        /// <summary>He steps off the helicopter on to the pier side of the sub; the helicopter goes once unseen.</summary>
        private void LairOffTheShip(Vector3 side)
        {
            if (Aboard)
                _motor.StandUp();
            _riding = false;
            LairPark(LairOnHer(LairDeckLocal) + side * 1.5f, false);
            PutAwayShip();
        }

        /// <summary>Him on the sub's deck facing along her, and the senator, if she is not on his shoulder, beside him.</summary>
        private void LairOntoTheDeck()
        {
            Vector3 deck = LairOnHer(LairDeckLocal);
            LairPark(deck, false);
            if (_motor != null)
                _motor.FaceYaw(_lairYaw);
            if (_senator != null && _carried && !OnHisShoulder)
                _senator.PutDown(deck + LairQ * Vector3.forward * 0.9f, _lairYaw, 0f);
        }

        /// <summary>The deck film's key light: on at a point, or off.</summary>
        private void LairKey(bool on, Vector3 at)
        {
            if (!on)
            {
                if (_lairKey != null)
                    Destroy(_lairKey);
                _lairKey = null;
                return;
            }
            if (_lairKey == null)
                _lairKey = SwingLairKit.Point(transform, Vector3.zero, new Color(1f, 0.9f, 0.75f), 2.2f, 14f, "The sub's deck light").gameObject;
            _lairKey.transform.position = at;
        }

        /// <summary>
        /// The lair runs on its films; once none plays, the stage it was on is ended, so a film cut
        /// short still carries the job on.
        /// </summary>
        private void LairStep(Vector3 me, float dt)
        {
            if (SwingCutscene.Playing)
                return;
            switch (_lairStage)
            {
                case LairStage.Deck: LairDeckEnd(); break;
                case LairStage.Pen: LairPenEnd(); break;
                case LairStage.Handover: LairHandoverEnd(); break;
            }
        }

        /// <summary>He let go in the lair: the film stops without its end, he is shown again and the base's people go.</summary>
        private void LairQuit()
        {
            _lairStage = LairStage.Done;
            var film = _lairFilm;
            _lairFilm = null;
            if (film != null)
                film.Stop(false);
            LairKey(false, default);
            LairHideHim(false);
            LairLetGoOfPeople();
        }

        /// <summary>The job is torn down: everything of the lair goes at once.</summary>
        private void LairStrike()
        {
            var film = _lairFilm;
            _lairFilm = null;
            if (film != null)
                film.Stop(false);
            LairKey(false, default);
            LairHideHim(false);
            foreach (var a in new[] { _lairMan, _lairEscort, _lairGuard, _lairHim })
                if (a != null)
                    Destroy(a.gameObject);
            _lairMan = _lairEscort = _lairGuard = _lairHim = null;
            _lairStage = LairStage.Off;
            _lairByShip = _lairSubUnder = _lairWarm = false;
        }
    }
}
