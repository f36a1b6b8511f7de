/*
 * Runs the giant-animal transformation for the player: a list of forms (MAN first, then one per
 * named animal) is shown on a radial ring, and picking one grows an animal body around the
 * player's rig or shrinks it back. A single hidden, scene-surviving component is created at boot,
 * and each LateUpdate resolves the player parts, steps the ring, forces a return to MAN when the
 * set leaves the hand or a vehicle is taken, advances the grow/shrink timeline, and only in the
 * Giant phase drives the body and its moves. The fields _phase, _form, _next and _body are shared
 * by every step: _next holds a pick that waits until the surroundings suit it.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using static Swing.UnityPort.SwingContact;

namespace Swing.UnityPort
{
    /// <summary>THE GIANT ANIMALS: pick a form on the ring; the animal grows out of the player's own body.</summary>
    public sealed partial class SwingApexGiant : MonoBehaviour
    {
        /// <summary>
        /// A form with a name already listed replaces that entry in place, keeping its ring slot;
        /// null or unnamed forms are ignored. Whatever sits at index 0 is treated as MAN.
        /// </summary>
        public static void Register(Form f) { if (f == null || string.IsNullOrEmpty(f.name)) return; for (int i = 0; i < _forms.Count; i++) if (_forms[i].name == f.name) { _forms[i] = f; return; } _forms.Add(f); }
        static void BuiltIn()
        {
            // If anything was registered before this runs, the built-in list is skipped entirely,
            // and the first registered form holds the MAN slot.
            if (_forms.Count > 0) return;
            Register(new Form { name = "MAN", icon = "ON FOOT", ready = true });
            foreach (SwingApexBeasts.Animal a in SwingApexBeasts.Animals)
            {
                if (string.IsNullOrEmpty(a.form)) continue;
                // The first animal with a given form name wins; later animals sharing it are
                // skipped rather than replacing it.
                bool dup = false; foreach (Form f in _forms) if (f.name == a.form) dup = true;
                if (!dup) Register(FormOf(a));
            }
        }
        static Form FormOf(SwingApexBeasts.Animal a)
        {
            // A form is offered only if its animal is built; the check after the switch also turns
            // it off when no body maker was set.
            Form f = new Form { name = a.form, icon = "GIANT " + a.form, ready = a.built };
            switch (a.maker)
            {
                case SwingApexBeasts.Maker.Cat:
                    f.make = (at, yaw) => new CatBody(at, yaw);
                    // The four strings are the ring labels for the buttons; a null lt means the
                    // form has no left-trigger move, which Moves checks before roaring.
                    f.x = "SWIPES · PIN"; f.b = "BITE"; f.rt = "POUNCE"; f.lt = null;
                    break;
                case SwingApexBeasts.Maker.Snake:
                    f.make = (at, yaw) => new SnakeBody(at, yaw);
                    f.x = "STRIKE"; f.b = "WRAP"; f.rt = "LUNGE"; f.lt = null;
                    break;
                case SwingApexBeasts.Maker.Shark:
                    f.water = true;
                    f.make = (at, yaw) => new SharkBody(at, yaw);
                    f.x = "BITE"; f.b = "THRASH"; f.rt = "BURST"; f.lt = "BREACH";
                    break;
                default: FormMoves(a, f); break;
            }
            // A form with no maker would throw in Change, so it is shown as not ready instead.
            if (f.make == null) f.ready = false;
            return f;
        }

        /// <summary>
        /// Runs before any scene loads, so static state from a previous play session (singleton,
        /// camera tweaks, forms) is cleared even without a domain reload; BuiltIn then refills the
        /// forms on the next Awake.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh() { _it = null; CameraK = 1f; CameraLift = 0f; CameraFov = 0f; _forms.Clear(); }
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Only one instance is made; the object is hidden, never saved, and kept across scene
            // loads.
            if (FindAnyObjectByType<SwingApexGiant>() != null) return;
            GameObject go = new GameObject("~SwingApexGiant") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go); go.AddComponent<SwingApexGiant>();
        }

        void Awake()
        {
            _it = this;
            useGUILayout = false;
            BuiltIn();
            // Giant bodies are parented under this root so the change can find the newest child a
            // body creates.
            _root = new GameObject("His giant").transform; _root.SetParent(transform, false);
            SwingReplay.Keep(_root);
        }

        bool Resolve()
        {
            // When the motor is lost, every cached part is dropped so all are fetched again from
            // whichever motor is found next.
            if (_motor == null) { _motor = FindAnyObjectByType<SwingPlayerMotor>(); _rig = null; _input = null; _rb = null; _combat = null; }
            if (_motor == null) return false;
            if (_rig == null) _rig = _motor.GetComponentInChildren<SwingProceduralRig>();
            if (_input == null) _input = _motor.input;
            if (_rb == null) _rb = _motor.GetComponent<Rigidbody>();
            if (_combat == null) _combat = _motor.GetComponent<SwingCombat>();
            // Only the rig and input are required; the rigidbody and combat may stay null, and
            // code using _rb checks it.
            return _rig != null && _input != null;
        }

        /// <summary>
        /// True while the giant set is the selected slot on the ability wheel, in villain mode or
        /// with the earned wheel.
        /// </summary>
        static bool InHand { get { return (SwingFinalVillain.On || SwingFinalVillain.UsingEarnedWheel) && SwingAbilityWheel.SelectedName == SetName; } }

        void LateUpdate()
        {
            if (!Resolve() || SwingReplay.Replaying || _takeHeld) return;
            // Scaled time drives the body and moves; unscaled time drives the ring, which itself
            // slows time.
            float t = Time.deltaTime;
            float real = Time.unscaledDeltaTime;

            QuadLateIn();
            StepWheel(real);
            bool gone = !InHand || SwingDriver.Active || SwingRide.On || SwingBoats.AtHelm || SwingAircraft.Piloting;
            // Leaving the hand or entering a vehicle starts the shrink back to MAN; it is skipped
            // once already shrinking so the shrink timer is not restarted.
            if (_body != null && gone && _phase != Phase.Shrinking) Change(Man);
            StepDeath();
            Corpses();
            WildLate();
            Climbs();

            StepChange(t);
            AirRagLate(t);
            if (_body != null && _phase == Phase.Giant)
            {
                StepGiant(t);
                if (!AirRagHolds) Moves();
                World(t);
                Row();
            }
            StepBlows(t);
            // A form whose water need no longer matches where the player is turns back to MAN.
            if (_phase == Phase.Giant && _form != null && !AirRagHoldsWater && WrongWater(t))
            { Say(_form.water ? "out of the water" : "into the water"); Change(Man); }
            // A deferred pick stored by Pick is applied here once the surroundings suit it, the
            // set is in hand and the player is alive.
            if (_phase == Phase.Man && _next != null && _next != Man
                && (InWaterFor(_next) == _next.water || MegaCanChangeInAir(_next) || WildBoth(_next)) && !gone && !SwingPlayerDamage.Dead) Change(_next);

            Camera(t, real);
            // While a giant is present, incoming damage is scaled by Toughness, never below 1.
            SwingPlayerDamage.BodyK = Has ? Mathf.Max(1f, Toughness) : 1f;
            QuadLateOut();
        }

        /// <summary>
        /// Null when no forms exist, which makes Pick and Change ignore it.
        /// </summary>
        static Form Man { get { return _forms.Count > 0 ? _forms[0] : null; } }
        bool Wet { get { return SwingSwim.Wet; } }

        // ---------------------------------------------------------------- the ring

        void StepWheel(float real)
        {
            // The ring may show only while the set is in hand and no other wheel, menu, vehicle or
            // death is active.
            bool open = InHand && !SwingAbilityWheel.Open && !_input.MenuOpen && !_input.SettingsOpen
                        && !SwingDriver.Active && !SwingPlayerDamage.Dead
                        && !SwingBoats.AtHelm && !SwingAircraft.Piloting;
            bool held = _input.PoseModifierHeld && !SwingInput.PadBumperWaits(false);
            bool raw = open && SwingWheelArbiter.Gate(held, ref _answerSwallow);
            bool was = _wheelOpen;
            // The ring stays open only while the conditions above still hold, so losing them
            // closes it on the same frame.
            _wheelOpen = SwingWheelArbiter.Step(3, raw, ref _wheelRawPrev) && open;

            int n = _forms.Count;
            // Names are cached for drawing and rebuilt only when the form count changes.
            if (_names == null || _names.Length != n)
            {
                _names = new string[n];
                for (int i = 0; i < n; i++) _names[i] = _forms[i].name;
            }

            if (_wheelOpen)
            {
                SwingAbilityWheel w = SwingAbilityWheel.Instance;
                SwingSpiderSense.WeaponWheelTimeScale = Mathf.Clamp(w != null ? w.wheelTimeScale : GrabClose, CD0, 1f);
                _wheelUpFrame = Time.frameCount;
                // On the frame the ring opens, aim resets and the highlight starts on the current
                // form, else the pending one, else MAN (a missing index becomes 0).
                if (!was) { _aim = Vector2.zero; _highlight = Mathf.Max(0, _forms.IndexOf(_form ?? _next ?? Man)); }
                Vector2 stick = Vector2.zero;
                Gamepad pad = Gamepad.current;
                if (pad != null) stick = pad.rightStick.ReadValue();
                // A pushed stick sets aim directly; otherwise mouse deltas accumulate at 0.15 per
                // unit and are kept inside the unit circle, so mouse aim persists between frames.
                if (stick.sqrMagnitude > CD0) _aim = stick;
                else
                {
                    Vector2 m = new Vector2(Input.GetAxisRaw("Mouse X"), Input.GetAxisRaw("Mouse Y"));
                    if (m.sqrMagnitude > 0f) { _aim += m * 0.15f; if (_aim.sqrMagnitude > 1f) _aim.Normalize(); }
                }
                if (_aim.magnitude >= 0.35f)
                {
                    // Angle runs clockwise from straight up, matching the drawn layout. With six
                    // forms each slot spans 60°: aim (0,-1) gives 180° and slot 3; 350° gives
                    // 5.83, rounding to 6, which wraps to slot 0.
                    float a = Mathf.Atan2(_aim.x, _aim.y) * Mathf.Rad2Deg;
                    if (a < 0f) a += 360f;
                    int k = Mathf.RoundToInt(a / (360f / n));
                    _highlight = ((k % n) + n) % n;
                }
            }
            else if (was)
            {
                SwingSpiderSense.WeaponWheelTimeScale = 0f;
                // The pick happens only if the button was released; if the ring closed because its
                // conditions failed while still held, nothing is picked.
                if (!held && _highlight >= 0 && _highlight < n) Pick(_forms[_highlight]);
                _highlight = -1;
            }
        }

        void Pick(Form f)
        {
            if (f == null) return;
            // Unready forms only announce themselves.
            if (!f.ready) { Say(f.name + " · COMING SOON"); return; }
            // Choosing MAN clears any pending pick and shrinks an existing giant.
            if (f == Man) { _next = null; if (_body != null) Change(Man); return; }
            if (f == _form && _phase == Phase.Giant) return;
            _next = f;
            // A form that does not suit the surroundings (and cannot change midair or work in
            // both) is kept in _next and applied later by LateUpdate.
            if (InWaterFor(f) != f.water && !MegaCanChangeInAir(f) && !WildBoth(f))
            { SwingToast.Say(f.water ? "THE " + f.name + " IS FOR THE WATER" : "THE " + f.name + " IS FOR THE LAND", SwingUI.VillainC, PlungePullG); return; }
            Change(f);
        }

        void OnGUI()
        {
            // On the home screen the styled ring is prepared with the form count even when closed.
            if (SwingHomeScreen.Active && Event.current.type == EventType.Repaint) SwingWheelNoir.PrepareFormWheel(_forms.Count);
            if (Event.current.type == EventType.Repaint && !_wheelOpen) WildGUI();
            // The ring is drawn only on repaint events while open; other GUI events are skipped.
            if (!_wheelOpen || Event.current.type != EventType.Repaint || _names == null) return;
            GUI.depth = -48;
            int cur = Mathf.Max(0, _forms.IndexOf(_form ?? Man));
            // The styled ring draws everything itself, so the plain drawing below is skipped.
            if (SwingWheelNoir.On)
            {
                SwingWheelNoir.DrawGuns(_names, _highlight, cur, i => SwingWheelIcons.FormIcon(_forms[i].icon), Note, _aim, 0.35f);
                return;
            }
            float w = Screen.width, h = Screen.height, s = Mathf.Min(w, h);
            Vector2 c = new Vector2(w * 0.5f, h * 0.5f);
            // Ring radius is 24% and slot size 8.5% of the shorter screen side.
            float rr = s * 0.24f, sr = s * 0.085f;
            Color gold = new Color(0.95f, 0.78f, 0.38f);
            Color was = GUI.color;
            Fill(new Rect(0, 0, w, h), new Color(CD0, 0.03f, 0.05f, SwallowFor));

            GUIStyle lab = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, wordWrap = false };
            for (int i = 0; i < _names.Length; i++)
            {
                float a = i * (360f / _names.Length) * Mathf.Deg2Rad;
                // Slot 0 sits at the top and later slots go clockwise, since screen y grows
                // downward.
                Vector2 at = c + new Vector2(Mathf.Sin(a), -Mathf.Cos(a)) * rr;
                bool hot = i == _highlight;
                bool ready = _forms[i].ready;
                // The highlighted slot is drawn 18% larger.
                float rr2 = sr * (hot ? 1.18f : 1f);
                Rect q = new Rect(at.x - rr2 * SpinCatch, at.y - rr2 * 0.6f, rr2 * 1.6f, rr2 * BwFat);
                Fill(q, hot ? new Color(0.24f, HeaveUp, JumpCoilRun, 0.97f) : new Color(0.05f, 0.05f, GrabClose, Oswald));
                Texture2D ic = SwingWheelIcons.FormIcon(_forms[i].icon);
                if (ic != null)
                {
                    // Icon alpha is full when highlighted, Oswald when merely ready, 0.35 when not
                    // ready.
                    GUI.color = new Color(1, 1, 1, ready ? (hot ? 1f : Oswald) : .35f);
                    GUI.DrawTexture(new Rect(q.x + rr2 * AimHold, q.y + rr2 * 0.08f, rr2 * SpinCatch, rr2 * 0.6f), ic, ScaleMode.ScaleToFit);
                }
                lab.fontSize = Mathf.RoundToInt(rr2 * 0.19f);
                lab.normal.textColor = hot ? gold : new Color(0.92f, 0.94f, 1f, ready ? .9f : .5f);
                GUI.Label(new Rect(q.x, q.y + rr2 * GrabHunt, q.width, rr2 * 0.26f), _names[i], lab);
                string note = Note(i);
                if (!string.IsNullOrEmpty(note)) { lab.fontSize = Mathf.RoundToInt(rr2 * 0.12f); GUI.Label(new Rect(q.x, q.y + rr2 * .96f, q.width, rr2 * 0.22f), note, lab); }
            }
            lab.fontSize = Mathf.RoundToInt(sr * 0.3f);
            lab.normal.textColor = Color.white;
            GUI.Label(new Rect(c.x - rr, c.y - sr * .3f, rr * 2, sr * 0.6f), _highlight >= 0 ? _names[_highlight] : "—", lab);
            // Fill changes GUI.color, so the colour saved at the start is put back.
            GUI.color = was;
        }
        string Note(int i)
        {
            Form f = _forms[i];
            if (!f.ready) return "COMING SOON";
            // MAN shows NOW only while no body exists; during a shrink the leaving form still
            // shows NOW.
            if (f == (_form ?? Man) && (_form != null || _body == null)) return "NOW";
            // Other forms that do not suit the current surroundings say where they must be chosen.
            if (f != Man && f.water != InWaterFor(f)) return f.water ? "IN WATER" : "ON LAND";
            return "";
        }
        static void Fill(Rect r, Color c) { GUI.color = c; GUI.DrawTexture(r, Texture2D.whiteTexture); }

        // ---------------------------------------------------------------- change

        void Change(Form f)
        {
            if (f == null) return;
            // With a body present, any change first shrinks it; the target waits in _next and
            // StepChange applies it once the player is MAN again.
            if (_body != null)
            {
                Let();
                _next = f == Man ? null : f;
                _phase = Phase.Shrinking; _t = 0f;
                // If a played change takes over, the flash and growl are skipped.
                if (PlayChangeOut()) return;
                Flash(_body.Middle, 1f); SwingSfx.Scene("big_cat_growl", _body.Middle, SpinCatch, 20f, 22000f);
                return;
            }
            if (f == Man) return;
            Vector3 at = _rig.transform.position;
            // Room checks are skipped for a water form that may change midair out of water, or
            // when airborne, not swimming or climbing, and outside any room.
            bool airIn = !Wet && f.water && MegaCanChangeInAir(f);
            bool airOut = _motor != null && !_motor.Grounded && !Wet && !SwingSwim.Holding && !_motor.Climbing
                          && SwingCityBoxes.RoomAt(at * U, 0f) == null;
            if (!airIn && !airOut)
            {
                string why;
                // The room test uses the chest in water or for water forms, otherwise the feet; a
                // refusal clears the pending pick so it is not retried every frame.
                if (!Fits(f.name, Wet || f.water ? Chest : at, _motor.FacingYaw, out why))
                { Say("no room for the " + f.name + " (" + why + "): refused"); SwingToast.Say("NOT ENOUGH ROOM", SwingUI.VillainC, PlungePullG); _next = null; return; }
            }
            // Airborne changes keep the current heading.
            if (airOut) FitYaw = float.NaN;
            _form = f;
            _next = f;
            // If Fits chose a heading more than 1° off, the player turns to it, or to its reverse
            // when both ends fit and that is closer: facing 170° with a fit of 0°, the reverse
            // 180° is 10° away and wins.
            if (!float.IsNaN(FitYaw) && Mathf.Abs(Mathf.DeltaAngle(FitYaw, _motor.FacingYaw)) > 1f)
            {
                float far = FitBothEnds ? FitYaw + 180f : FitYaw;
                _motor.FaceYaw(Mathf.Abs(Mathf.DeltaAngle(far, _motor.FacingYaw)) <
                               Mathf.Abs(Mathf.DeltaAngle(FitYaw, _motor.FacingYaw)) ? far : FitYaw);
            }
            float yaw = _motor.FacingYaw;
            // Root children are counted before the body is made so a child it appends can be
            // recognised as the body's top; the MEGALODON never uses one.
            int kids0 = Root != null ? Root.childCount : 0;
            try { _body = f.make(Wet || f.water ? Chest : at, yaw); }
            catch (Exception ex) { Debug.LogException(ex); _body = null; _form = null; return; }
            _bodyTop = (f.name != "MEGALODON" && Root != null && Root.childCount > kids0) ? Root.GetChild(Root.childCount - 1) : null;
            _body.Grow(0.05f, false);
            // The rig's scale is saved once per giant cycle and released at the end of the shrink,
            // so later swelling always starts from the true size.
            if (!_scaleKept) { _rigScale0 = _rig.transform.localScale; _scaleKept = true; }
            _phase = Phase.Growing; _t = 0f;
            _jumpSerial = _motor.JumpSerial;
            if (!PlayChangeIn(f))
            {
                Flash(at + Vector3.up * BwFat, GrabHunt);
                SwingSfx.Scene("big_cat_roar", at, .9f, 30f, 22000f);
            }
            if (Stars > 0) SwingWanted.Pursuit(Mathf.Clamp(Stars, 1, 5), "a giant animal in the street");
            Say("into the " + f.name + " (×" + Size(f).ToString("0.0") + ")");
        }
        /// <summary>
        /// The size shown in the log comes from the cat scale, snake length over 3.6, the shark
        /// scale, or the wild form's own size.
        /// </summary>
        static float Size(Form f) { return f.name == "CAT" ? CatScale : f.name == "SNAKE" ? SnakeLength / 3.6f : f.name == "MEGALODON" ? SharkScale : FormSize(f.name); }

        void StepChange(float dt)
        {
            if (_pfc != null && (_phase == Phase.Growing || _phase == Phase.Shrinking)) { StepPlayChange(dt); return; }
            if (_phase == Phase.Growing)
            {
                // Unscaled time keeps the change at full speed during slow motion. The man swells
                // for 0.24 s and is then hidden; the body grows from 0.192 s over 0.34 s, so it is
                // full-sized at 0.532 s, starting from 0.3 and reaching 1.
                _t += Time.unscaledDeltaTime;
                float rampT = Mathf.Clamp01(_t / 0.24f);
                if (_t < 0.24f) _rig.transform.localScale = _rigScale0 * (1f + SwallowFor * Smooth(rampT));
                else HideMan(true);
                float k = Mathf.Clamp01((_t - 0.192f) / 0.34f);
                Drive(dt);
                _body.Grow(k <= 0f ? CD0 : Mathf.Lerp(0.3f, 1f, Smooth(k)), false);
                // The glow peaks at 0.24 s and fades over 0.25 s on either side.
                Glow(Mathf.Clamp01(1f - Mathf.Abs(_t - 0.24f) / 0.25f));
                if (k >= 1f)
                {
                    // The final Grow call with true marks the body complete before the Giant phase
                    // begins.
                    _body.Grow(1f, true); _phase = Phase.Giant; _t = 0f; _rowFor = 12f;
                    TakeView(true);
                }
            }
            else if (_phase == Phase.Shrinking)
            {
                _t += Time.unscaledDeltaTime;
                // The body shrinks from full size to 0.3 over ShrinkFor, is then removed and the
                // man shown again.
                float k = Mathf.Clamp01(_t / ShrinkFor);
                if (_body != null) { Drive(dt); _body.Grow(Mathf.Lerp(1f, 0.3f, Smooth(k)), false); }
                Glow(Mathf.Clamp01(1f - Mathf.Abs(_t - ShrinkFor) / 0.25f));
                if (k >= 1f && _body != null)
                {
                    _body.Gone(true); _body = null;
                    HideMan(false);
                    _rig.transform.localScale = SwingFinalVillain.On ? _rigScale0 * ApeFarMost : _rigScale0;
                    Say("his own man"); _form = null;
                }
                if (_body == null)
                {
                    // A further 0.26 s eases the villain's scale back to normal before returning
                    // to the Man phase.
                    float u = Mathf.Clamp01((_t - ShrinkFor) / 0.26f);
                    if (SwingFinalVillain.On) _rig.transform.localScale = _rigScale0 * Mathf.Lerp(ApeFarMost, 1f, Smooth(u));
                    if (u >= 1f)
                    {
                        if (SwingFinalVillain.On) _rig.transform.localScale = _rigScale0;
                        _scaleKept = false;
                        _phase = Phase.Man; _t = 0f;
                        TakeView(false);
                        // A pending form is applied straight away if it suits the surroundings and
                        // the set is still in hand.
                        if (_next != null && _next != Man && (InWaterFor(_next) == _next.water || WildBoth(_next)) && InHand) Change(_next);
                    }
                }
            }
        }

        void HideMan(bool hide)
        {
            if (hide)
            {
                // Renderers are scanned on the first hide and again at most once per second,
                // catching parts added later; ones already hidden elsewhere are left alone and
                // never restored here.
                if (_hidden.Count == 0 || Time.unscaledTime - _hideAt > 1f)
                {
                    _hideAt = Time.unscaledTime;
                    foreach (Renderer r in _rig.GetComponentsInChildren<Renderer>(true))
                        if (r != null && !r.forceRenderingOff) { r.forceRenderingOff = true; _hidden.Add(r); }
                }
            }
            else
            {
                foreach (Renderer r in _hidden) if (r != null) r.forceRenderingOff = false;
                _hidden.Clear();
            }
        }

        /// <summary>
        /// Falls back to one unit above the motor when the upper-body bone is missing.
        /// </summary>
        Vector3 Chest { get { return _rig != null && _rig.BoneUpperBody != null ? _rig.BoneUpperBody.position : _motor.transform.position + Vector3.up; } }

        void Drive(float dt)
        {
            // Form-specific and cat driving go first unless the air ragdoll holds; the snake has
            // its own climbing and wall handling; every other case uses the generic drive.
            if (_body == null) return;
            if (!AirRagHolds && FormDrive(dt)) return;
            if (!AirRagHolds && CatDrive(dt)) return;
            Vector3 vel = _motor.Velocity;
            bool air = AirRagAir(!_motor.Grounded && !Wet);
            SnakeBody snake = _body as SnakeBody;
            if (snake != null && snake.Snake != null && !Wet && !AirRagHolds)
            {
                if (_motor.Climbing)
                {
                    // A climbing snake follows the climb contact and remembers the wall for later
                    // grips.
                    snake.lastN = _motor.ClimbNormal; snake.lastClimbAt = Time.time;
                    snake.Snake.DriveOn(_motor.ClimbContactPoint, vel, _motor.ClimbNormal);
                    return;
                }
                bool wallRun = _motor.WebWallRunning || _motor.RunningUpWall;
                if (_motor.WebWallRunning)
                {
                    Vector3 n = _motor.ActiveWallNormal;
                    if (n.sqrMagnitude > 0.5f) { snake.lastN = n; snake.lastClimbAt = Time.time; }
                }
                Vector3 grip, onFace;
                // Airborne or wall-running snakes grip a nearby face when one is found, otherwise
                // they drive along the ground.
                if ((air || wallRun) && snake.FaceBeside(Chest, _motor.FacingYaw, (int)_motor.environmentMask, out grip, out onFace))
                { snake.Snake.DriveOn(grip, vel, onFace); return; }
                snake.Snake.Drive(DrawRoot(vel, dt), vel, air);
                return;
            }
            // In water the body is anchored at the chest.
            _body.Drive(Wet ? Chest : DrawRoot(vel, dt), vel, air, dt);
        }
        // While time is slowed the root follows the rig only step by step, capped per frame;
        // otherwise it sits on the rig.
        Vector3 DrawRoot(Vector3 vel, float dt)
        {
            Vector3 real = _rig.transform.position;
            float now = Time.unscaledTime;
            // Slow motion is treated as lasting 0.25 s past its end so the root does not snap
            // while time scales back.
            if (Time.timeScale < 0.999f) _drSlowUntil = now + 0.25f;   // ride out the tween
            bool slowed = now < _drSlowUntil;
            // The root snaps to the rig when it drifts farther than sqrt(9 + 0.01·v²): about 3.16
            // m at 10 m/s.
            if (!_drHave || !slowed || (real - _drRoot).sqrMagnitude > 9f + vel.sqrMagnitude * 0.01f)
            { _drRoot = real; _drHave = true; return real; }      // (re)seed, or a genuine jump
            Vector3 soul = _drRoot + vel * dt;
            Vector3 gap = real - soul;
            // Per frame the catch-up is limited to (0.5·speed + 1)·dt: at 10 m/s and 0.016 s that
            // is 0.096 m.
            float cap = (0.5f * vel.magnitude + 1f) * Mathf.Max(dt, 1e-5f);
            _drRoot = soul + Vector3.ClampMagnitude(gap, cap);
            return _drRoot;
        }

        void Climbs()
        {
            if (!SwingAbilityWheel.WornHere || SwingAbilityWheel.Instance == null) return;
            // Snake, ape and bear forms can climb while growing or giant; the slot flag is written
            // only when it changes.
            bool climb = _body != null && _form != null && (_form.name == "SNAKE" || _form.name == "APE" || _form.name == "BEAR") && (_phase == Phase.Giant || _phase == Phase.Growing);
            SwingAbilityWheel.Slot[] ss = SwingAbilityWheel.Instance.slots;
            for (int i = 0; i < ss.Length; i++) if (ss[i].name == SetName && ss[i].climb != climb) ss[i].climb = climb;
            CatClimbs(ss);
        }

        // THE WALL LUNGE: impulse along the wall's normal, the body drawn DOWN into the
        // street, and a blow when the feet set back down.
        void WallLunge()
        {
            if (!_wallLunge) return;
            // A lunge expires after 4 s or when the body is gone.
            if (Time.time - _wallLungeAt > 4f || _body == null) { _wallLunge = false; return; }
            // On the first frame off the wall, the body is pushed 9 out along the wall normal and
            // 4 down.
            if (!_wallPushed && !_motor.Climbing && _rb != null)
            {
                _wallPushed = true;
                Vector3 into = _wallN * 9f + Vector3.down * 4f;
                _rb.linearVelocity = into;
                return;
            }
            // The blow lands once the pushed body is grounded again.
            if (_wallPushed && _motor.Grounded)
            {
                _wallLunge = false;
                Vector3 at = _body.Jaws;
                Contact(0f, 0f, 0.3f, Both(Parts(Strikes.Jaws), Parts(Strikes.Head)), 90f, 22f, 35f, true, "his strike", GripTake, false);
                Shake(0.9f);
                SwingSfx.Scene("land_heavy", at, ApeFlipFor, 26f, 22000f);
            }
        }

        void StepGiant(float dt)
        {
            HideMan(true);
            TurnStep(dt);   // the turn runs first
            Drive(dt);      // AFTER it, so the heading this frame is the one the body drives down
            TurnAfter();
            CatStep(dt);
            StepHeld(dt);
            WallLunge();
            _jumpSerial = _motor.JumpSerial;
            // The pounce blow waits 0.2 s so being grounded at takeoff does not set it off.
            if (_pouncing && _motor.Grounded && Time.time - _pounceAt > 0.2f)
            {
                _pouncing = false;
                Contact(0f, 0f, ShrinkFor, Both(Parts(Strikes.Feet), Parts(Strikes.Chest)), 230f, 60f, 140f, true, "his pounce", null, true);
                Shake(BwFat);
                SwingSfx.Scene("land_heavy", _rig.transform.position, 1.4f, 30f, 22000f);
                SwingSfx.Scene("impact_concrete", _rig.transform.position, BwFat, ApeAimPlant, 22000f);
            }
        }

        // ------------------------------------------------------------------ the powers

        void Moves()
        {
            float t = Time.time;
            string f = _form.name;
            // The shark and cat have their own move sets, and wild forms handle theirs; only forms
            // none of these take reach the generic moves below.
            if (f == "MEGALODON") { MegaMoves(t); return; }
            if (f == "CAT") { CatMovesNow(t); return; }     // THE CAT: swipes, pins, pounce
            if (FormMovesNow(f, t)) return;                 // THE WILD ANIMALS
            Vector3 fwd = _body.Forward, jaws = _body.Jaws;
            float len = _body.Length;
            // Each ready time holds the next moment a move may fire; the bite has a 0.55 s
            // cooldown and lunges 3.5 forward.
            if (_input.GiantSwipePressed && t >= _xReady) { _xReady = t + .55f; _body.Act(0); Lunge(fwd, 3.5f); Contact(.15f, .12f, .15f, Strikes.Jaws, 260f, 20f, 200f, true, "his bite", null, true); SwingSfx.Scene("whoosh", jaws, 1f, 14f, 22000f); }
            if (_input.GiantBitePressed && t >= _bReady) { _bReady = t + Oswald; _body.Act(1); Contact(.1f, .1f, .3f, Strikes.Tail, 180f, MegaLine, 80f, false, "his thrash", null, true); SwingSfx.Scene("shark_thrash", _body.Middle, BwFat, ApeAimPlant, 22000f); }
            // The pounce needs a rigidbody; only the body action is started here.
            if (_input.GiantPouncePressed && t >= _rtReady && _rb != null) { _rtReady = t + ApeSpinFor; _body.Act(2); }
            // The roar needs a left-trigger label and waits 3.5 s between uses.
            if (_input.GiantRoarPressed && t >= _ltReady && _form.lt != null) { _ltReady = t + 3.5f; _body.Act(3); Roar(jaws, .6f); }
        }

        void Lunge(Vector3 fwd, float speed)
        {
            if (_rb == null) return;
            // Only the horizontal part of the direction is added to the current velocity; a
            // near-zero direction leaves it unchanged.
            Vector3 v = _rb.linearVelocity; fwd.y = 0;
            if (fwd.sqrMagnitude > 1e-4f) v += fwd.normalized * speed;
            _rb.linearVelocity = v;
        }

        void Roar(Vector3 at, float k)
        {
            SwingBystanders.TriggerAlert(at.x * U, at.z * U, 6f, 3f);
            // The blast radius grows with body length and scales with k, like its damage and
            // camera shake.
            float radius = (10f + SpinCatch * _body.Length) * k;
            Hit(at, Vector3.zero, radius, -1f, 55f * k, 10f, 6f, false, null, true);
            Shake(GrabHunt * k);
        }
    }
}
