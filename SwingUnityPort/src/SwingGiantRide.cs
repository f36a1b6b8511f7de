/*
 * Lets the hero climb onto and ride large animal bodies and road or air vehicles, using a single
 * instance held in _it. Each LateUpdate resolves the player, rescans for large bodies every 0.4 s,
 * steps the sandbox gorilla, undoes last frame's vehicle buck, and reads capsule skeletons of
 * nearby giants. It then checks whether he must let go and steps the Off, Zip, Run or Ride state,
 * followed by the line pins, pouring, posing, the rotor watch, the lens and the HUD. While he
 * rides, his hold is carried with the giant's turn each frame and his kinematic rigidbody is
 * placed on the surface. Grip drains from thrashing, wind, jolts, overhangs and scraping, and he
 * is thrown once it reaches zero. Static properties publish the lens distance, rise, aim and ride
 * state for the camera and other systems.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Climbing and riding giants: big animals and vehicles. He crawls over their bodies,
    /// holds on with a grip that drains while they thrash, strikes them, takes vehicles over
    /// at their doors, and gets thrown when his grip is gone. Also frames the riding camera.
    /// </summary>
    [DefaultExecutionOrder(400)]
    public sealed class SwingGiantRide : MonoBehaviour
    {
        /// <summary>
        /// The sandbox gorilla made by SpawnGorilla; null when none is out. StepGorilla clears it
        /// once its body is gone.
        /// </summary>
        Gorilla _gor;
        /// <summary>
        /// Clearance the lens keeps from the ridden body's surface, shared by Keep, KeepNow,
        /// PushOut and KeepOffBlades.
        /// </summary>
        const float LensPad = 0.6f;
        /// <summary>
        /// The fastest rate, in metres per second, at which the kept lens distance may grow back
        /// after being pulled in.
        /// </summary>
        const float LensOutRate = 10f;
        /// <summary>
        /// Eased lens state, seeded by Measure the first frame he rides and cleared when he stops.
        /// _lnYaw eases toward the body's look direction and _lnSteer is the yaw published as
        /// LensYaw. _lnCarry collects the yaw turned since TakeYawCarry last read it.
        /// </summary>
        float _lnYaw;
        float _lnSteer, _lnPitch, _lnLen, _lnClimb, _lnWet, _lnCarry;
        bool _lnHad;
        /// <summary>
        /// Torso point chosen by PoseRoot this frame. _torsoHad gates the scrape test, which needs
        /// a torso point.
        /// </summary>
        Vector3 _torsoW;
        bool _torsoHad;
        /// <summary>
        /// Blend weight of the riding pose, rising 0 to 1 over 0.24 s after PoseIn resets it.
        /// </summary>
        float _w;
        /// <summary>
        /// Offset from the wanted torso point to where his torso was when he mounted. It is
        /// captured once per mount and fades out as _w rises.
        /// </summary>
        Vector3 _catch;
        bool _catchHad;
        /// <summary>
        /// Set by PoseIn so the first PoseBones after a mount plants all four limbs on holds at
        /// once instead of swinging them in.
        /// </summary>
        bool _plantAll;
        /// <summary>
        /// Signed side lean from the diagonal limb pair that is swinging: positive for pair 0,
        /// negative for pair 1.
        /// </summary>
        float _pairS;
        /// <summary>
        /// Seventeen rig bones in the order listed in Bones; _snap and _mine use the same indices.
        /// </summary>
        Transform[] _bones;
        Vector3 _snapTorsoLocal;
        /// <summary>
        /// His own riding pose from the last PoseBones, in bone-local form. _mineHad says whether
        /// it is valid to ease out of or restore.
        /// </summary>
        Vector3 _mineTorsoLocal;
        bool _mineHad;
        const float PourHold = 0.35f;
        /// <summary>
        /// _pourFor is the unbroken pour time in seconds. _pourShakeAt is the earliest time the
        /// giant's shake callback may fire again.
        /// </summary>
        float _pourFor, _pourShakeAt;
        string _pourBy;
        Vector3 _pourW;
        Giant _pourG;
        /// <summary>
        /// Static, so the pour lesson is taught once per run. FreshPour clears it when play starts.
        /// </summary>
        static bool _pourTaught;
        /// <summary>
        /// True when the zip target is a vehicle, whose anchor follows the hand's car grab rather
        /// than a line pin.
        /// </summary>
        bool _zipVeh;
        /// <summary>
        /// Door within reach this frame and the verb for taking it, set by VehRide and read by Hud.
        /// </summary>
        Veh _doorAt;
        string _doorVerb;
        /// <summary>
        /// Absolute times before which another blade hit or wheel hit is ignored.
        /// </summary>
        float _bladeCool;
        float _wheelCool;
        /// <summary>
        /// After he leaves a helicopter, WatchBlades follows his chest for _watchT seconds,
        /// sweeping the segment from _watchLast to catch him passing through a rotor.
        /// </summary>
        Veh _watchV;
        float _watchT;
        Vector3 _watchLast;
        bool _watchHad;
        /// <summary>
        /// The vehicle whose rotation StepBuck offset last frame; null when nothing is pending
        /// undo.
        /// </summary>
        Veh _buckV;
        /// <summary>
        /// Scale between this code's distances and the plan, rig and city units. Plan radii and
        /// vehicle kinds are divided by it, and rig positions and city heights are multiplied by
        /// it.
        /// </summary>
        const float U = 6.76f;
        /// <summary>
        /// The one working instance, set by Awake or Boot and read by every static entry point.
        /// </summary>
        static SwingGiantRide _it;
        State _state;
        SwingPlayerMotor _motor;
        SwingInput _input;
        Rigidbody _rb;
        SwingProceduralRig _rig;
        SwingWebSystem _webs;
        SwingPlayerCombatState _combatState;
        Transform _cam;
        Camera _rideCamera;
        /// <summary>
        /// Real seconds left until the next Scan.
        /// </summary>
        float _scanT;
        /// <summary>
        /// The giant he rides or is zipping toward. It is kept until he is off, even when Drop
        /// removes it from the lists.
        /// </summary>
        Giant _g;
        /// <summary>
        /// Where he clings: a capsule index, a position along it and an outward direction. _chestW
        /// is its world point and _nrm an eased copy of its surface normal.
        /// </summary>
        Hold _chest;
        Vector3 _chestW;
        Vector3 _nrm;
        /// <summary>
        /// His heading along the surface. Mount seeds it and StepRide turns it with the hold.
        /// </summary>
        Vector3 _head;
        Vector3 _chestWas;
        bool _chestHad;
        /// <summary>
        /// Velocity and acceleration of the held point, smoothed in Thrash. Leave and Throw add
        /// _carryV so he keeps the giant's speed.
        /// </summary>
        Vector3 _carryV;
        Vector3 _carryVWas;
        Vector3 _carryA;
        /// <summary>
        /// Smoothed turn rate of the surface normal in radians per second, part of the thrash
        /// measure.
        /// </summary>
        float _turnW;
        float _thrash;
        float _jolt;
        float _joltCool;
        /// <summary>
        /// Seconds since mounting, used for HUD tips.
        /// </summary>
        float _since;
        /// <summary>
        /// _hardK eases toward 1 while the grip button is held, at 6 per second, and softens pose
        /// and crawl speed gradually.
        /// </summary>
        float _hardK;
        bool _hard;
        /// <summary>
        /// Seconds before he may mount again. Leave sets 0.45, Throw 1.6 and TakeIt 1.
        /// </summary>
        float _cool;
        /// <summary>
        /// Chest point from the previous frame, used by StepOff and StepZip to sweep the path he
        /// moved along.
        /// </summary>
        Vector3 _lastChest;
        bool _lastChestHad;
        /// <summary>
        /// Root position placed last frame, so Place can carry the camera by the same move.
        /// </summary>
        Vector3 _rootWas;
        bool _rootHad;
        float _costMs;
        float _costN;
        float _costSaidAt;
        /// <summary>
        /// Size thresholds in Scan that make a body a giant.
        /// </summary>
        const float GiantReach = 6.5f;
        const float GiantTrunk = 0.9f;
        const float GiantLong = 12f;
        /// <summary>
        /// Which hand's line he zips on, the seconds spent, his current pull speed and the point he
        /// is pulled to.
        /// </summary>
        int _zipHand;
        float _zipT, _zipV;
        Vector3 _zipTo;
        float _runT;
        /// <summary>
        /// Crawl velocity across the surface from the last step. It drives stepping, lean and
        /// heading.
        /// </summary>
        Vector3 _moved;
        bool _scraped;
        /// <summary>
        /// The striking limb (1 right hand, 3 right foot), the point it strikes and whether the hit
        /// has landed.
        /// </summary>
        int _blowLimb;
        Vector3 _blowAt;
        bool _blowDealt;

        /// <summary>
        /// Last camera base distance over 0.5 m passed to LensDistance; it sizes the ride lens
        /// factor.
        /// </summary>
        float _lnBase = 7.4f;
        float _lnFlat = 1f;
        /// <summary>
        /// Distance the lens is currently kept from LensFrom; -1 means nothing is kept.
        /// </summary>
        float _lnKeep = -1f;
        /// <summary>
        /// Limb slots: 0 left hand, 1 right hand, 2 left foot, 3 right foot, matching the shoulders
        /// and hips PoseBones uses for their nominal spots.
        /// </summary>
        readonly Limb[] _limb = { new Limb(), new Limb(), new Limb(), new Limb() };
        readonly Vector3[] _limbW = new Vector3[4];
        readonly Vector3[] _nominal = new Vector3[4];
        /// <summary>
        /// IK pole memory per limb in the same order, so each elbow and knee keeps a steady bend
        /// direction.
        /// </summary>
        readonly SwingProceduralRig.PoleMemory[] _poles =
        {
            new SwingProceduralRig.PoleMemory(), new SwingProceduralRig.PoleMemory(),
            new SwingProceduralRig.PoleMemory(), new SwingProceduralRig.PoleMemory(),
        };
        /// <summary>
        /// The saved pose that PoseOut eases away from. _outT counts 0 to 1 and is -1 when no
        /// ease-out runs.
        /// </summary>
        readonly Quaternion[] _snap = new Quaternion[17];
        float _outT = -1f;
        readonly Quaternion[] _mine = new Quaternion[17];
        /// <summary>
        /// Time of the last pour hit. It starts far enough back that no pour counts before the
        /// first hit.
        /// </summary>
        float _pourAt = -9f;
        /// <summary>
        /// Vehicle root to its Giant. PruneVehicles keeps only the one in use, so a vehicle gets a
        /// fresh Giant on its next grab.
        /// </summary>
        readonly Dictionary<Transform, Giant> _byVeh = new Dictionary<Transform, Giant>(4);
        readonly List<Transform> _vehDrop = new List<Transform>(4);
        Quaternion _buckQ = Quaternion.identity;
        Quaternion _buckLocal = Quaternion.identity;
        readonly SwingAsk[] _asks = new SwingAsk[3];
        /// <summary>
        /// Known animal giants. _byBody maps each body to its entry, and Offer, Scan and Drop keep
        /// the two in step.
        /// </summary>
        readonly List<Giant> _giants = new List<Giant>(8);
        readonly Dictionary<SwingGoreBody, Giant> _byBody = new Dictionary<SwingGoreBody, Giant>(8);
        /// <summary>
        /// Grip from 0 to 1. It drains while riding and recovers off the giant.
        /// </summary>
        float _grip = 1f;
        string _how = "";
        readonly System.Diagnostics.Stopwatch _sw = new System.Diagnostics.Stopwatch();
        /// <summary>
        /// Hidden transforms a web line anchors to, one per hand, with the giant and hold each is
        /// pinned on.
        /// </summary>
        readonly Transform[] _pin = new Transform[2];
        readonly Giant[] _pinG = new Giant[2];
        readonly Hold[] _pinH = new Hold[2];
        /// <summary>
        /// Frame stamps per carry slot, used by CarryOnce. Slots 0, 10 and 11 are the ones used.
        /// </summary>
        readonly int[] _carried = new int[24];
        Vector3 _nrmWas = Vector3.up;
        /// <summary>
        /// Overlap buffer for Scraped; only the first 8 colliders are seen.
        /// </summary>
        readonly Collider[] _scrape = new Collider[8];
        /// <summary>
        /// Seconds into the current blow, or -1 when none is running.
        /// </summary>
        float _blowT = -1f;

        /// <summary>
        /// Tuning switches and rates read each frame.
        /// </summary>
        public static bool GorillaWalks = true;
        public static bool GorillaFights = true;
        public static float LensSizeK = 0.6f;
        public static float LensUnderK = 0.4f;
        public static float LensRiseK = 0.15f;
        public static float LensAimK = 0.3f;
        public static float LensTurnRate = 1.5f;
        public static float LensSettleSecs = 1.5f;
        public static float PourSecs = 4f;
        /// <summary>
        /// Capsule build buffers shared by Cap and Lay.
        /// </summary>
        static readonly List<Vector3> _la = new List<Vector3>(16);
        static readonly List<Vector3> _lb = new List<Vector3>(16);
        static readonly List<float> _lra = new List<float>(16);
        static readonly List<float> _lrb = new List<float>(16);
        static readonly List<string> _ln = new List<string>(16);
        public static bool Enabled = true;
        public static float SpendK = 1f;
        public static float RecoverSecs = 2.5f;
        public static float HardK = 0.35f;
        public static float CrawlK = 1f;
        public static float TightK = 0.6f;
        public static float WideK = 1.55f;
        public static float CameraK { get; private set; } = 1f;

        /// <summary>
        /// Spawns a giant gorilla to climb, out of the camera's sight near him. Sandbox only.
        /// Returns null on success, otherwise why it couldn't.
        /// </summary>
        public static string SpawnGorilla()
        {
            // Boot makes sure an instance exists before _it is used.
            Boot();
            if (!_it.Resolve()) return "NO HERO TO SHOW IT TO";
            if (SwingSaveGame.InStory) return "SANDBOX ONLY";
            if (SwingApexGiant.Has) return "NOT WHILE YOU'RE A GIANT";
            // Any earlier gorilla goes first, so there is only ever one.
            _it.RemoveGorillaNow();

            // The spawn direction is the camera's forward, flattened, or the hero's forward when
            // there is no camera.
            Vector3 heroAt = _it._rb.position;
            Vector3 way = _it._cam != null ? _it._cam.forward : _it._motor.transform.forward;
            way.y = 0f;
            if (way.sqrMagnitude < 1e-4f) way = Vector3.forward;
            way.Normalize();
            // Size is the apex ape scale held between 4 and 30. Every spawn distance and route
            // point below scales with it.
            float sz = Mathf.Clamp(SwingApexGiant.ApeScale, 4f, 30f);

            // Behind the lens first, then off to either side, until a spot is out of sight.
            Vector3 foot = Vector3.zero;
            bool found = false;
            // Straight behind first, then 140° and 100° to either side.
            float[] varyways = { +180f, +140f, -140f, +100f, -100f };
            for (int i = 0; i < varyways.Length && !found; i++)
            {
                // Each try is 2.2 sizes from him; for example, size 10 tries 22 m out.
                Vector3 at = heroAt + (Quaternion.Euler(0f, varyways[i], 0f) * way) * (2.2f * sz);
                // RoomNear looks for free space within 40 m of the try point and skips it when
                // none is found.
                if (!SwingApexGiant.RoomNear("APE", at, 40f, out Vector3 got)) continue;
                got = _it.Ground(got);
                // A spot is used only if a box about the gorilla's lower body is out of the
                // camera's view.
                if (SwingJobUnseen.Seen(new Bounds(got + Vector3.up * (0.3f * sz), Vector3.one * (0.6f * sz)), null)) continue;
                foot = got; found = true;
            }
            if (!found) return "NO ROOM FOR IT OUT OF SIGHT HERE";

            // The gorilla starts facing him; with no horizontal offset it faces yaw 0.
            Vector3 d = heroAt - foot;
            d.y = 0f;
            float yaw = d.sqrMagnitude > 1e-4f ? Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg : 0f;

            GameObject go = new GameObject("~A giant gorilla to climb");
            UnityEngine.Object.DontDestroyOnLoad(go);
            // The primate is parented to the new object; when it fails, the object is destroyed
            // and the reason returned.
            SwingPrimate p = SwingPrimate.Make(go.transform, SwingPrimateBody.Kind.Gorilla, 0, sz, 1f, 9611, "A giant gorilla to climb", null, foot, yaw);
            if (p == null || p.Body == null) { Destroy(go); return "IT DIDN'T MAKE"; }
            p.knuckles = true; p.Drive(foot, yaw);

            var g = new Gorilla
            {
                p = p, root = go.transform, feet = foot, yaw = yaw, home = foot,
            };
            // The sign puts the first route point on the same side of him as the spawn, so it
            // walks around him rather than across.
            Vector3 side = Vector3.Cross(Vector3.up, way);
            float sideSign = Vector3.Dot(foot - heroAt, side) >= 0f ? 1f : -1f;
            // The route passes beside him and then ahead of him, sized by the gorilla.
            g.route.Add(_it.Ground(heroAt + side * (sideSign * 1.4f * sz) - way * (0.3f * sz)));
            g.route.Add(_it.Ground(heroAt + way * (0.95f * sz)));
            // No act is picked sooner than 3 s after spawning.
            g.next = Time.time + 3f;
            // Offered as climbable with its real size factor. Giant shakes call GorillaFlinch.
            g.g = Offer(p.Body, "APE", RadiusKOf(p.Body), (a) => _it.GorillaFlinch(a));
            SwingGoreBody gore = p.Body;
            // Round hits mark a 3 m wound along the shot's axis and flinch it by 0.3 times the
            // force, with the force counted as at least 0.3.
            gore.RoundBy = (at, dir, force, his, part, normal) =>
            {
                Vector3 axis = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.forward;
                gore.MarkRound(at - axis * 1.5f, at + axis * 1.5f, axis, force);
                if (_it != null) _it.GorillaFlinch(0.3f * Mathf.Max(0.3f, force));
            };
            // Blows flinch it by force over 160, held to 0.15 to 0.8; for example, force 80 gives
            // 0.5. It returns true after flinching.
            gore.StruckBy = (nx, nz, force, up, lethal, at, by, his) =>
            {
                if (_it != null) _it.GorillaFlinch(Mathf.Clamp(force / 160f, 0.15f, 0.8f));
                return true;
            };
            _it._gor = g;
            Say("a giant gorilla to climb, " + Vector3.Distance(heroAt, foot).ToString("0") + " m behind the lens, size " + sz.ToString("0.0"));
            return null;
        }

        /// <summary>Puts it away. Safe to call when none was ever shown.</summary>
        public static void RemoveGorilla()
        {
            if (_it != null) _it.RemoveGorillaNow();
        }

        void RemoveGorillaNow()
        {
            Gorilla o = _gor;
            _gor = null;
            // Cleared before teardown, so a call made during it finds nothing to remove.
            if (o == null) return;
            // Withdraw also lets him off first if he is riding it.
            if (o.p != null && o.p.Body != null) Withdraw(o.p.Body);
            if (o.p != null) o.p.Free();
            if (o.root != null) Destroy(o.root.gameObject);
            Say("the giant gorilla put away");
        }

        Vector3 Ground(Vector3 at)
        {
            // -5 is every layer bit set except bit 2, used when there is no motor mask.
            int mask = _motor != null ? (int)_motor.environmentMask : -5;
            // Casts from 4 m above down 40 m. With no hit the height is left as given.
            if (Physics.Raycast(at + Vector3.up * 4f, Vector3.down, out RaycastHit h, 40f, mask, QueryTriggerInteraction.Ignore)) at.y = h.point.y;
            return at;
        }

        void GorillaFlinch(float k)
        {
            Gorilla o = _gor;
            if (o == null || o.p == null) return;
            // Hurt keeps the strongest recent flinch. hurtSide flips each time, so successive
            // flinches twist it opposite ways.
            o.hurt = Mathf.Max(o.hurt, Mathf.Clamp01(k));
            o.hurtSide = -o.hurtSide;
            o.p.Mouth(Mathf.Clamp01(0.5f + k));
            o.p.Call("monkey_threat", 0.8f + 0.6f * k, 0.35f, 40f);
            // A hard hit makes it roar back, unless it's already roaring.
            if (k >= 0.95f && (o.actT < 0f || o.act != 1)) { o.act = 1; o.actT = 0f; o.dealt = false; }
        }

        /// <summary>One tick of the giant gorilla: walks its route, circles while he's on it, drums its
        /// chest when he climbs on, swats at him, and flinches from hits.</summary>
        void StepGorilla(float dt)
        {
            Gorilla o = _gor;
            if (o == null) return;
            SwingPrimate p = o.p;
            // A lost or gone body drops the gorilla reference. RemoveGorilla then finds nothing.
            if (p == null || p.root == null || p.Body == null || p.Body.Gone) { _gor = null; return; }
            // While its primate is Out, it stops driving it and does nothing else this frame.
            if (p.Out) { if (p.Driven) p.Undrive(); return; }
            float now = Time.time, S = o.S;
            Vector3 heroAt = _rb.position;
            // Mine means he is riding this gorilla's giant right now.
            bool mine = Holding && _g == o.g;
            bool moving = false;
            Vector3 toward = o.feet;
            // It walks only when walking is on and no act is running.
            if (GorillaWalks && o.actT < 0f)
            {
                if (o.leg < o.route.Count)
                {
                    toward = o.route[o.leg];
                    // A route point counts as reached within 8 % of the gorilla's size.
                    if (Flat(toward - o.feet).magnitude < 0.08f * S) o.leg++; else moving = true;
                }
                else if (mine)
                {
                    // Ridden, it circles its spawn point at 0.16 rad/s on a radius of 1.1 sizes.
                    o.circle += dt * 0.16f;
                    toward = o.home + new Vector3(Mathf.Cos(o.circle), 0f, Mathf.Sin(o.circle)) * (1.1f * S);
                    moving = Flat(toward - o.feet).magnitude > 0.05f * S;
                }
            }
            if (moving)
            {
                Vector3 to = Flat(toward - o.feet);
                // It walks at 0.17 sizes per second when ridden, 0.24 otherwise; for example, size
                // 17.5 walks 4.2 m/s unridden.
                float go = (mine ? 0.17f : 0.24f) * S;
                float step = Mathf.Min(to.magnitude, go * dt);
                Vector3 d = to.normalized;
                float want = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
                // It turns at most 50° per second toward its goal.
                o.yaw = Mathf.MoveTowardsAngle(o.yaw, want, 50f * dt);
                Vector3 now2 = Quaternion.Euler(0f, o.yaw, 0f) * Vector3.forward;
                // It moves only as far as it faces its goal, so it turns before walking.
                o.feet += now2 * (step * Mathf.Clamp01(Vector3.Dot(now2, d) * 1.5f));
            }
            else
            {
                // Stopped: turns to face him while he's not on it.
                Vector3 to = Flat(heroAt - o.feet);
                if (!mine && to.sqrMagnitude > 1f) o.yaw = Mathf.MoveTowardsAngle(o.yaw, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg, 40f * dt);
            }
            // The ground is sampled every 0.15 s, not every frame.
            if (now >= o.groundAt) { o.feet = Ground(o.feet); o.groundAt = now + 0.15f; }

            // Climbing on starts a chest beat once per mount.
            if (mine && !o.beaten)
            {
                o.beaten = true;
                o.act = 3; o.actT = 0f; o.dealt = false;
                o.beatN = -1;
                o.next = now + 4.5f;
            }
            if (!mine)
            {
                o.beaten = false;
                // Off it, any act but the chest beat stops.
                if (o.act != 3) o.actT = -1f;
            }
            // PouringInto counts only hits on the body he rides, within PourHold of the last one.
            if (mine && PouringInto(o.g.root, out string by))
            {
                o.poured += dt;
                // Being poured into brings its next act within 0.5 s.
                o.next = Mathf.Min(o.next, now + 0.5f);
                // Beaten once, after PourSecs of pouring, which raises the broken event; OnBroken
                // then lets him off.
                if (!o.lost && o.poured >= PourSecs)
                {
                    o.lost = true;
                    Say("the test gorilla beaten: " + o.poured.ToString("0.0") + " s of " + by + " from on it");
                    SwingGiantTags.RaiseBroken(o.g.root, "APE", by + " poured in from on it");
                }
            }
            // A new act is picked only while he rides it, fights are on, no act runs and its next
            // time has come.
            if (mine && GorillaFights && o.actT < 0f && now >= o.next) PickAct(o);

            // Pose targets for this frame. Acts set them, hurt adds to them and the pose eases
            // toward them below.
            float twist = 0f, pitch = 0f, rear = 0f, crouch = 0f;
            // Both fists are cleared each frame so only a running act places them.
            p.fist[0] = null;
            p.fist[1] = null;
            if (o.actT >= 0f)
            {
                o.actT += dt;
                float t = o.actT;
                Vector3 fwd = Quaternion.Euler(0f, o.yaw, 0f) * Vector3.forward;
                Vector3 side = Vector3.Cross(Vector3.up, fwd);
                switch (o.act)
                {
                    case 1:
                    {
                        // Roar.
                        float env = Mathf.Sin(Mathf.PI * Mathf.Clamp01(t / 1.4f));
                        twist = 26f * env * Mathf.Sin(4.2f * Mathf.PI * t);
                        pitch = 11f * env * Mathf.Sin(3.2f * Mathf.PI * t + 1f);
                        rear = 0.35f * env * (0.6f + 0.4f * Mathf.Sin(2.2f * Mathf.PI * t));
                        crouch = 0.25f * env;
                        if (!o.dealt)
                        {
                            o.dealt = true;
                            p.Mouth(1f);
                            p.Call("monkey_threat", 1.4f, 0.2f, 40f);
                            SwingSfx.Scene("big_cat_roar", p.HeadPos, 1.1f, 40f, 22000f);
                        }
                        if (t >= 1.4f) EndAct(o, 3f, 5f);
                        break;
                    }
                    case 2:
                    {
                        // Swat at him.
                        Vector3 shoulder = p.ShoulderPos(o.hand);
                        // The swat runs 0.45 s winding up, 0.22 s striking and 0.4 s returning,
                        // 1.07 s in all.
                        Vector3 rider = RiderAt;
                        Vector3 windUp = shoulder + Vector3.up * (0.22f * S) + (rider - shoulder).normalized * (0.15f * p.ArmLen);
                        // The target follows him only during the wind-up and is fixed once the
                        // strike starts, so he can move out of its way.
                        if (t < 0.45f) o.swatAt = rider + _nrm * 0.25f;
                        Vector3 strike = o.swatAt;
                        Vector3 rest = o.feet + fwd * (0.25f * S) + side * ((o.hand == 0 ? -0.12f : 0.12f) * S);
                        Vector3 fist = t < 0.45f ? Vector3.Lerp(rest + Vector3.up * (0.05f * S), windUp, Smooth(t / 0.45f))
                                     : t < 0.45f + 0.22f ? Vector3.Lerp(windUp, strike, Smooth((t - 0.45f) / 0.22f))
                                     : Vector3.Lerp(strike, rest, Smooth((t - 0.45f - 0.22f) / 0.4f));
                        p.fist[o.hand] = fist;
                        rear = 0.25f * Mathf.Sin(Mathf.PI * Mathf.Clamp01(t / (0.45f + 0.22f + 0.4f)));
                        twist = (o.hand == 0 ? 12f : -12f) * Mathf.Sin(Mathf.PI * Mathf.Clamp01(t / (0.45f + 0.22f)));
                        if (!o.dealt && t >= 0.45f + 0.22f)
                        {
                            o.dealt = true;
                            Vector3 handAt = p.HandPos(o.hand);
                            Vector3 fling = (rider - shoulder).normalized * 9f + Vector3.up * 3f;
                            SwingSfx.Scene("monkey_glass_slap", handAt, 1.2f, 20f, 22000f);
                            // A swat hits when the hand is near him, or when he stayed within 1.2
                            // m of where it aimed.
                            if (Vector3.Distance(handAt, rider) < 0.12f * S || Vector3.Distance(o.swatAt, rider) < 1.2f)
                                Struck(o.g.root, rider, fling, 0.7f);
                            else
                                Say("the gorilla's swat missed him");
                        }
                        if (t >= 0.45f + 0.22f + 0.4f) EndAct(o, 3f, 5f);
                        break;
                    }
                    case 3:
                    {
                        // Chest beat.
                        rear = 0.95f * Mathf.Sin(Mathf.PI * Mathf.Clamp01(t / 1.6f));
                        if (rear > 0.7f)
                        {
                            // 5.2 beats per second, with the hand alternating by the parity of the
                            // beat number.
                            float beats = t * 5.2f;
                            int beat = (int)beats;
                            int hand = beat & 1;
                            float f = beats - beat;
                            Vector3 chest = p.ChestPos;
                            // The fist goes in over 62 % of each beat and comes out over the rest.
                            // The sound plays once per beat.
                            float k = f < 0.62f ? Smooth(f / 0.62f) : 1f - Smooth((f - 0.62f) / 0.38f);
                            float sign = hand == 0 ? -1f : 1f;
                            Vector3 outAt = chest + side * (sign * 0.2f * S) + fwd * (0.2f * S);
                            Vector3 inAt = chest + side * (sign * 0.06f * S) + fwd * (0.1f * S);
                            p.fist[hand] = Vector3.Lerp(outAt, inAt, k);
                            // The other fist waits out at the side of the chest.
                            p.fist[1 - hand] = chest + side * (-sign * 0.2f * S) + fwd * (0.2f * S);
                            if (f >= 0.62f && o.beatN != beat)
                            {
                                o.beatN = beat;
                                SwingSfx.Scene("kick_hit", chest, 1.1f, 30f, 22000f);
                            }
                        }
                        if (!o.dealt)
                        {
                            o.dealt = true;
                            p.Call("monkey_threat", 1.2f, 0.2f, 40f);
                        }
                        if (t >= 1.6f) EndAct(o, 2f, 3.5f);
                        break;
                    }
                }
            }

            // Hurt fades with a 0.22 s time constant.
            o.hurt *= Mathf.Exp(-dt / 0.22f);
            // Hurt pitches it back by up to 24°, twists it to hurtSide by up to 22° and rears it
            // at least half as much.
            pitch -= 24f * o.hurt;
            twist += 22f * o.hurt * o.hurtSide;
            rear = Mathf.Max(rear, 0.5f * o.hurt);
            // The pose follows its targets with a 0.06 s time constant.
            float k0 = 1f - Mathf.Exp(-dt / 0.06f);
            o.twist = Mathf.Lerp(o.twist, twist, k0);
            o.pitch = Mathf.Lerp(o.pitch, pitch, k0);
            o.rear = Mathf.Lerp(o.rear, rear, k0);
            o.crouch = Mathf.Lerp(o.crouch, crouch, k0);
            p.twist = o.twist; p.pitch = o.pitch; p.rear = o.rear; p.crouch = o.crouch;
            // It looks at him while ridden, otherwise at head height above him.
            p.LookAt(mine ? RiderAt : heroAt + Vector3.up * 1.6f);
            // Yaw is passed as NaN while it walks and as its stored yaw only when it stands.
            p.Drive(o.feet, moving ? float.NaN : o.yaw);
            p.Step(dt, false);
        }

        void PickAct(Gorilla o)
        {
            SwingPrimate p = o.p;
            Vector3 rider = RiderAt;
            int nearest = -1;
            // Only a shoulder within 0.95 arm lengths of him counts, and the nearer of the two
            // wins.
            float reach = 0.95f * p.ArmLen;
            for (int i = 0; i < 2; i++)
            {
                float d = Vector3.Distance(p.ShoulderPos(i), rider);
                if (d < reach) { reach = d; nearest = i; }
            }
            // It swats only with a hand in reach, and even then 60 % of the time. Otherwise it
            // roars.
            o.act = nearest >= 0 && UnityEngine.Random.value < 0.6f ? 2 : 1;
            o.hand = nearest >= 0 ? nearest : 0;
            o.actT = 0f; o.dealt = false;
        }

        void EndAct(Gorilla o, float a, float b)
        {
            // Act 0 with actT -1 is idle. The next act comes a random time between a and b seconds
            // later.
            o.actT = -1f; o.act = 0;
            o.next = Time.time + UnityEngine.Random.Range(a, b);
        }

        static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

        // ---------- camera ----------

        public static float CameraRise { get; private set; }

        public static Vector3 CameraAim { get; private set; }

        /// <summary>
        /// A LensSettleSecs of 9.99 or more turns lens steering off.
        /// </summary>
        public static bool LensSteers => Holding && !ApeCamera && _it._lnHad && LensSettleSecs < 9.99f;
        /// <summary>
        /// Zero when there is no instance.
        /// </summary>
        public static float LensYaw => _it != null ? _it._lnSteer : 0f;
        public static float LensPitchAdd => _it != null ? _it._lnPitch : 0f;

        /// <summary>The yaw the lens turned with the ride since the last call, cleared once read.</summary>
        public static float TakeYawCarry()
        {
            // Reading consumes the carry, so each caller gets only the turn since the previous
            // read.
            if (_it == null) return 0f;
            float carry = _it._lnCarry;
            _it._lnCarry = 0f;
            return carry;
        }

        public static float LensDistance(float baseM)
        {
            // Bases under 0.5 m are ignored, keeping the last good one.
            if (_it != null && baseM > 0.5f) _it._lnBase = baseM;
            // The returned distance is the base scaled by the current lens factor.
            return baseM * CameraK;
        }

        /// <summary>
        /// The bore of the ridden body, when it has one. Lens and PoseRoot keep the camera and
        /// torso inside it.
        /// </summary>
        internal static SwingSnakeBore RideBore => Holding ? _it._g?.bore : null;
        internal static bool ApeCamera => On && _it._g?.form == "APE";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void FreshLens()
        {
            // Runs when play starts so values from an earlier run don't carry over.
            CameraRise = 0f;
            CameraAim = Vector3.zero;
        }

        void Lens(float real)
        {
            float k = 1f, lift = 0f, fov = 0f, rise = 0f;
            Vector3 aim = Vector3.zero;
            // The ride lens applies only with read nodes and a vehicle or a body plan to measure.
            bool riding = (_state == State.Ride || _state == State.Run)
                && _g != null && _g.n != null && (_g.veh != null || (_g.gore != null && _g.gore.plan != null));
            if (riding)
            {
                // Any camera already inside the body is pushed out before the new framing is
                // measured.
                KeepNow();
                Measure(_g, Time.deltaTime, real, out Vector3 headW);
                // The lens wants a share of the body's length: LensSizeK dry, LensUnderK under
                // water. For example, length 20 when dry gives 12, and with base 7.4 k is 12 / 7.4
                // ≈ 1.62.
                float io = _lnLen * Mathf.Lerp(LensSizeK, LensUnderK, _lnWet);
                // The lens pulls in to at least TightK, and further out as the ridden body grows.
                k = Mathf.Max(Mathf.Clamp(TightK, 0.3f, 1f), io / Mathf.Max(1f, _lnBase));
                if (ApeCamera) k = Mathf.Max(k, 1.15f);
                lift = 0.1f;
                // Rises more on top of the body than under it, scaled by body length.
                rise = LensRiseK * _lnLen * Mathf.Lerp(-0.2f, 1f, 0.5f * (Mathf.Clamp(_nrm.y, -1f, 1f) + 1f));
                // Aims a share of the way from his chest toward the head, held to 0.4 of the body
                // length.
                aim = (headW - _chestW) * LensAimK;
                float aim0 = 0.4f * _lnLen;
                if (aim.sqrMagnitude > aim0 * aim0) aim = aim.normalized * aim0;
                if (ApeCamera) aim = Vector3.ClampMagnitude(aim, 1.25f);
                if (_g.bore != null)
                {
                    // This keeps the distance at the base held to 3.6 to 5.2 m, written as a
                    // factor of the base.
                    k = Mathf.Clamp(_lnBase, 3.6f, 5.2f) / Mathf.Max(1f, _lnBase);
                    // Inside a bore the distance is held to 3.6 to 5.2 m and the rise to -2 to
                    // 0.8.
                    rise = Mathf.Clamp((_g.bore.Height * 0.48f - _g.bore.Local(_torsoW).y) * 0.65f, -2f, 0.8f);
                    aim = Vector3.ClampMagnitude(aim, 1.4f);
                }
            }
            else
            {
                // Off the body, the lens state is dropped so the next ride seeds it afresh.
                _lnHad = false; _lnCarry = 0f; _lnKeep = -1f;
                // Zipping to an ape pulls wide by its reach over the base, held between 1 and
                // WideK.
                if (_state == State.Zip && ApeCamera) k = Mathf.Max(1f, Mathf.Min(WideK, _g.reachM / Mathf.Max(1f, _lnBase)));
                else if (_state == State.Zip) k = Mathf.Lerp(1f, Mathf.Clamp(TightK, 0.3f, 1f), 0.4f);
                else if (!SwingApexGiant.Has && _cam != null)
                {
                    // Pulls wide when a giant is near and in view.
                    Vector3 chest = Chest;
                    float wide = 0f;
                    for (int i = 0; i < _giants.Count; i++)
                    {
                        Giant g = _giants[i];
                        // Only giants read this frame count, since stale nodes would misplace
                        // them.
                        if (!g.Alive || g.readFrame != Time.frameCount) continue;
                        float range = Mathf.Max(18f, 2.6f * g.reachM);
                        // A cheap squared-distance reject before the capsule search.
                        if ((g.gore.Middle - chest).sqrMagnitude > (range + g.reachM) * (range + g.reachM)) continue;
                        if (!Nearest(g, chest, out Near near) || near.d > range) continue;
                        Vector3 toIt = g.gore.Middle - _cam.position;
                        float facing = toIt.sqrMagnitude > 1e-4f ? Vector3.Dot(_cam.forward, toIt.normalized) : 1f;
                        if (facing < 0.1f) continue;
                        // Wide view grows as a giant comes nearer, sits closer to the view's
                        // centre, and is larger, up to a reach of 9 m.
                        float w = Mathf.Clamp01((range - near.d) / (0.4f * range)) * Mathf.Clamp01((facing - 0.1f) / 0.35f) * Mathf.Clamp01(g.reachM / 9f);
                        if (w > wide) wide = w;
                    }
                    k = Mathf.Lerp(1f, Mathf.Max(1f, WideK), wide);
                    lift = 1.8f * wide;
                    fov = 5f * wide;
                }
            }
            // Targets are eased rather than set, so the lens drifts between framings.
            EaseLens(k, lift, fov, rise, aim, real);
            if (riding && _g.bore != null && _rideCamera != null)
            {
                // Inside a bore the camera is held in by the size of its near plane.
                float near = _rideCamera.nearClipPlane;
                float halfH = near * Mathf.Tan(_rideCamera.fieldOfView * 0.5f * Mathf.Deg2Rad);
                // The distance to a corner of the near plane, so no part of the near plane leaves
                // the bore.
                float pad = Mathf.Max(0.25f, Mathf.Sqrt(near * near + halfH * halfH * (1f + _rideCamera.aspect * _rideCamera.aspect)));
                _cam.position = _g.bore.KeepInside(_cam.position, pad, pad, pad);
            }
        }

        static void EaseLens(float k, float lift, float fov, float real)
        {
            EaseLens(k, lift, fov, 0f, Vector3.zero, real);
        }

        static void EaseLens(float k, float lift, float fov, float rise, Vector3 aim, float real)
        {
            // Narrowing the view eases at rate 3.2, widening at 1.3, so pulling in is faster than
            // pulling out.
            float e = 1f - Mathf.Exp(-real * (k < CameraK ? 3.2f : 1.3f));
            CameraK = Mathf.Lerp(CameraK, k, e);
            CameraLift = Mathf.Lerp(CameraLift, lift, e);
            CameraFov = Mathf.Lerp(CameraFov, fov, e);
            // Rise and aim ease at rate 2, whichever way they move.
            float e2 = 1f - Mathf.Exp(-real * 2f);
            CameraRise = Mathf.Lerp(CameraRise, rise, e2);
            CameraAim = Vector3.Lerp(CameraAim, aim, e2);
        }

        /// <summary>Reads the ridden giant's length, heading, climb and wetness into the lens's eased state.</summary>
        void Measure(Giant g, float dt, float real, out Vector3 headW)
        {
            Vector3 fwd = g.fwd;
            float len;
            if (g.veh != null && g.veh.t != null)
            {
                // A vehicle's length and nose come from its capsule layout, scaled by the
                // transform's scale.
                len = g.veh.length * g.veh.scale;
                headW = g.veh.t.TransformPoint(g.veh.nose);
            }
            else
            {
                Vector3[] nodes = g.n;
                SwingBodyPlan plan = g.gore.plan;
                int count = Mathf.Min(nodes.Length, plan.Count);
                Vector3 origin = nodes[0];
                float lo = float.MaxValue, hi = float.MinValue;
                int head = -1;
                // Each on-body node is projected on the forward axis and widened by its radius;
                // the span from the lowest to the highest is the length.
                for (int i = 0; i < count; i++)
                {
                    if (!g.gore.OnBody(i)) continue;
                    float r = plan.R[i] / U * g.radiusK;
                    float along = Vector3.Dot(nodes[i] - origin, fwd);
                    if (along - r < lo) lo = along - r;
                    if (along + r > hi) hi = along + r;
                    if (head < 0 && plan.Parts[i] == SwingBodyPlan.Part.Head) head = i;
                }
                // With no on-body node the length falls back to twice the reach.
                len = hi > lo ? hi - lo : 2f * g.reachM;
                // The head is the first node marked Head, otherwise the front end of the span.
                headW = head >= 0 ? nodes[head] : origin + fwd * Mathf.Max(0f, hi);
            }
            Vector3 level = new Vector3(fwd.x, 0f, fwd.z);
            // For a body standing on end, the horizontal part of its down side gives a look
            // direction when its forward has almost none.
            Vector3 under = new Vector3(-g.up.x, 0f, -g.up.z);
            // How level the ridden body is: 0 below 0.25 horizontal, 1 above 0.6.
            float flat = Mathf.InverseLerp(0.25f, 0.6f, level.magnitude);
            Vector3 look = (level.sqrMagnitude > 1e-6f ? level.normalized * flat : Vector3.zero)
                         + (under.sqrMagnitude > 1e-6f ? under.normalized * (1f - flat) : Vector3.zero);
            // Climb is the pitch of the forward axis, weighted to zero on an upright body.
            float climb = Mathf.Asin(Mathf.Clamp(fwd.y, -1f, 1f)) * Mathf.Rad2Deg * flat;
            Vector3 probe = _chestW + _nrm * 0.5f;
            // For example, the probe 1 m under the sea surface gives wetness 0.5; 2 m or more
            // gives 1.
            float wet = Mathf.Clamp01((SwingOpenSea.SeaLevel + SwingOcean.HeightAt(probe.x, probe.z) - probe.y) / 2f);
            // The first measure after mounting seeds every value with no easing.
            if (!_lnHad)
            {
                Vector3 camFwd = _cam != null ? _cam.forward : Vector3.forward;
                _lnYaw = look.sqrMagnitude > 1e-4f ? Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg : Mathf.Atan2(camFwd.x, camFwd.z) * Mathf.Rad2Deg;
                _lnLen = len;
                _lnClimb = climb;
                _lnFlat = flat;
                _lnWet = wet;
                _lnCarry = 0f;
                _lnKeep = -1f;
                _lnHad = true;
            }
            else
            {
                // Heading, climb and flatness ease at LensTurnRate, never slower than 0.05. Length
                // eases at 0.8 and wetness at 1.5 in real time.
                float e = 1f - Mathf.Exp(-dt * Mathf.Max(0.05f, LensTurnRate));
                if (look.sqrMagnitude > 1e-4f)
                {
                    float turn = Mathf.DeltaAngle(_lnYaw, Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg) * e;
                    // Turns at most 150°/s.
                    turn = Mathf.Clamp(turn, -150f * dt, 150f * dt);
                    _lnYaw = Mathf.Repeat(_lnYaw + turn, 360f);
                    // Carried yaw is kept for the follow camera, except on an ape.
                    if (g.form != "APE") _lnCarry += turn;
                }
                _lnClimb = Mathf.Lerp(_lnClimb, climb, e);
                _lnFlat = Mathf.Lerp(_lnFlat, flat, e);
                _lnLen = Mathf.Lerp(_lnLen, len, 1f - Mathf.Exp(-dt * 0.8f));
                _lnWet = Mathf.Lerp(_lnWet, wet, 1f - Mathf.Exp(-real * 1.5f));
            }
            float steer = _lnYaw;
            Vector3 off = new Vector3(_nrm.x, 0f, _nrm.z);
            // When he clings to a side (normal tilted past 0.3), the lens steers from outside that
            // side.
            if (off.sqrMagnitude > 0.09f) steer = Mathf.Atan2(-off.x, -off.z) * Mathf.Rad2Deg;
            // Flat bodies steer by the eased yaw; upright ones take the side steer.
            _lnSteer = Mathf.LerpAngle(steer, _lnYaw, _lnFlat);
            // Only downward climb adds pitch, at 80 %.
            _lnPitch = 0.8f * Mathf.Min(0f, _lnClimb);
        }

        Vector3 LensFrom()
        {
            // The lens measures from 0.5 m off his chest. When that point lies within 0.25 m of a
            // capsule surface, it moves to 0.5 m off that surface.
            Vector3 from = _chestW + _nrm * 0.5f;
            if (Nearest(_g, from, out Near near) && near.d < 0.25f) from = near.at + near.nrm * 0.5f;
            return from;
        }

        /// <summary>
        /// Sphere-traces the giant's capsules, stepping at least 0.25 m. After 64 steps it returns
        /// how far it got, which can be short of len.
        /// </summary>
        static float Trace(Giant g, Vector3 from, Vector3 dir, float len)
        {
            float t = 0f;
            for (int i = 0; i < 64; i++)
            {
                // With no capsules there is nothing to block, so the full length is clear.
                if (!Nearest(g, from + dir * t, out Near near)) return len;
                if (near.d < 0.05f) return t;
                if (t >= len) return t;
                t += Mathf.Max(0.25f, 0.9f * near.d);
            }
            return t;
        }

        Vector3 PushOut(Vector3 lens, int mask)
        {
            // At most two pushes. A push that would cross world geometry on the mask is refused
            // and the lens stays put.
            for (int i = 0; i < 2; i++)
            {
                if (!Nearest(_g, lens, out Near near) || near.d >= LensPad) break;
                Vector3 outAt = near.at + near.nrm * LensPad;
                if (mask != 0 && Physics.Linecast(lens, outAt, mask, QueryTriggerInteraction.Ignore)) break;
                lens = outAt;
            }
            return lens;
        }

        public static Vector3 LensKeep(Vector3 lens, float realDt, int mask)
        {
            // Off the body, the kept distance is dropped and the lens passes through.
            if (_it == null || !Holding || _it._g == null || _it._g.n == null)
            {
                if (_it != null) _it._lnKeep = -1f;
                return lens;
            }
            return _it.Keep(lens, realDt, mask);
        }

        Vector3 Keep(Vector3 lens, float realDt, int mask)
        {
            // On an ape the lens is only pushed out of the body, without shortening along the line
            // to him.
            if (ApeCamera) return PushOut(lens, mask);
            Vector3 from = LensFrom();
            Vector3 to = lens - from;
            float dist = to.magnitude;
            if (dist < 0.05f) return lens;
            Vector3 dir = to / dist;
            // The trace runs LensPad past the lens and then subtracts it, keeping the lens 0.6 m
            // off the body. The result never drops below 0.3 m and never exceeds the wanted
            // distance.
            float clear = Mathf.Min(dist, Mathf.Max(0.3f, Trace(_g, from, dir, dist + LensPad) - LensPad));
            // The lens pulls in at once when the clear distance shrinks, but lets out at only
            // LensOutRate (10 m/s). For example, if the clear distance jumps from 2 m to 6 m, at
            // 60 fps it grows about 0.17 m per frame.
            _lnKeep = _lnKeep < 0f || clear <= _lnKeep ? clear : Mathf.Min(clear, _lnKeep + LensOutRate * realDt);
            if (_lnKeep < dist - 0.005f) lens = from + dir * _lnKeep;
            // The lens is then kept off the rotor disc and pushed out of the body.
            lens = KeepOffBlades(from, lens);
            return PushOut(lens, mask);
        }

        void KeepNow()
        {
            // Moves the actual camera at once, before the eased lens runs, when it has ended up
            // inside or against the body.
            if (_cam == null) return;
            if (ApeCamera)
            {
                _cam.position = PushOut(_cam.position, (int)_motor.environmentMask);
                return;
            }
            if (_g.veh != null)
            {
                // On a vehicle the camera is first moved off the rotor plane.
                Vector3 was = _cam.position;
                Vector3 kept = KeepOffBlades(LensFrom(), was);
                if ((kept - was).sqrMagnitude > 1e-6f) _cam.position = kept;
            }
            Vector3 lens = _cam.position;
            // Acts only when the camera is within 0.3 m of the body surface or inside it.
            if (!Nearest(_g, lens, out Near near) || near.d >= 0.3f) return;
            Vector3 from = LensFrom();
            Vector3 to = lens - from;
            float dist = to.magnitude;
            // Too close to the chest to shorten; left alone.
            if (dist < 1.2f) return;
            float clear = Mathf.Min(dist, Mathf.Max(0.3f, Trace(_g, from, to / dist, dist + LensPad) - LensPad));
            _cam.position = PushOut(from + to / dist * clear, _motor != null ? (int)_motor.environmentMask : 0);
            // The kept distance drops to the new clear one, so Keep lets it out from there at
            // LensOutRate.
            if (_lnKeep < 0f || clear < _lnKeep) _lnKeep = clear;
        }

        void Hud()
        {
            // The HUD shows only while he holds on.
            if (_state != State.Ride && _state != State.Run) return;
            // Grip under 30 % shows the danger colour and under 60 % the hero colour.
            Color c = _grip < 0.3f ? SwingUI.DangerC : _grip < 0.6f ? SwingUI.HeroC : SwingUI.Ink;
            SwingHud.Status("giantgrip", "GRIP", Mathf.RoundToInt(_grip * 100f).ToString() + "%", _grip, c, 5);
            // The door prompt wins over every other prompt, and only while riding the vehicle
            // whose door is near.
            if (_state == State.Ride && _doorAt != null && _g != null && _g.veh == _doorAt && !string.IsNullOrEmpty(_doorVerb))
            {
                _asks[0] = SwingAsk.Press(SwingBtn.Y, "T", _doorVerb);
                _asks[1] = SwingAsk.Hold(SwingBtn.RB, "ALT", "GRIP", _hard ? 1f : -1f);
                _asks[2] = SwingAsk.Press(SwingBtn.A, "SPACE", "LET GO");
                SwingHud.Prompt(_asks, 3, SwingHud.Pri.Vehicle, true);
                return;
            }
            if (SwingStoryApex.Running && _state == State.Ride)
            {
                // In the story, a weak grip that is not held hard prompts him to hold on.
                if (_grip < 0.35f && !_hard)
                {
                    SwingHud.Prompt(SwingAsk.Hold(SwingBtn.RB, "ALT", "HOLD ON", -1f), SwingHud.Pri.Mission);
                    return;
                }
                if (SwingHud.Tips && _since < 5f && !_pourTaught && _g != null && _g.veh == null)
                {
                    SwingPrimate apex = SwingStoryApex.GiantBody;
                    // No pour tip on the story's gorilla until its harm counts and its roof rounds
                    // are on.
                    if (apex != null && apex.Body == _g.gore && (!SwingStoryApex.GiantHarmCounts || !SwingStoryApex.RoofRounds)) return;
                    string verb;
                    switch (SwingAbilityWheel.SelectedName)
                    {
                        case "LASERS": verb = "LASER"; break;
                        case "ELECTRIC": verb = "SHOCK"; break;
                        case "FIRE": verb = "BURN"; break;
                        default: return;
                    }
                    SwingHud.Prompt(SwingAsk.Hold(SwingBtn.RT, "LEFT CLICK", verb, -1f), SwingHud.Pri.Vehicle);
                }
            }
            else if (_state == State.Ride)
            {
                // Off the story, the grip prompt shows for the first 7 s, or while grip is under
                // 65 % or thrash over 0.35.
                if (_since < 7f || _grip < 0.65f || _thrash > 0.35f)
                    SwingHud.Prompt(SwingAsk.Hold(SwingBtn.RB, "ALT", "GRIP", _hard ? 1f : -1f), SwingAsk.Press(SwingBtn.A, "SPACE", "LET GO"), SwingHud.Pri.Vehicle);
            }
        }

        static float Smooth(float t)
        {
            // Smoothstep: for example, 0.25 gives 0.156, 0.5 gives 0.5 and 1 gives 1, with zero
            // slope at both ends.
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        // ---------- the body ----------

        bool Bones()
        {
            // Needs a built rig. Every posing method returns early when this is false.
            if (_rig == null || !_rig.RigBuilt) return false;
            // The bone table is rebuilt when the rig's root changes.
            if (_bones == null || _bones[0] != _rig.BoneRoot)
            {
                // 0 root, 1 lumbar, 2 thoracic, 3 upper body, 4 head,
                // 5-7 left shoulder/elbow/wrist, 8-10 right, 11-13 left hip/knee/ankle, 14-16 right.
                _bones = new Transform[]
                {
                    _rig.BoneRoot, _rig.BoneLumbar, _rig.BoneThoracic, _rig.BoneUpperBody, _rig.BoneHead,
                    _rig.BoneShoulderL, _rig.BoneElbowL, _rig.BoneWristL,
                    _rig.BoneShoulderR, _rig.BoneElbowR, _rig.BoneWristR,
                    _rig.BoneHipL, _rig.BoneKneeL, _rig.BoneAnkleL,
                    _rig.BoneHipR, _rig.BoneKneeR, _rig.BoneAnkleR,
                };
            }
            // A missing bone makes the table unusable this frame.
            for (int i = 0; i < _bones.Length; i++) if (_bones[i] == null) return false;
            return true;
        }

        void PoseIn(Vector3 at)
        {
            // Clears the blend, the catch offset, the ease-out and the blow, and unplants every
            // limb, so a new mount starts its pose from scratch.
            _w = 0f; _outT = -1f; _catchHad = false;
            _plantAll = true;
            _pairS = 0f;
            _mineHad = false;
            _blowT = -1f;
            for (int i = 0; i < 4; i++) { _limb[i].swing = false; _limb[i].at = default; _poles[i].Set = false; }
        }

        void PoseRelease(bool ease)
        {
            // Losing the torso point stops scrape tests.
            _torsoHad = false;
            // Without a saved pose there is nothing to ease out of, so it stops at once.
            if (!ease || !Bones() || !_mineHad) { _outT = -1f; _mineHad = false; return; }
            // The saved riding pose becomes the target PoseOut eases away from.
            for (int i = 0; i < _bones.Length; i++) _snap[i] = _mine[i];
            _snapTorsoLocal = _mineTorsoLocal;
            _outT = 0f;
            _mineHad = false;
        }

        /// <summary>His own riding pose, saved so releasing can ease out of it.</summary>
        void KeepMine()
        {
            // Called at the end of PoseBones, so the saved pose is always the last one he held on
            // the body.
            for (int i = 0; i < _bones.Length; i++) _mine[i] = _bones[i].localRotation;
            _mineTorsoLocal = _bones[0].localPosition;
            _mineHad = true;
        }

        void RestoreMine()
        {
            // Used by Throw, so the dive starts from his riding pose and not whatever else posed
            // him this frame.
            if (!_mineHad || !Bones()) return;
            for (int i = 0; i < _bones.Length; i++) _bones[i].localRotation = _mine[i];
            _bones[0].localPosition = _mineTorsoLocal;
        }

        void PoseOut(float dt)
        {
            if (_outT < 0f) return;
            // A ragdoll takes over the body, so the ease-out stops.
            if (!Bones() || (_combatState != null && _combatState.RagActive)) { _outT = -1f; return; }
            // Eases out over 0.2 s.
            _outT += dt / 0.2f;
            if (_outT >= 1f) { _outT = -1f; return; }
            // Each frame the bones are pulled toward the saved pose by a weight falling from 1 to
            // 0, so whatever else poses them takes over gradually.
            float w = 1f - Smooth(_outT);
            for (int i = 0; i < _bones.Length; i++) _bones[i].localRotation = Quaternion.Slerp(_bones[i].localRotation, _snap[i], w);
            _bones[0].localPosition = Vector3.Lerp(_bones[0].localPosition, _snapTorsoLocal, w);
        }

        Vector3 PoseRoot(float dt)
        {
            // The blend reaches 1 after 0.24 s of riding.
            _w = Mathf.MoveTowards(_w, 1f, dt / 0.24f);
            Vector3 n = _nrm, head = _head;
            // A hard grip or strong thrash (thrash 1.25 and above) counts as fully hard.
            float hard = Mathf.Max(_hardK, Mathf.Clamp01(_thrash * 0.8f));
            // Lies closer to the body when gripping hard, breathing gently otherwise.
            float standOff = Mathf.Lerp(0.34f, 0.23f, hard);
            float breath = Mathf.Sin(Time.time * 1.7f) * 0.012f * (1f - hard);
            // The torso sits off the surface along the normal and 0.1 m back along his heading.
            Vector3 wantTorso = _chestW + n * (standOff + breath) - head * 0.10f;
            if (!_catchHad)
            {
                // The offset is measured once from where his root bone was, or from just above his
                // motor when there is no bone.
                _catch = (_bones != null && _bones[0] != null ? _bones[0].position : _motor.transform.position + Vector3.up * 1.15f) - wantTorso;
                _catchHad = true;
            }
            // He starts where his torso was and blends onto the body over about 0.24 s.
            _torsoW = wantTorso + _catch * (1f - Smooth(_w));
            if (_g.bore != null)
                _torsoW = _g.bore.KeepInside(_torsoW, 0.85f, 1.16f, 1.05f);
            _torsoHad = true;
            // The 1.15 offset matches Place, which turns the torso point back into the root
            // position.
            return _torsoW - Vector3.up * 1.15f;
        }

        void PoseBones(float dt)
        {
            if (!Bones() || _g == null) return;
            Giant g = _g;
            float w = Smooth(_w);
            Vector3 n = _nrm, head = _head;
            Vector3 side = Vector3.Cross(n, head);
            float hard = Mathf.Max(_hardK, Mathf.Clamp01(_thrash * 0.8f));
            float pace = _moved.magnitude;

            Transform cp = _bones[0];
            // The torso faces the surface belly-first with its up along his heading, rolled up to
            // 5° by the pair lean once he moves 1.2 m/s.
            Quaternion toB = Quaternion.LookRotation(-n, head) * Quaternion.Euler(0f, 0f, _pairS * 5f * Mathf.Clamp01(pace / 1.2f));
            cp.position = _torsoW;
            cp.rotation = Quaternion.Slerp(cp.rotation, toB, w);

            // The spine leans and twists with the swinging pair, fully at 1.5 m/s.
            float lean = _pairS * 8f * Mathf.Clamp01(pace / 1.5f);
            float turn = _pairS * 4f * Mathf.Clamp01(pace / 1.5f);
            // Spine bones bend forward more under a hard grip. The head tilts up 52° less 12° when
            // hard, and turns toward his crawl by up to 35°.
            SetLocal(1, Quaternion.Euler(-3f, 0.40f * lean, -0.5f * turn), w);
            SetLocal(2, Quaternion.Euler(-3f - 3f * hard, 0.6f * lean, -0.5f * turn), w);
            SetLocal(3, Quaternion.Euler(-7f - 7f * hard, 0.3f * lean, 0f), w);
            float yaw = 0f;
            if (_moved.sqrMagnitude > 0.04f)
                yaw = Mathf.Clamp(Vector3.SignedAngle(head, Vector3.ProjectOnPlane(_moved, n), n), -35f, 35f);
            SetLocal(4, Quaternion.Euler(-52f + 12f * hard, yaw, 0f), w);

            // Resting spots lie ahead of the shoulders and behind the hips; a hard grip tucks them
            // closer and lower.
            float spread = Mathf.Lerp(0.30f, 0.14f, hard);
            float narrow = Mathf.Lerp(0.11f, 0.04f, hard);
            float hang = Mathf.Lerp(0.36f, 0.26f, hard);
            _nominal[0] = _bones[5].position + head * spread - side * narrow - n * hang;
            _nominal[1] = _bones[8].position + head * spread + side * narrow - n * hang;
            _nominal[2] = _bones[11].position - head * 0.55f - side * 0.14f - n * hang;
            _nominal[3] = _bones[14].position - head * 0.55f + side * 0.14f - n * hang;
            // Each spot is snapped onto the body surface when a hold can be found near it.
            for (int i = 0; i < 4; i++)
            {
                Hold h = HoldAt(g, _nominal[i]);
                if (!h.ok) continue;
                _nominal[i] = PointOf(g, h, out _);
            }

            if (_plantAll)
            {
                _plantAll = false;
                // On a fresh mount every limb is planted on its nominal hold at once.
                for (int i = 0; i < 4; i++) { _limb[i].at = HoldAt(g, _nominal[i]); _limb[i].swing = false; }
            }

            Step(g, dt, pace, head);

            Vector3 fistR = _limbW[1], feetR = _limbW[3], fistL = _limbW[0];
            Vector3 nR = _limb[1].n, nFR = _limb[3].n, nL = _limb[0].n;

            if (_blowT >= 0f)
            {
                // During a blow the striking limb's target follows the blow path instead of its
                // hold.
                bool fist = _blowLimb == 1;
                Vector3 from = fist ? fistR : feetR;
                Vector3 cocked = (fist ? _bones[8].position + head * 0.08f : _bones[14].position - head * 0.25f) + n * 0.42f;
                // The blow path: cock back by 0.16 s, hit by 0.25 s, return by 0.47 s. Blows uses
                // the same times for the hit and the end.
                Vector3 at = _blowT < 0.16f ? Vector3.Lerp(from, cocked, Smooth(_blowT / 0.16f))
                           : _blowT < 0.25f ? Vector3.Lerp(cocked, _blowAt, Smooth((_blowT - 0.16f) / 0.09f))
                           : Vector3.Lerp(_blowAt, from, Smooth((_blowT - 0.16f - 0.09f) / 0.22f));
                if (fist) fistR = at; else feetR = at;
            }

            // Hands are placed 0.085 m and feet 0.19 m off the surface, along each limb's hold
            // normal.
            Arm(true, fistL + nL * 0.085f, nL, head, w);
            Arm(false, fistR + nR * 0.085f, nR, head, w);
            Leg(true, _limbW[2] + _limb[2].n * 0.19f, _limb[2].n, head, w);
            Leg(false, feetR + nFR * 0.19f, nFR, head, w);
            KeepMine();
        }

        void SetLocal(int i, Quaternion q, float w)
        {
            // Blends the bone's local rotation toward q by the pose weight w.
            _bones[i].localRotation = Quaternion.Slerp(_bones[i].localRotation, q, w);
        }

        /// <summary>
        /// Diagonal pairs: 0 and 3 (left hand, right foot), and 1 and 2.
        /// </summary>
        static int Pair(int i) { return i == 0 || i == 3 ? 0 : 1; }

        void Step(Giant g, float dt, float pace, Vector3 h)
        {
            int swinging = -1;
            float progress = 0f;
            for (int i = 0; i < 4; i++)
            {
                Limb l = _limb[i];
                if (l.swing)
                {
                    // Both ends of a swing are carried, so a limb mid-swing follows the moving
                    // body.
                    l.from = Carry(g, l.from);
                    l.to = Carry(g, l.to);
                    l.t += dt / Mathf.Max(0.05f, l.dur);
                    Vector3 f = PointOf(g, l.from, out Vector3 nf);
                    Vector3 to = PointOf(g, l.to, out Vector3 nt);
                    float k = Smooth(l.t);
                    // The arc bulges along the mean of the two normals, 0.16 m for hands and 0.12
                    // m for feet at mid-swing.
                    Vector3 mid = (nf + nt).sqrMagnitude > 1e-4f ? (nf + nt).normalized : nf;
                    float bulge = (i < 2 ? 0.16f : 0.12f) * Mathf.Sin(Mathf.PI * Mathf.Clamp01(l.t));
                    _limbW[i] = Vector3.Lerp(f, to, k) + mid * bulge;
                    l.n = Vector3.Slerp(nf, nt, k).normalized;
                    // A landing hand plays a soft touch sound; feet land silently.
                    if (l.t >= 1f)
                    {
                        l.swing = false;
                        l.at = l.to;
                        if (i < 2) SwingSfx.Scene("fours_hand", to, 0.45f, 4f, 22000f);
                    }
                    else { swinging = Pair(i); progress = l.t; }
                }
                else
                {
                    l.at = Carry(g, l.at);
                    // A resting limb whose hold is lost is replanted on its nominal spot at once.
                    if (!l.at.ok) l.at = HoldAt(g, _nominal[i]);
                    _limbW[i] = PointOf(g, l.at, out l.n);
                }
            }

            // The pair sign drives a side-to-side lean that peaks mid-swing and settles back to
            // zero when no pair swings.
            _pairS = Mathf.MoveTowards(_pairS, swinging < 0 ? 0f
                : (swinging == 0 ? 1f : -1f) * Mathf.Sin(Mathf.PI * progress), dt * 6f);

            bool going = pace > 0.15f;
            for (int i = 0; i < 4; i++)
            {
                Limb l = _limb[i];
                // A limb already swinging, or the limb striking a blow, does not start a new step.
                if (l.swing || (_blowT >= 0f && i == _blowLimb)) continue;
                float drift = (_limbW[i] - _nominal[i]).magnitude;
                bool hardDrift = drift > 0.75f;
                // A limb steps once it drifts 0.2 m from its spot while moving, or 0.36 m at rest.
                if (drift < (going ? 0.20f : 0.36f)) continue;
                // Diagonal pairs step together; a limb far off its spot steps regardless.
                if (!hardDrift && swinging >= 0 && swinging != Pair(i)) continue;
                // Strides shorten with pace, and are shorter still when a limb is far off.
                float stride = Mathf.Lerp(0.30f, 0.17f, Mathf.Clamp01(pace / 4f)) * (hardDrift ? 0.8f : 1f);
                Vector3 lead = _moved * (stride * 0.6f);
                // The target is probed just under the surface ahead of the spot, so HoldAt finds
                // the near face.
                Hold to = HoldAt(g, _nominal[i] + lead - _nrm * 0.05f);
                if (!to.ok) continue;
                l.from = l.at;
                l.to = to;
                l.t = 0f;
                l.dur = stride;
                l.swing = true;
                // Once a limb starts, its pair is marked as swinging, so limbs of the other pair
                // wait.
                swinging = Pair(i);
            }
        }

        /// <summary>Sends a limb back to a hold near its resting spot, e.g. after a blow.</summary>
        void Replant(int i)
        {
            if (_g == null || i < 0 || i > 3) return;
            // Starts from its current hold when valid, so the limb swings back instead of
            // snapping.
            Limb l = _limb[i];
            Hold to = HoldAt(_g, _nominal[i]);
            if (!to.ok) return;
            l.from = l.at.ok ? l.at : to;
            l.to = to;
            l.t = 0f;
            l.dur = 0.18f;
            l.swing = true;
        }

        void Arm(bool left, Vector3 target, Vector3 n, Vector3 h, float w)
        {
            Transform shoulder = left ? _bones[5] : _bones[8];
            Transform elbow = left ? _bones[6] : _bones[9];
            Transform wrist = left ? _bones[7] : _bones[10];
            Transform parent = shoulder.parent;
            if (parent == null) return;
            Quaternion wristWas = wrist.localRotation;
            // IK runs in the shoulder's parent space scaled by U. The hint axis bends the elbow
            // out, down and back.
            Vector3 shoulderLocal = shoulder.localPosition * U;
            Vector3 targetLocal = parent.InverseTransformPoint(target) * U;
            float lenUpper = elbow.localPosition.magnitude * U;
            float lenLower = wrist.localPosition.magnitude * U;
            Vector3 axisUpper = new Vector3(left ? -0.85f : 0.85f, -0.35f, -0.45f).normalized;
            SwingProceduralRig.SolveIK(shoulderLocal, targetLocal, lenUpper, lenLower, axisUpper, _poles[left ? 0 : 1],
                out Quaternion upperRot, out Quaternion lowerRot);

            // The solved rotations are blended in by the pose weight.
            shoulder.localRotation = Quaternion.Slerp(shoulder.localRotation, upperRot, w);
            elbow.localRotation = Quaternion.Slerp(elbow.localRotation, lowerRot, w);

            // Palm onto the hold: the forearm's direction flattened toward the surface.
            Vector3 fore = wrist.position - elbow.position;
            // The forearm has no length, so there is no direction to set the palm from.
            if (fore.sqrMagnitude < 1e-10f) return;
            fore.Normalize();
            Vector3 wantFore = Vector3.ProjectOnPlane(fore, n);
            Vector3 back = wantFore.sqrMagnitude > 1e-4f ? Vector3.Slerp(fore, wantFore.normalized, 0.7f).normalized : fore;

            // The palm faces the hold's normal, made perpendicular to the flattened forearm.
            Vector3 want = n - back * Vector3.Dot(n, back);
            if (want.sqrMagnitude < 1e-6f) return;
            want.Normalize();
            back = -back;
            // The left hand mirrors the palm direction.
            Quaternion wantWrist = Quaternion.LookRotation(Vector3.Cross(left ? -want : want, back), back);
            wrist.localRotation = Quaternion.Slerp(wristWas, Quaternion.Inverse(elbow.rotation) * wantWrist, w);
        }

        void Leg(bool left, Vector3 target, Vector3 n, Vector3 h, float w)
        {
            Transform hip = left ? _bones[11] : _bones[14];
            Transform knee = left ? _bones[12] : _bones[15];
            Transform ankle = left ? _bones[13] : _bones[16];
            Transform parent = hip.parent;
            if (parent == null) return;
            Quaternion ankleWas = ankle.localRotation;
            // The same IK as the arm, with a knee hint axis outward and forward.
            Vector3 hipLocal = hip.localPosition * U;
            Vector3 targetLocal = parent.InverseTransformPoint(target) * U;
            float lenUpper = knee.localPosition.magnitude * U;
            float lenLower = ankle.localPosition.magnitude * U;
            Vector3 kneeAxis = new Vector3(left ? -0.8f : 0.8f, 0f, 0.45f).normalized;
            SwingProceduralRig.SolveIK(hipLocal, targetLocal, lenUpper, lenLower, kneeAxis, _poles[left ? 2 : 3],
                out Quaternion upperRot, out Quaternion lowerRot);

            hip.localRotation = Quaternion.Slerp(hip.localRotation, upperRot, w);
            knee.localRotation = Quaternion.Slerp(knee.localRotation, lowerRot, w);

            // The foot flat on the surface, pointing along his heading.
            Vector3 keep = h - n * Vector3.Dot(h, n);
            // The heading is parallel to the normal, so the foot has no direction.
            if (keep.sqrMagnitude < 1e-6f) return;
            Quaternion foot = Quaternion.LookRotation(-n, keep.normalized);
            ankle.localRotation = Quaternion.Slerp(ankleWas, Quaternion.Inverse(knee.rotation) * foot, w);
        }

        // ---------- pouring into it ----------

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void FreshPour() { _pourTaught = false; }

        /// <summary>Whether he's pouring fire, bolts or lasers into the giant he's riding, and with what.</summary>
        public static bool PouringInto(Transform giant, out string by)
        {
            by = null;
            // Only the giant he rides right now counts, and only if the last pour landed on it.
            if (_it == null || _it._state != State.Ride || _it._g == null || _it._pourG != _it._g || !Rides(giant)) return false;
            // A pour stays on for PourHold (0.35 s) after its last hit, so gaps between shots
            // don't break it.
            if (Time.time - _it._pourAt > PourHold) return false;
            by = _it._pourBy;
            return true;
        }

        /// <summary>How long he's poured in unbroken.</summary>
        public static float Poured => _it != null ? _it._pourFor : 0f;

        /// <summary>Where the pour hit, in world space.</summary>
        public static Vector3 PouredAt => _it != null ? _it._pourW : Vector3.zero;

        /// <summary>How close to him a hit must land to count as point blank.</summary>
        static float PointBlank(Giant g)
        {
            // For example, reachM 10 gives 3 + 5 = 8 m. Small giants use at least 2, which gives 4
            // m.
            return 3f + 0.5f * Mathf.Max(2f, g.reachM);
        }

        void Pour(Giant g, string by, Vector3 at)
        {
            // Hits on any other giant, or while he is not riding, are not recorded.
            if (g == null || g != _g || _state != State.Ride) return;
            if (Vector3.Distance(at, _chestW) > PointBlank(g)) return;
            // Records the latest hit only; StepPour turns the stream of hits into a duration.
            _pourAt = Time.time; _pourBy = by; _pourW = at; _pourG = g;
        }

        public static void RoundIn(SwingGoreBody body, Vector3 at, Vector3 dir, bool his)
        {
            // Only his own rounds count, and only while his laser eyes fire.
            if (_it == null || !his || body == null || _it._state != State.Ride || !SwingLaserEyes.Firing) return;
            Giant g = _it.Find(body);
            if (g != null) _it.Pour(g, "the laser", at);
        }

        public static void BlowOn(SwingGoreBody body, Vector3 p, float reach, string by, bool his)
        {
            // Only his own hits count, and only those whose source name contains "bolt".
            if (_it == null || !his || body == null || _it._state != State.Ride || by == null || !by.Contains("bolt")) return;
            Giant g = _it.Find(body);
            if (g != null) _it.Pour(g, "ELECTRIC", p);
        }

        public static void Bolt(Vector3 from, Vector3 to)
        {
            if (_it == null || _it._state != State.Ride) return;
            Giant g = _it._g;
            if (g == null || g.gore == null || g.gore.Gone || !g.gore.There) return;
            // Bolts fired from more than 4 m from his chest don't count.
            if (Vector3.Distance(from, _it._chestW) > 4f) return;
            // Counts only hits on a front face, where the bolt travels against the surface normal.
            if (g.gore.PlanHit(from, to, out _, out _, out Vector3 p, out Vector3 nrm) && Vector3.Dot(to - from, nrm) < 0f) _it.Pour(g, "ELECTRIC", p);
        }

        public static bool FireIn(Vector3 a, Vector3 b, out SwingGoreBody body, out Vector3 at)
        {
            body = null;
            // With no front-face hit the fire reaches b unhindered.
            at = b;
            if (_it == null || _it._state != State.Ride) return false;
            Giant g = _it._g;
            if (g == null || g.gore == null || g.gore.Gone || !g.gore.There) return false;
            float reach = PointBlank(g) + 2f;
            if ((a - _it._chestW).sqrMagnitude > reach * reach) return false;
            // Same front-face rule as bolts. The fire range is 2 m longer than point blank.
            if (g.gore.PlanHit(a, b, out _, out _, out at, out Vector3 nrm) && Vector3.Dot(b - a, nrm) < 0f)
            {
                body = g.gore;
                _it.Pour(g, "FIRE", at);
                return true;
            }
            return false;
        }

        void StepPour(float dt)
        {
            // Any lapse resets the unbroken time. The ridden giant is forgotten only once he is
            // off.
            if (_state != State.Ride || _g == null || _pourG != _g || Time.time - _pourAt > PourHold)
            {
                if (_pourFor > 0f) Say(_pourBy + " stopped after " + _pourFor.ToString("0.0") + " s");
                _pourFor = 0f;
                if (_state != State.Ride) _pourG = null;
                return;
            }
            // The first frame of a pour says where he poured from.
            bool first = _pourFor <= 0f;
            if (first) Say(_pourBy + " poured into the " + (_g.form ?? "giant").ToLowerInvariant() +
                " from on its " + JointName(_chest.k) + " (" + Vector3.Distance(_pourW, _chestW).ToString("0.0") + " m from him)");
            _pourFor += dt;
            if (!_pourTaught && _pourFor >= 0.5f) { _pourTaught = true; Say("the teach is done: he has poured one in"); }
            // His camera shakes harder for the first 0.5 s of a pour.
            if (_combatState != null) _combatState.AddShake(_pourFor < 0.5f ? 0.55f : 0.3f);
            // The giant's shake callback fires on the first frame, then at most every 0.25 s at
            // 0.55.
            if (_g.shake != null && (first || Time.time >= _pourShakeAt)) { _g.shake(first ? 1f : 0.55f); _pourShakeAt = Time.time + 0.25f; }
        }

        /// <summary>Teaches him, once, to pour his power into what he's riding.</summary>
        void OnGUI()
        {
            // Draws only during the repaint event, and only while tips are on, outside the story
            // and before the lesson is done.
            if (!SwingHud.Tips || SwingStoryApex.Running || _pourTaught || Event.current == null || Event.current.type != EventType.Repaint) return;
            if (_state != State.Ride || _g == null || !SwingHud.Play || SwingCutscene.Playing) return;
            if (_g.veh != null) return;
            SwingPrimate apex = SwingStoryApex.GiantBody;
            // No lesson on the story's gorilla until its harm counts and its roof rounds are on.
            if (apex != null && apex.Body == _g.gore && !SwingStoryApex.GiantHarmCounts) return;
            if (apex != null && apex.Body == _g.gore && !SwingStoryApex.RoofRounds) return;
            string line, verb;
            // Abilities other than these three show no lesson.
            switch (SwingAbilityWheel.SelectedName)
            {
                case "LASERS": line = "LASER HIM FROM ON HIS BACK"; verb = "LASER"; break;
                case "ELECTRIC": line = "SHOCK HIM FROM ON HIS BACK"; verb = "BOLTS"; break;
                case "FIRE": line = "BURN HIM FROM ON HIS BACK"; verb = "FIRE"; break;
                default: return;
            }
            SwingTeachBox.Draw(line, SwingAsk.Hold(SwingBtn.RT, "LEFT CLICK", verb, -1f), SwingAsk.Hold(SwingBtn.RB, "ALT", "HOLD ON", -1f),
                "Into his body, point blank. A few seconds of it does what nothing else will.");
        }

        // ---------- vehicles ----------

        static void Cap(string name, Vector3 a, Vector3 b, float ra, float rb)
        {
            // Adds one capsule, in vehicle-local space, with its name and its two end radii.
            _ln.Add(name); _la.Add(a); _lb.Add(b); _lra.Add(ra); _lrb.Add(rb);
        }

        static void Lay(Veh v)
        {
            v.names = _ln.ToArray(); v.a = _la.ToArray(); v.b = _lb.ToArray();
            v.ra = _lra.ToArray(); v.rb = _lrb.ToArray();
            v.wa = new Vector3[v.a.Length];
            // Reach is the farthest capsule surface from the vehicle's origin.
            float r = 0f;
            for (int i = 0; i < v.a.Length; i++)
                r = Mathf.Max(r, v.a[i].magnitude + v.ra[i], v.b[i].magnitude + v.rb[i]);
            v.reach = r;
            // Cap and Lay share static buffers, so a vehicle's Caps must be laid before another
            // begins.
            _ln.Clear(); _la.Clear(); _lb.Clear(); _lra.Clear(); _lrb.Clear();
        }

        static Veh HeliVeh(SwingHeliFlight h)
        {
            // The helicopter's capsules are in its local space. ReadVeh turns them into world
            // space each frame.
            var v = new Veh { heli = h, t = h.transform };

            // The airframe as capsules; the rotors are handled separately.
            const float skidY = -1.45f - 0.127f;
            Cap("cabin", new Vector3(0f, 0.05f, -1.4f), new Vector3(0f, 0.05f, 2.2f), 0.9f, 0.9f);
            Cap("nose", new Vector3(0f, -0.2f, 2.2f), new Vector3(0f, -0.35f, 3.6f), 0.9f, 0.45f);
            Cap("cabin's aft", new Vector3(0f, 0.1f, -1.4f), new Vector3(0f, 0.38f, -2.6f), 0.85f, 0.45f);
            Cap("engine deck", new Vector3(0f, 0.95f, -2.3f), new Vector3(0f, 0.95f, 0.6f), 0.55f, 0.55f);
            Cap("tail boom", new Vector3(0f, 0.45f, -2.6f), new Vector3(0f, 0.5f, -5.9f), 0.42f, 0.22f);
            Cap("starboard skid", new Vector3(1.12f, skidY, -2f), new Vector3(1.12f, skidY, 2f), 0.1f, 0.1f);
            Cap("port skid", new Vector3(-1.12f, skidY, -2f), new Vector3(-1.12f, skidY, 2f), 0.1f, 0.1f);
            Cap("starboard cross-tube", new Vector3(1.12f, skidY, 1.2f), new Vector3(0.5f, -0.55f, 1.2f), 0.08f, 0.08f);
            Cap("port cross-tube", new Vector3(-1.12f, skidY, 1.2f), new Vector3(-0.5f, -0.55f, 1.2f), 0.08f, 0.08f);
            Cap("starboard aft cross-tube", new Vector3(1.12f, skidY, -1.3f), new Vector3(0.5f, -0.55f, -1.3f), 0.08f, 0.08f);
            Cap("port aft cross-tube", new Vector3(-1.12f, skidY, -1.3f), new Vector3(-0.5f, -0.55f, -1.3f), 0.08f, 0.08f);
            Lay(v);
            v.length = 11.6f;
            v.nose = new Vector3(0f, -0.3f, 4.25f);
            // One door on each side, toward the front.
            v.doors = new[] { new Vector3(1f, -0.1f, 2f), new Vector3(-1f, -0.1f, 2f) };
            return v;
        }

        // A car or truck as capsules from its half-width, half-length, roof height and body height.
        // Boxy bodies are stacked rows down each side; cars are a body slab plus a narrower cabin roof.
        static Veh CarVeh(Transform root, float hx, float hz, float top, float body, bool boxy)
        {
            // Builds capsules, doors and the nose for a car or truck.
            var v = new Veh { t = root };
            // Floors keep the capsules from degenerating on tiny or bad sizes.
            hx = Mathf.Max(0.5f, hx); hz = Mathf.Max(1f, hz); top = Mathf.Max(0.9f, top);

            if (boxy)
            {
                float r = Mathf.Clamp(hx * 0.5f, 0.3f, 1.2f);
                float x = Mathf.Max(0.02f, hx - r);
                float z = Mathf.Max(0.05f, hz - r);
                float low = r;
                float high = Mathf.Max(r, top - r);
                // At least two rows, spaced about 1.4 radii apart. For example, hx 1 and top 2.9
                // give r 0.5, a span of 0.5 to 2.4, and 1.9/0.7 → 3 + 1 = 4 rows.
                int rows = Mathf.Max(2, Mathf.CeilToInt((high - low) / (1.4f * r)) + 1);
                for (int i = 0; i < rows; i++)
                {
                    float y = Mathf.Lerp(low, high, (float)i / (rows - 1));
                    // Rows are named for the joint names shown in the log and HUD.
                    string what = i == rows - 1 ? "roof's edge" : i == 0 ? "side, low" : "side";
                    Cap("right " + what, new Vector3(x, y, -z), new Vector3(x, y, z), r, r);
                    Cap("left " + what, new Vector3(-x, y, -z), new Vector3(-x, y, z), r, r);
                }
                Cap("roof", new Vector3(0f, high, -z), new Vector3(0f, high, z), r, r);
                // Boxy doors sit on each side at 40 % of the roof height, 62 % of the way forward.
                v.doors = new[] { new Vector3(hx + 0.1f, top * 0.4f, hz * 0.62f), new Vector3(-hx - 0.1f, top * 0.4f, hz * 0.62f) };
            }
            else
            {
                // The car body is kept at least 0.25 below the roof, so the roof capsules have
                // room.
                body = Mathf.Clamp(body, 0.5f, top - 0.25f);
                // The slab radius is half the narrower of the half-width and body height, held to
                // 0.25 to 1.2.
                float r = Mathf.Clamp(Mathf.Min(hx * 0.5f, body * 0.5f), 0.25f, 1.2f);
                float y = Mathf.Max(r, body - r);
                float x = Mathf.Max(0.02f, hx - r);
                float z = Mathf.Max(0.05f, hz - r);
                Cap("right side", new Vector3(x, y, -z), new Vector3(x, y, z), r, r);
                Cap("left side", new Vector3(-x, y, -z), new Vector3(-x, y, z), r, r);
                Cap("hood and trunk", new Vector3(0f, y, -z), new Vector3(0f, y, z), r, r);
                // The roof capsules sit between the body and the roof top, over the rear of the
                // cabin.
                float rr = Mathf.Clamp(Mathf.Min(hx * 0.42f, (top - body) * 0.9f + 0.1f), 0.22f, 0.8f);
                float roofY = top - rr;
                float roofX = Mathf.Clamp(hx * 0.85f - rr, 0.02f, 1.6f * rr);
                Cap("roof, right", new Vector3(roofX, roofY, -hz * 0.42f), new Vector3(roofX, roofY, hz * 0.12f), rr, rr);
                Cap("roof, left", new Vector3(-roofX, roofY, -hz * 0.42f), new Vector3(-roofX, roofY, hz * 0.12f), rr, rr);
                Cap("roof", new Vector3(0f, roofY, -hz * 0.42f), new Vector3(0f, roofY, hz * 0.12f), rr, rr);
                v.doors = new[] { new Vector3(-hx - 0.1f, body * 0.85f, hz * 0.1f), new Vector3(hx + 0.1f, body * 0.85f, hz * 0.1f) };
            }
            Lay(v);
            v.length = 2f * hz;
            // The nose is the front end, no higher than 0.72 m.
            v.nose = new Vector3(0f, Mathf.Min(top, 1.2f) * 0.6f, hz);
            return v;
        }

        Giant VehOf(SwingVehicleGrab.Ref r)
        {
            if (r == null || !r.Valid) return null;
            Transform root = r.Root;
            if (root == null) return null;
            // An existing entry for this vehicle is reused, so repeated grabs share one Giant.
            if (_byVeh.TryGetValue(root, out Giant had) && had != null && had.veh != null) return had;

            Veh v = null;
            string form = null;
            if (r.heli != null)
            {
                v = HeliVeh(r.heli);
                form = "HELICOPTER";
            }
            else if (r.cruiser != null)
            {
                SwingCopCars.Cruiser cruiser = r.cruiser;
                // The cruiser uses fixed sizes, with its body at 60 % of the roof height.
                float top = 1.8224851f;
                v = CarVeh(cruiser.root, 1.3420118f, 3.3136094f, top, top * 0.6f, false);
                v.cruiser = cruiser;
                v.car = cruiser.shell;
                form = "POLICE CAR";
            }
            else if (r.van != null)
            {
                v = VanVeh(r.van);
                form = "TRUCK";
            }
            else if (r.car != null && r.car.root != null && !r.car.IsRail)
            {
                SwingTraffic.Car car = r.car;
                if (car.truck != null)
                {
                    v = VanVeh(car.truck);
                    v.car = car;
                    form = "TRUCK";
                }
                else
                {
                    v = CarVeh(car.root, car.kind.w * 0.5f / U, car.kind.l * 0.5f / U, car.kind.top / U, car.kind.h / U, false);
                    v.car = car;
                    v.cruiser = car.cruiser;
                    form = car.cruiser != null ? "POLICE CAR" : "CAR";
                }
            }
            // Unknown kinds or a missing transform give no ride.
            if (v == null || v.t == null) return null;

            var vg = new Giant { root = root, form = form, veh = v };
            // Cached so later grabs reuse it; PruneVehicles clears it once it is no longer ridden.
            _byVeh[root] = vg;
            Say("a " + form.ToLowerInvariant() + " (" + root.name + "), " + v.length.ToString("0.0") + " m, its body " + v.a.Length + " capsules");
            return vg;
        }

        static Veh VanVeh(SwingVan van)
        {
            if (van == null || van.root == null) return null;
            bool known = van.carKind.HasValue;
            // An unknown kind falls back to fixed sizes.
            float hx = known ? van.carKind.Value.w * 0.5f / U : 1.2721894f;
            float hz = known ? van.carKind.Value.l * 0.5f / U : 3.1804733f;
            float top = known ? van.carKind.Value.top / U : 2.8698223f;
            float body = known ? van.carKind.Value.h / U : top;
            // An unknown kind, or a body over 80 % of the roof height, is built as the boxy stack.
            Veh v = CarVeh(van.root, hx, hz, top, body, !known || body > top * 0.8f);
            v.van = van;
            v.car = van.AsCar();
            return v;
        }

        static void ReadVeh(Giant g)
        {
            Veh v = g.veh;
            // At most one read per frame.
            if (v.t == null || g.readFrame == Time.frameCount) return;
            int count = v.a.Length;
            if (g.n == null || g.n.Length != count)
            {
                g.n = new Vector3[count];
                g.p = new Vector3[count];
                // -9 can never equal the last frame, so after a resize hadPrev is false and p is
                // filled from n below.
                g.readFrame = -9;
            }
            // Previous positions count only if they were read exactly one frame ago. After a gap
            // they are stale, so the turn is reset to identity instead of jumping by many frames'
            // worth.
            bool hadPrev = g.readFrame == Time.frameCount - 1;
            if (hadPrev)
            {
                Array.Copy(g.n, g.p, count);
                g.fwdP = g.fwd;
                g.rightP = g.right;
                g.upP = g.up;
            }
            Transform t = v.t;
            Quaternion rot = t.rotation;
            Vector3 pos = t.position;
            // Scale is the absolute x of the lossy scale, at least 0.05.
            v.scale = Mathf.Max(0.05f, Mathf.Abs(t.lossyScale.x));
            float dt = Time.deltaTime;
            if (hadPrev)
            {
                v.turn = rot * Quaternion.Inverse(v.rotWas);
                // A move over 30 m in one frame (900 = 30²) marks the vehicle as jumped. Alive
                // then turns false and the rider is let go, rather than dragged across the
                // teleport.
                if ((pos - v.posWas).sqrMagnitude > 900f) v.jumped = true;
                else if (dt > 1e-5f) v.vel = Vector3.Lerp(v.vel, (pos - v.posWas) / dt, 1f - Mathf.Exp(-dt * 8f));
            }
            else
            {
                v.turn = Quaternion.identity;
                // On the first read a helicopter's own velocity seeds vel, so a rider mounting a
                // moving helicopter doesn't start with zero speed.
                v.vel = v.heli != null ? v.heli.Velocity : Vector3.zero;
            }
            v.rotWas = rot;
            v.posWas = pos;
            // Capsule start points go to wa and end points to n, so the node arrays hold capsule
            // ends for vehicles.
            for (int i = 0; i < count; i++)
            {
                v.wa[i] = t.TransformPoint(v.a[i]);
                g.n[i] = t.TransformPoint(v.b[i]);
            }
            g.fwd = t.forward;
            g.right = t.right;
            g.up = t.up;
            if (!hadPrev)
            {
                g.fwdP = g.fwd;
                g.rightP = g.right;
                g.upP = g.up;
                Array.Copy(g.n, g.p, count);
            }
            g.hadPrev = hadPrev;
            g.readFrame = Time.frameCount;
            // Reach and size are scaled from the capsule layout by the current scale.
            g.reachM = v.reach * v.scale;
            g.sizeM = v.length * v.scale;
        }

        static bool VehSeg(Giant g, int k, out Vector3 a, out Vector3 b, out float ra, out float rb)
        {
            Veh v = g.veh;
            // An index out of range, or an unread vehicle, gives no capsule.
            if (g.n == null || k < 0 || k >= g.n.Length || v.wa == null || k >= v.wa.Length)
            {
                a = b = Vector3.zero;
                ra = rb = 0f;
                return false;
            }
            a = v.wa[k];
            b = g.n[k];
            ra = v.ra[k] * v.scale;
            rb = v.rb[k] * v.scale;
            return true;
        }

        static bool SegHit(Giant g, Vector3 a, Vector3 b)
        {
            Vector3 dir = b - a;
            float len = dir.magnitude;
            // A zero-length segment is inside only when its point is under a surface.
            if (len < 1e-4f) return Nearest(g, a, out Near at) && at.d < 0f;
            dir /= len;
            float t = 0f;
            // Sphere-traces the segment against the capsules in up to 48 steps of at least 0.03 m.
            for (int i = 0; i < 48; i++)
            {
                if (!Nearest(g, a + dir * t, out Near near)) return false;
                if (near.d < 0.03f) return true;
                t += Mathf.Max(0.03f, near.d);
                if (t > len) return false;
            }
            return false;
        }

        bool ZipToVehicle(SwingWebSystem.HandState hand, int i)
        {
            SwingVehicleGrab.Ref r = hand.carAttach;
            if (r == null || !r.Valid) return false;
            if (r.heli != null)
            {
                // Helicopters must be aloft and intact; ground vehicles are zipped to only while
                // he is off the ground.
                if (!r.heli.Aloft || r.heli.Falling || r.heli.Wrecked) return false;
            }
            else if (_motor.Grounded) return false;
            Giant g = VehOf(r);
            if (g == null || !g.Alive) return false;
            // The vehicle is read now so the zip has current capsules.
            Read(g);
            _g = g;
            _zipVeh = true;
            _zipHand = i;
            _zipT = 0f;
            // The pull starts at his speed, but never below 6 m/s.
            _zipV = Mathf.Max(6f, _motor.Velocity.magnitude);
            _zipTo = hand.anchor;
            _state = State.Zip;
            SwingSfx.Scene("line_taut", Chest, 1f, 8f, 22000f);
            Say("pulled in on the line onto the " + g.form.ToLowerInvariant() + ", " + Vector3.Distance(Chest, hand.anchor).ToString("0.0") + " m off");
            return true;
        }

        void ForgetLines()
        {
            // Clears both hands' car grabs so the web system stops pulling toward the vehicle.
            if (_webs == null) return;
            if (_webs.leftHand != null) { _webs.leftHand.carAttach = null; _webs.leftHand.grabT = 0f; }
            if (_webs.rightHand != null) { _webs.rightHand.carAttach = null; _webs.rightHand.grabT = 0f; }
        }

        /// <summary>Whether someone at the controls throws it about to shake him off.</summary>
        static bool Shakes(Veh v)
        {
            if (v.heli != null)
            {
                SwingHeliFlight h = v.heli;
                // A helicopter bucks only while flying with a conscious pilot and an intact
                // airframe.
                if (h.Busy || !h.Aloft || h.Falling || h.rig == null) return false;
                SwingHeliDamage dmg = h.rig.Damage;
                return dmg == null || (!dmg.PilotDown && !dmg.Down && !dmg.IsWreck);
            }
            // A vehicle under 3 m/s never bucks. A loose car never does either.
            if (v.Speed < 3f) return false;
            SwingTraffic.Car car = v.car;
            if (car != null && car.loose) return false;
            // Cars buck only with a driver: a truck, a cruiser, a van or a car with an occupant at
            // the wheel.
            return car == null || car.truck != null || car.cruiser != null || v.van != null || v.cruiser != null || SwingTrafficOccupants.HasDriver(car);
        }

        void StepBuck(float dt)
        {
            // Undoes last frame's buck before anything reads the vehicle. It undoes only if the
            // local rotation is still what was written then (within 0.01°). If something else has
            // set the rotation since, the stored offset is dropped rather than applied to a
            // rotation that no longer carries it.
            if (_buckV != null)
            {
                Transform t = _buckV.t;
                if (t != null && Quaternion.Angle(t.localRotation, _buckLocal) < 0.01f)
                    t.localRotation = t.localRotation * Quaternion.Inverse(_buckQ);
                _buckV = null;
                _buckQ = Quaternion.identity;
            }
            Giant g = _g;
            if (_state != State.Ride || g == null || g.veh == null || !g.Alive) return;
            Veh v = g.veh;
            // When shaking stops, a running buck is dropped. The undo above has already restored
            // the rotation.
            if (!Shakes(v)) { v.buckT = -1f; return; }
            if (v.buckT < 0f)
            {
                // Counts down to the next buck; the first comes 1.2 s after the vehicle is made.
                v.buckNext -= dt;
                if (v.buckNext > 0f) return;
                float sign = UnityEngine.Random.value < 0.5f ? -1f : 1f;
                if (v.heli != null)
                {
                    float pick = UnityEngine.Random.value;
                    // A helicopter rolls 45 % of the time (22° to 32°), yaws 30 % (30° to 42°) and
                    // pitches 25 % (12° to 18°). Cars only swerve 7° to 11°.
                    if (pick < 0.45f)
                    {
                        v.buckAxis = Vector3.forward;
                        v.buckDeg = sign * UnityEngine.Random.Range(22f, 32f);
                        v.buckDur = 1f;
                    }
                    else if (pick < 0.75f)
                    {
                        v.buckAxis = Vector3.up;
                        v.buckDeg = sign * UnityEngine.Random.Range(30f, 42f);
                        v.buckDur = 0.8f;
                    }
                    else
                    {
                        v.buckAxis = Vector3.right;
                        v.buckDeg = sign * UnityEngine.Random.Range(12f, 18f);
                        v.buckDur = 0.9f;
                    }
                    SwingSfx.Scene("wind_rush", _chestW, 0.7f, 14f, 22000f);
                }
                else
                {
                    v.buckAxis = Vector3.up;
                    v.buckDeg = sign * UnityEngine.Random.Range(7f, 11f);
                    v.buckDur = 0.65f;
                }
                v.buckT = 0f;
                // The start of a buck jolts his grip: 0.45 on a helicopter, 0.35 on a car.
                _jolt = Mathf.Max(_jolt, v.heli != null ? 0.45f : 0.35f);
                Say((v.heli != null ? "her pilot throws her about" : "its driver swerves") + " (" + v.buckDeg.ToString("0") + " deg)");
            }
            v.buckT += dt;
            float k = v.buckT / Mathf.Max(0.1f, v.buckDur);
            if (k >= 1f)
            {
                v.buckT = -1f;
                // The next buck comes 2.2 to 4.2 s later.
                v.buckNext = UnityEngine.Random.Range(2.2f, 4.2f);
                return;
            }
            // The angle follows sin(k·π), so it rises from zero and returns to zero. A buck
            // therefore ends with the vehicle back where it was. Each frame's offset is applied on
            // top of the undone rotation, never stacked.
            Quaternion q = Quaternion.AngleAxis(v.buckDeg * Mathf.Sin(k * Mathf.PI), v.buckAxis);
            Transform root = v.t;
            if (root == null) return;
            root.localRotation = root.localRotation * q;
            _buckV = v;
            _buckQ = q;
            // Remembered so the next frame can tell whether anything else touched the rotation in
            // between.
            _buckLocal = root.localRotation;
        }

        /// <summary>Whether the segment a-b passes through a turning rotor's disc.</summary>
        static bool BladeOn(Veh v, Vector3 a, Vector3 b, out Vector3 at, out Vector3 way, out float k, out bool tail)
        {
            at = b;
            way = Vector3.up;
            k = 0f;
            tail = false;
            if (v == null || v.heli == null || v.heli.rig == null) return false;
            SwingHeliRig rig = v.heli.rig;
            if (v.Spinning)
            {
                Transform rotor = rig.MainRotor;
                Vector3 hub = rotor.position;
                Vector3 axis = rotor.up;
                // The disc is treated as a shallow cone of 2.8°, scaled by how fast the rotor
                // turns.
                float cone = Mathf.Tan(2.8f * Mathf.Deg2Rad) * Mathf.Clamp01(rig.Turning);
                float ha = Vector3.Dot(a - hub, axis);
                float hb = Vector3.Dot(b - hub, axis);
                float ra = (a - hub - axis * ha).magnitude;
                float rb = (b - hub - axis * hb).magnitude;
                float da = ha - ra * cone;
                float db = hb - rb * cone;
                for (int s = 0; s < 4; s++)
                {
                    // Samples the point where the segment crosses the coned disc surface, then its
                    // start, middle and end. The first sample inside the blade band counts.
                    float u = s == 0 ? (da * db < 0f ? da / (da - db) : -1f) : s == 1 ? 0f : s == 2 ? 0.5f : 1f;
                    if (u < 0f) continue;
                    Vector3 q = Vector3.Lerp(a, b, u);
                    float h = Vector3.Dot(q - hub, axis);
                    Vector3 radial = q - hub - axis * h;
                    float r = radial.magnitude;
                    // Counts only within 0.18 of the disc surface, and between the hub (0.55 ×
                    // scale) and the tip (5.5 × scale) radii.
                    if (Mathf.Abs(h - r * cone) > 0.18f || r <= 0.55f * v.scale + 0.05f || r >= 5.5f * v.scale + 0.15f) continue;
                    at = q;
                    // The blade's direction of travel at the hit point, perpendicular to the axis
                    // and to the radius.
                    way = Vector3.Cross(axis, radial / Mathf.Max(1e-4f, r));
                    k = Mathf.Clamp01(rig.Turning);
                    return true;
                }
            }
            if (v.FanSpinning)
            {
                Vector3 fan = rig.TailRotor.position;
                float reach = 0.5f * v.scale + 0.25f;
                Vector3 seg = b - a;
                float len2 = seg.sqrMagnitude;
                // The tail rotor is taken as a sphere around its hub. The segment's closest point
                // to it is tested.
                float u = len2 > 1e-8f ? Mathf.Clamp01(Vector3.Dot(fan - a, seg) / len2) : 0f;
                Vector3 q = a + seg * u;
                if ((q - fan).sqrMagnitude < reach * reach)
                {
                    // The tail rotor spins about the vehicle's right axis.
                    Vector3 fanAxis = v.t.right;
                    Vector3 radial = q - fan;
                    radial -= fanAxis * Vector3.Dot(radial, fanAxis);
                    at = q;
                    way = radial.sqrMagnitude > 1e-6f ? Vector3.Cross(fanAxis, radial.normalized) : Vector3.up;
                    k = Mathf.Clamp01(rig.Turning);
                    tail = true;
                    return true;
                }
            }
            return false;
        }

        void Blade(Veh v, Vector3 at, Vector3 way, float k, bool tail)
        {
            // At most one blade hit every 0.6 s.
            if (Time.time < _bladeCool) return;
            _bladeCool = Time.time + 0.6f;
            // The main rotor wounds 5, the tail 2.5, each scaled from 40 % to 100 % by rotor
            // speed.
            float wounds = (tail ? 2.5f : 5f) * Mathf.Lerp(0.4f, 1f, k);
            Vector3 dir = way.sqrMagnitude > 1e-6f ? way.normalized : Vector3.up;
            // The fling points away from the airframe, never downward, plus along the blade's
            // travel.
            Vector3 away = v.t != null ? at - v.t.position : dir;
            away.y = Mathf.Max(0f, away.y);
            // For example, at full speed the fling is 22 m/s along the blade plus 3 m/s away.
            Vector3 fling = dir * (10f + 12f * k) + (away.sqrMagnitude > 1e-4f ? away.normalized : dir) * 3f;
            string what = tail ? "a helicopter's tail rotor" : "a helicopter's rotor";
            SwingGore.Blow(at, dir, 1f + 1.2f * k, 1f);
            SwingFire.Sparks(at, 12, 6f);
            SwingSfx.Scene("impact_sheetmetal", at, 1f, 24f, 22000f);
            SwingSfx.Scene("punch_heavy", at, 1f, 14f, 22000f);
            if (_combatState != null) _combatState.AddShake(1f);
            Say("the blade: " + what + " turning " + (k * 100f).ToString("0") + "%, " + wounds.ToString("0.0") + " wounds");
            // Riding, he is thrown; zipping, he is let go and flung; otherwise his own velocity
            // gets half the fling unless he is ragdolled.
            if (_state == State.Ride || _state == State.Run)
            {
                Throw(fling, what);
            }
            else if (_state == State.Zip)
            {
                Leave(Vector3.zero, what);
                if (_rb != null && !_rb.isKinematic) _rb.linearVelocity = fling;
            }
            else if (_rb != null && !_rb.isKinematic && (_combatState == null || !_combatState.RagActive))
            {
                _rb.linearVelocity += fling * 0.5f;
            }
            // The hit ends the watch, so one pass through the rotor counts once.
            _watchT = 0f;
            SwingPlayerDamage.Hurt(this, wounds, what);
        }

        void WheelsHurt(Veh v, float speed)
        {
            // Under 3 m/s, or within 0.8 s of the last hit, there is no wheel hit.
            if (Time.time < _wheelCool || speed < 3f) return;
            _wheelCool = Time.time + 0.8f;
            // From 1 wound at 3 m/s up to 6 at 14 m/s.
            float wounds = Mathf.Lerp(1f, 6f, Mathf.InverseLerp(3f, 14f, speed));
            Vector3 at = _chestW;
            Vector3 dir = v.vel.sqrMagnitude > 0.01f ? v.vel.normalized : Vector3.down;
            SwingGore.Blow(at, dir, 0.6f + speed / 10f, 1f);
            SwingSfx.Scene("land_heavy", at, 1f, 14f, 22000f);
            SwingSfx.Scene("punch_heavy", at, 0.9f, 12f, 22000f);
            if (_combatState != null) _combatState.AddShake(0.9f);
            Say("under its wheels at " + speed.ToString("0.0") + " m/s, " + wounds.ToString("0.0") + " wounds");
            SwingPlayerDamage.Hurt(this, wounds, "a car's wheels");
        }

        static bool UnderIt(Veh v, Vector3 p, Vector3 n)
        {
            // Helicopters have no underside rule.
            if (v == null || v.heli != null || v.t == null) return false;
            Vector3 local = v.t.InverseTransformPoint(p);
            Vector3 localN = v.t.InverseTransformDirection(n);
            // Under it means low in the vehicle's frame, or on a face pointing down.
            return local.y < 0.38f || localN.y < -0.45f;
        }

        bool CrawlUnder(Giant g, Hold h, out bool off)
        {
            off = false;
            // Returns true when the hold is under a vehicle, and sets off when he was thrown for
            // it.
            if (g.veh == null || !h.ok) return false;
            Vector3 at = PointOf(g, h, out Vector3 n);
            if (!UnderIt(g.veh, at, n)) return false;
            // Over 2.5 m/s he is thrown and hurt. Slower, the hold just isn't taken.
            if (g.veh.Speed > 2.5f)
            {
                Veh v = g.veh;
                float speed = v.Speed;
                Throw(-v.vel * 0.25f + Vector3.down * 2f, "under its wheels");
                WheelsHurt(v, speed);
                off = true;
            }
            return true;
        }

        bool VehRide(Giant g)
        {
            Veh v = g.veh;
            _doorAt = null;
            if (v.heli != null)
            {
                Vector3 up = _chestW + _nrm * 0.45f;
                Vector3 ahead = up + _head * 0.45f;
                if (BladeOn(v, _chestW, up, out Vector3 at, out Vector3 way, out float k, out bool tail) || BladeOn(v, up, ahead, out at, out way, out k, out tail))
                {
                    Blade(v, at, way, k, tail);
                    // True means he has left the vehicle, so StepRide stops for this frame.
                    return true;
                }
            }
            // Doors are offered only while he rides, not during a run up the side.
            if (_state != State.Ride || v.doors == null || v.t == null) return false;
            for (int i = 0; i < v.doors.Length; i++)
            {
                // Doors count within 1.6 m. The first door in range decides, even when it can't be
                // taken.
                if ((v.t.TransformPoint(v.doors[i]) - _chestW).sqrMagnitude > 1.6f * 1.6f) continue;
                if (!CanTake(v, out _doorVerb)) return false;
                _doorAt = v;
                if (_input.InteractPressed)
                {
                    _input.ConsumeInteract();
                    // He is thrown out through the side the door is on.
                    TakeIt(g, v.t.TransformDirection(v.doors[i].x >= 0f ? Vector3.right : Vector3.left));
                    return true;
                }
                return false;
            }
            return false;
        }

        static bool CanTake(Veh v, out string verb)
        {
            verb = null;
            // A helicopter can't be taken while he already pilots one, or once taken, wrecked or
            // falling.
            if (v.heli != null)
            {
                SwingHeliFlight h = v.heli;
                if (h.Taken || h.Wrecked || h.Falling || h.rig == null || SwingHeliFlight.Piloting) return false;
                SwingHeliDamage dmg = h.rig.Damage;
                // The verb says whether the seat is empty or its pilot must be thrown out.
                verb = dmg != null && dmg.PilotDown ? "TAKE HER SEAT" : "THROW THE PILOT OUT";
                return true;
            }
            // Cars need the driver system free and ready.
            if (v.car == null || v.car.root == null || SwingDriver.Active || SwingDriver.Instance == null) return false;
            bool driven = v.van != null || v.cruiser != null || v.car.truck != null || v.car.cruiser != null || SwingTrafficOccupants.HasDriver(v.car);
            verb = driven ? "THROW THE DRIVER OUT" : "TAKE THE WHEEL";
            return true;
        }

        void TakeIt(Giant g, Vector3 outward)
        {
            Veh v = g.veh;
            string form = g.form;
            // He is let off the vehicle before taking it, and the longer cooldown keeps him from
            // remounting at once.
            Leave(Vector3.zero, "in at its door");
            _cool = 1f;
            // The blade watch is cleared, so climbing in past a rotor doesn't count as a hit.
            _watchT = 0f;
            if (v.heli != null)
            {
                SwingHeliFlight h = v.heli;
                // The pilot is thrown out the door's side and the seat taken, and each result is
                // logged.
                bool thrown = h.rig != null && h.rig.Crew != null && h.rig.Crew.ThrowPilotOut(outward);
                bool took = SwingHeliFlight.TakeFromRide(h);
                Say("in at her door: " + (thrown ? "her pilot thrown out, " : "") + (took ? "her seat is his" : "her seat wouldn't take him"));
                return;
            }
            bool wheel = SwingDriver.TakeFromRide(v.car);
            Say("in at the " + (form ?? "car").ToLowerInvariant() + "'s door: " + (wheel ? "the wheel is his" : "the wheel wouldn't take him"));
        }

        /// <summary>A leap off from under a turning rotor goes out sideways and down, not up through it.</summary>
        Vector3 VehLeap(Giant g, Vector3 n, Vector3 wish, Vector3 push)
        {
            Veh v = g.veh;
            if (v == null || !v.Spinning) return push;
            Transform rotor = v.heli.rig.MainRotor;
            Vector3 hub = rotor.position;
            Vector3 axis = rotor.up;
            // Only applies below the rotor. Above it, the normal leap stands.
            if (Vector3.Dot(_chestW - hub, axis) > 0.2f) return push;
            // Out is his normal flattened onto the rotor plane. When that is short, it is the
            // direction from the hub to his chest.
            Vector3 outward = n - axis * Vector3.Dot(n, axis);
            if (outward.sqrMagnitude < 0.04f)
            {
                outward = _chestW - hub;
                outward -= axis * Vector3.Dot(outward, axis);
            }
            outward = outward.sqrMagnitude > 1e-4f ? outward.normalized : v.t.right;
            Vector3 flatWish = wish - axis * Vector3.Dot(wish, axis);
            // The push goes outward and down, away from the disc.
            return outward * 6.5f + flatWish * 4f - axis * 1.5f;
        }

        void WatchFrom(Giant g)
        {
            // Only helicopters are watched, for 1.2 s after he leaves.
            if (g == null || g.veh == null || g.veh.heli == null) return;
            _watchV = g.veh;
            _watchT = 1.2f;
            _watchHad = false;
        }

        void WatchBlades(float dt)
        {
            if (_watchT <= 0f || _watchV == null) return;
            // Seated in a helicopter or car, he can't be cut, so the watch ends.
            if (SwingHeliFlight.Piloting || SwingDriver.Active) { _watchT = 0f; return; }
            _watchT -= dt;
            Vector3 chest = Chest;
            // Sweeps the segment from last frame's chest to this one so a fast pass through the
            // disc is caught.
            if (_watchHad && BladeOn(_watchV, _watchLast, chest, out Vector3 at, out Vector3 way, out float k, out bool tail))
            {
                Blade(_watchV, at, way, k, tail);
                _watchT = 0f;
            }
            _watchLast = chest;
            _watchHad = true;
        }

        void ThrownUnder(Giant g)
        {
            // Helicopters and slow vehicles never run him over.
            if (g == null || g.veh == null || g.veh.heli != null || g.veh.t == null) return;
            Veh v = g.veh;
            if (v.Speed < 6f) return;
            // After a throw, he is hurt only if he is low beside a vehicle going over 6 m/s.
            if (v.t.InverseTransformPoint(_chestW).y < 0.9f) WheelsHurt(v, v.Speed);
        }

        float Wind()
        {
            if (_g == null || _g.veh == null) return 0f;
            // Wind is zero below 25 m/s. For example, 105 m/s gives 1.
            return Mathf.Max(0f, _carryV.magnitude - 25f) / 80f;
        }

        void VehBlow(Giant g, Vector3 at, bool fist)
        {
            Veh v = g.veh;
            // A blow pushes into the surface.
            Vector3 dir = -_nrm;
            if (v.heli != null && v.heli.rig != null && v.heli.rig.Damage != null)
            {
                List<Collider> solids = v.heli.rig.Solids;
                Collider best = null;
                // Only a helicopter solid within 1.2 m of the blow point (1.44 = 1.2²) takes
                // damage, and the nearest one wins.
                float bestD = 1.44f;
                for (int i = 0; i < solids.Count; i++)
                {
                    Collider c = solids[i];
                    if (c == null || !c.enabled) continue;
                    float d = (c.ClosestPoint(at) - at).sqrMagnitude;
                    if (d < bestD) { bestD = d; best = c; }
                }
                if (best != null)
                {
                    v.heli.rig.Damage.Take(best, at, dir, fist ? 1.2f : 1.6f, SwingHeliDamage.Cause.Blow, true);
                }
            }
            else if (v.car != null)
            {
                // Cars take a kick harder than a punch: 16 against 12.
                SwingCarDamage.Hurt(v.car, at, dir, fist ? 12f : 16f, true, false, 1f, true, true);
            }
        }

        Vector3 KeepOffBlades(Vector3 from, Vector3 lens)
        {
            Giant g = _g;
            if (g == null || g.veh == null || g.veh.heli == null || g.veh.heli.rig == null || g.veh.heli.rig.MainRotor == null) return lens;
            SwingHeliRig rig = g.veh.heli.rig;
            if (rig.Damage != null && rig.Damage.RotorGone) return lens;
            Transform rotor = rig.MainRotor;
            Vector3 hub = rotor.position;
            Vector3 axis = rotor.up;
            // The protected disc is 0.65 m wider than the blade band BladeOn tests.
            float disc = 5.5f * g.veh.scale + 0.8f;
            float hFrom = Vector3.Dot(from - hub, axis);
            float hLens = Vector3.Dot(lens - hub, axis);
            // Acts only when the lens is on the other side of the rotor plane from the chest, or
            // within LensPad of that plane. Outside the disc radius the lens is left alone.
            if (hFrom * hLens >= 0f && Mathf.Abs(hLens) >= LensPad) return lens;
            if ((lens - hub - axis * hLens).sqrMagnitude > disc * disc) return lens;
            float side = hFrom >= 0f ? 1f : -1f;
            // Moves the lens along the rotor axis to LensPad on the chest's side of the disc.
            return lens + axis * (side * LensPad - hLens);
        }

        void PruneVehicles()
        {
            if (_byVeh.Count == 0) return;
            _vehDrop.Clear();
            foreach (var kv in _byVeh)
                if (kv.Value != _g || _state == State.Off) _vehDrop.Add(kv.Key);
            for (int i = 0; i < _vehDrop.Count; i++) _byVeh.Remove(_vehDrop[i]);
            _vehDrop.Clear();
        }

        // ---------- state ----------

        public static bool On => _it != null && _it._state != State.Off;
        /// <summary>
        /// Holding means clinging: riding, or running up the side.
        /// </summary>
        public static bool Holding => _it != null && (_it._state == State.Ride || _it._state == State.Run);
        public static float Grip => _it != null ? _it._grip : 1f;
        /// <summary>
        /// True while he is being pulled on a line toward the sea's boss.
        /// </summary>
        internal static bool SeaPull => _it != null && _it._state == State.Zip && _it._g != null && _it._g.seaBoss;
        public static bool GripHard => Holding && _it._hard;
        public static Transform Riding => Holding && _it._g != null ? _it._g.root : null;
        public static string RidingForm => Holding && _it._g != null ? _it._g.form : null;
        public static Vector3 RiderAt => Holding ? _it._chestW : Vector3.zero;
        public static int RiderJoint => Holding ? _it._chest.k : -1;
        /// <summary>
        /// Falls back to world up when the normal isn't set.
        /// </summary>
        public static Vector3 RiderNormal => Holding && _it._nrm.sqrMagnitude > 0.5f ? _it._nrm : Vector3.up;

        public static bool Rides(Transform giant)
        {
            Transform riding = Riding;
            // Also true when the ridden root is a child of the given transform.
            return riding != null && giant != null && (riding == giant || riding.IsChildOf(giant));
        }

        public static float CameraLift { get; private set; }
        public static float CameraFov { get; private set; }

        public static event Action<Transform, string> Mounted;
        public static event Action<Transform, string> Thrown;

        /// <summary>A blow from the giant itself: costs him grip, and throws him once it's gone.</summary>
        public static void Struck(Transform giant, Vector3 at, Vector3 vel, float k)
        {
            if (_it == null || !Rides(giant) || _it._state != State.Ride) return;
            // A blow counts within 1.6 m plus a little for size. For example, reachM 16 gives 2.1
            // m.
            float reach = 1.6f + 0.25f * _it._g.reachM / 8f;
            if (Vector3.Distance(at, _it._chestW) > reach) return;
            // A hard grip takes HardK + 0.2 of the blow, which is 0.55 at the default HardK.
            float cost = Mathf.Clamp01(k) * (_it._hard ? Mathf.Clamp(HardK + 0.2f, 0.2f, 1f) : 1f);
            _it._grip = Mathf.Max(0f, _it._grip - cost);
            if (_it._combatState != null) _it._combatState.AddShake(0.6f + 0.6f * k);
            SwingSfx.Scene("punch_heavy", at, 1.1f, 12f, 22000f);
            Say("struck on its " + _it.JointName(_it._chest.k) + " (" + k.ToString("0.00") + "), his grip " + _it._grip.ToString("0.00"));
            if (_it._grip <= 0f) _it.Throw(vel, "its blow");
        }

        public static bool Whole(SwingGoreBody b)
        {
            // Whole means the body is a known giant.
            return _it != null && b != null && _it._byBody.ContainsKey(b);
        }

        public static void LetGoOf(Transform giant)
        {
            if (_it == null || !Rides(giant)) return;
            _it.Leave(Vector3.zero, "its keeper let him go");
        }

        public static Giant Offer(SwingGoreBody gore, string form, float radiusK = 1f, Action<float> shake = null)
        {
            // Returns the same entry when the body is offered again, updating its form only when
            // one is given.
            if (gore == null) return null;
            Boot();
            Giant g = _it.Find(gore);
            if (g == null)
            {
                g = new Giant { gore = gore, root = gore.root };
                _it._giants.Add(g);
                _it._byBody[gore] = g;
            }
            g.offered = true;
            if (!string.IsNullOrEmpty(form)) g.form = form;
            // The radius factor is never below 0.2.
            g.radiusK = Mathf.Max(0.2f, radiusK);
            g.shake = shake;
            return g;
        }

        public static void Withdraw(SwingGoreBody gore)
        {
            if (_it == null || gore == null) return;
            Giant g = _it.Find(gore);
            if (g == null) return;
            // If he rides it, he is let go before it is dropped.
            if (_it._g == g && _it._state != State.Off) _it.Leave(Vector3.zero, "its keeper withdrew it");
            _it.Drop(g);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh()
        {
            _it = null;
            CameraK = 1f;
            CameraLift = 0f;
            CameraFov = 0f;
            Mounted = null;
            Thrown = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (_it != null) return;
            // An existing instance is used before a hidden one is made.
            SwingGiantRide found = UnityEngine.Object.FindAnyObjectByType<SwingGiantRide>();
            if (found != null) { _it = found; return; }
            // The hidden object survives scene loads and isn't saved.
            GameObject go = new GameObject("~SwingGiantRide") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingGiantRide>();
        }

        static void OnBroken(Transform giant, string form, string by)
        {
            if (_it == null || !Holding || _it._g == null) return;
            // He is let off when riding this giant, or when the one he rides has the same form.
            if (!Rides(giant) && _it._g.form != form) return;
            _it.Leave(_it._nrm * 4f + Vector3.up * 3f, "it's beaten (" + (by ?? "?") + ")");
        }

        void OnEnable()
        {
            // Removes first, so enabling twice never subscribes twice.
            SwingGiantTags.Broken -= OnBroken;
            SwingGiantTags.Broken += OnBroken;
        }

        void OnDisable()
        {
            SwingGiantTags.Broken -= OnBroken;
        }

        void Awake()
        {
            // The newest instance becomes the one static calls use.
            _it = this;
            useGUILayout = false;
        }

        bool Resolve()
        {
            // A missing motor clears every part found from it, so all of them are found again from
            // the new motor.
            if (_motor == null)
            {
                _motor = UnityEngine.Object.FindAnyObjectByType<SwingPlayerMotor>();
                _rig = null;
                _input = null;
                _rb = null;
                _webs = null;
                _combatState = null;
            }
            if (_motor == null) return false;
            if (_rig == null) _rig = _motor.GetComponentInChildren<SwingProceduralRig>();
            if (_input == null) _input = _motor.input;
            if (_rb == null) _rb = _motor.GetComponent<Rigidbody>();
            if (_webs == null) _webs = _motor.webs != null ? _motor.webs : _motor.GetComponent<SwingWebSystem>();
            if (_combatState == null) _combatState = _motor.GetComponent<SwingPlayerCombatState>();
            if (_cam == null)
            {
                Camera main = Camera.main;
                if (main != null) _cam = main.transform;
            }
            if (_rideCamera == null && _cam != null) _rideCamera = _cam.GetComponent<Camera>();
            // Only rig, input and rigidbody are required; the camera and the other parts may be
            // absent.
            return _rig != null && _input != null && _rb != null;
        }

        static void Say(string s)
        {
            // Every log line is prefixed so ride messages can be told apart.
            Debug.Log("[SWING] giant ride · " + s);
        }

        void LateUpdate()
        {
            _sw.Reset();
            _sw.Start();
            float real = Time.unscaledDeltaTime;
            // With no player, or during replay, the lens eases back to rest and nothing else runs.
            if (!Resolve() || SwingReplay.Replaying)
            {
                EaseLens(1f, 0f, 0f, real);
                _sw.Stop();
                return;
            }
            float dt = Time.deltaTime;
            Scan(real);
            // The gorilla's step is left out of the measured cost.
            _sw.Stop();
            StepGorilla(dt);
            _sw.Start();
            // The buck undo runs before ReadNear, so vehicles are read at their true rotation.
            StepBuck(dt);
            ReadNear();
            if (_state != State.Off)
            {
                string why = !Enabled ? "the ride's off" : null;
                if (why == null && MustLetGo(out string must)) why = must;
                // A forced release runs before the state step, so the step sees Off.
                if (why != null) Leave(Vector3.zero, why);
            }
            switch (_state)
            {
                case State.Off: StepOff(dt); break;
                case State.Zip: StepZip(dt); break;
                // Run and Ride share StepRide.
                default: StepRide(dt); break;
            }
            StepPins();
            StepPour(dt);
            if (_state != State.Ride && _state != State.Run) PoseOut(dt);
            // The blade watch runs only once he is off.
            if (_state == State.Off) WatchBlades(dt);
            Lens(real);
            Hud();
            // Recovers off the giant at twice the riding rate. From zero to full takes 1.25 s at
            // RecoverSecs 2.5.
            if (_state == State.Off) _grip = Mathf.Min(1f, _grip + 2f * dt / Mathf.Max(0.1f, RecoverSecs));
            _sw.Stop();
            Cost((float)_sw.Elapsed.TotalMilliseconds);
        }

        void Cost(float ms)
        {
            // Idle frames with the lens at rest aren't measured.
            if (_state == State.Off && CameraK <= 1.01f) return;
            // Frame costs are summed and reported as a mean every 10 s of real time.
            _costMs += ms;
            _costN++;
            if (Time.unscaledTime - _costSaidAt < 10f) return;
            _costSaidAt = Time.unscaledTime;
            if (_costN > 0f)
                Say("frame cost " + (_costMs / _costN).ToString("0.000") + " ms (mean of " + _costN.ToString("0") + " frames; " + _giants.Count + " giants known, " + _state.ToString().ToLowerInvariant() + ")");
            _costMs = 0f;
            _costN = 0f;
        }

        bool MustLetGo(out string why)
        {
            why = null;
            // The first reason in this order wins.
            if (SwingPlayerDamage.Dead) why = "he's dead";
            else if (SwingApexGiant.Has) why = "he's a giant himself";
            else if (SwingDriver.Active || SwingRide.On || SwingBoats.AtHelm || SwingAircraft.Piloting || SwingParachute.Holding || SwingShark.Holding || (SwingSwim.Holding && _g?.seaBoss != true))
                why = "something else has him";
            else if (SwingCutscene.Playing || SwingPlayerMotor.StoryHold) why = "a film";
            else if (_motor.Seated) why = "a seat";
            else if (_combatState != null && _combatState.RagActive) why = "he's down";
            else if (_g == null || !_g.Alive)
                why = _g != null && _g.gore != null && (_g.gore.Dead || _g.gore.Limp) ? "it went down" : "it's gone";
            else if (_state == State.Ride && _g.sizeAtMount > 0f && _g.sizeM < 0.85f * _g.sizeAtMount) why = "it's changing";
            // The size check lets him go when the ridden body shrinks below 85 % of its size at
            // mount.
            return why != null;
        }

        Giant Find(SwingGoreBody b)
        {
            // Null for a null or unknown body.
            if (b == null || !_byBody.TryGetValue(b, out Giant g)) return null;
            return g;
        }

        // ---------- geometry ----------

        static void Read(Giant g)
        {
            // Vehicles use their own reader.
            if (g != null && g.veh != null) { ReadVeh(g); return; }
            if (g == null || g.gore == null || g.gore.plan == null || g.readFrame == Time.frameCount) return;
            SwingBodyPlan plan = g.gore.plan;
            int count = plan.Count;
            if (g.n == null || g.n.Length != count)
            {
                g.n = new Vector3[count];
                g.p = new Vector3[count];
                g.readFrame = -9;
            }
            bool hadPrev = g.readFrame == Time.frameCount - 1;
            if (hadPrev)
            {
                Array.Copy(g.n, g.p, count);
                g.fwdP = g.fwd;
                g.rightP = g.right;
                g.upP = g.up;
            }
            // Live nodes are read from ReadNodes only while the body is driven. A limp or active
            // body uses its stored Nodes.
            if (g.gore.ReadNodes != null && !g.gore.Limp && !g.gore.Active)
            {
                g.gore.ReadNodes(g.n);
            }
            else
            {
                Vector3[] nodes = g.gore.Nodes;
                if (nodes != null) Array.Copy(nodes, g.n, Mathf.Min(count, nodes.Length));
            }
            if (g.skinJoints != null)
            {
                for (int i = 0; i < count; i++)
                {
                    Quaternion rot = g.skinJoints[i].rotation;
                    g.skinTurn[i] = hadPrev ? rot * Quaternion.Inverse(g.skinLast[i]) : Quaternion.identity;
                    g.skinLast[i] = rot;
                }
            }
            g.hadPrev = hadPrev;
            g.readFrame = Time.frameCount;
            // Forward runs from the plan's back node to its front node, keeping last frame's
            // forward when they coincide.
            int front = Mathf.Clamp(plan.front, 0, count - 1);
            int back = Mathf.Clamp(plan.back, 0, count - 1);
            Vector3 fwd = g.n[front] - g.n[back];
            if (fwd.sqrMagnitude < 1e-6f) fwd = g.fwd;
            fwd.Normalize();
            // Right comes from the lateral pair when both indices are valid and differ. Otherwise
            // it falls back to a cross with world up, then to world right.
            Vector3 right = plan.latL != plan.latR && plan.latL >= 0 && plan.latR >= 0 && plan.latL < count && plan.latR < count
                ? g.n[plan.latR] - g.n[plan.latL]
                : Vector3.Cross(Vector3.up, fwd);
            right -= fwd * Vector3.Dot(right, fwd);
            if (right.sqrMagnitude < 1e-6f) right = Vector3.Cross(Vector3.up, fwd);
            if (right.sqrMagnitude < 1e-6f) right = Vector3.right;
            right.Normalize();
            g.fwd = fwd;
            g.right = right;
            // Up completes a right-handed frame from forward and right.
            g.up = Vector3.Cross(fwd, right);
            if (!hadPrev)
            {
                g.fwdP = g.fwd;
                g.rightP = g.right;
                g.upP = g.up;
                Array.Copy(g.n, g.p, count);
            }
            float far = 0f;
            Vector3 origin = g.n[0];
            for (int i = 1; i < count; i++)
            {
                float d = (g.n[i] - origin).sqrMagnitude;
                if (d > far) far = d;
            }
            // The reach is the farthest node from node 0 plus the root's radius.
            g.reachM = Mathf.Sqrt(far) + plan.R[0] / U * g.radiusK;
            // Size sums every parent-to-child bone length. MustLetGo compares it with the size at
            // mount.
            float size = 0f;
            for (int i = 0; i < count; i++)
            {
                int parent = plan.Parent[i];
                if (parent >= 0 && parent < count) size += (g.n[i] - g.n[parent]).magnitude;
            }
            g.sizeM = size;
        }

        static bool Seg(Giant g, Vector3[] nodes, int k, out Vector3 a, out Vector3 b, out float ra, out float rb)
        {
            // Vehicles use their laid capsules.
            if (g.veh != null) return VehSeg(g, k, out a, out b, out ra, out rb);
            SwingBodyPlan plan = g.gore.plan;
            a = b = nodes[k];
            // Radii come from the plan in plan units, divided by U and scaled by the giant's
            // factor.
            ra = rb = plan.R[k] / U * g.radiusK;
            if (!g.gore.OnBody(k)) return false;
            int parent = plan.Parent[k];
            // A node with a live, on-body parent forms a capsule from the parent; a severed limb
            // is a sphere at its node.
            if (parent >= 0 && parent < nodes.Length && !g.gore.Severed(k) && g.gore.OnBody(parent))
            {
                a = nodes[parent];
                ra = plan.R[parent] / U * g.radiusK
                    * (plan.Parts[parent] == SwingBodyPlan.Part.Trunk && plan.Parts[k] != SwingBodyPlan.Part.Trunk ? 0.5f : 1f);
            }
            return true;
        }

        static bool Nearest(Giant g, Vector3 x, out Near best)
        {
            best = default;
            best.k = -1;
            best.d = float.MaxValue;
            // Finds the nearest capsule surface. d is negative inside a capsule.
            Vector3[] nodes = g.n;
            if (nodes == null) return false;
            for (int i = 0; i < nodes.Length; i++)
            {
                if (!Seg(g, nodes, i, out Vector3 a, out Vector3 b, out float ra, out float rb)) continue;
                Vector3 seg = b - a;
                float len2 = seg.sqrMagnitude;
                float u = len2 > 1e-8f ? Mathf.Clamp01(Vector3.Dot(x - a, seg) / len2) : 0f;
                Vector3 onAxis = a + seg * u;
                float r = Mathf.Lerp(ra, rb, u);
                Vector3 off = x - onAxis;
                float dist = off.magnitude;
                float d = dist - r;
                // Only a strictly nearer surface replaces the best, so ties keep the first
                // capsule.
                if (d >= best.d) continue;
                // A point exactly on the axis has no outward direction, so any perpendicular to
                // the segment is used.
                Vector3 nrm = dist > 1e-5f ? off / dist : Perp(len2 > 1e-8f ? seg : Vector3.up);
                best.k = i;
                best.u = u;
                best.r = r;
                best.d = d;
                best.nrm = nrm;
                best.at = onAxis + nrm * r;
            }
            return best.k >= 0;
        }

        /// <summary>Pushes a point out of every capsule but its own.</summary>
        static Vector3 Settle(Giant g, Vector3 s, int keep)
        {
            Vector3[] nodes = g.n;
            for (int pass = 0; pass < 2; pass++)
            {
                for (int i = 0; i < nodes.Length; i++)
                {
                    if (i == keep || !Seg(g, nodes, i, out Vector3 a, out Vector3 b, out float ra, out float rb)) continue;
                    Vector3 seg = b - a;
                    float len2 = seg.sqrMagnitude;
                    float u = len2 > 1e-8f ? Mathf.Clamp01(Vector3.Dot(s - a, seg) / len2) : 0f;
                    Vector3 onAxis = a + seg * u;
                    float r = Mathf.Lerp(ra, rb, u);
                    Vector3 off = s - onAxis;
                    float dist = off.magnitude;
                    // A point already outside, or exactly on the axis, is left alone. Two passes
                    // let a push out of one capsule be corrected by a neighbour.
                    if (dist >= r - 0.005f || dist < 1e-5f) continue;
                    s = onAxis + off / dist * r;
                }
            }
            return s;
        }

        static Vector3 Perp(Vector3 v)
        {
            // Any unit vector perpendicular to v.
            Vector3 p = Vector3.Cross(v, Vector3.up);
            if (p.sqrMagnitude < 1e-6f) p = Vector3.Cross(v, Vector3.right);
            return p.normalized;
        }

        static Hold HoldAt(Giant g, Vector3 x)
        {
            // A default hold has ok false, which callers treat as no hold.
            if (!Nearest(g, x, out Near near)) return default;
            return new Hold { k = near.k, u = near.u, rad = near.nrm, ok = true, f = Time.frameCount };
        }

        static Vector3 PointOf(Giant g, Hold h, out Vector3 nrm)
        {
            nrm = h.rad;
            // An invalid hold falls back to node 0, or the origin with no nodes.
            if (!h.ok || g.n == null || h.k < 0 || h.k >= g.n.Length)
            {
                if (g.n == null || g.n.Length == 0) return Vector3.zero;
                return g.n[0];
            }
            // The hold's point is rebuilt from the current capsule, so it moves with the body.
            Seg(g, g.n, h.k, out Vector3 a, out Vector3 b, out float ra, out float rb);
            Vector3 onAxis = a + (b - a) * h.u;
            Vector3 surface = onAxis + h.rad * Mathf.Lerp(ra, rb, h.u);
            Vector3 settled = Settle(g, surface, h.k);
            if ((settled - surface).sqrMagnitude > 1e-6f)
            {
                Vector3 outward = settled - onAxis;
                // When settling moved the point, the normal is blended halfway toward the new
                // outward direction. Holds in the crease between capsules then lean out of both.
                if (outward.sqrMagnitude > 1e-6f) nrm = Vector3.Slerp(h.rad, outward.normalized, 0.5f).normalized;
            }
            return settled;
        }

        /// <summary>How the given segment turned since the last read.</summary>
        static Quaternion CarryQ(Giant g, int k)
        {
            // No turn before a previous read exists.
            if (!g.hadPrev || k < 0 || g.n == null || k >= g.n.Length) return Quaternion.identity;
            // A vehicle turns as one rigid piece.
            if (g.veh != null) return g.veh.turn;
            if (g.skinTurn != null) return g.skinTurn[k];
            // The body's whole turn, used when the segment is too short to measure.
            Quaternion body = Quaternion.LookRotation(g.fwd, g.up) * Quaternion.Inverse(Quaternion.LookRotation(g.fwdP, g.upP));
            Seg(g, g.p, k, out Vector3 a0, out Vector3 b0, out _, out _);
            Seg(g, g.n, k, out Vector3 a1, out Vector3 b1, out _, out _);
            Vector3 was = b0 - a0;
            Vector3 now = b1 - a1;
            if (was.sqrMagnitude < 1e-6f || now.sqrMagnitude < 1e-6f) return body;
            Quaternion q = Quaternion.FromToRotation(was, now);
            Vector3 axis = now.normalized;
            Vector3 refWas = g.fwdP;
            Vector3 refNow = g.fwd;
            // FromToRotation alone loses the roll about the segment. The body axis most
            // perpendicular to the segment is taken as a reference, and its twist about the
            // segment is added back.
            float best = Across(g.fwd, axis);
            float acrossRight = Across(g.right, axis);
            float acrossUp = Across(g.up, axis);
            if (acrossRight > best)
            {
                best = acrossRight;
                refWas = g.rightP;
                refNow = g.right;
            }
            if (acrossUp > best)
            {
                refWas = g.upP;
                refNow = g.up;
            }
            Vector3 turned = q * refWas;
            turned -= axis * Vector3.Dot(turned, axis);
            Vector3 target = refNow - axis * Vector3.Dot(refNow, axis);
            // Skipped when either projected reference is shorter than 0.3 (0.09 = 0.3²), because
            // its angle would be noise.
            if (turned.sqrMagnitude > 0.09f && target.sqrMagnitude > 0.09f)
                q = Quaternion.AngleAxis(Vector3.SignedAngle(turned, target, axis), axis) * q;
            return q;
        }

        static float Across(Vector3 e, Vector3 dn)
        {
            // The squared length of e across dn, showing how perpendicular e is to it.
            return (e - dn * Vector3.Dot(e, dn)).sqrMagnitude;
        }

        static Hold Carry(Giant g, Hold h)
        {
            // A hold stamped with this frame is returned unchanged. HoldAt stamps new holds, so a
            // hold picked this frame is never turned by motion that happened before it existed.
            if (!h.ok || h.f == Time.frameCount) return h;
            // Only the outward direction turns; k and u stay, because the capsule's own motion
            // moves the point.
            Vector3 rad = CarryQ(g, h.k) * h.rad;
            h.rad = rad.sqrMagnitude > 1e-6f ? rad.normalized : h.rad;
            h.f = Time.frameCount;
            return h;
        }

        string JointName(int k)
        {
            // Animals name joints from the plan, vehicles from their capsules, and anything
            // unknown is "body".
            if (_g == null || _g.veh == null)
            {
                if (_g == null || _g.gore == null || _g.gore.plan == null || k < 0 || k >= _g.gore.plan.Count) return "body";
                return _g.gore.plan.Names[k];
            }
            if (k < 0 || k >= _g.veh.names.Length) return "body";
            return _g.veh.names[k];
        }

        void Scan(float real)
        {
            // Runs every 0.4 s of real time.
            _scanT -= real;
            if (_scanT > 0f) return;
            _scanT = 0.4f;
            PruneVehicles();
            // Runs backwards because Drop removes entries.
            for (int i = _giants.Count - 1; i >= 0; i--)
            {
                Giant g = _giants[i];
                if (g.gore == null || g.gore.Gone || g.root == null)
                {
                    if (_g == g && _state != State.Off) Leave(Vector3.zero, "it's gone");
                    Drop(g);
                }
            }
            SwingPrimate apex = SwingStoryApex.GiantBody;
            // The story's tower gorilla is offered as soon as it exists.
            if (apex != null && apex.Body != null && !apex.Body.Gone && Find(apex.Body) == null)
            {
                Offer(apex.Body, "APE", RadiusKOf(apex.Body), null);
                Say("the tower's gorilla");
            }
            List<SwingGoreBody> bodies = SwingAnimals.Bodies;
            for (int i = 0; i < bodies.Count; i++)
            {
                SwingGoreBody b = bodies[i];
                // Only large, non-human bodies not yet known are considered.
                if (b == null || b.Gone || b.Dead || !b.There || b.plan == null || b.plan.human || b.plan.Small || b.root == null || _byBody.ContainsKey(b)) continue;
                // For example, a trunk of 1 with reach 7 counts, and so does any reach of 12 or
                // more.
                float trunk = b.plan.R[0] / U;
                float reach = b.Reach;
                // Giant means a reach of 6.5 m with a trunk of 0.9, or a reach of 12 m on its own.
                if (!((reach >= GiantReach && trunk >= GiantTrunk) || reach >= GiantLong)) continue;
                // An apex giant's own body is never offered.
                if (b.root.GetComponentInParent<SwingApexGiant>() != null) continue;
                // The sea's megalodon is the sea's boss: under the water a web reaches it, SPACE pulls
                // him in on the line and ALT grabs on.
                Giant g = new Giant { gore = b, root = b.root, form = FormOf(b), radiusK = RadiusKOf(b), seaBoss = b.root == SwingStoryApex.SeaGiant };
                _giants.Add(g);
                _byBody[b] = g;
                Say("a giant " + g.form.ToLowerInvariant() + " (" + b.what + "), reach " + reach.ToString("0.0") + " m");
            }
        }

        void Drop(Giant g)
        {
            if (g == null) return;
            // Removing a giant from both lists stops it from being read or mounted.
            _giants.Remove(g);
            if (g.gore != null) _byBody.Remove(g.gore);
            // The ridden giant is kept until he is off it.
            if (_g == g && _state == State.Off) _g = null;
        }

        static string FormOf(SwingGoreBody b)
        {
            object keeper = b.keeper;
            // Known keeper types decide first; after that, names are matched in this order and the
            // first match wins.
            if (keeper is SwingBigCat) return "CAT";
            if (keeper is SwingPrimate) return "APE";
            if (keeper is SwingElephant) return "ELEPHANT";
            SwingBeast beast = keeper as SwingBeast;
            if (beast != null) return beast.kind != SwingBeast.Kind.Bear ? "WOLF" : "BEAR";
            string name = (b.what + " " + (b.plan == null ? "" : b.plan.name ?? "")).ToLowerInvariant();
            // For example, a name holding both "shark" and "cat" gives MEGALODON, because sharks
            // are tested first.
            if (name.Contains("megalodon") || name.Contains("shark")) return "MEGALODON";
            if (name.Contains("croc") || name.Contains("alligator") || name.Contains("reptile")) return "CROCODILE";
            if (name.Contains("eagle") || name.Contains("vulture") || name.Contains("raptor") || name.Contains("bird")) return "EAGLE";
            if (name.Contains("snake") || name.Contains("python")) return "SNAKE";
            if (name.Contains("gorilla") || name.Contains("ape") || name.Contains("monkey") || name.Contains("macaque")) return "APE";
            if (name.Contains("bear")) return "BEAR";
            if (name.Contains("wolf")) return "WOLF";
            if (name.Contains("elephant")) return "ELEPHANT";
            if (name.Contains("lion") || name.Contains("tiger") || name.Contains("cat")) return "CAT";
            return "GIANT";
        }

        static float RadiusKOf(SwingGoreBody b)
        {
            SwingPrimate p = b.keeper as SwingPrimate;
            if (p == null) return 1f;
            // For example, size 17.5 on a plan of size 1.75 gives a factor of 10. It is never
            // below 1.
            return Mathf.Max(1f, p.size / Mathf.Max(0.2f, p.PlanSize));
        }

        void ReadNear()
        {
            Vector3 hero = _rb.position;
            Vector3 lens = _cam != null ? _cam.position : hero;
            for (int i = 0; i < _giants.Count; i++)
            {
                Giant g = _giants[i];
                if (g.gore == null || g.gore.Gone) continue;
                Vector3 mid = g.gore.Middle;
                // Only giants in range are read, leaving others' nodes stale. StepOff and the wide
                // lens skip giants that weren't read.
                float range = g.reachM + 45f;
                // Only giants within reach + 45 m of him or the lens are read. The ridden one is
                // always read.
                if (g != _g && (mid - hero).sqrMagnitude >= range * range && (mid - lens).sqrMagnitude >= range * range) continue;
                Read(g);
            }
            // The ridden vehicle is read every frame, since vehicles aren't in the giant list.
            if (_g != null && _g.veh != null) Read(_g);
        }

        /// <summary>
        /// His chest point, 1.1 m above the rigidbody.
        /// </summary>
        Vector3 Chest => _rb.position + Vector3.up * 1.1f;

        // ---------- getting on and off ----------

        bool MayGetOn()
        {
            // Mounting needs the ride on, no cooldown, and no other system holding him.
            if (!Enabled || _cool > 0f || SwingApexGiant.Has || SwingPlayerDamage.Dead || _motor.Seated) return false;
            if (SwingDriver.Active || SwingRide.On || SwingBoats.AtHelm || SwingAircraft.Piloting || SwingParachute.Holding || SwingShark.Holding) return false;
            if (SwingCutscene.Playing || SwingPlayerMotor.StoryHold || SwingCarry.Carrying || SwingCover.Holding) return false;
            if (_combatState != null && (_combatState.ControlLocked || _combatState.RagGetup)) return false;
            return true;
        }

        void StepOff(float dt)
        {
            // The cooldown counts down only while he is off.
            if (_cool > 0f) _cool -= dt;
            Vector3 chest = Chest;
            bool may = MayGetOn();
            bool airborne = !_motor.Grounded;
            if (may)
            {
                for (int i = 0; i < _giants.Count; i++)
                {
                    Giant g = _giants[i];
                    // A giant not read this frame has stale nodes and is skipped.
                    if (!g.Alive || g.readFrame != Time.frameCount) continue;
                    // While swimming, only the sea boss can be grabbed, and only with the pose
                    // modifier held.
                    if (SwingSwim.Holding && !(g.seaBoss && _input.PoseModifierHeld)) continue;
                    // A chase eagle is grabbed only in flight with the pose modifier held.
                    if (g.chaseEagle && !(_motor.Flying && _input.PoseModifierHeld)) continue;
                    // Giants farther than reach plus 8 m from his chest are skipped.
                    if ((g.gore.Middle - chest).sqrMagnitude > (g.reachM + 8f) * (g.reachM + 8f)) continue;

                    if (airborne && _lastChestHad)
                    {
                        Vector3 moved = chest - _lastChest;
                        // Checks the path from last frame only when he moved over 0.2 m, so
                        // landing from a fall or dive onto the body is caught even at speed.
                        if (moved.sqrMagnitude > 0.04f && g.gore.PlanHit(_lastChest, chest, out _, out _, out Vector3 hit, out _))
                        {
                            Mount(g, HoldAt(g, hit), _motor.Flying || SwingDive.Weight > 0.2f ? "FLIGHT's dive" : "a leap onto it", _motor.Velocity);
                            break;
                        }
                    }
                    // Falling or rising slowly onto a skinned body lets him land astride it.
                    if (airborne && g.skinJoints != null && _motor.Velocity.y <= 1f)
                    {
                        Vector3 seat = _rb.position + Vector3.up * 0.43f;
                        // Landing astride a skinned body: the seat point must be close to the
                        // surface and not below it.
                        if (Nearest(g, seat, out Near under) && under.d < 0.38f && seat.y >= under.at.y - 0.12f)
                        {
                            Mount(g, HoldAt(g, under.at + Vector3.up * 0.32f), "a leap astride it", _motor.Velocity);
                            break;
                        }
                    }
                    if (!Nearest(g, chest, out Near near)) continue;
                    // Touching the body in the air mounts him; a chase eagle counts within 1.8 m.
                    if (airborne && near.d < (g.chaseEagle ? 1.8f : 0.55f))
                    {
                        Mount(g, HoldAt(g, chest), _motor.Flying ? "FLIGHT" : "a touch in the air", _motor.Velocity);
                        break;
                    }
                    // On the ground he must be within 1.25 m and facing a side, not a top or
                    // bottom.
                    if (airborne || near.d >= 1.25f) continue;
                    Vector3 into = -near.nrm;
                    into.y = 0f;
                    if (into.sqrMagnitude < 0.04f) continue;
                    into.Normalize();
                    Vector3 run = _motor.Velocity;
                    run.y = 0f;
                    // Super speed into a side faster than 7 m/s starts a run up it.
                    if (SwingAbilityWheel.SuperSpeedActive && run.magnitude > 7f && Vector3.Dot(run.normalized, into) > 0.25f)
                    {
                        Mount(g, HoldAt(g, chest), "SPEED", _motor.Velocity);
                        _state = State.Run;
                        _runT = 0f;
                        break;
                    }
                    // A slower walk into a side within 0.9 m, with the crawl allowed and the stick
                    // pushing into it, starts a wall crawl.
                    if (SwingAbilityWheel.ClimbEnabled && !SwingPlayerMotor.SpeedSetOwnsWalls && !SwingPlayerMotor.ClimbBanned && near.d < 0.9f && _motor.InputMagnitude > 0.2f)
                    {
                        Vector3 wish = _motor.WishDirection;
                        if (Vector3.Dot(wish.normalized, into) > 0.45f)
                        {
                            Mount(g, HoldAt(g, chest), "the wall crawl", Vector3.zero);
                            break;
                        }
                    }
                }
            }
            _lastChest = chest;
            _lastChestHad = true;
            // With no mount, an attached line may start a zip.
            if (_state == State.Off && may && _webs != null) ZipFromLine();
        }

        void Mount(Giant g, Hold h, string how, Vector3 vel)
        {
            if (g == null || !h.ok) return;
            // Lines are released before the body turns kinematic, so nothing keeps pulling him.
            if (_webs != null && _webs.HasAnyWeb) _webs.ReleaseAll();
            // Vehicle car grabs are dropped too, so the web system doesn't pull him.
            if (g.veh != null) ForgetLines();
            if (!_rb.isKinematic) _rb.linearVelocity = Vector3.zero;
            // His rigidbody turns kinematic while riding; Place moves it directly.
            _rb.isKinematic = true;
            _motor.ForgetSafePosition();
            _motor.ClearFall();
            if (_motor.tricks != null) _motor.tricks.Clear();
            _g = g;
            _chest = h;
            _state = State.Ride;
            _since = 0f;
            _how = how;
            _chestW = PointOf(g, h, out _nrm);
            _head = Heading(Vector3.zero, Vector3.zero, true, 0f);
            _chestHad = false;
            _carryV = _carryVWas = Vector3.zero;
            _thrash = 0f;
            _jolt = 0f;
            g.sizeAtMount = g.sizeM;
            _rootHad = false;
            // For example, 15 m/s gives 0.6, shaking a non-ape body 0.67 and calling its own shake
            // at 0.24.
            float hit = Mathf.Clamp01(vel.magnitude / 25f);
            if (_combatState != null) _combatState.AddShake(g.form == "APE" ? 0.08f + 0.12f * hit : 0.25f + 0.7f * hit);
            if (hit > 0.35f && g.shake != null) g.shake(0.4f * hit);
            SwingSfx.Scene("monkey_grab_rope", _chestW, 1f, 8f, 22000f);
            if (hit > 0.3f) SwingSfx.Scene("land_heavy", _chestW, 0.6f + 0.6f * hit, 14f, 22000f);
            PoseIn(_chestW);
            Say("on the " + g.form.ToLowerInvariant() + "'s " + JointName(h.k) + " by " + how
                + (vel.sqrMagnitude > 1f ? " at " + vel.magnitude.ToString("0.0") + " m/s" : "") + ", grip " + _grip.ToString("0.00"));
            // Subscribers learn which giant he mounted and its form.
            Mounted?.Invoke(g.root, g.form);
        }

        void Leave(Vector3 push, string why)
        {
            State was = _state;
            _state = State.Off;
            _cool = 0.45f;
            // A zip never made the body kinematic, so only the state is cleared.
            if (was == State.Zip)
            {
                Say("the line let go of it (" + why + ")");
                _g = null;
                _zipVeh = false;
                return;
            }
            WatchFrom(_g);
            // He leaves with the held point's speed plus any push, so leaving a moving body
            // carries its motion.
            Vector3 vel = _carryV + push;
            // When another system has seated him, his rigidbody is left to that system.
            bool seated = SwingAircraft.Piloting || SwingDriver.Active || SwingDriver.Transitioning || (_motor != null && _motor.Seated);
            if (_rb != null && !seated)
            {
                _rb.isKinematic = false;
                _rb.linearVelocity = vel;
            }
            if (_motor != null)
            {
                // The motor is told to leave the ground and to face his riding heading.
                _motor.LeaveGroundForImpulse();
                _motor.ForgetSafePosition();
                Vector3 face = _head;
                face.y = 0f;
                if (face.sqrMagnitude > 1e-4f) _motor.FaceYaw(Mathf.Atan2(face.x, face.z) * Mathf.Rad2Deg);
            }
            // Leaving eases out of the riding pose.
            PoseRelease(true);
            Say("off the " + (_g != null ? _g.form.ToLowerInvariant() : "giant") + " (" + why + ") at " + vel.magnitude.ToString("0.0") + " m/s");
            _g = null;
        }

        void Throw(Vector3 blow, string why)
        {
            if (_state != State.Ride && _state != State.Run) return;
            Giant g = _g;
            // He is thrown off the surface at 3.5 m/s plus 1.5 m/s upward, on top of the carried
            // speed and the blow.
            Vector3 vel = _carryV + blow + _nrm * 3.5f + Vector3.up * 1.5f;
            // Under a roof: no upward fling, and not too fast sideways.
            if (SwingCityBoxes.GroundHeightAt(_chestW.x * U, _chestW.z * U, (_chestW.y + 60f) * U) / U > _chestW.y + 0.3f)
            {
                if (vel.y > 0f) vel.y = 0f;
                Vector3 flat = new Vector3(vel.x, 0f, vel.z);
                if (flat.magnitude > 12f)
                {
                    flat = flat.normalized * 12f;
                    vel.x = flat.x;
                    vel.z = flat.z;
                }
            }
            WatchFrom(g);
            // Checked before the state changes, so the vehicle is still known.
            ThrownUnder(g);
            _state = State.Off;
            _cool = 1.6f;
            _rb.isKinematic = false;
            _rb.linearVelocity = vel;
            _motor.LeaveGroundForImpulse();
            _motor.ForgetSafePosition();
            // Puts back his own riding pose and drops it without easing, because the dive takes
            // over the body.
            RestoreMine();
            PoseRelease(false);
            Vector3 level = vel;
            level.y = 0f;
            float speed = level.magnitude;
            // The dive follows his horizontal throw, or his flattened normal when he barely moves
            // sideways.
            Vector3 dir = speed > 0.05f ? level / speed : new Vector3(_nrm.x, 0f, _nrm.z).normalized;
            if (dir.sqrMagnitude < 0.01f) dir = Vector3.forward;
            if (_combatState != null)
                _combatState.Dive(dir.x, dir.z, 1.4f, Mathf.Clamp(speed, 2f, 30f) * U, Mathf.Clamp(40f + 3f * vel.magnitude, 40f, 120f), Mathf.Clamp(vel.y, -20f, 20f) * U);
            SwingSfx.Scene("throw_cry_male", _chestW, 1f, 10f, 22000f);
            SwingSfx.Scene("wind_rush", _chestW, 0.8f, 10f, 22000f);
            Say("thrown off the " + (g != null ? g.form.ToLowerInvariant() : "giant") + " (" + why + ") at " + vel.magnitude.ToString("0.0") + " m/s");
            _g = null;
            // Subscribers hear which giant threw him.
            if (g != null) Thrown?.Invoke(g.root, g.form);
        }

        // ---------- lines ----------

        Transform PinOf(int i)
        {
            // Made on first use and kept hidden across scenes.
            if (_pin[i] == null)
            {
                GameObject go = new GameObject(i == 0 ? "~Giant line L" : "~Giant line R");
                go.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(go);
                _pin[i] = go.transform;
            }
            return _pin[i];
        }

        internal static float SeaWebDistance(Ray ray, float reach)
        {
            // Only while his head is under water in the sea stage.
            if (_it == null || !SwingSwim.HeadUnder || !SwingStoryApex.SeaOn) return 0f;
            foreach (Giant g in _it._giants)
            {
                // Returns the first sea boss hit along the ray, as a distance.
                if (g.seaBoss && g.Alive && g.gore.PlanHit(ray.origin, ray.GetPoint(reach), out float t, out _, out _, out _))
                    return t * reach;
            }
            return 0f;
        }

        /// <summary>Picks a giant for a web line along the ray, pinning the line to its body.</summary>
        public static bool LinePick(Ray ray, float limit, bool left, out Transform pin, out Vector3 at, out Vector3 nrm)
        {
            pin = null;
            at = nrm = Vector3.zero;
            // No new lines onto a giant while he holds one or is a giant himself.
            if (_it == null || !Enabled || Holding || SwingApexGiant.Has) return false;
            Giant best = null;
            float bestT = float.MaxValue;
            Vector3 bestAt = Vector3.zero;
            Vector3 end = ray.origin + ray.direction * limit;
            for (int i = 0; i < _it._giants.Count; i++)
            {
                Giant g = _it._giants[i];
                // Keeps the nearest hit along the ray among all live giants.
                if (g.Alive && g.gore.PlanHit(ray.origin, end, out float t, out _, out Vector3 hit, out _) && t < bestT)
                {
                    bestT = t;
                    best = g;
                    bestAt = hit;
                }
            }
            if (best == null) return false;
            // The giant is read first, so the hold is made on current nodes.
            Read(best);
            Hold h = HoldAt(best, bestAt);
            if (!h.ok) return false;
            int hand = left ? 0 : 1;
            _it._pinG[hand] = best;
            _it._pinH[hand] = h;
            pin = _it.PinOf(hand);
            at = PointOf(best, h, out nrm);
            // The pin sits on the body; the line anchors to it.
            pin.position = at;
            Say("a line at the " + best.form.ToLowerInvariant() + "'s " + best.gore.plan.Names[h.k] + ", " + (bestT * limit).ToString("0.0") + " m off");
            return true;
        }

        void StepPins()
        {
            for (int i = 0; i < 2; i++)
            {
                Giant g = _pinG[i];
                if (g == null || _pin[i] == null) continue;
                // A pin whose giant died is released.
                if (!g.Alive) { _pinG[i] = null; continue; }
                Read(g);
                // Slots 10 and 11 keep each pin's carry to once per frame.
                _pinH[i] = CarryOnce(g, _pinH[i], i + 10);
                _pin[i].position = PointOf(g, _pinH[i], out _);
                // The zip target follows the pin as the body moves.
                if (i == _zipHand && _state == State.Zip) _zipTo = _pin[i].position;
            }
        }

        /// <summary>
        /// Each slot is carried at most once per frame. Slot 0 is the chest and slots 10 and 11 are
        /// the two line pins. Carrying the same hold twice would apply the frame's turn twice.
        /// </summary>
        Hold CarryOnce(Giant g, Hold h, int slot)
        {
            // A slot already carried this frame returns the hold unchanged.
            if (_carried[slot] == Time.frameCount) return h;
            _carried[slot] = Time.frameCount;
            return Carry(g, h);
        }

        internal static int EagleLineStage(Transform root)
        {
            if (_it == null || _it._webs == null || root == null) return 0;
            // 2 while zipping to this root, 1 while a line is pinned to it, 0 otherwise.
            if (_it._state == State.Zip && _it._g?.root == root) return 2;
            for (int i = 0; i < 2; i++)
            {
                SwingWebSystem.HandState hand = i == 0 ? _it._webs.leftHand : _it._webs.rightHand;
                if (_it._pinG[i]?.root == root && hand != null && hand.attached && hand.anchorBody == _it._pin[i]) return 1;
            }
            return 0;
        }

        void ZipFromLine()
        {
            for (int i = 0; i < 2; i++)
            {
                SwingWebSystem.HandState hand = i == 0 ? _webs.leftHand : _webs.rightHand;
                // While swimming, only a line pinned to the sea boss can pull him.
                if (SwingSwim.Holding)
                {
                    if (_pinG[i]?.seaBoss != true) continue;
                    if ((hand != null ? hand.anchorBody : null) != _pin[i]) continue;
                }
                if (hand != null && hand.attached && hand.carAttach != null)
                {
                    // A vehicle grab on the hand takes priority.
                    if (ZipToVehicle(hand, i)) return;
                }
                else if (hand != null && hand.attached && _pin[i] != null && hand.anchorBody == _pin[i] && _pinG[i] != null && _pinG[i].Alive)
                {
                    // The chase eagle and sea boss wait for the pull button.
                    if (_pinG[i].ManualPull && !_input.ChasePullPressed) continue;
                    _g = _pinG[i];
                    _zipVeh = false;
                    _zipHand = i;
                    _zipT = 0f;
                    _zipV = Mathf.Max(6f, _motor.Velocity.magnitude);
                    _zipTo = _pin[i].position;
                    _state = State.Zip;
                    SwingSfx.Scene("line_taut", Chest, 1f, 8f, 22000f);
                    Say("pulled in on the line to its " + JointName(_pinH[i].k));
                    return;
                }
            }
        }

        void StepZip(float dt)
        {
            _zipT += dt;
            // The hand whose line he zips on.
            SwingWebSystem.HandState hand = _zipHand == 0 ? _webs.leftHand : _webs.rightHand;
            // Aborts when the line is gone or points elsewhere. A pull times out after 3.5 s, or 8
            // s for a manual pull.
            if (hand == null || !hand.attached || _g == null
                || !(_zipVeh ? hand.carAttach != null && hand.carAttach.Root == _g.root : hand.anchorBody == _pin[_zipHand])
                || !_g.Alive || _zipT > (_g.ManualPull ? 8f : 3.5f))
            {
                Leave(Vector3.zero, "the line's gone");
                return;
            }
            Vector3 chest = Chest;
            if (_zipVeh)
            {
                Read(_g);
                _zipTo = hand.anchor;
                // Zipping through a turning rotor cuts him before he arrives.
                if (_lastChestHad && BladeOn(_g.veh, _lastChest, chest, out Vector3 at, out Vector3 way, out float k, out bool tail))
                {
                    Blade(_g.veh, at, way, k, tail);
                    return;
                }
            }
            Vector3 toGo = _zipTo - chest;
            // Arrives within 1.5 m (2.25 = 1.5²), or when the path since last frame cut into the
            // body.
            if (toGo.sqrMagnitude < 2.25f || (_lastChestHad && (_zipVeh ? SegHit(_g, _lastChest, chest) : _g.gore.PlanHit(_lastChest, chest, out _, out _, out _, out _))))
            {
                // Manual pulls wait at the body until he grabs on with the pose modifier.
                if (_g.ManualPull && !_input.PoseModifierHeld) return;
                Hold h = _zipVeh ? HoldAt(_g, _zipTo) : _pinH[_zipHand];
                // A landing under a vehicle is moved 0.8 m up so he doesn't start under its
                // wheels.
                if (_zipVeh && h.ok && UnderIt(_g.veh, PointOf(_g, h, out Vector3 n), n)) h = HoldAt(_g, _zipTo + _g.up * 0.8f);
                // Set to Off first, so Mount starts from a clean state.
                _state = State.Off;
                Mount(_g, h, "a line", _rb.linearVelocity);
            }
            _lastChest = chest;
            _lastChestHad = true;
        }

        void FixedUpdate()
        {
            if (_it != this || _state != State.Zip || _rb == null || _rb.isKinematic) return;
            Vector3 to = _zipTo - (_rb.position + Vector3.up * 1.1f);
            float dist = to.magnitude;
            if (dist < 0.05f) return;
            // Speed ramps by 60 m/s every second.
            _zipV = Mathf.MoveTowards(_zipV, _g.ManualPull ? 55f : 30f, 60f * Time.fixedDeltaTime);
            // Speed ramps toward 30 (55 for a manual pull) but is capped at 2.2 + 4.5 × distance,
            // so he slows near the target instead of overshooting.
            float speed = Mathf.Min(_zipV, 2.2f + 4.5f * dist);
            _rb.linearVelocity = to / dist * speed;
        }

        // ---------- riding ----------

        void StepRide(float dt)
        {
            Giant g = _g;
            _since += dt;
            Read(g);
            // The hold's turn is taken before it is carried, so his heading turns by the same
            // amount.
            Quaternion turn = CarryQ(g, _chest.k);
            _chest = CarryOnce(g, _chest, 0);
            _head = turn * _head;
            Vector3 held = PointOf(g, _chest, out Vector3 nrm);
            // Thrash reads the carried hold before any crawl moves it.
            Thrash(held, nrm, dt);
            bool leap = _input.RideLeapPressed;
            bool grip = _input.RideGripHeld;
            // Only riding can grip hard; a run can't.
            _hard = grip && _state == State.Ride;
            _hardK = Mathf.MoveTowards(_hardK, _hard ? 1f : 0f, dt * 6f);
            if (_state == State.Ride && leap)
            {
                Vector3 wish = Wish(nrm);
                // A leap pushes off the surface at 6.5 m/s, 4 m/s along the stick and 3 m/s up.
                Vector3 push = nrm * 6.5f + wish * 4f + Vector3.up * 3f;
                // On a helicopter under its rotor, the leap goes out and down instead.
                if (g.veh != null) push = VehLeap(g, nrm, wish, push);
                Leave(push, "he let go");
                SwingSfx.Scene("whoosh", held, 0.8f, 8f, 22000f);
                return;
            }
            Vector3 step = Vector3.zero;
            if (_state == State.Run)
            {
                _runT += dt;
                // The run climbs the uphill direction along the surface at 15 m/s.
                Vector3 upIt = g.up - nrm * Vector3.Dot(g.up, nrm);
                // The run up the side ends when the surface faces up, the uphill direction
                // vanishes, or after 1.4 s.
                if (upIt.sqrMagnitude < 0.01f || Vector3.Dot(nrm, g.up) > 0.8f || _runT > 1.4f)
                {
                    _state = State.Ride;
                    Say("up its side onto its " + JointName(_chest.k));
                }
                else step = upIt.normalized * (15f * dt);
            }
            else if (!Busy)
            {
                Vector3 wish = Wish(nrm);
                // A hard grip crawls at down to 55 %; for example, crawl speed 5 becomes 2.75.
                float speed = (_motor != null ? _motor.crawlSpeed : 5f) * CrawlK * Mathf.Lerp(1f, 0.55f, _hardK);
                step = wish * (speed * dt);
            }
            if (step.sqrMagnitude > 1e-8f)
            {
                // Probes from 0.25 m off the surface so the next hold is found from outside the
                // body.
                Hold to = HoldAt(g, held + nrm * 0.25f + step);
                if (to.ok && g.veh != null && CrawlUnder(g, to, out bool off))
                {
                    // Thrown under the wheels: he is already off, so nothing further applies this
                    // frame.
                    if (off) return;
                    // Under a slow vehicle the crawl simply doesn't take that hold.
                    to.ok = false;
                }
                // An invalid target leaves him on his current hold.
                if (to.ok)
                {
                    _chest = to;
                    held = PointOf(g, _chest, out nrm);
                }
                _moved = step / Mathf.Max(1e-4f, dt);
            }
            else _moved = Vector3.zero;
            _chestW = held;
            // The normal eases at about 18 per second. A missing normal is replaced outright.
            _nrm = Vector3.Slerp(_nrm.sqrMagnitude > 0.5f ? _nrm : nrm, nrm, 1f - Mathf.Exp(-dt * 18f)).normalized;
            _head = Heading(_moved, nrm, false, dt);
            SpendGrip(dt);
            if (_grip <= 0f)
            {
                // Zero grip throws him off, naming the cause.
                Throw(Vector3.zero, _scraped ? "scraped off along a wall" : "his grip gone");
                return;
            }
            // If VehRide let him off, the pose steps don't run.
            if (g.veh != null && VehRide(g)) return;
            Blows(dt);
            // Skinned bodies place him at the torso point itself; others at the root below it.
            Vector3 root = PoseRoot(dt);
            Place(g.skinJoints != null ? _torsoW : root);
            PoseBones(dt);
            _chestWas = _chestW;
            // Saved for the next frame's thrash and turn measure.
            _nrmWas = nrm;
            _chestHad = true;
        }

        /// <summary>The stick as a direction along the surface, camera-relative.</summary>
        Vector3 Wish(Vector3 n)
        {
            Vector2 move = _input.Move;
            // Stick input under 0.02 is ignored.
            if (move.sqrMagnitude < 0.0004f || _cam == null) return Vector3.zero;
            Vector3 fwd = Vector3.ProjectOnPlane(_cam.forward, n);
            Vector3 up = Vector3.ProjectOnPlane(_cam.up, n);
            Vector3 right = Vector3.ProjectOnPlane(_cam.right, n);
            // When the camera looks straight into the surface, its forward projects short, and the
            // camera's up fills the gap.
            Vector3 ahead = fwd + up * Mathf.Max(0f, 1f - fwd.magnitude);
            if (ahead.sqrMagnitude < 1e-4f) ahead = Vector3.Cross(right, n);
            ahead.Normalize();
            // Side is the camera's right, made perpendicular to ahead along the surface.
            Vector3 side = right - ahead * Vector3.Dot(right, ahead);
            if (side.sqrMagnitude < 1e-4f) side = Vector3.Cross(n, ahead);
            side.Normalize();
            return Vector3.ClampMagnitude(ahead * move.y + side * move.x, 1f);
        }

        Vector3 Heading(Vector3 moved, Vector3 n, bool fresh, float dt = 0f)
        {
            if (fresh)
            {
                // A fresh heading faces uphill when the surface is tilted enough, otherwise the
                // way he faced.
                n = _nrm;
                Vector3 up = Vector3.ProjectOnPlane(Vector3.up, n);
                Vector3 h = up.sqrMagnitude > 0.12f ? up : Vector3.ProjectOnPlane(_motor.transform.forward, n);
                if (h.sqrMagnitude < 1e-4f) h = Perp(n);
                return h.normalized;
            }
            // His current heading flattened onto the surface.
            Vector3 cur = Vector3.ProjectOnPlane(_head, n);
            if (cur.sqrMagnitude < 1e-4f) cur = Perp(n);
            cur.Normalize();
            Vector3 upward = Vector3.ProjectOnPlane(Vector3.up, n);
            // On near-level surfaces the heading follows his movement. On steep ones it turns
            // toward uphill.
            float level = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.6f, 0.88f, Mathf.Abs(n.y)));
            Vector3 going = moved.sqrMagnitude > 0.04f ? moved.normalized : cur;
            Vector3 want = upward.sqrMagnitude > 1e-4f ? Vector3.Slerp(upward.normalized, going, level) : going;
            want = Vector3.ProjectOnPlane(want, n);
            if (want.sqrMagnitude < 1e-4f) return cur;
            want.Normalize();
            float angle = Vector3.Angle(cur, want) * Mathf.Deg2Rad;
            if (angle < 1e-4f) return want;
            // The heading turns at most 4 rad/s.
            float turn = Mathf.Min(angle, 4f * dt);
            return Vector3.Slerp(cur, want, turn / angle).normalized;
        }

        /// <summary>How hard the ride is shaking him: acceleration and turning of where he holds.</summary>
        void Thrash(Vector3 heldNow, Vector3 nrmNow, float dt)
        {
            if (dt < 1e-5f) return;
            if (_chestHad)
            {
                // The held point's velocity, eased with a 0.05 s time constant.
                Vector3 v = (heldNow - _chestWas) / dt;
                _carryV = Vector3.Lerp(_carryV, v, 1f - Mathf.Exp(-dt / 0.05f));
                Vector3 a = (_carryV - _carryVWas) / dt;
                _carryA = Vector3.Lerp(_carryA, a, 1f - Mathf.Exp(-dt / 0.1f));
                // Angle the normal turned this frame, as a rate.
                float w = Vector3.Angle(_nrmWas, nrmNow) * Mathf.Deg2Rad / dt;
                _turnW = Mathf.Lerp(_turnW, w, 1f - Mathf.Exp(-dt / 0.12f));
            }
            _carryVWas = _carryV;
            float accel = _carryA.magnitude;
            // Shake is acceleration above 4 m/s² over 20, plus turn rate above 0.5 rad/s over 3.5.
            // For example, 24 m/s² with no turning gives 1. It is capped at 2.
            float shake = Mathf.Max(0f, accel - 4f) / 20f + Mathf.Max(0f, _turnW - 0.5f) / 3.5f;
            _thrash = Mathf.Lerp(_thrash, Mathf.Min(2f, shake), 1f - Mathf.Exp(-dt / 0.08f));
            _joltCool -= dt;
            if (accel > 60f && _joltCool <= 0f)
            {
                // A spike over 60 m/s² sets a one-off jolt, at most every 0.35 s. For example, 100
                // m/s² gives (40/80) + 0.4 = 0.9.
                _jolt = Mathf.Max(_jolt, Mathf.Clamp01((accel - 60f) / 80f + 0.4f));
                _joltCool = 0.35f;
            }
        }

        void SpendGrip(float dt)
        {
            // A hard grip spends at the HardK rate; for example, thrash 0.5 spends 0.2 per second
            // normally and 0.07 hard at HardK 0.35.
            float k = SpendK * (_hard ? Mathf.Clamp(HardK, 0.05f, 1f) : 1f);
            float spend = _thrash * 0.4f * k * _g.strideGrip + Wind() * (_hard ? 0.5f : 1f);
            // Hanging under an overhang (normal pointing down) costs grip even without thrashing.
            if (_nrm.y < -0.3f) spend += 0.06f * -_nrm.y * (_hard ? 0.6f : 1f);
            if (_jolt > 0f)
            {
                // The jolt is spent whole on the frame it is seen, then cleared.
                _grip -= _g.strideGrip * _jolt * 0.15f * (_hard ? Mathf.Clamp(HardK + 0.15f, 0.1f, 1f) : 1f) * SpendK;
                _jolt = 0f;
            }
            // Scraping is only tested while riding with a torso point.
            _scraped = _state == State.Ride && _torsoHad && Scraped();
            if (_scraped)
            {
                // Scraping costs 1.1 grip per second, about 0.6 when hard, so it empties grip in
                // under 2 s.
                spend += 1.1f * (_hard ? 0.55f : 1f);
                if (UnityEngine.Random.value < dt * 14f) SwingFire.Sparks(_torsoW, 2, 2.5f);
                if (_combatState != null) _combatState.AddShake(0.35f);
            }
            // Grip comes back only while almost nothing is being spent and the ride is calm. A
            // hard grip recovers at half the rate.
            if (spend > 0.02f) _grip -= spend * dt;
            else if (_thrash < 0.15f) _grip += dt / Mathf.Max(0.1f, RecoverSecs) * (_hard ? 0.5f : 1f);
            // Grip stays between 0 and 1.
            _grip = Mathf.Clamp01(_grip);
        }

        /// <summary>Whether his body is being dragged against the world (not the giant, not himself).</summary>
        bool Scraped()
        {
            // A 0.32 m sphere at his torso, on the environment mask.
            int count = Physics.OverlapSphereNonAlloc(_torsoW, 0.32f, _scrape, (int)_motor.environmentMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider c = _scrape[i];
                if (c == null) continue;
                // His giant, its vehicle and his own body don't count.
                if (_g != null && _g.root != null && c.transform.IsChildOf(_g.root)) continue;
                if (_g != null && _g.veh != null && _g.veh.Owns(c)) continue;
                if (c.transform.IsChildOf(_motor.transform)) continue;
                return true;
            }
            return false;
        }

        void Place(Vector3 torso)
        {
            Vector3 at = torso - Vector3.up * 1.15f;
            // Moving the rigidbody and the motor's transform keeps them together.
            Vector3 was = _rb.position;
            _rb.position = at;
            _motor.transform.position = at;
            if (_rootHad && _cam != null)
            {
                Vector3 moved = at - _rootWas;
                // The camera is carried along with him only for moves under 25 m (625 = 25²). A
                // larger jump is left for the camera rig to handle.
                if (moved.sqrMagnitude < 625f) _cam.position += moved;
            }
            _rootWas = at;
            _rootHad = true;
            // Any move makes the motor forget its safe position, which would no longer be safe.
            if ((was - at).sqrMagnitude > 1e-8f) _motor.ForgetSafePosition();
        }

        bool Busy => _blowT >= 0f;

        /// <summary>A punch or kick into what he's riding.</summary>
        void Blows(float dt)
        {
            if (_blowT < 0f)
            {
                // A punch uses his right hand and a kick his right foot.
                bool punch = _input.RidePunchPressed;
                bool kick = _input.RideKickPressed;
                if (!(punch || kick) || _state != State.Ride) return;
                _blowLimb = punch ? 1 : 3;
                _blowT = 0f;
                _blowDealt = false;
                // Without a pose yet, he strikes at his chest.
                _blowAt = !_mineHad ? _chestW : punch ? _limbW[1] : _limbW[3];
                SwingSfx.Scene(punch ? "punch_swish" : "kick_swish", _chestW, 0.8f, 6f, 22000f);
                return;
            }
            _blowT += dt;
            // The blow lands at 0.25 s, when the limb reaches its target.
            if (!_blowDealt && _blowT >= 0.25f)
            {
                _blowDealt = true;
                bool fist = _blowLimb == 1;
                float force = fist ? SwingRagConfig.PunchForce * 2.3f : SwingRagConfig.KickForce * 1.7f;
                float damage = fist ? 40f : 50f;
                // Vehicles take damage directly; animal bodies take it through the animal blow.
                if (_g != null && _g.veh != null) VehBlow(_g, _blowAt, fist);
                else SwingAnimals.Blow(_blowAt, (fist ? 4.5f : 6.1f) / U, _torsoW, force, damage, fist ? "punched" : "kicked", true, null);
                SwingSfx.Scene(fist ? "punch_hit" : "kick_hit", _blowAt, 1f, 10f, 22000f);
                if (_combatState != null) _combatState.AddShake(0.3f);
                Say((fist ? "his fist" : "his heel") + " into its " + JointName(_chest.k));
            }
            // The limb goes back to a hold once the blow ends.
            if (_blowT >= 0.47f)
            {
                _blowT = -1f;
                Replant(_blowLimb);
            }
        }

        // ---------- types ----------

        sealed class Gorilla
        {
            /// <summary>
            /// Primate, its giant entry and its root object.
            /// </summary>
            public SwingPrimate p;
            public Giant g;
            public Transform root;
            /// <summary>
            /// Where its feet stand, and the spawn point it circles while ridden.
            /// </summary>
            public Vector3 feet;
            public Vector3 home;
            public float yaw;
            public float circle;
            /// <summary>
            /// Next route point, and the time its next act may start.
            /// </summary>
            public int leg;
            public float next;
            public float groundAt;
            /// <summary>
            /// Act 0 none, 1 roar, 2 swat, 3 chest beat; actT is -1 when idle.
            /// </summary>
            public int act;
            public int hand;
            /// <summary>
            /// Whether the act's one-off effect has happened, whether the ride's chest beat played,
            /// and whether pouring has beaten it.
            /// </summary>
            public bool dealt;
            public bool beaten;
            public bool lost;
            public float poured;
            public Vector3 swatAt;
            /// <summary>
            /// Eased pose values driven into the primate each step.
            /// </summary>
            public float twist;
            public float pitch;
            public float rear;
            public float crouch;
            public float hurt;
            /// <summary>
            /// Its size, 17.5 when the primate is missing.
            /// </summary>
            public float S => p == null ? 17.5f : p.size;
            public readonly List<Vector3> route = new List<Vector3>(3);
            public float actT = -1f;
            /// <summary>
            /// Last beat that played its sound, so each beat sounds once.
            /// </summary>
            public int beatN = -1;
            public float hurtSide = 1f;
        }

        sealed class Limb
        {
            /// <summary>
            /// The limb's current hold, and the two ends of a swing while swing is true.
            /// </summary>
            public Hold at;
            public Hold from;
            public Hold to;
            public bool swing;
            /// <summary>
            /// Swing progress from 0 to 1 and its length in seconds.
            /// </summary>
            public float t;
            public float dur;
            public Vector3 n = Vector3.up;
        }

        internal sealed class Veh
        {
            /// <summary>
            /// The vehicle's transform and whichever of helicopter, car, van or cruiser it is.
            /// </summary>
            public Transform t;
            public SwingHeliFlight heli;
            public SwingTraffic.Car car;
            public SwingVan van;
            public SwingCopCars.Cruiser cruiser;
            /// <summary>
            /// Capsule ends in local space, the world start points and the end radii.
            /// </summary>
            public Vector3[] a;
            public Vector3[] b;
            public Vector3[] wa;
            public float[] ra;
            public float[] rb;
            public string[] names;
            public Vector3[] doors;
            /// <summary>
            /// Nose and length, in local space and unscaled.
            /// </summary>
            public Vector3 nose;
            public float length;
            public float reach;
            /// <summary>
            /// Last position and velocity. jumped stays set once a teleport is seen.
            /// </summary>
            public Vector3 posWas;
            public Vector3 vel;
            public bool jumped;
            public float buckDeg;
            /// <summary>
            /// Scale, last rotation and this frame's turn, read in ReadVeh.
            /// </summary>
            public float scale = 1f;
            public Quaternion rotWas = Quaternion.identity;
            public Quaternion turn = Quaternion.identity;
            /// <summary>
            /// Buck timing: the countdown to the next buck, progress (-1 when none), duration, axis
            /// and angle.
            /// </summary>
            public float buckNext = 1.2f;
            public float buckT = -1f;
            public float buckDur = 1f;
            public Vector3 buckAxis = Vector3.forward;

            public bool Exists
            {
                get
                {
                    // Inactive objects don't exist for riding.
                    if (t == null || !t.gameObject.activeInHierarchy) return false;
                    if (heli != null) return heli.isActiveAndEnabled && heli.rig != null;
                    if (van != null) return van.root != null && van.initialized;
                    if (cruiser != null) return cruiser.root != null;
                    return car != null && car.root != null;
                }
            }

            /// <summary>
            /// Alive also needs no teleport, and for a helicopter not taken or wrecked.
            /// </summary>
            public bool Alive => Exists && !jumped && (heli == null || (!heli.Taken && !heli.Wrecked));

            public float Speed => vel.magnitude;

            /// <summary>
            /// The rotor counts as spinning above 15 % and while it exists.
            /// </summary>
            public bool Spinning => heli != null && heli.rig != null && heli.rig.MainRotor != null && heli.rig.Turning > 0.15f
                && (heli.rig.Damage == null || !heli.rig.Damage.RotorGone);

            public bool FanSpinning => heli != null && heli.rig != null && heli.rig.TailRotor != null && heli.rig.Turning > 0.15f
                && (heli.rig.Damage == null || !heli.rig.Damage.TailRotorGone);

            public bool Owns(Collider c)
            {
                if (c == null) return false;
                // Colliders under the vehicle or its helicopter body belong to it.
                if (t != null && c.transform.IsChildOf(t)) return true;
                return heli != null && heli.BodyTransform != null && c.transform.IsChildOf(heli.BodyTransform);
            }
        }

        public sealed class Giant
        {
            /// <summary>
            /// Body or vehicle ridden, its root and its form name, plus the shake callback.
            /// </summary>
            public SwingGoreBody gore;
            public Transform root;
            public string form;
            public Action<float> shake;
            /// <summary>
            /// Special kinds: a bore body, a chase eagle and the sea boss.
            /// </summary>
            internal SwingSnakeBore bore;
            internal bool chaseEagle;
            internal bool seaBoss;
            /// <summary>
            /// Skinned joints whose turns carry holds directly.
            /// </summary>
            internal Transform[] skinJoints;
            internal Quaternion[] skinLast;
            internal Quaternion[] skinTurn;
            internal bool offered;
            /// <summary>
            /// Node positions this frame and last frame. For vehicles they hold capsule end points.
            /// </summary>
            internal Vector3[] n;
            internal Vector3[] p;
            internal bool hadPrev;
            /// <summary>
            /// Size now and at mount.
            /// </summary>
            internal float sizeM;
            internal float sizeAtMount;
            internal Veh veh;
            public float radiusK = 1f;
            /// <summary>
            /// Scales grip spent from thrash and jolts.
            /// </summary>
            internal float strideGrip = 1f;
            /// <summary>
            /// Last frame read; -9 marks never read.
            /// </summary>
            internal int readFrame = -9;
            /// <summary>
            /// Body axes this frame and last frame.
            /// </summary>
            internal Vector3 fwd = Vector3.forward;
            internal Vector3 right = Vector3.right;
            internal Vector3 up = Vector3.up;
            internal Vector3 fwdP = Vector3.forward;
            internal Vector3 rightP = Vector3.right;
            internal Vector3 upP = Vector3.up;
            internal float reachM = 6f;

            /// <summary>
            /// Manual pulls wait for his input at each step.
            /// </summary>
            internal bool ManualPull => chaseEagle || seaBoss;

            public bool Alive
            {
                get
                {
                    // Animals must have a live, present body that is neither dead nor limp.
                    if (veh == null) return gore != null && root != null && !gore.Gone && !gore.Dead && !gore.Limp && gore.There;
                    return veh.Alive;
                }
            }
        }

        struct Hold
        {
            /// <summary>
            /// Capsule index, fraction along it and outward direction.
            /// </summary>
            public int k;
            public float u;
            public Vector3 rad;
            /// <summary>
            /// Whether the hold is valid, and the frame it was last carried or made.
            /// </summary>
            public bool ok;
            public int f;
        }

        struct Near
        {
            /// <summary>
            /// Nearest capsule index and fraction along it.
            /// </summary>
            public int k;
            public float u;
            /// <summary>
            /// Signed distance to the surface and the capsule radius there.
            /// </summary>
            public float d;
            public float r;
            /// <summary>
            /// Surface point and outward normal.
            /// </summary>
            public Vector3 at;
            public Vector3 nrm;
        }

        enum State
        {
            /// <summary>
            /// Off, zipping on a line, running up the side and riding.
            /// </summary>
            Off = 0,
            Zip = 1,
            Run = 2,
            Ride = 3,
        }
    }
}
