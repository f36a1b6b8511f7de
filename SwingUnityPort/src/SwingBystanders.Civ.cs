using UnityEngine;
using Swing.UnityPort;

namespace Swing.UnityPort
{
    /// <summary>
    /// The people. src NpcCityLifeDirector + NpcControl + NpcLocomotion, ported whole
    /// enough at once that the town reads alive: a budgeted population walking
    /// authored routes, crossing at lights, noticing the player, carrying work,
    /// clearing their throat, looking at what just happened, and backing off when
    /// he is fast.
    /// </summary>
    public sealed partial class SwingBystanders : MonoBehaviour
    {
        /// <summary>src: "budget divided by 2", made a knob. 8 was the source's
        /// number for a world we rebuilt 3.5x too small.</summary>
        [Tooltip("Budget divided by this many before anyone is allowed on the street. Source is 8 — that is why the city looked evacuated. 2 puts a quarter of the population in shot.")]
        [Range(1, 8)] public int castDivisor = 3;
        /// <summary>Hard ceiling on pedestrians in shot at once. Source is 28. This
        /// is the one that protects the frame rate.</summary>
        [Tooltip("Hard ceiling on pedestrians in shot at once. Source is 28. This is the one that protects the frame rate.")]
        [Range(4, 120)] public int castCap = 48;
        /// <summary>Chance a new walker is given a route that CROSSES a road at an
        /// intersection and waits for the light, instead of looping one block's
        /// frontage. 0 restores the source's behaviour.</summary>
        [Tooltip("Chance a new walker is given a route that CROSSES a road at an intersection and waits for the light, instead of looping one block's frontage. 0 restores the source's behaviour.")]
        [Range(0f, 1f)] public float crossRouteChance = 0.34f;
        /// <summary>src BYSTANDER_ACTIVE_COUNT — quiet corners to a busy street.
        /// This is a BUDGET; castDivisor decides how many of them are actually
        /// outside at any moment.</summary>
        [Tooltip("src BYSTANDER_ACTIVE_COUNT — quiet corners to a busy street. This is a BUDGET; castDivisor decides how many of them are actually outside at any moment.")]
        [Range(0, 240)] public int activeCount = 120;

        /// <summary>
        /// Capacity 240 matches the top of the activeCount range.
        /// </summary>
        readonly System.Collections.Generic.List<Civ> _civs = new System.Collections.Generic.List<Civ>(Max);
        float _motorRadius = 2.9744f;

        static readonly System.Collections.Generic.List<Civ> _posts = new System.Collections.Generic.List<Civ>(4);

        public sealed class Civ
        {
            public int id;

            // ---- locomotion ----
            public Transform root;
            public Vector3 pos, chest;
            public float facing;
            public float moveSpeed, walkPhase, idleT, panicT, hitCd;
            public float downT, shoveVX, shoveVZ;
            public float lookT, fleeDirX, fleeDirZ, slideSign, stuckT;
            public float pullAge, pullDirX, pullDirZ, pullVX, pullVZ, pullPunchWindow;
            public bool wasHeld;
            public SwingRigRagdoll rag;
            public float driverHitUntil;
            public float spawnDelay, waitT, routeAge;
            public bool routeActive, routePanic;
            public float netOwnT;
            public Vector3 fleeTarget;
            public bool hasFlee;
            public float retargetT, duckT, crouch;
            public float dodgeCarT, dodgeX, dodgeZ, watchT;
            public Vector3 duckPos, watchAt, watchPos;
            public bool fledAlert;
            public int fameMode;
            public float fameT, fameNext, fameGap;
            public float filmPose, filmWant, flashAt;
            public bool fameRolled, fearHim;
            public Transform phone, flash;
            public float scale = 1f;
            public float aimLast = -99f;
            public int crossIndex = -1;
            public int aimMode;
            public int aimLine;
            public float aimT, aimNext, aimBreak;
            public float handsUp, cower, flinch;
            public int gunMode;
            public float gunT;
            public bool gunRolled, gunGlanced;

            public SwingEnemyMesh mesh;
            public SwingBipedAnim.Memory mem;
            public Vector3[] route;
            public int routeIndex;
            public Vector3 routeExit;
            public bool hasExit;
            public float poseDt;
            public int crossGx, crossGz; // lot square an authored crossing SITS in
            public bool crossAxisZ; // axis the walk account runs along inside it
            public float kerbT; // metres of kerb closed since it spoke last
            public string state = "stand";
            public bool isDead;

            // ---- the person ----
            public bool woman;
            public SwingBipedAnim.Gait gait;
            // shirt and trousers stay shared & cached (they are wardrobe)
            public Material shirt, trousers, skin;
            public Transform head, body, legL, legR, armL, armR;

            // ---- held where he was left ----
            // src HUMAN_POSTED_RESPONSE_DIRECTOR. A witness with nothing higher to do
            // keeps his anchor.
            public bool posted;
            public Vector3 postPos;
            public float postFacing;
            public float postBackAt; // src NPC_POSTED_RESPONSE_BACK_DELAY
            public bool farOff; // src POSTED RESPONSE: lifetime_out_of_view
            public float postAwayT;
            public bool hasPostOutfit;
            public Outfit postOutfit;
            public System.Action<SwingEnemyMesh> postDress;
            // ---- in the car ----
            public bool seated, outOfCar, carried, mark, floors;
            public SwingBystanders.Side side;
            // drink-a-can / smoke-a-cigar — distant, per authored sit point
            public IDoing doing;
            public float calmPace;
            public bool laid;
            public Vector3 laidA, laidB;
        }

        /// <summary>Everything that can hit a sitting man. Split off so a car does
        /// not have to dress up as a zap to kill one.</summary>
        public struct SeatBlow
        {
            public Vector3 at;
            public float reach, force, up;
            public Vector3 dir;
            public bool lethal;
            public Harm harm;
            public bool ring, his;
            public float cost;
            public float cone;
            public string why;
            public Transform @not;
            public Civ only;

            /// <summary>How far into the blow a point of radius r sits, 0 at the
            /// centre to 1 at the edge; -1 when it is out of reach.</summary>
            public float Near(Vector3 p, float r, bool shut = false)
            {
                Vector3 off = p - at;
                float d = off.magnitude;
                if (cone > 0f)
                {
                    if (d < 0.18f || d > reach + r || dir.sqrMagnitude < 1e-6f
                        || Vector3.Dot(off, dir.normalized) < cone * d) return -1f;
                    // Inside a cone, k is plain distance over reach with no body radius taken off.
                    // The 0.01 floor keeps a zero reach from dividing by zero.
                    return Mathf.Clamp01(d / Mathf.Max(0.01f, reach));
                }
                // A shut-in target only gets the shorter ShutArc or ShutReach limit for plain
                // blows. Rings and blasts keep their full reach.
                float limit = shut && !ring && harm != Harm.Blast
                    ? Mathf.Min(reach, harm == Harm.Zap ? ShutArc : ShutReach)
                    : reach;
                // Distance is measured to the body's edge, not its centre. With reach 4, r 0.5 and
                // d 3, k is 2.5 / 4 = 0.625.
                d = Mathf.Max(0f, d - r);
                if (d > limit) return -1f;
                // k is still scaled by full reach when the shut limit is shorter, so the shut
                // limit can cut a blow off before k reaches 1.
                return reach > 0.0001f ? d / reach : 0f;
            }

            /// <summary>
            /// A ring weakens toward its edge, down to 40% at k = 1. With force 10 at k 0.5, the
            /// push is 7.
            /// </summary>
            public float ForceAt(float k) => ring ? force * Mathf.Lerp(1f, 0.4f, k) : force;

            /// <summary>
            /// A ring's lift only falls to 50% at the edge, so far bodies keep more lift than push.
            /// </summary>
            public float UpAt(float k) => ring ? up * Mathf.Lerp(1f, 0.5f, k) : up;

            public bool LethalAt(float k)
            {
                // A blast ignores the lethal flag. It kills when 1 - k is above DuckChance, so
                // only bodies nearer the centre die.
                if (harm == Harm.Blast) return 1f - k > DuckChance;
                // Car and fire hits from his side kill only through the lethal flag, never through
                // the Kills test on force.
                return lethal || (his && harm != Harm.Car && harm != Harm.Fire
                    && SwingBystanders.Kills(ForceAt(k), UpAt(k)));
            }

            /// <summary>
            /// Damage is scaled by Toughness, with 0.05 as a floor so a zero toughness cannot
            /// divide by zero. The result is then divided by 100.
            /// </summary>
            public float ManAt(float k)
                => SwingOpponentDamage.HitDamage(ForceAt(k), UpAt(k), (float?)null)
                   / Mathf.Max(0.05f, SwingOpponentDamage.Toughness) / 100f;

            /// <summary>Flat direction the blow carries a body at p.</summary>
            public Vector3 Way(Vector3 p)
            {
                // Rings and blasts carry bodies straight out from the centre. Other blows carry
                // along dir, unless dir is empty.
                Vector3 w = (ring || harm == Harm.Blast || dir.sqrMagnitude < 1e-6f) ? p - at : dir;
                w.y = 0f;
                if (w.sqrMagnitude < 1e-6f) w = dir;
                // When no flat direction is left, Vector3.down comes back. Callers then get no
                // sideways push at all.
                return w.sqrMagnitude > 1e-6f ? w.normalized : Vector3.down;
            }

            /// <summary>
            /// A shut-in target is reached only by a blast, a blow aimed at one person, or a plain
            /// straight blow that is not a car or fire.
            /// </summary>
            public bool Reaches(bool shutIn)
                => !shutIn || harm == Harm.Blast || only != null
                   || (!ring && cone <= 0f && harm != Harm.Car && harm != Harm.Fire);
        }
        public enum Harm { Blow, Web, Speed, Zap, Fire, Car, Blast }

        public enum Side { Innocent, Officer, Crook, Medic }

        public interface IDoing
        {
            bool Step(Civ c, float dt, bool panic);
            void Pose(Civ c, float dt);
            void Done(Civ c);
        }

        public struct Outfit
        {
            public int head, chest, pelvis, arms, hands, legs, feet, hair;
            public bool woman;
        }

        struct PropInfo
        {
            public float x, z, r, vx, vz, speed, mass;
            public SwingStreetProp prop;
        }

        static readonly float[] AheadTurns = { 25f, 50f, 75f, 100f };

        // ---- shared ----------------------------------------------------------------
        static readonly System.Collections.Generic.List<Transform> _crowdCars = new System.Collections.Generic.List<Transform>(64);
        static readonly System.Collections.Generic.List<Vector2> _crowdCarHalf = new System.Collections.Generic.List<Vector2>(64);
        static readonly System.Collections.Generic.List<CarThreat> _fastCars = new System.Collections.Generic.List<CarThreat>(16);
        static readonly System.Collections.Generic.Dictionary<Transform, Vector3> _carLast = new System.Collections.Generic.Dictionary<Transform, Vector3>(256);
        static int _carLastFrame = -1;

        struct CarThreat { public float x, z, vx, vz, hw; }

        static readonly float[] DuckRings = { 5f, 11f, 18f, 26f };

        static readonly System.Collections.Generic.List<PropInfo> _props = new System.Collections.Generic.List<PropInfo>(96);

        // ---- wardrobe ------------------------------------------------------------
        static readonly int[] CivSkin = { 0xF4D8C1, 0xE8C0A2, 0xD7A27F, 0xC6865F, 0x8F5A3A, 0x5F3A24 };
        static readonly int[] CivHair = { 0x0F1014, 0x2D1A10, 0x5B3B22, 0x7A5632, 0xB08557, 0x5D5F68 };
        static readonly int[] CivTops = { 0x202737, 0x2B4970, 0x3D7C47, 0xB44536, 0xE2C24A, 0xEAEFF7,
            0x7453D8, 0xEF7B2D, 0x1F9D95, 0x5A616D, 0x9D2F52, 0x436DC8 };
        static readonly int[] CivPants = { 0x1C2230, 0x30405E, 0x48618F, 0x263E2A, 0x6B5B3F, 0x7C8798,
            0x0F1117, 0x58506D, 0x6D3A2B };
        static readonly int[] CivShoes = { 0x101317, 0x283247, 0xE8ECEF, 0x5E4636, 0xB84343, 0x2D6D63 };
        static readonly int[] CivAccent = { 0xFF6B6B, 0x58DDFF, 0x8F63FF, 0xFFB347, 0x35D08D, 0xEAEFF7 };

        // shared, so 180 people wearing the same swatch are one Material, not 180.
        static readonly System.Collections.Generic.Dictionary<int, Material> _matCache = new System.Collections.Generic.Dictionary<int, Material>();
        static readonly float[] Insets = { 18f, 11f, 25f, 7f, 32f };

        // ---- SwingWitness -------------------------------------------------------
        static readonly RaycastHit[] _sightHits = new RaycastHit[24];

        static readonly System.Collections.Generic.Dictionary<object, float> _seatCd = new System.Collections.Generic.Dictionary<object, float>(32);
        static readonly System.Collections.Generic.List<object> _seatCdGone = new System.Collections.Generic.List<object>(32);

        public static float SlamGore = 0.5f;
        public static float AimCalmAfter = 2.2f;
        public static float AimCatchReach = 10f;
        static float _aimShotAt = -99f;
        static float _aimVoiceAt = -99f;
        static readonly string[] HandsFirst = { "dontshoot", "okay", "notme" };
        static readonly string[] HandsMore = { "please", "take", "okay", "notme", "dontshoot", "please" };
        static readonly string[] CowerLines = { "dontshoot", "please", "notme" };
        static int _womenPlead = -1;

        // src FACT_SAW_CRIME / FACT_FAME — the other half of the crime.
        public static bool FameOn = true;
        /// <summary>src FACT_FAME_FULL_RADIUS 6 / NPC_FAME_MAX_OPEN_RADIUS 10 /
        /// NPC_FAME_RETURN_RADIUS 35 / FACT_FAME_FANS_TARGET 6</summary>
        public static float FameFullAt = 6f;
        public static float FameReach = 35f;
        public static float FameFansMost = 6f;

        public static float GunReach = 25f;
        public static float HearReach = 30f;
        public static float GunReactsPerSecond = 4f;
        public static int GunScanPerFrame = 16;
        public static int GunRaysPerFrame = 3;
        public static float GunVoiceGap = 3f;
        public static float GunForgetAfter = 6f;
        public static float GunDrawnFor = 4f;
        /// <summary>src NPC_SIGHT_TURN_MIN_DISTANCE 5 / NPC_LIFETIME_NEVER_SEEN
        /// ~0.12s</summary>
        public static float GlanceReach = 5f;
        static float _gunOutAt = -99f, _gunHeardAt = -99f;
        static float _gunVoiceAt = -99f, _gunDrawnAt = -99f;
        static readonly string[] SeenMen = { "aim_civ_seen", "aim_civ_isthat", "aim_civ_omg", "aim_civ_nono" };
        static readonly string[] SeenWomen = { "aim_civw_seen", "aim_civw_isthat", "aim_civw_omg", "aim_civw_nono" };
        static int _seenMen = -1, _seenWomen = -1;

        /// <summary>One frame of a walker who has seen the gun. True while the
        /// reaction owns his pose this frame.</summary>
        bool GunStep(Civ c, float dt)
        {
            if (c.gunMode == 0) return false;
            // Aiming, panic, being posted, any state but "stand", or a running activity all
            // outrank the gun stare and cancel it for good.
            if (c.aimMode != 0 || c.panicT > 0.02f || c.posted || c.state != "stand" || c.doing != null)
            {
                c.gunMode = 0;
                return false;
            }

            // an alarm close by outranks a stare
            if (_alertT > 0f)
            {
                float ax = c.pos.x - _alertX, az = c.pos.z - _alertZ;
                // An alarm's reach grows with its level. Level 1 gives 145 + 55 = 200.
                float alertReach = 145f + _alertLevel * 55f;
                if (ax * ax + az * az < alertReach * alertReach)
                {
                    c.gunMode = 0;
                    return false;
                }
            }

            float now = Time.time;
            float toX = _gunHim.x - c.pos.x, toZ = _gunHim.z - c.pos.z;
            float dist = Mathf.Sqrt(toX * toX + toZ * toZ);
            // This floor keeps the away direction below from dividing by zero.
            if (dist < 0.001f) dist = 0.001f;

            // a shot close by turns the stare into a bolt
            if (now - _aimShotAt < 0.25f && dist < 45f * U)
            {
                c.gunMode = 0;
                AimBolt(c, Random.value < 0.4f);
                _gunRuns++;
                return false;
            }

            float sinceOut = now - _gunOutAt;
            c.gunT -= dt;

            // Mode 3 is walking off. It ends after 3 s or out past reach + 12. The walk-off is
            // issued again while the route is still running or the exit lies on his side, which
            // shows as a positive dot product.
            if (c.gunMode == 3)
            {
                if (sinceOut > 3f || dist > (GunReach + 12f) * U)
                {
                    c.gunMode = 0;
                    return false;
                }
                float exX = c.routeExit.x - c.pos.x, exZ = c.routeExit.z - c.pos.z;
                bool stillTowardHim = !c.hasExit
                    || (c.route != null && c.routeIndex < c.route.Length)
                    || exX * toX + exZ * toZ > 0f;
                if (stillTowardHim && c.gunT <= 0f) GunWalkOff(c);
                return false;
            }

            // Mode 3 has already returned above, so this loss test only covers the stare,
            // back-away and film modes.
            bool lost = sinceOut > 1.5f || dist > (GunReach + 10f) * U;
            // Line of sight is checked once every 30 frames, staggered by id so the rays spread
            // over frames. Positions are divided by U before they go to SwingWitness.
            if (!lost && (Time.frameCount + c.id) % 30 == 0)
                lost = !SwingWitness.Clear(c.pos / U + Vector3.up * 1.6f, _gunHim / U + Vector3.up * 1.4f);
            if (lost)
            {
                GunEnd(c);
                return false;
            }

            // The timer is set only on entering mode 2. Staying close does not keep resetting it.
            if (dist < 4.5f * U && c.gunMode != 2)
            {
                c.gunMode = 2;
                c.gunT = ShutArc;
            }

            if (c.gunT <= 0f)
            {
                // Frac01 of the id is fixed per person, so the same walker always picks walking
                // off over going back the same way.
                if (c.gunMode == 2 || dist < 12f * U || Frac01(c.id * 0.917f) < 0.55f)
                {
                    GunWalkOff(c);
                    _gunAways++;
                }
                else
                {
                    GunEnd(c);
                }
                return false;
            }

            // stop and turn to look at him
            c.moveSpeed += -c.moveSpeed * Mathf.Min(1f, dt * 8f);
            // The turn is wrapped into -π..π so he always turns the short way round.
            float turn = Mathf.Repeat(Mathf.Atan2(toX, toZ) - c.facing + Mathf.PI, 2f * Mathf.PI) - Mathf.PI;
            c.facing += turn * Mathf.Min(1f, dt * (c.gunMode == 2 ? 6f : 4f));
            // Walk phase keeps ticking while he stands still, so the gait stays alive.
            c.walkPhase = Mathf.Repeat(c.walkPhase + dt * DuckChance, 1f);

            if (c.gunMode == 2)
            {
                // backing away, facing him
                float back = CivShoulder * c.scale;
                float awayX = -toX / dist, awayZ = -toZ / dist;
                float nx = c.pos.x + awayX * back * dt;
                float nz = c.pos.z + awayZ * back * dt;
                // Each axis is tested on its own, so a blocked axis still lets him slide along the
                // other.
                if (WalkerFree(nx, c.pos.z, c.pos.y, true)) c.pos.x = nx;
                if (WalkerFree(c.pos.x, nz, c.pos.y, true)) c.pos.z = nz;
                // Height is snapped to the street after every move so he does not float or sink on
                // slopes.
                c.pos.y = SwingCityBoxes.StreetSurfaceHeightAt(c.pos.x, c.pos.z);
            }
            else if (c.gunMode == 4)
            {
                c.filmWant = 1f;
            }
            return true;
        }

        void SayGun(Civ c, int line)
        {
            float now = Time.time;
            // The gun voice also waits 1.2 s after any aim line. Both stamps are set, so neither
            // kind of line speaks over the other.
            if (now - _gunVoiceAt < GunVoiceGap || now - _aimVoiceAt < 1.2f) return;
            _gunVoiceAt = now;
            _aimVoiceAt = now;

            // Only the first take is checked. When it is absent, a gasp plays half the time
            // instead of a line.
            bool recorded = c.woman
                ? Recorded(ref _seenWomen, "SFX/aim_civw_seen_1")
                : Recorded(ref _seenMen, "SFX/aim_civ_seen_1");
            if (!recorded)
            {
                if (Random.value < 0.5f) SwingSfx.CivGasp(ChestOf(c));
                return;
            }
            // The take number runs 1 to 3, picked from the id. Masking with int.MaxValue keeps a
            // negative id from giving a negative take.
            SwingSfx.SceneTake((c.woman ? SeenWomen : SeenMen)[line], 1 + (c.id & int.MaxValue) % 3, ChestOf(c), 0.9f, 5f);
        }

        static bool Recorded(ref int has, string path)
        {
            // -1 means not checked yet. The clip is loaded once, and the answer is cached as 1
            // (present) or 0 (absent).
            if (has < 0) has = Resources.Load<AudioClip>(path) != null ? 1 : 0;
            return has == 1;
        }
    }
}
