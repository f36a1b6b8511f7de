using System.Diagnostics;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// His cape: a sheet of cloth clasped at his shoulders, swung by his motion, the air, its
    /// flutter and the wind, holed by rounds and shots, torn by blasts and heavy blows, and
    /// mended on asking. Worn as his look says, or forced on or off in the settings.
    /// </summary>
    public sealed class SwingCape : MonoBehaviour
    {
        /// <summary>0 as dressed, 1 always on, 2 off.</summary>
        public static int Mode;
        /// <summary>The cloth's dials (1 is as made).</summary>
        public static float Stiffness = 1f, ShoulderHold = 1f, Settle = 1f, AirK = 1f, FlutterK = 1f, WindK = 1f;
        /// <summary>How much pull the clasp and the seams take before they let go (a stretch of strength × 10%).</summary>
        public static float ClaspStrength = 9f, SeamStrength = 6f;
        /// <summary>0 coarse, 1 fine, 2 ultra.</summary>
        public static int Detail = 1;
        /// <summary>The cloth by his arms is held to them (bridged) or left open.</summary>
        public static bool Bridges = true;
        public static bool NoDamage;
        /// <summary>The time the last cloth step took.</summary>
        public static float Ms { get; private set; }

        const float Width = 0.62f, Length = 1.05f;
        static SwingCape _it;
        static readonly Stopwatch _clock = new Stopwatch();
        SwingGarments.Sheet _cloth;
        int _builtDetail = -1;
        Transform _him;
        Vector3 _was, _replayFrom;
        bool _replayed;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh() => _it = null;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot() => Ensure();

        static SwingCape Ensure()
        {
            if (_it != null) return _it;
            var go = new GameObject("~SwingCape") { hideFlags = HideFlags.HideInInspector };
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingCape>();
            // The tape beside it steps the cape while a replay shows.
            go.AddComponent<SwingCapeTape>();
            return _it;
        }

        /// <summary>Whether his look has a cape, so it can be chosen in the closet.</summary>
        public static bool Unlocked
        {
            get
            {
                SwingCharacterSkinData look = SwingCharacterSkin.PlayerLook ?? SwingCharacterSkin.Load();
                return look != null && look.cape > 0;
            }
        }

        static bool Worn
        {
            get
            {
                if (Mode == 2) return false;
                return Mode == 1 || Unlocked;
            }
        }

        /// <summary>True while the cape hangs on him and swings.</summary>
        public static bool Live => _it != null && _it._cloth != null && _it._him != null && Worn;

        /// <summary>A round flying from a to b (m) holes the cape where it crosses it.</summary>
        public static void Round(Vector3 a, Vector3 b)
        {
            if (Live && !NoDamage) _it._cloth.Cross(a, b, 0.03f);
        }

        /// <summary>A shot that hit him at a point: it goes on through the cape behind.</summary>
        public static void Wounded(Vector3 at, Vector3 dir)
        {
            if (Live && !NoDamage) _it._cloth.Cross(at, at + dir * 1.2f, 0.04f);
        }

        /// <summary>A blast reached him (falloff 0..1): the cape is thrown up and out and torn by the strong ones.</summary>
        public static void Blast(Vector3 at, float falloff)
        {
            if (!Live || falloff <= 0f) return;
            Vector3 away = _it._cloth.Middle - at;
            _it._cloth.Push(((away.sqrMagnitude > 1e-6f ? away.normalized : Vector3.up) + Vector3.up * 0.5f) * 18f * falloff);
            if (!NoDamage && falloff > 0.4f) _it._cloth.Tear(_it._cloth.Middle + Random.insideUnitSphere * 0.3f, 0.12f * falloff);
        }

        /// <summary>He took a blow (wounds as on his health): a heavy one tears the cape on the side it came from.</summary>
        public static void Hurt(Component source, float wounds, string what)
        {
            if (!Live || NoDamage || wounds < 20f) return;
            Vector3 at = source != null ? source.transform.position : _it._cloth.Middle;
            Vector3 mid = _it._cloth.Middle;
            _it._cloth.Tear(mid + Vector3.ClampMagnitude(at - mid, 0.3f), Mathf.Clamp(wounds / 400f, 0.05f, 0.2f));
        }

        /// <summary>Mends every hole and tear.</summary>
        public static void MendNow()
        {
            if (_it != null && _it._cloth != null) _it._cloth.Mend();
            UnityEngine.Debug.Log("[SWING] cape · mended");
        }

        /// <summary>While a replay shows, the cape follows him as the replay places him.</summary>
        public static void ReplayFrame()
        {
            if (_it == null) return;
            _it.Tick(Time.unscaledDeltaTime);
            if (_it._cloth == null || _it._replayed) return;
            _it._replayed = true;
            _it._replayFrom = _it._cloth.Middle;
            UnityEngine.Debug.Log("[SWING] cape · stepped with the replay");
        }

        void LateUpdate()
        {
            if (SwingReplay.Showing) return;
            // The replay over: how far it carried the cape.
            if (_replayed && _cloth != null)
                UnityEngine.Debug.Log($"[SWING] cape · the replay carried it {Vector3.Distance(_cloth.Middle, _replayFrom):0.0} m");
            _replayed = false;
            Tick(Time.deltaTime);
        }

        void Tick(float dt)
        {
            if (_him == null)
            {
                var m = FindFirstObjectByType<SwingPlayerMotor>();
                if (m != null) { _him = m.transform; _was = _him.position; }
            }
            if (_him == null || !Worn)
            {
                if (_cloth != null) { _cloth.Free(); _cloth = null; }
                return;
            }
            _clock.Restart();
            Vector3 back = -_him.forward, right = _him.right;
            Vector3 top = _him.position + Vector3.up * 1.45f + back * 0.14f;
            if (_cloth == null || _builtDetail != Detail)
            {
                _cloth?.Free();
                _builtDetail = Detail;
                int w = Detail == 0 ? 5 : Detail == 1 ? 8 : 12;
                _cloth = new SwingGarments.Sheet(w, Mathf.RoundToInt(w * Length / Width), Width, Length);
                _cloth.Lay(top, right, Vector3.down);
            }
            _cloth.Hold(top, right);
            if (dt > 0f)
            {
                // The air he runs through pushes back on the cloth; flutter and wind add gusts.
                Vector3 moved = (_him.position - _was) / dt;
                float t = Time.time;
                Vector3 wind = Quaternion.Euler(0f, -SwingOcean.Wind, 0f) * Vector3.right * (2f * WindK);
                Vector3 flutter = new Vector3(Mathf.PerlinNoise(t * 3f, 0.1f) - 0.5f, Mathf.PerlinNoise(0.3f, t * 3f) - 0.5f, Mathf.PerlinNoise(t * 2.3f, 0.7f) - 0.5f)
                    * (moved.magnitude * 1.2f * FlutterK);
                Vector3 accel = Physics.gravity + (wind - moved * 0.8f) * AirK + flutter;
                int passes = Mathf.Clamp(Mathf.RoundToInt(3f + 3f * Stiffness), 1, 16);
                float tear = NoDamage ? 0f : 1f + SeamStrength * 0.1f;
                float seam = Mathf.Clamp01(ShoulderHold * (1f - 1f / (1f + ClaspStrength)));
                _cloth.Step(Mathf.Min(dt, 1f / 30f), accel, Mathf.Clamp01(0.02f * Settle), passes, Mathf.Clamp01(0.5f + 0.25f * Stiffness), tear, seam);
                if (Bridges)
                {
                    // The edges beside his arms are held at his sides, a fifth of the way down.
                    int y = Mathf.Max(1, _cloth.Rows / 5);
                    Vector3 drop = Vector3.down * (Length * y / (_cloth.Rows - 1));
                    _cloth.Pull(0, y, top - right * (Width * 0.5f) + drop, 0.5f);
                    _cloth.Pull(_cloth.Columns - 1, y, top + right * (Width * 0.5f) + drop, 0.5f);
                }
            }
            _cloth.Show(new Color(0.55f, 0.05f, 0.06f));
            _was = _him.position;
            Ms = (float)_clock.Elapsed.TotalMilliseconds;
        }
    }
}
