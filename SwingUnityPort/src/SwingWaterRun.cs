/*
 * Lets the player run across water while super speed is active. FixedUpdate decides whether to
 * start, keep or end a run, and while running it keeps a hidden box collider at the water or wave
 * height under the player so the body stands on it. Ending a run lowers that box over SinkTime
 * before disabling it, while reaching a shore disables it at once. Running also records wake
 * samples into a ring sent to shaders as global arrays, plus a longer timestamped tape that replay
 * playback reads. LateUpdate drives spray particles, a looping sound and SwingFx from the same
 * Running state.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Runs before components at the default order 0, so Running, Holding and Floor are updated
    /// before their FixedUpdate reads them.
    /// </summary>
    [DefaultExecutionOrder(-50)]
    public sealed class SwingWaterRun : MonoBehaviour
    {
        /// <summary>
        /// Multiplies x and z before calling SwingCentralPark and SwingOcean land tests, and
        /// divides the pond water height.
        /// </summary>
        private const float U = 6.76f;
        /// <summary>
        /// Horizontal speed needed to start a run; also used as the length of the shore-landing
        /// raycast.
        /// </summary>
        private const float RunOn = 12f;
        private const float SinkBelow = 8f;
        /// <summary>
        /// Length of the sink-away phase in seconds; the value is also reused as the start sound's
        /// volume and the particles' first alpha key.
        /// </summary>
        private const float SinkTime = 0.8f;
        private const float SinkDepth = 1.8f;
        /// <summary>
        /// A running body that drops more than this below the water height is snapped back up; also
        /// the lifetime and size scale factor for the particles.
        /// </summary>
        private const float Through = 0.6f;
        /// <summary>
        /// Grace window in seconds after a run started by falling, and the depth below the surface
        /// that still counts as held.
        /// </summary>
        private const float LandFor = 1.2f;
        /// <summary>
        /// A downward speed beyond this, with steering input, lets a run start below RunOn speed.
        /// </summary>
        private const float DroppingIn = 6f;
        /// <summary>
        /// Capacity of the live wake ring and the most samples shown during replay.
        /// </summary>
        private const int WakeN = 48;

        /// <summary>
        /// Holds up to six hits, so SolidUnder sees at most six colliders per cast.
        /// </summary>
        private static readonly RaycastHit[] _under = new RaycastHit[6];

        /// <summary>
        /// Ring of (x, z, timeSinceLevelLoad, 1) samples sent to the "_Wake" shader array.
        /// </summary>
        private static readonly Vector4[] _wake = new Vector4[WakeN];
        /// <summary>
        /// Replay tape of (x, z, 0, Time.time) samples. It is kept far longer than the ring and
        /// trimmed in StepWake.
        /// </summary>
        private static readonly System.Collections.Generic.List<Vector4> _wakeTape =
            new System.Collections.Generic.List<Vector4>(1 << 8);
        /// <summary>
        /// Scratch array that WakeAt fills for the replay pose, so the live ring is left intact.
        /// </summary>
        private static readonly Vector4[] _wakeShown = new Vector4[WakeN];
        private static readonly int WakeId = Shader.PropertyToID("_Wake");
        private static readonly int WakeCountId = Shader.PropertyToID("_WakeCount");

        public static bool Holding { get; private set; }
        public static bool Running { get; private set; }
        public static bool Sinking => _sinkingNow;
        /// <summary>
        /// Set from _sinkT at the top of FixedUpdate, so it stays true for one step after sinking
        /// ends.
        /// </summary>
        private static bool _sinkingNow;

        public static Collider Floor { get; private set; }

        /// <summary>
        /// Makes sure one instance exists after a scene loads without needing to be placed in the
        /// scene.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (FindFirstObjectByType<SwingWaterRun>() != null) return;
            new GameObject("~SwingWaterRun").AddComponent<SwingWaterRun>();
        }

        private SwingPlayerMotor _motor;
        private Rigidbody _rb;
        private Transform _floor;
        private ParticleSystem _spray;
        private ParticleSystem _tail;
        private float _sinkT = -1f;
        private float _waterY;
        private float _landUntil;
        private AudioSource _loop, _once;
        private int _wakeHead, _wakeCount;
        private float _wakeAt;
        private static bool _wakePosed;

        private void Start()
        {
            var f = new GameObject("WaterRunFloor", typeof(BoxCollider));
            f.transform.SetParent(transform, false);
            // A 0.4-thick box centred 0.2 below the water height has its top exactly at the water,
            // so the player stands on the surface.
            f.GetComponent<BoxCollider>().size = new Vector3(7f, 0.4f, 7f);
            f.SetActive(false);
            _floor = f.transform; Floor = f.GetComponent<BoxCollider>();

            _spray = Spray("WaterRunSpray", 900, 0.25f, 0.9f, 0.55f);
            _tail = Spray("WaterRunTail", 500, 0.35f, 1.3f, 1.1f);

            // Either clip may be missing. The matching AudioSource is then left null, and later
            // code checks for that.
            var loop = Resources.Load<AudioClip>("Music/water_run_loop");
            var start = Resources.Load<AudioClip>("Music/water_run_start");
            if (loop != null)
            {
                _loop = gameObject.AddComponent<AudioSource>();
                _loop.clip = loop; _loop.loop = true; _loop.playOnAwake = false;
                _loop.spatialBlend = 0f; _loop.volume = 0f;
            }
            if (start != null)
            {
                _once = gameObject.AddComponent<AudioSource>();
                _once.clip = start; _once.playOnAwake = false;
                _once.spatialBlend = 0f; _once.volume = SinkTime;
            }
        }

        /// <summary>
        /// Returns true over the pond, with its own water height, or anywhere SwingOcean does not
        /// report land, with a fixed sea height.
        /// </summary>
        private static bool OverWater(Vector3 p, out float surface)
        {
            float x = p.x * U, z = p.z * U;
            if (SwingCentralPark.IsInPond(x, z)) { surface = SwingCentralPark.PondWaterY / U; return true; }
            surface = -2.0710058f;
            return !SwingOcean.IsLand(x, z);
        }

        private bool SolidUnder(Vector3 p, float surface)
        {
            float gap = p.y - surface;
            // A body at or below 0.1 above the water counts as having nothing under it, and no
            // cast is made.
            if (gap <= 0.1f) return false;
            // Casts from 0.3 above the body to 0.2 below the water, so only colliders between the
            // player and the water count.
            int hits = Physics.RaycastNonAlloc(p + Vector3.up * 0.3f, Vector3.down, _under, gap + 0.2f,
                    ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                var c = _under[i].collider;
                if (c == null) continue;
                // Skips the run floor itself and the player's own colliders, so neither can block
                // a run.
                if (c == Floor) continue;
                if (c.transform.IsChildOf(_rb.transform)) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Lazily finds the motor, then runs one of three phases: sinking, not running (start
        /// test), or running (shore test and floor tracking).
        /// </summary>
        private void FixedUpdate()
        {
            if (_floor == null) return;
            if (_motor == null)
            {
                _motor = FindFirstObjectByType<SwingPlayerMotor>();
                if (_motor) _rb = _motor.GetComponent<Rigidbody>();
            }
            if (_rb == null) { Running = Holding = false; return; }

            // Any vehicle or seat cancels the run at once with no sink phase; the reset only runs
            // if something is still active.
            if (SwingBoats.AtHelm || SwingBoats.Aboard || SwingDriver.Active || SwingAircraft.Piloting
                || _motor.Seated)
            {
                if (Running || _sinkT >= 0f || _floor.gameObject.activeSelf)
                {
                    Running = Holding = false; _sinkT = -1f; _sinkingNow = false; _landUntil = 0f;
                    _floor.gameObject.SetActive(false);
                }
                return;
            }

            Vector3 p = _rb.position, v = _rb.linearVelocity;
            float speed = new Vector2(v.x, v.z).magnitude;
            float surface;
            bool over = OverWater(p, out surface);
            bool ss = SwingAbilityWheel.SuperSpeedActive && !SwingApexGiant.Has;
            bool sink = (_sinkingNow = _sinkT >= 0f);
            // Held covers a band from 1.2 below to 3 above the surface. Example: with the surface
            // at 0, y = -1 is held but y = -1.3 is not.
            bool held = over && p.y < surface + 3f && p.y > surface - LandFor;

            if (sink)
            {
                _sinkT += Time.fixedDeltaTime;
                // Quadratic ease. Example: _sinkT 0.4 gives t 0.5, so the floor sits 0.45 lower,
                // at _waterY - 0.65.
                float t = Mathf.Clamp01(_sinkT / SinkTime);
                _floor.position = new Vector3(p.x, _waterY - 0.2f - SinkDepth * t * t, p.z);
                // Sinking also ends early if the player leaves water, and Holding stays true until
                // then.
                if (_sinkT >= SinkTime || !over) { _sinkT = -1f; _floor.gameObject.SetActive(false); Holding = false; }
                return;
            }

            if (!Running)
            {
                bool wanted = !SwingSwim.Holding;
                // A fast drop with steering input can start a run even below RunOn speed.
                bool fall = wanted && v.y < -DroppingIn && _motor.InputMagnitude > 0.3f;
                // Also catches a body above the surface that will be within 3 of it after this
                // step, so a fast fall is not missed between steps.
                bool onSurface = held || (wanted && over && v.y < 0f && p.y >= surface &&
                                          p.y + v.y * Time.fixedDeltaTime < surface + 3f);
                bool step = ss && onSurface;
                if (step && (speed >= RunOn || fall) && !SwingDive.Committed && !SolidUnder(p, surface))
                {
                    _landUntil = fall ? Time.time + LandFor : 0f;
                    // Limits the fall to the speed that reaches the surface in about one step.
                    // Example: 1 above the surface with dt 0.02 gives a cap of 50, so v.y -60
                    // becomes -50.
                    float cap = Mathf.Max(0.5f, (p.y - surface) / Time.fixedDeltaTime);
                    if (wanted && v.y < -cap)
                        _rb.linearVelocity = new Vector3(v.x, -cap, v.z);
                    // A body already under the water is lifted just above it before the floor is
                    // enabled.
                    if (wanted && p.y < surface) _rb.position = new Vector3(p.x, surface + 0.02f, p.z);
                    Running = Holding = true; _waterY = surface;
                    _floor.gameObject.SetActive(true);
                    if (_once != null) _once.Play();
                }
            }
            else if (!ss
                     || (speed < 8f && (!(Time.time < _landUntil) || !(_motor.InputMagnitude > 0.3f))))
            {
                // Stopping needs lost super speed, or speed under 8 with the fall grace expired or
                // input released. It then starts the sink phase rather than dropping the floor at
                // once.
                Running = false; _sinkT = 0f;
                SwingSfx.BulletImpact(p, SwingSfx.Surface.Water, 1f);
            }

            if (Running)
            {
                // Looks 0.2 seconds ahead horizontally to catch a shore before reaching it.
                Vector3 ahead = p + new Vector3(v.x, 0f, v.z) * 0.2f;
                float aheadSurface;
                // Casts down from 8 above the water. A hit that is above the water and less than
                // 4.5 above the player is treated as a shore to step onto.
                if (!OverWater(ahead, out aheadSurface) && Physics.Raycast(
                        new Vector3(ahead.x, surface + 8f, ahead.z), Vector3.down, out RaycastHit hit,
                        RunOn, ~0, QueryTriggerInteraction.Ignore)
                    && hit.point.y - p.y < 4.5f && hit.point.y > surface)
                {
                    // Landing ends the run without a sink phase or splash sound.
                    _rb.position = new Vector3(p.x, hit.point.y + 0.08f, p.z);
                    if (v.y < 0f) _rb.linearVelocity = new Vector3(v.x, 0f, v.z);
                    Running = false; Holding = false; _floor.gameObject.SetActive(false);
                    return;
                }

                bool inPond = SwingCentralPark.IsInPond(p.x * U, p.z * U);
                // Ocean wave height is added only outside the pond, so the floor follows waves at
                // sea and stays flat on the pond.
                _waterY = surface + (inPond ? 0f : SwingOcean.HeightAt(p.x, p.z));
                _floor.position = new Vector3(p.x, _waterY - 0.2f, p.z);
                // The floor should hold the body up. This snap only acts if the body has dropped
                // more than Through below the water anyway.
                if (p.y < _waterY - Through)
                {
                    _rb.position = new Vector3(p.x, _waterY + 0.02f, p.z);
                    if (v.y < 0f) _rb.linearVelocity = new Vector3(v.x, 0f, v.z);
                }
                StepWake(p);
            }
        }

        private void StepWake(Vector3 p)
        {
            // Throttles wake samples to at most one per 0.07 seconds.
            if (Time.time - _wakeAt < 0.07f) return;
            _wakeAt = Time.time;
            _wake[_wakeHead] = new Vector4(p.x, p.z, Time.timeSinceLevelLoad, 1f);
            _wakeHead = (_wakeHead + 1) % WakeN;
            int was = _wakeCount;
            _wakeCount = Mathf.Min(WakeN, _wakeCount + 1);
            Shader.SetGlobalVectorArray(WakeId, _wake);
            Shader.SetGlobalFloat(WakeCountId, _wakeCount);
            // Only growth is sent to replay, so after 48 samples the count is no longer sent.
            if (_wakeCount != was) SwingReplay.NoteGlobal(WakeCountId, _wakeCount);
            _wakeTape.Add(new Vector4(p.x, p.z, 0f, Time.time));
            // When the oldest entry is over 200 seconds old, up to 64 entries are dropped but at
            // least one always stays. Example: 100 entries lose 64.
            if (_wakeTape.Count > 4 && _wakeTape[0].w < Time.time - 200f)
                _wakeTape.RemoveRange(0, Mathf.Min(0x1 << 6, _wakeTape.Count - 1));
        }

        /// <summary>
        /// Builds the wake seen at replay time t from the tape.
        /// </summary>
        private static void WakeAt(float t)
        {
            float now = Time.timeSinceLevelLoad;
            int n = 0;
            // Walks newest to oldest. The tape is in time order, so the first entry over 6 seconds
            // before t ends the scan.
            for (int i = _wakeTape.Count - 1; i >= 0 && n < WakeN; i--)
            {
                var e = _wakeTape[i];
                if (e.w > t) continue;
                if (t - e.w > 6f) break;
                // Rebases the tape time onto timeSinceLevelLoad, keeping each sample's age
                // relative to t as seen by the shader.
                _wakeShown[n++] = new Vector4(e.x, e.y, now - (t - e.w), 1f);
            }
            // Unused slots get a very old time and w 0.
            for (int i = n; i < WakeN; i++) _wakeShown[i] = new Vector4(0f, 0f, -1e6f, 0f);
            Shader.SetGlobalVectorArray(WakeId, _wakeShown);
            _wakePosed = true;
        }

        private void LateUpdate()
        {
            // When replay ends, the live ring is put back once, and _wakePosed makes that happen
            // only once.
            if (SwingReplay.Replaying)
            {
                if (_wakeTape.Count > 0) WakeAt(SwingReplay.PoseTime);
            }
            else if (_wakePosed)
            {
                _wakePosed = false;
                Shader.SetGlobalVectorArray(WakeId, _wake);
            }

            if (_spray == null) return;
            // Spray shows only while running and grounded on the floor.
            bool on = Running && _rb != null && _motor != null && _motor.Grounded;
            float speed = _rb != null ? new Vector2(_rb.linearVelocity.x, _rb.linearVelocity.z).magnitude : 0f;
            Vector3 at = _rb != null ? new Vector3(_rb.position.x, _waterY + 0.05f, _rb.position.z) : Vector3.zero;
            // Points opposite the horizontal velocity, falling back to Vector3.back when almost
            // still so the division stays safe.
            Vector3 back = _rb != null && speed > 0.1f
                ? -new Vector3(_rb.linearVelocity.x, 0f, _rb.linearVelocity.z) / speed : Vector3.back;
            Step(_spray, on, at, back, speed, 14f, 0.35f);
            Step(_tail, on, at - back * 0.3f, back, speed, 6f, 0.9f);
            SwingFx.WaterRun(on, at, back, speed, Time.deltaTime);

            if (_loop != null)
            {
                // Example: speed 26.5 gives t 0.5, target volume 0.7 and pitch 1.075.
                float t = Mathf.InverseLerp(8f, 45f, speed);
                float target = on ? Mathf.Lerp(0.45f, 0.95f, t) : 0f;
                // Uses unscaled time, so fades continue at a time scale of zero. It rises at 3 per
                // second and falls at 1.6.
                _loop.volume = Mathf.MoveTowards(_loop.volume, target, Time.unscaledDeltaTime * (on ? 3f : 1.6f));
                _loop.pitch = Mathf.Lerp(0.9f, 1.25f, t);
                if (_loop.volume > 0.001f && !_loop.isPlaying) _loop.Play();
                else if (_loop.volume <= 0.001f && _loop.isPlaying) _loop.Stop();
            }
        }

        private static void Step(ParticleSystem ps, bool on, Vector3 at, Vector3 back, float speed, float perMetre, float up)
        {
            var em = ps.emission;
            // Emission per second is speed times perMetre. Example: at speed 20 the spray emits
            // 280 per second and the tail 120.
            em.rateOverTime = on ? speed * perMetre : 0f;
            // When off, the emitter is left where it was and existing particles finish.
            if (!on) return;
            ps.transform.position = at;
            // Aims the cone backwards, tilted up by the up amount, before normalising.
            ps.transform.rotation = Quaternion.LookRotation((back + Vector3.up * up).normalized, Vector3.up);
            var main = ps.main;
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.18f, speed * 0.42f);
        }

        private static Texture2D _soft;

        private ParticleSystem Spray(string name, int max, float size0, float size1, float life)
        {
            var go = new GameObject(name); go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared while being configured, then played at the end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main; main.loop = true; main.playOnAwake = false;
            main.maxParticles = max;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * Through, life);
            main.startSize = new ParticleSystem.MinMaxCurve(size0, size1);
            main.startColor = new Color(0.92f, 0.96f, 1.0f, 0.75f);
            main.gravityModifier = LandFor;
            // World space leaves emitted particles behind as the emitter follows the player.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var shape = ps.shape; shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 28f; shape.radius = 0.25f;
            var col = ps.colorOverLifetime; col.enabled = true;
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(0.85f, 0.92f, 1f), 1f) },
                      new[] { new GradientAlphaKey(SinkTime, 0f), new GradientAlphaKey(0.5f, 0.4f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            var sol = ps.sizeOverLifetime; sol.enabled = true;
            // Size grows from 0.6 to 1.6 times the start size over each particle's life.
            sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, Through, 1f, 1.6f));
            var r = go.GetComponent<ParticleSystemRenderer>();
            // Each system gets its own material but shares the one soft texture.
            var mat = new Material(Shader.Find("Sprites/Default")) { mainTexture = Soft() };
            r.sharedMaterial = mat;
            ps.Play(); return ps;
        }

        private static Texture2D Soft()
        {
            if (_soft != null) return _soft;
            _soft = new Texture2D(32, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var c = new Color32[32 * 32];
            for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++)
            {
                // Alpha is (1 - d) squared. Example: the centre pixels have d about 0.044, giving
                // alpha about 232, and corners fall to 0.
                float d = new Vector2(x - 15.5f, y - 15.5f).magnitude / 16f;
                float a = Mathf.Clamp01(1f - d); a *= a;
                c[y * 32 + x] = new Color32(255, 255, 255, (byte)(a * 255f));
            }
            _soft.SetPixels32(c); _soft.Apply(); return _soft;
        }
    }
}
