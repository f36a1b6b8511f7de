using UnityEngine;

namespace Swing.UnityPort
{
    /// The gunner's state that the other pieces read and set: the gun in hand, the view, the aim,
    /// the swap, the magazine and its reload, and the player's own parts it drives.
    public sealed partial class SwingGunner : MonoBehaviour
    {
        private const float U = 6.76f;

        /// The player's gunner, for the static reads (GunInHand).
        static SwingGunner _player;

        SwingInput _input;
        SwingPlayerMotor _motor;
        SwingWebSystem _webs;
        SwingCombat _combat;
        SwingLockOn _lockOn;
        SwingOpponentDirector _director;
        SwingRival _rival;
        SwingProceduralRig _rig;

        /// The camera the crosshair ray is cast from (the web system's, else the main one).
        public Camera aimCamera;

        void Awake()
        {
            _player = this;
            _input = GetComponent<SwingInput>();
            _motor = GetComponent<SwingPlayerMotor>();
            _webs = GetComponent<SwingWebSystem>();
            _combat = GetComponent<SwingCombat>();
            _lockOn = GetComponent<SwingLockOn>();
        }

        /// The gun in hand.
        public Weapon Current { get; private set; }
        /// Over the shoulder, first person, or through the scope.
        public GunnerView View { get; private set; }
        public bool Scoped => View == GunnerView.Scope;
        /// First person or the scope: the eye is the camera.
        public bool FirstPersonActive => View != GunnerView.ThirdPerson;

        public bool IsSniper => Current == Weapon.Sniper;
        public bool IsRifle => Current == Weapon.Rifle;
        /// The one-handed guns: the pistol and the dart pistol.
        public bool IsSidearm => Current == Weapon.Pistol || Current == Weapon.Dart;

        /// 0 at the hip to 1 fully aimed, eased (smoothstep of _aimBlendLinear).
        public float AimBlend { get; private set; }
        float _aimBlendLinear;
        /// -1 full lean left to +1 full lean right.
        public float LeanAmount { get; private set; }

        /// Where the crosshair ray ends: the first thing it meets, or the end of its range.
        public Vector3 AimPoint { get; private set; }
        bool _hit;
        Vector3 _hitPoint, _hitNormal;

        /// Rounds fired since the start; the hold's recoil reads how many were added.
        public int ShotCount { get; private set; }
        int _rcShot;
        /// Sustained-fire spread, degrees; climbs by spreadPerShot and recovers.
        float _heat;
        /// The kick of the last shot, 1 at the shot and easing back to 0.
        float _fireKick;

        // The swap: lowering the gun in hand, then raising the pending one.
        SwapPhase _swapPhase;
        float _swapT;
        Weapon _pendingWeapon;
        public bool IsSwapping => _swapPhase != SwapPhase.None;
        /// 0 with the gun up to 1 fully lowered for a swap.
        public float SwapLowerAmount { get; private set; }

        // The magazine and its reload.
        public bool Reloading { get; private set; }
        float _reloadT;
        public int CurrentAmmo => _ammo[(int)Current];
        public int CurrentMagSize => MagSize(Current);
        /// How far the reload has got, 0 to 1.
        public float ReloadProgress => Reloading ? Mathf.Clamp01(_reloadT / Mathf.Max(0.001f, ReloadTime(Current))) : 0f;

        /// The gun light: on, and locked (a mission holds it as it is; Set then does nothing).
        public static bool LightOn;
        public static bool LightLocked;

        /// The player's gunner has a gun in hand on foot.
        public static bool GunInHand => _player != null && _player.isActiveAndEnabled
            && SwingAbilityWheel.GunnerEnabled && !SwingDriver.Active && !SwingRide.On && !SwingCarry.GunAway;

        /// Seconds the car gun's name stays up after a change; also the hole size a round
        /// leaves in a car's shell.
        const float CarGunShown = 1.5f;
        /// The height of a magazine tick in the HUD, pixels, and the reach (units) within which
        /// a round is tested against a car. Not readable off the code: chosen.
        const float HoldOnLineDegrees = 6f;

        public int MagSize(Weapon w)
        {
            switch (w)
            {
                case Weapon.Rifle: return rifleMagSize;
                case Weapon.Shotgun: return shotgunMagSize;
                case Weapon.Sniper: return sniperMagSize;
                case Weapon.Pistol: return pistolMagSize;
                default: return dartMagSize;
            }
        }

        float ReloadTime(Weapon w)
        {
            switch (w)
            {
                case Weapon.Rifle: return rifleReloadTime;
                case Weapon.Shotgun: return shotgunReloadTime;
                case Weapon.Sniper: return sniperReloadTime;
                case Weapon.Pistol: return pistolReloadTime;
                default: return dartReloadTime;
            }
        }

        /// Starts a reload of the gun in hand.
        void StartReload()
        {
            if (Reloading) return;
            Reloading = true;
            _reloadT = 0f;
        }

        /// Runs the reload; when its time is up the magazine is full.
        void StepReload(float dt)
        {
            if (!Reloading) return;
            _reloadT += dt;
            if (_reloadT < ReloadTime(Current)) return;
            _ammo[(int)Current] = MagSize(Current);
            Reloading = false;
            _reloadT = 0f;
        }

        /// Drops out of the scope into first person.
        public void LeaveScope()
        {
            if (View == GunnerView.Scope) View = GunnerView.FirstPerson;
        }

        /// The recoil kick for the camera, degrees, of the gun in hand.
        public float recoilKickPitch
        {
            get
            {
                switch (Current)
                {
                    case Weapon.Rifle: return rifleRecoilKickPitch;
                    case Weapon.Shotgun: return shotgunRecoilKickPitch;
                    case Weapon.Sniper: return sniperRecoilKickPitch;
                    case Weapon.Pistol: return pistolRecoilKickPitch;
                    default: return dartRecoilKickPitch;
                }
            }
        }

        public float recoilKickYaw
        {
            get
            {
                switch (Current)
                {
                    case Weapon.Rifle: return rifleRecoilKickYaw;
                    case Weapon.Shotgun: return shotgunRecoilKickYaw;
                    case Weapon.Sniper: return sniperRecoilKickYaw;
                    case Weapon.Pistol: return pistolRecoilKickYaw;
                    default: return dartRecoilKickYaw;
                }
            }
        }

        /// The kick of the last shot for the camera's shake, 0 to 1.
        public float FireAnim => _fireKick;

        /// The scope's extra FOV pull at the current zoom, degrees.
        public float CurrentScopeFovPull => Mathf.Lerp(_pullMinLive, _pullMaxLive, ScopeZoom);

        /// Where up the screen the crosshair sits; the scope aims at the centre.
        public float CrosshairViewportY => Scoped ? 0.5f : aimViewportY;
    }
}
