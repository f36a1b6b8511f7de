/*
 * Breaks scene geometry into loose physics pieces. CutLoose turns a board into a patch of "Sliver"
 * child boxes and switches off its own renderer and colliders. Snap halves one bit, and DropPiece
 * and DropClone build new bodies; these, like Rebalance, hand their transforms to Loose. Loose
 * parents them under a new Rigidbody whose mass is volume times Density. Rebalance splits a body
 * whose parts no longer touch, and Remove destroys a bit or its whole body. The static _swept
 * buffer and _sweptFrame are shared by every caller, so CarSweep runs at most once per frame in
 * all.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Anything that can give way: boards cut into slivers, pieces snap in two, and
    /// wreckage comes loose as tumbling debris bodies.
    /// </summary>
    public sealed partial class SwingBreakable : MonoBehaviour
    {
        public static bool Destruction = true;
        public static bool GoreOn = true;
        public static float GoreForce = 0.85f;
        private static int _goreStyle = 8;
        public float toughness = 2.4f;
        private static readonly System.Collections.Generic.Queue<GameObject> _debris = new System.Collections.Generic.Queue<GameObject>();
        private static readonly System.Collections.Generic.List<SwingBreakable> _live = new System.Collections.Generic.List<SwingBreakable>();
        private static int _crowdFrame = -1;
        private static readonly System.Collections.Generic.List<Collider> _carryNot = new System.Collections.Generic.List<Collider>(128);
        private static readonly System.Collections.Generic.HashSet<Collider> _carryHas = new System.Collections.Generic.HashSet<Collider>();
        private static readonly Collider[] _carryNear = new Collider[256];
        private static readonly System.Collections.Generic.List<Collider> _carryMine = new System.Collections.Generic.List<Collider>(64);
        private static readonly System.Collections.Generic.List<Renderer> _carryDrawn = new System.Collections.Generic.List<Renderer>(16);
        private static readonly Transform[] _fallen = new Transform[6000];
        private static readonly RaycastHit[] _lostHits = new RaycastHit[16];
        private static readonly System.Collections.Generic.Queue<GameObject> _bloodKept = new System.Collections.Generic.Queue<GameObject>();
        private static readonly System.Collections.Generic.List<Bleeding> _bleeds = new System.Collections.Generic.List<Bleeding>();
        private static readonly System.Collections.Generic.Dictionary<Color, Material> _flake = new System.Collections.Generic.Dictionary<Color, Material>();
        /// <summary>
        /// Reused result buffer for the box overlap in CarSweep; a sweep sees at most 48 colliders
        /// and any beyond that are not returned.
        /// </summary>
        private static readonly Collider[] _swept = new Collider[48];
        /// <summary>
        /// Frame of the last CarSweep; being static, it lets only the first call in a frame do
        /// work, whichever vehicle makes it.
        /// </summary>
        private static int _sweptFrame = -1;
        public int lightFixture = -1;
        public float glue = 1f;
        int _containFrame = -1;

        /// <summary>
        /// Whether this part of the hierarchy may be cut: it needs a visible mesh of some
        /// size, and slivers and splinters already cut never are.
        /// </summary>
        private static bool Cuttable(Transform t)
        {
            // Objects named "Sliver" are the pieces made by CutLoose, Snap and single-part Loose,
            // so they are never cut again.
            if (t == null || t.name == "Sliver" || t.name == "Splinter") return false;
            var f = t.GetComponent<MeshFilter>();
            var r = t.GetComponent<Renderer>();
            if (f == null || f.sharedMesh == null || r == null || !r.enabled) return false;
            // World size is the mesh bounds times the absolute world scale; a unit mesh at scale
            // (0.1, 0.1, 0.15) is 0.15 at most and is refused.
            var s = Vector3.Scale(Abs(t.lossyScale), f.sharedMesh.bounds.size);
            return Mathf.Max(s.x, Mathf.Max(s.y, s.z)) >= 0.16f;
        }

        /// <summary>The thin axis cuts cross, the long one strips run along.</summary>
        static void CutLoose(Transform board, Vector3 at, Stuff stuff)
        {
            // Expects a board that passes Cuttable: without a MeshFilter, mesh or Renderer these
            // lookups leave nulls that the next lines dereference.
            var fil = board.GetComponent<MeshFilter>();
            var rnd = board.GetComponent<Renderer>();
            var mat = Instanced(rnd.sharedMaterial);
            var b = fil.sharedMesh.bounds;
            var s = Vector3.Scale(Abs(board.lossyScale), b.size);
            // Axes as indices 0 to 2: thin is the smallest world side, wide the largest, with ties
            // going to the lower index. For s = (0.02, 1.2, 0.3), thin = 0, wide = 1 and len = 2.
            int thin = s.x <= s.y && s.x <= s.z ? 0 : s.y <= s.z ? 1 : 2;
            int wide = s.x >= s.y && s.x >= s.z ? 0 : s.y >= s.z ? 1 : 2;
            // On a cube both picks give 0, so wide is moved on; len is then the remaining index,
            // because the three indices sum to 3.
            if (wide == thin) wide = (thin + 1) % 3;
            int len = 3 - thin - wide;
            bool brittle = Brittle(stuff);
            float strip = (brittle ? 0.075f : StripWidth) * HookHolds;
            float split = (brittle ? 0.06f : SplitShort) * HookHolds;
            float lag = (brittle ? 0.15f : SplitLong) * 1.3f;
            float length = Mathf.Max(0.02f, s[len]);
            float across = Mathf.Max(0.02f, s[wide]);
            // If strip came to 0.05, a 0.3 length gives 6 strips; a 2 m length would give 40 and
            // is held at 12.
            int pieces = Mathf.Clamp(Mathf.RoundToInt(length / strip), 1, 12);
            float mark = Mathf.Lerp(split, lag, 0.5f) * 1.1f;
            // grow roughly compares the expected cut count with the 90-cut cap. With across 3,
            // mark 0.1 and 12 strips it is 3/0.1*12/90 = 4, so every cut is four times deeper.
            float grow = Mathf.Max(1f, across / mark * pieces / 90f);
            var local = board.InverseTransformPoint(at) - b.center;
            float d = local[wide];
            float half = 0.0001f;
            // The hit's place across the wide axis as a 0 to 1 fraction of the mesh: the mesh
            // centre gives 0.5 and its +wide face gives 1. half only keeps the divisor above zero.
            float seed = Mathf.Clamp01(d / Mathf.Max(half, b.size[wide]) + 0.5f);
            var shapes = Shapes();
            int layer = board.gameObject.layer;
            int cuts = 0;
            float done = 0f;
            for (int n = 0; n < pieces; n++)
            {
                // the strips are not equal
                float wth = n == pieces - 1 ? 1 - done : 1f / pieces * Random.Range(0.45f, 1.9f);
                // Widths are fractions of the whole length; the last strip takes what is left, and
                // no strip may run past 1.
                wth = Mathf.Min(wth, 1f - done);
                // A remainder of 2% or less of the length is not made into a strip, and the loop
                // stops.
                if (wth <= 0.02f) break;
                float s0 = done;
                float s1 = done + wth;
                done = s1;
                float a = 0f;
                // A random offset for the first cut of each strip, so cuts in neighbouring strips
                // start at different places.
                float skip = Random.Range(0f, 0.9f) * (split / across);
                while (a < 1f)
                {
                    // near is 0 at the hit and reaches 1 at 0.35 of the width away. Squared, it
                    // keeps cuts close to split depth near the hit and moves them towards lag
                    // further off.
                    float near = Mathf.Clamp01(Mathf.Abs(a - seed) / 0.35f);
                    float depth = Mathf.Lerp(split, lag, near * near) * Random.Range(0.45f, 2.1f) * grow / across + skip;
                    skip = 0f;
                    // past the cap the rest of the strip stays in one piece
                    if (cuts >= 90) depth = 1f;
                    float ca = a;
                    // Each piece spans at least 2% of the width, and a remainder under 2% joins
                    // this piece, so a reaches exactly 1 and the loop ends.
                    float cb = Mathf.Min(1f, a + Mathf.Max(0.02f, depth));
                    if (1f - cb < 0.02f) cb = 1f;
                    a = cb;
                    var bit = new GameObject("Sliver", typeof(MeshFilter), typeof(MeshRenderer), typeof(BoxCollider));
                    bit.layer = layer;
                    var t = bit.transform;
                    t.SetParent(board, false);
                    // The sliver's box is cut out of the mesh bounds in board space. With s0 0.25
                    // and s1 0.5, its size along len is a quarter and its centre sits 0.125 of the
                    // size below the mesh centre.
                    var size = b.size;
                    var c = b.center;
                    size[len] *= s1 - s0;
                    size[wide] *= cb - ca;
                    c[len] += (-0.5f + (s0 + s1) * 0.5f) * b.size[len];
                    c[wide] += (-0.5f + (ca + cb) * 0.5f) * b.size[wide];
                    t.localScale = size;
                    t.localPosition = c;
                    t.localRotation = Quaternion.identity;
                    bit.GetComponent<MeshFilter>().sharedMesh = shapes[Random.Range(0, shapes.Length)];
                    var r = bit.GetComponent<MeshRenderer>();
                    r.sharedMaterial = mat;
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    // A unit box under a localScale equal to the piece size makes the collider
                    // cover exactly the sliver's box.
                    bit.GetComponent<BoxCollider>().size = Vector3.one;
                    cuts++;
                }
            }
            if (cuts == 0) return;
            // The slivers stand in for the board, so its own renderer and every collider are
            // switched off; the board object stays as their parent.
            rnd.enabled = false;
            foreach (var col in board.GetComponents<Collider>()) col.enabled = false;
        }

        /// <summary>
        /// Splits a bit in two across its longest axis at the hit; each half goes off as
        /// loose debris. Bits already too short just crumble.
        /// </summary>
        static void Snap(Rigidbody rb, Transform bit, Vector3 at, Vector3 d, float f, Stuff stuff, Material mat)
        {
            var fil = bit.GetComponent<MeshFilter>();
            // Without a mesh the bit counts as a unit box, so its size is its world scale alone.
            var b = fil != null && fil.sharedMesh != null ? fil.sharedMesh.bounds.size : Vector3.one;
            var s = Vector3.Scale(Abs(bit.lossyScale), b);
            int axis = s.x >= s.y && s.x >= s.z ? 0 : s.y >= s.z ? 1 : 2;
            float len = s[axis];
            // Bits shorter than SplitShort are not halved: longer than 0.025 they shed two chips
            // first, then the bit, or its body if it was the last, is removed.
            if (len < SplitShort)
            {
                if (len > 0.025f) Chips(at, d, 2, mat, stuff, len * SplitLong, len * 0.6f);
                Remove(rb, bit);
                return;
            }
            var along = (axis == 0 ? bit.right : axis == 1 ? bit.up : bit.forward).normalized;
            // The break falls where the hit projects onto the long axis, but never nearer an end
            // than a quarter. A hit 0.4 past centre on a 1 m bit gives 0.9, which is held at 0.75.
            float split = Mathf.Clamp(Vector3.Dot(at - bit.position, along) / len + 0.5f, 0.25f, 0.75f);
            var shapes = Shapes();
            mat = Instanced(mat);
            // Velocity is read before Remove can destroy the body, so both halves start from it.
            var v = rb.linearVelocity;
            for (int n = 0; n < 2; n++)
            {
                float p0 = n == 0 ? 0 : split;
                float p1 = n == 0 ? split : 1;
                var sliver = new GameObject("Sliver", typeof(MeshFilter), typeof(MeshRenderer), typeof(BoxCollider));
                sliver.layer = bit.gameObject.layer;
                // The halves have no parent, so the world size s serves directly as localScale;
                // each centre is moved along the axis to the middle of its share.
                var size = s;
                size[axis] = len * (p1 - p0);
                sliver.transform.SetPositionAndRotation(bit.position + along * (len * ((p0 + p1) * 0.5f - 0.5f)), bit.rotation);
                sliver.transform.localScale = size;
                sliver.GetComponent<MeshFilter>().sharedMesh = shapes[Random.Range(0, shapes.Length)];
                var r = sliver.GetComponent<MeshRenderer>();
                r.sharedMaterial = mat;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                sliver.GetComponent<BoxCollider>().size = Vector3.one;
                // each half moves away from the break
                var dir = along * (n == 0 ? -1f : 1f);
                // Each half keeps the body's velocity and adds a push along the hit direction d,
                // one away from the break, and a little lift, all scaled by f and a random 0.8 to
                // 1.5.
                Loose(new System.Collections.Generic.List<Transform> { sliver.transform }, stuff,
                    v + (d * 1.6f + dir * 1.1f + Vector3.up * Random.Range(0.1f, 0.6f)) * f * Random.Range(0.8f, 1.5f),
                    Random.insideUnitSphere * (10f + 6f * f));
            }
            Chips(at, d, 2, mat, stuff, 0.03f, Mathf.Max(0.04f, len * 0.4f));
            SwingSfx.BulletImpact(at, WreckSurface(stuff), 0.6f);
            // Halves, chips and sound are made first; only then does the original bit, or its
            // whole body if nothing else is left, go.
            Remove(rb, bit);
        }

        /// <summary>
        /// Drops a loose cube piece of the given size and material. "Weight" scales the
        /// mass the piece gets from its volume.
        /// </summary>
        public static Rigidbody DropPiece(string name, Vector3 position, Quaternion rotation, Vector3 size, Material material, Stuff stuff,
            Vector3 velocity, Vector3 spin, float weight = 1f)
        {
            var g = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer), typeof(BoxCollider));
            g.transform.SetPositionAndRotation(position, rotation); // BEFORE Loose measures the centre
            g.transform.localScale = size;
            g.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cube;
            var r = g.GetComponent<MeshRenderer>();
            r.sharedMaterial = Instanced(material);
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            g.GetComponent<BoxCollider>().size = Vector3.one;
            var rb = Loose(new System.Collections.Generic.List<Transform> { g.transform }, stuff, velocity, spin);
            if (rb == null) return null;
            // The Loose mass is scaled by weight, held between 0.02 and 4, with SplitShort as the
            // floor. A 10 kg piece at weight 0.5 becomes 5 kg, and at weight 10 it becomes 40 kg.
            rb.mass = Mathf.Max(SplitShort, rb.mass * Mathf.Clamp(weight, 0.02f, 4f));
            var d = rb.GetComponent<SwingDebris>();
            // Metal pieces get SwingDebris.Lands.Sound when they land; every other material gets
            // Lands.Shadow.
            if (d != null) d.lands = stuff == Stuff.Metal ? SwingDebris.Lands.Sound : SwingDebris.Lands.Shadow;
            return rb;
        }

        /// <summary>
        /// Drops a copy of an existing part as a loose body of the given mass; a round
        /// part gets one sphere collider so it can roll.
        /// </summary>
        public static Rigidbody DropClone(Transform original, Stuff stuff, Vector3 velocity, Vector3 spin, float massKg, bool round = false)
        {
            if (original == null) return null;
            var host = Instantiate(original.gameObject);
            host.name = original.name;
            var t = host.transform;
            // The copy is detached and given the original's world pose, and localScale takes the
            // lossy scale so it keeps its size at the root.
            t.SetParent(null, false);
            t.SetPositionAndRotation(original.position, original.rotation);
            t.localScale = original.lossyScale;
            // the parts that would fight the body once it tumbles on its own
            foreach (var c in host.GetComponentsInChildren<Collider>(true)) Destroy(c);
            foreach (var l in host.GetComponentsInChildren<Light>(true)) Destroy(l);
            // Every script on the copy is destroyed as well, so nothing from the original runs on
            // the debris.
            foreach (var m in host.GetComponentsInChildren<MonoBehaviour>(true)) Destroy(m);
            MeshRenderer biggest = null;
            float span = 0f;
            int boxUsed = 0;
            var bounds = default(Bounds); bool boundsSet = false;
            // Only active renderers are looked at; disabled renderers and meshless parts add no
            // bounds and no colliders.
            foreach (var r in host.GetComponentsInChildren<MeshRenderer>(false))
            {
                var f = r.GetComponent<MeshFilter>();
                if (!r.enabled || f == null || f.sharedMesh == null) continue;
                var lb = r.bounds;
                if (!boundsSet) { bounds = lb; boundsSet = true; }
                else bounds.Encapsulate(lb);
                var e = lb.size.magnitude;
                // The biggest part is the one with the longest world bounds diagonal; it receives
                // the fallback collider below.
                if (e > span) { span = e; biggest = r; }
                if (round) continue;   // the round part gets one collider, made after
                // Parts under 0.12 m on every world side get no box of their own.
                if (Mathf.Max(lb.size.x, Mathf.Max(lb.size.y, lb.size.z)) < 0.12f) continue;
                var box = r.gameObject.AddComponent<BoxCollider>();
                // a turned part's box is still a box in its own space
                box.center = f.sharedMesh.bounds.center;
                box.size = f.sharedMesh.bounds.size;
                boxUsed++;
            }
            // With no visible mesh there is nothing to drop, so the copy is destroyed and the
            // caller gets null.
            if (!boundsSet) { Destroy(host); return null; }
            // A fallback collider is added only when no box was made, which is always the case for
            // round parts and also when every part is small.
            if (boxUsed == 0 && biggest != null)
            {
                var mesh = biggest.GetComponent<MeshFilter>().sharedMesh;
                if (round)
                {
                    var sphere = biggest.gameObject.AddComponent<SphereCollider>();
                    sphere.center = mesh.bounds.center;
                    // the radius spans all its parts, so the whole thing rolls
                    var sc = Abs(biggest.transform.lossyScale);
                    float halfBox = Mathf.Max(bounds.extents.x, Mathf.Max(bounds.extents.y, bounds.extents.z));
                    // The radius is set in the biggest part's local units: half the largest world
                    // extent of the whole copy divided by its largest scale axis. An extent of 0.4
                    // at scale 2 gives 0.2, or 0.4 once scaled.
                    sphere.radius = halfBox / Mathf.Max(0.0001f, Mathf.Max(sc.x, Mathf.Max(sc.y, sc.z)));
                }
                else
                {
                    var box = biggest.gameObject.AddComponent<BoxCollider>();
                    box.center = mesh.bounds.center;
                    box.size = mesh.bounds.size;
                }
            }
            var group = new System.Collections.Generic.List<Transform> { t };
            var rb = Loose(group, stuff, velocity, spin);
            if (rb == null) return null;
            // The given mass replaces the one Loose worked out from volume, with SplitShort as the
            // floor.
            rb.mass = Mathf.Max(SplitShort, massKg);
            var d2 = rb.GetComponent<SwingDebris>();
            if (d2 != null) d2.lands = round ? SwingDebris.Lands.Tumble : SwingDebris.Lands.Sound;
            return rb;
        }

        /// <summary>
        /// A moving vehicle shoves the loose debris in its box aside, once per frame.
        /// </summary>
        public static void CarSweep(Vector3 centre, Quaternion rotation, Vector3 halfExtents, Vector3 velocity)
        {
            if (_sweptFrame == Time.frameCount) return;
            _sweptFrame = Time.frameCount;
            float speed = velocity.magnitude;
            // Below a speed of HookHolds the car moves nothing, though the frame still counts as
            // swept.
            if (speed < HookHolds) return;
            if (SwingPieces.Stay) SwingPieces.Wake(centre, halfExtents.magnitude, default);
            // All layers are tested and triggers are skipped; at most the buffer's 48 colliders
            // come back.
            int n = Physics.OverlapBoxNonAlloc(centre, halfExtents, _swept, rotation, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var c = _swept[i];
                // The slot is cleared as it is read, so the shared buffer holds no references
                // after the sweep.
                _swept[i] = null;
                if (c == null) continue;
                var rb = c.attachedRigidbody;
                if (rb == null || rb.isKinematic) continue;
                var deb = rb.GetComponent<SwingDebris>();
                if (deb == null) continue; // only what was already broken
                var outward = rb.worldCenterOfMass - centre;
                outward.y = 0;
                // Outward is flat, pointing away from the box centre; a body right over the centre
                // gets none.
                outward = outward.sqrMagnitude < 0.0001f ? Vector3.zero : outward.normalized;
                // a shove, not a carry
                var aimed = velocity * Random.Range(0.9f, 1.25f) + outward * (speed * 0.35f)
                    + Vector3.up * Mathf.Min(4f, 0.6f + speed * 0.12f);
                // Debris already moving with the car is left alone. At 10 m/s, a piece going 9 m/s
                // along the car's heading gives 90 > 80 and is skipped.
                if (Vector3.Dot(rb.linearVelocity, velocity) > speed * speed * 0.8f) continue;
                deb.Shove(rb.worldCenterOfMass, Vector3.zero, 0f);
                // Velocity moves three quarters of the way to the aimed one. A still piece before
                // a 10 m/s car ends near 7.5 m/s forward, plus outward push and up to 4 m/s of
                // lift.
                rb.linearVelocity = Vector3.Lerp(rb.linearVelocity, aimed, 0.75f);
                rb.angularVelocity += Random.insideUnitSphere * Mathf.Min(12f, speed);
            }
        }

        /// <summary>
        /// Parents <paramref name="group"/> under one new loose body, weighed by the
        /// volume of its parts and the material's density.
        /// </summary>
        static Rigidbody Loose(System.Collections.Generic.List<Transform> group, Stuff stuff, Vector3 velocity,
            Vector3 spin)
        {
            // The new body sits at the average position of the non-null transforms; an empty or
            // all-null group makes nothing.
            var at = Vector3.zero;
            int made = 0;
            foreach (var t in group)
            {
                if (t == null) continue;
                at += t.position;
                made++;
            }
            if (made == 0) return null;
            at /= made;
            // A single part is named "Sliver", so Cuttable never cuts it again.
            var host = new GameObject(made > 1 ? "Wreckage" : "Sliver");
            host.transform.position = at;
            float pile = 0f;
            foreach (var t in group)
            {
                if (t == null) continue;
                var f = t.GetComponent<MeshFilter>();
                var ds = Abs(t.lossyScale);
                // Volume is the mesh bounds times the absolute world scale, or the scale alone
                // without a mesh. A 0.5 × 0.1 × 0.02 board gives 0.001.
                var b = Vector3.Scale(ds, f != null && f.sharedMesh != null ? f.sharedMesh.bounds.size : Vector3.one);
                pile += b.x * b.y * b.z;
                SwingBulletMark.Carry(t, host.transform);
                // Parts keep their world pose as they move under the host; SwingBulletMark.Carry
                // is called first, with each part's old hierarchy still in place.
                t.SetParent(host.transform, true);
            }
            var rb = host.AddComponent<Rigidbody>();
            rb.mass = Mathf.Max(SplitShort, pile * Density(stuff));
            rb.linearVelocity = velocity;
            rb.angularVelocity = spin;
            // Continuous speculative collision keeps small, fast pieces from passing through thin
            // geometry.
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            rb.linearDamping = SplitShort;
            rb.angularDamping = 0.35f;
            // The SwingDebris component is what CarSweep looks for, so only bodies made here are
            // shoved by cars.
            host.AddComponent<SwingDebris>().stuff = stuff;
            Keep(host);
            return rb;
        }

        /// <summary>
        /// Divides a body's parts into groups that touch; the heaviest group stays, each
        /// other group goes off as a loose body of its own.
        /// </summary>
        static void Rebalance(Rigidbody rb, Stuff stuff)
        {
            var colliders = new System.Collections.Generic.List<Collider>(32);
            foreach (var c in rb.GetComponentsInChildren<Collider>())
                if (c != null && c.enabled && !c.isTrigger && c.transform.parent != null && c.transform != rb.transform) colliders.Add(c);
            int n = colliders.Count;
            // With no parts left, the body's marks are cleared and the body is ghosted and
            // destroyed.
            if (n == 0) { SwingBulletMark.ClearFor(rb.transform); SwingReplay.Ghost(rb.gameObject); Destroy(rb.gameObject); return; }
            var boxes = new Bounds[n];
            float whole = 0f;
            var pile = new float[n];
            var local = rb.transform;
            for (int i = 0; i < n; i++)
            {
                var t = colliders[i].transform;
                // a box collider is measured by its own box, anything else by its bounds
                var c = Vector3.zero;
                var size = Vector3.one;
                if (colliders[i] is BoxCollider bx) { c = bx.center; size = bx.size; }
                else { var mb = colliders[i].bounds; c = t.InverseTransformPoint(mb.center); }
                // The eight corners are brought into body space and enclosed, which gives an
                // axis-aligned box in body space, possibly larger than the part.
                var b = new Bounds(local.InverseTransformPoint(t.TransformPoint(c)), Vector3.zero);
                for (int v = 0; v < 8; v++)
                    b.Encapsulate(local.InverseTransformPoint(t.TransformPoint(c + Vector3.Scale(size,
                        new Vector3((v & 1) == 0 ? -0.5f : 0.5f, (v & 2) == 0 ? -0.5f : 0.5f, (v & 4) == 0 ? -0.5f : 0.5f)))));
                var ls = Abs(t.lossyScale);
                // Volume is the box size times the part's absolute world scale; whole is their
                // sum, for the mass set at the end.
                pile[i] = Vector3.Scale(ls, size).x * Vector3.Scale(ls, size).y * Vector3.Scale(ls, size).z;
                whole += pile[i];
                b.Expand(0.012f); // a small gap still counts as touching
                boxes[i] = b;
            }
            var owner = new int[n];
            // Union-find with path halving; each part starts as its own group, and each
            // overlapping pair joins its two groups.
            int Find(int a) { while (owner[a] != a) { owner[a] = owner[owner[a]]; a = owner[a]; } return a; }
            for (int i = 0; i < n; i++) owner[i] = i;
            for (int i = 0; i < n; i++) for (int j = i + 1; j < n; j++)
                    if (boxes[i].Intersects(boxes[j])) { int a = Find(i), b = Find(j); if (a != b) owner[a] = b; }
            var groups = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<int>>();
            for (int i = 0; i < n; i++)
            {
                int r = Find(i);
                if (!groups.TryGetValue(r, out var g)) groups[r] = g = new System.Collections.Generic.List<int>(8);
                g.Add(i);
            }
            if (groups.Count > 1)
            {
                // Groups are weighed by volume, not by count; the heaviest stays on this body, and
                // on a tie the first one found stays.
                int keep = -1; float keepW = -1f;
                foreach (var kv in groups)
                {
                    float w = 0f;
                    foreach (int i in kv.Value) w += pile[i];
                    if (w > keepW) { keepW = w; keep = kv.Key; }
                }
                foreach (var kv in groups)
                {
                    if (kv.Key == keep) continue;
                    var movers = new System.Collections.Generic.List<Transform>(kv.Value.Count);
                    var at = Vector3.zero;
                    // Each group that leaves takes its volume out of whole, so the remaining body
                    // gets lighter.
                    foreach (int i in kv.Value) { movers.Add(colliders[i].transform); at += colliders[i].bounds.center; whole -= pile[i]; }
                    at /= kv.Value.Count;
                    var dir = at - rb.worldCenterOfMass;
                    dir.y = 0;
                    // Groups leave flat and away from the body's centre of mass; a group right
                    // over it goes in a random flat direction.
                    dir = dir.sqrMagnitude < 0.0001f ? RandomFlat() : dir.normalized;
                    // The group inherits the body's velocity at its centre, plus a flat push and a
                    // small lift, so it separates without a jump.
                    Loose(movers, stuff, rb.GetPointVelocity(at) + dir * Random.Range(SplitLong, 0.9f) + Vector3.up * 0.15f,
                        rb.angularVelocity + Random.insideUnitSphere * 2f);
                }
            }
            // The mass is recomputed from the volume that stays, with SplitShort as the floor.
            rb.mass = Mathf.Max(SplitShort, whole * Density(stuff));
            rb.WakeUp();
        }

        private static void Remove(Rigidbody rb, Transform bit)
        {
            // the whole body goes with its last bit
            bool all = bit == rb.transform;
            // The body counts as empty unless another enabled collider remains, the root's own
            // colliders included.
            if (!all)
            {
                all = true;
                foreach (var c in rb.GetComponentsInChildren<Collider>())
                    if (c != null && c.enabled && c.transform != bit) { all = false; break; }
            }
            // Marks are cleared and a replay ghost is made before Destroy, for the bit alone or
            // for the whole body.
            SwingBulletMark.ClearFor(all ? rb.transform : bit);
            var dies = all ? rb.gameObject : bit.gameObject;
            SwingReplay.Ghost(dies);
            Destroy(dies);
        }

        static Material Instanced(Material mat)
        {
            // Instancing is turned on for the shared material itself, so every renderer using it
            // changes too; the same material comes back, and null comes back as null.
            if (mat == null || mat.enableInstancing) return mat;
            mat.enableInstancing = true;
            return mat;
        }

        /// <summary>
        /// Breaks up to two props in front of <paramref name="from"/>, along the horizontal
        /// bearing <paramref name="yawDeg"/> (degrees, 0 = +Z). Returns how many were hit.
        /// </summary>
        public static int BreakInFront(Vector3 from, float yawDeg, float reachMetres, float power = 1f)
        {
            float yaw = yawDeg * Mathf.Deg2Rad;
            // Yaw 0 faces +Z and 90 faces +X. With yaw 90 and reach 2, the test sphere has radius
            // 1.4 and its centre lies 1.2 m along +X.
            var ahead = new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
            var spot = from + ahead * reachMetres * 0.6f;
            int broken = 0;
            var near = Physics.OverlapSphere(spot, reachMetres * 0.7f, ~0, QueryTriggerInteraction.Ignore);
            var seen = new System.Collections.Generic.HashSet<SwingBreakable>();
            for (int i = 0; i < near.Length; i++)
            {
                var o = near[i].GetComponentInParent<SwingBreakable>();
                // A breakable with several colliders in the sphere is hit once; colliders with no
                // SwingBreakable above them are passed over.
                if (o == null || !seen.Add(o)) continue;
                var p = near[i].ClosestPoint(spot);
                // The push direction is the unit vector from the origin to the point plus half the
                // facing, left unnormalised; the force is 2.2 times power.
                o.Hit(p, (p - from).normalized + ahead * 0.5f, 2.2f * power);
                // After the second hit, further props in the sphere are left whole.
                if (++broken >= 2) break;
            }
            return broken;
        }
    }
}
