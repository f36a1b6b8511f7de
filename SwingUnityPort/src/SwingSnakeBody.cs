/*
 * Builds two pieces of a snake scene: a gore body bound to a snake's bone chain, and a tunnel
 * gallery set. SwingSnakeBody caches one body plan per look and rounded length. Attach then wires
 * a SwingGoreBody to the bones: it samples 14 nodes along the chain, assigns each bone a pair of
 * nodes to follow, and forwards death and removal back to the snake. SwingSnakeBore builds all
 * gallery geometry in its constructor under one root. Callers then move its two pooled lights with
 * LightAt, clamp positions with KeepInside, run the breakaway event with BreakRails and
 * DropBarricade, and release everything with Close.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort {
    internal static class SwingSnakeBody {
        private const float U = 6.76f;
        /// <summary>
        /// Plans are keyed by look and length only, so for a given key the mass passed on the first
        /// call is the one the cached plan keeps.
        /// </summary>
        private static readonly Dictionary<long, SwingBodyPlan> _plans = new Dictionary<long, SwingBodyPlan>();
        /// <summary>
        /// Runs at subsystem registration, before the first scene loads, so plans cached in an
        /// earlier play session are not reused when static state survives between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh() { _plans.Clear(); }

        private static string What(SwingSnake.Look look)
        {
            switch (look) {
                case SwingSnake.Look.Mamba: return "a mamba";
                case SwingSnake.Look.Python: return "a python";
                default: return "a diamondback";
            }
        }

        public static SwingBodyPlan PlanFor(SwingSnake.Look look, float len, float kg)
        {
            // Length is keyed to tenths, for example look 2 with len 3.64 gives 2 * 100000 + 36 =
            // 200036. The plan itself is built with length 3.6, so every length that rounds the
            // same way shares one plan.
            long key = (long)look * 100000 + Mathf.RoundToInt(len * 10f);
            if (!_plans.TryGetValue(key, out SwingBodyPlan plan))
                _plans[key] = plan = SwingBodyPlan.Snake(What(look), Mathf.Round(len * 10f) / 10f,
                    Mathf.Max(.3f, kg));
            return plan;
        }

        public static SwingGoreBody Attach(SwingSnake s, Transform[] bones, int n,
            SwingSnake.Look look, float len, float kg, System.Func<bool> takes)
        {
            // Returns null when there are fewer than two bones, when n exceeds the array, or when
            // any used bone is missing, so callers must handle a null body.
            if (s == null || bones == null || n < 2 || bones.Length < n) return null;
            for (int i = 0; i < n; i++) if (bones[i] == null) return null;
            SwingBodyPlan plan = PlanFor(look, len, kg);
            SwingGoreBody body = new SwingGoreBody(plan, s.transform, plan.name, -1f);
            body.keeper = s;
            // Long snakes scale wounds by length: len 9 gives 2.5. Any len up to 8 gives 1, so the
            // scale jumps from 1 to about 2.2 just past 8.
            body.woundScale = len > 8f ? len / 3.6f : 1f;
            body.coat = look == SwingSnake.Look.Mamba ? new Color(.33f, .34f, .29f)
                : look == SwingSnake.Look.Diamondback ? new Color(.50f, .45f, .35f)
                : new Color(.58f, .46f, .30f);
            // Stops taking hits once the snake object is destroyed, when the supplied predicate is
            // absent or false, or while a replay is playing.
            body.Takes = () => s != null && takes != null && takes() && !SwingReplay.Replaying;
            int last = n - 1;
            // Each node q sits at fraction At[q] along the chain and is interpolated between its
            // two neighbouring bones. With n = 11 (last = 10) and At[q] = 0.37, pos is 3.7, so the
            // node lies 70% of the way from bone 3 to bone 4. The Min keeps upperIndex in range
            // when At[q] is 1.
            body.ReadNodes = nodes => {
                for (int q = 0; q < 14 && q < nodes.Length; q++) {
                    float pos = SwingBodyPlan.Sn.At[q] * last;
                    int lowerIndex = Mathf.Clamp(Mathf.FloorToInt(pos), 0, last);
                    int upperIndex = Mathf.Min(last, lowerIndex + 1);
                    nodes[q] = Vector3.Lerp(bones[lowerIndex].position,
                        bones[upperIndex].position, pos - lowerIndex);
                }
            };
            body.GroundAt = p => SwingSnake.GroundUnder(p, p.y);
            // Node 0's fraction splits the chain into two sides. Bones are handed to Drive in
            // order of their distance from that point, nearest first.
            float mid = SwingBodyPlan.Sn.At[0];
            List<int> order = new List<int>(n);
            for (int i = 0; i < n; i++) order.Add(i);
            order.Sort((x, y) => Mathf.Abs(x / (float)last - mid).CompareTo(
                Mathf.Abs(y / (float)last - mid)));
            foreach (int i in order) {
                float fraction = i / (float)last;
                int lower = 0; int upper = 0; int previous = 0;
                // On the near side, nodes 1..5 are scanned for the first one at or below the
                // bone's fraction. The bone is driven between that node and the one scanned before
                // it, which starts as node 0. Node 5 is the fallback.
                if (fraction <= mid)
                    for (int q = 1; q <= 5; q++) {
                        // The .0001 tolerance lets a bone lying exactly on a node's fraction
                        // select that node despite float error.
                        if (SwingBodyPlan.Sn.At[q] <= fraction + .0001f || q == 5) { lower = previous; upper = q; break; }
                        previous = q;
                    }
                else for (int q = 6; q < 14; q++) {
                    if (SwingBodyPlan.Sn.At[q] >= fraction - .0001f || q == 13) { lower = previous; upper = q; break; }
                    previous = q;
                }
                body.Drive(bones[i], lower, upper, false);
            }
            // Binds node 5, the last node of the near-side range, to the first bone.
            body.Own(5, bones[0]);
            // Both callbacks check that the snake still exists before forwarding, because the body
            // can outlive it.
            body.OnDied = (g, his) => { if (s != null) s.Kill(); };
            body.OnGone = _ => { if (s != null) s.Gone(); };
            return body;
        }
    }
    /// <summary>
    /// The constructor builds everything, and the instance owns the root object and the meshes it
    /// creates until Close.
    /// </summary>
    internal sealed class SwingSnakeBore {
        private const float U = 6.76f;
        /// <summary>
        /// Spacing of ribs and lamp fixtures along local z. LightAt uses the same spacing to place
        /// its lights on those fixtures.
        /// </summary>
        private const float Bay = 12f;
        private readonly Transform root;
        private readonly Transform endScreen;
        private readonly Mesh steel;
        private readonly Mesh lamps;
        public readonly float Height;
        public readonly float Half;
        public readonly float Entry;
        public readonly float Mouth;
        public readonly float SouthPortal;
        private bool falling;
        public float PlatformHeight { get { return 9.5f / U; } }
        public float PocketX { get { return Half - 1.55f; } }
        /// <summary>
        /// Two lights are reused for every bay; bay parity picks which one.
        /// </summary>
        private readonly Light[] live = new Light[2];
        /// <summary>
        /// Rail meshes near the mouth are kept separately, each with its centre z, so BreakRails
        /// can empty them one by one.
        /// </summary>
        private readonly List<(float z, Mesh mesh)> railPieces = new List<(float, Mesh)>();

        public SwingSnakeBore(int middle)
        {
            SwingStationSpec spec = SwingSubway.Spec;
            Vector3 o = SwingSubway.Origins[middle];
            // Station spec values are divided by U to convert them into the gallery's local units.
            Height = (9.5f + spec.stairConfig.hallHeight) / U;
            Half = (spec.train.trackHalf + 10f) / U;
            Vector3 c = (o + new Vector3(0f, spec.hull.floorY - 9.5f, spec.hull.Z0 + 42f)) / U;
            root = new GameObject("Signal gallery~nomerge").transform;
            root.SetPositionAndRotation(c, Quaternion.Euler(0f, 180f, 0f));
            float baseZ = (o.z - SwingSubway.Origins[0].z) / U;
            // Mouth sits 200 units before the south portal and Entry 58 before Mouth. The stretch
            // from Entry - 4 to Mouth + 3 is the dim "shut" run, and the constructor and LightAt
            // must agree on those bounds.
            SouthPortal = baseZ - spec.hull.depth / U + 42f / U;
            Mouth = SouthPortal - 200f;
            Entry = Mouth - 58f;
            SwingStationSurfaces.EnsureBuilt();
            SwingSubwayTrain.Kit3 rough = new SwingSubwayTrain.Kit3(Vector3.zero);
            SwingSubwayTrain.Kit3 lampsKit = new SwingSubwayTrain.Kit3(Vector3.zero);
            // Bays start at Bay, not 0, which matches LightAt disabling index 0.
            for (float z = Bay; z < SouthPortal; z += Bay) {
                // Odd bays put their fixture on +x and even bays on -x, for example z = 12 gives
                // index 1 and side 1, matching the parity test in LightAt.
                int lightSide = Mathf.RoundToInt(z / Bay) % 2 == 0 ? -1 : 1;
                // Outside the shut stretch the lamp strip goes into the lamp mesh. Inside it, the
                // strip is drawn dark in the rough mesh, and a low stud is added on the -x wall
                // instead.
                bool shutRun = z < Entry - 4f || z > Mouth + 3f;
                for (int sign = -1; sign <= 1; sign += 2) {
                    Box(rough, sign * (Half - .06f), Height * .5f, z, .1f, Height, .17f, 3);
                    Box(rough, sign * (Half - .15f), 2.2f, z, .12f, .09f, Bay, 15);
                    Box(rough, sign * (Half - .15f), 2.44f, z, .08f, .07f, Bay, 2);
                    Box(rough, sign * (Half - .18f), 2.32f, z, .16f, .42f, .1f, 2);
                }
                Box(rough, 0f, Height - .055f, z, Half * 2f, .11f, .17f, 3);
                Box(rough, lightSide * (Half - .17f), 3.3f, z, .27f, .28f, 1.15f, 24);
                Box(shutRun ? lampsKit : rough, lightSide * (Half - .315f), 3.3f,
                    z, .035f, .12f, .94f, shutRun ? 39 : 3);
                if (!shutRun) Box(lampsKit, -Half + .15f, .38f, z, .07f, .055f, .28f, 35);
            }
            // Rails are laid in 4-unit pieces. A piece whose centre lies within 65 units of the
            // mouth gets its own kit and mesh so it can be broken; all other pieces merge into the
            // shared rough kit.
            for (float z = 42f / U; z < SouthPortal; z += 4f) {
                float end = Mathf.Min(z + 4f, SouthPortal);
                bool breakaway = Mathf.Abs((z + end) * .5f - Mouth) < 65f;
                SwingSubwayTrain.Kit3 kit = breakaway ? new SwingSubwayTrain.Kit3(Vector3.zero) : rough;
                foreach (int side in new[] { -1, 1 }) {
                    float x = side * 4.85f / U;
                    Box(kit, x, .11f, (z + end) * .5f, .16f, .12f, end - z, 3);
                    Box(kit, x, .185f, (z + end) * .5f, .12f, .05f, end - z, 1);
                }
                // Sleepers are spaced every .8 units, starting half a spacing into each piece.
                for (float s = z + .4f; s < end; s += .8f) Box(kit, 0f, .035f, s, 2.3f, .065f, .22f, 15);
                if (breakaway)
                    railPieces.Add(((z + end) * .5f, Draw(kit, SwingSubwayTrain.TrimMaterial, "Breakaway rails")));
            }
            // The shared mesh is built only after the rail loop, so it includes the non-breakaway
            // rails.
            steel = Draw(rough, SwingSubwayTrain.TrimMaterial, "Cable runs and tunnel ribs");
            lamps = Draw(lampsKit, SwingSubwayTrain.LampMaterial, "Working tubes and emergency studs");
            // Lights start at the root origin with the open-run colour, intensity and range;
            // LightAt positions them.
            for (int i = 0; i < live.Length; i++)
                live[i] = SwingLairKit.Point(root, Vector3.zero,
                    new Color(.91f, .84f, .66f), 1.7f, 9.5f, "Maintenance tube");
            float innerZ = (Entry + Mouth) * .5f;
            // Adding one bay makes the sooted panels extend half a bay past each end of the
            // stretch.
            float innerLength = Mouth - Entry + Bay;
            for (int sign = -1; sign <= 1; sign += 2)
                Panel("Sooted wall", new Vector3(sign * (Half - .03f), Height * .5f, innerZ),
                    new Vector3(.045f, Height, innerLength), false);
            Panel("Sooted vault", new Vector3(0f, Height - .034f, innerZ),
                new Vector3(2f * Half, .05f, innerLength), false);
            Panel("Track bed in shadow", new Vector3(0f, .014f, innerZ),
                new Vector3(2f * Half, .025f, innerLength), false);
            float panelX = Half - 3.05f;
            Panel("Cable chase", new Vector3(panelX, Height * .5f, innerZ - 2f),
                new Vector3(.32f, Height, Mouth - Entry - 4f), true);
            Panel("Cable intake", new Vector3((Half + panelX) * .5f, (Height - 1.55f) * .5f, Entry),
                new Vector3(Half - panelX, Height - 1.55f, .34f), true);
            Panel("Service return", new Vector3((Half + panelX) * .5f, Height * .5f, Mouth + 2.6f),
                new Vector3(Half - panelX, Height, .34f), true);
            // The barricade spans from -Half to panelX. Its centre is (panelX - Half) / 2 and its
            // width is Half + panelX, so it meets the cable intake, which covers panelX to Half.
            endScreen = Panel("Loose track barricade", new Vector3((panelX - Half) * .5f, Height * .5f, Mouth + 3.2f),
                new Vector3(Half + panelX, Height, .25f), true);
        }

        private static void Box(SwingSubwayTrain.Kit3 kit, float x, float y, float z,
            float w, float h, float d, int swatch)
        {
            kit.Box(new Vector3(x, y, z) * U, new Vector3(w, h, d) * U, swatch);
        }
        private Mesh Draw(SwingSubwayTrain.Kit3 kit, Material material, string name)
        {
            Mesh mesh = kit.Build(name, false);
            GameObject go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(root, false);
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            go.GetComponent<MeshRenderer>().sharedMaterial = material;
            return mesh;
        }
        private Transform Panel(string name, Vector3 center, Vector3 size, bool solid)
        {
            var surface = solid ? SwingStationSurfaces.Car : SwingStationSurfaces.Grime;
            Transform panel = SwingLairKit.Box(root, center, size, surface.mat, solid, 0f, name);
            // Texture tiling follows the panel's broad face. A wall of .045 × Height × L tiles
            // across L and up Height, while the vault of 2Half × .05 × L tiles across 2Half and
            // along L. The tiling is size × U / ts.
            float across = size.x < size.z && size.x < size.y ? size.z : size.x;
            float rise = size.y < size.z && size.y < size.x ? size.z : size.y;
            var block = new MaterialPropertyBlock();
            block.SetVector("_MainTex_ST", new Vector4(across * U / surface.ts,
                rise * U / surface.ts, 0f, 0f));
            block.SetColor("_Color", solid ? new Color(.19f, .22f, .23f)
                : new Color(.13f, .16f, .17f));
            block.SetColor("_EmissionColor", new Color(.032f, .045f, .057f));
            panel.GetComponent<Renderer>().SetPropertyBlock(block);
            return panel;
        }

        public void LightAt(float along)
        {
            // Lights cover the bay at or behind along and the next one. For example, along = 30
            // gives bays 2 and 3 (z = 24 and 36). index & 1 keeps each bay on the same light as
            // the position advances.
            int first = Mathf.FloorToInt(along / Bay);
            for (int i = 0; i < live.Length; i++) {
                int index = first + i;
                float z = index * Bay;
                Light light = live[index & 1];
                light.enabled = index > 0 && z < SouthPortal;
                if (!light.enabled) continue;
                // Inside the shut stretch the light becomes a dim amber glow low on the -x wall,
                // matching the studs placed there. Elsewhere it sits at the ceiling fixture on the
                // bay's side.
                bool shut = z >= Entry - 4f && z <= Mouth + 3f;
                light.color = shut ? new Color(.68f, .47f, .27f) : new Color(.91f, .84f, .66f);
                light.intensity = shut ? .75f : 1.7f;
                light.range = shut ? 6.5f : 9.5f;
                light.transform.localPosition = shut
                    ? new Vector3(-Half + .25f, .55f, z)
                    : new Vector3((index % 2 == 0 ? -1f : 1f) * (Half - .55f), 3.25f, z);
            }
        }
        /// <summary>
        /// Clamps only x and y in the gallery's local frame and leaves z free. The margins widen
        /// the keep-out distance from the walls, floor and vault.
        /// </summary>
        public Vector3 KeepInside(Vector3 world, float side, float below, float above)
        {
            Vector3 local = Local(world);
            local.x = Mathf.Clamp(local.x, -Half + .34f + side, Half - .34f - side);
            local.y = Mathf.Clamp(local.y, .2f + below, Height - .12f - above);
            return World(local);
        }
        public Vector3 World(Vector3 point) { return root.TransformPoint(point); }
        public Vector3 Local(Vector3 point) { return root.InverseTransformPoint(point); }
        public Vector3 Direction(Vector3 v) { return root.TransformDirection(v); }

        public void BreakRails(float z)
        {
            // Empties every breakaway rail mesh whose centre lies within 7 units of z. The
            // barricade is also hidden, whatever its drop state.
            foreach (var piece in railPieces)
                if (Mathf.Abs(piece.z - z) < 7f) piece.mesh.Clear();
            endScreen.gameObject.SetActive(false);
        }
        public void DropBarricade(float time)
        {
            // time runs from the start of the event. Nothing happens before .45; the first call
            // past that plays the impact sound and dust once, guarded by falling.
            if (time < .45f) return;
            if (!falling) {
                falling = true;
                SwingSfx.Scene("impact_concrete", endScreen.position, 1f, 20f, 22000f);
                SwingElephantFx.Dust(endScreen.position, root.forward, 26f, .1f, false);
            }
            // The drop eases in over .65 s, for example time .775 gives p = .5 and an angle of
            // 22.5°. The centre is then moved so the panel pivots about its bottom edge at y =
            // .13.
            float p = Mathf.Clamp01((time - .45f) / .65f);
            float angle = 90f * p * p;
            endScreen.localRotation = Quaternion.Euler(angle, 0f, 0f);
            Vector3 top = new Vector3(endScreen.localPosition.x, .13f, Mouth + 3.2f);
            endScreen.localPosition = top + endScreen.localRotation * (Vector3.up * (Height * .5f));
        }
        public void Close()
        {
            // The root is deactivated first because Destroy takes effect only at the end of the
            // frame. The meshes from Draw are destroyed explicitly, because destroying the root
            // only removes the objects that reference them.
            root.gameObject.SetActive(false);
            Object.Destroy(root.gameObject);
            foreach (var piece in railPieces) Object.Destroy(piece.mesh);
            Object.Destroy(steel);
            Object.Destroy(lamps);
        }
    }
}
