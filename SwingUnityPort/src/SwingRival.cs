/*
 * Puts the rival man on his own between giant forms, runs the form-change sequence, and handles a
 * player riding his cat or snake giant. It also provides static entry points that street sets and
 * the change effect call. Every static member works on the single live rival in _live and does
 * nothing when there is none. pos and vel are stored in units scaled by U, so each method divides
 * by U to get world metres and multiplies on the way back. BetweenAt must run before BetweenStep
 * moves the shown man, StepFormChange drives _fc while it exists, and TakeBase resets state before
 * a street cat is adopted.
 */
using System.Collections;
using System;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingRival : MonoBehaviour
    {
        /// <summary>
        /// _between means the man is shown on his own, so BetweenStep moves him instead of his
        /// normal acts. _betweenTillDown ends that state on the next grounded frame, unless a form
        /// change in _fc is still running.
        /// </summary>
        bool _between; bool _betweenTillDown; SwingFormChange _fc;
        /// <summary>
        /// _betweenFall holds the fastest downward speed of the current fall in world m/s.
        /// _betweenFor counts the seconds spent between forms, for the 8 s release.
        /// </summary>
        float _betweenFall, _betweenFor;

        const float BetweenG = 9.81f;

        /// <summary>
        /// Ride timers hold Time.time stamps: when the next attack is chosen, when the next buck
        /// flinch fires, when the buck ends, and when the next run starts.
        /// </summary>
        float _rideNext, _rideBuckAt, _rideBuckUntil, _rideRunAt;
        int _rideSwipeSide;
        float _pourFlinchAt, _pourCryAt;

        Sc _sc; float _scUntil, _scSwipeNext, _scRoarAt, _scHighFor;
        int _scSide, _scAttacks; bool _scLong, _scFirst, _scHowl; float _scHowlUntil;

        TowerSet _tw;
        Tw _twAt;
        float _twT, _twWait, _twHealth0, _twBearing, _towerStoop;
        int _twSprays, _twBeat, _twHow;
        bool _twDive, _twClimbing, _twAir;
        Vector3 _twTo, _twFaceAt, _twFaceN, _twFaceLip, _twHoldAt;
        float _twFaceTop;

        static bool _summonAsked;

        [Header("src RV")]
        public const float MaxHealth = 6f;

        const float MostOfHim = 0.12f;

        Transform _root;
        SwingProceduralRig _rig;
        Act _act;
        float _actT;
        int _step;
        float _stepT;

        Move _move;
        Vector3 _mp, _mv;
        Vector3 _lFrom, _lTo;
        float _lT, _lFor, _lApex;
        bool _lSlam, _lSoft;

        Vector3 _wFace, _wN;
        float _wTop;
        Vector3 _roofAt;
        bool _haveWall;

        Vector3 _flyTo;
        float _flySpeed;
        float _sprayAt, _slamAt, _changeAt, _flyAt, _climbAt;

        float _burstAt, _burstUntil;
        float _rest;
        float _poise;
        float _poiseAt;
        float _panicAt;
        Vector3 _stuckFrom;
        float _stuckT;

        bool _brawl;
        bool _glowFlare;
        float _pour;

        IEnumerator _dressing;
        bool _hiddenDress;
        bool _entering;
        bool _beatenSaid;

        float _megasSince;
        int _beat;
        SwingPlayerMotor _hisMotor;
        float _brawlTellUntil;

        bool _roofSpray;
        Vector3 _lastLand;

        Vector3 _openAt;
        const float SwingFrom = 30f;
        const float SwingFar = 400f;
        const float SwingRest = 4f;
        SwingLineRun _line;
        Vector3 _swingGoal;
        bool _swingChase;
        float _swingAt;

        Giant _giant;
        float _gT, _giantUntil, _pounceAt, _crouchUntil, _thinkCat, _outOfReach, _giantSince;
        float _swellK, _unswell;
        SwingBigCat _cat;
        int _catHolds;
        SwingSnake _snake;
        float _snakeLife0;
        SwingBeast _wolf;
        float _wolfLife0;
        float _giantLen;
        float _formHurt;
        SkinnedMeshRenderer _catSmr;
        Mesh _catBaked;
        Material[] _catMats;
        MaterialPropertyBlock _catMpb;
        Vector3 _giantFeet;
        bool _giantDead;
        string _form;
        string _counterTo;
        static Transform _giantRoot;
        const float SnakeAbsorb = 1000000f;
        bool _formBreathed;
        bool _graceSwell;

        SwingBigCat _corpseCat;
        SwingSnake _corpseSnake;
        float _corpseAt;
        float _corpseLen;

        const float LeaveUp = 0.45f;
        Vector3 _leaveAt;
        const float FadeFor = 0.4f;
        float _fadeT;
        Vector3 _fadeAt;
        float _fadeSize;
        int _manWoundsDue;
        float _manWoundsAt;

        static Mesh _palmQuad;
        static Material _palmMat;
        static MaterialPropertyBlock _palmMpb;
        float _pourK;
        static Light _flareLight;

        /// <summary>
        /// Scale from world metres to the units used by pos and vel: feet 2 m up give pos.y 13.52.
        /// </summary>
        const float U = 6.76f;

        const float RigTorsoY = 7.75f;
        const float GetupDur = 1.05f;

        public Vector3 pos;
        public Vector3 vel;
        public float facing;
        public float driverHitUntil;
        public float punchT;
        public float hitT;
        public float comboCool;
        public float ragdollT;
        public float getupT;
        public float ragdollFall;
        public int punchStage;
        public bool punchHit;
        public float staggerT;
        public float staggerX;
        public float staggerZ;
        public float cd;

        float _ragdollFacingY;

        Transform _playerT;
        Rigidbody _playerRb;
        SwingPlayerCombatState _playerCombat;
        SwingCombat _playerAttack;

        float _walkPhase;
        public const string BlueSkin = "#B07A55";
        float _devouredT;
        float _downFor;
        float _deadFor;
        float _takenT;
        bool _respawnNear;
        Vector3 _takenAt;

        const float KeepOff = 34f;

        const float WalkOffSpeed = 14f;

        bool _away;
        bool _walkingOff;
        float _crossedUntil;
        string _asideWhy;

        const float Toughness = 2f;

        static SwingRival _live;

        SwingEnemyMesh _flesh;

        /// <summary>
        /// Caps the frame time at 0.25 s, so one long hitch cannot move the change a long way in a
        /// single step.
        /// </summary>
        static float ChangeDt => Mathf.Min(Time.deltaTime, 0.25f);

        /// <summary>
        /// Shows the man at a given world point and velocity without the gathering glow. Returns
        /// false unless a street set is held and the rig is built. Clearing till-down keeps him
        /// shown until the state is ended on purpose.
        /// </summary>
        public static bool ChangeMan(Vector3 feet, Vector3 vel)
        {
            var r = _live;
            if (r == null || r._tw == null || r._root == null || r._rig == null || !r._rig.RigBuilt) return false;
            r.BetweenAt(feet, vel, false);
            r._betweenTillDown = false;
            BSay("shown at " + feet.ToString("0") + (vel.sqrMagnitude > 1f ? " going " + vel.magnitude.ToString("0") + " m/s" : ""));
            return true;
        }

        /// <summary>
        /// Turning on only acts when he is not already shown: he is placed at his own feet, still,
        /// with swell and glow full. Turning off clears swell and glow but, unlike ChangeManEnd,
        /// leaves _towerStoop as it is.
        /// </summary>
        public static void ChangeManShown(bool on)
        {
            var r = _live;
            if (r == null || (on && (r._tw == null || r._root == null || r._rig == null || !r._rig.RigBuilt))) return;
            if (on && !r._between) { r.BetweenAt(r.Feet, Vector3.zero, true); r._betweenTillDown = false; }
            else if (!on && r._between)
            {
                r._between = false; r._betweenTillDown = false;
                r._swellK = 0f; r._glowFlare = false;
            }
        }

        public static void ChangeManEnd()
        {
            var r = _live;
            if (r == null || !r._between) return;
            r._between = false; r._betweenTillDown = false;
            r._towerStoop = 0f; r._swellK = 0f; r._glowFlare = false;
            BSay("gone into the next form");
        }

        /// <summary>
        /// Starts the shrink back into the man, but only while a giant is fully out and alive.
        /// </summary>
        public static bool FormIntoMan()
        {
            var r = _live;
            if (r == null || r._giant != Giant.Out || !r.GiantAlive) return false;
            r.StartShrink();
            return true;
        }

        /// <summary>
        /// World point of his torso: the upper-body bone when the rig and root are active,
        /// otherwise 1.15 m above his feet, and zero when there is no rival.
        /// </summary>
        public static Vector3 ChangeManCore
        {
            get
            {
                var r = _live;
                if (r == null) return Vector3.zero;
                if (r._rig != null && r._rig.BoneUpperBody != null && r._root != null && r._root.gameObject.activeInHierarchy)
                    return r._rig.BoneUpperBody.position;
                return r.Feet + Vector3.up * 1.15f;
            }
        }

        /// <summary>
        /// Velocity in world m/s, with the U scaling undone.
        /// </summary>
        public static Vector3 ChangeManVel
        {
            get { var r = _live; return r == null ? Vector3.zero : r.vel / U; }
        }

        /// <summary>
        /// Enters the between state. Any move in progress is cut off, and ragdoll or getup becomes
        /// approach so he does not carry on lying down. The act is reset only when no giant phase
        /// is running.
        /// </summary>
        void BetweenAt(Vector3 feet, Vector3 v, bool gather)
        {
            if (_move != Move.None)
            {
                SwingOff();
                _move = Move.None;
                _mv = Vector3.zero;
            }
            if (mode == "ragdoll" || mode == "getup") mode = "approach";
            _brawl = false;
            _pour = 0f;
            if (gather) { _swellK = 1f; _glowFlare = true; }
            else { _swellK = 0f; _glowFlare = false; _unswell = 1f; }
            if (_giant == Giant.None) { _act = Act.Rest; _actT = 0f; }
            // He counts as grounded only when his feet are within 5 cm of the ground found by
            // probing from 1 m above, and he is not rising faster than 0.5 m/s. Example: feet at y
            // 10.03 over ground at 10 with v.y 0 is grounded, so he is snapped to 10 and vertical
            // speed is cleared.
            float yb = Ground(feet, feet.y + 1f);
            pos = feet * U;
            vel = v * U;
            grounded = feet.y <= yb + 0.05f && v.y <= 0.5f;
            if (grounded) { pos.y = yb * U; vel.y = 0f; }
            _betweenFall = 0f; _betweenFor = 0f;
            _between = true;
            // The body is turned back on so the shown man is visible, unless the rival is not
            // fielded or the body is hidden while being redressed.
            if (_root != null && !_root.gameObject.activeSelf && Fielded && !_hiddenDress) _root.gameObject.SetActive(true);
        }

        /// <summary>
        /// Moves the shown man each frame in world units, converting pos and vel through U and
        /// writing them back scaled.
        /// </summary>
        void BetweenStep(float dt)
        {
            if (_giant == Giant.None) _act = Act.Rest;
            _brawl = false;
            _betweenFor += dt;
            // The 8 s release only happens once he is standing and no form change is driving him.
            if (_betweenFor > 8f && grounded && _fc == null)
            {
                _between = false; _betweenTillDown = false;
                BSay("held 8 s with nothing to let him go: his own again");
                return;
            }
            Vector3 v = vel / U;
            Vector3 f = pos / U;
            if (!grounded)
            {
                // Free fall under 9.81 m/s². _betweenFall keeps the peak sink speed, because v is
                // flattened on landing.
                v.y -= BetweenG * dt;
                f += v * dt;
                _betweenFall = Mathf.Max(_betweenFall, -v.y);
                float yb = Ground(f, f.y + 1.5f);
                if (f.y <= yb)
                {
                    f.y = yb;
                    grounded = true;
                    float fell = _betweenFall;
                    // On landing, 35% of the horizontal speed is kept and vertical speed is
                    // dropped.
                    v = new Vector3(v.x, 0f, v.z) * 0.35f;
                    // Landings faster than 8 m/s use the heavy sound. Volume is fell/12 clamped to
                    // 0.5–1.4, so 12 m/s plays at 1.0 and 3 m/s at 0.5.
                    SwingSfx.Scene(fell > 8f ? "land_heavy" : "body_land_small", f, Mathf.Clamp(fell / 12f, 0.5f, 1.4f), WalkOffSpeed, 22000f);
                    // Falls over 6 m/s raise dust and add a stoop. At 9 m/s the dust amount is
                    // 120·0.45 = 54 and the stoop is 0.5·0.8 = 0.4.
                    if (fell > 6f)
                    {
                        SwingElephantFx.Dust(f, Vector3.up, 120f * Mathf.Clamp01(fell / 20f), 0.1f, false);
                        _towerStoop = Mathf.Clamp01(fell / 18f) * 0.8f;
                    }
                    BSay("down on his feet at " + fell.ToString("0") + " m/s");
                    if (_betweenTillDown && _fc == null) { _between = false; _betweenTillDown = false; }
                }
            }
            else
            {
                // Ground friction that does not depend on frame rate: horizontal speed falls to 8%
                // per second. At dt 0.5, k is about 0.283, and two such frames give 0.08.
                float k = Mathf.Pow(0.08f, dt);
                v.x *= k;
                v.z *= k;
                v.y = 0f;
                f += v * dt;
                f.y = Ground(f, f.y + 1f);
                // The stoop eases off at 1.6 per second, so the largest stoop of 0.8 is gone in
                // 0.5 s.
                _towerStoop = Mathf.MoveTowards(_towerStoop, 0f, dt * 1.6f);
                if (_betweenTillDown && _fc == null) { _between = false; _betweenTillDown = false; }
            }
            pos = f * U;
            vel = v * U;
        }

        /// <summary>
        /// Drives _fc each frame. It gives the change a core point that matches the giant phase:
        /// the grow spot, the living giant while it shrinks or leaves, or otherwise the man's
        /// torso.
        /// </summary>
        void StepFormChange(float dt)
        {
            if (_fc == null) return;
            Vector3 core;
            if (_giant == Giant.Grow) core = _giantFeet + Vector3.up * 1.15f;
            else if (_giant == Giant.Shrink || _giant == Giant.Leave) core = GiantAlive ? GiantAt + Vector3.up * 1.15f : ChangeManCore;
            else core = ChangeManCore;
            _fc.Core = core;
            _fc.Step(dt);
            if (_giant == Giant.Grow)
            {
                // While growing, the change decides when the man is visible, and that choice is
                // copied into the between state every frame.
                bool show = _fc.ManShown;
                if (show && !_between) { BetweenAt(Feet, Vector3.zero, true); _betweenTillDown = false; }
                else if (!show && _between) { _between = false; _swellK = 0f; _glowFlare = false; }
            }
            // Once the change reports Done it is ended and dropped, so later calls stop at the
            // null check.
            if (_fc.Done) { _fc.End(); _fc = null; }
        }

        void FormChangeOff()
        {
            if (_fc != null) { _fc.End(); _fc = null; }
            _between = false; _betweenTillDown = false;
        }

        static void BSay(string s) { Debug.Log("[SWING] rival · between his forms: " + s); }

        /// <summary>
        /// Drains health while a rider pours into the giant. Returns true only when that breaks the
        /// form, lets the rider go and starts the shrink. _pourFor is -1 while no pour is running,
        /// so the first poured frame is the one where it equals -1.
        /// </summary>
        bool PouredInto(float dt, string what)
        {
            string who;
            if (!SwingGiantRide.PouringInto(_giantRoot, out who))
            {
                if (_pourFor >= 0f) Say("the pour into the " + what + " stopped after " + _pourFor.ToString("0.0") + " s");
                _pourFor = -1f;
                return false;
            }
            float now = Time.time;
            bool first = _pourFor < 0f;
            if (first) { _pourFor = 0f; Say(who + " poured into the " + what + " from on its back"); }
            _pourFor += dt;
            // Health never drops below keep: 2% of VillainMax, or KeepFloor if that is larger.
            float keep = Mathf.Max(0.02f * VillainMax, KeepFloor);
            // Drain rate is one form share spread over PourSecs, with at least 0.5 s. Example:
            // VillainMax 100, share 0.2 and PourSecs 4 take 5 health per second, so the share is
            // gone in 4 s.
            health = Mathf.Max(keep, health - VillainMax * FormShare / Mathf.Max(0.5f, SwingGiantRide.PourSecs) * dt);
            _rideNext = Mathf.Min(_rideNext, now + 0.5f);
            if (_cat != null)
            {
                // Flinches are spaced at least 0.18 s apart, and a cry comes every 1.2–1.8 s, plus
                // one on the first poured frame.
                if (now - _pourFlinchAt > 0.18f) { _pourFlinchAt = now; _cat.Flinch(_cat.Feet + UnityEngine.Random.insideUnitSphere * 3f, 2.8f); }
                if (first || now >= _pourCryAt) { _pourCryAt = now + UnityEngine.Random.Range(1.2f, 1.8f); _cat.Roar(); }
            }
            else if (_snake != null)
            {
                if (now - _pourFlinchAt > 0.2f) { _pourFlinchAt = now; _snake.Flinch(UnityEngine.Random.value < 0.5f ? -1f : 1f, 2.2f); }
                if (first || now >= _pourCryAt)
                {
                    _pourCryAt = now + UnityEngine.Random.Range(1.2f, 1.8f);
                    SwingSfx.Scene("snake_hiss", _snake.Head, 1.4f, SwingFrom, 22000f);
                }
            }
            else if (_wolf != null)
            {
                if (now - _pourFlinchAt > 0.2f) { _pourFlinchAt = now; _wolf.Flinch(UnityEngine.Random.value < 0.5f ? -1f : 1f); }
                if (first || now >= _pourCryAt) { _pourCryAt = now + UnityEngine.Random.Range(1.2f, 1.8f); _wolf.Say(UnityEngine.Random.value < 0.5f ? "growl" : "whine", 1f); }
            }
            // The form holds until health has fallen a full share below _formHurt, or until health
            // is within 0.5 of the floor.
            if (_formHurt - health < VillainMax * FormShare && health > keep + 0.5f) return false;
            Say("a man again: " + who + " poured into the " + what + " from on its back (" + _pourFor.ToString("0.0") + " s)");
            _pourFor = -1f;
            SwingGiantTags.RaiseBroken(_giantRoot, _form ?? what.ToUpperInvariant(), who + " poured in from on it");
            SwingGiantRide.LetGoOf(_giantRoot);
            _counterTo = null;
            StartShrink();
            return true;
        }

        /// <summary>
        /// The cat's side of being ridden. Returns false when nobody rides it, so the caller runs
        /// its normal behaviour. Otherwise it returns true and takes over the frame, with pos
        /// following the cat's feet.
        /// </summary>
        bool RiddenCat(float dt, string aside)
        {
            if (_cat == null || _giantRoot == null || !SwingGiantRide.Rides(_giantRoot)) { _rideSince = -1f; return false; }
            float now = Time.time;
            pos = _cat.Feet * U;
            if (_rideSince < 0f)
            {
                _rideSince = now; _rideNext = now + Tell(1.2f); _rideRunAt = now + 0.6f; _rideSwipeAt = -1f;
                _cat.Roar(); Say("he's on the cat's back");
            }
            // The bystander alert is repeated at most every 0.8 s.
            if (now - _panicAt > 0.8f) { _panicAt = now; SwingBystanders.TriggerAlert(pos.x, pos.z, 3f, 2f); }
            if (PouredInto(dt, "cat")) return true;
            // Holds the giant's time open for at least 2 s more while it is ridden.
            _giantUntil = Mathf.Max(_giantUntil, now + 2f);
            if (FormOver(aside, true, 0f, dt)) { SwingGiantRide.LetGoOf(_giantRoot); return true; }
            if (_cat.Leaping) return true;
            Vector3 rider = SwingGiantRide.RiderAt;
            SwingGoreBody cg = _cat.Gore;
            var cn = cg != null ? cg.Nodes : null;
            // Nodes up to index 12 are read below, so more than 12 nodes are needed.
            bool hasBones = cn != null && cn.Length > 12;
            if (now >= _rideNext)
            {
                int nearPaw = -1;
                if (hasBones)
                {
                    // A paw is near when the rider is within 1.05 times the distance between nodes
                    // 5 and 8 of node 5 or node 9. The nearer of the two picks the side.
                    float span = Vector3.Distance(cn[5], cn[8]);
                    float d0 = Vector3.Distance(cn[5], rider), d1 = Vector3.Distance(cn[9], rider);
                    if (Mathf.Min(d0, d1) < GetupDur * span) nearPaw = d0 < d1 ? 0 : 1;
                }
                // A near paw gives a 55% chance of a swipe. Otherwise the cat bucks for 0.9 s.
                if (nearPaw >= 0 && UnityEngine.Random.value < 0.55f)
                {
                    _cat.StrikeAt(true, rider);
                    _cat.Swipe(nearPaw); _cat.Growl();
                    _rideSwipeAt = now + 0.3f; _rideSwipeSide = nearPaw;
                }
                else { _rideBuckUntil = now + 0.9f; _rideBuckAt = now; _cat.Growl(); }
                // The gap between attacks is divided by Hard: at Hard 2 it becomes 1.2–1.9 s.
                _rideNext = now + UnityEngine.Random.Range(2.4f, 3.8f) / Hard;
            }
            // The swipe lands 0.3 s after its wind-up, at node 8 or node 12 for the chosen side,
            // or at the cat's middle if it has too few nodes.
            if (_rideSwipeAt > 0f && now >= _rideSwipeAt)
            {
                _rideSwipeAt = -1f;
                _cat.StrikeAt(false, rider);
                Vector3 hitAt = hasBones ? cn[_rideSwipeSide == 0 ? 8 : 12] : _cat.Middle;
                // Knockback points from the cat's middle toward the rider, or straight up when
                // they overlap. Its strength scales with Hard clamped to 0.6–1.4.
                Vector3 k = rider - _cat.Middle;
                k = k.sqrMagnitude > 0.0001f ? k.normalized : Vector3.up;
                float checkAmt = 0.75f * Mathf.Clamp(Hard, 0.6f, 1.4f);
                SwingGiantRide.Struck(_giantRoot, hitAt, k * 10f + Vector3.up * 3f, checkAmt);
            }
            // While a buck lasts, the cat flinches every 0.28 s.
            if (now < _rideBuckUntil && now >= _rideBuckAt) { _cat.Flinch(_cat.Feet + UnityEngine.Random.insideUnitSphere * 3f, 2.2f); _rideBuckAt = now + 0.28f; }
            // A new run starts every 2.2 s and only after the buck ends. With _giantLen 10 it
            // heads 15 m in a random direction, or to a street point found ahead instead.
            if (now >= _rideRunAt && now >= _rideBuckUntil)
            {
                _rideRunAt = now + 2.2f;
                Vector3 cf = _cat.Feet;
                float want = 1.5f * Mathf.Max(4f, _giantLen);
                Vector3 goal = cf + Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0) * Vector3.forward * want;
                Vector3 onStreet;
                if (StreetAhead(cf, want, out onStreet)) goal = onStreet;
                _cat.Walk(new[] { new Vector3(goal.x, Ground(goal, cf.y + 2f), goal.z) }, true);
            }
            return true;
        }

        /// <summary>
        /// The snake's side of being ridden. It keeps the same return contract and timers as the
        /// cat, with pos following the snake's head.
        /// </summary>
        bool RiddenSnake(float dt, string aside)
        {
            if (_snake == null || _giantRoot == null || !SwingGiantRide.Rides(_giantRoot)) { _rideSince = -1f; return false; }
            float now = Time.time;
            pos = _snake.Head * U;
            if (_rideSince < 0f)
            {
                _rideSince = now; _rideNext = now + Tell(1.2f); _rideRunAt = now + 0.6f;
                SwingSfx.Scene("snake_hiss", _snake.Head, 1.2f, 25f, 22000f); Say("he's on the snake");
            }
            if (now - _panicAt > 0.8f) { _panicAt = now; SwingBystanders.TriggerAlert(pos.x, pos.z, 3f, 2f); }
            if (PouredInto(dt, "snake")) return true;
            _giantUntil = Mathf.Max(_giantUntil, now + 2f);
            if (FormOver(aside, true, 0f, dt)) { SwingGiantRide.LetGoOf(_giantRoot); return true; }
            // While the snake is busy, it takes no new action that frame.
            if (_snake.Busy) return true;
            Vector3 rider = SwingGiantRide.RiderAt;
            if (now >= _rideNext)
            {
                float dist = Vector3.Distance(_snake.Head, rider);
                // The snake strikes only when the rider is more than 3 m away and within 1.3 times
                // its reach, and then with a 60% chance. The bite lands through RiddenBite.
                if (dist > 3f && dist < _snake.Reach * 1.3f && UnityEngine.Random.value < 0.6f) _snake.Strike(rider, RiddenBite);
                else { _rideBuckUntil = now + 1.1f; _rideBuckAt = now; SwingSfx.Scene("snake_writhe", _snake.Head, 1f, 20f, 22000f); }
                _rideNext = now + UnityEngine.Random.Range(2.2f, 3.5f) / Hard;
                // Returning right after choosing means the buck flinch and the run wait for a
                // later frame.
                return true;
            }
            if (now < _rideBuckUntil && now >= _rideBuckAt) { _snake.Flinch(UnityEngine.Random.value < 0.5f ? -1f : 1f, 1.7f); _rideBuckAt = now + 0.3f; }
            // Unlike the cat, the snake's runs are not held back by a buck. Each run covers half
            // of max(6, _giantLen).
            if (now >= _rideRunAt)
            {
                _rideRunAt = now + 1.8f;
                Vector3 sf = _snake.Head;
                Vector3 goal = sf + Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0) * Vector3.forward * (0.5f * Mathf.Max(6f, _giantLen));
                _snake.GoTo(new Vector3(goal.x, Ground(goal, sf.y + 2f), goal.z), true);
            }
            return true;
        }

        /// <summary>
        /// Called back when the strike reaches the rider. It knocks the rider from the head toward
        /// them at 8 plus 2 upward, with Hard clamped as for the cat.
        /// </summary>
        void RiddenBite()
        {
            if (_snake == null || _giantRoot == null) return;
            Vector3 rider = SwingGiantRide.RiderAt;
            Vector3 mouth = _snake.Snout;
            Vector3 k = rider - _snake.Head;
            k = k.sqrMagnitude > 0.0001f ? k.normalized : Vector3.up;
            SwingGiantRide.Struck(_giantRoot, mouth, k * 8f + Vector3.up * 2f, 0.8f * Mathf.Clamp(Hard, 0.6f, 1.4f));
        }

        /// <summary>
        /// Share of VillainMax that one form must lose. Street sets set it between 0.05 and 0.5;
        /// otherwise it is 0.2.
        /// </summary>
        float FormShare => _tw != null && _tw.street ? Mathf.Clamp(_tw.formShare, 0.05f, 0.5f) : 0.2f;

        /// <summary>
        /// With a second kind set, odd spray counts use kind2 and even counts use kind. With no set
        /// the value is 11.
        /// </summary>
        int SprayKind { get { return _tw != null && _tw.kind2 >= 0 && _twSprays % 2 == 1 ? _tw.kind2 : (_tw != null ? _tw.kind : 11); } }
        string SprayName => ((SwingApexBeasts.Kind)SprayKind).ToString().ToLowerInvariant();

        public static bool StreetHas { get { return _live != null && _live._tw != null && _live._tw.street; } }

        /// <summary>
        /// Takes a cat already in the scene as his form and reparents it under the giant holder
        /// while keeping its world pose.
        /// </summary>
        public static bool StreetTake(TowerSet set, SwingBigCat cat)
        {
            var r = _live;
            if (r == null || set == null || cat == null || r._root == null || r._rig == null || !r._rig.RigBuilt) return false;
            r.TakeBase(set);
            // The holder is made once, survives scene loads, and is shared statically by every
            // rival.
            if (_giantRoot == null)
            {
                var holder = new GameObject("~Rival's giant");
                UnityEngine.Object.DontDestroyOnLoad(holder);
                _giantRoot = holder.transform;
                SwingReplay.Keep(_giantRoot);
            }
            cat.transform.SetParent(_giantRoot, true);
            r.AdoptCat(cat);
            TwSay("taken in the street as the fall's cat, at " + cat.Feet.ToString("0") + "; the route " + set.route.Count + " marks");
            return true;
        }

        public static bool StreetCatAt(TowerSet set, Vector3 at, float yaw)
        {
            var r = _live;
            if (r == null || set == null || r._root == null || r._rig == null || !r._rig.RigBuilt) return false;
            r.TakeBase(set);
            if (_giantRoot == null)
            {
                GameObject holder = new GameObject("~Rival's giant");
                UnityEngine.Object.DontDestroyOnLoad(holder);
                _giantRoot = holder.transform;
                SwingReplay.Keep(_giantRoot);
            }
            // The kind follows the apex giant setting, and the scale is clamped to 1.5–12. The cat
            // is made with a fixed seed.
            SwingBigCat.Kind ck = SwingApexGiant.CatKind == 1 ? SwingBigCat.Kind.Panther : SwingBigCat.Kind.Tiger;
            float scale = Mathf.Clamp(SwingApexGiant.CatScale, 1.5f, 12f);
            SwingBigCat cat;
            // If making the cat throws, the exception is logged and treated as no cat.
            try { cat = SwingBigCat.Make(ck, _giantRoot, at, yaw, 9310, scale); }
            catch (Exception e) { Debug.LogException(e); cat = null; }
            // TakeBase has already run at this point, so the set is let go with TowerLet before
            // returning false.
            if (cat == null) { TowerLet(); return false; }
            r.AdoptCat(cat);
            TwSay("taken in the street as his cat, made at " + at.ToString("0") + " (out of his sight)");
            return true;
        }

        /// <summary>
        /// Reports body and mouth points for a cat or wolf form only. A snake form returns false.
        /// </summary>
        public static bool StreetFormOut(out Vector3 mid, out Vector3 mouth)
        {
            mid = mouth = Vector3.zero;
            var r = _live;
            if (r == null || r._tw == null || !r._tw.street || r._giant == Giant.None) return false;
            if (r._cat != null) { mid = r._cat.Middle; mouth = r._cat.Mouth; return true; }
            if (r._wolf != null) { mid = r._wolf.Middle; mouth = r._wolf.HeadAt; return true; }
            return false;
        }

        public static float StreetFormHold01
        {
            get
            {
                var r = _live;
                if (r == null || r._tw == null || !r._tw.street || r._giant == Giant.None) return 1f;
                // How much of the current form's share is still left to beat. Example: VillainMax
                // 100, share 0.2, _formHurt 80 and health 70 give 1 − 10/20 = 0.5.
                return 1f - Mathf.Clamp01((r._formHurt - r.health) / Mathf.Max(1f, r.VillainMax * r.FormShare));
            }
        }

        public static float Health01
        {
            get
            {
                var r = _live;
                if (r == null) return 1f;
                return Mathf.Clamp01(r.health / Mathf.Max(1f, r.VillainMax));
            }
        }

        public static bool IsHisGiant(Transform t)
        {
            return t != null && _giantRoot != null && (t == _giantRoot || t.IsChildOf(_giantRoot));
        }

        public static bool StreetBeatForm()
        {
            var r = _live;
            if (r == null || r._tw == null || !r._tw.street || r._giant != Giant.Out) return false;
            // Drops health to one full share below _formHurt. After TowerKeep, _formHurt is raised
            // if needed so the gap stays at least one share, which makes StreetFormHold01 read 0.
            r.health = Mathf.Min(r.health, r._formHurt - r.VillainMax * r.FormShare);
            r.TowerKeep();
            r._formHurt = Mathf.Max(r._formHurt, r.health + r.VillainMax * r.FormShare);
            TwSay("the developer's row: the form's beating full");
            return true;
        }

        /// <summary>
        /// Resets him to start a street set. With no set held, he is sent away and brought back to
        /// the arena. With a set held, _tw is cleared before GiantGone runs, and then the new set
        /// is stored.
        /// </summary>
        void TakeBase(TowerSet set)
        {
            _devouredT = 0f; _takenT = 0f;
            _respawnNear = false; _walkingOff = false;
            if (_tw == null)
            {
                VillainAway("THE STREET takes him", true);
                SwingOff(); _away = false; BackAtArena();
            }
            else
            {
                _tw = null;
                if (_giant != Giant.None) GiantGone(true);
            }
            _tw = set;
            _twAt = Tw.Form;
            _twT = 0f;
            // The man index is clamped to 1–2. He is reskinned when it differs from the current
            // look or a dressing is pending, and a skin failure is logged instead of thrown.
            VillainMan = Mathf.Clamp(set.man, 1, 2);
            if (_dressedAs != VillainMan || _dressing != null)
            {
                try { SwingCharacterSkin.Apply(_rig, SwingFinalVillain.LookOf((SwingFinalVillain.Who)VillainMan)); }
                catch (Exception e) { Debug.LogException(e); }
                _dressing = null; _dressedAs = VillainMan; _dressingAs = VillainMan; _hiddenDress = false;
            }
            _act = Act.Rest; _actT = 0f; _step = 0;
            _brawl = false; _glowFlare = false; _pour = 0f; _swellK = 0f; _towerStoop = 0f;
            // The spray count restarts at 0, so SprayKind begins again with the set's first kind.
            _twSprays = 0; _twBeat = 0; _twPerch = -1; _twDive = false; _twClimbing = false;
            _engagedSince = -1f; _lastEngaged = Time.time;
        }
    }
}
