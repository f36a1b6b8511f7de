/*
 * Holds the gunner's tunable numbers and the state the rest of the partial class works from.
 * Inspector fields, clamped by Range, cover each of the five weapons, the scope, the first-person
 * hold, sway and bob, tracers, spread and recoil. Lookup tables tie the Weapon enum to display
 * names and to the wheel's slot order, and fixed five-long arrays keep magazines and renderers by
 * weapon index. Static fields are shared by every gunner instance, while the projectile and
 * fading-trail lists start empty with room pre-sized. Two small classes describe a round in flight
 * and a fading streak, and HoldPose blends or pivots a gun pose.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The gunner: five weapons — rifle, shotgun, sniper, sidearm and a
    /// non-lethal dart gun — with their tuning: cooldowns, damage, spread,
    /// drop, recoil, magazines and reloads, the first-person hold and its
    /// sway, and the tracers the rounds leave behind.
    /// </summary>
    [DefaultExecutionOrder(65)] // after the rig and the camera
    public sealed partial class SwingGunner : MonoBehaviour
    {
        /// <summary>
        /// The order fixes each gun's index: Rifle 0, Shotgun 1, Sniper 2, Pistol 3, Dart 4.
        /// GunNames, the five-long _ammo and _gunRenderers arrays are all sized or ordered to
        /// match, so a new weapon has to be added to each of them as well.
        /// </summary>
        public enum Weapon { Rifle, Shotgun, Sniper, Pistol, Dart }

        /// <summary>
        /// The two active phases pair with swapLowerTime and swapRaiseTime below, one timed half
        /// each. None is the idle state with no swap running.
        /// </summary>
        enum SwapPhase { None, Lowering, Raising }

        // Where on screen the crosshair goes, up from the bottom. Up here is the
        // same as the bull ride's tape and the tube's aim point: reach the eyes,
        // stay clear of your own feet.
        [Tooltip("Where up the screen the crosshair sits, 0-1. Matched to the other abilities' own aimViewportY so every ability shoots at the same pixel.")]
        [Range(0f, 1f)] public float aimViewportY = 0.66f;

        // How far a shot's AIM ray reaches; this value doubles as the ability's
        // own auto-targeting reach, not just a passive ballistics clamp.
        [Tooltip("How far a shot's AIM ray reaches, metres — this is the crosshair/targeting ray, not the bullet's own ballistic range (see the per-weapon bulletSpeed below for that).")]
        [Range(50f, 5000f)] public float range = 2500f;

        /// <summary>
        /// Entering and leaving the aim have separate durations. With the defaults, stepping out
        /// takes 0.18 s against 0.12 s to come in.
        /// </summary>
        [Range(0.02f, 0.4f)] public float aimInTime = 0.12f;
        [Range(0.02f, 0.4f)] public float aimOutTime = 0.18f;

        [Header("Lean (first-person/scope only)")]
        [Range(0.05f, 0.6f)] public float leanTime = 0.16f;
        /// <summary>
        /// The header limits leaning to first person and the scope. The sideways shift is in metres
        /// and the roll is in degrees.
        /// </summary>
        [Range(0f, 0.8f)] public float leanDistance = 0.45f;
        [Range(0f, 20f)] public float leanRollDegrees = 9f;

        [Header("Weapon swap transition")]
        [Tooltip("Seconds to lower the current gun before the model swaps.")]
        [Range(0.05f, 0.5f)] public float swapLowerTime = 0.14f;
        [Tooltip("Seconds to raise the new gun back into the ready carry.")]
        [Range(0.05f, 0.5f)] public float swapRaiseTime = 0.18f;

        /// <summary>
        /// At the default cooldown of 0.08 s the gun can fire 12.5 rounds a second, or 750 a
        /// minute. A full 30-round magazine therefore empties in 30 × 0.08 = 2.4 s.
        /// </summary>
        [Header("Rifle (\"Machine Gun\" slot — USER-REQUESTED, 2026-09-04: \"sniper pistol and machine gun, modern supersoldier weapons\". Kept the Weapon.Rifle enum name/internal plumbing as-is to avoid re-touching every file that already reads it this pass, but tuned and labelled as the automatic weapon of the set: faster cooldown than a single rifle would carry. A genuine model/visual redesign toward a modern supersoldier look is a good follow-up — this pass reused SwingGunProp's existing enemy-rifle silhouette.)")]
        [Range(0.05f, 1f)] public float rifleCooldown = 0.08f;
        [Range(1f, 100f)] public float rifleDamage = 34f;
        /// <summary>
        /// Each lethal gun gets a Force and an Up pair, which matches the force and up fields every
        /// Projectile carries.
        /// </summary>
        [Range(10f, 200f)] public float rifleForce = 74f;
        [Range(0f, 80f)] public float rifleUp = 14f;
        // Slower than a literal M4's 900: at this game's engagement ranges a
        // literal muzzle velocity would make the drop arc imperceptible.
        [Tooltip("Muzzle speed, m/s — feeds the drop calculation. Slower than a real rifle on purpose: at this game's engagement ranges (tens of metres, not hundreds) a literal ~900 m/s would never show a readable arc at all.")]
        [Range(50f, 1200f)] public float rifleBulletSpeed = 260f;

        /// <summary>
        /// At 0.7 s between pulls, the 8-shell tube takes 7 × 0.7 = 4.9 s to empty after the first
        /// shell.
        /// </summary>
        [Header("Shotgun")]
        [Tooltip("Pump-action — one shell per trigger pull. No sustained-fire spread model like the automatic weapons below; the wide pellet cone IS the mechanic, and it doesn't climb with heat since there's no such thing as sustained shotgun fire.")]
        [Range(0.3f, 2f)] public float shotgunCooldown = 0.7f;
        [Tooltip("Per-pellet damage — a close-range hit landing every pellet does shotgunPelletCount times this; at range the CONE, not a damage falloff curve, is what makes most pellets miss.")]
        [Range(1f, 60f)] public float shotgunPelletDamage = 14f;
        /// <summary>
        /// With every pellet landing, the defaults give 9 × 14 = 126 damage in one pull, more than
        /// double the sniper's 60 for a single hit.
        /// </summary>
        [Range(1, 16)] public int shotgunPelletCount = 9;
        /// <summary>
        /// This is the full width of the pattern, so at the default 7 degrees a pellet can sit up
        /// to 3.5 degrees either side of the aim line.
        /// </summary>
        [Tooltip("Full pattern width, hip-fired, degrees. AimBlend chokes this down toward a shoulder-braced pattern instead of removing spread entirely — a shotgun is never a precision weapon, aimed or not.")]
        [Range(1f, 20f)] public float shotgunSpreadDeg = 7f;
        [Range(10f, 200f)] public float shotgunForce = 70f;
        [Range(0f, 80f)] public float shotgunUp = 16f;
        [Range(50f, 400f)] public float shotgunBulletSpeed = 180f;

        [Header("Sniper")]
        [Range(0.3f, 2f)] public float sniperCooldown = 0.85f;
        [Range(1f, 150f)] public float sniperDamage = 60f;
        [Range(10f, 240f)] public float sniperForce = 90f;
        [Range(0f, 80f)] public float sniperUp = 18f;
        [Range(50f, 1400f)] public float sniperBulletSpeed = 420f;
        /// <summary>
        /// The scope's extra FOV pull ranges between these two values. The static _pullMinLive and
        /// _pullMaxLive start at the same defaults of 10 and 68.
        /// </summary>
        [Tooltip("Minimum extra FOV pull once scoped in, degrees — the top of the zoom range (D-pad down = zoomed out toward this).")]
        [Range(5f, 30f)] public float scopeFovPullMin = 10f;
        /// Raised from 40 to 68 degrees of extra pull — close enough to the
        /// first-person base FOV (70) that the upper end of the range reads as
        /// a dramatic sniper close-up rather than a modest zoom.
        [Tooltip("Maximum extra FOV pull once scoped in, degrees — D-pad up zooms in toward this. USER-REQUESTED, 2026-09-05: \"make the scope pretty intense zoomability\" — raised from the original 40 toward the first-person base FOV (70) itself for a genuinely dramatic sniper close-up; SwingCameraRig still floors the final FOV so this can never go invalid even stacked with the ordinary aim pull.")]
        [Range(10f, 73f)] public float scopeFovPullMax = 68f;
        /// <summary>
        /// This is the rate for stepping through the zoom range. Its range runs from 0.2 to 3, with
        /// 1 as the default.
        /// </summary>
        [Range(0.2f, 3f)] public float scopeZoomSpeed = 1f;

        [Header("Sidearm")]
        [Range(0.05f, 1.2f)] public float pistolCooldown = 0.24f;
        [Range(1f, 100f)] public float pistolDamage = 26f;
        [Range(10f, 200f)] public float pistolForce = 60f;
        [Range(0f, 80f)] public float pistolUp = 10f;
        [Range(50f, 800f)] public float pistolBulletSpeed = 150f;

        [Header("Dart gun (non-lethal: SwingSedation)")]
        [Tooltip("Seconds between darts when the magazine holds more than one (one by default: the load is the wait).")]
        [Range(0.3f, 2f)] public float dartCooldown = 0.9f;
        [Range(1, 6)] public int dartMagSize = 1;
        [Tooltip("The breech opened, a dart in, the bolt home, the gas: a slow load.")]
        [Range(0.6f, 4f)] public float dartReloadTime = 1.7f;
        [Tooltip("Muzzle speed, m/s: a CO2 dart pistol's, fast but slow enough that its drop reads.")]
        [Range(20f, 200f)] public float dartSpeed = 80f;
        [Tooltip("Its fall, m/s^2: a slight arc at a street's ranges, a real lob past fifty metres.")]
        [Range(0f, 20f)] public float dartDrop = 6f;
        [Tooltip("How wide a dart can go from the hip, degrees (aimed: none).")]
        [Range(0f, 10f)] public float dartHipSpread = 2.5f;
        /// <summary>
        /// At the default 80 m/s, the 120 m reach works out to 1.5 s of flight.
        /// </summary>
        [Tooltip("How far a dart flies before it's spent, metres.")]
        [Range(20f, 250f)] public float dartRange = 120f;
        /// <summary>
        /// The default 0.22 m is under half of hitRadius's 0.6 m, so a dart has to pass much nearer
        /// a body than a bullet does.
        /// </summary>
        [Tooltip("How near its line a body has to be to take it, metres (a round's graze is hitRadius; a dart has to land).")]
        [Range(0.05f, 0.6f)] public float dartRadius = 0.22f;

        [Header("Ammo")]
        [Range(1, 60)] public int rifleMagSize = 30;
        [Range(1, 20)] public int shotgunMagSize = 8;
        [Range(1, 15)] public int sniperMagSize = 5;
        [Range(1, 30)] public int pistolMagSize = 12;
        /// <summary>
        /// Reload times are in seconds. The sniper's 2.6 s is the longest and the pistol's 1.4 s
        /// the shortest.
        /// </summary>
        [Range(0.4f, 4f)] public float rifleReloadTime = 1.8f;
        [Range(0.4f, 4f)] public float shotgunReloadTime = 2.4f;
        [Range(0.4f, 4f)] public float sniperReloadTime = 2.6f;
        [Range(0.4f, 4f)] public float pistolReloadTime = 1.4f;

        [Header("Damage radius")]
        [Range(0.1f, 2f)] public float hitRadius = 0.6f;

        [Header("Slung sniper — tune live in Play")]
        [Tooltip("USER-REPORTED, 2026-09-06: \"that's a little too far off his back.\" Local METRES on the back bone. -Z is toward the spine, so a smaller magnitude sits it tighter to him. The gun pivots about its receiver while its bulk sits forward near the scope, so this and the rotation below have to be tuned together.")]
        public Vector3 sniperBackOffset = new Vector3(0.00f, 0.20f, -0.24f);
        /// <summary>
        /// The values are Euler angles applied on the back bone, in the same local space as
        /// sniperBackOffset.
        /// </summary>
        [Tooltip("Euler degrees for the slung sniper. -80 pitch is near vertical; the yaw swings it across the shoulder blades. Lower the yaw magnitude to lay it flatter against the back.")]
        public Vector3 sniperBackRotation = new Vector3(-80f, 100f, 0f);

        /// <summary>
        /// The rifle's back offset follows the sniper's convention: local metres on the back bone,
        /// with -Z toward the spine.
        /// </summary>
        [Tooltip("USER-REQUESTED, 2026-09-06: the rifle takes the back slot whenever the SNIPER is the weapon in hand. Local metres on the back bone, same convention as the sniper's above (-Z is toward the spine). Slightly tighter by default because the rifle is shorter and its bulk sits at the receiver.")]
        public Vector3 rifleBackOffset = new Vector3(0.00f, 0.16f, -0.22f);
        [Tooltip("Euler degrees for the slung rifle. Mirrors the sniper's across-the-back angle so the two read as the same carry.")]
        public Vector3 rifleBackRotation = new Vector3(-80f, 100f, 0f);

        [Tooltip("USER-REQUESTED, 2026-09-06: \"make the scope view tinted blue a little bit.\" Laid over the view INSIDE the scope circle only — the black surround masks it everywhere else. Alpha is the strength; 0 disables it entirely. USER-REPORTED 2026-09-06 at 0.13: \"even less\" — now 0.06, which is a hint of coating rather than a visible wash. Past ~0.25 it stops looking like glass and starts looking like a colour filter.")]
        public Color scopeViewTint = new Color(0.34f, 0.58f, 1f, 0.06f);

        [Header("First-person hold")]
        [Tooltip("USER-REQUESTED, 2026-09-05: \"keep working on it ... I'm sure there's a best placement that looks like it never loses connection.\" The gun's own position/rotation in first person is DESIGNED here, directly off the camera, rather than derived from wherever the arm-IK's approximate reach math put the wrists — the hands then solve to reach the gun's OWN grip points (see SwingProceduralRig's gunner branch), not the other way around. Right/up/forward from the eye, metres. This is the RELAXED, not-aiming offset.")]
        public Vector3 fpHoldOffsetReady = new Vector3(0.30f, -0.28f, 0.40f);
        [Tooltip("Same idea, held while AimBlend is at 1 (LT down) — pulled in toward centre and closer to the eye, the classic ADS \"raise the sights\" shift. Long guns only: a rifle/sniper pulls IN toward a cheek weld when aiming. See fpHoldOffsetAimPistol for the sidearm's own, deliberately different aim offset.")]
        public Vector3 fpHoldOffsetAim = new Vector3(0.10f, -0.10f, 0.32f);
        [Tooltip("USER-REQUESTED, 2026-09-05: \"pistol aiming needs to be held in front of him more.\" A rifle/sniper pulls IN close to the eye when aiming (cheek weld against a stock) — a pistol has no stock to pull back to, so a real two-handed pistol stance pushes the arms OUT to full extension instead. Sharing fpHoldOffsetAim between both weapon types was backwards for the pistol specifically; this is its own, further-forward offset.")]
        public Vector3 fpHoldOffsetAimPistol = new Vector3(0.16f, -0.16f, 0.46f);
        /// <summary>
        /// The lowered pose sits 0.27 m further down and 0.15 m further forward than the ready
        /// offset.
        /// </summary>
        [Tooltip("Blended in on top of the above by SwapLowerAmount — the gun visibly drops further down and forward while a weapon swap is lowering/raising it.")]
        public Vector3 fpHoldOffsetLowered = new Vector3(0.30f, -0.55f, 0.55f);
        /// <summary>
        /// The cant is a roll in degrees at the hip and eases to level as AimBlend nears 1. A
        /// halfway aim gives about 7 degrees at the default, if the blend is linear.
        /// </summary>
        [Tooltip("USER-REQUESTED, 2026-09-05: \"dial the style and angle for unobstructed clear read\" — \"halo 2.\" The classic Halo hold: the gun canted (rolled) and parked toward the bottom-right instead of dead level, so it reads as a stylised, held-at-the-ready weapon rather than a floating crosshair prop, and the centre of the screen stays clear for an unobstructed read of what's ahead. Degrees, eased out to 0 as AimBlend climbs to 1 — ADS straightens the gun level for a clean sight picture, same convention Halo and most shooters since use. Purely visual: the fired direction is still (AimPoint - MuzzleWorld), so canting the model never affects where a shot actually goes.")]
        [Range(0f, 25f)] public float fpCantDegrees = 14f;

        [Header("First person: sway and bob")]
        [Tooltip("Degrees the gun trails behind a turn, per 100 degrees a second of look speed.")]
        [Range(0f, 8f)] public float fpSwayDegrees = 2.5f;
        [Tooltip("Metres the gun drifts toward the back of a turn, per degree of sway.")]
        [Range(0f, 0.01f)] public float fpSwayShift = 0.004f;
        [Tooltip("Metres the gun dips each step at a run.")]
        [Range(0f, 0.04f)] public float fpBobHeight = 0.012f;
        [Tooltip("Metres the gun swings side to side over a stride at a run.")]
        [Range(0f, 0.04f)] public float fpBobWidth = 0.009f;
        /// <summary>
        /// At 0.25, aiming keeps a quarter of the sway and bob. A 7.5-degree trail therefore
        /// shrinks to about 1.9 degrees.
        /// </summary>
        [Tooltip("How much of the sway and bob is left while aiming (LT); the scope keeps none.")]
        [Range(0f, 1f)] public float fpAimSwayKeep = 0.25f;

        [Header("Tracer")]
        public Color tracerColor = new Color(1f, 0.86f, 0.45f, 1f);
        [Range(0.01f, 0.05f)] public float tracerWidth = 0.02f;
        [Tooltip("USER-REQUESTED, 2026-09-05: \"need a bullet trail on snipes to a degree like halo 2 lol.\" Sniper-only override — brighter, thicker, and drawn as the FULL muzzle-to-current-position streak each frame rather than the other guns' short following segment, since a sniper round covers its whole flight in well under a second.")]
        public Color sniperTracerColor = new Color(0.78f, 0.93f, 1f, 1f);
        /// <summary>
        /// The sniper's streak defaults to 0.055 m wide, 2.75 times the ordinary 0.02 m tracer.
        /// </summary>
        [Range(0.02f, 0.12f)] public float sniperTracerWidth = 0.055f;
        [Tooltip("How long the sniper's streak lingers and fades after the round dies (hit or expired), seconds — the other guns' tracers just vanish; this one is the whole \"reads like a sniper shot happened\" payoff.")]
        [Range(0.05f, 0.4f)] public float sniperTrailFadeTime = 0.16f;

        /// <summary>
        /// Sustained fire adds 0.22 degrees of spread a shot up to the 2-degree ceiling, so the cap
        /// is reached after about 2 / 0.22 ≈ 9 shots.
        /// </summary>
        [Header("Realistic handling")]
        [Tooltip("Angular spread growth per shot while sustaining fire, degrees. USER-REQUESTED, 2026-09-05: \"it's a shooter ability, make accuracy pretty damn good!\" Cut hard from 0.6 — a fully-aimed burst used to wander 5 whole degrees off target within about 8 shots, which reads as sloppy for an ability explicitly billed as \"killer aim\". Real automatic weapons still climb off-target the longer you hold the trigger, just far less aggressively than before.")]
        [Range(0f, 3f)] public float spreadPerShot = 0.22f;
        [Tooltip("Ceiling on aimed spread regardless of how long you hold the trigger — lowered alongside spreadPerShot for the same \"pretty damn good accuracy\" pass.")]
        [Range(0f, 15f)] public float maxSpread = 2f;
        [Range(1f, 30f)] public float spreadRecoverRate = 14f;
        /// <summary>
        /// Hip-fire spread stacks on top of the sustained-fire spread and shrinks to nothing at
        /// full aim.
        /// </summary>
        [Tooltip("Extra spread, degrees, when firing without LT held at all — scales down to 0 as AimBlend rises to 1, so the \"killer aim\" is specifically the payoff for actually aiming rather than just holding RT with the gun out. Also trimmed a touch in the 2026-09-05 accuracy pass, though less than the aimed values — hip-fire is still meant to be the worse option.")]
        [Range(0f, 20f)] public float hipFireSpread = 4.5f;
        /// <summary>
        /// Worked through, a lock keeps 0.35 × 4.5 ≈ 1.6 degrees of the default hip spread instead
        /// of the full 4.5.
        /// </summary>
        [Tooltip("Locked on foot, crosshair on the lock: the share of the hip-fire spread kept (0 as if aimed with LT, 1 none taken off).")]
        [Range(0f, 1f)] public float lockedHipSpread = 0.35f;

        /// <summary>
        /// The kick is set per weapon as a pitch and yaw pair in degrees. The sniper and shotgun
        /// kick hardest, and the dart gun and rifle lightest.
        /// </summary>
        [Header("Recoil (first-person camera kick, degrees per shot)")]
        [Range(0f, 6f)] public float rifleRecoilKickPitch = 0.9f;
        [Range(0f, 4f)] public float rifleRecoilKickYaw = 0.3f;
        [Range(0f, 6f)] public float shotgunRecoilKickPitch = 2.6f;
        [Range(0f, 4f)] public float shotgunRecoilKickYaw = 0.85f;
        [Range(0f, 6f)] public float sniperRecoilKickPitch = 3.2f;
        [Range(0f, 4f)] public float sniperRecoilKickYaw = 0.5f;
        [Range(0f, 6f)] public float pistolRecoilKickPitch = 1.3f;
        [Range(0f, 4f)] public float pistolRecoilKickYaw = 0.55f;
        [Range(0f, 6f)] public float dartRecoilKickPitch = 0.7f;
        [Range(0f, 4f)] public float dartRecoilKickYaw = 0.25f;

        /// <summary>
        /// Over 50 m at 16 m/s^2, a rifle round at 260 m/s drops about 0.3 m. A pistol round at 150
        /// m/s drops about 0.9 m, and a sniper round at 420 m/s about 0.11 m.
        /// </summary>
        [Tooltip("Drop acceleration, m/s^2. Raised above real gravity (9.81) so the arc actually reads at this game's ranges instead of being lost in the noise.")]
        [Range(6f, 30f)] public float dropGravity = 16f;

        /// <summary>
        /// Both remembered views start in first person.
        /// </summary>
        GunnerView _resumeView = GunnerView.FirstPerson;
        GunnerView _coverResume = GunnerView.FirstPerson;

        /// <summary>
        /// Only this class can change the zoom, which starts at 0.35.
        /// </summary>
        public float ScopeZoom { get; private set; } = 0.35f;

        /// <summary>
        /// The dart's zoom is a public static, so one value is shared by every gunner, and other
        /// code can set it.
        /// </summary>
        public static float DartScopeZoom = 0.5f;

        /// <summary>
        /// These statics start at the same 10 and 68 as scopeFovPullMin and scopeFovPullMax. Being
        /// static, they hold one pair for all instances.
        /// </summary>
        static float _pullMinLive = 10f, _pullMaxLive = 68f;
        /// <summary>
        /// The int stamps here and below start negative, so they begin in the past.
        /// </summary>
        static int _lentUntil = -10;

        // The wheel's slots, in the order they sit round it, and the names the
        // guns go by (GunNames in Weapon order, WheelLabels in slot order).
        static readonly Weapon[] Slots = { Weapon.Rifle, Weapon.Shotgun, Weapon.Sniper, Weapon.Dart, Weapon.Pistol };
        /// <summary>
        /// The two name tables are indexed differently. Slots[3] is Weapon.Dart, and WheelLabels[3]
        /// reads "DART GUN". GunNames[3] is "PISTOL", because Weapon 3 is Pistol, so each table
        /// must be read with its own kind of index.
        /// </summary>
        static readonly string[] GunNames = { "M-GUN", "SHOTGUN", "SNIPER", "PISTOL", "DART GUN" };
        static readonly string[] WheelLabels = { "M-GUN", "SHOTGUN", "SNIPER", "DART GUN", "PISTOL" };
        /// <summary>
        /// The array length comes from Slots, so a new wheel slot automatically makes it longer.
        /// </summary>
        static readonly int[] _shownSlots = new int[Slots.Length];
        /// <summary>
        /// A value of -1 has every bit set in two's complement.
        /// </summary>
        static int _shownMask = -1;
        static int _lockFrame = -1;
        static int _dartLentUntil = -10;
        static int _wheelUpFrame = -10;
        /// <summary>
        /// Both wheel fields use -1 to mean no slot chosen.
        /// </summary>
        static int _wheelWant = -1;

        /// <summary>
        /// The dart's streak colour and the light colour are fixed in code, not tunable in the
        /// Inspector.
        /// </summary>
        static readonly Color DartStreak = new Color(0.86f, 0.84f, 0.8f, 1f);
        static readonly Color LightColour = new Color(1f, 0.94f, 0.82f);
        /// <summary>
        /// Five bone names are kept together in this one array.
        /// </summary>
        static readonly string[] LensParts = { "Neck", "L_ShoulderBall", "R_ShoulderBall", "L_UpperArm", "R_UpperArm" };

        /// <summary>
        /// The projectile list is pre-sized for 16 rounds and grows past that if more are in
        /// flight.
        /// </summary>
        readonly System.Collections.Generic.List<Projectile> _projectiles = new System.Collections.Generic.List<Projectile>(16);

        /// <summary>
        /// HolsterAt and Hold are public statics, so every gunner and any outside code share the
        /// same values.
        /// </summary>
        public static Vector3 HolsterAt = new Vector3(0.155f, -0.13f, 0.03f);
        public static int Hold = 2;
        /// <summary>
        /// There are two fixed pocket poses and two fixed pistol poses, each pair split between a
        /// ready variant and another.
        /// </summary>
        static readonly Vector3 HoldPocket = new Vector3(0.19f, 0.2f, 0.1f);
        static readonly Vector3 HoldPocketReady = new Vector3(0.19f, 0.16f, 0.08f);
        static readonly Vector3 HoldPistolOut = new Vector3(0.12f, 0.26f, 0.42f);
        static readonly Vector3 HoldPistolReady = new Vector3(0.1f, 0.04f, 0.3f);

        // A trail lingering after the round itself is gone — used by the
        // sniper's bigger streak.
        readonly System.Collections.Generic.List<FadingTrail> _fadingTrails = new System.Collections.Generic.List<FadingTrail>(4);

        // weaponWheel: the highlighted slot while it's open, -1 with it shut.
        int _wheelHighlight = -1;

        // Mags, one per gun, in Gun order.
        readonly int[] _ammo = new int[5];
        /// <summary>
        /// The array has room for three SwingAsk entries and starts with all three null.
        /// </summary>
        readonly SwingAsk[] _dartTeach = new SwingAsk[3];
        /// <summary>
        /// The float stamps start negative, at -1 or -9, rather than zero.
        /// </summary>
        float _dartTeachUntil = -1f;
        float _demoAt = -1f;
        float _dbHeldAt = -1f, _dbLast = -9f;
        float _carGunAt = -9f, _carSeatSeen = -9f, _carSeatAt = -9f, _reportedAt = -9f;
        /// <summary>
        /// A value of -1 here is a start value that no real weapon index takes.
        /// </summary>
        int _gunsLook = -1;

        /// <summary>
        /// HoldOnLine starts true, and HoldLookDir starts as world forward.
        /// </summary>
        public bool HoldOnLine { get; private set; } = true;

        public Vector3 HoldLookDir { get; private set; } = Vector3.forward;

        float _holdLastAt = -9f;

        /// <summary>
        /// The list is pre-sized for 48 renderers before it has to grow.
        /// </summary>
        readonly System.Collections.Generic.List<Renderer> _lensOff = new System.Collections.Generic.List<Renderer>(48);

        // Cached per gun, built once on first use. Only the current gun's
        // entire subtree is ever disabled (in MyUpdate) and renderers come and
        // go with swaps, so a flattened array per gun turns EnableGunRenderers'
        // hot-path rescan of 5 separate GetComponentsInChildren calls into one
        // read-only loop — same enabled-state semantics as before, nested gun
        // parts (e.g. Scope's LensOff children) naturally land in wherever
        // their parent gun's own GetComponentsInChildren grabbed them first.
        readonly Renderer[][] _gunRenderers = new Renderer[5][];

        /// <summary>
        /// One full view: over the shoulder, first person, or through the
        /// scope.
        /// </summary>
        public enum GunnerView { ThirdPerson, FirstPerson, Scope }

        /// <summary>
        /// This is a class and not a struct, so a round fetched from _projectiles can have its
        /// fields changed in place. A struct element read out of a List would only be a copy.
        /// </summary>
        sealed class Projectile
        {
            public bool alive;
            public bool quiet;
            public Vector3 pos;
            public Vector3 vel;
            public Vector3 origin;
            public float life;
            public float damage;
            public float force;
            public float up;
            public float radius;
            public LineRenderer trail;
            public Material trailMat;
            public Transform slug;
            public bool isSniper;
            public SwingTraffic.Car lastCar;
            public Weapon weapon;
            public bool noDrop;
            public SwingAircraft ownJet;
            public float streak;
            public float wide;
            public bool dart;
            public Transform dartT;
            /// <summary>
            /// Every new round starts with a hole scale of 1 and its trail shown.
            /// </summary>
            public float holeScale = 1f;
            public bool showTrail = true;
        }

        /// <summary>
        /// This is also a class, so a trail taken from _fadingTrails can have its t advanced in
        /// place, with dur as its span.
        /// </summary>
        sealed class FadingTrail
        {
            public LineRenderer lr;
            public Material mat;
            public float t;
            public float dur;
        }

        struct HoldPose
        {
            public Vector3 p; public Quaternion r;
            public HoldPose(Vector3 p, Quaternion r) { this.p = p; this.r = r; }
            /// <summary>
            /// Out-of-range k returns an endpoint unchanged, so 1.3 gives b exactly. In between,
            /// position lerps and rotation slerps, so 0.5 gives the midpoint position and the
            /// halfway rotation.
            /// </summary>
            public static HoldPose Blend(HoldPose a, HoldPose b, float k)
                => k <= 0f ? a : k >= 1f ? b
                   : new HoldPose(Vector3.Lerp(a.p, b.p, k), Quaternion.Slerp(a.r, b.r, k));
            // The same turn about another point: how a two-handed gun twists
            // its ready line to AIM RIGHT rather than derive that line from
            // the one-handed hold's own ABSOLUTE right column.
            public HoldPose About(Vector3 pivot, Quaternion q)
                => new HoldPose(pivot + q * (p - pivot), q * r);
        }
    }
}
