/*
 * Plays sound effects by name through a fixed pool of one-shot AudioSources and a set of named
 * looping sources. All of them are children of one hidden persistent object, built on first use or
 * right after the first scene loads. Every helper funnels into Play or SetLoop. These fetch clips
 * through a name-keyed cache, drop sounds too far from the listener, and scale loudness by global
 * settings, a per-bus trim picked from the clip name, and a voice duck. Update eases the duck and
 * each loop toward its target, then advances the player's footstep count.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The game's sound effects: picks a clip by name, places it and plays it through a pool of
    /// AudioSources on a hidden object; named loops fade toward the level last asked; the
    /// player's own footsteps are counted and played here. Clips missing from Resources/Sfx are
    /// blank placeholders.
    /// </summary>
    public sealed class SwingSfx : MonoBehaviour
    {
        /// <summary>What a round or a blow lands on.</summary>
        public enum Surface
        {
            /// <summary>
            /// BulletImpact lowercases the member name into the clip name, so GlassSmall plays
            /// "bullet_glasssmall".
            /// </summary>
            Concrete, Asphalt, Brick, Tile, Drywall, Wood, Steel, SheetMetal, Car, Glass, GlassSmall,
            Ceramic, Plastic, Fabric, Upholstery, Cardboard, Dirt, Foliage, Water, Body, ScreenHit, ScreenBreak
        }

        /// <summary>
        /// The bus only selects which dB trim Gain applies. BusOf infers it from the clip name
        /// unless a caller passes one.
        /// </summary>
        enum Bus { City, Feet, Moves, Wind, Weapons, OutThere, Course, Engine }

        // --- settings ---
        public static bool Enabled { get; set; } = true;
        public static float Volume { get; set; } = 1f;
        public static float Effects { get; set; } = 1f;
        // Per-bus trims in dB.
        public static float TrimCity, TrimFeet, TrimMoves, TrimWind, TrimWeapons, TrimOutThere, TrimCourse, TrimEngine;

        /// <summary>While above zero, people's voices and hit sounds are not played.</summary>
        public static int QuietPeople;
        /// <summary>A reader of the floor under a footfall: the step clip, or null for the game's own.</summary>
        public static Func<Vector3, string> StepUnder;
        /// <summary>The player's footfall count; the integer part rises by one per step.</summary>
        public static float StepPhase { get; private set; }
        /// <summary>The gain the effects are held at under a spoken line (1 when nobody speaks).</summary>
        public static float VoiceDuck { get; private set; } = 1f;

        /// <summary>
        /// At most this many one-shots sound together. Play then takes over the voice started
        /// earliest.
        /// </summary>
        const int PoolSize = 24;
        /// <summary>
        /// A sound with near radius 8 is dropped beyond 96 m, and the source's maxDistance is set
        /// to the same figure.
        /// </summary>
        const float Reach = 12f;          // heard out to this many near radii
        const float StepLength = 1.5f;    // metres of ground per footfall
        /// <summary>
        /// The target VoiceDuck heads for while _duckUntil lies ahead.
        /// </summary>
        const float Ducked = 0.45f;

        static SwingSfx _it;
        static AudioListener _ear;
        static float _duckUntil;
        /// <summary>
        /// Entries whose clip has since been destroyed fail the null check in Clip and are loaded
        /// again.
        /// </summary>
        static readonly Dictionary<string, AudioClip> _clips = new Dictionary<string, AudioClip>();
        /// <summary>
        /// Per-name time, on the scaled clock, before which Animal refuses the same call again.
        /// </summary>
        static readonly Dictionary<string, float> _gapUntil = new Dictionary<string, float>();
        /// <summary>
        /// Per-object time of the last PersonHit. It is cleared wholesale once it holds more than
        /// 256 objects, so it cannot grow without bound.
        /// </summary>
        static readonly Dictionary<object, float> _hitAt = new Dictionary<object, float>();

        sealed class Loop
        {
            public AudioSource src;
            public AudioLowPassFilter cut;
            public Bus bus;
            /// <summary>
            /// level is the target volume, vol the current one, and fade the rate per second at
            /// which vol moves toward level.
            /// </summary>
            public float level, fade, vol;
        }

        readonly AudioSource[] _pool = new AudioSource[PoolSize];
        readonly AudioLowPassFilter[] _cuts = new AudioLowPassFilter[PoolSize];
        /// <summary>
        /// Unscaled time each pool voice last started, used to choose which voice to take over.
        /// </summary>
        readonly float[] _started = new float[PoolSize];
        readonly Dictionary<string, Loop> _loops = new Dictionary<string, Loop>();
        SwingPlayerMotor _motor;
        /// <summary>
        /// Starts far in the past so the first motor search in Steps runs at once.
        /// </summary>
        float _lookedAt = -10f;

        /// <summary>
        /// Builds the persistent host on first access, so any static call works without setup.
        /// </summary>
        static SwingSfx It
        {
            get
            {
                if (_it != null) return _it;
                var go = new GameObject("~SwingSfx") { hideFlags = HideFlags.HideInInspector };
                DontDestroyOnLoad(go);
                _it = go.AddComponent<SwingSfx>();
                return _it;
            }
        }

        /// <summary>
        /// Runs after the first scene loads, so footsteps and loops are serviced before any sound
        /// is asked for.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot() => _ = It;

        void Awake()
        {
            _it = this;
            // Each pool voice gets its own low-pass filter, so one sound's cutoff cannot leak into
            // the next.
            for (int i = 0; i < PoolSize; i++)
            {
                var go = new GameObject("sfx " + i);
                go.transform.SetParent(transform, false);
                _pool[i] = go.AddComponent<AudioSource>();
                _pool[i].playOnAwake = false;
                _cuts[i] = go.AddComponent<AudioLowPassFilter>();
            }
        }

        void OnDestroy()
        {
            if (_it == this) _it = null;
        }

        void Update()
        {
            float dt = Time.unscaledDeltaTime;
            // The duck moves 3 per second: from 1 down to 0.45 takes about 0.18 s, and it rises
            // back at the same rate once the hold ends.
            VoiceDuck = Mathf.MoveTowards(VoiceDuck, Time.unscaledTime < _duckUntil ? Ducked : 1f, dt * 3f);
            foreach (var kv in _loops)
            {
                Loop l = kv.Value;
                // The fade floor of 0.01 keeps a zero fade from freezing a loop. At fade 3,
                // silence to full takes a third of a second.
                l.vol = Mathf.MoveTowards(l.vol, l.level, Mathf.Max(0.01f, l.fade) * dt);
                // Volume is rewritten every frame, so changes to Enabled, trims and the duck reach
                // running loops at once.
                l.src.volume = Enabled ? l.vol * Gain(l.bus) : 0f;
                // A loop is stopped only when both current and target volume reach zero. It stays
                // in the dictionary and resumes when given a level again.
                if (l.vol <= 0f && l.level <= 0f) { if (l.src.isPlaying) l.src.Stop(); }
                else if (!l.src.isPlaying) l.src.Play();
            }
            // Scaled delta time, so a time scale of zero adds no steps.
            Steps(Time.deltaTime);
        }

        // The player's footfalls: ground covered on foot advances the phase; each whole step is heard.
        void Steps(float dt)
        {
            if (_motor == null)
            {
                // While no motor exists, the scene is searched at most every half second rather
                // than every frame.
                if (Time.unscaledTime - _lookedAt < 0.5f) return;
                _lookedAt = Time.unscaledTime;
                _motor = FindFirstObjectByType<SwingPlayerMotor>();
                if (_motor == null) return;
            }
            if (!_motor.Grounded) return;
            Vector3 v = _motor.Velocity; v.y = 0f;
            float speed = v.magnitude;
            // Slower than 0.3 m/s counts as standing, so no steps accrue.
            if (speed < 0.3f) return;
            int was = Mathf.FloorToInt(StepPhase);
            // Example: at 6 m/s and 1/60 s frames the phase gains 0.067 per frame, so a step
            // sounds every 0.25 s.
            StepPhase += speed * dt / StepLength;
            if (Mathf.FloorToInt(StepPhase) == was) return;
            Vector3 feet = _motor.transform.position;
            string clip = StepUnder?.Invoke(feet) ?? "footstep";
            // Loudness scales with speed: 4.5 m/s gives 0.7, and 9 m/s or more gives full. Pitch
            // varies up to 6% per step.
            Play(clip, feet, Mathf.Lerp(0.4f, 1f, speed / 9f), 4f, Bus.Feet, UnityEngine.Random.Range(0.94f, 1.06f));
        }

        // --- the core ---

        /// <summary>The clip of that name: Resources/Sfx/name, or a blank half-second placeholder.</summary>
        public static AudioClip Clip(string name)
        {
            // A null or empty name yields null, and Play has already rejected it before this
            // point.
            if (string.IsNullOrEmpty(name)) return null;
            if (_clips.TryGetValue(name, out var c) && c != null) return c;
            // The clip made when loading fails is cached under the name, so Resources is asked
            // only once per missing name.
            c = Resources.Load<AudioClip>("Sfx/" + name) ?? AudioClip.Create(name, 11025, 1, 22050, false);
            _clips[name] = c;
            return c;
        }

        /// <summary>The gain a sound of this name plays at now: its bus trim, the effects level and the duck.</summary>
        public static float LevelOf(string name) => Gain(BusOf(name));

        /// <summary>
        /// Trims are in dB, so −6 multiplies by about 0.5. With Volume 1, Effects 0.8 and no duck,
        /// that gives 0.4.
        /// </summary>
        static float Gain(Bus b) => Volume * Effects * VoiceDuck * Mathf.Pow(10f, Trim(b) / 20f);

        static float Trim(Bus b)
        {
            switch (b)
            {
                case Bus.Feet: return TrimFeet;
                case Bus.Moves: return TrimMoves;
                case Bus.Wind: return TrimWind;
                case Bus.Weapons: return TrimWeapons;
                case Bus.OutThere: return TrimOutThere;
                case Bus.Course: return TrimCourse;
                case Bus.Engine: return TrimEngine;
                default: return TrimCity;
            }
        }

        /// <summary>
        /// The first match wins, so the order matters: a name holding both "step" and "shot" goes
        /// to Feet. "gate" and "checkpoint" match only as whole names.
        /// </summary>
        static Bus BusOf(string name)
        {
            if (name == null) return Bus.City;
            if (name.Contains("step")) return Bus.Feet;
            if (name.Contains("wind")) return Bus.Wind;
            if (name.Contains("eng") || name.Contains("rotor")) return Bus.Engine;
            if (name.Contains("shot") || name.Contains("gun") || name.Contains("rifle") || name.Contains("bullet") || name.Contains("whiz")) return Bus.Weapons;
            if (name == "gate" || name == "checkpoint") return Bus.Course;
            if (name.Contains("web") || name.Contains("whoosh") || name.Contains("kick") || name.Contains("punch") || name.Contains("climb")) return Bus.Moves;
            return Bus.City;
        }

        static Vector3? EarAt
        {
            get
            {
                // A listener that has been lost or disabled is searched for again. Without one,
                // the main camera's position stands for the ear.
                if (_ear == null || !_ear.isActiveAndEnabled) _ear = FindFirstObjectByType<AudioListener>();
                if (_ear != null) return _ear.transform.position;
                var cam = Camera.main;
                return cam != null ? cam.transform.position : (Vector3?)null;
            }
        }

        static bool Heard(Vector3 at, float near)
        {
            Vector3? ear = EarAt;
            float far = Mathf.Max(1f, near) * Reach;
            // With no ear at all, every sound counts as heard, so nothing is culled.
            return !ear.HasValue || (ear.Value - at).sqrMagnitude <= far * far;
        }

        /// <summary>How many pool voices are playing the named sound now.</summary>
        static int Sounding(string name)
        {
            SwingSfx it = It;
            int n = 0;
            for (int i = 0; i < PoolSize; i++)
                if (it._pool[i].isPlaying && it._pool[i].clip != null && it._pool[i].clip.name == name) n++;
            return n;
        }

        /// <summary>Plays a one-shot; at null is a flat (unplaced) sound. Returns the source, or null if not heard.</summary>
        static AudioSource Play(string name, Vector3? at, float loud, float near, Bus bus, float pitch = 1f,
            float cutoff = 22000f, float spatial = 1f, float delay = 0f, float reverb = 1f)
        {
            if (!Enabled || string.IsNullOrEmpty(name) || loud <= 0f) return null;
            // Culling happens before a voice is taken, so unheard sounds never cut off audible
            // ones.
            if (at.HasValue && !Heard(at.Value, near)) return null;
            SwingSfx it = It;
            int pick = 0;
            // The first idle voice wins. If all are busy, pick ends on the one started earliest,
            // starting the comparison from voice 0.
            for (int i = 0; i < PoolSize; i++)
            {
                if (!it._pool[i].isPlaying) { pick = i; break; }
                if (it._started[i] < it._started[pick]) pick = i;
            }
            AudioSource s = it._pool[pick];
            it._started[pick] = Time.unscaledTime;
            // The taken voice is stopped before its clip and settings change under it.
            s.Stop();
            s.clip = Clip(name);
            // Flat sounds sit at the origin with spatial blend 0, so their position has no audible
            // effect.
            s.transform.position = at ?? Vector3.zero;
            s.spatialBlend = at.HasValue ? Mathf.Clamp01(spatial) : 0f;
            s.minDistance = Mathf.Max(0.1f, near);
            s.maxDistance = Mathf.Max(1f, near) * Reach;
            // Clamped to 1, so a positive trim cannot push a source past full volume.
            s.volume = Mathf.Clamp01(loud * Gain(bus));
            s.pitch = pitch;
            s.reverbZoneMix = reverb;
            it._cuts[pick].cutoffFrequency = cutoff;
            if (delay > 0f) s.PlayDelayed(delay); else s.Play();
            return s;
        }

        /// <summary>
        /// Example: j 0.08 gives a pitch factor anywhere from 0.92 to 1.08. Zero or negative gives
        /// exactly 1.
        /// </summary>
        static float Jitter(float j) => j > 0f ? 1f + UnityEngine.Random.Range(-j, j) : 1f;

        // --- placed sounds ---

        public static void Scene(string name, Vector3 at, float loud = 1f, float radius = 10f, float cutoff = 22000f)
            => Play(name, at, loud, radius, BusOf(name), 1f, cutoff);

        /// <summary>A sound in an enclosed room: the full room reverb.</summary>
        public static void SceneInRoom(string name, Vector3 at, float loud = 1f, float near = 10f)
            => Play(name, at, loud, near, BusOf(name), 1f, 22000f, 1f, 0f, 1.1f);

        /// <summary>One of a line's numbered takes (name_1, name_2 …), so a speaker keeps his voice.</summary>
        public static void SceneTake(string name, int take, Vector3 at, float loud, float near)
        {
            // Example: name "greet" with take 2 plays "greet_2".
            if (QuietPeople > 0) return;
            Play(name + "_" + take, at, loud, near, Bus.City);
        }

        public static void Sea(string name, Vector3 at, float loud, float near) => Play(name, at, loud, near, Bus.OutThere);

        public static void Subway(string name, Vector3 at, float near) => Play(name, at, 1f, near, Bus.City);

        /// <summary>An animal's call; gap (when above zero) keeps the same call from repeating sooner;
        /// voices (when above zero) caps how many of the same call sound at once.</summary>
        public static AudioSource Animal(string name, Vector3 at, float loud = 1f, float near = 15f, float pitch = 1f, float gap = -1f, int voices = -1)
        {
            float now = Time.time;
            // The gap is measured on scaled time, so a paused game also pauses the wait.
            if (gap > 0f && _gapUntil.TryGetValue(name, out float until) && now < until) return null;
            // The cap counts pool voices playing the same clip name, so stolen or finished voices
            // free a slot.
            if (voices > 0 && Sounding(name) >= voices) return null;
            AudioSource s = Play(name, at, loud, near, Bus.City, pitch);
            // The gap starts only when the call actually played, so a culled call does not block
            // the next.
            if (s != null && gap > 0f) _gapUntil[name] = now + gap;
            return s;
        }

        /// <summary>Whether a sound this near-radius at p would reach the ear.</summary>
        public static bool AnimalHeard(Vector3 p, float near) => Heard(p, near);

        /// <summary>A body's impact or voice with its own pitch spread, spatial blend and delay.</summary>
        public static AudioSource BodyImpact(string name, Vector3 at, float loud, float near, float pitch, float spatial, float jitter, float delay)
            => Play(name, at, loud, near, Bus.City, pitch * Jitter(jitter), 22000f, spatial, delay);

        /// <summary>A flat sound inside the cockpit.</summary>
        public static void Cockpit(string name, float loud, float jitter) => Play(name, null, loud, 1f, BusOf(name), Jitter(jitter));

        public static void Ui(string name) => Play(name, null, 1f, 1f, BusOf(name));

        public static void HitConfirm(bool top) => Ui(top ? "hit_confirm_top" : "hit_confirm");
        public static void KillSting() => Ui("kill_sting");
        public static void CarThump(float k) => Play("car_thump", null, Mathf.Clamp01(k), 1f, Bus.City, Jitter(0.05f));

        // --- weapons ---

        public static void Shot(SwingGunner.Weapon w, Vector3 at) => Play(WeaponClip(w), at, 1f, 14f, Bus.Weapons, Jitter(0.04f));
        public static void PeerShot(SwingGunner.Weapon w, Vector3 at) => Play(WeaponClip(w), at, 1f, 10f, Bus.Weapons, Jitter(0.04f));
        /// <summary>
        /// Example: Weapon.Sniper maps to "shot_sniper".
        /// </summary>
        static string WeaponClip(SwingGunner.Weapon w) => "shot_" + w.ToString().ToLowerInvariant();
        public static void EnemyShot(Vector3 at, bool rifle) => Play(rifle ? "enemy_rifle_shot" : "enemy_pistol_shot", at, 1f, 12f, Bus.Weapons, Jitter(0.05f));
        public static void EnemyImpact(Vector3 at, bool metal) => Play(metal ? "bullet_car" : "bullet_body", at, 0.8f, 6f, Bus.Weapons, Jitter(0.08f));
        public static void Whiz(Vector3 at) => Play("bullet_whiz", at, 0.8f, 3f, Bus.Weapons, Jitter(0.1f));

        public static void BulletImpact(Vector3 at, Surface surface, float loud = 1f)
            => Play("bullet_" + surface.ToString().ToLowerInvariant(), at, loud, 6f, Bus.Weapons, Jitter(0.08f));

        /// <summary>
        /// SwingSurfaces.Of picks the surface from the hit, and the hit point places the sound.
        /// </summary>
        public static void BulletImpact(RaycastHit hit, float loud = 1f) => BulletImpact(hit.point, SwingSurfaces.Of(hit), loud);

        // --- moves ---

        public static void Strike(bool kick, bool heavy, Vector3 at) => Play(kick ? "kick_hit" : "punch_hit", at, heavy ? 1f : 0.75f, heavy ? 12f : 8f, Bus.Moves, Jitter(0.06f));
        public static void Swing(bool kick, Vector3 at) => Play(kick ? "kick_whoosh" : "punch_whoosh", at, 0.8f, 6f, Bus.Moves, Jitter(0.08f));
        public static void WebShot(Vector3 at) => Play("web_shot", at, 0.8f, 6f, Bus.Moves, Jitter(0.06f));
        public static void WebCatch(Vector3 at) => Play("web_catch", at, 0.8f, 6f, Bus.Moves, Jitter(0.06f));
        /// <summary>
        /// k drives both level and pitch: k 0.5 gives pitch 1.0, range 0.9 to 1.1. The loop is flat
        /// and fades at 6 per second.
        /// </summary>
        public static void Climb(float k) => LoopAt("web_climb", Mathf.Clamp01(k), null, 4f, 0.9f + 0.2f * Mathf.Clamp01(k), 6f);
        public static void ClimbTopOut(Vector3 at) => Play("climb_top_out", at, 0.9f, 5f, Bus.Moves);
        public static void Energize(Vector3 at) => Play("energize", at, 1f, 8f, Bus.Moves);
        public static void Zap(Vector3 at, bool big) => Play("zap", at, big ? 1f : 0.6f, big ? 20f : 10f, Bus.City, Jitter(0.1f));
        public static void Hurt(Vector3 at) => Play("player_hurt", at, 1f, 6f, Bus.City, Jitter(0.05f));
        public static void Died(Vector3 at) => Play("player_died", at, 1f, 10f, Bus.City);

        // --- people ---

        /// <summary>A person struck; the same person is not heard twice within a tenth of a second.</summary>
        public static void PersonHit(object who, Vector3 at, bool lethal = false, bool blunt = false, bool voice = false, bool woman = false, bool head = false)
        {
            if (QuietPeople > 0) return;
            float now = Time.time;
            if (who != null)
            {
                // Ignores a second hit on the same person within 0.1 s of the last, on scaled
                // time.
                if (_hitAt.TryGetValue(who, out float last) && now - last < 0.1f) return;
                if (_hitAt.Count > 256) _hitAt.Clear();
                _hitAt[who] = now;
            }
            // Head wins over blunt, and blunt over body. A lethal hit plays at full loudness,
            // otherwise 0.8.
            Play(head ? "hit_head" : blunt ? "hit_blunt" : "hit_body", at, lethal ? 1f : 0.8f, 8f, Bus.City, Jitter(0.08f));
            if (voice) Play((woman ? "woman_" : "man_") + (lethal ? "death" : "hurt"), at, 0.9f, 8f, Bus.City, Jitter(0.05f));
        }

        /// <summary>
        /// Skipped entirely while QuietPeople is above zero.
        /// </summary>
        static void People(string name, Vector3 at, float near) { if (QuietPeople <= 0) Play(name, at, 1f, near, Bus.City, Jitter(0.06f)); }
        public static void Scream(Vector3 at, bool woman) => People(woman ? "woman_scream" : "man_scream", at, 14f);
        public static void Bumped(Vector3 at, bool woman) => People(woman ? "woman_bumped" : "man_bumped", at, 5f);
        public static void CivGasp(Vector3 at) => People("civ_gasp", at, 6f);
        public static void CivScream(Vector3 at) => People("civ_scream", at, 14f);
        public static void CivShout(Vector3 at) => People("civ_shout", at, 10f);
        public static void CopShout(Vector3 at) => People("cop_shout", at, 12f);
        public static void CrookShout(Vector3 at) => People("crook_shout", at, 12f);

        // --- the city's things ---

        public static void WindowShatter(Vector3 at) => Play("window_shatter", at, 1f, 12f, Bus.City, Jitter(0.06f));
        public static void WindowCollapse(Vector3 at) => Play("window_collapse", at, 1f, 14f, Bus.City);
        public static void GlassCrack(Vector3 at, float loud) => Play("glass_crack", at, loud, 8f, Bus.City, Jitter(0.08f));
        public static void GlassTinkle(Vector3 at) => Play("glass_tinkle", at, 0.6f, 4f, Bus.City, Jitter(0.1f));
        public static void WindowOpen(Vector3 at) => Play("window_open", at, 0.8f, 4f, Bus.City);
        public static void WindowClose(Vector3 at) => Play("window_close", at, 0.8f, 4f, Bus.City);
        public static void DoorOpen(Vector3 at) => Play("door_open", at, 0.8f, 5f, Bus.City);
        public static void DoorClose(Vector3 at) => Play("door_close", at, 0.8f, 5f, Bus.City);
        public static void LiftButton(Vector3 at) => Play("lift_button", at, 0.7f, 3f, Bus.City);
        public static void LampClick(Vector3 at) => Play("lamp_click", at, 0.8f, 4f, Bus.City);
        public static void LightSwitch(Vector3 at) => Play("light_switch", at, 0.8f, 4f, Bus.City);
        public static void PowerDown(Vector3 at) => Play("power_down", at, 1f, 20f, Bus.City);
        public static void PowerRestore(Vector3 at) => Play("power_restore", at, 1f, 20f, Bus.City);
        public static void Slam(Vector3 at) => Play("slam", at, 1f, 14f, Bus.City, Jitter(0.05f));
        public static void CarCrunch(Vector3 at, float k) => Play("car_crunch", at, Mathf.Clamp01(k), 12f, Bus.City, Jitter(0.06f));
        public static void CarStart(Vector3 at) => Play("car_start", at, 0.9f, 8f, Bus.Engine);
        public static void StrikeMetal(Vector3 at) => Play("impact_sheetmetal", at, 0.8f, 8f, Bus.City, Jitter(0.08f));
        public static void DebrisMetal(Vector3 at, float k) => Play("debris_metal", at, Mathf.Clamp01(k), 8f, Bus.City, Jitter(0.1f));
        public static void WheelBounce(Vector3 at, float k) => Play("wheel_bounce", at, Mathf.Clamp01(k), 6f, Bus.City, Jitter(0.1f));
        public static void PanelSmash(Vector3 at, float k) => Play("panel_smash", at, Mathf.Clamp01(k), 8f, Bus.City, Jitter(0.08f));
        public static void GullCall(Vector3 at) => Play("gull_call", at, 0.8f, 18f, Bus.OutThere, Jitter(0.12f));
        public static void GullsTakeOff(Vector3 at) => Play("gulls_take_off", at, 1f, 20f, Bus.OutThere, Jitter(0.05f));

        // --- voice duck and the ear ---

        /// <summary>Holds the effects down under a spoken line for this many seconds.</summary>
        public static void UnderVoice(float seconds) => _duckUntil = Mathf.Max(_duckUntil, Time.unscaledTime + seconds);

        /// <summary>The listener the heard-from tests now measure from.</summary>
        public static void EarChanged(AudioListener ear) => _ear = ear;

        // --- loops ---

        /// <summary>
        /// A named loop heading for level at fade per second (60 sets it at once); at null plays it
        /// flat, else placed there with near as its full-volume radius.
        /// </summary>
        public static void LoopAt(string name, float level, Vector3? at = null, float near = 14f, float pitch = 1f, float fade = 3f)
            => SetLoop(name, level, at, near, pitch, fade, 22000f, BusOf(name));

        public static void LoopAtFiltered(string name, float level, Vector3 at, float near, float pitch, float cutoff)
            => SetLoop(name, level, at, near, pitch, 3f, cutoff, BusOf(name));

        public static void SeaLoop(string name, float level, Vector3? at = null, float near = 14f, float pitch = 1f)
            => SetLoop(name, level, at, near, pitch, 3f, 22000f, Bus.OutThere);

        static void SetLoop(string name, float level, Vector3? at, float near, float pitch, float fade, float cutoff, Bus bus)
        {
            if (string.IsNullOrEmpty(name)) return;
            SwingSfx it = It;
            // A loop is created only on its first non-zero level, so fading out a loop that never
            // started creates nothing.
            if (!it._loops.TryGetValue(name, out Loop l))
            {
                if (level <= 0f) return;
                var go = new GameObject("loop " + name);
                go.transform.SetParent(it.transform, false);
                l = new Loop { src = go.AddComponent<AudioSource>(), cut = go.AddComponent<AudioLowPassFilter>(), bus = bus };
                l.src.playOnAwake = false;
                l.src.loop = true;
                l.src.clip = Clip(name);
                it._loops[name] = l;
            }
            // Negative levels are treated as zero, which starts a fade-out.
            l.level = Mathf.Max(0f, level);
            l.fade = fade;
            l.src.pitch = pitch;
            l.cut.cutoffFrequency = cutoff;
            l.src.spatialBlend = at.HasValue ? 1f : 0f;
            // A flat loop keeps its last position, which has no effect because spatial blend is 0.
            if (at.HasValue) l.src.transform.position = at.Value;
            l.src.minDistance = Mathf.Max(0.1f, near);
            l.src.maxDistance = Mathf.Max(1f, near) * Reach;
        }

        /// <summary>A loop riding on a transform (engine, siren, rotor); the caller owns and destroys it.</summary>
        public static AudioSource AttachLoop(string name, Transform to, float near)
        {
            // This source is not in the loop dictionary, so Update never fades it or refreshes its
            // volume.
            var go = new GameObject("loop " + name);
            go.transform.SetParent(to, false);
            var s = go.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.loop = true;
            s.clip = Clip(name);
            s.spatialBlend = 1f;
            s.minDistance = Mathf.Max(0.1f, near);
            s.maxDistance = Mathf.Max(1f, near) * Reach;
            // Volume is set once here from the bus gain. Later changes to settings or the duck do
            // not reach it.
            s.volume = Enabled ? Mathf.Clamp01(LevelOf(name)) : 0f;
            s.Play();
            return s;
        }
    }
}
