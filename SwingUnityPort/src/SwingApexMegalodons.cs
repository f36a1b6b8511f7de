using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Up to six megalodons at once, swimming open water far out, up to two of them hunting on their own.
    /// Built from the shark's mesh, reshaped and labelled apart.
    /// </summary>
    [DefaultExecutionOrder(997)]
    public sealed class SwingApexMegalodons : MonoBehaviour
    {
        // ---------------- on/off ----------------

        private const float U = 6.76f;
        private const int Most = 6;

        /// <summary>How many of the six swim.</summary>
        public static int Count = 3;
        /// <summary>Set by the sharks panel: on a "Shark" arena round the megalodons swim - about
        /// <see cref="Count"/> of them at once.</summary>
        public static bool On;
        /// <summary>On a megalodon round from the pause menu: they bite the player.</summary>
        public static bool Foe;
        /// <summary>The "Sea hunt" toggle. A megalodon round hunts the megalodon.</summary>
        public static bool SeaHunt;

        private static bool Hostile => Foe || SeaHunt;

        private const float BiteWounds = 1.5f;

        /// <summary>The size relative to the shark build.</summary>
        public static float Scale = 2.5f;

        // ---------------- the look ----------------

        private static Mesh _body;
        private static Mesh _jaw;
        private static Material _bodyMat;
        private static Material _jawMat;
        private static bool _tried;

        /// <summary>
        /// These must match the shader's length, middle and wave count, or the mesh and its
        /// collision shape drift apart.
        /// </summary>
        private const float SwimLen = 7.15f;
        private const float SwimMid = -0.28f;
        private const float SwimWaves = 0.55f;

        private const int MostHunting = 2;
        private const float HuntReach = 140f;

        // The megalodon reads the shark build: same head, same jaw, same swim, same cross-section.

        private static readonly int IdPhase = Shader.PropertyToID("_Phase");
        private static readonly int IdSwim = Shader.PropertyToID("_Swim");
        private static readonly int IdBend = Shader.PropertyToID("_Bend");
        private static readonly int IdStun = Shader.PropertyToID("_Stun");

        // The megalodon reads the shark build opened into a broader animal: a thicker body, a deeper
        // fuller tail, with the jaw on the same hinge scaled to it.

        public static readonly Vector3 JawHinge = Reshape(SwingShark.JawHinge);

        private static bool Looks()
        {
            // This caches the look and reports whether it exists; the out values are dropped.
            return Look(out Mesh body, out Mesh jaw, out Material bodyMat, out Material jawMat);
        }

        /// <summary>Its own mesh and material, built once from the shark's.</summary>
        public static bool Look(out Mesh body, out Mesh jaw, out Material bodyMat, out Material jawMat)
        {
            // The look is tried only once; a missing shader leaves it off for the session, with
            // one warning.
            if (!_tried)
            {
                _tried = true;
                Shader sh = Shader.Find("Swing/OpenSeaFish");
                if (sh == null || !sh.isSupported)
                {
                    Debug.LogWarning("[SWING] megas · Swing/OpenSeaFish missing: none");
                }
                else
                {
                    // These are taken as the shark's meshes and reshaped in place, so they must be
                    // this class's own copies.
                    SwingShark.Meshes(out _body, out _jaw);
                    Reshape(_body, false);
                    Reshape(_jaw, true);
                    _body.name = "Megalodon";
                    _jaw.name = "Megalodon jaw";
                    _bodyMat = new Material(sh) { name = "Megalodon", enableInstancing = true };
                    _bodyMat.SetFloat("_Length", SwimLen);
                    _bodyMat.SetFloat("_Mid", SwimMid);
                    _bodyMat.SetFloat("_Wave", 0.42f);
                    _bodyMat.SetFloat("_Waves", SwimWaves);
                    _bodyMat.SetFloat("_Sheen", 0.04f);
                    _bodyMat.SetFloat("_Rim", 0.18f);
                    _bodyMat.SetColor("_Color", new Color(0.62f, 0.64f, 0.66f, 1f));
                    _bodyMat.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Back);
                    _jawMat = new Material(_bodyMat) { name = "Megalodon jaw" };
                    _jawMat.SetFloat("_Wave", 0f);
                    // Grow the two meshes' bounds so the swimming fins and tail are not culled.
                    Bounds b = _body.bounds;
                    // The shader moves the vertices after culling, so the bounds must hold the
                    // widest swim. Scaling by Scale happens in the matrix.
                    b.Expand(1.8f); // body: the all-round safety margin, every axis
                    _body.bounds = b;
                    Bounds jb = _jaw.bounds;
                    jb.Expand(0.6f);
                    _jaw.bounds = jb;
                }
            }
            body = _body;
            jaw = _jaw;
            bodyMat = _bodyMat;
            jawMat = _jawMat;
            return _bodyMat != null;
        }

        private static float S01(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        /// <summary>The same swim the shader applies, point for point.</summary>
        public static Vector3 Swum(Vector3 p, float ph, float swim, float bend, float arch, float wave)
        {
            // along is -0.5 at the tail end and +0.5 at the head of a 7.15 long body, so tail runs
            // from 1 at the back to 0 at mid.
            float along = (p.z - SwimMid) / SwimLen;
            float tail = Mathf.Clamp01(0.5f - along);
            float dz = p.z - SwimMid;
            float amp = wave * (0.06f + 0.94f * tail * tail) * (0.45f + SwimWaves * Mathf.Clamp01(swim));
            p.x += Mathf.Sin(ph - tail * 6.2832f * SwimWaves) * amp
                 - Mathf.Sin(ph) * wave * 0.12f * Mathf.Clamp01(along * 2f)
                 + bend * dz * dz;
            p.y += arch * dz * dz;
            return p;
        }

        /// <summary>Where the jaw sits on the swimming body.</summary>
        public static Matrix4x4 JawOn(float ph, float swim, float bend, float arch, float wave, float jaw, float out01)
        {
            Vector3 hinge = JawHinge;
            Vector3 a = Swum(hinge, ph, swim, bend, arch, wave);
            Vector3 b = Swum(hinge + Vector3.forward * 0.1f, ph, swim, bend, arch, wave);
            Quaternion ts = Quaternion.FromToRotation(Vector3.forward, (b - a).normalized);
            return Matrix4x4.TRS(a + ts * (new Vector3(0f, -0.1f, 0.26f) * Mathf.Clamp01(out01)),
                                 ts * Quaternion.Euler(jaw, 0f, 0f), Vector3.one);
        }

        /// <summary>One point of the shark build reshaped: a thicker middle, a broader, shortened head
        /// and a deeper tail.</summary>
        private static Vector3 Reshape(Vector3 p)
        {
            float z = p.z;
            // mid rises from z -2.4 to -1.2 and falls from 2 to 3, so only the middle thickens by
            // 10% in x and 20% in y.
            float mid = S01((z + 2.4f) / 1.2f) * (1f - S01((z - 2f) / 1f));
            float x = p.x * (1f + 0.1f * mid);
            float y = p.y * (1f + 0.2f * mid);
            if (z > 1.9f)
            {
                float head = Mathf.Clamp01((z - 1.9f) / 1.35f);
                x *= 1f + SwimWaves * head;
                y *= y > 0f ? 1f + 0.35f * head : 1f + 0.12f * head;
                // The head ahead of z 1.9 is cut to 76% of its length, so a point at 3.25 lands
                // near 2.93.
                z = 1.9f + (z - 1.9f) * 0.76f;
            }
            if (z < -2.75f)
                y *= 1f + 0.4f * S01((-2.75f - z) / 0.5f);
            return new Vector3(x, y, z);
        }

        /// <summary>The megalodon reads the shark build opened into a broader animal: a thicker middle,
        /// a tail that fills down rather than tapering to a point, and the jaw on the same hinge scaled
        /// to it.</summary>
        private static void Reshape(Mesh m, bool jaw)
        {
            Vector3[] v = m.vertices;
            for (int i = 0; i < v.Length; i++)
                v[i] = jaw ? new Vector3(v[i].x * 1.24f, v[i].y * 1.30f, v[i].z * 1.22f)
                           : Reshape(v[i]);
            m.vertices = v;
            m.RecalculateNormals();
            m.RecalculateBounds();
        }

        // ---------------- the animals' own state ----------------

        private sealed class Meg
        {
            public float ang, r, rV, depth, pace, ph, bend, bendV;
            public float life, out01;
            public Vector3 pos, fwd = Vector3.forward;
            public MaterialPropertyBlock mpb, jmpb;

            // The one that is hunting, when there is one. 0 circling, 1 hunting, >=2 spent & cooling down.
            public int hunt;
            public float huntAt, cool, lunge, lungeV, jaw, yawWas;
            public Transform boat;
            public SwingBystanders.Civ civ;
            public SwingOpponent opp;

            /// <summary>The parts cached for the tooth strike.</summary>
            public SwingContact.Part[] jaws;
        }
        private readonly Meg[] _m = new Meg[Most];
        private Vector3 _askedAt = new Vector3(9e9f, 0f, 0f);
        private float _bitAt = -9f;
        /// <summary>
        /// Each instance starts from the same seed, so the sizes and phases repeat from run to run.
        /// </summary>
        private uint _rs = 0x68E31DA4;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh()
        {
            On = false;
            Foe = false;
            SeaHunt = false;
            SeaCentre = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (FindAnyObjectByType<SwingApexMegalodons>() != null)
                return;
            GameObject go = new GameObject("~SwingApexMegalodons") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            go.AddComponent<SwingApexMegalodons>();
        }

        private void Awake()
        {
            for (int i = 0; i < Most; i++)
                _m[i] = new Meg { mpb = new MaterialPropertyBlock(), jmpb = new MaterialPropertyBlock(),
                                  life = Rand(0.88f, 1.12f), ph = Rand(0f, 6.28f) };
        }

        /// <summary>The owner's call, from the panel: the sea centre the megalodons swim around, instead
        /// of the open sea around the player. Null puts them back the way it was.</summary>
        public static System.Func<Vector3> SeaCentre;
        private Vector3 _centre, _centreTo, _centreV;
        private bool _have, _wasOn;

        private SwingPlayerMotor _motor;

        /// <summary>The megalodons circle a centre of open sea near the player, each at its own
        /// radius, and are drawn every frame.</summary>
        private void LateUpdate()
        {
            if (SwingReplay.Replaying)
                return;
            if (_motor == null)
                _motor = FindAnyObjectByType<SwingPlayerMotor>();
            if (_motor == null)
                return;
            // The panel toggle needs the arena round as well, while Foe and SeaHunt call them on
            // by themselves.
            bool on = (On && SwingFinalVillain.On) || Foe || SeaHunt;
            bool here = SeaHunt && SeaCentre != null;
            float dt = Time.deltaTime;
            if (dt <= 0f)
                return;
            Vector3 p = _motor.transform.position;
            // Moving the last-asked point out of reach makes the very next frame search for open
            // sea again, whatever the distance walked.
            if (on && !_wasOn) { _askedAt = new Vector3(9e9f, 0f, 0f); Debug.Log("[SWING] megas · called"); }
            if (!on && _wasOn) Debug.Log("[SWING] megas · sent off");
            _wasOn = on;
            if (here)
            {
                Vector3 c = SeaCentre();
                _centreTo = new Vector3(c.x, 0f, c.z);
                if (!_have) { _centre = _centreTo; _have = true; }
            }
            else if (on && (p - _askedAt).sqrMagnitude > 150f * 150f)
            {
                _askedAt = p;
                if (Sea(p, out Vector3 c))
                {
                    _centreTo = c;
                    if (!_have) { _centre = c; _have = true; }
                }
                else
                    Debug.Log("[SWING] megas · no open sea near him");
            }
            // The swimming round: they hunt HIM, so the circle comes to where he stands, slowly and far.
            bool swim = Foe && !here && on && SwingSwim.Wet && AllSea(p, 26f);
            if (swim)
            {
                _centreTo = new Vector3(p.x, 0f, p.z);
                if (!_have) { _centre = _centreTo; _have = true; }
            }
            if (!_have)
                return;
            // A given centre is followed quickly (2 s, up to 30 per second); the player-found one
            // drifts slowly (6 s, up to 9 per second), so the circle never jumps.
            _centre = Vector3.SmoothDamp(_centre, _centreTo, ref _centreV, here ? 2f : 6f, here ? 30f : 9f, dt);

            // Count is clamped to 1..6, so at least one swims whenever they are on, even with
            // Count at zero or below.
            int n = Mathf.Clamp(Count, 1, Most);
            float best = 1e9f;
            Vector3 bestAt = Vector3.zero;
            bool any = false;
            if (on)
                Prey(p, n);
            for (int i = 0; i < Most; i++)
            {
                Meg m = _m[i];
                bool want = on && i < n;
                // Each fades in or out over 6 seconds. A fading one keeps swimming and drawing
                // until out01 reaches exactly zero.
                m.out01 = Mathf.MoveTowards(m.out01, want ? 1f : 0f, dt / 6f);
                if (m.out01 <= 0f)
                    continue;
                any = true;
                // Each at its own radius.
                float r = (34f + 9f * i) * (0.7f + 0.3f * Mathf.Clamp(Scale / 2.5f, 0.5f, 2f));
                if (swim)
                    r = 9f + 5f * i;
                // While fading, the radius grows by up to 70, so they arrive from and leave to the
                // far water.
                float rTo = r + (1f - m.out01) * 70f;
                // Never over land: ring the given centre closer in instead.
                if (here && SwingOcean.IsLand((_centre.x + Mathf.Sin(m.ang + i * 2.1f) * rTo) * U,
                                              (_centre.z + Mathf.Cos(m.ang + i * 2.1f) * rTo) * U))
                    rTo = 16f + 4f * i;
                // A zero radius marks a first frame; it snaps to the target so the first frame
                // does not sweep in from the centre.
                m.r = Mathf.SmoothDamp(m.r <= 0f ? rTo : m.r, rTo, ref m.rV, 2.5f, float.PositiveInfinity, dt);
                float swimSpd = 4.2f * m.life * Mathf.Sqrt(Scale / 2.5f);
                // The angular speed is the linear speed over the radius, floored at 5, so the
                // inner ones do not spin.
                float spd = swimSpd / Mathf.Max(5f, m.r);
                m.ang += spd * dt;
                Vector3 q = _centre + new Vector3(Mathf.Sin(m.ang + i * 2.1f), 0f, Mathf.Cos(m.ang + i * 2.1f)) * m.r;
                float floor = -2.0710058f + SwingOcean.HeightAt(q.x, q.z);
                float depth = (1.05f + 0.25f * (i % 2)) * Scale;
                q.y = floor - depth;
                // The real swim: the facing turns along the path (so they never pass head-on, moonwalking),
                // and they move FORWARD along it - the swim's rhythm matched to that speed, so the tail
                // works at it instead of skating over it. The body's own sway is the lateral term `wave`.
                float wave = Scale * 0.5f / Mathf.Max(5f, m.r) * 0.35f;
                // pos of exactly zero means not placed yet. Hunt steps from the current position,
                // so an unplaced one must circle once first.
                if (m.hunt != 0 && m.pos != Vector3.zero)
                    swimSpd = Hunt(m, q, dt, out wave);
                else
                {
                    Vector3 step = q - m.pos;
                    // The first frame places it on the ring with no step, so it does not turn
                    // toward the origin.
                    if (m.pos == Vector3.zero) { m.pos = q; step = Vector3.zero; }
                    if (step.sqrMagnitude > 1e-6f)
                        m.fwd = Vector3.Slerp(m.fwd, step.normalized, 1f - Mathf.Exp(-dt * 3f));
                    m.pos = q;
                }
                // The tail beat quickens with speed and slows with size (1/sqrt Scale), so a dash
                // looks driven, not skated.
                m.ph += dt * (2f + swimSpd * 0.6f) / Mathf.Sqrt(Scale) * m.life;
                m.lunge = Mathf.SmoothDamp(m.lunge, 0f, ref m.lungeV, 0.35f, float.PositiveInfinity, dt);
                m.jaw = Mathf.MoveTowards(m.jaw, 0f, dt * 50f);
                m.bend = Mathf.SmoothDamp(m.bend, wave, ref m.bendV, 0.6f, float.PositiveInfinity, dt);
                Draw(m);
                float d2 = (m.pos - p).sqrMagnitude;
                // The fin loop follows the nearest one, placed at the water surface.
                if (d2 < best) { best = d2; bestAt = new Vector3(m.pos.x, floor, m.pos.z); }

                // The attack: they go for HIM too when the foe toggle is on.
                if (Hostile && m.out01 > 0.9f && SwingSwim.Wet && !SwingPlayerDamage.Dead
                    && Time.time - _bitAt > 3f)
                {
                    float reach = 3.4f * Scale;
                    Vector3 head = m.pos + m.fwd * reach - p;
                    // The head point is 3.4*Scale ahead; a bite lands within 2.2*Scale of it, 5.5
                    // units at the default size.
                    if (head.sqrMagnitude < 2.2f * Scale * 2.2f * Scale)
                    {
                        _bitAt = Time.time; m.lunge = 1.1f; m.jaw = 34f;
                        Snap(m);
                    }
                }
            }
            SwingSfx.LoopAt("shark_fin_loop", any ? Mathf.Clamp01(1.4f - Mathf.Sqrt(best) / 60f) : 0f,
                            bestAt, 30f, 1f, 3f);
            // The centre is kept until the last one has faded out, so a fading one still has a
            // ring to swim.
            if (!any && !on)
                _have = false;
        }

        private void Draw(Meg m)
        {
            if (!Looks())
                return;
            Camera cam = Camera.main;
            if (cam == null)
                return;
            // The lunge lifts the body by Scale per unit, so a 1.1 lunge raises it 2.75 units at
            // the default size.
            Matrix4x4 model = Matrix4x4.TRS(m.pos + Vector3.up * (m.lunge * Scale), Quaternion.LookRotation(m.fwd, Vector3.up), Vector3.one * Scale);
            m.mpb.SetFloat(IdPhase, m.ph);
            m.mpb.SetFloat(IdSwim, 0.7f);
            m.mpb.SetFloat(IdBend, m.bend);
            m.mpb.SetFloat(IdStun, 0f);
            Graphics.DrawMesh(_body, model, _bodyMat, 0, cam, 0, m.mpb, UnityEngine.Rendering.ShadowCastingMode.Off, false);
            // The jaw: its own material, placed on the swimming body.
            Matrix4x4 jaw = model * JawOn(m.ph, 0.7f, m.bend, 0f, 0.42f, m.jaw, 0f);
            m.jmpb.SetFloat(IdPhase, m.ph);
            m.jmpb.SetFloat(IdSwim, 0.7f);
            m.jmpb.SetFloat(IdStun, 0f);
            Graphics.DrawMesh(_jaw, jaw, _jawMat, 0, cam, 0, m.jmpb, UnityEngine.Rendering.ShadowCastingMode.Off, false);
        }

        /// <summary>At most two hunt at once and one more is picked at a time; the others swim on.</summary>
        private readonly List<Transform> _boats = new List<Transform>(32);
        private readonly List<Vector2> _sizes = new List<Vector2>(32);
        private float _preyAt;
        private SwingOpponentDirector _dir;
        private void Prey(Vector3 him, int n)
        {
            float now = Time.time;
            // Prey is picked at most every 1.2 seconds.
            if (now < _preyAt)
                return;
            _preyAt = now + 1.2f;
            int hunting = 0;
            for (int i = 0; i < n; i++)
                if (_m[i].hunt == 1)
                    hunting++;
            if (hunting >= MostHunting)
                return;
            Meg pick = null;
            for (int i = 0; i < n; i++)
                if (_m[i].hunt == 0 && _m[i].out01 >= 1f && now >= _m[i].cool && _m[i].pos != Vector3.zero)
                { pick = _m[i]; break; }
            if (pick == null)
                return;

            // The hunt is of what is within the circle or out near HIM - not one docked miles off on the
            // same shoreline.
            float bestD = float.MaxValue;
            Transform boat = null;
            SwingBystanders.Civ civ = null;
            SwingOpponent opp = null;
            bool aboard = SwingBoats.Aboard || SwingBoats.AtHelm;
            SwingBoats.Afloat(_boats, _sizes);
            for (int i = 0; i < _boats.Count; i++)
            {
                Transform b = _boats[i];
                if (b == null)
                    continue;
                Vector3 q = b.position;
                // A boat underneath HIM is not prey - the strike would land on the player.
                if (aboard && Flat(q - him) < _sizes[i].x * 0.6f + 4f)
                    continue;
                // Within the circle or out near HIM.
                if (Flat(q - _centre) > HuntReach && Flat(q - him) > HuntReach)
                    continue;
                float d = Flat(q - pick.pos);
                if (d < bestD) { bestD = d; boat = b; civ = null; opp = null; }
            }
            // People in the water are prey too, within the circle or near him.
            SwingBystanders bs = SwingBystanders.Instance; // nobody when this build has none
            var civs = bs != null ? bs.Civs : null;
            if (civs != null)
                for (int i = 0; i < civs.Count; i++)
                {
                    var c = civs[i];
                    if (c == null || c.root == null || !c.root.gameObject.activeInHierarchy || c.isDead
                        || c.carried || c.state == "ragdoll")
                        continue;
                    // Bystander and opponent positions are in the other scale; dividing by U
                    // brings them into this space.
                    Vector3 q = c.pos / U;
                    if (!InWater(q) || (Flat(q - _centre) > HuntReach && Flat(q - him) > HuntReach))
                        continue;
                    // People and gunmen count at 0.8 of their distance, so one wins over a boat
                    // that is only a little nearer.
                    float d = Flat(q - pick.pos) * 0.8f;
                    if (d < bestD) { bestD = d; boat = null; civ = c; opp = null; }
                }
            // So is a gunman in the water.
            if (_dir == null)
                _dir = FindFirstObjectByType<SwingOpponentDirector>();
            var opps = _dir != null ? _dir.Opponents : null;
            if (opps != null)
                for (int i = 0; i < opps.Count; i++)
                {
                    SwingOpponent o = opps[i];
                    if (o == null || SwingOpponentDirector.Off(o) || o.Dead || o.carried)
                        continue;
                    Vector3 q = o.N[0].pos / U;
                    if (!InWater(q) || (Flat(q - _centre) > HuntReach && Flat(q - him) > HuntReach))
                        continue;
                    float d = Flat(q - pick.pos) * 0.8f;
                    if (d < bestD) { bestD = d; boat = null; civ = null; opp = o; }
                }
            if (boat == null && civ == null && opp == null)
                return;
            pick.hunt = 1;
            pick.huntAt = now;
            pick.boat = boat;
            pick.civ = civ;
            pick.opp = opp;
            // bestD may be the weighted 0.8 distance when the prey is a person.
            Debug.Log("[SWING] megas · one goes for " + (boat != null ? "a boat, " + boat.name : civ != null ? "a swimmer" : "a gunman in the water") + " " + bestD.ToString("0") + " m off");
        }

        private static bool InWater(Vector3 q)
        {
            bool land;
            // Up to 0.3 above the sea surface still counts as in the water.
            return SwingSwim.SurfaceAt(q, out float sea, out land) && !land && q.y < sea + 0.3f;
        }

        private static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;

        /// <summary>
        /// One of them hunting: a boat, a person in the water or a gunman, or, once spent, heading back to
        /// its circle. Returns its swim speed (for the animation) and writes its bend the way the circling
        /// ones do. When what it was set for is gone it goes back to circling and lets the cooldown run.
        /// </summary>
        private float Hunt(Meg m, Vector3 ring, float dt, out float bend)
        {
            float now = Time.time;
            float reach = SwimLen * Scale;
            float swimSpd = 4.2f * m.life * Mathf.Sqrt(Scale / 2.5f);
            Vector3 aim = ring;
            bool chasing = m.hunt == 1;
            if (chasing)
            {
                // What it was set for is gone, or the chase has run too long: it stops chasing, cools
                // down and circles.
                bool gone = (m.boat == null
                    ? (m.civ == null || m.civ.isDead || m.civ.root == null)
                      && (m.opp == null || m.opp.Dead || SwingOpponentDirector.Off(m.opp))
                    : false)
                    || now - m.huntAt > 14f;
                if (gone)
                {
                    m.hunt = 2;
                    m.cool = now + 8f;
                    chasing = false;
                }
                else
                {
                    // When no boat and no live swimmer are left, the opponent is the only
                    // remaining target here, since gone would otherwise be true.
                    aim = m.boat != null ? m.boat.position : m.civ != null ? m.civ.pos / U : m.opp.N[0].pos / U;
                    swimSpd = 13f * Mathf.Sqrt(Scale / 2.5f) * m.life; // a real dash
                }
            }
            float floor = -2.0710058f + SwingOcean.HeightAt(m.pos.x, m.pos.z);

            // Turn towards the prey, limited, the same smooth facing the swim below uses - and read the
            // turn rate from it, since the circling ones sway their body with theirs.
            Vector3 toward = aim - m.pos;
            toward.y = 0f;
            float dist = toward.magnitude;
            Vector3 want = dist > 0.1f ? toward / dist : m.fwd;
            float yaw0 = Mathf.Atan2(m.fwd.x, m.fwd.z) * Mathf.Rad2Deg;
            // The turn is eased, 1.4 per second chasing and 1 per second returning, so it
            // overshoots and curves rather than pivots.
            m.fwd = Vector3.Slerp(m.fwd, want, 1f - Mathf.Exp(-dt * (chasing ? 1.4f : 1f))).normalized;
            float yaw1 = Mathf.Atan2(m.fwd.x, m.fwd.z) * Mathf.Rad2Deg;
            float turn = dt > 0f ? Mathf.DeltaAngle(yaw0, yaw1) / dt : 0f;
            // The body bends against the turn rate and is clamped to ±0.06. A 60°/s turn gives
            // about -0.054.
            bend = Mathf.Clamp(-turn * 0.0009f, -0.06f, 0.06f);

            Vector3 step = m.pos + new Vector3(m.fwd.x, 0f, m.fwd.z) * (swimSpd * dt);
            float rise = (chasing ? SwimWaves : 1.05f) * Scale; // nearer the surface hunting than circling
            // Depth changes by at most 2 units per second, so a hunt rises and sinks gently.
            step.y = Mathf.MoveTowards(m.pos.y, floor - rise, dt * 2f);

            // Never push a hunt onto the land: abandon the hunt and let the cooldown run rather than
            // drive it into the shore.
            if (SwingOcean.IsLand(step.x * U, step.z * U))
            {
                m.hunt = 2;
                m.cool = now + 6f;
                step = m.pos;
            }
            m.pos = step;

            // It strikes within 35% of its body length, about 6.3 units at the default size.
            if (chasing && dist < 0.35f * reach)
                Strike(m, aim);
            else if (!chasing)
            {
                float d = Flat(ring - m.pos);
                // A spent one rejoins the circle within 6 units of its ring point, or after 30
                // seconds from the strike whatever happens.
                if (d < 6f || now - m.huntAt > 30f)
                {
                    m.hunt = 0;
                    m.boat = null;
                    m.civ = null;
                    m.opp = null;
                }
            }
            return swimSpd;
        }

        /// <summary>The strike: hits a boat, or bites a swimmer, and either way puts it back to circling
        /// and starts the cooldown.</summary>
        private void Strike(Meg m, Vector3 at)
        {
            float reach = SwimLen * Scale;
            Vector3 fwd = m.fwd;
            float floor = -2.0710058f + SwingOcean.HeightAt(at.x, at.z);
            Vector3 e = new Vector3(at.x, floor, at.z);
            if (m.boat != null)
            {
                float wound = 94.64f * Mathf.Sqrt(Scale / 2.5f); // the attack power, at this size.
                // The strike centre and radius go out in the other scale (times U). The push comes
                // from 0.4 body lengths behind the hit.
                SwingBoats.StrikeAt(at * U, 0.30f * reach * U, (at - fwd * reach * 0.4f) * U, wound,
                                    33.800003f, true);
            }
            // The lunge comes back, the jaw drops again, and a swimmer is bitten.
            m.lunge = 1.1f;
            m.jaw = 34f;
            // Only a person gets the bite window; a boat gets the hull strike.
            if (m.boat == null)
                Snap(m);
            SwingBoats.Splash(e, fwd * 6f, 2.2f * Scale / 2.5f);
            SwingSfx.Sea("shark_breach", e, 1.1f, 36f);
            SwingSfx.Scene("shark_chomp", e, 1.3f, 26f, 22000f);
            Debug.Log("[SWING] megas · struck " + (m.boat != null ? "a boat" : "a swimmer"));
            m.hunt = 2;
            m.huntAt = Time.time;
            // Striking resets huntAt, so the 30 second return limit counts from the strike.
            m.cool = Time.time + Rand(7f, 12f);
            m.boat = null;
            m.civ = null;
            m.opp = null;
        }

        /// <summary>The jaw's cached part list - its position is read afresh every time it is asked
        /// for.</summary>
        private static SwingContact.Part[] JawsOf(Meg m)
        {
            if (m.jaws != null)
                return m.jaws;
            // The reader is built once, but it closes over m, so each read takes its live
            // position, lunge, swim and jaw opening.
            var jawPz = new SwingContact.Reader((out Vector3 a, out Vector3 b, out float r) =>
            {
                // Opening is full at a 52° jaw; a strike's 34° opens it about 65%.
                float open = Mathf.Clamp01(m.jaw / 52f);
                Quaternion ts = Quaternion.LookRotation(m.fwd.sqrMagnitude > 1e-6f ? m.fwd : Vector3.forward,
                                                        Vector3.up);
                Vector3 wp = m.pos + Vector3.up * (m.lunge * Scale);
                a = wp + ts * (Swum(new Vector3(0f, -0.3f, 1.95f), m.ph, 0.7f, m.bend, 0f, 0.42f) * Scale);
                b = wp + ts * (Swum(new Vector3(0f, -0.3f - 0.35f * open, 3.0f), m.ph, 0.7f, m.bend, 0f, 0.42f) * Scale);
                r = (0.45f + 0.22f * open) * Scale;
                // It stops reading once faded out or before it is placed.
                return m.out01 > 0f && m.pos != Vector3.zero;
            });
            m.jaws = new[] { SwingContact.Custom("jaws", SwingContact.Edge.Bite, jawPz) };
            return m.jaws;
        }

        /// <summary>The bite: on a hostile round it wounds HIM, like the shark; otherwise it grabs and
        /// throws without a wound.</summary>
        private void Snap(Meg m)
        {
            // On a calm round it grabs and throws with no wound callback; on a hostile round
            // BitHim deals the wound.
            SwingContact.Window w = SwingContact.Animal(transform, JawsOf(m), 0f, 0.5f, 320f, 30f, 400f,
                "a megalodon", !Hostile, Hostile ? BitHim : (System.Action<SwingContact.Touch>)null, 1f);
            if (w != null)
                w.alive = () => m.out01 > 0f && !SwingCutscene.Playing;
        }

        private void BitHim(SwingContact.Touch t)
        {
            if (SwingPlayerDamage.Dead || SwingCutscene.Playing)
                return;
            // The wound scales with the global foe factor, which is floored at zero so it can
            // never heal.
            SwingPlayerDamage.Hurt(this, BiteWounds * Mathf.Max(0f, SwingApexBeasts.FoeWounds), "a megalodon");
            SwingSfx.Scene("shark_chomp", t.at, 1.4f, 24f, 22000f);
            SwingRumble.Pulse(0.7f, 0.5f, 0.3f, 0f, 0f);
            Debug.Log("[SWING] megas · a megalodon bit him");
        }

        /// <summary>An open-sea point: not on land, and with clear water around it - no coast within 62
        /// metres in any direction. Open sea nearest <paramref name="him"/> (so the animals are around
        /// where the player is).</summary>
        private static bool Sea(Vector3 him, out Vector3 centre)
        {
            centre = Vector3.zero;
            // The search walks outward in 20 unit rings and 24 directions, then keeps going
            // 60..400 past each sea point for a spot with 62 clear around it. The centre is at
            // most 2000 units off.
            for (float r = 20f; r <= 1600f; r += 20f)
                for (int a = 0; a < 24; a++)
                {
                    float ang = a * Mathf.PI * 2f / 24f;
                    Vector3 dir = new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang));
                    Vector3 c = him + dir * r;
                    if (SwingOcean.IsLand(c.x * U, c.z * U))
                        continue;
                    for (float below = 60f; below <= 400f; below += 20f)
                    {
                        Vector3 d = c + dir * below;
                        if (AllSea(d, 62f))
                        {
                            centre = new Vector3(d.x, 0f, d.z);
                            return true;
                        }
                    }
                }
            return false;
        }

        /// <summary>True when the whole <paramref name="r"/> ring around the point is water too: all
        /// THIRTEEN samples - the centre and 12 around it - must be clear of land.</summary>
        private static bool AllSea(Vector3 c, float r)
        {
            if (SwingOcean.IsLand(c.x * U, c.z * U))
                return false;
            for (int i = 0; i < 12; i++)
            {
                // The twelve samples are spaced 30° apart. Land narrower than the gap between them
                // can slip through.
                float ang = i * Mathf.PI / 6f;
                if (SwingOcean.IsLand((c.x + Mathf.Sin(ang) * r) * U, (c.z + Mathf.Cos(ang) * r) * U))
                    return false;
            }
            return true;
        }

        private float Rand(float a, float b)
        {
            _rs ^= _rs << 13;
            _rs ^= _rs >> 17;
            _rs ^= _rs << 5;
            // Xorshift32 step; the top 24 bits of the state are scaled by 1/2^24 into [0,1), so
            // the result lies in [a,b) and never reaches b. The state must stay nonzero, since
            // zero maps to zero forever.
            return a + (b - a) * ((_rs >> 8) * (1f / 0x1000000));
        }
    }
}
