/*
 * Makes a collider act as hard glass that takes crack marks and soot instead of breaking. Shots
 * (Shot), blasts (Blast), a forward blow (BlowInFront) and physical impacts (OnCollisionEnter) lay
 * crack marks through Web, which calls SwingGlassCracks.Hole. Blast also calls Soot to lay a dark
 * textured quad on the facing side. Every mark passes through Keep, which caps marks per pane and
 * across all panes by destroying the oldest. Enabled panes sit in a static list that Blast and
 * BlowInFront scan, and _struckAt throttles repeated hits on one pane.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Swing.UnityPort
{
    public sealed class SwingHardGlass : MonoBehaviour
    {
        /// <summary>
        /// Caps used by Keep: PerPane and SootPerPane per pane, Most and SootMost across every
        /// pane.
        /// </summary>
        public const int PerPane = 10;
        public const int Most = 90;
        public const int SootPerPane = 3;
        public const int SootMost = 24;

        /// <summary>
        /// Minimum impact speeds along the contact normal in OnCollisionEnter: BodyAt for masses
        /// from 12, HeavyAt from 300, HimAt for any body with a SwingPlayerMotor.
        /// </summary>
        public const float BodyAt = 5f;
        public const float HeavyAt = 3f;
        public const float HimAt = 11f;

        /// <summary>
        /// Static registry of enabled panes, filled in OnEnable and scanned backwards by Blast and
        /// BlowInFront.
        /// </summary>
        private static readonly List<SwingHardGlass> _all = new List<SwingHardGlass>(48);
        private readonly List<GameObject> _webs = new List<GameObject>(PerPane);
        private readonly List<GameObject> _soot = new List<GameObject>(SootPerPane);
        /// <summary>
        /// FIFO queues shared by all panes; Keep trims them to Most and SootMost, so the oldest
        /// marks on any pane go first.
        /// </summary>
        private static readonly Queue<GameObject> _allWebs = new Queue<GameObject>(94);
        private static readonly Queue<GameObject> _allSoot = new Queue<GameObject>(28);
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        private Collider _col;
        /// <summary>
        /// −9 puts the last strike far enough back that the first hit is never caught by the 0.15 s
        /// or 0.30 s throttle.
        /// </summary>
        private float _struckAt = -9f;

        /// <summary>
        /// Soot mesh, material and property block are built lazily once and shared by all panes.
        /// </summary>
        private static Material _sootMat;
        private static Mesh _sootQuad;
        private static MaterialPropertyBlock _mpb;

        private void Awake()
        {
            _col = GetComponent<Collider>();
        }

        private void OnEnable()
        {
            if (!_all.Contains(this)) _all.Add(this);
        }

        private void OnDisable()
        {
            _all.Remove(this);
        }

        /// <summary>
        /// Destroys only marks still listed for this pane; their entries left in the global queues
        /// are skipped later, since Keep checks each dequeued object for null.
        /// </summary>
        private void OnDestroy()
        {
            foreach (GameObject o in _webs) if (o != null) Destroy(o);
            foreach (GameObject o in _soot) if (o != null) Destroy(o);
        }

        public static bool Is(Collider c)
        {
            return c != null && c.GetComponent<SwingHardGlass>() != null;
        }

        /// <summary>
        /// Returns the existing component, or adds one; null input gives null.
        /// </summary>
        public static SwingHardGlass Make(Component t)
        {
            if (t == null) return null;
            SwingHardGlass g = t.GetComponent<SwingHardGlass>();
            if (g == null) g = t.gameObject.AddComponent<SwingHardGlass>();
            return g;
        }

        // ?? what may be struck ???????????????????????????????????????

        private bool Live()
        {
            // Fetches the collider again when the cached one is missing, so a collider added after
            // Awake still counts.
            if (_col == null) _col = GetComponent<Collider>();
            return _col != null && _col.enabled && isActiveAndEnabled;
        }

        /// <summary>
        /// Finds the pane's plane: centre, normal n, in-plane axes across and up, and half-sizes.
        /// SwingGlassShards.Frame is tried first; otherwise the world bounds are used, with the
        /// thinnest axis as the normal.
        /// </summary>
        private bool Face(Vector3 toward, out Vector3 n, out Vector3 centre,
            out Vector3 across, out Vector3 up, out float halfA, out float halfB)
        {
            if (!SwingGlassShards.Frame(transform, out centre, out across, out up,
                out n, out halfA, out halfB))
            {
                Bounds bb = _col.bounds;
                Vector3 s = bb.size;
                centre = bb.center;
                // Example: bounds size (0.02, 1, 2) has x smallest, so n = right, across = forward
                // with halfA 1, and up = up with halfB 0.5.
                if (s.x <= s.y && s.x <= s.z)
                {
                    n = Vector3.right; across = Vector3.forward; halfA = s.z * 0.5f;
                }
                else if (s.z <= s.y)
                {
                    n = Vector3.forward; across = Vector3.right; halfA = s.x * 0.5f;
                }
                else
                {
                    n = Vector3.up; across = Vector3.right; halfA = s.x * 0.5f;
                }

                up = n == Vector3.up ? Vector3.forward : Vector3.up;
                halfB = n == Vector3.up ? s.z * 0.5f : s.y * 0.5f;
            }

            // Turns n toward the source, so marks and soot land on the face that was struck.
            if (Vector3.Dot(toward - centre, n) < 0f) n = -n;
            return true;
        }

        // ?? the strikes ??????????????????????????????????????????????

        public static bool Shot(RaycastHit hit, Vector3 dir, SwingGlassCracks.Round round)
        {
            SwingHardGlass g = hit.collider != null
                ? hit.collider.GetComponent<SwingHardGlass>() : null;
            if (g == null || !g.Live()) return false;
            // Stepping one unit back against the shot direction gives Face a point on the side the
            // shot came from.
            g.Web(hit.point, hit.point - dir.normalized, round);
            return true;
        }

        private void Web(Vector3 at, Vector3 from, SwingGlassCracks.Round round)
        {
            if (!Live()) return;
            Vector3 n, centre, across, up;
            float ha, hb;
            Face(from, out n, out centre, out across, out up, out ha, out hb);
            // A null result from Hole lays nothing and leaves the lists unchanged.
            GameObject web = SwingGlassCracks.Hole(transform.parent, _col.bounds, n, at, round);
            if (web == null) return;
            web.name = "Hard glass mark";
            Keep(web, _webs, PerPane, _allWebs, Most);
        }

        /// <summary>
        /// Sweeps out destroyed entries, evicts this pane's oldest mark once it holds perPane, then
        /// adds the new one to both lists and destroys queue heads beyond most. Example: with ten
        /// live webs, the eleventh destroys webs[0] first.
        /// </summary>
        private static void Keep(GameObject go, List<GameObject> mine, int perPane,
            Queue<GameObject> all, int most)
        {
            // Runs backwards so RemoveAt skips nothing; the null test also catches marks Unity has
            // already destroyed.
            for (int i = mine.Count - 1; i >= 0; i--)
                if (mine[i] == null) mine.RemoveAt(i);
            if (mine.Count >= perPane)
            {
                GameObject old = mine[0];
                mine.RemoveAt(0);
                if (old != null) Destroy(old);
            }
            mine.Add(go);
            all.Enqueue(go);
            // A mark evicted here may still sit in its pane's list until that pane's next Keep
            // sweeps it out.
            while (all.Count > most)
            {
                GameObject o = all.Dequeue();
                if (o != null) Destroy(o);
            }
        }

        // ?? the blast ???????????????????????????????????????????????

        public static void Blast(Vector3 at, float reach)
        {
            // Non-positive reach or no registered panes does nothing.
            if (reach <= 0f || _all.Count == 0) return;
            for (int i = _all.Count - 1; i >= 0; i--)
            {
                SwingHardGlass g = _all[i];
                if (g == null || !g.Live()) continue;
                // Distance is taken to the nearest point on the collider, so a large pane can be
                // reached by its edge.
                Vector3 cp = g._col.ClosestPoint(at);
                float d = (cp - at).magnitude;
                if (d > reach) continue;
                // Past 0.3 units, the blast is blocked when the linecast hits another collider
                // more than 0.2 units (√0.04) from the pane's point; triggers are ignored, and the
                // mask ~4 clears only bit 2.
                if (d > 0.3f && Physics.Linecast(at, cp, out RaycastHit hh, ~4,
                    QueryTriggerInteraction.Ignore) && hh.collider != g._col
                    && (hh.point - cp).sqrMagnitude > 0.04f) continue;

                // k falls linearly from 1 at the blast to 0 at reach. Example: reach 4 and d 1
                // give k 0.75, which lays soot and, being above 0.55, a Sniper mark as well.
                float k = 1f - d / reach;
                g.Soot(cp, at, k);
                if (k > 0.55f) g.Web(cp, at, SwingGlassCracks.Round.Sniper);
            }
        }

        private void Soot(Vector3 cp, Vector3 from, float k)
        {
            if (!Live()) return;
            Vector3 n, centre, across, up;
            float ha, hb;
            Face(from, out n, out centre, out across, out up, out ha, out hb);

            // Radius runs from 0.6 to 2.4 with k but never exceeds the pane's smaller full size.
            // Example: k 0.5 gives 1.5, cut to 1.0 on a pane with half-sizes 0.5 and 1.
            float r = Mathf.Min(Mathf.Lerp(0.6f, 2.4f, k), 2f * Mathf.Min(ha, hb));
            Vector3 rel = cp - centre;
            // Keeps the quad's centre at least r/2 from each edge; the cap on r keeps these ranges
            // non-empty.
            float x = Mathf.Clamp(Vector3.Dot(rel, across), -ha + r * 0.5f, ha - r * 0.5f);
            float y = Mathf.Clamp(Vector3.Dot(rel, up), -hb + r * 0.5f, hb - r * 0.5f);
            // Half-thickness along n, the bounds extents projected on |n|; the quad sits 0.004
            // beyond it.
            float face = Mathf.Abs(Vector3.Dot(_col.bounds.extents,
                new Vector3(Mathf.Abs(n.x), Mathf.Abs(n.y), Mathf.Abs(n.z))));
            Vector3 at = centre + across * x + up * y + n * (face + 0.004f);

            GameObject go = new GameObject("Hard glass soot",
                typeof(MeshFilter), typeof(MeshRenderer));
            // Layer 2 is the bit cleared from Blast's linecast mask, so soot quads never block
            // later blasts.
            go.layer = 2;
            // The quad's z axis points into the pane, and its up vector is spun by a random angle
            // about n so repeated soot differs.
            go.transform.SetPositionAndRotation(at, Quaternion.LookRotation(-n,
                Quaternion.AngleAxis(Random.value * 360f, n) * up));
            go.transform.localScale = new Vector3(r, r * Random.Range(0.75f, 1f), 1f);
            // Passing true keeps the world placement computed above.
            if (transform.parent != null) go.transform.SetParent(transform.parent, true);

            go.GetComponent<MeshFilter>().sharedMesh = SootQuad();
            MeshRenderer mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = SootMat();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            _mpb.Clear();
            // Alpha rises from 0.35 to 0.92 with k; a property block sets it for this renderer
            // only.
            _mpb.SetColor(ColorId, new Color(1f, 1f, 1f, Mathf.Lerp(0.35f, 0.92f, k)));
            mr.SetPropertyBlock(_mpb);
            SwingReplay.NoteLaid(go);

            Keep(go, _soot, SootPerPane, _allSoot, SootMost);
        }

        /// <summary>
        /// Unit quad in the XY plane centred on the origin, with near-black vertex colours, built
        /// once and reused.
        /// </summary>
        private static Mesh SootQuad()
        {
            if (_sootQuad != null) return _sootQuad;
            _sootQuad = new Mesh { name = "Hard glass soot" };
            _sootQuad.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f)
            };
            _sootQuad.uv = new[]
            {
                new Vector2(0f, 0f), new Vector2(1f, 0f),
                new Vector2(1f, 1f), new Vector2(0f, 1f)
            };
            _sootQuad.colors = new[]
            {
                new Color(0.02f, 0.018f, 0.016f, 1f), new Color(0.02f, 0.018f, 0.016f, 1f),
                new Color(0.02f, 0.018f, 0.016f, 1f), new Color(0.02f, 0.018f, 0.016f, 1f)
            };
            _sootQuad.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            _sootQuad.RecalculateNormals();
            _sootQuad.RecalculateBounds();
            return _sootQuad;
        }

        /// <summary>
        /// Builds the soot texture once: a round blot whose rim radius wobbles with noise around
        /// the angle and fades smoothly inward, with grain and sparse grit, then passed to
        /// SwingLairKit.Fade.
        /// </summary>
        private static Material SootMat()
        {
            if (_sootMat != null) return _sootMat;
            Texture2D tx = new Texture2D(128, 128, TextureFormat.RGBA32, false)
            {
                name = "Hard glass soot", wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontSave
            };
            Color32[] px = new Color32[128 * 128];
            // A fixed seed makes the grit pattern the same every time the texture is built.
            System.Random rnd = new System.Random(5150);
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    // Maps pixel centres to −1..1, so r is 0 at the middle and 1 at the edge
                    // midpoints.
                    float fx = (x + 0.5f) / 128f * 2f - 1f;
                    float fy = (y + 0.5f) / 128f * 2f - 1f;
                    float r = Mathf.Sqrt(fx * fx + fy * fy);
                    float a = Mathf.Atan2(fy, fx);
                    // Sampling noise along a circle keeps the rim, between 0.75 and 1, continuous
                    // around the full angle.
                    float rim = 0.75f + 0.25f * Mathf.PerlinNoise(
                        Mathf.Cos(a) * 2.2f + 7.1f, Mathf.Sin(a) * 2.2f + 3.3f);
                    float c = Mathf.Clamp01(1f - r / rim);
                    c = c * c * (3f - 2f * c);
                    float grain = 0.7f + 0.3f * Mathf.PerlinNoise(x * 0.09f + 1.3f, y * 0.09f + 9.1f);
                    // Grit appears only where r < 1, with odds of 1.2% at the centre falling to
                    // none at r 1.
                    float grit = r < 1f && rnd.NextDouble() < 0.012 * (1f - r) ? 0.5f : 0f;
                    float a8 = Mathf.Clamp01(c * grain * 0.95f + grit);
                    px[y * 128 + x] = new Color32(255, 255, 255, (byte)(a8 * 255f));
                }
            }
            tx.SetPixels32(px);
            // Passing true for makeNoLongerReadable uploads the pixels and drops the CPU copy.
            tx.Apply(false, true);
            _sootMat = SwingLairKit.Fade("Hard glass soot", tx, 3003);
            return _sootMat;
        }

        // ?? a glass that hits back ???????????????????????????????????

        public static void BlowInFront(Vector3 from, float yawDeg, float reach, float power = 1f)
        {
            // Looks half of reach ahead along the yaw, picks the live pane whose nearest point is
            // closest within 0.6·reach and lies ahead of from, then marks it unless it was struck
            // under 0.15 s ago.
            if (_all.Count == 0) return;
            float y = yawDeg * Mathf.Deg2Rad;
            // Yaw 0° faces +Z and 90° faces +X.
            Vector3 dir = new Vector3(Mathf.Sin(y), 0f, Mathf.Cos(y));
            Vector3 ctr = from + dir * (reach * 0.5f);
            SwingHardGlass best = null;
            Vector3 bestP = Vector3.zero;
            float bestD = reach * reach * 0.36f;
            for (int i = _all.Count - 1; i >= 0; i--)
            {
                SwingHardGlass g = _all[i];
                if (g == null || !g.Live()) continue;
                Vector3 cp = g._col.ClosestPoint(ctr);
                float d = (cp - ctr).sqrMagnitude;
                // Each accepted pane lowers bestD, so the closest one wins.
                if (d > bestD || Vector3.Dot(cp - from, dir) <= 0f) continue;
                best = g; bestP = cp; bestD = d;
            }
            if (best == null || Time.time - best._struckAt < 0.15f) return;
            best._struckAt = Time.time;
            // Power above 1.1 picks the Magnum round, otherwise Hammer; the sound volume scales
            // with power.
            best.Web(bestP, from, power > 1.1f ? SwingGlassCracks.Round.Magnum : SwingGlassCracks.Round.Hammer);
            SwingStoryZooSound.GlassHit(bestP, 0.8f * power);
        }

        private void OnCollisionEnter(Collision c)
        {
            // Allows at most one crack per 0.30 s on each pane.
            if (c == null || c.contactCount == 0 || Time.time - _struckAt < 0.30f) return;
            Rigidbody rb = c.rigidbody;
            // Only dynamic rigidbodies crack the glass.
            if (rb == null || rb.isKinematic) return;
            ContactPoint p = c.GetContact(0);
            // Only speed along the contact normal counts, so a glancing hit needs more total
            // speed.
            float along = Mathf.Abs(Vector3.Dot(c.relativeVelocity, p.normal));
            float mass = rb.mass;
            // Bodies under mass 12 without a player motor need float.MaxValue, so they never crack
            // the pane.
            float need = rb.GetComponent<SwingPlayerMotor>() != null ? HimAt
                : mass >= 300f ? HeavyAt
                : mass >= 12f ? BodyAt : float.MaxValue;
            if (along < need) return;
            _struckAt = Time.time;
            // Example: mass 50 at 6 along passes BodyAt; energy 300 gives a Hammer mark and volume
            // 300/1500 = 0.2, clamped up to 0.4.
            float energy = mass * along;
            Web(p.point, rb.worldCenterOfMass,
                energy > 4000f ? SwingGlassCracks.Round.Sniper : SwingGlassCracks.Round.Hammer);
            SwingStoryZooSound.GlassHit(p.point, Mathf.Clamp(energy / 1500f, 0.4f, 1.6f));
        }
    }
}
