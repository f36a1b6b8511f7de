/*
 * Steers a Verlet ragdoll, reached through ISwingRagBody, by adding per-node impulses each step
 * and position corrections after the body moves. Begin and Hold set up the fifteen-slot humanoid,
 * whose slots map to body nodes through _m; Tick then runs Balance, Fall, Down or Held, and Limits
 * applies distance, knee and elbow limits, carrier pins and the hand grip. BeginPlan and
 * BeginActive store a SwingBodyPlan in _plan instead, which sends Tick to PlanTick and Limits to
 * PlanLimits. BeginActive also sets Mode.Active, so each step runs ActiveTick and ActiveLimits,
 * with ActivePose supplying the target shape and Reflexes reshaping it by phase. The step length
 * in _h, the water state set by Water and Dry, and the Recovered flag are shared by both paths,
 * and a Begin call is expected before any Tick.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    /// Drives a Verlet ragdoll. A fifteen joint figure gets Balance, Fall, Down and Held; a body
    /// plan of any shape gets a simple plan recovery or the Active controller.
    public sealed class SwingRagdollBrain
    {
        /// <summary>
        /// Off leaves Tick doing only its impact, water and timer work; Balance, Fall, Down and
        /// Held drive the humanoid; Active runs ActiveTick. BeginPlan also uses Fall for its
        /// knocked or dead recovery, so on the plan path Fall only means that PlanTick's recovery
        /// is running.
        /// </summary>
        public enum Mode { Off, Balance, Fall, Down, Held, Active }

        /// <summary>
        /// Phases of the Active controller, advanced by Phase. A hit starts in Knock, which times
        /// out into Air. Contact in Air, or a falling contact in Knock, lands into Landed, which
        /// then picks Down or Rise. Rise, Air with airRecover, and the long Down timeout end in
        /// Done with Recovered set. Being off the ground long enough in Landed, Down or Rise
        /// returns to Air.
        /// </summary>
        public enum ActivePhase { Knock, Air, Landed, Down, Rise, Done }

        /// <summary>
        /// Each plan node gets one role from RoleOf. The role's integer value indexes the per-role
        /// arrays of ActiveSpec (s, z, amax and bend), so RoleN must equal the number of values
        /// here.
        /// </summary>
        public enum Role { Root, Spine, Neck, Head, Prox, Mid, Dist, Foot, Tail, TailTip, WingTip, Fin, Snout }

        public const int RoleN = 13;
        /// <summary>
        /// Indices into ActiveSpec.mass, as returned by GroupOf. 0 is the plan's front trunk node,
        /// 1 the root or back trunk node, and 2 the trunk nodes in between. 3 covers neck, head and
        /// limb nodes LimbTop cannot trace; 4 and 5 are limbs hung from the front node and from
        /// other trunk nodes; 6 is tails and fins. MassN is the count and the shortest gauge
        /// ActiveMasses accepts.
        /// </summary>
        public const int MassChest = 0;
        public const int MassPelvis = 1;
        public const int MassSpine = 2;
        public const int MassHead = 3;
        public const int MassFore = 4;
        public const int MassHind = 5;
        public const int MassTail = 6;
        public const int MassN = 7;

        /// <summary>
        /// Slot numbers of the fifteen-joint figure. The humanoid code reads and writes node
        /// _m[slot] through P, so a map given to Begin or Hold needs a body node for every slot
        /// from 0 to Joints minus 1.
        /// </summary>
        public const int Pelvis = 0;
        public const int Chest = 1;
        public const int Head = 2;
        public const int ShL = 3;
        public const int ElL = 4;
        public const int HaL = 5;
        public const int ShR = 6;
        public const int ElR = 7;
        public const int HaR = 8;
        public const int HipL = 9;
        public const int KnL = 10;
        public const int FtL = 11;
        public const int HipR = 12;
        public const int KnR = 13;
        public const int FtR = 14;
        public const int Joints = 15;

        /// <summary>
        /// Begin puts a living body straight into Fall rather than Balance when the hit force it is
        /// given is above this.
        /// </summary>
        public const float TooHardToStand = 95f;

        /// <summary>
        /// WaterDrag is a rate per second, used as 1 - exp(-WaterDrag*h). LiveLift and DeadLift
        /// scale the upward water push for bodies that still move and for limp ones. WaterMotor,
        /// WaterPace and WaterFight pull the held motors, the held noise clock and the struggle
        /// toward those fractions as _wet approaches 1.
        /// </summary>
        private const float WaterDrag = 3f;
        private const float LiveLift = 1.04f;
        private const float DeadLift = 0.94f;
        private const float WaterMotor = 0.55f;
        private const float WaterPace = 0.5f;
        private const float WaterFight = 0.3f;
        /// <summary>
        /// Upper clamp, in degrees, on the head-levelling swing in Reflexes; the lower clamp there
        /// is -45.
        /// </summary>
        private const float WrongWayCeiling = 45f;

        /// <summary>
        /// The _a fields hold the Active controller's state; BeginActive resets most of them, and
        /// ActiveTick, Phase and Reflexes advance them each step.
        /// </summary>
        private ActiveSpec _aSpec;
        private ActivePhase _aPhase;
        private Quaternion _aQ = Quaternion.identity;
        private Vector3 _aUp = Vector3.up, _aFwd = Vector3.forward;
        private Role[] _aRole;
        private int[] _aTop, _aFoot;
        /// <summary>
        /// _aLocal is the smoothed target pose as body-frame offsets, set by ActivePose. _aMod is
        /// its per-step copy after Reflexes, shifted so its mass-weighted mean is zero, and is what
        /// ActiveTick steers each node toward.
        /// </summary>
        private Vector3[] _aLocal, _aMod;
        private float[] _aMin, _aGy;
        private float[] _aSign;
        private Vector3[] _aHinge;
        /// <summary>
        /// _aL and _aG are the scaled length and gravity from BeginActive. _aT = sqrt(_aL/_aG) is
        /// the time unit that phase durations are measured in, _aW0 is the base spring frequency,
        /// and _aPt is the time spent in the current phase.
        /// </summary>
        private float _aL, _aG, _aT, _aW0, _aPt;
        private float _aEnvFrom, _aHitK;
        private float _aImpactFor, _aImpactAt;
        private float _aSteady, _aAirFor, _aOffFor, _aDownFor, _aRiseFor;
        /// <summary>
        /// _aStandCom is the standing COM height passed to ActivePose; _aTHit is the predicted time
        /// until the COM falls to stand height, starting at 9 until the first tick.
        /// </summary>
        private float _aStandCom, _aTHit = 9f;
        private int _aFeetDown, _aDown;
        private Vector3 _aC, _aVc, _aOmega;
        private float _aComH, _aMtot;
        public float ALanding { get; private set; }
        public float ALandedAt { get; private set; } = -9f;
        /// <summary>
        /// _aLandUp keeps the body's up.y at the last landing. _aRollSide is the side (±1) the body
        /// tries to roll toward while down. _aBestUp and _aBestAt track the best uprightness
        /// reached and when, so the side can flip if no progress is made.
        /// </summary>
        private float _aLandUp = 1f, _aRollSide = 1f, _aBestUp = -1f, _aBestAt;
        private float _aTipFor;
        public float AErrRms { get; private set; }
        public float AErrMax { get; private set; }
        /// <summary>
        /// Scales the righting and follow terms in ActiveTick; BeginActive resets it to 1, and 0
        /// turns both off.
        /// </summary>
        public float assist = 1f;
        private float[] _aMass;
        private Vector3[] _aDv;
        private Vector3[] _aR, _aV;
        private bool _aHaveQ, _aPosed;
        /// <summary>
        /// While true, ActiveTick skips Phase and uses air settings with no righting or ground
        /// support, leaving the caller to move the body with pins, follow and node accelerations.
        /// </summary>
        public bool activeControlled;
        private bool[] _aPinOn;
        private Vector3[] _aPinAt;
        /// <summary>
        /// Per-node gain multipliers for spring and damping, eased toward the _To values at _aRate
        /// per second; SetStrength creates them at 1.
        /// </summary>
        private float[] _aGain, _aKd, _aGainTo, _aKdTo, _aRate;
        private Vector3 _aFollowAt, _aFollowV;
        private float _aFollowRate;
        private Vector3[] _aExtra;
        private bool[] _aOn;
        private Vector3[] _aOver, _aMotor;
        private float[] _aOverW, _aOverTo, _aOverRate;

        public Mode mode;
        internal SwingBodyImpacts.Ears ears;
        public bool Recovered;
        public bool alive;

        /// <summary>
        /// Slot-to-node map for the humanoid. It is null while a plan is in use, and Tick, Limits
        /// and P all rely on it being set.
        /// </summary>
        private int[] _m;
        /// <summary>
        /// Each slot's offset from the pelvis at Begin, in world axes.
        /// </summary>
        private readonly Vector3[] _rest = new Vector3[Joints];
        private float _stand, _leg, _arm, _neck;
        private float _t, _groundedFor, _force;
        private Vector3 _fallDir, _hitLocal;
        private int _hurtLeg = -1;
        private Limit[] _limits;
        private AngleLimit[] _angleLimits;
        /// <summary>
        /// Last step length, saved by Tick and PlanTick; Motor, PMotor, Quiet and the ground
        /// friction divide by it.
        /// </summary>
        private float _h = 0.016666668f;
        /// <summary>
        /// Motor multiplier set each step from the config switch for the current mode; 0 silences
        /// every Motor call.
        /// </summary>
        private float _motorK = 1f;

        /// <summary>
        /// Set by callers. In Fall, Reach moves a hand toward this point and starts a grip when the
        /// hand gets close. coverHead makes Reach guard the head instead when there is no reach
        /// target.
        /// </summary>
        public Vector3? reachAt;
        public bool coverHead;
        private Vector3 _gripAt;
        private float _gripFor;
        private int _gripHand = HaR;
        /// Straight after a grip there is no reach at all for this long.
        private float _reachRest;

        /// <summary>
        /// Carrier frame and shapes from HoldFrame. _hAt is where the pelvis is pinned; _hBodyA to
        /// _hBodyB with _hBodyR is a capsule, and _hHead with _hHeadR a sphere, that limbs are
        /// pushed out of.
        /// </summary>
        private Vector3 _hAt, _hRight = Vector3.right, _hUp = Vector3.up, _hFwd = Vector3.forward;
        private Vector3 _hBodyA, _hBodyB, _hHead;
        private float _hBodyR, _hHeadR;
        private float _hSeed, _hFight;
        private float _thigh, _shin;
        private bool _hFramed;
        /// <summary>
        /// _restL is the rest pose in a sideways, up, across frame built by Hold; HeldPose maps it
        /// into the carrier frame to fill _hT, the per-slot targets.
        /// </summary>
        private readonly Vector3[] _restL = new Vector3[Joints];
        private readonly Vector3[] _hT = new Vector3[Joints];
        public float heldWill = 1f;

        /// <summary>
        /// NaN means dry. Water sets the surface height and InWater tests for a number, so any
        /// finite value counts as being in water.
        /// </summary>
        private float _wTop = float.NaN;
        private float _wBed;
        private float _wet;
        private float _hClock;
        /// <summary>
        /// Seconds of struggle left after Surfaced. HeldPose treats it as full struggle until it
        /// drops below 0.6, then fades it to nothing.
        /// </summary>
        private float _burst;
        private Vector3 _wFlow;
        public float wetOut;
        /// <summary>
        /// Multiplies heldWill for the held motors and struggle; Hold resets it to 1.
        /// </summary>
        public float breathWill = 1f;

        /// <summary>
        /// Plan path state. _pRest holds each node's offset from node 0 in the body frame at
        /// BeginPlan, _pGive how long each node keeps that shape after death, _pMin the minimum
        /// pair distances, and _pCut which nodes are cut away from the main body.
        /// </summary>
        private SwingBodyPlan _plan;
        private Vector3[] _pRest;
        private float[] _pGive;
        private float[] _pMin;
        private bool[] _pCut;
        private float _pStand, _pDown, _pSteady;
        private float _pUpT = -1f;
        private bool _pKnock;
        private Vector3 _pGripAt;
        private float _pGripFor;
        private int _pGripK = -1;
        /// <summary>
        /// Frame number of the last GripPlan call; BeginPlan keeps a grip only when it was set in
        /// the same frame.
        /// </summary>
        private int _pGripSet = -1;
        /// <summary>
        /// True when BeginPlan found the root well above its stand height; such a body gets no
        /// standing push while dead.
        /// </summary>
        private bool _pAloft;
        private Vector3 _pFwd;
        /// <summary>
        /// Replaces the city ground query for plan bodies when set. It is called with a position
        /// and a radius and is expected to return a height.
        /// </summary>
        public System.Func<Vector3, float, float> PlanGround;
        /// <summary>
        /// Piece id per node from PlanPieces; once set, pair limits compare ids instead of cut
        /// flags.
        /// </summary>
        private int[] _pPiece;

        /// <summary>
        /// Slots pushed out of the carrier's body and head in HeldPins. Pelvis and hips are left
        /// out because HeldPins moves them toward their targets directly.
        /// </summary>
        private static readonly int[] KeepOut = { Chest, Head, ShL, ElL, HaL, ShR, ElR, HaR, KnL, FtL, KnR, FtR };

        public SwingRagdollBrain() { }

        /// <summary>
        /// Tuning for the Active controller. Per role, s scales the spring frequency, z is the
        /// damping ratio, amax caps acceleration as a multiple of gravity, and bend is the joint
        /// bend ceiling in degrees. airK, standK and hitDrop are stiffness envelopes and the right*
        /// values shape the righting response. knockFor and impactFor are in units of the body's
        /// time scale; downMost and riseMost are in seconds.
        /// </summary>
        public sealed class ActiveSpec
        {
            public string name = "";
            public readonly float[] s = new float[RoleN], z = new float[RoleN], amax = new float[RoleN], bend = new float[RoleN];
            public float massRatio = 10f, stiff = 25f;
            public float airK = 0.85f, standK = 1.05f;
            public float rightAir = 5f, rightGround = 2.5f, rightTau = 0.45f, rightMax = 2.6f, yawDamp = 0.35f;
            public float hitDrop = 0.18f, knockFor = 1.2f, impactLimb = 0.4f, impactFor = 0.85f;
            public float reach = 1f, headLevel = 0.6f, tailSwing = 1f, scramble = 1f;
            public float hyper = 8f;
            public float mu = 0.55f;
            public float downMost = 5f, riseMost = 4f, outFor = 0.55f;
            public float[] mass;
            public float wings, thrash;
            public bool airRecover, noRise;
            /// <summary>
            /// Sets all four per-role values and returns the same spec, so calls can be chained.
            /// </summary>
            public ActiveSpec R(SwingRagdollBrain.Role r, float s_, float z_, float amax_, float bend_)
            { int i = (int)r; s[i] = s_; z[i] = z_; amax[i] = amax_; bend[i] = bend_; return this; }
        }

        /// <summary>
        /// Three slots, with b as the hinge. refSign records which way the joint bent at Begin
        /// relative to the sideways axis, so AngleLimits can tell when a knee bends backward.
        /// </summary>
        private struct AngleLimit
        {
            public int a, b, c;
            public float refSign;
        }

        /// <summary>
        /// Two slots that Limits keeps at least min apart.
        /// </summary>
        private struct Limit
        {
            public int a, b;
            public float min;
        }

        /// <summary>
        /// Trunk, neck, head, fin, tail and foot parts map directly. Other parts walk up through
        /// Leg and Wing parents for at most eight steps, counting them in depth, and reaching a
        /// Head or Neck ancestor gives Snout. A leg joined to a non-limb parent has depth 0 and is
        /// Prox, its child is Mid at depth 1, and deeper nodes are Dist. Wings past the first are
        /// Mid if they have a child and WingTip if not.
        /// </summary>
        public static Role RoleOf(SwingBodyPlan p, int k)
        {
            SwingBodyPlan.Part part = p.Parts[k];
            int parent = p.Parent[k];
            switch (part)
            {
                case SwingBodyPlan.Part.Trunk: return parent >= 0 ? Role.Spine : Role.Root;
                case SwingBodyPlan.Part.Neck: return Role.Neck;
                case SwingBodyPlan.Part.Head: return Role.Head;
                case SwingBodyPlan.Part.Fin: return Role.Fin;
                case SwingBodyPlan.Part.Tail: return HasChild(p, k) ? Role.Tail : Role.TailTip;
                case SwingBodyPlan.Part.Foot: return Role.Foot;
            }
            int depth = 0;
            for (int i = k; i >= 0 && depth < 8; depth++)
            {
                int up = p.Parent[i];
                if (up < 0) break;
                SwingBodyPlan.Part pp = p.Parts[up];
                if (pp == SwingBodyPlan.Part.Head || pp == SwingBodyPlan.Part.Neck) return Role.Snout;
                if (pp != SwingBodyPlan.Part.Leg && pp != SwingBodyPlan.Part.Wing) break;
                i = up;
            }
            if (part == SwingBodyPlan.Part.Wing)
                return depth == 0 ? Role.Prox : HasChild(p, k) ? Role.Mid : Role.WingTip;
            return depth == 0 ? Role.Prox : depth == 1 ? Role.Mid : Role.Dist;
        }

        /// <summary>
        /// Linear scan for any node whose parent is k.
        /// </summary>
        private static bool HasChild(SwingBodyPlan p, int k)
        {
            for (int i = 0; i < p.Count; i++) if (p.Parent[i] == k) return true;
            return false;
        }

        /// <summary>
        /// Walks up from a Leg, Foot or Wing node to the highest node in its run of Leg and Wing
        /// parents, which is the one joined to a non-limb parent. Returns -1 for a non-limb node,
        /// for a chain that reaches a root, or after more than eight steps.
        /// </summary>
        private static int LimbTop(SwingBodyPlan p, int k)
        {
            for (int i = k, s = 0; i >= 0 && s++ < 8; )
            {
                SwingBodyPlan.Part part = p.Parts[i];
                if (part != SwingBodyPlan.Part.Leg && part != SwingBodyPlan.Part.Foot && part != SwingBodyPlan.Part.Wing) return -1;
                int up = p.Parent[i];
                if (up < 0) return -1;
                SwingBodyPlan.Part pp = p.Parts[up];
                if (pp != SwingBodyPlan.Part.Leg && pp != SwingBodyPlan.Part.Wing) return i;
                i = up;
            }
            return -1;
        }

        /// <summary>
        /// Trunk nodes split by position: the plan's front node is group 0, a parented node other
        /// than back is 2, and the root or back is 1. A limb takes its group from what its top
        /// joint hangs from: the front node gives 4, a trunk node or no parent gives 5, and any
        /// other part gives 4. Limbs that LimbTop cannot trace fall into 3.
        /// </summary>
        private static int GroupOf(SwingBodyPlan p, int k)
        {
            switch (p.Parts[k])
            {
                case SwingBodyPlan.Part.Trunk:
                    return k == p.front ? 0 : (p.Parent[k] >= 0 && k != p.back ? 2 : 1);
                case SwingBodyPlan.Part.Neck:
                case SwingBodyPlan.Part.Head: return 3;
                case SwingBodyPlan.Part.Tail:
                case SwingBodyPlan.Part.Fin: return 6;
            }
            int top = LimbTop(p, k);
            if (top < 0) return 3;
            int par = p.Parent[top];
            return par == p.front ? 4 : (par < 0 || p.Parts[par] == SwingBodyPlan.Part.Trunk) ? 5 : 4;
        }

        /// Share based mass. A null or short gauge falls back to the inverse of the authored weights.
        public static void ActiveMasses(SwingBodyPlan p, ActiveSpec spec, float[] wOut)
        {
            // With a full gauge, each group's kilograms are split among its nodes by share: a
            // group of 8 kg with shares 1 and 3 gives 2 and 6. A missing or zero group mass uses
            // 0.02. The final step writes inverse weights scaled so the heaviest node gets 0.08,
            // with light nodes clamped so no weight exceeds max(1.5, massRatio) times that.
            int n = p.Count;
            float[] m = new float[n];
            if (spec.mass != null && spec.mass.Length >= MassN)
            {
                float[] sum = new float[MassN];
                for (int i = 0; i < n; i++) sum[GroupOf(p, i)] += Mathf.Max(1e-4f, p.Share[i]);
                for (int i = 0; i < n; i++)
                {
                    int g = GroupOf(p, i);
                    float kg = spec.mass[g] > 0f ? spec.mass[g] : 0.02f;
                    m[i] = kg * Mathf.Max(1e-4f, p.Share[i]) / Mathf.Max(1e-4f, sum[g]);
                }
            }
            else for (int i = 0; i < n; i++) m[i] = 1f / Mathf.Max(1e-3f, p.W[i]);
            float mx = 0f; for (int i = 0; i < n; i++) mx = Mathf.Max(mx, m[i]);
            // Example: massRatio 10 and a heaviest mass of 5 give a floor of 0.5, so a 0.1 node
            // gets 0.08·5/0.5 = 0.8, the same as a 0.5 node.
            float floor = mx / Mathf.Max(1.5f, spec.massRatio);
            for (int i = 0; i < n; i++) wOut[i] = 0.08f * mx / Mathf.Max(floor, m[i]);
        }

        public ActivePhase APhase => _aPhase;
        public Vector3 ACom => _aC;
        public Vector3 AComVel => _aVc;
        public Vector3 AUp => _aUp;
        public Vector3 AFwd => _aFwd;
        public Vector3 AOmega => _aOmega;
        public float AComHeight => _aComH;
        public float AStandHeight => _aStandCom;
        public float AT => _aT;
        public ActiveSpec ASpec => _aSpec;
        /// <summary>
        /// AFf is the ground support strength and AEnv the stiffness envelope used by the last
        /// ActiveTick; APoseStand is the depth of the lowest foot below the origin in the latest
        /// pose.
        /// </summary>
        public float AFf { get; private set; }
        public float AEnv { get; private set; }
        public float APoseStand { get; private set; }

        /// knock is the hit strength, 0 off a stumble, 1 off a heavy blow.
        public void BeginActive(ISwingRagBody b, SwingBodyPlan plan,
                                ActiveSpec spec, float L, float g, float knock)
        {
            // Clearing _m sends Tick and Limits down the plan path. mode becomes Active only at
            // the end, after every buffer is ready.
            _plan = plan;
            _m = null;
            _aSpec = spec;
            alive = true;
            Recovered = false;
            reachAt = null;
            coverHead = false;
            _gripFor = 0f;
            if (ears != null) ears.Begun();
            int n = plan.Count;
            // Buffers are reused when the node count is unchanged and reallocated otherwise, so
            // the cut flags are cleared explicitly.
            if (_pRest == null || _pRest.Length != n) { _pRest = new Vector3[n]; _pGive = new float[n]; _pCut = new bool[n]; }
            for (int k = 0; k < n; k++) _pCut[k] = false;
            _pPiece = null;
            if (_aRole == null || _aRole.Length != n) { _aRole = new Role[n]; _aTop = new int[n]; _aLocal = new Vector3[n]; _aMod = new Vector3[n]; _aGy = new float[n]; _aSign = new float[n]; _aMass = new float[n]; _aDv = new Vector3[n]; _aR = new Vector3[n]; _aV = new Vector3[n]; }
            // Roles and limb tops are computed once here; Reflexes and ActiveTick read them every
            // step.
            for (int k = 0; k < n; k++) { _aRole[k] = RoleOf(plan, k); _aTop[k] = LimbTop(plan, k); _aSign[k] = 0f; }
            if (_aHinge != null) for (int k = 0; k < _aHinge.Length; k++) _aHinge[k] = Vector3.zero;
            int pairs = plan.LimitPairs != null ? plan.LimitPairs.Length : 0;
            if (_aMin == null || _aMin.Length != pairs) _aMin = new float[pairs];
            // Minimum pair distances come from the pose at this call times each LimitK, so the
            // pose at BeginActive sets every pair's floor.
            for (int k = 0; k < pairs; k++)
            {
                Vector3Int pr = plan.LimitPairs[k];
                _aMin[k] = plan.LimitK[k] * Vector3.Distance(b.NodePos(pr.x), b.NodePos(pr.y));
            }
            _aFoot = plan.feet ?? new int[0];
            // With L and g at their floor of 1, _aL and _aG are both 6.76, so _aT is 1, and stiff
            // 25 gives _aW0 = sqrt(25·6.76/6.76) = 5.
            _aL = Mathf.Max(0.2f, L) * 6.76f;
            _aG = Mathf.Max(1f, g) * 6.76f;
            _aT = Mathf.Sqrt(_aL / _aG);
            _aW0 = Mathf.Sqrt(Mathf.Max(1f, spec.stiff) * _aG / _aL);
            _t = 0f; _groundedFor = 0f; _aPt = 0f;
            _aHitK = Mathf.Clamp01(knock);
            // The stiffness envelope starts between airK and hitDrop according to knock: knock 0.5
            // with airK 0.85 and hitDrop 0.18 starts at 0.515. Knocks of 0.05 or less skip Knock
            // and start in Air.
            _aEnvFrom = Mathf.Lerp(spec.airK, spec.hitDrop, _aHitK);
            _aPhase = knock > 0.05f ? ActivePhase.Knock : ActivePhase.Air;
            _aImpactFor = 0f; _aImpactAt = -9f;
            _aSteady = _aAirFor = _aOffFor = _aDownFor = _aRiseFor = 0f;
            _aStandCom = 0f; _aTHit = 9f;
            _aQ = Quaternion.identity; _aHaveQ = false; _aPosed = false;
            ALanding = 0f; _aLandUp = 1f; _aBestUp = -1f; _aBestAt = 0f; _aTipFor = 0f;
            activeControlled = false; _aFollowRate = 0f;
            assist = 1f;
            // Pins, gain ramps and overrides left from a previous run are cleared only if those
            // arrays exist; their setters create them lazily.
            if (_aPinOn != null) for (int k = 0; k < _aPinOn.Length; k++) _aPinOn[k] = false;
            if (_aGain != null) for (int k = 0; k < _aGain.Length; k++) { _aGain[k] = _aGainTo[k] = 1f; _aKd[k] = _aKdTo[k] = 1f; _aRate[k] = 0f; }
            if (_aOverW != null) for (int k = 0; k < _aOverW.Length; k++) _aOverW[k] = _aOverTo[k] = 0f;
            // The target pose stays zero until ActivePose is called, and ActivePose also runs
            // Reflexes to build _aMod.
            for (int k = 0; k < n; k++) _aLocal[k] = _aMod[k] = Vector3.zero;
            mode = Mode.Active;
        }

        /// <summary>
        /// Holds node k at atSource on each ActiveLimits call while on is set; an out-of-range k or
        /// a missing plan is ignored. Buffers are sized to the plan on first use.
        /// </summary>
        public void ActivePin(int k, Vector3 atSource, bool on)
        {
            if (_plan == null || k < 0 || k >= _plan.Count) return;
            if (_aPinOn == null || _aPinOn.Length != _plan.Count) { _aPinOn = new bool[_plan.Count]; _aPinAt = new Vector3[_plan.Count]; }
            _aPinOn[k] = on;
            _aPinAt[k] = atSource;
        }

        /// <summary>
        /// Changes the spring gain only; damping returns to 1 and both take effect at once.
        /// </summary>
        public void ActiveGain(int k, float mul, bool chain)
        { SetStrength(k, mul, 1f, 0f, chain); }

        /// <summary>
        /// A negative k applies to every node; otherwise to k, plus every node i for which
        /// _plan.Under(i, k) holds when chain is set. blend is in seconds and sets a rate of
        /// 1/blend, which ActiveTick eases with 1 - exp(-3·rate·h), about 95 percent of the way
        /// after blend seconds. A blend at or below 1e-4 snaps.
        /// </summary>
        public void SetStrength(int k, float kp, float kd, float blend, bool chain)
        {
            if (_plan == null || k >= _plan.Count) return;
            int n = _plan.Count;
            if (_aGain == null || _aGain.Length != n) { _aGain = new float[n]; _aKd = new float[n]; _aGainTo = new float[n]; _aKdTo = new float[n]; _aRate = new float[n]; for (int i = 0; i < n; i++) _aGain[i] = _aKd[i] = _aGainTo[i] = _aKdTo[i] = 1f; }
            for (int i = 0; i < n; i++)
            {
                if (k >= 0 && i != k && !(chain && _plan.Under(i, k))) continue;
                _aGainTo[i] = Mathf.Max(0f, kp);
                _aKdTo[i] = Mathf.Max(0f, kd);
                _aRate[i] = blend > 1e-4f ? 1f / blend : 0f;
                if (blend <= 1e-4f) { _aGain[i] = _aGainTo[i]; _aKd[i] = _aKdTo[i]; }
            }
        }

        /// <summary>
        /// Extra acceleration applied to node k as a·h during ActiveTick. ActivePose clears the
        /// sum; until then the same sum is applied every tick.
        /// </summary>
        public void AddNodeAccel(int k, Vector3 a)
        {
            if (_plan == null || k < 0 || k >= _plan.Count) return;
            if (_aExtra == null || _aExtra.Length != _plan.Count) _aExtra = new Vector3[_plan.Count];
            _aExtra[k] += a;
        }

        /// <summary>
        /// Lerps the reflex pose toward local with a weight clamped to 0..1, choosing nodes as
        /// SetStrength does. A null or short local keeps the stored override pose for those nodes
        /// and only changes the weight. The weight ramp runs in Reflexes on Time.deltaTime.
        /// </summary>
        public void ActiveOverride(Vector3[] local, int k, float weight, float blend, bool chain)
        {
            if (_plan == null || k >= _plan.Count) return;
            int n = _plan.Count;
            if (_aOver == null || _aOver.Length != n) { _aOver = new Vector3[n]; _aOverW = new float[n]; _aOverTo = new float[n]; _aOverRate = new float[n]; }
            for (int i = 0; i < n; i++)
            {
                if (k >= 0 && i != k && !(chain && _plan.Under(i, k))) continue;
                if (local != null && i < local.Length) _aOver[i] = local[i];
                _aOverTo[i] = Mathf.Clamp01(weight);
                _aOverRate[i] = blend > 1e-4f ? 1f / blend : 0f;
                if (blend <= 1e-4f) _aOverW[i] = _aOverTo[i];
            }
        }

        /// <summary>
        /// Reports only the posing part of the last ActiveTick, saved before righting, drag,
        /// support and follow were added. It is the per-second velocity change times the node's
        /// share of plan.kg, divided by 6.76, and is zero before the first tick.
        /// </summary>
        public Vector3 AMotorForce(int k)
        {
            if (_aMotor == null || k < 0 || k >= _aMotor.Length || _plan == null || !(_aMtot > 0f)) return Vector3.zero;
            return _aMotor[k] * (_plan.kg * _aMass[k] / _aMtot) / 6.76f;
        }

        /// <summary>
        /// Torque about node k's parent from that motor force, using the bone vector scaled the
        /// same way; the root and parentless nodes give zero.
        /// </summary>
        public Vector3 ATorque(ISwingRagBody b, int k)
        {
            if (_plan == null || k <= 0 || k >= _plan.Count) return Vector3.zero;
            int par = _plan.Parent[k];
            if (par < 0) return Vector3.zero;
            return Vector3.Cross((b.NodePos(k) - b.NodePos(par)) / 6.76f, AMotorForce(k));
        }

        /// <summary>
        /// Ground contact flag from the last ActiveTick; false before one has run.
        /// </summary>
        public bool AOnGround(int k) { return _aOn != null && k >= 0 && k < _aOn.Length && _aOn[k]; }
        public Quaternion AQ => _aQ;
        public Vector3 ANode(ISwingRagBody b, int k) { return b.NodePos(k); }

        /// Follow a point and a velocity; the velocity term damps the positional spring.
        public void ActiveFollow(Vector3 atSource, Vector3 velSource, float rate)
        { _aFollowAt = atSource; _aFollowV = velSource; _aFollowRate = Mathf.Max(0f, rate); }

        /// <summary>
        /// Hands the body back to Phase by starting a fresh Air phase and dropping pins and follow;
        /// it does nothing outside Active mode.
        /// </summary>
        public void ActiveRelease()
        {
            if (mode != Mode.Active) return;
            activeControlled = false;
            if (_aPinOn != null) for (int k = 0; k < _aPinOn.Length; k++) _aPinOn[k] = false;
            _aFollowRate = 0f;
            _aPhase = ActivePhase.Air;
            _aPt = 0f; _aAirFor = 0f;
        }

        /// <summary>
        /// Knocks of 0.05 or less are ignored. A new knock during Knock keeps the stronger of the
        /// new hit and what is left of the current one, which shrinks linearly over knockFor·T. For
        /// example, a hit of 0.8 halfway through leaves 0.4, so a 0.3 knock restarts at 0.4.
        /// </summary>
        public void ActiveKnock(float knock)
        {
            if (mode != Mode.Active || _aSpec == null) return;
            knock = Mathf.Clamp01(knock);
            if (knock <= 0.05f) return;
            _aHitK = Mathf.Max(knock, _aPhase == ActivePhase.Knock ? _aHitK * (1f - Mathf.Clamp01(_aPt / Mathf.Max(1e-3f, _aSpec.knockFor * _aT))) : 0f);
            _aEnvFrom = Mathf.Lerp(_aSpec.airK, _aSpec.hitDrop, _aHitK);
            _aPhase = ActivePhase.Knock; _aPt = 0f; _aSteady = 0f;
        }

        public void EndActive() { if (mode == Mode.Active) mode = Mode.Off; }

        public void ActivePose(Vector3[] local, float standCom)
        { ActivePose(local, standCom, 0f); }

        public void ActivePose(Vector3[] local, float standCom, float dt)
        {
            if (mode != Mode.Active || _plan == null) return;
            int n = _plan.Count;
            // The first pose, or a dt of 0, snaps the target. Later poses blend with a time
            // constant of 0.1·T, so dt 0.02 with T 1 moves 1 - exp(-0.2), about 18 percent, of the
            // way.
            float bl = _aPosed && dt > 0f ? 1f - Mathf.Exp(-dt / Mathf.Max(1e-3f, 0.1f * _aT)) : 1f;
            for (int i = 0; i < n && i < local.Length; i++) _aLocal[i] = Vector3.Lerp(_aLocal[i], local[i], bl);
            _aPosed = true;
            if (standCom > 0f) _aStandCom = standCom;
            // Accelerations from AddNodeAccel are cleared here, so only those added after this
            // call reach the next tick.
            if (_aExtra != null) { for (int i = 0; i < _aExtra.Length; i++) _aExtra[i] = Vector3.zero; }
            float pgd = 0f;
            // The deepest foot below the local origin gives APoseStand. Starting pgd at 0 keeps
            // the result at 0 or more, and a plan with no feet gives 0.
            for (int i = 0; i < _aFoot.Length; i++) pgd = Mathf.Min(pgd, _aLocal[_aFoot[i]].y);
            APoseStand = -pgd;
            // Reflexes has to follow the _aLocal update because it rebuilds _aMod from it.
            Reflexes();
        }

        /// <summary>
        /// Height at which a node of radius r rests: the city query starts r plus 1 above the node,
        /// and r is added back to the result.
        /// </summary>
        private float GroundY(Vector3 p, float r)
        {
            if (PlanGround == null) return SwingCityBoxes.GroundHeightAt(p.x, p.z, p.y + r + 1f) + r;
            return PlanGround(p, r);
        }

        /// <summary>
        /// One Active step. It measures mass, COM, velocity, orientation and spin, then updates
        /// contacts and phase. It then builds a velocity change per node from posing springs,
        /// righting, drag and weight, foot support, follow and extra accelerations, and applies
        /// them all in one pass at the end, so no term sees another's effect.
        /// </summary>
        private void ActiveTick(ISwingRagBody b, float h, bool grounded)
        {
            ActiveSpec sp = _aSpec;
            if (sp == null || _plan == null) { mode = Mode.Off; return; }
            int n = _plan.Count;
            h = Mathf.Max(1e-4f, h);
            _t += h; _aPt += h;
            // One frame of the measured state, velocity in meters per second.
            float mtot = 0f; Vector3 com = Vector3.zero, vc = Vector3.zero;
            // Mass is the inverse of NodeInvMass, so immovable nodes count as 1e4. Body velocities
            // are per step and are divided by h to give per-second values.
            for (int k = 0; k < n; k += 1) { float m = 1f / Mathf.Max(1e-4f, b.NodeInvMass(k)); _aMass[k] = m; mtot += m; Vector3 p = b.NodePos(k), v = b.NodeVel(k) / h; _aV[k] = v; com += p * m; vc += v * m; }
            _aMtot = mtot;
            com /= mtot; vc /= mtot;
            for (int k = 0; k < n; k += 1) _aR[k] = b.NodePos(k) - com;
            Vector3 L = Vector3.zero, I1 = Vector3.zero, I2 = Vector3.zero;
            // L, I1 and I2 correlate the current offsets with the target pose's x, y and z
            // components; Fit turns _aQ until its axes match them best.
            for (int k = 0; k < n; k += 1) { Vector3 rm = _aR[k] * _aMass[k], mod = _aMod[k]; L += rm * mod.x; I1 += rm * mod.y; I2 += rm * mod.z; }

            // The first tick seeds the fit from PlanFrame and runs 12 iterations; later ticks
            // start from the previous result and run 4.
            if (!_aHaveQ) { _aQ = PlanFrame(b, out _); _aHaveQ = true; _aQ = Fit(L, I1, I2, _aQ, 12); }
            else _aQ = Fit(L, I1, I2, _aQ, 4);
            Quaternion q = _aQ;
            Vector3 up = q * Vector3.up, fwd = q * Vector3.forward;
            // com2 gathers angular momentum about the COM, and the other sums build the inertia
            // tensor, with the products of inertia given a negative sign.
            Vector3 com2 = Vector3.zero; float I1v = 0f, I2v = 0f, I3 = 0f, P1 = 0f, P2 = 0f, P3 = 0f;
            for (int k = 0; k < n; k += 1)
            {
                Vector3 r = _aR[k]; float m = _aMass[k];
                com2 += Vector3.Cross(r, _aV[k] - vc) * m;
                I1v += m * (r.y * r.y + r.z * r.z); I2v += m * (r.x * r.x + r.z * r.z); I3 += m * (r.x * r.x + r.y * r.y);
                P1 -= m * r.x * r.y; P2 -= m * r.x * r.z; P3 -= m * r.y * r.z;
            }
            // A small isotropic term, 0.02·mass·_aL², keeps the tensor solvable when the nodes lie
            // on a line.
            float rStar = 0.02f * mtot * _aL * _aL;
            I1v += rStar; I2v += rStar; I3 += rStar;
            Vector3 omega = Solve3(I1v, I2v, I3, P1, P2, P3, com2);
            _aC = com; _aVc = vc; _aOmega = omega; _aUp = up; _aFwd = fwd;

            // Contact per node, and whether feet or any part carries the weight.
            _aFeetDown = 0; _aDown = 0;
            for (int k = 0; k < n; k += 1)
            {
                Vector3 p = b.NodePos(k); float r = b.NodeRadius(k);
                float gy = GroundY(p, r); _aGy[k] = gy;
                // A node counts as touching when its center is below ground plus 0.35 of its
                // radius plus a fixed margin.
                bool on = p.y < gy + 0.35f * r + 0.33800003f;
                if (on) { _aDown++; if (System.Array.IndexOf(_aFoot, k) >= 0) _aFeetDown++; }
                if (_aOn == null || _aOn.Length != n) _aOn = new bool[n];
                _aOn[k] = on;
            }
            // COM height above the ground directly under it; phase choices and the support term
            // use it.
            float gdH = GroundY(com, 0f);
            _aComH = com.y - gdH;

            // Time of flight to comHeight: t = (vy + sqrt(vy^2 + 2 g (h - h0))) / g.
            float drop = Mathf.Max(0f, _aComH - 0.9f * Mathf.Max(_aStandCom, 0.3f * _aL));
            float vy = vc.y;
            _aTHit = (vy + Mathf.Sqrt(Mathf.Max(0f, vy * vy + 2f * _aG * drop))) / _aG;
            // The phase stays frozen while the body is under external control.
            if (!activeControlled) Phase(b, h, up, vc, omega);

            float T = _aT;
            float env, altFade = 1f, cloud = 0f, rightK = 0f;
            // Per phase, env scales spring stiffness, altFade multiplies damping, cloud is the
            // ground support strength, and rightK is the righting gain. In Knock, env eases from
            // its hit value back to airK over knockFor·T, damping eases from 1.6 to 1, and
            // righting grows with the square of progress.
            switch (_aPhase)
            {
                case ActivePhase.Knock:
                    float tk = Ease(_aPt / Mathf.Max(1e-3f, sp.knockFor * T));
                    env = Mathf.Lerp(_aEnvFrom, sp.airK, tk);
                    altFade = Mathf.Lerp(1.6f, 1f, tk);
                    rightK = sp.rightAir * tk * tk;
                    break;
                case ActivePhase.Air: env = sp.airK; rightK = sp.rightAir; break;
                // Support on the ground grows from 0 at up.y 0.3 to 1 at 0.8, so tipped bodies get
                // no lift.
                case ActivePhase.Landed: env = sp.standK * 0.95f; altFade = 1.15f; cloud = Mathf.Clamp01((up.y - 0.3f) / 0.5f); rightK = sp.rightGround * 0.6f; break;
                // Righting triples once the body has been down longer than downMost seconds.
                case ActivePhase.Down: env = 0.8f; cloud = 0.35f * Mathf.Clamp01((up.y - 0.2f) / 0.6f); rightK = sp.rightGround * (_aDownFor > sp.downMost ? 3f : 1f); break;
                case ActivePhase.Rise: env = Mathf.Lerp(0.85f, sp.standK, Ease(_aRiseFor / (0.6f * T))); cloud = Mathf.Clamp01((up.y - 0.3f) / 0.5f); rightK = sp.rightGround * 1.4f; break;
                default: env = sp.standK; cloud = Mathf.Clamp01((up.y - 0.3f) / 0.5f); rightK = sp.rightGround * 1.4f; break;
            }
            // noRise bodies get no lift outside Air and Knock.
            if (sp.noRise && _aPhase != ActivePhase.Air && _aPhase != ActivePhase.Knock) cloud = 0f;
            if (activeControlled) { env = sp.airK; cloud = 0f; rightK = 0f; altFade = 1f; }

            float sinceImp = _t - _aImpactAt;
            // impK fades from 1 to 0 over 1.6 landing windows. lhard is 0 at landing speed 2.6 and
            // 1 at 4.0; for a landing with up.y under 0.5 it can instead run from 0 at 0.8 to 1 at
            // 2.0. Example: ALanding 3.3 while upright gives 0.5.
            float impK = _aImpactFor > 0f && sinceImp < _aImpactFor * 1.6f ? 1f - Ease(sinceImp / Mathf.Max(1e-3f, _aImpactFor * 1.6f)) : 0f;
            float lhard = Mathf.Max(Mathf.Clamp01((ALanding - 2.6f) / 1.4f), _aLandUp < 0.5f ? Mathf.Clamp01((ALanding - 0.8f) / 1.2f) : 0f);
            if (lhard > 0f && impK > 0f)
            {
                env = Mathf.Lerp(env, sp.hitDrop + 0.1f, impK * lhard);
                altFade = Mathf.Max(altFade, 1f + 0.6f * impK);
                cloud *= 1f - impK * lhard;
            }
            // Prox, Mid and Dist springs start at impactLimb right after landing and ease back to
            // full over impactFor.
            float limbK = _aImpactFor > 0f && sinceImp < _aImpactFor ? Mathf.Lerp(sp.impactLimb, 1f, Ease(sinceImp / _aImpactFor)) : 1f;
            AEnv = env;
            // Every node gets a vertical change of (nudge - _aG)·h, where nudge is 90, or 207 when
            // grounded.
            float nudge = 90f * (grounded ? 2.3f : 1f), nudgeDv = (_aG - nudge) * h;
            for (int k = 0; k < n; k += 1) _aDv[k] = Vector3.zero;
            // Gain ramps from SetStrength advance here, once per step.
            if (_aGain != null && _aRate != null) for (int k = 0; k < n && k < _aGain.Length; k++) if (_aRate[k] > 0f) { float a2 = 1f - Mathf.Exp(-3f * _aRate[k] * h); _aGain[k] += (_aGainTo[k] - _aGain[k]) * a2; _aKd[k] += (_aKdTo[k] - _aKd[k]) * a2; }
            float err2 = 0f, err2max = 0f;
            for (int k = 0; k < n; k += 1)
            {
                Vector3 want = com + q * _aMod[k];
                float e = (want - b.NodePos(k)).sqrMagnitude;
                err2 += e; if (e > err2max) err2max = e;
                int role = (int)_aRole[k];
                float gm = _aGain != null && k < _aGain.Length ? _aGain[k] : 1f;
                // Role indices 4 to 6 are Prox, Mid and Dist, the limbs softened just after
                // impact.
                float sk = sp.s[role] * gm * env * (role == (int)Role.Prox || role == (int)Role.Mid || role == (int)Role.Dist ? limbK : 1f);
                float skAll = sp.s[role] * gm * Mathf.Max(env, sp.airK);
                if (sk <= 0f && skAll <= 0f) continue;
                float kd = _aKd != null && k < _aKd.Length ? _aKd[k] : 1f;
                // Stiffness uses sk, which includes the phase envelope and the impact softening.
                // Damping uses skAll, whose envelope never drops below airK, so a softened limb
                // keeps its damping. Example: s 1, env 1 and _aW0 5 give kk 25, and z 0.5 gives d
                // 5.
                float w0 = sk * _aW0; float kk = w0 * w0; float d = 2f * sp.z[role] * altFade * skAll * _aW0 * kd;
                Vector3 r = _aR[k];
                Vector3 target = com + q * _aMod[k];
                // Velocity is taken relative to the body's rigid motion, so damping resists only
                // changes of shape, not whole-body drift or spin.
                Vector3 vRel = _aV[k] - (vc + Vector3.Cross(omega, r));
                Vector3 imp = ((target - b.NodePos(k)) * kk - vRel * d) * h;
                // Each node's change is capped at amax (at least 0.5) times gravity per step.
                float cap = Mathf.Max(0.5f, sp.amax[role]) * _aG * h;
                float mag = imp.magnitude; if (mag > cap) imp *= cap / mag;
                _aDv[k] = imp;
            }
            // Pose error in units of _aL: the RMS over all nodes and the worst single node.
            AErrRms = Mathf.Sqrt(err2 / Mathf.Max(1, n)) / _aL;
            AErrMax = Mathf.Sqrt(err2max) / _aL;

            // The summed change has to net to zero or posing the limbs moves the COM.
            Vector3 ac = Vector3.zero, am = Vector3.zero;
            for (int k = 0; k < n; k += 1) ac += _aDv[k] * _aMass[k];
            ac /= mtot;
            // After the net push is removed, the net angular change is solved through the inertia
            // tensor and taken out too, so posing does not spin the body.
            for (int k = 0; k < n; k += 1) { _aDv[k] -= ac; am += Vector3.Cross(_aR[k], _aDv[k]) * _aMass[k]; }
            Vector3 spinDv = Solve3(I1v, I2v, I3, P1, P2, P3, am);
            for (int k = 0; k < n; k += 1) _aDv[k] -= Vector3.Cross(spinDv, _aR[k]);

            // _aMotor keeps the posing change per second for AMotorForce before any other term is
            // added.
            if (_aMotor == null || _aMotor.Length != n) _aMotor = new Vector3[n];
            for (int k = 0; k < n; k += 1) _aMotor[k] = _aDv[k] / h;

            // Righting toward world up, with yaw damped separately.
            if (rightK > 0f)
            {
                // rk is the largest angular velocity change allowed this step, rightK·assist/T²·h.
                float rk = rightK * Mathf.Max(0f, assist) / (T * T) * h;
                Vector3 cx = Vector3.Cross(up, Vector3.up);
                float sx = cx.magnitude, c = Vector3.Dot(up, Vector3.up);
                // When up and world up line up the cross product vanishes: an upright body needs
                // no axis, and an upside-down one falls back to fwd.
                Vector3 ax = sx > 1e-4f ? cx / sx : c < 0f ? fwd : Vector3.zero;
                // Far past sideways, the axis blends toward ±fwd so the body rolls about its
                // length. The sign follows the current axis or the spin, and while Down it follows
                // the remembered roll side.
                if (c < 0f)
                {
                    float dp = Vector3.Dot(ax, fwd);
                    Vector3 pick = fwd * (Mathf.Abs(dp) > 0.05f ? Mathf.Sign(dp) : Vector3.Dot(omega, fwd) >= 0f ? 1f : -1f);
                    if (_aPhase == ActivePhase.Down) pick = fwd * _aRollSide;
                    ax = Vector3.Slerp(ax, pick, Mathf.Clamp01(-c * 1.5f)).normalized;
                }
                float ang = Mathf.Atan2(sx, c);
                // Wanted spin is the tilt angle over rightTau·T, capped at rightMax/T: a tilt of
                // π/2 with rightTau 0.45 and T 1 wants 3.49 rad/s, which is capped to 2.6.
                Vector3 rq = ax * Mathf.Min(ang / Mathf.Max(1e-3f, sp.rightTau * T), sp.rightMax / T);
                // Only tilting spin is steered toward the wanted spin; yaw spin is damped
                // separately, within yawDamp·rk.
                Vector3 omCos = omega - Vector3.up * omega.y;
                Vector3 dw = Vector3.ClampMagnitude(rq - omCos, rk);
                dw += Vector3.up * Mathf.Clamp(-omega.y, -sp.yawDamp * rk, sp.yawDamp * rk);
                // When the body is touching, past Air and Knock, and low, the rotation pivots
                // about the ground point under the COM, so the body rolls over its contact instead
                // of turning about a point in the air.
                Vector3 base2 = _aDown > 0 && _aPhase != ActivePhase.Air && _aPhase != ActivePhase.Knock && _aComH < 1.5f * Mathf.Max(_aStandCom, 0.3f * _aL)
                              ? new Vector3(com.x, Mathf.Min(com.y, gdH), com.z) : com;
                for (int k = 0; k < n; k += 1) _aDv[k] += Vector3.Cross(dw, b.NodePos(k) - base2);
            }

            // Drag and weight.
            for (int k = 0; k < n; k += 1) _aDv[k] += _aV[k] * 0.008064508f - Vector3.up * nudgeDv;

            // Support from planted feet, faded as the COM leaves the foot box.
            float contact = _aFoot.Length > 0 ? Mathf.Clamp01(_aFeetDown / Mathf.Max(1f, 0.5f * _aFoot.Length)) : 0f;
            // contact is the share of feet down measured against half the feet: with four feet,
            // one down gives 0.5 and two give 1. Plans with no feet get no support.
            if (contact > 0f && _aOn != null)
            {
                float fxm = float.MaxValue, fxM = float.MinValue, fzm = float.MaxValue, fzM = float.MinValue;
                // Horizontal box around the planted feet, widened by 0.12·_aL below.
                for (int i = 0; i < _aFoot.Length; i++) { int k = _aFoot[i]; if (!_aOn[k]) continue; Vector3 p = b.NodePos(k); fxm = Mathf.Min(fxm, p.x); fxM = Mathf.Max(fxM, p.x); fzm = Mathf.Min(fzm, p.z); fzM = Mathf.Max(fzM, p.z); }
                float fm = 0.12f * _aL;
                float linger = float.MinValue;
                for (int i = 0; i < _aFoot.Length; i++) if (_aOn[_aFoot[i]]) linger = Mathf.Max(linger, b.NodePos(_aFoot[i]).y);
                // A COM no more than 0.12 of stand height above the highest planted foot gets no
                // support.
                if (linger > float.MinValue && com.y < linger + 0.12f * Mathf.Max(_aStandCom, 0.3f * _aL)) contact = 0f;
                // Support fades linearly with the distance outside the widened box and reaches 0
                // at 0.25·_aL outside it.
                float ox = Mathf.Max(0f, Mathf.Max(fxm - fm - com.x, com.x - fxM - fm)),
                      oz = Mathf.Max(0f, Mathf.Max(fzm - fm - com.z, com.z - fzM - fm));
                contact *= 1f - Mathf.Clamp01(Mathf.Sqrt(ox * ox + oz * oz) / (0.25f * _aL));
            }
            cloud *= contact;
            if (cloud > 0f)
            {
                // A COM rising faster than 0.35·sqrt(_aG·_aL) has the excess bled off with a time
                // constant of 0.25·T, so the support does not keep lifting a body that is already
                // rising fast.
                float gv = vc.y - 0.35f * Mathf.Sqrt(_aG * _aL);
                if (gv > 0f)
                {
                    float dvy = -gv * Mathf.Min(1f, cloud * h / Mathf.Max(1e-3f, 0.25f * _aT));
                    for (int k = 0; k < n; k += 1) _aDv[k].y += dvy;
                }
                // A lift of cloud·_aG·h goes to every node except planted feet.
                float lift = cloud * _aG * h;
                for (int k = 0; k < n; k += 1)
                    if (!(_aOn != null && _aOn[k] && System.Array.IndexOf(_aFoot, k) >= 0)) _aDv[k].y += lift;
            }

            AFf = cloud;
            // Pulls the COM toward the follow point with a critically damped spring of frequency
            // rate·sqrt(assist), capped at 6·_aG. The same change goes to every node, so the
            // body's shape is untouched.
            if (_aFollowRate > 0f && assist > 0f)
            {
                float w = _aFollowRate * Mathf.Sqrt(Mathf.Min(1f, assist));
                Vector3 af = (_aFollowAt - com) * (w * w) - (vc - _aFollowV) * (2f * w);
                af = Vector3.ClampMagnitude(af, 6f * _aG);
                for (int k = 0; k < n; k += 1) _aDv[k] += af * h;
            }
            if (_aExtra != null)
                for (int k = 0; k < n && k < _aExtra.Length; k++) _aDv[k] += _aExtra[k] * h;
            for (int k = 0; k < n; k += 1) b.NodeImpulse(k, _aDv[k]);
        }

        /// Steps the active phase once, called from ActiveTick only.
        private void Phase(ISwingRagBody b, float h, Vector3 up, Vector3 vc, Vector3 omega)
        {
            ActiveSpec sp = _aSpec; float T = _aT, vref = Mathf.Sqrt(_aG * _aL);
            // D2 means any node is touching; _aOffFor counts time with no contact and resets on
            // any touch.
            bool D2 = _aDown > 0;
            _aOffFor = D2 ? 0f : _aOffFor + h;
            switch (_aPhase)
            {
                case ActivePhase.Knock:
                    // A knock lands only after 0.05·T and while falling faster than 0.15 of
                    // sqrt(gL), so a body hit while touching does not land at once. Landing
                    // hardness is the falling speed over that reference.
                    if (D2 && _aPt > 0.05f * T && vc.y < -0.15f * vref) { Land(-vc.y / vref); break; }
                    if (_aPt >= sp.knockFor * T) { _aPhase = ActivePhase.Air; _aPt = 0f; }
                    break;
                case ActivePhase.Air:
                    _aAirFor += h;
                    if (D2) { Land(-vc.y / vref); break; }
                    // With airRecover, a body that stays upright and calm in the air for 0.8·T
                    // finishes without landing.
                    if (sp.airRecover && _aAirFor > 0.8f * T && up.y > 0.75f && omega.magnitude < 1.2f / T) { _aPhase = ActivePhase.Done; _aPt = 0f; Recovered = true; }
                    break;
                case ActivePhase.Landed:
                    if (_aOffFor > 0.25f * T + 0.1f) { _aPhase = ActivePhase.Air; _aPt = 0f; break; }
                    // After the landing window (at least 0.4·T), with the COM under twice stand
                    // height, the body rises only if it can; noRise, up.y at or below 0.55, or no
                    // feet down send it to Down.
                    if (_aPt >= Mathf.Max(_aImpactFor, 0.4f * T) && _aComH < 2f * Mathf.Max(_aStandCom, 0.3f * _aL)) { _aPhase = sp.noRise || up.y <= 0.55f || _aFeetDown <= 0 ? ActivePhase.Down : ActivePhase.Rise; _aPt = 0f; _aRiseFor = 0f; }
                    break;
                case ActivePhase.Down:
                    _aDownFor += h;
                    // A gain of more than 0.08 in uprightness updates the best; a full second
                    // without one flips the roll side.
                    if (up.y > _aBestUp + 0.08f) { _aBestUp = up.y; _aBestAt = _aDownFor; }
                    else if (_aDownFor - _aBestAt > 1f) { _aRollSide = -_aRollSide; _aBestAt = _aDownFor; _aBestUp = up.y; }
                    if (_aOffFor > 0.25f * T + 0.1f) { _aPhase = ActivePhase.Air; _aPt = 0f; break; }
                    // Plans without feet may rise on uprightness alone.
                    if (!sp.noRise && up.y > 0.55f && (_aFeetDown > 0 || _aFoot.Length == 0) && _aComH < 2f * Mathf.Max(_aStandCom, 0.3f * _aL)) { _aPhase = ActivePhase.Rise; _aPt = 0f; _aRiseFor = 0f; break; }
                    // After downMost plus 3 seconds the body ends as Done and Recovered; noRise
                    // bodies never leave Down this way.
                    if (!sp.noRise && _aDownFor > sp.downMost + 3f) { _aPhase = ActivePhase.Done; _aPt = 0f; Recovered = true; break; }
                    break;
                case ActivePhase.Rise:
                    _aRiseFor += h;
                    if (_aOffFor > 0.25f * T + 0.1f) { _aPhase = ActivePhase.Air; _aPt = 0f; break; }
                    // Tipped over during the rise goes back down.
                    _aTipFor = up.y < 0.3f ? _aTipFor + h : 0f;
                    // Staying tipped (up.y under 0.3) for more than 0.15·T + 0.05 returns to Down
                    // and restarts the best-up tracker.
                    if (_aTipFor > 0.15f * T + 0.05f) { _aPhase = ActivePhase.Down; _aPt = 0f; _aBestUp = up.y; _aBestAt = _aDownFor; break; }
                    // With feet, steady needs up.y over 0.88, the COM at 85 percent or more of the
                    // reference height, and slow motion; the reference is APoseStand when that
                    // exceeds 0.1·_aL, else _aStandCom. Without feet, steady needs 60 percent of
                    // nodes down, slow motion and 0.4·T spent rising.
                    bool steady = _aFoot.Length > 0
                        ? up.y > 0.88f && _aComH >= 0.85f * Mathf.Max(0.1f, APoseStand > 0.1f * _aL ? Mathf.Min(APoseStand, Mathf.Max(_aStandCom, APoseStand)) : _aStandCom) && vc.magnitude < 0.3f * vref && omega.magnitude < 0.6f / T
                        : _aDown >= 0.6f * _plan.Count && vc.magnitude < 0.25f * vref && omega.magnitude < 0.6f / T && _aRiseFor > 0.4f * T;
                    _aSteady = steady ? _aSteady + h : 0f;
                    // Done after 0.25·T of steady stance or riseMost seconds of rising, whichever
                    // comes first.
                    if (_aSteady > 0.25f * T || _aRiseFor > sp.riseMost) { _aPhase = ActivePhase.Done; _aPt = 0f; Recovered = true; }
                    break;
            }
        }

        private void Land(float hard)
        {
            hard = Mathf.Max(0f, hard);
            ALanding = hard; ALandedAt = Time.time;
            _aImpactAt = _t;
            // The impact window scales with hardness between 0.7 and 1.2: hardness 2 gives
            // impactFor·T·1.1.
            _aImpactFor = _aSpec.impactFor * _aT * Mathf.Clamp(0.7f + 0.2f * hard, 0.7f, 1.2f);
            // The up.y at touchdown decides in ActiveTick whether a medium landing counts as hard.
            _aLandUp = _aUp.y;
            _aPhase = ActivePhase.Landed; _aPt = 0f;
        }

        private void Reflexes()
        {
            ActiveSpec sp = _aSpec;
            SwingBodyPlan p = _plan;
            int n = p.Count;
            // Reflexes start each step from the smoothed pose, so their changes do not build up.
            for (int k = 0; k < n; k += 1) _aMod[k] = _aLocal[k];
            float T = _aT;
            var qinv = Quaternion.Inverse(_aQ);

            ActivePhase ph = _aPhase;
            bool airBorne = ph == ActivePhase.Air || ph == ActivePhase.Knock;
            bool hitGround = ph == ActivePhase.Down || ph == ActivePhase.Rise;

            // Reach for the surface ahead of the predicted impact.
            float react = airBorne ? (1f - Mathf.Clamp01((_aTHit - 0.15f * T) / (1.1f * T))) * sp.reach * Mathf.Clamp01(_aUp.y * 2f) : 0f;
            // The reach weight above is 0 when impact is 1.25·T or more away and 1 within 0.15·T,
            // multiplied by reach and by an uprightness factor that is full at up.y 0.5. Example:
            // T 1 and _aTHit 0.7 give 0.5.
            if (ph == ActivePhase.Landed) react = 0f;

            float sub = Mathf.Clamp01(_aComH / Mathf.Max(1f, _aStandCom));
            // Scramble is full while the COM is under 55 percent of stand height and gone at 95
            // percent, and only in Down and Rise.
            float swim = hitGround ? sp.scramble * (1f - Mathf.Clamp01((sub - 0.55f) / 0.4f)) : 0f;

            // Every leg chain: reach down before landing, scramble while down.
            int ownedChain = 0;
            for (int i2 = 0; i2 < n; i2++)
            {
                if (_aRole[i2] != Role.Prox || p.Parts[i2] == SwingBodyPlan.Part.Wing) continue;
                // A chain runs from the Prox node through the first limb child at each level, up
                // to four nodes; chains with no second node are skipped.
                int pv = i2, mid = ChildLimb(p, pv), dist = mid >= 0 ? ChildLimb(p, mid) : -1, foot = dist >= 0 ? ChildLimb(p, dist) : -1;
                if (mid < 0) continue;
                // Fore legs reach slightly forward and the others slightly back.
                bool fore = GroupOf(p, i2) == 4;
                float l0 = Vector3.Distance(_aLocal[pv], _aLocal[mid]);
                float l1 = dist >= 0 ? Vector3.Distance(_aLocal[mid], _aLocal[dist]) : 0f;
                float l2 = foot >= 0 ? Vector3.Distance(_aLocal[dist], _aLocal[foot]) : 0f;
                if (react > 0.01f)
                {
                    // The reach target points down with a small forward or back lean and an
                    // outward tilt on the hip's side. Each joint is placed at 96 to 98 percent of
                    // the chain length, so the limb stays just short of straight.
                    Vector3 dir = (Vector3.down + Vector3.forward * (fore ? 0.22f : -0.12f)).normalized;
                    Vector3 side = Vector3.right * Mathf.Sign(_aLocal[pv].x) * 0.06f; dir = (dir + side).normalized;
                    Vector3 root = _aLocal[pv];
                    _aMod[mid] = Vector3.Lerp(_aMod[mid], root + dir * (l0 * 0.98f) + (fore ? Vector3.back : Vector3.forward) * 0.08f * l0, react);
                    if (dist >= 0) _aMod[dist] = Vector3.Lerp(_aMod[dist], root + dir * ((l0 + l1) * 0.97f), react);
                    if (foot >= 0) _aMod[foot] = Vector3.Lerp(_aMod[foot], root + dir * ((l0 + l1 + l2) * 0.96f), react);
                }
                if (swim > 0.01f)
                {
                    // The first and fourth chains counted stroke in phase and the others half a
                    // cycle later, with a period of 1.1·T.
                    float ph2 = _t * (6.283f / Mathf.Max(0.2f, 1.1f * T)) + (ownedChain == 0 || ownedChain == 3 ? 0f : 3.1416f);
                    float stroke = 0.22f * (l0 + l1 + l2) * swim;
                    Vector3 fore2 = new Vector3(0, Mathf.Max(0f, Mathf.Sin(ph2)) * stroke, Mathf.Cos(ph2) * stroke * 0.8f);
                    int tip = foot >= 0 ? foot : dist >= 0 ? dist : mid;
                    // The tip moves by the full stroke and the inner joints by less, so the limb
                    // paddles; the lift uses only the positive half of the sine.
                    _aMod[tip] += fore2; if (dist >= 0 && tip != dist) _aMod[dist] += fore2 * 0.6f; if (tip != mid) _aMod[mid] += fore2 * 0.25f;
                }
                ownedChain++;
            }

            // Swing the legs toward the ground side so the body rolls upright.
            bool uprighting = ph == ActivePhase.Down || (ph == ActivePhase.Rise && _aUp.y < 0.75f);
            // Roll weight is 0 at up.y 0.8 or more and 0.85 at 0.3 or less.
            float roll = uprighting ? Mathf.Clamp01((0.8f - _aUp.y) / 0.5f) * 0.85f : 0f;
            if (roll > 0.01f)
            {
                Vector3 down = qinv * Vector3.down;
                // World down expressed in the body frame gives the side the ground lies on, as an
                // angle about the body's forward axis.
                float ang = Mathf.Atan2(down.x, -down.y) * Mathf.Rad2Deg;
                // Near upside down (past 150 degrees) the side comes from _aRollSide; a clear lean
                // of more than 10 degrees updates it.
                if (Mathf.Abs(ang) > 150f) ang = _aRollSide * Mathf.Abs(ang); else if (Mathf.Abs(ang) > 10f) _aRollSide = Mathf.Sign(ang);
                // Legs are swung toward at most 100 degrees off body-down.
                Vector3 want = Quaternion.AngleAxis(Mathf.Clamp(ang, -100f, 100f), Vector3.forward) * Vector3.down;
                for (int i2 = 0; i2 < n; i2++)
                {
                    if (_aRole[i2] != Role.Prox || p.Parts[i2] == SwingBodyPlan.Part.Wing) continue;
                    int pv = i2, mid = ChildLimb(p, pv), dist = mid >= 0 ? ChildLimb(p, mid) : -1, foot = dist >= 0 ? ChildLimb(p, dist) : -1;
                    int distal = foot >= 0 ? foot : dist >= 0 ? dist : mid;
                    if (distal < 0) continue;
                    Vector3 join = _aMod[pv], dv = _aMod[distal] - join; if (dv.sqrMagnitude < 1e-6f) continue;
                    // Each whole chain turns about its Prox joint by the roll fraction of the
                    // rotation that would point it along want.
                    Quaternion swing = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(dv, want), roll);
                    if (mid >= 0) _aMod[mid] = join + swing * (_aMod[mid] - join);
                    if (dist >= 0) _aMod[dist] = join + swing * (_aMod[dist] - join);
                    if (foot >= 0) _aMod[foot] = join + swing * (_aMod[foot] - join);
                }
            }

            // Keep the head level with the world.
            float hk = airBorne ? 1f : hitGround ? 0.6f : 0f;
            // Levelling is full in the air, 0.6 in Down and Rise and off otherwise, then
            // multiplied by headLevel.
            hk *= sp.headLevel;
            if (hk > 0.01f)
            {
                // dh is the rotation that would make the body upright, expressed in body axes; a
                // fraction of it turns the neck, head and snout about their trunk attachment.
                Quaternion dh = qinv * Quaternion.FromToRotation(_aUp, Vector3.up) * _aQ;
                float ang; Vector3 axis;
                dh.ToAngleAxis(out ang, out axis);
                if (ang > 180f) ang -= 360f;
                // The angle is wrapped into ±180 before scaling and clamping.
                ang = Mathf.Clamp(ang * hk, -45f, WrongWayCeiling);
                if (Mathf.Abs(ang) > 0.5f && axis.sqrMagnitude > 0.5f)
                {
                    Quaternion sw = Quaternion.AngleAxis(ang, axis);
                    for (int i2 = 0; i2 < n; i2++)
                    {
                        if (_aRole[i2] == Role.Neck || _aRole[i2] == Role.Head || _aRole[i2] == Role.Snout)
                        {
                            int pv = NeckRoot(p, i2);
                            if (pv >= 0) { Vector3 root = _aLocal[pv]; _aMod[i2] = root + sw * (_aMod[i2] - root); }
                        }
                    }
                }
            }

            // Tail swings against the body's angular velocity.
            if (sp.tailSwing > 0f)
            {
                // The tail swing angle is body spin times 0.3·T·tailSwing in radians, converted to
                // degrees and capped at 50: a spin of 2 rad/s with T 1 gives 0.6 rad, about 34
                // degrees.
                Vector3 vel = -(qinv * _aOmega) * (0.3f * T * sp.tailSwing);
                float ang = Mathf.Min(vel.magnitude * Mathf.Rad2Deg, 50f);
                if (ang > 0.5f)
                {
                    Quaternion sw = Quaternion.AngleAxis(ang, vel.normalized);
                    for (int i2 = 0; i2 < n; i2++) if (_aRole[i2] == Role.Tail || _aRole[i2] == Role.TailTip)
                    { int pv = TailRoot(p, i2); if (pv >= 0) { Vector3 root = _aLocal[pv]; _aMod[i2] = root + sw * (_aMod[i2] - root); } }
                }
            }

            // Wing flapping, stronger the further the body is off upright.
            if (sp.wings > 0f && (airBorne | hitGround))
            {
                float flap = Mathf.Clamp01(1f - _aUp.y);
                // The beat period is 0.9·T. Amplitude is 0.25 when upright and up to 1 when lying
                // flat or inverted, times wings.
                float stroke = Mathf.Sin(_t * 6.283f / Mathf.Max(0.15f, 0.9f * T)) * (0.25f + 0.75f * flap) * sp.wings;
                for (int i2 = 0; i2 < n; i2++)
                {
                    if (_aRole[i2] != Role.Prox || p.Parts[i2] != SwingBodyPlan.Part.Wing) continue;
                    int pv = ChildLimb(p, i2), dist = pv >= 0 ? ChildLimb(p, pv) : -1;
                    if (pv < 0) continue;
                    // The side comes from the wing root's x, or from the direction to its child
                    // when the root sits on the centerline.
                    float side = Mathf.Sign(_aLocal[i2].x == 0f ? (_aLocal[pv].x - _aLocal[i2].x) : _aLocal[i2].x);
                    float l0 = Vector3.Distance(_aLocal[i2], _aLocal[pv]), l1 = dist >= 0 ? Vector3.Distance(_aLocal[pv], _aLocal[dist]) : 0f;
                    // The mid joint sits 12 + 40·stroke degrees above the side, the tip 1.3 times
                    // as steep, and both slightly back.
                    float ang = (12f + 40f * stroke) * Mathf.Deg2Rad;
                    Vector3 dir = new Vector3(side * Mathf.Cos(ang), Mathf.Sin(ang), -0.12f).normalized;
                    Vector3 tip = new Vector3(side * Mathf.Cos(ang * 1.3f), Mathf.Sin(ang * 1.3f), -0.25f).normalized;
                    float s2 = Mathf.Clamp01(sp.wings);
                    _aMod[pv] = Vector3.Lerp(_aMod[pv], _aLocal[i2] + dir * l0, s2);
                    if (dist >= 0) _aMod[dist] = Vector3.Lerp(_aMod[dist], _aLocal[i2] + dir * l0 + tip * l1, s2);
                }
            }

            // Thrashing: a sideways wave along the body that dies away over time.
            if (sp.thrash > 0f && !airBorne)
            {
                // Thrash fades as 1/(1 + 0.25·phase time/T), so it halves after 4·T.
                float lag = 1f / (1f + 0.25f * _aPt / Mathf.Max(0.1f, T));
                float span = Mathf.Max(1f, _aL * 3f);
                for (int i2 = 0; i2 < n; i2++)
                {
                    Role ro = _aRole[i2];
                    if (ro is not (Role.Spine or Role.Tail or Role.TailTip or Role.Head or Role.Fin)) continue;
                    float ax = _aLocal[i2].z / span;
                    // Amplitude grows toward the ends of the body, and the phase shifts with
                    // position along z, so a wave with period 1.2·T travels along the body.
                    float f = sp.thrash * 0.09f * span * (0.3f + Mathf.Abs(ax) * 1.6f) * lag;
                    _aMod[i2].x += f * Mathf.Sin(_t * 6.283f / Mathf.Max(0.2f, 1.2f * T) - 3.5f * ax);
                }
            }

            if (_aOver != null)
                for (int k = 0; k < n && k < _aOver.Length; k++)
                {
                    // Override weights ramp on Time.deltaTime, not on the physics step.
                    if (_aOverRate[k] > 0f) _aOverW[k] += (_aOverTo[k] - _aOverW[k]) * (1f - Mathf.Exp(-3f * _aOverRate[k] * Mathf.Max(0f, Time.deltaTime)));
                    if (_aOverW[k] > 1e-3f) _aMod[k] = Vector3.Lerp(_aMod[k], _aOver[k], _aOverW[k]);
                }
            // The final pose is shifted so its mass-weighted mean is zero, matching the com +
            // q·offset targets; before the first tick every node counts as mass 1.
            Vector3 cm = Vector3.zero; float mm = 0f;
            for (int k = 0; k < n; k += 1) { float m = _aMass != null && _aMass[k] > 0f ? _aMass[k] : 1f; cm += _aMod[k] * m; mm += m; }
            cm /= Mathf.Max(1e-4f, mm);
            for (int k = 0; k < n; k += 1) _aMod[k] -= cm;
        }

        /// First child of a joint that is a limb part.
        private static int ChildLimb(SwingBodyPlan p, int k) { for (int j = 0; j < p.Count; j++) if (p.Parent[j] == k) { var pt = p.Parts[j]; if (pt == SwingBodyPlan.Part.Leg || pt == SwingBodyPlan.Part.Foot || pt == SwingBodyPlan.Part.Wing) return j; } return -1; }
        /// <summary>
        /// Walks up at most 12 steps to the first Trunk ancestor, or returns -1.
        /// </summary>
        private static int NeckRoot(SwingBodyPlan p, int k) { for (int i = k, s = 0; i >= 0 && s++ < 12; i = p.Parent[i]) { int pa = p.Parent[i]; if (pa < 0) return -1; if (p.Parts[pa] == SwingBodyPlan.Part.Trunk) return pa; } return -1; }
        /// <summary>
        /// Returns the first non-tail ancestor, where the tail joins, or -1.
        /// </summary>
        private static int TailRoot(SwingBodyPlan p, int k) { for (int i = k, s = 0; i >= 0 && s++ < 12; i = p.Parent[i]) { int pa = p.Parent[i]; if (pa < 0) return -1; if (p.Parts[pa] != SwingBodyPlan.Part.Tail) return pa; } return -1; }

        /// <summary>
        /// Runs after the body moves, in this order: pins, pair spacing, bend limits, then ground.
        /// The ground step uses heights saved by the last ActiveTick.
        /// </summary>
        private void ActiveLimits(ISwingRagBody b)
        {
            SwingBodyPlan p = _plan; ActiveSpec sp = _aSpec;
            if (p == null || sp == null) return;
            int n = p.Count;
            // Pins move the node onto its point with NodeShift and add no impulse here.
            if (_aPinOn != null) for (int k = 0; k < n && k < _aPinOn.Length; k++) if (_aPinOn[k]) b.NodeShift(k, _aPinAt[k] - b.NodePos(k));
            var pairs = p.LimitPairs;
            // Pair floors apply only while the global BodyLimits switch is on, and MinApart moves
            // each pair by a capped step per call.
            if (_aMin != null && pairs != null && SwingRagConfig.BodyLimits)
                for (int k = 0; k < _aMin.Length && k < pairs.Length; k++)
                    MinApart(b, pairs[k].x, pairs[k].y, _aMin[k]);
            for (int k = 0; k < n; k += 1)
            {
                int par = p.Parent[k]; if (par < 0) continue;
                float bend = sp.bend[(int)_aRole[k]];
                if (bend <= 0f) continue;
                for (int c = 0; c < n; c += 1)
                {
                    // Only children in the same run of parts as the joint, as judged by InRun, are
                    // limited.
                    if (p.Parent[c] != k || !InRun(p, par, k, c)) continue;
                    float ang = Bend(_aMod[par], _aMod[k], _aMod[c]);
                    // The ceiling is the larger of bend and the target's own bend plus 12 degrees,
                    // so a posed fold gets 12 degrees of slack.
                    float ceil = Mathf.Max(bend, ang + 12f) * Mathf.Deg2Rad;
                    // Ceilings at or past this near-full fold are skipped.
                    if (ceil >= 3.0473452f) continue;
                    Vector3 p0 = b.NodePos(par), pk = b.NodePos(k), pc = b.NodePos(c);
                    float l0 = Vector3.Distance(p0, pk), l1 = Vector3.Distance(pk, pc);
                    // Law of cosines for the parent-to-child distance at the ceiling angle: two
                    // segments of 1 at 90 degrees must stay at least sqrt(2) apart, and straighter
                    // ceilings need more.
                    float chord = Mathf.Sqrt(Mathf.Max(0f, l0 * l0 + l1 * l1 + 2f * l0 * l1 * Mathf.Cos(ceil)));
                    MinApart(b, par, c, chord);
                    // Mid joints of non-wing limbs are also kept from bending backward.
                    if (_aRole[k] == Role.Mid && p.Parts[k] != SwingBodyPlan.Part.Wing) NotBackward(b, par, k, c);
                }
            }
            for (int k = 0; k < n; k += 1)
            {
                Vector3 pos = b.NodePos(k);
                float gy = _aGy[k];
                // Only nodes below their rest height are corrected.
                if (pos.y >= gy) continue;
                float pen = gy - pos.y;
                b.NodeShift(k, new Vector3(0f, pen, 0f));
                Vector3 v = b.NodeVel(k);
                float drop = Mathf.Max(0f, -v.y);
                Vector3 want = Vector3.zero;
                want.y = v.y;
                // Friction, capped by the penetration and falling speed.
                float cap = _aPhase == ActivePhase.Rise || _aPhase == ActivePhase.Done ? 0.6f * sp.mu : sp.mu;
                // Horizontal friction can remove at most mu times (penetration plus falling
                // speed); a node sliding slower than that stops. Rise and Done use 0.6·mu.
                float hd = new Vector2(v.x, v.z).magnitude, lim = cap * (pen + drop);
                if (hd > 1e-6f) want += hd <= lim ? new Vector3(v.x, 0f, v.z) : new Vector3(v.x, 0f, v.z) * (lim / hd);
                // The impulse cancels the node's vertical velocity and the allowed horizontal
                // part, converting per-step velocity to per-second through _h.
                float hh = _h > 0f ? _h : 1f / 240f;
                if (want.sqrMagnitude > 0f)
                    b.NodeImpulse(k, -want / hh);
            }
        }

        /// <summary>
        /// Whether parent, joint and child form one bendable run: all trunk; neck to neck or head;
        /// tail to tail; a limb between limbs; or a limb under a head with a limb child.
        /// </summary>
        private static bool InRun(SwingBodyPlan p, int a, int k, int c)
        {
            bool L(SwingBodyPlan.Part x) { return x == SwingBodyPlan.Part.Leg || x == SwingBodyPlan.Part.Foot || x == SwingBodyPlan.Part.Wing; }
            var pa = p.Parts[a]; var pk = p.Parts[k]; var pc = p.Parts[c];
            if (pk == SwingBodyPlan.Part.Trunk) return pc == SwingBodyPlan.Part.Trunk && pa == SwingBodyPlan.Part.Trunk;
            if (pk == SwingBodyPlan.Part.Neck) return pc == SwingBodyPlan.Part.Neck || pc == SwingBodyPlan.Part.Head;
            if (pk == SwingBodyPlan.Part.Tail) return pc == SwingBodyPlan.Part.Tail;
            return L(pk) && (L(pa) && L(pc) || pa == SwingBodyPlan.Part.Head && L(pc));
        }

        /// <summary>
        /// Turn between segment a to b and segment b to c, in degrees: 0 when straight, and 0 when
        /// either segment has no length.
        /// </summary>
        private static float Bend(Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 u = b - a, v = c - b;
            if (u.sqrMagnitude < 1e-8f || v.sqrMagnitude < 1e-8f) return 0f;
            return Vector3.Angle(u, v);
        }

        private void MinApart(ISwingRagBody b, int ia, int ib, float min)
        {
            if (min <= 0f) return;
            Vector3 d = b.NodePos(ib) - b.NodePos(ia);
            float dist = d.magnitude;
            if (dist >= min || dist < 1e-5f) return;
            // Each call closes at most 0.03·min + 0.005·_aL, so a large overlap opens over several
            // steps.
            Vector3 s = d * (Mathf.Min(min - dist, 0.03f * min + 0.005f * _aL) / dist);
            float ea = b.NodeInvMass(ia), eb = b.NodeInvMass(ib), et = ea + eb;
            // Split by inverse mass; two fixed nodes share the move evenly.
            if (et <= 0f) { ea = eb = 0.5f; et = 1f; }
            Quiet(b, ia, -s * (ea / et)); Quiet(b, ib, s * (eb / et));
        }

        /// Shift a node and take back most of the velocity the shift would add.
        private void Quiet(ISwingRagBody b, int k, Vector3 d)
        {
            b.NodeShift(k, d);
            float hh = _h > 0f ? _h : 1f / 240f;
            // Takes back 85 percent of the velocity the shift implies: with a step of 1/60, a
            // shift d removes 51·d per second.
            b.NodeImpulse(k, -d * (0.85f / hh));
        }

        /// <summary>
        /// Keeps a Mid leg joint on its bent side of the line from parent to child, about the hinge
        /// axis of the target pose.
        /// </summary>
        private void NotBackward(ISwingRagBody b, int pa, int k, int c)
        {
            Vector3 ua = _aMod[k] - _aMod[pa], ub = _aMod[c] - _aMod[k];
            Vector3 cr = Vector3.Cross(ua, ub);
            float den = ua.magnitude * ub.magnitude;
            if (_aHinge == null || _aHinge.Length != _plan.Count) _aHinge = new Vector3[_plan.Count];
            // The hinge axis is refreshed only when the target bend is clear (sine over 0.2) and
            // kept otherwise, so a straight pose still has an axis.
            if (den > 1e-8f && cr.magnitude / den > 0.2f) _aHinge[k] = cr.normalized;
            if (_aHinge[k].sqrMagnitude < 0.5f) return;
            // _aQ turns the body-frame hinge into world axes.
            Vector3 axis = _aQ * _aHinge[k];
            Vector3 a = b.NodePos(pa), jk = b.NodePos(k);
            Vector3 d = b.NodePos(c) - a;
            float l = d.magnitude;
            if (l < 1e-5f) return;
            Vector3 cross = Vector3.Cross(d, axis);
            float m = cross.magnitude;
            if (m < 1e-6f) return;
            cross /= m;
            // side is the joint's distance from the nearest point of the parent-child segment,
            // measured along the bent direction.
            Vector3 foot = a + d * Mathf.Clamp01(Vector3.Dot(jk - a, d) / (l * l));
            float side = Vector3.Dot(jk - foot, cross);
            float crest = Vector3.Distance(a, jk);
            // A backward bend is allowed down to sin(hyper) times half the upper segment length.
            float floor = -Mathf.Sin(Mathf.Max(0f, _aSpec.hyper) * Mathf.Deg2Rad) * crest * 0.5f;
            if (side >= floor) return;
            // The joint is pushed out by at most 0.025 of that length per call, taking its share
            // of the move while the two ends take half shares the other way.
            Vector3 raise = cross * Mathf.Min(floor - side, 0.025f * crest);
            float ea = b.NodeInvMass(pa), ek = b.NodeInvMass(k), ec = b.NodeInvMass(c);
            float et = ek + 0.5f * (ea + ec);
            if (et <= 0f) return;
            Quiet(b, k, raise * (ek / et));
            Quiet(b, pa, -raise * (0.5f * ea / et));
            Quiet(b, c, -raise * (0.5f * ec / et));
        }

        /// <summary>
        /// Iterative rotation fit. Each pass turns q by the summed cross products of its axes with
        /// the targets, divided by their summed alignment, a Newton-like step, and stops once the
        /// turn is tiny. Zero targets leave q unchanged.
        /// </summary>
        private static Quaternion Fit(Vector3 a0, Vector3 a1, Vector3 a2, Quaternion q, int iters)
        {
            float sc = a0.magnitude + a1.magnitude + a2.magnitude; if (sc < 1e-8f) return q;
            for (int i = 0; i < iters; i++)
            {
                Vector3 ax = q * Vector3.right, ay = q * Vector3.up, az = q * Vector3.forward;
                Vector3 cr = Vector3.Cross(ax, a0) + Vector3.Cross(ay, a1) + Vector3.Cross(az, a2);
                // The tiny term avoids a division by zero when the alignment is zero.
                float sg = Mathf.Abs(Vector3.Dot(ax, a0) + Vector3.Dot(ay, a1) + Vector3.Dot(az, a2)) + 1e-9f * sc;
                cr /= sg; float m = cr.magnitude; if (m < 1e-7f) break;
                q = Quaternion.AngleAxis(m * Mathf.Rad2Deg, cr / m) * q; q = Quaternion.Normalize(q);
            }
            return q;
        }

        /// <summary>
        /// Solves the symmetric 3x3 system with diagonal xx, yy, zz and off-diagonals xy, xz, yz by
        /// cofactors; a near-singular matrix gives zero.
        /// </summary>
        private static Vector3 Solve3(float xx, float yy, float zz, float xy, float xz, float yz, Vector3 w)
        {
            float a = yy * zz - yz * yz, cofm = xz * yz - xy * zz, c = xy * yz - xz * yy;
            float det = xx * a + xy * cofm + xz * c;
            if (Mathf.Abs(det) < 1e-12f) return Vector3.zero;
            float A = xx * zz - xz * xz, B = xy * xz - xx * yz, C = xx * yy - xy * xy, inv = 1f / det;
            return new Vector3((a * w.x + cofm * w.y + c * w.z) * inv,
                               (cofm * w.x + A * w.y + B * w.z) * inv,
                               (c * w.x + B * w.y + C * w.z) * inv);
        }

        /// <summary>
        /// City ground height, queried from 2 above the hint.
        /// </summary>
        private static float Ground(Vector3 p, float hintY)
        {
            return SwingCityBoxes.GroundHeightAt(p.x, p.z, hintY + 2f);
        }

        private static Vector3 Flat(Vector3 v) { return new Vector3(v.x, 0f, v.z); }

        /// <summary>
        /// Sets up the humanoid from its current pose: rest offsets, limb lengths, and the distance
        /// and angle limits all come from where the nodes are now.
        /// </summary>
        public void Begin(ISwingRagBody b, int[] map, Vector3 hitDir, float force,
                          int hurtJoint, bool alive, bool thrown, Vector3 hitAt)
        {
            // Clearing _plan sends Tick and Limits down the humanoid path.
            _plan = null;
            _m = map; this.alive = alive; reachAt = null; coverHead = false; _gripFor = 0f; _reachRest = 0f;
            if (ears != null) ears.Begun();
            Recovered = false; _t = 0f; _groundedFor = 0f; _force = force;
            Vector3 com = P(b, Pelvis);
            for (int k = 0; k < Joints; k++) _rest[k] = P(b, k) - com;
            // Pelvis height above ground, at least 1; Balance judges a topple against it.
            _stand = Mathf.Max(1f, com.y - Ground(com, com.y));
            _leg = Mathf.Max(1f, Vector3.Distance(P(b, HipL), P(b, KnL)) + Vector3.Distance(P(b, KnL), P(b, FtL)));
            _arm = Mathf.Max(1f, Vector3.Distance(P(b, ShL), P(b, ElL)) + Vector3.Distance(P(b, ElL), P(b, HaL)));
            _neck = Mathf.Max(0.5f, Vector3.Distance(P(b, Chest), P(b, Head)));
            _hitLocal = hitAt - com;
            // 0 marks the left leg as hurt, 1 the right, and -1 neither.
            _hurtLeg = hurtJoint == HipL || hurtJoint == KnL || hurtJoint == FtL ? 0
                     : hurtJoint == HipR || hurtJoint == KnR || hurtJoint == FtR ? 1 : -1;
            Vector3 f = Flat(hitDir);
            // A nearly vertical hit falls toward where the chest leans.
            _fallDir = f.sqrMagnitude > 1e-4f ? f.normalized : Flat(P(b, Chest) - P(b, Pelvis)).normalized;
            // Floors are fractions of limb lengths or of the spacing at Begin, so a body that
            // starts folded can keep that fold.
            _limits = new[]
            {
                new Limit { a = ShL, b = HaL, min = 0.4f * _arm }, new Limit { a = ShR, b = HaR, min = 0.4f * _arm },
                new Limit { a = HipL, b = FtL, min = 0.45f * _leg  }, new Limit { a = HipR, b = FtR, min = 0.45f * _leg },
                new Limit { a = Head, b = Pelvis, min = 0.72f * Vector3.Distance(P(b, Head), P(b, Pelvis)) },
                new Limit { a = KnL, b = KnR, min = 0.35f * Vector3.Distance(P(b, KnL), P(b, KnR)) },
                new Limit { a = ElL, b = ElR, min = 0.35f * Vector3.Distance(P(b, ElL), P(b, ElR)) },
                new Limit { a = HaL, b = HaR, min = 0.25f * Vector3.Distance(P(b, HaL), P(b, HaR)) },
                new Limit { a = ElL, b = Chest, min = 0.55f * Vector3.Distance(P(b, ElL), P(b, Chest)) },
                new Limit { a = ElR, b = Chest, min = 0.55f * Vector3.Distance(P(b, ElR), P(b, Chest)) },
            };
            Vector3 med = Mediolateral(b);
            _angleLimits = new[]
            {
                new AngleLimit { a = HipL, b = KnL, c = FtL, refSign = RefSign(b, HipL, KnL, FtL, med) },
                new AngleLimit { a = HipR, b = KnR, c = FtR, refSign = RefSign(b, HipR, KnR, FtR, med) },
                new AngleLimit { a = ShL, b = ElL, c = HaL, refSign = RefSign(b, ShL, ElL, HaL, med) },
                new AngleLimit { a = ShR, b = ElR, c = HaR, refSign = RefSign(b, ShR, ElR, HaR, med) },
            };
            // Dead bodies start in Fall whatever force or thrown say.
            if (!alive)
            {
                mode = Mode.Fall;
                return;
            }
            mode = thrown || force > TooHardToStand ? Mode.Fall : Mode.Balance;
        }

        private Vector3 P(ISwingRagBody b, int k) { return b.NodePos(_m[k]); }

        /// <summary>
        /// Body sideways axis from the shoulders and hips combined; world right when they cancel
        /// out.
        /// </summary>
        private Vector3 Mediolateral(ISwingRagBody b)
        {
            Vector3 m = P(b, ShR) - P(b, ShL) + (P(b, HipR) - P(b, HipL));
            return m.sqrMagnitude < 1e-6f ? Vector3.right : m.normalized;
        }

        /// <summary>
        /// +1 or -1 for the current bend direction about axis.
        /// </summary>
        private float RefSign(ISwingRagBody b, int a, int hinge, int c, Vector3 axis)
        {
            Vector3 cr = Vector3.Cross(P(b, hinge) - P(b, a), P(b, c) - P(b, hinge));
            return Vector3.Dot(cr, axis) >= 0f ? 1f : -1f;
        }

        /// Damped spring impulse toward a target, capped at maxV scaled to the step.
        private void Motor(ISwingRagBody b, int k, Vector3 target, float strength, float maxV = 46f)
        {
            // The mode's config multiplier applies to every call.
            strength *= _motorK;
            if (strength <= 0f) return;
            // The spring kk is strength·60 and the damping term is capped at 0.12: strength 5 at a
            // 1/60 s step gives kk 300, and the uncapped 0.144 becomes 0.12.
            float dt = _h, kk = strength * 60f;
            float z = Mathf.Min(0.12f, 0.5f * Mathf.Sqrt(kk) * dt);
            Vector3 F = (target - P(b, k)) * (kk * dt) - b.NodeVel(_m[k]) * (z / dt);
            // The cap equals maxV at a 1/60 s step and scales with the step length.
            float cap = maxV * (dt * 60f);
            float mag = F.magnitude;
            if (mag > cap) F *= cap / mag;
            b.NodeImpulse(_m[k], F);
        }

        /// One frame of the chosen mode.
        public void Tick(ISwingRagBody b, float h, bool grounded)
        {
            // A plan in _plan takes over completely; with no plan and no map nothing runs.
            if (_plan != null) { PlanTick(b, h, grounded); return; }
            if (_m == null) return;
            _h = Mathf.Max(1e-4f, h);
            SwingBodyImpacts.Felt(this, b, _h);
            // _wet moves toward 1 in water and 0 out of it at 2 per second, so a full change takes
            // half a second.
            _wet = Mathf.MoveTowards(_wet, InWater ? 1f : 0f, _h * 2f);
            if (_burst > 0f) _burst = Mathf.Max(0f, _burst - _h);
            // Water acts before the mode check, so drag and lift still apply to a body in Off.
            if (InWater) WaterTick(b);
            if (mode == Mode.Off) return;
            _t += h;
            _groundedFor = grounded ? _groundedFor + h : 0f;
            // Each mode has its own config switch; Down and Held use the writhe switch.
            bool motors = mode == Mode.Balance ? SwingRagConfig.MotorBalance : mode == Mode.Fall ? SwingRagConfig.MotorBrace : SwingRagConfig.MotorWrithe;
            _motorK = motors ? Mathf.Max(0f, SwingRagConfig.MotorStrength) : 0f;
            switch (mode)
            {
                case Mode.Balance: Balance(b); break;
                case Mode.Fall: Fall(b); break;
                case Mode.Down: Down(b); break;
                case Mode.Held: Held(b); break;
            }
        }

        /// Standing recovery, or a topple into Fall.
        private void Balance(ISwingRagBody b)
        {
            bool hurt = _hurtLeg >= 0;
            Vector3 pel = P(b, Pelvis), chest = P(b, Chest);
            Vector3 ch = (pel + chest) * 0.5f;
            Vector3 fl = P(b, FtL), fr = P(b, FtR);
            // The support point is midway between the feet, or the good foot when a leg is hurt.
            Vector3 sup = hurt ? (_hurtLeg == 0 ? fr : fl) : (fl + fr) * 0.5f;
            Vector3 lat = Flat(ch - sup);
            // A hurt leg allows much less lean: 0.3 of leg length instead of 0.48.
            float reach = _leg * (hurt ? 0.3f : 0.48f);
            float groundY = Ground(pel, pel.y);
            float tall = pel.y - groundY;
            // The body topples when the midpoint between pelvis and chest is past reach, when the
            // pelvis has sagged too low, or when it still leans over 60 percent of reach after 1.1
            // s.
            bool topple = lat.magnitude > reach ||
                          tall < _stand * (hurt ? 0.55f : 0.66f) ||
                          (_t > 1.1f && lat.magnitude > reach * 0.6f);
            if (topple)
            {
                _fallDir = lat.sqrMagnitude > 1e-4f ? lat.normalized : _fallDir;
                mode = Mode.Fall;
                _t = 0f;
                return;
            }
            // Lasting 1.2 s without a topple counts as recovered.
            if (_t > 1.2f)
            {
                Recovered = true;
                mode = Mode.Off;
                return;
            }
            // Motors fade to half over that time; lean reaches 1 at half of reach.
            float fade = 1f - 0.5f * Mathf.Clamp01(_t / 1.2f);
            float lean = Mathf.Clamp01(lat.magnitude / (reach * 0.5f));
            // Step toward the push.
            Vector3 leanStep = lat.sqrMagnitude > 1e-4f ? lat.normalized * Mathf.Min(lat.magnitude * 1.4f, 0.45f * _leg) : Vector3.zero;
            // The foot on the side of the lean takes the step, and leanStep is capped at 0.45 leg
            // lengths.
            bool leftForward = Vector3.Dot(lat, P(b, HipL) - P(b, HipR)) > 0f;
            for (int i = 0; i < 2; i++)
            {
                int foot = i == 0 ? FtL : FtR;
                if (hurt && _hurtLeg == i) continue;
                // Feet aim at their rest spot under the pelvis, raised off the ground by their
                // radius.
                Vector3 spot = Flat(pel) + Flat(_rest[foot]);
                if ((i == 0) == leftForward) spot += leanStep * lean;
                spot.y = Ground(spot, pel.y) + b.NodeRadius(_m[foot]);
                Motor(b, foot, spot, 22f * fade);
            }
            // The pelvis is pushed toward stand height over the support point (80 percent when
            // hurt), and the other joints keep their rest offsets around it.
            Vector3 rootTarget = new Vector3(sup.x, groundY + _stand * (hurt ? 0.8f : 1f), sup.z);
            Motor(b, Pelvis, rootTarget, 7f * fade);
            Motor(b, Chest, rootTarget + _rest[Chest], 6f * fade);
            Motor(b, Head, rootTarget + _rest[Head], 5f * fade);
            Motor(b, HipL, rootTarget + _rest[HipL], 6f * fade);
            Motor(b, HipR, rootTarget + _rest[HipR], 6f * fade);
            if (!hurt || _hurtLeg != 0) Motor(b, KnL, rootTarget + _rest[KnL], 5f * fade);
            if (!hurt || _hurtLeg != 1) Motor(b, KnR, rootTarget + _rest[KnR], 5f * fade);
            Vector3 medArm = Flat(P(b, ShR) - P(b, ShL)).normalized;
            Motor(b, ShL, rootTarget + _rest[ShL], 4f * fade);
            Motor(b, ShR, rootTarget + _rest[ShR], 4f * fade);
            // Hands go out sideways and up for balance.
            Motor(b, HaL, rootTarget + _rest[HaL] - medArm * (0.3f * _arm) + Vector3.up * (0.25f * _arm), 3f * fade);
            Motor(b, HaR, rootTarget + _rest[HaR] + medArm * (0.3f * _arm) + Vector3.up * (0.25f * _arm), 3f * fade);
        }

        /// Tumble. Hands out to catch, head back, knees toward the fall.
        private void Fall(ISwingRagBody b)
        {
            // A quarter second of ground contact ends the fall unless a hand is gripping; dead
            // bodies go to Off instead of Down.
            if (_groundedFor > 0.25f && _gripFor <= 0f)
            {
                mode = alive ? Mode.Down : Mode.Off;
                _t = 0f;
                reachAt = null;
                coverHead = false;
                return;
            }
            if (!alive) return;
            float fade = 1f - Mathf.Clamp01(_groundedFor / 0.25f);
            Vector3 pel = P(b, Pelvis), chest = P(b, Chest);
            Vector3 ch = (pel + chest) * 0.5f;
            Vector3 up = (chest - pel).normalized;
            Vector3 right = Flat(P(b, ShR) - P(b, ShL)).normalized;
            // Gripping, reaching or covering the head replaces the catch pose.
            if (Reach(b, chest, right, fade)) return;
            // Hands go to the ground ahead along the fall, the head tucks back, and the knees come
            // forward.
            Vector3 catchAt = ch + _fallDir * (0.45f * _leg);
            catchAt.y = Ground(catchAt, ch.y);
            Motor(b, HaL, catchAt - right * (0.35f * _arm) + Vector3.up * b.NodeRadius(_m[HaL]), 9f * fade);
            Motor(b, HaR, catchAt + right * (0.35f * _arm) + Vector3.up * b.NodeRadius(_m[HaR]), 9f * fade);
            Motor(b, ElL, chest - right * (0.3f * _arm) + _fallDir * (0.3f * _arm), 4f * fade);
            Motor(b, ElR, chest + right * (0.3f * _arm) + _fallDir * (0.3f * _arm), 4f * fade);
            Motor(b, Head, chest + up * (_neck * 0.95f) - _fallDir * (_neck * 0.35f), 7f * fade);
            Motor(b, KnL, pel + _fallDir * (0.25f * _leg) - Vector3.up * (0.45f * _leg), 3f * fade);
            Motor(b, KnR, pel + _fallDir * (0.25f * _leg) - Vector3.up * (0.45f * _leg), 3f * fade);
        }

        /// Down and alive: a slow writhe of knees, hands and head.
        private void Down(ISwingRagBody b)
        {
            if (!alive)
            {
                mode = Mode.Off;
                return;
            }
            // phase cycles between 0 and 1 every 2π/4.4 s, about 1.43 s.
            float phase = 0.5f + 0.5f * Mathf.Sin(_t * 4.4f);
            Vector3 pel = P(b, Pelvis), chest = P(b, Chest);
            // Targets follow the current knee position, so this pulls the knees toward the chest
            // rather than to a fixed place.
            Motor(b, KnL, Vector3.Lerp(P(b, KnL), chest, 0.35f), 2.2f * phase, 20f);
            Motor(b, KnR, Vector3.Lerp(P(b, KnR), chest, 0.35f), 2.2f * phase, 20f);
            // Hands go toward where the hit landed, relative to the pelvis.
            Vector3 drop = pel + _hitLocal;
            Motor(b, HaL, drop, 2.5f * phase, 20f);
            Motor(b, HaR, drop, 2.5f * phase, 20f);
            Motor(b, Head, P(b, Head) + Vector3.up * 0.6f, 1.5f * phase, 12f);
        }

        /// Position constraints, called once per fixed frame after the body simulates.
        public void Limits(ISwingRagBody b)
        {
            if (_plan != null) { PlanLimits(b); return; }
            if (_limits == null || _m == null) return;
            // Distance floors split each correction by inverse mass, with no cap per step.
            if (SwingRagConfig.BodyLimits)
            {
                for (int i = 0; i < _limits.Length; i++)
                {
                    int ia = _m[_limits[i].a], ib = _m[_limits[i].b];
                    Vector3 ab = b.NodePos(ib) - b.NodePos(ia);
                    float l = ab.magnitude;
                    if (l >= _limits[i].min || l < 1e-5f) continue;
                    Vector3 corr = ab * ((_limits[i].min - l) / l);
                    float wa = b.NodeInvMass(ia), wb = b.NodeInvMass(ib), wt = wa + wb;
                    if (wt <= 0f) { wa = wb = 0.5f; wt = 1f; }
                    b.NodeShift(ia, -corr * (wa / wt));
                    b.NodeShift(ib, corr *  (wb / wt));
                }
            }
            // Angle limits run after the distance floors, then the carrier pins, then the grip, so
            // the gripping hand ends exactly on its point.
            if (SwingRagConfig.JointAngleLimits) AngleLimits(b);
            if (mode == Mode.Held) HeldPins(b);
            if (_gripFor > 0f && mode == Mode.Fall) b.NodeShift(_m[_gripHand], _gripAt - P(b, _gripHand));
        }

        /// <summary>
        /// A grip counts only in Fall; its timer runs down in Reach.
        /// </summary>
        public bool Gripping { get { return _gripFor > 0f && mode == Mode.Fall; } }

        /// <summary>
        /// Also blocks reaching for 0.8 s.
        /// </summary>
        public void LetGo()
        {
            _gripFor = 0f; reachAt = null; _reachRest = 0.8f;
        }

        /// <summary>
        /// Returns true when it has driven the arms, so Fall skips its catch pose. An active grip
        /// comes first, then a reach target, then covering the head.
        /// </summary>
        private bool Reach(ISwingRagBody b, Vector3 chest, Vector3 right, float fade)
        {
            if (_reachRest > 0f) _reachRest -= _h;
            // While gripping the timer runs down, and when it expires reaching rests for 0.8 s.
            // Limits holds the gripping hand in place; here the free hand is placed near it.
            if (_gripFor > 0f)
            {
                _gripFor -= _h;
                if (_gripFor <= 0f) { _reachRest = 0.8f; reachAt = null; }
                int free = _gripHand == HaR ? HaL : HaR;
                Motor(b, free, _gripAt + (free == HaL ? -right : right) * (0.25f * _arm) - Vector3.up * (0.1f * _arm), 5f, 46f);
                return true;
            }
            if (reachAt.HasValue && _reachRest <= 0f)
            {
                Vector3 at = reachAt.Value;
                // The hand on the target's side of the chest reaches, with its elbow drawn 55
                // percent of the way from shoulder to target.
                _gripHand = Vector3.Dot(at - chest, right) >= 0f ? HaR : HaL;
                int elbow = _gripHand == HaR ? ElR : ElL, shoulder = _gripHand == HaR ? ShR : ShL;
                Motor(b, _gripHand, at, 16f, 110f);
                Motor(b, elbow, Vector3.Lerp(P(b, shoulder), at, 0.55f), 6f, 70f);
                if ((P(b, _gripHand) - at).sqrMagnitude < 4.84f)
                {
                    // The faster the body moves, the shorter the hold.
                    float speed = b.NodeVel(_m[Pelvis]).magnitude / Mathf.Max(1e-4f, _h) / 6.76f;
                    // Pelvis speed, converted from per step to per second and divided by 6.76,
                    // sets the hold: under 9 gives 1 to 2.2 s, under 14 gives 0.3 to 0.6 s, and
                    // anything faster 0.07 s.
                    _gripFor = speed < 9f ? Random.Range(1f, 2.2f) : speed < 14f ? Random.Range(0.3f, 0.6f) : 0.07f;
                    _gripAt = at; reachAt = null;
                }
                return true;
            }
            if (coverHead)
            {
                Vector3 head = P(b, Head), back = Vector3.Cross(right, Vector3.up);
                Motor(b, HaL, head - right * (0.12f * _arm) + Vector3.up * (0.05f * _arm), 10f * fade, 80f);
                Motor(b, HaR, head + right * (0.12f * _arm) + Vector3.up * (0.05f * _arm), 10f * fade, 80f);
                Motor(b, ElL, head - right * (0.25f * _arm) + back * (0.2f * _arm) - Vector3.up * (0.2f * _arm), 5f * fade);
                Motor(b, ElR, head + right * (0.25f * _arm) + back * (0.2f * _arm) - Vector3.up * (0.2f * _arm), 5f * fade);
                Motor(b, Head, chest + (head - chest).normalized * _neck - back * (_neck * 0.3f), 6f * fade);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Struggle level from the last HeldPose; 0 outside Held.
        /// </summary>
        public float Fight
        {
            get
            {
                if (mode != Mode.Held) return 0f;
                return _hFight;
            }
        }

        public void Hold(ISwingRagBody b, int[] map, float seed) { Hold(b, map, seed, 1f); }

        /// <summary>
        /// Runs Begin with no hit, as alive and not thrown, then replaces the mode with Held. The
        /// struggle starts calm, and the carrier frame has to come from HoldFrame before any motor
        /// acts.
        /// </summary>
        public void Hold(ISwingRagBody b, int[] map, float seed, float will)
        {
            Begin(b, map, Vector3.zero, 0f, -1, true, false, b.NodePos(map[0]));
            heldWill = Mathf.Clamp01(will);
            Vector3 r = Flat(P(b, ShR) - P(b, ShL));
            r = r.sqrMagnitude > 1e-6f ? r.normalized : Vector3.right;
            Vector3 u = Vector3.Cross(r, Vector3.up);
            // Rest offsets re-expressed as (sideways, up, across) about the shoulder axis, so
            // HeldPose can lay them into the carrier frame.
            for (int k = 0; k < Joints; k++)
                _restL[k] = new Vector3(Vector3.Dot(_rest[k], r), _rest[k].y, Vector3.Dot(_rest[k], u));
            _thigh = Mathf.Max(0.5f, 0.5f * (Vector3.Distance(P(b, HipL), P(b, KnL)) + Vector3.Distance(P(b, HipR), P(b, KnR))));
            _shin = Mathf.Max(0.5f, 0.5f * (Vector3.Distance(P(b, KnL), P(b, FtL)) + Vector3.Distance(P(b, KnR), P(b, FtR))));
            // Lying rather than standing: rebuild an upright rest shape.
            float dHead = Vector3.Distance(P(b, Head), P(b, Pelvis));
            // A head less than 0.6 of the head-to-pelvis distance above the pelvis counts as lying
            // down.
            if (P(b, Head).y - P(b, Pelvis).y < 0.6f * dHead) StandingShape(b);
            _hSeed = seed;
            _hFight = 0f;
            _hFramed = false;
            _hAt = P(b, Pelvis);
            _hClock = 0f;
            _burst = 0f;
            breathWill = 1f;
            mode = Mode.Held;
            _t = 0f;
        }

        private void StandingShape(ISwingRagBody b)
        {
            float D(int a, int k) { return Vector3.Distance(P(b, a), P(b, k)); }
            float trunk = Mathf.Max(1f, D(Pelvis, Chest));
            float shW = 0.5f * D(ShL, ShR), hpW = 0.5f * D(HipL, HipR);
            float arm = 0.5f * (D(ShL, ElL) + D(ShR, ElR));
            float foreArm = 0.5f * (D(ElL, HaL) + D(ElR, HaR));
            // Vertical drop from pelvis to hip: the average pelvis-to-hip distance squared minus
            // half the hip width squared, under a root; 1.0 and 0.6 give 0.8.
            float legLen = Mathf.Sqrt(Mathf.Max(0f, 0.25f * (D(Pelvis, HipL) + D(Pelvis, HipR)) * (D(Pelvis, HipL) + D(Pelvis, HipR)) - hpW * hpW));
            _restL[Pelvis] = Vector3.zero;
            _restL[Chest] = new Vector3(0f, trunk, 0f);
            _restL[Head] = new Vector3(0f, trunk + _neck, 0f);
            for (int i = 0; i < 2; i++)
            {
                float side = i == 0 ? -1f : 1f;
                int sh = i == 0 ? ShL : ShR, el = i == 0 ? ElL : ElR, ha = i == 0 ? HaL : HaR;
                int hp = i == 0 ? HipL : HipR, kn = i == 0 ? KnL : KnR, ft = i == 0 ? FtL : FtR;
                _restL[sh] = new Vector3(side * shW, trunk, 0f);
                _restL[el] = new Vector3(side * shW, trunk - arm, 0f);
                _restL[ha] = new Vector3(side * shW, trunk - arm - foreArm, 0.05f * foreArm);
                _restL[hp] = new Vector3(side * hpW, -legLen, 0f);
                _restL[kn] = new Vector3(side * hpW, -legLen - _thigh, 0f);
                _restL[ft] = new Vector3(side * hpW, -legLen - _thigh - _shin, 0f);
            }
        }

        /// <summary>
        /// Carrier frame for this frame; Held and HeldPins do nothing until it has been called
        /// once.
        /// </summary>
        public void HoldFrame(Vector3 at, Vector3 right, Vector3 up, Vector3 fwd,
                              Vector3 bodyA, Vector3 bodyB, float bodyR, Vector3 head, float headR)
        {
            _hAt = at; _hRight = right; _hUp = up; _hFwd = fwd;
            _hBodyA = bodyA; _hBodyB = bodyB; _hBodyR = bodyR;
            _hHead = head; _hHeadR = headR;
            _hFramed = true;
        }

        public Vector3 HeldTarget(int k) { return _hT[k]; }

        /// Rebuild the current target pose immediately.
        public void HeldPoseNow() { HeldPose(); }

        /// Target pose while carried, with a noise driven struggle.
        private void HeldPose()
        {
            float t = _hClock + _hSeed * 7.3f;
            // Noise at or below 0.3 gives no struggle and at or above 0.6 full struggle; the
            // result is then smoothed and scaled by will.
            float fight = Mathf.Clamp01((Mathf.PerlinNoise(t * 0.42f, 3.7f + _hSeed * 1.9f) - 0.3f) / 0.3f);
            float will = HeldWill;
            fight = fight * fight * (3f - 2f * fight) * will;
            // In water the struggle scales toward WaterFight. After Surfaced, a burst of up to
            // 0.85·will takes over whenever it is larger.
            fight = Mathf.Max(fight * Mathf.Lerp(1f, WaterFight, _wet), Mathf.Clamp01(_burst / 0.6f) * 0.85f * will);
            _hFight = fight;
            Vector3 r = _hRight, u = _hUp, fd = _hFwd, back = -fd;
            Vector3 pel = _hAt;
            float droop = fight * (0.6f + 0.4f * Mathf.Sin(t * 2.1f));
            // The trunk points back from the carrier and down by pitch: 58 degrees when calm,
            // nearer 16 while struggling.
            float pitch = Mathf.Lerp(58f, 16f, droop) * Mathf.Deg2Rad;
            Vector3 trunk = (back * Mathf.Cos(pitch) - u * Mathf.Sin(pitch)).normalized;
            Vector3 medio = -r;
            Vector3 med2 = Vector3.Cross(medio, trunk);
            // Each target is the pelvis plus its rest offset in the frame made of -right, trunk,
            // and their cross product.
            for (int k = 0; k < Joints; k++)
            {
                Vector3 L = _restL[k];
                _hT[k] = pel + medio * L.x + trunk * L.y + med2 * L.z;
            }
            // Head tilt runs from hanging slightly down when calm to lifted well up while
            // fighting, with a small side sway.
            float droop2 = Mathf.Lerp(-0.35f, 1.3f, fight * (0.55f + 0.45f * Mathf.Sin(t * 1.3f + 1f)));
            Vector3 head = (trunk + u * droop2 + r * (0.25f * fight * Mathf.Sin(t * 0.9f))).normalized;
            _hT[Head] = _hT[Chest] + head * _neck;
            // Keep the head above water while it still has will.
            if (InWater && will > 0.05f)
            {
                // The head is lifted toward a fixed height above the surface when the chest is
                // near it.
                float top = _wTop + 1.2168001f;
                if (_hT[Head].y < top && top - _hT[Chest].y < _neck * 1.6f)
                    _hT[Head].y = Mathf.Lerp(_hT[Head].y, top, _wet);
            }
            // Shoulder point on the carrier's body, 85 percent of the way from A to B.
            Vector3 shoulder = Vector3.Lerp(_hBodyA, _hBodyB, 0.85f);
            for (int s = 0; s < 2; s++)
            {
                int sh = s == 0 ? ShL : ShR, el = s == 0 ? ElL : ElR, ha = s == 0 ? HaL : HaR;
                Vector3 hand = _hT[sh];
                float scr = Mathf.Sin(t * 5.4f + s * Mathf.PI);
                float along = Mathf.Clamp(Vector3.Dot(hand - shoulder, r), -_hBodyR * 1.1f, _hBodyR * 1.1f);
                Vector3 beside = shoulder + r * along + back * (_hBodyR * 0.4f) + u * (s * 0.1f * _arm);
                Vector3 free = hand + back * (0.38f * _arm) - u * (0.15f * _arm);
                Vector3 slack = hand - u * (0.9f * _arm);
                // Hands blend from hanging slack toward flailing free or clinging beside the
                // carrier as the struggle grows.
                _hT[ha] = Vector3.Lerp(slack, Vector3.Lerp(free, beside, Mathf.Max(droop, 0.5f + 0.5f * scr)), fight);
                if (_wet > 0f)
                {
                    float cross = s == 0 ? 1f : -1f;
                    Vector3 under = Vector3.Lerp(_hBodyA, _hBodyB, 0.45f) + r * (cross * _hBodyR * 1.05f) + back * (_hBodyR * 0.35f);
                    // In water the hands move to the carrier's side at body height, more so with
                    // more will.
                    _hT[ha] = Vector3.Lerp(_hT[ha], under, _wet * Mathf.Clamp01(will * 1.5f));
                }
                Vector3 m = (hand + _hT[ha]) * 0.5f;
                Vector3 bend = m - shoulder; bend -= u * Vector3.Dot(bend, u);
                // The elbow sits at the shoulder-hand midpoint, pushed out horizontally by 0.22 of
                // arm length.
                _hT[el] = m + (bend.sqrMagnitude > 1e-6f ? bend.normalized : back) * (0.22f * _arm);
            }
            for (int s = 0; s < 2; s++)
            {
                int hp = s == 0 ? HipL : HipR, kn = s == 0 ? KnL : KnR, ft = s == 0 ? FtL : FtR;
                float swing = fight * Mathf.Sin(t * 4.6f + s * Mathf.PI + 0.7f);
                // The thigh points forward and down by 62 degrees, less during a kick, and the
                // shin angle swings with the same kick.
                float yaw = (62f - 24f * Mathf.Max(0f, swing)) * Mathf.Deg2Rad;
                Vector3 axial = fd * Mathf.Cos(yaw) - u * Mathf.Sin(yaw);
                _hT[kn] = _hT[hp] + axial * _thigh;
                Vector3 orth = -med2 - axial * Vector3.Dot(-med2, axial);
                orth = orth.sqrMagnitude > 1e-6f ? orth.normalized : -u;
                float sa = (40f - (swing > 0f ? 35f : 60f) * swing) * Mathf.Deg2Rad;
                _hT[ft] = _hT[kn] + (axial * Mathf.Cos(sa) + orth * Mathf.Sin(sa)) * _shin;
            }
        }

        private void Held(ISwingRagBody b)
        {
            if (!_hFramed) return;
            // The struggle clock slows in water.
            _hClock += _h * Mathf.Lerp(1f, WaterPace, _wet);
            HeldPose();
            float fight = _hFight;
            float will = HeldWill;
            // With no will there are no motors, and the body hangs limp.
            if (will <= 0.001f) return;
            will *= Mathf.Lerp(1f, WaterMotor, _wet);
            // Wet hands and feet get lower caps, and hand stiffness goes from struggle-driven to a
            // flat 4 in water.
            float motorMax = Mathf.Lerp(70f, 30f, _wet);
            float st = Mathf.Lerp(2f + 4.5f * fight, 4f, _wet);

            Motor(b, Chest, _hT[Chest], 6f * will);
            Motor(b, Head, _hT[Head], (4f + 2f * fight) * will);
            Motor(b, ShL, _hT[ShL], 3.5f * will);
            Motor(b, ShR, _hT[ShR], 3.5f * will);
            Motor(b, ElL, _hT[ElL], (1.5f + 2f * fight) * will);
            Motor(b, ElR, _hT[ElR], (1.5f + 2f * fight) * will);
            Motor(b, HaL, _hT[HaL], st * will, motorMax);
            Motor(b, HaR, _hT[HaR], st * will, motorMax);
            Motor(b, KnL, _hT[KnL], 5f * will);
            Motor(b, KnR, _hT[KnR], 5f * will);
            Motor(b, FtL, _hT[FtL], (2.5f + 4.5f * fight) * will, motorMax);
            Motor(b, FtR, _hT[FtR], (2.5f + 4.5f * fight) * will, motorMax);
        }

        private void HeldPins(ISwingRagBody b)
        {
            if (!_hFramed) return;
            // The pelvis is moved onto the carry point and the hips 35 percent toward their
            // targets on each call.
            b.NodeShift(_m[Pelvis], _hAt - P(b, Pelvis));
            b.NodeShift(_m[HipL], (_hT[HipL] - P(b, HipL)) * 0.35f);
            b.NodeShift(_m[HipR], (_hT[HipR] - P(b, HipR)) * 0.35f);
            // Keep limbs out of the carrier's body capsule and head sphere.
            Vector3 a = _hBodyB - _hBodyA;
            float l2 = Mathf.Max(1e-6f, a.sqrMagnitude);
            for (int k = 0; k < KeepOut.Length; k++)
            {
                int j = KeepOut[k];
                Vector3 p = P(b, j);
                float r = b.NodeRadius(_m[j]) * 0.6f;
                bool onLeg = j == KnL || j == KnR || j == FtL || j == FtR;
                Vector3 foot = _hBodyA + a * Mathf.Clamp01(Vector3.Dot(p - _hBodyA, a) / l2);
                Vector3 d = p - foot;
                float min = _hBodyR + r; float l = d.magnitude;
                // Inside the capsule a node is pushed out along its offset, or along ±fwd when it
                // sits exactly on the axis, with legs going forward and the rest back.
                if (l < min) b.NodeShift(_m[j], ((l > 1e-4f ? d / l : (onLeg ? _hFwd : -_hFwd)) * (min - l)));
                p = P(b, j);
                d = p - _hHead;
                min = _hHeadR + r; l = d.magnitude;
                if (l < min) b.NodeShift(_m[j], ((l > 1e-4f ? d / l : -_hFwd) * (min - l)));
            }
        }

        public bool InWater { get { return !float.IsNaN(_wTop); } }
        public float WaterTop => _wTop;
        /// <summary>
        /// Held strength is the product of the caller's will and breath.
        /// </summary>
        private float HeldWill => heldWill * breathWill;
        public void Water(float top, float bed, Vector3 flow) { _wTop = top; _wBed = bed; _wFlow = flow; }
        public void Dry() { _wTop = float.NaN; wetOut = 0f; }
        /// <summary>
        /// Starts a 1.6 s burst of struggle.
        /// </summary>
        public void Surfaced() { _burst = 1.6f; }
        /// <summary>
        /// In water the floor is the bed plus radius when that is below the given ground.
        /// </summary>
        public float Floor(float gy, float r) { return InWater && _wBed + r < gy ? _wBed + r : gy; }

        /// Maps a slot to the node currently occupying it.
        public int NodeOf(int k) { return _m == null ? k : _m[k]; }

        /// <summary>
        /// Lowest underside of any slot node; float.MaxValue when there is no map.
        /// </summary>
        public float LowestSu(ISwingRagBody b)
        {
            float lowest = float.MaxValue;
            if (_m == null) return lowest;
            for (int k = 0; k < Joints; k++) lowest = Mathf.Min(lowest, b.NodePos(_m[k]).y - b.NodeRadius(_m[k]));
            return lowest;
        }

        /// Drag toward the water flow and buoyancy for the submerged part of each node.
        private void WaterTick(ISwingRagBody b)
        {
            float h = _h;
            // Drag removes 1 - exp(-3h) of each node's velocity relative to the flow, times how
            // submerged the node is.
            float drag = 1f - Mathf.Exp(-WaterDrag * h);
            // Limp means no will when held, and dead otherwise.
            bool limp = mode == Mode.Held ? heldWill <= 0.001f : !alive;
            float lift = 90f * (limp ? DeadLift : LiveLift) * h;
            for (int k = 0; k < Joints; k++)
            {
                // A framed held pelvis is skipped because HeldPins places it.
                if (k == Pelvis && mode == Mode.Held && _hFramed) continue;
                int node = _m[k];
                Vector3 p = b.NodePos(node);
                float r = Mathf.Max(0.3f, b.NodeRadius(node));
                // Submersion is 0 with the center one radius above the surface, 0.5 at the surface
                // and 1 one radius below; the radius is floored at 0.3.
                float sub = Mathf.Clamp01((_wTop - p.y) / (2f * r) + 0.5f);
                if (sub <= 0f) continue;
                Vector3 v = b.NodeVel(node) / h - _wFlow;
                b.NodeImpulse(node, -v * (drag * sub) + Vector3.up * (lift * sub));
            }
        }

        /// Knee and elbow bend limits, with a smaller limit for knees bending the wrong way.
        private void AngleLimits(ISwingRagBody b)
        {
            if (_angleLimits == null) return;
            Vector3 med = Mediolateral(b);
            float maxBend = SwingRagConfig.KneeElbowMaxBend;
            float maxHyper = SwingRagConfig.KneeElbowMaxHyper;
            for (int i = 0; i < _angleLimits.Length; i++)
            {
                AngleLimit lim = _angleLimits[i];
                int ia = _m[lim.a], ib = _m[lim.b], ic = _m[lim.c];
                // Only the end node moves, so an immovable end skips the limit.
                if (b.NodeInvMass(ic) <= 0f) continue;
                Vector3 pa = b.NodePos(ia), pb = b.NodePos(ib), pc = b.NodePos(ic);
                Vector3 u = pb - pa, v = pc - pb;
                float lu = u.magnitude, lv = v.magnitude;
                if (lu < 1e-5f || lv < 1e-5f) continue;
                Vector3 du = u / lu, dv = v / lv;
                float ang = Vector3.Angle(du, dv);
                bool knee = lim.b == KnL || lim.b == KnR;
                Vector3 cr = Vector3.Cross(du, dv);
                float lc = cr.magnitude;
                // A knee bent less than 45 degrees, in a plane lined up with the sideways axis and
                // the opposite way to its rest bend, gets the smaller backward limit.
                float max = knee && ang < 45f && lc > 0.05f && Mathf.Abs(Vector3.Dot(cr / lc, med)) > 0.5f && Vector3.Dot(cr, med) * lim.refSign < 0f ? maxHyper : maxBend;
                if (ang <= max) continue;
                Vector3 dir;
                // The end segment is turned from the upper segment's direction by the limit; a
                // joint folded 175 degrees or more rotates about the sideways axis instead.
                if (ang < 175f) dir = Vector3.RotateTowards(du, dv, max * Mathf.Deg2Rad, 0f);
                else
                {
                    Vector3 perp = med - du * Vector3.Dot(med, du);
                    if (perp.sqrMagnitude < 1e-6f) continue;
                    dir = Quaternion.AngleAxis(max, perp.normalized * lim.refSign) * du;
                }
                // The end node moves halfway to the allowed spot, at most half a segment per call.
                Vector3 shift = (pb + dir * lv - pc) * 0.5f;
                float cap = lv * 0.5f, m = shift.magnitude;
                if (m > cap) shift *= cap / m;
                b.NodeShift(ic, shift);
            }
        }

        public SwingBodyPlan Plan => _plan;

        /// <summary>
        /// Grips node k at atSource for secs seconds; PlanLimits holds it there and PlanTick counts
        /// it down.
        /// </summary>
        public void GripPlan(int k, Vector3 atSource, float secs)
        {
            _pGripK = k;
            _pGripAt = atSource;
            _pGripFor = Mathf.Max(0f, secs);
            // Lets a BeginPlan in the same frame keep the grip.
            _pGripSet = Time.frameCount;
        }

        public bool PlanGripping { get { return _plan != null && _pGripK >= 0 && _pGripFor > 0f; } }

        public void LetGoPlan() { _pGripFor = 0f; _pGripK = -1; }

        /// <summary>
        /// Plan ground: the custom query with radius 0, or else the city query.
        /// </summary>
        private float PGround(Vector3 p, float hintY)
        {
            if (PlanGround == null) return Ground(p, hintY);
            return PlanGround(p, 0f);
        }

        /// <summary>
        /// Takes the current pose as the rest shape and the current root height as stand height,
        /// then runs recovery under Fall.
        /// </summary>
        public void BeginPlan(ISwingRagBody b, SwingBodyPlan plan, Vector3 hitDir, float force, bool alive, float downFor)
        {
            _plan = plan;
            _m = null;
            this.alive = alive;
            if (ears != null) ears.Begun();
            Recovered = false;
            reachAt = null;
            coverHead = false;
            _gripFor = 0f;
            _t = 0f; _groundedFor = 0f; _force = force;
            int n = plan.Count;
            if (_pRest == null || _pRest.Length != n) { _pRest = new Vector3[n]; _pGive = new float[n]; _pCut = new bool[n]; }
            // Rest offsets are taken in the body's own frame from PlanFrame, so the shape can
            // later be placed at any heading.
            Quaternion frame = PlanFrame(b, out _);
            Quaternion inv = Quaternion.Inverse(frame);
            Vector3 root = b.NodePos(0);
            for (int k = 0; k < n; k++)
            {
                _pRest[k] = inv * (b.NodePos(k) - root);
                SwingBodyPlan.Part part = plan.Parts[k];
                // Give times: legs and feet use giveLegs, head and neck giveHead, trunk giveTrunk,
                // and any other part 60 percent of giveTrunk.
                _pGive[k] = part == SwingBodyPlan.Part.Foot || part == SwingBodyPlan.Part.Leg ? plan.giveLegs
                          : part == SwingBodyPlan.Part.Head || part == SwingBodyPlan.Part.Neck ? plan.giveHead
                          : part == SwingBodyPlan.Part.Trunk ? plan.giveTrunk : plan.giveTrunk * 0.6f;
            }
            int pairs = plan.LimitPairs != null ? plan.LimitPairs.Length : 0;
            if (_pMin == null || _pMin.Length != pairs) _pMin = new float[pairs];
            for (int k = 0; k < pairs; k++)
            {
                Vector3Int pr = plan.LimitPairs[k];
                _pMin[k] = plan.LimitK[k] * Vector3.Distance(b.NodePos(pr.x), b.NodePos(pr.y));
            }
            float gy = PGround(root, root.y);
            // Stand height is the root's height above ground, at least 0.3.
            _pStand = Mathf.Max(0.3f, root.y - gy);
            float standUp = plan.standUp * 6.76f;
            // The body is aloft when standUp is set and the root is more than 1.5 times that high;
            // a living aloft body stands at standUp.
            _pAloft = standUp > 0f && _pStand > standUp * 1.5f;
            if (_pAloft && alive) _pStand = standUp;
            if (_pGripSet != Time.frameCount) { _pGripFor = 0f; _pGripK = -1; }
            // _pKnock separates a living knocked body from a dead one.
            _pKnock = alive;
            _pDown = Mathf.Max(0.2f, downFor);
            _pUpT = -1f;
            _pSteady = 0f;
            Vector3 f = Flat(frame * Vector3.forward);
            _pFwd = f.sqrMagnitude > 1e-4f ? f.normalized : Vector3.forward;
            mode = Mode.Fall;
        }

        /// <summary>
        /// Marks k and every node under it as cut.
        /// </summary>
        public void SeverPlan(int k)
        {
            if (_plan == null || _pCut == null) return;
            for (int i = 0; i < _pCut.Length; i++) if (_plan.Under(i, k)) _pCut[i] = true;
        }

        public void PlanPieces(int[] piece)
        {
            if (_plan == null || piece == null) return;
            if (_pPiece == null || _pPiece.Length != piece.Length) _pPiece = new int[piece.Length];
            System.Array.Copy(piece, _pPiece, piece.Length);
            // A node counts as cut when its piece differs from node 0's.
            if (_pCut != null)
                for (int i = 0; i < _pCut.Length && i < piece.Length; i++) _pCut[i] = piece[i] != piece[0];
        }

        /// <summary>
        /// Nodes in different pieces, or with different cut flags, get no pair limit.
        /// </summary>
        private bool Apart(int a, int b)
        {
            if (_pPiece == null) return _pCut[a] != _pCut[b];
            return _pPiece[a] != _pPiece[b];
        }

        /// Body frame from the spine and the lateral pair, falling back to a second pair when one is cut.
        private Quaternion PlanFrame(ISwingRagBody b, out Vector3 up)
        {
            Vector3 fwd = b.NodePos(_plan.front) - b.NodePos(_plan.back);
            int l = _plan.latL, r = _plan.latR;
            // When a lateral node is cut, the second pair is used if both of its nodes remain;
            // otherwise the side comes from world up and fwd.
            bool cut = _pCut != null && (_pCut[l] || _pCut[r]);
            if (cut && _plan.latL2 >= 0 && !_pCut[_plan.latL2] && !_pCut[_plan.latR2])
            {
                l = _plan.latL2; r = _plan.latR2;
                cut = false;
            }
            Vector3 side = cut ? Vector3.Cross(Vector3.up, fwd) : b.NodePos(r) - b.NodePos(l);
            if (fwd.sqrMagnitude < 1e-6f) fwd = Vector3.forward;
            up = Vector3.Cross(fwd, side);
            if (up.sqrMagnitude < 1e-6f) up = Vector3.up;
            up.Normalize();
            // Up is fwd crossed with side, or world up when that cross product vanishes.
            return Quaternion.LookRotation(fwd.normalized, up);
        }

        /// <summary>
        /// Same spring as Motor but on a raw node index and with no config multiplier; cut nodes
        /// are skipped.
        /// </summary>
        private void PMotor(ISwingRagBody b, int i, Vector3 target, float strength, float maxV = 46f)
        {
            if (strength <= 0f || _pCut[i]) return;
            float dt = _h, kk = strength * 60f;
            float z = Mathf.Min(0.12f, 0.5f * Mathf.Sqrt(kk) * dt);
            Vector3 F = (target - b.NodePos(i)) * (kk * dt) - b.NodeVel(i) * (z / dt);
            float cap = maxV * (dt * 60f);
            float mag = F.magnitude;
            if (mag > cap) F *= cap / mag;
            b.NodeImpulse(i, F);
        }

        /// <summary>
        /// Smoothstep on 0..1: 0.5 maps to 0.5 and 0.25 to 0.15625.
        /// </summary>
        private static float Ease(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Plan step: the grip countdown, then either the Active controller or, in Fall, the dead
        /// hold or the knocked get-up.
        /// </summary>
        private void PlanTick(ISwingRagBody b, float h, bool grounded)
        {
            _h = Mathf.Max(1e-4f, h);
            SwingBodyImpacts.Felt(this, b, _h);
            _wet = Mathf.MoveTowards(_wet, InWater ? 1f : 0f, _h * 2f);
            if (InWater) PlanWater(b);
            // A grip ends when its time runs out or its node is cut.
            if (_pGripFor > 0f)
            {
                _pGripFor -= h;
                if (_pGripFor <= 0f || _pGripK < 0 || _pCut[_pGripK]) { _pGripFor = 0f; _pGripK = -1; }
            }
            if (mode == Mode.Active) { ActiveTick(b, _h, grounded); return; }
            if (mode == Mode.Off) return;
            _t += h;
            _groundedFor = grounded ? _groundedFor + h : 0f;
            // Knocked bodies use the writhe switch and dead ones the brace switch.
            float motorK = (_pKnock ? SwingRagConfig.MotorWrithe : SwingRagConfig.MotorBrace) ? Mathf.Max(0f, SwingRagConfig.MotorStrength) : 0f;
            int n = _plan.Count;
            Vector3 root = b.NodePos(0);
            if (!_pKnock)
            {
                // Dead: hold the rest shape while it gives way, then let go.
                if (_t > _plan.giveHead + 0.1f && _pGripFor <= 0f) { mode = Mode.Off; return; }
                // Each non-root node holds its rest pose around the root, fading to nothing over
                // its give time; dead bodies go to Off after giveHead plus 0.1 s unless gripped.
                Quaternion q = PlanFrame(b, out _);
                for (int k = 1; k < n; k++)
                {
                    float w = 1f - Ease(_t / Mathf.Max(0.05f, _pGive[k]));
                    if (w <= 0f) continue;
                    PMotor(b, k, root + q * _pRest[k], 5.5f * w * motorK, 30f);
                }
                // Standing support fades over 0.8 of giveLegs and is skipped for swimmers, aloft
                // bodies and gripped ones.
                float stand = 1f - Ease(_t / Mathf.Max(0.05f, _plan.giveLegs * 0.8f));
                if (stand > 0f && !_plan.swims && !_pAloft && _pGripFor <= 0f)
                {
                    Vector3 at = new Vector3(root.x, PGround(root, root.y) + _pStand, root.z);
                    PMotor(b, 0, at, 6f * stand * motorK, 20f);
                    for (int i = 0; i < _plan.feet.Length; i++)
                    {
                        int f = _plan.feet[i];
                        Vector3 p = b.NodePos(f);
                        p.y = PGround(p, root.y) + b.NodeRadius(f);
                        PMotor(b, f, p, 12f * stand * motorK, 25f);
                    }
                }
                return;
            }
            Quaternion frame = PlanFrame(b, out Vector3 up);
            // A negative _pUpT means the body is still lying; it becomes 0 when the get-up starts.
            if (_pUpT < 0f)
            {
                // Knocked: keep loose shape until the body has settled, then get up.
                for (int k = 1; k < n; k++) PMotor(b, k, root + frame * _pRest[k], 1.2f * motorK, 18f);
                bool still = true;
                // Still means every node's per-step velocity is below a fixed limit.
                for (int k = 0; k < n && still; k++) if (b.NodeVel(k).sqrMagnitude > 0.122499995f) still = false;
                // The get-up starts after the down time, once the body has been grounded for 0.2 s
                // (swimmers need no contact) and is still; its heading is the body's current flat
                // forward.
                if (_t >= _pDown && (_groundedFor > 0.2f || _plan.swims) && still)
                {
                    _pUpT = 0f;
                    Vector3 f = Flat(frame * Vector3.forward);
                    if (f.sqrMagnitude > 1e-4f) _pFwd = f.normalized;
                }
                // After the down time plus 4 s the get-up starts anyway.
                if (_t > _pDown + 4f) _pUpT = 0f;
                return;
            }
            _pUpT += h;
            // Rise strength eases in over 0.9 s.
            float rise = Ease(_pUpT / 0.9f);
            // The rest shape is stood upright at the stored heading, with the feet set on the
            // ground.
            Quaternion face = Quaternion.LookRotation(_pFwd, Vector3.up);
            float gy = PGround(root, root.y);
            Vector3 standAt = new Vector3(root.x, gy + _pStand, root.z);
            for (int k = 0; k < n; k++)
            {
                Vector3 at = standAt + face * _pRest[k];
                bool foot = System.Array.IndexOf(_plan.feet, k) >= 0;
                if (foot) at.y = PGround(at, root.y) + b.NodeRadius(k);
                PMotor(b, k, at, (foot ? 14f : k == 0 ? 9f : 7f) * rise * motorK, 30f);
            }
            // Steady means the root is at 85 percent or more of stand height and the body's up has
            // a dot product with world up over 0.85.
            bool steady = root.y - gy > _pStand * 0.85f && Vector3.Dot(up, Vector3.up) > 0.85f;
            _pSteady = steady ? _pSteady + h : 0f;
            // Recovered after 0.25 s of steady stance or 3 s of rising.
            if (_pSteady > 0.25f || _pUpT > 3f)
            {
                Recovered = true;
                mode = Mode.Off;
            }
        }

        /// <summary>
        /// Active bodies use ActiveLimits; otherwise the grip is held, and pair floors are kept
        /// only between nodes of the same piece.
        /// </summary>
        private void PlanLimits(ISwingRagBody b)
        {
            if (mode == Mode.Active) { ActiveLimits(b); return; }
            if (_pGripFor > 0f && _pGripK >= 0 && _pCut != null && !_pCut[_pGripK])
                b.NodeShift(_pGripK, _pGripAt - b.NodePos(_pGripK));
            if (_pMin == null || !SwingRagConfig.BodyLimits) return;
            Vector3Int[] pairs = _plan.LimitPairs;
            for (int i = 0; i < _pMin.Length && i < pairs.Length; i++)
            {
                int ia = pairs[i].x, ib = pairs[i].y;
                if (Apart(ia, ib)) continue;
                Vector3 ab = b.NodePos(ib) - b.NodePos(ia);
                float l = ab.magnitude;
                if (l >= _pMin[i] || l < 1e-5f) continue;
                Vector3 corr = ab * ((_pMin[i] - l) / l);
                float wa = b.NodeInvMass(ia), wb = b.NodeInvMass(ib), wt = wa + wb;
                if (wt <= 0f) { wa = wb = 0.5f; wt = 1f; }
                b.NodeShift(ia, -corr * (wa / wt));
                b.NodeShift(ib, corr * (wb / wt));
            }
        }

        private void PlanWater(ISwingRagBody b)
        {
            float h = _h;
            float drag = 1f - Mathf.Exp(-WaterDrag * h);
            // Buoyancy uses the live factor for living bodies and for plans that float.
            float lift = 90f * (alive || _plan.floats ? LiveLift : DeadLift) * h;
            // Covers every body node, including any beyond the plan's count.
            for (int total = b.NodeTotal, k = 0; k < total; k++)
            {
                Vector3 p = b.NodePos(k);
                float r = Mathf.Max(0.3f, b.NodeRadius(k));
                float sub = Mathf.Clamp01((_wTop - p.y) / (2f * r) + 0.5f);
                if (sub <= 0f) continue;
                Vector3 v = b.NodeVel(k) / h - _wFlow;
                b.NodeImpulse(k, -v * (drag * sub) + Vector3.up * (lift * sub));
            }
        }
    }
}
