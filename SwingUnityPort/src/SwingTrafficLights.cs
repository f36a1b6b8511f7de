/*
 * Builds a signal head on each approach of every land junction outside the park, then colours the
 * three lenses each frame from the traffic's phase, or from a fixed pose clock during replays.
 * Start runs Build then Bucket before publishing Instance, and the static entry points (Shoot,
 * Blackout, Fell, StandAll, PoseClock) all route through that Instance. Each Signal's flags (shot,
 * felled, outUntil) drive live lighting in Lit. Its timestamps (shotAt, mendAt, felledAt,
 * outFrom/outTo) let LitThen rebuild the lighting at any posed time. A spatial grid of lens
 * positions and a static height band keep shot and reach tests cheap.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    /// <summary>
    /// Traffic lights at the city's junctions: a pole, an arm and a signal head for every approach,
    /// with red, amber and green lenses that follow the traffic's cycle and can be shot out,
    /// blacked out or knocked down.
    /// </summary>
    public sealed class SwingTrafficLights : MonoBehaviour
    {
        /// <summary>
        /// Published only after Build and Bucket finish, so static calls before that find no
        /// instance and do nothing; OnDestroy clears it only when the destroyed component is the
        /// one published.
        /// </summary>
        public static SwingTrafficLights Instance { get; private set; }

        /// <summary>
        /// One head per approach: gx, gz are its junction cell and axisZ the road it governs, which
        /// also selects its phase in StateAt and TlState.
        /// </summary>
        private sealed class Signal
        {
            public int gx, gz;
            public bool axisZ;
            public Renderer red, amber, green;
            public Vector3 lens;               // world position of the amber lens
            public bool faceX;
            /// <summary>
            /// Time.time at which a live blackout ends; zero or less means no blackout, and Lit
            /// resets it to zero once it has passed.
            /// </summary>
            public float outUntil;
            public bool shot;
            /// <summary>
            /// Starting with an empty state and lit true makes the first Paint see a change on
            /// every signal and set all three lenses.
            /// </summary>
            public string state = "";
            public bool lit = true;

            public Transform root;             // the head's container transform
            public Vector3 foot;               // (x,0,z) the pole stands on, in source units
            public bool felled;
            /// <summary>
            /// -1 means the event has not happened; LitThen counts mendAt only when it is later
            /// than shotAt.
            /// </summary>
            public float shotAt = -1f, mendAt = -1f;
            public float felledAt = -1f;
            public float outFrom = -1f, outTo = -1f;   // a blackout's edges, for posed replays
        }

        private readonly List<Signal> _signals = new List<Signal>(256);
        // Signal indices bucketed by the grid cell of their lens, for shot and reach tests.
        private readonly Dictionary<int, List<int>> _grid = new Dictionary<int, List<int>>();
        /// <summary>
        /// Packs the low 16 bits of each cell coordinate so negative cells also get keys, e.g. (-1,
        /// 2) gives 0xFFFF0002.
        /// </summary>
        private static int Key(int gx, int gz) { return ((gx & 0xFFFF) << 16) | (gz & 0xFFFF); }

        /// <summary>
        /// Turns 0xRRGGBB into a Color with alpha 1, e.g. 0x808080 gives about 0.5 on each channel.
        /// </summary>
        private static Color Hex(int rgb)
        {
            return new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f);
        }

        /// <summary>
        /// Lit colours are scaled by 2.6, so their channels exceed 1; the Dark colours are what an
        /// unlit lens shows.
        /// </summary>
        private static readonly Color LitR = Hex(0xFF3B3B) * 2.6f;
        private static readonly Color LitA = Hex(0xFFB02A) * 2.6f;
        private static readonly Color LitG = Hex(0x35E065) * 2.6f;
        private static readonly Color DarkR = Hex(0x1A0808);
        private static readonly Color DarkA = Hex(0x1A1406);
        private static readonly Color DarkG = Hex(0x08180D);

        /// <summary>
        /// Source units per metre: every position and size built in source units is divided by U
        /// before it reaches a transform, so sg.lens, HitR, GridM and LensHalf are all in metres.
        /// </summary>
        private const float U = 6.76f;
        /// <summary>
        /// Heights in source units; the red, amber and green lenses sit at 57.1, HeadY and 50.9,
        /// which puts 3.1 between neighbours.
        /// </summary>
        private const float HeadY = 54f;
        private const float ArmY  = 58f;
        private const float PoleR = 0.8f, PoleH = 62f;

        private SwingTraffic _traffic;

        /// <summary>
        /// Radius in metres of the hit capsule around each lens column; Nearer's 0.09 is this value
        /// squared.
        /// </summary>
        private const float HitR = 0.30f;
        /// <summary>
        /// Side of a grid bucket in metres, used both to fill _grid and to pick the cells a shot or
        /// reach test visits.
        /// </summary>
        private const float GridM = 32f;
        /// <summary>
        /// Half the red-to-green span, in metres: a lens's hit zone runs this far above and below
        /// the amber centre.
        /// </summary>
        private const float LensHalf = 3.1f / U;

        private int _shotCount;
        private int _felledCount;

        /// <summary>
        /// One shared block, cleared before each use in Paint, so no colour from an earlier lens
        /// leaks into the next.
        /// </summary>
        private static MaterialPropertyBlock _mpbInstance;

        /// <summary>
        /// Vertical band in metres that covers every lens hit zone, filled by Bucket. It is static
        /// so the static Shoot can reject rays without an instance. In its empty state (low above
        /// high) every ray is rejected.
        /// </summary>
        private static float _lowM = float.MaxValue;
        private static float _highM = float.MinValue;
        /// <summary>
        /// Negative means live colouring from the traffic; zero or more is the clock StateAt uses
        /// while posed.
        /// </summary>
        private static float _poseClock = -1f;

        private void Start()
        {
            // May stay null; then neither Update nor PoseClock ever paints.
            _traffic = UnityEngine.Object.FindFirstObjectByType<SwingTraffic>();
            Build();
            Bucket();
            Instance = this;
        }

        /// <summary>
        /// Pending repairs for this component are always dropped; the shared statics and signal
        /// posts are reset only by the published instance.
        /// </summary>
        private void OnDestroy()
        {
            SwingFarRepair.Forget(this);
            if (Instance != this)
            {
                return;
            }
            Instance = null;
            _lowM = float.MaxValue;
            _highM = float.MinValue;
            SwingLampImpacts.ClearPosts(SwingLampImpacts.PostKind.Signal);
        }

        private void Build()
        {
            // Clearing the posts first keeps a rebuild from leaving entries whose indices point
            // into an earlier signal list.
            SwingLampImpacts.ClearPosts(SwingLampImpacts.PostKind.Signal);
            Material poleMat = Mat("TlPole", new Color(0.18f, 0.2f, 0.22f), 0.55f, 0.5f);
            Material headMat = Mat("TlHead", new Color(0.11f, 0.13f, 0.15f), 0.7f, 0f);
            Material lensMat = new Material(Shader.Find("Unlit/Color")) { name = "TlLens", color = Color.white };
            int radius = SwingCityBoxes.CityRadius;
            // X and Z offsets in source units from the junction centre; they are per world axis,
            // so a Z road gets 72 across and 97 along, while an X road gets 72 along and 97
            // across.
            float cxOff = 72f;
            float czOff = 97f;
            // Covers cells -radius to radius-1 with junctions at half-cell centres; radius 2 gives
            // centres at -1.5, -0.5, 0.5 and 1.5 cells on each axis.
            for (int gx = -radius; gx < radius; gx++)
            {
                for (int gz = -radius; gz < radius; gz++)
                {
                    float ix = (gx + 0.5f) * SwingCityBoxes.CellX;
                    float iz = (gz + 0.5f) * SwingCityBoxes.CellZ;
                    if (SwingOcean.IsLand(ix, iz) && !SwingCentralPark.IsParkWorld(ix, iz))
                    {
                        // Four approaches: the Z road heading +Z and -Z, then the X road heading
                        // +X and -X.
                        MakeApproach(gx, gz, ix, iz, cxOff, czOff, true, 0f, 1f, poleMat, headMat, lensMat);
                        MakeApproach(gx, gz, ix, iz, cxOff, czOff, true, 0f, -1f, poleMat, headMat, lensMat);
                        MakeApproach(gx, gz, ix, iz, cxOff, czOff, false, 1f, 0f, poleMat, headMat, lensMat);
                        MakeApproach(gx, gz, ix, iz, cxOff, czOff, false, -1f, 0f, poleMat, headMat, lensMat);
                    }
                }
            }
        }

        private void MakeApproach(int gx, int gz, float ix, float iz, float cxOff, float czOff, bool axisZ, float tx, float tz, Material poleMat, Material headMat, Material lensMat)
        {
            // side is the road's lane side flipped by the travel sign, so the two opposite
            // approaches put their poles on opposite curbs; the arm then points back across the
            // road (armX, armZ = -side).
            float side = SwingRoads.LaneSide(axisZ) * (axisZ ? tz : tx);
            float sideX = axisZ ? side : 0f;
            float sideZ = axisZ ? 0f : side;
            float offX = axisZ ? sideX : tx;
            float offZ = axisZ ? tz : sideZ;
            float armX = -sideX;
            float armZ = -sideZ;
            float px = ix + offX * cxOff;
            float pz = iz + offZ * czOff;

            // A pole that would land within 40 units of Broadway is moved to the foot
            // SwingBroadwayJoins gives. If there is none, or that foot is still within 6 units,
            // the approach gets no signal at all, so later indices shift.
            if (SwingRoads.OnBroadwayStreet(px, pz, 40f))
            {
                Vector3 foot;
                if (!SwingBroadwayJoins.NearSideFoot(gx, gz, axisZ, tx, tz, out foot) || SwingRoads.OnBroadwayStreet(foot.x, foot.z, 6f))
                {
                    return;
                }
                px = foot.x;
                pz = foot.z;
            }

            // The root's name holds the cell, axis and travel sign; every part of the head is a
            // child of it, which FellSignal and SignalOf rely on.
            Transform root = new GameObject(string.Format("TL_{0}_{1}_{2}{3}", gx, gz, axisZ ? "Z" : "X", tz + tx > 0f ? "+" : "-")).transform;
            root.SetParent(transform, false);
            // Centre at 31, half of PoleH, so the 62-unit pole stands on the ground; its collider
            // is what the registered post uses.
            Transform pole = Cyl(root, "Pole", poleMat, PoleR, PoleH, new Vector3(px, 31f, pz), Quaternion.identity, true);

            float armLen = SwingRoads.HalfWidth(axisZ) + 2f - SwingRoads.DriveHalf(axisZ) * 0.5f;
            Vector3 armDir = new Vector3(armX, 0f, armZ).normalized;
            // Centred halfway out along armDir; FromToRotation turns the cylinder's up axis onto
            // armDir so it lies flat.
            Cyl(root, "Arm", poleMat, 0.5f, armLen, new Vector3(px + armX * armLen * 0.5f, ArmY, pz + armZ * armLen * 0.5f), Quaternion.FromToRotation(Vector3.up, armDir), true);

            float hx = px + armX * armLen;
            float hz = pz + armZ * armLen;
            // The head faces against the travel direction, toward vehicles heading (tx, tz); the
            // length guard keeps LookRotation away from a zero vector.
            Vector3 face = new Vector3(-tx, 0f, -tz);
            Quaternion rot = face.sqrMagnitude > 0.001f ? Quaternion.LookRotation(face, Vector3.up) : Quaternion.identity;
            Box(root, "Head", headMat, new Vector3(4.4f, 11.4f, 1.6f), new Vector3(hx, HeadY, hz), rot, true);

            Signal sg = new Signal { gx = gx, gz = gz, axisZ = axisZ };
            sg.red = Lens(root, "R", lensMat, hx, hz, 57.1f, rot, face);
            sg.amber = Lens(root, "A", lensMat, hx, hz, HeadY, rot, face);
            sg.green = Lens(root, "G", lensMat, hx, hz, 50.9f, rot, face);
            // World position in metres, since Lens already divided by U; this single point stands
            // for the whole head in every hit, reach, blackout and power test.
            sg.lens = sg.amber.transform.position;
            // True when the lenses face along X; ShootOut then makes the shard box thin in X
            // instead of Z.
            sg.faceX = Mathf.Abs(face.x) > Mathf.Abs(face.z);
            sg.root = root;
            sg.foot = new Vector3(px, 0f, pz);
            _signals.Add(sg);
            // The post is registered with this signal's index and the pole collider; Fell later
            // takes the same index back.
            SwingLampImpacts.AddPost(SwingLampImpacts.PostKind.Signal, sg.foot, 1f, PoleH, _signals.Count - 1, pole.GetComponent<Collider>());
        }

        /// <summary>
        /// Places a 3-unit cube 1.35 units in front of the head along face at height y, without
        /// shadows, and returns its renderer for Paint.
        /// </summary>
        private Renderer Lens(Transform parent, string name, Material mat, float x, float z, float y, Quaternion rot, Vector3 face)
        {
            Transform lens = SwingPrimitives.Create(parent, "Lens" + name, PrimitiveType.Cube, mat);
            Vector3 pos = new Vector3(x, y, z) + face.normalized * 1.35f;
            lens.position = pos / U;
            lens.localScale = Vector3.one * (3f / U);
            Renderer renderer = lens.GetComponent<Renderer>();
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            return renderer;
        }

        private static Material Mat(string n, Color c, float rough, float metal)
        {
            Material mat = new Material(Shader.Find("Standard")) { name = n, color = c };
            mat.SetFloat("_Glossiness", 1f - rough);
            mat.SetFloat("_Metallic", metal);
            return mat;
        }

        /// <summary>
        /// Unity's cylinder is 2 units tall and 1 wide, so length * 0.5 and radius * 2 give the
        /// requested size before the /U conversion.
        /// </summary>
        private static Transform Cyl(Transform parent, string name, Material mat, float radius, float length, Vector3 posSrc, Quaternion rot, bool solid = false)
        {
            Transform cyl = SwingPrimitives.Create(parent, name, PrimitiveType.Cylinder, mat);
            cyl.position = posSrc / U;
            cyl.rotation = rot;
            cyl.localScale = new Vector3(radius * 2f, length * 0.5f, radius * 2f) / U;
            if (solid)
            {
                cyl.gameObject.AddComponent<CapsuleCollider>();
            }
            return cyl;
        }

        private static void Box(Transform parent, string name, Material mat, Vector3 sizeSrc, Vector3 posSrc, Quaternion rot, bool solid = false)
        {
            Transform box = SwingPrimitives.Create(parent, name, PrimitiveType.Cube, mat);
            box.position = posSrc / U;
            box.rotation = rot;
            box.localScale = sizeSrc / U;
            if (solid)
            {
                box.gameObject.AddComponent<BoxCollider>();
            }
        }

        private static MaterialPropertyBlock Mpb
        {
            get { return _mpbInstance ?? (_mpbInstance = new MaterialPropertyBlock()); }
        }

        /// <summary>
        /// A negative clock while already live does nothing. A negative clock after posing repaints
        /// once in live mode, and Update takes over again. Otherwise the clock is stored and all
        /// heads are repainted from StateAt.
        /// </summary>
        public static void PoseClock(float clock)
        {
            if (clock < 0f && _poseClock < 0f)
            {
                return;
            }
            _poseClock = clock;
            SwingTrafficLights inst = Instance;
            if (inst != null && inst._traffic != null)
            {
                inst.Paint(clock >= 0f);
            }
        }

        /// <summary>
        /// Cycle of 15 s shifted by the cell's distance along both axes over 130, so neighbouring
        /// junctions change in a wave. The double modulo keeps t in [0, 15) for negative values: a
        /// clock of -2 with zero offset gives 13. Z roads run in t &lt; 7.5 and X roads in the
        /// other half. Within its half a road is green for the first 5.1 s and amber after that, so
        /// t = 6 gives Z amber and X red.
        /// </summary>
        private static string StateAt(float clock, int gx, int gz, bool axisZ)
        {
            float offset = -(gx * SwingCityBoxes.CellX + gz * SwingCityBoxes.CellZ) / 130f;
            float t = ((clock + offset) % 15f + 15f) % 15f;
            if (!(axisZ ? t < 7.5f : t >= 7.5f))
            {
                return "red";
            }
            if (!((axisZ ? t : t - 7.5f) > 5.1f))
            {
                return "green";
            }
            return "amber";
        }

        private void Update()
        {
            // While posed, the lights stay as PoseClock painted them until a negative clock
            // returns them to live mode.
            if (_traffic == null || _poseClock >= 0f)
            {
                return;
            }
            Paint(false);
        }

        /// <summary>
        /// Posed painting uses StateAt and the replay's pose time; live painting uses the traffic's
        /// own state and Time.time.
        /// </summary>
        private void Paint(bool posed)
        {
            float now = posed ? SwingReplay.PoseTime : Time.time;
            // LitThen rebuilds lighting from timestamps only when posed without a replay file
            // playing; otherwise the live flags decide.
            bool useHistory = !posed || !SwingReplay.PlayingFile;
            for (int i = 0; i < _signals.Count; i++)
            {
                Signal sg = _signals[i];
                string state = posed ? StateAt(_poseClock, sg.gx, sg.gz, sg.axisZ) : _traffic.TlState(sg.gx, sg.gz, sg.axisZ);
                bool lit = posed && useHistory ? LitThen(sg, i, now) : Lit(sg, i);
                // Renderers are touched only for signals whose colour or lit state changed since
                // the last paint.
                if (state != sg.state || lit != sg.lit)
                {
                    bool wasLit = sg.lit;
                    sg.state = state;
                    sg.lit = lit;
                    // A head that was dark and stays dark already shows all three dark colours, so
                    // a phase change alone needs no repaint.
                    if (lit || wasLit)
                    {
                        Paint(sg.red, lit && state == "red" ? LitR : DarkR);
                        Paint(sg.amber, lit && state == "amber" ? LitA : DarkA);
                        Paint(sg.green, lit && state == "green" ? LitG : DarkG);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the buckets and the static height band from the current lens positions; Start
        /// calls it after Build.
        /// </summary>
        private void Bucket()
        {
            _grid.Clear();
            _lowM = float.MaxValue;
            _highM = float.MinValue;
            for (int i = 0; i < _signals.Count; i++)
            {
                Vector3 lens = _signals[i].lens;
                int key = Key(Mathf.FloorToInt(lens.x / GridM), Mathf.FloorToInt(lens.z / GridM));
                List<int> cell;
                if (!_grid.TryGetValue(key, out cell))
                {
                    _grid[key] = cell = new List<int>(4);
                }
                cell.Add(i);
                _lowM = Mathf.Min(_lowM, lens.y - LensHalf - HitR);
                _highM = Mathf.Max(_highM, lens.y + LensHalf + HitR);
            }
        }

        public static bool Shoot(Vector3 from, Vector3 to)
        {
            // Rejects rays that stay wholly below or above every lens before any instance or grid
            // work.
            if (Mathf.Max(from.y, to.y) < _lowM || Mathf.Min(from.y, to.y) > _highM)
            {
                return false;
            }
            SwingTrafficLights inst = Instance;
            return inst != null && inst.ShootAlong(from, to);
        }

        public static void Blackout(Vector3 centre, Vector3 half, float seconds)
        {
            SwingTrafficLights inst = Instance;
            if (inst != null)
            {
                inst.BlackoutBox(centre, half, seconds);
            }
        }

        /// <summary>
        /// Finds the standing lens whose hit capsule the segment from -&gt; to enters first, shoots
        /// it out and returns true; returns false when the grid is empty, the component is inactive
        /// or the segment has no length.
        /// </summary>
        public bool ShootAlong(Vector3 from, Vector3 to)
        {
            if (_grid.Count == 0 || !isActiveAndEnabled)
            {
                return false;
            }
            Vector3 ray = to - from;
            float len = ray.magnitude;
            if (len < 0.001f)
            {
                return false;
            }
            Vector3 dir = ray / len;
            // The cell range covers the segment's horizontal bounding box widened by HitR.
            int x0 = Mathf.FloorToInt((Mathf.Min(from.x, to.x) - HitR) / GridM);
            int x1 = Mathf.FloorToInt((Mathf.Max(from.x, to.x) + HitR) / GridM);
            int z0 = Mathf.FloorToInt((Mathf.Min(from.z, to.z) - HitR) / GridM);
            int z1 = Mathf.FloorToInt((Mathf.Max(from.z, to.z) + HitR) / GridM);
            int best = -1;
            float bestS = float.MaxValue;
            Vector3 bestAt = Vector3.zero;
            // Past 64 cells, a linear pass over every signal replaces the cell walk; long shots
            // then cost one test per signal.
            if ((long)(x1 - x0 + 1) * (long)(z1 - z0 + 1) > 64L)
            {
                for (int i = 0; i < _signals.Count; i++)
                {
                    Nearer(i, from, dir, len, ref best, ref bestS, ref bestAt);
                }
            }
            else
            {
                for (int cx = x0; cx <= x1; cx++)
                {
                    for (int cz = z0; cz <= z1; cz++)
                    {
                        List<int> cell;
                        if (_grid.TryGetValue(Key(cx, cz), out cell))
                        {
                            for (int k = 0; k < cell.Count; k++)
                            {
                                Nearer(cell[k], from, dir, len, ref best, ref bestS, ref bestAt);
                            }
                        }
                    }
                }
            }
            if (best < 0)
            {
                return false;
            }
            ShootOut(best, dir, bestAt);
            return true;
        }

        /// <summary>
        /// Treats the lens as a vertical segment of half-height LensHalf and finds where the ray
        /// comes closest to it. It keeps the candidate only if that point is within HitR and nearer
        /// along the ray than the current best. Shot or felled heads are skipped.
        /// </summary>
        private void Nearer(int i, Vector3 origin, Vector3 dir, float len, ref int best, ref float bestS, ref Vector3 bestAt)
        {
            Signal sg = _signals[i];
            if (sg.shot || sg.felled)
            {
                return;
            }
            Vector3 rel = origin - sg.lens;
            float dy = dir.y;
            float along = Vector3.Dot(dir, rel);
            float denom = 1f - dy * dy;
            // Closest point on the ray to the infinite vertical line through the lens; a
            // near-vertical ray makes the denominator vanish, so the search starts from the
            // origin.
            float s = denom > 1e-06f ? Mathf.Clamp((dy * rel.y - along) / denom, 0f, len) : 0f;
            float y = Mathf.Clamp(dy * s + rel.y, -LensHalf, LensHalf);
            // After clamping the height to the lens span, the ray position is recomputed for that
            // point on the lens and kept inside the segment.
            s = Mathf.Clamp(y * dy - along, 0f, len);
            if (s >= bestS)
            {
                return;
            }
            Vector3 onLens = sg.lens + new Vector3(0f, y, 0f);
            if ((origin + dir * s - onLens).sqrMagnitude > 0.09f)
            {
                return;
            }
            best = i;
            bestS = s;
            bestAt = onLens;
        }

        /// <summary>
        /// Marks the head dark and schedules Mend through SwingFarRepair, then plays glass, sparks
        /// and sound at the hit point; d is the shot direction.
        /// </summary>
        private void ShootOut(int i, Vector3 d, Vector3 glass)
        {
            Signal sg = _signals[i];
            sg.shot = true;
            sg.shotAt = Time.time;
            SwingFarRepair.Later(this, i, sg.lens, new Action(() => Mend(sg)), null);
            float r = HitR;
            // The shard box is HitR wide and 0.02 thick along the lens's facing axis.
            Vector3 size = sg.faceX ? new Vector3(0.02f, r, r) : new Vector3(r, r, 0.02f);
            SwingGlassShards.Break(new Bounds(glass, size), glass, d, 0.12f, true, null, SwingGlassShards.Style.Plain, null, default(Vector3), null, null);
            if (SwingBulletMark.Instance != null)
            {
                SwingBulletMark.Instance.SpawnSpark(glass, -d);
            }
            SwingFire.Sparks(glass, 5, 2.4f);
            SwingSfx.BulletImpact(glass, SwingSfx.Surface.GlassSmall, 0.8f);
            _shotCount++;
            Debug.Log(string.Format("[SWING] signal head shot out: {0},{1} {2} ({3} of {4} dark)", sg.gx, sg.gz, sg.axisZ ? "Z" : "X", _shotCount, _signals.Count));
        }

        /// <summary>
        /// Adds (index, distance) for each standing head whose nearest lens point is within reach
        /// of at; into is appended to, not cleared, and the vertical band rejects far-off heights
        /// early.
        /// </summary>
        public void InReach(Vector3 at, float reach, List<ValueTuple<int, float>> into)
        {
            if (_grid.Count == 0 || !isActiveAndEnabled || at.y - reach > _highM || at.y + reach < _lowM)
            {
                return;
            }
            int x0 = Mathf.FloorToInt((at.x - reach) / GridM);
            int x1 = Mathf.FloorToInt((at.x + reach) / GridM);
            int z0 = Mathf.FloorToInt((at.z - reach) / GridM);
            int z1 = Mathf.FloorToInt((at.z + reach) / GridM);
            float reachSq = reach * reach;
            for (int cx = x0; cx <= x1; cx++)
            {
                for (int cz = z0; cz <= z1; cz++)
                {
                    List<int> cell;
                    if (_grid.TryGetValue(Key(cx, cz), out cell))
                    {
                        for (int k = 0; k < cell.Count; k++)
                        {
                            Signal sg = _signals[cell[k]];
                            if (!sg.shot && !sg.felled)
                            {
                                float distSq = (LensNearest(sg, at) - at).sqrMagnitude;
                                if (distSq <= reachSq)
                                {
                                    into.Add(new ValueTuple<int, float>(cell[k], Mathf.Sqrt(distSq)));
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shoots out a head from an explosion-like source, with the direction running from the
        /// source to the nearest lens point, or straight up if they coincide.
        /// </summary>
        public void BlastOut(int i, Vector3 from)
        {
            if (i < 0 || i >= _signals.Count || _signals[i].shot || _signals[i].felled)
            {
                return;
            }
            Vector3 nearest = LensNearest(_signals[i], from);
            Vector3 dir = nearest - from;
            ShootOut(i, dir.sqrMagnitude > 1e-06f ? dir.normalized : Vector3.up, nearest);
        }

        /// <summary>
        /// Point on the lens's vertical span nearest p: the lens column clamped to the same height
        /// as p.
        /// </summary>
        private static Vector3 LensNearest(Signal sg, Vector3 p)
        {
            return sg.lens + new Vector3(0f, Mathf.Clamp(p.y - sg.lens.y, -LensHalf, LensHalf), 0f);
        }

        /// <summary>
        /// Each head whose amber lens lies strictly inside the box goes dark until now plus seconds
        /// times a random factor of 0.8 to 1.25. For 10 s that means 8 to 12.5 s. A blackout is
        /// only ever extended, never shortened.
        /// </summary>
        public void BlackoutBox(Vector3 centre, Vector3 half, float seconds)
        {
            for (int i = 0; i < _signals.Count; i++)
            {
                Signal sg = _signals[i];
                Vector3 rel = sg.lens - centre;
                if (Mathf.Abs(rel.x) < half.x && Mathf.Abs(rel.y) < half.y && Mathf.Abs(rel.z) < half.z)
                {
                    float until = Time.time + seconds * UnityEngine.Random.Range(0.8f, 1.25f);
                    if (until > sg.outUntil)
                    {
                        sg.outUntil = until;
                    }
                    // For replays, a blackout that starts after the stored window ended opens a
                    // new window; one that starts while the window is running only moves its end.
                    if (until > sg.outTo)
                    {
                        if (sg.outTo < Time.time)
                        {
                            sg.outFrom = Time.time;
                        }
                        sg.outTo = until;
                    }
                }
            }
        }

        /// <summary>
        /// A felled head stays dark; otherwise the shot flag clears and the mend time is recorded
        /// for LitThen.
        /// </summary>
        private static void Mend(Signal sg)
        {
            if (sg != null && !sg.felled)
            {
                sg.shot = false;
                sg.mendAt = Time.time;
            }
        }

        /// <summary>
        /// Restores every head to standing, unshot and out of blackout, clears all timestamps and
        /// counts, and drops pending repairs. The replay is touched before and after a felled root
        /// is shown again.
        /// </summary>
        public static void StandAll()
        {
            SwingTrafficLights inst = Instance;
            if (inst == null)
            {
                return;
            }
            SwingFarRepair.Forget(inst);
            int stood = 0;
            for (int i = 0; i < inst._signals.Count; i++)
            {
                Signal sg = inst._signals[i];
                sg.shot = false;
                sg.outUntil = 0f;
                sg.shotAt = sg.mendAt = sg.felledAt = sg.outFrom = sg.outTo = -1f;
                if (sg.felled)
                {
                    sg.felled = false;
                    stood++;
                    if (sg.root != null)
                    {
                        SwingReplay.Touch(sg.root);
                        sg.root.gameObject.SetActive(true);
                        SwingReplay.Touch(sg.root);
                    }
                }
            }
            inst._felledCount = 0;
            inst._shotCount = 0;
            SwingLampImpacts.StandPosts(SwingLampImpacts.PostKind.Signal);
            if (stood > 0)
            {
                Debug.Log(string.Format("[SWING] signals · {0} knocked down stood up again", stood));
            }
        }

        /// <summary>
        /// Climbs from t to the direct child of this component, which is a signal root, then finds
        /// that root's index; returns -1 for transforms outside the hierarchy.
        /// </summary>
        public static int SignalOf(Transform t)
        {
            SwingTrafficLights inst = Instance;
            if (inst == null || t == null || !t.IsChildOf(inst.transform))
            {
                return -1;
            }
            while (t.parent != null && t.parent != inst.transform)
            {
                t = t.parent;
            }
            for (int i = 0; i < inst._signals.Count; i++)
            {
                if (inst._signals[i].root == t)
                {
                    return i;
                }
            }
            return -1;
        }

        public static void Fell(int i, float nx, float nz, float speed)
        {
            SwingTrafficLights inst = Instance;
            if (inst != null)
            {
                inst.FellSignal(i, nx, nz, speed);
            }
        }

        /// <summary>
        /// Copies each child of the head as a free world object, with lossyScale keeping its size
        /// once unparented. The pole copy loses its collider and the lens copies are painted dark.
        /// The original root is then hidden, and the copies go to SwingLampImpacts as a falling
        /// post.
        /// </summary>
        private void FellSignal(int i, float nx, float nz, float speed)
        {
            if (i < 0 || i >= _signals.Count)
            {
                return;
            }
            Signal sg = _signals[i];
            if (sg.felled || sg.root == null)
            {
                return;
            }
            sg.felled = true;
            sg.felledAt = Time.time;
            Transform root = sg.root;
            List<Transform> parts = new List<Transform>(root.childCount);
            for (int k = 0; k < root.childCount; k++)
            {
                Transform child = root.GetChild(k);
                GameObject copy = UnityEngine.Object.Instantiate(child.gameObject, child.position, child.rotation);
                copy.name = child.name;
                copy.transform.localScale = child.lossyScale;
                if (child.name == "Pole")
                {
                    Collider col = copy.GetComponent<Collider>();
                    if (col != null)
                    {
                        UnityEngine.Object.Destroy(col);
                    }
                }
                Renderer renderer = copy.GetComponent<Renderer>();
                if (renderer != null && child.name == "LensR")
                {
                    Paint(renderer, DarkR);
                }
                else if (renderer != null && child.name == "LensA")
                {
                    Paint(renderer, DarkA);
                }
                else if (renderer != null && child.name == "LensG")
                {
                    Paint(renderer, DarkG);
                }
                parts.Add(copy.transform);
            }
            SwingReplay.Touch(root);
            root.gameObject.SetActive(false);
            SwingReplay.Touch(root);
            SwingLampImpacts.SpawnPostFaller(SwingLampImpacts.PostKind.Signal, null, null, sg.foot / U, PoleH, 1f, nx, nz, speed, parts);
            _felledCount++;
            // speed is in source units per second, so dividing by U logs metres per second.
            Debug.Log(string.Format("[SWING] signal knocked down: {0},{1} {2} at {3:0.0} m/s ", sg.gx, sg.gz, sg.axisZ ? "Z" : "X", speed / U)
                + string.Format("({0} of {1} down; the junction's cycle runs on for the cars)", _felledCount, _signals.Count));
        }

        /// <summary>
        /// Live lighting: dark when shot, felled, or in an area the power grid reports dark. During
        /// a blackout the head stays dark until its final second, when Perlin noise per signal row
        /// (i * 0.37) flickers it on whenever the sample exceeds 0.55.
        /// </summary>
        private static bool Lit(Signal sg, int i)
        {
            if (sg.shot || sg.felled)
            {
                return false;
            }
            if (SwingJobPowerGrid.DarkAt(sg.lens))
            {
                return false;
            }
            if (sg.outUntil <= 0f)
            {
                return true;
            }
            float left = sg.outUntil - Time.time;
            if (left <= 0f)
            {
                sg.outUntil = 0f;
                return true;
            }
            return left < 1f && Mathf.PerlinNoise(Time.time * 9f, i * 0.37f) > 0.55f;
        }

        /// <summary>
        /// Posed lighting at time now: dark after a fall, and dark from a shot until a later mend.
        /// Inside the stored blackout window it is dark, with the same last-second flicker, sampled
        /// at now instead of Time.time.
        /// </summary>
        private static bool LitThen(Signal sg, int i, float now)
        {
            if (sg.felledAt >= 0f && now >= sg.felledAt)
            {
                return false;
            }
            if (sg.shotAt >= 0f && now >= sg.shotAt)
            {
                if (!(sg.mendAt > sg.shotAt) || !(now >= sg.mendAt))
                {
                    return false;
                }
            }
            if (SwingJobPowerGrid.DarkShown(sg.lens))
            {
                return false;
            }
            if (sg.outFrom < 0f || now < sg.outFrom || now >= sg.outTo)
            {
                return true;
            }
            return sg.outTo - now < 1f && Mathf.PerlinNoise(now * 9f, i * 0.37f) > 0.55f;
        }

        /// <summary>
        /// Sets one lens colour through the shared property block; a destroyed renderer is skipped.
        /// </summary>
        private static void Paint(Renderer r, Color c)
        {
            if (!r)
            {
                return;
            }
            Mpb.Clear();
            Mpb.SetColor("_Color", c);
            r.SetPropertyBlock(Mpb);
        }
    }
}
