/*
 * Keeps a 0-100 clock that advances with real time and turns the shown hour into a 0..1 position
 * in a table of keyed looks, interpolating between the two keys that bracket it. Apply writes the
 * result into Unity's render settings, the directional light, per-slot copies of the city's
 * building materials, the road material and the lamp, signage, beacon, park and sea components,
 * then publishes the sun and lamp values as statics for other code. A borrowed hour can stand in
 * for the clock without stopping it. A separate flash level adds a fading brightness on top of the
 * fog and ambient colours Apply last wrote. The component spawns itself once after the first scene
 * loads, and Awake must build the facade copies before its first Apply so window emission has
 * materials to land on.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    // Owns the 0-100 clock. Drives the directional sun, ambient sky/equator/ground, fog,
    // window emission on the facade copies, the street lamps, signage, beacons, park and
    // sea - so the whole city agrees about what time it is.
    [DefaultExecutionOrder(-50)]
    public sealed partial class SwingTimeOfDay : MonoBehaviour
    {
        /// <summary>
        /// Subtracted per unscaled second, so a full flash of 1 reaches 0 after 1 / 3.2 = 0.3125 s.
        /// </summary>
        const float FlashDecayPerSecond = 3.2f;     // unscaled: the flash dies in roughly 300 ms
        static readonly Color FlashColor = new Color(0.75f, 0.85f, 1f);    // a touch cool
        /// <summary>
        /// While held, FlashSky is ignored and StepFlash re-pins _flash to this value every frame
        /// instead of decaying it.
        /// </summary>
        static float _flashHold = -1f;              // -1 releases; >= 0 pins the level (a dialog calling attention)

        /// <summary>
        /// Multiplies the ambient colours and the sun intensity in Apply and is published as
        /// LightLevel; an inspector change shows at the next Apply.
        /// </summary>
        [Range(0.1f, 1.5f)] public float lightLevel = 0.48f;
        /// <summary>
        /// 0 and 100 are the same moment, since Apply wraps the 0..1 value and the key table ends
        /// where it starts.
        /// </summary>
        [Range(0f, 100f)]   public float timeOfDay = 42f;
        /// <summary>
        /// Divides the fog density and raises the far-plane cap (7000 × reach);
        /// EnsureReachForIsland can only raise it.
        /// </summary>
        [Range(1f, 10f)]    public float skylineReach = 3.5f;
        /// <summary>
        /// Scales the ambient colours only, not the sun; negative values count as 0.
        /// </summary>
        [Range(1f, 6f)]     public float ambientFill = 1f;
        /// <summary>
        /// Road smoothness at full lamp-night, before wetness can raise it further.
        /// </summary>
        [Range(0f, 1f)]     public float roadNightSheen = 0.45f;
        /// <summary>
        /// Both park values go to SwingCentralPark.SetNight together with LampNight on every Apply.
        /// </summary>
        [Range(0f, 1f)]     public float parkNightDim = 0.45f;
        [Range(0f, 1f)]     public float parkNightDesaturate = 0.7f;

        /// <summary>
        /// Multiplies the fog density and divides the far clip distance in Apply, so density × far
        /// distance comes out the same as without it.
        /// </summary>
        const float U = 6.76f;

        /// <summary>
        /// Shown hour at the last Apply; Update compares against it to decide when to re-apply. It
        /// is -1 until the first Apply.
        /// </summary>
        float _applied = -1f;
        float _borrowed = -1f;   // the hour on display while the clock is borrowed; negative means "not borrowed"

        // Sun and light level for everything that is not the clock.
        public static float LightLevel { get; private set; } = 0.48f;
        /// <summary>
        /// These three change only when a directional light was found; otherwise they keep their
        /// initial values.
        /// </summary>
        public static Quaternion LightRotation { get; private set; } = Quaternion.identity;
        public static Color LightColor { get; private set; } = Color.white;
        public static float LightIntensity { get; private set; } = 1f;

        /// <summary>
        /// Found by Resolve as the first directional light returned, with no ordering among
        /// several.
        /// </summary>
        Light _sun;
        Camera _cam;
        SwingCityGenerator _city;
        SwingPostFX _fx;
        /// <summary>
        /// One runtime copy per building-material slot, indexed like _city.buildingMaterials, with
        /// null where the source slot is null.
        /// </summary>
        Material[] _facadeCopies;
        Material[] _timesFacadeCopies;      // the same walls, lifted - only Times Square takes one
        const float TimesWindowBoost = 2.4f;

        SwingStreetLamps _lamps;
        SwingOcean _ocean;
        SwingSignage _signs;
        SwingBeacons _beac;

        /// <summary>
        /// _roadDry is taken from the road material the first time Apply finds it, so wet darkening
        /// always starts from that colour.
        /// </summary>
        Color _roadDry;
        bool _roadDrySet;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Spawn()
        {
            // Without the guard the clock comes up twice.
            if (FindAnyObjectByType<SwingTimeOfDay>() != null) return;
            // The object outlives scene loads, so the clock and its material copies stay alive
            // after the first scene is replaced.
            var go = new GameObject("~SwingTimeOfDay");
            DontDestroyOnLoad(go);
            go.AddComponent<SwingTimeOfDay>();
        }
        static float _flash;        // 0..1: how much the next frame borrows from a flash
        /// <summary>
        /// Lets StepFlash run one more frame after _flash reaches 0, which writes the base colours
        /// back at fl = 0.
        /// </summary>
        float _flashPrev;
        Color _baseFogColor;        // exactly what Apply handed the surround
        /// <summary>
        /// The ambient colours as Apply left them, so the flash always blends from the unflashed
        /// values and never compounds.
        /// </summary>
        Color _baseAmbSky, _baseAmbEquator, _baseAmbGround;

        public void EnsureReachForIsland(float halfDiagonalSource)
        {
            // Example: 13536 gives 2; anything below 6768 gives 1 and anything above 27072 gives
            // 4. The reach is only raised, and Apply runs at once so the fog and far plane follow.
            float wanted = Mathf.Clamp(halfDiagonalSource / 6768f, 1f, 4f);
            if (wanted > skylineReach) { skylineReach = wanted; Apply(Shown / 100f); }
        }

        /// <summary>
        /// Unpacks 0xRRGGBB into a colour with alpha 1; any bits above the low 24 are ignored.
        /// </summary>
        static Color Hex(int rgb) => new Color(
            ((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f, 1f);

        /// <summary>
        /// Builds an extra key at t: the lighting fields are interpolated between a and b at c = (t
        /// − a.t)/(b.t − a.t), while fog, zen and anti are given explicitly. Example: t 0.28
        /// between 0.18 and 0.42 gives c ≈ 0.417, so sI = 1.1 + 1.2 × 0.417 = 1.6.
        /// </summary>
        static Key Between(Key a, Key b, float t, int fog, int zen, int anti)
        {
            float c = (t - a.t) / (b.t - a.t);
            return new Key
            {
                t = t, fog = Hex(fog), zen = Hex(zen), anti = Hex(anti),
                hSky  = Color.Lerp(a.hSky,  b.hSky,  c),
                hGnd  = Color.Lerp(a.hGnd,  b.hGnd,  c),
                sun   = Color.Lerp(a.sun,   b.sun,   c),
                winE  = Color.Lerp(a.winE,  b.winE,  c),
                hI    = Mathf.Lerp(a.hI,   b.hI,   c),
                sI    = Mathf.Lerp(a.sI,   b.sI,   c),
                ambI  = Mathf.Lerp(a.ambI, b.ambI, c),
                winI  = Mathf.Lerp(a.winI, b.winI, c),
                fogD  = Mathf.Lerp(a.fogD, b.fogD, c),
                lampI = Mathf.Lerp(a.lampI, b.lampI, c),
                ocT   = Mathf.Lerp(a.ocT, b.ocT, c),
                sunOffset = Vector3.Lerp(a.sunOffset, b.sunOffset, c)
            };
        }

        /// <summary>
        /// The window emission from the last Apply, before the Times Square boost.
        /// </summary>
        public static Color WindowEmission { get; private set; }

        // Publishes the share of lit windows (all, offices, shops) for the current hour.
        static void PublishOccupancy(float t)
        {
            // Example: t 0.66 falls halfway between rows 0.62 and 0.7, giving lit share (0.8 +
            // 1.3)/2 = 1.05, offices 0.4 and shops 0.575. The last row is the fallback, and the
            // rows must be in ascending x.
            t = Mathf.Repeat(t, 1f);
            Vector4 o = Occupancy[Occupancy.Length - 1];
            for (int i = 1; i < Occupancy.Length; i++)
                if (t <= Occupancy[i].x)
                {
                    Vector4 a = Occupancy[i - 1], b = Occupancy[i];
                    o = Vector4.Lerp(a, b, Mathf.InverseLerp(a.x, b.x, t));
                    break;
                }
            // Each value is floored at 0.002, so hours whose row holds 0 still publish a small
            // positive share.
            Shader.SetGlobalFloat(LitShareId,  Mathf.Max(0.002f, o.y));
            Shader.SetGlobalFloat(OfficeLitId, Mathf.Max(0.002f, o.z));
            Shader.SetGlobalFloat(ShopLitId,   Mathf.Max(0.002f, o.w));
        }
        static readonly int LitShareId  = Shader.PropertyToID("_SwingLitShare");
        static readonly int OfficeLitId = Shader.PropertyToID("_SwingOfficeLit");
        static readonly int ShopLitId   = Shader.PropertyToID("_SwingShopLit");

        // The clock's ambient sky colour at the given hour (0..1).
        public static Color SkyAt(float t01)
        {
            // Uses the same bracketing search as Apply but returns the raw key colour, without
            // intensity, light level, fill or weather scaling.
            t01 = Mathf.Repeat(t01, 1f);
            Key a = Keys[Keys.Length - 2], b = Keys[Keys.Length - 1];
            for (int i = 0; i < Keys.Length - 1; i++)
                if (t01 >= Keys[i].t && t01 <= Keys[i + 1].t) { a = Keys[i]; b = Keys[i + 1]; break; }
            return Color.Lerp(a.hSky, b.hSky, Mathf.InverseLerp(a.t, b.t, t01));
        }

        // One place the in-game clock writes through, so the sun and the fog move together.
        public void SetTOD(float v) { timeOfDay = Mathf.Clamp(v, 0, 100); Apply(Shown / 100f); }
        public float GetTOD() => timeOfDay;

        /// <summary>
        /// Everything visual reads this: the borrowed hour wins while it is 0 or more, and the
        /// clock keeps running underneath.
        /// </summary>
        float Shown => _borrowed >= 0f ? _borrowed : timeOfDay;

        // Show a borrowed hour instead of the clock. -1 gives it back.
        public void Show(float hour)
        {
            // Any negative hour releases; other hours clamp to 0..100. Apply runs at once rather
            // than waiting for Update.
            _borrowed = hour < 0f ? -1f : Mathf.Clamp(hour, 0f, 100f);
            Apply(Shown / 100f);
        }
        public float ShownHour => Shown;
        public float Borrowed => _borrowed;

        // A brightness spike that the next frames fade out. It only ever ADDS, and the
        // fade runs on unscaled time so it also works while the game is paused.
        public static void FlashSky(float strength)
        {
            if (_flashHold >= 0) return;     // the dialog owns the light until it answers
            // Strengths add up and clamp at 1, and a negative strength adds nothing. Example: 0.6
            // then 0.7 in the same frame gives 1.
            _flash = Mathf.Clamp01(_flash + Mathf.Max(0f, strength));
            SwingReplay.NoteFlash(_flash);
        }

        // Holds the flash at a level for as long as a dialog is open.
        // A negative level releases.
        public static void HoldFlash(float level)
        {
            // Pinning sets _flash at once. Releasing zeroes it, and StepFlash restores the base
            // colours on its next frame through _flashPrev. Releasing when nothing is held changes
            // nothing.
            if (level >= 0f) { _flashHold = Mathf.Clamp01(level); _flash = _flashHold; }
            else if (_flashHold >= 0f) { _flashHold = -1f; _flash = 0f; }
        }

        public static float SkyFlash => _flash;

        void Awake()
        {
            // Four cascades split at 1.2 %, 4.5 % and 16 % of this shadow distance.
            UnityEngine.QualitySettings.shadowDistance = SwingRenderPath.ShadowFar;
            UnityEngine.QualitySettings.shadows = UnityEngine.ShadowQuality.All;
            UnityEngine.QualitySettings.shadowResolution = UnityEngine.ShadowResolution.High;
            UnityEngine.QualitySettings.shadowProjection = UnityEngine.ShadowProjection.StableFit;
            UnityEngine.QualitySettings.shadowCascades = 4;
            UnityEngine.QualitySettings.shadowCascade4Split = new Vector3(0.012f, 0.045f, 0.16f);
            // Order matters: the facade copies need the city from Resolve, and Apply needs the
            // copies to set window emission.
            Resolve();
            BuildFacadeCopies();
            Apply(Shown / 100f);
        }

        void OnDestroy()
        {
            // The copies were created with new Material, so they are destroyed here together with
            // the component.
            DestroyMaterials(_facadeCopies);
            DestroyMaterials(_timesFacadeCopies);
        }

        void Resolve()
        {
            // Each reference is looked up only while missing. Unity's null test also treats
            // destroyed objects as missing, so a replaced camera or city is found again on the
            // next call.
            if (!_cam) _cam = Camera.main;
            if (!_city) _city = FindAnyObjectByType<SwingCityGenerator>();
            if (!_fx) _fx = FindAnyObjectByType<SwingPostFX>();
            if (!_sun)
                foreach (var l in FindObjectsByType<Light>(FindObjectsSortMode.None))
                    if (l.type == LightType.Directional) { _sun = l; break; }
        }

        void BuildFacadeCopies()
        {
            // Without the city's material list nothing is rebuilt and any old copies are kept.
            if (!_city || _city.buildingMaterials == null) return;
            var mats = _city.buildingMaterials;
            // Old copies are destroyed before the arrays are replaced, so a rebuild leaves no
            // materials behind.
            DestroyMaterials(_facadeCopies);
            DestroyMaterials(_timesFacadeCopies);
            _facadeCopies = new Material[mats.Length];
            _timesFacadeCopies = new Material[mats.Length];
            var facadeShader = Shader.Find("Swing/FacadeInterior");
            for (int i = 0; i < mats.Length; i++)
            {
                // Null source slots leave null copies, which BindFacadeRenderers and
                // ApplyFacadeEmission skip.
                if (!mats[i]) continue;
                _facadeCopies[i] = new Material(mats[i]) { name = mats[i].name + " (tod)" };
                _timesFacadeCopies[i] = new Material(mats[i]) { name = mats[i].name + " (times tod)" };
                // If the facade shader is not found, the copies keep the source shader and get no
                // seed or grain registration.
                if (facadeShader != null)
                {
                    _facadeCopies[i].shader = facadeShader;
                    // Each slot and set gets its own _Seed value; for example, slot 2 gets 7.4 in
                    // the normal set and 18.4 in the Times Square set.
                    _facadeCopies[i].SetFloat("_Seed", i * 3.7f);
                    // The bump depth falls back to 1 when the source material has no _BumpScale.
                    float depth = mats[i].HasProperty("_BumpScale") ? mats[i].GetFloat("_BumpScale") : 1f;
                    SwingSurfaceGrain.Register(_facadeCopies[i], "_BumpScale", depth, false);
                    _timesFacadeCopies[i].shader = facadeShader;
                    _timesFacadeCopies[i].SetFloat("_Seed", i * 3.7f + 11f);
                    SwingSurfaceGrain.Register(_timesFacadeCopies[i], "_BumpScale", depth, false);
                }
                // Tint = unified / raw per channel, with raw floored at 0.05 and the result
                // clamped to 0..1.6. Slots past the four FacadeBases entries use mid grey.
                var rawAlbedo = i < FacadeBases.Length ? FacadeBases[i] : new Color(0.6f, 0.6f, 0.6f);
                var unified = SwingCityLook.Unify(rawAlbedo, 0.28f);
                var tint = new Color(
                    Mathf.Clamp(unified.r / Mathf.Max(0.05f, rawAlbedo.r), 0f, 1.6f),
                    Mathf.Clamp(unified.g / Mathf.Max(0.05f, rawAlbedo.g), 0f, 1.6f),
                    Mathf.Clamp(unified.b / Mathf.Max(0.05f, rawAlbedo.b), 0f, 1.6f), 1f);
                foreach (var instance in new[] { _facadeCopies[i], _timesFacadeCopies[i] })
                {
                    instance.SetColor("_Color", tint);
                    // _Office is 1 only for slot 2.
                    instance.SetFloat("_Office", i == 2 ? 1f : 0f);
                    SwingCityLook.UnifySurface(instance, 0.22f);
                    // Times Square copies get 0.7 in UnifyGlass, the normal copies 0.45.
                    SwingCityLook.UnifyGlass(instance,
                        instance == _timesFacadeCopies[i] ? 0.7f : 0.45f);
                }
            }
            // Renderers are rebound after every rebuild, so none keeps pointing at a destroyed
            // copy.
            BindFacadeRenderers();
        }

        // Bind the current copies by SOURCE slot, not by old-copy renderer membership.
        // Rewriting a previous copy into the next copy is unsafe when an edit has
        // changed the slot order or multiplicity, because it can copy the same
        // original twice and leave another original with two renderers.
        void BindFacadeRenderers()
        {
            if (!_city || _city.buildingMaterials == null || _facadeCopies == null) return;
            var source = _city.buildingMaterials;
            // Scans every MeshRenderer in the scene on each call.
            foreach (var renderer in FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
            {
                // Renderers carrying SwingTimesSquareFacade take the Times Square set; all others
                // take the normal set.
                var target = renderer.GetComponent<SwingTimesSquareFacade>() != null
                                 ? _timesFacadeCopies : _facadeCopies;
                var materials = renderer.sharedMaterials;
                bool changed = false;
                // A material matches slot i when it is the source or either copy of it, so a
                // renderer can move between sets and rebinding can be repeated.
                for (int m = 0; m < materials.Length; m++)
                for (int i = 0; i < source.Length; i++)
                    if (materials[m] == source[i] || materials[m] == _facadeCopies[i]
                        || materials[m] == _timesFacadeCopies[i])
                    {
                        // If slot i has no copy because its source is null, the search goes on
                        // with the next i instead of stopping.
                        if (!target[i]) continue;
                        if (materials[m] != target[i])
                        {
                            materials[m] = target[i];
                            changed = true;
                        }
                        break;
                    }
                // Written back only when something changed, since sharedMaterials hands out a copy
                // of the array.
                if (changed) renderer.sharedMaterials = materials;
            }
        }

        public void RefreshCityFacades()
        {
            Resolve();
            // Without a city or its material list nothing is rebound or re-applied.
            if (!_city || _city.buildingMaterials == null) return;
            // Rebuild the copies only when the slots changed; otherwise just bind
            // newly spawned renderers to the existing copies.
            if (_facadeCopies != null
                && _facadeCopies.Length == _city.buildingMaterials.Length
                && _timesFacadeCopies != null)
            {
                BindFacadeRenderers();
                Apply(Shown / 100f);
                return;
            }
            BuildFacadeCopies();
            Apply(Shown / 100f);
        }

        static void DestroyMaterials(Material[] materials)
        {
            // Null arrays and null entries are skipped.
            if (materials == null) return;
            foreach (var material in materials)
                if (material) Destroy(material);
        }

        void Update()
        {
            // A real day takes SwingWeather.DayMinutes minutes.
            if (SwingWeather.DayMinutes > 0.01f && !SwingHomeScreen.HudSuppressed)
            {
                // Example: DayMinutes 20 gives 100 / 1200 ≈ 0.083 units per second on scaled time.
                // The clock wraps at 100 and stands still while the HUD is suppressed or
                // DayMinutes is 0.01 or less.
                float perSecond = 100f / (SwingWeather.DayMinutes * 60f);
                timeOfDay = Mathf.Repeat(timeOfDay + Time.deltaTime * perSecond, 100f);
            }
            // Re-apply only once the hour has moved far enough, or when asked to.
            if (Mathf.Abs(Mathf.DeltaAngle(_applied * 3.6f, Shown * 3.6f)) > 0.07f || _reapply)
            {
                // The hours are turned into degrees (× 3.6) so DeltaAngle measures across the
                // wrap, so 99.99 to 0.01 counts as 0.072°. The 0.07° threshold is about 0.019
                // clock units, so at 0.083 units per second Apply runs roughly every 0.23 s.
                _reapply = false;
                Resolve();
                Apply(Shown / 100f);
            }
            // Runs after any Apply, so the flash lands on top of freshly written base colours.
            StepFlash();
        }

        // Re-derive the clock-driven lights on the next update.
        public void Reapply() => _reapply = true;
        bool _reapply;
        /// <summary>
        /// Decays the flash on unscaled time and blends the camera background, SwingSky and the sky
        /// and equator ambient from the Apply base colours toward FlashColor by flash × brightness.
        /// </summary>
        void StepFlash()
        {
            // Skips the work once both this and the previous frame are at 0.
            if (_flash <= 0f && _flashPrev <= 0f) return;
            // A hold pins the level (a dialog calling attention).
            _flash = _flashHold >= 0f ? _flashHold
                     : Mathf.Max(0f, _flash - FlashDecayPerSecond * Time.unscaledDeltaTime);
            // The flash is strongest when the lamps are on and weaker by day.
            float bright = Mathf.Lerp(0.3f, 1f, Mathf.Clamp01(LampNight));
            // Example: a flash of 1 at noon (LampNight 0) gives fl 0.3; at full night it gives 1.
            float fl = _flash * bright;
            if (_cam) _cam.backgroundColor = Color.Lerp(_baseFogColor, FlashColor, fl);
            SwingSky.Flash(fl);
            // The targets add FlashColor onto the base, so at fl 1 the ambient sky becomes base +
            // FlashColor and the equator becomes base + 0.7 × FlashColor.
            RenderSettings.ambientSkyColor    = Color.Lerp(_baseAmbSky,    _baseAmbSky    + FlashColor,        fl);
            RenderSettings.ambientEquatorColor= Color.Lerp(_baseAmbEquator,_baseAmbEquator+ FlashColor * 0.7f, fl);
            _flashPrev = _flash;
        }

        /// <summary>
        /// Finds the pair of Keys that brackets the 0..1 hour and interpolates each channel at f.
        /// It then writes the sky, fog, camera, ambient, sun, windows, lamps and roads in that
        /// order, and stores the base colours StepFlash blends from.
        /// </summary>
        void Apply(float t)
        {
            // Stores the shown hour rather than t, so Update's threshold compares values on the
            // same 0..100 scale.
            _applied = Shown;
            LightLevel = lightLevel;
            t = Mathf.Repeat(t, 1f);

            int n = Keys.Length;
            // The last pair is the fallback when no pair brackets t; f is 0 when the two keys
            // share a time.
            Key a = Keys[n - 2], b = Keys[n - 1];
            for (int i = 0; i < n - 1; i++)
                if (t >= Keys[i].t && t <= Keys[i + 1].t) { a = Keys[i]; b = Keys[i + 1]; break; }
            float f = Mathf.Approximately(b.t, a.t) ? 0f : (t - a.t) / (b.t - a.t);

            // ---- the sky ----------------------------------------------------------
            // RenderSettings.skybox must BE the generated material, whatever the old value was.
            var skyMat = SwingSky.Material;
            if (RenderSettings.skybox != skyMat) RenderSettings.skybox = skyMat;

            // Reflections are switched to a custom source with no texture and zero intensity.
            RenderSettings.defaultReflectionMode = DefaultReflectionMode.Custom;
            RenderSettings.customReflectionTexture = null;
            RenderSettings.reflectionIntensity = 0f;

            // ---- fog --------------------------------------------------------------
            Color fc = Color.Lerp(a.fog, b.fog, f);
            float fd = Mathf.Lerp(a.fogD, b.fogD, f);
            // A wider city thins the fog.
            float reach = Mathf.Max(0.01f, skylineReach);
            // Example at noon: fogD 0.00045 / reach 3.5 ≈ 0.000129.
            float distanceFog = fd / reach;

            // Unity's built-in fog is off when the render path does fog as a post pass; colour and
            // density are written either way.
            RenderSettings.fog = !SwingRenderPath.FogIsPostPass;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            // Overcast and fog lay a murk over the sky: the surround falls to a grey-blue
            // scaled by the sky's own brightness.
            fc = Color.Lerp(fc, new Color(0.55f, 0.58f, 0.62f) * Mathf.Max(0.25f, fc.grayscale * 1.6f),
                SwingWeather.Cloud * 0.5f + SwingWeather.Fog * 0.3f);
            // The murk weight is Cloud × 0.5 + Fog × 0.3, so full cloud and fog give 0.8. The grey
            // target's brightness is floored at 0.25.
            RenderSettings.fogColor = fc;
            // Full rain adds 1.2 to the weather factor, storm 1.5 and fog 5. Noon in clear
            // weather: 0.000129 × 6.76 ≈ 0.00087.
            RenderSettings.fogDensity = distanceFog * U
                * (1f + 1.2f * SwingWeather.Rain + 1.5f * SwingWeather.Storm + 5f * SwingWeather.Fog);
            SwingDeferredFog.SyncTransparentFog();
            PublishSky(t, a, b, f, fc);

            if (_cam)
            {
                // A solid colour is used only when SwingSky has no material.
                _cam.clearFlags = skyMat ? CameraClearFlags.Skybox : CameraClearFlags.SolidColor;
                _cam.backgroundColor = fc;  // the background is RenderSettings.fogColor, so they can never disagree
                // Nothing meaningful lies beyond the fog's reach; adjust only past a small
                // step so the far plane does not churn while the clock idles.
                float needWorld = Mathf.Clamp(2.63f / Mathf.Max(1e-6f, distanceFog), 1200f, 7000f * reach);
                // Noon example: 2.63 / 0.000129 ≈ 20450, under the cap 7000 × 3.5 = 24500, so farU
                // ≈ 3025. The plane moves only when it differs by more than 1 / U.
                float farU = needWorld / U;
                if (Mathf.Abs(_cam.farClipPlane - farU) > 1f / U) _cam.farClipPlane = farU;
            }

            // ---- ambient + sun ----------------------------------------------------
            float hI = Mathf.Lerp(a.hI, b.hI, f);
            float ambI = Mathf.Lerp(a.ambI, b.ambI, f);

            // ambientFill and lightLevel scale all three ambient terms, while the sun below uses
            // lightLevel only.
            float dim = Mathf.Max(0f, ambientFill);
            Color hSky = Color.Lerp(a.hSky, b.hSky, f) * (hI * lightLevel * dim);
            Color hGnd = Color.Lerp(a.hGnd, b.hGnd, f) * (hI * lightLevel * dim);
            Color amb  = AmbientTint * (ambI * lightLevel * dim);

            // Cloud and storm dim the ambient.
            float overcast = 1f - 0.3f * SwingWeather.Cloud - 0.15f * SwingWeather.Storm;
            // Full cloud and storm leave 1 − 0.3 − 0.15 = 0.55 of the ambient.
            Color skyC = hSky * overcast, gndC = hGnd * overcast, amb2 = amb * overcast;

            RenderSettings.ambientMode            = AmbientMode.Trilight;
            RenderSettings.ambientSkyColor        = skyC + amb2;
            // The equator is the midpoint of sky and ground, and the tint is added to all three
            // colours.
            RenderSettings.ambientEquatorColor    = Color.Lerp(skyC, gndC, 0.5f) + amb2;
            RenderSettings.ambientGroundColor     = gndC + amb2;

            if (_sun)
            {
                _sun.color = Color.Lerp(a.sun, b.sun, f);
                // Full cloud and storm leave 1 − 0.65 − 0.2 = 0.15 of the sun.
                _sun.intensity = Mathf.Lerp(a.sI, b.sI, f) * lightLevel
                                 * (1f - 0.65f * SwingWeather.Cloud - 0.2f * SwingWeather.Storm);
                Vector3 off = Vector3.Lerp(a.sunOffset, b.sunOffset, f);
                // The light faces from the offset back toward the origin. A near-zero offset keeps
                // the previous rotation rather than calling LookRotation with a zero vector.
                if (off.sqrMagnitude > 1e-4f) _sun.transform.rotation = Quaternion.LookRotation(-off.normalized, Vector3.up);
                LightRotation = _sun.transform.rotation;
                LightColor = _sun.color;
                LightIntensity = _sun.intensity;
            }

            // ---- window glow (shared by the whole facade set) ---------------------
            Color win = Color.Lerp(a.winE, b.winE, f) * Mathf.Lerp(a.winI, b.winI, f);
            // Times Square copies get 2.4 × this colour.
            WindowEmission = win;
            ApplyFacadeEmission(_facadeCopies, win);
            ApplyFacadeEmission(_timesFacadeCopies, win * TimesWindowBoost);

            // ---- lamps + roads ----------------------------------------------------
            if (!_lamps) _lamps = FindAnyObjectByType<SwingStreetLamps>();
            // A bake is requested on every Apply.
            SwingLightBake.RequestBake();
            // LampNight drives the flash brightness, the apartment shell, road sheen, park, lamps,
            // signage and beacons.
            LampNight = Mathf.Lerp(a.lampI, b.lampI, f);
            SwingApartment.PullShellNight(LampNight);
            PublishOccupancy(t);

            var road = _city ? _city.RoadSurfaceMaterial : null;
            if (road)
            {
                // Wet roads shine and darken.
                float sheen = Mathf.Max(roadNightSheen * LampNight,
                    0.82f * SwingWeather.Wet);
                // Snapshot the dry colour once, so the wet darkening never compounds.
                if (!_roadDrySet) { _roadDry = road.color; _roadDrySet = true; }
                // Full wetness leaves 0.68 of the dry colour. The sheen is the larger of
                // roadNightSheen × LampNight and 0.82 × Wet.
                road.color = _roadDry * Mathf.Lerp(1f, 0.68f, SwingWeather.Wet);
                // Whichever of the two smoothness names the road's shader has is written.
                if (road.HasProperty("_Glossiness")) road.SetFloat("_Glossiness", sheen);
                if (road.HasProperty("_Smoothness")) road.SetFloat("_Smoothness", sheen);
            }

            SwingCentralPark.SetNight(LampNight, parkNightDim, parkNightDesaturate);
            if (_lamps) _lamps.SetNight(LampNight);
            if (!_signs) _signs = FindAnyObjectByType<SwingSignage>();
            if (_signs) _signs.SetNight(LampNight);
            if (!_beac) _beac = FindAnyObjectByType<SwingBeacons>();
            if (_beac) _beac.SetNight(LampNight);
            if (!_ocean) _ocean = FindAnyObjectByType<SwingOcean>();
            // The sea gets the murked fog colour and the interpolated sea tone.
            if (_ocean) _ocean.ApplyTimeOfDay(fc, Mathf.Lerp(a.ocT, b.ocT, f));

            // Taken last, after every ambient write, so StepFlash blends from exactly these
            // values.
            _baseFogColor = fc;
            _baseAmbSky = RenderSettings.ambientSkyColor;
            _baseAmbEquator = RenderSettings.ambientEquatorColor;
            _baseAmbGround = RenderSettings.ambientGroundColor;
        }

        static void ApplyFacadeEmission(Material[] materials, Color emission)
        {
            if (materials == null) return;
            // A material gets emission only if the colour is not black and it has an emission map
            // assigned; otherwise it is set to black. The _EMISSION keyword and the GI flags
            // follow that result, and materials without _EmissionColor are left as they are.
            bool lit = emission.maxColorComponent > 1e-4f;
            foreach (var material in materials)
            {
                if (!material || !material.HasProperty("_EmissionColor")) continue;
                bool hasMap = material.HasProperty("_EmissionMap") && material.GetTexture("_EmissionMap") != null;
                var emissive = lit && hasMap ? emission : Color.black;
                if (emissive.maxColorComponent > 1e-4f) material.EnableKeyword("_EMISSION");
                else material.DisableKeyword("_EMISSION");
                material.globalIlluminationFlags = emissive.maxColorComponent > 1e-4f
                    ? MaterialGlobalIlluminationFlags.RealtimeEmissive
                    : MaterialGlobalIlluminationFlags.EmissiveIsBlack;
                material.SetColor("_EmissionColor", emissive);
            }
        }

        // ---- ACES fit ----------------------------------------------------------
        static Vector3 Mul(float[,] m, Vector3 v) =>
            new Vector3(m[0, 0] * v.x + m[0, 1] * v.y + m[0, 2] * v.z,
                        m[1, 0] * v.x + m[1, 1] * v.y + m[1, 2] * v.z,
                        m[2, 0] * v.x + m[2, 1] * v.y + m[2, 2] * v.z);

        /// <summary>
        /// Solves m·x = rhs by multiplying rhs by the adjugate of m over its determinant; a
        /// determinant under 1e-9 returns rhs unchanged.
        /// </summary>
        static Vector3 Solve3(float[,] m, Vector3 rhs)
        {
            float a = m[0, 0], b = m[0, 1], c = m[0, 2];
            float d = m[1, 0], e = m[1, 1], f = m[1, 2];
            float g = m[2, 0], h = m[2, 1], k = m[2, 2];
            float det = a * (e * k - f * h) - b * (d * k - f * g) + c * (d * h - e * g);
            if (Mathf.Abs(det) < 1e-9f) return rhs;
            float id = 1f / det;
            return Mul(new[,] {
                { (e * k - f * h) * id, (c * h - b * k) * id, (b * f - c * e) * id },
                { (f * g - d * k) * id, (a * k - c * g) * id, (c * d - a * f) * id },
                { (d * h - e * g) * id, (b * g - a * h) * id, (a * e - b * d) * id } }, rhs);
        }

        // Inverse of the rational tone curve fit, solved as a quadratic per channel.
        static float InvFit(float y)
        {
            // Clamping y below 1 keeps A = 1 − 0.983729y positive, at about 0.0164 or more.
            y = Mathf.Clamp(y, 0f, 0.9999f);
            // A, B and C come from y = (x² + 0.0245786x − 0.000090537) / (0.983729x² + 0.432951x +
            // 0.238081) rearranged to Ax² + Bx + C = 0. The larger root is taken, and negative
            // results clamp to 0.
            float A = 1f - 0.983729f * y, B = 0.0245786f - 0.432951f * y, C = -0.000090537f - 0.238081f * y;
            // With A near 0 the equation is linear, so x = −C / B.
            if (Mathf.Abs(A) < 1e-7f) return Mathf.Abs(B) < 1e-7f ? 0f : -C / B;
            float disc = B * B - 4f * A * C;
            return disc < 0f ? 0f : Mathf.Max(0f, (-B + Mathf.Sqrt(disc)) / (2f * A));
        }

        // post-ACES colour -> the working colour that ACES renders to that colour.
        static Color InverseACES(Color target, float exposure)
        {
            // Undoes each stage in reverse: the output matrix, the curve per channel, then the
            // input matrix, and finally divides by exposure / 0.6 and floors negatives at 0.
            // Example: exposure 0.6 divides by 1, and exposure 1.2 halves the result.
            var v = new Vector3(target.r, target.g, target.b);
            v = Solve3(AcesOut, v);
            v = new Vector3(InvFit(v.x), InvFit(v.y), InvFit(v.z));
            v = Solve3(AcesIn, v);
            float exp = Mathf.Max(1e-4f, exposure / 0.6f);
            return new Color(Mathf.Max(0f, v.x / exp), Mathf.Max(0f, v.y / exp), Mathf.Max(0f, v.z / exp), 1f);
        }
        /// <summary>
        /// AcesIn comes before the curve and AcesOut after it, which is why InverseACES solves
        /// against AcesOut first.
        /// </summary>
        static readonly float[,] AcesIn  = {{ 0.59719f, 0.35458f, 0.04823f }, { 0.07600f, 0.90834f, 0.01566f }, { 0.02840f, 0.13383f, 0.83777f }};
        static readonly float[,] AcesOut = {{ 1.60475f,-0.53108f,-0.07367f }, {-0.10208f, 1.10813f,-0.00605f }, {-0.00327f,-0.07276f, 1.07602f }};

        // ---------------------------------------------------------------------------

        static Color Murk(Color c, ref MurkWeights a) =>
            Color.Lerp(c, new Color(0.55f, 0.58f, 0.62f) * Mathf.Max(0.25f, c.grayscale * 1.6f), a.murk);
        struct MurkWeights { public float murk; }

        // ---------------------------------------------------------------------------

        struct Key
        {
            /// <summary>
            /// Position in the day, 0..1; Keys must be in ascending t for the bracketing search.
            /// </summary>
            public float t;
            public Color fog;       // fog and camera background
            public Color hSky;      // ambientSkyColor
            public Color hGnd;      // ambientGroundColor
            public Color sun;       // sun colour
            public Color winE;      // emission colour
            public float hI;        // ambient multiplier (sky+ground)
            public float sI;        // sun intensity multiplier
            public float ambI;      // ambient tint multiplier
            public float winI;      // window emission multiplier
            public float fogD;      // distance-fog strength
            public float lampI;     // 1 = lamps fully on
            public float ocT;       // sea tone
            public Vector3 sunOffset; // where the sun sits
            public Color zen;       // skybox zenith
            public Color anti;
        }

        /// <summary>
        /// The keys at t = 0 and t = 1 hold identical values, so the day wraps without a jump.
        /// </summary>
        static readonly Key[] Authored =
        {
            new Key { t = 0f,    fog = Hex(0x0B1428), hSky = Hex(0x22304F), hGnd = Hex(0x232B3E), hI = 0.66f, sun = Hex(0x9FB4EE), sI = 0.46f, ambI = 0.42f,
                      sunOffset = new Vector3(200f, 300f, 100f),   winE = Hex(0xFFF1D6), winI = 1.25f, fogD = 0.00058f, lampI = 1f,    ocT = 0.3f,  zen = Hex(0x03060F), anti = Hex(0x0B1428) },
            new Key { t = 0.1f,  fog = Hex(0x3A2440), hSky = Hex(0x5A4A78), hGnd = Hex(0x34303E), hI = 0.85f, sun = Hex(0xD08A90), sI = 0.6f,  ambI = 0.5f,
                      sunOffset = new Vector3(-500f, 120f, 300f),  winE = Hex(0xFFF0D0), winI = 0.9f,  fogD = 0.00055f, lampI = 0.8f,  ocT = 0.36f, zen = Hex(0x0D1430), anti = Hex(0x151A36) },
            new Key { t = 0.18f, fog = Hex(0xC04818), hSky = Hex(0xF09050), hGnd = Hex(0x604830), hI = 0.65f, sun = Hex(0xFF8420), sI = 1.1f,  ambI = 0.22f,
                      sunOffset = new Vector3(-700f, 50f, 400f),   winE = Hex(0xFFE4BC), winI = 0.42f, fogD = 0.00052f, lampI = 0.22f, ocT = 0.42f, zen = Hex(0x35507E), anti = Hex(0x6C7AA0) },
            new Key { t = 0.42f, fog = Hex(0xBCD6F0), hSky = Hex(0xCFE6FF), hGnd = Hex(0x9A938A), hI = 1.35f, sun = Hex(0xFFF3DA), sI = 2.3f,  ambI = 0.1f,
                      sunOffset = new Vector3(-260f, 520f, 200f),  winE = Hex(0x000000), winI = 0f,    fogD = 0.00045f, lampI = 0f,    ocT = 0.55f, zen = Hex(0x3F78C0), anti = Hex(0xBCD6F0) },
            new Key { t = 0.62f, fog = Hex(0xA03010), hSky = Hex(0xE05030), hGnd = Hex(0x703020), hI = 0.75f, sun = Hex(0xFF5520), sI = 1.5f,  ambI = 0.24f,
                      sunOffset = new Vector3(700f, 60f, -300f),   winE = Hex(0xFFDCAE), winI = 0.4f,  fogD = 0.00052f, lampI = 0.3f,  ocT = 0.45f, zen = Hex(0x2C4478), anti = Hex(0x6E6490) },
            new Key { t = 0.7f,  fog = Hex(0x4A1A3A), hSky = Hex(0x6A3A70), hGnd = Hex(0x3A2A40), hI = 0.9f,  sun = Hex(0xC070A0), sI = 0.6f,  ambI = 0.52f,
                      sunOffset = new Vector3(600f, 140f, -200f),  winE = Hex(0xFFE8C8), winI = 0.9f,  fogD = 0.00054f, lampI = 0.85f, ocT = 0.38f, zen = Hex(0x0E1330), anti = Hex(0x1E1A3C) },
            new Key { t = 0.8f,  fog = Hex(0x120620), hSky = Hex(0x2B2050), hGnd = Hex(0x262038), hI = 0.66f, sun = Hex(0x8F8AE2), sI = 0.46f, ambI = 0.42f,
                      sunOffset = new Vector3(200f, 300f, 100f),   winE = Hex(0xFFF1D6), winI = 1.25f, fogD = 0.00058f, lampI = 1f,    ocT = 0.3f,  zen = Hex(0x04050E), anti = Hex(0x0A0A1A) },
            new Key { t = 1f,    fog = Hex(0x0B1428), hSky = Hex(0x22304F), hGnd = Hex(0x232B3E), hI = 0.66f, sun = Hex(0x9FB4EE), sI = 0.46f, ambI = 0.42f,
                      sunOffset = new Vector3(200f, 300f, 100f),   winE = Hex(0xFFF1D6), winI = 1.25f, fogD = 0.00058f, lampI = 1f,    ocT = 0.3f,  zen = Hex(0x03060F), anti = Hex(0x0B1428) },
        };

        /// <summary>
        /// The two Between keys at 0.28 and 0.54 take lighting values on the straight line between
        /// their neighbours but their own fog and sky colours, so only those colours bend there.
        /// </summary>
        static readonly Key[] Keys =
        {
            Authored[0], Authored[1], Authored[2],
            Between(Authored[2], Authored[3], 0.28f, 0xCDD8E6, 0x4A7CC0, 0xC6D4E6),
            Authored[3],
            Between(Authored[3], Authored[4], 0.54f, 0xD2D3D8, 0x4577BB, 0xC0CDE0),
            Authored[4], Authored[5], Authored[6], Authored[7],
        };

        /// <summary>
        /// Aliases for the authored keys at t 0.18, 0.62 and 0.
        /// </summary>
        static readonly Key RiseKey = Authored[2];
        static readonly Key SetKey = Authored[4];
        static readonly Key NightKey = Authored[0];
        /// <summary>
        /// Scaled by ambI and added to all three ambient colours.
        /// </summary>
        static readonly Color AmbientTint = Hex(0x2A3852);

        /// <summary>
        /// 0 means lamps off and 1 fully on, interpolated from lampI by Apply.
        /// </summary>
        public static float LampNight { get; private set; } = 1f;

        // x = hour (0..1), y = lit share, z = offices lit, w = shops lit
        static readonly Vector4[] Occupancy =
        {
            new Vector4(0f,    0.7f,  0.15f, 0.3f),
            new Vector4(0.05f, 0.3f,  0.12f, 0.25f),
            new Vector4(0.1f,  0.4f,  0.15f, 0.25f),
            new Vector4(0.18f, 0.3f,  0.1f,  0.35f),
            new Vector4(0.26f, 0f,    0f,    0.6f),
            new Vector4(0.55f, 0f,    0f,    0.6f),
            new Vector4(0.62f, 0.8f,  0.45f, 0.6f),
            new Vector4(0.7f,  1.3f,  0.35f, 0.55f),
            new Vector4(0.8f,  1.2f,  0.25f, 0.4f),
            new Vector4(0.9f,  0.95f, 0.18f, 0.35f),
            new Vector4(1f,    0.7f,  0.15f, 0.3f),
        };

        /// <summary>
        /// Indexed by building-material slot; BuildFacadeCopies divides each entry's unified colour
        /// by it to get that slot's tint.
        /// </summary>
        static readonly Color[] FacadeBases =
        {
            new Color(0.5529412f, 0.6f, 0.65882355f),
            new Color(0.6627451f, 0.6431373f, 0.60784316f),
            new Color(0.36078432f, 0.43529412f, 0.5568628f),
            new Color(0.56078434f, 0.52156866f, 0.47058824f),
        };
    }
}
