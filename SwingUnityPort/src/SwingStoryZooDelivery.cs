/*
 * Runs a story mission as one persistent instance, driven from outside through Enter, Tick, Retry
 * and Strike. Tick calls Step each frame, and Step moves a Beat state machine along: fetching the
 * feed, driving to the staff door, carrying a crate, a cutscene with the keeper, feeding the pens,
 * a power cut and a dart hunt, ending in a pass card. LateUpdate poses the crate in the player's
 * or the keeper's arms after movement, and Update keeps a finished mission alive until the player
 * leaves. While _film is set, Step only drives that cutscene's timed events and its end handler.
 * _stage marks the checkpoint that Again rewinds to, and Clear removes every object and shared
 * setting the mission changed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The zoo delivery: collect the feed, drive it to the zoo's staff door, carry the crate to
    /// the keeper, feed the pens, then sedate the animals the power cut lets out.
    /// </summary>
    [DefaultExecutionOrder(200)]
    public sealed class SwingStoryZooDelivery : MonoBehaviour
    {
        /// <summary>
        /// Story beats in play order. Step, Hour and Sound compare beats with &gt;= (for example
        /// _beat &gt;= Beat.Walk turns on KeeperStep, and _beat &gt;= Beat.Break deepens the dusk),
        /// so the order of these names carries meaning.
        /// </summary>
        enum Beat { Off, Depot, Drive, Crate, Walk, Film, Feed, Break, Hunt, Passed }
        /// <summary>
        /// Where the crate is: InTruck is parented to the truck, Carried is posed in the player's
        /// arms by LateUpdate, Down lies on the ground, and Keeper is posed in the keeper's arms.
        /// None means no crate object exists.
        /// </summary>
        enum CrateAt { None, InTruck, Carried, Down, Keeper }

        /// <summary>Start at the depot (collect the feed there) instead of on the road.</summary>
        public static bool FromTheDepot = false;

        /// <summary>Play the yard at dusk, and give the hour back afterwards.</summary>
        public static bool AfterHours = false;

        /// <summary>The keeper calls out where the nearest loose animal is.</summary>
        public static bool KeeperCalls = true;

        /// <summary>Seconds without a dart before the loose animals get marks (0: always).</summary>
        public static float MarksAfter = 0f;

        /// <summary>
        /// LampNight level that Hour darkens the scene to from the Crate beat until the Break beat
        /// when AfterHours is set. Before Crate the target is 0.55, and from Break on it is 0.97.
        /// </summary>
        public static float WalkDusk = 0.78f;

        /// <summary>
        /// The single instance, made lazily by It and kept across scene loads. Running and every
        /// static entry point reach the mission through it.
        /// </summary>
        static SwingStoryZooDelivery _it;

        // ---- the crate
        const float TakeFor = 0.6f, CratePace = 3.4f;
        /// <summary>
        /// Crate extents: x is the width, y the height and z the depth. The battens, the grip
        /// points, the resting height (y/2) and the spilled height (z/2) are all derived from it.
        /// </summary>
        static readonly Vector3 CrateSize = new Vector3(0.76f, 0.5f, 0.54f);
        /// <summary>
        /// The crate root, its lid cube and the parent of its meat cuts. StrikeCrate nulls all
        /// three together.
        /// </summary>
        Transform _crate, _crateLid, _crateSlabs;
        CrateAt _crateAt = CrateAt.None;
        SwingProceduralRig _rig;
        SwingStoryDamHotspot _crateSpot;
        /// <summary>
        /// Seconds the carrying player has been off the ground. Once this passes 0.5 s, LateUpdate
        /// sets the crate down.
        /// </summary>
        float _airT;
        Vector3 _takeFrom;
        Quaternion _takeRot;
        /// <summary>
        /// Time into the TakeFor lift that blends from _takeFrom/_takeRot into the arms. A value of
        /// -1 means no lift is running.
        /// </summary>
        float _takeT = -1f;
        /// <summary>
        /// Wheel selection returned by SwingAbilityWheel.Hand when the crate was taken. GiveSetBack
        /// restores it.
        /// </summary>
        int _hadSet = -1;
        /// <summary>
        /// True only while a NONE hand-off from TakeCrate is still to be undone, so GiveSetBack
        /// acts at most once per carry.
        /// </summary>
        bool _handedNone;
        static Material _wood, _woodDark;

        /// <summary>
        /// Abandon cached as a delegate once, so Range doesn't build a new delegate every frame it
        /// calls SwingMissionRange.Stay.
        /// </summary>
        Action _abandonFn;
        float _callAt;
        bool _called;
        Vector3 _pointAt;
        /// <summary>
        /// Made once, and it reads _pointAt whenever it is called. Setting _pointAt therefore moves
        /// the keeper's aim without a new closure.
        /// </summary>
        Func<Vector3> _pointFn;
        /// <summary>
        /// Time.time at which KeeperCall lowers the keeper's pointing arm. A value of -1 means he
        /// isn't pointing.
        /// </summary>
        float _pointUntil = -1f;

        // ---- the keeper carries the box
        const float CrateIn = 0.45f;
        /// <summary>
        /// CutsIn is the number of meat cuts in a fresh crate. CutSeed0 is the base that MakeCrate
        /// and TakeSlab add a cycling 0–23 offset to for SwingGore.MeatCut seeds.
        /// </summary>
        const int CutsIn = 4, CutSeed0 = 112600;
        const float BoxLift = 0.5f, FollowEvery = 0.3f;
        /// <summary>
        /// Earliest Time.time for the next keeper re-path. KeeperGetsBox spaces re-paths 0.5 s
        /// apart and KeeperFollow spaces them FollowEvery apart.
        /// </summary>
        float _followAt;
        Vector3 _boxFrom, _followTo, _spillFrom, _spillTo;
        Quaternion _boxRot, _spillRot, _spillRotTo;
        /// <summary>
        /// Timers for the keeper's BoxLift blend and the spill animation. A value of -1 means idle.
        /// While _spillT runs, LateUpdate plays Spilling instead of any pose.
        /// </summary>
        float _boxT = -1f, _spillT = -1f;
        bool _spilled;
        /// <summary>
        /// _cutsTaken counts slabs lifted from this crate for CutTaken. _cutSeed keeps counting
        /// across crates so seeds keep cycling.
        /// </summary>
        int _cutsTaken, _cutSeed;
        Transform _spill;
        /// <summary>
        /// Candidate spots for the keeper relative to the player: how far back along the heading
        /// and how far to the side. KeeperFollow mirrors the side onto the keeper's current side
        /// and takes the first clear one in this order, so the two near offset spots come before
        /// straight behind.
        /// </summary>
        static readonly (float back, float side)[] FollowSpots =
        {
            (1.5f, 0.9f), (1.5f, -0.9f), (2f, 0f), (1.1f, 1.4f), (1.1f, -1.4f), (2.6f, 0.6f), (2.6f, -0.6f)
        };
        /// <summary>
        /// Shared result buffers for the non-allocating physics queries in StandsClear and
        /// WalksClear. With 16 slots, any hits beyond 16 are not examined.
        /// </summary>
        static readonly Collider[] _followOver = new Collider[16];
        static readonly RaycastHit[] _followHits = new RaycastHit[16];

        /// <summary>
        /// Seconds a downed but living keeper stays down before KeeperStep may replace him.
        /// </summary>
        const float KeeperOut = 30f;
        /// <summary>
        /// KeeperCall only speaks while the player is within this flat distance of the yard centre.
        /// </summary>
        const float CallReach = 110f;
        /// <summary>
        /// Time.time when the keeper was first seen down. A value of -1 means he is up.
        /// </summary>
        float _keeperDownAt = -1f;
        bool _keeperDead;
        /// <summary>
        /// Yaw the keeper faces at his cover. It is used by KeeperUp, Give and CoverWay walks.
        /// </summary>
        const float CoverYaw = 180f;

        /// <summary>
        /// Range checks SiteRange against the distance to the yard centre, and HuntRange against
        /// the distance to the nearest loose animal during the hunt. HourBack and the put-away
        /// checks reuse them.
        /// </summary>
        const float SiteRange = 150f, HuntRange = 260f;
        /// <summary>
        /// Scale between this file's positions and those taken by SwingCityBoxes.GroundHeightAt and
        /// the rig's chest space. Ground multiplies by it and divides back, and HandsOn multiplies
        /// by it.
        /// </summary>
        const float U = 6.76f;
        /// <summary>
        /// CardFor is how long the pass card shows. Arrive is the truck's radius around TruckStop.
        /// FeedNear is the farthest a landed slab may be from a pen's feed point and still count
        /// for it.
        /// </summary>
        const float CardFor = 4.5f, Arrive = 16f, FeedNear = 4.5f;
        /// <summary>
        /// Key shared by SwingCastDresser and SwingLooseAnimals.Hunt, so the cast and the hunt
        /// marks refer to the same mission.
        /// </summary>
        const string HuntWord = "the zoo delivery";

        /// <summary>
        /// Current beat. It is changed only through Go, except where Enter, Strike and the put-away
        /// code set it directly.
        /// </summary>
        Beat _beat;
        /// <summary>
        /// Checkpoint for Again: 0 rewinds to the drive, 1 to the feeding (set in FilmEnd), and 2
        /// to the hunt (set in Break).
        /// </summary>
        int _stage;
        /// <summary>
        /// _t is time since Enter and _beatT is time since the last Go. _lastDart is the last slab
        /// landing, loose-count change or retry, and it paces keeper calls, marks and the outage.
        /// </summary>
        float _t, _beatT, _lastDart;
        /// <summary>
        /// Mission flags, all reset by Clear. _borrowed means the shown hour belongs to this
        /// mission and must be given back.
        /// </summary>
        bool _wasDead, _borrowed, _lightUsed, _lightDefaulted, _zapAsked, _zapped, _released, _gave, _marks, _stillEyes;
        /// <summary>
        /// _hour is the hour this mission shows while borrowed. _cardAt is when the pass card
        /// starts, in unscaled time. _gaveAt and _wheelDoneAt time the hunt's prompts, and -1 means
        /// not yet.
        /// </summary>
        float _hour = -1f, _cardAt = -1f, _gaveAt = -1f, _wheelDoneAt = -1f;
        SwingPlayerMotor _motor;
        SwingCombat _combat;
        SwingGunner _gun;
        SwingTimeOfDay _tod;
        SwingZooBackHouse _house;
        SwingStoryZooBeasts _beasts;
        SwingCastDresser _cast;
        SwingCastDresser.Look _look;
        SwingActor _keeper;
        SwingCutscene _film;
        SwingStoryDamHotspot _backSpot, _slabSpot;
        /// <summary>
        /// One entry per first three rooms. The index doubles as the SwingStoryZooBeasts.Who cast
        /// in StepWalk.
        /// </summary>
        readonly bool[] _scared = new bool[3];
        /// <summary>
        /// One entry per pen: indexes 0–2 are the first three rooms and 3 is the house's fourth pen
        /// (see Pen).
        /// </summary>
        readonly bool[] _fed = new bool[4];
        /// <summary>
        /// The -1 starting values of _loose0 and _sayN force the first text rebuild. _dartAmmo is
        /// -1 until the dart gun's ammo has been read once.
        /// </summary>
        int _fedN, _loose0 = -1, _sayN = -1, _dartAmmo = -1;
        Transform _slab;
        float _rollAt = -1f;
        bool _rolled;
        string _say;
        /// <summary>
        /// Frame of the last Step. PassedTail uses it to tell that Tick is no longer being called.
        /// </summary>
        int _tickFrame;
        /// <summary>
        /// Handle returned by SwingEyeShine.Add for the crocodile. It is kept so CrocEyes can
        /// remove the old entry before adding a new one.
        /// </summary>
        object _crocEyes;
        /// <summary>
        /// Throw rules for slabs, built once in TakeSlab: landing, counting and see-through
        /// callbacks.
        /// </summary>
        SwingCarry.ThingThrow _slabHow;
        /// <summary>
        /// _slabWas, _slabStill and _slabAir track a released slab's motion so StepSlab can tell a
        /// throw from a drop and clear it once it rests.
        /// </summary>
        Vector3 _slabWas;
        float _slabStill;
        bool _slabAir;

        // ---- the monkey on the wire
        const float WirePoleFor = 2.6f, WireWireFor = 2.4f, WireFallFor = 3.3f, WireDarkFor = 3.8f;
        /// <summary>
        /// Delays after the start of the fall shot (spark) and the dark shot (power cut) in the
        /// wire film.
        /// </summary>
        const float WireSparkIn = 0.4f, WireDarkIn = 0.25f;
        /// <summary>
        /// _wire means the wire film is playing. _wireSeen means it has been shown since the last
        /// Clear. The rest mark which of its timed events have fired.
        /// </summary>
        bool _wire, _wireSeen, _wirePulled, _wireSparked, _wireDark;
        float _wireT;

        // ---- the dart gun's hand-over
        const float HandHookFor = 2.4f, HandLineFor = 3.1f, HandGunFor = 1.9f;
        /// <summary>
        /// Seconds into the hand-over film at which the keeper takes the gun, turns to the player,
        /// steps toward him, and (added to 5.5) lights the torch.
        /// </summary>
        const float HandTakeAt = 0.9f, HandTurnAt = 1.6f, HandStepAt = 3.2f, HandTorchAt = 0.55f;
        bool _handOver;
        float _handT;
        /// <summary>
        /// Flags for hand-over events already fired. _dartUsed is set in the hunt once a dart has
        /// left the gun.
        /// </summary>
        bool _handTook, _handTurned, _handStepped, _handTorch, _handGrowl, _handRoar, _dartUsed;
        SwingGunProp _hookGun;
        Transform _hook;
        Light _handTorchLight;
        static Material _hookIron;
        Vector3 _handHim, _handKeeper;

        // ---------------------------------------------------------------- the crate

        void MakeCrate(Vector3 centre, float yaw)
        {
            // StrikeCrate runs first, so any earlier crate, spill and hotspot are gone, and the
            // wheel is given back, before a new crate is built.
            StrikeCrate();
            // The two materials are static and made once, then shared by every crate this class
            // builds.
            if (_wood == null)
            {
                _wood = SwingLairKit.Std("Feed crate", new Color(0.52f, 0.4f, 0.24f), 0.15f, 0f);
                _woodDark = SwingLairKit.Std("Feed crate battens", new Color(0.3f, 0.22f, 0.13f), 0.12f, 0f);
            }
            _crate = new GameObject("Crate of feed~nomerge").transform;
            _crate.SetPositionAndRotation(centre, Quaternion.Euler(0f, yaw, 0f));
            var size = CrateSize;
            Part(_crate, Vector3.zero, size, _wood, "Box");
            // Four vertical battens at the x corners of the front and back (±z) faces, pushed
            // 0.006 out so they sit on the box surface.
            foreach (float sx in new[] { -1f, 1f })
                foreach (float sz in new[] { -1f, 1f })
                    Part(_crate, new Vector3(sx * (size.x * 0.5f - 0.02f), 0f, sz * (size.z * 0.5f + 0.006f)),
                        new Vector3(0.05f, size.y + 0.02f, 0.014f), _woodDark, "Batten");
            // Four horizontal battens along the top and bottom edges of the same two faces.
            foreach (float sy in new[] { -1f, 1f })
                foreach (float sz in new[] { -1f, 1f })
                    Part(_crate, new Vector3(0f, sy * (size.y * 0.5f - 0.03f), sz * (size.z * 0.5f + 0.006f)),
                        new Vector3(size.x + 0.01f, 0.05f, 0.014f), _woodDark, "Batten");
            // The lid is a thin slab slightly wider than the box, resting on top. OpenCrate hides
            // it.
            _crateLid = Part(_crate, new Vector3(0f, size.y * 0.5f + 0.012f, 0f),
                new Vector3(size.x + 0.03f, 0.024f, size.z + 0.03f), _woodDark, "Lid");
            _crateSlabs = new GameObject("Slabs").transform;
            _crateSlabs.SetParent(_crate, false);
            // Two rows of two cuts. i/2 picks the row (x -0.02 or +0.02, the second row 0.06
            // higher) and i%2 picks the side (z +0.1 or -0.1). The seed is CutSeed0 + (++_cutSeed
            // % 24), because % binds tighter than +.
            for (int i = 0; i < CutsIn; i++)
            {
                var cut = SwingGore.MeatCut(CutSeed0 + (++_cutSeed) % 24, 0.28f, _crateSlabs).transform;
                cut.localPosition = new Vector3(i / 2 * 0.04f - 0.02f, size.y * 0.5f - 0.04f + i / 2 * 0.06f, i % 2 == 0 ? 0.1f : -0.1f);
                cut.localRotation = Quaternion.Euler(i % 2 == 0 ? 6f : -5f, 90f + (i * 37 % 17 - 8), i / 2 * 7f);
            }
            // The cuts stay hidden until OpenCrate shows them for the feeding.
            _crateSlabs.gameObject.SetActive(false);
            _spilled = false;
            _cutsTaken = 0;
            _crateAt = CrateAt.InTruck;
            // The crate is registered with SwingReplay, and each pose change afterwards is
            // reported with Touch.
            SwingReplay.Adopt(_crate.gameObject);
        }

        /// <summary>
        /// Creates a named cube child under the given parent, places and scales it in local space,
        /// and returns it so callers can keep a part (the lid).
        /// </summary>
        static Transform Part(Transform under, Vector3 local, Vector3 size, Material m, string name)
        {
            var t = SwingPrimitives.Create(under, name, PrimitiveType.Cube, m);
            t.localPosition = local;
            t.localScale = size;
            return t;
        }

        /// <summary>
        /// Opens the crate for feeding by hiding the lid and showing the cuts. It does nothing
        /// without a crate.
        /// </summary>
        void OpenCrate()
        {
            if (_crate == null) return;
            if (_crateLid != null) _crateLid.gameObject.SetActive(false);
            if (_crateSlabs != null) _crateSlabs.gameObject.SetActive(true);
        }

        /// <summary>
        /// Removes the crate and everything tied to it, and returns every crate timer and count to
        /// idle (-1 or 0). GiveSetBack runs first, so striking a carried crate doesn't leave the
        /// wheel on NONE. The crate goes to SwingReplay.Ghost before it is destroyed.
        /// </summary>
        void StrikeCrate()
        {
            GiveSetBack();
            if (_crate != null)
            {
                SwingReplay.Ghost(_crate.gameObject);
                Destroy(_crate.gameObject);
            }
            _crate = null;
            _crateLid = null;
            _crateSlabs = null;
            _crateAt = CrateAt.None;
            _takeT = -1f;
            _airT = 0f;
            if (_spill != null)
            {
                Destroy(_spill.gameObject);
                _spill = null;
            }
            _spilled = false;
            _spillT = -1f;
            _boxT = -1f;
            _cutsTaken = 0;
            if (_crateSpot != null)
            {
                Destroy(_crateSpot.gameObject);
                _crateSpot = null;
            }
        }

        /// <summary>
        /// Puts the crate into the player's arms. It unparents the crate from the truck, keeping
        /// its world pose, and records that pose as the start of the TakeFor lift that LateUpdate
        /// plays. Once per carry it sets the ability wheel to NONE when the gunner is enabled.
        /// </summary>
        void TakeCrate()
        {
            if (_crate == null || _motor == null) return;
            if (_crate.parent != null) _crate.SetParent(null, true);
            _takeFrom = _crate.position;
            _takeRot = _crate.rotation;
            _takeT = 0f;
            _airT = 0f;
            _crateAt = CrateAt.Carried;
            if (!_handedNone && SwingAbilityWheel.GunnerEnabled)
                _handedNone = SwingAbilityWheel.Hand("NONE", out _hadSet);
            SwingSfx.Scene("case_bump", _crate.position, 0.5f, 5f, 22000f);
        }

        /// <summary>
        /// Undoes TakeCrate's wheel change at most once. The old selection is restored only if the
        /// wheel still shows NONE, so a choice the player made meanwhile is kept.
        /// </summary>
        void GiveSetBack()
        {
            if (!_handedNone) return;
            _handedNone = false;
            if (SwingAbilityWheel.SelectedName == "NONE") SwingAbilityWheel.Restore(_hadSet);
        }

        /// <summary>
        /// Sets the crate upright on the ground under the given point, half its height up. Any lift
        /// still running is ended and the wheel is given back.
        /// </summary>
        void SetCrateDown(Vector3 feet, float yaw)
        {
            if (_crate == null) return;
            feet = Ground(feet);
            _crate.SetPositionAndRotation(feet + Vector3.up * CrateSize.y * 0.5f, Quaternion.Euler(0f, yaw, 0f));
            _crateAt = CrateAt.Down;
            _takeT = -1f;
            GiveSetBack();
            SwingSfx.Scene("case_bump", feet, 0.6f, 6f, 22000f);
        }

        /// <summary>
        /// Computes the carried crate's pose: 0.42 ahead of and 0.1 below the rig's upper-body
        /// bone, facing its flattened forward. Without a rig it uses the motor's forward and a
        /// point 1.25 above the motor. A chest forward that is nearly vertical also falls back to
        /// the motor's forward. It always returns true.
        /// </summary>
        bool CarryPose(out Vector3 at, out Quaternion rot)
        {
            at = default;
            rot = Quaternion.identity;
            // The rig is looked up lazily and then kept.
            if (_rig == null) _rig = _motor.GetComponentInChildren<SwingProceduralRig>();
            var chest = _rig != null ? _rig.BoneUpperBody : null;
            var fwd = chest != null ? chest.forward : _motor.transform.forward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.0001f) fwd = _motor.transform.forward;
            fwd.Normalize();
            var from = chest != null ? chest.position : _motor.transform.position + Vector3.up * 1.25f;
            at = from + fwd * 0.42f + Vector3.down * 0.1f;
            rot = Quaternion.LookRotation(fwd, Vector3.up);
            return true;
        }

        /// <summary>
        /// Poses the crate after movement each frame. The checks run in priority order: the keeper
        /// carrying, a spill playing, the crate lying down in the Walk beat (which only keeps the
        /// pick-up hotspot on it), then the player carrying. The class's execution order of 200
        /// makes this run after lower-ordered scripts' LateUpdate.
        /// </summary>
        void LateUpdate()
        {
            if (_crate == null || _motor == null || _beat == Beat.Off) return;
            if (_crateAt == CrateAt.Keeper)
            {
                KeeperBox(Time.deltaTime);
                return;
            }
            if (_spillT >= 0f)
            {
                Spilling(Time.deltaTime);
                return;
            }
            if (_crateAt == CrateAt.Down && _beat == Beat.Walk)
            {
                // The pick-up hotspot is made once. Its condition repeats the state check and also
                // hides it while driving.
                if (_crateSpot == null)
                    _crateSpot = SwingStoryDamHotspot.Make(transform, "The crate of feed (down)",
                        () => "PICK UP THE FEED",
                        () => _crateAt == CrateAt.Down && _beat == Beat.Walk && !SwingDriver.Active,
                        TakeCrate, 2.2f);
                // It is re-placed every frame, so the hotspot follows wherever the crate was set
                // down.
                _crateSpot.Root = _crate;
                _crateSpot.Outline = _crate;
                _crateSpot.Place(_crate.position, new Vector3(1.4f, 1.2f, 1.4f));
                return;
            }
            if (_crateAt != CrateAt.Carried) return;

            // The carry load is set again every frame the crate is held.
            SwingPlayerMotor.Load(CratePace);
            // The crate is set down when the player is driving or in a driver transition, seated
            // or dead, or has been airborne for more than 0.5 s. It lands 0.7 ahead of him, or
            // along world forward if his forward is vertical.
            bool wanted = SwingDriver.Active || SwingDriver.Transitioning || _motor.Seated || SwingPlayerDamage.Dead;
            _airT = _motor.Grounded ? 0f : _airT + Time.deltaTime;
            if (wanted || _airT > 0.5f)
            {
                var fwd = _motor.transform.forward;
                fwd.y = 0f;
                SetCrateDown(_motor.transform.position + (fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward) * 0.7f,
                    _motor.transform.eulerAngles.y);
                Log("the crate set down (" + (wanted ? "his hands were wanted" : "he left the ground") + ")");
                return;
            }
            CarryPose(out var at, out var rot);
            // The lift blends from the pick-up pose with Smooth. At _takeT = 0.3 of TakeFor 0.6, k
            // = Smooth(0.5) = 0.5, so the crate is halfway.
            if (_takeT >= 0f)
            {
                _takeT += Time.deltaTime;
                float k = Smooth(_takeT / TakeFor);
                at = Vector3.Lerp(_takeFrom, at, k);
                rot = Quaternion.Slerp(_takeRot, rot, k);
                if (_takeT >= TakeFor) _takeT = -1f;
            }
            _crate.SetPositionAndRotation(at, rot);
            SwingReplay.Touch(_crate);
            HandsOn(_rig, _crate);
        }

        /// <summary>
        /// Bends both arms of the rig onto the crate's sides with a two-bone IK solve. For s = -1
        /// (left) and +1 (right), the grip is just outside the crate's x face, slightly low and
        /// back. The grip is moved into the upper-body bone's space and scaled by U, then solved
        /// from a fixed shoulder point with fixed bone lengths and a pole below and behind. Missing
        /// bones are skipped.
        /// </summary>
        static void HandsOn(SwingProceduralRig rig, Transform crate)
        {
            if (rig == null || rig.BoneUpperBody == null || crate == null) return;
            var chest = rig.BoneUpperBody;
            for (int s = -1; s <= 1; s += 2)
            {
                var grip = crate.TransformPoint(new Vector3(s * (CrateSize.x * 0.5f + 0.02f), -0.06f, -0.02f));
                var shoulder = new Vector3(s * 2.2f, 1.6f, 0f);
                var target = chest.InverseTransformPoint(grip) * U;
                var pole = new Vector3(s * 1.4f, -1.2f, -0.4f);
                SwingProceduralRig.SolveIK(shoulder, target, 3.04f, 2.64f, pole, null, out var upper, out var lower);
                var sh = s < 0 ? rig.BoneShoulderL : rig.BoneShoulderR;
                var el = s < 0 ? rig.BoneElbowL : rig.BoneElbowR;
                if (sh != null) sh.localRotation = upper;
                if (el != null) el.localRotation = lower;
            }
        }

        /// <summary>
        /// Keeps a crate in the player's truck during Drive and Crate until the feed has been taken
        /// out. It returns at once once the roll-out has started or finished, or when an existing
        /// crate is anywhere but InTruck. A missing crate is made, and one not yet on the truck is
        /// parented at a fixed local offset, raised by half its height.
        /// </summary>
        void KeepCrateAboard()
        {
            if (_rolled || _rollAt >= 0f || (_crate != null && _crateAt != CrateAt.InTruck)) return;
            var truck = SwingDepot.HisTruck;
            if (truck == null || truck.root == null) return;
            if (_crate == null) MakeCrate(truck.root.position, truck.root.eulerAngles.y);
            if (_crate.parent == truck.root) return;
            _crate.SetParent(truck.root, false);
            _crate.localPosition = new Vector3(0f, 1.1242603f + CrateSize.y * 0.5f, -2.9523666f);
            _crate.localRotation = Quaternion.identity;
        }

        // ---------------------------------------------------------------- the keeper and the box

        bool KeeperCanCarry => _keeper != null && !_keeper.Down && _keeper.gameObject.activeInHierarchy;

        /// <summary>
        /// Brings the keeper to a crate on the ground and hands it to him once he is within 0.95 of
        /// it. While he is farther away, it re-paths at most every 0.5 s to a point 0.7 short of
        /// the crate on his side, facing the crate. It does nothing if the crate has spilled or is
        /// spilling, or the keeper can't carry.
        /// </summary>
        void KeeperGetsBox()
        {
            if (_crate == null || _spilled || _spillT >= 0f || !KeeperCanCarry) return;
            var to = _crate.position - _keeper.Feet;
            to.y = 0f;
            float d = to.magnitude;
            if (d > 0.95f)
            {
                if (Time.time < _followAt) return;
                _followAt = Time.time + 0.5f;
                // to points from the keeper to the crate. Subtracting 0.7 of its unit vector puts
                // the stand point between them: with the keeper 3 east of the crate, he is sent to
                // 0.7 east of it.
                var stand = _crate.position - to / Mathf.Max(0.01f, d) * 0.7f;
                stand.y = _house.GroundAt(stand);
                _keeper.Walk(new[] { stand }, 1.4f, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg);
                return;
            }
            KeeperTakesBox();
        }

        /// <summary>
        /// Moves the crate into CrateAt.Keeper and starts the BoxLift blend from its current world
        /// pose. The follow timer is pushed 0.5 s out, and KeeperFollow also waits while _boxT
        /// runs, so he isn't re-pathed mid-lift.
        /// </summary>
        void KeeperTakesBox()
        {
            if (_crate == null || _spilled || !KeeperCanCarry) return;
            if (_crate.parent != null) _crate.SetParent(null, true);
            _boxFrom = _crate.position;
            _boxRot = _crate.rotation;
            _boxT = 0f;
            _crateAt = CrateAt.Keeper;
            _keeper.TurnTo(_crate.position);
            _followAt = Time.time + 0.5f;
            SwingSfx.Scene("case_bump", _crate.position, 0.4f, 5f, 22000f);
            Log("the keeper takes up the meat box: he follows with it");
        }

        /// <summary>
        /// Poses the crate in the keeper's arms each LateUpdate, as CarryPose does for the player:
        /// 0.4 ahead of and 0.14 below his chest bone. It blends in over BoxLift after
        /// KeeperTakesBox. If he can't carry any more (down, gone or inactive), the box is dropped
        /// and spills.
        /// </summary>
        void KeeperBox(float dt)
        {
            if (!KeeperCanCarry)
            {
                DropBox("the keeper is down");
                return;
            }
            var rig = _keeper.Rig;
            var chest = rig != null ? rig.BoneUpperBody : null;
            var fwd = chest != null ? chest.forward : _keeper.transform.forward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.forward;
            fwd.Normalize();
            var at = (chest != null ? chest.position : _keeper.Feet + Vector3.up * 1.25f) + fwd * 0.4f + Vector3.down * 0.14f;
            var rot = Quaternion.LookRotation(fwd, Vector3.up);
            if (_boxT >= 0f)
            {
                _boxT += dt;
                float k = Smooth(_boxT / BoxLift);
                at = Vector3.Lerp(_boxFrom, at, k);
                rot = Quaternion.Slerp(_boxRot, rot, k);
                if (_boxT >= BoxLift) _boxT = -1f;
            }
            _crate.SetPositionAndRotation(at, rot);
            SwingReplay.Touch(_crate);
            HandsOn(rig, _crate);
        }

        /// <summary>
        /// Keeps a carrying keeper near the player during Feed, re-checked every FollowEvery
        /// seconds once the lift is over. The heading points at the next unfed pen's feed point, or
        /// along the player's forward when none is left. Each FollowSpots entry is placed behind
        /// and beside the player, clamped 0.9 inside the yard and put on the ground. The first spot
        /// that is free and reachable in a straight line is used.
        /// </summary>
        void KeeperFollow(Vector3 me)
        {
            if (_crateAt != CrateAt.Keeper || _boxT >= 0f || !KeeperCanCarry || Time.time < _followAt) return;
            _followAt = Time.time + FollowEvery;
            int next = NextPen();
            var ahead = next >= 0 ? Pen(next).feed - me : _motor.transform.forward;
            ahead.y = 0f;
            if (ahead.sqrMagnitude < 0.01f) ahead = Vector3.forward;
            ahead.Normalize();
            var right = Vector3.Cross(Vector3.up, ahead);
            // side is +1 when the keeper is on the player's right of the heading and -1 otherwise,
            // so the spots are mirrored to his side and he doesn't cross in front.
            float side = Vector3.Dot(_keeper.Feet - me, right) >= 0f ? 1f : -1f;
            var yard = _house.Yard;
            bool found = false;
            var spot = default(Vector3);
            foreach (var (back, across) in FollowSpots)
            {
                var p = me - ahead * back + right * (across * side);
                p.x = Mathf.Clamp(p.x, yard.min.x + 0.9f, yard.max.x - 0.9f);
                p.z = Mathf.Clamp(p.z, yard.min.z + 0.9f, yard.max.z - 0.9f);
                p.y = _house.GroundAt(p);
                if (StandsClear(p) && WalksClear(_keeper.Feet, p))
                {
                    spot = p;
                    found = true;
                    break;
                }
            }
            var look = me - (found ? spot : _keeper.Feet);
            look.y = 0f;
            float yaw = look.sqrMagnitude > 0.01f ? Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg : _keeper.transform.eulerAngles.y;
            // With no free spot, or already within CrateIn of the chosen one, he stays put and,
            // once his walk is done, turns to face the player.
            if (!found || Flat(spot - _keeper.Feet) < CrateIn)
            {
                if (_keeper.Arrived) _keeper.TurnTo(yaw, 0.6f);
                return;
            }
            // A target within 0.35 of the last one is not re-sent while he is still walking, so
            // small moves by the player don't restart his path.
            if (Flat(spot - _followTo) < 0.35f && !_keeper.Arrived) return;
            _followTo = spot;
            float far = Flat(spot - _keeper.Feet);
            // Speed grows with the distance: 5 away walks at 2.4, 3 away at 1.8, and 1.5 away at
            // 1.3.
            _keeper.Walk(new[] { spot }, far > 4f ? 2.4f : far > 2f ? 1.8f : 1.3f, yaw);
        }

        /// <summary>
        /// A spot is free when a 0.32-radius capsule from 0.45 to 1.5 above it touches only
        /// colliders that Ours accepts. Layer 2 (Unity's Ignore Raycast) and triggers are left out.
        /// </summary>
        bool StandsClear(Vector3 feet)
        {
            int n = Physics.OverlapCapsuleNonAlloc(feet + Vector3.up * 0.45f, feet + Vector3.up * 1.5f, 0.32f,
                _followOver, ~(1 << 2), QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
                if (!Ours(_followOver[i])) return false;
            return true;
        }

        /// <summary>
        /// The straight path is clear when 0.25-radius sphere casts at 0.5 and 1.3 above the start
        /// hit only colliders that Ours accepts. Paths shorter than 0.05 count as clear.
        /// </summary>
        bool WalksClear(Vector3 from, Vector3 to)
        {
            var dir = to - from;
            dir.y = 0f;
            float d = dir.magnitude;
            if (d < 0.05f) return true;
            dir /= d;
            foreach (float h in new[] { 0.5f, 1.3f })
            {
                int n = Physics.SphereCastNonAlloc(from + Vector3.up * h, 0.25f, dir, _followHits, d,
                    ~(1 << 2), QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                    if (!Ours(_followHits[i].collider)) return false;
            }
            return true;
        }

        /// <summary>
        /// Colliders that don't block a keeper spot: null, anything under the player, the keeper or
        /// the crate, and any non-kinematic rigidbody.
        /// </summary>
        bool Ours(Collider c)
        {
            if (c == null) return true;
            var t = c.transform;
            if (_motor != null && t.IsChildOf(_motor.transform)) return true;
            if (_keeper != null && t.IsChildOf(_keeper.transform)) return true;
            if (_crate != null && t.IsChildOf(_crate)) return true;
            return c.attachedRigidbody != null && !c.attachedRigidbody.isKinematic;
        }

        /// <summary>
        /// Counts one slab taken and shows only the first childCount minus taken cuts, but at least
        /// one. With 4 cuts, 3 taken leaves one showing, and 4 or more taken still leaves one.
        /// </summary>
        void CutTaken()
        {
            _cutsTaken++;
            if (_crateSlabs == null) return;
            int left = Mathf.Max(1, _crateSlabs.childCount - _cutsTaken);
            for (int i = 0; i < _crateSlabs.childCount; i++)
                _crateSlabs.GetChild(i).gameObject.SetActive(i < left);
        }

        /// <summary>
        /// Starts the spill when the keeper loses the box, and marks it spilled so he won't pick it
        /// up again. The target pose has the crate's local z pointing down and its open top facing
        /// the old forward, with a random roll of up to 14°. It sits 0.3 ahead on the ground, half
        /// the crate's z depth up, because it lies on that face.
        /// </summary>
        void DropBox(string why)
        {
            if (_crate == null || _crateAt != CrateAt.Keeper) return;
            _crateAt = CrateAt.Down;
            _boxT = -1f;
            _spilled = true;
            var fwd = _crate.forward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.forward;
            fwd.Normalize();
            _spillFrom = _crate.position;
            _spillRot = _crate.rotation;
            _spillRotTo = Quaternion.LookRotation(Vector3.down, fwd) * Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(-14f, 14f));
            _spillTo = Ground(_spillFrom + fwd * 0.3f) + Vector3.up * (CrateSize.z * 0.5f + 0.012f);
            _spillT = 0f;
            Log("the keeper drops the meat box (" + why + "): it spills");
        }

        /// <summary>
        /// Plays the 0.42 s tip-over. Position follows k², so it drops faster near the end.
        /// Rotation blends by 0.4·√k + 0.6·k², so it turns early. At k = 0.5 the crate has moved a
        /// quarter of the way and turned about 0.43 of the way.
        /// </summary>
        void Spilling(float dt)
        {
            _spillT += dt;
            float k = Mathf.Clamp01(_spillT / 0.42f);
            float fall = k * k;
            _crate.SetPositionAndRotation(Vector3.Lerp(_spillFrom, _spillTo, fall),
                Quaternion.Slerp(_spillRot, _spillRotTo, Mathf.Sqrt(k) * 0.4f + fall * 0.6f));
            SwingReplay.Touch(_crate);
            if (k < 1f) return;
            _spillT = -1f;
            SwingSfx.Scene("case_bump", _spillTo, 0.9f, 7f, 22000f);
            SwingSfx.Scene("impact_flesh", _spillTo, 0.6f, 6f, 22000f);
            // On landing, the cuts move out of the crate into their own object and are laid in a
            // line from the crate's mouth. They are spaced 0.28 apart plus up to 0.15 at random,
            // and spread up to 0.35 to either side. Cuts that CutTaken hid are shown again.
            if (_crateSlabs == null) return;
            _spill = new GameObject("The spilled feed~nomerge").transform;
            var mouth = _crate.TransformPoint(new Vector3(0f, CrateSize.y * 0.5f, 0f));
            var out_ = mouth - _crate.position;
            out_.y = 0f;
            out_ = out_.sqrMagnitude > 0.0001f ? out_.normalized : Vector3.forward;
            var across = Vector3.Cross(Vector3.up, out_);
            int n = 0;
            // The loop counts down because SetParent removes each cut from _crateSlabs, and
            // indexes below the removed one stay valid.
            for (int i = _crateSlabs.childCount - 1; i >= 0; i--)
            {
                var cut = _crateSlabs.GetChild(i);
                bool shown = cut.gameObject.activeSelf;
                cut.SetParent(_spill, true);
                if (!shown) cut.gameObject.SetActive(true);
                var p = mouth + out_ * (0.2f + 0.28f * n + UnityEngine.Random.Range(0f, 0.15f)) + across * UnityEngine.Random.Range(-0.35f, 0.35f);
                p = Ground(p) + Vector3.up * 0.045f;
                cut.SetPositionAndRotation(p, Quaternion.Euler(UnityEngine.Random.Range(-6f, 6f), UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(-6f, 6f)));
                n++;
            }
            SwingReplay.Adopt(_spill.gameObject);
        }

        // ---------------------------------------------------------------- range and the keeper's calls

        void Range(Vector3 me)
        {
            // Range isn't enforced before the walk, after the pass, while a cutscene plays or
            // without the back house.
            if (_beat == Beat.Depot || _beat == Beat.Drive || _beat == Beat.Passed || _beat == Beat.Off
                || _film != null || _house == null) return;
            if (_abandonFn == null) _abandonFn = Abandon;
            // During the hunt, the distance is measured to the nearest loose animal and checked
            // against HuntRange. gap stays 0 when none is found. Otherwise the flat distance to
            // the yard centre is checked against SiteRange.
            if (_beat == Beat.Hunt)
            {
                float gap = 0f;
                Vector3 at; SwingStoryZooBeasts.Who who;
                if (_beasts != null && _beasts.Nearest(me, out at, out who)) gap = Flat(me - at);
                SwingMissionRange.Stay("The zoo delivery", gap, HuntRange, "GET BACK TO THE HUNT", _abandonFn);
                return;
            }
            SwingMissionRange.Stay("The zoo delivery", Flat(me - _house.Yard.center), SiteRange,
                "RETURN TO THE ZOO", _abandonFn);
        }

        /// <summary>
        /// Called by SwingMissionRange when the player stays out of range. It rewinds to the
        /// current stage's start through Again.
        /// </summary>
        void Abandon()
        {
            Log("abandoned (out of its range): stage " + _stage + " as it began");
            SwingToast.Say("DELIVERY ABANDONED", SwingUI.DangerC, 3.5f);
            Again();
        }

        /// <summary>
        /// Names the compass sector of a flat direction, with +z as north and +x as east. The angle
        /// is shifted 22.5° so each name covers ±22.5° around its axis. For (1, 0, 0): 90 + 22.5 =
        /// 112.5, divided by 45 gives 2.5, which truncates to 2, east.
        /// </summary>
        static string Side(Vector3 d)
        {
            switch ((int)(Mathf.Repeat(Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg + 22.5f, 360f) / 45f) & 7)
            {
                case 0: return "north";
                case 1: return "north-east";
                case 2: return "east";
                case 3: return "south-east";
                case 4: return "south";
                case 5: return "south-west";
                case 6: return "west";
                default: return "north-west";
            }
        }

        /// <summary>
        /// Lets the keeper tell the player roughly where the nearest loose animal is, naming the
        /// animal's habitat and the compass side of the yard, and points him at it for 3.2 s. It
        /// also lowers the arm once that time is up, even when no call is due.
        /// </summary>
        void KeeperCall(Vector3 me)
        {
            // his arm comes back down when the line's time is gone
            if (_pointUntil >= 0 && Time.time > _pointUntil)
            {
                _pointUntil = -1;
                if (_keeper != null && !_keeper.Down) _keeper.AimAt(null, 0.3f);
            }
            if (!KeeperCalls || _beasts == null || _house == null || Time.time < _callAt) return;
            if (_keeper == null || _keeper.Down) return;
            if (Flat(me - _house.Yard.center) > CallReach) return;
            // Calls wait for a quiet spell: 9 s since the last dart or loose-count change before
            // the first call, 20 s before later ones, and at least 24 s between calls.
            if (Time.time - _lastDart < (_called ? 20f : 9f)) return;
            Vector3 at; SwingStoryZooBeasts.Who who;
            if (!_beasts.Nearest(me, out at, out who)) return;
            _called = true; _callAt = Time.time + 24f;
            var dir = Side(at - _house.Yard.center);
            // The compass word is inserted as is for the crocodile. The lion and silverback lines
            // start a sentence with it, so its first letter is capitalised.
            string say = who == SwingStoryZooBeasts.Who.Crocodile
                ? "The crocodile went for the water, " + dir + ". It'll be lying still."
                : who == SwingStoryZooBeasts.Who.Lion
                    ? "The lion's out on the open ground. " + char.ToUpperInvariant(dir[0]) + dir.Substring(1) + " of the yard."
                    : "The big one's up on the roofs. " + char.ToUpperInvariant(dir[0]) + dir.Substring(1) + " side.";
            SwingSubtitle.Say("THE KEEPER", say, 3.6f, false);
            if (_keeper != null)
            {
                _pointAt = at;
                if (_pointFn == null) _pointFn = () => _pointAt;
                _keeper.TurnTo(at);
                _keeper.AimAt(_pointFn, 0.4f);
                _pointUntil = Time.time + 3.2f;
            }
            Log("the keeper calls: " + say);
        }

        /// <summary>
        /// Two-point path for the keeper's walk to cover: first a point 2.6 toward -z of it, then
        /// the cover itself.
        /// </summary>
        Vector3[] CoverWay()
        {
            return new[] { _house.KeeperCover + Vector3.back * 2.6f, _house.KeeperCover };
        }

        /// <summary>
        /// Watches a downed keeper. A dead keeper fails the mission once, while it is running. A
        /// living one, asleep from a dart or otherwise, is replaced after KeeperOut seconds. Once
        /// he is up again, the down time and the dead flag are cleared.
        /// </summary>
        void KeeperStep(Vector3 me)
        {
            if (_keeper == null || _house == null) return;
            if (!_keeper.Down) { _keeperDownAt = -1; _keeperDead = false; return; }
            if (_keeper.DownDead)
            {
                if (!_keeperDead)
                {
                    _keeperDead = true;
                    Log("the keeper is dead");
                    if (Running) SwingStoryGuide.MissionFailed("YOU KILLED THE KEEPER");
                }
                return;
            }
            // The down time is taken once per fall, and any pointing ends at once.
            if (_keeperDownAt < 0) { _keeperDownAt = Time.time;
                _pointUntil = -1; // nobody is pointing at an empty room
                Log(SwingSedation.Asleep(_keeper)
                    ? "the keeper is down, asleep from a dart: no calls; up again in " + KeeperOut.ToString("0") + " s, out of his sight"
                    : "the keeper is down"); }
            if (Time.time - _keeperDownAt < KeeperOut) return;
            var body = _keeper.Body;
            // He is only replaced while the player is 45 or more away or can't see the body, so
            // the swap is never in view.
            if (Flat(me - body) < 45f && SwingJobUnseen.Seen(body)) return;
            KeeperUp("has come round");
        }

        /// <summary>
        /// Replaces the keeper with a fresh one from the cast dresser. The old object is destroyed
        /// first. The new one stands at his cover facing CoverYaw from the Break beat on, and at
        /// his mark otherwise. If the dresser or look isn't ready, _keeper stays null until Cast
        /// makes one.
        /// </summary>
        void KeeperUp(string why)
        {
            if (_keeper != null) { Destroy(_keeper.gameObject); _keeper = null; }
            _keeperDownAt = -1; _keeperDead = false;
            if (_cast == null || _look == null || !_look.Ready || _house == null) return;
            bool behind = _beat == Beat.Break || _beat == Beat.Hunt || _beat == Beat.Passed;
            _keeper = _cast.Make(_look, "The keeper",
                behind ? _house.KeeperCover : _house.KeeperMark,
                behind ? CoverYaw : _house.KeeperYaw);
            // noPickUp is set for the Feed beat here, and Update narrows it to while a pen is
            // still unfed.
            if (_keeper != null) _keeper.noPickUp = _beat == Beat.Feed;
            if (_keeper != null && _motor != null) _keeper.LookAt(_motor.transform, 0f, 75f);
            Log("the keeper " + why + ": up at " + (behind ? "his cover" : "his mark"));
        }

        // ---------------------------------------------------------------- the mission

        public static bool Running => _it != null && _it._beat != Beat.Off && _it._beat != Beat.Passed;

        /// <summary>
        /// Clears the static at subsystem registration, so a play session that starts without a
        /// domain reload doesn't keep a destroyed instance.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh()
        {
            _it = null;
        }

        /// <summary>
        /// Returns the instance, creating it on a new object kept across scene loads if there is
        /// none.
        /// </summary>
        static SwingStoryZooDelivery It()
        {
            if (_it != null) return _it;
            var go = new GameObject("~SwingStoryZooDelivery");
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingStoryZooDelivery>();
            return _it;
        }

        static void Log(string s)
        {
            Debug.Log("[SWING] zoo delivery · " + s);
        }

        /// <summary>
        /// Horizontal length, ignoring height: (3, 10, 4) gives 5.
        /// </summary>
        static float Flat(Vector3 d)
        {
            return new Vector2(d.x, d.z).magnitude;
        }

        /// <summary>
        /// Smoothstep on a clamped 0–1 input: 0.5 gives 0.25 × (3 − 1) = 0.5, and 0.25 gives 0.0625
        /// × 2.5 ≈ 0.156.
        /// </summary>
        static float Smooth(float k)
        {
            k = Mathf.Clamp01(k);
            return k * k * (3f - 2f * k);
        }

        /// <summary>
        /// Starts the mission afresh: Clear wipes any earlier run, then play begins at the depot if
        /// FromTheDepot is set and the depot exists, otherwise on the road.
        /// </summary>
        public static void Enter()
        {
            var it = It();
            it.Clear(true);
            it._beat = FromTheDepot && SwingDepot.Built && SwingDepot.Instance != null ? Beat.Depot : Beat.Drive;
            it._stage = 0;
            it._t = it._beatT = 0f;
            Log("begun: " + (it._beat == Beat.Depot ? "the zoo's feed, at the depot" : "deliver to the zoo"));
        }

        /// <summary>
        /// Per-frame entry point. It returns false when there is no instance; otherwise it returns
        /// Step's result.
        /// </summary>
        public static bool Tick(Vector3 me)
        {
            return _it != null && _it.Step(me);
        }

        /// <summary>
        /// Moves the player to the story guide's respawn point and facing when one is given, then
        /// rewinds to the current stage.
        /// </summary>
        public static void Retry()
        {
            if (_it == null) return;
            var it = _it;
            if (it._motor != null && SwingStoryGuide.Respawn(out var at, out var yaw))
            {
                SwingFastTravel.ToSpot(it._motor, at, out string _);
                it._motor.FaceYaw(yaw);
            }
            it.Again();
        }

        /// <summary>
        /// Stops the mission at once: everything is cleared and the beat set to Off.
        /// </summary>
        public static void Strike()
        {
            if (_it != null)
            {
                _it.Clear(true);
                _it._beat = Beat.Off;
            }
        }

        /// <summary>
        /// Advances the mission by one frame. It looks up the player's components lazily, keeps the
        /// back house, cast, hour and sound going, then runs the current beat's Step method. It
        /// returns true only from the Passed beat, 5.1 s after the pass card starts; every other
        /// path returns false.
        /// </summary>
        bool Step(Vector3 me)
        {
            if (_beat == Beat.Off) return false;
            // Recorded so PassedTail can tell whether Tick is still being called.
            _tickFrame = Time.frameCount;
            if (_motor == null)
            {
                _motor = FindFirstObjectByType<SwingPlayerMotor>();
                if (_motor == null) return false;
            }
            if (_combat == null) _combat = _motor.GetComponent<SwingCombat>();
            if (_gun == null) _gun = _motor.GetComponent<SwingGunner>();
            float dt = Time.deltaTime;
            _t += dt;
            _beatT += dt;
            // The back house is ensured and re-read every frame, because later calls dereference
            // _house.
            SwingZooBackHouse.Ensure();
            _house = SwingZooBackHouse.It;
            bool planned = SwingZooBackHouse.Planned && _house != null;
            if (planned) Cast(me);
            // Hour and Sound run in every beat, the passed one included, so the dusk can be given
            // back and the closing mood plays.
            Hour(dt);
            Sound(me);
            if (_beat == Beat.Passed) return StepPassed();
            // The crate is kept in the truck before the depot check, so it exists as soon as the
            // drive begins.
            if (_beat == Beat.Drive || _beat == Beat.Crate) KeepCrateAboard();
            if (_beat == Beat.Depot)
            {
                StepDepot(me);
                return false;
            }
            if (!planned)
            {
                SwingHud.Objective("DELIVER TO THE ZOO", SwingHud.Pri.Story, SwingStoryGuide.Directive);
                return false;
            }
            // While the player is dead nothing advances. The first frame he is alive again rewinds
            // to the stage's start.
            if (SwingPlayerDamage.Dead)
            {
                _wasDead = true;
                return false;
            }
            if (_wasDead)
            {
                _wasDead = false;
                Again();
                return false;
            }
            // While a cutscene runs, only its own events advance. In the Break beat the pen doors
            // keep opening under the hand-over. When SwingCutscene.Playing goes false, the
            // matching end handler runs here as well. Each handler clears its flag before acting,
            // so a second call does nothing.
            if (_film != null)
            {
                if (_beat == Beat.Break) StepDoors();
                if (_wire)
                {
                    StepWire(dt);
                    if (!SwingCutscene.Playing) WireEnd();
                }
                else if (_handOver)
                {
                    StepHandOver(dt);
                    if (!SwingCutscene.Playing) HandOverEnd();
                }
                else if (!SwingCutscene.Playing) FilmEnd();
                return false;
            }
            Range(me);
            // The keeper's fall and recovery are only watched from the walk on.
            if (_beat >= Beat.Walk) KeeperStep(me);
            switch (_beat)
            {
                case Beat.Drive: StepDrive(me); break;
                case Beat.Crate: StepCrate(me); break;
                case Beat.Walk: StepWalk(me); break;
                case Beat.Feed: StepFeed(me, dt); break;
                case Beat.Break: StepBreak(me); break;
                case Beat.Hunt: StepHunt(me); break;
            }
            return false;
        }

        /// <summary>
        /// Changes the beat and restarts _beatT. Beat-local timers such as the door openings and
        /// the Break's 4 s and 11 s limits count from here.
        /// </summary>
        void Go(Beat b)
        {
            _beat = b;
            _beatT = 0f;
            Log("beat: " + b);
        }

        /// <summary>
        /// Prepares the keeper and the animals while the back house is planned. The dresser and the
        /// keeper's look are made once. The animals are made once the house is Ready, with their
        /// glass-hit and killed callbacks and eye shine. The keeper is made only where the player
        /// can't watch him appear.
        /// </summary>
        void Cast(Vector3 me)
        {
            if (_cast == null)
            {
                // A fixed outfit for the keeper, built from the default skin with its extra parts
                // cleared.
                _cast = new SwingCastDresser(HuntWord);
                var skin = SwingCharacterSkin.Default();
                skin.outfitPreset = 15;
                skin.skinColor = "#8C5C40";
                skin.parts.Clear();
                skin.facialHair = 1;
                skin.facialHairColor = "#9C9893";
                _look = _cast.Want(skin);
            }
            if (!SwingZooBackHouse.Ready) return;
            if (_beasts == null)
            {
                _beasts = SwingStoryZooBeasts.Make(_house, transform);
                if (_beasts != null)
                {
                    _beasts.onGlassHit = GlassHit;
                    _beasts.onKilled = w =>
                    {
                        // Killing any animal fails a running mission.
                        if (Running) SwingStoryGuide.MissionFailed("YOU KILLED THE " + Name(w));
                    };
                    Eyes();
                }
            }
            if (_keeper == null && _look != null && _look.Ready)
            {
                // The keeper is made when the player is more than 45 from his mark or the mark is
                // out of sight.
                if (Flat(me - _house.KeeperMark) > 45f || !SwingJobUnseen.Seen(_house.KeeperMark))
                {
                    _keeper = _cast.Make(_look, "The keeper", _house.KeeperMark, _house.KeeperYaw);
                    if (_keeper != null) _keeper.noPickUp = _beat == Beat.Feed;
                    if (_keeper != null && _motor != null) _keeper.LookAt(_motor.transform, 0f, 75f);
                }
            }
        }

        /// <summary>
        /// Capitalised name for the fail message. Any animal that isn't the silverback or the lion
        /// is named the crocodile.
        /// </summary>
        static string Name(SwingStoryZooBeasts.Who w)
        {
            switch (w)
            {
                case SwingStoryZooBeasts.Who.Silverback: return "SILVERBACK";
                case SwingStoryZooBeasts.Who.Lion: return "LION";
                default: return "CROCODILE";
            }
        }

        /// <summary>
        /// Registers eye shine: cat eyes for the lion and for the fourth pen's animal, the
        /// crocodile through CrocEyes, and fixed crocodile eyes at the third room's eye points. The
        /// third room's water top is passed as a height for the crocodile entries. It is NaN when
        /// the house has fewer than three rooms or, for CrocEyes, once the animals are released.
        /// </summary>
        void Eyes()
        {
            var beasts = _beasts;
            float water = _house.Rooms.Length > 2 ? _house.Rooms[2].water.max.y : float.NaN;
            SwingEyeShine.Add(SwingEyeShine.Cat, () =>
            {
                Vector3 l = default, r = default;
                bool ok = beasts != null && beasts.Eyes(SwingStoryZooBeasts.Who.Lion, out l, out r);
                return (ok, l, r);
            }, float.NaN);
            SwingEyeShine.Add(SwingEyeShine.Cat, () =>
            {
                Vector3 l = default, r = default;
                bool ok = beasts != null && beasts.FourthEyes(out l, out r);
                return (ok, l, r);
            }, float.NaN);
            CrocEyes(_released ? float.NaN : water);
            // The fixed eyes are added once until Clear resets _stillEyes, so repeated calls don't
            // stack them.
            if (!_stillEyes && _house.Rooms.Length > 2)
            {
                _stillEyes = true;
                var eyes = _house.Rooms[2].eyes;
                for (int i = 0; i < eyes.Length; i++)
                    SwingEyeShine.AddStill(SwingEyeShine.Crocodile, eyes[i], 180f + (i * 37 % 50 - 25), 0.11f + i % 3 * 0.02f, water);
            }
        }

        /// <summary>
        /// Swaps the crocodile's eye shine entry for one with the given water height, removing the
        /// previous handle first so only one entry exists.
        /// </summary>
        void CrocEyes(float water)
        {
            var beasts = _beasts;
            if (_crocEyes != null) SwingEyeShine.Remove(_crocEyes);
            _crocEyes = SwingEyeShine.Add(SwingEyeShine.Crocodile, () =>
            {
                Vector3 l = default, r = default;
                bool ok = beasts != null && beasts.Eyes(SwingStoryZooBeasts.Who.Crocodile, out l, out r);
                return (ok, l, r);
            }, water);
        }

        /// <summary>
        /// Darkens the scene when AfterHours is set. The shown hour is moved forward, on a 0–100
        /// scale, until SwingTimeOfDay.LampNight reaches the beat's target. It moves at 2.5 per
        /// second, or 4 from the Break beat on. The real hour is taken once, on the first change,
        /// as the starting point. After the pass, HourBack takes over.
        /// </summary>
        void Hour(float dt)
        {
            if (!AfterHours) return;
            if (_tod == null)
            {
                _tod = FindFirstObjectByType<SwingTimeOfDay>();
                if (_tod == null) return;
            }
            if (_beat == Beat.Passed)
            {
                HourBack(dt);
                return;
            }
            float want = _beat >= Beat.Break ? 0.97f : _beat >= Beat.Crate ? WalkDusk : 0.55f;
            if (SwingTimeOfDay.LampNight >= want) return;
            if (!_borrowed)
            {
                _borrowed = true;
                _hour = _tod.ShownHour;
            }
            // Mathf.Repeat wraps the hour at 100: 99.5 plus 1 shows as 0.5.
            _hour = Mathf.Repeat(_hour + dt * (_beat >= Beat.Break ? 4f : 2.5f), 100f);
            _tod.Show(_hour);
        }

        /// <summary>
        /// Gives the hour back after the pass once the player is beyond SiteRange. The shown hour
        /// runs forward, at most 4 per second, until it is within 0.6 of the real one; then the
        /// override is released. For example, with the real hour at 30 and the shown at 95, gap =
        /// Repeat(−65, 100) = 35, so it catches up in about 8.75 s.
        /// </summary>
        void HourBack(float dt)
        {
            if (!_borrowed || _tod == null) return;
            if (_motor != null && _house != null && Flat(_motor.transform.position - _house.Yard.center) < SiteRange) return;
            float gap = Mathf.Repeat(_tod.GetTOD() - _hour, 100f);
            if (gap < 0.6f)
            {
                _borrowed = false;
                _tod.Show(-1f);
                Log("the hour given back");
                return;
            }
            _hour = Mathf.Repeat(_hour + Mathf.Min(gap, dt * 4f), 100f);
            _tod.Show(_hour);
        }

        /// <summary>
        /// Runs from Update after the pass once Step hasn't run for 3 frames, so the dusk still
        /// returns and the mission is put away even when Tick stops being called.
        /// </summary>
        void PassedTail()
        {
            if (_beat != Beat.Passed || Time.frameCount - _tickFrame < 3 || _motor == null) return;
            Hour(Time.deltaTime);
            // The cage lift only holds the mission open for 150 s after the card's start time.
            bool lifting = _beasts != null && _beasts.Lifting && Time.unscaledTime - _cardAt < 150f;
            if (!_borrowed && !lifting && _house != null && Flat(_motor.transform.position - _house.Yard.center) > HuntRange)
            {
                Clear(false);
                _beat = Beat.Off;
                Log("put away after the pass");
            }
        }

        /// <summary>
        /// The keeper may not be picked up while pens are still to be fed. Outside Feed, or once
        /// every pen is fed, he may be.
        /// </summary>
        void Update()
        {
            if (_keeper != null) _keeper.noPickUp = _beat == Beat.Feed && NextPen() >= 0;
            PassedTail();
        }

        /// <summary>
        /// Chooses the zoo's sound mood from the beat; Off and Drive use the Drive default. Threat
        /// only feeds in during the hunt. Eye shine is set to fully dark inside the rooms from the
        /// Break beat until the pass, to 0.8 inside otherwise, and to 0 outside.
        /// </summary>
        void Sound(Vector3 me)
        {
            var mood = SwingStoryZooSound.Mood.Drive;
            bool inside = _house != null && _house.Rooms.Length != 0 && InWalk(me);
            switch (_beat)
            {
                case Beat.Depot:
                case Beat.Crate:
                    mood = SwingStoryZooSound.Mood.Drive;
                    break;
                case Beat.Walk:
                    mood = inside ? SwingStoryZooSound.Mood.Walk : SwingStoryZooSound.Mood.Street;
                    break;
                case Beat.Film:
                case Beat.Feed:
                    mood = SwingStoryZooSound.Mood.Yard;
                    break;
                case Beat.Break:
                    mood = SwingStoryZooSound.Mood.Dark;
                    break;
                case Beat.Hunt:
                    mood = SwingStoryZooSound.Mood.Hunt;
                    break;
                case Beat.Passed:
                    mood = SwingStoryZooSound.Mood.Done;
                    break;
            }
            SwingStoryZooSound.Step(mood, me, _beasts != null && _beat == Beat.Hunt ? _beasts.Threat : 0f);
            SwingEyeShine.Dark = inside ? (_beat >= Beat.Break && _beat != Beat.Passed ? 1f : 0.8f) : 0f;
        }

        /// <summary>
        /// True when the flat point lies inside any room's inside bounds. The point's height is
        /// replaced with each bound's centre, so only x and z are tested.
        /// </summary>
        bool InWalk(Vector3 me)
        {
            foreach (var room in _house.Rooms)
                if (room != null && room.inside.Contains(new Vector3(me.x, room.inside.center.y, me.z))) return true;
            return false;
        }

        // ---------------------------------------------------------------- depot, drive, crate, walk

        void StepDepot(Vector3 me)
        {
            // Waits at the depot until the player's truck is at it and he is in the truck or
            // within 7 of it, then loads the feed and starts the drive. Without a depot it goes
            // straight to the drive.
            var depot = SwingDepot.Instance;
            var truck = SwingDepot.HisTruck;
            if (depot == null)
            {
                Go(Beat.Drive);
                return;
            }
            // The truck counts as at the depot when inside it or within 30 of its gate.
            bool there = truck != null && truck.root != null
                && (depot.Inside(truck.root.position) || Flat(truck.root.position - depot.Gate) < 30f);
            if (there && (InHisTruck || Flat(me - truck.root.position) < 7f))
            {
                SwingSfx.Scene("case_load", truck.root.position, 0.9f, 10f, 22000f);
                SwingToast.Say("THE ZOO'S FEED IS ABOARD", SwingUI.HeroC, 3f);
                Go(Beat.Drive);
                return;
            }
            SwingHud.Objective(there ? "GET IN YOUR TRUCK" : "COLLECT THE ZOO'S FEED AT PACKAGE DEALS DELIVERY",
                SwingHud.Pri.Story, SwingStoryGuide.Directive);
            SwingMarker.Post((there ? truck.root.position : depot.Gate) + Vector3.up * 3f,
                there ? "YOUR TRUCK" : "PACKAGE DEALS DELIVERY", SwingMarker.Kind.Story, null, true);
        }

        /// <summary>
        /// True only while the player drives the very truck SwingDepot reports as his.
        /// </summary>
        static bool InHisTruck =>
            SwingDriver.Active && SwingDriver.Instance != null && SwingDriver.Instance.Car != null
            && ReferenceEquals(SwingDriver.Instance.Car.truck, SwingDepot.HisTruck);

        /// <summary>
        /// Guides the drive. The branches are tried in order. Arrival needs the truck within Arrive
        /// (16) of the staff door and the player out of it, and moves on to Crate with a
        /// checkpoint. A truck left behind within 200 while the player is over 250 from the door
        /// sends him back to it. Near the door on foot with the truck too far asks him to bring it.
        /// </summary>
        void StepDrive(Vector3 me)
        {
            var truck = SwingDepot.HisTruck;
            bool has = truck != null && truck.root != null;
            float gap = has ? Flat(truck.root.position - _house.TruckStop) : 999f;
            if (has && gap < Arrive && !InHisTruck)
            {
                Go(Beat.Crate);
                // The checkpoint is put on the ground 2.5 behind the truck's tail, facing the
                // truck's yaw.
                SwingStoryGuide.CheckpointHere(Ground(Tail(truck) - truck.root.forward * 2.5f), truck.root.eulerAngles.y);
                return;
            }
            if (has && !InHisTruck && !SwingDriver.Active && Flat(truck.root.position - me) <= 200f && Flat(_house.TruckStop - me) > 250f)
            {
                SwingHud.Objective("BACK TO YOUR TRUCK", SwingHud.Pri.Story, SwingStoryGuide.Directive);
                SwingMarker.Post(truck.root.position + Vector3.up * 3.2f, "YOUR TRUCK", SwingMarker.Kind.Story, null, true);
                return;
            }
            if (Flat(me - _house.TruckStop) < 60f && has && !InHisTruck && gap > Arrive)
            {
                SwingHud.Objective("BRING YOUR TRUCK TO THE STAFF DOOR", SwingHud.Pri.Story, SwingStoryGuide.Directive);
                SwingMarker.Post(truck.root.position + Vector3.up * 3.2f, "YOUR TRUCK", SwingMarker.Kind.Story, null, true);
                return;
            }
            SwingHud.Objective(gap < Arrive ? "PARK BY THE STAFF DOOR" : "DELIVER TO THE ZOO", SwingHud.Pri.Story, SwingStoryGuide.Directive);
            SwingMarker.Post(_house.TruckStop + Vector3.up * 2.4f, "STAFF DOOR", SwingMarker.Kind.Story, null, true);
        }

        /// <summary>
        /// A fixed point behind and above the truck root, in the truck's own space, where the feed
        /// is unloaded.
        /// </summary>
        static Vector3 Tail(SwingVan truck)
        {
            return truck.root.TransformPoint(new Vector3(0f, 1.2f, -4.1023664f));
        }

        /// <summary>
        /// Moves a point down onto the city ground, probing from 1.5 above it. The coordinates are
        /// scaled by U for the lookup and the height divided back.
        /// </summary>
        static Vector3 Ground(Vector3 p)
        {
            p.y = SwingCityBoxes.GroundHeightAt(p.x * U, p.z * U, (p.y + 1.5f) * U) / U;
            return p;
        }

        /// <summary>
        /// Unloads the feed. It waits for the player to use the hotspot at the truck's back, then
        /// plays the roll-out and goes to Walk once the crate is fully in his arms. If the truck is
        /// driven or moves more than 22 from the staff door before the roll-out, it returns to the
        /// drive.
        /// </summary>
        void StepCrate(Vector3 me)
        {
            // The dart gun is hung on its hook this early, so it is already there when the
            // hand-over plays.
            HangDartGun();
            var truck = SwingDepot.HisTruck;
            if (truck == null || truck.root == null)
            {
                Go(Beat.Drive);
                return;
            }
            if (!_rolled && (InHisTruck || Flat(truck.root.position - _house.TruckStop) > 22f))
            {
                Go(Beat.Drive);
                return;
            }
            var tail = Tail(truck);
            // Until the hotspot is used, only the hotspot, objective and marker run. Using it
            // stores the start time and plays the load sound.
            if (_rollAt < 0f && !_rolled)
            {
                if (_backSpot == null)
                    _backSpot = SwingStoryDamHotspot.Make(transform, "The truck's back (the zoo's feed)",
                        () => "TAKE THE FEED OUT",
                        () => _beat == Beat.Crate && _rollAt < 0f && !_rolled && !SwingDriver.Active,
                        () =>
                        {
                            _rollAt = Time.time;
                            var his = SwingDepot.HisTruck;
                            if (his != null && his.root != null) SwingSfx.Scene("case_load", Tail(his), 0.8f, 8f, 22000f);
                        }, 2.8f);
                _backSpot.Root = truck.root;
                _backSpot.Outline = truck.root;
                _backSpot.Place(tail, new Vector3(2.6f, 2.4f, 2.6f));
                SwingHud.Objective("TAKE THE FEED OUT OF YOUR TRUCK", SwingHud.Pri.Story, SwingStoryGuide.Directive);
                SwingMarker.Post(tail + Vector3.up * 1.6f, "THE FEED", SwingMarker.Kind.Story, null, true);
                return;
            }
            // Roll-out timeline from the use: the doors swing open over 0.55 s, the second lagging
            // 0.08 s. The crate goes into the player's arms at 0.75 s, and _rollAt clears at 1.6
            // s.
            if (_rollAt >= 0f)
            {
                float t = Time.time - _rollAt;
                if (_crate == null)
                {
                    MakeCrate(truck.root.position, truck.root.eulerAngles.y);
                    _crate.SetParent(truck.root, false);
                    _crate.localPosition = new Vector3(0f, 1.1242603f + CrateSize.y * 0.5f, -2.9523666f);
                }
                truck.SetDoors(1.32f * Smooth(t / 0.55f), 1.32f * Smooth((t - 0.08f) / 0.55f));
                if (t > 0.75f && !_rolled)
                {
                    _rolled = true;
                    TakeCrate();
                    Log("the crate of feed out of his truck, in his arms");
                }
                if (t > 1.6f) _rollAt = -1f;
            }
            // Walk begins only once the TakeFor lift has ended, so a crate still blending isn't
            // treated as carried.
            if (_rolled && _crateAt == CrateAt.Carried && _takeT < 0f) Go(Beat.Walk);
        }

        /// <summary>
        /// Runs the carry through the animal rooms to the keeper. It scares each of the first three
        /// rooms' animals once as the player enters. It sets the crate down and plays the keeper's
        /// cutscene within 2.6 of the crate mark. A lost crate sends play back to the Crate beat to
        /// unload again.
        /// </summary>
        void StepWalk(Vector3 me)
        {
            if (_crate == null)
            {
                _rolled = false;
                _rollAt = -1f;
                Go(Beat.Crate);
                return;
            }
            for (int i = 0; i < _house.Rooms.Length && i < 3; i++)
            {
                var room = _house.Rooms[i];
                if (_scared[i] || room == null) continue;
                // Entry needs the player's x and z inside the room and his height within the
                // room's half-height plus 2.5 of its centre.
                if (room.inside.Contains(new Vector3(me.x, room.inside.center.y, me.z))
                    && Mathf.Abs(me.y - room.inside.center.y) < room.inside.extents.y + 2.5f)
                {
                    _scared[i] = true;
                    if (_beasts != null) _beasts.Scare((SwingStoryZooBeasts.Who)i);
                    Log("the walk: " + room.name);
                }
            }
            if (_crateAt == CrateAt.Carried && Flat(me - _house.CrateMark) < 2.6f)
            {
                SetCrateDown(_house.CrateMark, _house.KeeperYaw + 90f);
                PlayFilm();
                return;
            }
            if (_crateAt != CrateAt.Carried)
            {
                SwingHud.Objective("PICK UP THE FEED", SwingHud.Pri.Story, SwingStoryGuide.Directive);
                SwingMarker.Post(_crate.position + Vector3.up * 1.2f, "THE FEED", SwingMarker.Kind.Story, null, true);
                return;
            }
            SwingHud.Objective("TAKE THE FEED TO THE KEEPER", SwingHud.Pri.Story, SwingStoryGuide.Directive);
            // The marker points at the crate mark once the player is in a room, near the door, or
            // more than 2 past the door along z; before that it points at the staff door.
            var to = InWalk(me) || Flat(me - _house.Door) < 3f || me.z > _house.Door.z + 2f ? _house.CrateMark : _house.Door;
            SwingMarker.Post(to + Vector3.up * 1.8f, to == _house.Door ? "STAFF DOOR" : "THE KEEPER", SwingMarker.Kind.Story, null, true);
        }

        /// <summary>
        /// Plays the glass-hit sound, louder for the silverback, and shakes the camera when the
        /// player is close. Strength falls linearly from 1 at 2 away to 0 at 16 away: at 9 away, k
        /// = 1 − 7/14 = 0.5, a shake of 0.375 plus a rumble since k &gt; 0.3.
        /// </summary>
        void GlassHit(SwingStoryZooBeasts.Who who, Vector3 at)
        {
            SwingStoryZooSound.GlassHit(at, who == SwingStoryZooBeasts.Who.Silverback ? 1.3f : 1.15f);
            if (_motor == null) return;
            float d = (at - _motor.transform.position).magnitude;
            float k = Mathf.Clamp01(1f - (d - 2f) / 14f);
            if (k <= 0f) return;
            if (_combat != null) _combat.RaiseShake(0.75f * k);
            if (k > 0.3f) SwingRumble.Strike(true);
            Log(string.Format("the glass takes the {0}'s hit, {1:0.0} m from him", Name(who).ToLowerInvariant(), d));
        }

        // ---------------------------------------------------------------- the keeper's film and the feed

        void PlayFilm()
        {
            // Plays the keeper's two-shot cutscene: a shot of the keeper's face while he speaks
            // his line, then the feed crate seen from beyond it, looking toward the nearest pen
            // gate. FilmEnd runs when it ends and moves on to the feeding.
            Go(Beat.Film);
            var shots = new List<SwingCutscene.Shot>();
            var cues = new List<SwingCutscene.Cue>();
            var lines = new List<SwingCutscene.Line>();
            var ink = new Color(0.86f, 0.84f, 0.74f);
            var mark = _house.KeeperMark;
            var face = mark + Vector3.up * 1.55f;
            var toHim = _motor.transform.position - mark;
            toHim.y = 0f;
            // When the player stands within 0.5 of the mark, the keeper's facing is used instead.
            if (toHim.sqrMagnitude < 0.25f) toHim = Quaternion.Euler(0f, _house.KeeperYaw, 0f) * Vector3.forward;
            toHim.Normalize();
            var side = Vector3.Cross(Vector3.up, toHim);
            SwingJobs.FilmSay(cues, lines, 0.7f, "zoo_keeper_hungry", "THE KEEPER",
                "I've never seen them this hungry. Here, help me out, would ya.", ink, out float said);
            // The first shot lasts from 0 to 0.7 s of lead-in plus the line's length plus 0.5 s.
            // The crate shot follows for 2.8 s.
            float first = 0.7f + said + 0.5f;
            var one = SwingJobs.FilmShot(0f, first, mark + toHim * 2.9f + side * 1.1f + Vector3.up * 1.55f, face, 34f, "THE KEEPER", () => face);
            one.eyeTo = Vector3.Lerp(one.eye, face, 0.16f);
            shots.Add(one);

            var crate = _house.CrateMark + Vector3.up * (CrateSize.y + 0.02f);
            // The nearest gate among the first three rooms frames the crate shot. With no rooms, a
            // point 6 toward the player stands in.
            int near = 0;
            float best = float.MaxValue;
            for (int i = 0; i < _house.Rooms.Length && i < 3; i++)
            {
                float d = Flat(_house.Rooms[i].gateOut - _house.CrateMark);
                if (d < best)
                {
                    best = d;
                    near = i;
                }
            }
            var gate = _house.Rooms.Length != 0 ? _house.Rooms[near].gateOut + Vector3.up * 1.2f : crate + toHim * 6f;
            var away = crate - gate;
            away.y = 0f;
            away.Normalize();
            var eye = crate + away * 2.4f + Vector3.Cross(Vector3.up, away) * 0.6f + Vector3.up * 0.6f;
            var look = crate - away * 3f + Vector3.up * 0.55f;
            var two = SwingJobs.FilmShot(first, 2.8f, eye, look, 38f, "THE FEED", () => crate);
            two.eyeTo = Vector3.Lerp(two.eye, crate, 0.1f);
            shots.Add(two);

            if (_keeper != null)
            {
                _keeper.TurnTo(Mathf.Atan2(toHim.x, toHim.z) * Mathf.Rad2Deg, 0.01f);
                _keeper.LookAt(mark + toHim * 2.9f + side * 0.2f + Vector3.up * 1.6f, 0f, 75f);
            }
            // Anything the player holds is dropped before the cutscene.
            SwingCarry.DropThing();
            _film = SwingCutscene.Play("THE ZOO DELIVERY", shots, cues, lines, () => face, FilmEnd, null)
                .Fades(0.3f, 0.3f).Exposed();
            Log("the keeper's film");
        }

        /// <summary>
        /// Ends the keeper's cutscene. Only in the Film beat does it set the checkpoint to stage 1,
        /// start the feeding, open the crate and place the checkpoint 1.6 behind the crate mark,
        /// away from the keeper, facing his yaw plus 180.
        /// </summary>
        void FilmEnd()
        {
            _film = null;
            if (_beat != Beat.Film) return;
            _stage = 1;
            Go(Beat.Feed);
            OpenCrate();
            SwingStoryGuide.CheckpointHere(Ground(_house.CrateMark + (_house.KeeperMark - _house.CrateMark).normalized * -1.6f),
                _house.KeeperYaw + 180f);
        }

        /// <summary>
        /// Runs the feeding. The crate is made open at its mark if missing, the keeper picks it up
        /// and follows, and a hotspot on the crate gives slabs. A marker shows the crate while the
        /// player's hands are empty, or the unfed pens (the next one highlighted) while he holds
        /// something. After three pens, the outage starts.
        /// </summary>
        void StepFeed(Vector3 me, float dt)
        {
            StepSlab(dt);
            if (_crate == null)
            {
                MakeCrate(_house.CrateMark + Vector3.up * CrateSize.y * 0.5f, _house.KeeperYaw + 90f);
                _crateAt = CrateAt.Down;
                OpenCrate();
            }
            // The keeper only goes for a crate lying whole on the ground.
            if (_crateAt == CrateAt.Down && !_spilled && _spillT < 0f) KeeperGetsBox();
            KeeperFollow(me);
            var at = _crate.position;
            bool carried = _crateAt == CrateAt.Keeper;
            // The slab hotspot is made once. Its condition refuses while anything is held, a slab
            // is still out, the power has been cut, or the crate is spilling.
            if (_slabSpot == null)
                _slabSpot = SwingStoryDamHotspot.Make(transform, "The crate of feed",
                    () => "TAKE A SLAB",
                    () => _beat == Beat.Feed && !SwingCarry.HoldingThing && _slab == null && !_zapped && _spillT < 0f,
                    TakeSlab, 2.4f);
            _slabSpot.Root = _crate;
            _slabSpot.Outline = _crate;
            // The hotspot box is taller and centred on the crate while the keeper carries it, and
            // raised 0.3 over a crate on the ground.
            _slabSpot.Place(carried ? at : at + Vector3.up * 0.3f,
                carried ? new Vector3(1.8f, 1.9f, 1.8f) : new Vector3(1.6f, 1.4f, 1.6f));
            // The objective text is rebuilt only when the fed count changes.
            if (_fedN != _sayN)
            {
                _sayN = _fedN;
                _say = "FEED THE ANIMALS  ·  " + _fedN + " OF 4";
            }
            SwingHud.Objective(_say, SwingHud.Pri.Story, SwingStoryGuide.Directive);
            if (!SwingCarry.HoldingThing && _slab == null)
            {
                SwingMarker.Post(at + Vector3.up * (carried ? 0.9f : 1.1f), "THE FEED", SwingMarker.Kind.Story, null, false);
            }
            else
            {
                for (int i = 0; i < 4; i++)
                {
                    var pen = Pen(i);
                    if (pen != null && !_fed[i])
                        SwingMarker.Post(pen.feed + Vector3.up * 3.2f, "FEED", SwingMarker.Kind.Place, null, i == NextPen());
                }
            }
            // The outage starts once, after three pens are fed, when the player holds something or
            // 8 s pass without a slab landing. The wire cutscene is used when it can be set up.
            // Otherwise the monkey goes for the fuse box and _zapped is set when it is done, or at
            // once without animals.
            if (_fedN >= 3 && !_zapAsked && (SwingCarry.HoldingThing || (_beatT > 0f && Time.time - _lastDart > 8f)))
            {
                _zapAsked = true;
                if (PlayWire())
                {
                    Log("the monkey on the wire: the outage's film");
                }
                else
                {
                    if (_beasts != null) _beasts.Monkey(() => _zapped = true);
                    else _zapped = true;
                    Log("the monkey goes for the fuse box");
                }
            }
            // Once zapped, Break runs from here (without a spark of its own) and the beat leaves
            // Feed.
            if (_zapped) Break(false);
        }

        /// <summary>
        /// Pen by index: 0–2 are the house's rooms (null past the room count), and any index of 3
        /// or more is the fourth pen.
        /// </summary>
        SwingZooBackHouse.Room Pen(int i)
        {
            if (i >= 3) return _house.Fourth;
            if (i >= _house.Rooms.Length) return null;
            return _house.Rooms[i];
        }

        /// <summary>
        /// First unfed pen that exists, or -1 when every existing pen is fed.
        /// </summary>
        int NextPen()
        {
            for (int i = 0; i < 4; i++)
                if (!_fed[i] && Pen(i) != null) return i;
            return -1;
        }

        /// <summary>
        /// Puts a new slab of meat into the player's hands, starting just above the crate, with
        /// this mission's throw rules. If SwingCarry won't take it, the slab is destroyed and
        /// nothing is counted. Otherwise one cut is hidden in the crate.
        /// </summary>
        void TakeSlab()
        {
            if (_slab != null || SwingCarry.HoldingThing) return;
            _slab = SwingGore.MeatCut(CutSeed0 + (++_cutSeed) % 24, 0.34f, null).transform;
            _slab.name = "Slab of meat~nomerge";
            _slab.position = _crate != null ? _crate.position + Vector3.up * 0.25f : _house.CrateMark;
            _slabWas = _slab.position;
            _slabStill = 0f;
            _slabAir = false;
            if (_slabHow == null)
                _slabHow = new SwingCarry.ThingThrow
                {
                    landed = SlabLanded,
                    counts = SlabCounts,
                    passes = SwingZooCreatures.SeeThrough
                };
            if (!SwingCarry.HoldThing(_slab, _slabHow))
            {
                Destroy(_slab.gameObject);
                _slab = null;
                return;
            }
            CutTaken();
            SwingSfx.Scene("case_bump", _slab.position, 0.4f, 4f, 22000f);
        }

        /// <summary>
        /// Unfed pen a point belongs to. A point inside a pen's area (when it is wider than 1) or
        /// its feed box wins at once. Otherwise the nearest feed point within FeedNear counts, and
        /// -1 means none. Fed pens are skipped, so a second slab in a fed pen counts for a
        /// neighbour only if it is within reach of one.
        /// </summary>
        int PenAt(Vector3 p)
        {
            int best = -1;
            float near = FeedNear;
            for (int i = 0; i < 4; i++)
            {
                var pen = Pen(i);
                if (pen == null || _fed[i]) continue;
                float d = Flat(pen.feed - p);
                if ((pen.pen.size.x > 1f && p.x > pen.pen.min.x && p.x < pen.pen.max.x && p.z > pen.pen.min.z && p.z < pen.pen.max.z)
                    || pen.feedBox.Contains(p)) return i;
                if (d < near)
                {
                    near = d;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>
        /// Tells the throw code whether a landing spot would count: only in the Feed beat and for
        /// an unfed pen.
        /// </summary>
        bool SlabCounts(Vector3 at)
        {
            return _beat == Beat.Feed && _house != null && PenAt(at) >= 0;
        }

        /// <summary>
        /// Settles a landed slab. In an unfed pen during Feed it marks that pen fed, tells the
        /// animals where the food landed, and removes the slab after 9 s. Anywhere else it is
        /// logged as wasted and handed to SwingUnseen.PutAway. Either way _slab is released and the
        /// quiet timer restarts.
        /// </summary>
        void SlabLanded(Vector3 at, Vector3 normal)
        {
            var slab = _slab;
            if (slab == null) return;
            _slab = null;
            _slabAir = false;
            _lastDart = Time.time;
            SwingSfx.Scene("impact_flesh", at, 0.7f, 8f, 22000f);
            int pen = _beat == Beat.Feed ? PenAt(at) : -1;
            if (pen < 0)
            {
                var l = _house.L(at);
                Log(string.Format("a slab wasted: down at wing ({0:0.0}, {1:0.0}, {2:0.0})", l.x, l.y, l.z));
                SwingUnseen.PutAway(slab.gameObject, null);
                return;
            }
            _fed[pen] = true;
            _fedN++;
            if (_beasts != null) _beasts.Fed(pen, at);
            Destroy(slab.gameObject, 9f);
            Log(string.Format("pen {0} fed: {1} of 4", pen + 1, _fedN));
        }

        /// <summary>
        /// Cleans up slabs that come to rest without a counted landing. While held, nothing is
        /// timed. Once released, any movement marks the slab as thrown. It is destroyed after 4 s
        /// without moving if it was thrown, or 0.35 s if it never moved after release.
        /// </summary>
        void StepSlab(float dt)
        {
            if (_slab == null) return;
            if (SwingCarry.HoldingThing)
            {
                _slabWas = _slab.position;
                _slabStill = 0f;
                return;
            }
            if ((_slab.position - _slabWas).sqrMagnitude > 1e-06f)
            {
                if (!_slabAir) Log("a slab thrown");
                _slabAir = true;
                _slabStill = 0f;
            }
            else
            {
                _slabStill += dt;
            }
            _slabWas = _slab.position;
            if (_slabStill > (_slabAir ? 4f : 0.35f))
            {
                Destroy(_slab.gameObject);
                _slab = null;
                _slabAir = false;
            }
        }

        // ---------------------------------------------------------------- the break and the hunt

        void Break(bool sparked = false)
        {
            // Cuts the power and starts the Break beat at stage 2. Anything held is dropped, a
            // slab not in flight is removed, and the yard's power goes off. If the keeper is
            // carrying the box, he drops it and it spills. The pen gates get their power-down
            // sound and nearby street lamps are blacked out. The sparked flag says the wire film
            // already made the spark.
            Go(Beat.Break);
            _stage = 2;
            SwingCarry.DropThing();
            // A slab already thrown keeps flying. Landing outside Feed, it counts as wasted.
            if (_slab != null && !_slabAir)
            {
                Destroy(_slab.gameObject);
                _slab = null;
            }
            if (!sparked) _house.Spark();
            _house.Power(false);
            DropBox("the power went");
            var gates = new Vector3[Mathf.Min(3, _house.Rooms.Length)];
            for (int i = 0; i < gates.Length; i++) gates[i] = _house.Rooms[i].gateOut;
            SwingStoryZooSound.PowerDown(_house.FuseBox, gates);
            if (SwingStreetLamps.Instance != null)
                SwingStreetLamps.Instance.BlackoutBox(_house.Yard.center, new Vector3(70f, 20f, 60f), 900f);
            _gave = false;
            _released = false;
            Log("the power is out");
        }

        /// <summary>
        /// Opens the first three rooms' doors and returns true once all are past 0.95 open. The
        /// sound's gate value is used when it is 0 or more. Otherwise door i opens with Smooth over
        /// 2.3 s starting 2.2 + 1.6·i s into the beat: door 1 starts at 3.8 s and is fully open at
        /// 6.1 s.
        /// </summary>
        bool StepDoors()
        {
            bool open = true;
            for (int i = 0; i < _house.Rooms.Length && i < 3; i++)
            {
                float k = SwingStoryZooSound.GateOpen01(i);
                if (k < 0f) k = Smooth((_beatT - 2.2f - i * 1.6f) / 2.3f);
                _house.Doors(i, k);
                open &= k > 0.95f;
            }
            return open;
        }

        /// <summary>
        /// When the doors are open after 4 s, or after 11 s regardless, the dart gun is handed over
        /// first (through its cutscene when possible). On the next pass the animals are released,
        /// the crocodile's eye shine is set with NaN instead of the water height, the hunt begins
        /// with a fresh quiet timer, and the checkpoint moves to the crate mark.
        /// </summary>
        void StepBreak(Vector3 me)
        {
            bool open = StepDoors();
            if ((open && _beatT > 4f) || _beatT > 11f)
            {
                if (!_gave)
                {
                    if (!PlayHandOver()) Give(false);
                    return;
                }
                _released = true;
                if (_beasts != null)
                {
                    _beasts.Release();
                    CrocEyes(float.NaN);
                }
                Go(Beat.Hunt);
                _lastDart = Time.time;
                SwingStoryGuide.CheckpointHere(Ground(_house.CrateMark), _house.KeeperYaw + 180f);
            }
        }

        /// <summary>
        /// Hands the player the dart gun and its light and saves player prefs. The keeper speaks
        /// his line unless the cutscene already said it or he is down. The wheel is switched to
        /// GUNNER, and the grant's picture plays. When the picture ends, the gun is taken up and
        /// _wheelDoneAt recorded for the hunt's prompts. The keeper then walks to cover. The
        /// per-hunt prompt state is reset here.
        /// </summary>
        void Give(bool said)
        {
            _gave = true;
            _gaveAt = Time.time;
            _wheelDoneAt = -1f;
            _dartUsed = false;
            _dartAmmo = -1;
            _lightDefaulted = false;
            if (!said && (_keeper == null || !_keeper.Down))
                SwingJobs.Speak("zoo_keeper_dart", "THE KEEPER", "Quick, get them with this.");
            SwingGunner.GiveDartGun();
            SwingGunner.GiveGunLight();
            PlayerPrefs.Save();
            if (!SwingAbilityWheel.Hand("GUNNER", out int _))
                Log("GUNNER isn't on his wheel: the dart gun is on the gun wheel when it is");
            SwingPowerGrant.GrantGun(SwingGunner.Weapon.Dart, null, () =>
            {
                _wheelDoneAt = Time.time;
                if (_gun != null) _gun.TakeUp(SwingGunner.Weapon.Dart);
                Log("the gun wheel's picture over: the dart gun in his hand");
            });
            if (_keeper != null && !_keeper.Down) _keeper.Walk(CoverWay(), 2.6f, CoverYaw);
            Log("the dart gun and the gun light handed over" + (said ? " (its film)" : ""));
        }

        /// <summary>
        /// Plays the monkey-on-the-wire cutscene once per Clear: pole, wire, fall, then the dark at
        /// the first room's gate, 12.1 s in all. It returns false, and the caller falls back, when
        /// something needed is missing, the wire or perch position is the zero vector, or the
        /// monkey can't be put on the wire.
        /// </summary>
        bool PlayWire()
        {
            if (_wireSeen || _house == null || _beasts == null || _motor == null || !SwingZooBackHouse.Ready) return false;
            var wire = _house.WireAt;
            var perch = _house.WirePerch;
            var pole = _house.WirePole;
            if (wire == Vector3.zero || perch == Vector3.zero) return false;
            if (!_beasts.MonkeyOnWire(perch, wire, () => _zapped = true)) return false;
            _wireSeen = true;
            var shots = new List<SwingCutscene.Shot>();
            var cues = new List<SwingCutscene.Cue>();
            var lines = new List<SwingCutscene.Line>();
            var back = Vector3.back;
            var right = Vector3.right;

            var eyeA = Ground(pole + back * 9.6f - right * 4.5f) + Vector3.up * 1.6f;
            var lookA = pole + Vector3.up * 5f;
            var a = SwingJobs.FilmShot(0f, WirePoleFor, eyeA, lookA, 42f, "THE POLE", () => perch);
            a.eyeTo = Vector3.Lerp(a.eye, lookA, 0.05f);
            shots.Add(a);

            float atB = WirePoleFor;
            var eyeB = Ground(pole + back * 8.5f + right * 2.2f) + Vector3.up * 1.7f;
            var lookB = Vector3.Lerp(perch, wire, 0.5f) + Vector3.up * 0.22f;
            var b = SwingJobs.FilmShot(atB, WireWireFor, eyeB, lookB, 13f, "THE WIRE", () => lookB);
            b.eyeTo = Vector3.Lerp(b.eye, lookB, 0.03f);
            shots.Add(b);

            float atC = atB + WireWireFor;
            var eyeC = Ground(pole + back * 9.8f - right * 1.6f) + Vector3.up * 1.5f;
            var lookC = pole + Vector3.up * 4.1f;
            shots.Add(SwingJobs.FilmShot(atC, WireFallFor, eyeC, lookC, 52f, "THE FALL", () => lookC));

            float atD = atC + WireFallFor;
            var gate = _house.Rooms.Length != 0 ? _house.Rooms[0].gateOut : _house.Yard.center;
            var eyeD = Ground(gate + new Vector3(6f, 0f, 8.5f)) + Vector3.up * 1.6f;
            var lookD = gate + Vector3.up * 1.3f;
            var d = SwingJobs.FilmShot(atD, WireDarkFor, eyeD, lookD, 40f, "THE DARK", () => lookD);
            d.eyeTo = Vector3.Lerp(d.eye, lookD, 0.05f);
            shots.Add(d);

            _wireT = 0f;
            _wirePulled = _wireSparked = _wireDark = false;
            _wire = true;
            _film = SwingCutscene.Play("THE ZOO DELIVERY", shots, cues, lines, () => wire, WireEnd, null)
                .Fades(0.25f, 0.15f).Exposed();
            return true;
        }

        /// <summary>
        /// Fires the wire cutscene's events from its clock: the monkey pulls at 2.4 s (0.2 before
        /// the wire shot), the spark comes at 5.4 s (0.4 into the fall shot), and the power goes at
        /// 8.55 s (0.25 into the dark shot), but only if the beat is still Feed.
        /// </summary>
        void StepWire(float dt)
        {
            _wireT += dt;
            float pulled = WirePoleFor;
            float sparked = pulled + WireWireFor;
            float dark = sparked + WireFallFor;
            if (!_wirePulled && _wireT >= pulled - 0.2f)
            {
                _wirePulled = true;
                if (_beasts != null) _beasts.MonkeyPull();
            }
            if (!_wireSparked && _wireT >= sparked + WireSparkIn)
            {
                _wireSparked = true;
                WireSpark();
            }
            if (!_wireDark && _wireT >= dark + WireDarkIn)
            {
                _wireDark = true;
                if (_beat == Beat.Feed) Break(true);
            }
        }

        /// <summary>
        /// Shocks the monkey and throws 40 sparks and a crack at the wire, with a rumble.
        /// </summary>
        void WireSpark()
        {
            if (_beasts != null) _beasts.MonkeyShock();
            if (_house == null) return;
            SwingFire.Sparks(_house.WireAt, 40, 3.4f);
            SwingSfx.Scene("arc_crack", _house.WireAt, 1.3f, 30f, 22000f);
            _house.Spark();
            SwingRumble.Strike(true);
        }

        /// <summary>
        /// Ends the wire cutscene, once. If it was cut short, the spark and the power cut that the
        /// timeline would have made happen here. The hand-over follows, with a plain hand-over if
        /// its cutscene can't play.
        /// </summary>
        void WireEnd()
        {
            _film = null;
            if (!_wire) return;
            _wire = false;
            if (!_wireSparked)
            {
                _wireSparked = true;
                WireSpark();
            }
            if (_beat == Beat.Feed) Break(true);
            if (_beat == Beat.Break && !_gave && !PlayHandOver()) Give(false);
        }

        /// <summary>
        /// The hook's spot, at a fixed offset from the keeper's cover.
        /// </summary>
        Vector3 HookAt => _house.KeeperCover + new Vector3(-2.4f, 1.5f, -1.47f);

        /// <summary>
        /// Hangs the keeper's dart gun, with its light mounted, on a small iron hook by his cover.
        /// The hook is made once and kept until StrikeHandOver(true). The gun is made again only
        /// when it is missing.
        /// </summary>
        void HangDartGun()
        {
            if (_hookGun != null && _hookGun.root != null) return;
            if (_house == null) return;
            if (_hook == null)
            {
                if (_hookIron == null)
                    _hookIron = SwingLairKit.Std("The dart gun's hook iron", new Color(0.2f, 0.2f, 0.21f), 0.4f, 0f);
                _hook = SwingPrimitives.Create(null, "The dart gun's hook~nomerge", PrimitiveType.Cube, _hookIron);
                _hook.localScale = new Vector3(0.03f, 0.03f, 0.09f);
                _hook.position = HookAt + new Vector3(0f, 0.04f, 0.02f);
            }
            _hookGun = SwingGunProp.DartPistol(null, true);
            _hookGun.MountLight();
            _hookGun.root.name = "The keeper's dart gun~nomerge";
            _hookGun.root.SetPositionAndRotation(HookAt, Quaternion.LookRotation(Vector3.down, Vector3.right));
            SwingReplay.Adopt(_hookGun.root.gameObject);
        }

        /// <summary>
        /// Ends any hand-over state. The torch light is destroyed. A gun the keeper holds is taken
        /// from him through Arm(null); a gun still on the hook is destroyed. The hook itself goes
        /// only with hookToo.
        /// </summary>
        void StrikeHandOver(bool hookToo = false)
        {
            if (_handTorchLight != null)
            {
                Destroy(_handTorchLight.gameObject);
                _handTorchLight = null;
            }
            if (_hookGun != null && _hookGun.root != null)
            {
                if (_keeper != null && ReferenceEquals(_keeper.Gun, _hookGun)) _keeper.Arm((SwingGunProp)null);
                else Destroy(_hookGun.root.gameObject);
            }
            _hookGun = null;
            if (hookToo && _hook != null)
            {
                Destroy(_hook.gameObject);
                _hook = null;
            }
            _handOver = false;
        }

        /// <summary>
        /// Plays the hand-over cutscene: the hook, the keeper's line, then the gun held out. The
        /// keeper and the player are placed at fixed spots near the cover and the keeper looks at
        /// the hook. It returns false, so the caller uses Give instead, when the keeper is missing
        /// or down or the gun can't be hung.
        /// </summary>
        bool PlayHandOver()
        {
            if (_house == null || _keeper == null || _keeper.Down || _motor == null) return false;
            HangDartGun();
            if (_hookGun == null || _hookGun.root == null) return false;
            var shots = new List<SwingCutscene.Shot>();
            var cues = new List<SwingCutscene.Cue>();
            var lines = new List<SwingCutscene.Line>();
            var ink = new Color(0.86f, 0.84f, 0.74f);
            var cover = _house.KeeperCover;
            var hook = HookAt;
            _handKeeper = Ground(cover + new Vector3(-2.4f, 0f, -2.15f));
            _handHim = Ground(cover + new Vector3(-1.5f, 0f, -5.2f));
            _keeper.Place(_handKeeper, 0f);
            _keeper.LookAt(hook, 0f, 75f);
            SwingCarry.DropThing();
            SwingJobCut.Put(_motor, _handHim, _handKeeper + Vector3.up * 1.5f);

            var face = _handKeeper + Vector3.up * 1.55f;
            var eyeA = Ground(_handKeeper + new Vector3(-3.6f, 0f, -2.4f)) + Vector3.up * 1.55f;
            var a = SwingJobs.FilmShot(0f, HandHookFor, eyeA, hook + Vector3.down * 0.2f, 40f, "THE HOOK", () => face);
            a.eyeTo = Vector3.Lerp(a.eye, hook, 0.08f);
            shots.Add(a);

            float atB = HandHookFor;
            var toHim = _handHim - _handKeeper;
            toHim.y = 0f;
            toHim.Normalize();
            var face2 = _handKeeper + toHim * 1.1f + Vector3.up * 1.55f;
            var eyeB = _handHim - toHim * 0.4f + Vector3.up * 1.6f + Vector3.Cross(Vector3.up, toHim) * 0.6f;
            SwingJobs.FilmSay(cues, lines, atB + 0.35f, "zoo_keeper_dart", "THE KEEPER", "Quick, get them with this.", ink, out float said);
            // The line's shot runs at least 3.1 s, longer when the spoken line needs it: 0.35 s of
            // lead plus the line plus 0.6 s.
            float forB = Mathf.Max(HandLineFor, 0.35f + said + 0.6f);
            var b = SwingJobs.FilmShot(atB, forB, eyeB, face2, 36f, "THE KEEPER", () => face2);
            b.eyeTo = Vector3.Lerp(b.eye, face2, 0.14f);
            shots.Add(b);

            float atC = atB + forB;
            var gunAt = _handKeeper + toHim * 1.45f + Vector3.up * 1.05f;
            var across = Vector3.Cross(Vector3.up, toHim);
            var eyeC = gunAt + toHim * 0.95f + across * 0.45f + Vector3.down * 0.12f;
            var c = SwingJobs.FilmShot(atC, HandGunFor, eyeC, gunAt, 30f, "THE DART GUN", () => gunAt);
            c.eyeTo = Vector3.Lerp(c.eye, gunAt, 0.12f);
            shots.Add(c);

            _handT = 0f;
            _handTook = _handTurned = _handStepped = _handTorch = _handGrowl = _handRoar = false;
            _handOver = true;
            _film = SwingCutscene.Play("THE ZOO DELIVERY", shots, cues, lines, () => face, HandOverEnd, null)
                .Fades(0.25f, 0.3f).Exposed();
            Log("the hand-over: its film");
            return true;
        }

        /// <summary>
        /// Fires the hand-over's events by time: a growl from the first gate at 0.5 s, the keeper
        /// taking the gun at 0.9, turning to the player at 1.6, and stepping 1.1 toward him at 3.2.
        /// The torch comes on at 6.05 and a roar from the second gate at 6.3. Once the keeper is
        /// down or the gun is gone, only the growl can still fire.
        /// </summary>
        void StepHandOver(float dt)
        {
            _handT += dt;
            float lit = 5.5f;
            if (!_handGrowl && _handT >= 0.5f && _house.Rooms.Length != 0)
            {
                _handGrowl = true;
                SwingSfx.Scene("big_cat_growl", _house.Rooms[0].gateOut + Vector3.up * 0.8f, 1.1f, 40f, 22000f);
            }
            if (_keeper == null || _keeper.Down || _hookGun == null || _hookGun.root == null) return;
            if (!_handTook && _handT >= HandTakeAt)
            {
                _handTook = true;
                _keeper.Arm(_hookGun);
                _keeper.Ease(true);
                SwingSfx.Scene("cloth_turn", HookAt, 0.7f, 6f, 22000f);
            }
            if (!_handTurned && _handT >= HandTurnAt)
            {
                _handTurned = true;
                _keeper.TurnTo(_handHim);
                _keeper.LookAt(_motor != null ? _motor.transform : null, 0f, 75f);
            }
            if (!_handStepped && _handT >= HandStepAt)
            {
                _handStepped = true;
                var toHim = _handHim - _handKeeper;
                toHim.y = 0f;
                toHim.Normalize();
                _keeper.Walk(new[] { Ground(_handKeeper + toHim * 1.1f) }, 0.9f, Mathf.Atan2(toHim.x, toHim.z) * Mathf.Rad2Deg);
            }
            if (!_handTorch && _handT >= lit + HandTorchAt)
            {
                _handTorch = true;
                if (_hookGun.HasLight) _hookGun.SetLight(true);
                var go = new GameObject("The keeper's dart gun's torch~nomerge");
                _handTorchLight = go.AddComponent<Light>();
                _handTorchLight.type = LightType.Spot;
                _handTorchLight.range = 24f;
                _handTorchLight.spotAngle = 40f;
                _handTorchLight.innerSpotAngle = 18f;
                _handTorchLight.intensity = 2.4f;
                _handTorchLight.color = new Color(1f, 0.94f, 0.82f);
                _handTorchLight.shadows = LightShadows.None;
                SwingSfx.Ui("lamp_click");
            }
            // The torch follows the gun's light point every frame, aimed along its light
            // direction.
            if (_handTorchLight != null && _hookGun.HasLight)
                _handTorchLight.transform.SetPositionAndRotation(_hookGun.LightWorld,
                    Quaternion.LookRotation(_hookGun.LightForward, _hookGun.root.up));
            if (!_handRoar && _handT >= lit + 0.8f && _house.Rooms.Length > 1)
            {
                _handRoar = true;
                SwingSfx.Scene("monkey_threat", _house.Rooms[1].gateOut + Vector3.up * 1.2f, 1.2f, 45f, 22000f);
            }
        }

        /// <summary>
        /// Ends the hand-over cutscene, once: clears its objects, lets the keeper relax and look at
        /// the player, and hands the gun over without a second spoken line if that hasn't happened
        /// yet.
        /// </summary>
        void HandOverEnd()
        {
            _film = null;
            if (!_handOver) return;
            StrikeHandOver(false);
            if (_keeper != null && !_keeper.Down)
            {
                _keeper.Ease(false);
                _keeper.LookAt(_motor != null ? _motor.transform : null, 0f, 75f);
            }
            if (_beat == Beat.Break && !_gave) Give(true);
        }

        /// <summary>
        /// Runs the hunt. The mission passes when every animal is caged or there are no animals.
        /// The objective shows how many are loose, or the cage lifting. Loose animals get hunt
        /// marks once MarksAfter seconds pass without a dart, or always when it is 0. Until the
        /// player has fired a dart and turned on the light, prompts teach aiming, firing and the
        /// gun wheel's flashlight.
        /// </summary>
        void StepHunt(Vector3 me)
        {
            if (!_gave) Give(false);
            if (_beasts == null || _beasts.AllCaged)
            {
                Pass();
                return;
            }
            int loose = _beasts.LooseCount;
            int down = _beasts.DownCount;
            // A change in the loose count counts as progress: it restarts the quiet timer used for
            // marks and the keeper's calls.
            if (loose != _loose0)
            {
                _loose0 = loose;
                _lastDart = Time.time;
                _say = "SEDATE THE ANIMALS  ·  " + loose + " LEFT";
            }
            SwingHud.Objective(loose > 0 ? _say : down > 1 ? "THE CAGES ARE COMING UP" : "THE CAGE IS COMING UP",
                SwingHud.Pri.Story, SwingStoryGuide.Directive);
            bool marks = MarksAfter <= 0f || Time.time - _lastDart > MarksAfter;
            if (marks != _marks)
            {
                _marks = marks;
                SwingLooseAnimals.Hunt(HuntWord, marks);
            }
            KeeperCall(me);
            if (_gun != null && _gun.Current == SwingGunner.Weapon.Dart)
            {
                int ammo = _gun.CurrentAmmo;
                // A dart counts as used when the dart gun's ammo drops below the last reading.
                if (_dartAmmo >= 0 && ammo < _dartAmmo) _dartUsed = true;
                _dartAmmo = ammo;
            }
            if (!_lightDefaulted && _gun != null && _gun.Current == SwingGunner.Weapon.Dart)
            {
                _lightDefaulted = true;
                SwingGunner.LightDefaultOn();
            }
            if (SwingGunner.LightOn) _lightUsed = true;
            // Prompts wait until the grant's picture is over or 6 s after the hand-over, and never
            // show while driving or during a cutscene.
            if ((_wheelDoneAt >= 0f || Time.time - _gaveAt > 6f) && SwingAbilityWheel.GunnerEnabled
                && !SwingDriver.Active && !SwingCutscene.Playing)
            {
                if (!_dartUsed && _gun != null && _gun.Current == SwingGunner.Weapon.Dart)
                {
                    SwingHud.Prompt(SwingAsk.Hold(SwingBtn.LT, "RIGHT CLICK", "AIM", -1f),
                        SwingAsk.Press(SwingBtn.RT, "LEFT CLICK", "DART"), SwingHud.Pri.Mission);
                    return;
                }
                // The flashlight prompt follows the first dart, or appears on its own 14 s after
                // the later of the hand-over and the picture.
                if (!_lightUsed && (_dartUsed || Time.time - Mathf.Max(_gaveAt, _wheelDoneAt) > 14f))
                {
                    var wheel = SwingAsk.Hold(SwingBtn.RB, "ALT", "THE GUN WHEEL", -1f);
                    SwingHud.Prompt(wheel.And(SwingBtn.DPadDown, "DOWN", SwingGesture.Press, default(Vector2)),
                        SwingAsk.Words("FLASHLIGHT ON"), SwingHud.Pri.Mission);
                }
            }
        }

        /// <summary>
        /// Passes the mission: hunt marks go off, the keeper thanks the player if he is up, the
        /// game checkpoints, and the cages lift. The card starts 1.2 s later in unscaled time.
        /// </summary>
        void Pass()
        {
            Go(Beat.Passed);
            _cardAt = Time.unscaledTime + 1.2f;
            if (_marks)
            {
                _marks = false;
                SwingLooseAnimals.Hunt(HuntWord, false);
            }
            SwingSfx.Ui("finish");
            if (_keeper == null || !_keeper.Down)
                SwingSubtitle.Say("THE KEEPER", "That's all three. I'll take it from here. Thank you.", 4f, false);
            else
                Log("the keeper is still out: no thanks");
            SwingSaveGame.Checkpoint();
            Log("passed: all three caged");
            if (_beasts != null) _beasts.Lift();
        }

        /// <summary>
        /// Shows the pass card for CardFor seconds from _cardAt, fading in over 0.3 s and out over
        /// the last 0.4 s, except during a cutscene or while the player is dead. From 5.1 s on it
        /// returns true. The mission is put away once the hour is given back, the lift is done (or
        /// 150 s passed) and the player is beyond HuntRange.
        /// </summary>
        bool StepPassed()
        {
            float since = Time.unscaledTime - _cardAt;
            if (since >= 0f && since < CardFor && !SwingCutscene.Playing && !SwingPlayerDamage.Dead)
                SwingCard.Passed("THE ZOO DELIVERY", Mathf.Clamp01(Mathf.Min(since / 0.3f, (CardFor - since) / 0.4f)));
            bool lifting = _beasts != null && _beasts.Lifting && since < 150f;
            if (since > 5.1f && !_borrowed && !lifting && _motor != null && _house != null
                && Flat(_motor.transform.position - _house.Yard.center) > HuntRange)
            {
                Clear(false);
                _beat = Beat.Off;
            }
            return since > 5.1f;
        }

        // ---------------------------------------------------------------- retry and clean-up

        void Again()
        {
            // Rewinds to the start of the current stage after death, retry or abandon. The
            // cutscene and anything held are dropped first. Stage 0 restarts the drive with a
            // fresh crate and closed truck doors. Stage 1 restores the power, closes the pens,
            // clears the feeding and puts the keeper back on his mark. Stage 2 restarts the hunt
            // with the dart gun in hand. The animals are reset for the stage by their own Again.
            Log("again, from stage " + _stage);
            SwingStoryZooSound.Stop();
            SwingCarry.DropThing();
            if (_slab != null)
            {
                Destroy(_slab.gameObject);
                _slab = null;
            }
            _slabAir = false;
            _film = null;
            _wire = false;
            if (_handOver)
            {
                StrikeHandOver(false);
                if (_keeper != null && !_keeper.Down) _keeper.Ease(false);
            }
            if (_stage == 0)
            {
                Array.Clear(_scared, 0, _scared.Length);
                StrikeCrate();
                _rolled = false;
                _rollAt = -1f;
                if (_beasts != null) _beasts.Again(0);
                var truck = SwingDepot.HisTruck;
                if (truck != null && truck.root != null) truck.SetDoors(0f, 0f);
                Go(Beat.Drive);
            }
            else if (_stage == 1)
            {
                Array.Clear(_fed, 0, _fed.Length);
                _fedN = 0;
                _sayN = -1;
                _zapAsked = _zapped = false;
                if (_house != null)
                {
                    _house.Power(true);
                    for (int i = 0; i < 3; i++) _house.Doors(i, 0f);
                }
                StrikeCrate();
                if (_beasts != null) _beasts.Again(1);
                if (_keeper != null && _house != null) _keeper.Place(_house.KeeperMark, _house.KeeperYaw);
                Go(Beat.Feed);
            }
            else
            {
                if (_beasts != null) _beasts.Again(2);
                _loose0 = -1;
                _lastDart = Time.time;
                _called = false;
                _callAt = 0f;
                if (_gun != null && SwingAbilityWheel.Hand("GUNNER", out int _)) _gun.TakeUp(SwingGunner.Weapon.Dart);
                Go(Beat.Hunt);
            }
            // A downed keeper is replaced for the retry, at his cover or his mark by beat.
            if (_keeper != null && _keeper.Down) KeeperUp("is up again for the retry");
        }

        /// <summary>
        /// Removes everything the mission made or changed: slabs, hotspots, the crate, hunt marks,
        /// eye shine, the animals, the keeper and the cast dresser. It restores the yard's power,
        /// closes the doors, gives the hour back at once, stops the sound, and resets all progress
        /// flags and counters to their starting values. The hook and the dart gun go last.
        /// </summary>
        void Clear(bool atOnce)
        {
            SwingCarry.DropThing();
            if (_slab != null)
            {
                Destroy(_slab.gameObject);
                _slab = null;
            }
            if (_backSpot != null)
            {
                Destroy(_backSpot.gameObject);
                _backSpot = null;
            }
            if (_slabSpot != null)
            {
                Destroy(_slabSpot.gameObject);
                _slabSpot = null;
            }
            StrikeCrate();
            if (_marks)
            {
                _marks = false;
                SwingLooseAnimals.Hunt(HuntWord, false);
            }
            SwingEyeShine.Clear(null);
            SwingEyeShine.Dark = 0f;
            _stillEyes = false;
            _crocEyes = null;
            if (_beasts != null)
            {
                _beasts.Strike();
                _beasts = null;
            }
            if (_keeper != null)
            {
                Destroy(_keeper.gameObject);
                _keeper = null;
            }
            if (_cast != null)
            {
                _cast.Clear();
                _cast = null;
                _look = null;
            }
            if (_house != null)
            {
                _house.Power(true);
                for (int i = 0; i < 3; i++) _house.Doors(i, 0f);
            }
            if (_borrowed && _tod != null)
            {
                _borrowed = false;
                _tod.Show(-1f);
            }
            SwingStoryZooSound.Stop();
            Array.Clear(_scared, 0, _scared.Length);
            Array.Clear(_fed, 0, _fed.Length);
            _fedN = 0;
            _sayN = -1;
            _loose0 = -1;
            _rolled = false;
            _rollAt = -1f;
            _film = null;
            _zapAsked = _zapped = _released = _gave = _wasDead = _lightUsed = _lightDefaulted = false;
            _wire = false;
            _wireSeen = false;
            _called = false;
            _callAt = 0f;
            _pointUntil = -1f;
            StrikeHandOver(true);
        }
    }
}
