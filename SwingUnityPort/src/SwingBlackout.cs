using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>Up to three blackout ZONES go dark when you shoot city lights: each lamp in the box
    /// breaks and the shader darkens everything inside it until the zone runs out.
    /// Zones live in a tiny static store; a replay asks them at its own pose time.</summary>
    public static class SwingBlackout
    {
        public const float ShotSeconds = 35f;
        public const float BoltRadius = 12f;
        public const float BoltSeconds = 7f;
        public const float SlamRadius = 26f;
        public const float SlamSeconds = 14f;
        const float U = 6.76f;

        static readonly Zone[] _zones = new Zone[3];
        static readonly int[] _cIds =
        {
            Shader.PropertyToID("_SwingBlackoutC0"),
            Shader.PropertyToID("_SwingBlackoutC1"),
            Shader.PropertyToID("_SwingBlackoutC2"),
        };
        static readonly int[] _hIds =
        {
            Shader.PropertyToID("_SwingBlackoutH0"),
            Shader.PropertyToID("_SwingBlackoutH1"),
            Shader.PropertyToID("_SwingBlackoutH2"),
        };
        static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

        struct Zone
        {
            public Vector3 c;
            public Vector3 h;
            public float until;
            public float from;
            public bool restruck;
        }

        /// <summary>One block around a point, snapped to the city's cells; tall enough for any pole.</summary>
        static void BlockAt(Vector3 centreM, float radiusM, out Vector3 c, out Vector3 h)
        {
            // Half extents count whole cells. Suppose sx were 10: radius 12 gives hx = 1, so the
            // box spans 3 cells (30 wide) around the snapped centre cell. A radius below one cell
            // gives just that cell.
            float sx = SwingCityBoxes.CellX / U, sz = SwingCityBoxes.CellZ / U;
            int hx = Mathf.Max(0, Mathf.FloorToInt(radiusM / sx));
            int hz = Mathf.Max(0, Mathf.FloorToInt(radiusM / sz));
            float cx = Mathf.Round(centreM.x / sx), cz = Mathf.Round(centreM.z / sz);
            float x0 = (cx - hx - 0.5f) * sx, x1 = (cx + hx + 0.5f) * sx;
            float z0 = (cz - hz - 0.5f) * sz, z1 = (cz + hz + 0.5f) * sz;
            c = new Vector3((x0 + x1) * 0.5f, centreM.y, (z0 + z1) * 0.5f);
            // A half height of 400 around the centre's y covers any pole height.
            h = new Vector3((x1 - x0) * 0.5f, 400f, (z1 - z0) * 0.5f);
        }

        /// <summary>The time the zones are asked at: the replay's pose time while replaying
        /// (not from a file), otherwise now.</summary>
        static float AskedAt =>
            SwingReplay.Replaying && !SwingReplay.PlayingFile ? SwingReplay.PoseTime : Time.time;
        /// <summary>Is zone i out at time t? The zones carry their start so a past moment can be asked.</summary>
        static bool Out(int i, float t) => _zones[i].until > t && _zones[i].from <= t;

        /// <summary>Is a point swallowed by a blackout box (or a dark power-grid building)?</summary>
        public static bool Inside(Vector3 pM)
        {
            // Dark power-grid buildings count as inside whether or not any zone is live.
            if (SwingJobPowerGrid.BuildingsDarkShown(pM)) return true;
            float ask = AskedAt;
            for (int i = 0; i < _zones.Length; i++)
            {
                if (!Out(i, ask)) continue;
                var v = pM - _zones[i].c; var h = _zones[i].h;
                // The comparisons are strict, so a point exactly on a box face is outside.
                if (Mathf.Abs(v.x) < h.x && Mathf.Abs(v.y) < h.y && Mathf.Abs(v.z) < h.z) return true;
            }
            return false;
        }

        /// <summary>One shot: tries each kind of lamp in turn until one is hit.
        /// False without touching anything.</summary>
        public static bool ShootAlong(Vector3 a, Vector3 b, float force = 1f)
        {
            bool hit = false;
            var lamps = SwingStreetLamps.Instance;
            // The first kind that reports a hit ends the chain, so one shot breaks at most one
            // kind of light.
            if (lamps != null && lamps.ShootAlong(a, b, ShotSeconds)) hit = true;
            if (!hit && SwingSignage.ShootAlong(a, b, ShotSeconds, force)) hit = true;
            var small = SwingApartmentLights.Instance;
            if (!hit && small != null && small.ShootAlong(a, b)) hit = true;
            var beacons = SwingBeacons.Instance;
            if (!hit && beacons != null && beacons.ShootAlong(a, b)) hit = true;
            if (!hit && (SwingTrafficLights.Shoot(a, b) || SwingWarehouseLamps.Shoot(a, b))) hit = true;
            if (!hit && (SwingDepot.ShootLamp(a, b) || SwingRoomLamp.ShootAlong(a, b))) hit = true;
            return hit;
        }

        /// <summary>Switches a renderer's emission on (its material's own colour) or off (black)
        /// through a property block.</summary>
        public static void Glow(Renderer r, bool lit)
        {
            if (r == null) return;
            var m = r.sharedMaterial;
            if (m == null || !m.HasProperty(EmissionId)) return;
            // One block is shared by all calls. Reading the renderer's block first keeps its other
            // properties, and only emission is overwritten.
            if (_glowBlock == null) _glowBlock = new MaterialPropertyBlock();
            r.GetPropertyBlock(_glowBlock);
            _glowBlock.SetColor(EmissionId, lit ? m.GetColor(EmissionId) : Color.black);
            r.SetPropertyBlock(_glowBlock);
        }

        static MaterialPropertyBlock _glowBlock;

        /// <param name="centre">Centre of the shot.</param>
        /// <param name="radius">Shot radius; the BOX hugs its blocks.</param>
        public static void Zap(Vector3 centre, float radius, float seconds)
        {
            // Every light system gets the snapped box, not the raw radius, so they match what the
            // shader darkens.
            BlockAt(centre, radius, out var c, out var h);

            var lamps = SwingStreetLamps.Instance;
            if (lamps != null) lamps.BlackoutBox(c, h, seconds);
            SwingSignage.BlackoutBox(c, h, seconds);
            var beacons = SwingBeacons.Instance;
            if (beacons != null) beacons.BlackoutBox(c, h, seconds);
            SwingTrafficLights.Blackout(c, h, seconds);
            SwingWarehouseLamps.Blackout(c, h, seconds);

            // Re-striking the SAME block joins the live entry; both share one box.
            int at = -1;
            // A live zone whose centre is within 1 unit on x and z counts as the same block. Its
            // half extents are grown with Max so a bolt landing inside a slam's box does not
            // shrink it.
            for (int i = 0; i < _zones.Length; i++)
                if (_zones[i].until > Time.time
                    && Mathf.Abs(_zones[i].c.x - c.x) < 1f && Mathf.Abs(_zones[i].c.z - c.z) < 1f)
                { at = i; h = Vector3.Max(h, _zones[i].h); break; }
            // A NEW block takes a free slot, else the one that ends soonest.
            if (at < 0)
            {
                float best = float.MaxValue; at = 0;
                for (int i = 0; i < _zones.Length; i++)
                {
                    // An expired slot wins at once. Only when all three are live is the one ending
                    // soonest overwritten.
                    if (_zones[i].until <= Time.time) { at = i; break; }
                    if (_zones[i].until < best) { best = _zones[i].until; at = i; }
                }
            }
            // A RE-STRIKE over a live block plays no second power-down.
            bool same = Mathf.Abs(_zones[at].c.x - c.x) < 1f && Mathf.Abs(_zones[at].c.z - c.z) < 1f;
            // The power-down sound plays for a fresh slot or a different block, never for a
            // re-strike of a live one.
            if (_zones[at].until <= Time.time || !same) SwingSfx.PowerDown(c);
            // A RE-FIRE extends the block rather than shortening it.
            float oldEnd = _zones[at].until;
            // A NEW box starts NOW; a RE-FIRE keeps the running one's start.
            float wasFrom = _zones[at].until > Time.time && same ? _zones[at].from : Time.time;
            // Max keeps a re-fire from ever shortening a zone. A 14 s slam over a bolt with 20 s
            // left still ends 20 s out.
            _zones[at] = new Zone { c = c, h = h, until = Mathf.Max(oldEnd, Time.time + seconds), from = wasFrom };
            Push();

            // The driver is made on first use and re-enabled on every zap, because it disables
            // itself when nothing is live.
            if (_driver == null)
                _driver = new GameObject("SwingBlackout").AddComponent<SwingBlackoutDriver>();
            _driver.Wake();
        }

        static SwingBlackoutDriver _driver;

        internal static void Push()
        {
            for (int i = 0; i < _zones.Length; i++)
            {
                var z = _zones[i];
                float left = z.until - Time.time;
                // restruck makes the restore sound fire once per zone, in its last second. LiftAll
                // sets it so lifted zones stay silent.
                if (left > 0f && left < 1f && !z.restruck)
                { z.restruck = true; _zones[i] = z; SwingSfx.PowerRestore(z.c); }
                // During the last second, noise switches the zone off and on for a flicker. The i
                // * 0.53 offset makes each slot flicker out of step.
                bool on = left > 0f && !(left < 1f && Mathf.PerlinNoise(Time.time * 9f, i * 0.53f) > 0.55f);
                var cv = new Vector4(z.c.x, z.c.y, z.c.z, on ? 1f : 0f);
                var hv = new Vector4(z.h.x, z.h.y, z.h.z, 0f);
                Shader.SetGlobalVector(_cIds[i], cv);
                Shader.SetGlobalVector(_hIds[i], hv);
                // Only changed vectors go to the replay, so an idle zone records nothing each
                // frame.
                if (cv != _cWas[i]) { _cWas[i] = cv; SwingReplay.NoteGlobal(_cIds[i], cv); }
                if (hv != _hWas[i]) { _hWas[i] = hv; SwingReplay.NoteGlobal(_hIds[i], hv); }
            }
        }

        static readonly Vector4[] _cWas = new Vector4[3];
        static readonly Vector4[] _hWas = new Vector4[3];

        /// <summary>Lift every box.</summary>
        public static void LiftAll()
        {
            SwingJobPowerGrid.Clear();
            for (int i = 0; i < _zones.Length; i++)
                _zones[i] = new Zone { c = _zones[i].c, h = _zones[i].h, until = 0f, from = _zones[i].from, restruck = true };
            Push();
        }

        /// <summary>Any box live at the asked time (the replay's pose time while replaying).</summary>
        internal static bool AnyLive()
        {
            if (SwingJobPowerGrid.LiveShown) return true;
            float ask = AskedAt;
            for (int i = 0; i < _zones.Length; i++)
                if (Out(i, ask)) return true;
            return false;
        }

        /// <summary>Anything still running now — drives the driver.</summary>
        internal static bool LiveNow()
        {
            if (SwingJobPowerGrid.Live) return true;
            for (int i = 0; i < _zones.Length; i++)
                if (_zones[i].until > Time.time) return true;
            return false;
        }
    }

    /// <summary>Idles once the boxes drain.</summary>
    public sealed class SwingBlackoutDriver : MonoBehaviour
    {
        void Update()
        {
            // Keep pushing while ANY box is still live.
            SwingBlackout.Push();
            // Push runs once more before the check, so the final off state reaches the shader
            // before the driver sleeps.
            if (!SwingBlackout.LiveNow()) enabled = false;
        }

        void OnEnable() { }

        public void Wake() => enabled = true;
    }

    /// <summary>While a blackout box reaches this build, its lights and glowing glass go dark,
    /// re-checked every half second; they come back when the box is gone.</summary>
    [DefaultExecutionOrder(320)]
    public sealed class SwingBlackoutLamps : MonoBehaviour
    {
        const float LookEvery = 0.5f;
        readonly List<Light> _lights = new List<Light>(24);
        readonly List<float> _was = new List<float>(24);
        readonly Dictionary<Renderer, MaterialPropertyBlock> _glows = new Dictionary<Renderer, MaterialPropertyBlock>(64);
        readonly List<Light> _allLights = new List<Light>(24);
        readonly List<Renderer> _allRenderers = new List<Renderer>(256);
        readonly List<Material> _mats = new List<Material>(4);
        MaterialPropertyBlock _dark;
        bool _out;
        float _lookAt;
        static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

        void Update()
        {
            // The build is tested 2 units above its pivot. Leaving the zone restores it straight
            // away, without waiting for the half-second check.
            if (!SwingBlackout.AnyLive() ||
                !SwingBlackout.Inside(transform.position + Vector3.up * 2f))
            {
                if (_out) Back();
                return;
            }
            // Re-checks use unscaled time, so they keep running while the game is slowed or
            // paused. They pick up lights or renderers that turned on after the first pass.
            if (_out && Time.unscaledTime < _lookAt) return;
            _out = true;
            _lookAt = Time.unscaledTime + LookEvery;
            PutOut();
        }

        /// <summary>Puts out the build's lit lights and darkens its glowing renderers,
        /// remembering what to restore.</summary>
        void PutOut()
        {
            GetComponentsInChildren(true, _allLights);
            foreach (var l in _allLights)
            {
                // Lights already at zero are skipped, so restoring never sets them to a stale
                // value.
                if (l.intensity <= 0f) continue;
                // Contains stops a light that is already recorded from being saved twice on later
                // passes.
                if (_lights.Contains(l)) continue;
                _lights.Add(l); _was.Add(l.intensity);
                l.intensity = 0f;
            }
            GetComponentsInChildren(true, _allRenderers);
            foreach (var r in _allRenderers)
            {
                if (_glows.ContainsKey(r)) continue;
                if (!Glows(r)) continue;
                MaterialPropertyBlock had = null;
                // The block is copied before the shared _dark block overwrites it. A null entry
                // means the renderer had no block, and restoring null clears it again.
                if (r.HasPropertyBlock()) { had = new MaterialPropertyBlock(); r.GetPropertyBlock(had); }
                _glows[r] = had;
                if (_dark == null) _dark = new MaterialPropertyBlock();
                r.GetPropertyBlock(_dark);
                _dark.SetColor(EmissionId, Color.black);
                r.SetPropertyBlock(_dark);
            }
            _allLights.Clear(); _allRenderers.Clear();
        }

        /// <summary>A renderer that actually GLOWS — a lit emissive material.</summary>
        bool Glows(Renderer r)
        {
            r.GetSharedMaterials(_mats);
            foreach (var m in _mats)
                if (m != null && m.HasProperty(EmissionId) && m.IsKeywordEnabled("_EMISSION")) return true;
            return false;
        }

        void Back()
        {
            _out = false;
            for (int i = 0; i < _lights.Count; i++)
                if (_lights[i] != null && _lights[i].intensity <= 0f)
                    _lights[i].intensity = _was[i];
            _lights.Clear(); _was.Clear();
            // Original property block back (or none at all) — untouched renderers are left entirely alone.
            foreach (var kv in _glows) if (kv.Key != null) kv.Key.SetPropertyBlock(kv.Value);
            _glows.Clear();
        }

        void OnDisable()
        {
            // Disabling the component mid-blackout still hands lights and glows back.
            if (_out) Back();
        }
    }
}
