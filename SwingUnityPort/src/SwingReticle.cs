using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    // The aim reticle: a mark built from rectangles and rings, shaded with a dark blur and a wide
    // soft glow, drawn centre-screen or over the locked target, plus the gun's spread cross and the
    // hit markers.
    public sealed class SwingReticle : MonoBehaviour
    {
        const int TEX = 192; // px
        const float ELEM_PX = 32f;          // the textures' canvas; the drawn box is `size`
        const float CANVAS_PX = 48f;        // the free mark's box at size 32
        const float CANVAS_LOCKED_PX = 64f; // the locked treatment's box at size 32
        const float VIEWBOX = 26f;

        Texture2D _tex;
        Texture2D _texLocked; // the gold twin, for when the lock holds a target
        Texture2D _texMark;   // the kill/hit feedback, shown under the cross whenever it lands
        SwingWebSystem _webs;
        SwingLockOn _lock;   // for the hover hints and the locked target's screen point
        SwingGunner _gunner; // whether the primary is a gun: then the spread cross is drawn
        bool _live;
        Vector2? _lockedNDC;
        float _scale = 1f;
        float _spreadPx;
        int _over;
        SwingCameraRig _rig;
        SwingInput _input;
        readonly List<Vector2> _formNdc = new List<Vector2>(8);
        public float topFraction = 0.34f; // the free mark's height, as a fraction of the screen from the top
        public float size = 32f;          // the caret's box
        public float baseOpacity = 0.9f;
        public float liveScale = 1.3f;    // the mark grows while the aim ray finds something to grab
        public float attachedOpacity = 0.85f; // the whole mark dims while a web is attached
        public float lockedScale = 1.5f;

        static readonly Color Red = new Color(1f, 0.1764706f, 0.24313726f); // #FF2D3E
        static readonly Color Gold = new Color(1f, 0.8235294f, 0.24313726f); // #FFD33E
        static readonly Color KillRed = new Color(1f, 0.16f, 0.12f);
        public static bool Shown = true;
        public static float SizeK = 1f; // the menu's "reticle size" multiplier, on top of `size`
        public static bool HitMarkers = true;
        // Set once the lock lands on the formation.
        static bool _formationTaught;
        // Set when the lesson starts: it plays once per run.
        static bool _lessonDone;
        // True while the lesson holds the player's view.
        public static bool FormationHoldsLook { get; private set; }
        // Reset on every fresh load.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void FreshFormation()
        {
            // These statics outlive scenes, so every flag and clock is cleared before the first
            // scene loads.
            _formationTaught = false;
            _lessonDone = false;
            _lesson = Lesson.Waiting;
            FormationTimeScale = 1f;
            FormationHoldsLook = false;
            _seenFor = 0f;
        }
        // The lesson's clock: eases down to LessonSlow while the lock onto the formation is the
        // ask, and back to 1 once it is made, the formation is gone or the time is up.
        public static float FormationTimeScale { get; private set; } = 1f;
        static readonly SwingAsk LessonAsk = SwingAsk.Click(SwingBtn.LSClick, "SHIFT", "TARGET THE FORMATION");
        const float LessonSlow = 0.25f;
        const float LessonIn = 0.35f;
        const float LessonOut = 0.5f;
        const float LessonTurn = 0.6f;
        const float LessonHold = 4f;
        const float LessonReach = 40f;
        const float LessonFormed = 1f;
        enum Lesson { Waiting, Slow, Out }
        static Lesson _lesson;
        static float _lessonT, _outT;
        // Unscaled seconds the formation has been in play before the lesson starts; it pauses,
        // not resets, while the game isn't playing.
        static float _seenFor;
        static float _outFrom = 1f; // the time scale Out eases from
        static float EaseLesson(float t)
        {
            t = Mathf.Clamp01(t);
            // Smoothstep on the clamped t: 0 at 0, 0.5 at 0.5, and 1 from 1 on, with a flat slope
            // at both ends.
            return t * t * (3f - 2f * t);
        }
        void FormationLesson()
        {
            if (!SwingHud.Tips)
            {
                if (_lesson != Lesson.Waiting)
                {
                    // With tips turned off, any running lesson ends silently and time returns to
                    // 1.
                    LessonEnd(null);
                }
                _seenFor = 0f;
                return;
            }
            if (!_formationTaught && _lock != null && _lock.OnFormation)
            {
                _formationTaught = true;
                Debug.Log("[SWING] lesson · the formation's lock: taught (on its leader)");
            }
            // Unscaled time keeps the lesson's clock running at full speed while it slows the
            // game. The 0.1 s cap stops a hitch from skipping whole phases.
            var rdt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            var lead = Vector3.zero;
            int alive = 0;
            bool hasLead = SwingStoryApex.Running && SwingApexBeasts.FormationLeadAtTower(out lead, out alive);
            bool near = hasLead && (lead - transform.position).sqrMagnitude <= LessonReach * LessonReach;
            // A film, a knockdown or the ride's end cuts the lesson short.
            bool stops = SwingCutscene.Playing || SwingHud.Now == SwingHud.Owner.Film ||
                         SwingPlayerDamage.Dead || !SwingStoryApex.Running;
            // Only while the game is playing and the bullet cam isn't riding.
            bool atSpinTime = SwingHud.Play && !SwingBulletCam.Riding;
            switch (_lesson)
            {
            case Lesson.Waiting:
                FormationTimeScale = 1f;
                FormationHoldsLook = false;
                if (_formationTaught || !hasLead || stops) { _seenFor = 0f; break; }
                // _seenFor only grows while the game is playing. It is reset only by the branch
                // above, so a pause or bullet-cam ride suspends the count without restarting it.
                if (!_lessonDone && atSpinTime) _seenFor += rdt; // paused in every other case, stays paused
                // The lesson starts only after the formation has been in play for LessonFormed
                // seconds and its leader is within 40 m.
                if (!_lessonDone && atSpinTime && near && _seenFor >= LessonFormed)
                {
                    _lesson = Lesson.Slow;
                    // The flag is set at the start of the lesson rather than at its end, so a
                    // lesson that is cut short never replays in this run.
                    _lessonDone = true; // plays once
                    _lessonT = 0f;
                    Debug.Log("[SWING] lesson · the formation's lock: the first formation at the tower" +
                              " comes at him (" + alive + " in its line, its leader " +
                              (lead - transform.position).magnitude.ToString("0") +
                              " m out): slowed, his view turned to it, the ask at the bottom");
                }
                break;
            case Lesson.Slow:
                if (stops)
                {
                    LessonEnd("a film, or he's down");
                    break;
                }
                if (atSpinTime)
                {
                    _lessonT += rdt;
                    // Eases from 1 down to LessonSlow over LessonIn seconds and then holds there
                    // until one of the exits below fires.
                    FormationTimeScale = Mathf.Lerp(1f, LessonSlow, EaseLesson(_lessonT / LessonIn));
                    if (_formationTaught || !hasLead || _lessonT >= LessonHold)
                    {
                        // Out starts from whatever scale Slow had reached, so an early exit during
                        // the ease-in does not snap.
                        _outFrom = FormationTimeScale; _outT = 0f;
                        _lesson = Lesson.Out;
                        FormationHoldsLook = false;
                        Debug.Log("[SWING] lesson · the formation's lock: " +
                                  (_formationTaught ? "locked" : (!hasLead ? "the formation's gone" : "its seconds up")) +
                                  " after " + _lessonT.ToString("0.0") + " s: time comes back");
                        break;
                    }
                    FormationHoldsLook = true;
                    // His view swings round to the line for the first beat; the lock itself still
                    // decides whose name it takes
                    if (_lessonT < LessonTurn) TurnTo(lead, rdt);
                    SwingHud.Prompt(LessonAsk, SwingHud.Pri.Vehicle);
                }
                break;
            case Lesson.Out:
                // A film or a death during Out restores time at once without logging.
                if (stops) { LessonEnd(null); break; }
                if (atSpinTime)
                {
                    _outT += rdt;
                    // The lerp runs from _outFrom to 1 over LessonOut seconds. The scale is set to
                    // exactly 1 at the end so no rounding residue is left.
                    FormationTimeScale = Mathf.Lerp(_outFrom, 1f, EaseLesson(_outT / LessonOut));
                    if (_outT >= LessonOut) { FormationTimeScale = 1f; _lesson = Lesson.Waiting; }
                }
                break;
            }
        }
        static void LessonEnd(string why)
        {
            if (why != null)
            {
                Debug.Log("[SWING] lesson · the formation's lock: cut short (" + why + "): time back at once");
            }
            FormationTimeScale = 1f;
            FormationHoldsLook = false;
            _lesson = Lesson.Waiting;
        }
        // Eases the view toward the formation's leader, backing off under the player's own aim
        // move, and not at all while something else is already steering.
        void TurnTo(Vector3 lead, float rdt)
        {
            if (_rig == null) _rig = Object.FindAnyObjectByType<SwingCameraRig>();
            if (_input == null) _input = Object.FindAnyObjectByType<SwingInput>();
            // Yields to the lock when it is already steering or holding a target, so the two never
            // fight over the camera.
            if (_rig == null || SwingLockOn.Steering || (_lock != null && _lock.Held && _lock.HasTarget)) return;
            var aim = lead - (transform.position + Vector3.up * 1.55f); // his chest
            var hp = new Vector2(aim.x, aim.z).magnitude;
            // Skips the turn when the leader is within 1 m horizontally, because the yaw there is
            // unstable when the leader is nearly straight above or below.
            if (hp < 1f) return;
            var yaw = Mathf.Atan2(aim.x, aim.z) * Mathf.Rad2Deg;
            // First person allows a wider pitch than third person
            var pitch = (_rig.FirstPerson
                ? Mathf.Clamp(Mathf.Atan2(aim.y, hp), -1.2f, 1.2f)
                : Mathf.Clamp(Mathf.Atan2(aim.y, hp) * 0.8f, -0.55f, 0.55f)) * Mathf.Rad2Deg;
            float aim01 = _input ? Mathf.Clamp01(_input.LookInputMag * 1.6f) : 0f;
            // The pull eases in over the first 0.2 s of the lesson and is framerate-independent
            // through the exponent. It falls to zero once the player's look input reaches 1/1.6 ≈
            // 0.63.
            float w = (1f - Mathf.Exp(-rdt * 9f * EaseLesson(_lessonT / 0.2f))) * (1f - aim01);
            _rig.NudgeTowards(yaw, pitch, w);
        }
        void OnDisable()
        {
            // Nothing else will reset the static time scale once this component stops updating, so
            // it is restored here.
            if (_lesson != Lesson.Waiting) LessonEnd("the reticle's off"); // the scene's over: nothing else will
        }

        bool ScopedCenter => _gunner && _gunner.Scoped;
        static float _markAt = -10f;
        // The last mark's outcome: a kill reads as its own red. Static so anything that knows
        // of a kill can mark without a reference.
        static bool _markKill;
        // A head shot reads as its own gold. Sticky against its frame's own follow-up mark
        // (a head kill marks twice: the head, then the death).
        static bool _markHead;
        const float HitLife = 0.25f;
        // A kill lingers and wears red.
        const float KillLife = 0.5f;
        const float MARK_CANVAS_PX = 48f; // the hit marker's box at size 32
        public static void Hit(bool kill, bool head = false)
        {
            if (SwingGunner.QuietRound) return;
            var now = Time.unscaledTime;
            // A head mark stays gold if another mark lands within 0.5 s of the last one. A head
            // kill calls Hit twice in a frame, first with head=true and then with head=false, and
            // the second call must not clear the gold. For example, Hit(false, true) at t=10.0
            // followed by Hit(true) at t=10.0 leaves both _markHead and _markKill set.
            _markHead = head || (_markHead && now - _markAt < 0.5f);
            // Kill red is sticky in the same way, so a plain hit just after a kill keeps the
            // longer red marker. Each call moves _markAt, which restarts the age and the 0.5 s
            // window.
            _markKill = kill || (_markKill && now - _markAt < 0.5f);
            _markAt = now;
        }

        /// <summary>
        /// Textures are built only once. Repeated enables reuse them, and only OnDestroy frees
        /// them.
        /// </summary>
        void OnEnable() { if (!_tex) _tex = Build(CANVAS_PX, Red, 1.5f, 0.9f, 3f, 0.55f); if (!_texLocked) _texLocked = Build(CANVAS_LOCKED_PX, Gold, 2f, 0.95f, 4.5f, 0.9f); if (!_texMark) _texMark = BuildMark(); }
        void OnDestroy()
        {
            if (_tex) Destroy(_tex);
            if (_texLocked) Destroy(_texLocked);
            if (_texMark) Destroy(_texMark);
        }

        void Update()
        {
            if (!_webs) _webs = Object.FindAnyObjectByType<SwingWebSystem>();
            if (!_lock) _lock = Object.FindAnyObjectByType<SwingLockOn>();
            if (!_gunner) _gunner = Object.FindAnyObjectByType<SwingGunner>();
            // Held AND aimed at someone: the mark swaps to its locked form, drawn over the target
            _lockedNDC = (_lock && _lock.Held && _lock.HasTarget) ? _lock.ScreenNDC() : null;
            FormationLesson();
            _live = false;
            if (_webs && _webs.aimCamera)
            {
                var ray = _webs.aimCamera.ViewportPointToRay(
                    new Vector3(0.5f, ScopedCenter ? 0.5f : _webs.aimViewportY, 0f));
                float range = _webs.grappleRange * 1.6f;
                // Vehicles are picked by the shared decider; everything else by the grapple mask.
                if (SwingVehicleGrab.Pick(ray, range, out _, out _, false) ||
                    Physics.Raycast(ray, out _, range, _webs.grappleMask, QueryTriggerInteraction.Ignore))
                    _live = true;
            }
            // Red over a hostile, blue over a civilian (see OverTarget).
            _over = OverTarget();
            // The locked mark holds its scale; the free one eases toward the live or rest scale.
            if (_lockedNDC.HasValue) _scale = lockedScale;
            else _scale = Mathf.Lerp(_scale, _live ? liveScale : 1f, Mathf.Min(1f, Time.unscaledDeltaTime * 12f));
        }

        // What, under the point the shot leaves from: 0 nothing, 1 a hostile, 2 a civilian.
        int OverTarget()
        {
            if (_gunner == null || (!SwingAbilityWheel.GunnerEnabled && !SwingDriveBy.Up)) return 0;
            var cam = _webs && _webs.aimCamera ? _webs.aimCamera : Camera.main;
            if (cam == null) return 0;
            var p = new Vector2(Screen.width * 0.5f,
                Screen.height * (ScopedCenter ? 0.5f : (_webs ? _webs.aimViewportY : 0.55f)));
            float tol = Screen.height * 0.035f;
            float reach = 350f;
            bool Near(Vector3 world)
            {
                var s = cam.WorldToScreenPoint(world);
                // The pick tolerance widens for near targets and narrows for far ones. The factor
                // is 1 at 30 m, capped at 2 from 15 m in, and floored at 0.6 beyond 50 m.
                return s.z > 0f && s.z < reach && ((new Vector2(s.x, s.y)) - p).magnitude < tol * Mathf.Clamp(30f / Mathf.Max(1f, s.z), 0.6f, 2f);
            }
            if (_dir == null) _dir = Object.FindAnyObjectByType<SwingOpponentDirector>();
            if (_dir != null && _dir.Opponents != null)
                foreach (var o in _dir.Opponents)
                    if (o != null && !o.populationDisabled && !o.Dead && !o.vanPassenger && Near(o.anchor / 6.76f + Vector3.up * 1.3f)) return 1;
            var civs = SwingBystanders.Instance ? SwingBystanders.Instance.Civs : null;
            if (civs != null)
                foreach (var c in civs)
                    if (c != null && !c.isDead && !c.mark && Near(c.pos / 6.76f + Vector3.up * 1.3f)) return c.side == 0 ? 2 : 1;
            return 0;
        }

        static int _restFrame = -10, _drawnFrame = -10;
        static Vector2 _restAt, _drawnVp;
        // Where the crosshair currently is, in viewport, while it's on screen this frame.
        public static bool DrawnAt(out Vector2 viewport)
        {
            viewport = _drawnVp;
            // Counts as drawn for two frames, so readers that run before this frame's OnGUI still
            // see last frame's spot.
            return _drawnFrame >= Time.frameCount - 2;
        }
        internal static bool Resting(out Rect r)
        {
            float s = 30f * Swing.UnityPort.SwingUI.K; r = new Rect(_restAt.x - s, _restAt.y - s, s * 2f, s * 2f);
            // True only if the free mark was placed this frame or the one before.
            return _restFrame >= Time.frameCount - 1;
        }
        void Awake() { useGUILayout = false; }

        void OnGUI()
        {
            if (SwingHomeScreen.HudSuppressed || SwingCharacterEditor.Active || SwingPauseMenu.Up) return;
            if (SwingSettingsMenu.MapShowing) return; // the map is open: nothing else draws over it
            // Bullet cam owns the screen
            if (SwingBulletCam.Riding) return;
            if (SwingHud.Now == SwingHud.Owner.Wheel || SwingHud.Now == SwingHud.Owner.Card ||
                SwingTitleCard.Up) return; // the wheel's scrim hides it; no reticle over a chapter card
            // Drawing happens only on Repaint. Layout and input events would otherwise draw twice
            // and stamp _drawnFrame twice.
            if (Event.current.type != EventType.Repaint || !_tex || !Shown) return;
            bool locked = _lockedNDC.HasValue && _texLocked;
            // A lock or a live aim shows the mark at full opacity. Otherwise it dims while a web
            // is attached.
            float opacity = locked || _live ? 1f
                : (_webs && _webs.HasAttachedWeb ? attachedOpacity : baseOpacity);
            // A locked target out of reach: the mark flickers low
            if (locked && _lock != null && _lock.HoverOutOfReach)
            {
                // The flicker swings between 0.28 and 0.48 at about 0.8 Hz.
                opacity = 0.38f + 0.10f * Mathf.Sin(Time.unscaledTime * 5f);
            }
            Texture2D mark = locked ? _texLocked : _tex;
            float canvas = locked ? CANVAS_LOCKED_PX : CANVAS_PX;
            // The box scales the caret size by the canvas-to-element ratio. For example, with size
            // 32, scale 1 and SizeK 1, the free mark is 32 × 48/32 = 48 px and the locked mark at
            // scale 1.5 is 32 × 1.5 × 64/32 = 96 px.
            float edge = size * _scale * SizeK * (canvas / ELEM_PX); // drawn box
            float x, y;
            if (locked)
            {
                // Over the target.
                var p = _lockedNDC.Value;
                x = Screen.width * (p.x * 0.5f + 0.5f);
                // NDC y grows upward and GUI y grows downward, so y is flipped. NDC −1…1 maps to
                // 0…Screen.
                y = Screen.height * (-p.y * 0.5f + 0.5f);
            }
            else
            {
                x = Screen.width * 0.5f;
                y = Screen.height * (ScopedCenter ? 0.5f : topFraction);
                // The rest point is recorded before any aircraft or drive-by override.
                _restFrame = Time.frameCount;
                _restAt = new Vector2(x, y);
                // Aloft, the aircraft's sight point takes over when there is one
                var camRef = _webs && _webs.aimCamera ? _webs.aimCamera : Camera.main;
                if (SwingAircraft.SpaceSight(Camera.main, out var spaceVp))
                {
                    x = spaceVp.x;
                    y = spaceVp.y;
                    _restAt = spaceVp;
                }
                // The drive-by salvo rides the overhead camera's mark
                if (SwingDriverCamera.Overhead && SwingDriveBy.Up && camRef != null)
                {
                    var sc = camRef.WorldToScreenPoint(SwingDriverCamera.OverheadMark);
                    // WorldToScreenPoint has its y origin at the bottom, so y is flipped for GUI.
                    // A point behind the camera (z ≤ 0) leaves the mark where it was.
                    if (sc.z > 0f) { x = sc.x; y = Screen.height - sc.y; }
                }
            }
            var prev = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, opacity);
            GUI.DrawTexture(new Rect(x - edge * 0.5f, y - edge * 0.5f, edge, edge), mark);
            _drawnFrame = Time.frameCount;
            // Stored as a viewport position with y up. Max(1) guards against a zero-sized screen.
            _drawnVp = new Vector2(x / Mathf.Max(1, Screen.width), 1f - y / Mathf.Max(1, Screen.height));

            // While locked, a smaller gold mark over each of the formation's other members.
            if (locked && _lock != null && _lock.FormationMarks(_formNdc) > 0)
            {
                // The formation's marks are 55% of the lock mark and drawn at 75% opacity.
                float sq = edge * 0.55f;
                GUI.color = new Color(1f, 1f, 1f, opacity * 0.75f);
                for (int i = 0; i < _formNdc.Count; i++)
                {
                    var q = _formNdc[i];
                    float sx = Screen.width * (q.x * 0.5f + 0.5f);
                    float sy = Screen.height * (-q.y * 0.5f + 0.5f);
                    GUI.DrawTexture(new Rect(sx - sq * 0.5f, sy - sq * 0.5f, sq, sq), _texLocked);
                }
                GUI.color = new Color(1f, 1f, 1f, opacity);
            }

            if (_gunner != null && (SwingAbilityWheel.GunnerEnabled || SwingDriveBy.Up) && !locked && !ScopedCenter && !SwingCarry.GunAway)
            {
                // The gun's cross, opening with the current spread
                var cam2 = _webs && _webs.aimCamera ? _webs.aimCamera : Camera.main;
                // Converts the spread angle into pixels as tan(spread) / tan(half FOV) × half the
                // screen height. For example, 2° of spread under a 60° FOV on a 1080 px screen
                // gives 0.0349 / 0.577 × 540 ≈ 33 px.
                float px = cam2 ? Mathf.Tan(_gunner.SpreadNow * Mathf.Deg2Rad) /
                    Mathf.Tan(cam2.fieldOfView * 0.5f * Mathf.Deg2Rad) * Screen.height * 0.5f : 0f;
                // The clamp keeps the cross from closing onto the mark or flying off screen. The
                // lerp smooths jumps in the spread.
                _spreadPx = Mathf.Lerp(_spreadPx, Mathf.Clamp(px, 3f, 90f), Mathf.Min(1f, Time.unscaledDeltaTime * 14f));
                GUI.color = _over == 1 ? KillRed : _over == 2 ? new Color(0.4f, 0.7f, 1f) : new Color(1f, 1f, 1f, 0.85f);
                float gap = size * 0.28f + _spreadPx;
                float len = size * 0.30f;
                float w = Mathf.Max(2f, size * 0.07f);
                GUI.DrawTexture(new Rect(x - w * 0.5f, y - gap - len, w, len), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(x - w * 0.5f, y + gap, w, len), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(x - gap - len, y - w * 0.5f, len, w), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(x + gap, y - w * 0.5f, len, w), Texture2D.whiteTexture);
                GUI.color = new Color(1f, 1f, 1f, opacity);
            }
            // The hit marker: swells briefly as a shot lands, then fades; gold for a head shot,
            // red for a kill, which also lingers longer.
            float age = Time.unscaledTime - _markAt;
            float life = _markKill ? KillLife : HitLife;
            // Requiring age ≥ 0 keeps the marker hidden until the first hit, since _markAt starts
            // at −10.
            if (HitMarkers && _texMark && age >= 0f && age < life)
            {
                // The marker starts at 1.3× and shrinks linearly back to 1× over its first 0.06 s.
                float grow = 1f + 0.3f * Mathf.Clamp01(1f - age / 0.06f);
                float m = size * (_markHead ? 1.55f : _markKill ? 1.25f : 1f) * grow * (MARK_CANVAS_PX / ELEM_PX);
                // Alpha falls off as 1 − t², so it stays bright and then drops late. At half its
                // life the alpha is 0.75.
                float t = age / life, a = 1f - t * t;
                Color c = _markHead ? new Color(1f, 0.82f, 0.25f) : _markKill ? KillRed : Color.white;
                c.a = a;
                GUI.color = c;
                GUI.DrawTexture(new Rect(x - m * 0.5f, y - m * 0.5f, m, m), _texMark);
            }
            GUI.color = prev;
            // The lock's hover hints, as prompts
            if (_lock != null)
            {
                int focal = _lock.HoverHintAsks(_hoverAsks);
                // Prompts are posted only when the lock reports at least one hint, and the count
                // decides how many of the four slots are read.
                if (focal > 0) { SwingHud.Prompt(_hoverAsks, focal, SwingHud.Pri.Teach, false); }
            }
        }

        readonly SwingAsk[] _hoverAsks = new SwingAsk[4];
        SwingOpponentDirector _dir;

        // The hit marker's texture: a cross of four diagonal strokes, white over a dark blur.
        static Texture2D BuildMark()
        {
            const int n = TEX;
            float p = 4f; // canvas px per unit
            float c = TEX * 0.5f;
            float half = 1.1f;    // the strokes' half width
            float dmin = 8f, dmax = 15f;
            var key = new float[n * n];
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    int on = 0;
                    for (int sy = 0; sy < 3; sy++)
                    {
                        for (int sx = 0; sx < 3; sx++)
                        {
                            // Each pixel is sampled on a 3×3 grid, and the sampled position is
                            // divided by p, so the strokes are measured in units of 4 px.
                            float u = Mathf.Abs((x + (sx + 0.5f) / 3f - c) / p);
                            float v = Mathf.Abs((y + (sy + 0.5f) / 3f - c) / p);
                            // The cross's strokes run along the diagonals
                            float k = (u + v) * 0.70710677f, dd = Mathf.Abs(u - v) * 0.70710677f;
                            // A stroke runs from 8 to 15 units out, so the centre stays open.
                            if (dd <= half && k >= dmin && k <= dmax) on++;
                        }
                    }
                    key[y * n + x] = on / 9f;
                }
            }
            // The halo's sigma is 1.5 units, which is 6 px.
            var glow = Blur(key, BoxRadius(1.5f * p));
            // HideAndDontSave keeps Unity from unloading the texture with the scene, which is why
            // OnDestroy destroys it by hand.
            var tex = new Texture2D(TEX, TEX, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var pix = new Color32[n * n];
            for (int i = 0; i < key.Length; i++)
            {
                Color o = Color.clear;
                // A dark halo behind the white strokes
                o = Over(o, new Color(0f, 0f, 0f, Mathf.Clamp01(glow[i]) * 0.85f));
                o = Over(o, new Color(1f, 1f, 1f, key[i]));
                pix[i] = o;
            }
            tex.SetPixels32(pix); tex.Apply(false, false);
            return tex;
        }

        // The reticle's texture: a centre dot, a ring and four arms, coverage sampled 3×3 per
        // pixel, under a dark blur and a wide glow in `colour`. `canvasPx` is the box the texture
        // is drawn in at size 32, so every width holds its own fraction of the box.
        static Texture2D Build(float canvasPx, Color colour, float darkSigmaPx, float darkAlpha,
                               float glowSigmaPx, float glowAlpha)
        {
            const int n = TEX;
            // Maps units of the 26-unit element onto texture pixels. For example, with canvas 48,
            // k = 192/48 = 4 and u = 4 × 32/26 ≈ 4.92 px per unit.
            float k = n / canvasPx, u = k * (ELEM_PX / VIEWBOX); // canvas → this asset's element space
            float cut = 1.1f * u; // the strokes' half-width
            float onR = 11f * u, rOut = 1.4f * u, rIn = 1f * u; // ring r=11, centre dot r=1.4
            float r0 = 6f * u, r1 = 13f * u; // arms from r 7 to 12
            var mask = new float[n * n];
            for (int py = 0; py < n; py++)
            {
                for (int px = 0; px < n; px++)
                {
                    float cov = 0f;
                    for (int sy = 0; sy < 3; sy++)
                    {
                        for (int sx = 0; sx < 3; sx++)
                        {
                            float dx = px + (sx + 0.5f) / 3f - n * 0.5f, dy = py + (sy + 0.5f) / 3f - n * 0.5f;
                            float d = Mathf.Sqrt(dx * dx + dy * dy);
                            // Pixels on the ring get 0.7 coverage. The dot and arm tests that
                            // follow overwrite it with 1 where they overlap.
                            float onC = (Mathf.Abs(d - onR) <= cut) ? 0.7f : 0f; // the ring at 0.7
                            if (d <= rOut) onC = 1f;
                            // the four arms
                            float ay = Mathf.Abs(dy), ax = Mathf.Abs(dx);
                            // Each arm spans r1 − r0 = 7u to r1 − rIn = 12u along its axis and
                            // runs within cut of the axis line.
                            if (Mathf.Abs(dx) <= cut && ay >= r1 - r0 && ay <= r1 - rIn) onC = 1f;
                            if (Mathf.Abs(dy) <= cut && ax >= r1 - r0 && ax <= r1 - rIn) onC = 1f;
                            cov += onC;
                        }
                    }
                    mask[py * n + px] = cov / 9f;
                }
            }
            int darkR = BoxRadius(darkSigmaPx * k), glowR = BoxRadius(glowSigmaPx * k);
            var dark = Blur(mask, darkR);
            var glow = Blur(mask, glowR);
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var pix = new Color32[n * n];
            for (int i = 0; i < mask.Length; i++)
            {
                Color o = Color.clear;
                // The layers are stacked bottom-up as wide glow, dark halo and crisp fill.
                // Reordering them would let the halo cover the fill.
                o = Over(o, new Color(colour.r, colour.g, colour.b, Mathf.Clamp01(glow[i]) * glowAlpha)); // wide softening glow first
                o = Over(o, new Color(0f, 0f, 0f, Mathf.Clamp01(dark[i]) * darkAlpha)); // soft dark halo
                o = Over(o, new Color(colour.r, colour.g, colour.b, mask[i])); // the crisp coloured fill on top
                pix[i] = o;
            }
            tex.SetPixels32(pix); tex.Apply(false, false);
            return tex;
        }

        static int BoxRadius(float sigma)
        {
            // Converts a gaussian sigma into the radius of one box pass so that three passes
            // spread about as wide. For example, sigma 12 gives (√577 − 1) / 2 ≈ 11.5, which
            // rounds to 12. Any sigma under about 1.2 rounds to 0, and a radius of 0 means no
            // blur.
            return Mathf.Max(0, Mathf.RoundToInt((Mathf.Sqrt(4f * sigma * sigma + 1f) - 1f) * 0.5f));
        }

        static float[] Blur(float[] src, int r)
        {
            if (r < 1) { return (float[])src.Clone(); } // no blur
            var a = (float[])src.Clone(); var b = new float[src.Length];
            // Each pass blurs a into b horizontally and then b back into a vertically. The result
            // therefore always ends in a, which is why a is returned.
            for (int pass = 0; pass < 3; ++pass) { Box(a, b, r, true); Box(b, a, r, false); } // three separable box passes approximate a gaussian
            return a;
        }

        static void Box(float[] s, float[] d, int r, bool horizontal)
        {
            int n = TEX;
            for (int y = 0; y < n; ++y)
            {
                for (int x = 0; x < n; ++x)
                {
                    float sum = 0f;
                    int cnt = 0;
                    for (int o = -r; o <= r; ++o)
                    {
                        int xx = horizontal ? x + o : x, yy = horizontal ? y : y + o;
                        if (xx >= 0 && xx < n && yy >= 0 && yy < n) { sum += s[yy * n + xx]; cnt++; }
                    }
                    // Near the texture's edges the kernel is cut short, so the sum is divided by
                    // the taps actually read. This keeps the border from darkening toward zero.
                    d[y * n + x] = cnt > 0 ? sum / cnt : 0; // truncated kernel's sum / its truncated width
                }
            }
        }

        // CSS `source-over` on non-premultiplied colors, as Canvas2D composites the layers.
        static Color Over(Color dst, Color src)
        {
            // This is the combined alpha of the two layers. When it is near zero the colour
            // division below would blow up, so the result is plain clear.
            float a = src.a + dst.a * (1 - src.a);
            if (a <= 1e-4f) return Color.clear;
            return new Color(
                (src.r * src.a + dst.r * dst.a * (1 - src.a)) / a,
                (src.g * src.a + dst.g * dst.a * (1 - src.a)) / a,
                (src.b * src.a + dst.b * dst.a * (1 - src.a)) / a, a);
        }
    }
}
