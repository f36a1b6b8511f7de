using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The skydive stop on the city's tallest tower: a jump circle on its roof, the edge he jumps
    /// from (the roof edge nearest the centre of the roof), a lift spot at the tower's foot, and
    /// the landing zone chosen on the ground out from the edge within the canopy's reach.
    /// </summary>
    public static class SwingSkyStop
    {
        public enum Ground { Open, Pavement, Kerb, Bay }

        private const float U = 6.76f;
        // The canopy's glide: metres out per metre down.
        private const float Glide = 2.2f;

        private static Transform _root;
        private static bool _wasBuilt;
        private static float _tryAt;
        private static Vector3 _zoneAt;
        private static bool _hasZone;

        public static bool Ready => _root != null;
        /// <summary>In the story the skydive opens at stage 5; outside it, always.</summary>
        public static bool Open => !SwingSaveGame.InStory || PlayerPrefs.GetInt("swing.story.stage", 0) >= 5;
        public static Vector3 Circle { get; private set; }
        public static float CircleRadius => 2.5f;
        public static Vector3 EdgeSpot { get; private set; }
        public static float EdgeYaw { get; private set; }
        public static Vector3 FootSpot { get; private set; }
        /// <summary>How far out the canopy carries him from this roof, opened late.</summary>
        public static float ReachMetres { get; private set; }

        public static float ZoneRadius { get; private set; } = 3f;
        public static Vector3 ZoneVia { get; private set; }
        public static Vector3 ZoneTruck { get; private set; }
        public static Vector3 ZoneSock { get; private set; }
        public static Ground ZoneGround { get; private set; }
        public static bool ZoneShort { get; private set; }
        public static float ZoneFly { get; private set; }

        /// <summary>Builds the stop on the tallest roof; does nothing without a city.</summary>
        public static void Build()
        {
            if (_root != null) return;
            var gen = Object.FindFirstObjectByType<SwingCityGenerator>();
            if (gen == null || gen.RoofSpawnPoint.y < 40f) return;
            Vector3 top = gen.RoofSpawnPoint;
            // The edge: the nearest of the four roof edges, found by stepping out until the roof
            // drops away.
            Vector3 outDir = Vector3.forward;
            float best = float.MaxValue;
            foreach (Vector3 d in new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right })
            {
                float r = 0f;
                while (r < 120f && Physics.Raycast(top + d * (r + 1f) + Vector3.up * 3f, Vector3.down, 6f, ~0, QueryTriggerInteraction.Ignore)) r += 1f;
                if (r < best) { best = r; outDir = d; }
            }
            if (best >= 120f) best = 10f;
            _root = new GameObject("SkyStop").transform;
            _root.SetParent(gen.transform, false);
            Circle = top + Vector3.up * 0.05f - outDir * Mathf.Min(4f, best * 0.5f);
            EdgeSpot = top + outDir * Mathf.Max(0f, best - 0.6f) + Vector3.up * 0.1f;
            EdgeYaw = Mathf.Atan2(outDir.x, outDir.z) * Mathf.Rad2Deg;
            Vector3 below = EdgeSpot + outDir * 6f;
            FootSpot = Physics.Raycast(below, Vector3.down, out RaycastHit hit, 2000f, ~0, QueryTriggerInteraction.Ignore)
                ? hit.point + Vector3.up * 0.1f : new Vector3(below.x, gen.sidewalkHeight, below.z);
            ReachMetres = (EdgeSpot.y - FootSpot.y) * Glide;
            var mat = new Material(Shader.Find("Standard")) { name = "SkyStopCircle", color = new Color(1f, 0.55f, 0.15f) };
            var disc = SwingPrimitives.Create(_root, "JumpCircle", PrimitiveType.Cylinder, mat);
            disc.position = Circle;
            disc.localScale = new Vector3(CircleRadius * 2f, 0.02f, CircleRadius * 2f);
            var lift = new GameObject("SkyStopLift").AddComponent<SwingSkyStopSpot>();
            lift.transform.SetParent(_root, false);
            lift.transform.position = FootSpot;
            lift.Set("TAKE THE LIFT UP", () => Open, () =>
            {
                var m = Object.FindFirstObjectByType<SwingPlayerMotor>();
                if (m != null) SwingFastTravel.ToSpot(m, Circle, out _);
            }, null, new Vector3(0f, 1.2f, 0f), new Vector3(2f, 2.4f, 2f));
            _wasBuilt = true;
            Debug.Log("[SWING] sky stop · on the tower " + (EdgeSpot.y - FootSpot.y).ToString("0") + " m up, reach " + ReachMetres.ToString("0") + " m");
        }

        /// <summary>Keeps the stop standing: a city rebuild takes it away, so it is built again.</summary>
        public static void Keep()
        {
            if (_root != null || !_wasBuilt || Time.time < _tryAt) return;
            _tryAt = Time.time + 2f;
            Build();
        }

        /// <summary>Picks the landing zone: the farthest clear street or pavement spot out from
        /// the edge within reach, straight on or half turned. False, with the spot at the tower's
        /// foot, when there is none.</summary>
        public static bool LandingZone(out Vector3 at)
        {
            at = FootSpot;
            ZoneRadius = 3f; ZoneVia = Vector3.zero; ZoneTruck = FootSpot; ZoneSock = Vector3.zero;
            ZoneGround = Ground.Open; ZoneShort = false; ZoneFly = 0f; _hasZone = false;
            if (!Ready) return false;
            Vector3 flatOut = Quaternion.Euler(0f, EdgeYaw, 0f) * Vector3.forward;
            float want = ReachMetres * 0.6f;
            foreach (float turn in new[] { 0f, 45f, -45f })
            {
                Vector3 dir = Quaternion.Euler(0f, turn, 0f) * flatOut;
                for (float d = want; d >= 40f; d -= 10f)
                {
                    Vector3 p = new Vector3(EdgeSpot.x, EdgeSpot.y, EdgeSpot.z) + dir * d;
                    if (!Physics.Raycast(p, Vector3.down, out RaycastHit hit, 3000f, ~0, QueryTriggerInteraction.Ignore)) continue;
                    if (hit.point.y > FootSpot.y + 1f) continue;                     // a roof, not the ground
                    if (Physics.CheckSphere(hit.point + Vector3.up * 2.5f, 2f, ~0, QueryTriggerInteraction.Ignore)) continue;
                    bool pavement = hit.collider.name.StartsWith("Sidewalk");
                    bool road = SwingRoads.RoadAllowed(hit.point.x * U, hit.point.z * U);
                    ZoneGround = pavement ? Ground.Pavement : !road ? Ground.Open
                        : SwingRoads.RoadAllowed(hit.point.x * U, hit.point.z * U, 40f) ? Ground.Bay : Ground.Kerb;
                    at = hit.point;
                    _zoneAt = at; _hasZone = true;
                    ZoneRadius = ZoneGround == Ground.Open ? 6f : 4f;
                    ZoneFly = new Vector2(at.x - EdgeSpot.x, at.z - EdgeSpot.z).magnitude;
                    ZoneShort = d < want - 0.5f;
                    if (turn != 0f) ZoneVia = new Vector3(EdgeSpot.x, at.y, EdgeSpot.z) + flatOut * (d * 0.5f);
                    Vector3 side = Vector3.Cross(Vector3.up, dir);
                    ZoneTruck = at + side * (ZoneRadius + 4f);
                    ZoneSock = ZoneGround == Ground.Open ? Vector3.zero : at - side * (ZoneRadius + 1.6f);
                    return true;
                }
            }
            return false;
        }

        /// <summary>Pushes loose bodies out of the landing zone so it stays clear.</summary>
        public static void ClearZone()
        {
            if (!Ready || !_hasZone) return;
            Vector3 zone = _zoneAt;
            foreach (var c in Physics.OverlapSphere(zone, ZoneRadius + 3f, ~0, QueryTriggerInteraction.Ignore))
            {
                var rb = c.attachedRigidbody;
                if (rb == null || rb.isKinematic || rb.GetComponent<SwingPlayerMotor>() != null) continue;
                Vector3 away = rb.position - zone; away.y = 0f;
                rb.AddForce((away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward) * 4f, ForceMode.VelocityChange);
            }
        }

        /// <summary>The landing mark: a disc of the given radius with a bull's-eye.</summary>
        public static Transform MakeTarget(Vector3 at, float radius, string name)
        {
            var root = new GameObject(name).transform;
            root.position = at;
            var outer = new Material(Shader.Find("Standard")) { name = "TargetOuter", color = new Color(1f, 0.45f, 0.1f) };
            var inner = new Material(Shader.Find("Standard")) { name = "TargetInner", color = Color.white };
            var disc = SwingPrimitives.Create(root, "Target", PrimitiveType.Cylinder, outer);
            disc.position = at + Vector3.up * 0.03f;
            disc.localScale = new Vector3(radius * 2f, 0.01f, radius * 2f);
            var eye = SwingPrimitives.Create(root, "Bullseye", PrimitiveType.Cylinder, inner);
            eye.position = at + Vector3.up * 0.05f;
            eye.localScale = new Vector3(radius * 0.6f, 0.01f, radius * 0.6f);
            foreach (var c in root.GetComponentsInChildren<Collider>()) Object.Destroy(c);
            return root;
        }

        /// <summary>The landing told: 0 on the target, 1 off it, 2 down without a canopy.</summary>
        public static void React(int result, Vector3 at)
        {
            string line = result == 0 ? "ON THE TARGET" : result == 1 ? "OFF THE TARGET" : "NO CHUTE";
            SwingSfx.Ui(result == 0 ? "hit_confirm_top" : "hit_confirm");
            Debug.Log("[SWING] sky stop · " + line.ToLowerInvariant() + " at " + at.ToString("0"));
        }

        /// <summary>The world axis-aligned box around a local box under t.</summary>
        public static Bounds WorldBox(Transform t, Vector3 centre, Vector3 size)
        {
            Bounds b = new Bounds(t.TransformPoint(centre), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(t.TransformPoint(centre + Vector3.Scale(size, new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f))));
            return b;
        }
    }
}
