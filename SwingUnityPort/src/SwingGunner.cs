using UnityEngine;

namespace Swing.UnityPort
{
    /// Spider-Man's guns: aiming, firing, reloading, swapping and the weapon wheel.
    public sealed partial class SwingGunner : MonoBehaviour
    {
        void LateUpdate()
        {
            if (_rig == null) _rig = GetComponentInChildren<SwingProceduralRig>();
            if (!aimCamera) aimCamera = _webs && _webs.aimCamera ? _webs.aimCamera : Camera.main;
            if (_webs) aimViewportY = _webs.aimViewportY;

            HoldTwo = HoldAllowed();
            LensRestore();
            // Outside the two-hand hold, the shot count is kept in sync and the lens is shown
            // again.
            if (!HoldTwo) { _rcShot = ShotCount; _lensHide = false; }
            bool armed = SwingAbilityWheel.GunnerEnabled && _input != null &&
                        !_input.MenuOpen && !_input.SettingsOpen && !SwingDriver.Active &&
                        !SwingRide.On && !SwingBoats.AtHelm && !SwingAircraft.Piloting &&
                        !SwingParachute.Holding && !SwingShark.Holding && !SwingCarry.GunAway;
            // Not armed on foot: the car gun may take over.
            if (!armed && _input != null && SwingAbilityWheel.CarGunEnabled &&
                !_input.MenuOpen && !_input.SettingsOpen) DriveBy();
            else SwingDriveBy.Away();
            float now = Time.unscaledTime;

            if (!armed)
            {
                _aimBlendLinear = Mathf.MoveTowards(_aimBlendLinear, 0f,
                    Time.unscaledDeltaTime / Mathf.Max(0.001f, aimOutTime));
                // This is smoothstep: 0 → 0, 0.5 → 0.5, 1 → 1, with zero slope at both ends.
                AimBlend = _aimBlendLinear * _aimBlendLinear * (3f - 2f * _aimBlendLinear);
                _heat = Mathf.MoveTowards(_heat, 0f, Time.unscaledDeltaTime * spreadRecoverRate);
                bool hand = SwingAbilityWheel.GunnerEnabled && !SwingDriver.Active && !SwingRide.On && !SwingCarry.GunAway;
                _rsPrev = false; _wheelOpen = false; _wheelHighlight = -1;
                SwingSpiderSense.WeaponWheelTimeScale = 0f;
                // The view is saved once when the guns go inactive.
                if (_wasLive) { _resumeView = View; _wasLive = false; }
                bool offHand = !hand && SwingCarry.GunInOffHand && !SwingDriver.Active && !SwingRide.On;
                bool lent = Time.frameCount <= _lentUntil && !_lentDeclined;
                // The scope and loaned states always drop back to third person when not armed.
                if (!offHand || View == GunnerView.Scope || lent) View = GunnerView.ThirdPerson;
                bool fpHide = offHand && FirstPersonActive && !SwingCutscene.OutOfHisHead;
                SetHeadHidden(fpHide);
                SetArmsHidden(false);
                SetLensPartsHidden((fpHide || SwingCameraRig.PlainFirstPerson) && !SwingCutscene.OutOfHisHead);
                if (hand)
                {
                    EnsureGuns();
                    if (HoldTwo) PlaceHold(held: false, adsHeld: false);
                    PlaceWeapons();                                // both on their backs
                }
                else if (offHand)
                {
                    EnsureGuns();
                    ShowGuns(false);                              // back stowed, Holster sticks
                    PlaceStowed();
                    var carried = ActiveGunProp();
                    if (carried != null) carried.SetVisible(true);
                    if (carried != null && carried.root && carried.root.parent != transform)
                        carried.root.SetParent(transform, true);
                    _offHand = true;
                }
                else if (SwingCarry.Carrying && SwingAbilityWheel.GunnerEnabled &&
                         !SwingDriver.Active && !SwingRide.On)
                {
                    EnsureGuns();
                    ShowGuns(false);                              // back stowed, Holster sticks
                    PlaceStowed();
                }
                else ShowGuns(false);
                // Projectiles in flight still move on scaled time while disarmed.
                StepProjectiles(Time.deltaTime);
                StepLight();
                return;
            }

            // A swap press steps to the next long gun, unless a nearer thing owns the Y button.
            if (_input.WeaponSwapPressed && !SwingBulletCam.Active && !IsSidearm && !IsSwapping
                && !SwingLiftButton.AnyInReach(transform.position) && !SwingOwnsY.Any
                && !(_input.PadYPressed && (SwingInteract.NearerThingHasY(_motor) ||
                     SwingAircraft.NearOne != null || SwingHeliFlight.NearOne != null)))
                RequestWeaponSwap(NextLongGun(Current));
            StepWeaponSwap(Time.unscaledDeltaTime);
            // Holding the dart gun: teach its buttons.
            if (Current == Weapon.Dart && !IsSwapping) TeachDart();
            StepWeaponWheel(SwingWheelArbiter.Gate(_input.PoseModifierHeld, ref _answerSwallow));
            StepView();

            // Aim while either aim/fire button is held or a raise is pending; never with the wheel up.
            bool wantAim = !_wheelOpen && (_input.WallRunLeftHeld || _input.WallRunRightHeld ||
                                           Time.unscaledTime < _raiseUntil);
            _aimBlendLinear = Mathf.MoveTowards(_aimBlendLinear, wantAim ? 1f : 0f,
                Time.unscaledDeltaTime / Mathf.Max(0.001f, wantAim ? aimInTime : aimOutTime));
            // Hermite ease-in-out: the raise starts and settles gently.
            AimBlend = _aimBlendLinear * _aimBlendLinear * (3f - 2f * _aimBlendLinear);

            Aim();

            // Scoped: mouse wheel / d-pad up-down zoom the glass.
            if (Scoped && !_wheelOpen)
            {
                float zdir = 0f;
                var pad = UnityEngine.InputSystem.Gamepad.current;
                if (pad != null)
                {
                    if (pad.dpad.up.isPressed) zdir += 1f;
                    if (pad.dpad.down.isPressed) zdir -= 1f;
                }
                float wheel = Input.mouseScrollDelta.y;
                if (Mathf.Abs(wheel) > 0.01f) zdir += Mathf.Sign(wheel);
                ScopeZoom = Mathf.Clamp01(ScopeZoom + zdir * Time.unscaledDeltaTime * scopeZoomSpeed);
            }

            float leanDir = 0f;
            // Lean: d-pad left/right or the bracket keys, while aiming.
            if (AimBlend > 0.01f)
            {
                var pad = UnityEngine.InputSystem.Gamepad.current;
                // While scoped, the d-pad zooms, so leaning by d-pad needs a sideways hold of more
                // than 0.25 seconds.
                bool allowDpad = !Scoped || _input.DpadSideFor > 0.25f;
                if (pad != null && allowDpad)
                {
                    if (pad.dpad.right.isPressed) leanDir += 1f;
                    if (pad.dpad.left.isPressed) leanDir -= 1f;
                }
                if (Input.GetKey(KeyCode.RightBracket)) leanDir += 1f;
                if (Input.GetKey(KeyCode.LeftBracket)) leanDir -= 1f;
            }
            // Leaning eases toward -1, 0 or +1 and returns to center when aiming stops.
            LeanAmount = Mathf.MoveTowards(LeanAmount, leanDir, Time.unscaledDeltaTime / Mathf.Max(0.001f, leanTime));

            StepReload(Time.unscaledDeltaTime);
            // A manual reload only starts when the magazine isn't full.
            if (_input.ReloadPressed && !IsSwapping && !Reloading && _ammo[(int)Current] < MagSize(Current))
                StartReload();

            if (HoldTwo) EnsureGuns();
            if (HoldTwo) PlaceHold(wantAim, adsHeld: !_wheelOpen && _input.WallRunLeftHeld);

            // Fire: one gun at a time. Tap = fire; hold = sustained rate.
            float fwd = ActiveGunProp() != null ? ActiveGunProp().Tucked : 0f;
            // Fire needs the gun at least 70% raised unless in first person or the two-hand hold
            // is on target.
            bool fireReady = HoldTwo ? HoldOnLine : (FirstPersonActive || AimBlend > 0.7f);
            // Above 0.65 the gun is tucked in too far to fire.
            if (_input.WallRunRightHeld && !IsSwapping && !Reloading && fwd <= 0.65f && fireReady
                && !SwingBulletCam.HoldsFire)
            {
                // An empty trigger pull starts a reload instead of firing. A shot spends one round
                // and sets the next ready time from this gun's cooldown.
                if (_ammo[(int)Current] <= 0) StartReload();
                else if (now >= _ready) { Fire(); _ammo[(int)Current]--; _ready = now + Cooldown(); }
            }
            else _heat = Mathf.MoveTowards(_heat, 0f, Time.unscaledDeltaTime * spreadRecoverRate);
            // This decay is frame-rate independent: about 9 per second, so the kick falls to
            // roughly 40% in 0.1 s. Tiny values snap to zero.
            _fireKick = Mathf.Lerp(_fireKick, 0f, 1f - Mathf.Exp(-9f * Time.unscaledDeltaTime));
            if (_fireKick < 0.001f) _fireKick = 0f;

            EnsureGuns();
            PlaceWeapons();
            StepProjectiles(Time.deltaTime);
            StepLight();
        }

        // Swap cycle through the long guns: rifle, shotgun, sniper.
        static Weapon NextLongGun(Weapon w) => w == Weapon.Rifle ? Weapon.Shotgun
            : w == Weapon.Shotgun ? Weapon.Sniper : Weapon.Rifle;

        /// <summary>
        /// Anything not listed, such as the pistol, uses pistolCooldown.
        /// </summary>
        float Cooldown() => Current == Weapon.Rifle ? rifleCooldown
            : Current == Weapon.Shotgun ? shotgunCooldown
            : Current == Weapon.Sniper ? sniperCooldown
            : Current == Weapon.Dart ? dartCooldown : pistolCooldown;

        static int SlotOf(Weapon w)
        {
            for (int i = 0; i < Slots.Length; i++)
                if (Slots[i] == w) return i;
            // An unknown weapon falls back to slot 0 rather than an invalid index.
            return 0;
        }

        /// <summary>Wheel slot index of a gun, for the tutorial testimony.</summary>
        public static int WheelSlotOf(Weapon w) => SlotOf(w);
        public static int WheelSlots => Slots.Length;

        static int ShownGuns()
        {
            int mask = 0;
            for (int i = 0; i < Slots.Length; i++)
                if (!Locked(Slots[i])) mask |= 1 << i;
            // The shown list is rebuilt only when the set of unlocked slots changes. The draw code
            // reads _shownSlots and _shownNames by place, and both must stay in step with the
            // mask.
            if (mask != _shownMask || _shownNames == null)
            {
                _shownMask = mask;
                _shownN = 0;
                for (int i = 0; i < Slots.Length; i++)
                    if ((mask & (1 << i)) != 0) _shownSlots[_shownN++] = i;
                _shownNames = new string[_shownN];
                for (int i = 0; i < _shownN; i++) _shownNames[i] = WheelLabels[_shownSlots[i]];
            }
            return _shownN;
        }

        static int PlaceOf(int slot)
        {
            int n = ShownGuns();
            for (int i = 0; i < n; i++) if (_shownSlots[i] == slot) return i;
            // -1 means the slot is hidden. Callers must check for it before using it as a sector.
            return -1;
        }

        /// <summary>How many sectors the wheel shows right now; the dart gun hides while locked.</summary>
        public static int WheelShown => ShownGuns();
        /// <summary>Where a gun sits on the wheel right now; -1 if it is hidden.</summary>
        public static int WheelPlace(int slot) => PlaceOf(slot);

        public static bool DartLocked
        {
            get
            {
                // While a loan is live, the dart gun reads as unlocked whatever the save says. The
                // loan lasts the current frame and the next two.
                if (Time.frameCount <= _dartLentUntil) return false;
                // The story check runs at most once per frame and is cached. GiveDartGun resets
                // _lockFrame to force a fresh read on the same frame.
                if (_lockFrame != Time.frameCount)
                {
                    _lockFrame = Time.frameCount;
                    _lockNow = SwingSaveGame.InStory &&
                               PlayerPrefs.GetInt(DartKey, 0) == 0 &&
                               SwingStoryGuide.ZooAhead;
                }
                return _lockNow;
            }
        }
        /// <summary>One-shot loan from the testimony's tryOn.</summary>
        public static void LendDartGun() => _dartLentUntil = Time.frameCount + 2;

        /// <summary>Switch to a gun unless it is locked.</summary>
        public bool TakeUp(Weapon w)
        {
            if (Locked(w)) return false;
            RequestWeaponSwap(w);
            return true;
        }

        /// <summary>The story hands over the dart gun: it stays on his wheel from now on.</summary>
        public static void GiveDartGun()
        {
            PlayerPrefs.SetInt(DartKey, 1);
            _lockFrame = -1;
            Debug.Log("[SWING] dart gun · given: on his wheel");
        }

        /// <summary>
        /// Only the dart gun can ever be locked. Every other weapon is always available.
        /// </summary>
        static bool Locked(Weapon w) => w == Weapon.Dart && DartLocked;

        /// <summary>The dart gun's buttons, taught once for a few seconds.</summary>
        void TeachDart()
        {
            // The tutorial starts only once per save. After the flag is set, the prompt keeps
            // showing until the 7-second window ends, and then nothing happens on later frames.
            if (Time.unscaledTime >= _dartTeachUntil)
            {
                if (PlayerPrefs.GetInt(DartToldKey, 0) != 0) return;
                PlayerPrefs.SetInt(DartToldKey, 1);
                _dartTeachUntil = Time.unscaledTime + 7f;
                Debug.Log("[SWING] dart gun · taught (once)");
            }
            _dartTeach[0] = SwingAsk.Press(SwingBtn.RT, "LEFT CLICK", "DART");
            _dartTeach[1] = SwingAsk.Tap(SwingBtn.LB, "R", "LOAD THE NEXT");
            _dartTeach[2] = SwingAsk.Words("NON-LETHAL  ·  BIGGER ANIMALS TAKE MORE");
            SwingHud.Prompt(_dartTeach, 3, SwingHud.Pri.Teach);
        }

        void StepWeaponWheel(bool held)
        {
            bool was = _wheelOpen;
            // A gun reveal owns the frame: the wheel doesn't open under it.
            SwingPowerGrant.GunReveal wg;
            // While a gun reveal owns the frame the button counts as released, so the wheel closes
            // or stays shut under the reveal.
            if (SwingPowerGrant.GunFrame(out wg)) held = false;
            _wheelOpen = SwingWheelArbiter.Step(2, held, ref _wheelRawPrev);
            if (WheelDemoing)
            {
                // The demo ends if the real wheel opens or once DemoFor has passed. Until then it
                // keeps WheelUp true.
                if (_wheelOpen || Time.unscaledTime - _demoAt >= DemoFor) _demoAt = -1f;
                else _wheelUpFrame = Time.frameCount;
            }
            // Time slows while the wheel is up; 0 when it's closed.
            var wt = SwingAbilityWheel.Instance;
            // The wheel time scale is clamped to 0.02..1 and falls back to 0.07 with no ability
            // wheel. A value of 0 signals that the wheel is closed, not a frozen world.
            SwingSpiderSense.WeaponWheelTimeScale = _wheelOpen
                ? Mathf.Clamp(wt != null ? wt.wheelTimeScale : 0.07f, 0.02f, 1f) : 0f;
            if (_wheelOpen && !was)
            {
                _wheelAim = Vector2.zero;
                _wheelHighlight = SlotOf(Current);
                // Warm the gun icons.
                SwingWheelIcons.WarmGuns();
            }
            if (_wheelOpen)
            {
                _wheelUpFrame = Time.frameCount;
                // D-pad down toggles the gun's light while the wheel is up.
                if (_input.DpadDownPressed && !LightLocked)
                {
                    SwingGunLight.Toggle();
                    SwingSfx.Ui("lamp_click");
                }
                // Right stick points at a sector.
                Vector2 rs = Vector2.zero;
                var pad = UnityEngine.InputSystem.Gamepad.current;
                if (pad != null) rs = pad.rightStick.ReadValue();
                // A small deadzone on the stick; below it, mouse motion steers the aim instead.
                if (rs.sqrMagnitude > 0.02f) _wheelAim = rs;
                // Or the mouse: drag to aim.
                else
                {
                    Vector2 m = new Vector2(Input.GetAxisRaw("Mouse X"), Input.GetAxisRaw("Mouse Y"));
                    // Mouse motion builds up the aim, which is capped at unit length so it behaves
                    // like a stick at full tilt.
                    if (m.sqrMagnitude > 0f) { _wheelAim += m * 0.15f; if (_wheelAim.sqrMagnitude > 1f) _wheelAim.Normalize(); }
                }
                int shown = ShownGuns();
                // Under 0.35 of tilt, the highlight stays on the last gun picked or the one in
                // hand.
                if (_wheelAim.magnitude >= 0.35f && shown > 0)
                {
                    float a = Mathf.Atan2(_wheelAim.x, _wheelAim.y) * Mathf.Rad2Deg;
                    if (a < 0f) a += 360f;
                    // Sector 0 is straight up and angles run clockwise, since Atan2 takes (x, y).
                    // Rounding centres each sector on its gun. With 4 shown guns, a push right
                    // gives 90° / 90 = 1, so place 1; a push just left of up gives about 355° / 90
                    // ≈ 3.9, which rounds to 4 and wraps to place 0.
                    int sector = Mathf.RoundToInt(a / (360f / shown));
                    // The double modulo keeps the index in 0..shown-1 even at the 360° wrap. The
                    // result is a slot, not a place, so a hidden gun never becomes the highlight.
                    _wheelHighlight = _shownSlots[((sector % shown) + shown) % shown];
                }
            }
            if (!_wheelOpen && was)
            {
                // The pick only counts when the wheel closes because the button was let go. If it
                // closed while still held, for example because a gun reveal took the frame,
                // nothing is swapped.
                if (!held && _wheelHighlight >= 0 && _wheelHighlight < WheelLabels.Length)
                {
                    var pick = Slots[_wheelHighlight];
                    if (Locked(pick)) Debug.Log("[SWING] gun wheel · " + GunNames[(int)pick] + " is locked: the story hasn't given it yet");
                    else RequestWeaponSwap(pick);
                }
                _wheelHighlight = -1;
            }
        }

        /// <summary>Mission handover: switch to this gun with a full magazine, or the given rounds.</summary>
        public void MissionWeapon(Weapon weapon, int rounds = 0)
        {
            RequestWeaponSwap(weapon);
            // With rounds at zero or below, the magazine is filled; otherwise rounds are capped at
            // the magazine size.
            _ammo[(int)weapon] = rounds > 0 ? Mathf.Min(rounds, MagSize(weapon)) : MagSize(weapon);
        }

        /// <summary>Round count only: sets a gun's rounds without switching to it.</summary>
        public void MissionRounds(Weapon weapon, int rounds = 0)
        {
            // Setting rounds on the gun in hand cancels its reload, so a reload finishing later
            // can't overwrite the count.
            if (weapon == Current) Reloading = false;
            _ammo[(int)weapon] = rounds > 0 ? Mathf.Min(rounds, MagSize(weapon)) : MagSize(weapon);
        }
        public bool WheelOpen => _wheelOpen;
        /// <summary>Wheel up this frame or the last, so the closing frame still counts as up.</summary>
        public static bool WheelUp => _wheelUpFrame >= Time.frameCount - 1;
        // Gun names by weapon.
        public static string WheelName(Weapon w) => GunNames[(int)w];

        /// <summary>Pulses this gun's sector on the wheel for a moment.</summary>
        public static void WheelPoint(Weapon w, float seconds = 0.3f)
        { _wheelWant = (int)w; _wheelWantUntil = Time.unscaledTime + seconds; }
        /// <summary>
        /// -1 means no pulse; the pulse expires on unscaled time, so the slowed wheel does not
        /// stretch it.
        /// </summary>
        static int WheelWant => Time.unscaledTime < _wheelWantUntil ? _wheelWant : -1;

        /// <summary>Draws the real gun wheel over the world on its own, then slides the
        /// pick to this gun. No weapon changes.</summary>
        public void WheelDemo(Weapon to)
        {
            // The demo never draws over a wheel the player has opened.
            if (_wheelOpen) return;
            _demoAt = Time.unscaledTime; _demoTo = to;
            _wheelUpFrame = Time.frameCount;
        }

        void DrawWheelGrant(in SwingPowerGrant.GunReveal r)
        {
            int slot = r.slot; bool lit = r.lit;
            if (SwingWheelNoir.On)
            {
                // By shown place: a hidden gun takes no sector.
                ShownGuns();
                int at = PlaceOf(slot);
                var textures = _shownNames;
                int h = PlaceOf(r.highlight);
                int inHand = PlaceOf(SlotOf(Current));
                System.Func<int, Texture2D> iconz = v => SwingWheelIcons.GunMark((int)Slots[_shownSlots[v]]);
                SwingWheelNoir.DrawGuns(textures, h, inHand, iconz,
                    v => _ammo[(int)Slots[_shownSlots[v]]] + " / " + MagSize(Slots[_shownSlots[v]]),
                    r.aim, 0.35f, lit ? at : -1,
                    LightLocked ? -1 : (LightOn ? 1 : 0),
                    v => v == at && !lit);   // not yet: the pointer is coming
                return;
            }
            // Otherwise the live wheel, with the reveal's highlight and aim.
            int prevHighlight = _wheelHighlight;
            Vector2 prevAim = _wheelAim;
            // The reveal's highlight and aim are borrowed for one draw, then restored so the live
            // wheel state is untouched.
            _wheelHighlight = r.highlight; _wheelAim = r.aim;
            DrawWeaponWheel();
            _wheelHighlight = prevHighlight;
            _wheelAim = prevAim;
        }

        /// <summary>The demo wheel is on screen.</summary>
        public bool WheelDemoing => _demoAt >= 0f;
        void DrawWheelDemo()
        {
            // The demo's progress runs 0..1 after DemoMoveAt, and SmoothStep clamps values outside
            // that range.
            float t = (Time.unscaledTime - _demoAt - DemoMoveAt) / DemoMoveFor;
            t = Mathf.SmoothStep(0f, 1f, t);                    // out toward the gun
            // This is at least 1 so the sector angle never divides by zero.
            float a = Mathf.Max(1, ShownGuns());
            int dpos = PlaceOf(SlotOf(_demoTo));                        // a shown place, not a slot
            if (dpos < 0) t = 0f;                               // hidden gun: the pick stays put
            float ang = Mathf.Max(0, dpos) * (360f / a) * Mathf.Deg2Rad;
            var prevHighlight = _wheelHighlight; var prevAim = _wheelAim;
            // The highlight flips to the demo gun halfway along the pointer's travel.
            _wheelHighlight = t < 0.5f ? SlotOf(Current) : SlotOf(_demoTo);
            _wheelAim = new Vector2(Mathf.Sin(ang), Mathf.Cos(ang)) * t;
            // The demo only draws: it changes no weapon, and highlight and aim are put back after
            // drawing.
            WheelPoint(_demoTo, 0.3f);   // keeps the pointing pulse on the demo's gun
            DrawWeaponWheel();
            _wheelHighlight = prevHighlight; _wheelAim = prevAim;
        }

        void RequestWeaponSwap(Weapon target)
        {
            // Asking for the gun already in hand does nothing, but during a swap it redirects to
            // the new target.
            if (target == Current && !IsSwapping) return;
            // Any reload in progress is dropped when a swap starts.
            Reloading = false;
            _pendingWeapon = target; _swapPhase = SwapPhase.Lowering; _swapT = 0f;
        }

        void StepWeaponSwap(float dt)
        {
            switch (_swapPhase)
            {
                case SwapPhase.Lowering:
                    _swapT += dt;
                    SwapLowerAmount = Mathf.Clamp01(_swapT / Mathf.Max(0.001f, swapLowerTime));
                    if (_swapT >= swapLowerTime)
                    {
                        // The gun changes at the bottom of the lowering, so the new model comes up
                        // during the raising.
                        Current = _pendingWeapon; _swapT = 0f; _swapPhase = SwapPhase.Raising;
                    }
                    break;
                case SwapPhase.Raising:
                    _swapT += dt;
                    SwapLowerAmount = 1f - Mathf.Clamp01(_swapT / Mathf.Max(0.001f, swapRaiseTime));
                    if (_swapT >= swapRaiseTime)
                    {
                        _swapPhase = SwapPhase.None; SwapLowerAmount = 0f;
                    }
                    break;
                default:
                    SwapLowerAmount = 0f;
                    break;
            }
        }

        // Immediate-mode overlays: the wheel (or its demo or reveal), the scope and the ammo HUD.
        void OnGUI()
        {
            // -48 while a wheel is drawn; 50 otherwise.
            SwingPowerGrant.GunReveal gr;
            // A negative depth draws the wheel above the other IMGUI layers; otherwise this
            // overlay sits behind them.
            GUI.depth = _wheelOpen || WheelDemoing || SwingPowerGrant.GunFrame(out gr) ? -48 : 50;
            if (_wheelOpen && !SwingHomeScreen.HudSuppressed) DrawWeaponWheel();
            else if (WheelDemoing && !SwingHomeScreen.HudSuppressed) DrawWheelDemo();
            // A power said yes: the gun powers joined his wheel, the icon arriving under the ring.
            else if (!SwingHomeScreen.HudSuppressed && SwingPowerGrant.GunFrame(out gr) && gr.shown > 0.05f)
                DrawWheelGrant(gr);
            // Scope overlay, unless the bullet cam rides or a card owns the HUD.
            if (Scoped && !SwingBulletCam.Riding && SwingHud.Now != SwingHud.Owner.Card)
                DrawScopeOverlay();
            // Ammo HUD: with the guns on foot or the car gun, never over a card.
            if (SwingAbilityWheel.GunnerEnabled || SwingDriveBy.Up || CarGunJustChosen)
            {
                if (!SwingHomeScreen.HudSuppressed && SwingHud.Now != SwingHud.Owner.Card)
                    DrawAmmoHud();
            }
        }

        /// <summary>Weapon wheel: one outlined box per shown gun with its icon, name and
        /// ammo, a pointer out from the center, and the picked gun's name in the middle.</summary>
        void DrawWeaponWheel()
        {
            // The noir wheel draws its own.
            if (SwingWheelNoir.On)
            {
                // By shown place: a hidden gun takes no sector.
                ShownGuns();
                var textures = _shownNames;
                int h = PlaceOf(_wheelHighlight);
                int inHand = PlaceOf(SlotOf(Current));
                System.Func<int, Texture2D> iconz = v => SwingWheelIcons.GunMark((int)Slots[_shownSlots[v]]);
                SwingWheelNoir.DrawGuns(textures, h, inHand, iconz,
                    v => _ammo[(int)Slots[_shownSlots[v]]] + " / " + MagSize(Slots[_shownSlots[v]]), _wheelAim, 0.35f,
                    WheelWant >= 0 ? PlaceOf(SlotOf((Weapon)WheelWant)) : -1, LightOn ? 1 : 0);
                return;
            }
            // Sized off the short side of the screen.
            float W = Screen.width, H = Screen.height;
            float unit = Mathf.Min(W, H);
            Vector2 c = new Vector2(W * 0.5f, H * 0.5f);
            float radius = unit * 0.21f, box = unit * 0.10f;
            Color gold = new Color(1f, 0.80f, 0.30f);

            Fill(new Rect(0, 0, W, H), new Color(0.02f, 0.03f, 0.05f, 0.45f));

            var nameStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter,
                fontStyle = FontStyle.Bold, wordWrap = false };
            var smallStyle = new GUIStyle(nameStyle) { fontStyle = FontStyle.Normal };

            int shownCount = ShownGuns();
            // Shown places, not slots: a hidden gun leaves no hole.
            for (int place = 0; place < shownCount; place++)
            {
                int i = _shownSlots[place];
                // Places start at the top and go clockwise, matching how StepWeaponSwap's picker
                // reads the stick. Screen y points down, hence the -Cos.
                float a = place * (360f / shownCount) * Mathf.Deg2Rad;
                Vector2 pos = c + new Vector2(Mathf.Sin(a), -Mathf.Cos(a)) * radius;
                var w = Slots[i];
                bool hi = i == _wheelHighlight, inHand = w == Current, locked = Locked(w);
                // Slight scale-up on the picked box, not just the rim.
                float bx = box * (hi ? 1.20f : 1f);
                Rect r = new Rect(pos.x - bx * 0.9f, pos.y - bx * 0.62f, bx * 1.8f, bx * 1.24f);
                Fill(r, hi ? new Color(0.24f, 0.18f, 0.06f, 0.97f) : new Color(0.05f, 0.05f, 0.07f, 0.85f));
                if (locked)
                {
                    // Greyed: dim rim and a LOCKED tag.
                    Ring(r, new Color(1f, 1f, 1f, hi ? 0.5f : 0.25f), 1.5f);
                    nameStyle.fontSize = Mathf.RoundToInt(bx * 0.20f);
                    nameStyle.normal.textColor = new Color(0.92f, 0.94f, 1f, 0.55f);
                    GUI.Label(new Rect(r.x, r.y + bx * DemoMoveFor, r.width, bx * 0.3f), "LOCKED", nameStyle);
                }
                else
                {
                    // Pulsing ring on the sector being pointed at.
                    if (WheelWant >= 0 && i == SlotOf((Weapon)WheelWant))
                    {
                        float k = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 7f);
                        float pad = bx * (FpEyeForward + 0.04f * k);
                        Ring(new Rect(r.x - pad, r.y - pad, r.width + pad * 2f, r.height + pad * 2f),
                             new Color(gold.r, gold.g, gold.b, 0.45f + 0.55f * k), 3f);
                    }
                    Ring(r, hi ? gold : new Color(1f, 1f, 1f, inHand ? DemoMoveAt : 0.3f), hi ? 4f : 1.5f);
                    // Gun icon over the name.
                    var img = SwingWheelIcons.Gun((int)w);
                    if (img != null)
                    {
                        GUI.color = new Color(1f, 1f, 1f, hi ? 1f : 0.85f);
                        // Wide and inset, scaled to fit.
                        GUI.DrawTexture(new Rect(r.x + bx * 0.10f, r.y + bx * 0.06f, r.width - bx * 0.2f, bx * 0.62f),
                            img, ScaleMode.ScaleToFit);
                    }
                    nameStyle.fontSize = Mathf.RoundToInt(bx * 0.20f);
                    nameStyle.normal.textColor = hi ? gold : new Color(0.92f, 0.94f, 1f, 0.9f);
                    GUI.Label(new Rect(r.x, r.y + bx * 0.68f, r.width, bx * 0.3f), WheelLabels[i], nameStyle);
                    smallStyle.fontSize = Mathf.RoundToInt(bx * 0.13f);
                    smallStyle.normal.textColor = new Color(0.8f, 0.85f, 0.92f, 0.85f);
                    GUI.Label(new Rect(r.x, r.y + bx * 0.96f, r.width, bx * 0.24f),
                        _ammo[(int)w] + " / " + MagSize(w) + (inHand ? "   ·   IN HAND" : ""), smallStyle);
                }
            }

            // Pointer: a small square out from the center toward where the stick points.
            if (_wheelAim.magnitude >= 0.35f)
            {
                // The aim's y is flipped into GUI space, where y grows downward.
                Vector2 dir = new Vector2(_wheelAim.x, -_wheelAim.y).normalized;
                Vector2 tip = c + dir * (radius * 0.5f);
                float len = unit * 0.014f;
                Fill(new Rect(tip.x - len * 0.5f, tip.y - len * 0.5f, len, len), gold);
            }

            // Center of the wheel: what's pointed at, and the way out.
            var centerStyle = new GUIStyle(nameStyle) { fontSize = Mathf.RoundToInt(box * 0.30f) };
            centerStyle.normal.textColor = Color.white;
            string caption = _wheelHighlight >= 0 && _wheelHighlight < WheelLabels.Length
                ? (Locked(Slots[_wheelHighlight]) ? "LOCKED" : WheelLabels[_wheelHighlight]) : "—";
            GUI.Label(new Rect(c.x - radius, c.y - box * 0.3f, radius * 2f, box * DemoMoveAt), caption, centerStyle);
            var hintStyle = new GUIStyle(smallStyle) { fontSize = Mathf.RoundToInt(box * 0.17f) };
            hintStyle.normal.textColor = new Color(0.62f, 0.72f, 0.86f, 0.9f);
            string hint = SwingPrompt.Say(WheelWant >= 0
                ? "POINT AT " + GunNames[WheelWant] + "   ·   LET GO OF {RB}"
                : "POINT WITH THE STICK   ·   LET GO OF {RB}||" +
                                 "POINT WITH THE MOUSE   ·   LET GO OF {RB}");
            GUI.Label(new Rect(c.x - radius * 1.5f, c.y + radius + box * 0.7f, radius * 3f, box * DemoMoveFor),
                hint, hintStyle);
            SwingWheelNoir.GunLight(c, unit * 0.212f, c.y + radius + box * 0.7f - 4f, H / 720f, LightOn);
            GUI.color = Color.white;
        }

        static void Fill(Rect r, Color c) { GUI.color = c; GUI.DrawTexture(r, Texture2D.whiteTexture); }

        static void Ring(Rect r, Color c, float t)
        {
            Fill(new Rect(r.x, r.y, r.width, t), c);
            Fill(new Rect(r.x, r.yMax - t, r.width, t), c);
            Fill(new Rect(r.x, r.y, t, r.height), c);
            Fill(new Rect(r.xMax - t, r.y, t, r.height), c);
        }
    }
}
