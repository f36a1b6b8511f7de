/*
 * Runs the tower chapter's singleton: it boots itself and registers a job with SwingJobs, picks a
 * starting part in Begin, and steps that part each frame from Update until LetGo returns it to
 * Idle. Update branches on the shared _part (and _mapFilm during map replays) before calling the
 * per-part steppers, and calls StepVoice after the ape, army and birds have moved. StepVoice,
 * TryBark and StoryLine share the _v* timers, so a story line pushes back the next bark and a bark
 * holds off story lines. FindTower measures the tower once and caches the faces and tiers that the
 * other helpers read. Strike tears down every subsystem and is run both on Begin and on LetGo.
 */
using System;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoryApex : MonoBehaviour, SwingLockOn.IThing
        {
        /// <summary>
        /// Gates all of the man's speech on the part and the cutscene state, opens the voice on the
        /// climb, watches the rider's grip for hit barks, and releases story lines when every timer
        /// allows.
        /// </summary>
        private void StepVoice()
        {
            float now = Time.time;
            // Moves the onHurt hook whenever the ape changes, so VoiceHurt hears only the current
            // ape and a disposed one no longer holds the handler.
            if (_ape != _vApe)
            {
                if (_vApe != null) _vApe.onHurt -= VoiceHurt;
                _vApe = _ape;
                if (_ape != null) _ape.onHurt += VoiceHurt;
            }
            if (_part == Part.Fall || _part == Part.After || _part == Part.Idle)
            { if (_vOpen) VoiceHush(); return; }
            if (!ManTalks) { if (_vOpen) VoiceHush(); return; }
            // Each cutscene frame pushes the quiet deadline to 8 s past now, so story lines stay
            // silent for at least 8 s after a cutscene ends. Barks are not held by this deadline.
            if (SwingCutscene.Playing) { _vQuietUntil = Mathf.Max(_vQuietUntil, now + 8f); return; }

            if (!_vOpen && !RoofRounds && _ape != null
                && (_part == Part.Climb || _part == Part.Top))
                ManSpeaks(null, GiantForm, null);

            // ManSpeaks may leave the voice closed, so everything below is skipped until _vOpen is
            // set.
            if (!_vOpen) return;

            // cast in a giant: watch the grip and say when the rider's off it
            bool his = _vForm == GiantForm && _ape != null;
            // Grip is watched in three cases: riding this ape while cast in the giant form, riding
            // the rival's giant on the street, or riding a giant that SeaHis accepts.
            if ((his && SwingGiantRide.Riding == _ape.Root) ||
                (_part == Part.Street && _vForm != null && SwingRival.IsHisGiant(SwingGiantRide.Riding)) ||
                (_vForm != null && SeaHis(SwingGiantRide.Riding)))
            {
                float grip = SwingGiantRide.Grip;
                // Lost grip fades with a 0.8 s time constant, so about 37% of it is left after 0.8
                // s. Slow drains therefore never add up to a bark.
                _vGripLost *= Mathf.Exp(-Time.deltaTime / 0.8f);
                // Drops are summed only after the first riding frame, because _vGripWas is stale
                // until then. Example: grip 1.0 to 0.9 to 0.85 adds about 0.15; a further fall to
                // 0.78 passes 0.2, so a Hit bark is tried and the sum is reset.
                if (_vRiding) _vGripLost += Mathf.Max(0f, _vGripWas - grip);
                if (_vGripLost >= 0.2f) { _vGripLost = 0f; TryBark(Bark.Hit); }
                _vGripWas = grip;
                _vRiding = true;
            }
            else
            {
                _vRiding = false; _vGripLost = 0f;
            }

            // The Low bark waits until less than 34% of the ape's health is left (Harm01 above
            // 0.66) while it is on top. The flag is set only if the bark was actually said, so a
            // blocked attempt is retried on later frames.
            if (his && !_vLowSaid && _ape.OnTop && 1f - _ape.Harm01 < 0.34f)
                if (TryBark(Bark.Low)) _vLowSaid = true;

            if (now >= _vLullAt && now >= _vQuietUntil && !RoarNow)
                StoryLine(now);
        }

        /// <summary>
        /// Plays the next unheard story line for the current side. Ids already heard or missing
        /// from SwingGiantVoice are skipped. When the list runs out, it checks again in 5 s.
        /// </summary>
        private void StoryLine(float now)
        {
            string[] line = Story;
            int i = _storyAt[Side];
            while (i < line.Length && (_heard.Contains(line[i]) || !SwingGiantVoice.Exists(line[i])))
                i++;
            if (i >= line.Length) { _vLullAt = now + 5f; return; }
            string id = line[i];
            SwingGiantVoice.Said said = SwingGiantVoice.Say(id, Who, ManText(id));
            if (said == SwingGiantVoice.Said.Said)
            {
                // The per-side index and the heard set both advance, so a line said from one side
                // is skipped when the other side's list reaches it.
                _storyAt[Side] = i + 1;
                _heard.Add(id);
                float len = SwingGiantVoice.Length(id, _vForm);
                _vLullAt = now + UnityEngine.Random.Range(25f, 35f);
                // Barks are held until 2 s after this line ends, and the next story line comes 25
                // to 35 s later.
                _vBarkAt = Mathf.Max(_vBarkAt, now + len + 2f);
                ManLog("his story, " + (i + 1) + " of " + line.Length + ": " + id);
            }
            else _vLullAt = now + (said == SwingGiantVoice.Said.Wait ? 0.5f : 1f);
        }

        /// <summary>
        /// Returns true only when the bark was really spoken. Low skips the chance roll. For other
        /// barks, a chance of 0.4 fails whenever Random.value is above 0.4, so about 60% of the
        /// time.
        /// </summary>
        private bool TryBark(Bark b)
        {
            float now = Time.time;
            if (!_vOpen || now < _vBarkAt || SwingCutscene.Playing || RoarNow) return false;
            if (b != Bark.Low && UnityEngine.Random.value > BarkChance[(int)b]) return false;
            string id = Barks[(int)b];
            if (SwingGiantVoice.Say(id, Who, ManText(id)) != SwingGiantVoice.Said.Said) return false;
            float len = SwingGiantVoice.Length(id, _vForm);
            // After a bark, the next bark waits 8 to 11 s past its end, and story lines wait 8 s
            // past its end.
            _vBarkAt = now + len + UnityEngine.Random.Range(8f, 11f);
            _vQuietUntil = Mathf.Max(_vQuietUntil, now + len + 8f);
            ManLog("a bark (" + b + "): " + id);
            return true;
        }

        /// <summary>
        /// Barks On when the rider mounts a giant that passes the same three-way test StepVoice
        /// uses for grip.
        /// </summary>
        private void VoiceMounted(Transform giant, string form)
        {
            if (_vOpen &&
                ((_vForm == GiantForm && _ape != null && giant == _ape.Root) ||
                 (_part == Part.Street && _vForm != null && SwingRival.IsHisGiant(giant)) ||
                 SeaHis(giant)))
                TryBark(Bark.On);
        }

        /// <summary>
        /// Barks Off when the rider is thrown from a giant that passes the same test as
        /// VoiceMounted.
        /// </summary>
        private void VoiceThrown(Transform giant, string form)
        {
            if (_vOpen &&
                ((_vForm == GiantForm && _ape != null && giant == _ape.Root) ||
                 (_part == Part.Street && _vForm != null && SwingRival.IsHisGiant(giant)) ||
                 SeaHis(giant)))
                TryBark(Bark.Off);
        }

        /// <summary>
        /// Hooked to the current ape's onHurt. Only a blow with his set and k of at least 0.9 tries
        /// the Still bark, and only while the man is cast in the giant form.
        /// </summary>
        private void VoiceHurt(float k, bool his)
        {
            if (_vOpen && his && k >= 0.9f && _vForm == GiantForm) TryBark(Bark.Still);
        }


        /// <summary>
        /// Returns the ape's root only while the chapter is in a part with a live ape. It returns
        /// null when there is no singleton or no ape, or in Idle, Fall, After, Reveal, Man or
        /// Street.
        /// </summary>
        public static UnityEngine.Transform Giant
        {
            get
            {
                if (_it == null || _it._ape == null || _it._part == Part.Idle ||
                    _it._part == Part.Fall || _it._part == Part.After ||
                    _it._part == Part.Reveal || _it._part == Part.Man || _it._part == Part.Street) return null;
                return _it._ape.Root;
            }
        }

        public static SwingPrimate GiantBody
        {
            get
            {
                // A non-null Giant already proves that _it and _it._ape exist.
                if (Giant == null) return null;
                return _it._ape.Primate;
            }
        }

        public static bool AtTheTop => _it != null && _it._part == Part.Top;
        /// <summary>
        /// The null-forgiving operator rests on the same fact: a non-null Giant means _ape is set.
        /// </summary>
        public static bool GiantHarmCounts => Giant != null && _it._ape!.HarmCounts;
        public static bool Running => _it != null && _it._part != Part.Idle && _it._part != Part.After;

        /// <summary>
        /// Clears the statics at subsystem registration. With domain reload off, a play session
        /// would otherwise start with the previous session's destroyed singleton, and Boot would
        /// skip creating a new one.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh() { _it = null; _job = null; }


        [UnityEngine.RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // Boot runs once per load, and the guard keeps a second scene load from making a
            // second tower object or job.
            if (_it != null) return;
            var go = new UnityEngine.GameObject("~SwingStoryApex");
            // DontDestroyOnLoad keeps the singleton and its job alive across scene changes.
            UnityEngine.Object.DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingStoryApex>();
            // The job's delegates go through _it rather than a captured instance. running mirrors
            // the Running property, and blocked gives a fixed refusal when no singleton exists.
            _job = new SwingJobs.Job
            {
                key = Key, name = Name,
                begin = side => _it.Begin(side),
                running = () => _it != null && _it._part != Part.Idle && _it._part != Part.After,
                abort = () => { if (_it != null) _it.LetGo(); },
                blocked = () => _it != null ? _it.Blocked() : "NOT JUST YET"
            };
            SwingJobs.Register(_job);
        }

        /// <summary>
        /// AddComponent runs Awake at once, so _it is already set before Boot builds the job.
        /// </summary>
        private void Awake() { _it = this; useGUILayout = false; }

        private void OnEnable()
        {
            // Unsubscribing first keeps repeated enables from adding OnBroken twice.
            SwingGiantTags.Broken -= OnBroken;
            SwingGiantTags.Broken += OnBroken;
        }
        private void OnDisable()
        {
            EndDishPull();
            EndDamAim();
            SwingGiantTags.Broken -= OnBroken;
            // Delegate equality compares target and method, so Allow is cleared only while it
            // still holds this component's filter, and another owner's filter is left in place.
            if (SwingGiantTags.Allow == (Func<Transform, string, bool>)AllowTag) SwingGiantTags.Allow = null;
        }


        private static void Log(string s) { UnityEngine.Debug.Log("[SWING] apex tower · " + s); }
        /// <summary>
        /// Changing part always resets _partT, which Update then counts up from zero.
        /// </summary>
        private void Go(Part p) { _part = p; _partT = 0f; Log("part: " + p + (_hero ? " (the colonel's)" : " (the shark man's)") + (_test ? ", a test" : "")); }

        private static float Flat(UnityEngine.Vector3 d) { return new UnityEngine.Vector2(d.x, d.z).magnitude; }
        /// <summary>
        /// Yaw in degrees with 0 along +z and 90 along +x. For example, d = (1, 0, 0) gives 90.
        /// </summary>
        private static float YawOf(UnityEngine.Vector3 d) { return Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg; }

        private string Who => _hero ? "THE COLONEL" : "THE SHARK MAN";
        private Color Ink => _hero ? SwingUI.HeroC : SwingUI.VillainC;


        /// <summary>Why the tower job can't be started right now, or null.</summary>
        private string Blocked()
        {
            // Checks run in order: no player motor, then the tower not being built, then the
            // player already being a giant.
            if (_motor == null) return "NOT JUST YET";
            if (!FindTower()) return "THE TOWER ISN'T READY YET";
            if (SwingApexGiant.Has) return "NOT AS A GIANT";
            return null;
        }


        /// <summary>
        /// Measures the tower and caches the result. It rebuilds only when the first tier's
        /// collider changes or no shape exists yet, and returns false until the landmarks are
        /// built.
        /// </summary>
        private bool FindTower()
        {
            if (!SwingLandmarks.EmpireBuilt) return false;
            var first = SwingLandmarks.EmpireTiers[0];
            if (first == null) return false;
            if (first == _towerCol && _shape != null) return true;
            _towerCol = first;
            var tiers = SwingLandmarks.EmpireBoxes;
            _building = tiers[0];
            // The building box is the union of every tier box, and the last tier is taken as the
            // crown whose top is the roof.
            for (int i = 1; i < tiers.Count; i++) _building.Encapsulate(tiers[i]);
            _tower = tiers[tiers.Count - 1];
            _roofY = _tower.max.y;

            _shape = new SwingApexGiant.TowerApe.Shape
            {
                tiers = tiers.ToArray(),
                lipTop = new float[tiers.Count], lipOut = new float[tiers.Count]
            };
            // A cornice counts for a tier when it spans that tier's top within 0.1 m. The lip is
            // raised to the cornice top, and its overhang is the smaller of the x and z overhangs,
            // never negative. Example: tier extents 20 by 15 and cornice extents 21.5 by 16 give a
            // lip of 1.0. A later matching cornice overwrites an earlier one.
            for (int i = 0; i < tiers.Count; i++)
            {
                float top = tiers[i].max.y;
                _shape.lipTop[i] = top; _shape.lipOut[i] = 0f;
                foreach (var p in SwingLandmarks.EmpireCornices)
                    if (p.min.y < top + 0.1f && p.max.y > top - 0.1f)
                    {
                        _shape.lipTop[i] = Mathf.Max(top, p.max.y);
                        _shape.lipOut[i] = Mathf.Max(0f, Mathf.Min(p.extents.x - tiers[i].extents.x,
                                                                   p.extents.z - tiers[i].extents.z));
                    }
            }
            _shape.mastFoot = SwingLandmarks.EmpireMastFoot;
            _shape.mastH = SwingLandmarks.EmpireMastH;
            _shape.mastR0 = SwingLandmarks.EmpireMastR0;
            _shape.mastR1 = SwingLandmarks.EmpireMastR1;

            // The face he climbs is the one that looks toward the dam's city end.
            Vector3 city = (SwingDam.Built ? SwingDam.BridgeCityEnd : _building.center + Vector3.back * 100f) - _building.center;
            city.y = 0f;
            Vector3[] csides = { Vector3.forward, Vector3.back, Vector3.right, Vector3.left };
            // Starting at -2, below any dot product, guarantees a face is picked. If the city
            // point sits at the centre, every dot is 0 and forward, first in the list, wins.
            float csb = -2f;
            foreach (var s in csides) { float d = Vector3.Dot(s, city.normalized); if (d > csb) { csb = d; _faceN = s; } }
            _faceSide = Vector3.Cross(_faceN, Vector3.up).normalized;
            Vector3 foot = _building.center; foot.y = _building.min.y;
            // The face foot is at ground level, centred on the chosen face.
            _faceFoot = foot + Vector3.Scale(_faceN, _building.extents);
            var rayFrom = new Vector3(_faceFoot.x, 0.66f * _roofY, _faceFoot.z) + _faceN * 0.5f;
            float sky = 400f;
            // Casts from two-thirds of the roof height, 0.5 m out from the face, skipping layer 2
            // (Unity's Ignore Raycast layer) and triggers. The open-air distance is used only in
            // the log line and stays 400 when nothing is hit.
            if (Physics.Raycast(rayFrom, _faceN, out RaycastHit airHit, 400f, ~(1 << 2), QueryTriggerInteraction.Ignore))
                sky = airHit.distance;
            Log("the tower is the Empire State Building (" + tiers.Count + " tiers, its crown's roof " + _roofY.ToString("0.0") + " m up, its mast to " + (_shape.mastFoot.y + _shape.mastH).ToString("0") + " m); the gorilla climbs its " +
                (_faceN == Vector3.back ? "south" : _faceN == Vector3.forward ? "north" : _faceN == Vector3.right ? "east" : "west") +
                " face, " + sky.ToString("0") + " m of open air in front of it");
            return true;
        }

        /// <summary>Which face of the tier the point is beyond: the nearest wall direction.</summary>
        private Vector3 OutAt(Vector3 p)
        {
            // Takes the last tier in the list whose bottom is at or below 1 m above p, then
            // returns the axis along which p sticks out farther past that tier. Example: offset
            // (25, 10) against extents (20, 15) gives 5 versus -5, so right.
            if (_shape == null) return _faceN;
            var t = _shape.tiers[0];
            foreach (var s in _shape.tiers) if (p.y >= s.min.y - 1f) t = s; // the tier this point is beside
            Vector3 d = p - t.center;
            float outX = Mathf.Abs(d.x) - t.extents.x;
            float outZ = Mathf.Abs(d.z) - t.extents.z;
            if (outX > outZ) return d.x >= 0f ? Vector3.right : Vector3.left;
            return d.z >= 0f ? Vector3.forward : Vector3.back;
        }
        private Bounds CrownGear
        {
            get
            {
                if (_shape == null) return default;
                // Tier 2 is stretched up to the mast's top. Expand adds 2 m to each size, which is
                // 1 m on every side.
                var b = _shape.tiers[2];
                b.Encapsulate(new Vector3(b.center.x, _shape.mastFoot.y + _shape.mastH, b.center.z));
                b.Expand(new Vector3(2f, 2f, 2f));
                return b;
            }
        }
        private Vector3 TowerTop => new Vector3(_tower.center.x, _roofY, _tower.center.z);
        private Vector3 TowerMid => new Vector3(_tower.center.x, 0f, _tower.center.z);

        /// <summary>
        /// Example: a roof at 380 m gives a start of 144.4 m and a far ceiling of max(164.4, 212.8)
        /// = 212.8 m. A 60 m roof hits the 30 m floor.
        /// </summary>
        private float StartY => Mathf.Max(30f, 0.38f * _roofY);
        private float FarCeiling => Mathf.Max(StartY + 20f, 0.56f * _roofY);

        /// <summary>Where the job's ring stands: 8 m past the dam's city end, on the ground there.</summary>
        internal static UnityEngine.Vector3 RingAt
        {
            get
            {
                // Steps 8 m along the city end's yaw, then samples the ground from 2 m above. The
                // height snaps to the ground only when it lies within 2 m, otherwise the bridge
                // height is kept.
                var at = SwingDam.BridgeCityEnd + UnityEngine.Quaternion.Euler(0f, SwingDam.BridgeCityEndYaw, 0f) * UnityEngine.Vector3.forward * 8f;
                float g = SwingCityBoxes.GroundHeightAt(at.x * U,
                                                        at.z * U,
                                                        (at.y + 2f) * U) / U;
                if (UnityEngine.Mathf.Abs(g - at.y) < 2f) at.y = g;
                return at;
            }
        }

        /// <summary>Where he stands to start: out from the tower's climbing face, on open ground.</summary>
        private Vector3 RetrySpot
        {
            get
            {
                // Tries 26, 18, 34 and then 12 m out from the face, taking the first spot where a
                // walker is not blocked. If none is free, it falls back to 20 m out at the face
                // foot's height.
                foreach (float r in new[] { 26f, 18f, 34f, 12f })
                {
                    var stand = _faceFoot + _faceN * r;
                    stand.y = SwingCityBoxes.GroundHeightAt(stand.x * U,
                                                            stand.z * U,
                                                            20.28f) / U;
                    if (!SwingCityBoxes.BlocksWalker(stand.x * U, stand.z * U,
                                                     stand.y * U, 2f))
                        return stand;
                }
                return _faceFoot + _faceN * 20f;
            }
        }

        private void Update()
        {
            // The player motor is searched for at most every 2 s of unscaled time, until one is
            // found.
            if (_motor == null && Time.unscaledTime >= _findAt)
            {
                _findAt = Time.unscaledTime + 2f;
                _motor = UnityEngine.Object.FindFirstObjectByType<SwingPlayerMotor>();
                if (_motor != null) _rb = _motor.GetComponent<Rigidbody>();
            }
            StepBeam();
            StepSeaMan(Time.deltaTime);
            // Rooftops favour the crown box only during tower parts, and only once a shape exists.
            SwingRooftops.Favour = _part == Part.Idle || _part == Part.After || _part == Part.Street
                || _part == Part.Sea || _shape == null ? default : CrownGear;
            if (_motor == null || _job == null) return;
            _job.ringAt = SwingDam.Built ? RingAt : Vector3.zero;
            // The ring is still placed while Idle, so the job can be found before the chapter
            // starts.
            if (_part == Part.Idle) return;
            float dt = Time.deltaTime; _partT += dt;
            var me = _motor.transform.position;

            // During the sewer-line film, the snake follows the recorded feet in a map replay and
            // the player's position otherwise. It builds the hall at the breach only once.
            if (_part == Part.SewerLine && _film != null && subwaySnake != null)
            {
                if (subwaySnake.ChangeFilm != null) subwaySnake.Step(_mapFilm ? subwaySnake.ReplayFeet : me, dt);
                if (!_mapFilm && subwaySnake.Broken && sewerHall == null) BuildHallAt(subwaySnake.Breach);
                if (_ele != null && subwaySnake.ArrivalOver) _ele.Show(false);
                return;
            }
            // Map replays of these parts step only what their film needs, and skip the ape, army
            // and voice.
            if (_mapFilm && _part == Part.DamEnd) { DrawDamHands(); return; }
            if (_mapFilm && _part == Part.Sea) { _sea?.Step(dt); return; }
            if (_mapFilm && _part == Part.Street) { if (_st == St.Drop) StepDrop(me, dt); return; }
            if (_part == Part.After) { StepAfter(dt); return; }
            if (_part == Part.Crater || _part == Part.SewerLine || _part == Part.Sewer)
            { StepSewerRoute(me); return; }
            if (_part == Part.Fall && chaseBird != null) { StepEagleChase(me, dt); return; }

            // The ape steps on its own except while held or falling. In Fall it follows the film's
            // clock instead.
            if (_ape != null && _part != Part.Fall && !ApeHeld) _ape.Step(dt);
            if (_part == Part.Fall && _ape != null && _film != null) _ape.StepFall(_film.Now, dt);
            StepArmy(dt, me);
            StepBirds(dt, me);
            StepVoice();
            switch (_part)
                {
                case Part.ToTower: StepToTower(me); break;
                case Part.Climb: StepClimb(me); break;
                case Part.Top: StepTop(me); break;
                case Part.Reveal: StepReveal(me, dt); break;
                case Part.Man: StepMan(me, dt); break;
                case Part.Street: StepStreet(me, dt); break;
                case Part.DamEnd: StepDamEnding(me, dt); break;
                case Part.Sea: StepSea(me, dt); break;
                // These parts need no step here, because they are handled above or have nothing
                // left to drive.
                case Part.Fall: break; case Part.After: break; case Part.Crater: break; case Part.SewerLine: break; case Part.Sewer: break;
            }
        }


        /// <summary>
        /// Gives an aim point 1.1 m above the motor's origin, or null when there is no motor, the
        /// player is dead, or a cutscene is playing.
        /// </summary>
        private System.Nullable<UnityEngine.Vector3> Him()
        {
            if (_motor == null || SwingPlayerDamage.Dead || SwingCutscene.Playing) return null;
            return _motor.transform.position + Vector3.up * 1.1f;
        }
        private Vector3 HimVel()
        {
            return _rb != null ? _rb.linearVelocity : Vector3.zero;
        }

        /// <summary>The chapter's recorded scenes, listed for replay from the map.</summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.AfterSceneLoad)]
        internal static void RegisterMapFilms()
        {
            // Adds the entries only once, guarded by the presence of any finale entry. Each label
            // is chosen from the film's name, and any name not singled out gets the last-fight
            // label.
            if (SwingCutscenes.All.Exists(e => e.finale)) return;
            string[] names = { "THE TOWER · THE TOWER", "THE TOWER · THE REVEAL", "THE TOWER · OFF THE CROWN", CatFallFilm, CatManFilm, WolfFilm, WolfManFilm, "THE STREET · THE DROP", PythonFilm, SnakeManFilm, ManSnakeFilm, CrocFilm, MegaFilm, "THE SEA · THE ROCKS", "INSIDE THE RECEIVER", "THE LAST STRIKE", "HARBOR DAM · THE WATER SETTLES" };
            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i];
                SwingCutscenes.Add(new SwingCutscenes.Entry
                {
                    name = name,
                    finale = true,
                    where = name == "THE TOWER · OFF THE CROWN" ? "GORILLA TO GIANT EAGLE · CHAPTER 4"
                          : name == "THE STREET · THE DROP" ? "WOLF TO ELEPHANT · CHAPTER 4"
                          : name == "THE SEA · THE ROCKS" ? "THE MEGALODON · CHAPTER 4"
                          : "THE LAST FIGHT · CHAPTER 4",
                    blocked = () => SwingCutscene.MapReplayBlocked(_it != null ? _it._motor : null),
                    watch = () => SwingCutscene.WatchFromMap(_it._motor, () => _it.StageMapFilm(name), _it.CloseMapFilm)
                });
            }
        }
        /// <summary>Stage a map replay around the recorded cut and start it.</summary>
        private SwingCutscene StageMapFilm(string name)
        {
            // Sets _test and _mapFilm, which divert Update to the replay paths. A branch that
            // starts no film returns whatever _film holds, possibly null.
            if (!FindTower()) return null;
            _hero = SwingJobs.SideNow == SwingSides.Side.Military; _test = true; _mapFilm = true;
            _set = new UnityEngine.GameObject("THE LAST FIGHT · map replay").transform;
            if (name == "THE TOWER · THE TOWER")
            {
                SwingJobCut.Put(_motor, RetrySpot, TowerTop);
                MakeApe(); MakeArmy(); MakeWheel(); Go(Part.Film); PlayTowerFilm();
            }
            else if (name == "THE TOWER · THE REVEAL" || name == "THE TOWER · OFF THE CROWN")
            {
                MakeApe();
                RoundsBegin();
                if (name == "THE TOWER · THE REVEAL") _ape.StageOnCrown();
                else _ape.ToTopNow();
                SwingJobCut.Put(_motor, CrownStand(out Vector3 repeatLooks), repeatLooks);
                if (name == "THE TOWER · THE REVEAL") BeginReveal(); else { Go(Part.Fall); PlayFall(); }
            }
            else if (name == CatManFilm || name == WolfManFilm)
            {
                _streetL = StreetStartAt(); _streetSet = MakeStreetSet(_streetL); Go(Part.Street);
                _st = name == CatManFilm ? St.CatAccel : St.WolfAccel;
                _streetTaken = name == CatManFilm ? SwingRival.StreetCatAt(_streetSet, _streetL, 0f) : SwingRival.StreetWolfAt(_streetSet, _streetL, 0f, false);
                // If the rival could not be placed on the street, it returns before moving the
                // player or playing the form change.
                if (!_streetTaken) return _film;
                SwingJobCut.Put(_motor, _streetL + UnityEngine.Vector3.right * 12f, _streetL);
                PlayStreetForm(name, _streetL, 0f);
                SwingRival.ReplayStreetShrink();
            }
            else if (name == CatFallFilm) PlayMapCatFall();
            else if (name == PythonFilm || name == SnakeManFilm ||
                     name == ManSnakeFilm || name == CrocFilm)
                PlayMapSubwayChange(name);
            else if (name == WolfFilm)
            {
                _streetL = StreetStartAt(); Go(Part.Street);
                SwingJobCut.Put(_motor, _streetL + UnityEngine.Vector3.right * 12f, _streetL);
                StreetWolfBegin(_streetL, true);
            }
            else if (name == "THE STREET · THE DROP")
            {
                StreetBegin(null, true); PlayDrop();
            }
            else if (name == MegaFilm) { SeaFromHere(true); if (_sea == null) return _film; PlayMegaRise(); }
            else if (name == "THE SEA · THE ROCKS") { SeaFromHere(true); if (_sea == null) return _film; _sea.Die(); _seaDown = true; PlaySeaEnd(); }
            else if (name == "INSIDE THE RECEIVER") ReceiverCutaway();
            else
            {
                StartDamEnding(true);
                if (damMan != null)
                {
                    if (name == "THE LAST STRIKE")
                    {
                        Last(LastBeat.Struck);
                        DrawDamHands();
                        PlayDamLoss(_motor.transform.position);
                    }
                    else
                    {
                        // The player is put on the landing by the dam ledge if one is found, and
                        // is then hidden before the ending is held.
                        if (SharkLanding(DamLedge, out var stand)) damMan.Place(stand, 0f);
                        damMan.Show(false);
                        HoldDamEnding();
                    }
                }
            }
            return _film;
        }
        /// <summary>
        /// Clears _film before LetGo, so LetGo does not call Stop on the film that is closing.
        /// </summary>
        private void CloseMapFilm() { _film = null; _mapFilm = false; LetGo(); }

        // ---------------- life -----------------

        private void Begin(SwingSides.Side side)
        {
            // Strike(true) clears anything left over before the new run is set up. FindTower must
            // run before any part reads the tower's faces or tiers.
            _hero = side == SwingSides.Side.Military;
            _test = SwingSaveGame.InStory && SwingJobs.TowerTest;
            TakeRowPart();
            Strike(true);
            VoiceBegin();
            FindTower();
            _set = new UnityEngine.GameObject("~THE TOWER~nomerge").transform;
            SwingGiantTags.Reset();
            SwingGiantTags.Allow = AllowTag;

            // Checkpoint order: dam ending first, then the sea, then the saved street progress,
            // and the tower climb last.
            if (_from == 8 || (_from < 0 && !_test && SwingSaveGame.InStory
                               && UnityEngine.PlayerPrefs.GetInt(SeaKey, 0) == 2))
            {
                StartDamEnding(true);
                return;
            }
            if (StartsAtSea)
            {
                RoundsBegin();
                Log("begun at the sea: the man is " + Who);
                BeginAtSea();
                return;
            }
            if (LineReady)
            {
                if (_from == 5 || _from == 6) { FromRowPart(); return; }
                // The saved street checkpoint is read only in a normal story run with no test, no
                // row choice and no loan. A value of 2 resumes the sewer line, and 3 or more the
                // gate.
                if (_from < 0 && !StreetFromY && !_test && SwingSaveGame.InStory && !SwingSaveGame.Lent)
                {
                    int street = UnityEngine.PlayerPrefs.GetInt(StreetKey, 0);
                    if (street == 2) { StartSewerLine(); return; }
                    if (street >= 3) { StartGate(); return; }
                }
            }
            if (StartsAtStreet)
            {
                RoundsBegin();
                Log("begun at the street (his checkpoint" + (StreetFromY ? ", the developer's row" : "") + "): the man is " + Who);
                BeginAtStreet();
                FromRowPart();
                return;
            }
            MakeApe(); MakeArmy(); MakeWheel();
            RoundsBegin();
            var me = _motor.transform.position;
            _motor.FaceYaw(YawOf(TowerMid - me));
            Log("begun: the man is " + Who + ", the gorilla up the tower at " + StartY.ToString("0") + " m");
            // The retry stage faces the player toward the tower (along -_faceN) and restarts
            // through Again.
            SwingJobs.Stage("THE CLIMB", RetrySpot, YawOf(-_faceN), Again);
            Go(Part.ToTower);
            FromRowPart();
        }

        /// <summary>
        /// Only moves on to Climb if the part is still Film, so a late callback cannot overwrite a
        /// newer part.
        /// </summary>
        private void FilmOver() { if (_part == Part.Film) { _film = null; Go(Part.Climb); } }

        /// <summary>
        /// Stops any playing film, releases every subsystem, and drops the tag filter if it is
        /// still ours. Ending at Idle makes Update stop stepping.
        /// </summary>
        private void LetGo()
        {
            if (_film != null && SwingCutscene.Playing) _film.Stop(false);
            _film = null;
            RoundsLetGo();
            StreetLetGo();
            Strike(SwingJobs.Covered);
            VoiceLetGo();
            if (SwingGiantTags.Allow == (Func<Transform, string, bool>)AllowTag) SwingGiantTags.Allow = null;
            if (_part != Part.Idle) Log("let go");
            _part = Part.Idle; _partT = 0f;
        }

        /// <summary>
        /// Tears everything down in one pass, with now passed through to each subsystem. The ape is
        /// disposed and nulled, and the scene root holding the run's objects is destroyed.
        /// </summary>
        private void Strike(bool now)
        {
            ClearEagleChase();
            ClearDamEnding();
            LeaveSewer(true);
            StreetLetGo();
            DropStrike(now);
            SeaStrike(now);
            _ape?.Dispose(now); _ape = null;
            SwingApexBeasts.TowerOff(now);
            StrikeArmy(now);
            _perchAt = 0f; _perched = 0;
            if (_set != null) UnityEngine.Object.Destroy(_set.gameObject);
            _set = null; _endLine = 0f;
        }
    }
}
