using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The depot: a lot claimed on one block where his white truck is kept, lit by four lamps
    /// that can be shot out and come back later. Also finds the kerb spot on the street nearest
    /// a point. The lot's door faces the street on its +x side. Points are in metres unless
    /// named source.
    /// </summary>
    public sealed class SwingDepot : MonoBehaviour
    {
        private const float U = 6.76f, LampR = 0.5f;

        /// <summary>The paint of his truck and of the delivery trucks.</summary>
        public static readonly Color TruckWhite = new Color(0.93f, 0.93f, 0.9f);

        public static SwingDepot Instance { get; private set; }
        public static bool Built => Instance != null;
        public static SwingVan HisTruck { get; private set; }

        /// <summary>The truck stands inside the lot.</summary>
        public static bool TruckInTheLot => Instance != null && HisTruck != null && HisTruck.root != null && Instance.Inside(HisTruck.root.position);

        private Vector3 _centre, _half;
        private readonly List<Light> _lamps = new List<Light>(4);
        private static readonly List<SwingVan> _shut = new List<SwingVan>(2);
        private static Mesh _quad;

        /// <summary>The lot's street door, on the pavement, and its gate at the kerb.</summary>
        public Vector3 Door => _centre + new Vector3(_half.x, 0f, 0f);
        public Vector3 Gate => _centre + new Vector3(_half.x + 4f, 0f, 0f);

        public bool Inside(Vector3 m) => Mathf.Abs(m.x - _centre.x) <= _half.x && Mathf.Abs(m.z - _centre.z) <= _half.z;

        /// <summary>Takes the lot at (cx, cz), w by d source units, for the depot and parks his truck in it.</summary>
        public static void Claim(float cx, float cz, float w, float d)
        {
            Unclaim();
            var go = new GameObject("SwingDepot");
            var dp = go.AddComponent<SwingDepot>();
            dp._centre = new Vector3(cx, SwingCityBoxes.StreetSurfaceHeightAt(cx, cz), cz) / U;
            dp._half = new Vector3(w, 0f, d) * (0.5f / U);
            go.transform.position = dp._centre;
            for (int i = 0; i < 4; i++)
            {
                var lamp = new GameObject("DepotLamp").AddComponent<Light>();
                lamp.transform.SetParent(go.transform, false);
                lamp.transform.localPosition = new Vector3(((i & 1) == 0 ? -1f : 1f) * dp._half.x * 0.8f, 6f, ((i & 2) == 0 ? -1f : 1f) * dp._half.z * 0.8f);
                lamp.type = LightType.Point;
                lamp.range = 18f;
                lamp.intensity = 1.5f;
                dp._lamps.Add(lamp);
            }
            Instance = dp;
            if (HisTruck == null || HisTruck.root == null)
            {
                HisTruck = SwingVan.Create(go.transform, SwingVan.Kind.Villain, 0, new List<SwingOpponent>(), TruckWhite, SwingVan.Model.Swat);
                HisTruck.root.name = "HisTruck";
                Letter(HisTruck.root);
                SwingVanController.RegisterOwned(HisTruck, true, true);
            }
            ResetHisTruck();
            Debug.Log($"[SWING] depot · the lot at ({dp._centre.x:0}, {dp._centre.z:0}) m is his, his truck in it");
        }

        /// <summary>Gives the lot back; his truck stays where it is.</summary>
        public static void Unclaim()
        {
            if (Instance == null) return;
            if (HisTruck != null && HisTruck.root != null && HisTruck.root.IsChildOf(Instance.transform)) HisTruck.root.SetParent(null, true);
            SwingFarRepair.Forget(Instance);
            Destroy(Instance.gameObject);
            Instance = null;
        }

        /// <summary>His truck back in the lot, whole, parked facing the door.</summary>
        public static void ResetHisTruck()
        {
            var v = HisTruck;
            if (v == null || v.root == null || Instance == null || v.driven) return;
            v.loose = v.wrecked = v.taken = false;
            v.hp = v.maxHp;
            v.lv = Vector3.zero;
            v.spin = v.speed = 0f;
            v.sinkT = 0f;
            v.state = "parked";
            v.initialized = true;
            v.Mend();
            Place(v, Instance._centre * U, Mathf.PI * 0.5f);
        }

        /// <summary>Brings his truck to the kerb nearest a point (metres); false when there is no kerb or he is driving it.</summary>
        public static bool BringHisTruck(Vector3 to)
        {
            var v = HisTruck;
            if (v == null || v.root == null || v.driven) return false;
            if (!KerbSpot(to, out Vector3 kerb, out float yaw, out _, out _)) return false;
            v.loose = false;
            v.lv = Vector3.zero;
            v.speed = 0f;
            v.state = "parked";
            v.initialized = true;
            Place(v, kerb * U, yaw * Mathf.Deg2Rad);
            return true;
        }

        private static void Place(SwingVan v, Vector3 source, float yaw)
        {
            source.y = SwingCityBoxes.StreetSurfaceHeightAt(source.x, source.z);
            v.pos = source;
            v.park = source;
            v.yaw = yaw;
            v.SetVisible(true);
            v.root.gameObject.SetActive(true);
            v.WriteTransform();
        }

        /// <summary>A work truck he drove off in goes back to the depot once he leaves it.</summary>
        public static void ShutBack(SwingVan v)
        {
            if (v != null && !_shut.Contains(v)) _shut.Add(v);
        }

        /// <summary>The depot's name on a truck's sides.</summary>
        public static void Letter(Transform root)
        {
            if (root == null) return;
            if (_quad == null)
            {
                _quad = new Mesh { name = "DepotLetters" };
                _quad.vertices = new[] { new Vector3(0f, -0.5f, -0.5f), new Vector3(0f, 0.5f, -0.5f), new Vector3(0f, 0.5f, 0.5f), new Vector3(0f, -0.5f, 0.5f) };
                _quad.triangles = new[] { 0, 1, 2, 0, 2, 3, 0, 2, 1, 0, 3, 2 };
                _quad.RecalculateNormals();
                _quad.RecalculateBounds();
            }
            var mat = new Material(Shader.Find("Standard") ?? Shader.Find("Diffuse")) { name = "DepotLetters", color = new Color(0.1f, 0.16f, 0.35f) };
            for (int side = -1; side <= 1; side += 2)
            {
                var t = new GameObject(side < 0 ? "LettersL" : "LettersR").transform;
                t.SetParent(root, false);
                t.localPosition = new Vector3(side * (SwingVanBody.HalfW + 0.05f), 14f, -10f) / U;
                t.localScale = new Vector3(1f, 3f / U, 18f / U);
                t.gameObject.AddComponent<MeshFilter>().sharedMesh = _quad;
                t.gameObject.AddComponent<MeshRenderer>().sharedMaterial = mat;
            }
        }

        /// <summary>A round from a to b (metres) that passes a lit lamp puts it out; it is mended later.</summary>
        public static bool ShootLamp(Vector3 a, Vector3 b)
        {
            var dp = Instance;
            if (dp == null) return false;
            Vector3 ab = b - a;
            for (int i = 0; i < dp._lamps.Count; i++)
            {
                Light l = dp._lamps[i];
                if (l == null || !l.enabled) continue;
                Vector3 p = l.transform.position;
                float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
                if ((a + ab * t - p).sqrMagnitude > LampR * LampR) continue;
                l.enabled = false;
                SwingFarRepair.Later(dp, i, p, () => { if (l != null) l.enabled = true; });
                return true;
            }
            return false;
        }

        public static void MendLamps()
        {
            var dp = Instance;
            if (dp == null) return;
            SwingFarRepair.Forget(dp);
            foreach (var l in dp._lamps) if (l != null) l.enabled = true;
        }

        /// <summary>
        /// The parking spot at the kerb of the street nearest a point (metres), on the point's
        /// side: its place, the way traffic there faces (degrees), the street's axis and the
        /// travel sign. False in a junction, off the road or on a building.
        /// </summary>
        public static bool KerbSpot(Vector3 at, out Vector3 kerb, out float yaw, out bool alongZ, out float dir)
        {
            float x = at.x * U, z = at.z * U;
            float cx = SwingRoads.CentreLine(true, x), cz = SwingRoads.CentreLine(false, z);
            alongZ = Mathf.Abs(x - cx) <= Mathf.Abs(z - cz);
            float across = alongZ ? x : z, centre = alongZ ? cx : cz, along = alongZ ? z : x;
            float side = across >= centre ? 1f : -1f;
            dir = side * SwingRoads.LaneSide(alongZ);
            float park = SwingRoads.ParkAt(alongZ, centre, dir);
            float px = alongZ ? park : along, pz = alongZ ? along : park;
            yaw = alongZ ? (dir > 0f ? 0f : 180f) : (dir > 0f ? 90f : -90f);
            kerb = new Vector3(px, SwingCityBoxes.StreetSurfaceHeightAt(px, pz), pz) / U;
            float cross = SwingRoads.CentreLine(!alongZ, along);
            if (Mathf.Abs(along - cross) < SwingRoads.JunctionHalf(alongZ) + 20f) return false;
            return SwingRoads.RoadAllowed(px, pz, 0f) && !SwingCityBoxes.FootprintAt(px, pz, 0f);
        }

        private void Update()
        {
            for (int i = _shut.Count - 1; i >= 0; i--)
            {
                var v = _shut[i];
                if (v == null || v.root == null) { _shut.RemoveAt(i); continue; }
                if (v.driven) continue;
                _shut.RemoveAt(i);
                v.loose = false;
                v.lv = Vector3.zero;
                v.speed = 0f;
                v.state = "parked";
                Place(v, (_centre + new Vector3(0f, 0f, _half.z * 0.5f)) * U, Mathf.PI * 0.5f);
                Debug.Log("[SWING] depot · a truck he left is back in the lot");
            }
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}
