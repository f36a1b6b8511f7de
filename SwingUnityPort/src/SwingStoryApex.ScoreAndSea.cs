using System;
using System.Collections.Generic;

using UnityEngine;


namespace Swing.UnityPort
{
    public sealed partial class SwingStoryApex : MonoBehaviour, SwingLockOn.IThing
    {


        private void LateUpdate ()
        {
            // clamped just after SwingPlayerMotion, every frame alive or dead
            UnderStep();

            if (_part == Part.DamEnd)
            {
                DrawDamHands(); // held in LateUpdate, after the bones move
            }

            SeaLate(); // the rider and the jaws: after the bones move

            // every time the part changes, set whether the ending rings out
            if (_part != _scorePart)
            {
                switch (_part)
                {
                    case Part.ToTower: case Part.Film: case Part.Climb: case Part.Top:
                    case Part.Street: case Part.Sea:
                        _ringOut = false;
                        break;
                    case Part.After:
                        _ringOut = true;
                        break;
                }

                _scorePart = _part;
            }

            Score want;
            switch (_part)
            {
                case Part.Film: want = Score.Hush; break;
                case Part.Climb: want = Score.Climb; break;
                case Part.Top:
                case Part.Man: want = Score.Crown; break;
                case Part.Reveal: want = _film != null ? Score.Hush : Score.Crown; break;
                case Part.Fall: want = _ape != null && _ape.HasLanded ? Score.Land : Score.Fall; break;
                case Part.Street:
                    want = _st == St.Drop ? (_dropLanded ? Score.Land : Score.Fall) : _film != null ? Score.Hush : Score.Crown;
                    break;
                case Part.DamEnd:
                    want = (int)lastBeat >= (int)DamStep.Yawns ? Score.Hush : Score.Crown;
                    break;
                case Part.Sea: want = SeaWant(); break;
                case Part.After:
                    want = _seaEnded ? Score.Hush :
                        _endRings && _score != Score.Rung ? Score.Land : Score.Rung;
                    break;
                case Part.Idle:
                    want = _ringOut && _score == Score.Land ? Score.Land : Score.Game;
                    break;
                default: want = Score.Game; break;
            }

            if (!_scoreHooked)
            {
                // The handler is removed before it is added, so it is never attached twice.
                _scoreHooked = true; // pull, not push: a broken street form is picked up a beat later (below)
                SwingGiantTags.Broken -= ScoreBroken;
                SwingGiantTags.Broken += ScoreBroken;
            }

            // Outside the street any pending sting is dropped, so a break noted earlier can't fire
            // a sting later.
            if (_part != Part.Street)
            {
                _scoreBeat = 0;
            }
            else if (want != Score.Hush && _st != St.Drop)
            {
                want = StreetScore(want); // who owns the street
            }

            // the landing cue plays once: when it has run and ended, the score goes quiet
            if (want == Score.Land && _score == Score.Land)
            {
                // A non-negative CueTime marks the landing cue as playing. Once it has played and
                // then stopped, the score goes to Rung, so the one-shot never restarts.
                if (SwingMusic.CueTime >= 0f)
                {
                    _landHeard = true;
                }
                else if (_landHeard)
                {
                    want = Score.Rung;
                }
            }

            if (want != _score)
            {
                ScoreTo(want);
            }
            // the same score with another set of takes: cue it again
            else if (want == Score.Climb && _scoreTakes != ClimbTakes ||
                want == Score.Crown && _scoreTakes != CrownTakes ||
                want == Score.Cat && _scoreTakes != CatTakes ||
                want == Score.Wolf && _scoreTakes != WolfTakes)
            {
                ScoreTo(want);
            }
        }


        void ScoreTo(Score want)
        {
            Score was = _score;
            _score = want;
            switch (want)
            {
                case Score.Game: case Score.Rung: SwingMusic.CueOff(Key); SwingMusic.CueHush(false, Key); break;
                case Score.Hush: SwingMusic.CueOff(Key); SwingMusic.CueHush(true, Key); break;

                case Score.Climb:
                    _scoreTakes = ClimbTakes;
                    // Coming from the crown score, the climb enters 2.5 into its takes; otherwise
                    // it enters at HoleBank.
                    SwingMusic.CueTakes(Key, was == Score.Crown ? 2.5f : HoleBank, 4f, false, Turn(ClimbCue, ClimbTakes));
                    break;

                case Score.Crown:
                    _scoreTakes = CrownTakes;
                    SwingMusic.CueTakes(Key, 2.5f, 4f, false, Turn(CrownCue, CrownTakes));
                    break;

                case Score.Sea:
                    // The sea score records CrownTakes as its take set, and LateUpdate never
                    // re-cues Sea for a take mismatch.
                    _scoreTakes = CrownTakes;
                    SwingMusic.CueTakes(Key, 2.5f, 4f, false, SeaTakes);
                    break;

                case Score.Fall:
                    SwingMusic.CueTakes(Key, 1f, 1f, true, new[] { One(FallCue, FallTake) });
                    break;

                case Score.Land:
                    // This resets the played flag, so the once-only rule in LateUpdate starts over
                    // for each new landing cue.
                    _landHeard = false;
                    SwingMusic.CueTakes(Key, 0.1f, 0.1f, true, new[] { One(LandCue, LandTake) });
                    break;

                case Score.Cat:
                    _scoreTakes = CatTakes;
                    SwingMusic.CueTakes(Key, StreetIn(was), 4f, false, Turn(CatCue, CatTakes));
                    break;

                case Score.Wolf:
                    _scoreTakes = WolfTakes;
                    SwingMusic.CueTakes(Key, StreetIn(was), 4f, false, Turn(WolfCue, WolfTakes));
                    break;

                case Score.CatSting: StingOn(One(CatStingCue, CatStingTake)); break;
                case Score.WolfSting: StingOn(One(WolfStingCue, WolfStingTake)); break;
            }

            Log("score: " + want.ToString());
        }


        /// <summary>
        /// A giant's form breaking: the world's <see cref="SwingGiantTags.Broken"/>, noted here only while
        /// the street runs, for the street's score.
        /// </summary>
        static void ScoreBroken(Transform giant, string form, string by)
        {
            if (_it == null || _it._part != Part.Street || string.IsNullOrEmpty(form))
            {
                return;
            }

            // "WOL" is checked before "CAT", so a form name containing both counts as a wolf.
            if (form.IndexOf("WOL", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                _it._scoreBeat = 2;
            }
            else if (form.IndexOf("CAT", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                _it._scoreBeat = 1;
            }
        }


        /// <summary>
        /// Which street body owns the score. When one breaks, its sting plays until it has run out (or
        /// 15 seconds have passed); then the street goes back to whichever body it is facing.
        /// </summary>
        Score StreetScore(Score want)
        {
            if (_scoreBeat != 0)
            {
                Score sting = _scoreBeat == 2 ? Score.WolfSting : Score.CatSting;
                // The first pass only switches to the sting; the timing below starts on later
                // frames, after StingOn has set _stingAt.
                if (_score != sting)
                {
                    return sting;
                }

                // A negative CueTime means no cue is playing, so the sting only counts as heard
                // after a non-negative reading.
                float t = SwingMusic.CueTime;
                if (t >= 0f)
                {
                    _stingHeard = true;
                }

                // The sting ends once it has been heard playing and then either stops (CueTime
                // below zero) or comes within 4 seconds of its clip length. The 15-second cap ends
                // it even if it is never heard, for example when the clip failed to load and its
                // length is 0.
                if (!(_stingHeard && (t < 0f || t >= _stingLen - 4f) ||
                    Time.unscaledTime - _stingAt > 15f))
                {
                    return sting; // the sting still running
                }

                _scoreBeat = 0; // and done
            }

            if (StFamily(_st) == 1)
            {
                return Score.Cat;
            }

            if (StFamily(_st) == 2)
            {
                return Score.Wolf;
            }

            // neither: a street body's score already playing stays, else the part's own
            return _score == Score.Cat || _score == Score.Wolf ? _score : want;
        }


        /// <summary>
        /// Which street family a state belongs to: 1 = the cats, 2 = a wolf, 0 = neither (read once from the
        /// enum's names).
        /// </summary>
        static int StFamily(St s)
        {
            if (_stFam == null)
            {
                // Size the family table by the largest enum value, so it can be indexed by the
                // value itself; negative values are skipped and read as 0.
                St[] all = (St[])Enum.GetValues(typeof(St));
                int hi = 0;
                foreach (St x in all)
                {
                    hi = Mathf.Max(hi, (int)x);
                }

                _stFam = new int[hi + 1];
                foreach (St x in all)
                {
                    int i = (int)x;
                    if (i >= 0)
                    {
                        // A name containing "Wol" in any case marks a wolf state; only St.Cat and
                        // St.Cats count as cats.
                        _stFam[i] = x.ToString().IndexOf("Wol", StringComparison.OrdinalIgnoreCase) >= 0 ? 2 :
                            x == St.Cat || x == St.Cats ? 1 : 0;
                    }
                }
            }

            int v = (int)s;
            // Out-of-range values, including negatives, read as neither family rather than
            // throwing.
            return v < 0 || v >= _stFam.Length ? 0 : _stFam[v];
        }


        /// <summary>
        /// How far into a street cue its takes come in, by the score that played before it.
        /// </summary>
        static float StreetIn(Score was)
        {
            // Example: after a sting, the street cue enters at 4; after the landing, at 2; from
            // another street score or the crown, at 2.5; otherwise at HoleBank.
            return was == Score.CatSting || was == Score.WolfSting ? 4f :
                was == Score.Land ? 2f :
                was == Score.Cat || was == Score.Wolf || was == Score.Crown ? 2.5f : HoleBank;
        }


        /// <summary>
        /// One short sting over the street's score: its length is read from the clip, so the street knows
        /// when it has run out.
        /// </summary>
        void StingOn(string take)
        {
            AudioClip clip = Resources.Load<AudioClip>("Music/" + take);
            // A clip that fails to load gives a length of 0, which leaves the sting's end to the
            // 15-second cap in StreetScore.
            _stingLen = clip != null ? clip.length : 0f;
            _stingHeard = false;
            _stingAt = Time.unscaledTime;
            SwingMusic.CueTakes(Key, 0.1f, 0.1f, true, new[] { take });
        }

    }


    public sealed partial class SwingStoryApex
    {
        static void SeaLog(string s)
        {
            Log("the sea: " + s);
        }


        /// <summary>The story is in its sea part.</summary>
        public static bool SeaOn => _it != null && _it._part == Part.Sea;

        /// <summary>The megalodon — null outside the sea.</summary>
        public static Transform SeaGiant => SeaOn && _it._sea != null ? _it._sea.Root : null;

        /// <summary>The man by the rocks: non-null only once he is up.</summary>
        public static SwingActor SeaMan => _it != null && _it._seaManUp >= 0f ? _it._seaMan : null;

        /// <summary>Where that man stands.</summary>
        public static Vector3 SeaManRock => _it != null ? _it._seaManRock : Vector3.zero;



        /// <summary>
        /// Raised by <see cref="LastExchangeBegin"/> with the man by the rocks, so others can start the final
        /// exchange with it.
        /// </summary>
        public static event Action<SwingActor> LastExchangeStarts;


        /// <summary>
        /// The static event is cleared at subsystem registration, so no handler survives into a new
        /// play session when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void FreshSea()
        {
            LastExchangeStarts = null;
        }


        /// <summary>
        /// The final exchange begins: the listeners hear it, and in the sea the dam ending starts.
        /// </summary>
        public static void LastExchangeBegin()
        {
            Action<SwingActor> go = LastExchangeStarts;
            if (go != null)
            {
                // A failing listener is logged and does not stop the dam ending below.
                try { go(SeaMan); }
                catch (Exception e) { Debug.LogException(e); }
            }

            if (_it != null && _it._part == Part.Sea)
            {
                _it.StartDamEnding(false);
            }
        }


        /// <summary>
        /// Hands the man by the rocks over to the caller, once.
        /// </summary>
        public static SwingActor TakeSeaMan()
        {
            if (_it == null || _it._seaMan == null)
            {
                return null;
            }

            SwingActor out_ = _it._seaMan;
            // The actor is handed over only once: a second call returns null, and SeaMan reads
            // null from here on.
            _it._seaMan = null;
            _it._seaManUp = -1f;
            SeaLog("the man by the rocks handed on");
            return out_;
        }



        /// <summary>Starts the sea: at once if the story is running, otherwise by taking the job.</summary>
        public static void SeaBegin()
        {
            if (_it == null)
            {
                return;
            }

            SwingStoryApex it = _it;
            if (it._motor == null)
            {
                SeaLog("SeaBegin: he isn't there yet");
                return;
            }

            if (it._part != Part.Idle && it._part != Part.After)
            {
                SeaLog("SeaBegin: from the sewer's outfall");
                it.SeaFromHere(false);
                return;
            }

            // _seaNext tells BeginAtSea how to start once the job is taken: 1 leaves him where he
            // is, 2 puts him on the outfall rock. It is cleared if the job can't be taken.
            it._seaNext = 1;
            if (!SwingJobs.TakeNow(Key, out string why))
            {
                it._seaNext = 0;
                SeaLog("SeaBegin: THE TOWER couldn't be taken (" + why + ")");
            }
        }


        /// <summary>
        /// Developer row: the sea now, put on the outfall rock; if the story isn't running, the job is taken
        /// first.
        /// </summary>
        public static void DevToSea()
        {
            if (_it == null || _it._motor == null)
            {
                SwingCompass.Say("NOT JUST YET", SwingUI.Ink, 3f);
                return;
            }

            SwingStoryApex it = _it;
            if (it._part != Part.Idle && it._part != Part.After)
            {
                it.SeaFromHere(true); // already running: the sea starts here
                Log("the developer's row: THE SEA now");
                return;
            }

            // a story save that hasn't opened the tower yet marks it as a test
            if (SwingSaveGame.InStory && !SwingJobs.TowerOpen)
            {
                SwingJobs.TowerTest = true;
            }

            it._seaNext = 2;
            if (!SwingJobs.TakeNow(Key, out string why))
            {
                it._seaNext = 0;
                SwingCompass.Say(string.IsNullOrEmpty(why) ? "NOT JUST YET" : why, SwingUI.Ink, 3f);
                return;
            }

            Log("the developer's row: THE SEA now (THE TOWER taken)");
        }



        /// <summary>Developer row: bring the megalodon up (only in the sea).</summary>
        public static void DevSeaBreach()
        {
            if (!SeaOn || _it._sea == null || _it._seaDown)
            {
                SwingCompass.Say("ONLY IN THE SEA (THE SEA NOW FIRST)", SwingUI.Ink, 3f);
                return;
            }

            _it._sea.Bring();
            Log("the developer's row: the megalodon brought up");
        }


        /// <summary>Developer row: the megalodon's harm bar full.</summary>
        public static void DevSeaBeat()
        {
            if (!SeaOn || _it._sea == null || _it._seaDown)
            {
                SwingCompass.Say("ONLY IN THE SEA (THE SEA NOW FIRST)", SwingUI.Ink, 3f);
                return;
            }

            _it._sea.FillHarm();
            Log("the developer's row: the megalodon's bar full");
        }



        /// <summary>
        /// A pending request wins. Otherwise, with no explicit start (_from below zero), the sea
        /// starts on SeaFromY or when an own, non-test story save has reached the sea checkpoint;
        /// an explicit _from of 7 also starts at sea.
        /// </summary>
        bool StartsAtSea =>
            _seaNext != 0 ||
            (_from < 0
                ? SeaFromY || (!_test && SwingSaveGame.InStory && !SwingSaveGame.Lent &&
                    PlayerPrefs.GetInt(SeaKey, 0) == 1)
                : _from == 7);



        void BeginAtSea()
        {
            int was = _seaNext;
            // The request is cleared before it is used, so it runs only once.
            _seaNext = 0;
            if (was != 0)
            {
                SeaFromHere(was == 2); // 2: put on the outfall rock, from the developer's row
                return;
            }

            Go(Part.Sea);
            SwingTitleCard.Cut(null, Name, "FROM  ·  THE SEA", () =>
            {
                // This runs only if nothing else has started the sea while the title card was up.
                if (_part == Part.Sea && _sea == null)
                {
                    SeaFromHere(true);
                }
            }, 1.2f);
        }





        /// <summary>
        /// The sea, run from where he is: either put on the outfall rock, or left where he came out of the
        /// sewer (then the crocodile changes into the megalodon and the fin rises).
        /// </summary>
        void SeaFromHere(bool put)
        {
            // he came out of the sewer hall into the sea
            bool fromHall = !put && _part == Part.Sewer && sewerHall && sewerHall.AtSea;

            // He leaves the sewer unless he swims straight out of it into the sea.
            if (put || _part != Part.Sewer)
            {
                LeaveSewer(false);
            }

            if (_motor == null)
            {
                return;
            }

            if (_film != null && SwingCutscene.Playing)
            {
                _film.Stop(false);
            }

            _film = null;

            if (_ape != null)
            {
                _ape.Dispose(true);
                _ape = null;
            }

            SwingApexBeasts.TowerOff(true); // the dev row can land in the sea with the tower's giants out
            RoundsLetGo();
            StreetLetGo();
            DropStrike(true);
            _dropDue = false;
            _perchAt = 0f;
            _perched = 0;
            SeaStrike(true);
            FindTower();

            if (_set == null)
            {
                _set = new GameObject("~THE TOWER~nomerge").transform;
            }

            SwingGiantTags.Reset();

            // the tower's tag filter is retired here
            if (SwingGiantTags.Allow == AllowTag)
            {
                SwingGiantTags.Allow = null;
            }

            _outfall = OutfallSpot(out _outfallYaw);
            _eight = null;
            // BuildEight keeps the first route it builds, so a retry reuses the same 8.
            if (!BuildEight())
            {
                SeaLog("no harbour to swim in: the sea can't be fought");
                SeaOver("HE'S GONE INTO THE SEA");
                return;
            }

            if (put)
            {
                SwingJobCut.Put(_motor, _outfall, _outfall + FwdAt(_outfallYaw) * 20f + Vector3.up * RevealStandFor);
            }

            Go(Part.Sea);
            _seaDown = _seaEnded = _seaFilmed = false;
            _vLowSaid = false;
            Vector3 near = put ? _outfall : _motor.transform.position;
            if (!MakeSea(near, fromHall ? (Vector3?)sewerHall.CrocAt : null))
            {
                SeaLog("no megalodon could be made: the sea ends here");
                SeaOver("HE'S GONE INTO THE SEA");
                return;
            }

            SeaManMake();
            ArmySea();
            // The checkpoint is written only once per save, and never in test runs or on a lent
            // save.
            if (!_test && SwingSaveGame.InStory && !SwingSaveGame.Lent && PlayerPrefs.GetInt(SeaKey, 0) < 1)
            {
                PlayerPrefs.SetInt(SeaKey, 1);
                PlayerPrefs.Save();
                SwingSaveGame.Checkpoint(); // THE SEA is the checkpoint of the route: dying in it goes back to it
                SeaLog("the sea is his checkpoint (saved)");
            }

            SwingJobs.Stage("THE SEA", _outfall, _outfallYaw, SeaAgain);
            if (fromHall)
            {
                seaChange = SwingFormChange.Begin("CROCODILE", SeaForm, sewerHall.CrocAt, true,
                    Vector3.zero);
                seaChange.Pace = 2f;
            }

            if (!put && !_mapFilm)
            {
                PlayMegaRise(); // the fin rises as he comes out
            }

            SeaLog("begins at the outfall " + _outfall.ToString("0") + (put ? " (him put there)" : " (him where he came out)") +
                "; the man is " + Who);
        }


        /// <summary>
        /// Makes the megalodon on the 8, starting a little ahead of the point nearest to <paramref name="near"/>;
        /// out of the sewer hall it rises where the crocodile was.
        /// </summary>
        bool MakeSea(Vector3 near, Vector3? entry = null)
        {
            // Fewer than 8 points is treated as no route.
            if (_eight == null || _eight.Length < 8)
            {
                return false;
            }

            float best = float.MaxValue;
            int nearest = 0;
            for (int i = 0; i < _eight.Length; i++)
            {
                float d = Flat(_eight[i] - near);
                if (d < best)
                {
                    best = d;
                    nearest = i;
                }
            }

            // The start is measured along the route: the nearest point's index times the step,
            // plus 30 metres ahead. Example: with a step of 10 and point 5 nearest, it starts at
            // 80.
            _sea = SwingApexGiant.SeaMega.Make(_set, _eight, _eightStep, nearest * _eightStep + 30f, 14f, entry,
                entry.HasValue ? sewerHall.transform.forward : Vector3.forward);
            if (_sea == null)
            {
                return false;
            }

            _sea.him = Him;
            _sea.himVel = HimVel;
            _sea.onHurt = (hurt, his) =>
            {
                // The man speaks only when the megalodon is hurt by him and the hit is 0.9 or
                // more.
                if (_vOpen && his && hurt >= 0.9f)
                {
                    TryBark(Bark.Still);
                }
            };
            _sea.Show(10f);
            SeaLog("the megalodon: " + _sea.Length.ToString("0.0") + " m, on the 8 at " + _sea.Middle.ToString("0")
                + (SeaLand(_sea.Middle.x, _sea.Middle.z) ? " (under the land)" : "") + ", " + Flat(_sea.Middle - near).ToString("0") + " m from him");
            SwingApexMegalodons.SeaHunt = true;
            SwingApexMegalodons.SeaCentre = SeaCentre;
            ManSpeaks(() => _sea != null ? _sea.Head : _outfall, SeaForm,
                () => _sea != null ? _sea.MouthUnder : 0f);
            return true;
        }


        /// <summary>The fin rising beside him: one short shot.</summary>
        void PlayMegaRise()
        {
            Vector3 ahead = FlatDir(_sea.Head - _sea.Middle);
            Vector3 side = (RightOf(ahead) * 0.85f + ahead * 0.4f) * _sea.Length;
            Vector3 cam = _sea.Middle + side;
            // After the change from the crocodile the camera sits 1 metre over the body; otherwise
            // it sits 0.8 metres under the sea surface.
            cam.y = seaChange != null ? _sea.Middle.y + 1f : SwingOpenSea.SeaLevel - 0.8f;

            SwingCutscene.Shot fin = Shot(0f, 4.1f, cam, cam - ahead * 3f, _sea.Head, 54f, "THE FIN", 0.05f);
            fin.lookOn = () => Vector3.Lerp(_sea.Middle, _sea.Head, 0.55f);
            fin.focusOn = fin.lookOn;

            _film = SwingCutscene.Play(MegaFilm, new List<SwingCutscene.Shot> { fin }, new List<SwingCutscene.Cue>(),
                null, fin.lookOn, () => { _film = null; }, null);
        }


        Vector3 SeaCentre()
        {
            return _sea != null ? _sea.Middle : _outfall;
        }


        static bool SeaLand(float x, float z)
        {
            return SwingOcean.IsLand(x * U, z * U);
        }


        /// <summary>Water here, and no land within <paramref name="margin"/> metres in eight directions.</summary>
        static bool SeaClear(float x, float z, float margin)
        {
            if (SeaLand(x, z))
            {
                return false;
            }

            for (int i = 0; i < 8; i++)
            {
                // The eight directions are 45 degrees apart.
                float angle = i * Mathf.PI / 4f;
                if (SeaLand(x + Mathf.Sin(angle) * margin, z + Mathf.Cos(angle) * margin))
                {
                    return false;
                }
            }

            return true;
        }


        /// <summary>
        /// A point on a ring, moved in or out along its radius until it is clear water; left on the ring when
        /// no offset clears it.
        /// </summary>
        static Vector3 OffLand(Vector2 centre, float radius, float angle, ref int moved, ref float most)
        {
            Vector2 dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            foreach (float off in EightOffs)
            {
                // The offsets in EightOffs are tried in order, and the first one that leaves 36
                // metres of clear water wins.
                Vector2 p = centre + dir * (radius + off);
                if (SeaClear(p.x, p.y, 36f))
                {
                    if (off != 0f)
                    {
                        moved++;
                        most = Mathf.Max(most, Mathf.Abs(off));
                    }

                    return new Vector3(p.x, 0f, p.y);
                }
            }

            Vector2 onRing = centre + dir * radius;
            return new Vector3(onRing.x, 0f, onRing.y);
        }


        /// <summary>
        /// The sea's route, an 8: a loop round the dam island and a loop in the open beside it, kept off the
        /// land, smoothed and resampled to even steps.
        /// </summary>
        bool BuildEight()
        {
            if (_eight != null)
            {
                return true;
            }

            const float IslandRadius = 280f;
            const float OpenRadius = 330f;

            // This fixed island centre is used when the dam isn't built or its location reads as
            // zero.
            Vector2 island = new Vector2(-420f, -1800f);
            if (SwingDam.Built)
            {
                Vector3 dam = SwingDam.Location;
                if (dam != Vector3.zero)
                {
                    island = new Vector2(dam.x, dam.z - LeapX);
                }
            }

            // The open loop's centre lies one island radius plus one open radius to the side, so
            // the two rings meet at a single point and form an 8. The side is along the dam's
            // coast, its frame's lateral: +x for an island off a south coast (as the fixed centre
            // stands), down the coast for one off the west; with no dam, +x.
            Vector2 side = Vector2.right;
            if (SwingDam.Built && SwingDam.BridgeFoot(out _, out _, out Vector2 across, out _))
            {
                side = across;
            }

            float turn = Mathf.Atan2(side.y, side.x);
            Vector2 open = island + side * (IslandRadius + OpenRadius);
            List<Vector3> ring = new List<Vector3>(512);
            int moved = 0;
            float most = 0f;
            // Points are spaced about 10 metres apart. Example: 2π × 280 / 10 rounds up to 176 for
            // the island loop.
            int islandCount = Mathf.CeilToInt(2f * Mathf.PI * IslandRadius / 10f);
            int openCount = Mathf.CeilToInt(2f * Mathf.PI * OpenRadius / 10f);

            for (int i = 0; i < islandCount; i++)
            {
                ring.Add(OffLand(island, IslandRadius, turn + i * 2f * Mathf.PI / islandCount, ref moved, ref most));
            }

            for (int i = 0; i < openCount; i++)
            {
                // The open loop starts half a turn from the side, at the meeting point, and runs the other way
                // round, so the route crosses over there as an 8 should.
                ring.Add(OffLand(open, OpenRadius, turn + Mathf.PI - i * 2f * Mathf.PI / openCount, ref moved, ref most));
            }

            int count = ring.Count;
            Vector3[] smooth = new Vector3[count];
            for (int pass = 0; pass < 3; pass++)
            {
                for (int i = 0; i < count; i++)
                {
                    // This is a closed 1-2-1 smoothing, three passes, wrapping around the ends.
                    // Results go to a separate buffer so each pass reads only the previous one.
                    smooth[i] = 0.25f * ring[(i + count - 1) % count] + 0.5f * ring[i] + 0.25f * ring[(i + 1) % count];
                }

                for (int i = 0; i < count; i++)
                {
                    ring[i] = smooth[i];
                }
            }

            float lap = 0f;
            float[] along = new float[count + 1];
            for (int i = 0; i < count; i++)
            {
                along[i] = lap;
                lap += Flat(ring[(i + 1) % count] - ring[i]);
            }

            along[count] = lap;
            // A lap under 500 metres means the rings collapsed, so the route is refused.
            if (lap < 500f)
            {
                return false;
            }

            // The route is resampled to even steps near 10 metres, with at least 16 points.
            // Example: a 3,800 metre lap gives 380 points of exactly 10 metres.
            int points = Mathf.Max(16, Mathf.RoundToInt(lap / 10f));
            float step = lap / points;
            Vector3[] eight = new Vector3[points];
            int seg = 0;
            int onLand = 0;
            for (int i = 0; i < points; i++)
            {
                float at = i * step;
                // Sample distances only grow, so the segment index moves forward only and the
                // whole pass is linear.
                while (seg < count - 1 && along[seg + 1] < at)
                {
                    seg++;
                }

                // The length is floored at 0.001 so duplicate points can't cause a division by
                // zero.
                float segLen = Mathf.Max(0.001f, along[seg + 1] - along[seg]);
                eight[i] = Vector3.Lerp(ring[seg], ring[(seg + 1) % count], Mathf.Clamp01((at - along[seg]) / segLen));
                if (SeaLand(eight[i].x, eight[i].z))
                {
                    onLand++;
                }
            }

            _eight = eight;
            _eightStep = step;
            _eightBox = new Bounds(eight[0], Vector3.zero);
            foreach (Vector3 p in eight)
            {
                _eightBox.Encapsulate(p);
            }

            // The harbour he is kept to holds the outfall he comes into the sea at: with the dam's
            // island off another coast than the sewer's, the 8 may lie farther from it than the
            // leash's 600 m.
            _eightBox.Encapsulate(new Vector3(_outfall.x, 0f, _outfall.z));

            SeaLog("the 8: a loop round the dam island at (" + island.x.ToString("0") + ", " + island.y.ToString("0") + "), " +
                IslandRadius.ToString("0") + " m round; a loop in the open at (" + open.x.ToString("0") + ", " +
                open.y.ToString("0") + "), " + OpenRadius.ToString("0") + " m; " + (lap / 1000f).ToString("0.0") +
                " km a lap, " + points.ToString() + " points; " + moved.ToString() + " moved off the land (at most " +
                most.ToString("0") + " m)" + (onLand > 0 ? "; " + onLand.ToString() + " STILL ON LAND" : ""));
            return true;
        }


        static Vector3 FwdAt(float yaw)
        {
            float rad = yaw * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(rad), 0f, Mathf.Cos(rad));
        }


        /// <summary>
        /// The outfall rock: the shore's edge along z from the outfall's spot, then the first place a walker
        /// can stand beside it.
        /// </summary>
        Vector3 OutfallSpot(out float yaw)
        {
            yaw = 180f;
            Vector3 spot = new Vector3(OutfallXZ.x, 0f, OutfallXZ.y);
            if (SeaLand(spot.x, spot.z))
            {
                // Starting on land, it steps south 2 metres at a time while the next spot is still
                // land, stopping at the last land cell. From water it steps north until land. Each
                // walk is capped at 200 steps (400 metres).
                for (int i = 0; i < 200 && SeaLand(spot.x, spot.z - 2f); i++)
                {
                    spot.z -= 2f;
                }
            }
            else
            {
                for (int i = 0; i < 200 && !SeaLand(spot.x, spot.z); i++)
                {
                    spot.z += 2f;
                }
            }

            // The spot is moved 3 metres in from the edge, then the sides are tried nearest first
            // for a place a walker can stand.
            spot.z += 3f;
            foreach (float side in new[] { 0f, 6f, -6f, 12f, -12f, 20f, -20f, 30f, -30f })
            {
                Vector3 p = spot + Vector3.right * side;
                p.y = SwingCityBoxes.GroundHeightAt(p.x * U, p.z * U, 270.40002f) / U;
                if (!SwingCityBoxes.BlocksWalker(p.x * U, p.z * U, p.y * U, 2f))
                {
                    return p;
                }
            }

            // If no side is free, the centre spot is used anyway, dropped to the ground.
            spot.y = SwingCityBoxes.GroundHeightAt(spot.x * U, spot.z * U, 270.40002f) / U;
            return spot;
        }


        void StepSea(Vector3 me, float dt)
        {
            if (_sea == null)
            {
                SwingJobs.Objective("GO AFTER HIM");
                return;
            }

            if (seaChange != null)
            {
                seaChange.Step(dt);
                // Once the old form is gone, the crocodile is held at 0.05 instead of following
                // the change's size.
                sewerHall.ShedCroc(seaChange.OldGone ? 0.05f : seaChange.Size01);
                _sea.DrawChange(seaChange.Erupting || seaChange.NewReal ? seaChange.Size01 : 0f);
                // While the change runs, the megalodon neither moves nor fights.
                if (!seaChange.Done)
                {
                    return;
                }

                seaChange.End();
                seaChange = null;
                sewerHall.FinishCroc();
            }

            _sea.Step(dt);
            if (_seaDown)
            {
                StepSeaDown();
                return;
            }

            if (_sea.Beaten)
            {
                SeaBeaten();
                return;
            }

            Vector3 top = _sea.TopPoint;
            float dist = Flat(me - top);
            bool ridden = _sea.Ridden;
            bool up = _sea.Up;
            _armyLeaving = !SeaArmyFires;

            int line = SwingGiantRide.EagleLineStage(_sea.Root);
            if (!ridden && line == 1)
            {
                SwingHud.Prompt(SwingAsk.Press(SwingBtn.A, "SPACE", "PULL IN"), SwingHud.Pri.Mission);
            }

            if (!ridden && line == 2)
            {
                SwingHud.Prompt(SwingAsk.Hold(SwingBtn.RB, "ALT", "GRAB ON", -1f), SwingHud.Pri.Mission);
            }

            SwingJobs.Objective(ridden ? HoldLine :
                SwingSwim.HeadUnder ? "WEB THE MEGALODON AND CLIMB ON" :
                up && dist < 160f ? "HIT HIM WHILE HE'S UP" :
                dist > 260f ? "GO AFTER HIM" : "RUN ACROSS THE WATER TO BRING HIM UP");
            SwingMarker.Post(SwingSwim.HeadUnder ? _sea.Middle : top + Vector3.up * (up ? 4f : 2f), Who,
                SwingMarker.Kind.Target, null, true);

            // Hold is the harm bar inverted, and at 0.34 or less it shows in danger colours.
            // Example: 0.7 harm gives 30%.
            float hold = 1f - _sea.Harm01;
            if (!SwingCutscene.Playing)
            {
                SwingHud.Status("apex.hold", Who, Mathf.CeilToInt(hold * 100f).ToString() + "%", hold,
                    hold < 0.34f ? SwingUI.DangerC : SwingUI.Ink, 6);
            }

            if (_vOpen && !_vLowSaid && hold < 0.34f && TryBark(Bark.Low))
            {
                _vLowSaid = true;
            }

            SwingJobs.Leash(_eightBox, 600f, 0f, 0f, "GO BACK TO THE HARBOUR");
        }


        void SeaBeaten()
        {
            string by = _sea.BeatenBy;
            SeaLog("the megalodon's beaten (" + by + "): it goes still and sinks");
            VoiceHush();
            // The break is raised before Die, so listeners still get a live root.
            SwingGiantTags.RaiseBroken(_sea.Root, SeaForm, by);
            _sea.Die();
            _seaDown = true;
            _seaDownAt = Time.time;
            ArmyHold();
            SwingApexMegalodons.SeaHunt = false;
            SwingJobs.Unleash();
        }


        void StepSeaDown()
        {
            // The ending film waits 2.6 seconds after the megalodon goes down, and only while he
            // is alive, no cutscene is playing and the film hasn't yet played.
            if (!_seaFilmed && _film == null && Time.time - _seaDownAt > 2.6f &&
                !SwingPlayerDamage.Dead && !SwingCutscene.Playing)
            {
                PlaySeaEnd();
            }
        }


        /// <summary>The sea again from the outfall, after a death in it.</summary>
        void SeaAgain()
        {
            if (_film != null && SwingCutscene.Playing)
            {
                _film.Stop(false);
            }

            _film = null;

            if (seaChange != null)
            {
                seaChange.End();
                seaChange = null;
                if (sewerHall)
                {
                    sewerHall.FinishCroc();
                }
            }

            // A death after the megalodon is beaten doesn't rebuild the fight. Clearing _seaFilmed
            // lets the ending film play again.
            if (_seaDown)
            {
                _seaFilmed = false;
                SeaLog("dead after it was beaten: THE ROCKS as he comes round");
                return;
            }

            if (_sea != null)
            {
                _sea.Dispose();
                _sea = null;
            }

            _seaDown = _seaFilmed = false;
            VoiceAgain();
            _vLowSaid = false;
            SwingGiantTags.Reset();
            ArmyAgain();
            ArmySea();

            if (_part != Part.Sea)
            {
                Go(Part.Sea);
            }

            // On a retry the megalodon is always rebuilt from the outfall, with no crocodile
            // entry.
            if (!MakeSea(_outfall))
            {
                SeaOver("HE'S GONE INTO THE SEA");
                return;
            }

            if (_seaMan != null)
            {
                _seaManUp = -1f;
                _seaManHeld = false;
                _seaMan.Reach(null, 0.4f);
                _seaMan.Show(false);
            }

            SeaLog("again from the outfall");
        }

    }
}
