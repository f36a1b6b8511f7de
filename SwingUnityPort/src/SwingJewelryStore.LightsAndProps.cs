using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingJewelryStore : MonoBehaviour
    {
        /// <summary>An empty group under the store's root, placed and turned (degrees) in store metres.</summary>
        static Transform Piece(string name, Vector3 at = default(Vector3), float yaw = 0f)
        {
            var t = new GameObject(name).transform;
            t.SetParent(_root, false);
            t.localPosition = at;
            t.localRotation = Quaternion.Euler(0f, yaw, 0f);
            return t;
        }

        /// <summary>
        /// A necklace bust: a velvet neck on a foot. Dressed ones wear a gold chain. A tipYaw below
        /// zero stands it upright; otherwise it lies on its side, turned by tipYaw.
        /// </summary>
        static void Bust(Transform parent, Vector3 at, float height, bool dressed, float tipYaw)
        {
            var b = new GameObject("Necklace bust").transform;
            b.SetParent(parent, false);
            b.localPosition = at;
            b.localRotation = tipYaw < 0f ? Quaternion.identity : Quaternion.Euler(0f, tipYaw, 90f);
            float h = 0.32f * height;
            Box(b, "Bust foot", _walnut, V(0f, 0.015f, 0f), V(0.14f, 0.03f, 0.1f));
            Box(b, "Bust neck", _velvet, V(0f, 0.03f + h * 0.5f, 0f), V(0.07f, h, 0.06f));
            Box(b, "Bust shoulders", _velvet, V(0f, 0.03f + h * 0.3f, 0f), V(0.2f, h * 0.6f, 0.08f));
            if (dressed) Box(b, "Necklace", _gold, V(0f, 0.03f + h * 0.62f, -0.042f), V(0.12f, 0.008f, 0.006f));
        }

        /// <summary>A ring cone; with rings it carries three bands, tipped it lies on its side.</summary>
        static void RingCone(Transform parent, Vector3 at, bool withRings, bool tipped)
        {
            var c = Cyl(parent, "Ring cone", _velvetNavy, at + V(0f, tipped ? 0.03f : 0.06f, 0f), 0.05f, 0.12f,
                tipped ? V(0f, 0f, 90f) : Vector3.zero);
            if (!withRings) return;
            for (int i = 0; i < 3; i++)
                Cyl(parent, "Ring on cone", i == 1 ? _silver : _gold, at + V(0f, 0.04f + i * 0.025f, 0f), 0.055f - i * 0.008f, 0.006f, Vector3.zero);
        }

        /// <summary>A velvet pillow with a watch strapped round it.</summary>
        static void WatchPillow(Transform parent, Vector3 at)
        {
            Box(parent, "Watch pillow", _velvet, at + V(0f, 0.035f, 0f), V(0.09f, 0.07f, 0.06f));
            Box(parent, "Watch strap", _leather, at + V(0f, 0.035f, 0f), V(0.095f, 0.075f, 0.02f));
            Cyl(parent, "Watch face", _silver, at + V(0f, 0.035f, -0.035f), 0.04f, 0.008f, V(90f, 0f, 0f));
        }

        /// <summary>A shop stool of four legs and a seat at a floor point, turned by yaw; it can lie tipped and can burn.</summary>
        static void Stool(Vector3 at, float yaw, bool tipped, bool burns)
        {
            var s = Piece("Stool", at, yaw);
            if (tipped) { s.localRotation = Quaternion.Euler(0f, yaw, 90f); s.localPosition = at + V(0f, 0.17f, 0f); }
            var seat = Box(s, "Stool seat", _walnut, V(0f, 0.62f, 0f), V(0.34f, 0.04f, 0.34f), default(Vector3), true);
            var parts = new List<Transform> { seat };
            for (int i = 0; i < 4; i++)
                parts.Add(Box(s, "Stool leg", _walnut, V((i & 1) == 0 ? -0.13f : 0.13f, 0.3f, (i & 2) == 0 ? -0.13f : 0.13f), V(0.03f, 0.6f, 0.03f)));
            if (burns) Seal(s, SwingBreakable.Stuff.Wood, _walnut, parts.ToArray());
        }

        /// <summary>Glass over a lamp that a shot can break: a glowing pane with its own light, kept as a shot lamp.</summary>
        static Transform LampGlass(Transform parent, string name, Material m, Vector3 at, Vector3 size, Vector3 euler)
        {
            var g = Box(parent, name + "~nomerge", m, at, size, euler);
            var pane = g.gameObject.AddComponent<SwingCarGlass>();
            pane.lamp = true;
            var light = new GameObject(name + " light").AddComponent<Light>();
            light.transform.SetParent(parent, false);
            light.transform.localPosition = at + V(0f, -0.1f, 0f);
            light.color = new Color(1f, 0.88f, 0.68f);
            light.intensity = 1.2f; light.range = 4f;
            _shotLamps.Add(new ShotLamp { light = light, full = light.intensity, glass = new[] { pane }, with = new Renderer[] { g.GetComponent<Renderer>() }, grid = true });
            return g;
        }

        /// <summary>Broken glass on the floor under and in front of the smashed left window.</summary>
        static void Shards()
        {
            var rng = new System.Random(_seed);
            for (int i = 0; i < 40; i++)
            {
                float x = Mathf.Lerp(-4f, -0.95f, (float)rng.NextDouble());
                float z = Mathf.Lerp(-1.4f, 1.6f, (float)rng.NextDouble());
                Box(_root, "Glass shard", _shard, V(x, 0.004f, z),
                    V(0.03f + 0.09f * (float)rng.NextDouble(), 0.004f, 0.02f + 0.06f * (float)rng.NextDouble()),
                    V(0f, (float)rng.NextDouble() * 360f, 0f));
            }
        }

        static ShotLamp Lamp(string name, Vector3 at, Color c, float intensity, float range, bool grid)
        {
            var light = new GameObject(name).AddComponent<Light>();
            light.transform.SetParent(_root, false);
            light.transform.localPosition = at;
            light.color = c; light.intensity = intensity; light.range = range;
            var l = new ShotLamp { light = light, full = intensity, glass = new SwingCarGlass[0], with = new Renderer[0], grid = grid };
            _shotLamps.Add(l);
            return l;
        }

        /// <summary>The mains lights: two down the shop, one upstairs, one in the stock room and one in the workshop.</summary>
        static void Lights()
        {
            var warm = new Color(1f, 0.88f, 0.68f);
            foreach (var p in new[] { V(0f, 2.6f, 3f), V(0f, 2.6f, 7.5f), V(0f, 6.4f, 6f), V(-1.5f, 2.6f, 13f), V(2.3f, 2.52f, 16.9f) })
                Lamp("Store light", p, warm, 1.4f, 7f, true);
        }

        /// <summary>Battery emergency lamps and EXIT signs that stay lit with the power off.</summary>
        static void EmergencyLighting()
        {
            foreach (var p in new[] { V(-3.9f, 2.4f, 1f), V(3.9f, 2.4f, 9f), V(-3.9f, 5.9f, 8f), V(2.3f, 2.5f, 16.6f) })
            {
                Box(_root, "Emergency lamp box", _emergBox, p, V(0.3f, 0.08f, 0.1f));
                Box(_root, "Emergency lamp strip", _emergLamp, p + V(0f, -0.045f, 0f), V(0.26f, 0.01f, 0.06f));
                var l = Lamp("Emergency lamp", p + V(0f, -0.15f, 0f), EmergencyWhite, 0.6f, 5f, false);
                _near.Add(l.light); _nearLamp.Add(l);
            }
        }

        /// <summary>
        /// Puts the grid out (dark) or back on: mains lamps go off or back, and the glow and strip
        /// materials lose or regain their emission. Emergency lamps are untouched.
        /// </summary>
        static void GridDark(bool dark)
        {
            if (dark == _gridDark) return;
            _gridDark = dark;
            if (dark)
            {
                if (_glow != null) { _glowLit = _glow.GetColor(GridEmission); _glow.SetColor(GridEmission, Color.black); }
                if (_strip != null) { _stripLit = _strip.GetColor(GridEmission); _strip.SetColor(GridEmission, Color.black); }
            }
            else
            {
                if (_glow != null) _glow.SetColor(GridEmission, _glowLit);
                if (_strip != null) _strip.SetColor(GridEmission, _stripLit);
            }
            foreach (var l in _shotLamps)
                if (l.grid && l.light != null && l.lit != 0) l.light.enabled = !dark;
        }

        /// <summary>Every shot-out lamp comes back: its light on (unless the grid is out), its renderers shown.</summary>
        public static void MendLamps()
        {
            foreach (var l in _shotLamps)
            {
                l.lit = -1;
                if (l.light != null) { l.light.intensity = l.full; l.light.enabled = !(l.grid && _gridDark); }
                foreach (var r in l.with) if (r != null) r.enabled = true;
            }
        }
    }
}
