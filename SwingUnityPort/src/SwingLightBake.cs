using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Bakes the city's fixed lights into its renderers: the window glow points the generator
    /// lays round each tower and the extra emitters the apartments add (lamps, lobby fixtures,
    /// lift cars). A bake is asked for with RequestBake and runs once at the end of the frame;
    /// each lit renderer gets the summed light in a property block, which takes it out of
    /// batching, and BakedRenderers counts those.
    /// </summary>
    public static class SwingLightBake
    {
        private struct Emitter
        {
            public Vector3 at;
            public Color colour;
            public float strength;
            public float range;
            public float falloff;
        }

        // Window glow points light a short way out from the facade. Neither value can be read off
        // the callers: chosen.
        private static readonly Color GlowColour = new Color(1f, 0.86f, 0.62f);
        private const float GlowStrength = 60f;
        private const float GlowRange = 40f;
        // Source units per world unit, as in SwingCityGenerator.
        private const float U = 6.76f;
        // Light below this sum leaves a renderer unbaked.
        private const float Faint = 0.01f;

        private static readonly List<Emitter> _glow = new List<Emitter>();
        private static readonly List<Emitter> _extra = new List<Emitter>();
        private static readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
        private static bool _pending;
        private static Runner _runner;
        // The emitters by ground cell (source units), so a point sums only those that can reach
        // it; rebuilt when an emitter is added or cleared.
        private const float Cell = 128f;
        private static readonly Dictionary<long, List<Emitter>> _cells = new Dictionary<long, List<Emitter>>();
        private static bool _cellsStale = true;

        /// <summary>Scale on every baked light; the settings menu sets it.</summary>
        public static float Gain = 1f;

        /// <summary>How many renderers the last bake lit (and so took out of batching).</summary>
        public static int BakedRenderers { get; private set; }

        public static void ClearWindowGlow() { _glow.Clear(); _cellsStale = true; }

        public static void ClearExtraEmitters() { _extra.Clear(); _cellsStale = true; }

        /// <summary>A window glow point in source units, weighted by the face's width.</summary>
        public static void AddWindowGlow(Vector3 at, float weight)
        {
            _glow.Add(new Emitter
            {
                at = at, colour = GlowColour, strength = GlowStrength * weight,
                range = GlowRange * weight, falloff = 2f
            });
            _cellsStale = true;
        }

        /// <summary>A fixed lamp in source units: its colour, strength, reach and falloff power.</summary>
        public static void AddEmitter(Vector3 at, Color colour, float strength, float range, float falloff)
        {
            _extra.Add(new Emitter { at = at, colour = colour, strength = strength, range = range, falloff = falloff });
            _cellsStale = true;
        }

        /// <summary>Asks for a bake; requests in one frame share one bake.</summary>
        public static void RequestBake()
        {
            _pending = true;
            if (_runner == null)
            {
                var go = new GameObject("SwingLightBake");
                Object.DontDestroyOnLoad(go);
                _runner = go.AddComponent<Runner>();
            }
        }

        /// <summary>The light the bake gives a point in source units.</summary>
        public static Color LightAt(Vector3 at)
        {
            if (_cellsStale) FileCells();
            Color sum = Color.black;
            if (_cells.TryGetValue(Key(Mathf.FloorToInt(at.x / Cell), Mathf.FloorToInt(at.z / Cell)), out List<Emitter> near))
                Add(near, at, ref sum);
            return sum * Gain;
        }

        private static long Key(int x, int z) => ((long)x << 32) ^ (uint)z;

        private static void FileCells()
        {
            _cellsStale = false;
            _cells.Clear();
            foreach (List<Emitter> list in new[] { _glow, _extra })
                foreach (Emitter e in list)
                {
                    if (e.range <= 0f) continue;
                    int x0 = Mathf.FloorToInt((e.at.x - e.range) / Cell), x1 = Mathf.FloorToInt((e.at.x + e.range) / Cell);
                    int z0 = Mathf.FloorToInt((e.at.z - e.range) / Cell), z1 = Mathf.FloorToInt((e.at.z + e.range) / Cell);
                    for (int x = x0; x <= x1; x++)
                        for (int z = z0; z <= z1; z++)
                        {
                            long k = Key(x, z);
                            if (!_cells.TryGetValue(k, out List<Emitter> cell)) _cells[k] = cell = new List<Emitter>();
                            cell.Add(e);
                        }
                }
        }

        private static void Add(List<Emitter> list, Vector3 at, ref Color sum)
        {
            for (int i = 0; i < list.Count; i++)
            {
                Emitter e = list[i];
                if (e.range <= 0f) continue;
                float d = Vector3.Distance(e.at, at) / e.range;
                if (d >= 1f) continue;
                float w = Mathf.Pow(1f - d, Mathf.Max(0.1f, e.falloff)) * e.strength / 100f;
                sum += e.colour * w;
            }
        }

        private static void Bake()
        {
            _pending = false;
            int lit = 0;
            foreach (MeshRenderer r in Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
            {
                if (r == null) continue;
                Color c = LightAt(r.bounds.center * U);
                if (c.r + c.g + c.b < Faint) continue;
                r.GetPropertyBlock(_block);
                _block.SetColor("_BakedLight", c);
                r.SetPropertyBlock(_block);
                lit++;
            }
            BakedRenderers = lit;
        }

        private sealed class Runner : MonoBehaviour
        {
            private void LateUpdate()
            {
                if (_pending) Bake();
            }
        }
    }
}
