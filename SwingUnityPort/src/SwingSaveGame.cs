using System;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Swing.UnityPort
{
    /// <summary>Persistent save/load — free play and saved story games together.
    /// 3 slots (0 = free play), manual save/checkpoint/new game/load/save-and-quit, autosave
    /// on a ~2-minute cadence and free play's own save on its own:
    ///   • Capture packs every whitelisted PlayerPrefs key (Keys) as ONE generic key/value
    ///     list, so a key added later is saved from the day it exists.
    ///   • Apply restores it: every owned key the save doesn't hold is deleted, so nothing
    ///     from whatever they were playing leaks into the save.
    ///   • The systems built from the keys re-read their state once the keys are in place.
    /// Slot snapshots are JSON files under persistentDataPath/Saves.</summary>
    [DefaultExecutionOrder(210)]
    public sealed class SwingSaveGame : MonoBehaviour
    {
        /// <summary>Slot count. Slot 0 is free play.</summary>
        public const int Slots = 3;

        /// <summary>
        /// Written into every save; ReadOne rejects a file whose version is 0 or missing, so this
        /// must stay above zero.
        /// </summary>
        const int Version = 1;
        const string CurrentKey = "swing.save.slot";
        const string LiveKey = "swing.save.live";
        const float AutoEvery = 120f;
        const float U = 6.76f;
        const string LookKey = "swing.characterSkin.v1";
        /// <summary>
        /// The _live value while sandbox's keys are lent to a chapter; Write, PutAway and Save all
        /// refuse to write a slot while _live holds it.
        /// </summary>
        const int LentOwner = -1;

        static SwingSaveGame _it;
        static readonly Data[] _slot = new Data[Slots + 1];
        /// <summary>Which slot the live keys belong to: 0 = free play, 1..Slots = a story
        /// game, -1 = a story chapter played from SANDBOX, in no slot (Lend, below).</summary>
        static int _live;
        /// <summary>
        /// Which owner PlaySeconds is counting for. Update only advances the clock when this equals
        /// Current, and Capture only trusts the clock when this equals _live, so a clock left over
        /// from another owner never ends up in a save.
        /// </summary>
        static int _timeFor;

        // ---- the ride home ------------------------------------------------------
        /// <summary>What the LIVE keys looked like before the chapter wrote them: set by
        /// Lend's park.</summary>
        static Data _lentBack;
        /// <summary>Once more a few frames after a give-back, for saves written late.</summary>
        static SwingSaveGame.Data _worldBack;
        /// <summary>
        /// Counted down once per frame in StepLent; 6 frames after a give-back, the hour and
        /// weather are applied a second time.
        /// </summary>
        static int _worldBackFrames;
        /// <summary>A give-back's standing spot, waiting until he can be moved.</summary>
        static Data _placeBack;
        /// <summary>
        /// Seconds left to wait for fast travel to allow the put-back; when this reaches zero the
        /// spot is dropped and he stays where the chapter ended.
        /// </summary>
        static float _placeBackFor; // give up after ~4s
        /// <summary>One re-read once the scene has finished standing up (after a recovery at boot).</summary>
        static bool _rereadSoon;
        /// <summary>The recovered keys brought a different look: wear it with the re-read.</summary>
        static bool _wearSoon;
        /// <summary>
        /// Seconds the lend has gone with no story guide up and no fade running; past 1s the keys
        /// are given back.
        /// </summary>
        float _lentIdle;

        // ---- where he is --------------------------------------------------------
        /// <summary>The last real ground he stood on: polled while playing, stamped into a
        /// save at save/checkpoint/autosave time.</summary>
        static bool _placeOk;
        static bool _placeGrounded;
        static Vector3 _place;
        static float _placeYaw;

        // ---- scene ride state ---------------------------------------------------
        /// <summary>Autosave clock: resets on every successful save and only counts up while
        /// actually playing and NOT paused.</summary>
        float _auto;
        /// <summary>Place sampling clock: ~1s.</summary>
        float _sample;

        // ---- load fade: black out, swap, rise ----
        int _fade; // 0 none, 1 going black, 2 held, 3 rising
        float _fadeA;
        float _fadeHeld; // seconds held black
        int _fadeFrames; // frames since going black
        Action _onBlack;

        static string _note = "";
        static Color _noteC;
        static float _noteT;

        /// <summary>The slot the current story game is — 0 when there is none.</summary>
        public static int Current { get; private set; }

        /// <summary>Is there any story save on disk?</summary>
        public static bool Any => _slot[1] != null || _slot[2] != null || _slot[3] != null;

        /// <summary>The game's clock: only advanced while actually playing, and set from a
        /// save on load.</summary>
        public static double PlaySeconds { get; private set; }

        /// <summary>When the keys were last re-read, in unscaled time; -1 before the first.</summary>
        public static float LoadedAt { get; private set; } = -1f;

        /// <summary>Raised after the systems re-read their keys (a load/new-game write).</summary>
        public static event Action Loaded;

        /// <summary>True while a load's fade is running.</summary>
        public static bool Busy => _it != null && _it._fade != 0;

        /// <summary>STORY is top-level — none of this follows FREE PLAY.</summary>
        public static bool InStory => SwingHomeScreen.Chosen == SwingHomeScreen.Mode.Story || _live == -1;

        /// <summary>
        /// Runs after the first scene loads. Together with DontDestroyOnLoad, this keeps one saver
        /// alive across every scene.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // A saver already placed in the scene wins, so a second one never reads the slots or
            // steps the fade twice.
            if (FindFirstObjectByType<SwingSaveGame>() != null)
            {
                return;
            }
            var go = new GameObject("~SwingSaveGame");
            DontDestroyOnLoad(go);
            go.AddComponent<SwingSaveGame>();
        }

        void Awake()
        {
            // OnGUI only paints on Repaint, so skipping layout saves the extra Layout pass.
            useGUILayout = false;
            _it = this;
            for (int s = 1; s <= Slots; s++)
            {
                _slot[s] = Read(s);
            }
            // A remembered slot is dropped when it is out of 1..Slots or its file can't be read;
            // the newest readable save then takes its place, or 0 when there is none.
            Current = PlayerPrefs.GetInt(CurrentKey, 0);
            if (Current < 1 || Current > Slots || _slot[Current] == null)
            {
                Current = Newest;
            }
            // Older prefs may have no LiveKey, so the owner falls back to the remembered running
            // slot, then to free play (0).
            _live = PlayerPrefs.HasKey(LiveKey) ? PlayerPrefs.GetInt(LiveKey, 0)
                : PlayerPrefs.HasKey(CurrentKey) ? PlayerPrefs.GetInt(CurrentKey, 0) : 0;
            _lentBack = null;
            _worldBack = null;
            _placeBack = null;
            _rereadSoon = false;
            _wearSoon = false;
            // A run that closed mid-chapter leaves _live at -1. Free play is restored here, before
            // anything reads the keys, so the chapter's keys never become sandbox's.
            if (_live == LentOwner)
            {
                RecoverLent();
            }
            // Any stored value outside -1..Slots, plus the -1 that RecoverLent just cleared, is
            // treated as free play.
            if (_live < 0 || _live > Slots)
            {
                _live = 0;
            }
        }

        /// <summary>A story slot's save as last read or written, or null.</summary>
        public static Data Peek(int slot)
        {
            if (slot < 1 || slot > Slots)
            {
                return null;
            }
            return _slot[slot];
        }

        /// <summary>The slot with the newest save on disk, 0 when none.</summary>
        static int Newest
        {
            get
            {
                int best = 0;
                // DateTime.MinValue stands for an unparsable stamp. The best == 0 test still lets
                // such a save win when it is the only one.
                DateTime at = DateTime.MinValue;
                for (int s = 1; s <= Slots; s++)
                {
                    if (_slot[s] == null)
                    {
                        continue;
                    }
                    DateTime t = When(_slot[s]);
                    // Strict > means a tie keeps the lower slot number.
                    if (best == 0 || t > at)
                    {
                        best = s;
                        at = t;
                    }
                }
                return best;
            }
        }

        // ---- LEND: a story chapter played from SANDBOX, in no slot ----------------
        //
        //   • every key sandbox had before the chapter is written aside whole (free
        //     play's save) and comes back untouched at the give-back
        //   • the chapter's own story keys are deleted so it always begins at chapter one
        //   • the chapter writes NO slot — 1/2/3 stay what they were
        //   • not at all when sandbox can't be written aside (LendToStory, below)

        /// <summary>True while sandbox's keys are lent to a running story chapter:
        /// no slot is writable, and GiveBack hands everything back.</summary>
        public static bool Lent => _live == -1;

        /// <summary>Why Lend would refuse, "" if it can: in sandbox, not busy.</summary>
        public static string LendBlocked()
        {
            // Already lent counts as allowed, so LendToStory can return true without lending
            // again.
            if (Lent)
            {
                return "";
            }
            if (_it == null || Busy)
            {
                return "not now";
            }
            // Lending only works from sandbox with free play's keys live (_live 0); a story slot's
            // keys must never be set aside as free play.
            if (SwingHomeScreen.Chosen != SwingHomeScreen.Mode.Sandbox || _live != 0)
            {
                return "in SANDBOX or STORY";
            }
            return "";
        }

        /// <summary>Sandbox's keys to one side, with where he stood, the hour, the weather
        /// and his selected power; then every story key is erased before the chapter's
        /// defaults start.</summary>
        /// <returns>true if the keys are now lent. False writes NOTHING aside and touches
        /// no key.</returns>
        public static bool LendToStory(string chapter, out string why)
        {
            why = LendBlocked();
            if (why.Length > 0)
            {
                return false;
            }
            // Only reachable when a lend is already running (LendBlocked returns "" for it); the
            // existing lend is kept as it is.
            if (Lent)
            {
                return true;
            }
            // Sandbox as it stands, and the chapter-only flags in its prefs.
            var d = Capture(0, null);
            var also = new System.Collections.Generic.List<Pref>(LentAlso.Length);
            foreach (var k in LentAlso)
            {
                if (PlayerPrefs.HasKey(k))
                {
                    also.Add(new Pref { k = k, t = "i", i = PlayerPrefs.GetInt(k) });
                }
            }
            d.also = also.ToArray();
            // When there is no motor, hasPlace stays false and the give-back leaves him where the
            // chapter ended.
            var m = Motor;
            if (m != null)
            {
                d.hasPlace = true;
                d.pos = m.transform.position;
                d.yaw = m.FacingYaw;
                d.grounded = m.Grounded;
            }
            // What the hour was and what the weather was.
            var tod = FindFirstObjectByType<SwingTimeOfDay>();
            // -1 marks "no hour"; ApplyWorld skips any negative value.
            d.tod = tod != null ? tod.GetTOD() : -1f;
            d.weather = SwingWeather.State;
            // His selected power, held here for the ride back.
            d.power = SwingAbilityWheel.OwnSelectedName;
            // The copy is read back from disk before any key is touched. If the write or the
            // read-back fails, the method returns with nothing changed, because otherwise a crash
            // mid-chapter would have no free-play file to recover from.
            if (!WriteFile(FreePath, d) || ReadOne(FreePath) == null)
            {
                why = "couldn't keep SANDBOX safe";
                Debug.LogWarning("[SWING] map · " + chapter + " NOT started from sandbox: free play couldn't be written aside,"
                    + " so nothing was touched");
                return false;
            }
            // Kept in memory so the give-back doesn't rely on the file; TakeBackKeys falls back to
            // the file only when this is null.
            _lentBack = d;
            // Set and saved before any key is deleted, so a crash from here on makes the next boot
            // run RecoverLent.
            SetLive(-1);
            // Only story keys are cleared; goals, bests and the look carry into the chapter as
            // sandbox had them.
            foreach (var p in Keys)
            {
                if (StoryKey(p.key))
                {
                    PlayerPrefs.DeleteKey(p.key);
                }
            }
            // The chapter-only flags are off sandbox's keys too; sandbox given back holds
            // its own as they stood.
            foreach (var k in LentAlso)
            {
                PlayerPrefs.DeleteKey(k);
            }
            // The chapter's own start: the story begins at chapter one.
            PlayerPrefs.SetInt("swing.story.path", 1);
            PlayerPrefs.Save();
            PlaySeconds = 0;
            _timeFor = 0;
            if (_it != null)
            {
                _it._lentIdle = 0f;
            }
            Debug.Log("[SWING] map · " + chapter + " started from sandbox, in no slot: Slots 1, 2 and 3 can't be"
                + " written till it's over; sandbox kept aside whole — level " + d.level + ", " + d.prefs.Length
                + " saved things (goals, bests, his look), his powers, where he stood " + d.pos.ToString("0")
                + ", the hour and the weather");
            return true;
        }

        /// <summary>Story chapters' keys: everything under swing.story., and the chute lesson.</summary>
        static bool StoryKey(string k)
        {
            // Ordinal, so the prefix match doesn't vary with the current culture.
            return k.StartsWith("swing.story.", StringComparison.Ordinal) || k == "swing.chute.learned";
        }

        /// <summary>Give sandbox back whole: the keys back as sandbox left them, him stood
        /// back where he was, the hour and the weather put back. AtBlack runs inside the
        /// fade's cover; without a fade both run at once.</summary>
        public static void GiveBack(string how, Action atBlack)
        {
            // A second call, including one from the idle watchdog after a manual give-back, does
            // nothing.
            if (!Lent)
            {
                return;
            }
            Action done = () =>
            {
                // The caller's hook is guarded so a throw in it can't stop the keys from coming
                // back.
                try { atBlack?.Invoke(); }
                catch (Exception ex) { Debug.LogException(ex); }
                GiveBackNow(how);
            };
            // With no saver, or a fade already running, the give-back happens at once with no
            // cover, because a second FadeThrough would overwrite the pending _onBlack.
            if (_it == null || Busy)
            {
                done();
                return;
            }
            _it.FadeThrough(done);
        }

        static void GiveBackNow(string how)
        {
            if (!Lent)
            {
                return; // already given back
            }
            var d = TakeBackKeys(how);
            // Null means the free-play copy couldn't be read; no world or place is restored then.
            if (d == null)
            {
                return;
            }
            try
            {
                // He is taken out of any vehicle first, so fast travel can move him.
                if (SwingDriver.Active && SwingDriver.Instance != null)
                {
                    SwingDriver.Instance.Exit();
                }
                // His power back, then the hour and the weather.
                if (!string.IsNullOrEmpty(d.power))
                {
                    SwingAbilityWheel.Reselect(d.power);
                }
                ApplyWorld(d);
                // Applied again 6 frames later, in case systems that start up or save late reset
                // the hour or weather.
                _worldBack = d;
                _worldBackFrames = 6;
                // An empty reason means fast travel allows the move now.
                if (SwingFastTravel.Blocked(Motor).Length == 0)
                {
                    PutBack(d);
                }
                else
                {
                    // He can't be put back yet; PutBack runs the moment it clears.
                    _placeBack = d;
                    _placeBackFor = 4f;
                }
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }

        /// <summary>Put sandbox's own keys back into the LIVE spot, as they were going in.
        /// No slot is written. Idempotent: a second call finds nothing to give back.</summary>
        static SwingSaveGame.Data TakeBackKeys(string how)
        {
            if (!Lent)
            {
                return null;
            }
            // When memory has nothing, for example after a domain reload, the file set aside by
            // LendToStory is used, falling back to its .bak.
            var d = _lentBack ?? ReadFile(FreePath);
            var doneSkin = false;
            if (d != null)
            {
                // SetPrefs clears every owned key first, so whatever the chapter wrote is gone
                // before sandbox's values go back.
                doneSkin = SetPrefs(d);
                // The chapter's flags don't follow him out.
                foreach (var k in LentAlso)
                {
                    PlayerPrefs.DeleteKey(k);
                }
                // Sandbox had copies — sandbox's.
                if (d.also != null)
                {
                    foreach (var p in d.also)
                    {
                        // Only names still listed in LentAlso are restored, so a tampered or stale
                        // file can't write some other key.
                        if (p != null && Array.IndexOf(LentAlso, p.k) >= 0)
                        {
                            PlayerPrefs.SetInt(p.k, p.i);
                        }
                    }
                }
            }
            // Ownership goes back to free play even when the copy couldn't be read, so the game
            // never stays stuck in the lent state.
            SetLive(0);
            _lentBack = null;
            PlaySeconds = 0f;
            _timeFor = 0;
            if (d == null)
            {
                Debug.LogWarning("[SWING] map · sandbox given back (" + how + ") but its copy couldn't be read: the"
                    + " keys are left as the chapter had them");
                Reread();
                return null;
            }
            // The new look is worn only after every key is in place.
            if (doneSkin)
            {
                SwingCharacterEditor.WearSaved();
            }
            Reread();
            Debug.Log("[SWING] map · sandbox given back (" + how + "): level " + d.level + ", goals, bests, his look and"
                + " his powers as he left them, him back where he stood, the hour and the weather; what the chapter gave"
                + " went with it; no slot was written");
            return d;
        }

        /// <summary>A close in the middle of a chapter from sandbox: free play's keys were
        /// never given back, so put them back here, at startup, off free play's file.</summary>
        static void RecoverLent()
        {
            var d = ReadFile(FreePath);
            if (d != null)
            {
                // Wearing the look is put off to StepLent, because at Awake the scene may not have
                // its character yet.
                _wearSoon = SetPrefs(d);
                foreach (var k in LentAlso)
                {
                    PlayerPrefs.DeleteKey(k);
                }
                if (d.also != null)
                {
                    foreach (var p in d.also)
                    {
                        if (p != null && Array.IndexOf(LentAlso, p.k) >= 0)
                        {
                            PlayerPrefs.SetInt(p.k, p.i);
                        }
                    }
                }
            }
            SetLive(0);
            _lentBack = null;
            // The re-read is put off to the first Update, when the systems built from the keys
            // exist.
            _rereadSoon = true;
            if (d != null)
            {
                Debug.Log("[SWING] map · sandbox given back (the game closed in a chapter played from sandbox):"
                    + " level " + d.level + ", goals, bests, his look and his powers as he left them; no slot was written");
            }
            else
            {
                Debug.LogWarning("[SWING] map · the game closed in a chapter played from sandbox and free play's copy"
                    + " couldn't be read: the keys are left as they are");
            }
        }

        /// <summary>Put the hour and the weather back the way they were when sandbox was
        /// lent away — the weather HELD.</summary>
        static void ApplyWorld(Data d)
        {
            var tod = FindFirstObjectByType<SwingTimeOfDay>();
            if (tod != null && d.tod >= 0f)
            {
                tod.SetTOD(d.tod);
            }
            if (d.weather >= 0)
            {
                // The weather is held (with 0 as the second argument), not just set, so the
                // sandbox weather stays put.
                SwingWeather.Hold(d.weather, 0f);
            }
        }

        /// <summary>The lend's per-frame work: the deferred re-read after a recovery, the
        /// late world re-apply, the waiting put-back, and the idle watchdog that gives
        /// sandbox back once the chapter's story has stopped.</summary>
        void StepLent(float dt)
        {
            if (_rereadSoon)
            {
                _rereadSoon = false;
                try
                {
                    if (_wearSoon)
                    {
                        SwingCharacterEditor.WearSaved();
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
                _wearSoon = false;
                Reread();
            }
            if (_worldBack != null && --_worldBackFrames <= 0)
            {
                var d = _worldBack;
                _worldBack = null;
                // When a new lend started within those frames, the old world is not re-applied
                // over the new chapter.
                if (!Lent) // a second lend would hand over the second chapter's world
                {
                    try { ApplyWorld(d); }
                    catch (Exception ex) { Debug.LogException(ex); }
                }
            }
            if (_placeBack != null)
            {
                if (Lent)
                {
                    _placeBack = null; // a second lend began: its own spot rules now
                }
                else if (SwingFastTravel.Blocked(Motor).Length == 0)
                {
                    var d = _placeBack;
                    _placeBack = null;
                    try { PutBack(d); }
                    catch (Exception ex) { Debug.LogException(ex); }
                }
                else if ((_placeBackFor -= dt) <= 0f)
                {
                    _placeBack = null;
                    Debug.Log("[SWING] map · sandbox given back, but he couldn't be stood where he was: left where the chapter ended");
                }
            }
            // A chapter that ends without giving sandbox back: once no story guide is up
            // for a second, the give-back happens here.
            if (Lent && !Busy && !SwingStoryGuide.Up)
            {
                _lentIdle += dt;
                if (_lentIdle > 1f)
                {
                    _lentIdle = 0f;
                    GiveBack("the chapter's story stopped", null);
                }
            }
            else
            {
                _lentIdle = 0f;
            }
        }

        #region autosave + checkpoint

        static SwingPlayerMotor _motor;

        /// <summary>The player's motor, found once and cached.</summary>
        static SwingPlayerMotor Motor
        {
            get
            {
                if (_motor == null)
                {
                    // Unity's overloaded == makes a destroyed motor compare as null, so the motor
                    // is looked up again after a scene change.
                    _motor = FindFirstObjectByType<SwingPlayerMotor>();
                }
                return _motor;
            }
        }

        /// <summary>Out in the city: in story, no home screen, no cutscene running.</summary>
        static bool InCity => InStory
            && !SwingHomeScreen.Active && !SwingHomeScreen.HudSuppressed
            && !SwingDirector.On;

        /// <summary>Sample where he stands while in the city, on foot and on land: never
        /// while down, driving, seated, at a helm, piloting, held, in space or riding.</summary>
        static void SamplePlace()
        {
            if (!InCity)
            {
                return;
            }
            var m = Motor;
            if (m == null)
            {
                return;
            }
            // A spot sampled in any of these states would put him back inside a vehicle or
            // somewhere he can't stand.
            if (SwingPlayerDamage.Dead || SwingDriver.Active || SwingDriver.Transitioning || m.Seated
                || SwingBoats.AtHelm || SwingAircraft.Piloting || SwingShark.Holding
                || SwingSpace.InSpace || SwingSubwayTrain.Riding)
            {
                return;
            }
            var p = m.transform.position;
            // SamplePlace and PutBack multiply positions by the same 6.76 before calling IsLand or
            // To, so both agree on what counts as land.
            if (!SwingShoreline.IsLand(p.x * U, p.z * U))
            {
                return; // never carry a spot at sea
            }
            _place = p;
            _placeYaw = m.FacingYaw;
            _placeGrounded = m.Grounded;
            _placeOk = true;
        }

        /// <summary>Build the envelope: the whitelist's keys as they stand now, where he
        /// stands, the hour and the weather. Out of the city, the spot, hour, weather and
        /// power are copied from the slot's prior save, if any.</summary>
        /// <param name="slot">Slot the save is for.</param>
        /// <param name="keep">The slot's prior save, if any.</param>
        static Data Capture(int slot, Data keep)
        {
            // Flush before reading, so the file never trails what the player just did.
            SwingMorality.Flush();
            var d = new Data
            {
                version = Version,
                slot = slot,
                savedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                playSeconds = _timeFor != 0 && _timeFor == _live ? PlaySeconds
                    : keep != null ? keep.playSeconds : 0,
                level = Mathf.Max(1, PlayerPrefs.GetInt("swing.rep.level", 1)),
                morality = Mathf.Clamp(PlayerPrefs.GetFloat("SWING.morality", 0f), -1f, 1f),
            };

            var list = new System.Collections.Generic.List<Pref>(Keys.Length);
            foreach (var k in Keys)
            {
                // A missing key is left out, so Apply deletes it rather than writing a default.
                // The look is the one exception: it is always carried, so that loading the save
                // can clear a newer look.
                if (k.key != "swing.characterSkin.v1" && !PlayerPrefs.HasKey(k.key))
                {
                    continue;
                }
                var pref = new Pref { k = k.key, t = k.type.ToString() };
                if (k.type == 'i')
                {
                    pref.i = PlayerPrefs.GetInt(k.key);
                }
                else if (k.type == 'f')
                {
                    pref.f = PlayerPrefs.GetFloat(k.key);
                }
                else
                {
                    pref.s = PlayerPrefs.GetString(k.key);
                }
                list.Add(pref);
            }
            d.prefs = list.ToArray();

            // Outside the city no fresh spot is taken; the block below copies the prior save's
            // spot, hour, weather and power.
            if (InCity)
            {
                // Sampled at THIS moment; where he can't be sampled, the prior save's
                // spot is kept.
                SamplePlace();
                // _placeOk may still hold an earlier sample when the fresh one was refused (at
                // sea, or in a vehicle), so the last good spot is used.
                if (_placeOk)
                {
                    d.hasPlace = true;
                    d.pos = _place;
                    d.yaw = _placeYaw;
                    d.grounded = _placeGrounded;
                }
                else if (keep != null && keep.hasPlace)
                {
                    d.hasPlace = true;
                    d.pos = keep.pos;
                    d.yaw = keep.yaw;
                    d.grounded = keep.grounded;
                }

                var tod = FindFirstObjectByType<SwingTimeOfDay>();
                d.tod = tod != null ? tod.GetTOD() : -1f;
                d.weather = SwingWeather.State;
                // His own power: the wheel's pick.
                d.power = SwingAbilityWheel.OwnSelectedName;
            }
            else if (keep != null)
            {
                d.hasPlace = keep.hasPlace;
                d.pos = keep.pos;
                d.yaw = keep.yaw;
                d.grounded = keep.grounded;
                d.tod = keep.tod;
                d.weather = keep.weather;
                // A null power is written as "" so Apply's empty check skips it.
                d.power = keep.power ?? "";
            }

            return d;
        }

        #endregion

        #region slot file IO

        static string Dir => Path.Combine(Application.persistentDataPath, "Saves");
        static string FileOf(int slot) => Path.Combine(Dir, "slot" + slot + ".json");
        static string FreePath => Path.Combine(Dir, "freeplay.json");

        static Data Read(int slot)
        {
            var d = ReadFile(FileOf(slot));
            if (d != null)
            {
                // The slot number comes from the file name, not the file's contents, so a copied
                // file loads into the slot it sits in.
                d.slot = slot;
            }
            return d;
        }

        static Data ReadFile(string path)
        {
            // When the main file is missing, unreadable or has version 0, the copy WriteFile kept
            // before its last replace is tried.
            return ReadOne(path) ?? ReadOne(path + ".bak");
        }

        static Data ReadOne(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return null; // nothing there — the bak, if any, is tried next
                }
                var d = JsonUtility.FromJson<Data>(File.ReadAllText(path));
                // JsonUtility fills in defaults for an empty or foreign object; a version of 0
                // marks that case, and the file is refused.
                return d != null && d.version > 0 ? d : null;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[SWING] save · couldn't read " + path + ": " + ex.Message);
                return null;
            }
        }

        static bool Write(int slot, Data d)
        {
            // During a lend every slot is refused, whichever path calls Write.
            if (Lent)
            {
                Debug.LogWarning("[SWING] save · Slot " + slot + " not written: the keys are lent to a chapter played from sandbox");
                return false;
            }
            if (!WriteFile(FileOf(slot), d))
            {
                return false;
            }
            // The in-memory copy is updated only after the file has really been written.
            _slot[slot] = d;
            return true;
        }

        static bool WriteFile(string path, Data d)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                var tmp = path + ".tmp";
                var bak = path + ".bak";
                // The full text goes to .tmp first, so a failed write never truncates the real
                // file.
                File.WriteAllText(tmp, JsonUtility.ToJson(d, true));
                if (File.Exists(path))
                {
                    if (File.Exists(bak))
                    {
                        File.Delete(bak);
                    }
                    // The previous file becomes the .bak. A crash between the two moves leaves
                    // only .bak and .tmp, and ReadFile then still finds the .bak.
                    File.Move(path, bak);
                }
                File.Move(tmp, path);
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[SWING] save · couldn't write " + path + ": " + ex.Message);
                return false;
            }
        }

        #endregion

        #region the public surface (the home screen's PLAY-panel buttons)

        /// <summary>A slot's contents summarised for its picker row, or "Empty".</summary>
        public static string Describe(Data d)
        {
            if (d == null)
            {
                return "Empty";
            }
            DateTime saved = When(d);
            // An unparsable stamp shows no date at all rather than a MinValue date.
            var stamp = saved == DateTime.MinValue ? ""
                : "  ·  " + saved.ToLocalTime().ToString("MMM d, h:mm tt", CultureInfo.InvariantCulture);
            return "Level " + Mathf.Max(1, d.level) + "  ·  " + SwingMorality.StandingOf(d.morality) + "  ·  " + Played(d.playSeconds) + stamp;
        }

        /// <summary>The running game summarised the same way.</summary>
        public static string DescribeNow()
        {
            return SwingGoals.NameTitle + " " + SwingGoals.Level + "  ·  " + SwingMorality.Standing + "  ·  " + Played(PlaySeconds);
        }

        /// <summary>A save's moment as a UTC time, or MinValue when it has none. Parsed with
        /// the invariant culture and RoundtripKind, so a shown date agrees with a written one.</summary>
        static DateTime When(Data m)
        {
            return m != null && DateTime.TryParse(m.savedAt, CultureInfo.InvariantCulture,
                       DateTimeStyles.RoundtripKind, out var t) ? t.ToUniversalTime() : DateTime.MinValue;
        }

        /// <summary>How long the story has been played.</summary>
        static string Played(double seconds)
        {
            // Whole minutes, with at least 0. For example, 3725s gives 62 minutes, shown as "1h
            // 02m played".
            int m = Mathf.Max(0, (int)(seconds / 60.0));
            return m >= 60 ? (m / 60) + "h " + (m % 60).ToString("00") + "m played" : m + "m played";
        }

        /// <summary>Why a manual save/checkpoint wouldn't happen right now, "" if it can.</summary>
        public static string SaveBlocked()
        {
            if (!InStory)
            {
                return "Saves are for STORY";
            }
            if (Lent)
            {
                return "No slot: played from SANDBOX";
            }
            if (SwingPlayerDamage.Dead)
            {
                return "Not while down";
            }
            return "";
        }

        /// <summary>Why loading a save wouldn't happen right now, "" if it can.</summary>
        public static string LoadBlocked()
        {
            if (!InStory)
            {
                return "Saves are for STORY";
            }
            if (Lent)
            {
                return "No slot: played from SANDBOX";
            }
            var m = Motor;
            if (m == null)
            {
                return "No player";
            }
            string why = SwingFastTravel.Blocked(m);
            // The fast-travel reason is capitalised for display; for example, "in a car" becomes
            // "In a car".
            return why.Length == 0 ? "" : char.ToUpperInvariant(why[0]) + why.Substring(1);
        }

        /// <summary>Manual checkpoint for the running slot.</summary>
        public static void Checkpoint()
        {
            if (_it == null || !Playing || SwingPlayerDamage.Dead || SwingDirector.On || Busy)
            {
                return;
            }
            SamplePlace();
            // Reset before the write, so a failed checkpoint doesn't trigger an autosave retry
            // every frame.
            _it._auto = 0f;
            if (Write(Current, Capture(Current, Peek(Current))))
            {
                Note("CHECKPOINT SAVED", SwingUI.Dim);
            }
        }

        /// <summary>Manual save to a chosen slot, then make it the running one.</summary>
        public static bool Save(int slot)
        {
            if (slot < 1 || slot > Slots || !InStory)
            {
                return false;
            }
            if (Lent)
            {
                Note("NO SLOT: PLAYED FROM SANDBOX", SwingUI.Dim);
                return false;
            }

            // The prior save comes from the live slot, so saving into another slot keeps the
            // running game's spot, hour and play time.
            if (!Write(slot, Capture(slot, Peek(_live))))
            {
                Note("COULDN'T SAVE", SwingUI.DangerC);
                return false;
            }
            // Checked before SetLive moves _live, so the clock's owner follows the slot.
            if (_timeFor == _live)
            {
                _timeFor = slot; // the running clock carries on in the saved slot
            }
            SetLive(slot);
            SetCurrent(slot);
            if (_it != null)
            {
                _it._auto = 0f;
            }
            Note("SAVED  ·  SLOT " + slot, SwingUI.GoodC);
            return true;
        }

        /// <summary>Start a story game in a slot: the keys being left are put away first,
        /// then every owned key but the look is cleared and the new game is written.</summary>
        public static void NewGame(int slot)
        {
            if (slot < 1 || slot > Slots)
            {
                return;
            }
            if (Lent)
            {
                // A lend is given back before anything else, so PutAway sees free play as the live
                // owner and writes it.
                TakeBackKeys("a new story game");
            }
            // The keys being left are saved under their owner first, because the loop below
            // destroys them.
            if (_live != slot)
            {
                PutAway();
            }
            // The story starts with nothing of the previous keys — except the look.
            foreach (var p in Keys)
            {
                // The look survives a new game; every other owned key is deleted.
                if (p.key != "swing.characterSkin.v1")
                {
                    PlayerPrefs.DeleteKey(p.key);
                }
            }
            PlayerPrefs.Save();

            SetLive(slot);
            PlaySeconds = 0;
            _timeFor = slot;
            _placeOk = false;
            // Re-read before Capture, so the first save holds the systems' clean state.
            Reread(); // morality and goals re-read their now-clean keys
            if (Write(slot, Capture(slot, null)))
            {
                SetCurrent(slot);
            }
            if (_it != null)
            {
                _it._auto = 0f;
            }
            Debug.Log("[SWING] save · a new story game in Slot " + slot);
        }

        /// <summary>Load a slot: the keys being left are put away first, then under one fade
        /// the slot's keys come on and he is put back where the save names. From the title,
        /// loading the slot whose keys are already live keeps them as they are.</summary>
        public static bool Load(int slot, Action onBlack, bool fromTitle)
        {
            if (_it == null || Busy)
            {
                return false;
            }
            if (Lent)
            {
                if (!fromTitle)
                {
                    Note("NO SLOT: PLAYED FROM SANDBOX", SwingUI.Dim);
                    return false;
                }
                // From the title, the lend is given back silently and the load goes on.
                TakeBackKeys("a story game loaded");
            }
            var d = Read(slot);
            if (d == null)
            {
                Note("THAT SAVE CAN'T BE READ", SwingUI.DangerC);
                return false;
            }

            // The running keys are saved BEFORE the fade, while the prefs still hold them.
            bool keepLive = fromTitle && _live == slot;
            // Written before the fade, while the prefs still hold the keys being left.
            if (_live != slot)
            {
                PutAway();
            }
            _it.FadeThrough(() =>
            {
                onBlack?.Invoke();
                Apply(d, keepLive);
            });
            return true;
        }

        /// <summary>Quit to home from a running save: save first when a game is running,
        /// then fade into the home screen.</summary>
        /// <param name="putAway">Runs under the fade, before the keys are settled.</param>
        /// <param name="arrive">Runs under the fade, after the keys are settled.</param>
        public static bool ToHome(Action putAway, Action arrive)
        {
            if (_it == null || Busy)
            {
                return false;
            }

            Data saved = null;
            if (Playing)
            {
                // The write happens before the fade, so a failed save cancels the quit with
                // nothing changed.
                saved = Capture(Current, Peek(Current));
                if (!Write(Current, saved))
                {
                    Note("COULDN'T SAVE", SwingUI.DangerC);
                    return false;
                }
                _it._auto = 0f;
                Note("SAVED  ·  SLOT " + Current, SwingUI.GoodC);
            }
            Debug.Log("[SWING] save · quit to home" + (saved != null ? $" — Slot {Current} saved first"
                : Lent ? " — a chapter from sandbox, nothing saved" : ""));

            _it.FadeThrough(() =>
            {
                try { putAway?.Invoke(); }
                catch (Exception ex) { Debug.LogException(ex); }
                try { HomeKeys(saved); }
                catch (Exception ex) { Debug.LogException(ex); }
                try { arrive?.Invoke(); }
                catch (Exception ex) { Debug.LogException(ex); }
            });
            return true;
        }

        /// <summary>The keys the home screen stands on: a lent chapter gives sandbox back
        /// first; a game just saved puts its save back on; otherwise nothing changes.</summary>
        static void HomeKeys(Data saved)
        {
            if (Lent)
            {
                var d = TakeBackKeys("QUIT TO HOME");
                // The home screen isn't a place to stand, so any put-back still waiting from an
                // earlier give-back is dropped.
                _placeBack = null;
                if (d == null)
                {
                    return;
                }
                // Sandbox given back gets its power, hour and weather back too.
                if (!string.IsNullOrEmpty(d.power))
                {
                    SwingAbilityWheel.Reselect(d.power);
                }
                ApplyWorld(d);
                _worldBack = d;
                _worldBackFrames = 6;
                return;
            }
            if (saved == null)
            {
                return;
            }
            // The keys are reset from the save just written, the same as a load; a returned true
            // means the look changed and is worn.
            if (SetPrefs(saved))
            {
                SwingCharacterEditor.WearSaved();
            }
            Reread();
        }

        /// <summary>Into free play: the running game is put away and free play's own
        /// progress comes back.</summary>
        public static void EnterFreePlay()
        {
            // Free play already owns the keys, so there is nothing to swap.
            if (_live == 0)
            {
                return;
            }
            if (Lent)
            {
                TakeBackKeys("into free play");
                // Giving back the lend restores free play's keys from its set-aside copy; PutAway
                // would refuse during the lend anyway.
                return;
            }
            PutAway();
            var d = ReadFile(FreePath);
            if (d != null && SetPrefs(d))
            {
                SwingCharacterEditor.WearSaved();
            }
            SetLive(0);
            PlaySeconds = 0;
            _timeFor = 0;
            Reread();
            Debug.Log("[SWING] save · free play" + (d != null ? " — its own progress back" : ""));
        }

        #endregion

        #region FREE PLAY leaves a save

        /// <summary>Put the live keys away: into the running slot when a story game owns
        /// them, else as free play's own save.</summary>
        static void PutAway()
        {
            if (Lent)
            {
                return; // a chapter run from sandbox is no slot at all: free play's save stays where it is
            }
            // A story slot owner writes its own slot; only owner 0 writes the free-play file.
            if (_live >= 1 && _live <= Slots)
            {
                Write(_live, Capture(_live, Peek(_live)));
                return;
            }
            WriteFile(FreePath, Capture(0, null));
        }

        #endregion

        #region apply

        /// <summary>Put a saved world back, then re-read the systems that build from what
        /// the keys now hold, restore the hour, weather and power, and put him back.</summary>
        static void Apply(Data d, bool keepLive)
        {
            // Keys are written INSIDE the fade's black hold, so the reread lands behind it.
            if (!keepLive && SetPrefs(d))
            {
                SwingCharacterEditor.WearSaved();
            }
            // SetLive and SetCurrent both come from d.slot, which Read set from the file name.
            SetLive(d.slot);
            SetCurrent(d.slot);
            PlaySeconds = d.playSeconds;
            _timeFor = d.slot;
            // The hour, weather, power and place are restored after the re-read, because Reread
            // heals him and resets jobs, which could undo them.
            Reread();

            var tod = FindFirstObjectByType<SwingTimeOfDay>();
            if (tod != null && d.tod >= 0f)
            {
                tod.SetTOD(d.tod);
            }
            if (d.weather >= 0)
            {
                SwingWeather.Set(d.weather);
            }
            // Which power he had up, the wheel's own pick.
            if (!string.IsNullOrEmpty(d.power))
            {
                SwingAbilityWheel.Reselect(d.power);
            }
            PutBack(d);

            if (_it != null)
            {
                _it._auto = 0f;
            }
            Debug.Log("[SWING] save · loaded Slot " + d.slot + " (" + Describe(d) + ")");
        }

        /// <summary>Write the slot's saved things onto the keys (and clear every other owned
        /// key — nothing from what came before the load may leak into this slot). Returns
        /// whether the look preset is new; the caller wears it once the save is committed.</summary>
        static bool SetPrefs(Data d)
        {
            // The look is compared against the preset as it stands now.
            string free = PlayerPrefs.GetString("swing.characterSkin.v1", "");
            string look = null;
            foreach (var k in Keys)
            {
                // Every owned key except the look is deleted, so a key the save lacks comes back
                // as its default.
                if (k.key != "swing.characterSkin.v1")
                {
                    PlayerPrefs.DeleteKey(k.key);
                }
            }
            if (d != null && d.prefs != null)
            {
                foreach (var pref in d.prefs)
                {
                    // Keys no longer listed in Keys are skipped, and the stored type tag is
                    // ignored in favour of the listed type.
                    if (pref == null || !Owned(pref.k, out var type))
                    {
                        continue;
                    }
                    if (pref.k == "swing.characterSkin.v1")
                    {
                        // Restored through the skin store below, not here.
                        look = pref.s ?? "";
                    }
                    else if (type == 'i')
                    {
                        PlayerPrefs.SetInt(pref.k, pref.i);
                    }
                    else if (type == 'f')
                    {
                        PlayerPrefs.SetFloat(pref.k, pref.f);
                    }
                    else
                    {
                        PlayerPrefs.SetString(pref.k, pref.s ?? "");
                    }
                }
            }
            // The look is rewritten only when it differs; this also tells the caller whether to
            // wear it.
            bool freePreset = look != null && look != free;
            if (freePreset)
            {
                SetLook(look);
            }
            PlayerPrefs.Save();
            return freePreset;
        }

        /// <summary>Put the slot's look on its key through the skin store; an empty look
        /// clears the key.</summary>
        static void SetLook(string json)
        {
            // An empty string in a save means the player had no preset, so the key is removed.
            if (string.IsNullOrEmpty(json))
            {
                // No preset: plain defaults.
                PlayerPrefs.DeleteKey("swing.characterSkin.v1");
                return;
            }
            SwingCharacterSkinData look = null;
            try
            {
                look = JsonUtility.FromJson<SwingCharacterSkinData>(json);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[SWING] save · a saved look couldn't be read: " + ex.Message);
            }
            // An unreadable look leaves the current key as it is.
            if (look != null)
            {
                SwingCharacterSkin.Save(look);
            }
        }

        /// <summary>Put him back where the save names: a spot on land — on the ground it
        /// was, or on whatever ground lies under an airborne one — else the story lair when
        /// the spot is inside it, else the apartment's spawn. Then face him and the camera
        /// the saved way.</summary>
        static void PutBack(Data d)
        {
            var m = Motor;
            if (m == null)
            {
                return; // a scene still standing up
            }
            bool placed = false;
            // A saved spot is used only when it lies on land, with the same 6.76 scale as
            // SamplePlace.
            if (d.hasPlace && SwingShoreline.IsLand(d.pos.x * U, d.pos.z * U))
            {
                if (d.grounded)
                {
                    placed = SwingFastTravel.ToSpot(m, d.pos, out _);
                }
                else if (Physics.Raycast(d.pos + Vector3.up * 0.5f, Vector3.down, out var hit, 1200f, -1,
                             QueryTriggerInteraction.Ignore)
                         && hit.collider.GetComponentInParent<SwingPlayerMotor>() == null)
                {
                    placed = SwingFastTravel.ToSpot(m, hit.point, out _);
                }
                else
                {
                    // When no ground is found, fast travel chooses its own footing at those scaled
                    // coordinates.
                    placed = SwingFastTravel.To(m, d.pos.x * U, d.pos.z * U, out _);
                }
            }
            if (!placed && d.hasPlace && SwingStoryLair.Holds(d.pos))
            {
                // The saved spot is inside the lair: he comes back through it.
                placed = SwingStoryLair.ComeHome(m);
            }
            // This is the last resort, and only once the apartment is ready; otherwise he stays
            // where he is.
            if (!placed && SwingApartment.Ready)
            {
                // No spot to stand on: the apartment's spawn.
                SwingFastTravel.ToSpot(m, SwingApartment.SpawnSource / U, out _);
            }
            // Without a saved spot he keeps facing his current way.
            float yaw = d.hasPlace ? d.yaw : m.FacingYaw;
            m.FaceYaw(yaw);
            var rig = FindFirstObjectByType<SwingCameraRig>();
            if (rig != null)
            {
                rig.SnapLook(yaw, 8f);
            }
            _placeOk = false; // re-sample off the new spot
        }

        /// <summary>Re-read everything built from the keys.</summary>
        static void Reread()
        {
            SwingGoals.Reload();
            SwingMorality.Reload();
            SwingTutorial.Stop();
            SwingWanted.Forget();
            SwingJobs.Forget();
            SwingSides.Forget();
            // Healing on every re-read means SaveBlocked's "Not while down" never carries over
            // into a loaded game.
            SwingPlayerDamage.Heal();
            // Unscaled, so a paused timescale doesn't freeze it.
            LoadedAt = Time.unscaledTime;
            try
            {
                // A listener's throw is logged, not raised, so the callers go on to restore the
                // world.
                Loaded?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }

        #endregion

        #region slots state + wiring

        static bool Owned(string key, out char type)
        {
            foreach (var p in Keys)
            {
                if (p.key == key)
                {
                    type = p.type;
                    return true;
                }
            }
            // A space marks an unowned key; callers check the returned bool before using it.
            type = ' ';
            return false;
        }

        /// <summary>Make a slot the running story game, remembered across runs.</summary>
        static void SetCurrent(int slot)
        {
            Current = slot;
            PlayerPrefs.SetInt(CurrentKey, slot);
            PlayerPrefs.Save();
        }

        /// <summary>Record who owns the live keys, remembered across runs.</summary>
        static void SetLive(int owner)
        {
            _live = owner;
            PlayerPrefs.SetInt(LiveKey, owner);
            // Saved at once, so a crash still finds the right owner at boot; a lend relies on this
            // to be recovered.
            PlayerPrefs.Save();
        }

        void FadeThrough(Action onBlack)
        {
            // Only one callback is held; a second call before the black is reached replaces the
            // first, and callers check Busy before calling.
            _onBlack = onBlack;
            _fade = 1;
        }

        static void Note(string s, Color c)
        {
            _note = s;
            _noteC = c;
            _noteT = 2.4f;
        }

        /// <summary>A story game in a slot is running and its keys are live.</summary>
        static bool Playing => InStory && !Lent && !SwingHomeScreen.Active && Current > 0 && _live == Current;

        /// <summary>Whether quitting now writes the running slot first.</summary>
        public static bool SavesOnQuit => Playing;

        void Update()
        {
            // Capped at 0.1s, so a hitch doesn't skip the fade or jump the clocks.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            _noteT = Mathf.Max(0f, _noteT - dt);
            StepFade(dt);
            StepLent(dt);
            // The autosave clock and play time stop on the pause menu and during fades.
            if (!Playing || SwingPauseMenu.Up || Busy)
            {
                return;
            }
            if (_timeFor == Current)
            {
                PlaySeconds += dt;
            }
            _sample -= dt;
            if (_sample <= 0f)
            {
                _sample = 1f;
                SamplePlace();
            }
            _auto += dt;
            // The autosave runs every 120s of play. When he is down or a director sequence is on,
            // _auto stays at or above 120, and the save happens on the first frame after it
            // clears.
            if (_auto >= AutoEvery && !SwingPlayerDamage.Dead && !SwingDirector.On)
            {
                _auto = 0f;
                if (Write(Current, Capture(Current, Peek(Current))))
                {
                    Note("SAVED", SwingUI.Dim);
                }
            }
        }

        void StepFade(float dt)
        {
            switch (_fade)
            {
                case 1:
                    // Reaching black takes 0.35s, the hold lasts at least 0.45s and more than 8
                    // frames, and rising takes 0.6s.
                    _fadeA = Mathf.MoveTowards(_fadeA, 1f, dt / 0.35f);
                    if (_fadeA >= 1f)
                    {
                        // The callback is cleared before it runs, so a throw or a second fade
                        // can't run it twice.
                        var run = _onBlack;
                        _onBlack = null;
                        try
                        {
                            run?.Invoke();
                        }
                        catch (Exception ex)
                        {
                            Debug.LogException(ex);
                        }
                        _fade = 2;
                        _fadeHeld = 0f;
                        _fadeFrames = 0;
                    }
                    break;
                case 2:
                    _fadeHeld += dt;
                    _fadeFrames++;
                    // The frame count lets late systems (such as the 6-frame world re-apply)
                    // finish while the screen is still covered.
                    if (_fadeHeld > 0.45f && _fadeFrames > 8)
                    {
                        _fade = 3;
                    }
                    break;
                case 3:
                    _fadeA = Mathf.MoveTowards(_fadeA, 0f, dt / 0.6f);
                    if (_fadeA <= 0f)
                    {
                        _fade = 0;
                    }
                    break;
            }
        }

        void OnGUI()
        {
            bool black = _fadeA > 0f;
            // Notes wait until the fade has ended.
            bool showNote = _noteT > 0f && _fade == 0;
            if (!black && !showNote)
            {
                return;
            }
            // The fade draws above everything else; the note sits lower.
            GUI.depth = black ? -2000 : -70;
            if (Event.current.type != EventType.Repaint)
            {
                return;
            }
            if (black)
            {
                SwingUI.Fill(new Rect(0f, 0f, Screen.width, Screen.height), new Color(0f, 0f, 0f, _fadeA));
                return;
            }
            float k = SwingUI.K;
            // The note fades out over its last 0.5s.
            float alpha = Mathf.Clamp01(_noteT / 0.5f);
            var line = new Rect(Screen.width - 460f * k - 32f * k, Screen.height - 76f * k, 460f * k, 32f * k);
            float w = SwingUI.Width(_note, 18f, true);
            var plate = new Rect(line.xMax - w - 80f * k, line.y - 6f * k, w + 120f * k, line.height + 12f * k);
            if (SwingHud.Furniture)
            {
                plate.width = Mathf.Min(plate.width, w + 80f * k);
                // When there is no room in the dock, the note isn't drawn this frame.
                if (!SwingHud.Dock(SwingHud.Region.BottomRight, "save.note", plate.size, 1000, out var docked))
                {
                    return;
                }
                plate = docked;
                line = new Rect(docked.xMax - 40f * k - line.width, docked.y + 6f * k, line.width, line.height);
            }
            SwingUI.Plate(plate, 0.5f * alpha);
            // The disk icon keys off the exact note texts set by Checkpoint, autosave, Save and
            // ToHome.
            if (_note == "CHECKPOINT SAVED" || _note == "SAVED" || _note.StartsWith("SAVED  ·"))
            {
                // A small disk icon beside a saved note.
                float x = line.xMax - w - 26f * k;
                float y = line.center.y - 8f * k;
                var body = new Color(0.85f, 0.94f, 0.96f, alpha);
                SwingUI.Fill(new Rect(x, y, 16f * k, 16f * k), body);
                var cut = new Color(0.12f, 0.15f, 0.17f, alpha);
                SwingUI.Fill(new Rect(x + 3f * k, y, 9f * k, 6f * k), cut);
                SwingUI.Fill(new Rect(x + 3f * k, y + 10f * k, 10f * k, 6f * k), cut);
            }
            SwingUI.Text(line, _note, 18f, new Color(_noteC.r, _noteC.g, _noteC.b, alpha), TextAnchor.MiddleRight, true);
        }

        void OnApplicationQuit()
        {
            // While a fade is running, a save-on-quit is skipped, because the keys may be halfway
            // through a swap.
            if (Playing && _fade == 0)
            {
                Write(Current, Capture(Current, Peek(Current)));
            }
        }

        public static void Quit()
        {
            Application.Quit();
        }

        #endregion

        #region keys

        /// <summary>EVERY key a save carries: 'i' ints, 'f' floats, else strings. The look
        /// preset is always carried.</summary>
        static readonly (string key, char type)[] Keys =
        {
            ("swing.characterSkin.v1", 's'),
            ("swing.rep.xp", 'i'), ("swing.rep.level", 'i'),
            ("swing.goals", 's'), ("swing.goals.recent", 's'),
            ("SWING.morality", 'f'), ("SWING.morality.taken", 'i'),
            ("SWING.morality.saved", 'i'), ("SWING.morality.bridge", 'i'),
            ("swing.story.ask.pending", 'i'), ("swing.story.ask.from", 'f'), ("swing.story.ask.mark", 'f'),
            ("swing.story.ask.side", 'i'), ("swing.story.ask.first", 'i'), ("swing.story.ask.heard", 'i'),
            ("swing.story.ask.at", 'f'), ("swing.story.ask.paid", 'i'), ("swing.story.ask.flipped", 'i'),
            ("swing.story.ask.owed", 'i'), ("swing.story.ask.owedfrom", 'f'),
            ("swing.story.ledger", 'i'), ("swing.story.paid.couch", 'f'), ("swing.story.paid.office", 'f'),
            ("swing.story.paid.teamup", 'f'), ("swing.story.paid.lair", 'f'),
            ("swing.tutorial.done", 'i'),
            ("swing.course.bestTime.home", 'f'), ("swing.range.lesson.bestScore", 'f'),
            ("swing.range.house.bestTime", 'f'), ("swing.overwatch.lesson.best", 'i'),
            ("swing.school.bestTime", 'f'), ("swing.rooftop.bestTime", 'f'),
            ("swing.webrun.bestTime", 'f'), ("swing.speedrun.bestTime", 'f'),
            ("swing.story.path", 'i'), ("swing.story.stage", 'i'), ("swing.story.powers", 's'),
            ("swing.story.did.earnedWheel", 'i'), ("swing.story.earnedCharacter.1", 'i'),
            ("swing.story.earnedCharacter.2", 'i'), ("swing.story.fights", 'i'), ("swing.story.step", 'i'),
            ("swing.story.cp", 's'), ("swing.story.damleg", 'i'), ("swing.story.did.arms", 'i'),
            ("swing.story.did.armsgone", 'i'), ("swing.story.damout", 'i'), ("swing.story.boss", 'i'),
            ("swing.story.couch", 'i'), ("swing.story.couch.nudged", 'i'), ("swing.story.office", 'i'),
            ("swing.story.warehouse.at", 'i'), ("swing.story.warehouse.fought", 'i'), ("swing.story.joined", 'i'),
            ("swing.story.trap.taken", 'i'), ("swing.story.range.thanks", 'i'), ("swing.story.range.lesson", 'i'),
            ("swing.story.range.house", 'i'), ("swing.story.range.coverdrill", 'i'), ("swing.story.range.grenade", 'i'),
            ("swing.chute.learned", 'i'), ("swing.story.course", 'i'), ("swing.story.jump", 'i'),
            ("swing.story.told.freerun", 'i'), ("swing.story.told.chute", 'i'), ("swing.story.told.flips", 'i'),
            ("swing.climb.tips", 'i'), ("swing.climb.climbs", 'i'),
            ("swing.sidejob.man", 'i'), ("swing.sidejob.news6", 'i'),
            ("swing.story.lair", 'i'), ("swing.story.colonel", 'i'),
            ("swing.job.told", 'i'), ("swing.job.bank", 'i'), ("swing.job.news6", 'i'), ("swing.job.sniper", 'i'),
            ("swing.job.prison", 'i'), ("swing.job.subway", 'i'), ("swing.job.gala", 'i'), ("swing.job.zoo", 'i'),
            ("swing.job.carrier", 'i'), ("swing.job.power", 'i'),
            ("swing.story.gunlight", 'i'), ("swing.story.dartgun", 'i'), ("swing.told.dartgun", 'i'),
            ("swing.job.bus", 'i'), ("swing.job.turn", 'i'), ("swing.story.ch4", 'i'),
            ("swing.job.apex.tower", 'i'), ("swing.story.apex.street", 'i'), ("swing.story.apex.sea", 'i'),
            ("swing.job.bank.opened", 'i'), ("swing.story.lair.answer", 'i'),
        };

        /// <summary>Chapter-only flags a lend puts aside and gives back as sandbox had them.</summary>
        static readonly string[] LentAlso =
        {
            "swing.story.did.crawl", "swing.story.did.letgo", "swing.story.did.shoot", "swing.story.did.target",
            "swing.story.did.grab", "swing.story.did.throw", "swing.story.did.swing", "swing.story.did.burn",
            "swing.story.did.bolt", "swing.story.did.blast", "swing.story.did.wheel",
        };

        #endregion

        /// <summary>One saved PlayerPrefs key: its name, type tag and value.</summary>
        [Serializable]
        public sealed class Pref
        {
            public string k;
            public string t;
            public string s;
            public int i;
            public float f;
        }

        /// <summary>One save file.</summary>
        [Serializable]
        public sealed class Data
        {
            public int version;
            public int slot;
            public double playSeconds;
            public float morality;
            public bool hasPlace;
            public Vector3 pos;
            public float yaw;
            public bool grounded;
            public string savedAt = "";
            public int level = 1;
            public float tod = -1f;
            public int weather = -1;
            public string power = "";
            public Pref[] prefs = new Pref[0];
            public Pref[] also = new Pref[0];
        }
    }
}
