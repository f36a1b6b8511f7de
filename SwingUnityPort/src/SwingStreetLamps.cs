/*
 * Build waits in Update until a city generator has made buildings, then runs once. It walks every
 * land cell outside the park and puts two lamps per row on its sidewalk edges, feeding three
 * vertex lists. From them it makes a colliding pole mesh, a bulb mesh, a flare mesh and a pool of
 * disabled point lights. Each frame after that, Update restores shot bulbs whose time is up,
 * recolours bulbs while a blackout lasts, and every half second hands the pooled lights to the
 * nearest lit bulbs. Shade ties emission, flare alpha and light strength to the night level and
 * FarGlow.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    /// <summary>
    /// The city's street lamps: a lamp on each long sidewalk edge of every city block, built as
    /// one shared pole mesh and one shared bulb mesh (SwingLampImpacts fells and shoots them by
    /// their vertex ranges), the bulbs' positions in source units, a few real lights kept on the
    /// lit bulbs nearest the camera, and the far flares. Blackouts and shots darken bulbs for a
    /// while.
    /// </summary>
    public sealed class SwingStreetLamps : MonoBehaviour
    {
        /// <summary>
        /// U converts between local units and source units. Lamp feet and bulbs are stored as
        /// local·U in source units, and park bulbs come back to local units as source/U.
        /// </summary>
        private const float U = 6.76f;
        private const float PoleH = 9.17f, ArmOut = 1.4f, Inset = 0.6f, Spacing = 40f, HitR = 0.35f;
        /// <summary>
        /// Park bulbs stand at 95% of this height, in source units.
        /// </summary>
        private const float ParkLampSource = 19.9f;
        private const int MaxLights = 8;
        private const float BlastSeconds = 120f;

        /// <summary>One lamp: its foot in source units and its slices of the shared meshes.</summary>
        public sealed class Lamp
        {
            public Vector3 baseSource;
            public int poleV0, poleVN;
            public int bulbV0, bulbVN;
            public int bulbIndex;
        }

        public static SwingStreetLamps Instance { get; private set; }
        public static List<Lamp> Lamps { get; } = new List<Lamp>(4096);
        /// <summary>Every lit bulb in source units; a darkened one is moved to y = -1e6.</summary>
        public static List<Vector3> BulbsSource { get; } = new List<Vector3>(4096);
        /// <summary>The far flares' strength, 0..1 (a setting).</summary>
        public static float FarGlow { get => _farGlow; set { _farGlow = Mathf.Clamp01(value); if (Instance != null) Instance.Shade(); } }

        private static float _farGlow = 0.6f;
        private static readonly List<int> _parkBulbs = new List<int>(64);
        private static readonly List<int> _plazaBulbs = new List<int>(32);

        /// <summary>
        /// These are bulb positions in local units, indexed by bulb like BulbsSource. A street
        /// lamp's bulbIndex equals its lamp index because AddLamp appends to both lists together;
        /// park bulbs follow after.
        /// </summary>
        private readonly List<Vector3> _bulbAt = new List<Vector3>(4096);
        /// <summary>
        /// Each lamp's blackout end time lives here, and 0 means not blacked out. Build sizes the
        /// array to the street lamps only.
        /// </summary>
        private float[] _outUntil = new float[0];
        /// <summary>
        /// This maps a lamp index to the time its shot-out bulb is restored.
        /// </summary>
        private readonly Dictionary<int, float> _relight = new Dictionary<int, float>();
        private readonly List<Light> _lights = new List<Light>(MaxLights);
        private readonly List<int> _due = new List<int>();
        private Mesh _bulbMesh;
        private MeshRenderer _flares;
        private Material _bulbMat, _flareMat;
        private float _night;
        /// <summary>
        /// This holds the next time the pooled lights are re-placed. Setting it to 0 forces a
        /// re-placement on the next frame.
        /// </summary>
        private float _lightsAt;
        private bool _built, _dark;

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        private void Update()
        {
            // Update keeps returning early until the generator exists and has made buildings, so
            // lamps are built only after the city.
            if (!_built)
            {
                var gen = FindFirstObjectByType<SwingCityGenerator>();
                if (gen == null || gen.GeneratedBuildings <= 0) return;
                Build(gen);
            }
            float now = Time.time;
            _due.Clear();
            // Due indices are collected first, because removing entries while enumerating the
            // dictionary would throw.
            foreach (var kv in _relight) if (now >= kv.Value) _due.Add(kv.Key);
            foreach (int i in _due) { _relight.Remove(i); SwingLampImpacts.RestoreLantern(i); }
            bool dark = false;
            // This checks whether any lamp is still inside its blackout.
            for (int i = 0; i < _outUntil.Length; i++) if (_outUntil[i] > now) { dark = true; break; }
            // _dark holds last frame's answer, so recolouring runs one more time on the frame the
            // last blackout ends and the final bulbs turn white again.
            if (dark || _dark) Recolour();
            _dark = dark;
            if (now >= _lightsAt) { _lightsAt = now + 0.5f; PlaceLights(); }
        }

        private void Build(SwingCityGenerator gen)
        {
            _built = true;
            Lamps.Clear(); BulbsSource.Clear(); _bulbAt.Clear(); _parkBulbs.Clear(); _plazaBulbs.Clear();
            var pv = new List<Vector3>(32768); var pt = new List<int>(49152);
            var bv = new List<Vector3>(32768); var bt = new List<int>(49152);
            var fv = new List<Vector3>(16384); var ft = new List<int>(24576);
            // The lamp rows sit 0.6 in from the sidewalk's X edges. Along Z they span the full
            // sidewalk length.
            float halfX = gen.SidewalkX * 0.5f - Inset, halfZ = gen.SidewalkZ * 0.5f;
            float y = gen.sidewalkHeight;
            for (int gx = -gen.cityRadius; gx <= gen.cityRadius; gx++)
            {
                for (int gz = gen.GridZMin; gz <= gen.GridZMax; gz++)
                {
                    float cx = gx * gen.cellX, cz = gz * gen.cellZ;
                    // The land test works in source units, so the cell centre and half-sizes are
                    // scaled by U.
                    if (!SwingShoreline.CellIsLand(cx * U, cz * U, gen.SidewalkX * U * 0.5f, gen.SidewalkZ * U * 0.5f)) continue;
                    if (SwingCentralPark.IsParkCell(gx, gz)) continue;
                    // Each edge gets floor(SidewalkZ / 40) lamps, at least 1, centred in equal
                    // slots. A 100-long sidewalk gives 2 lamps at cz−25 and cz+25.
                    int n = Mathf.Max(1, Mathf.FloorToInt(gen.SidewalkZ / Spacing));
                    for (int k = 0; k < n; k++)
                    {
                        float z = cz - halfZ + gen.SidewalkZ * (k + 0.5f) / n;
                        AddLamp(new Vector3(cx - halfX, y, z), -1f, pv, pt, bv, bt, fv, ft);
                        AddLamp(new Vector3(cx + halfX, y, z), 1f, pv, pt, bv, bt, fv, ft);
                    }
                }
            }
            // The park's lamps have bulbs in the same list, after the street's.
            foreach (Vector2 p in SwingCentralPark.LampPositions)
            {
                // Park bulbs get no Lamp entry. _parkBulbs records their bulb indices, so ParkBulb
                // can map park lamp k to its slot in BulbsSource.
                _parkBulbs.Add(BulbsSource.Count);
                Vector3 s = new Vector3(p.x, ParkLampSource * 0.95f, p.y);
                BulbsSource.Add(s);
                _bulbAt.Add(s / U);
            }
            // The array is sized after all street lamps exist. Park bulbs have no blackout slot.
            _outUntil = new float[Lamps.Count];

            // Only the poles get a collider; bulbs and flares are visual only.
            var pole = Part("StreetLampPoles", pv, pt, true);
            pole.GetComponent<MeshRenderer>().sharedMaterial = Mat("LampPole", new Color(0.16f, 0.17f, 0.18f), Color.black);
            var bulb = Part("StreetLampBulbs", bv, bt, false);
            _bulbMesh = bulb.GetComponent<MeshFilter>().sharedMesh;
            _bulbMat = Mat("LampBulb", new Color(1f, 0.9f, 0.7f), Color.black);
            bulb.GetComponent<MeshRenderer>().sharedMaterial = _bulbMat;
            var flare = Part("StreetLampFlares", fv, ft, false);
            _flares = flare.GetComponent<MeshRenderer>();
            // The flare colour starts fully transparent, and Shade sets its alpha from FarGlow and
            // night.
            _flareMat = Mat("LampFlare", new Color(1f, 0.82f, 0.55f, 0f), Color.black);
            _flares.sharedMaterial = _flareMat;
            _flares.shadowCastingMode = ShadowCastingMode.Off;
            // A fixed pool of point lights starts disabled. PlaceLights moves and enables them,
            // and no more are ever created.
            for (int i = 0; i < MaxLights; i++)
            {
                var l = new GameObject("LampLight").AddComponent<Light>();
                l.transform.SetParent(transform, false);
                l.type = LightType.Point; l.range = 16f; l.color = new Color(1f, 0.85f, 0.6f); l.shadows = LightShadows.None;
                l.enabled = false;
                _lights.Add(l);
            }
            // Bulb colours and emission are set before the meshes are handed to SwingLampImpacts.
            Recolour();
            Shade();
            SwingLampImpacts.Bind(transform, pole, bulb);
            Debug.Log("[SWING] street lamps · " + Lamps.Count + " lamps, " + _parkBulbs.Count + " park bulbs");
        }

        private void AddLamp(Vector3 foot, float side, List<Vector3> pv, List<int> pt, List<Vector3> bv, List<int> bt, List<Vector3> fv, List<int> ft)
        {
            // The arm reaches out over the street, away from the block.
            var lamp = new Lamp { baseSource = foot * U, poleV0 = pv.Count, bulbV0 = bv.Count, bulbIndex = BulbsSource.Count };
            Box(pv, pt, foot + new Vector3(0f, PoleH * 0.5f, 0f), new Vector3(0.18f, PoleH, 0.18f));
            // side is −1 on a block's left edge and +1 on its right. The arm is centred half its
            // length out, so it spans from the post to the bulb.
            Box(pv, pt, foot + new Vector3(side * ArmOut * 0.5f, PoleH - 0.1f, 0f), new Vector3(ArmOut, 0.12f, 0.12f));
            lamp.poleVN = pv.Count - lamp.poleV0;
            Vector3 bulbAt = foot + new Vector3(side * ArmOut, PoleH - 0.35f, 0f);
            Box(bv, bt, bulbAt, new Vector3(0.6f, 0.35f, 0.4f));
            lamp.bulbVN = bv.Count - lamp.bulbV0;
            // A flat flare quad a little under the bulb, seen from below and afar.
            int f0 = fv.Count;
            fv.Add(bulbAt + new Vector3(-1.2f, -0.3f, -1.2f)); fv.Add(bulbAt + new Vector3(1.2f, -0.3f, -1.2f));
            // The quad is 2.4 square, 0.3 below the bulb's centre, split into two triangles.
            fv.Add(bulbAt + new Vector3(1.2f, -0.3f, 1.2f)); fv.Add(bulbAt + new Vector3(-1.2f, -0.3f, 1.2f));
            ft.Add(f0); ft.Add(f0 + 1); ft.Add(f0 + 2); ft.Add(f0); ft.Add(f0 + 2); ft.Add(f0 + 3);
            Lamps.Add(lamp);
            // Appending to Lamps, BulbsSource and _bulbAt in the same step keeps their indices
            // matched.
            BulbsSource.Add(bulbAt * U);
            _bulbAt.Add(bulbAt);
        }

        private static void Box(List<Vector3> v, List<int> t, Vector3 c, Vector3 size)
        {
            int b = v.Count;
            Vector3 h = size * 0.5f;
            for (int i = 0; i < 8; i++)
                v.Add(c + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z));
            int[] q = { 0, 2, 3, 1, 4, 5, 7, 6, 0, 1, 5, 4, 2, 6, 7, 3, 0, 4, 6, 2, 1, 3, 7, 5 };
            // q holds six faces of four corners each. Each face becomes two triangles that share
            // the first and third corners, giving 36 indices per box.
            for (int f = 0; f < 24; f += 4)
            {
                t.Add(b + q[f]); t.Add(b + q[f + 1]); t.Add(b + q[f + 2]);
                t.Add(b + q[f]); t.Add(b + q[f + 2]); t.Add(b + q[f + 3]);
            }
        }

        private GameObject Part(string name, List<Vector3> v, List<int> t, bool collide)
        {
            // Poles carry 16 vertices per lamp, so about 4096 lamps already pass the 65,535 limit
            // of 16-bit indices. The meshes therefore use 32-bit indices.
            var mesh = new Mesh { name = name, indexFormat = IndexFormat.UInt32 };
            mesh.SetVertices(v);
            mesh.SetTriangles(t, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(transform, false);
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            if (collide) go.AddComponent<MeshCollider>().sharedMesh = mesh;
            return go;
        }

        private static Material Mat(string name, Color c, Color emission)
        {
            // The emission keyword is turned on at creation, so a later _EmissionColor change from
            // Shade takes effect.
            var m = new Material(Shader.Find("Standard")) { name = name, color = c };
            m.EnableKeyword("_EMISSION");
            m.SetColor("_EmissionColor", emission);
            return m;
        }

        /// <summary>Lit: standing, its bulb not shot off, not blacked out.</summary>
        private bool Lit(int i)
        {
            int b = Lamps[i].bulbIndex;
            // A bulb moved below y = −100000 counts as shot down. An out-of-range bulbIndex also
            // counts as unlit rather than throwing.
            return b >= 0 && b < BulbsSource.Count && BulbsSource[b].y > -100000f && _outUntil[i] <= Time.time;
        }

        /// <summary>Blacked-out bulbs turn black through the bulb mesh's vertex colours.</summary>
        private void Recolour()
        {
            if (_bulbMesh == null) return;
            // A whole new colour array is built each time: white for lit bulbs, black for bulbs
            // still in a blackout.
            var c = new Color[_bulbMesh.vertexCount];
            float now = Time.time;
            for (int i = 0; i < Lamps.Count; i++)
            {
                Color k = _outUntil[i] > now ? Color.black : Color.white;
                for (int v = Lamps[i].bulbV0; v < Lamps[i].bulbV0 + Lamps[i].bulbVN && v < c.Length; v++) c[v] = k;
            }
            _bulbMesh.colors = c;
        }

        private void Shade()
        {
            // Bulb emission scales as 3 × night, so it is 0 by day.
            if (_bulbMat != null) _bulbMat.SetColor("_EmissionColor", new Color(1f, 0.86f, 0.56f) * (3f * _night));
            if (_flareMat != null)
            {
                // The flare alpha is FarGlow × night, 0.6 at full night with the default setting.
                // The renderer is switched off at 0.01 or below.
                Color f = _flareMat.color; f.a = _farGlow * _night; _flareMat.color = f;
            }
            if (_flares != null) _flares.enabled = _farGlow * _night > 0.01f;
            foreach (var l in _lights) if (l != null) l.intensity = 2.2f * _night;
        }

        /// <summary>The real lights go to the lit bulbs nearest the camera, up to the budget.</summary>
        private void PlaceLights()
        {
            Camera cam = Camera.main;
            // The budget is the smaller of the pool size and the render path's local-light budget.
            // It drops to zero with no main camera or with night below 0.02.
            int budget = Mathf.Min(_lights.Count, SwingRenderPath.LocalLightBudget);
            if (cam == null || _night < 0.02f) budget = 0;
            Vector3 eye = cam != null ? cam.transform.position : Vector3.zero;
            var best = new List<(float d, int i)>(budget + 1);
            for (int i = 0; i < Lamps.Count && budget > 0; i++)
            {
                if (!Lit(i)) continue;
                float d = (_bulbAt[i] - eye).sqrMagnitude;
                // best stays sorted nearest-first and never holds more than budget entries. A bulb
                // no nearer than the current last entry is skipped once the list is full. With a
                // budget of 3 and distances 9, 4, 7, 1, the list ends as 1, 4, 7.
                if (best.Count == budget && d >= best[budget - 1].d) continue;
                int at = best.Count;
                while (at > 0 && best[at - 1].d > d) at--;
                best.Insert(at, (d, i));
                if (best.Count > budget) best.RemoveAt(budget);
            }
            for (int k = 0; k < _lights.Count; k++)
            {
                bool on = k < best.Count;
                _lights[k].enabled = on;
                // Pooled lights past the chosen count are disabled. The chosen ones hang 0.4 below
                // their bulbs.
                if (on) _lights[k].transform.position = _bulbAt[best[k].i] + Vector3.down * 0.4f;
            }
        }

        public void SetNight(float night)
        {
            _night = Mathf.Clamp01(night);
            Shade();
        }

        /// <summary>A shot along a→b puts out the nearest lit bulb it passes, for seconds.</summary>
        public bool ShootAlong(Vector3 a, Vector3 b, float seconds)
        {
            if (!_built || !isActiveAndEnabled) return false;
            Vector3 ray = b - a;
            float len = ray.magnitude;
            if (len < 0.001f) return false;
            Vector3 dir = ray / len;
            int best = -1;
            float bestS = float.MaxValue;
            for (int i = 0; i < Lamps.Count; i++)
            {
                Vector3 rel = _bulbAt[i] - a;
                // Each bulb is projected onto the segment, clamped to [0, len], and counts as hit
                // when within 0.35 of that point. Keeping the smallest s picks the first bulb
                // along the shot from a.
                float s = Mathf.Clamp(Vector3.Dot(rel, dir), 0f, len);
                if (s >= bestS || (rel - dir * s).sqrMagnitude > HitR * HitR || !Lit(i)) continue;
                best = i; bestS = s;
            }
            if (best < 0) return false;
            SwingLampImpacts.ShootLantern(best, dir);
            // Update restores the bulb once this time passes. A second hit on the same lamp
            // replaces the earlier time.
            _relight[best] = Time.time + seconds;
            Debug.Log("[SWING] street lamp " + best + " shot out for " + seconds.ToString("0") + " s");
            return true;
        }

        public void InReach(Vector3 at, float reach, List<ValueTuple<int, float>> into)
        {
            // The matching (lamp index, distance) pairs are appended to into, which is not cleared
            // here. Only lit bulbs count.
            float r2 = reach * reach;
            for (int i = 0; i < Lamps.Count; i++)
            {
                float d2 = (_bulbAt[i] - at).sqrMagnitude;
                if (d2 <= r2 && Lit(i)) into.Add(new ValueTuple<int, float>(i, Mathf.Sqrt(d2)));
            }
        }

        /// <summary>A blast puts a lamp's bulb out; the far repair brings it back later.</summary>
        public void BlastOut(int i, Vector3 from)
        {
            if (i < 0 || i >= Lamps.Count || !Lit(i)) return;
            Vector3 along = _bulbAt[i] - from;
            // The bulb is knocked away from the blast point, or straight up when the blast sits on
            // the bulb. It comes back after 120 s.
            SwingLampImpacts.ShootLantern(i, along.sqrMagnitude > 1e-6f ? along.normalized : Vector3.up);
            _relight[i] = Time.time + BlastSeconds;
        }

        public void BlackoutBox(Vector3 centre, Vector3 half, float seconds)
        {
            int n = 0;
            for (int i = 0; i < Lamps.Count; i++)
            {
                Vector3 rel = _bulbAt[i] - centre;
                // The inside test is strict, so a bulb exactly on the box's face is not blacked
                // out.
                if (Mathf.Abs(rel.x) >= half.x || Mathf.Abs(rel.y) >= half.y || Mathf.Abs(rel.z) >= half.z) continue;
                // Each bulb comes back at its own time, so a block relights piecemeal.
                _outUntil[i] = Mathf.Max(_outUntil[i], Time.time + seconds * UnityEngine.Random.Range(0.8f, 1.25f));
                n++;
            }
            if (n == 0) return;
            Recolour();
            // Forcing re-placement next frame pulls the pooled lights off bulbs that just went
            // dark.
            _lightsAt = 0f;
            Debug.Log("[SWING] street lamps · " + n + " blacked out for " + seconds.ToString("0") + " s");
        }

        /// <summary>Every lamp stood and lit again, blackouts over.</summary>
        public static void RelightAll()
        {
            // The lamp impacts are repaired even when no instance exists. The timers are cleared
            // only when one does.
            SwingLampImpacts.RepairAll();
            var it = Instance;
            if (it == null) return;
            it._relight.Clear();
            for (int i = 0; i < it._outUntil.Length; i++) it._outUntil[i] = 0f;
            it.Recolour();
            it._lightsAt = 0f;
        }

        /// <summary>Switches the far stand-ins (the flares) off; gives back whether they were on.</summary>
        public static bool HideFar()
        {
            // The returned state is meant to be passed to RestoreFar later. Shade also sets the
            // flares' enabled state, so a night or FarGlow change while they are hidden can switch
            // them back on.
            var it = Instance;
            if (it == null || it._flares == null) return false;
            bool was = it._flares.enabled;
            it._flares.enabled = false;
            return was;
        }

        public static void RestoreFar(bool was)
        {
            var it = Instance;
            // The flares get back exactly the state HideFar returned, unless no instance or flare
            // renderer exists.
            if (it != null && it._flares != null) it._flares.enabled = was;
        }

        /// <summary>The bulb index of park lamp k, -1 when the park has none such.</summary>
        public static int ParkBulb(int k) => k >= 0 && k < _parkBulbs.Count ? _parkBulbs[k] : -1;

        /// <summary>The bulb index of plaza lamp k, -1 when the plaza has none such.</summary>
        public static int PlazaBulb(int k) => k >= 0 && k < _plazaBulbs.Count ? _plazaBulbs[k] : -1;
    }
}
