/*
 * Ticks the zoo build every frame, then every half second of unscaled time manages the zoo's
 * surroundings: it switches lamps near the camera, scales the glow materials' colour with the
 * night value, and posts or removes visitor bystanders at planned spots. The Update method is the
 * single entry point and calls Lights, Glow and Visitors in that order. _builtFor remembers which
 * zoo root the cached spots and visitors belong to, so a rebuilt root resets them. One hidden,
 * persistent instance is created by Boot.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed class SwingZooLife : MonoBehaviour
    {
        /// <summary>
        /// Fresh clears this at subsystem registration so a reference left from an earlier play
        /// session cannot stop Boot from creating a new host.
        /// </summary>
        private static SwingZooLife _it;
        /// <summary>
        /// Near is the horizontal distance from the zoo centre beyond which lamps stay off and
        /// visitors are left alone; DayBelow splits lamp time (above it) from visitor time (below
        /// it).
        /// </summary>
        private const float Near = 1000f, LightReach = 170f, DayBelow = 0.35f;
        private float _nextAt, _glowAt;
        private bool _wantVisitors;
        private Transform _builtFor;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh()
        {
            _it = null;
        }

        // Nothing needs to be placed or wired on a scene object: the behaviour
        // creates itself after the first scene loads.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (_it != null)
                return;
            var host = new GameObject("~SwingZooLife");
            DontDestroyOnLoad(host);
            _it = host.AddComponent<SwingZooLife>();
        }

        private void Update()
        {
            SwingZooBuild.Tick();
            // The half-second throttle uses unscaled time, so it keeps running when game time is
            // slowed or paused.
            if (Time.unscaledTime < _nextAt)
                return;
            _nextAt = Time.unscaledTime + 0.5f;

            // Without a built zoo, posted visitors are unposted, but the planned spots are kept.
            if (!SwingZooLand.Built || SwingZooLand.Root == null)
            {
                if (_visitors.Count > 0)
                {
                    foreach (var v in _visitors)
                        if (v != null)
                            SwingBystanders.Unpost(v);
                    _visitors.Clear();
                }
                return;
            }
            // Clearing _feet makes Visitors plan spots again, and the -1 glow level makes Glow
            // re-apply.
            if (_builtFor != SwingZooLand.Root)
            {
                _builtFor = SwingZooLand.Root;
                _visitors.Clear();     // the old root went with the old build
                _feet.Clear();
                _glowShown = -1f;
            }

            var cam = Camera.main;
            var eye = cam != null ? cam.transform.position : Vector3.zero;
            var c = SwingZooPlan.W(150f, 0f, -10f);
            // Only x and z count, so height is ignored; with no main camera the eye is the world
            // origin.
            float far = new Vector2(eye.x - c.x, eye.z - c.z).magnitude;
            float night = SwingTimeOfDay.LampNight;
            // Lights and Glow run before the distance check, so lamps are still switched off and
            // glow still follows the night value when the eye is far away.
            Lights(eye, night, far);
            Glow(night);
            if (far > Near)
                return;   // nobody is inside the walls
            Visitors(night);
        }

        // Night is when the lamps are wanted. Only near lights are lit, and
        // none at all when the eye is far from the zoo.
        private void Lights(Vector3 eye, float night, float far)
        {
            bool want = night > DayBelow && far < Near;
            foreach (var l in SwingZooBuild.Lights)
            {
                if (l == null) continue;
                // Comparing squared distances avoids a square root: a lamp is lit when it is
                // closer than 170, that is, when the squared distance is under 28900.
                bool on = want && (l.transform.position - eye).sqrMagnitude < LightReach * LightReach;
                if (l.enabled != on)
                    l.enabled = on;
            }
        }

        private readonly List<SwingBystanders.Civ> _visitors = new List<SwingBystanders.Civ>(32);
        private readonly List<Vector3> _feet = new List<Vector3>(32);
        private readonly List<float> _yaws = new List<float>(32);

        private float _glowShown = -1f;
        private readonly Dictionary<Material, Color> _glowDay = new Dictionary<Material, Color>(8);
        private static readonly int EmissiveColour = Shader.PropertyToID("_Color");

        private void Glow(float night)
        {
            // Changes smaller than 0.03 are skipped; the -1 start value passes for any night value
            // of 0 or more.
            if (Mathf.Abs(night - _glowShown) < 0.03f)
                return;
            _glowShown = night;
            // The day colours are read once and kept; re-reading them after tinting would capture
            // an already scaled colour. Only a material that appears and was not recorded is read.
            if (_glowDay.Count == 0 || !SwingZooBuild.GlowMaterials.TrueForAll(m => m == null || _glowDay.ContainsKey(m)))
            {
                foreach (var m in SwingZooBuild.GlowMaterials)
                    if (m != null && !_glowDay.ContainsKey(m) && m.HasProperty(EmissiveColour))
                        _glowDay[m] = m.GetColor(EmissiveColour);
            }
            // A quarter of the day colour by day, full by night.
            float k = Mathf.Lerp(0.25f, 1f, Mathf.Clamp01(night));
            foreach (var kv in _glowDay)
                if (kv.Key != null)
                    kv.Key.SetColor(EmissiveColour, kv.Value * k);
        }

        private void Visitors(float night)
        {
            // Visitors are wanted only by day, outside that job and outside a network room.
            _wantVisitors = night < DayBelow && SwingJobs.Now != "swing.job.zoo" && !SwingNet.InRoom;
            if (_feet.Count == 0)
                SwingZooPlan.Visitors(_feet, _yaws);
            while (_visitors.Count < _feet.Count) _visitors.Add(null);
            for (int i = 0; i < _feet.Count; i++)
            {
                var v = _visitors[i];
                if (_wantVisitors)
                {
                    // A visitor is posted only where its spot is not seen, so it never appears in
                    // view, and the seed 31 + 7i gives each slot a fixed outfit; slot 2 gets 45.
                    if (v == null && !SwingJobUnseen.Seen(_feet[i]))
                        _visitors[i] = SwingBystanders.Post(_feet[i] + Vector3.up * 0.02f, _yaws[i],
                            SwingBystanders.BystanderOutfit(31 + i * 7), null);
                }
                else if (v != null)
                {
                    var p = v.pos / 6.76f;
                    // A visitor is removed only when its root is gone or it cannot be seen, so
                    // none vanishes in view.
                    if (v.root == null || !SwingJobUnseen.Seen(p))
                    {
                        SwingBystanders.Unpost(v);
                        _visitors[i] = null;
                    }
                }
            }
        }
    }
}
