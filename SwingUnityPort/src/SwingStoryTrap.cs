/*
 * Stages one story scene in a room that is laid out in code, either in the warehouse office behind
 * its glass or as a test frame just in front of the player, and keeps it in phases from Look
 * through Climb and Flash. Static entry points such as Build, Door, Begin and Strike keep the
 * frame (origin, facing, size) and door in static fields, and make the single hidden component
 * through Ensure when it is needed. Restage tears the scene down, picks the path and the branch,
 * builds the scene and sets the phase. Layout turns the laid size into room measures, and Wl maps
 * them from room space to the world. The map's three entries replay clips through Watch, which
 * restages without moving any story beat.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;

namespace Swing.UnityPort
{
    [DefaultExecutionOrder(999)]
    public sealed partial class SwingStoryTrap : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs flag, 1 once he has joined; Joined also counts the warehouse's answer 1, so
        /// clearing this alone doesn't make Joined false.
        /// </summary>
        public const string JoinedKey = "swing.story.joined";

        /// <summary>
        /// Military is true only while this PlayerPrefs key holds 1.
        /// </summary>
        public const string TakenKey = "swing.story.trap.taken";

        const string FadeOwner = "trap";
        const string BlinkOwner = "trap.blink";

        /// <summary>
        /// the one live component; every use goes through Unity's bool test, so a destroyed one
        /// counts as absent.
        /// </summary>
        static SwingStoryTrap _it;

        /// <summary>
        /// _framed: a frame is laid; _testFrame: it's the room laid in front of him; _officeLaid:
        /// it's the office behind the glass; _done is cleared only on a real beginning, not a
        /// watched clip.
        /// </summary>
        static bool _framed, _done, _testFrame, _officeLaid;

        /// <summary>
        /// the frame's front edge at floor height; room z runs from 0 here to D along _forward, and
        /// room x is centred on it.
        /// </summary>
        static Vector3 _origin;

        /// <summary>
        /// set by Door; with no usable outward direction, the door faces -_forward, out of the
        /// frame's front.
        /// </summary>
        static bool _doorFed;
        static Vector3 _doorAtW, _doorOutW;
        static Func<Vector3> _doorThroughF;
        static Action<int> _doorTell;

        /// <summary>
        /// _watching while a clip replays from the map; _watchStood when the office was stood up
        /// just for it; _watchFrame when no office could be had and the room is laid in front of
        /// him.
        /// </summary>
        static bool _watching, _watchFrame, _watchStood;
        static Vector3 _watchFrom;
        static float _watchYaw;

        /// <summary>
        /// room measures in room-local metres, filled by Layout; Sx and Sz scale a 9.7 by 14 plan
        /// to the laid width and depth.
        /// </summary>
        static float W, D, H, Hw, Sx, Sz;
        static float Lv1, Lv2, Lv4, BarY, RoofY, BeamZ;
        static float L1x0, L1x1, L1z0, L1z1;
        static float L2x0, L2x1, L2z0, L2z1;
        static float RopeX, RopeZ;
        static float L3x0, L3x1, L3z0, L3z1;
        static float BarZ, BarX0, BarX1;
        static float L4x0, L4x1, L4z0, L4z1;
        static float HoleX0, HoleX1, HoleZ0, HoleZ1;
        static float DoorZ;

        Phase _phase;
        int _path;
        bool _refusing;
        bool _partner;
        bool _military;
        float _phaseT;
        float _pulseAt;
        SwingPlayerMotor _motor;
        SwingInput _input;
        Transform _room;
        Transform _set;
        Collider _lid;
        Light _flicker;
        Vector3 _paAt;
        SwingCutscene _leadIn;
        Vector3 _leadEye;
        bool _boomed, _knocked, _crackled, _said;
        AudioSource _paSource;
        bool _fireproofed;

        const float Slow = 0.25f;
        const float AfterReal = 9.6f;
        const float FadeReal = 1.6f;
        const float TLie = 2.35f;
        const float SkidFor = 0.3f;
        const float RampFrom = 2.6499999f;
        const float RampFor = 1.5f;
        const float ArriveBy = 5f;
        const float KeysFor = 1.1f;
        const float GoPace = 3.4f;
        const float ThrowRelease = 0.42f;
        const float FastMost = 0.6f;

        float _doorGoAt;
        float _leadGoAt;
        float _throwAt;
        float _flight;
        SwingCutscene _cut;
        float _blackAt;
        float _breachT;
        Vector3 _eye0, _look0, _feet, _doorLook, _followLook;
        Vector3 _canFrom, _canLand, _canRest, _camEye, _throwFrom;
        Vector3 _eyeF, _fF, _sF, _lieEye, _fallEdge;
        float _floorF, _yawF, _pitchF, _side;
        bool _high, _blown;
        Vector3 _through;
        float _yawLie;

        const float Ease = 0.3f;
        const float CheckFor = 0.9f;
        const float CheckPace = 0.75f;
        const float RunMost = 4.2f;
        const float OverHim = 3f;

        float _filmT;
        bool _canHeld;
        AudioLowPassFilter _earLp;
        Deaf _earGain;
        AudioSource _ring, _bang;
        float _ringTo;
        bool _heldInput, _hidHud;
        SwingCutsceneLens _lens;
        bool _lensTaken;
        float _lensMax0, _lensVig0;
        Vector3 _followCan;
        SwingPoseTrack _eyes;
        float _yawB;
        bool _falls, _canClinked, _canRolled;

        const float TorchI = 1.5f;
        const float BounceI = 1.1f;

        Light _bounce;
        Transform _can, _leaf;
        BoxCollider _leafCol;
        Light _flashLight, _blastLight, _doorFire, _fuse;
        ParticleSystem _smoke, _dust, _doorSmoke, _shaft;
        Renderer[] _hide;
        bool[] _hideWas;
        bool _hid, _hushed;
        AudioSource _voice;
        Material _mConcrete, _mFloor, _mRust, _mSteel, _mSteelDark, _mHazard, _mBlack, _mRack;
        Material _mLedG, _mLedB, _mTile, _mDuct, _mPipe, _mChain, _mHook, _mRedLamp;
        Material _mFlood, _mFloodKnocked, _mTube, _mGlass, _mCan, _mHelmet, _mPlant, _mGrate;

        const float KnockTilt = 20f;
        const float KnockedAt = 0.5f;

        Light _flood;
        Renderer _floodLens;
        Vector3 _floodHead, _floodRight;
        Transform[] _floodParts;
        Vector3[] _floodPos0;
        Quaternion[] _floodRot0;

        static Font _font;
        static Material _textMat;

        /// <summary>
        /// clears the statics before any scene loads, so a new play session starts with no frame,
        /// no office and no door callbacks held over.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh()
        {
            _it = null;
            _framed = false;
            _done = false;
            _testFrame = false;
            _officeLaid = false;
            _font = null;
            _textMat = null;
            _doorFed = false;
            _doorTell = null;
            _doorThroughF = null;
        }

        /// <summary>
        /// true if the saved flag is 1 or the warehouse's answer is 1; the setter saves at once.
        /// </summary>
        public static bool Joined
        {
            get { return PlayerPrefs.GetInt(JoinedKey, 0) == 1 || SwingStoryWarehouse.Answer == 1; }
            set
            {
                PlayerPrefs.SetInt(JoinedKey, value ? 1 : 0);
                PlayerPrefs.Save();
            }
        }

        public static bool Military
        {
            get { return PlayerPrefs.GetInt(TakenKey, 0) == 1; }
        }

        public static bool Done { get { return _done; } }

        /// <summary>
        /// false when there's no component, as with Running.
        /// </summary>
        public static bool Black { get { return _it && _it._phase == Phase.Black; } }

        public static bool Running
        {
            get { return _it && (_it._phase == Phase.Climb || _it._phase == Phase.Flash); }
        }

        /// <summary>
        /// when the given space matches the office behind the glass (origin within about 0.22 m,
        /// since 0.05 is the squared distance, and facing within about 8°, since the dot product is
        /// over 0.99), it goes through OfficeFrame, so the office flags are set; any other space is
        /// laid as given.
        /// </summary>
        public static void Build(Vector3 origin, Vector3 forward, Vector3 size)
        {
            Vector3 att, fwd, cpos;
            if (SwingStoryWarehouse.BehindGlass(out att, out fwd, out cpos))
            {
                Vector3 palace = origin - att;
                if (palace.sqrMagnitude < 0.05f && Vector3.Dot(forward.normalized, fwd) > 0.99f)
                {
                    // an office room already standing, still in Look and at the same place, is
                    // left as it is.
                    if (_officeLaid && _framed && _it && _it._room
                        && _it._phase == Phase.Look)
                    {
                        Vector3 own = _origin - (att - _forward * size.z * 0.5f);
                        if (own.sqrMagnitude < 0.05f) return;
                    }
                    OfficeFrame();
                    return;
                }
            }
            Lay(origin, forward, size, false);
        }

        /// <summary>
        /// the facing is flattened to the ground, and a zero-length one falls back to world
        /// forward; layouts and rotations all go by this _forward.
        /// </summary>
        static void Lay(Vector3 origin, Vector3 forward, Vector3 size, bool office)
        {
            forward.y = 0f;
            _forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;
            _origin = origin;
            _size = size;
            _framed = true;
            _testFrame = false;
            _officeLaid = office;
            Ensure();
            // compares the phase enum's order, so any phase after Look counts as under way, and
            // the scene is restaged on the new frame with the same path.
            bool was = _it._phase > Phase.Look;
            _it.MakeRoom();
            if (was) _it.Restage(_it._path);
        }

        public static void Breach(Vector3 from, Vector3 through)
        {
        }

        /// <summary>
        /// the door is floored at 0.8 m wide and 1.9 m high; through and tell are kept as given.
        /// </summary>
        public static void Door(Vector3 at, Vector3 outward, Func<Vector3> through,
            Action<int> tell, float width = 1.4f, float height = 2.4f)
        {
            outward.y = 0f;
            _doorAtW = at;
            _doorOutW = outward.sqrMagnitude > 0.0001f ? outward.normalized : -_forward;
            _doorThroughF = through;
            _doorTell = tell;
            _doorWd = Mathf.Max(0.8f, width);
            _doorHt = Mathf.Max(1.9f, height);
            _doorFed = true;
            Log(string.Format("the office's door handed over: at {0}, out {1}, {2:0.0} x {3:0.0} m",
                at.ToString("F1"), _doorOutW.ToString("F2"), _doorWd, _doorHt));
        }

        /// <summary>
        /// false with no frame; Layout runs first, so the hole is measured off the current frame,
        /// and the opening is flat (size y is 0) at roof height H.
        /// </summary>
        public static bool Hole(out Vector3 centre, out Vector3 size)
        {
            centre = size = Vector3.zero;
            if (!_framed) return false;
            Layout();
            centre = Wl(new Vector3((HoleX0 + HoleX1) * 0.5f, H, (HoleZ0 + HoleZ1) * 0.5f));
            size = new Vector3(HoleX1 - HoleX0, 0f, HoleZ1 - HoleZ0);
            return true;
        }

        /// <summary>
        /// a path of 1 or 2 is taken as given; anything else uses the warehouse's PathOn.
        /// </summary>
        public static void Begin(int path)
        {
            Ensure();
            _it.Restage(path);
        }

        /// <summary>
        /// null while there's no component.
        /// </summary>
        public static string Objective(Vector3 me)
        {
            return _it ? _it.Line(me) : null;
        }

        public static bool Prompt(Vector3 me, out string key, out string what)
        {
            key = what = null;
            return _it && _it.Button(me, out key, out what);
        }

        public static bool Mark(Vector3 me, out Vector3 at, out Vector3 floor, out string label,
            out bool column)
        {
            at = floor = Vector3.zero;
            label = null;
            column = false;
            return _it && _it.Where(me, out at, out floor, out label, out column);
        }

        // a spot 2.4 m into the frame from its front edge, facing along it; the warehouse's glass
        // gives the frame when none is laid yet
        public static bool Spot(out Vector3 at, out float yaw)
        {
            at = Vector3.zero;
            yaw = 0f;
            Vector3 o = _origin;
            Vector3 f = _forward;
            if (!_framed)
            {
                if (!SwingStoryWarehouse.BehindGlass(out var att, out f, out var cpos)) return false;
                f.y = 0f;
                f = f.sqrMagnitude > 0.0001f ? f.normalized : Vector3.forward;
                o = att - f * cpos.z * 0.5f;
            }
            // 2.4 m in along the facing, lifted 0.03 m off the floor; a facing of (1, 0, 0) gives
            // a yaw of 90.
            at = o + Quaternion.LookRotation(f, Vector3.up) * new Vector3(0f, 0.03f, 2.4f);
            yaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
            return true;
        }

        /// <summary>
        /// clears both flags after the take-down, so the next Build or beginning lays a frame
        /// afresh.
        /// </summary>
        public static void Strike()
        {
            if (_it) _it.TakeDown(true);
            _officeLaid = false;
            _framed = false;
        }

        static void Ensure()
        {
            if (!_it) _it = new GameObject("~Story · the trap").AddComponent<SwingStoryTrap>();
        }

        // a fireproofing the trap set goes with it
        void OnDestroy()
        {
            if (_fireproofed)
            {
                SwingFirePower.StoryFireproof = false;
                _fireproofed = false;
            }
        }

        /// <summary>
        /// unhooks before hooking, so loading scenes again never adds the handler twice.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Hooked()
        {
            SwingStoryWarehouse.Wrecked -= OnWrecked;
            SwingStoryWarehouse.Wrecked += OnWrecked;
        }

        // the warehouse is wrecked: the office frame is laid again, unless a scene is already
        // running outside it
        static void OnWrecked()
        {
            // a scene under way in a room of its own is kept; in Look, with no component, or in
            // the office, the office is laid again.
            if (_it && _it._phase != Phase.Look && !_officeLaid) return;
            OfficeFrame();
        }

        // the room laid in the office behind the warehouse's glass; false if there's nothing to lay at all
        static bool OfficeFrame()
        {
            if (!SwingStoryWarehouse.BehindGlass(out var att, out var fwd, out var cpos)) return false;
            fwd.y = 0f;
            fwd = fwd.sqrMagnitude > 0.0001f ? fwd.normalized : Vector3.forward;
            // the origin sits half the office depth behind the glass's anchor; a depth of 12 puts
            // it 6 m back along the facing.
            Lay(att - fwd * cpos.z * 0.5f, fwd, cpos, true);
            Log("laid in the office, behind its glass");
            return true;
        }

        // the office stood up: the one already laid when the warehouse is sealed, else laid again;
        // true when there's a frame to lay in
        static bool OfficeUp()
        {
            // Stand runs first; a room already standing in the sealed office is reused rather than
            // laid again.
            SwingStoryWarehouse.Stand();
            if (_officeLaid && SwingStoryWarehouse.Sealed && _it && _it._room) return true;
            return SwingStoryWarehouse.Sealed && OfficeFrame();
        }

        /// <summary>
        /// true only when the named list entry exists and its blocked reason is exactly
        /// WatchBlocked's "the story's there now".
        /// </summary>
        static bool OfficeHeld()
        {
            var e = SwingCutscenes.All.Find(x => x.name == "THE SHARK MAN · FASCINATING");
            return e != null && (e.blocked != null ? e.blocked() : "") == "the story's there now";
        }

        /// <summary>
        /// three list entries, whose watch numbers 1, 2 and 3 pick the military, his men and his
        /// apology in Restage.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Listed()
        {
            _watching = false;
            SwingCutscenes.Add(new SwingCutscenes.Entry
            {
                name = "THE TRAP · THE MILITARY", where = "THE WAREHOUSE OFFICE · CHAPTER 2 (HERO)",
                blocked = WatchBlocked, watch = () => Watch(1)
            });
            SwingCutscenes.Add(new SwingCutscenes.Entry
            {
                name = "THE TRAP · HIS MEN", where = "THE WAREHOUSE OFFICE · CHAPTER 2 (VILLAIN)",
                blocked = WatchBlocked, watch = () => Watch(2)
            });
            SwingCutscenes.Add(new SwingCutscenes.Entry
            {
                name = "THE TRAP · HIS APOLOGY", where = "THE WAREHOUSE OFFICE · CHAPTER 2 (PARTNER)",
                blocked = WatchBlocked, watch = () => Watch(3)
            });
        }

        /// <summary>
        /// an empty string means the clip may play; the checks run in order and the first that
        /// matches gives the reason.
        /// </summary>
        static string WatchBlocked()
        {
            if (SwingCutscene.Playing) return "a scene is playing";
            if (_it && _it._phase != Phase.Look)
            {
                if (!_watching) return "the story's there now";
                return "it's on";
            }
            if (SwingPlayerDamage.Dead) return "not while he's down";
            if (SwingDriver.Active || SwingBoats.AtHelm) return "not from a car or a helm";
            if (UnityEngine.Object.FindFirstObjectByType<SwingPlayerMotor>() == null) return "nobody to watch it";
            if (!SwingStoryWarehouse.Sealed && OfficeHeld()) return "the story's there now";
            return "";
        }

        // a clip out of the list: played in the office where it can stand, else in front of him;
        // nothing of the story moves
        static void Watch(int who)
        {
            // checked again on entry, so a call from the list while blocked does nothing.
            if (WatchBlocked().Length > 0) return;
            Ensure();
            // WatchBlocked has already found a motor, so this isn't null here.
            Component mc = UnityEngine.Object.FindFirstObjectByType<SwingPlayerMotor>();
            _watchFrom = mc.transform.position;
            _watchYaw = mc.transform.eulerAngles.y;
            _watchStood = _watchFrame = false;
            bool up = false;
            // sealed: reuse the laid office or lay it; in the story and not held elsewhere: stand
            // it up, and strike the warehouse if that fails.
            if (SwingStoryWarehouse.Sealed)
            {
                up = (_officeLaid && _it._room) || OfficeFrame();
            }
            else if (SwingSaveGame.InStory && !OfficeHeld())
            {
                up = OfficeUp();
                _watchStood = up;
                if (!up && !SwingStoryWarehouse.Sealed) SwingStoryWarehouse.Strike();
            }
            // with no office, the frame is dropped, so Restage lays a test frame in front of him.
            if (!up)
            {
                _framed = false;
                _officeLaid = false;
                _watchFrame = true;
            }
            _watching = true;
            // a watched clip always runs on path 2, and watchWho picks the branch.
            _it.Restage(2, who);
            Log("to watch, from the map (" + (up ? (_watchStood ? "the office, stood up for it" : "the office")
                : "the wreck in front of him") + "): nothing of the story moves");
        }

        // the room, measured off the laid space: the ground floor, the catwalks up the climb, the bar,
        // the last deck and the hole through the roof at the far end
        static void Layout()
        {
            // the minimums keep the plan from collapsing: a size of (9.7, 7, 14) gives Sx = Sz =
            // 1, Lv2 = 3, Lv1 = 1.5, Lv4 = 4.45, BarY = 5.65 and RoofY = 7.25.
            W = Mathf.Max(7.5f, _size.x);
            H = Mathf.Max(5.8f, _size.y);
            D = Mathf.Max(10f, _size.z);
            Hw = W * 0.5f;
            Sx = W / 9.7f;
            Sz = D / 14f;
            Lv2 = Mathf.Clamp(H - 4f, 2.4f, 3f);
            Lv1 = Mathf.Max(1.2f, Lv2 * 0.5f);
            Lv4 = Lv2 + 1.45f;
            BarY = Lv2 + 2.65f;
            RoofY = H + 0.25f;
            BeamZ = 1.7f * Sz;
            // held at least 0.5 m inside the left wall; at W = 9.7 that's max(-4.35, -4.1) = -4.1.
            L1x0 = Mathf.Max(-Hw + 0.5f, -4.1f * Sx);
            L1x1 = -2f * Sx;
            L1z0 = 2.8f * Sz;
            L1z1 = 4.2f * Sz;
            L2x0 = -Hw + 0.25f;
            L2x1 = -1.6f * Sx;
            L2z0 = L1z1 + 0.4f;                          // the catwalk lands on the way at its back end
            L2z1 = 7.6f * Sz;
            L3x0 = 1.5f * Sx;
            L3x1 = Hw - 0.25f;
            L3z0 = 4.4f * Sz;
            L3z1 = 9.6f * Sz;
            // the rope hangs midway between the second catwalk's inner edge and the third's; at Sx
            // = Sz = 1 that's x = -0.05 and z = (4.6 + 7.6) / 2 = 6.1.
            RopeX = (L2x1 + L3x0) * 0.5f;
            RopeZ = (L2z0 + L2z1) * 0.5f;
            // at Sz = 1 the bar is at z 10.7, the last deck runs from 12.2 to 13.8, and the hole
            // from 10.8 to the back wall at 14.
            BarZ = L3z1 + 1.1f;
            BarX0 = L3x0 + 0.1f;
            BarX1 = Hw - 0.35f;
            L4x0 = 0.6f * Sx;
            L4x1 = 3.6f * Sx;
            L4z0 = L3z1 + 2.6f;
            L4z1 = D - 0.2f;
            HoleZ0 = D - 3.2f * Sz;
            HoleX0 = -0.6f * Sx;
            HoleX1 = 2.4f * Sx;
            HoleZ1 = D;
            // in the office, the warehouse's own roof hatch is the way out, kept inside the walls
            if (_officeLaid && SwingStoryWarehouse.RoofHole(out var hatch, out var hboard))
            {
                // the hatch is brought into room space by the inverse frame rotation, then clamped
                // 0.2 m inside the side walls, no nearer than the third catwalk and no further
                // than the back wall.
                Vector3 hat = Quaternion.Inverse(Rot) * (hatch - _origin);
                HoleX0 = Mathf.Max(-Hw + 0.2f, hat.x - hboard.x * 0.5f);
                HoleX1 = Mathf.Min(Hw - 0.2f, hat.x + hboard.x * 0.5f);
                HoleZ0 = Mathf.Max(L3z0, hat.z - hboard.z * 0.5f);
                HoleZ1 = Mathf.Min(D, hat.z + hboard.z * 0.5f);
            }
            DoorZ = 1f * Sz;
        }

        static Quaternion Rot { get { return Quaternion.LookRotation(_forward, Vector3.up); } }

        /// <summary>
        /// room-local to world: rotated by the frame's facing, then moved to the origin.
        /// </summary>
        static Vector3 Wl(Vector3 local)
        {
            return _origin + Rot * local;
        }

        // the frame's facing, as a yaw
        static float FrameYaw { get { return Mathf.Atan2(_forward.x, _forward.z) * Mathf.Rad2Deg; } }

        void Awake()
        {
            // with no GUILayout calls, Unity skips the layout pass of OnGUI.
            useGUILayout = false;
        }

        // watchWho (1 military / 2 his men / 3 his apology): a clip re-watched from the map, and no beat
        // of the story moves; 0 is a real beginning
        void Restage(int path, int watchWho = 0)
        {
            // the old scene always goes first; only a real beginning (watchWho 0) ends watching,
            // and _done stays set through a watched clip.
            TakeDown(false);
            if (watchWho == 0) _watching = false;
            _path = path == 1 || path == 2 ? path : SwingStoryWarehouse.PathOn;
            if (!_watching) _done = false;
            _motor = UnityEngine.Object.FindFirstObjectByType<SwingPlayerMotor>();
            _input = _motor != null ? _motor.GetComponent<SwingInput>() : null;
            // in the story the office is stood up behind its glass again; a laid office that can't be goes
            if (!_watching && !(SwingSaveGame.InStory && OfficeUp()) && _officeLaid)
            {
                DropRoom();
                _framed = _officeLaid = false;
            }
            if (!_framed) TestFrame();
            if (!_room) MakeRoom();
            if (!Fed && _officeLaid) Debug.LogWarning("[SWING] trap · the office's door isn't handed over (SwingStoryTrap.Door): the stand-in's door in the left wall");
            Tell(0);
            // a watched clip's branch comes from watchWho; a real beginning reads it from the save
            // through PartnerWay and MilitaryComes.
            _partner = watchWho != 0 ? watchWho == 3 : PartnerWay();
            _military = watchWho != 0 ? watchWho == 1 : MilitaryComes();
            MakeScene();
            _phase = Phase.Look;
            _phaseT = 0f;
            _pulseAt = 0f;
            _climbAt = -1f;
            _climbPhaseAt = -1f;
            if (_watching)
            {
                // watched clips skip Look: he is moved onto the second catwalk beside the rope,
                // turned 90° right of the frame, and the scene starts in Climb.
                if (_motor != null) SwingFastTravel.ToSpot(_motor, Lc(new Vector3(L2x1 - 0.9f, Lv2, RopeZ)), out _);
                if (_motor != null) _motor.FaceYaw(FrameYaw + 90f);
                _phase = Phase.Climb;
                _climbPhaseAt = Time.time;
                // the clip without the partner starts 0.3 s further into the climb.
                _climbAt = Time.time - (_partner ? 0f : 0.3f);
                LeadIn();
                Log("watched: " + (_partner ? "his men, and his apology" : _military ? "the military" : "his men"));
                return;
            }
            // the ability wheel refuses every choice but 0 while the scene runs.
            SwingAbilityWheel.Refuse = i => i != 0;
            _refusing = true;
            Log(string.Format("begun (path {0}{1}): {2}; THE WAY OUT IS UP", _path, _partner && _path == 2 ? ", joined" : "", _partner ? "his men, and his apology" : _military ? "the military" : "his men") + (_officeLaid ? " · in the office" : " · in a room of its own") + ", the door " + (Fed ? "the office's" : "the stand-in's"));
        }

        // the start of it, watched: from the gantry, he looks down a beat, then back at the rope
        void LeadIn()
        {
            // eye height 1.62 m over the catwalk; the shot's eye drifts 0.2 m toward the rope, a
            // look down while the gaze stays on the rope.
            _leadEye = Lc(new Vector3(L2x1 - 0.9f, Lv2 + 1.62f, RopeZ));
            Vector3 toRope = Lc(new Vector3(L3x0 + 1f, Lv2 + 1.2f, RopeZ + 0.8f));
            Vector3 downAt = _leadEye + (toRope - _leadEye).normalized * 0.20f;
            var shots = new List<SwingCutscene.Shot>
            {
                new SwingCutscene.Shot { at = 0f, len = 40f, eye = _leadEye, eyeTo = downAt,
                    look = toRope, lookTo = toRope, fov = 62f, aperture = 2f, hand = 0.25f,
                    moveLen = 8f, easeOut = true, note = "ON THE SLAB" }
            };
            HideHim(true);
            // skipping the lead-in calls SkipWatched.
            _leadIn = SwingCutscene.Play("the trap: to watch", shots, new List<SwingCutscene.Cue>(), null, () => _leadEye, null,
                SkipWatched).Fades(0.45f, 0.01f);
        }

        void SkipWatched()
        {
            _leadIn = null;
            // a skip during the watched climb jumps to Flash and ends the scene.
            if (_watching && _phase == Phase.Climb) { _phase = Phase.Flash; End(); }
        }

        // no floor handed over: a room of its own, laid just in front of him
        void TestFrame()
        {
            // the camera's facing is used when there's a main camera, else the motor's, else world
            // forward.
            Vector3 at = _motor != null ? _motor.transform.position : Vector3.zero;
            Vector3 fwd = Camera.main != null ? Camera.main.transform.forward
                : _motor != null ? _motor.transform.forward : Vector3.forward;
            fwd.y = 0f;
            fwd = fwd.sqrMagnitude > 0.0001f ? fwd.normalized : Vector3.forward;
            float floor = FloorUnder(at + Vector3.up * 1.2f, at.y, 3f);
            // the room starts 1.5 m ahead on the floor found under him; the fixed 9.7 by 7 by 14
            // size gives Layout scales of 1.
            _origin = new Vector3(at.x, floor, at.z) + fwd * 1.5f;
            _forward = fwd;
            _size = new Vector3(9.7f, 7f, 14f);
            _framed = true;
            _testFrame = true;
            Log(string.Format("no floor handed over: the room laid in front of him at ({0:0}, {1:0.0}, {2:0}), a test frame with its own walls",
                _origin.x, _origin.y, _origin.z));
        }

        /// <summary>
        /// the warehouse's answer decides first (2 no, 1 yes); otherwise the shark side or a saved
        /// join makes it the partner's way.
        /// </summary>
        public static bool PartnerWay()
        {
            switch (SwingStoryWarehouse.Answer)
            {
                case 2: return false;
                case 1: return true;
            }
            return SwingSides.Shark || Joined;
        }

        /// <summary>
        /// only without the partner and on the hero's side; so a beginning is one of the partner,
        /// the military or his men.
        /// </summary>
        public static bool MilitaryComes()
        {
            return !PartnerWay() && HeroSide();
        }

        static bool HeroSide()
        {
            return SwingSides.HeroWay();
        }

        string Line(Vector3 me)
        {
            switch (_phase)
            {
                // the objective text goes by the phase alone; the position isn't used.
                case Phase.Look: return "THE WAY OUT IS UP";
                case Phase.Switch: return "SWITCH TO NO POWERS";
                case Phase.Climb: return "CLIMB OUT";
                default: return null;
            }
        }

        /// <summary>
        /// only Switch and Climb show a held button prompt.
        /// </summary>
        bool Button(Vector3 me, out string key, out string what)
        {
            key = what = null;
            switch (_phase)
            {
                case Phase.Switch:
                    key = SwingPrompt.Key("LB", "TAB");
                    what = "HOLD  ·  SELECT NONE";
                    return true;
                case Phase.Climb:
                    key = SwingPrompt.RT;
                    what = "HOLD  ·  FREE RUN";
                    return true;
                default:
                    return false;
            }
        }

        bool Where(Vector3 me, out Vector3 at, out Vector3 floor, out string label, out bool column)
        {
            at = floor = Vector3.zero;
            label = null;
            column = false;
            // a marker only while the room stands and the scene is in Look, Switch or Climb;
            // column stays false.
            if (!_room || (_phase != Phase.Look && _phase != Phase.Switch && _phase != Phase.Climb)) return false;
            // 0.4 m above the middle of the hole in the roof, with the floor point at the same
            // spot.
            at = HoleMid() + Vector3.up * 0.4f;
            floor = at;
            label = "WAY OUT";
            return true;
        }

        Vector3 HoleMid()
        {
            // the middle of the hole at roof height H.
            return Lc(new Vector3((HoleX0 + HoleX1) * 0.5f, H, (HoleZ0 + HoleZ1) * 0.5f));
        }
    }
}
