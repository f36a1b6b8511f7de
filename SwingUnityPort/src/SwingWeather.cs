/*
 * Runs the city's weather as one component that creates itself after the first scene load. Update
 * picks a state: a room binding comes first, then `Mode`, then a weighted timer. It then eases the
 * cloud, rain, storm and fog values toward that state's row in `Targets`, and `Wet` trails `Rain`.
 * Each frame these values drive the ocean, a global storm shader value and, through StepRain,
 * StepStorm and StepWet, the camera-pinned rain and splashes, cabin muffling, lightning with
 * delayed thunder, and the wet streets. The streets use either a reflection probe or a road-shader
 * sheen, plus darkened pavement and puddles. Static members share this state, so other code can
 * read the weather, set or hold it, and trigger wet footsteps, landings and car swishes, which
 * play through a six-voice pool.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    /// <summary>
    /// The city's weather. Five states — clear, cloudy, rain, storm, fog — held as variables that
    /// ease toward each state's targets, so the sky and fog move instead of switching. It also
    /// drives the rain and its splashes, thunder, the wet streets (probe or sheen, pavement and
    /// puddles) and the sounds of water underfoot and under tyres.
    /// </summary>
    public sealed class SwingWeather : MonoBehaviour
    {
        /// <summary>
        /// The live coverage values. Update moves each one toward the current state's row in
        /// `Targets` by at most 1/40 per second, while Set and PutBack write them directly.
        /// </summary>
        public static float Cloud;
        public static float Rain;
        public static float Storm;
        public static float Fog;
        /// <summary>
        /// How wet the streets are. It chases `Rain`, rising at 1/25 per second and drying at 1/150
        /// per second, so going from fully wet to dry takes 150 s of dry weather.
        /// </summary>
        public static float Wet;
        /// <summary>
        /// When true, StepWet switches the reflection probe off and puts the road on the wet road
        /// shader; when false, it runs the probe and the road keeps its own shader.
        /// </summary>
        public static bool WetSheen;
        /// <summary>
        /// `Wet` as felt at the camera. It eases toward `Wet` at 1.5 per second outdoors, and
        /// toward 0 when indoors or when `Wet` is 0.04 or less. Step and Land read it.
        /// </summary>
        public static float WetOutside;
        /// <summary>0 lets the timer choose; any other value is the state plus one.</summary>
        public static int Mode;

        /// <summary>
        /// The timer may not pick a new state before this time; Hold and TurnTo set it. It is
        /// static so the static setters and Update share it.
        /// </summary>
        static float _holdUntil;
        /// <summary>
        /// Index 0..4 into the rows of `Targets` and `Weights`, in the order clear, cloudy, rain,
        /// storm, fog.
        /// </summary>
        static int _state;
        /// <summary>
        /// Earliest time for the next timed change. Start sets it 150–260 s ahead, and each timed
        /// change sets it another 160–380 s ahead.
        /// </summary>
        float _nextChange;
        /// <summary>
        /// Next time the time-of-day component is reapplied, twice a second.
        /// </summary>
        float _refreshAt;
        ParticleSystem _rain, _rainFar;
        Material _rainMat, _rainFarMat;
        /// <summary>
        /// The rain, storm and thunder sources sit on this GameObject, together with `_rainLp`, so
        /// the filter muffles them. The roof and hiss sources sit on child objects.
        /// </summary>
        AudioSource _rainSrc, _stormSrc, _thunderSrc, _roofSrc;
        AudioLowPassFilter _rainLp;
        /// <summary>
        /// Cabin blend: 0 on foot, 1 at the wheel, eased at 3 per second.
        /// </summary>
        float _cabinK;
        /// <summary>
        /// Set in Start. Until then, the static Splash, Step, Land and Swish calls return without
        /// doing anything.
        /// </summary>
        static SwingWeather _me;
        AudioSource _hissSrc;
        /// <summary>
        /// Six 3D voices for the wet one-shots, used in turn; `_wetNext` is the one the next call
        /// takes.
        /// </summary>
        AudioSource[] _wetPool;
        int _wetNext;
        AudioClip _plip, _slap, _swish;
        ParticleSystem _spray;
        /// <summary>
        /// The fractional part of spray particles still owed. It is one field shared by every car
        /// misted in a frame.
        /// </summary>
        float _sprayDebt;
        AudioClip[] _thunders;
        SwingTimeOfDay _tod;
        ReflectionProbe _probe;
        /// <summary>
        /// Time the current or last probe render started. `_probeFrom` is where it was taken, and
        /// `_probeStale` forces a render at the next chance.
        /// </summary>
        float _probeAt;
        Vector3 _probeFrom;
        bool _probeStale;

        const float ProbeMove = 30f;   // re-render the probe only after this far
        const float ProbeEvery = 4f; // or after this long, whichever comes first
        /// <summary>
        /// A render triggered by movement waits at least this many seconds after the previous one.
        /// The timed and stale triggers do not use it.
        /// </summary>
        const float ProbeSoonest = 1.5f;

        Material _pavement;
        /// <summary>
        /// Set by the first call with real wetness, so the sidewalk lookup and swap happen at most
        /// once. `_pavementDry` and `_pavementGloss` are the base values that wetness scales.
        /// </summary>
        bool _pavementSwapped;
        Color _pavementDry;
        float _pavementGloss;
        /// <summary>
        /// The pool of puddle quads, their shared material, and the next time they may be
        /// repositioned.
        /// </summary>
        Transform[] _puddles;
        Material _puddleMat;
        float _puddleAt;
        /// <summary>
        /// Static, so the lookup for the wet road shader happens once per run. `_wetRoad` stays
        /// null when the shader is missing or unsupported.
        /// </summary>
        static Shader _wetRoad;
        static bool _wetRoadTried;
        SwingCityGenerator _city;
        /// <summary>
        /// Unscaled time before which a missing city generator is not searched for again.
        /// </summary>
        float _cityLook;
        /// <summary>
        /// The road material last seen, with the shader and keywords it had then, so that ending
        /// the sheen can restore them.
        /// </summary>
        Material _road;
        Shader _roadShader;
        string[] _roadKeywords;
        const int PuddleCount = 28;
        /// <summary>
        /// Built once and then reused.
        /// </summary>
        static Texture2D _puddleTex;
        /// <summary>
        /// Cached result of Roofed and the camera position it was taken at.
        /// </summary>
        bool _roofed;
        Vector3 _roofFrom;

        public static float DayMinutes = 24f;

        public static string Now
        {
            // `Names` holds AUTO at index 0, so states 0..4 map to entries 1..5; for example,
            // state 3 gives "STORM".
            get { return Names[Mathf.Clamp(_state + 1, 1, 5)]; }
        }

        public static int State
        {
            get { return _state; }
        }

        /// <summary>
        /// A room binding: this state, no rolling-down when the room is the first to ask.
        /// The binding then overrules the timer and <c>Mode</c> until it is cleared.
        /// </summary>
        public static void FromRoom(int state)
        {
            // Clamped first, so the value can index `Targets`.
            state = Mathf.Clamp(state, 0, 4);
            // Only the first binding snaps the values. A later binding made while one is active
            // just retargets, and Update then eases toward it.
            if (RoomState < 0)
                Set(state);
            // Update reads `RoomState` ahead of `Mode` and the timer every frame, so the binding
            // holds until `RoomState` is set back to -1.
            RoomState = state;
        }

        public static void Set(int state)
        {
            // Every value jumps straight to the state's row with no easing. Update then holds them
            // there for as long as the state stays.
            _state = Mathf.Clamp(state, 0, 4);
            Cloud = Targets[_state, 0]; Rain = Targets[_state, 1];
            Storm = Targets[_state, 2]; Fog = Targets[_state, 3];
            // A set is at once, so the streets are as wet as the rain straight away.
            Wet = Rain;
        }

        /// <summary>The coverage variables as one value, for a snapshot that crosses a scene.</summary>
        public static Vector4 Now4
        {
            get { return new Vector4(Cloud, Rain, Storm, Fog); }
        }

        /// <summary>
        /// Put a captured forecast back as the CURRENT one, coverage and all — not as a target to
        /// roll towards.
        /// </summary>
        public static void PutBack(int state, Vector4 now, float wet)
        {
            // Restores exactly what `Now4` and `Wet` captured. Update then eases from there toward
            // this state's row, so a change caught halfway carries on from the same point.
            _state = Mathf.Clamp(state, 0, 4);
            Cloud = now.x; Rain = now.y; Storm = now.z; Fog = now.w; Wet = wet;
        }

        /// <summary>Set a state and HOLD it against the timer for a number of seconds.</summary>
        public static void Hold(int state, float seconds)
        {
            // Set plus a delay. The timer picks only after both `_holdUntil` and `_nextChange`
            // have passed, and a room binding or `Mode` still overrides the state.
            Set(state);
            _holdUntil = Time.time + seconds;
        }

        /// <summary>
        /// Turn to a state <b>now</b>: the variables ease there rather than cutting, and the timer
        /// leaves it alone for the given seconds before it may choose again.
        /// </summary>
        public static void TurnTo(int state, float seconds)
        {
            // Only the target index changes, so Update eases the values there over up to 40 s,
            // unlike Set, which snaps them.
            _state = Mathf.Clamp(state, 0, 4);
            _holdUntil = Time.time + seconds;
            Debug.Log($"[SWING] weather · turning {Now} (held {seconds:0} s)");
        }

        /// <summary>
        /// Runs after the first scene load and adds the component only if none exists, so a scene
        /// may carry its own.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (Object.FindFirstObjectByType<SwingWeather>() != null) return;
            new GameObject("~SwingWeather").AddComponent<SwingWeather>();
        }

        void Start()
        {
            // Begins clear, with the first timed change 150–260 s away.
            _state = 0;
            _nextChange = Time.time + Random.Range(150f, 260f);
            // Near rain: up to 6000 stretched streaks. RainLook gives them the rain material when
            // that shader exists.
            _rain = Particles("Rain", 6000, true);
            _rainMat = RainLook(_rain, 0f, 40f, 0.22f, 0.55f);
            // FarRain returns null when the rain shader is missing, and StepRain then skips the
            // far layer.
            _rainFar = FarRain();
            _rainSrc = Loop("Music/rain_loop");
            _stormSrc = Loop("Music/storm_loop");
            // A clip that fails to load is null, and StepStorm skips it when it is picked.
            _thunders = new[]
            {
                Resources.Load<AudioClip>("Music/thunder_1"),
                Resources.Load<AudioClip>("Music/thunder_2"),
                Resources.Load<AudioClip>("Music/thunder_3")
            };
            _thunderSrc = gameObject.AddComponent<AudioSource>();
            _thunderSrc.priority = 32;
            _thunderSrc.spatialBlend = 0f;
            _thunderSrc.playOnAwake = false;
            // At 22000 Hz the filter is effectively open; StepRain lowers the cutoff toward 1600
            // Hz at the wheel.
            _rainLp = gameObject.AddComponent<AudioLowPassFilter>();
            _rainLp.cutoffFrequency = 22000f;
            _rainLp.lowpassResonanceQ = 1f;
            // The roof drum lives on a child object, outside the low-pass filter on this one. It
            // is exempt from the cabin muffle because it is the sound heard inside the car.
            GameObject roof = new GameObject("RainOnTheRoof");
            roof.transform.SetParent(transform, false);
            _roofSrc = roof.AddComponent<AudioSource>();
            _roofSrc.priority = 32;
            _roofSrc.clip = RoofClip();
            _roofSrc.loop = true;
            _roofSrc.spatialBlend = 0f;
            _roofSrc.volume = 0f;
            _roofSrc.playOnAwake = false;
            // From here on, the static wet calls find this instance.
            _me = this;
            WetSounds();
            SwingCabinMuffle.Exempt(_roofSrc);
        }

        /// <summary>A silent, looping, non-spatial source for a clip from Resources.</summary>
        AudioSource Loop(string path)
        {
            // A missing resource leaves `clip` null, and Fade then ignores the source.
            AudioClip clip = Resources.Load<AudioClip>(path);
            AudioSource src = gameObject.AddComponent<AudioSource>();
            src.priority = 32;
            src.clip = clip;
            src.loop = true;
            src.spatialBlend = 0f;
            // The source starts silent and stopped; Fade plays it once its volume rises above
            // 0.001.
            src.volume = 0f;
            src.playOnAwake = false;
            return src;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            // Precedence: a room binding, then a hand-chosen `Mode` (state plus one), then the
            // timer.
            if (RoomState >= 0)
                _state = RoomState;
            else if (Mode > 0)
                _state = Mode - 1;
            else if (Time.time > _nextChange && Time.time > _holdUntil)
            {
                // A weighted pick, never the state we are already in.
                float roll = Random.value;
                // Walks the cumulative weights until the roll fits. For example, a roll of 0.70
                // passes clear (0.42) and cloudy (0.64) and lands on rain (0.82).
                float sum = 0f;
                int pick = 0;
                for (int i = 0; i < Weights.Length; i++)
                {
                    sum += Weights[i];
                    if (roll <= sum) { pick = i; break; }
                }
                // A repeat is pushed to the next state. From clear, a roll that picks clear
                // becomes cloudy, so cloudy's chance rises to 0.64; from fog, a roll that picks
                // fog becomes clear (0.42 + 0.09 = 0.51).
                if (pick == _state) pick = (pick + 1) % 5;
                _state = pick;
                _nextChange = Time.time + Random.Range(160f, 380f);
                Debug.Log("[SWING] weather · turning " + Now);
            }

            // A full 0-to-1 swing takes 40 s. For example, rain coverage from 0 to 0.7 takes 28 s.
            float ease = dt / 40f;
            Cloud = Mathf.MoveTowards(Cloud, Targets[_state, 0], ease);
            Rain = Mathf.MoveTowards(Rain, Targets[_state, 1], ease);
            Storm = Mathf.MoveTowards(Storm, Targets[_state, 2], ease);
            Fog = Mathf.MoveTowards(Fog, Targets[_state, 3], ease);
            // The streets get wet faster than they dry.
            Wet = Rain > Wet ? Mathf.MoveTowards(Wet, Rain, dt / 25f) : Mathf.MoveTowards(Wet, Rain, dt / 150f);

            // Sea state from the coverage values. Clear gives a height of 0.75 + 0.35 × 0.08 ≈
            // 0.78, and a full storm gives 0.75 + 0.35 + 0.6 + 4.2 = 5.9, with chop 0.85 and foam
            // 1.0.
            SwingOcean.WeatherHeight = 0.75f + 0.35f * Cloud + 0.6f * Rain + 4.2f * Storm;
            SwingOcean.WeatherChop = 0.25f * Rain + 0.6f * Storm;
            SwingOcean.WeatherFoam = 0.2f * Rain + 0.8f * Storm;
            Shader.SetGlobalFloat("_SwingStorm", Storm);

            // Every half second, finds the time-of-day component if it is not known yet and calls
            // Reapply on it, so it picks up the eased values.
            if (Time.time > _refreshAt)
            {
                _refreshAt = Time.time + 0.5f;
                if (_tod == null) _tod = Object.FindAnyObjectByType<SwingTimeOfDay>();
                if (_tod != null) _tod.Reapply();
            }

            // These run after the easing above, so all three see this frame's `Rain`, `Storm` and
            // `Wet`.
            StepRain(dt);
            StepStorm();
            StepWet(dt);
        }

        /// <summary>
        /// The wet streets: either a reflection probe that follows the camera, or — in SHEEN — the
        /// road's own wet shader with no probe at all. Pavement and puddles follow in both.
        /// </summary>
        void StepWet(float dt)
        {
            // Without a main camera nothing here runs, including the `_SwingWet` global and
            // `WetOutside`.
            Camera cam = Camera.main;
            if (cam == null) return;
            Vector3 cp = cam.transform.position;

            // `step` means wet enough to bother (above 0.04) and outdoors; it gates `WetOutside`,
            // the probe intensity and the puddles.
            bool step = Wet > 0.04f && !Indoors(cp);
            WetOutside = Mathf.MoveTowards(WetOutside, step ? Wet : 0f, dt * 1.5f);
            // The global shader value, the lot fill, the park and the pavement are pushed only
            // when `Wet` has moved more than 0.02 since the last push. `_wetApplied` starts at -1,
            // so the first frame always pushes.
            if (Mathf.Abs(Wet - _wetApplied) > 0.02f)
            {
                _wetApplied = Wet;
                Shader.SetGlobalFloat("_SwingWet", Wet);
                SwingLotFill.SetWet(Wet);
                SwingCentralPark.SetWet(Wet);
                Pavement(Wet);
            }
            // x is 1 in sheen mode and 0 otherwise; y is 0.6 while SwingWetStreets draws and 1
            // otherwise.
            Shader.SetGlobalVector(SheenId,
                new Vector4(WetSheen ? 1f : 0f, SwingWetStreets.Drawing ? 0.6f : 1f, 0f, 0f));
            // Called every frame, but it returns early once the road already has the shader it
            // should have.
            RoadSheen(WetSheen);
            // In sheen mode the probe is switched off and its capture id cleared, so a later
            // return to probe mode starts fresh.
            if (WetSheen)
            {
                // Sheen draws no reflections and has no probe to hold the lamps down for.
                if (_probe != null && _probe.enabled) { _probe.enabled = false; _probe.intensity = 0f; _probeRender = -1; }
                // Restores any pixel light count a probe render left held.
                LightsBack();
                StepPuddles(cam.transform.position, step);
                return;
            }

            // Created on the first frame probe mode is needed, with intensity 0, so it fades in
            // from nothing.
            if (_probe == null)
            {
                GameObject go = new GameObject("WetReflections");
                go.transform.SetParent(transform, false);
                _probe = go.AddComponent<ReflectionProbe>();
                // Realtime, rendered from script when it is stale, old or has moved far enough.
                _probe.mode = ReflectionProbeMode.Realtime;
                _probe.refreshMode = ReflectionProbeRefreshMode.ViaScripting;
                // With individual-faces time slicing, a capture spreads its six faces over several
                // frames, which is why a render can still be in progress on later frames.
                _probe.timeSlicingMode = ReflectionProbeTimeSlicingMode.IndividualFaces;
                _probe.resolution = 64;
                _probe.size = new Vector3(380f, 280f, 380f);
                _probe.blendDistance = 110f;
                _probe.boxProjection = false;
                _probe.importance = 5;
                _probe.farClipPlane = 200f;
                _probe.hdr = true;
                _probe.shadowDistance = 0f;
                _probe.cullingMask = 1 << 0 | 1 << 4; // Default · Water
                _probe.intensity = 0f;
                // Unsubscribing first means the handlers are never registered twice.
                Camera.onPreCull -= ProbeLightsOff;
                Camera.onPreCull += ProbeLightsOff;
                Camera.onPostRender -= ProbeLightsBack;
                Camera.onPostRender += ProbeLightsBack;
            }

            // Restores any light count still held before the probe is updated.
            LightsBack();

            // Off when it costs nothing worth having: dry, or indoors.
            float refl = step ? Mathf.Lerp(0.2f, 0.9f, Wet) *
                (SwingWetStreets.Drawing ? 0.6f : 1f) : 0f;
            // Target intensity is Lerp(0.2, 0.9, Wet), times 0.6 while the wet streets draw, or 0
            // when `step` is false. At `Wet` 0.5 it is 0.55, or 0.33 with the drawing. Intensity
            // moves at 0.5 per second.
            _probe.intensity = Mathf.MoveTowards(_probe.intensity, refl, dt * 0.5f);
            bool wasOn = _probe.enabled;
            // The probe is disabled once its intensity falls to 0.01 or below, so a dry or indoor
            // scene stops rendering it.
            _probe.enabled = _probe.intensity > 0.01f;
            if (!_probe.enabled)
            {
                // -1 marks "no capture in flight" for the `capturing` test below.
                _probeRender = -1;
            }
            else
            {
                Vector3 p = cam.transform.position;
                // Kept 1.2 above the street surface under the camera. The position is multiplied
                // by 6.76 for the height lookup, and the returned height is divided by 6.76.
                _probe.transform.position =
                    new Vector3(p.x, SwingCityBoxes.StreetSurfaceHeightAt(p.x * 6.76f, p.z * 6.76f) / 6.76f + 1.2f, p.z);

                // Two guards: never restart a capture that is still streaming, and do not capture
                // while the sky is flashing — either would put two different frames into one cube.
                bool capturing = _probeRender >= 0 && Time.time < _probeAt + 2f &&
                    !_probe.IsFinishedRendering(_probeRender);
                // Any sky flash above 0.02 blocks a new capture.
                bool sky = SwingTimeOfDay.SkyFlash > 0.02f;
                // A probe that has just switched on, or a capture that overlapped a flash, is
                // marked stale, so it renders again as soon as the guards allow.
                if ((!wasOn || (capturing && sky)))
                    _probeStale = true;

                // It follows the player over the grid.
                Vector2 moved = new Vector2(p.x - _probeFrom.x, p.z - _probeFrom.z);
                // Renders when stale, or 4 s after the last render, or after moving more than 30
                // horizontally (squared 900) and at least 1.5 s since the last render. In every
                // case the earlier capture must be finished or older than 2 s, and the sky must
                // not be flashing.
                if ((_probeStale || Time.time > _probeAt + ProbeEvery || (moved.sqrMagnitude > 30f * 30f && Time.time > _probeAt + ProbeSoonest))
                    && !capturing && !sky)
                {
                    _probeFrom = p;
                    _probeAt = Time.time;
                    _probeStale = false;
                    // The returned id lets later frames ask whether this capture has finished.
                    _probeRender = _probe.RenderProbe();
                }
            }

            StepPuddles(cam.transform.position, step);
        }

        /// <summary>
        /// For reflection cameras only, saves the pixel light count and sets it to 0 for that
        /// render. `_lightsHeld` at 0 or above means a count is already saved, so a second pre-cull
        /// cannot overwrite the real value with 0.
        /// </summary>
        static void ProbeLightsOff(Camera c)
        {
            if (c == null || c.cameraType != CameraType.Reflection || _lightsHeld >= 0) return;
            _lightsHeld = QualitySettings.pixelLightCount;
            QualitySettings.pixelLightCount = 0;
        }

        static void ProbeLightsBack(Camera c)
        {
            // Only a reflection camera's post-render restores the count, matching the cameras that
            // lowered it.
            if (c != null && c.cameraType == CameraType.Reflection) LightsBack();
        }

        static void LightsBack()
        {
            // -1 means nothing is held, so calling this repeatedly is harmless.
            if (_lightsHeld < 0) return;
            QualitySettings.pixelLightCount = _lightsHeld;
            _lightsHeld = -1;
        }

        /// <summary>
        /// Leaves camera callbacks, the pixel light count and the road shader as they were before
        /// this component touched them.
        /// </summary>
        void OnDestroy()
        {
            Camera.onPreCull -= ProbeLightsOff;
            Camera.onPostRender -= ProbeLightsBack;
            LightsBack();
            RoadSheen(false);
        }

        /// <summary>
        /// Same sheen, for the road itself: in SHEEN the road material is switched to
        /// Swing/WetRoad, and back to its own shader and keywords when the sheen ends.
        /// </summary>
        void RoadSheen(bool on)
        {
            if (_city == null)
            {
                // With the sheen off and no city found there is nothing to restore. With it on,
                // the search is retried at most once per second of unscaled time.
                if (!on || Time.unscaledTime < _cityLook) return;
                _cityLook = Time.unscaledTime + 1f;
                _city = Object.FindAnyObjectByType<SwingCityGenerator>();
                if (_city == null) return;
            }
            Material m = _city.RoadSurfaceMaterial;
            if (m == null) return;
            // A different road material is captured as it is now, before any shader swap, so its
            // own shader and keywords are the ones restored later.
            if (m != _road)
            {
                _road = m;
                _roadShader = m.shader;
                _roadKeywords = m.shaderKeywords;
            }
            // Looked up lazily and at most once.
            if (!_wetRoadTried)
            {
                // The flag is static, so a missing or unsupported shader is looked up and warned
                // about once per run, not every frame.
                _wetRoadTried = true;
                Shader found = Shader.Find("Swing/WetRoad");
                _wetRoad = found != null && found.isSupported ? found : null;
                if (_wetRoad == null)
                    Debug.LogWarning("[SWING] weather · Swing/WetRoad " + (found == null ? "is missing" : "will not run here") + ": in SHEEN the road has no sheen of its own.");
            }
            // Without the wet road shader the road is never switched, in either direction.
            if (_wetRoad == null || _roadShader == null) return;
            Shader wanted = on ? _wetRoad : _roadShader;
            // Nothing to do when the road already has the wanted shader; this keeps the
            // every-frame call cheap.
            if (m.shader == wanted) return;
            m.shader = wanted;
            // Put the road's own keywords back when the sheen is taken off.
            if (!on) m.shaderKeywords = _roadKeywords;
            Debug.Log("[SWING] weather · wet streets: " + (on ? "SHEEN, no probe, the road by Swing/WetRoad" : "REFLECTION, the probe, the road by " + wanted.name));
        }

        /// <summary>
        /// The sidewalks get a material of their own, darker and glossier while there is water on it.
        /// </summary>
        void Pavement(float wet)
        {
            // Resolved once, at the first wet call.
            if (!_pavementSwapped)
            {
                // A dry first call returns without setting the flag, so the swap waits for the
                // first wetness of 0.01 or more.
                if (wet < 0.01f) return;
                // Marked before the lookup, so a missing generator or sidewalk material is not
                // searched for again, and the pavement then stays as it is.
                _pavementSwapped = true;
                SwingCityGenerator gen = Object.FindAnyObjectByType<SwingCityGenerator>();
                Material shared = gen != null ? gen.sidewalkMaterial : null;
                if (shared == null) return;
                // A copy, so darkening it never alters the shared sidewalk asset itself.
                _pavement = new Material(shared) { name = shared.name + " (wet-able)" };
                _pavementDry = _pavement.color;
                // Falls back to 0.2 gloss when the shader has no `_Glossiness`.
                _pavementGloss = _pavement.HasProperty("_Glossiness") ? _pavement.GetFloat("_Glossiness") : 0.2f;
                // Swap the shared asset out of every renderer that carries it, in place, so the
                // chunks keep their submeshes.
                foreach (Renderer r in Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
                {
                    // `Renderer.sharedMaterials` returns an array, so the edited array must be
                    // assigned back for the swap to take effect. Only renderers that exist at this
                    // moment are changed.
                    Material[] mats = r.sharedMaterials;
                    bool changed = false;
                    for (int i = 0; i < mats.Length; i++) if (mats[i] == shared) { mats[i] = _pavement; changed = true; }
                    if (changed) r.sharedMaterials = mats;
                }
            }
            if (_pavement == null) return;
            // Darkens linearly with wetness, reaching 62% of the dry colour at `Wet` 1. Gloss
            // rises toward 0.72 the same way; for example, at `Wet` 0.5 the colour is at 81%.
            _pavement.color = _pavementDry * Mathf.Lerp(1f, 0.62f, wet);
            if (_pavement.HasProperty("_Glossiness"))
                _pavement.SetFloat("_Glossiness", Mathf.Lerp(_pavementGloss, 0.72f, wet));
            if (_pavement.HasProperty("_Wet"))
                _pavement.SetFloat("_Wet", wet);
        }

        /// <summary>
        /// The streets get water of their own: flat discs on the tarmac around the camera, placed
        /// only off the kerb, on land and where a walker could stand.
        /// </summary>
        void StepPuddles(Vector3 cam, bool wetNow)
        {
            if (_puddles == null)
            {
                // Standard shader set up for alpha blending: SrcAlpha over OneMinusSrcAlpha, no
                // depth write, transparent queue 3000, and near-mirror gloss.
                _puddleMat = new Material(Shader.Find("Standard")) { name = "Puddle", mainTexture = PuddleTex() };
                _puddleMat.SetFloat("_Mode", 2);
                _puddleMat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                _puddleMat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                _puddleMat.SetInt("_ZWrite", 0);
                _puddleMat.EnableKeyword("_ALPHABLEND_ON");
                _puddleMat.renderQueue = 3000;
                _puddleMat.SetFloat("_Glossiness", 0.97f);
                _puddleMat.SetFloat("_Metallic", 0f);
                _puddles = new Transform[PuddleCount];
                for (int i = 0; i < PuddleCount; i++)
                {
                    GameObject g = GameObject.CreatePrimitive(PrimitiveType.Quad);
                    // The quad's collider is removed, so puddles take no part in physics.
                    Object.Destroy(g.GetComponent<Collider>());
                    g.name = "Puddle";
                    g.transform.SetParent(transform, false);
                    g.GetComponent<MeshRenderer>().sharedMaterial = _puddleMat;
                    g.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;
                    // Each puddle starts hidden and is shown only once it has been placed.
                    g.SetActive(false);
                    _puddles[i] = g.transform;
                }
            }
            // Only outside, only once the streets are wet enough, and not while the wet streets
            // draw their own water.
            float a = wetNow && !SwingWetStreets.Drawing ? Mathf.Clamp01((Wet - 0.15f) / 0.6f) : 0f;
            // Near-black water whose alpha is 0.85 × a. `a` rises from 0 at `Wet` 0.15 to 1 at
            // `Wet` 0.75; for example, `Wet` 0.45 gives a = 0.5 and alpha 0.425.
            _puddleMat.color = new Color(0.04f, 0.045f, 0.05f, 0.85f * a);
            // With no visible water, every puddle is hidden straight away rather than waiting for
            // the placement step.
            if (a <= 0.001f)
            {
                foreach (Transform t in _puddles)
                    if (t.gameObject.activeSelf) t.gameObject.SetActive(false);
                return;
            }
            // Placement runs at most four times a second.
            if (Time.time < _puddleAt) return;
            _puddleAt = Time.time + 0.25f;
            for (int i = 0; i < _puddles.Length; i++)
            {
                Transform t = _puddles[i];
                // Puddles still within 75 of the camera stay where they are; hidden or far ones
                // are moved.
                if (t.gameObject.activeSelf && (t.position - cam).sqrMagnitude < 75f * 75f) continue;
                // Up to six random tries per puddle. If all six fail, the puddle keeps its
                // previous state until the next pass.
                for (int place = 0; place < 6; place++)
                {
                    float ang = Random.value * Mathf.PI * 2f;
                    // Placed in a ring 6 to 60 from the camera, in any direction.
                    float dist = Random.Range(6f, 60f);
                    float x = cam.x + Mathf.Sin(ang) * dist, z = cam.z + Mathf.Cos(ang) * dist;
                    float h = SwingCityBoxes.StreetSurfaceHeightAt(x * 6.76f, z * 6.76f);
                    if (h > SwingCityBoxes.SidewalkTop * 0.5f) continue;         // the tarmac, not the kerb
                    // Points off land, or where SwingCityBoxes.BlocksWalker reports a block, are
                    // rejected. Both calls take the position multiplied by 6.76.
                    if (!SwingOcean.IsLand(x * 6.76f, z * 6.76f) || SwingCityBoxes.BlocksWalker(x * 6.76f, z * 6.76f, h, 2f)) continue;
                    float size = Random.Range(1.2f, 3.8f);
                    // Set 0.012 above the surface height (which is divided back by 6.76). A 90°
                    // turn about x makes the quad face up, and a random yaw varies the lobes.
                    t.SetPositionAndRotation(new Vector3(x, h / 6.76f + 0.012f, z), Quaternion.Euler(90f, Random.Range(0f, 360f), 0f));
                    // Wider than it is deep, and at random angles.
                    t.localScale = new Vector3(size, size * Random.Range(0.55f, 1.0f), 1f);
                    t.gameObject.SetActive(true);
                    break;
                }
            }
        }

        /// <summary>A lobed disc with a feathered edge, for the puddles.</summary>
        internal static Texture2D PuddleTex()
        {
            // Built once and shared by every later call.
            if (_puddleTex != null) return _puddleTex;
            _puddleTex = new Texture2D(64, 64, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
            Color32[] px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float dx = x / 63f - 0.5f, dy = y / 63f - 0.5f;
                    float ang = Mathf.Atan2(dy, dx);
                    // Lobed, not round.
                    float r = 0.42f + 0.06f * Mathf.Sin(ang * 3f) + 0.04f * Mathf.Sin(ang * 7f + 1.3f);
                    float rad = Mathf.Sqrt(dx * dx + dy * dy);
                    // The alpha ramps over 0.08 inside the edge; for example, a pixel 0.04 inside
                    // its lobe gets alpha 0.5.
                    float a = Mathf.Clamp01((r - rad) / 0.08f);
                    px[y * 64 + x] = new Color32(255, 255, 255, (byte)(a * 255));
                }
            _puddleTex.SetPixels32(px);
            // `Apply(true)` builds the mipmaps the texture was created with.
            _puddleTex.Apply(true);
            return _puddleTex;
        }

        /// <summary>In space, high above the city, in the character editor, in a tower or under a roof.</summary>
        bool Indoors(Vector3 camPos)
        {
            // Space, the space map, a camera above 1000 and the character editor all count as
            // indoors before any physics test.
            if (SwingSpace.SpaceMap || SwingSpace.InSpace || camPos.y > 1000f || SwingCharacterEditor.Active)
                return true;
            // The tower test takes the camera position multiplied by 6.76. Roofed is checked last,
            // so its raycasts run only when nothing cheaper has already answered.
            return SwingApartment.IsInsideTower(camPos.x * 6.76f, camPos.y * 6.76f, camPos.z * 6.76f) || Roofed(camPos);
        }

        /// <summary>
        /// Five rays straight up — here and five metres to each side; three hits make a roof.
        /// The answer is kept for a fifth of a second unless the camera moves two metres.
        /// </summary>
        bool Roofed(Vector3 c)
        {
            // Reuses the last answer for 0.2 s of unscaled time, as long as the camera has moved
            // less than 2 (squared 4).
            if (Time.unscaledTime < _roofAt && (c - _roofFrom).sqrMagnitude < 4f)
                return _roofed;
            _roofAt = Time.unscaledTime + 0.2f;
            _roofFrom = c;
            int hits = 0;
            for (int i = 0; i < 5; i++)
            {
                Vector3 off =
                    i == 1 ? new Vector3(5f, 0f, 0f) :
                    i == 2 ? new Vector3(-5f, 0f, 0f) :
                    i == 3 ? new Vector3(0f, 0f, 5f) :
                    i == 4 ? new Vector3(0f, 0f, -5f) : Vector3.zero;
                // Each ray goes 80 up and ignores triggers and layers 2, 5, 6 and 30.
                if (Physics.Raycast(c + off, Vector3.up, 80f, RoofMask, QueryTriggerInteraction.Ignore))
                    hits++;
            }
            // Three of five, so an overhang covering the centre and one side (two hits) does not
            // count as a roof.
            _roofed = hits >= 3;
            return _roofed;
        }

        void StepRain(float dt)
        {
            Camera cam = Camera.main;
            if (cam == null || _rain == null) return;

            Vector3 cam0 = cam.transform.position;
            bool indoors = Indoors(cam0);
            // Indoors the particles, splashes and roof drum get zero. The rain and storm loops
            // below use `Rain` scaled by 0.14, so they stay faintly audible.
            float r = indoors ? 0f : Rain;

            // Pinned to the camera so there is always rain around you, however far you drive.
            var em = _rain.emission; em.rateOverTime = r * (3200f + 2800f * Storm);
            // Placed 16 above and 8 ahead of the camera. The emission rate set above gives 2240
            // drops a second in full RAIN (0.7, storm 0) and 6000 in a full storm.
            _rain.transform.position = cam0 + Vector3.up * 16f + cam.transform.forward * 8f;
            // A storm leans its rain.
            var vol = _rain.velocityOverLifetime; vol.enabled = true;
            // Storm 0 gives a fall of (-2, -24); storm 1 gives (-11, -32), so the streaks lean
            // harder as the storm grows.
            vol.x = new ParticleSystem.MinMaxCurve(-2f - 9f * Storm);
            vol.y = new ParticleSystem.MinMaxCurve(-24f - 8f * Storm);
            vol.z = new ParticleSystem.MinMaxCurve(0f);

            // Far rain rides the camera too.
            if (_rainFar != null)
            {
                // A sparse layer 30 above the camera over a 280-wide box: 350 a second in full
                // RAIN and 1200 in a full storm.
                var rf = _rainFar.emission; rf.rateOverTime = r * (500f + 700f * Storm);
                _rainFar.transform.position = cam0 + Vector3.up * 30f;
                var vf = _rainFar.velocityOverLifetime; vf.enabled = true;
                vf.x = new ParticleSystem.MinMaxCurve(-2f - 9f * Storm);
                vf.y = new ParticleSystem.MinMaxCurve(-24f - 8f * Storm);
                vf.z = new ParticleSystem.MinMaxCurve(0f);
            }

            // Both rain materials get the lamp-night value so their shader can light them at
            // night.
            float night = SwingTimeOfDay.LampNight;
            if (_rainMat != null) _rainMat.SetFloat("_Night", night);
            if (_rainFarMat != null) _rainFarMat.SetFloat("_Night", night);

            // Uses the indoor-zeroed amount, so no splashes appear under a roof.
            StepSplashes(cam, r, dt);

            // At the wheel the rain is muffled by the cabin and drums on the roof instead.
            bool driving = SwingDriver.Active && SwingDriverCamera.Mode == 0 && !indoors;
            // At the wheel means the driver is active, the driver camera is in mode 0 and the
            // camera is not indoors. The blend takes a third of a second each way.
            _cabinK = Mathf.MoveTowards(_cabinK, driving ? 1f : 0f, dt * 3f);
            // The cutoff is interpolated in log space, so halfway is the geometric mean, about
            // 5900 Hz, and the muffle sounds even across the sweep.
            if (_rainLp != null)
                _rainLp.cutoffFrequency = Mathf.Exp(Mathf.Lerp(Mathf.Log(22000f), Mathf.Log(1600f), _cabinK));

            // Hushed under a sea.
            float inWater = (indoors ? 0.14f : 1f - 0.45f * _cabinK) *
                (1f - Mathf.Max(SwingDam.SeaUnder01, SwingStoryLair.SeaUnder01));
            // The shared gain is 1 on foot, 0.55 at the wheel and 0.14 indoors, scaled down by the
            // deeper of the two sea-under values. For example, Rain 1, Storm 1 on foot gives a
            // rain loop of 0.14 and a storm loop of 0.36, as the storm loop takes over.
            Fade(_rainSrc, Rain * (1f - 0.5f * Storm) * 0.28f * inWater, dt);
            Fade(_stormSrc, Storm * 0.36f * inWater, dt);
            // The tyre hiss and spray run here, after the rain sounds.
            StepWheels(dt);

            if (_roofSrc != null && _roofSrc.clip != null)
            {
                // Heard only in the cabin. For example, a full storm at the wheel gives 1 × 0.5 ×
                // 1 = 0.5, with pitch raised to 1.12.
                float roof = r * (0.24f + 0.26f * Storm) * _cabinK;
                _roofSrc.volume = Mathf.MoveTowards(_roofSrc.volume, roof, dt * 2f);
                _roofSrc.pitch = 1f + 0.12f * Storm;
                // The source starts or stops around 0.001, so a silent loop does not keep running.
                if (_roofSrc.volume > 0.001f && !_roofSrc.isPlaying) _roofSrc.Play();
                else if (_roofSrc.volume <= 0.001f && _roofSrc.isPlaying) _roofSrc.Stop();
            }
        }

        void StepSplashes(Camera cam, float amount, float dt)
        {
            if (_crowns == null)
            {
                // Built on first use. Crowns are vertical billboards with a four-frame sheet and
                // no gravity; droplets are plain billboards with full gravity.
                _crowns = SplashSystem("RainCrowns", 900, CrownSheet(), ParticleSystemRenderMode.VerticalBillboard, 4, 0f);
                _droplets = SplashSystem("RainDroplets", 1400, DropTex(), ParticleSystemRenderMode.Billboard, 1, 1f);
            }
            // Carried fractionally, so a high frame rate still gets its splashes.
            _splashDebt = Mathf.Min(_splashDebt + amount * (1400f + 2000f * Storm) * dt, 90f);
            // At rain 0.7, storm 0 and 60 fps, about 16.3 splashes are owed each frame. The cap of
            // 90 keeps a long frame from releasing a burst.
            if (_splashDebt < 1f) return;
            // Lit by the ambient sky, never darker than a floor.
            float lit = Mathf.Clamp(0.3f + RenderSettings.ambientSkyColor.grayscale * 1.4f, 0.3f, 1f);
            // `lit` runs from 0.3 with a black ambient sky to 1 at grayscale 0.5 or above. The
            // splash alpha stays at 0.6.
            Color cols = new Color(0.78f * lit, 0.83f * lit, 0.9f * lit, 0.6f);

            Vector3 c0 = cam.transform.position, fwd = cam.transform.forward;
            // The camera's yaw; a camera looking straight down falls back to 0.
            float ahead = fwd.x * fwd.x + fwd.z * fwd.z > 0.0001f ? Mathf.Atan2(fwd.x, fwd.z) : 0f;
            var p = new ParticleSystem.EmitParams();
            while (_splashDebt >= 1f)
            {
                _splashDebt--;
                // Mostly ahead of the camera, and closer more often than not.
                float ang = Random.value < 0.75f ? ahead + Random.Range(-1.15f, 1.15f) : Random.value * Mathf.PI * 2f;
                // The power of 1.7 pulls splashes toward the camera. A median roll of 0.5 gives
                // 1.2 + 32 × 0.31 ≈ 11, and the farthest is 33.2.
                float dist = 1.2f + 32f * Mathf.Pow(Random.value, 1.7f);
                float x = c0.x + Mathf.Sin(ang) * dist, z = c0.z + Mathf.Cos(ang) * dist;
                // On whatever the ray finds, or on the sea where there is no land.
                Vector3 pos; Vector3 nrm = Vector3.up;
                // Cast from 30 above the camera, 130 down, against every layer.
                bool over = Physics.Raycast(new Vector3(x, c0.y + 30f, z), Vector3.down, out RaycastHit ray, 130f, ~0, QueryTriggerInteraction.Ignore);
                float water = -2.0710058f + SwingOcean.HeightAt(x, z);
                // Off land, a splash sits on the sea surface (HeightAt plus a fixed offset) when
                // the ray found nothing or hit below that surface. Otherwise it sits on the ray's
                // hit. A point with neither is skipped, and its unit of debt is already spent.
                if (!SwingOcean.IsLand(x * 6.76f, z * 6.76f) && (!over || ray.point.y < water)) pos = new Vector3(x, water, z);
                else if (over) { pos = ray.point; nrm = ray.normal; }
                else continue;
                // A hit more than 36 from the camera in 3D, such as one far below, is dropped.
                if ((pos - c0).sqrMagnitude > 36f * 36f) continue;
                float w = Random.Range(0.1f, 0.2f);
                // Crowns are lifted by half their size so their foot sits on the surface, just off
                // it along the normal.
                p.position = pos + nrm * 0.01f + Vector3.up * (w * 0.5f);
                p.startSize = w; p.startLifetime = Random.Range(0.12f, 0.18f); p.startColor = cols;
                // Kept for Splash and Mist, which reuse the latest lit colour.
                _splashCol = cols;
                p.velocity = Vector3.zero;
                _crowns.Emit(p, 1);
                // The integer overload excludes the upper bound, so this gives one to three
                // droplets.
                int drops = Random.Range(1, 4);
                for (int d = 0; d < drops; d++)
                {
                    Vector2 flick = Random.insideUnitCircle * 0.7f;
                    p.position = pos + nrm * 0.02f;
                    // Droplets leave along the surface normal at 0.9–1.8 with a sideways flick of
                    // up to 0.7; gravity then brings them down.
                    p.velocity = nrm * Random.Range(0.9f, 1.8f) + new Vector3(flick.x, 0f, flick.y);
                    p.startSize = Random.Range(0.012f, 0.022f); p.startLifetime = Random.Range(0.18f, 0.3f);
                    _droplets.Emit(p, 1);
                }
            }
        }

        /// <summary>A world-space particle system that only emits when told to; optionally a sheet of frames.</summary>
        ParticleSystem SplashSystem(string name, int max, Texture2D tex, ParticleSystemRenderMode mode, int frames, float gravity)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared, configured, then played. With emission and shape off, it shows
            // only what Emit places.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true; main.playOnAwake = false; main.maxParticles = max;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startSpeed = 0f;
            main.gravityModifier = gravity;
            var em = ps.emission; em.enabled = false;
            var shape = ps.shape; shape.enabled = false;
            if (frames > 1)
            {
                var sheet = ps.textureSheetAnimation;
                sheet.enabled = true;
                sheet.numTilesX = frames;
                sheet.numTilesY = 1;
                sheet.animation = ParticleSystemAnimationType.WholeSheet;
                // `frameOverTime` runs from 0 to 1 over each particle's life, so a crown steps
                // through all four frames once.
                sheet.frameOverTime = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f));
            }
            var fade = ps.colorOverLifetime; fade.enabled = true;
            Gradient g = new Gradient();
            // Full alpha until 55% of life, then a fade to zero at the end.
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.55f), new GradientAlphaKey(0f, 1f) });
            fade.color = g;
            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.renderMode = mode;
            rend.sharedMaterial = new Material(Shader.Find("Sprites/Default")) { name = name, mainTexture = tex };
            rend.shadowCastingMode = ShadowCastingMode.Off;
            rend.receiveShadows = false;
            ps.Play();
            return ps;
        }

        /// <summary>
        /// One drop's splash as a sheet of four frames: a low blob that spreads, streaks that
        /// reach outward and a ring that grows as the splash ages.
        /// </summary>
        static Texture2D CrownSheet()
        {
            // Four 64-pixel frames side by side in a 256×64 image; pixel (x, y) of frame f is at y
            // × 256 + f × 64 + x.
            Color32[] px = new Color32[256 * 64];
            // A fixed seed, so the sheet is the same every run.
            System.Random rnd = new System.Random(4127);
            const int churn = 8;
            float[] h0 = new float[churn], sp = new float[churn];
            for (int c = 0; c < churn; c++)
            {
                // Eight streak headings spread evenly from -0.8 to 0.8 radians around straight up,
                // each jittered by up to ±0.09, with reach factors from 0.75 to 1.25.
                h0[c] = Mathf.Lerp(-0.8f, 0.8f, (c + 0.5f) / churn) + ((float)rnd.NextDouble() - 0.5f) * 0.18f;
                sp[c] = 0.75f + 0.5f * (float)rnd.NextDouble();
            }
            for (int f = 0; f < 4; f++)
            {
                // Per frame: t sets age, `vis` sets streak strength (fading to 0 in frame 4), and
                // `ring` sets the spot past each tip (strongest in frame 3).
                float t = new[] { 0.18f, 0.5f, 0.78f, 0.95f }[f];
                float vis = new[] { 1f, 0.8f, 0.3f, 0f }[f];
                float ring = new[] { 0f, 0.35f, 1f, 0.8f }[f];
                for (int y = 0; y < 64; y++)
                    for (int x = 0; x < 64; x++)
                    {
                        float u = (x + 0.5f) / 64f, v = (y + 0.5f) / 64f;
                        float a = 0f;
                        // The blob at the foot, widening and fading with time.
                        float ex = (u - 0.5f) / (0.16f + 0.14f * t), ey = (v - 0.06f) / 0.035f;
                        // The foot blob at v = 0.06 widens with t and dims to 40% at t = 1.
                        a += Mathf.Exp(-ex * ex - ey * ey) * (1f - 0.6f * t);
                        for (int ch = 0; ch < churn; ch++)
                        {
                            Vector2 d = new Vector2(Mathf.Sin(h0[ch]), Mathf.Cos(h0[ch]));
                            float reach = 0.5f * sp[ch] * t;
                            Vector2 w = new Vector2(u - 0.5f, v - 0.06f);
                            // Projects the pixel onto the streak and clamps it to the segment from
                            // the foot to `reach`, so `gap` is the distance to that segment.
                            float along = Mathf.Clamp(Vector2.Dot(w, d), 0f, reach);
                            float gap = (w - d * along).magnitude;
                            // Streaks are 0.018 thick and brighten from 35% at the foot to full at
                            // the tip.
                            a += vis * Mathf.Clamp01(1f - gap / 0.018f) * (0.35f + 0.65f * along / Mathf.Max(reach, 0.001f));
                            // A soft spot of radius 0.035 sits just past each tip, moving 0.03
                            // further out per frame.
                            float er = (w - d * (reach + 0.03f * f)).magnitude;
                            a += ring * Mathf.Clamp01(1f - er / 0.035f);
                        }
                        byte al = (byte)(Mathf.Clamp01(a) * 255f);
                        // Contributions are summed, then clamped to alpha; the colour is white and
                        // is tinted by the particle colour.
                        px[y * 256 + f * 64 + x] = new Color32(255, 255, 255, al);
                    }
            }
            Texture2D tex = new Texture2D(256, 64, TextureFormat.RGBA32, true) { name = "RainCrowns", wrapMode = TextureWrapMode.Clamp };
            tex.SetPixels32(px); tex.Apply(true);
            return tex;
        }

        /// <summary>The single droplet — a soft round bead.</summary>
        static Texture2D DropTex()
        {
            Color32[] px = new Color32[16 * 16];
            for (int y = 0; y < 16; y++)
                for (int x = 0; x < 16; x++)
                {
                    float dx = (x + 0.5f) / 16f - 0.5f, dy = (y + 0.5f) / 16f - 0.5f;
                    // Alpha falls linearly from 1 at the centre to 0 at radius 0.5, so the corners
                    // are empty.
                    float a = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy) / 0.5f);
                    px[y * 16 + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            Texture2D tex = new Texture2D(16, 16, TextureFormat.RGBA32, true) { name = "RainDrop", wrapMode = TextureWrapMode.Clamp };
            tex.SetPixels32(px); tex.Apply(true);
            return tex;
        }

        /// <summary>
        /// The wet sounds, made at start: a plip for a step, a slap for a landing, a swish for a
        /// passing car, the tyre hiss loop, and a small pool of 3D voices to play the one-shots.
        /// </summary>
        void WetSounds()
        {
            // Falls back to 48000 Hz when the output rate reads as 0.
            int rate = AudioSettings.outputSampleRate > 0 ? AudioSettings.outputSampleRate : 48000;
            System.Random rnd = new System.Random(1017);
            // Plip: 0.26 s of filtered noise with a 28 ms decay and two rising bubbles between 900
            // and 1600 Hz.
            _plip = Shot("WetStep", rate, 0.26f, rnd, 0.35f, 0.55f,
                t => Mathf.Exp(-t / 0.028f), 2, 900f, 1600f, 0.03f, 0f);
            // Slap: a 60 ms decay plus a second bump at 0.22 s, four bubbles, and a 130 Hz thump.
            _slap = Shot("WetLanding", rate, 0.6f, rnd, 0.3f, 0.6f,
                t => Mathf.Exp(-t / 0.06f) + 0.18f * Mathf.Exp(-Mathf.Abs(t - 0.22f) / 0.07f), 4, 700f, 1500f, 0.05f, 130f);
            // Swish: no bubbles or thump, just noise under a rounded sine swell across its 1.4 s.
            _swish = Shot("WetPass", rate, 1.4f, rnd, 0.55f, 0.75f,
                t => Mathf.Pow(Mathf.Sin(Mathf.PI * Mathf.Clamp01(t / 1.4f)), 2.2f), 0, 0f, 0f, 0f, 0f);

            GameObject tyres = new GameObject("TyresInTheWet");
            tyres.transform.SetParent(transform, false);
            _hissSrc = tyres.AddComponent<AudioSource>();
            _hissSrc.priority = 32;
            _hissSrc.clip = HissLoop(rate, rnd);
            _hissSrc.loop = true;
            _hissSrc.spatialBlend = 0f;
            _hissSrc.volume = 0f;
            _hissSrc.playOnAwake = false;
            // Non-spatial, and exempt from the cabin muffle, since it is the sound of the player's
            // own tyres.
            SwingCabinMuffle.Exempt(_hissSrc);

            // Six fully 3D voices with log rolloff from 2.5 to 70 and no doppler. Priority 140
            // ranks them below the looping sources at 32.
            _wetPool = new AudioSource[6];
            for (int i = 0; i < _wetPool.Length; i++)
            {
                GameObject go = new GameObject("WetSound" + i);
                go.transform.SetParent(transform, false);
                AudioSource s = go.AddComponent<AudioSource>();
                s.playOnAwake = false;
                s.spatialBlend = 1f;
                s.rolloffMode = AudioRolloffMode.Logarithmic;
                s.minDistance = 2.5f;
                s.maxDistance = 70f;
                s.dopplerLevel = 0f;
                s.priority = 140;
                _wetPool[i] = s;
            }
        }

        /// <summary>
        /// Filtered noise under an envelope, with optional rising bubbles and a low thump,
        /// normalised and faded out at the tail.
        /// </summary>
        static AudioClip Shot(string name, int rate, float seconds, System.Random rnd, float hp, float lp,
            System.Func<float, float> env, int bubbles, float bLo, float bHi, float bTau, float thump)
        {
            // At least 64 samples, so the 32-sample fade at the tail always fits.
            int n = Mathf.Max(64, (int)(rate * seconds));
            float[] data = new float[n];
            float high = 0f, last = 0f, low = 0f, peak = 0.0001f;
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / rate;
                float noise = (float)rnd.NextDouble() * 2f - 1f;
                // One-pole high-pass (coefficient `hp`) followed by a one-pole low-pass (`lp`),
                // giving band-limited noise.
                high = hp * (high + noise - last);
                last = noise;
                low += (high - low) * lp;
                float s = low * env(t);
                if (thump > 0f)
                    s += Mathf.Sin(Mathf.PI * 2f * thump * t) * Mathf.Exp(-t / 0.05f) * 0.6f;
                data[i] = s;
            }
            for (int b = 0; b < bubbles; b++)
            {
                // Bubbles start somewhere in the first half of the clip.
                float at = (float)rnd.NextDouble() * seconds * 0.5f;
                float freq = bLo + (float)rnd.NextDouble() * (bHi - bLo);
                float gain = 0.25f + 0.25f * (float)rnd.NextDouble();
                int start = (int)(at * rate);
                // Each bubble lasts five time constants, or until the clip ends.
                for (int j = 0; j < (int)(rate * bTau * 5f) && start + j < n; j++)
                {
                    float t = (float)j / rate;
                    // The factor (1 + 4t) raises the pitch as the bubble rings, then it decays by
                    // `bTau`.
                    data[start + j] += Mathf.Sin(Mathf.PI * 2f * freq * t * (1f + 4f * t)) * Mathf.Exp(-t / bTau) * gain;
                }
            }
            for (int i = 0; i < n; i++) peak = Mathf.Max(peak, Mathf.Abs(data[i]));
            // Normalised to a peak of 0.9. The floor of 0.0001 on `peak` keeps a silent buffer
            // from dividing by zero.
            for (int i = 0; i < n; i++) data[i] *= 0.9f / peak;
            // The last 32 samples ramp down to zero, so the clip ends without a click.
            for (int i = 0; i < 32 && i < n; i++) data[n - 1 - i] *= i / 32f;
            // Mono and not streamed.
            AudioClip clip = AudioClip.Create(name, n, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>Three seconds of band-limited noise, filtered twice round so the loop has no seam.</summary>
        static AudioClip HissLoop(int rate, System.Random rnd)
        {
            int n = rate * 3;
            float[] noise = new float[n];
            for (int i = 0; i < n; i++) noise[i] = (float)rnd.NextDouble() * 2f - 1f;
            float[] data = new float[n];
            // `last` starts at the final noise sample, and the filters run over the buffer twice
            // with only the second pass kept. The filter state at the start of the kept pass
            // therefore continues from the end of the buffer, and the loop joins without a step.
            float high = 0f, last = noise[n - 1], low = 0f, peak = 0.0001f;
            for (int pass = 0; pass < 2; pass++)
                for (int i = 0; i < n; i++)
                {
                    high = 0.6f * (high + noise[i] - last);
                    last = noise[i];
                    low += (high - low) * 0.5f;
                    // The slow swell uses whole numbers of cycles (7 and 3) per loop, so it also
                    // wraps cleanly.
                    if (pass == 1)
                        data[i] = low * (0.85f + 0.15f * Mathf.Sin(Mathf.PI * 2f * i / n * 7f) * Mathf.Sin(Mathf.PI * 2f * i / n * 3f));
                }
            for (int i = 0; i < n; i++) peak = Mathf.Max(peak, Mathf.Abs(data[i]));
            // Normalised to a peak of 0.9.
            for (int i = 0; i < n; i++) data[i] *= 0.9f / peak;
            AudioClip clip = AudioClip.Create("TyresInTheWet", n, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>One-shots go through a small voice pool rather than a source per event.</summary>
        void WetPlay(AudioClip clip, Vector3 at, float volume, float pitch)
        {
            // Quiet calls at 0.002 or below are dropped before they take a voice.
            if (clip == null || _wetPool == null || volume <= 0.002f) return;
            AudioSource s = _wetPool[_wetNext];
            // Round robin: with six voices, a seventh overlapping sound cuts off the oldest.
            _wetNext = (_wetNext + 1) % _wetPool.Length;
            s.transform.position = at;
            s.clip = clip;
            s.volume = Mathf.Clamp01(volume);
            s.pitch = pitch;
            s.Play();
        }

        /// <summary>A crown and a few droplets at a point, scaled.</summary>
        public static void Splash(Vector3 at, float scale)
        {
            SwingWeather w = _me;
            // Does nothing until Start has run and the splash systems exist, which StepSplashes
            // creates on its first call.
            if (w == null || w._crowns == null || w._droplets == null) return;
            var p = new ParticleSystem.EmitParams { startColor = w._splashCol };
            // The crown size scales linearly, and it is lifted so its foot sits on the point.
            float size = Random.Range(0.18f, 0.3f) * scale;
            p.position = at + Vector3.up * (size * 0.5f + 0.01f);
            p.startSize = size;
            p.startLifetime = Random.Range(0.14f, 0.22f);
            p.velocity = Vector3.zero;
            w._crowns.Emit(p, 1);
            // Droplet count is three to six times the scale, rounded; at scale 0.5 that is about
            // two or three.
            for (int n = Mathf.RoundToInt(Random.Range(3f, 6f) * scale); n > 0; n--)
            {
                Vector2 flick = Random.insideUnitCircle * 1.1f * scale;
                p.position = at + Vector3.up * 0.03f;
                // Upward speed scales with the square root of the scale, so big splashes throw
                // higher without flying far.
                p.velocity = Vector3.up * Random.Range(1.2f, 2.4f) * Mathf.Sqrt(scale) + new Vector3(flick.x, 0f, flick.y);
                p.startSize = Random.Range(0.014f, 0.026f);
                p.startLifetime = Random.Range(0.22f, 0.38f);
                w._droplets.Emit(p, 1);
            }
        }

        /// <summary>A footstep in the wet: a plip, and often a small splash.</summary>
        public static void Step(Vector3 feet, float run)
        {
            SwingWeather w = _me;
            if (w == null || WetOutside < 0.15f) return;
            // k runs from 0 at `WetOutside` 0.15 to 1 at 0.8.
            float k = Mathf.InverseLerp(0.15f, 0.8f, WetOutside);
            // For example, `WetOutside` 0.8 at a run of 12 or more gives 0.22 × 1 × 1.1 = 0.242.
            // Walking at 2 or less gives 0.154.
            w.WetPlay(w._plip, feet, 0.22f * k * Mathf.Lerp(0.7f, 1.1f, Mathf.InverseLerp(2f, 12f, run)), Random.Range(0.85f, 1.2f));
            // A splash follows 60% of steps when fully wet.
            if (Random.value < 0.6f * k) Splash(feet, 0.5f);
        }

        /// <summary>A landing in the wet: a slap, and more and bigger splashes the harder it was.</summary>
        public static void Land(Vector3 feet, float speedDown)
        {
            SwingWeather w = _me;
            if (w == null || WetOutside < 0.15f) return;
            float k = Mathf.InverseLerp(0.15f, 0.8f, WetOutside);
            // Hardness runs from 0 at a fall speed of 3.5 to 1 at 25. A landing at 25 when fully
            // wet plays at 0.65.
            float hard = Mathf.InverseLerp(3.5f, 25f, speedDown);
            w.WetPlay(w._slap, feet, (0.25f + 0.4f * hard) * k, Random.Range(0.85f, 1.05f));
            // One splash plus up to four more. At full hardness there are five, scattered ±0.9 and
            // sized 2.2.
            for (int i = 0; i < 1 + Mathf.RoundToInt(hard * 4f); i++)
                Splash(feet + new Vector3(Random.Range(-0.6f, 0.6f), 0f, Random.Range(-0.6f, 0.6f)) * (0.5f + hard), 0.8f + hard * 1.4f);
        }

        /// <summary>A car passing through the wet.</summary>
        public static void Swish(Vector3 at, float scale)
        {
            SwingWeather w = _me;
            // Gated by `Wet`, not `WetOutside`, so a passing car is heard wet even while the
            // camera is indoors.
            if (w == null || Wet < 0.15f) return;
            w.WetPlay(w._swish, at, 0.5f * scale * Mathf.InverseLerp(0.15f, 0.8f, Wet), Random.Range(0.9f, 1.1f));
        }

        /// <summary>
        /// The tyres in the wet: a hiss for the player's own car, and spray behind it and behind
        /// up to six moving cars near the camera.
        /// </summary>
        void StepWheels(float dt)
        {
            float wet = Wet;
            // The player's own car counts only while the driver is active.
            SwingTraffic.Car own = SwingDriver.Active && SwingDriver.Instance != null ? SwingDriver.Instance.Car : null;
            // The speed source is divided by 6.76, the same division the traffic speeds get below.
            float ownSpeed = own != null ? SwingDriver.SpeedSource / 6.76f : 0f;
            if (_hissSrc != null)
            {
                // Volume 0.3 at full wetness and 20 or faster, scaled down by both ratios. Pitch
                // runs from 0.85 to 1.15 at 30.
                float hiss = own != null ? Mathf.InverseLerp(0.12f, 0.8f, wet) * Mathf.Clamp01(ownSpeed / 20f) * 0.3f : 0f;
                _hissSrc.volume = Mathf.MoveTowards(_hissSrc.volume, hiss, dt * 1.5f);
                _hissSrc.pitch = 0.85f + 0.3f * Mathf.Clamp01(ownSpeed / 30f);
                if (_hissSrc.volume > 0.001f && !_hissSrc.isPlaying) _hissSrc.Play();
                else if (_hissSrc.volume <= 0.001f && _hissSrc.isPlaying) _hissSrc.Stop();
            }
            // No spray below wetness 0.15; the hiss above still fades on its own.
            if (wet < 0.15f) return;
            Camera cam = Camera.main;
            if (cam == null) return;
            // When the smoke material is missing, the spray system is retried each frame until it
            // can be built.
            if (_spray == null) _spray = SprayMist();
            if (_spray == null) return;
            float k = Mathf.InverseLerp(0.15f, 0.8f, wet);
            // The player's car is misted first. The car's width and length are divided by 6.76.
            if (own != null && own.root != null)
                Mist(own.root, own.kind.w / 6.76f, own.kind.l / 6.76f, ownSpeed, k, dt);
            SwingTraffic traffic = SwingTraffic.Instance;
            if (traffic == null) return;
            Vector3 camPos = cam.transform.position;
            int misted = 0;
            foreach (SwingTraffic.Car car in traffic.Cars)
            {
                // Skips the player's car, along with parked and loose cars.
                if (car == null || car == own || car.root == null || car.parked || car.loose) continue;
                float speed = car.speed / 6.76f;
                // Only cars at 6 or more and within 40 of the camera.
                if (speed < 6f) continue;
                if ((car.root.position - camPos).sqrMagnitude > 40f * 40f) continue;
                Mist(car.root, car.kind.w / 6.76f, car.kind.l / 6.76f, speed, k, dt);
                // At most six other cars per frame.
                if (++misted >= 6) return;
            }
        }

        /// <summary>Spray thrown up at the wheels of one car, more of it the faster it goes.</summary>
        void Mist(Transform root, float w, float l, float speed, float k, float dt)
        {
            // Below speed 5 a car throws nothing.
            if (speed < 5f) return;
            // For example, speed 20 at full wetness and 60 fps adds about 0.73 a frame, so one
            // particle is emitted on most frames. The cap of 30 limits a car to 66 a second.
            _sprayDebt += Mathf.Min(speed, 30f) * k * dt * 2.2f;
            int n = (int)_sprayDebt;
            if (n <= 0) return;
            // Only whole particles are emitted; the remainder carries over to the next frame or
            // car.
            _sprayDebt -= n;
            var p = new ParticleSystem.EmitParams();
            Vector3 back = -root.forward;
            for (int i = 0; i < n; i++)
            {
                // Alternates left and right wheels.
                float side = (i & 1) == 0 ? -1f : 1f;
                // 60% go to the rear wheel line, 0.32 of the length behind centre; the rest go 0.3
                // ahead. All sit 0.25 up and 0.42 of the width out.
                Vector3 at = root.TransformPoint(new Vector3(side * w * 0.42f, 0.25f, -l * (Random.value < 0.6f ? 0.32f : -0.3f)));
                p.position = at;
                // The forward and backward terms net to 0.2 × speed along the car's forward, plus
                // lift and an outward push.
                p.velocity = root.forward * speed * 0.35f + back * speed * 0.15f + Vector3.up * Random.Range(0.6f, 1.6f) + root.right * side * Random.Range(0.3f, 1.2f);
                p.startSize = Random.Range(0.5f, 1.1f);
                p.startLifetime = Random.Range(0.45f, 0.85f);
                // Takes its tint from the latest splash colour, but faint: alpha 0.08–0.16.
                p.startColor = new Color(_splashCol.r, _splashCol.g, _splashCol.b, Random.Range(0.08f, 0.16f));
                _spray.Emit(p, 1);
            }
        }

        /// <summary>The tyre spray, drawn with the smoke sprite; null when that has no material.</summary>
        ParticleSystem SprayMist()
        {
            Material mat = SwingSmokeSprite.Material;
            // No smoke material means no spray system, and StepWheels retries later.
            if (mat == null) return null;
            GameObject go = new GameObject("TyreSpray");
            go.transform.SetParent(transform, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.playOnAwake = false; main.loop = true; main.maxParticles = 1200;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = 0.15f;
            main.startSpeed = 0f;
            var em = ps.emission; em.enabled = false;
            var shape = ps.shape; shape.enabled = false;
            // Drag slows the spray quickly after it leaves the wheel.
            var limit = ps.limitVelocityOverLifetime;
            limit.enabled = true;
            limit.drag = 2.2f;
            limit.multiplyDragByParticleSize = false;
            var grow = ps.sizeOverLifetime; grow.enabled = true;
            // Grows from 0.6 to 1.6 of its start size over its life.
            grow.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 1.6f));
            var fade = ps.colorOverLifetime; fade.enabled = true;
            Gradient g = new Gradient();
            // Fades in over the first 15% of life, then out to zero.
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f) });
            fade.color = g;
            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            rend.sharedMaterial = mat;
            rend.shadowCastingMode = ShadowCastingMode.Off;
            rend.receiveShadows = false;
            ps.Play();
            return ps;
        }

        /// <summary>
        /// Three seconds of rain on a car roof: a few hundred drops, each a click, a ring and a
        /// low knock, over a soft bed of noise, smoothed and normalised.
        /// </summary>
        static AudioClip RoofClip()
        {
            int rate = AudioSettings.outputSampleRate > 0 ? AudioSettings.outputSampleRate : 48000;
            int n = rate * 3;
            float[] data = new float[n];
            // A fixed seed, so the clip is the same every run.
            System.Random rnd = new System.Random(20261017);
            for (int drop = 0; drop < 360; drop++)
            {
                // 360 drops at random start points across the 3 s.
                int at = rnd.Next(n);
                // Gain from 0.2 to 1, with the power of 2.4 making most drops soft and a few loud.
                float gain = 0.2f + 0.8f * Mathf.Pow((float)rnd.NextDouble(), 2.4f);
                float ring = 450f + (float)rnd.NextDouble() * 1300f;
                float knock = 140f + (float)rnd.NextDouble() * 160f;
                float clickTau = 0.0015f + (float)rnd.NextDouble() * 0.003f;
                float ringTau = 0.005f + (float)rnd.NextDouble() * 0.01f;
                float knockTau = 0.012f + (float)rnd.NextDouble() * 0.014f;
                float phase = (float)rnd.NextDouble() * (Mathf.PI * 2f);
                // Each drop lasts six knock time constants, the longest of its three decays.
                int len = (int)(rate * knockTau * 6f);
                for (int i = 0; i < len; i++)
                {
                    float t = (float)i / rate;
                    float s = ((float)rnd.NextDouble() * 2f - 1f) * Mathf.Exp(-t / clickTau) * 0.7f
                        + Mathf.Sin(phase + Mathf.PI * 2f * ring * t) * Mathf.Exp(-t / ringTau) * 0.45f
                        + Mathf.Sin(Mathf.PI * 2f * knock * t) * Mathf.Exp(-t / knockTau) * 0.35f;
                    // Indices wrap modulo n, so a drop near the end spills into the start and the
                    // loop has no seam.
                    data[(at + i) % n] += s * gain;
                }
            }
            float[] bed = new float[n];
            for (int i = 0; i < n; i++) bed[i] = (float)rnd.NextDouble() * 2f - 1f;
            float low = 0f;
            // The bed is low-passed twice round with only the second pass kept, so its filter
            // state is continuous across the loop point.
            for (int pass = 0; pass < 2; pass++)
                for (int i = 0; i < n; i++)
                {
                    low += (bed[i] - low) * 0.06f;
                    if (pass == 1) data[i] += low * 0.3f;
                }
            float[] outData = new float[n];
            float smooth = 0f, peak = 0.0001f;
            // A one-pole smoother, also run twice with only the second pass kept, which softens
            // the clicks.
            for (int pass = 0; pass < 2; pass++)
                for (int i = 0; i < n; i++)
                {
                    smooth += (data[i] - smooth) * 0.5f;
                    if (pass == 1)
                    {
                        outData[i] = smooth;
                        peak = Mathf.Max(peak, Mathf.Abs(smooth));
                    }
                }
            // Normalised to a peak of 0.9.
            for (int i = 0; i < n; i++) outData[i] *= 0.9f / peak;
            AudioClip clip = AudioClip.Create("RainOnTheRoof", n, 1, rate, false);
            clip.SetData(outData, 0);
            return clip;
        }

        static void Fade(AudioSource s, float want, float dt)
        {
            if (s == null || s.clip == null) return;
            // Volume moves at 0.6 per second; the source plays above 0.001 and stops at or below
            // it.
            s.volume = Mathf.MoveTowards(s.volume, want, dt * 0.6f);
            if (s.volume > 0.001f && !s.isPlaying) s.Play();
            else if (s.volume <= 0.001f && s.isPlaying) s.Stop();
        }

        void StepStorm()
        {
            // No lightning while under the sea.
            if (SwingDam.SeaUnder) _nextBolt = Mathf.Max(_nextBolt, Time.time + 4f);
            // While the sea is over the dam, the next bolt is kept at least 4 s away. Storm must
            // be above 0.5, which in practice means the storm state or a roll toward it.
            if (Storm > 0.5f && Time.time > _nextBolt)
            {
                _nextBolt = Time.time + Random.Range(6f, 18f);
                // The flash lands first; thunder follows 0.4–2.8 s later, and the next bolt comes
                // 6–18 s after this one.
                SwingTimeOfDay.FlashSky(0.7f + Random.value * 0.5f);
                _thunderAt = Time.time + Random.Range(0.4f, 2.8f);
            }
            // -1 marks no thunder pending.
            if (_thunderAt > 0 && Time.time > _thunderAt)
            {
                _thunderAt = -1f;
                // A clip that failed to load is null and is skipped, without picking another.
                AudioClip c = _thunders[Random.Range(0, _thunders.Length)];
                float g = 1f - Mathf.Max(SwingDam.SeaUnder01, SwingStoryLair.SeaUnder01);
                // Thunder is checked for indoors at the moment it plays, not when the flash came.
                // Without a main camera, the test uses the origin.
                if (c != null && g > 0.02f && !Indoors(Camera.main ? Camera.main.transform.position : Vector3.zero))
                    _thunderSrc.PlayOneShot(c, 0.6f * g);
            }
        }

        /// <summary>
        /// Gives a rain system the Swing/Rain material, faded near and far, and its alpha range.
        /// Returns null when the shader is missing.
        /// </summary>
        Material RainLook(ParticleSystem ps, float nearFade, float farFade, float alphaLo, float alphaHi)
        {
            Shader sh = Shader.Find("Swing/Rain");
            // With no rain shader, the system keeps whatever material it already had.
            if (sh == null) return null;
            Material m = new Material(sh) { name = ps.name };
            m.SetFloat("_NearFade", nearFade);
            m.SetFloat("_FarFade", farFade);
            ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = m;
            var main = ps.main;
            // Each particle gets a random alpha between the two ends.
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 1f, 1f, alphaLo), new Color(1f, 1f, 1f, alphaHi));
            return m;
        }

        ParticleSystem FarRain()
        {
            GameObject go = new GameObject("RainFar");
            go.transform.SetParent(transform, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, UnityEngine.ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true; main.playOnAwake = false; main.maxParticles = 3000;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = 2.6f; main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.28f);
            var shape = ps.shape;
            // Drops spawn over a 280 × 280 box, with 2.6 s lifetimes to cover the longer fall from
            // 30 up.
            shape.shapeType = ParticleSystemShapeType.Box; shape.scale = new Vector3(280f, 1f, 280f);
            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.renderMode = ParticleSystemRenderMode.Stretch;
            rend.velocityScale = 0.14f; rend.lengthScale = 3f;
            rend.shadowCastingMode = ShadowCastingMode.Off;
            rend.receiveShadows = false;
            // A placeholder material until RainLook replaces it.
            rend.sharedMaterial = new Material(Shader.Find("Sprites/Default"));
            var em = ps.emission; em.rateOverTime = 0f;
            // Fades near at 25 and far at 140, and is far fainter than the near rain.
            _rainFarMat = RainLook(ps, 25f, 140f, 0.05f, 0.13f);
            // Without the rain shader the far layer is destroyed and left null.
            if (_rainFarMat == null) { Object.Destroy(go); return null; }
            ps.Play();
            return ps;
        }

        /// <summary>A looping rain cloud, world-simulated under a moving emitter.</summary>
        ParticleSystem Particles(string name, int max, bool streaks)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, UnityEngine.ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true; main.playOnAwake = false; main.maxParticles = max;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Streaks live 1.1 s; the other branch gives short-lived puffs.
            main.startLifetime = streaks ? 1.1f : 0.22f;
            main.startSpeed = 0f;
            main.startSize = streaks ? new ParticleSystem.MinMaxCurve(0.02f, 0.035f) : new ParticleSystem.MinMaxCurve(0.08f, 0.18f);
            main.startColor = streaks ? new Color(0.8f, 0.85f, 0.92f, 0.45f) : new Color(0.85f, 0.9f, 0.95f, 0.5f);
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = streaks ? new Vector3(46f, 1f, 46f) : new Vector3(28f, 0.05f, 28f);
            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = new Material(Shader.Find("Sprites/Default"));
            // Stretched by velocity, so streak length follows fall speed.
            if (streaks) { rend.renderMode = ParticleSystemRenderMode.Stretch; rend.velocityScale = 0.035f; rend.lengthScale = 1.5f; }
            else
            {
                var grow = ps.sizeOverLifetime; grow.enabled = true;
                grow.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.4f, 1f, 1.4f));
                var fade = ps.colorOverLifetime; fade.enabled = true;
                Gradient g = new Gradient();
                g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0.6f, 0f), new GradientAlphaKey(0f, 1f) });
                fade.color = g;
            }
            rend.shadowCastingMode = ShadowCastingMode.Off;
            ps.Play();
            return ps;
        }

        // AUTO, CLEAR, CLOUDY, RAIN, STORM, FOG
        public static readonly string[] Names = { "AUTO", "CLEAR", "CLOUDY", "RAIN", "STORM", "FOG" };

        /// <summary>The state a ROOM asks for, or -1 for none.</summary>
        public static int RoomState = -1;

        // Clear, cloudy, rain, storm, fog: the cloud, rain, storm and fog each eases toward.
        static readonly float[,] Targets = {
            { 0.08f, 0f, 0f, 0f }, { 0.7f, 0f, 0f, 0.15f }, { 0.85f, 0.7f, 0f, 0.25f },
            { 1f, 1f, 1f, 0.35f }, { 0.5f, 0f, 0f, 1f } };
        /// <summary>
        /// Timer weights for clear, cloudy, rain, storm and fog; they sum to 1.
        /// </summary>
        static readonly float[] Weights = { 0.42f, 0.22f, 0.18f, 0.09f, 0.09f };

        // The pixel light count held while a reflection probe renders, or -1 when none is held.
        static int _lightsHeld = -1;

        /// <summary>
        /// Cached property id for the per-frame sheen vector.
        /// </summary>
        static readonly int SheenId = Shader.PropertyToID("_SwingWetSheen");
        /// <summary>
        /// Every layer except 2, 5, 6 and 30.
        /// </summary>
        static readonly int RoofMask = ~((1 << 2) | (1 << 5) | (1 << 6) | (1 << 30));
        /// <summary>
        /// No bolt before 8 s of game time.
        /// </summary>
        float _nextBolt = 8f;
        /// <summary>
        /// -1 means no thunder is pending.
        /// </summary>
        float _thunderAt = -1f;
        Color _splashCol = Color.white;
        /// <summary>
        /// Starts at -1, so the first StepWet pushes the wet state.
        /// </summary>
        float _wetApplied = -1f;
        /// <summary>
        /// -1 means no probe capture is in flight.
        /// </summary>
        int _probeRender = -1;
        /// <summary>
        /// Starts at -1, so the first Roofed call casts its rays.
        /// </summary>
        float _roofAt = -1f;
        /// <summary>
        /// Created by the first StepSplashes call; Splash checks for them.
        /// </summary>
        ParticleSystem _crowns, _droplets;
        /// <summary>
        /// The fractional part of splashes still owed, capped at 90.
        /// </summary>
        float _splashDebt;
    }
}
