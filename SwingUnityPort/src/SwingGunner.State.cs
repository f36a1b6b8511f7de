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
            // The scope's zoom range, for the static reads (DartScopeTop).
            _pullMinLive = scopeFovPullMin;
            _pullMaxLive = scopeFovPullMax;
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

        /// The view button (middle mouse, a tap of the right stick) steps the armed view as the
        /// camera's own button does: third person -> first person -> the scope -> third person.
        void StepView()
        {
            bool press = Input.GetMouseButton(2) || _input.ViewTapPressed;
            if (press && !_rsPrev)
                View = View == GunnerView.ThirdPerson ? GunnerView.FirstPerson
                    : View == GunnerView.FirstPerson ? GunnerView.Scope : GunnerView.ThirdPerson;
            _rsPrev = press;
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
    

        // ---- values read off the code around them ----

        /// The reload hand holds the pouch until this share of the reload (0.46, per ReloadHand's own
        /// comment); the same figure sizes the demo wheel's slide and a round's reach past a car.
        const float DemoMoveFor = 0.46f;
        /// The reload hand reaches the magazine well at this share (0.57, per ReloadHand's comment);
        /// the demo wheel's pointer starts this many seconds in.
        const float DemoMoveAt = 0.57f;
        /// Seconds the demo wheel stays up. Not readable off the code: chosen to outlast the slide
        /// (DemoMoveAt + DemoMoveFor); the rifle's support hand sits this far along the gun.
        const float DemoFor = 1.4f;
        /// How far ahead of the head node the first-person eye sits, metres. Not readable off the
        /// code: chosen to clear the face mesh.
        const float FpEyeForward = 0.12f;
        /// The gun light's spot angle, degrees (SwingGunLight.Cone's default), and the ammo count's
        /// label height in pixels.
        const float LightAngle = 40f;
        /// PlayerPrefs keys: the dart gun given by the story, its buttons taught, the light given.
        const string DartKey = "swing.gun.dart";
        const string DartToldKey = "swing.told.dartgun";
        const string LightKey = "swing.gun.light";
        /// The first-person base FOV the scope pulls from (scopeFovPullMax's own tooltip: 70).
        const float BaseFov = 70f;

        // ---- the guns themselves ----

        SwingGunProp _rifleProp, _shotgunProp, _sniperProp, _pistolProp, _dartProp;
        /// True once the magazines were filled on the first build.
        bool _magsFilled;

        /// Builds the five guns once (and again after the gun look changes), hidden; the mags start full.
        void EnsureGuns()
        {
            if (_gunsLook != SwingGunProp.Look)
            {
                DropGun(ref _rifleProp); DropGun(ref _shotgunProp); DropGun(ref _sniperProp);
                DropGun(ref _pistolProp); DropGun(ref _dartProp);
                for (int i = 0; i < _gunRenderers.Length; i++) _gunRenderers[i] = null;
                _lightGun = null;
                _gunsLook = SwingGunProp.Look;
            }
            if (_rifleProp == null) { _rifleProp = SwingGunProp.Rifle(transform); _rifleProp.SetVisible(false); }
            if (_shotgunProp == null) { _shotgunProp = SwingGunProp.Shotgun(transform); _shotgunProp.SetVisible(false); }
            if (_sniperProp == null) { _sniperProp = SwingGunProp.Sniper(transform); _sniperProp.SetVisible(false); }
            if (_pistolProp == null) { _pistolProp = SwingGunProp.Pistol(transform); _pistolProp.SetVisible(false); }
            if (_dartProp == null) { _dartProp = SwingGunProp.DartPistol(transform, false); _dartProp.SetVisible(false); }
            if (!_magsFilled)
            {
                _magsFilled = true;
                foreach (Weapon w in Slots) _ammo[(int)w] = MagSize(w);
            }
        }

        static void DropGun(ref SwingGunProp g)
        {
            if (g != null && g.root) Destroy(g.root.gameObject);
            g = null;
        }

        /// The prop of the gun in hand (null before EnsureGuns).
        SwingGunProp ActiveGunProp() => PropOf(Current);

        /// The gun carried in his free hand while the other hand carries someone.
        public SwingGunProp OffHandGun => ActiveGunProp();

        public Vector3 CurrentForeGripWorld
        {
            get { var g = ActiveGunProp(); return g != null && g.root ? g.ForeGripWorld : transform.position; }
        }

        public Vector3 CurrentRearGripWorld
        {
            get { var g = ActiveGunProp(); return g != null && g.root ? g.RearGripWorld : transform.position; }
        }

        /// The eye behind the scope: the gun's sighted eye point, fully scoped.
        public Vector3 ScopeEyeWorld
        {
            get
            {
                var g = ActiveGunProp();
                if (g == null || !g.root) return HoldEye(aimCamera != null ? aimCamera.transform.forward : transform.forward);
                return g.root.TransformPoint(HoldEyeLocal(Current, 1f) / U);
            }
        }

        /// The dart scope's greatest magnification when it may pull v of the sniper's full pull.
        public static float DartScopeTop(float v)
        {
            float fov = Mathf.Max(1f, BaseFov - _pullMaxLive * Mathf.Clamp01(v));
            return Mathf.Tan(BaseFov * 0.5f * Mathf.Deg2Rad) / Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
        }

        // ---- the weapon wheel, the swap and the demo ----

        bool _wheelOpen, _wheelRawPrev, _answerSwallow, _rsPrev;
        Vector2 _wheelAim;
        Weapon _demoTo;
        static string[] _shownNames;
        static int _shownN;
        static bool _lockNow;
        static float _wheelWantUntil = -1f;

        // ---- the view, the aim and the fire ----

        bool _wasLive, _onLock, _offHand, _lentDeclined;
        float _raiseUntil = -1f, _ready, _offLineAt;
        Vector3 _firedDir = Vector3.forward;
        GUIStyle _ammoNumStyle, _ammoReloadStyle;
        static Texture2D _scopeMask;

        /// Lends the over-shoulder view for this frame and the next; asked each frame while lent.
        public static void LendThirdPerson() => _lentUntil = Time.frameCount + 1;

        /// How steady the aim is, 0 to 1: aimed, or locked on foot with the crosshair on the lock
        /// (keeping lockedHipSpread of the hip-fire spread).
        float SteadyBlend => Mathf.Max(AimBlend, _onLock ? 1f - lockedHipSpread : 0f);

        /// The spread the next round of the gun in hand takes, degrees, for the reticle.
        public float SpreadNow
        {
            get
            {
                if (Scoped) return 0f;
                float s = Current == Weapon.Shotgun
                    ? Mathf.Lerp(shotgunSpreadDeg, shotgunSpreadDeg * DemoMoveAt, SteadyBlend)
                    : Current == Weapon.Dart ? dartHipSpread * (1f - AimBlend)
                    : Mathf.Min(maxSpread, _heat) + hipFireSpread * (1f - SteadyBlend);
                return s + SwingCover.BlindSpreadDeg;
            }
        }

        /// A direction within a cone of the given angle (degrees off the line) about dir, from the muzzle.
        static Vector3 SpreadFrom(Vector3 muzzle, Vector3 dir, float degrees)
        {
            if (degrees <= 0f || dir.sqrMagnitude < 1e-8f) return dir.normalized;
            Vector3 d = dir.normalized;
            Vector3 side = Vector3.Cross(d, Mathf.Abs(d.y) < 0.99f ? Vector3.up : Vector3.right).normalized;
            // Uniform over the cone's disc: the square root keeps the centre from crowding.
            float off = degrees * Mathf.Sqrt(Random.value);
            float roll = Random.value * 360f;
            Vector3 axis = Quaternion.AngleAxis(roll, d) * side;
            return (Quaternion.AngleAxis(off, axis) * d).normalized;
        }

        /// A hit told to him: the reticle's mark, the confirm sound, a kill's sting, and blood where a
        /// body took it.
        void Confirm(bool killed, bool head, Vector3? at, Vector3? dir)
        {
            SwingReticle.Hit(killed, head);
            if (QuietRound) return;
            SwingSfx.HitConfirm(head);
            if (killed) { SwingSfx.KillSting(); SwingPathRecorder.Mark("kill"); }
            if (at.HasValue && dir.HasValue) SwingVanController.Spatter(at.Value, dir.Value);
        }

        // ---- the drive-by ----

        bool _driveByShot, _dbSaid;
        int _carSeats;

        /// A collider on a car's shell: cars take rounds through their own test, not the world's.
        public static bool CarBox(Collider c)
        {
            if (c == null) return false;
            for (var t = c.transform; t != null; t = t.parent)
            {
                string n = t.name;
                if (n.StartsWith("Car_") || n.StartsWith("PoliceVan") || n.StartsWith("VillainVan_")) return true;
            }
            return false;
        }

        // ---- rounds in flight ----

        Projectile _wetProbe, _beamProbe;

        /// The round's line and its leading slug, made once per pooled round.
        void EnsureProjectileTrail(Projectile p)
        {
            if (p.trail == null)
            {
                var go = new GameObject("GunTracer") { hideFlags = HideFlags.DontSave };
                p.trail = go.AddComponent<LineRenderer>();
                p.trail.useWorldSpace = true;
                p.trail.positionCount = 2;
                p.trail.numCapVertices = 2;
                p.trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                p.trail.receiveShadows = false;
                Shader shader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default");
                p.trailMat = new Material(shader) { hideFlags = HideFlags.DontSave };
                p.trail.sharedMaterial = p.trailMat;
            }
            p.trail.SetPosition(0, p.pos);
            p.trail.SetPosition(1, p.pos);
            p.trail.enabled = false;
            if (p.slug == null)
            {
                p.slug = SwingGunFX.Slug();
                if (p.slug != null) p.slug.gameObject.hideFlags = HideFlags.DontSave;
            }
            if (p.slug != null) { p.slug.position = p.pos; p.slug.gameObject.SetActive(true); }
        }

        /// The first solid thing between two points: not triggers, not his own colliders, not a car's
        /// shell, and between bars. Sky: the round met a sky object (named Sky…; chosen), which takes
        /// no hole.
        bool Solid(Vector3 from, Vector3 to, int mask, out RaycastHit hit, out bool sky)
        {
            hit = default; sky = false;
            Vector3 d = to - from; float len = d.magnitude;
            if (len < 1e-5f) return false;
            Vector3 dir = d / len;
            bool found = false;
            float nearest = float.MaxValue;
            foreach (RaycastHit h0 in Physics.RaycastAll(from, dir, len, mask, QueryTriggerInteraction.Ignore))
            {
                RaycastHit h = h0;
                if (h.collider == null || h.distance >= nearest) continue;
                if (h.collider.transform.IsChildOf(transform) || CarBox(h.collider)) continue;
                if (!SwingBars.Stops(ref h, dir) || h.distance >= nearest) continue;
                nearest = h.distance; hit = h; found = true;
            }
            if (found) sky = hit.collider.name.StartsWith("Sky");
            return found;
        }

        /// A standing body along the round's step: an opponent, the rival or a bystander within the
        /// round's radius of the line. The first one met takes it; the round stops on it.
        bool TryHitAlongSegment(Projectile p, Vector3 fromWorld, Vector3 toWorld)
        {
            Vector3 seg = toWorld - fromWorld;
            float len = seg.magnitude;
            Vector3 dir = len > 1e-6f ? seg / len : (p.vel.sqrMagnitude > 1e-8f ? p.vel.normalized : transform.forward);
            float r = Mathf.Max(0.05f, p.radius) * U;
            int n = Mathf.Clamp(Mathf.CeilToInt(len / Mathf.Max(0.1f, p.radius * 0.5f)), 1, 32);
            float fl = Mathf.Sqrt(dir.x * dir.x + dir.z * dir.z);
            float nx = fl > 1e-4f ? dir.x / fl : 0f, nz = fl > 1e-4f ? dir.z / fl : 1f;
            if (_director == null) _director = FindFirstObjectByType<SwingOpponentDirector>();
            var roster = _director != null ? _director.Opponents : null;
            var rv = SwingRival.Live;
            for (int s = 1; s <= n; s++)
            {
                Vector3 q = fromWorld + seg * (s / (float)n);
                Vector3 qU = q * U;
                if (roster != null)
                    for (int i = 0; i < roster.Count; i++)
                    {
                        var o = roster[i];
                        if (o == null || SwingOpponentDirector.Off(o) || o.populationDisabled || o.vanPassenger
                            || o.corpseRemoved || o.Dead) continue;
                        if (SwingBreakable.KeepsBreaking && o.state != "stand") continue;   // down: TryHitDown
                        var mesh = _director.MeshOf(o);
                        if (mesh != null && mesh.root != null && !mesh.root.gameObject.activeInHierarchy) continue;
                        if (!InCapsule(qU, o.N[1].pos, r)) continue;
                        p.pos = q;
                        if (p.dart) { SwingSedation.DartMan(o, fromWorld, q, dir); Confirm(false, false, null, null); return true; }
                        int limb = 0; float best = float.MaxValue;
                        for (int li = 0; li < 16; li++)
                        {
                            float d2 = (o.N[li].pos - qU).sqrMagnitude;
                            if (d2 < best) { best = d2; limb = li; }
                        }
                        SwingOpponentDamage.Hit(o, nx, nz, p.force, p.up, null, p.damage, false, limb, true, true);
                        SwingFleshDummy.Crossfire(mesh, q, dir, p.holeScale, new Color(0.22f, 0.22f, 0.24f));
                        Confirm(o.Dead, limb == 3, q, dir);
                        return true;
                    }
                if (rv != null && rv.cd <= 0f && rv.Takes && !(SwingBreakable.KeepsBreaking && rv.Down)
                    && InCapsule(qU, rv.ChestPos, r))
                {
                    p.pos = q;
                    if (p.dart) { SwingSedation.DartRival(rv, fromWorld, q, dir); Confirm(false, false, null, null); return true; }
                    rv.TakeHit(nx, nz, p.force, p.up, 0.03f, p.damage, true);
                    rv.Wound(q, dir, p.holeScale);
                    Confirm(rv.health <= 0f, false, q, dir);
                    return true;
                }
                var civ = SwingBystanders.CivAt(qU.x, qU.y, qU.z, r);
                if (civ != null)
                {
                    p.pos = q;
                    if (p.dart) { SwingSedation.DartCiv(civ, fromWorld, q, dir); Confirm(false, false, null, null); return true; }
                    bool atHead = qU.y > civ.pos.y + 11.5f * civ.scale;
                    SwingBystanders.Hit(civ, nx, nz, p.force, p.up, true, atHead);
                    SwingBystanders.ByHim(civ, civ.isDead, 1f, civ.isDead ? "innocent killed" : "innocent shot", civ.pos / U);
                    Confirm(civ.isDead, atHead, q, dir);
                    return true;
                }
            }
            return false;
        }

        /// Within r of the vertical line through a chest, 2.6 below to 2.6 above it (U-scaled units).
        static bool InCapsule(Vector3 qU, Vector3 chestU, float r)
        {
            float dx = qU.x - chestU.x, dz = qU.z - chestU.z;
            float dyM = qU.y - (chestU.y - 2.6f), dyT = qU.y - (chestU.y + 2.6f);
            float dy2 = qU.y > chestU.y - 2.6f && qU.y < chestU.y + 2.6f ? 0f : Mathf.Min(dyM * dyM, dyT * dyT);
            return dx * dx + dz * dz + dy2 < r * r;
        }

        // ---- his own parts hidden in first person ----

        Renderer[] _headRenderers, _armRenderers, _lensRenderers;
        bool[] _headRendererStates, _armRendererStates, _lensAlways, _lensNow;
        UnityEngine.Rendering.ShadowCastingMode[] _lensModes;
        Bounds[] _lensBounds;
        bool _headHidden, _armsHidden, _headOwnedByDriver, _armsOwnedByDriver, _lensHide;

        // ---- the two-hand hold's springs (value, velocity) and the barrel's recoil ----

        float _hRaise, _hRaiseV, _hAds, _hAdsV, _hScope, _hScopeV, _hSprint, _hSprintV;
        float _hFp, _hFpV, _hReload, _hReloadV, _hRlArm, _hRlArmV, _hBody, _hBodyV;
        bool _hFpSet;
        float _rcBack, _rcBackV, _rcRise, _rcRiseV;

        // ---- the gun light ----

        /// The beam he carries, placed at the gun's torch; _lightGun is the gun whose torch is fitted.
        Light _light;
        SwingGunProp _lightGun;
        bool _lightOnNow;

        /// The story hands over the gun light with the dart gun: it is his, unlocked, from now on.
        public static void GiveGunLight()
        {
            PlayerPrefs.SetInt(LightKey, 1);
            LightLocked = false;
            Debug.Log("[SWING] gun light · given");
        }

        /// A mission's default: the light on, without the teaching prompt.
        public static void LightDefaultOn() => SwingGunLight.MissionDefault();

        /// Senses the dark, takes the light key, and shines the beam from the gun in hand.
        void StepLight()
        {
            var g = ActiveGunProp();
            bool gunOut = g != null && g.root && g.root.gameObject.activeInHierarchy && g.root.parent == transform;
            if (_light == null)
            {
                var go = new GameObject("GunLight") { hideFlags = HideFlags.DontSave };
                _light = go.AddComponent<Light>();
                _light.type = LightType.Spot;
                _light.spotAngle = LightAngle;
                _light.color = LightColour;
                _light.enabled = false;
            }
            Transform chest = _rig != null && _rig.BoneUpperBody != null ? _rig.BoneUpperBody : transform;
            SwingGunLight.Step(chest.position, gunOut, _input != null && !_input.MenuOpen && !_input.SettingsOpen, transform, _light);
            bool on = LightOn && gunOut;
            if (_lightGun != g)
            {
                if (_lightGun != null) _lightGun.SetLight(false);
                _lightGun = g;
                if (_lightGun != null) _lightGun.MountLight();
            }
            if (_lightGun != null) _lightGun.SetLight(on);
            if (on)
            {
                _light.transform.SetPositionAndRotation(g.LightWorld, Quaternion.LookRotation(g.LightForward));
                SwingGunLight.Shine(_light, g.LightWorld, g.LightForward);
            }
            if (on != _lightOnNow)
            {
                _lightOnNow = on;
                _light.enabled = on;
                SwingReplay.NoteLight(_light);
            }
        }

        // ---- a director's take: the guns as they were ----

        /// The guns shown, each as 9 floats relative to the torso: weapon, position xyz, rotation xyzw,
        /// and 1 when it is the gun in hand.
        public float[] TakeGuns(Transform torso)
        {
            if (torso == null) return null;
            var list = new System.Collections.Generic.List<float>(45);
            foreach (Weapon w in Slots)
            {
                var g = PropOf(w);
                if (g == null || !g.root || !g.root.gameObject.activeInHierarchy) continue;
                Vector3 at = torso.InverseTransformPoint(g.root.position);
                Quaternion turn = Quaternion.Inverse(torso.rotation) * g.root.rotation;
                list.Add((int)w); list.Add(at.x); list.Add(at.y); list.Add(at.z);
                list.Add(turn.x); list.Add(turn.y); list.Add(turn.z); list.Add(turn.w);
                list.Add(w == Current ? 1f : 0f);
            }
            return list.ToArray();
        }

        /// Puts the guns where a take had them, k of the way from frame a to frame b; a gun in
        /// neither frame is hidden.
        public void PoseTakeGuns(Transform torso, float[] a, float[] b, float k)
        {
            if (torso == null) return;
            EnsureGuns();
            foreach (Weapon w in Slots)
            {
                var g = PropOf(w);
                if (g == null || !g.root) continue;
                int ia = Find(a, w), ib = Find(b, w);
                if (ia < 0 && ib < 0) { g.SetVisible(false); continue; }
                // A gun in only one of the frames holds that frame's place.
                float[] ra = ia < 0 ? b : a, rb = ib < 0 ? a : b;
                if (ia < 0) ia = ib;
                if (ib < 0) ib = ia;
                Vector3 at = Vector3.Lerp(new Vector3(ra[ia + 1], ra[ia + 2], ra[ia + 3]), new Vector3(rb[ib + 1], rb[ib + 2], rb[ib + 3]), k);
                Quaternion turn = Quaternion.Slerp(new Quaternion(ra[ia + 4], ra[ia + 5], ra[ia + 6], ra[ia + 7]),
                    new Quaternion(rb[ib + 4], rb[ib + 5], rb[ib + 6], rb[ib + 7]), k);
                g.SetVisible(true);
                if (g.root.parent != transform) g.root.SetParent(transform, true);
                g.root.SetPositionAndRotation(torso.TransformPoint(at), torso.rotation * turn);
            }
        }

        /// The take is over: the guns go back to his own hands and back.
        public void TakeGunsDone()
        {
            ShowGuns(false);
            foreach (Weapon w in Slots)
            {
                var g = PropOf(w);
                if (g != null && g.root && g.root.parent != transform) g.root.SetParent(transform, true);
            }
        }

        static int Find(float[] rec, Weapon w)
        {
            if (rec == null) return -1;
            for (int i = 0; i + 9 <= rec.Length; i += 9)
                if ((int)rec[i] == (int)w) return i;
            return -1;
        }

        SwingGunProp PropOf(Weapon w)
        {
            switch (w)
            {
                case Weapon.Rifle: return _rifleProp;
                case Weapon.Shotgun: return _shotgunProp;
                case Weapon.Sniper: return _sniperProp;
                case Weapon.Pistol: return _pistolProp;
                default: return _dartProp;
            }
        }
    }
}
