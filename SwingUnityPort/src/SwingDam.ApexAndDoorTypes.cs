/*
 * Holds SwingDam's static helpers and the nested types its scenes work with. The helpers sort
 * points into slices along z, capsule-cast a walking lane for blockers, build materials, add box
 * colliders, read a wrapping noise grid, trace outlines and copy rock meshes into a shared batch.
 * CrocGate builds a sluice frame whose gate leaf hangs on two laser-cuttable hinge shoes; each cut
 * counts down, and the last one drops the leaf as a rigidbody, while Step fades the cut glow and
 * plays one landing sound. DamDoor eases a door between shut and open with Go, Step and Snap, and
 * MeshB collects vertices and triangles until Build turns them into a Mesh.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    public sealed partial class SwingDam : MonoBehaviour
    {
        /// <summary>
        /// Sorts a point into one of twelve equal slices across the body bounds' z range, and grows
        /// that slice's bounds to hold it.
        /// </summary>
        static void BinCrest(Vector3 v, ref CrestBins bins)
        {
            // InverseLerp clamps to 0..1, so a z of exactly max gives 12 and the clamp turns it
            // into 11. With z from 0 to 24 and v.z = 5, 12 × 0.208 = 2.5 falls in slice 2.
            int j = Mathf.Clamp(Mathf.FloorToInt(12f * Mathf.InverseLerp(bins.body.bounds.min.z, bins.body.bounds.max.z, v.z)), 0, 11);
            if (bins.filled[j]) { bins.slices[j].Encapsulate(v); return; }
            // The first point in a slice seeds a zero-size box, so later Encapsulate calls grow it
            // from that point and not from the origin.
            bins.filled[j] = true;
            bins.slices[j] = new Bounds(v, Vector3.zero);
        }

        /// <summary>
        /// Sweeps a capsule from p to q and returns text naming the first blocking collider in
        /// hit-array order, or null when nothing blocks.
        /// </summary>
        static string HitLine(Vector3 p, Vector3 q, ref CastScratch scratch)
        {
            Vector3 d = q - p;
            float reach = d.magnitude;
            // Lanes shorter than 0.05 are treated as clear, since they give no usable direction.
            if (reach < 0.05f) return null;                   // degenerate lane
            Vector3 dir = d / reach;
            // The sphere centres sit 0.6 and 1.96 above p with radius 0.44, so the capsule covers
            // about 0.16 to 2.4 above p and clears low steps.
            Vector3 s0 = p + Vector3.up * 0.6f, s1 = p + Vector3.up * 1.96f;
            // Trigger colliders are ignored, and the hit count can never exceed the length of
            // scratch.hits.
            int n = Physics.CapsuleCastNonAlloc(s0, s1, 0.44f, dir, scratch.hits, reach, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = scratch.hits[i];
                if (h.collider == null) continue;
                // A hit that faces upward (normal.y above 0.5, under 60° from level) is taken as
                // walkable ground, not as a blocker.
                if (h.distance > 0f && h.normal.y > 0.5f) continue;            // the ledge we stand on
                // A zero-distance hit means the capsule already overlapped at the start, so it
                // only counts when the collider's bounds hold the point 1 or 1.5 above p.
                if (h.distance <= 0f) { Bounds bb = h.collider.bounds; Vector3 foot = p + Vector3.up, mid = foot + Vector3.up * 0.5f; if (!(bb.Contains(foot) || bb.Contains(mid))) continue; }
                return $"'{Path(h.collider.transform)}' at ({h.point.x:0.0}, {h.point.y:0.0}, {h.point.z:0.0})";
            }
            return null;
        }
        /// <summary>
        /// Puts another BoxCollider on lane.hold's object, with centre and size divided by U.
        /// </summary>
        static void LaneSeg(Vector3 c, Vector3 s, ref LaneHold lane)
        {
            BoxCollider b = lane.hold.gameObject.AddComponent<BoxCollider>();
            b.center = c / U; b.size = s / U;
        }

        /// <summary>
        /// Point on an ellipse around the hub in the x–y plane, with half-width 3.5 − inset and
        /// half-height 4.8 − inset. With inset 0, phi = 0 gives (hub.u + 3.5, hub.y + 0.6, v) and
        /// phi = π/2 gives (hub.u, hub.y + 5.4, v).
        /// </summary>
        static Vector3 NacelleC(float phi, float v, [Optional, DefaultParameterValue(0f)] float inset, ref HubFrame hub) =>
            new Vector3(hub.u + (3.5f - inset) * Mathf.Cos(phi), hub.y + 0.6f + (4.8f - inset) * Mathf.Sin(phi), v);

        /// <summary>
        /// Same ellipse pattern in the plane of right and up around c, with half-width 1.3 and
        /// half-height 2.65, raised 0.25. With phi = π/2 and inset 0.25 the point is c + up × 2.65.
        /// </summary>
        internal static Vector3 LabelC(Vector3 c, Vector3 right, float phi, float inset = 0f) =>
            c + right * ((1.3f - inset) * Mathf.Cos(phi)) + Vector3.up * (0.25f + (2.65f - inset) * Mathf.Sin(phi));
        /// <summary>
        /// Makes a material on the "Swing/Sea" shader and returns it directly, whereas TerMat and
        /// FigMat pass theirs through OwnOld.
        /// </summary>
        internal static Material WetMat(string name, Texture2D tex, Color c, float tile, float caustic, float emit = 0f)
        {
            Material m = new Material(Shader.Find("Swing/Sea")) { name = name };
            m.SetTexture("_MainTex", tex); m.SetColor("_Color", c);
            m.SetFloat("_Tile", tile); m.SetFloat("_CausticK", caustic); m.SetFloat("_Emit", emit);
            return m;
        }

        /// <summary>
        /// Reads grid.l row by row, wrapping both coordinates. The double modulo keeps negative
        /// ones in range: with cells = 8, x = −1 becomes 7 and y = 9 becomes 1, giving index 1 × 8
        /// + 7 = 15.
        /// </summary>
        static float Bank(int x, int y, ref NoiseGrid grid) => grid.l[((((y % grid.cells) + grid.cells) % grid.cells) * grid.cells) + ((((x % grid.cells) + grid.cells) % grid.cells))];

        /// <summary>
        /// Fish material with GPU instancing on. lit is written as an equal grey into _Color, so
        /// the default 1.55 brightens the texture.
        /// </summary>
        static Material FigMat(string name, Texture2D tex, float length, float wave, float waves, float speed, float sheen,
            [Optional, DefaultParameterValue(0f)] float flap, [Optional, DefaultParameterValue(1f)] float halfSpan,
            [Optional, DefaultParameterValue(1.55f)] float lit, [Optional, DefaultParameterValue(0.3f)] float rim, ref FishShaders shaders)
        {
            Material m = new Material(shaders.fishSh) { name = name, mainTexture = tex, enableInstancing = true };
            m.SetFloat("_Length", length); m.SetFloat("_Wave", wave); m.SetFloat("_Waves", waves); m.SetFloat("_Speed", speed); m.SetFloat("_Sheen", sheen);
            m.SetFloat("_Flap", flap); m.SetFloat("_HalfSpan", halfSpan);
            m.SetColor("_Color", new Color(lit, lit, lit, 1f));
            m.SetFloat("_Rim", rim);
            return OwnOld(m);
        }

        /// <summary>
        /// Builds a closed ten-point outline: four points along phiLo from s0 to s1, a cap point
        /// 1.1 past s1 at the middle angle and 0.25 deeper, the same four back along phiHi, and a
        /// cap 1.1 before s0. With s0 = 0 and s1 = 6, the s values run 0, 2, 4, 6, 7.1, 6, 4, 2, 0,
        /// −1.1.
        /// </summary>
        static LaneOld Cross(float s0, float s1, float phiLo, float phiHi, float d)
        {
            float phiC = (phiLo + phiHi) * 0.5f;
            List<Vector3> pl = new List<Vector3>();
            for (int k = 0; k <= 3; k++) pl.Add(GlassAtOld(Mathf.Lerp(s0, s1, k / 3f), phiLo, d, out _, out _));
            // Mathf.Sign yields 1 for zero, so when s0 equals s1 the caps still sit 1.1 either
            // side of that point.
            pl.Add(GlassAtOld(s1 + 1.1f * Mathf.Sign(s1 - s0), phiC, d + 0.25f, out _, out _));
            for (int k = 3; k >= 0; k--) pl.Add(GlassAtOld(Mathf.Lerp(s0, s1, k / 3f), phiHi, d, out _, out _));
            pl.Add(GlassAtOld(s0 - 1.1f * Mathf.Sign(s1 - s0), phiC, d + 0.25f, out _, out _));
            return MakeLaneOld(pl, null, 8);
        }

        /// <summary>
        /// Like WetMat, but uses the "Swing/SeaOld" shader, adds " (original)" to the name and
        /// passes the result to OwnOld.
        /// </summary>
        internal static Material TerMat(string name, Texture2D tex, Color c, float tile, float caustic, float emit = 0f)
        {
            Material m = new Material(Shader.Find("Swing/SeaOld")) { name = name + " (original)" };
            m.SetTexture("_MainTex", tex); m.SetColor("_Color", c);
            m.SetFloat("_Tile", tile); m.SetFloat("_CausticK", caustic); m.SetFloat("_Emit", emit);
            return OwnOld(m);
        }

        /// <summary>
        /// Adds one rock to the shared batch. It picks one of four source meshes, scales it, turns
        /// it by yaw and stands it on foot, with UVs left at zero.
        /// </summary>
        static void RockAt(Vector3 foot, Vector3 size, float yaw, int shape, ref RockBatch batch)
        {
            // The & 3 maps any int, negatives included, to an index 0..3, so −1 picks shape 3.
            Mesh src = batch.shapes[shape & 3];
            Vector3[] vs = src.vertices, nn = src.normals; int[] ts = src.triangles;
            Quaternion Q = Quaternion.Euler(0f, yaw, 0f);
            int bias = batch.rocks.v.Count;
            for (int k = 0; k < vs.Length; k++)
            {
                // Raising by 0.5 before scaling puts the model's base on foot, so a rock of height
                // 2 spans foot.y to foot.y + 2.
                Vector3 p = Vector3.Scale(vs[k] + Vector3.up * 0.5f, size);      // model sits on y=-0.5
                batch.rocks.v.Add(foot + Q * p);
                // Normals are scaled by the inverse size, so under uneven scaling they stay at
                // right angles to the stretched surface. They are then turned and renormalised.
                batch.rocks.n.Add((Q * Vector3.Scale(nn[k], new Vector3(1f / size.x, 1f / size.y, 1f / size.z))).normalized);
                batch.rocks.uv.Add(Vector2.zero);
            }
            // Source indices are offset by the batch's vertex count from before this rock, so they
            // point at the vertices just added.
            for (int i = 0; i < ts.Length; i++) batch.rocks.t.Add(bias + ts[i]);
        }

        /// <summary>
        /// Pump-chamber sluice whose leaf hangs on two hinge shoes. Each shoe is cut on its own,
        /// and once both are cut the leaf drops free.
        /// </summary>
        internal sealed class CrocGate
        {
            readonly Transform frame, leaf;
        readonly ApexSeal[] hinges = new ApexSeal[2];
            Rigidbody body;
            bool landed;
            /// <summary>
            /// Counts hinges not yet cut. It starts equal to hinges.Length, and Open turns true
            /// when the last cut callback brings it to zero.
            /// </summary>
            int remaining = 2;

            internal bool Open => remaining == 0;

            internal CrocGate(Transform hall)
            {
                // Shared materials such as _concDark must exist before the first Box call below
                // reads them.
                EnsureMaterials();
                frame = Group("Flooded sluice~nomerge", hall); frame.localPosition = Vector3.back * 72f;
                frame.gameObject.AddComponent<ApexSealPart>();
                // Builds the wings, jambs and anchors as mirror pairs about x = 0.
                foreach (float side in new[] { -1f, 1f })
                {
                    Box(frame, "Concrete wing", _concDark, new Vector3(side * 9.7f, 11.0f, 0f), new Vector3(12.6f, ST1, 1f), default, true);
                    Box(frame, "Bolted jamb", _steelDark, new Vector3(side * 3.53f, 2.80f, -0.47f), new Vector3(0.44f, CorrHB, 0.38f));
                    for (int k = 0; k < 7; k++) Cyl(frame, "Frame anchor", _galv,
                        new Vector3(side * 3.56f, 0.44f + k * 0.77f, -0.66f), SchAnthiasLen, 0.065f, new Vector3(-90f, 0f, 0f));
                }
                Box(frame, "Header", _concDark, new Vector3(0f, 13.8f, 0f), new Vector3(PortH, 16.4f, 1f), default, true);
                Box(frame, "Low sill", _concDark, new Vector3(0f, 0.16f, 0f), new Vector3(PortH, 0.32f, 1f), default, true);
                // The leaf is a child of frame, so it sits in the frame until DropSealBody is
                // given it.
                leaf = Group("Pump chamber gate", frame);
                leaf.localPosition = new Vector3(0f, 2.96f, -0.4f);
                Box(leaf, "Chequer plate", _floorChamber, Vector3.zero, new Vector3(6.72f, 5.2f, SearchLampR), default, true);
                for (int k = -1; k <= 1; k++)
                    Box(leaf, "Rolled channel", _doorDark, new Vector3(0.35f, k * 1.65f, -0.21f), new Vector3(5.65f, 0.14f, 0.16f));
                Sign(leaf, new Vector3(0.65f, 0.75f, -0.15f), -Vector3.forward, 0.20f, Look.Stencil, new[] { "PUMP CHAMBER" });
                // Hinge places shoes on frame, so frame must already be set. Shoes go at heights
                // 1.42 and 4.42.
                for (int i = 0; i < hinges.Length; i++) hinges[i] = Hinge(i == 0 ? 1.42f : 4.42f);
                Box(frame, "Lamp housing", _steelDark, new Vector3(-3.1f, 5.92f, -0.63f), new Vector3(1.2f, 0.32f, 0.34f));
                Box(frame, "Frosted lamp", _lampWarm, new Vector3(-3.1f, 5.91f, -0.82f), new Vector3(0.97f, 0.16f, 0.08f));
                for (int k = -2; k <= 2; k++) Box(frame, "Lamp cage", _steelDark, new Vector3(-3.1f + k * 0.21f, 5.91f, -0.88f), new Vector3(0.025f, SchBaitLen, 0.04f));
                Light li = Group("Gate inspection light", frame).gameObject.AddComponent<Light>();
                li.transform.localPosition = new Vector3(-3f, 5.5f, -1.65f); li.type = LightType.Point;
                li.color = new Color(1f, 0.86f, 0.64f); li.range = 9f; li.intensity = 3f; li.shadows = LightShadows.None;
            }

            /// <summary>
            /// Builds one hinge shoe with a BoxCollider, a glowing cut material and three hidden
            /// seam boxes, then makes it laser-cuttable.
            /// </summary>
            ApexSeal Hinge(float y)
            {
                Transform mount = Group("Hinge shoe", frame); mount.localPosition = new Vector3(-2.85f, y, -0.7f);
                Box(mount, "Frame strap", _steel, new Vector3(-0.75f, 0f, 0.02f), new Vector3(0.8f, 0.43f, 0.19f));
                Box(mount, "Safety yellow keeper", _steelYellow, Vector3.zero, new Vector3(1f, 0.57f, 0.24f));
                Cyl(mount, "Hinge pin", _galv, new Vector3(-0.49f, -0.51f, -0.14f), 0.18f, 1.02f);
                for (int k = -1; k <= 1; k++) Cyl(mount, "Hinge knuckle", k == 0 ? _steelYellow : _steel,
                    new Vector3(-0.49f, k * 0.31f - 0.135f, -0.14f), 0.39f, 0.27f);
                Box(mount, "Keeper witness mark", _lampWarm, new Vector3(0.18f, 0.21f, -0.125f), new Vector3(0.43f, SeamW, LightFloorLift));
                foreach (float bolt in new[] { 0.08f, 0.36f })
                    Cyl(mount, "Keeper bolt", _galv, new Vector3(bolt, 0f, -0.12f), 0.12f, SeamW, new Vector3(-90f, 0f, 0f));
                BoxCollider hit = mount.gameObject.AddComponent<BoxCollider>();
                hit.center = new Vector3(-0.08f, 0f, -0.10f); hit.size = new Vector3(1.23f, 0.93f, 0.49f);
                ApexSeal H = new ApexSeal { leaf = mount,
                    hx0 = -0.38f, hx1 = 0.49f, hy0 = -0.29f, hy1 = 0.29f, depth = SearchLampR,
                    hot = Emissive("Sluice keeper cut", SealWarm) };
                for (int k = 0; k < 3; k++)
                {
                    // Every seam shares H.hot, so Step can recolour all three through one
                    // SetColor.
                    H.seams[k] = Box(mount, "Cut on hinge shoe", H.hot, Vector3.zero, Vector3.one);
                    H.seamR[k] = H.seams[k].GetComponent<Renderer>(); H.seamR[k].enabled = false;
                }
                // Runs when the cut finishes. It turns off the shoe's collider, stamps cutAt so
                // Step starts the cool-down, and shows the seams fully.
                H.cut = SwingLaserCuttable.Make(mount.gameObject, ApexSealSeconds, part =>
                {
                    hit.enabled = false;
                    H.cutAt = Time.time; SealSeams(H, 1f, true); SwingSfx.Scene("latch_pop", mount.position, 0.85f, 10f, 22000f);
                    // Only the cut that brings remaining to zero makes the body, so one shoe left
                    // alone keeps the leaf in place.
                    if (--remaining == 0) body = DropSealBody(leaf, frame.forward);
                });
                return H;
            }

            /// <summary>
            /// Runs once per frame. Cut hinges cool for 9 s, then hide their seams and are skipped
            /// from then on. Uncut hinges call SealSeams only when the cut's progress or Taking
            /// state has changed.
            /// </summary>
            internal void Step()
            {
                foreach (ApexSeal H in hinges)
                    if (!H.cooled)
                    {
                        if (H.cutAt >= 0f)
                        {
                            float age = Time.time - H.cutAt;
                            H.hot.SetColor(IdSealC, SealCoolingColor(age));
                            if (age > 9f) { foreach (Renderer R in H.seamR) R.enabled = false; H.cooled = true; }
                        }
                        else if (H.lastP != H.cut.Progress01 || H.lastTaking != H.cut.Taking)
                        { H.lastP = H.cut.Progress01; H.lastTaking = H.cut.Taking; SealSeams(H, H.lastP, H.lastTaking); }
                    }
                // A dot below 0.3 means the leaf has tipped more than about 72° from the frame's
                // upright. The landed flag makes the impact sound play once.
                if (body != null && !landed && Vector3.Dot(leaf.up, frame.up) < 0.3f)
                { landed = true; SwingSfx.Scene("impact_sheetmetal", leaf.position, 1.1f, 12f, 22000f); }
            }

            internal void Dispose()
            {
                // Destroys the per-hinge Emissive materials. The null checks cover hinges that
                // were never built.
                foreach (ApexSeal H in hinges) if (H != null && H.hot != null) Destroy(H.hot);
            }
        }
        /// <summary>
        /// Position plus yaw-only heading. Rotation turns about the world y axis alone.
        /// </summary>
        public struct Spot
        {
            public Vector3 at; public float yaw; public string name;
            public Spot(Vector3 at, float yaw, string name) { this.at = at; this.yaw = yaw; this.name = name; }
            public Quaternion Rotation => Quaternion.Euler(0f, yaw, 0f);
        }
        public sealed class ApexTank
        {
            public string kind;
            public string tag, latin;
            public Vector3 floor;
            public Vector3 size;
            public Vector3 front;
            public float yaw;
            public bool water;
            public bool west;
            public Transform lid;
            public Vector3 lidShut;
            public float bank;
            public int webs;
            public Light lamp;
            public float lampI;
            public Bounds inside;
            public float lift = 1.1f;
            public readonly List<Collider> glass = new List<Collider>(4);
        }
        sealed class EmergUnit { public Light light; public float i; public Renderer a, b; public bool lit, heard; }

        sealed class AxAtk
        {
            public ApexTank t;
            public string kind; public int stage; public float T, wait, cool;
            public Vector3 pane, foot;
            public int hits; public SwingBeast beast; public bool landed;
        }
        sealed class AxEagle { public SwingRaptorRig rig; public Vector3 feet; public Vector3 across; public float yaw, look, lookTo, lookAt, ph; }
        sealed class AxShark { public float at, speed, ph, depth, ru, rv; public Vector3 c; public Matrix4x4 m; public MaterialPropertyBlock mpb, jmpb; }

        sealed class AxSubject
        {
            public SwingActor a; public Vector3 feet; public float yaw, ph;
        }

        /// <summary>
        /// Empty marker component, added to the sluice frame in CrocGate.
        /// </summary>
        public sealed class ApexSealPart : MonoBehaviour { }
        /// <summary>
        /// State for one cuttable seal. The −1 in cutAt and startAt means "not yet", and Step tests
        /// cutAt &gt;= 0 to treat a seal as cut.
        /// </summary>
        sealed class ApexSeal
        {
            public readonly Transform[] seams = new Transform[3], edges = new Transform[3];
            public readonly Renderer[] seamR = new Renderer[3], edgeR = new Renderer[3];
            public Transform leaf, panel, plate;
            public Vector3 home;
            public float drop, fall;
            public bool started, rumble;
            public float startAt = -1f;
            public string word, startSnd, stopSnd;
            public float hx0, hx1, hy0, hy1, depth;
            public float lastP = -1f;
            public bool lastTaking;
            public float k = 1f, cutAt = -1f;
            public Material hot;
            public SwingLaserCuttable cut;
            public Rigidbody body;
            public float sparkAt;
            public bool clanged, settled, cooled;
        }

        sealed class NavLamp { public Renderer r; public Material on; public float period, duty, phase; }

        sealed class Way
        {
            public string name;
            public Vector3 mid;
            public Vector3 normal;
            public float width, height, wall;
            public Transform own;
            public float reach = 0.75f;
            public int door = -1;
        }

        /// <summary>
        /// Collects vertices, normals, UVs and triangle indices in matching lists, so index i in v,
        /// n and uv is one vertex, and Build makes them into a Mesh.
        /// </summary>
        internal sealed class MeshB
        {
            public readonly List<Vector3> v = new List<Vector3>(1024);
            public readonly List<Vector3> n = new List<Vector3>(1024);
            public readonly List<Vector2> uv = new List<Vector2>(1024);
            public readonly List<int> t = new List<int>(2048);
            public float uvScale = 1f;
            public int Vert(Vector3 p, Vector3 nn, Vector2 u) { v.Add(p); n.Add(nn); uv.Add(u); return v.Count - 1; }
            /// <summary>
            /// Expects the corners in order around the quad. If they run the wrong way for nn,
            /// swapping b and d reverses both triangles (a, b, c) and (a, c, d).
            /// </summary>
            public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 nn)
            {
                if (Vector3.Dot(Vector3.Cross(b - a, c - a), nn) < 0f) { Vector3 s = b; b = d; d = s; }  // a canted corner must not wind its triangle inward
                int i0 = Vert(a, nn, UV(a, nn)), i1 = Vert(b, nn, UV(b, nn)), i2 = Vert(c, nn, UV(c, nn)), i3 = Vert(d, nn, UV(d, nn));
                t.Add(i0); t.Add(i1); t.Add(i2); t.Add(i0); t.Add(i2); t.Add(i3);
            }
            /// <summary>
            /// A quad whose corners carry their own normals.
            /// </summary>
            public void QuadN(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 na, Vector3 nb, Vector3 nc, Vector3 nd, Vector3 face)
            {
                // The normals nb and nd are swapped along with their corners, so each corner keeps
                // its own normal after the winding is flipped.
                if (Vector3.Dot(Vector3.Cross(b - a, c - a), face) < 0f) { Vector3 s = b; b = d; d = s; var sn = nb; nb = nd; nd = sn; }
                int i0 = Vert(a, na, UV(a, na)), i1 = Vert(b, nb, UV(b, nb)), i2 = Vert(c, nc, UV(c, nc)), i3 = Vert(d, nd, UV(d, nd));
                t.Add(i0); t.Add(i1); t.Add(i2); t.Add(i0); t.Add(i2); t.Add(i3);
            }
            /// <summary>A triangle.</summary>
            public void Tri(Vector3 a, Vector3 b, Vector3 c, Vector3 nn)
            {
                if (Vector3.Dot(Vector3.Cross(b - a, c - a), nn) < 0f) { Vector3 s = b; b = c; c = s; }
                int i0 = Vert(a, nn, UV(a, nn)), i1 = Vert(b, nn, UV(b, nn)), i2 = Vert(c, nn, UV(c, nn));
                t.Add(i0); t.Add(i1); t.Add(i2);
            }
            /// <summary>
            /// Planar projection onto the plane facing the normal's strongest axis, with ties going
            /// to y first and then x. A normal of (0.6, 0, 0.8) uses (p.x, p.y).
            /// </summary>
            Vector2 UV(Vector3 p, Vector3 nn)
            {
                float ax = Mathf.Abs(nn.x), ay = Mathf.Abs(nn.y), az = Mathf.Abs(nn.z);
                Vector2 u = ay >= ax && ay >= az ? new Vector2(p.x, p.z) : ax >= az ? new Vector2(p.z, p.y) : new Vector2(p.x, p.y);
                return u * uvScale;
            }
            public Mesh Build(string name)
            {
                Mesh m = new Mesh { name = name };
                // Above 65000 vertices the mesh switches to 32-bit indices, because 16-bit indices
                // stop at 65535.
                if (v.Count > 65000) m.indexFormat = IndexFormat.UInt32;
                m.SetVertices(v); m.SetNormals(n); m.SetUVs(0, uv); m.SetTriangles(t, 0); m.RecalculateBounds();
                return m;
            }
        }

        struct Opening { public float a0, a1, y0, y1; public Opening(float a0,float a1,float y0,float y1){this.a0=a0;this.a1=a1;this.y0=y0;this.y1=y1;} }

        /// <summary>
        /// k is the door's travel, from 0 shut to 1 open. target is the end it is heading for, and
        /// rate is travel per second.
        /// </summary>
        sealed class DamDoor
        {
            public string name;
            public int index;
            public readonly List<Renderer> leds = new List<Renderer>(2);
            public Transform leaf, leaf2;
            public Vector3 shut, open, shut2, open2, at;
            public float k, target;
            public float reach = 5.4f, openS = 1.6f, shutS = 2.2f, rate = 0.5f;
            public bool moving, heavy, restOpen, auto;
            public Way way;
            public DamLift lift;
            public int liftStop = -1;
            public bool may = true, locked, handShut;
            public float awayT = 0f, heldAt = -99f;
            public string sound = "blast_door", stopSound = "blast_door_stop";
            public float loud = 1f;
            /// <summary>
            /// Starts travel towards open or shut over the given seconds. It returns early if that
            /// target is already set and the door is moving or already there, though rate is still
            /// updated.
            /// </summary>
            public void Go(bool toOpen, float seconds)
            {
                float want = toOpen ? 1f : 0f;
                // The 0.2 s floor stops division by zero: seconds = 0 gives rate 5, a full stroke
                // in 0.2 s.
                rate = 1f / Mathf.Max(0.2f, seconds);
                if (Mathf.Approximately(target, want) && (moving || Mathf.Approximately(k, want))) return;
                target = want; moving = true;
                Sfx(sound, "power_down", at + Vector3.up * YT4R, loud, 9f);
                UnityEngine.Debug.Log($"[SWING] dam · {name} {(toOpen ? "opening" : "closing")} over {seconds:0.0} s");
                Leds();
            }
            /// <summary>
            /// Jumps straight to an end with no sound or log, and clears moving.
            /// </summary>
            public void Snap(bool toOpen)
            {
                target = k = toOpen ? 1f : 0f; moving = false; Place(); Leds();
            }
            public void Step(float dt)
            {
                if (!moving) return;
                // At rate 0.5 and dt 0.02, k moves 0.01 per step, so a full stroke takes 2 s.
                k = Mathf.MoveTowards(k, target, rate * dt);
                Place();
                if (!Mathf.Approximately(k, target))
                {
                    return;
                }
                // Arrival is handled once: moving is cleared before the stop sound, so later Steps
                // return at once.
                moving = false;
                Sfx(stopSound, "door_close", at + Vector3.up * 1.5f, 0.8f * loud, 7f);
                UnityEngine.Debug.Log("[SWING] dam · " + name + (target > 0.5f ? " open" : " shut"));
                Leds();
            }
            void Place()
            {
                // Smoothstep easing, so the leaves start and stop gently: k = 0.25 gives e ≈ 0.156
                // and k = 0.5 gives e = 0.5.
                float e = k * k * (3f - 2f * k);
                if (leaf != null) leaf.localPosition = Vector3.Lerp(shut, open, e);
                if (leaf2 != null) leaf2.localPosition = Vector3.Lerp(shut2, open2, e);
            }
            public void Leds()
            {
                // Auto doors show may. Other doors show green only when their target is open and
                // they have a lift or ReadersLocked is false. While moving, amber overrides both.
                bool green = auto ? may : (target > 0.5f && (lift != null || (!ReadersLocked)));
                foreach (Renderer r in leds)
                    if (r != null) r.sharedMaterial = moving ? _amberOn : green ? _greenOn : _redOn;
            }
        }

        internal sealed partial class DamLift
        {
            public string name;
            public Transform car;
            public Rigidbody body;
            public float[] stops;
            public Vector3 local;
            public Vector2 half;
            float _y, _v, _dwell;
            int _at;
            bool _moving;
            /// <summary>
            /// While moving, At reports _to rather than _at.
            /// </summary>
            public int At => _moving ? _to : _at;
            public bool Moving => _moving;
            /// <summary>
            /// Gives 0 when stops is null.
            /// </summary>
            public int Stops => stops != null ? stops.Length : 0;
        }
    }
}
