/*
 * Models a spreading power cut. A darkness front grows outward from a plant point over a grid of
 * city cells, and a smaller radius relights streets near the plant. Static setters pick the
 * targets and speeds. A lazily created hidden component then animates both radii each frame, and
 * Push mirrors the state into three global shader vectors that replay also records. Point queries
 * compare a cell's hashed distance with the radii; during replay they read the recorded globals
 * instead of the statics.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed class SwingJobPowerGrid : MonoBehaviour
    {
        /// <summary>
        /// The three globals are packed as C = (plant x, plant z, front, live flag), H = (cell X,
        /// cell Z, half X, half Z) and S = (back, 0, 0, street flag). DarkShown decodes them in
        /// this same layout.
        /// </summary>
        static readonly int CId = Shader.PropertyToID("_SwingGridC");
        static readonly int HId = Shader.PropertyToID("_SwingGridH");
        static readonly int SId = Shader.PropertyToID("_SwingGridS");
        const  float U = 6.76f;
        /// <summary>
        /// Adds a per-cell extra distance so the front edge is ragged. It is also added into _max,
        /// so a share of 1 still reaches the farthest cell.
        /// </summary>
        const  float Jitter = 110f;
        /// <summary>
        /// Points above Roof or below Cellar never count as dark.
        /// </summary>
        const  float Roof = 700f, Cellar = -90f;
        static SwingJobPowerGrid _it;
        static Vector2 _plant;
        static float _front,  _target,   _speed   = 400f, _max = 1f;
        static float _cellX = 56f, _cellZ = 140f;
        static float _halfX,  _halfZ;
        static float _back,   _backTarget, _backSpeed = 120f;
        const  float BackJitter = 45f;
        /// <summary>
        /// Copies of the shader globals read back during replay, refreshed at most once per frame.
        /// </summary>
        static Vector4 _shownC, _shownH, _shownS;
        static int _shownFrame = -1;
        /// <summary>
        /// The last vectors handed to SwingReplay, so that only changes get recorded.
        /// </summary>
        static Vector4 _cWas, _hWas, _sWas;

        public static bool Live { get; private set; }
        public static float Dark => Live ? Mathf.Clamp01(_front / _max) : 0f;
        public static float LitShare => 1f - Dark;
        public static bool StreetsBack => Live && _back > 0f;

        /// <summary>
        /// Resets the statics at subsystem registration, so a play session started without a domain
        /// reload does not inherit an earlier blackout.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh()
        {
            _it = null;
            Live = false;
            _front = _target = 0f;
            _back = _backTarget = 0f;
            Shader.SetGlobalVector(CId, Vector4.zero);
            Shader.SetGlobalVector(HId, Vector4.zero);
            Shader.SetGlobalVector(SId, Vector4.zero);
        }

        public static void Configure(Vector3 plantMetres)
        {
            _plant = new Vector2(plantMetres.x, plantMetres.z);
            _cellX = SwingCityBoxes.CellX / U;
            _cellZ = SwingCityBoxes.CellZ / U;
            _halfX = (SwingCityBoxes.CityRadius + 0.5f) * _cellX;
            _halfZ = (Mathf.Max(Mathf.Abs(SwingCityBoxes.GridZMin), Mathf.Abs(SwingCityBoxes.GridZMax)) + 0.5f) * _cellZ;
            // For example, a plant at (0,0) with half extents of 100 and 100 gives 141.4 + 110 =
            // 251.4: the farthest corner plus the largest possible jitter.
            _max = new Vector2(Mathf.Abs(_plant.x) + _halfX, Mathf.Abs(_plant.y) + _halfZ).magnitude + Jitter;
        }

        public static void Set(float share, float seconds)
        {
            _target = Mathf.Clamp01(share) * _max;
            // A zero share with no blackout running creates nothing.
            if (!Live && _target <= 0f) return;
            // The speed closes the gap within the given time, with seconds floored at 0.05 and the
            // speed at 40. For example, a target of 125.7 from a front of 0 over 5 s gives 25.1,
            // which is raised to 40.
            _speed = Mathf.Max(40f, Mathf.Abs(_target - _front) / Mathf.Max(0.05f, seconds));
            Live = true;
            // The component is created on first use and kept across scene loads, and Update must
            // be enabled for the radii to animate.
            if (_it == null)
            {
                _it = new GameObject("~SwingJobPowerGrid").AddComponent<SwingJobPowerGrid>();
                DontDestroyOnLoad(_it.gameObject);
            }
            _it.enabled = true;
            Push();
        }

        public static void Snap(float share)
        {
            Set(share, 0.05f);
            if (!Live) return;
            // Set has already prepared the target and the component; the front now jumps straight
            // to the target, and listeners are told at once rather than at Update's throttled
            // pace.
            _front = _target;
            if (_front <= 0f) { Clear(); return; }
            Push();
            Others();
        }

        public static void Streets(float metres, float seconds)
        {
            // The street radius only applies during a blackout, and its speed floor is 20.
            if (!Live) return;
            _backTarget = Mathf.Max(0f, metres);
            _backSpeed  = Mathf.Max(20f, Mathf.Abs(_backTarget - _back) / Mathf.Max(0.05f, seconds));
            if (_it != null) _it.enabled = true;
            Push();
        }

        public static void SnapStreets(float metres)
        {
            if (!Live) return;
            _back = _backTarget = Mathf.Max(0f, metres);
            Push();
            Others();
        }

        public static float Reach => _max;

        public static void Clear()
        {
            bool was = Live;
            Live = false;
            _front = _target = 0f;
            _back = _backTarget = 0f;
            Push();
            // Globals are always pushed so shaders go lit. Listeners and the log fire only when a
            // blackout really ended.
            if (!was) return;
            Others();
            UnityEngine.Debug.Log("[SWING] grid · every light back");
        }

        /// <summary>
        /// Relit street cells override darkness here, while BuildingsDarkAt ignores them.
        /// </summary>
        public static bool DarkAt(Vector3 p) =>
            Live && Out(p, _plant, _front, _cellX, _cellZ, _halfX, _halfZ)
            && !Back(p, _plant, _back, _cellX, _cellZ);

        public static bool BuildingsDarkAt(Vector3 p) => Live && Out(p, _plant, _front, _cellX, _cellZ, _halfX, _halfZ);

        public static bool DarkShown(Vector3 p)
        {
            // During replay the answer comes from the recorded globals so it matches what is
            // drawn. The street radius counts only when the S flag is set.
            if (!SwingReplay.Replaying) return DarkAt(p);
            Shown();
            return _shownC.w > 0f
                && Out(p, new Vector2(_shownC.x, _shownC.y), _shownC.z, _shownH.x, _shownH.y, _shownH.z, _shownH.w)
                && !Back(p, new Vector2(_shownC.x, _shownC.y), _shownS.w > 0f ? _shownS.x : 0f, _shownH.x, _shownH.y);
        }
        public static bool BuildingsDarkShown(Vector3 p)
        {
            if (!SwingReplay.Replaying) return BuildingsDarkAt(p);
            Shown();
            return _shownC.w > 0f && Out(p, new Vector2(_shownC.x, _shownC.y), _shownC.z, _shownH.x, _shownH.y, _shownH.z, _shownH.w);
        }
        public static bool LiveShown
        {
            get { if (!SwingReplay.Replaying) return Live; Shown(); return _shownC.w > 0f; }
        }
        static void Shown()
        {
            if (_shownFrame == Time.frameCount) return;
            _shownFrame = Time.frameCount;
            _shownC = Shader.GetGlobalVector(CId);
            _shownH = Shader.GetGlobalVector(HId);
            _shownS = Shader.GetGlobalVector(SId);
        }

        /// <summary>
        /// Gives the earliest and latest normalised time (0 to 1 of _max) at which any cell
        /// overlapping the rectangle goes dark, using the same hash as Out. If no cell is visited,
        /// first stays 1 and last stays 0.
        /// </summary>
        public static void Span(Vector3 centre, float halfX, float halfZ, out float first, out float last)
        {
            first = 1f;
            last  = 0f;
            int i0 = Mathf.RoundToInt((centre.x - halfX) / _cellX), i1 = Mathf.RoundToInt((centre.x + halfX) / _cellX);
            int j0 = Mathf.RoundToInt((centre.z - halfZ) / _cellZ), j1 = Mathf.RoundToInt((centre.z + halfZ) / _cellZ);
            for (int i = i0; i <= i1; i++) for (int j = j0; j <= j1; j++)
            {
                float dx = i * _cellX - _plant.x, dz = j * _cellZ - _plant.y;
                float salt = i * 0.618034f + j * 0.381966f + i * j * 0.137f;
                float t = Mathf.Clamp01((Mathf.Sqrt(dx * dx + dz * dz) + (salt - Mathf.Floor(salt)) * Jitter) / _max);
                first = Mathf.Min(first, t);
                last  = Mathf.Max(last,  t);
            }
        }

        /// <summary>
        /// The source is scaled by 1/U before the test.
        /// </summary>
        public static bool DarkSource(Vector3 source) => Live && DarkAt(source / U);

        static void Push()
        {
            // The w component is 1 only while live with a positive front; shaders and DarkShown
            // treat it as the on switch.
            Vector4 plant = new Vector4(_plant.x, _plant.y, _front, Live && _front > 0f ? 1f : 0f);
            Vector4 half = new Vector4(_cellX, _cellZ, _halfX, _halfZ);
            Shader.SetGlobalVector(CId, plant);
            Shader.SetGlobalVector(HId, half);
            if (plant != _cWas) { _cWas = plant; SwingReplay.NoteGlobal(CId, plant); }
            if (half  != _hWas) { _hWas = half;  SwingReplay.NoteGlobal(HId, half);  }
            Vector4 street = new Vector4(_back, 0f, 0f, Live && _back > 0f ? 1f : 0f);
            Shader.SetGlobalVector(SId, street);
            if (street != _sWas) { _sWas = street; SwingReplay.NoteGlobal(SId, street); }
        }

        static void Others()
        {
            // Tells the lamps, the apartment shell and the sky to re-read the grid state.
            SwingWarehouseLamps.GridChanged();
            SwingApartment.PullShellNight(SwingTimeOfDay.LampNight);
            SwingSky.GridChanged();
        }

        void Update()
        {
            if (!Live)
            {
                // With no blackout, the component turns itself off until Set or Streets enables it
                // again. _camDark is reset so the next blackout plays its sound.
                _camDark = false;
                enabled = false;
                return;
            }
            // During replay the radii are not animated; the recorded globals drive what is shown.
            if (SwingReplay.Replaying) return;
            // Being in a network room or on the home screen ends any blackout.
            if (SwingNet.InRoom || SwingHomeScreen.Active) { Clear(); return; }
            if (_front != _target)
                _front = Mathf.MoveTowards(_front, _target, _speed * Time.deltaTime);
            if (_back != _backTarget)
                _back = Mathf.MoveTowards(_back, _backTarget, _backSpeed * Time.deltaTime);

            var cam = Camera.main;
            if (cam != null)
            {
                Vector3 at = cam.transform.position;
                bool dark = DarkAt(at);
                // Sounds play only when the camera crosses into or out of darkness.
                if (dark != _camDark)
                {
                    _camDark = dark;
                    if (dark) SwingSfx.PowerDown(at); else SwingSfx.PowerRestore(at);
                }
            }

            if (_front <= 0f && _target <= 0f) { Clear(); return; }
            Push();
            // Shader globals update every frame, but listeners are throttled to once per 0.25 s of
            // unscaled time.
            if (Time.unscaledTime < _othersAt) return;
            _othersAt = Time.unscaledTime + 0.25f;
            Others();
        }

        float _othersAt;
        bool _camDark;

        void OnDestroy()
        {
            // Only the registered instance resets shared state, so destroying a stray duplicate
            // leaves a running blackout alone.
            if (_it != this) return;
            _it = null;
            Live = false;
            _front = _target = 0f;
            _back = _backTarget = 0f;
            Push();
        }

        /// <summary>
        /// Snaps p to the nearest cell centre. The cell counts as relit when its distance plus a 0
        /// to 45 jitter, hashed with weights different from Out's, is below the street radius.
        /// </summary>
        static bool Back(Vector3 p, Vector2 plant, float back, float cellX, float cellZ)
        {
            if (back <= 0f || cellX <= 0f || cellZ <= 0f) return false;
            float i = Mathf.Floor(p.x / cellX + 0.5f), j = Mathf.Floor(p.z / cellZ + 0.5f);
            float dx = i * cellX - plant.x, dz = j * cellZ - plant.y;
            float salt = i * 0.381966f + j * 0.618034f + i * j * 0.071f;
            return Mathf.Sqrt(dx * dx + dz * dz) + (salt - Mathf.Floor(salt)) * BackJitter < back;
        }

        /// <summary>
        /// Snaps p to the nearest cell centre via Floor(x + 0.5). It then compares that centre's
        /// distance from the plant, plus a 0 to 110 jitter taken from the fractional part of a
        /// per-cell hash, with the front. For example, cell (1,0) has salt 0.618, which adds 68.
        /// Points outside the half-extent box never go dark.
        /// </summary>
        static bool Out(Vector3 p, Vector2 plant, float front, float cellX, float cellZ, float halfX, float halfZ)
        {
            if (front <= 0f || cellX <= 0f || cellZ <= 0f) return false;
            if (p.y > Roof || p.y < Cellar) return false;
            if (p.x > halfX || p.x < -halfX || p.z > halfZ || p.z < -halfZ) return false;
            float i = Mathf.Floor(p.x / cellX + 0.5f), j = Mathf.Floor(p.z / cellZ + 0.5f);
            float dx = i * cellX - plant.x, dz = j * cellZ - plant.y;
            float salt = i * 0.618034f + j * 0.381966f + i * j * 0.137f;
            return Mathf.Sqrt(dx * dx + dz * dz) + (salt - Mathf.Floor(salt)) * Jitter < front;
        }
    }
}
