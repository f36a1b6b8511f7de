/*
 * Simulates burst fire hydrants as a static list of gush records, all driven by one component that
 * Burst creates on demand, keeps across scene loads and re-enables. Each frame LateUpdate ages
 * every gush and reads its pressure from a fixed schedule. It pushes bodies over the jet, redraws
 * a tube mesh sampled from ballistic parcels, emits drop and mist particles, and books landings
 * that later turn into splashes. During replay the same state is posed from each burst time
 * without advancing any clock. Column meshes, wet patches and audio sources sit in stacks and are
 * reused whenever a gush is released.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    /// A burst fire hydrant: a column of water whose exit pressure rises at
    /// once, holds, sags and gurgles out, a crown of drops, a skirt of drops
    /// at the rim, mist, a wet patch and puddle spreading on the street, and
    /// looping water sounds. The jet lifts the player, bystanders and loose
    /// props standing over it.
    [DefaultExecutionOrder(300)]
    public sealed class SwingHydrantWater : MonoBehaviour
    {
        const float U = 6.76f;
        /// <summary>
        /// Gravity in m/s². Speed, HoldFor, ToGround, Wall and Gv all use this one value, so the
        /// column, the drops and their predicted landings stay consistent with each other.
        /// </summary>
        const float G = 9.81f;
        /// Head at full pressure, in metres.
        const float Head = 7.5f;
        /// The longest time a parcel is held under lift at the mouth.
        const float Hold = 0.5f;
        const float Mouth = 0.09f;

        /// <summary>
        /// Particle rates per second at full pressure. Emit scales the crown by p^0.6 and by lod,
        /// so at p=0.5 and lod 1 the crown emits about 800·0.66 ≈ 528 drops a second. The skirt and
        /// the foot mist scale with √p, while crown mist and spray scale linearly with p.
        /// </summary>
        const float CrownRate = 800f;
        const float SkirtRate = 110f;
        const float CrownMist = 26f;
        const float CrownSpray = 40f;
        /// <summary>
        /// PatchN vertices per side at Cell spacing span 32·0.30 = 9.6 m, which is exactly
        /// 2·PatchR. Cell's value is also reused as a plain 0.3 factor in Aim, Crown, Slug,
        /// DrawColumn and Emit, so changing it reshapes the jet too.
        /// </summary>
        const float PatchR = 4.8f, Cell = 0.30f;
        const int PatchN = 33;
        const float FootMist = 8f;

        /// <summary>
        /// Beyond Range a gush is neither drawn nor emitted but keeps ageing. Beyond Retire it is
        /// released outright.
        /// </summary>
        const float Range = 160f;
        const float Retire = 190f;
        const float SoundRange = 90f;
        /// <summary>
        /// The pressure schedule: about 1 for 34 s, then a fall to 0.07 over 16 s, then a linear
        /// gurgle to zero over 8 s.
        /// </summary>
        const float FullFor = 34f;
        const float FallFor = 16f;
        const float GurgleFor = 8f;
        /// Full, fall and gurgle together.
        const float Flowing = FullFor + FallFor + GurgleFor;   // 58 s
        /// <summary>
        /// After the flow stops, the wet patch dries over 90 s. The gush is released at Flowing +
        /// DryFor = 148 s.
        /// </summary>
        const float DryFor = 90f;
        /// <summary>
        /// Inside this distance, crown drops book landings, and the lod curve changes slope here.
        /// </summary>
        const float SplashRange = 70f;
        const int MaxGushes = 6;
        /// <summary>
        /// A column has Rings·(Sides+1) = 154 vertices. The extra vertex per ring duplicates the
        /// seam so the u coordinate can run from 0 to 2 without wrapping back.
        /// </summary>
        const int Rings = 14;
        const int Sides = 10;

        /// <summary>
        /// The single host component. Burst creates it, and it is cleared in OnDestroy and Fresh.
        /// </summary>
        static SwingHydrantWater _it;
        static Texture2D _streaks;

        readonly Stack<Column> _cols = new Stack<Column>();
        readonly Stack<Patch> _patches = new Stack<Patch>();
        readonly Stack<AudioSource> _sources = new Stack<AudioSource>();
        /// <summary>
        /// Pending landings occupy the first _landN slots. Once all 2048 are used, Lands ignores
        /// new ones until some fall due.
        /// </summary>
        readonly Landing[] _land = new Landing[2048];
        /// <summary>
        /// Street heights on a 35×35 grid, one cell wider on every side than the 33×33 mesh. This
        /// lets the neighbour-minimum pass in TakePatch read past the mesh edge.
        /// </summary>
        readonly float[] _street = new float[(PatchN + 2) * (PatchN + 2)];
        int _landN;

        ParticleSystem _drops, _mist;
        /// <summary>
        /// One reused EmitParams. Puff sets a random rotation and resets it to 0 afterwards,
        /// because Drop never sets rotation and would otherwise inherit it.
        /// </summary>
        ParticleSystem.EmitParams _ep;
        Material _colMat, _wetMat, _pudMat;
        /// <summary>
        /// Time of the next Sounds pass; the passes are spaced 0.25 s apart.
        /// </summary>
        float _soundAt;

        /// <summary>
        /// While no motor has been found, the search is repeated at most once per unscaled second.
        /// </summary>
        float _motorLook;
        SwingPlayerMotor _motor;
        Rigidbody _body;

        /// <summary>
        /// Lighting, wind and fog for the current frame, filled by Frame. _posed records that a
        /// replay pose was shown, so the next live frame calls Unpose. _crownN thins out landing
        /// bookings.
        /// </summary>
        Vector3 _wind, _toSun;
        float _sunK, _night, _fogD;
        Color _fogC;
        bool _fog, _posed;
        int _crownN;

        static readonly Vector3 Gv = new Vector3(0f, -G, 0f);
        /// <summary>
        /// Static, so Count and Burst can read and grow the list before or without the component
        /// existing.
        /// </summary>
        static readonly List<Gush> _gushes = new List<Gush>(MaxGushes);
        static readonly Plane[] _planes = new Plane[6];
        static readonly int ColorId = Shader.PropertyToID("_Color");
        static readonly int MainStId = Shader.PropertyToID("_MainTex_ST");
        static readonly int SkySun = Shader.PropertyToID("_SkySun");
        static readonly int SkyZenith = Shader.PropertyToID("_SkyZenith");
        static readonly int SkyHorizon = Shader.PropertyToID("_SkyHorizon");
        static readonly int SkyAnti = Shader.PropertyToID("_SkyAnti");
        static readonly int SkySunColor = Shader.PropertyToID("_SkySunColor");
        static readonly int SkyCloud = Shader.PropertyToID("_SkyCloud");
        static readonly int SkyNight = Shader.PropertyToID("_SkyNight");
        static readonly int SkyCityGlow = Shader.PropertyToID("_SkyCityGlow");
        static readonly int SkyOn = Shader.PropertyToID("_SkyOn");
        static readonly int FogColor = Shader.PropertyToID("_SwingFogColor");

        /// <summary>
        /// Number of gushes currently held, whether flowing or drying.
        /// </summary>
        public static int Count => _gushes.Count;

        /// <summary>
        /// One hydrant's state. t is its age in seconds and advances only in live play. p is the
        /// pressure at t, and vol is the pressure integrated while flowing. at sits 0.07 m above
        /// foot, and ground is where drops end their life.
        /// </summary>
        sealed class Gush
        {
            public Vector3 foot, at;
            public float ground, t, p, vol;
            /// <summary>
            /// unseen starts at 9, so a gush first seen after its first Hold seconds gets
            /// prewarmed. lightAt and wetAt start at -1, so the first live frame samples lighting
            /// and runs Wet.
            /// </summary>
            public float ph1, ph2, light = 1f, lightAt = -1f, unseen = 9f, wetAt = -1f;
            /// <summary>
            /// e1 and e2 are a random horizontal orthonormal pair for the wobble. lean is a fixed
            /// sideways tilt taken from the blow direction.
            /// </summary>
            public Vector3 e1, e2, lean;
            public float sunlit;
            public float pushAt;
            public SwingStreetProp self;
            public Column col;
            public Patch patch;
            public AudioSource hiss, fall;
            public float hissK, fallK;
            /// <summary>
            /// Fractional particle counts carried between frames by Owed, one per emitter.
            /// </summary>
            public float crownOwed, skirtOwed, mistOwed, sprayOwed, footOwed;
            /// <summary>
            /// Cleared on the first visible emission, whether or not the slug is actually shown.
            /// </summary>
            public bool slug = true;
            public Vector3 wallDir;
            /// <summary>
            /// float.MaxValue means there is no wall; Wall skips any distance above 50.
            /// </summary>
            public float wall = float.MaxValue;
            /// The world clock at which the hydrant burst, used to pose the
            /// water during replay.
            public float born;
        }

        /// <summary>
        /// A pooled tube mesh whose vertex, colour and uv arrays are rewritten in place by
        /// DrawColumn every frame it is seen.
        /// </summary>
        sealed class Column
        {
            public GameObject go;
            public Mesh mesh;
            public MeshRenderer mr;
            public Vector3[] v;
            public Color32[] c;
            public Vector2[] uv;
        }

        /// <summary>
        /// The wet-ground and puddle renderers share one grid mesh, and stub is the flange. road
        /// and along orient the uv layout in Wet. stubOn remembers whether the flange should show,
        /// so replay and Unpose can restore it.
        /// </summary>
        sealed class Patch
        {
            public GameObject wet, pud, stub;
            public Mesh mesh;
            public MeshRenderer wetR, pudR, stubR;
            public Vector3 center, along, road;
            public Vector3[] v;
            public Vector2[] uv;
            public MaterialPropertyBlock mpb;
            public bool stubOn;
        }

        /// <summary>
        /// A drop due to reach the ground: the absolute time it lands, where, and whether it also
        /// throws mist.
        /// </summary>
        struct Landing
        {
            public float at;
            public Vector3 p;
            public bool mist;
        }

        /// Opens a new gush at the foot of a hydrant. At the cap the one that
        /// has run longest (finished ones first) is released.
        public static void Burst(Vector3 foot, Vector3 blow, Material iron, SwingStreetProp self)
        {
            // Outside play mode nothing is created, so the editor never gets the hidden host
            // object.
            if (!Application.isPlaying) return;
            // The host is made on the first burst and kept across scene loads; every later burst
            // reuses it.
            if (_it == null)
            {
                var go = new GameObject("~SwingHydrantWater");
                DontDestroyOnLoad(go);
                _it = go.AddComponent<SwingHydrantWater>();
            }
            if (_gushes.Count >= MaxGushes)
            {
                int victim = 0;
                float score = -1f;
                for (int i = 0; i < _gushes.Count; i++)
                {
                    // Finished gushes score t+1000, so any finished one is chosen before any
                    // flowing one, and within each group the oldest is chosen. For ages 20, 59 and
                    // 40 the scores are 20, 1059 and 40, so the 59 s gush is released.
                    float s = _gushes[i].t + (_gushes[i].t >= Flowing ? 1e3f : 0);
                    if (s > score) { score = s; victim = i; }
                }
                _it.Release(victim);
            }
            var g = new Gush
            {
                foot = foot,
                at = foot + Vector3.up * 0.07f,
                ground = foot.y - 0.02f,
                self = self,
                born = Time.time,
            };
            // Random phases keep the wobble and flicker of different hydrants out of step.
            g.ph1 = Random.value * 6.283f;
            g.ph2 = Random.value * 6.283f;
            float a = Random.value * 6.283f;
            g.e1 = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
            // e2 is e1 turned 90° about the vertical, so the two span the horizontal plane.
            g.e2 = new Vector3(-g.e1.z, 0, g.e1.x);
            var horiz = new Vector3(blow.x, 0, blow.z);
            // A lean is applied only when blow has a horizontal speed above 0.01 (squared
            // magnitude 1e-4). It tilts the jet by 1.2–3.5 % per unit of rise.
            g.lean = horiz.sqrMagnitude > 1e-4f
                ? horiz.normalized * Random.Range(0.012f, 0.035f)
                : Vector3.zero;
            // A wall close behind the hydrant stops the drops from passing it.
            Vector3 fwd = self != null ? -self.transform.forward : Vector3.zero;
            fwd.y = 0;
            // A 6 m ray from 1.5 m up, on layer mask 1 and ignoring triggers. If there is no self
            // prop or no hit, wall stays at MaxValue.
            if (fwd.sqrMagnitude > 0.01f &&
                Physics.Raycast(foot + Vector3.up * 1.5f, fwd.normalized,
                    out RaycastHit hit, 6f, 1, QueryTriggerInteraction.Ignore))
            {
                g.wallDir = fwd.normalized;
                g.wall = hit.distance;
            }
            // _it is guaranteed non-null here, so the patch can come from the host's pool.
            g.patch = _it.TakePatch(g, iron);
            _gushes.Add(g);
            // LateUpdate disables the host when the list empties; this turns it back on.
            _it.enabled = true;
            SwingSfx.Sea("splash", g.at + Vector3.up * 0.4f, 1f, 10f);
            SwingSfx.Sea("impact_water", g.at, 0.8f, 8f);
        }

        /// <summary>
        /// Releases from the end so the remaining indices stay valid, and drops all pending
        /// landings. Without a host there are no pooled objects to return, so the list is simply
        /// emptied. Returns the count from before clearing.
        /// </summary>
        public static int ClearAll()
        {
            int n = _gushes.Count;
            if (_it != null)
            {
                for (int i = _gushes.Count - 1; i >= 0; i--) _it.Release(i);
                _it._landN = 0;
            }
            else _gushes.Clear();
            return n;
        }

        /// p(t), the relative exit pressure every drop reads at its own
        /// emission time: full, then a fall, then a gurgle to nothing, with a
        /// fast crack at the start, a decaying surge and a slow flicker.
        static float Pressure(Gush g, float t)
        {
            // Zero outside (0, 58). Example at t=42: the fall fraction is 0.5, 0.5^1.4 ≈ 0.379,
            // and lerp(0.07, 1, 0.379) ≈ 0.422. The fall ends at exactly 0.07 at t=50, where the
            // gurgle starts, so the curve has no jump. At t=54 the gurgle gives 0.035.
            if (t <= 0 || t >= Flowing) return 0;
            float sag = t < FullFor
                ? 1f
                : t < FullFor + FallFor
                ? Mathf.Lerp(0.07f, 1f, Mathf.Pow(1f - (t - FullFor) / FallFor, 1.4f))
                : 0.07f * (1f - (t - FullFor - FallFor) / GurgleFor);
            // crack ramps from 0 to 1 over the first 0.08 s. surge starts at 1.3 and decays with a
            // 0.6 s time constant, reaching about 1.04 by t=1.2. The flicker varies by at most ±9
            // %.
            float crack = Mathf.Clamp01(t / 0.08f);
            float surge = 1f + 0.3f * Mathf.Exp(-t / 0.6f);
            float flit =
                1f +
                0.045f * Mathf.Sin(1.3f * t + g.ph1) +
                0.030f * Mathf.Sin(3.7f * t + g.ph2) +
                0.015f * Mathf.Sin(9.3f * t);
            return crack * surge * sag * flit;
        }

        /// <summary>
        /// Torricelli speed for a head scaled by p. At p=1 this is √(2·9.81·7.5) ≈ 12.13 m/s.
        /// Negative p counts as zero.
        /// </summary>
        static float Speed(float p) => Mathf.Sqrt(2f * G * Head * Mathf.Max(0, p));
        /// <summary>
        /// v/g is the time to the apex, so a parcel held for 0.8·v/g is still rising. At p=1 this
        /// gives 0.99 s, capped to 0.5. At v=3 m/s it gives 0.245 s.
        /// </summary>
        static float HoldFor(float v) => Mathf.Min(Hold, 0.8f * v / G);

        /// The jet's direction at emission time t: up, the lean, and a wobble.
        static Vector3 Aim(Gush g, float t)
        {
            // The wobble amplitude starts at 0.062 and settles to 0.032. The result is not
            // normalised; its length stays close to 1 because the sideways terms are only a few
            // hundredths.
            float amp = 0.032f + 0.030f * Mathf.Exp(-t / 0.6f);
            float th = Mathf.Sin(3.4f * t + g.ph1) + 0.35f * Mathf.Sin(7.9f * t + g.ph2);
            float w  = Mathf.Sin(5.1f * t + g.ph2) + Cell * Mathf.Sin(11.3f * t + g.ph1);
            return Vector3.up + g.lean + amp * (g.e1 * th + g.e2 * w);
        }

        /// Where the water that left the mouth at te is, tau seconds later.
        static Vector3 Parcel(Gush g, float te, float tau)
        {
            // Each parcel keeps the aim and speed it had when it left the mouth, so the column
            // bends as the aim changes over time.
            return g.at + Aim(g, te) * (Speed(Pressure(g, te)) * tau) +
                0.5f * tau * tau * Gv;
        }

        /// How long a body moving up at vy from height y0 takes to reach the
        /// ground.
        static float ToGround(float vy, float y0, float ground)
        {
            // The positive root of y0 + vy·t − g·t²/2 = ground. The height is floored at 5 mm, so
            // a drop at or below the ground still gets a short positive life. Example: vy=0 and
            // 1.2 m up gives √23.54/9.81 ≈ 0.495 s.
            float a = Mathf.Max(0.005f, y0 - ground);
            return (vy + Mathf.Sqrt(vy * vy + 2f * G * a)) / G;
        }

        /// The wall the water meets and does not cross.
        static void Wall(Gush g, Vector3 pos, ref Vector3 vel, float life)
        {
            // Only horizontal motion along wallDir counts. free is the distance left before a
            // plane 6 cm short of the wall, measured from the mouth. If the drop would cover more
            // than that during its life, its along-speed is cut to free/life, or to 0 if it is
            // already past the plane. Example: wall at 2 m, drop at the mouth moving 5 m/s, life 1
            // s: speed becomes 1.94 m/s. The life itself is left unchanged.
            if (g.wall > 50f || life <= 0.01f) return;
            float along = vel.x * g.wallDir.x + vel.z * g.wallDir.z;
            float free = g.wall - 0.06f -
                ((pos.x - g.at.x) * g.wallDir.x + (pos.z - g.at.z) * g.wallDir.z);
            if (along * life <= free) return;
            vel -= g.wallDir * (along - Mathf.Max(0, free) / life);
        }

        /// One drop of the crown at event time tb: emitted where the column's
        /// parcel sits at the end of its hold and moving as it moves, with a
        /// lateral kick. The life is the remaining fall to the ground.
        bool Crown(Gush g, float tb, out Vector3 pos, out Vector3 vel, out float life, out float size)
        {
            // The hold length is estimated from the pressure at tb − Hold, and the drop belongs to
            // the parcel that left at te = tb − h. Returns false before any parcel has finished a
            // hold, or when the hold is under 20 ms because pressure is near zero.
            float h = HoldFor(Speed(Pressure(g, Mathf.Max(0.001f, tb - Hold))));
            float te = tb - h;
            pos = vel = Vector3.zero;
            life = size = 0;
            if (te <= 0 || h < 0.02f) return false;
            float p = Pressure(g, te);
            float v = Speed(p);
            Vector3 ax = Aim(g, te);
            // o and q are the position and velocity of that parcel at the end of its hold.
            Vector3 o = g.at + ax * (v * h) + 0.5f * h * h * Gv;
            Vector3 q = ax * v + Gv * h;
            Vector2 k = Random.insideUnitCircle;
            // k spreads drops over a 0.324 m disc and pushes each one outward in proportion to its
            // offset. sk adds a random sideways kick whose size is biased toward small values by
            // the 1.6 power.
            Vector2 sk = Random.insideUnitCircle.normalized * Mathf.Pow(Random.value, 1.6f);
            // The kick is 1.3 m/s at p=1 and 0.2 m/s at p=0.
            float kick = 0.20f + 1.1f * Mathf.Sqrt(p);
            pos = o + new Vector3(k.x, 0, k.y) * 0.324f;
            vel = q * Random.Range(0.8f, 1.06f) +
                new Vector3(sk.x, 0, sk.y) * kick +
                new Vector3(k.x, 0, k.y) * Cell +
                _wind * 0.12f;
            // The life is computed from the final velocity before Wall trims the horizontal
            // motion.
            life = ToGround(vel.y, pos.y, g.ground);
            Wall(g, pos, ref vel, life);
            size = Random.Range(0.035f, 0.085f);
            return true;
        }

        // --------------------------------------------------------------

        void LateUpdate()
        {
            // With no gushes, pending landings and the pose flag are cleared and the host switches
            // itself off until the next Burst.
            if (_gushes.Count == 0)
            {
                _landN = 0; _posed = false;
                enabled = false; return;
            }
            var cam = Camera.main;
            // Without a main camera nothing advances this frame, including the gush clocks.
            if (cam == null) return;
            float dt = Time.deltaTime;
            Vector3 eye = cam.transform.position;
            GeometryUtility.CalculateFrustumPlanes(cam, _planes);

            // Runs before the replay branch, so Pose's colours use the current light and fog.
            Frame();
            // In replay the water is posed and nothing else happens: no clocks, sounds, pushes,
            // emission or landings. On the first live frame afterwards, Unpose restores the
            // patches.
            if (SwingReplay.Replaying) { Pose(eye); return; }
            if (_posed) Unpose();

            bool built = false;
            if (Time.time >= _soundAt)
            {
                _soundAt = Time.time + 0.25f;
                Sounds(eye);
            }
            // Runs backwards so Release(gi) never skips a gush.
            for (int gi = _gushes.Count - 1; gi >= 0; gi--)
            {
                Gush g = _gushes[gi];
                g.t += dt;
                float d = Vector3.Distance(eye, g.at);
                // Released when farther than 190 m or once fully dried at 148 s.
                if (d > Retire || g.t > Flowing + DryFor)
                {
                    Release(gi);
                    continue;
                }
                float p = g.p = Pressure(g, g.t);
                // Volume grows only while flowing, so the patch stops spreading when the flow
                // ends.
                if (g.t < Flowing) g.vol += p * dt;
                // Wet refreshes every 0.2 s, which also covers the drying period.
                if (Time.time >= g.wetAt)
                {
                    g.wetAt = Time.time + 0.20f;
                    Wet(g);
                }
                // Runs before the flow check, so a sound that Sounds has not yet freed still fades
                // toward the now-zero pressure.
                Levels(g, p, dt);

                // A finished gush keeps its drying patch but returns its column and skips
                // lighting, pushes and emission.
                if (g.t >= Flowing)
                {
                    if (g.col != null) { PutBack(g.col); g.col = null; }
                    continue;
                }

                if (Time.time >= g.lightAt)
                {
                    // Lighting is resampled every 0.5–0.6 s; the jitter spreads the samples of
                    // different gushes apart. sunlit is 0 up to a light of 0.5 and rises to _sunK
                    // at 1.
                    g.lightAt = Time.time + 0.5f + Random.value * 0.1f;
                    g.light = SwingLitAt.At(g.at + Vector3.up * 2f, Vector3.zero);
                    g.sunlit = Mathf.InverseLerp(0.5f, 1f, g.light) * _sunK;
                }
                // Pushing happens before the visibility test, so bodies are lifted even when the
                // jet is off screen.
                Push(g, p, dt);

                float top = 10.125f * p + 1f;
                // A 9 m wide box from the mouth up to the column top plus 1 m, tested against the
                // frustum.
                var box = new Bounds(g.at + Vector3.up * (top * 0.5f), new Vector3(9f, top + 1f, 9f));
                bool seen = d < Range &&
                            GeometryUtility.TestPlanesAABB(_planes, box);
                if (!seen)
                {
                    // The column is hidden but kept. unseen accumulates so a later reappearance
                    // can prewarm.
                    if (g.col != null) g.col.mr.enabled = false;
                    g.unseen += dt;
                    continue;
                }
                // lod is 1 within 30 m, then 1→0.5 from 30 to 70 m, then 0.5→0.25 from 70 to 160
                // m. At 50 m it is 0.75; at 115 m it is 0.375.
                float lod = d < 30f
                    ? 1f
                    : d < SplashRange
                    ? Mathf.Lerp(1f, 0.5f, (d - 30f) / 40f)
                    : Mathf.Lerp(0.5f, 0.25f, (d - 70f) / 90f);
                // Only one gush per frame is prewarmed. Any other gush that needs it skips drawing
                // this frame and keeps its unseen time, so it is handled on a following frame.
                if (g.unseen > 0.4f && g.t > Hold)
                {
                    if (built) continue;
                    built = true;
                    Prewarm(g, eye, lod);
                }
                g.unseen = 0;

                if (g.col == null) g.col = TakeColumn();
                DrawColumn(g, eye);

                Emit(g, eye, p, lod, dt, d);
            }
            // Runs after every gush has emitted, using the same camera position.
            Landings(eye);
        }

        /// Shows the water as it was at the replay's displayed time, without
        /// advancing any clock or emitting anything.
        void Pose(Vector3 eye)
        {
            // Marks the pose, so the next live frame calls Unpose.
            _posed = true;
            float now = SwingReplay.PoseTime;
            for (int i = 0; i < _gushes.Count; i++)
            {
                Gush g = _gushes[i];
                // Time since the burst at the displayed replay moment. A negative value means the
                // replay shows a time before the burst, so the patch is hidden.
                float t2 = now - g.born;
                bool alive = t2 >= 0;
                bool flow = alive && t2 < Flowing;
                Patch pt = g.patch;
                if (pt != null)
                {
                    pt.wet.SetActive(alive);
                    pt.pud.SetActive(alive);
                    pt.stub.SetActive(alive && pt.stubOn);
                }
                // Hidden rather than returned, since live play may still need the column.
                if (!flow && g.col != null) g.col.mr.enabled = false;
                // DrawColumn and Wet read g.t, g.p and g.vol, so these are temporarily replaced
                // with pose-time values and restored afterwards. Live play then resumes exactly
                // where it was.
                float t1 = g.t, p1 = g.p, v1 = g.vol;
                g.t = Mathf.Max(0, t2);
                g.p = Pressure(g, g.t);
                g.vol = VolAt(g, g.t);
                if (flow)
                {
                    if (g.col == null) g.col = TakeColumn();
                    DrawColumn(g, eye);
                }
                if (alive && pt != null) Wet(g);
                g.t = t1; g.p = p1; g.vol = v1;
            }
        }

        /// <summary>
        /// Shows the patches again and runs Wet with the live values, so the patch does not keep
        /// the replay look until the next 0.2 s refresh.
        /// </summary>
        void Unpose()
        {
            _posed = false;
            for (int i = 0; i < _gushes.Count; i++)
            {
                Gush g = _gushes[i];
                Patch pt = g.patch;
                if (pt == null) continue;
                pt.wet.SetActive(true);
                pt.pud.SetActive(true);
                pt.stub.SetActive(pt.stubOn);
                Wet(g);
            }
        }

        /// The integral of the pressure up to t.
        static float VolAt(Gush g, float t)
        {
            // Midpoint rule with 96 samples over [0, min(t, 58)]. Over a full run the total is
            // about 34 + 0.18 (surge) + 7.3 (fall) + 0.28 (gurgle) ≈ 41.8.
            t = Mathf.Min(t, Flowing);
            if (t <= 0) return 0;
            const int nN = 96;
            float dtN = t / nN, sum = 0;
            for (int j = 0; j < nN; j++) sum += Pressure(g, (j + 0.5f) * dtN);
            return sum * dtN;
        }

        // --------------------------------------------------------------

        void Frame()
        {
            _wind = SwingFire.WindNow;
            // Points toward the light, the opposite of its forward axis. Sun effects are zero
            // unless the sun is more than about 0.03 above the horizon, and they fade with night.
            _toSun = -(SwingTimeOfDay.LightRotation * Vector3.forward);
            _night = Mathf.Clamp01(SwingTimeOfDay.LampNight);
            _sunK = _toSun.y > 0.03f ? 1f - _night : 0f;
            _fogD = RenderSettings.fogDensity;
            _fog = _fogD > 0;
            _fogC = RenderSettings.fogColor;
            if (_mist != null)
            {
                var fo = _mist.forceOverLifetime;
                // Mist drifts with 70 % of the wind horizontally. The force is set every frame
                // because the wind changes.
                fo.x = _wind.x * 0.7f; fo.y = 0; fo.z = _wind.z * 0.7f;
            }
        }

        /// The colour of water at p seen from eye: sky-lit base, warmer at
        /// night, brighter toward the sun, a rainbow band on mist, and fog.
        Color Tone(Gush g, Vector3 p, Vector3 eye, bool mist, out float extraA)
        {
            var r = p - eye;
            float d = r.magnitude;
            r /= Mathf.Max(d, 1e-3f);
            extraA = 0f;
            // In full day the sampled light is pulled 35 % toward 1; at night it is used as it is.
            float lamp = Mathf.Lerp(g.light, 1f, 0.35f * (1f - _night));
            float k = 1f;
            var c = new Color(0.9f, 0.94f, 0.99f);
            if (_night > 0.01f) c = Color.Lerp(c, new Color(1f, 0.84f, 0.64f), _night * 0.5f);
            if (g.sunlit > 0.01f)
            {
                float f = Mathf.Max(0f, Vector3.Dot(r, _toSun));
                // The alignment is raised to the 8th power for a tight glare lobe; an alignment of
                // 0.9 gives 0.43.
                f *= f; f *= f; f *= f;
                k += g.sunlit * (mist ? 1.5f : 0.7f) * f;
                // The rainbow band, about 41.5 degrees from the antisolar point.
                if (mist)
                {
                    float cosT = -Vector3.Dot(r, _toSun);
                    // The cosine window 0.71–0.785 covers about 38.3°–44.8°. Inside it, a bell
                    // 1.1° wide around 41.5° fades the hue from violet at 40.3° to red at 42.6°.
                    // extraA lets Puff raise the alpha inside the band.
                    if (cosT > 0.71f && cosT < 0.785f)
                    {
                        float tDeg = Mathf.Acos(cosT) * Mathf.Rad2Deg;
                        float bell = (tDeg - 41.5f) / 1.1f;
                        float band = Mathf.Exp(-bell * bell) * g.sunlit;
                        Color flash = Color.HSVToRGB(
                            Mathf.Lerp(0.75f, 0f, Mathf.Clamp01((tDeg - 40.3f) / 2.3f)),
                            0.8f,
                            1f);
                        c = Color.Lerp(c, flash, 0.6f * band);
                        extraA = 0.6f * band;
                    }
                }
            }
            c *= lamp * k;
            if (_fog)
            {
                float x = _fogD * d;
                // Squared exponential fog: at density 0.01 and 100 m, x=1 and e^−1 ≈ 37 % of the
                // water colour remains.
                c = Color.Lerp(_fogC, c, Mathf.Exp(-x * x));
            }
            return c;
        }

        /// The column as a tube of rings, each ring at the parcel that left
        /// the mouth its own age ago, widening and fading toward the top.
        void DrawColumn(Gush g, Vector3 eye)
        {
            Column c = g.col;
            if (!c.mr.enabled) c.mr.enabled = true;
            float a = g.t;
            // Rings sit at ages from 0 to the hold length h, clipped to the gush's age, so a young
            // gush draws a short column.
            float h = HoldFor(Speed(Pressure(g, Mathf.Max(0.001f, a - Hold))));
            float p = Mathf.Max(0.02f, g.p);
            // core is 1.0 at p=1. Pressure is floored at 0.02, so the tube never collapses to
            // nothing.
            float core = 0.7f + Cell * Mathf.Sqrt(p);
            Vector3 prev = g.at, centre = g.at;
            for (int i = 0; i < Rings; i++)
            {
                float f = i / (Rings - 1f);
                float tau = Mathf.Min(h * f, a);
                float te = a - tau;
                Vector3 o = Parcel(g, te, tau);
                // The ring faces the next ring up; the last one carries on the
                // step below it.
                float fn = Mathf.Min(1f, (i + 1f) / (Rings - 1f));
                float taun = Mathf.Min(h * fn, a);
                Vector3 t = (i < Rings - 1 ? Parcel(g, a - taun, taun) : o + (o - prev)) - prev;
                if (t.sqrMagnitude < 1e-8f) t = Vector3.up;
                t.Normalize();

                // The ring frame is built from forward, or from right when the tangent lies along
                // forward, so the cross product never vanishes.
                Vector3 n = Vector3.Cross(t, Vector3.forward);
                if (n.sqrMagnitude < 1e-6f) n = Vector3.Cross(t, Vector3.right);
                n.Normalize();
                Vector3 u = Vector3.Cross(n, t);
                // The radius widens toward the top and flares in the last 30 %. At f=1 and p=1 it
                // is 0.09 · 3.4 · 2.2 · 1.0 ≈ 0.67 m.
                float rad = Mouth * (1 + 2.4f * Mathf.Pow(f, 1.2f)) *
                    (1 + 1.2f * Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.7f, 1f, f))) * core;
                // Alpha is 0.92 up to f=0.68 and fades to 0 at the top ring.
                float alpha = 0.92f * (1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.68f, 1f, f)));
                Color tp = Tone(g, o, eye, false, out _);
                var tpL = tp.linear;
                // v follows the emission time, so the streak texture rises with the water rather
                // than staying fixed to the mesh.
                float v = -te * 2.6f;
                for (int k = 0; k <= Sides; k++)
                {
                    float s = k / (float)Sides * 6.2832f;
                    Vector3 rd = (n * Mathf.Cos(s) + u * Mathf.Sin(s));
                    Vector3 pt = o + rd * rad;
                    var rr = pt - eye;
                    float dd = rr.magnitude;
                    // Denser where the tube is seen edge-on.
                    float mist = 1f - Mathf.Abs(Vector3.Dot(rd, rr / Mathf.Max(dd, 1e-3f)));
                    int ri = i * (Sides + 1) + k;
                    // Vertices are stored relative to the mouth. The mesh uses the fixed bounds
                    // set in TakeColumn.
                    c.v[ri] = pt - centre;
                    c.c[ri] = new Color32(
                        (byte)(Mathf.Clamp01(tpL.r) * 255f), (byte)(Mathf.Clamp01(tpL.g) * 255f), (byte)(Mathf.Clamp01(tpL.b) * 255f),
                        (byte)(Mathf.Clamp01(alpha * (0.6f + 0.4f * mist)) * 255f));
                    c.uv[ri] = new Vector2(k / (float)Sides * 2f, v);
                }
                prev = o;
            }
            c.go.transform.position = centre;
            c.mesh.SetVertices(c.v);
            c.mesh.SetColors(c.c);
            c.mesh.SetUVs(0, c.uv);
        }

        /// One frame's emission: the opening slug, the crown, the skirt, the
        /// crown mist and spray, and mist at the foot. `lod` scales how many
        /// particles are emitted and how large they are drawn.
        void Emit(Gush g, Vector3 eye, float p, float lod, float dt, float d)
        {
            // Creates the particle systems on first use.
            Make();
            // Larger particles make up for fewer being emitted: at lod 0.25 sizes double.
            float cull = 1f / Mathf.Sqrt(lod);
            bool near = d < SplashRange;

            if (g.slug)
            {
                g.slug = false;
                // A gush first seen after its opening never shows the slug.
                if (g.t < 0.6f) Slug(g, eye, lod);
            }

            float rate = CrownRate * Mathf.Pow(p, 0.6f) * lod;
            int n = Owed(ref g.crownOwed, rate * dt);
            float t = g.t;
            for (int i = 0; i < n; i++)
            {
                // Spread over the frame, so the drops do not all leave at once.
                float tb = t - dt * ((float)i / Mathf.Max(1, n));
                if (Crown(g, tb, out var pos, out var vel, out var life, out float size))
                {
                    Drop(g, eye, pos, vel, life, size * cull, 0.85f);
                    // Within SplashRange, every third crown drop books a landing. Every fifteenth
                    // one, divisible by both 3 and 5, also books mist.
                    if (near && (++_crownN) % 3 == 0)
                        Lands(pos, vel, life, _crownN % 5 == 0, g.ground);
                }
            }

            // The skirt leaves a 0.108 m ring just above the mouth. s scales its speed from 0.4 at
            // p=0 to 1 at p=1.
            float s = 0.4f + 0.6f * Mathf.Sqrt(p);
            n = Owed(ref g.skirtOwed, SkirtRate * Mathf.Sqrt(p) * lod * dt);
            for (int i = 0; i < n; i++)
            {
                Vector2 r2 = Random.insideUnitCircle.normalized;
                Vector3 rd = new Vector3(r2.x, 0, r2.y);
                Vector3 pos = g.at + rd * 0.108f + Vector3.up * 0.01f;
                Vector3 vel = rd * (Random.Range(0.6f, 2.6f) * s) +
                              Vector3.up * (Random.Range(Cell, 1.6f) * s);
                Drop(g, eye, pos, vel, ToGround(vel.y, pos.y, g.ground),
                    Random.Range(0.025f, 0.05f) * cull, 0.7f);
            }

            // The current top of the column. Crown mist spawns within 0.4 m of it and rises at 35
            // % of the jet speed times 0.5–1.1.
            float heldh = HoldFor(Speed(Pressure(g, Mathf.Max(0.001f, t - Hold))));
            Vector3 heldd = Parcel(g, t - heldh, heldh);
            n = Owed(ref g.mistOwed, CrownMist * p * lod * dt);
            for (int i = 0; i < n; i++)
            {
                Vector2 r2 = Random.insideUnitCircle;
                Vector3 pos = heldd + Random.insideUnitSphere * 0.4f;
                Vector3 vel = Vector3.up * (Speed(p) * 0.35f * Random.Range(0.5f, 1.1f))
                              + new Vector3(r2.x, 0, r2.y) * 1.4f
                              + _wind * 0.3f;
                Puff(g, eye, pos, vel,
                    Random.Range(0.5f, 1.2f) * (0.6f + 0.4f * p) * cull,
                    Random.Range(1.6f, 2.8f), 0.24f);
            }

            n = Owed(ref g.sprayOwed, CrownSpray * p * lod * dt);
            for (int i = 0; i < n; i++)
            {
                // Spray reuses Crown at the current time without spreading over the frame, then
                // jitters the result.
                if (Crown(g, t, out Vector3 pos, out Vector3 vel, out float life, out float size))
                    Puff(g, eye, pos, vel * Random.Range(0.85f, 1.25f) +
                                      Random.insideUnitSphere * 0.6f,
                        Random.Range(0.45f, 0.95f) * (0.6f + 0.4f * p) * cull,
                        Random.Range(1.2f, 2.2f), 0.34f);
            }

            n = Owed(ref g.footOwed, FootMist * Mathf.Sqrt(p) * lod * dt);
            for (int i = 0; i < n; i++)
            {
                Vector2 r2 = Random.insideUnitCircle;
                Puff(g, eye, g.at + new Vector3(r2.x, 0.15f, r2.y) * 0.4f,
                    new Vector3(r2.x, 0.6f, r2.y) * 0.9f + _wind * 0.2f,
                    Random.Range(0.35f, 0.7f) * cull,
                    Random.Range(0.9f, 1.6f), 0.13f);
            }
        }

        /// Adds to a running fractional count and takes the whole part.
        static int Owed(ref float owed, float more)
        {
            // Adds a fractional count and returns its whole part. Example: 8.448 emits 8 and
            // carries 0.448. If the next frame adds 8.448 again, the total is 8.896, which emits 8
            // and carries 0.896. Rates below one per frame therefore still emit on average.
            owed += more;
            int n = (int)owed;
            owed -= n;
            return n;
        }

        /// The burst of water at the moment the hydrant opens.
        void Slug(Gush g, Vector3 eye, float lod)
        {
            // 240·lod drops leave in a cone around up at 4–13 m/s. Every second drop books a
            // landing and every sixth also books mist, whatever the distance. These sizes are not
            // enlarged by lod.
            int n = Mathf.RoundToInt(240f * lod);
            for (int i = 0; i < n; i++)
            {
                Vector3 d = (Vector3.up + Random.insideUnitSphere * 0.45f).normalized;
                Vector3 pos = g.at + Random.insideUnitSphere * 0.08f;
                Vector3 vel = d * Random.Range(4f, 13f);
                float life = ToGround(vel.y, pos.y, g.ground);
                Wall(g, pos, ref vel, life);
                Drop(g, eye, pos, vel, life, Random.Range(0.05f, 0.10f), 0.75f);
                if (i % 2 == 0) Lands(pos, vel, life, i % 6 == 0, g.ground);
            }
            // 60·lod drops leave sideways at 3–6 m/s, then Sides (10) mist puffs follow.
            n = Mathf.RoundToInt(60f * lod);
            for (int i = 0; i < n; i++)
            {
                Vector2 k = Random.insideUnitCircle.normalized;
                Vector3 vel = new Vector3(k.x, 0, k.y) * Random.Range(3f, 6f) +
                              Vector3.up * Random.Range(0.5f, 2f);
                Drop(g, eye, g.at, vel, ToGround(vel.y, g.at.y, g.ground),
                    Random.Range(0.04f, 0.08f), 0.7f);
            }
            for (int i = 0; i < Sides; i++)
            {
                Vector2 r2 = Random.insideUnitCircle;
                Puff(g, eye, g.at + new Vector3(r2.x, Cell, r2.y) * 0.5f,
                    new Vector3(r2.x, 0.8f, r2.y) * 2.4f,
                    Random.Range(0.8f, 1.6f), Random.Range(1.2f, 2.2f), 0.2f);
            }
        }

        /// Fills in the drops and mist a gush would already show when it
        /// comes into view after running unseen.
        void Prewarm(Gush g, Vector3 eye, float lod)
        {
            Make();
            // At p=1 and lod 1 this gives 800 · 2.2 · 0.1 = 176, capped to 150.
            int n = Mathf.Min(150, Mathf.RoundToInt(CrownRate *
                Mathf.Pow(Mathf.Max(0, g.p), 0.6f) * 2.2f * lod * 0.10f));
            float cull = 1f / Mathf.Sqrt(lod);
            for (int i = 0; i < n; i++)
            {
                // Picks a random age of up to 3.2 s and takes the crown drop that left that long
                // ago. The drop is advanced ballistically by that age and kept only if its life
                // had not yet run out.
                float tb = Random.value * 3.2f;
                if (tb < g.t && Crown(g, g.t - tb, out var p0, out var v0, out float life, out float size) &&
                    tb < life)
                    Drop(g, eye, p0 + v0 * tb + 0.5f * tb * tb * Gv, v0 + Gv * tb,
                        life - tb, size * cull, 0.72f);
            }
            float heldh = HoldFor(Speed(g.p));
            Vector3 heldd = Parcel(g, g.t - heldh, heldh);
            // Rings (14) mist puffs hang around and below the column top, drifting with the wind.
            for (int i = 0; i < Rings; i++)
                Puff(g, eye, heldd + Random.insideUnitSphere * 1.2f +
                        Vector3.down * Random.value * 2f, _wind * 0.3f,
                    Random.Range(0.6f, 1.4f) * cull, Random.Range(0.8f, 2f), 0.14f);
        }

        void Drop(Gush g, Vector3 eye, Vector3 pos, Vector3 vel, float life, float size, float alpha)
        {
            // Lives of 10 ms or less are skipped. The drop material's colour over lifetime fades
            // out the last 6 % of each life.
            if (life <= 0.01f) return;
            Color c = Tone(g, pos, eye, false, out _);
            c.a = alpha;
            _ep.position = pos;
            _ep.velocity = vel;
            _ep.startLifetime = life;
            _ep.startSize = size;
            _ep.startColor = c;
            _drops.Emit(_ep, 1);
        }

        void Puff(Gush g, Vector3 eye, Vector3 pos, Vector3 vel, float size, float life, float alpha)
        {
            Color c = Tone(g, pos, eye, true, out float extra);
            // Mist alpha is raised inside the rainbow band and scaled from 0.75 to 1.25 with the
            // sampled light.
            c.a = Mathf.Clamp01(alpha * (1 + extra) * (0.75f + 0.5f * g.light));
            _ep.position = pos;
            _ep.velocity = vel;
            _ep.startLifetime = life;
            _ep.startSize = size;
            _ep.startColor = c;
            _ep.rotation = Random.value * 360f;
            _mist.Emit(_ep, 1);
            _ep.rotation = 0f;
        }

        /// Books where and when a drop will reach the ground.
        void Lands(Vector3 pos, Vector3 vel, float life, bool mist, float ground)
        {
            if (_landN >= _land.Length) return;
            // Uses the same ballistic formula to predict where the drop ends, with the height
            // snapped to the gush's ground.
            Vector3 at = pos + vel * life + 0.5f * life * life * Gv;
            at.y = ground;
            _land[_landN++] = new Landing { at = Time.time + life, p = at, mist = mist };
        }

        /// Splashes for the drops that have landed.
        void Landings(Vector3 eye)
        {
            if (_landN == 0 || _drops == null) return;
            float now = Time.time;
            Gush from = Nearest(eye);
            // Removes a due entry by moving the last entry into its slot. Running downwards means
            // the moved entry has already been checked.
            for (int i = _landN - 1; i >= 0; i--)
            {
                if (_land[i].at > now) continue;
                Landing l = _land[i];
                _land[i] = _land[--_landN];
                // If no gush is still flowing, due landings are discarded without splashes.
                if (from == null) continue;
                for (int k = 0; k < 3; k++)
                {
                    Vector2 r2 = Random.insideUnitCircle;
                    Vector3 vel = new Vector3(r2.x, 0, r2.y) * Random.Range(0.6f, 1.8f) +
                                  Vector3.up * Random.Range(1.0f, 2.4f);
                    // Three small splash drops per landing, coloured with the nearest flowing
                    // gush's light.
                    Drop(from, eye, l.p + Vector3.up * 0.02f, vel,
                        ToGround(vel.y, l.p.y + 0.02f, l.p.y), Random.Range(0.02f, 0.04f), 0.6f);
                }
                if (l.mist)
                {
                    Vector2 r2 = Random.insideUnitCircle;
                    Puff(from, eye, l.p + Vector3.up * 0.2f,
                        new Vector3(r2.x, 0.5f, r2.y) * 0.5f + _wind * 0.2f,
                        Random.Range(0.35f, 0.75f), Random.Range(0.9f, 1.6f), 0.11f);
                }
            }
        }

        /// <summary>
        /// The nearest gush still flowing, by squared distance; null when all have finished.
        /// </summary>
        static Gush Nearest(Vector3 eye)
        {
            Gush best = null;
            float bd = float.MaxValue;
            for (int i = 0; i < _gushes.Count; i++)
            {
                if (_gushes[i].t >= Flowing) continue;
                float d = (_gushes[i].at - eye).sqrMagnitude;
                if (d < bd) { bd = d; best = _gushes[i]; }
            }
            return best;
        }

        /// The jet lifts the player, knocks bystanders back and pushes loose
        /// props standing over the mouth.
        void Push(Gush g, float p, float dt)
        {
            // Below 0.12 pressure the jet lifts nothing.
            if (p < 0.12f) return;
            float hh = HoldFor(Speed(p));
            // The column top at the end of the hold: at p=1, 12.13·0.5 − 0.5·9.81·0.25 ≈ 4.84 m
            // above the mouth.
            float top = Speed(p) * hh - 0.5f * G * hh * hh;
            if (_motor == null && Time.unscaledTime > _motorLook)
            {
                _motorLook = Time.unscaledTime + 1f;
                _motor = FindFirstObjectByType<SwingPlayerMotor>();
                _body = _motor != null ? _motor.GetComponent<Rigidbody>() : null;
            }
            if (_motor != null && _body != null && !_body.isKinematic && !SwingDriver.Active && !_motor.Seated)
            {
                Vector3 m = _motor.transform.position;
                float dx = m.x - g.at.x;
                float dz = m.z - g.at.z;
                float dy = m.y - g.at.y;
                // The player must be within 0.5 m horizontally, between 0.5 m below the mouth and
                // the column top.
                if (dx * dx + dz * dz < 0.25f && dy > -0.5f && dy < top)
                {
                    // The speed that would carry the body from dy up to Head·p, capped at 10 and
                    // scaled by 0.75. At p=1 and dy=1, √127.5 ≈ 11.3 is capped to 10, giving 7.5
                    // m/s.
                    float lift = Mathf.Min(10f, Mathf.Sqrt(Mathf.Max(0, 2f * G * (Head * p - Mathf.Max(0, dy))))) * 0.75f;
                    Vector3 v = _body.linearVelocity;
                    // Upward speed only rises, toward the lift, at 38·p m/s². A faster upward
                    // speed is never reduced.
                    if (v.y < lift) v.y = Mathf.MoveTowards(v.y, lift, 38f * p * dt);
                    var side = new Vector3(dx, 0, dz);
                    // A sideways push of 2.5·p m/s² away from the axis, along e1 when the body is
                    // exactly centred.
                    v += (side.sqrMagnitude > 1e-4f ? side.normalized : g.e1) * (2.5f * p * dt);
                    _body.linearVelocity = v;
                    if (_motor.Grounded && v.y > 0.5f) _motor.LeaveGroundForImpulse();
                }
            }
            // Bystanders and props are checked at most every 0.1 s per gush.
            if (Time.time < g.pushAt) return;
            g.pushAt = Time.time + 0.1f;
            // Bystander positions are passed with every coordinate multiplied by U. The hit
            // direction is the horizontal line from the mouth to the bystander.
            var civ = SwingBystanders.CivAt(g.at.x * U, g.foot.y * U + 3.5f, g.at.z * U, 0.55f * U);
            if (civ != null)
            {
                float nx = civ.pos.x - g.at.x * U;
                float nz = civ.pos.z - g.at.z * U;
                float len = Mathf.Sqrt(nx * nx + nz * nz);
                if (len < 0.001f) { nx = g.e1.x; nz = g.e1.z; }
                else { nx /= len; nz /= len; }
                SwingBystanders.Hit(civ, nx, nz, 45f + 55f * p, 16f + 24f * p, false, false, -1, false, null);
            }
            var all = SwingStreetProp.All;
            for (int i = all.Count - 1; i >= 0; i--)
            {
                SwingStreetProp prop = all[i];
                if (prop == null || prop == g.self || prop.body == null || prop.body.isKinematic) continue;
                Vector3 s = prop.transform.position;
                float dx = s.x - g.at.x;
                float dz = s.z - g.at.z;
                // Props must be within about 0.45 m horizontally (squared 0.2), no higher above
                // the mouth than the column top, and no lower than 0.3 m below the foot.
                if (dx * dx + dz * dz > 0.2f || s.y - g.at.y > top || s.y < g.foot.y - 0.3f) continue;
                float lift = Mathf.Sqrt(Mathf.Max(0, 2f * G * (Head * p - Mathf.Max(0, s.y - g.at.y)))) * 0.75f;
                float vy = prop.body.linearVelocity.y;
                // A prop already rising at least as fast as the lift is left alone.
                if (vy >= lift) continue;
                // The change in velocity is at most 3.2·p upward, plus 1.5 times the horizontal
                // offset. It is multiplied by the mass capped at 120, so heavier props gain less
                // speed.
                prop.Knock((Vector3.up * Mathf.Min(3.2f * p, lift - vy) + new Vector3(dx, 0, dz) * 1.5f) *
                    Mathf.Min(prop.body.mass, 120f), s, false);
            }
        }

        // --------------------------------------------------------------

        static float StreetY(float x, float z)
        {
            // Passes coordinates scaled by U and divides the returned height by U.
            return SwingCityBoxes.StreetSurfaceHeightAt(x * U, z * U) / U;
        }

        /// Lays the wet patch over the street around the foot, leaning toward
        /// the lowest neighbouring side (the road).
        Patch TakePatch(Gush g, Material iron)
        {
            Patch pt = _patches.Count > 0 ? _patches.Pop() : NewPatch();
            Vector3 foot = g.foot;
            // A neighbour 1.5 m away along each axis becomes the road only if its street is at
            // least 3 cm below the foot's street. The lowest such neighbour wins; if there is
            // none, road stays zero.
            float low = StreetY(foot.x, foot.z) - 0.03f;
            Vector3 road = Vector3.zero;
            for (int l = 0; l < 4; l++)
            {
                Vector3 dir = l == 0 ? Vector3.right
                    : l == 1 ? Vector3.left
                    : l == 2 ? Vector3.forward
                    : Vector3.back;
                float y = StreetY(foot.x + dir.x * 1.5f, foot.z + dir.z * 1.5f);
                if (y < low) { low = y; road = dir; }
            }
            pt.road = road;
            pt.along = road == Vector3.zero ? Vector3.right : new Vector3(-road.z, 0, road.x);
            // The patch centre moves 0.7 m toward the road; along runs parallel to the kerb.
            pt.center = new Vector3(foot.x, 0, foot.z) + road * 0.7f;
            float baseY = foot.y;
            const int W = PatchN + 2;
            for (int r = 0; r < W; r++)
                for (int s = 0; s < W; s++)
                    _street[r * W + s] = StreetY(pt.center.x - PatchR + (s - 1) * Cell,
                                                 pt.center.z - PatchR + (r - 1) * Cell);
            float kerbY = StreetY(foot.x, foot.z);
            float roadY = road != Vector3.zero ? StreetY(foot.x + road.x * 1.6f, foot.z + road.z * 1.6f) : kerbY;
            // Drawn kerb and road geometry can sit a little off the street surface. Each sample
            // adds the offset measured on its own side, and the sides are split halfway between
            // the kerb and road heights.
            float kerbLift = Drawn(foot + pt.along * 0.7f, kerbY);
            float roadLift = road != Vector3.zero ? Drawn(foot + road * 1.6f, roadY) : kerbLift;
            float split = 0.5f * (kerbY + roadY);
            for (int q = 0; q < W * W; q++)
                _street[q] += _street[q] > split ? kerbLift : roadLift;
            for (int r = 0; r < PatchN; r++)
            {
                for (int s = 0; s < PatchN; s++)
                {
                    int k = (r + 1) * W + s + 1;
                    // Each vertex takes the lowest of itself and its four neighbours, so vertices
                    // beside a kerb step take the lower height.
                    float y = Mathf.Min(_street[k], Mathf.Min(Mathf.Min(_street[k - 1], _street[k + 1]),
                        Mathf.Min(_street[k - W], _street[k + W])));
                    // Local x and z run from −4.8 to +4.8 m around the centre. The height is
                    // relative to the foot, plus 12 mm.
                    pt.v[r * PatchN + s] = new Vector3(s * Cell - PatchR, y - baseY + 0.012f, r * Cell - PatchR);
                }
            }
            pt.mesh.SetVertices(pt.v);
            pt.mesh.RecalculateBounds();
            pt.wet.transform.position = new Vector3(pt.center.x, baseY, pt.center.z);
            pt.pud.transform.position = pt.wet.transform.position + Vector3.up * 0.002f;
            pt.wet.SetActive(true);
            pt.pud.SetActive(true);
            pt.stub.transform.position = g.foot + Vector3.up * 0.03f;
            // With no iron material the flange stays hidden and only carries the wet material as a
            // placeholder.
            pt.stubR.sharedMaterial = iron != null ? iron : _wetMat;
            pt.stub.SetActive(iron != null);
            pt.stubOn = iron != null;
            return pt;
        }

        /// The height of drawn geometry above the street surface at p, if it
        /// is close to it.
        static float Drawn(Vector3 p, float y)
        {
            // Casts from 1.2 m above the street height, 2.4 m down on layer mask 1. Only hits
            // within 12 cm count, and the result may be negative.
            if (Physics.Raycast(new Vector3(p.x, y + 1.2f, p.z), Vector3.down, out RaycastHit hit, 2.4f, 1,
                    QueryTriggerInteraction.Ignore) && Mathf.Abs(hit.point.y - y) < 0.12f)
                return hit.point.y - y;
            return 0f;
        }

        Patch NewPatch()
        {
            Materials();
            var pt = new Patch
            {
                v = new Vector3[PatchN * PatchN],
                uv = new Vector2[PatchN * PatchN],
                mpb = new MaterialPropertyBlock(),
            };
            pt.mesh = new Mesh { name = "Hydrant wet" };
            // 32×32 cells with two triangles each, 2048 triangles in all. Normals point up and
            // colours are white.
            int[] tris = new int[(PatchN - 1) * (PatchN - 1) * 6];
            int ti = 0;
            for (int r = 0; r < PatchN - 1; r++)
            {
                for (int s = 0; s < PatchN - 1; s++)
                {
                    int a = r * PatchN + s;
                    int b = a + 1;
                    int c = a + PatchN;
                    int d = c + 1;
                    tris[ti++] = a; tris[ti++] = c; tris[ti++] = b;
                    tris[ti++] = b; tris[ti++] = c; tris[ti++] = d;
                }
            }
            pt.mesh.SetVertices(pt.v);
            pt.mesh.SetUVs(0, pt.uv);
            pt.mesh.SetTriangles(tris, 0);
            var normals = new Vector3[pt.v.Length];
            var colors = new Color32[pt.v.Length];
            for (int i = 0; i < normals.Length; i++)
            {
                normals[i] = Vector3.up;
                colors[i] = new Color32(255, 255, 255, 255);
            }
            pt.mesh.SetNormals(normals);
            pt.mesh.SetColors(colors);
            pt.wet = Holder("Hydrant wet ground", pt.mesh, _wetMat, out pt.wetR);
            pt.pud = Holder("Hydrant puddle", pt.mesh, _pudMat, out pt.pudR);
            // The flange alone casts shadows; Holder turns shadows off for everything else.
            pt.stub = Holder("Hydrant flange", SwingPrimitives.Cylinder, _wetMat, out pt.stubR);
            pt.stub.transform.localScale = new Vector3(0.3f, 0.03f, 0.3f);
            pt.stubR.shadowCastingMode = ShadowCastingMode.On;
            return pt;
        }

        /// <summary>
        /// Parents each object under the host, so they persist and are destroyed with it. Each
        /// starts inactive until its caller shows it.
        /// </summary>
        GameObject Holder(string name, Mesh mesh, Material mat, out MeshRenderer mr)
        {
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(transform, false);
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.lightProbeUsage = LightProbeUsage.Off;
            mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
            go.SetActive(false);
            return go;
        }

        /// Spreads the wet ground and the puddle with the volume poured, dries
        /// them after the flow stops, and tints the puddle with the sky it
        /// reflects.
        void Wet(Gush g)
        {
            Patch pt = g.patch;
            if (pt == null) return;
            // dry is 0 while flowing, then rises linearly to 1 over the 90 s after the flow ends.
            float dry = g.t < Flowing ? 0f : Mathf.Clamp01((g.t - Flowing) / DryFor);
            // With a full run's volume of about 41.8, reach ≈ 0.6 + 3.9·0.985 ≈ 4.44 and pool ≈
            // 0.25 + 2.3·0.902 ≈ 2.32. Drying then shrinks them by up to 30 % and 50 %.
            float reach = (0.6f + 3.9f * (1f - Mathf.Exp(-g.vol / 10f))) * (1f - 0.3f * dry);
            float pool = (0.25f + 2.3f * (1f - Mathf.Exp(-g.vol / 18f))) * (1f - 0.5f * dry);
            for (int r = 0; r < PatchN; r++)
            {
                for (int s = 0; s < PatchN; s++)
                {
                    int i = r * PatchN + s;
                    Vector3 v = pt.v[i];
                    // uv is laid out so a distance of reach from the centre lands on the texture
                    // edge. The along axis is stretched by 1.35, and raw x/z is used when there is
                    // no road.
                    float x = (v.x * pt.along.x + v.z * pt.along.z) / 1.35f;
                    float y = v.x * pt.road.x + v.z * pt.road.z;
                    if (pt.road == Vector3.zero) { x = v.x; y = v.z; }
                    pt.uv[i] = new Vector2(0.5f + x / (2f * reach), 0.5f + y / (2f * reach));
                }
            }
            pt.mesh.SetUVs(0, pt.uv);
            float left = 1f - dry;
            pt.mpb.Clear();
            // The dark wet tint fades as the patch dries and is cut by 70 % when the weather
            // already wets the street.
            pt.mpb.SetColor(ColorId, new Color(0f, 0f, 0f, 0.46f * left * (1f - 0.7f * SwingWeather.WetOutside)));
            pt.wetR.SetPropertyBlock(pt.mpb);
            pt.mpb.Clear();
            float sc = reach / Mathf.Max(0.05f, pool);
            // Scales the puddle texture about its centre by reach/pool (about 1.9 at full volume),
            // so the puddle covers about half the wet area. The offset keeps the centre at uv 0.5.
            pt.mpb.SetVector(MainStId, new Vector4(sc, sc, 0.5f - 0.5f * sc, 0.5f - 0.5f * sc));
            var cam = Camera.main;
            Color sheen = Color.black;
            if (cam != null)
            {
                Vector3 toEye = cam.transform.position - pt.wet.transform.position;
                float dist = toEye.magnitude;
                toEye = dist > 0.001f ? toEye / dist : Vector3.up;
                float graze = 1f - Mathf.Clamp01(toEye.y);
                // A Schlick-style fresnel: 2 % looking straight down, rising to 100 % at grazing
                // angles.
                float fresnel = 0.02f + 0.98f * graze * graze * graze * graze * graze;
                // The sky is sampled in the view direction mirrored in the ground, with x and z
                // negated and y kept.
                sheen = SheenSky(new Vector3(-toEye.x, toEye.y, -toEye.z)) * fresnel;
            }
            // The sheen's alpha fades with the remaining wetness raised to 0.7.
            sheen.a = 0.75f * Mathf.Pow(left, 0.7f);
            pt.mpb.SetColor(ColorId, sheen.gamma);
            pt.pudR.SetPropertyBlock(pt.mpb);
        }

        /// The sky colour in direction r, from the sky shader's globals.
        static Color SheenSky(Vector3 r)
        {
            Vector4 sun = Shader.GetGlobalVector(SkySun);
            Vector4 cloud = Shader.GetGlobalVector(SkyCloud);
            Vector4 night = Shader.GetGlobalVector(SkyNight);
            Color zenith = Shader.GetGlobalVector(SkyZenith);
            Color sunC = Shader.GetGlobalVector(SkySunColor);
            Color horizon;
            // With the sky shader off, the fog colour serves as the horizon.
            if (Shader.GetGlobalFloat(SkyOn) > 0.5f)
            {
                float rh = Mathf.Sqrt(r.x * r.x + r.z * r.z);
                float sh = Mathf.Sqrt(sun.x * sun.x + sun.z * sun.z);
                float cosA = rh > 0.0001f && sh > 0.0001f ? (r.x * sun.x + r.z * sun.z) / (rh * sh) : 0f;
                // low is 1 when sun.w is 0. It falls to 0 once |sun.w| reaches 1/3, or once sun.w
                // drops to −0.2.
                float low = Mathf.Clamp01(1f - Mathf.Abs(sun.w) * 3f) * Mathf.Clamp01(1f + sun.w * 5f);
                float toward = Mathf.Pow(Mathf.Clamp01(cosA * 0.5f + 0.5f), 2.2f);
                horizon = Color.Lerp((Color)Shader.GetGlobalVector(SkyAnti), (Color)Shader.GetGlobalVector(SkyHorizon),
                    Mathf.Lerp(1f, toward, low));
                horizon += sunC * (Mathf.Pow(Mathf.Clamp01(cosA * sh), 10f) * 0.35f * low);
            }
            else horizon = Shader.GetGlobalVector(FogColor);
            float up = r.y;
            Color c = Color.Lerp(horizon, zenith, 1f - Mathf.Exp(-Mathf.Max(up, 0f) * 3.2f));
            float day = Mathf.Clamp01(sun.w * 6f + 0.35f);
            Color clouds = (zenith * 0.9f + horizon * 0.35f) * 0.8f + sunC * (day * 0.5f);
            clouds = Color.Lerp(clouds, clouds * 0.32f + horizon * 0.08f, cloud.y);
            clouds += (Color)Shader.GetGlobalVector(SkyCityGlow) * (night.z * 0.8f) + new Color(0.7f, 0.8f, 1f) * (night.w * 1.6f);
            c = Color.Lerp(c, clouds, Mathf.Clamp01(cloud.x * 1.2f) * Mathf.Clamp01(up * 7f));
            c = Color.Lerp(c, horizon, night.y * 0.85f);
            // Directions below the horizon darken, down to 30 % at r.y = −0.25.
            c *= Mathf.Lerp(1f, 0.3f, Mathf.Clamp01(-up * 4f));
            c.a = 1f;
            return c;
        }

        // --------------------------------------------------------------

        /// Only the two nearest flowing gushes within earshot keep sounds.
        void Sounds(Vector3 eye)
        {
            Gush first = null, second = null;
            // Starting both best distances at the squared SoundRange means gushes beyond 90 m are
            // never chosen.
            float d1 = SoundRange * SoundRange, d2 = d1;
            for (int i = 0; i < _gushes.Count; i++)
            {
                Gush g = _gushes[i];
                if (g.t >= Flowing) continue;
                float d = (g.at - eye).sqrMagnitude;
                if (d < d1) { second = first; d2 = d1; first = g; d1 = d; }
                else if (d < d2) { second = g; d2 = d; }
            }
            for (int i = 0; i < _gushes.Count; i++)
            {
                Gush g = _gushes[i];
                if (g != first && g != second)
                {
                    // Any gush that is not one of the two chosen, finished ones included, returns
                    // its sources to the pool.
                    Free(g.hiss); g.hiss = null;
                    Free(g.fall); g.fall = null;
                    continue;
                }
                if (g.hiss == null)
                {
                    g.hiss = Source(SwingSfx.Clip("hose_stream"), g.at + Vector3.up * 1.5f, 4f, SoundRange);
                    g.hissK = 0f;
                }
                if (g.fall == null)
                {
                    g.fall = Source(Resources.Load<AudioClip>("Music/rain_loop"), g.at + Vector3.up * 0.3f, 3f, 60f);
                    g.fallK = 0f;
                }
            }
        }

        AudioSource Source(AudioClip clip, Vector3 at, float near, float far)
        {
            if (clip == null) return null;
            AudioSource s;
            // Pooled sources keep their one-time setup, so only the position, clip and range are
            // set again.
            if (_sources.Count > 0) s = _sources.Pop();
            else
            {
                var go = new GameObject("Hydrant sound");
                go.transform.SetParent(transform, false);
                s = go.AddComponent<AudioSource>();
                s.playOnAwake = false;
                s.loop = true;
                s.spatialBlend = 1f;
                s.spread = 110f;
                s.dopplerLevel = 0f;
                s.rolloffMode = AudioRolloffMode.Logarithmic;
                s.priority = 110;
                s.reverbZoneMix = 0.15f;
            }
            s.transform.position = at;
            s.clip = clip;
            s.minDistance = near;
            s.maxDistance = far;
            // Starts silent; Levels fades the volume in. The random start within the first 90 % of
            // the clip keeps two hydrants out of step.
            s.volume = 0f;
            s.time = Random.Range(0f, clip.length * 0.9f);
            s.Play();
            return s;
        }

        void Free(AudioSource s)
        {
            if (s == null) return;
            s.Stop();
            s.clip = null;
            _sources.Push(s);
        }

        void Levels(Gush g, float p, float dt)
        {
            if (g.hiss == null && g.fall == null) return;
            float vol = SwingSfx.Enabled ? SwingSfx.Volume : 0f;
            // The hiss follows p^0.8 at 4 per second, fading fully in within 0.25 s. The fall
            // sound follows min(1, 1.3·p) at 1.5 per second and stays full until p drops below
            // 0.77.
            g.hissK = Mathf.MoveTowards(g.hissK, Mathf.Pow(Mathf.Clamp01(p), 0.8f), dt * 4f);
            g.fallK = Mathf.MoveTowards(g.fallK, Mathf.Clamp01(p * 1.3f), dt * 1.5f);
            if (g.hiss != null)
            {
                g.hiss.volume = 0.3f * vol * g.hissK;
                // Pitch runs from 0.88 at no pressure to 1.02 at full.
                g.hiss.pitch = 0.88f + 0.14f * Mathf.Sqrt(Mathf.Clamp01(p));
            }
            if (g.fall != null) g.fall.volume = 0.26f * vol * g.fallK;
        }

        // --------------------------------------------------------------

        void Release(int i)
        {
            // Removes the gush and returns its column, patch and sources to their pools; the
            // record itself is dropped.
            Gush g = _gushes[i];
            _gushes.RemoveAt(i);
            if (g.col != null) { PutBack(g.col); g.col = null; }
            if (g.patch != null)
            {
                g.patch.wet.SetActive(false);
                g.patch.pud.SetActive(false);
                g.patch.stub.SetActive(false);
                _patches.Push(g.patch);
                g.patch = null;
            }
            Free(g.hiss);
            Free(g.fall);
            g.hiss = g.fall = null;
        }

        void PutBack(Column c)
        {
            c.mr.enabled = false;
            c.go.SetActive(false);
            _cols.Push(c);
        }

        Column TakeColumn()
        {
            if (_cols.Count > 0)
            {
                Column old = _cols.Pop();
                old.go.SetActive(true);
                old.mr.enabled = true;
                return old;
            }
            Materials();
            int nv = Rings * (Sides + 1);
            var c = new Column { v = new Vector3[nv], c = new Color32[nv], uv = new Vector2[nv] };
            c.mesh = new Mesh { name = "Hydrant column" };
            // The vertices are rewritten every frame without recalculating bounds. The fixed 13 m
            // box centred 6 m up covers from 0.5 m below the mouth to 12.5 m above it.
            c.mesh.MarkDynamic();
            int[] tris = new int[(Rings - 1) * Sides * 6];
            int ti = 0;
            for (int r = 0; r < Rings - 1; r++)
            {
                for (int s = 0; s < Sides; s++)
                {
                    int a = r * (Sides + 1) + s;
                    int b = a + 1;
                    int d = a + Sides + 1;
                    int e = d + 1;
                    tris[ti++] = a; tris[ti++] = d; tris[ti++] = b;
                    tris[ti++] = b; tris[ti++] = d; tris[ti++] = e;
                }
            }
            c.mesh.SetVertices(c.v);
            c.mesh.SetColors(c.c);
            c.mesh.SetUVs(0, c.uv);
            c.mesh.SetTriangles(tris, 0);
            c.mesh.bounds = new Bounds(Vector3.up * 6f, new Vector3(4f, 13f, 4f));
            c.go = Holder("Hydrant column", c.mesh, _colMat, out c.mr);
            c.go.SetActive(true);
            return c;
        }

        void Materials()
        {
            // All three materials are built together on first need.
            if (_colMat != null) return;
            Shader sprites = Shader.Find("Sprites/Default");
            _colMat = new Material(sprites) { name = "Hydrant column", mainTexture = Streaks() };
            _wetMat = new Material(sprites)
            {
                name = "Hydrant wet ground",
                mainTexture = SwingStoreResponders.WetTexture(),
                color = new Color(0f, 0f, 0f, 0.34f),
            };
            Shader add = Shader.Find("Swing/Additive");
            _pudMat = new Material(add != null ? add : sprites)
            {
                name = "Hydrant puddle",
                mainTexture = SwingWeather.PuddleTex(),
                renderQueue = 3001,
            };
            // The wet ground draws before the puddle (queue 2999 before 3001), so the additive
            // puddle lies over it.
            _wetMat.renderQueue = 2999;
        }

        void Make()
        {
            // Both particle systems are built together on first emission.
            if (_drops != null) return;
            _drops = Ps("Hydrant water", 6000, false);
            var dr = _drops.GetComponent<ParticleSystemRenderer>();
            dr.renderMode = ParticleSystemRenderMode.Stretch;
            dr.velocityScale = 0.035f;
            dr.lengthScale = 1.4f;
            dr.sharedMaterial = new Material(Shader.Find("Sprites/Default"))
            {
                name = "Hydrant water",
                mainTexture = SwingStoreResponders.DropTexture(),
            };
            var dc = _drops.colorOverLifetime;
            dc.enabled = true;
            var dg = new Gradient();
            dg.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.94f), new GradientAlphaKey(0f, 1f) });
            dc.color = dg;

            _mist = Ps("Hydrant mist", 900, true);
            var mr = _mist.GetComponent<ParticleSystemRenderer>();
            mr.renderMode = ParticleSystemRenderMode.Billboard;
            mr.sortMode = ParticleSystemSortMode.Distance;
            mr.sharedMaterial = SwingSmokeSprite.Material;
            var main = _mist.main;
            main.gravityModifier = 0.05f;
            var size = _mist.sizeOverLifetime;
            size.enabled = true;
            // Mist grows from 0.6 to 2.2 times its start size over its life, fades in over the
            // first 12 % and fades out toward the end.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 2.2f));
            var mc = _mist.colorOverLifetime;
            mc.enabled = true;
            var mg = new Gradient();
            mg.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[]
                {
                    new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.12f),
                    new GradientAlphaKey(0.5f, 0.55f), new GradientAlphaKey(0f, 1f),
                });
            mc.color = mg;
            var lim = _mist.limitVelocityOverLifetime;
            lim.enabled = true;
            lim.limit = 60f;
            // Drag slows the mist, while Frame sets the world-space wind force every frame.
            lim.drag = 1.4f;
            var fo = _mist.forceOverLifetime;
            fo.enabled = true;
            fo.space = ParticleSystemSimulationSpace.World;
            var rot = _mist.rotationOverLifetime;
            rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-0.35f, 0.35f);
        }

        ParticleSystem Ps(string name, int max, bool soft)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Emission and shape are disabled, so particles appear only through Emit.
            // AlwaysSimulate keeps them moving while off screen.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            main.maxParticles = max;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startSpeed = 0f;
            main.gravityModifier = 1f;
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            var em = ps.emission;
            em.enabled = false;
            var sh = ps.shape;
            sh.enabled = false;
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.lightProbeUsage = LightProbeUsage.Off;
            r.reflectionProbeUsage = ReflectionProbeUsage.Off;
            // Only the drops get a maximum on-screen size.
            if (!soft) r.maxParticleSize = 3f;
            ps.Play();
            return ps;
        }

        /// A small tiling noise texture of streaks for the column.
        static Texture2D Streaks()
        {
            if (_streaks != null) return _streaks;
            var tex = new Texture2D(32, 64, TextureFormat.RGBA32, true) { name = "Hydrant streaks" };
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            _streaks = tex;
            var px = new Color32[32 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    float ax = x / 32f * 6.2832f;
                    float ay = y / 64f * 6.2832f;
                    // The noise is sampled on circles traced by cos and sin of each axis angle, so
                    // the texture tiles seamlessly both ways.
                    float n1 = Mathf.PerlinNoise(3f + Mathf.Cos(ax) * 2.2f, 7f + Mathf.Sin(ax) * 2.2f + Mathf.Sin(ay) * 0.35f);
                    float n2 = Mathf.PerlinNoise(11f + Mathf.Cos(ax) * 5f + Mathf.Cos(ay) * 0.6f,
                        2f + Mathf.Sin(ax) * 5f + Mathf.Sin(ay) * 0.6f);
                    float a = Mathf.Clamp01(0.42f + 0.5f * n1 + 0.35f * (n2 - 0.5f));
                    byte w = (byte)Mathf.Lerp(210f, 255f, Mathf.Clamp01(n2 * 1.3f - 0.2f));
                    px[y * 32 + x] = new Color32(w, w, 255, (byte)(a * 255f));
                }
            }
            _streaks.SetPixels32(px);
            _streaks.Apply(true);
            return _streaks;
        }

        void OnDestroy()
        {
            // Only the registered host clears the static list. The pooled objects are its children
            // and go with it.
            if (_it == this)
            {
                _it = null;
                _gushes.Clear();
            }
        }

        /// <summary>
        /// Runs before the first scene loads in each play session, so static gushes and the host
        /// reference never carry over from a previous session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh()
        {
            _gushes.Clear();
            _it = null;
        }
    }
}
