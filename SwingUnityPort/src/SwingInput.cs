/*
 * Reads keyboard, mouse and gamepad once per frame in Update and publishes the result as held,
 * pressed and analog properties that other components poll. Update first gathers local flags from
 * every device, zeroes whole groups of them for the ability wheel, settings, character studio and
 * photo-pause menu, and then publishes them, finding rising edges by comparing against the
 * matching *Prev fields. After that, HandsFull, MaskWhileDriving, Giant, Villain and Ride run in
 * that order, and each may overwrite what the earlier ones published. Jump and kick edges are
 * queued during Update and only become JumpPressed/KickPressed in FixedUpdate. Callers can drop or
 * delay them through EatJump, HoldJumpKick, DropPendingJump and ConsumeJumpPressed. Opening the
 * menu also sets the time scale to zero while not in a networked room.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
	/// <summary>
	/// Order -100 makes this Update run before scripts at the default order 0, so they read this
	/// frame's input.
	/// </summary>
	[DefaultExecutionOrder(-100)]
	public sealed class SwingInput : MonoBehaviour
	{
		/// <summary>
		/// Previous jump, punch and kick states used by Ride for its edges; they are kept current
		/// even while not riding.
		/// </summary>
		bool _rideJumpWas;
		bool _ridePunchWas;
		bool _rideKickWas;
		/// <summary>
		/// Left stick after the dead zone, kept apart from keyboard move so PadMove can report the
		/// pad alone.
		/// </summary>
		Vector2 _padLs;
		/// <summary>
		/// These three are OR-ed across devices during Update, published, then reset to false at
		/// the end of each frame.
		/// </summary>
		bool _wallRunL;
		bool _wallRunR;
		bool _freeRun;
		bool _carLock;
		/// <summary>
		/// Seconds: a left-stick click released sooner than this after its press toggles the car
		/// lock.
		/// </summary>
		public const float CarLockClick = 0.3f;
		/// <summary>
		/// Seconds separating a tap from a hold for LB, right-stick click, Y and the d-pad sides;
		/// frame time is capped at 0.05 s per step while timing.
		/// </summary>
		public const float TapSeconds = 0.25f;
		/// <summary>
		/// Last d-pad side held: -1, 0 or +1.
		/// </summary>
		int _dpadSide;
		bool _rsClickPrev;
		/// <summary>
		/// Set while in a vehicle so a right-stick click that began there gives neither a view tap
		/// nor slow time until it is released.
		/// </summary>
		bool _rsVoid;
		bool _lbPrev;
		bool _padYPrev;
		bool _interactPrev;
		bool _carryLtWas;
		bool _carryRtWas;
		/// <summary>
		/// Marks the current Y press as claimed (by something nearby or by ConsumeInteract), which
		/// blocks both the hold-to-swap and the tap flag for that press.
		/// </summary>
		bool _padYTaken;
		SwingPlayerMotor _yMotor;
		Vector2 _rsRaw;
		bool _logPunchPrev;
		bool _logKickPrev;
		bool _logWebPrev;
		bool _logPadSeen;
		bool _jumpPrev;
		bool _detachPrev;
		bool _weaponSwapPrev;
		bool _reloadPrev;
		bool _dpadUpPrev;
		bool _dpadDownPrev;
		/// <summary>
		/// Set by Update on a rising jump edge and moved into JumpPressed by the next FixedUpdate.
		/// </summary>
		bool _jumpEdgePending;
		bool _kickPrev;
		bool _kickEdgePending;
		bool _menuTogglePrev;
		bool _fightPrev;
		/// <summary>
		/// Toggled by left-stick click or Shift and published each frame as FightHeld.
		/// </summary>
		bool _fightLatch;
		public static int LsPresses;
		/// <summary>
		/// Toggled by a stick click while scoped; Update clears it whenever the gun is not scoped.
		/// </summary>
		public static bool FineAim;
		public const float FineAimK = 0.35f;
		/// <summary>
		/// Set by EatJump; the jump stays ignored until it is released once.
		/// </summary>
		bool _jumpEaten;
		bool _driveByFire;
		SwingSpiderSense _sense;
		SwingGunner _gunner;
		public const float WheelTilt = 0.35f;
		/// <summary>
		/// Shared bumper state, computed at most once per frame by PadBumperWaits.
		/// </summary>
		static bool _rbTilted;
		static bool _lbTilted;
		static bool _rbWaits;
		static bool _lbWaits;
		bool _giantX;
		bool _giantB;
		bool _giantRt;
		bool _giantLt;

		/// <summary>
		/// Starts far in the past so that a release with no recorded press never counts as a quick
		/// click.
		/// </summary>
		float _carLockDownAt = -9f;
		/// <summary>
		/// The -1 start value means no timing in progress; 0 or more is seconds held so far.
		/// </summary>
		float _dpadSideFor = -1f;
		float _rsHeldFor = -1f;
		float _lbHeldFor = -1f;
		float _padYFor = -1f;
		/// <summary>
		/// Scale restored when the menu closes; it is never stored as 0.
		/// </summary>
		float _timeScaleBeforeMenu = 1f;
		/// <summary>
		/// Unscaled time until which FixedUpdate throws away queued jump and kick edges.
		/// </summary>
		float _edgesHeldUntil = -1f;
		static int _bumpFrame = -1;

		public bool RideGripHeld { get; private set; }
		public bool RideLeapPressed { get; private set; }
		public bool RidePunchPressed { get; private set; }
		public bool RideKickPressed { get; private set; }
		internal bool ChasePullPressed { get; private set; }

		public Vector2 Move { get; private set; }
		public Vector2 Look { get; private set; }
		public Vector2 RightStickRaw { get; private set; }
		public int FlickKey
		{
			get
			{
				var k = Keyboard.current;
				// +1 for period, -1 for comma, 0 for both, for neither, or with no keyboard.
				return k == null ? 0 : (k.periodKey.wasPressedThisFrame ? 1 : 0) - (k.commaKey.wasPressedThisFrame ? 1 : 0);
			}
		}
		public Vector2 PadMove { get; private set; }
		public float LookInputMag { get; private set; }
		public Vector2 Trick { get; private set; }
		public bool JumpHeld { get; private set; }
		public bool JumpPressed { get; private set; }
		public bool KickPressed { get; private set; }
		public bool PunchHeld { get; private set; }
		public bool KickHeld { get; private set; }
		public bool WebComboHeld { get; private set; }
		public float PadThrottle { get; private set; }
		public bool WallRunLeftHeld { get; private set; }
		public bool WallRunRightHeld { get; private set; }
		public bool FreeRunHeld { get; private set; }
		public bool PadJumpHeld { get; private set; }
		public bool PoseModifierHeld { get; private set; }
		public int PoseFaceMask { get; private set; }
		public bool LeftWebHeld { get; private set; }
		public bool RightWebHeld { get; private set; }
		public bool ReelHeld { get; private set; }
		public bool FightHeld { get; private set; }
		public bool DriveByFireHeld { get; private set; }
		public bool CarLockHeld { get; private set; }
		public bool StanceSwapHeld { get; private set; }
		public bool  DetachPressed { get; private set; }
		public bool DpadUpPressed { get; private set; }
		public bool DpadDownPressed { get; private set; }
		public bool WeaponSwapPressed { get; private set; }
		public bool InvertPressed { get; private set; }
		public bool  ReloadPressed { get; private set; }
		public bool  ViewTapPressed { get; private set; }
		public bool  SlowTimeHeld { get; private set; }
		// -1 / 0 / +1 for a quick d-pad left / none / right tap.
		public int DpadSideTap { get; private set; }
		public float DpadSideFor => _dpadSideFor;
		public bool  TagPressed { get; private set; }
		public bool  UntagPressed { get; private set; }
		public bool  PadYPressed { get; private set; }
		public bool  InteractPressed { get; private set; }

		/// <summary>
		/// If the interact press was a Y press, clears Y and this frame's weapon swap as well, and
		/// marks Y as taken. Holding past TapSeconds then no longer swaps weapons, and the release
		/// sets no PadYHoldPressed.
		/// </summary>
		public void ConsumeInteract()
		{
			InteractPressed = false;
			if (PadYPressed)
			{
				PadYPressed = false;
				WeaponSwapPressed = false;
				_padYTaken = true;
			}
		}

		/// <summary>
		/// Clears this frame's presses but leaves Y untaken, so the tap and hold timing below still
		/// acts on the release.
		/// </summary>
		public void KeepPadYForTap()
		{
			InteractPressed = false;
			PadYPressed = false;
			_padYTaken = false;
		}

		public bool CarryAimHeld { get; private set; }
		public bool CarryThrowHeld { get; private set; }
		public bool CarryThrowPressed { get; private set; }
		public bool PadYHoldPressed { get; private set; }
		// Whether that press came from the T/Y keys.
		public bool InteractFromKeys { get; private set; }

		/// <summary>
		/// True when something would claim a Y press; the motor is looked up lazily and cached.
		/// </summary>
		bool PadYNearer()
		{
			if (_yMotor == null) _yMotor = GetComponent<SwingPlayerMotor>();
			return SwingOwnsY.Any
				|| (_yMotor != null && SwingInteract.NearerThingHasY(_yMotor))
				|| SwingAircraft.NearOne != null
				|| SwingHeliFlight.NearOne != null;
		}

		public bool InteractHeld { get; private set; }
		public bool MenuOpen { get; private set; }
		public bool SettingsOpen { get; private set; }
		public bool CharacterStudioActive { get; private set; }
		public bool CharacterStudioEditorOwnsInput { get; private set; }
		public bool CharacterStudioPaintMode { get; private set; }
		/// <summary>
		/// The editor and paint flags can only be true while active. When either is on, movement
		/// and queued edges are dropped at once so nothing carries into the studio, and the cursor
		/// is freed; Update keeps zeroing input each frame after that.
		/// </summary>
		public void SetCharacterStudioInput(bool active, bool editorOwnsInput, bool paintMode)
		{
			CharacterStudioActive = active;
			CharacterStudioEditorOwnsInput = active && editorOwnsInput;
			CharacterStudioPaintMode = active && paintMode;

			if (active && (editorOwnsInput || paintMode))
			{
				Move = Vector2.zero;
				PadMove = Vector2.zero;

				_jumpEdgePending = false;
				JumpPressed = false;
				_kickEdgePending = false;
				KickPressed = false;

				Cursor.lockState = CursorLockMode.None;
				Cursor.visible = true;
			}
		}

		/// <summary>
		/// Does nothing if the state is unchanged. Closing does not re-lock the cursor; Update
		/// re-locks it on the next left click.
		/// </summary>
		public void SetSettingsOpen(bool open)
		{
			if (open == SettingsOpen)
				return;

			SettingsOpen = open;

			if (open)
			{
				_jumpEdgePending = false;
				JumpPressed = false;
				_kickEdgePending = false;
				KickPressed = false;

				Cursor.lockState = CursorLockMode.None;
				Cursor.visible = true;
			}
		}

		/// <summary>
		/// Look multiplier: 0.35 with fine aim on, otherwise 1.
		/// </summary>
		float FineK => FineAim ? FineAimK : 1f;

		bool ScopedNow()
		{
			if (_gunner == null) _gunner = GetComponent<SwingGunner>();
			return _gunner != null && _gunner.Scoped;
		}

		public static int SwimLockPresses { get; private set; }
		/// <summary>
		/// Stick presses not counted as swim-lock presses, for example 5 presses with 2 locks gives
		/// 3.
		/// </summary>
		public static int SwimFloatPresses => LsPresses - SwimLockPresses;

		public void ClearFightLatch()
		{
			_fightLatch = false;
			FightHeld = false;
		}

		public void SetFightLatch(bool on)
		{
			_fightLatch = on;
			FightHeld = on;
		}

		/// <summary>
		/// Uses unscaled time, so the window also runs out while paused. Edges queued during the
		/// window are removed in FixedUpdate.
		/// </summary>
		public void HoldJumpKick(float seconds = 0.25f)
		{
			_edgesHeldUntil = Time.unscaledTime + seconds;
			_jumpEdgePending = false;
			JumpPressed = false;
			_kickEdgePending = false;
			KickPressed = false;
		}

		public void EatJump()
		{
			_jumpEaten = true;
			_jumpEdgePending = false;
			JumpPressed = false;
		}

		/// <summary>
		/// Saves the current time scale, or 1 if it is already 0. The pause and the restore both
		/// happen only outside a networked room; for example, a scale of 0.5 at open comes back as
		/// 0.5 at close.
		/// </summary>
		public void SetMenuOpen(bool open)
		{
			if (open == MenuOpen)
				return;

			MenuOpen = open;

			if (open)
			{
				_jumpEdgePending = false;
				JumpPressed = false;
				_kickEdgePending = false;
				KickPressed = false;
				_timeScaleBeforeMenu = Time.timeScale > 0f ? Time.timeScale : 1f;
				if (!SwingNet.InRoom)
					Time.timeScale = 0f;
			}
			else if (!SwingNet.InRoom)
			{
				Time.timeScale = _timeScaleBeforeMenu;
			}
		}

		/// <summary>
		/// Puts back the saved time scale if the component is disabled while the menu pauses the
		/// game; MenuOpen itself stays set.
		/// </summary>
		void OnDisable()
		{
			if (MenuOpen)
				Time.timeScale = _timeScaleBeforeMenu;
		}

		void OnGUI()
		{
			if (!MenuOpen)
				return;
			SwingHud.Tag("photo", "PHOTO PAUSE", SwingUI.Ink);
		}

		/// <summary>
		/// A pressed flag lasts until the next fixed step replaces it. With two fixed steps in one
		/// frame only the first sees it; with none, or with time scale 0, the edge stays queued.
		/// </summary>
		void FixedUpdate()
		{
			if (Time.unscaledTime < _edgesHeldUntil)
			{
				_jumpEdgePending = false;
				_kickEdgePending = false;
			}
			JumpPressed = _jumpEdgePending;
			_jumpEdgePending = false;
			KickPressed = _kickEdgePending;
			_kickEdgePending = false;
		}

		/// <summary>
		/// Lets the first caller in a step take the jump press so a second reader does not act on
		/// it again.
		/// </summary>
		public bool ConsumeJumpPressed()
		{
			if (!JumpPressed)
				return false;
			JumpPressed = false;
			return true;
		}

		public void DropPendingJump()
		{
			_jumpEdgePending = false;
			JumpPressed = false;
		}

		/// <summary>
		/// Rising edge of P toggles the menu, except while the director, pause menu or home-screen
		/// typing is active.
		/// </summary>
		void ReadMenuToggle()
		{
			bool toggle = false;
			if (Keyboard.current != null)
				toggle |= Keyboard.current.pKey.isPressed;
			if (toggle && !_menuTogglePrev && !SwingDirector.On && !SwingPauseMenu.Up && !SwingHomeScreen.Typing)
				SetMenuOpen(!MenuOpen);
			_menuTogglePrev = toggle;
		}

		// Multiplies the pad look; scope keeps its own slower model.
		[Range(0.2f, 1.5f)] public float padLookScale = 1f;
		/// <summary>
		/// Global multiplier on mouse look only.
		/// </summary>
		public static float MouseScale = 1f;
		/// <summary>
		/// Trigger travel above which a trigger counts as held, besides its own pressed state.
		/// </summary>
		[RangeAttribute(0.05f, 0.9f)] public float triggerSense = 0.3f;
		public bool logCombatInput = true;
		[Tooltip("USER-REQUESTED, 2026-09-05: \"have a balance of further you zoom slower you aim\", then 2026-09-06: \"more slow and steady at extreme zooms.\" This is now the FLOOR on scoped look sensitivity — the slowest it may ever get, however far you zoom — NOT the value reached at max zoom, which is derived from real magnification at the use site. 0.10 lets the 9.5x full-zoom case run at its true ~0.105 instead of being clamped short of it. Same pad-only precedent as senseMul above; mouse look stays untouched.")]
		[Range(0.02f, 1f)] public float scopeAimSlowdown = 0.1f;
		[Tooltip("Exponent on the FOV ratio. 1 is physically exact — an angular input covers the same distance across the visible image at any zoom. Below 1 keeps more speed at high zoom; above 1 makes extreme zoom slower still.")]
		[Range(0.5f, 2f)] public float scopeAimSlowdownCurve = 1f;

		void Update()
		{
			ReadMenuToggle();

			Vector2 move = Vector2.zero;
			_padLs = Vector2.zero;
			Vector2 look = Vector2.zero;
			Vector2 trick = Vector2.zero;

			// Frames' worth of time at 60 fps, clamped to 0.25..2. LookInputMag decays by 0.55 per
			// such frame, so at 30 fps dt60 = 2 and the factor is about 0.30.
			float dt60 = Mathf.Clamp(Time.unscaledDeltaTime * 60f, 1f / 4f, 2f);
			LookInputMag *= Mathf.Pow(0.55f, dt60);
			bool jumpHeld = false, padJumpHeld = false, poseModifierHeld = false;
			bool poseJumpFace = false, poseKickFace = false;
			bool punchHeld = false, kickHeld = false, webComboHeld = false;
			bool poseOne = false, poseTwo = false;
			bool leftWebHeld = false, rightWebHeld = false, reelHeld = false;
			bool lsClickHeld = false;
			_driveByFire = false;
			bool stanceSwapHeld = false;
			bool detachPressed = false;
			bool dpadUpPressed = false;
			bool invertPressed = false;
			bool dpadDownPressed = false;
			bool weaponSwapPressed = false;
			bool reloadPressed = false;
			bool rsBtn = false;
			bool lbNow = false;
			bool yBtn = false;

			// Keyboard (new Input System)
			var kb = Keyboard.current;
			if (kb != null)
			{
				// Opposite keys cancel: A with D gives 0.
				move.x += (kb.dKey.isPressed ? 1f : 0f) - (kb.aKey.isPressed ? 1f : 0f);
				move.y += (kb.wKey.isPressed ? 1f : 0f) - (kb.sKey.isPressed ? 1f : 0f);

				jumpHeld |= kb.spaceKey.isPressed;
				poseModifierHeld |= kb.leftAltKey.isPressed || kb.rightAltKey.isPressed;
				poseJumpFace |= kb.spaceKey.isPressed;
				poseKickFace |= kb.cKey.isPressed;
				poseOne |= kb.digit1Key.isPressed;
				poseTwo |= kb.digit2Key.isPressed;

				punchHeld |= kb.xKey.isPressed;
				kickHeld |= kb.cKey.isPressed;
				webComboHeld |= kb.vKey.isPressed;

				// Q and E each drive a web and a wall-run side; E also drives free run.
				_wallRunL |= kb.qKey.isPressed;
				_wallRunR |= kb.eKey.isPressed;
				_freeRun |= kb.eKey.isPressed;
				leftWebHeld |= kb.qKey.isPressed;
				rightWebHeld |= kb.eKey.isPressed;
				reelHeld |= kb.downArrowKey.isPressed;

				// Down arrow counts both as reel and as a d-pad-down press.
				dpadDownPressed |= kb.downArrowKey.isPressed;

				lsClickHeld |= kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed;

				// This mouse check sits inside the keyboard block, so it counts only when a
				// keyboard exists.
				_driveByFire |= kb.eKey.isPressed
					|| (Mouse.current != null && Mouse.current.leftButton.isPressed);

				stanceSwapHeld |= kb.backquoteKey.isPressed;
				detachPressed |= kb.zKey.isPressed;
				weaponSwapPressed |= kb.gKey.isPressed;
				reloadPressed |= kb.rKey.isPressed;
				invertPressed |= kb.iKey.wasPressedThisFrame;
				// Escape frees the cursor unless the menu is open.
				if (kb.escapeKey.wasPressedThisFrame && !MenuOpen)
				{
					Cursor.lockState = CursorLockMode.None;
					Cursor.visible = true;
				}
				trick.y += (kb.upArrowKey.isPressed ? 1f : 0f) - (kb.downArrowKey.isPressed ? 1f : 0f);
				// Left arrow gives +1 on x, matching the negated d-pad x below.
				trick.x += (kb.leftArrowKey.isPressed ? 1f : 0f) - (kb.rightArrowKey.isPressed ? 1f : 0f);
			}

			// Mouse look: camera yaw and pitch.
			Mouse mouse = Mouse.current;
			if (mouse != null)
			{
				// Mouse buttons are crossed with webs: left button is the right web, right button
				// the left web.
				rightWebHeld |= mouse.leftButton.isPressed;
				leftWebHeld |= mouse.rightButton.isPressed;
				_wallRunL |= mouse.rightButton.isPressed;
				_wallRunR |= mouse.leftButton.isPressed;
				_freeRun |= mouse.leftButton.isPressed;

				// A left click re-locks the cursor only when no overlay or lab wants the mouse.
				if (!MenuOpen && !SettingsOpen && !CharacterStudioActive && !SwingHomeScreen.OnlineUp && !SwingPauseMenu.RoomUp && !SwingAnimalLab.WantsMouse && mouse.leftButton.wasPressedThisFrame
					&& Cursor.lockState != CursorLockMode.Locked)
				{
					Cursor.lockState = CursorLockMode.Locked;
					Cursor.visible = false;
				}

				if (Cursor.lockState == CursorLockMode.Locked)
				{
					Vector2 md = mouse.delta.ReadValue();
					// Converts counts to degrees: about 0.143° per count on x and 0.115° on y, so
					// 10 counts of x turn about 1.43°.
					look.x += md.x * 0.0025f * (180f / Mathf.PI) * MouseScale * FineK;
					look.y += -md.y * 0.002f * (180f / Mathf.PI) * MouseScale * FineK;
					// Sum of absolute deltas over 26, capped at 1, for example 13 counts gives
					// 0.5; it keeps the larger of this and the decayed value.
					LookInputMag = Mathf.Max(LookInputMag, Mathf.Min(1f, (Mathf.Abs(md.x) + Mathf.Abs(md.y)) / 26f));
				}
			}

			var pad = Gamepad.current;
			if (pad != null)
			{
				// Raw values are read so that Dz alone sets the dead zone.
				Vector2 ls = pad.leftStick.ReadUnprocessedValue();
				Vector2 rs = pad.rightStick.ReadUnprocessedValue();
				Vector2 padLsMove = new Vector2(Dz(ls.x), Dz(ls.y));
				Vector2 padRs     = new Vector2(Dz(rs.x), Dz(rs.y));
				// The right stick sets LookInputMag outright rather than taking a maximum.
				if (padRs.x != 0f || padRs.y != 0f)
					LookInputMag = Mathf.Min(1f, padRs.magnitude);
				move.x += padLsMove.x;
				move.y += padLsMove.y;
				_padLs = padLsMove;
				// Same 60 fps frame factor as dt60; it uses unscaled time, so pad look still turns
				// while paused.
				float bUnPaused = Mathf.Clamp(Time.unscaledDeltaTime * 60f, 1f / 4f, 2f);
				// Searched for each frame until one is found.
				if (_sense == null) _sense = FindAnyObjectByType<SwingSpiderSense>();
				float senseMul = _sense != null && _sense.SenseOn ? _sense.senseLookMultiplier : 1f;
				if (_gunner == null) _gunner = GetComponent<SwingGunner>();
				float scopeMul = 1f;
				if (_gunner != null && _gunner.Scoped && _gunner.aimCamera != null)
				{
					// 76 is the reference field of view. At FOV 19 the ratio is 0.25, and with
					// curve 1 the factor is 0.25. It is clamped below at scopeAimSlowdown, and
					// FineK is applied after the clamp, so fine aim can go under that floor, for
					// example 0.1 × 0.35 = 0.035.
					float fovRatio = _gunner.aimCamera.fieldOfView / 76f;
					scopeMul = Mathf.Clamp(Mathf.Pow(Mathf.Max(0.0001f, fovRatio), scopeAimSlowdownCurve),
						scopeAimSlowdown, 1f) * FineK;
				}
				// Keeps only axes above 0.16 after the dead zone, so small drift reads as zero.
				_rsRaw = new Vector2(Mathf.Abs(padRs.x) > 0.16f ? padRs.x : 0f,
									 Mathf.Abs(padRs.y) > 0.16f ? padRs.y : 0f);
				// Full deflection with every multiplier at 1 turns about 3.3° on x and 2.6° on y
				// per 60 fps frame.
				look.x += padRs.x * 0.058f * bUnPaused * senseMul * scopeMul * padLookScale * Mathf.Rad2Deg;
				look.y += -padRs.y * 0.045f * bUnPaused * senseMul * scopeMul * padLookScale * Mathf.Rad2Deg;
				padJumpHeld |= pad.buttonSouth.isPressed;
				jumpHeld |= padJumpHeld;
				poseModifierHeld |= pad.rightShoulder.isPressed;
				poseJumpFace |= pad.buttonSouth.isPressed;
				poseKickFace |= pad.buttonEast.isPressed;
				punchHeld |= pad.buttonWest.isPressed;
				kickHeld  |= pad.buttonEast.isPressed;
				// With the gunner wheel enabled, Y swaps weapons only through the hold timing
				// below.
				if (!SwingAbilityWheel.GunnerEnabled)
					weaponSwapPressed |= pad.buttonNorth.isPressed;
				// LB, right-stick click and Y are kept as raw states for the tap and hold timers
				// below.
				lbNow = pad.leftShoulder.isPressed;
				rsBtn = pad.rightStickButton.isPressed;
				yBtn = pad.buttonNorth.isPressed;

				// A trigger counts either by its digital press or by travel beyond triggerSense.
				leftWebHeld |= pad.leftTrigger.isPressed || pad.leftTrigger.ReadValue() > triggerSense;
				rightWebHeld |= pad.rightTrigger.isPressed || pad.rightTrigger.ReadValue() > triggerSense;
				_wallRunL |= pad.leftTrigger.isPressed || pad.leftTrigger.ReadValue() > triggerSense;
				_wallRunR |= pad.rightTrigger.isPressed || pad.rightTrigger.ReadValue() > triggerSense;
				_freeRun |= pad.rightTrigger.isPressed || pad.rightTrigger.ReadValue() > triggerSense;
				PadThrottle = Mathf.Max(pad.rightTrigger.ReadValue(), pad.rightTrigger.isPressed ? 1f : 0f);
				lsClickHeld |= pad.leftStickButton.isPressed;
				_driveByFire |= pad.leftShoulder.isPressed;
				Vector2 dpad = pad.dpad.ReadValue();
				// Assigned rather than OR-ed, because no key sets d-pad up.
				dpadUpPressed = dpad.y > 0.5f;
				dpadDownPressed |= dpad.y < -0.5f;
				trick.y += dpad.y;
				trick.x += -dpad.x;
				reelHeld |= dpad.y < -0.5f;
			}

			// With the gunner wheel, holding the pose modifier (RB or Alt) brings up the gun
			// wheel, so look and trick are frozen.
			bool gunWheelHold = SwingAbilityWheel.GunnerEnabled && poseModifierHeld && !MenuOpen && !SettingsOpen && !SwingGiantRide.Holding && !SwingCarry.GunAway;
			if (SwingAbilityWheel.Open || gunWheelHold)
			{
				look = Vector2.zero;
				trick = Vector2.zero;
				LookInputMag = 0f;
				_rsRaw = Vector2.zero;
			}

			// Settings, studio and menu each zero their action sets; the menu block leaves look as
			// it is, and studio paint mode keeps look as well.
			if (SettingsOpen)
			{
				move = Vector2.zero;
				look = Vector2.zero;
				trick = Vector2.zero;
				poseModifierHeld = padJumpHeld = jumpHeld = false;
				poseJumpFace = poseKickFace = false;
				poseOne = poseTwo = false;
				webComboHeld = kickHeld = punchHeld = false;
				stanceSwapHeld = lsClickHeld = reelHeld = rightWebHeld = leftWebHeld = false;
				detachPressed = dpadUpPressed = false;
				dpadDownPressed = false;
				weaponSwapPressed = false;
				reloadPressed = false;
				invertPressed = false;
			}

			if (CharacterStudioActive && (CharacterStudioEditorOwnsInput || CharacterStudioPaintMode))
			{
				move = Vector2.zero;
				trick = Vector2.zero;
				if (CharacterStudioEditorOwnsInput)
					look = Vector2.zero;
				poseModifierHeld = padJumpHeld = jumpHeld = false;
				poseJumpFace = poseKickFace = false;
				poseOne = poseTwo = false;
				webComboHeld = kickHeld = punchHeld = false;
				stanceSwapHeld = lsClickHeld = reelHeld = rightWebHeld = leftWebHeld = false;
				detachPressed = dpadUpPressed = false;
				dpadDownPressed = false;
				weaponSwapPressed = false;
				reloadPressed = false;
				invertPressed = false;
			}

			if (MenuOpen)
			{
				move = Vector2.zero;
				trick = Vector2.zero;
				poseModifierHeld = padJumpHeld = jumpHeld = false;
				poseJumpFace = poseKickFace = false;
				poseOne = poseTwo = false;
				webComboHeld = kickHeld = punchHeld = false;
				stanceSwapHeld = lsClickHeld = reelHeld = rightWebHeld = leftWebHeld = false;
				detachPressed = dpadUpPressed = false;
				dpadDownPressed = false;
				weaponSwapPressed = false;
				reloadPressed = false;
				invertPressed = false;
			}

			if (!SwingAbilityWheel.WebsEnabled)
			{
				leftWebHeld = rightWebHeld = false;
				webComboHeld = false;
				reelHeld = false;
			}

			// Jump stays masked on every frame until it is released; the release clears the flag.
			if (_jumpEaten)
			{
				if (jumpHeld)
				{
					jumpHeld = padJumpHeld = false;
					poseJumpFace = false;
				}
				else
				{
					_jumpEaten = false;
				}
			}

			// Diagonals are limited: W with D gives (1,1), clamped to about (0.707, 0.707).
			Move = Vector2.ClampMagnitude(move, 1f);
			// Reports zero whenever the combined move is zero, even if the stick is tilted, for
			// example when a key cancels it.
			PadMove = move == Vector2.zero ? Vector2.zero : Vector2.ClampMagnitude(_padLs, 1f);
			Look = look;
			Trick = new Vector2(Mathf.Clamp(trick.x, -1f, 1f), Mathf.Clamp(trick.y, -1f, 1f));

			JumpHeld = jumpHeld;
			// Edges come from the masked values; _jumpPrev and _kickPrev are updated further down.
			if (jumpHeld && !_jumpPrev) _jumpEdgePending = true;
			// A kick edge needs the pose modifier up, and it is taken before the digit keys below
			// add pose flags.
			if (poseKickFace && !_kickPrev && !poseModifierHeld) _kickEdgePending = true;
			// Digit 1 acts as modifier plus jump face (mask 1), digit 2 as modifier plus kick face
			// (mask 4).
			if (poseOne) { poseModifierHeld = true; poseJumpFace = true; }
			if (poseTwo) { poseModifierHeld = true; poseKickFace = true; }
			PadJumpHeld = padJumpHeld;
			if (logCombatInput)
			{
				// Logs on a new punch, kick or web press, or when a pad connects or disconnects.
				bool combat = punchHeld && !_logPunchPrev || kickHeld && !_logKickPrev || webComboHeld && !_logWebPrev;
				var padNow = Gamepad.current;
				bool seen = padNow != null;
				if (combat || seen != _logPadSeen)
				{
					Debug.Log($"[SWING] input punch={punchHeld} kick={kickHeld} web={webComboHeld} | " +
						$"pad={(seen ? padNow.displayName : "NONE")} " +
						$"north={(seen && padNow.buttonNorth.isPressed)} " +
						$"west={(seen && padNow.buttonWest.isPressed)} " +
						$"lt={(seen ? padNow.leftTrigger.ReadValue() : 0f):F2}");
					_logPadSeen = seen;
				}
				_logPunchPrev = punchHeld;
				_logKickPrev = kickHeld;
				_logWebPrev = webComboHeld;
			}
			RightStickRaw = _rsRaw;
			// Only while the menu is open, a wall-run side that no web shares is dropped.
			bool wallRunMenuClear = !leftWebHeld && !rightWebHeld && (_wallRunL || _wallRunR) && MenuOpen;
			WallRunLeftHeld = _wallRunL && !wallRunMenuClear;
			WallRunRightHeld = _wallRunR && !wallRunMenuClear;
			_wallRunL = _wallRunR = false;
			FreeRunHeld = _freeRun && !MenuOpen;
			_freeRun = false;
			PunchHeld = punchHeld;
			KickHeld = kickHeld;
			WebComboHeld = webComboHeld;
			PoseModifierHeld = poseModifierHeld;
			PoseFaceMask = (poseJumpFace ? 1 : 0) | (poseKickFace ? 4 : 0);
			// Rising edges against last frame's masked values.
			DetachPressed = detachPressed && !_detachPrev;
			DpadUpPressed = dpadUpPressed && !_dpadUpPrev;
			DpadDownPressed = dpadDownPressed && !_dpadDownPrev;
			WeaponSwapPressed = weaponSwapPressed && !_weaponSwapPrev;
			{
				// Hold timing uses unscaled frame time capped at 0.05 s; the overlays below reset
				// all timers.
				float dt = Mathf.Min(Time.unscaledDeltaTime, 1f / 20f);
				bool hold = SettingsOpen || MenuOpen || (CharacterStudioActive && (CharacterStudioEditorOwnsInput || CharacterStudioPaintMode));
				bool lbTap = false;
				// An LB release within TapSeconds (for example held 0.2 s) counts as a reload
				// press.
				if (hold)
					_lbHeldFor = -1f;
				else if (lbNow && !_lbPrev) _lbHeldFor = 0f;
				else if (lbNow && _lbHeldFor >= 0f) _lbHeldFor += dt;
				else if (!lbNow && _lbPrev && _lbHeldFor >= 0f)
				{
					lbTap = _lbHeldFor <= TapSeconds;
					_lbHeldFor = -1f;
				}
				_lbPrev = lbNow;
				ReloadPressed = (reloadPressed && !_reloadPrev) | lbTap;

				ViewTapPressed = false;

				// In any vehicle the right-stick click gives neither view tap nor slow time, and
				// the click is voided until released.
				if (SwingDriver.Active || SwingRide.On || SwingBoats.AtHelm || SwingAircraft.Piloting)
				{
					SlowTimeHeld = false;
					_rsVoid = rsBtn;
					_rsHeldFor = -1f;
				}
				else
				{
					// A right-stick click released within TapSeconds sets ViewTapPressed on
					// release; held longer, SlowTimeHeld is true while held.
					if (rsBtn && !_rsClickPrev) { _rsHeldFor = 0f; _rsVoid = false; }
					else if (rsBtn && _rsHeldFor >= 0f) _rsHeldFor += dt;
					bool boLive = !_rsVoid && _rsHeldFor >= 0f;
					if (!rsBtn && _rsClickPrev && boLive && _rsHeldFor <= TapSeconds) ViewTapPressed = true;
					SlowTimeHeld = rsBtn && boLive && _rsHeldFor > TapSeconds;
					if (!rsBtn) { _rsVoid = false; _rsHeldFor = -1f; }
				}
				_rsClickPrev = rsBtn;

				PadYPressed = yBtn && !_padYPrev;
				PadYHoldPressed = false;
				bool tgWheelUp = SwingAbilityWheel.GunnerEnabled;
				// With the gunner wheel, a new Y press records whether something nearby claims it.
				// Crossing TapSeconds while held fires WeaponSwapPressed once, unless taken or
				// held by SwingOwnsY. A release within TapSeconds sets PadYHoldPressed.
				if (hold) _padYFor = -1f;
				else if (yBtn && !_padYPrev) { _padYFor = 0f; _padYTaken = tgWheelUp && PadYNearer(); }
				else if (yBtn && _padYFor >= 0f)
				{
					float yBefore = _padYFor;
					_padYFor += dt;
					if (tgWheelUp && yBefore <= TapSeconds && _padYFor > TapSeconds && !_padYTaken && !SwingOwnsY.Hold)
						WeaponSwapPressed = true;
				}
				else if (!yBtn && _padYPrev && _padYFor >= 0f)
				{
					if (tgWheelUp && _padYFor <= TapSeconds && !_padYTaken) PadYHoldPressed = true;
					_padYFor = -1f;
				}
				_padYPrev = yBtn;

				float dpadSide = 0f;
				// The d-pad side needs more than half travel.
				if (pad != null) { Vector2 d = pad.dpad.ReadValue(); dpadSide = d.x > 0.5f ? 1f : d.x < -0.5f ? -1f : 0f; }
				DpadSideTap = 0;
				// Changing side restarts the timer. A release within TapSeconds publishes the
				// side: right tags, left untags, alongside the quote and semicolon keys.
				if (hold) { _dpadSideFor = -1f; _dpadSide = (int)dpadSide; }
				else if (dpadSide != 0f && _dpadSide != (int)dpadSide) { _dpadSide = (int)dpadSide; _dpadSideFor = 0f; }
				else if (dpadSide != 0f && _dpadSideFor >= 0f) _dpadSideFor += dt;
				else if (dpadSide == 0f && _dpadSide != 0)
				{
					if (_dpadSideFor >= 0f && _dpadSideFor <= TapSeconds) DpadSideTap = _dpadSide;
					_dpadSide = 0; _dpadSideFor = -1f;
				}
				bool tagKey = !hold && kb != null && kb.quoteKey.wasPressedThisFrame;
				bool untagKey = !hold && kb != null && kb.semicolonKey.wasPressedThisFrame;
				TagPressed = DpadSideTap > 0 | tagKey;
				UntagPressed = DpadSideTap < 0 | untagKey;

				// Pad north is both Y and interact, so one press can set PadYPressed and
				// InteractPressed together.
				bool interactWant = (kb != null && (kb.tKey.isPressed || kb.yKey.isPressed));
				interactWant |= pad != null && pad.buttonNorth.isPressed;
				InteractPressed = interactWant && !_interactPrev;
				InteractFromKeys = InteractPressed && kb != null && (kb.tKey.isPressed || kb.yKey.isPressed);
				InteractHeld = interactWant;
				_interactPrev = interactWant;
				DriveByFireHeld = _driveByFire;
				LeftWebHeld = leftWebHeld;
				RightWebHeld = rightWebHeld;
				ReelHeld = reelHeld;

				// On a new stick click or Shift: in a croc swim fight it toggles the latch and
				// counts a lock press; when scoped it toggles fine aim; otherwise, unless float
				// control is on, it toggles the fight latch when left wall-run is held without the
				// gun wheel or cover does not take the press.
				if (lsClickHeld && !_fightPrev && !MenuOpen && !SettingsOpen && !CharacterStudioActive)
				{
					LsPresses++;
					if (SwingSwim.Holding && SwingCrocHall.FightingCroc != null)
					{
						SwimLockPresses++;
						_fightLatch = !_fightLatch;
					}
					else if (ScopedNow())
					{
						FineAim = !FineAim;
						Debug.Log("[SWING] scope · fine aim " + (FineAim ? "on" : "off"));
					}
					else if (!SwingSwim.FloatControl)
					{
						if ((WallRunLeftHeld && !SwingGunner.WheelUp) || !SwingCover.TakesPress())
							_fightLatch = !_fightLatch;
					}
				}

				// Reads _fightPrev before it is updated below; a press records its time and a
				// release inside CarLockClick toggles the lock.
				bool carLockLive = SwingAbilityWheel.CarGunEnabled && !MenuOpen && !SettingsOpen;
				if (!carLockLive)
					_carLock = false;
				else if (lsClickHeld && !_fightPrev)
					_carLockDownAt = Time.unscaledTime;
				else if (!lsClickHeld && _fightPrev && Time.unscaledTime - _carLockDownAt < CarLockClick)
					_carLock = !_carLock;
				CarLockHeld = _carLock;
				_fightPrev = lsClickHeld;

				if (FineAim && !ScopedNow())
					FineAim = false;
				if (ScopedNow() && !MenuOpen && !SettingsOpen && SwingHud.Tips)
					SwingHud.Prompt(SwingAsk.Press(SwingBtn.LSClick, "SHIFT", FineAim ? "NORMAL AIM" : "FINE AIM"), SwingHud.Pri.Teach);
				if (MenuOpen || SettingsOpen || CharacterStudioActive)
					_fightLatch = false;
				FightHeld = _fightLatch;

				StanceSwapHeld = stanceSwapHeld;
				InvertPressed = invertPressed;
				_jumpPrev = jumpHeld;
				_kickPrev = poseKickFace;
				_detachPrev = detachPressed;
				_dpadUpPrev = dpadUpPressed;
				_dpadDownPrev = dpadDownPressed;
				_weaponSwapPrev = weaponSwapPressed;
				_reloadPrev = reloadPressed;

				// These passes run in order and each may override the earlier ones; Giant sees
				// what HandsFull and MaskWhileDriving left.
				HandsFull();
				MaskWhileDriving();
				Giant();
				Villain();
				Ride();
			}
		}

		/// <summary>
		/// Carry aim follows left wall-run and throw follows right wall-run. A throw press needs
		/// aim already held last frame and throw newly held, so pressing both on the same frame
		/// does not throw.
		/// </summary>
		void HandsFull()
		{
			bool aimHeld = WallRunLeftHeld;
			bool throwHeld = WallRunRightHeld;
			CarryAimHeld = aimHeld;
			CarryThrowHeld = throwHeld;
			CarryThrowPressed = aimHeld && _carryLtWas && throwHeld && !_carryRtWas && !SwingCarry.LeftWebFree;
			_carryLtWas = aimHeld;
			_carryRtWas = throwHeld;

			bool handsFull = SwingCarry.HandsFull;
			bool triggersVoid = SwingCarry.TriggersVoid;
			if (!handsFull && !triggersVoid)
				return;

			bool onGrenadeCarry = SwingCarry.GrenadeUp;
			bool gunnerAttackMode = SwingAbilityWheel.ElectricEnabled || SwingAbilityWheel.FireEnabled || SwingAbilityWheel.GunnerEnabled || SwingAbilityWheel.LaserEnabled;
			// Which hand is blocked depends on SwingCarry state; a grenade carry blocks both
			// sides.
			if (onGrenadeCarry || (handsFull ? !SwingCarry.LeftWebFree : SwingCarry.LeftVoid))
				LeftWebHeld = false;
			if (onGrenadeCarry || ((handsFull || SwingCarry.LeftVoid) && gunnerAttackMode))
				WallRunLeftHeld = false;
			if (onGrenadeCarry || (handsFull && CarryThrowPressed && !SwingCarry.LeftVoid) || SwingCarry.RightVoid)
			{
				RightWebHeld = false;
				WallRunRightHeld = false;
				FreeRunHeld = false;
				PadThrottle = 0f;
			}

			// Below this, only a full-hands carry also drops melee, web combo and reload.
			if (!handsFull)
				return;

			PunchHeld = false;
			KickHeld = false;
			WebComboHeld = false;
			ReloadPressed = false;
			if (onGrenadeCarry)
			{
				KickPressed = false;
				_kickEdgePending = false;
				WeaponSwapPressed = false;
			}
		}

		public bool GiantSwipePressed { get; private set; }
		public bool GiantBitePressed { get; private set; }
		public bool GiantPouncePressed { get; private set; }
		public bool GiantRoarPressed { get; private set; }
		public bool GiantPounceHeld { get; private set; }
		public bool GiantRoarHeld { get; private set; }
		public bool GiantJumpPressed { get; private set; }
		public float GiantWingL { get; private set; }
		public float GiantWingR { get; private set; }
		public bool GiantWingsAnalog { get; private set; }
		public bool GiantGrabPressed { get; private set; }
		public bool GiantRiseHeld { get; private set; }
		public bool GiantSinkHeld { get; private set; }

		/// <summary>
		/// Computed once per frame from the pad bumpers and right stick, and shared by every call
		/// that frame whichever side is asked.
		/// </summary>
		public static bool PadBumperWaits(bool left)
		{
			if (_bumpFrame != Time.frameCount)
			{
				_bumpFrame = Time.frameCount;
				bool rb = false;
				bool lb = false;
				Vector2 rs = Vector2.zero;
				var pad = Gamepad.current;
				if (pad != null)
				{
					rb = pad.rightShoulder.isPressed;
					lb = pad.leftShoulder.isPressed;
					Vector2 raw = pad.rightStick.ReadUnprocessedValue();
					rs = new Vector2(Dz(raw.x), Dz(raw.y));
				}
				bool tilted = rs.magnitude > WheelTilt;
				bool waitForTilt = false;
				_rbTilted = rb && (_rbTilted || tilted || !waitForTilt);
				_lbTilted = lb && (_lbTilted || tilted || !waitForTilt);
				_rbWaits = waitForTilt && rb && !_rbTilted;
				_lbWaits = waitForTilt && lb && !_lbTilted;
			}
			return left ? _lbWaits : _rbWaits;
		}

		/// <summary>
		/// While the giant is active, punch maps to swipe, kick to bite, right wall-run to pounce
		/// and left wall-run to roar; each gets its own rising edge.
		/// </summary>
		void Giant()
		{
			bool active = SwingApexGiant.Has && !MenuOpen && !SettingsOpen;
			bool bumpersDive = active && SwingApexGiant.BumpersDive;
			GiantRiseHeld = bumpersDive && JumpHeld;
			GiantSinkHeld = bumpersDive && WallRunLeftHeld && !GiantRiseHeld;
			bool swipe = active && PunchHeld;
			bool bite = active && KickHeld;
			bool pounce = active && WallRunRightHeld;
			bool roar = active && WallRunLeftHeld;
			GiantSwipePressed = swipe && !_giantX;
			GiantBitePressed = bite && !_giantB;
			GiantPouncePressed = pounce && !_giantRt;
			GiantRoarPressed = roar && !_giantLt;
			_giantX = swipe;
			_giantB = bite;
			_giantRt = pounce;
			_giantLt = roar;
			GiantPounceHeld = pounce;
			GiantRoarHeld = roar;
			// When NoJump holds, JumpPressed is cleared further down, so the queued edge is read
			// here instead.
			GiantJumpPressed = active && (JumpPressed || (SwingApexGiant.NoJump && _jumpEdgePending));

			float wingL = 0f;
			float wingR = 0f;
			var pad = Gamepad.current;
			if (active && pad != null)
			{
				wingL = pad.leftTrigger.ReadValue();
				wingR = pad.rightTrigger.ReadValue();
			}
			// An analog trigger above 0.02 sets the wing value directly; otherwise the digital
			// roar or pounce gives 1. GiantWingsAnalog keeps its last value when neither is
			// active.
			GiantWingL = !active ? 0f : wingL > 0.02f ? wingL : roar ? 1f : 0f;
			GiantWingR = !active ? 0f : wingR > 0.02f ? wingR : pounce ? 1f : 0f;
			if (wingL > 0.02f || wingR > 0.02f)
				GiantWingsAnalog = true;
			else if (roar || pounce)
				GiantWingsAnalog = false;

			GiantGrabPressed = active && InteractPressed;
			if (active && SwingApexGiant.TakesY)
			{
				InteractPressed = false;
				InteractHeld = false;
				InteractFromKeys = false;
				PadYPressed = false;
			}

			// The rest runs whenever the giant exists, even with a menu open, so the normal
			// character gets none of these actions.
			if (!SwingApexGiant.Has)
				return;

			PunchHeld = false;
			KickHeld = false;
			WebComboHeld = false;
			WallRunLeftHeld = false;
			WallRunRightHeld = false;
			FreeRunHeld = false;
			LeftWebHeld = false;
			RightWebHeld = false;
			ReelHeld = false;
			KickPressed = false;
			// Re-queues a kick edge only for a pounce started on a wall.
			_kickEdgePending = SwingApexGiant.OnWall && GiantPouncePressed;
			if (SwingApexGiant.NoJump)
			{
				JumpPressed = false;
				_jumpEdgePending = false;
				JumpHeld = false;
				PadJumpHeld = false;
			}
		}

		/// <summary>
		/// Chase pull is a jump edge while not riding. The previous states are kept current even
		/// then, so a jump held when riding begins gives no leap.
		/// </summary>
		void Ride()
		{
			bool holding = SwingGiantRide.Holding && !MenuOpen && !SettingsOpen;
			ChasePullPressed = !MenuOpen && !SettingsOpen && !holding && JumpHeld && !_rideJumpWas;
			if (!holding)
			{
				RideGripHeld = false;
				RideLeapPressed = false;
				RidePunchPressed = false;
				RideKickPressed = false;
				_rideJumpWas = JumpHeld;
				_ridePunchWas = PunchHeld;
				_rideKickWas = KickHeld;
				return;
			}
			// While riding, the pose modifier becomes grip and the melee and jump edges become
			// ride actions; the normal ones are cleared.
			RideGripHeld = PoseModifierHeld;
			RideLeapPressed = JumpHeld && !_rideJumpWas;
			_rideJumpWas = JumpHeld;
			RidePunchPressed = PunchHeld && !_ridePunchWas;
			_ridePunchWas = PunchHeld;
			RideKickPressed = KickHeld && !_rideKickWas;
			_rideKickWas = KickHeld;
			PoseModifierHeld = false;
			PunchHeld = false;
			KickHeld = false;
			WebComboHeld = false;
			KickPressed = false;
			_kickEdgePending = false;
			JumpPressed = false;
			_jumpEdgePending = false;
			if (SwingAbilityWheel.WebsEnabled)
			{
				LeftWebHeld = false;
				RightWebHeld = false;
				WallRunLeftHeld = false;
				WallRunRightHeld = false;
				FreeRunHeld = false;
				ReelHeld = false;
			}
		}

		public bool AnimalSprintHeld { get; private set; }

		/// <summary>
		/// When the villain sprints on RT, free run becomes animal sprint and the right web and
		/// wall-run are dropped.
		/// </summary>
		void Villain()
		{
			AnimalSprintHeld = false;
			if (!SwingFinalVillain.RtSprints)
				return;

			bool track = FreeRunHeld;
			AnimalSprintHeld = track && !MenuOpen && !SettingsOpen;
			if (track)
			{
				RightWebHeld = false;
				WallRunRightHeld = false;
			}
		}

		/// <summary>
		/// Also active while driving is changing state. Look is left unchanged so the camera still
		/// turns.
		/// </summary>
		void MaskWhileDriving()
		{
			if (!SwingDriver.Active && !SwingDriver.Transitioning && !SwingBoats.AtHelm && !SwingAircraft.Piloting && !SwingRide.On)
				return;

			Move = Vector2.zero;
			Trick = Vector2.zero;
			JumpHeld = false;
			PadJumpHeld = false;
			PunchHeld = false;
			KickHeld = false;
			WebComboHeld = false;
			PoseModifierHeld = false;
			PoseFaceMask = 0;
			LeftWebHeld = false;
			RightWebHeld = false;
			ReelHeld = false;
			FightHeld = false;
			StanceSwapHeld = false;
			_fightLatch = false;
			DetachPressed = false;
			DpadUpPressed = false;
			DpadDownPressed = false;
			WeaponSwapPressed = false;
			ReloadPressed = false;
			InteractPressed = false;
			InteractHeld = false;
			JumpPressed = false;
			KickPressed = false;
			_jumpEdgePending = false;
			_kickEdgePending = false;
		}

		/// <summary>
		/// Rescales beyond the dead zone so output starts at 0 and reaches 1: 0.5 gives
		/// (0.5-0.16)/0.84 ≈ 0.405, 1 gives 1 and -0.1 gives 0.
		/// </summary>
		static float Dz(float v, float d = 0.16f)
		{
			if (Mathf.Abs(v) < d)
				return 0f;
			return (v - Mathf.Sign(v) * d) / (1f - d);
		}
	}
}
