using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    // ---------------------------------------------------------------------------
    // SwingCourseCrew · live people on the course
    //
    // Four recorded takes of a run along the course are replayed by runners
    // that first walk into place. More runners keep coming while the course is
    // live. A few hangers stand at the course's start and watch; the first of
    // them is the talker, who calls out to the player once and can issue the
    // dare. A runner that meets the player at pace bumps him, and a hard run
    // knocks both of them down.
    //
    // F8 (editor / debug builds) fast-travels the player next to the course,
    // facing up it, and starts the crew.
    // ---------------------------------------------------------------------------
    public sealed class SwingCourseCrew : MonoBehaviour
    {
        /// <summary>
        /// The one instance, made by Boot after a scene loads; Fresh clears it on subsystem
        /// registration so a stale instance never carries over.
        /// </summary>
        private static SwingCourseCrew _it;

        // scale from the take's speed to the knockdown force
        private const float U = 6.76f;

        // All four takes run the course from start to end
        private static readonly string[] Takes = {
            "Takes/course_run_1",
            "Takes/course_run_2",
            "Takes/course_run_3",
            "Takes/course_run_4"
        };

        // the first crew: outfits, skins, how long each waits before walking
        // in and how far to the side it stands while it waits
        private static readonly int[] Outfits = { 24, 29, 32, 27 };
        /// <summary>
        /// Outfits, Skins, Waits and WaitSide are indexed by take, so each must be at least as long
        /// as Takes.
        /// </summary>
        private static readonly string[] Skins = { "#8D5A3B", "#E3B590", "#5C3A24", "#C68B5E" };
        private static readonly float[] Waits = { 0f, 0f, 2.8f, 5.6f };
        private static readonly float[] WaitSide = { 0f, 0f, 0f, 1.4f };

        // where the takes were recorded; a course start elsewhere shifts them
        private static readonly Vector3 RecordedAt = new Vector3(-47f, 0f, 87f);

        // the hangers at the course's start, relative to it
        private static readonly (Vector3 at, int outfit, string skin, string clothes)[] Who = {
            (new Vector3(-3.4f, 0f, -4.2f), 31, "#6B4630", ""),   // the talker
            (new Vector3(-4.9f, 0f, -3.5f), 25, "#E8C4A0", ""),
            (new Vector3(3.6f, 0f, -4f), 26, "#3E2A1E", ""),
        };

        // the looks dealt to the runners that keep coming
        private static readonly int[] MoreOutfits = { 24, 29, 27, 25, 26, 34, 31, 21, 37, 32 };
        /// <summary>
        /// Each list is drawn from on its own, so a look is any mix of the three; an empty clothes
        /// entry passes "" on to the skin.
        /// </summary>
        private static readonly string[] MoreSkins = { "#8D5A3B", "#E3B590", "#5C3A24", "#C68B5E", "#F1C9A5", "#3E2A1E", "#B07A52" };
        private static readonly string[] MoreClothes = { "", "#2B2E33", "#7A2E45", "#3D7C47", "#1E3C98", "#C9A23B", "#8C9096", "" };

        /// <summary>
        /// One replayed take: the actor, its shift from the recorded place, the start spot and the
        /// last foot position used for its speed.
        /// </summary>
        private sealed class Runner
        {
            public SwingActor a;
            public SwingTake take;
            public Vector3 off;
            public Vector3 startAt;
            public Vector3 was;
            public float yaw;
            public float walkAt;      // when the walk to the start may begin
            public bool walking;      // still walking to the start
            public bool started;      // the take is playing
            /// <summary>
            /// -1 until the run is over or the runner is down; from then the 6 s linger is counted.
            /// </summary>
            public float endedAt = -1f;
        }

        private readonly List<Runner> _runners = new List<Runner>();
        private readonly List<SwingActor> _hangers = new List<SwingActor>();
        private SwingActor _talker;

        // whether the talker is there to be talked to
        public static bool CanTalk =>
            _it != null && _it._talker != null && !_it._dared && !_it._talker.Down;

        // the talker's position; false when there is no talker
        public static bool TalkerAt(out Vector3 at)
        {
            at = Vector3.zero;
            if (_it == null || _it._talker == null) return false;
            at = _it._talker.transform.position;
            return true;
        }
        /// <summary>
        /// Lives on a child of the talker, so Clear only drops the reference and the source goes
        /// with the talker.
        /// </summary>
        private AudioSource _voice;     // his line, at HIM
        private SwingPlayerMotor _motor;
        private Camera _cam;
        private float _farFor;
        private float _t;
        private float _nextRun;
        private float _lookAt;
        private int _nextTake;
        private int _made;             // runners spawned since the crew started
        private bool _called;
        private bool _dared;
        private string _lineText;      // his subtitle, drawn here
        private float _lineAt = -10f;
        private float _lineLen;
        private bool _warmed;          // the course takes are read in once

        /// <summary>
        /// Resets the static before scenes load, so Boot makes a fresh crew even when domain reload
        /// is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh() => _it = null;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // Only one crew exists; it survives scene loads through DontDestroyOnLoad.
            if (_it != null) return;
            var go = new GameObject("~SwingCourseCrew");
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingCourseCrew>();
        }

        public static void Run() { if (_it != null) _it.Go(); }
        public static void Dare() { if (_it != null) _it.DareNow(); }

        public static void StandDown()
        {
            if (_it == null) return;
            // The log is written only when there was something to stand down.
            bool had = _it._runners.Count > 0 || _it._hangers.Count > 0;
            _it.Clear();
            _it._lineText = null;
            _it._farFor = 0f;
            _it._called = _it._dared = false;
            if (had) Debug.Log("[SWING] course crew · stood down");
        }

        private void Go()
        {
            // Any crew still out is removed before a new one comes in, so F8 or a second Run never
            // doubles the crew.
            Clear();
            if (!SwingAlleyCourse.BlockBuilt)
            {
                Debug.Log("[SWING] course crew · this city drew no course");
                return;
            }
            _t = 0f;
            _farFor = 0f;
            // The first extra runner comes 16 s in, after the four first takes have started.
            _nextRun = 16f;
            _nextTake = 0;
            _made = 0;
            _called = _dared = false;
            _lookAt = 0f;
            _lineText = null;

            // The takes without a wait start right where they stand; the ones
            // that hold back (Waits) walk in from their side, later.
            for (int i = 0; i < Takes.Length; i++)
                Launch(i, Outfits[i], Skins[i], "", Waits[i], WaitSide[i], true);

            Hangers();
            Debug.Log("[SWING] course crew · " + _runners.Count + " running, " +
                      _hangers.Count + " hanging about, from " + SwingAlleyCourse.StartPoint.ToString("0"));
        }

        // a course start within 2 m of the recording keeps the takes where they were
        private static Vector3 Offset()
        {
            // Only the flat shift counts; the height comes from each take. For example, a start at
            // (-46, 0, 88) is 1.4 m off and keeps the takes as recorded, while (-40, 0, 87) shifts
            // them by 7 m.
            var o = SwingAlleyCourse.StartPoint - RecordedAt;
            o.y = 0f;
            return o.magnitude < 2f ? Vector3.zero : o;
        }

        private static SwingCharacterSkinData Look(int outfit, string skin, string clothes)
        {
            var l = SwingCharacterSkin.Default();
            l.outfitPreset = outfit;
            l.skinColor = skin;
            l.clothingColor = clothes;
            l.parts.Clear();
            return l;
        }

        private void Launch(int ti, int outfit, string skin, string clothes,
                            float wait, float side, bool first)
        {
            var take = SwingTake.Load(Takes[ti]);
            // A take that fails to load or has no frames spawns no runner, so the crew may hold
            // fewer than four.
            if (take == null || take.frames.Count == 0) return;
            var r = new Runner { take = take, off = Offset() };
            r.startAt = take.Start + r.off;
            // The runner stands and walks in facing the take's first frame.
            r.yaw = take.frames[0].rr.eulerAngles.y;

            Quaternion yaw = Quaternion.Euler(0f, r.yaw, 0f);
            Vector3 fwd = yaw * Vector3.forward, right = yaw * Vector3.right;
            // the spot this runner first stands at: on the start, behind it
            // for a waiting one, or off to a side for the later runners
            Vector3 stand;
            if (first && wait <= 0f) stand = r.startAt;
            else if (first) stand = r.startAt - fwd * 2.2f + right * side;
            else stand = FreeSpot(r.startAt - fwd * 6f +
                        right * (Random.value < 0.5f ? -5f : 5f));

            r.a = SwingActor.Create("Runner " + (++_made), Look(outfit, skin, clothes), stand, r.yaw, null);
            r.a.transform.SetParent(transform, true);
            r.was = stand;
            // the walk to the start begins 1.5 s before the wait is over
            r.walkAt = first ? wait - 1.5f : _t;
            if (first && wait <= 0f) Begin(r);
            _runners.Add(r);
        }

        // the take starts: its feet drive the runner from here
        private static void Begin(Runner r)
        {
            r.started = true;
            r.walking = false;
            string who = r.a.name;
            // Plays from time 0; the callback only logs, and Turns detects the end through
            // PlayingTake.
            r.a.PlayTake(r.take, r.off, 0f, -1f, () =>
                Debug.Log("[SWING] course crew · " + who + "'s run is over"));
        }

        // The takes and the looks are read in ahead of time, so the runners'
        // first frames build nothing.
        private static void Warm()
        {
            // A failing load is logged and swallowed, so warming never stops the Update that
            // called it.
            try
            {
                for (int i = 0; i < Takes.Length; i++) SwingTake.Warm(Takes[i]);
                for (int i = 0; i < Takes.Length; i++) SwingCharacterSkin.Warm(Look(Outfits[i], Skins[i], ""));
                for (int i = 0; i < Who.Length; i++) SwingCharacterSkin.Warm(Look(Who[i].outfit, Who[i].skin, Who[i].clothes));
            }
            catch (System.Exception e) { Debug.LogException(e); }
        }

        private void Hangers()
        {
            Vector3 mouth = SwingAlleyCourse.StartPoint;
            // The hangers face 8 m up +z from the start, the same direction F8 uses for facing up
            // the course.
            Vector3 out_ = mouth + new Vector3(0f, 0f, 8f);       // the course's way out
            foreach (var w in Who)
            {
                Vector3 at = FreeSpot(mouth + w.at);
                Vector3 toward = out_ - at; toward.y = 0f;
                var a = SwingActor.Create(_hangers.Count == 0 ? "Crew talker" : "Crew " + (_hangers.Count + 1),
                    Look(w.outfit, w.skin, w.clothes), at, Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg, null);
                a.transform.SetParent(transform, true);
                a.LookSpeed(0.16f, 0.5f);
                _hangers.Add(a);
            }

            // The first entry of Who is always the talker; only he gets the talker component and a
            // voice.
            _talker = _hangers.Count > 0 ? _hangers[0] : null;
            if (_talker != null)
            {
                _talker.gameObject.AddComponent<SwingCrewTalker>();
                var v = new GameObject("Talker's voice");
                v.transform.SetParent(_talker.transform, false);
                v.transform.localPosition = Vector3.up * 1.6f;
                _voice = v.AddComponent<AudioSource>();
                // Priority 0 is the highest, so the line is not culled by other sounds. Linear
                // rolloff from 5 m to 45 m fades it to nothing at 45 m.
                _voice.priority = 0;
                _voice.spatialBlend = 0.45f;
                _voice.spread = 110f;
                _voice.dopplerLevel = 0f;
                _voice.rolloffMode = AudioRolloffMode.Linear;
                _voice.minDistance = 5f;
                _voice.maxDistance = 45f;
            }
        }

        // a place on the ground with room to stand, stepping back until one is free
        private static Vector3 FreeSpot(Vector3 want)
        {
            // Up to eleven tries, each 0.5 m further down -z, so at most 5 m back; when all are
            // blocked the wanted spot is returned unchanged, at its own height.
            for (int i = 0; i <= 10; i++)
            {
                Vector3 try_ = want + new Vector3(0f, 0f, -0.5f * i);
                Vector3 g = try_ + Vector3.up * 2.5f;
                // Layer mask ~4 skips layer 2, Ignore Raycast, for both the ground ray and the
                // capsule.
                if (Physics.Raycast(g, Vector3.down, out var h, 5f, ~4, QueryTriggerInteraction.Ignore))
                    try_.y = h.point.y;
                // A capsule of radius 0.28 from 0.45 m to 1.6 m above the ground must hit nothing
                // for the spot to count as free.
                if (!Physics.CheckCapsule(try_ + Vector3.up * 0.45f, try_ + Vector3.up * 1.6f, 0.28f,
                    ~4, QueryTriggerInteraction.Ignore)) return try_;
            }
            return want;
        }

        private void Say(AudioClip clip, string text)
        {
            if (_voice != null && clip != null)
            {
                _voice.volume = SwingSfx.Volume;
                _voice.PlayOneShot(clip);
            }
            _lineText = text;
            _lineAt = Time.time;
            // Without a clip the subtitle still shows for 1.5 s.
            _lineLen = clip != null ? clip.length : 1.5f;
        }

        // the dare: he faces the player, calls it out, and the prompt to run
        // the course shows
        private void DareNow()
        {
            if (_talker == null || _dared) return;
            // Setting _called as well keeps the first call-out from playing after the dare.
            _dared = _called = true;
            // With no player found he looks at his own feet, and the zero-length turn below is
            // skipped.
            Vector3 me = _motor != null ? _motor.transform.position : _talker.Feet;
            _talker.LookAt(() => (_motor != null ? _motor.transform.position : me) + Vector3.up * 1.6f, feetPast: 200f);
            Vector3 toward = me - _talker.Feet; toward.y = 0f;
            if (toward.sqrMagnitude > 0.01f) _talker.TurnTo(Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg, 0.5f);
            Say(Resources.Load<AudioClip>("VO/course_dare"), "You think you can do this?");
            // the hangers' looks hold while the call plays
            _lookAt = _t + 1.6f;
            SwingCompass.Say("THE RING  ·  PRESS {Y} TO RUN IT", SwingUI.GoodC, 5f);
            Debug.Log("[SWING] course crew · the dare");
        }

        private void Clear()
        {
            foreach (var r in _runners)
                if (r.a != null) Destroy(r.a.gameObject);
            _runners.Clear();
            foreach (var h in _hangers)
                if (h != null) Destroy(h.gameObject);
            _hangers.Clear();
            _talker = null;
            _voice = null;
        }

        // ---- in-game loop ---------------------------------------------------

        private void Update()
        {
            // the takes are read in as soon as a course is expected
            if (!SwingDropOff.Expecting) _warmed = false;
            else if (!_warmed)
            {
                _warmed = true;
                Warm();
            }
            if ((Application.isEditor || Debug.isDebugBuild) &&
                Keyboard.current != null && Keyboard.current.f8Key.wasPressedThisFrame) Watch();
            // Nothing is counted or moved while no crew is out; _t stops too.
            if (_runners.Count == 0 && _hangers.Count == 0) return;
            float dt = Time.deltaTime;
            _t += dt;
            if (_motor == null) _motor = FindFirstObjectByType<SwingPlayerMotor>();
            if (_cam == null) _cam = Camera.main;
            Vector3 me = _motor != null ? _motor.transform.position : SwingAlleyCourse.StartPoint;

            Turns(dt, me);
            More();
            Hanging(me);

            // The crew is cleared only after 10 s in a row more than 400 m from the start; coming
            // back sooner resets the count.
            _farFor = Vector3.Distance(me, SwingAlleyCourse.StartPoint) > 400f ? _farFor + dt : 0f;
            if (_farFor > 10f) { Clear(); Debug.Log("[SWING] course crew · struck (he's far off)"); }
        }

        // the runners: walk in, run the take, and once it is over (or they are
        // down) stay 6 s and until the camera no longer sees them
        private void Turns(float dt, Vector3 me)
        {
            for (int i = _runners.Count - 1; i >= 0; i--)
            {
                var r = _runners[i];
                if (r.a == null) { _runners.RemoveAt(i); continue; }
                if (!r.started)
                {
                    if (!r.walking && _t >= r.walkAt)
                    { r.walking = true; r.a.Walk(new[] { r.startAt }, 1.6f, r.yaw); }
                    // Begins on arrival, or within 0.3 m flat of the start when the walk never
                    // reports arrival.
                    if (r.walking && (r.a.Arrived || Flat(r.a.Feet - r.startAt) < 0.3f)) Begin(r);
                    r.was = r.a.Feet;
                    continue;
                }
                // Speed is the foot change over the frame; a zero dt gives zero speed, with no
                // divide by zero.
                Vector3 v = dt > 1e-5f ? (r.a.Feet - r.was) / dt : Vector3.zero;
                r.was = r.a.Feet;

                // the bump: a running runner that meets the player at pace
                if (r.a.PlayingTake && !r.a.Down && _motor != null)
                {
                    float sp = Flat(v);
                    // A bump needs the player within 0.7 m flat and 1 m in height, and the runner
                    // faster than 1.5 m/s.
                    if (Flat(r.a.Feet - me) < 0.7f && Mathf.Abs(r.a.Feet.y - me.y) < 1f && sp > 1.5f)
                        Bump(r, v, sp);
                }

                bool over = r.a.Down || !r.a.PlayingTake;
                if (over && r.endedAt < 0f) r.endedAt = _t;
                // A finished runner is removed only after 6 s and while off camera, so none vanish
                // in view.
                if (over && _t - r.endedAt > 6f && !Seen(r.a.Chest))
                {
                    Destroy(r.a.gameObject);
                    _runners.RemoveAt(i);
                }
            }
        }

        private void Bump(Runner r, Vector3 v, float sp)
        {
            r.a.Knock(v, true);
            // a hard run (6.5 m/s and up) knocks the player down too, along
            // the runner's way
            if (sp >= 6.5f)
            {
                var cs = _motor.GetComponent<SwingPlayerCombatState>();
                // Dividing the flat speed by its own length gives a unit direction; sp is at least
                // 6.5 here, never zero.
                Vector3 d = new Vector3(v.x, 0f, v.z) / sp;       // unit, his way
                // The force is sp × 6.76 × 0.4, clamped to 20..60; at 6.5 m/s that is about 17.6,
                // raised to 20, and 60 is reached near 22 m/s.
                if (cs != null) cs.Knockdown(d.x, d.z, 1.4f, Mathf.Clamp(sp * U * 0.4f, 20f, 60f), 55f);
            }
            Debug.Log("[SWING] course crew · " + r.a.name + " ran into him at " + sp.ToString("0.0") +
                      " m/s" + (sp >= 6.5f ? ", both down" : ""));
        }

        // More runners keep coming: a new one every 12-19 s, cycling the four
        // takes with dealt looks, while fewer than MaxRunners are still running
        // and fewer than 10 exist in all.
        private const int MaxRunners = 7;
        private bool _nextLook;
        private int _nextOutfit;
        private string _nextSkin;
        private string _nextClothes;

        private void More()
        {
            if (!_nextLook) NextLook();            // the look to come, warmed during the wait
            if (_t < _nextRun) return;
            // The next try is set before the cap check, so a capped try waits out a whole new
            // interval.
            _nextRun = _t + Random.Range(12f, 19f);
            // the cap counts runners still walking in or running
            int running = 0;
            foreach (var q in _runners)
                if (q.a != null && !q.a.Down && (!q.started || q.a.PlayingTake)) running++;
            if (running >= MaxRunners || _runners.Count >= 10) return;
            // Takes cycle in order 0, 1, 2, 3, 0, … and the counter only moves when a runner is
            // launched.
            int ti = _nextTake++ % Takes.Length;
            // A new look is dealt next frame for the following runner.
            _nextLook = false;
            Launch(ti, _nextOutfit, _nextSkin, _nextClothes, 0f, 0f, false);
        }

        private void NextLook()
        {
            _nextOutfit = MoreOutfits[Random.Range(0, MoreOutfits.Length)];
            _nextSkin = MoreSkins[Random.Range(0, MoreSkins.Length)];
            _nextClothes = MoreClothes[Random.Range(0, MoreClothes.Length)];
            _nextLook = true;
            // the next look is warmed while the wait runs out, not on the
            // run's first frame
            SwingCharacterSkin.Warm(Look(_nextOutfit, _nextSkin, _nextClothes));
        }

        // the hangers: the talker calls out once when the player comes near;
        // everyone looks at the nearest runner, or at the player when close
        private void Hanging(Vector3 me)
        {
            // when the talker goes down, his line stops with him
            if (_talker != null && _talker.Down && _voice != null && _voice.isPlaying)
            {
                _voice.Stop();
                _lineText = null;
            }

            // met him: he calls out (once)
            if (_talker != null && !_talker.Down && !_called && _t > 4f && _motor != null &&
                Flat(me - _talker.Feet) < 24f && !SwingDriver.Active)
            {
                _called = true;
                _talker.LookAt(() => (_motor != null ? _motor.transform.position : me) + Vector3.up * 1.6f, feetPast: 200f);
                Vector3 toward = me - _talker.Feet; toward.y = 0f;
                if (toward.sqrMagnitude > 0.01f) _talker.TurnTo(Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg, 0.6f);
                _talker.Nod();
                Say(Resources.Load<AudioClip>("VO/course_hey"), "Hey! Over here!");
                Debug.Log("[SWING] course crew · \"Hey! Over here!\"");
            }

            // The hangers re-pick their targets every 1.6 to 2.6 s instead of every frame.
            if (_t < _lookAt) return;
            _lookAt = _t + Random.Range(1.6f, 2.6f);
            for (int i = 0; i < _hangers.Count; i++)
            {
                var h = _hangers[i];
                if (h == null) continue;
                // once he has called out, the talker keeps watching the
                // player while he is close
                if (h == _talker && _called && Flat(me - h.Feet) < 6f) continue;
                // Only runners within 45 m flat count; when none do, the player within 10 m is
                // watched, else they look away.
                SwingActor best = null; float bd = 45f;
                foreach (var r in _runners)
                {
                    // Runners still walking in, or done and standing, are not watched; a downed
                    // one still is.
                    if (r.a == null || !r.started || !(r.a.PlayingTake || r.a.Down)) continue;
                    float d = Flat(r.a.Feet - h.Feet);
                    if (d < bd) { bd = d; best = r.a; }
                }
                if (best != null) h.LookAt(best, Random.Range(0f, 0.3f), 200f);
                else if (Flat(me - h.Feet) < 10f) h.LookAt(() => me + Vector3.up * 1.6f, feetPast: 200f);
                else h.LookAway();
            }
        }

        private bool Seen(Vector3 at)
        {
            if (_cam == null) return false;
            var vp = _cam.WorldToViewportPoint(at);
            // On screen means in front of the camera, under 90 m, with a 10% margin past each
            // edge.
            return vp.z > 0f && vp.z < 90f && vp.x > -0.1f && vp.x < 1.1f && vp.y > -0.1f && vp.y < 1.1f;
        }

        private static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;

        private void Awake() { useGUILayout = false; }

        private void OnGUI()
        {
            // Drawn only on Repaint, so the line is not laid out again for input events.
            if (Event.current.type != EventType.Repaint || _lineText == null) return;
            float age = Time.time - _lineAt;
            if (age > _lineLen + 0.4f) return;
            // Fades in over 0.12 s and out over 0.3 s from 0.1 s after the clip ends; nothing is
            // drawn past 0.4 s after the end.
            float fade = Mathf.Clamp01(age / 0.12f) * (1f - Mathf.Clamp01((age - _lineLen - 0.1f) / 0.3f));
            float h = Screen.height, k = SwingUI.K;
            float by = h - 150f * k;
            GUI.depth = -40;
            SwingSubtitle.OldLine("RUNNER", SwingUI.SwingC, _lineText, fade, by, LineTag);
        }

        private static readonly int LineTag = SwingHud.Id("course.crew.line");

        private void Watch()
        {
            // F8 does nothing when no course was built or a cutscene is playing.
            if (!SwingAlleyCourse.BlockBuilt || SwingCutscene.Playing) return;
            var motor = FindFirstObjectByType<SwingPlayerMotor>();
            if (motor == null) return;
            // leave the driver first, so the fast travel moves the player on foot
            if (SwingDriver.Active && SwingDriver.Instance != null) SwingDriver.Instance.Exit();
            Vector3 spot = FreeSpot(SwingAlleyCourse.StartPoint + new Vector3(-7f, 0f, -4.6f));
            string why;
            if (!SwingFastTravel.ToSpot(motor, spot, out why))
            {
                Debug.Log("[SWING] course crew · F8: not now — " + why);
                return;
            }
            // Faces from the arrival spot toward 6 m up +z from the start, up the course.
            Vector3 toEnd = SwingAlleyCourse.StartPoint + new Vector3(0f, 0f, 6f) - spot;
            float yaw = Mathf.Atan2(toEnd.x, toEnd.z) * Mathf.Rad2Deg;
            motor.FaceYaw(yaw);
            var rig = FindFirstObjectByType<SwingCameraRig>();
            if (rig != null) rig.SnapLook(yaw, 0f);
            // The crew starts after the move, so Go's spawn spots are checked with the player
            // already there.
            Go();
        }
    }
}
