/*
 * Connects settings-menu controls to game settings that are held as static members on other types.
 * Most settings get a getter and a setter that a slider or toggle calls. Float getters widen int
 * and bool values so a slider can show them, and setters round to whole numbers where the target
 * is a count or a style. Percentage settings are shown as 0–100 but stored as fractions. Label
 * methods turn a slider's current value into display text, mostly through threshold ladders tested
 * from the highest band down. Beyond plain assignment, the lasers toggle also saves player prefs
 * and the light-gain setter asks for a rebake.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingSettingsMenu : MonoBehaviour
    {
        private sealed partial class SliderBindings
        {
            /// <summary>
            /// The ladder checks the highest threshold first, so a fractional slider value shows
            /// the band it has reached. For example, 4.6 shows "4 · rope climb". Anything below 2,
            /// including 0 or a negative value, falls through to "1 · line only".
            /// </summary>
            internal string RopeStyleLabel(float v) =>
                v >= 6f ? "6 · smart, no tail"
                : v >= 5f ? "5 · smart"
                : v >= 4f ? "4 · rope climb"
                : v >= 3f ? "3 · tug, climb, ride"
                : v >= 2f ? "2 · hand over hand"
                : "1 · line only";

            internal float GetClosetStyle() => SwingCharacterEditor.ClosetStyle;
            /// <summary>
            /// Mathf.RoundToInt rounds halves to the even number, so 2.5 stores 2 and 3.5 stores 4.
            /// A slider with whole-number steps never hits that case. Nothing here clamps the
            /// result, so its range comes only from the slider's bounds.
            /// </summary>
            internal void SetClosetStyle(float v) => SwingCharacterEditor.ClosetStyle = Mathf.RoundToInt(v);
            internal string ClosetStyleLabel(float v) =>
                v >= 3f ? "3 · a real closet"
                : v >= 2f ? "2 · rows of squares"
                : "1 · skin, outfit list, shirt color";

            /// <summary>
            /// Truck counts are rounded to whole numbers on the way in. Each getter hands back the
            /// stored count as a float, because a slider needs one.
            /// </summary>
            internal float GetDeliveryTrucks() => SwingWorkTrucks.DeliveryCount;
            internal void SetDeliveryTrucks(float v) => SwingWorkTrucks.DeliveryCount = Mathf.RoundToInt(v);
            internal float GetFireEngines() => SwingWorkTrucks.EngineCount;
            internal void SetFireEngines(float v) => SwingWorkTrucks.EngineCount = Mathf.RoundToInt(v);
            internal float GetAmbulances() => SwingWorkTrucks.AmbulanceCount;
            internal void SetAmbulances(float v) => SwingWorkTrucks.AmbulanceCount = Mathf.RoundToInt(v);

            internal float GetBulletCamMode() => SwingBulletCam.Mode;
            internal void SetBulletCamMode(float v) => SwingBulletCam.Mode = Mathf.RoundToInt(v);
            /// <summary>
            /// Three bands: 2 and up, 1 up to 2, and everything below 1 reads as off.
            /// </summary>
            internal string BulletCamModeLabel(float v) =>
                v >= 2f ? "2 · scope ride and action shots"
                : v >= 1f ? "1 · scope ride only"
                : "0 · off";
            /// <summary>
            /// A boolean carried on a slider: true reads as 1 and false as 0. The setter treats 0.5
            /// and above as on, so a value dragged to 0.4 stores off.
            /// </summary>
            internal float GetBulletCamMusic() => SwingBulletCam.Music ? 1f : 0f;
            internal void SetBulletCamMusic(float v) => SwingBulletCam.Music = v >= 0.5f;
            /// <summary>
            /// Uses the same 0.5 cut as the setter, so the text always agrees with what
            /// SetBulletCamMusic would store for the same value.
            /// </summary>
            internal string BulletCamMusicLabel(float v) => v >= 0.5f ? "on · a sting as it cuts in (Red Dead)" : "off";

            internal float GetGunnerHold() => SwingGunner.Hold;
            internal void SetGunnerHold(float v) => SwingGunner.Hold = Mathf.RoundToInt(v);
            /// <summary>
            /// Only two bands, so any value of 2 or more shows the first text and anything lower
            /// shows the second.
            /// </summary>
            internal string GunnerHoldLabel(float v) => v >= 2f ? "2 · one true hold, every camera" : "1 · as it was";
            internal float GetGunLook() => SwingGunProp.Look;
            internal void SetGunLook(float v) => SwingGunProp.Look = Mathf.RoundToInt(v);
            internal string GunLookLabel(float v) => v >= 2f ? "2 · shaped and painted" : "1 · as they were";

            internal float GetKickRate() => SwingSwim.KickRate;
            internal void SetKickRate(float v) => SwingSwim.KickRate = v;
            /// <summary>
            /// The stored rate is scaled by 5.4 only for display. A stored 1 reads "5.4 beats a
            /// second" and 0.5 reads "2.7 beats a second".
            /// </summary>
            internal string KickRateLabel(float v) => (v * 5.4f).ToString("0.0") + " beats a second";
            internal float GetKickSize() => SwingSwim.KickSize;
            internal void SetKickSize(float v) => SwingSwim.KickSize = v;
            /// <summary>
            /// Shows the stored fraction as a whole percentage, so 0.855 reads "86%".
            /// </summary>
            internal string KickSizeLabel(float v) => Mathf.Round(v * 100f).ToString() + "%";

            internal float GetPowerBackAfter() => SwingStoryWarehouse.PowerBackAfter;
            internal void SetPowerBackAfter(float v) => SwingStoryWarehouse.PowerBackAfter = v;
            /// <summary>
            /// The label rounds to whole seconds, but the setter keeps the raw float, so 12.6 is
            /// stored as given and reads "13 s".
            /// </summary>
            internal string PowerBackAfterLabel(float v) => v.ToString("0") + " s  ·  then the backup power and the shield back";

            internal float GetParachuteStyle() => SwingParachute.Style;
            internal void SetParachuteStyle(float v) => SwingParachute.Style = Mathf.RoundToInt(v);
            /// <summary>
            /// Seven bands. A style of 0 or below still reads as band 1, because the last case
            /// catches everything under 2.
            /// </summary>
            internal string ParachuteStyleLabel(float v) =>
                v >= 7f ? "7 · 6 with bones: holds its shape, falls and stays"
                : v >= 6f ? "6 · clean, real air, tunable"
                : v >= 5f ? "5 · as 4, the canopy cloth"
                : v >= 4f ? "4 · swoop, crashes, canopy leads"
                : v >= 3f ? "3 · swoop, real crashes"
                : v >= 2f ? "2 · swoop"
                : "1 · as it was";

            /// <summary>
            /// The Six- settings from here on are stored exactly as the slider gives them, with no
            /// rounding or clamping. Their labels only format the value.
            /// </summary>
            internal float GetOpenTime() => SwingParachute.SixOpenTime;
            internal void SetOpenTime(float v) => SwingParachute.SixOpenTime = v;
            internal string OpenTimeLabel(float v) => v.ToString("0.00") + "×  ·  pilot chute, line stretch, inflation";
            internal float GetCanopyArea() => SwingParachute.SixArea;
            internal void SetCanopyArea(float v) => SwingParachute.SixArea = v;
            /// <summary>
            /// Converts square metres to square feet with the factor 10.764 and rounds to a whole
            /// number. For example, 20 reads "20.0 m² · 215 sq ft", since 20 × 10.764 = 215.28.
            /// </summary>
            internal string CanopyAreaLabel(float v) => v.ToString("0.0") + " m²  ·  " + Mathf.RoundToInt(v * 10.764f).ToString() + " sq ft";
            internal float GetTrim() => SwingParachute.SixTrim;
            internal void SetTrim(float v) => SwingParachute.SixTrim = v;
            internal string TrimLabel(float v) => v.ToString("0.0") + " m/s  ·  hands off, at 20 m²";
            internal float GetTurn() => SwingParachute.SixTurn;
            internal void SetTurn(float v) => SwingParachute.SixTurn = v;
            internal string TurnLabel(float v) => v.ToString("0.00") + "×  ·  of a coordinated turn";
            internal float GetBankMax() => SwingParachute.SixBankMax;
            internal void SetBankMax(float v) => SwingParachute.SixBankMax = v;
            internal string BankMaxLabel(float v) => v.ToString("0") + "°  ·  a full toggle";
            internal float GetDamping() => SwingParachute.SixDamp;
            internal void SetDamping(float v) => SwingParachute.SixDamp = v;
            /// <summary>
            /// Values of 0.995 and up get the "critical" note. Anything lower is shown as a
            /// fraction of critical, so 0.80 reads "0.80 · of critical".
            /// </summary>
            internal string DampingLabel(float v) => v.ToString("0.00") + (v >= 0.995f ? "  ·  critical, no overshoot" : "  ·  of critical");
            internal float GetFlare() => SwingParachute.SixFlare;
            internal void SetFlare(float v) => SwingParachute.SixFlare = v;
            internal string FlareLabel(float v) => v.ToString("0.00") + "×";
            internal float GetCamDistance() => SwingParachute.SixCamDist;
            internal void SetCamDistance(float v) => SwingParachute.SixCamDist = v;
            internal string CamDistanceLabel(float v) => v.ToString("0.0") + " m";
            internal float GetCamLag() => SwingParachute.SixCamLag;
            internal void SetCamLag(float v) => SwingParachute.SixCamLag = v;
            internal string CamLagLabel(float v) => v.ToString("0.00") + " s";
            internal float GetForgiveness() => SwingParachute.SixForgive;
            internal void SetForgiveness(float v) => SwingParachute.SixForgive = v;
            /// <summary>
            /// The fraction becomes a whole percentage, so 0.35 reads "35% · …". The percentage
            /// labels below follow the same pattern.
            /// </summary>
            internal string ForgivenessLabel(float v) => Mathf.RoundToInt(v * 100f).ToString() + "%  ·  folds lighter, collapses rarer, refills sooner";
            internal float GetTurnPhysics() => SwingParachute.SixTurnPhys;
            internal void SetTurnPhysics(float v) => SwingParachute.SixTurnPhys = v;
            internal string TurnPhysicsLabel(float v) => Mathf.RoundToInt(v * 100f).ToString() + "%  ·  toggle yaws it, his swing banks it, turns cost height";
            internal float GetWind() => SwingParachute.SixWind;
            internal void SetWind(float v) => SwingParachute.SixWind = v;
            internal string WindLabel(float v) => Mathf.RoundToInt(v * 100f).ToString() + "%  ·  real wind, gusts, buildings' lift and lee";
            internal float GetFlarePhysics() => SwingParachute.SixFlarePhys;
            internal void SetFlarePhysics(float v) => SwingParachute.SixFlarePhys = v;
            internal string FlarePhysicsLabel(float v) => Mathf.RoundToInt(v * 100f).ToString() + "%  ·  angle of attack, stall, ground effect";
            internal float GetTracking() => SwingParachute.SixTrack;
            internal void SetTracking(float v) => SwingParachute.SixTrack = v;
            internal string TrackingLabel(float v) => Mathf.RoundToInt(v * 100f).ToString() + "%  ·  W in the fall flies him (0: head-down dive)";
            internal float GetPendulum() => SwingParachute.SixSwing;
            internal void SetPendulum(float v) => SwingParachute.SixSwing = v;
            /// <summary>
            /// The label prints the stored rate in rad/s to two decimals and adds the 1.15
            /// reference value as fixed text.
            /// </summary>
            internal string PendulumLabel(float v) => v.ToString("0.00") + " rad/s  ·  1.15 is real lines";

            internal float GetFabricDetail() => SwingParachute.SixFabDetail;
            /// <summary>
            /// Mathf.Round keeps a float but drops the fraction, so the stored detail is always a
            /// whole number: 2.4 stores 2 and 2.6 stores 3.
            /// </summary>
            internal void SetFabricDetail(float v) => SwingParachute.SixFabDetail = Mathf.Round(v);
            /// <summary>
            /// Detail 0, or anything below 1, reads as off; 1, 2 and 3 or more read coarse, medium
            /// and fine.
            /// </summary>
            internal string FabricDetailLabel(float v) =>
                v >= 3f ? "fine"
                : v >= 2f ? "medium"
                : v >= 1f ? "coarse"
                : "off · the rigid wing";
            internal float GetFabricStiffness() => SwingParachute.SixFabStiff;
            internal void SetFabricStiffness(float v) => SwingParachute.SixFabStiff = v;
            internal string FabricStiffnessLabel(float v) => v.ToString("0.00") + "×";
            internal float GetFabricPorosity() => SwingParachute.SixFabPorosity;
            internal void SetFabricPorosity(float v) => SwingParachute.SixFabPorosity = v;
            internal string FabricPorosityLabel(float v) => Mathf.RoundToInt(v * 100f).ToString() + "%  ·  air through it: softer, calmer";
            internal float GetFabricFeed() => SwingParachute.SixFabFeed;
            internal void SetFabricFeed(float v) => SwingParachute.SixFabFeed = v;
            /// <summary>
            /// The note switches at 0.025, while the percentage is rounded on its own. So 0.02
            /// reads "2% · only drawn" and 0.03 reads "3% · its inflation flies the wing".
            /// </summary>
            internal string FabricFeedLabel(float v) => Mathf.RoundToInt(v * 100f).ToString() + (v < 0.025f ? "%  ·  only drawn" : "%  ·  its inflation flies the wing");

            /// <summary>
            /// The Seven- values are stored raw. Their labels round only for display, so 37.6 is
            /// kept as given and shows as "38".
            /// </summary>
            internal float GetBoneStiffness() => SwingParachute.SevenStiff;
            internal void SetBoneStiffness(float v) => SwingParachute.SevenStiff = v;
            internal string BoneStiffnessLabel(float v) => v.ToString("0") + "  ·  its motors, a full cell's";
            internal float GetBoneLimit() => SwingParachute.SevenLimit;
            internal void SetBoneLimit(float v) => SwingParachute.SevenLimit = v;
            internal string BoneLimitLabel(float v) => v.ToString("0") + "°  ·  each cell either way";
            internal float GetClothAttach() => SwingParachute.SevenAttach;
            internal void SetClothAttach(float v) => SwingParachute.SevenAttach = v;
            internal string ClothAttachLabel(float v) => Mathf.RoundToInt(v * 100f).ToString() + "%  ·  the cloth held to its ribs";
            /// <summary>
            /// A toggle, so it uses bool directly and not the float-slider form.
            /// </summary>
            internal bool GetSelfCollision() => SwingParachute.SevenSelf;
            internal void SetSelfCollision(bool v) => SwingParachute.SevenSelf = v;

            internal float GetIndoorPace() => SwingPlayerMotor.IndoorPace;
            internal void SetIndoorPace(float v) => SwingPlayerMotor.IndoorPace = v;
            /// <summary>
            /// The label calls anything under 0.25 "off · street speed", but the setter still
            /// stores that small value as it is.
            /// </summary>
            internal string IndoorPaceLabel(float v) => v < 0.25f ? "off · street speed" : v.ToString("0.0") + " m/s  ·  in the apartment tower";

            internal bool GetCarEntryAnimation() => SwingCarEntryAnimation.UseAnimation;
            internal void SetCarEntryAnimation(bool v) => SwingCarEntryAnimation.UseAnimation = v;
            internal bool GetDestruction() => SwingBreakable.Destruction;
            internal void SetDestruction(bool v) => SwingBreakable.Destruction = v;
            internal bool GetGore() => SwingBreakable.GoreOn;
            internal void SetGore(bool v) => SwingBreakable.GoreOn = v;

            /// <summary>
            /// Stored as a fraction and shown as a whole percentage. A stored 1.234 reads as 123,
            /// and setting 150 stores 1.5. A round trip through the slider therefore drops anything
            /// finer than a hundredth.
            /// </summary>
            internal float GetSuperStrength() => Mathf.Round(SwingVehicleImpact.SuperStrength * 100f);
            internal void SetSuperStrength(float v) => SwingVehicleImpact.SuperStrength = v / 100f;
            /// <summary>
            /// Uses plain ToString with no format, which works because the getter already hands the
            /// slider a whole number.
            /// </summary>
            internal string SuperStrengthLabel(float v) => v.ToString() + "%  ·  every power but GUNNER, on vehicles";
            internal float GetGoreForce() => Mathf.Round(SwingBreakable.GoreForce * 100f);
            internal void SetGoreForce(float v) => SwingBreakable.GoreForce = v / 100f;
            internal string GoreForceLabel(float v) => v.ToString() + "%";
            internal float GetGoreFromSpeed() => SwingSpeedGore.FromSpeed;
            internal void SetGoreFromSpeed(float v) => SwingSpeedGore.FromSpeed = v;
            internal string GoreFromSpeedLabel(float v) => v.ToString("0") + " m/s";
            /// <summary>
            /// Same fraction-to-percent scaling as super strength: a stored 0.5 reads 50, and a set
            /// of 75 stores 0.75.
            /// </summary>
            internal float GetSlamGore() => Mathf.Round(SwingBystanders.SlamGore * 100f);
            internal void SetSlamGore(float v) => SwingBystanders.SlamGore = v / 100f;
            /// <summary>
            /// The finished text goes through SwingPrompt.Say before display, with the {B|C} braces
            /// left in for that call to handle.
            /// </summary>
            internal string SlamGoreLabel(float v) => SwingPrompt.Say(v.ToString() + "%  ·  the double {B|C} slam, on anyone it kills");
            internal float GetGoreStyle() => SwingBreakable.GoreStyle;
            internal void SetGoreStyle(float v) => SwingBreakable.GoreStyle = Mathf.RoundToInt(v);
            /// <summary>
            /// The top band's threshold is MapZoomMax, not a literal; the other bands step down
            /// from 9 to 1, and anything under 2 reads "1 · chunks".
            /// </summary>
            internal string GoreStyleLabel(float v) =>
                v >= MapZoomMax ? "10 · no slam hitch"
                : v >= 9f ? "9 · keeps breaking"
                : v >= 8f ? "8 · contained"
                : v >= 7f ? "7 · anatomy"
                : v >= 6f ? "6 · liquid blood"
                : v >= 5f ? "5 · blown open"
                : v >= 4f ? "4 · see inside"
                : v >= 3f ? "3 · blood bath"
                : v >= 2f ? "2 · fine, wet"
                : "1 · chunks";

            /// <summary>
            /// Int-based, so this control hands whole indices straight to the outer menu's
            /// QualityIndex and SetQuality rather than storing them here.
            /// </summary>
            internal int GetQualityIndex() => SwingSettingsMenu.QualityIndex();
            internal void SetQualityIndex(int v) => SwingSettingsMenu.SetQuality(v);
            internal float GetRenderScale() => SwingRenderPath.RenderScale;
            internal void SetRenderScale(float v) => SwingRenderPath.RenderScale = v;
            internal float GetShadowDistance() => SwingRenderPath.ShadowFar;
            internal void SetShadowDistance(float v) => SwingRenderPath.ShadowFar = v;
            /// <summary>
            /// Under 0.5 reads "no shadows", which covers every value that would round to 0. From
            /// 499.5 up reads "500 m · full", which covers every value that would round to 500.
            /// Anything between is whole metres, so 120.4 reads "120 m".
            /// </summary>
            internal string ShadowDistanceLabel(float v) =>
                v < 0.5f ? "no shadows"
                : v >= 499.5f ? "500 m · full"
                : v.ToString("0") + " m";
            /// <summary>
            /// Carried as an int. The setter treats exactly 1 as on, so 0, 2 or -1 all store off.
            /// </summary>
            internal int GetWetSheen() => SwingWeather.WetSheen ? 1 : 0;
            internal void SetWetSheen(int v) => SwingWeather.WetSheen = v == 1;

            internal float GetWetLook() => Mathf.Round(SwingGoreBody.WetLook * 100f);
            internal void SetWetLook(float v) => SwingGoreBody.WetLook = v / 100f;
            /// <summary>
            /// Under 0.5 percent reads "off", which covers every value that would print as 0%.
            /// </summary>
            internal string WetLookLabel(float v) => v < 0.5f ? "off" : v.ToString("0") + "%  ·  how strongly a wet coat reads";
            internal float GetWetShine() => Mathf.Round(SwingGoreBody.WetShine * 100f);
            internal void SetWetShine(float v) => SwingGoreBody.WetShine = v / 100f;
            internal string WetShineLabel(float v) => v.ToString("0") + "%  ·  how glossy wet fur is";
            internal bool GetFurFar() => SwingSculpt.FurFar;
            internal void SetFurFar(bool v) => SwingSculpt.FurFar = v;

            internal float GetSeatedRange() => SwingSeatedBodies.Range;
            internal void SetSeatedRange(float v) => SwingSeatedBodies.Range = v;
            internal string SeatedRangeLabel(float v) => v.ToString("0") + " m";
            internal float GetSeatedMost() => SwingSeatedBodies.Most;
            internal void SetSeatedMost(float v) => SwingSeatedBodies.Most = Mathf.RoundToInt(v);
            /// <summary>
            /// Under 0.5 reads "only him"; other values print as whole numbers, so 3 reads "3".
            /// </summary>
            internal string SeatedMostLabel(float v) => v < 0.5f ? "only him" : v.ToString("0");

            /// <summary>
            /// The sound trims are stored raw in both directions; no rounding or label is applied
            /// here.
            /// </summary>
            internal float GetCityVolume() => SwingSfx.TrimCity;
            internal void SetCityVolume(float v) => SwingSfx.TrimCity = v;
            internal float GetFeetVolume() => SwingSfx.TrimFeet;
            internal void SetFeetVolume(float v) => SwingSfx.TrimFeet = v;
            internal float GetMovesVolume() => SwingSfx.TrimMoves;
            internal void SetMovesVolume(float v) => SwingSfx.TrimMoves = v;
            internal float GetWindVolume() => SwingSfx.TrimWind;
            internal void SetWindVolume(float v) => SwingSfx.TrimWind = v;
            internal float GetWeaponsVolume() => SwingSfx.TrimWeapons;
            internal void SetWeaponsVolume(float v) => SwingSfx.TrimWeapons = v;
            internal float GetOutThereVolume() => SwingSfx.TrimOutThere;
            internal void SetOutThereVolume(float v) => SwingSfx.TrimOutThere = v;
            internal float GetCourseVolume() => SwingSfx.TrimCourse;
            internal void SetCourseVolume(float v) => SwingSfx.TrimCourse = v;
            internal float GetEngineVolume() => SwingSfx.TrimEngine;
            internal void SetEngineVolume(float v) => SwingSfx.TrimEngine = v;

            internal int GetButtonsRow() => SwingPrompt.ButtonsRow;
            /// <summary>
            /// The only setter here that clamps: 5 stores 2, and -1 stores 0.
            /// </summary>
            internal void SetButtonsRow(int v) => SwingPrompt.ButtonsRow = Mathf.Clamp(v, 0, 2);
            /// <summary>
            /// Shown as a whole percentage and stored as a fraction, so 80 stores 0.8.
            /// </summary>
            internal float GetRumbleGain() => Mathf.Round(SwingRumble.PsGain * 100f);
            internal void SetRumbleGain(float v) => SwingRumble.PsGain = v / 100f;
            internal string RumbleGainLabel(float v) => v.ToString() + "%";

            /// <summary>
            /// The ragdoll forces, limits and motor switches below pass straight through to
            /// SwingRagConfig with no rounding.
            /// </summary>
            internal float GetRagPunchForce() => SwingRagConfig.PunchForce;
            internal void SetRagPunchForce(float v) => SwingRagConfig.PunchForce = v;
            internal float GetRagKickForce() => SwingRagConfig.KickForce;
            internal void SetRagKickForce(float v) => SwingRagConfig.KickForce = v;
            internal float GetRagWebForce() => SwingRagConfig.WebForce;
            internal void SetRagWebForce(float v) => SwingRagConfig.WebForce = v;
            internal float GetRagUp() => SwingRagConfig.Up;
            internal void SetRagUp(float v) => SwingRagConfig.Up = v;
            internal bool GetJointAngleLimits() => SwingRagConfig.JointAngleLimits;
            internal void SetJointAngleLimits(bool v) => SwingRagConfig.JointAngleLimits = v;
            internal float GetKneeElbowMaxBend() => SwingRagConfig.KneeElbowMaxBend;
            internal void SetKneeElbowMaxBend(float v) => SwingRagConfig.KneeElbowMaxBend = v;
            internal float GetKneeElbowMaxHyper() => SwingRagConfig.KneeElbowMaxHyper;
            internal void SetKneeElbowMaxHyper(float v) => SwingRagConfig.KneeElbowMaxHyper = v;
            internal bool GetBodyLimits() => SwingRagConfig.BodyLimits;
            internal void SetBodyLimits(bool v) => SwingRagConfig.BodyLimits = v;
            internal bool GetMotorBalance() => SwingRagConfig.MotorBalance;
            internal void SetMotorBalance(bool v) => SwingRagConfig.MotorBalance = v;
            internal bool GetMotorBrace() => SwingRagConfig.MotorBrace;
            internal void SetMotorBrace(bool v) => SwingRagConfig.MotorBrace = v;
            internal bool GetMotorWrithe() => SwingRagConfig.MotorWrithe;
            internal void SetMotorWrithe(bool v) => SwingRagConfig.MotorWrithe = v;
            internal float GetMotorStrength() => SwingRagConfig.MotorStrength;
            internal void SetMotorStrength(float v) => SwingRagConfig.MotorStrength = v;

            /// <summary>
            /// Carry and throw values are stored raw; their display falls to the shared number
            /// formatters below.
            /// </summary>
            internal float GetThrowSpeed() => SwingCarry.ThrowSpeed;
            internal void SetThrowSpeed(float v) => SwingCarry.ThrowSpeed = v;
            internal float GetHurtImpact() => SwingCarry.HurtImpact;
            internal void SetHurtImpact(float v) => SwingCarry.HurtImpact = v;
            internal float GetLethalImpact() => SwingCarry.LethalImpact;
            internal void SetLethalImpact(float v) => SwingCarry.LethalImpact = v;
            internal float GetGrabHeight() => SwingCarry.GrabHeight;
            internal void SetGrabHeight(float v) => SwingCarry.GrabHeight = v;

            internal float GetBeamSeconds() => SwingLaserEyes.BeamSeconds;
            internal void SetBeamSeconds(float v) => SwingLaserEyes.BeamSeconds = v;
            internal float GetCoolSeconds() => SwingLaserEyes.CoolSeconds;
            internal void SetCoolSeconds(float v) => SwingLaserEyes.CoolSeconds = v;
            internal float GetOverheatWait() => SwingLaserEyes.OverheatWait;
            internal void SetOverheatWait(float v) => SwingLaserEyes.OverheatWait = v;
            internal float GetLingerBlow() => SwingLaserEyes.LingerBlow;
            internal void SetLingerBlow(float v) => SwingLaserEyes.LingerBlow = v;
            internal float GetRoundsPerSecond() => SwingLaserEyes.RoundsPerSecond;
            internal void SetRoundsPerSecond(float v) => SwingLaserEyes.RoundsPerSecond = v;
            internal float GetRoundDamage() => SwingLaserEyes.RoundDamage;
            internal void SetRoundDamage(float v) => SwingLaserEyes.RoundDamage = v;
            internal bool GetShowLaserTargets() => SwingLaserTargets.Show;
            internal void SetShowLaserTargets(bool v) => SwingLaserTargets.Show = v;
            /// <summary>
            /// Story ownership of the ability is checked by the "LASERS" key, so the toggle
            /// reflects SwingAbilityWheel's own record.
            /// </summary>
            internal bool GetStoryLasers() => SwingAbilityWheel.StoryHas("LASERS");
            internal void SetStoryLasers(bool v)
            {
                // Gives or takes the ability by the same key the getter reads. PlayerPrefs.Save
                // then flushes to disk at once, so the change outlasts a crash and does not wait
                // for a normal quit.
                if (v) SwingAbilityWheel.StoryGive("LASERS");
                else SwingAbilityWheel.StoryTake("LASERS");
                PlayerPrefs.Save();
            }

            /// <summary>
            /// General formatters for sliders that need no custom text. Each fixes the precision
            /// only, so 3.14159 reads "3.1" at one decimal and "3.14" at two.
            /// </summary>
            internal string OneDecimal(float v) => v.ToString("0.0");
            internal string TwoDecimals(float v) => v.ToString("0.00");
            internal string OneDecimal2(float v) => v.ToString("0.0");
            internal string OneDecimal3(float v) => v.ToString("0.0");
            internal string TwoDecimals2(float v) => v.ToString("0.00");
            internal string TwoDecimals3(float v) => v.ToString("0.00");
            internal string TwoDecimals4(float v) => v.ToString("0.00");
            internal string TwoDecimals5(float v) => v.ToString("0.00");
            internal string TwoDecimals6(float v) => v.ToString("0.00");

            internal float GetLightGain() => SwingLightBake.Gain;
            internal void SetLightGain(float v)
            {
                // Returns early when the value has not really changed, so refreshing the slider
                // with its current value does not request another bake.
                if (Mathf.Approximately(v, SwingLightBake.Gain)) return;
                // The gain is stored before RequestBake, so it is already in place when the bake
                // is requested.
                SwingLightBake.Gain = v;
                SwingLightBake.RequestBake();
            }
            internal string TwoDecimals7(float v) => v.ToString("0.00");
            internal string WholeNumber(float v) => v.ToString("0");
            internal string TwoDecimals8(float v) => v.ToString("0.00");
            internal string TwoDecimals9(float v) => v.ToString("0.00");
            internal string WholeNumber2(float v) => v.ToString("0");
            internal string TwoDecimals10(float v) => v.ToString("0.00");

            internal int GetWeatherMode() => SwingWeather.Mode;
            internal void SetWeatherMode(int v) => SwingWeather.Mode = v;
            internal float GetDayMinutes() => SwingWeather.DayMinutes;
            internal void SetDayMinutes(float v) => SwingWeather.DayMinutes = v;
            /// <summary>
            /// Under 0.5 reads "clock stopped"; otherwise the value prints as whole minutes per
            /// day.
            /// </summary>
            internal string DayMinutesLabel(float v) => v < 0.5f ? "clock stopped" : v.ToString("0") + " min a day";
            /// <summary>
            /// Treats the slider as a percentage of a 24-hour day. It turns that into minutes of
            /// the day, rounds, and prints the hour wrapped to 0–23 and the minutes as HH:MM.
            /// </summary>
            internal string ClockLabel(float v)
            {
                // There are 1440 minutes in a day. 50 gives 720 minutes, which reads "12:00", and
                // 37.5 gives 540, which reads "09:00".
                int minutes = Mathf.RoundToInt(v / 100f * 1440f);
                // The % 24 wraps a full day, so 100 gives 1440 minutes and reads "00:00", not
                // "24:00".
                return (minutes / 60 % 24).ToString("00") + ":" + (minutes % 60).ToString("00");
            }
            internal bool GetWetStreets() => SwingWetStreets.On;
            internal void SetWetStreets(bool v) => SwingWetStreets.On = v;

            internal float GetWaveHeight() => SwingOcean.WaveHeight;
            internal void SetWaveHeight(float v) => SwingOcean.WaveHeight = v;
            internal string WaveHeightLabel(float v) => v.ToString("0.00") + " m crest to trough";
            internal float GetWaveLength() => SwingOcean.WaveLength;
            internal void SetWaveLength(float v) => SwingOcean.WaveLength = v;
            internal string WaveLengthLabel(float v) => v.ToString("0") + " m";
            internal float GetChop() => SwingOcean.Chop;
            internal void SetChop(float v) => SwingOcean.Chop = v;
            /// <summary>
            /// The two ends read as words and everything between as a percentage. Exactly 0.05
            /// reads "5%" and 0.5 reads "50%".
            /// </summary>
            internal string ChopLabel(float v)
            {
                if (v < 0.05f) return "rolling";
                if (v > 0.95f) return "sharp";
                return Mathf.Round(v * 100f).ToString() + "%";
            }
            internal float GetOceanWind() => SwingOcean.Wind;
            internal void SetOceanWind(float v) => SwingOcean.Wind = v;
            internal string OceanWindLabel(float v) => v.ToString("0") + "°";
            internal float GetWaveSpeed() => SwingOcean.WaveSpeed;
            internal void SetWaveSpeed(float v) => SwingOcean.WaveSpeed = v;
            internal string WaveSpeedLabel(float v) => v.ToString("0.00") + "x";
            internal float GetFoam() => SwingOcean.Foam;
            internal void SetFoam(float v) => SwingOcean.Foam = v;
            internal string FoamLabel(float v) => Mathf.Round(v * 100f).ToString() + "%";
            internal float GetRipple() => SwingOcean.Ripple;
            internal void SetRipple(float v) => SwingOcean.Ripple = v;
            internal string RippleLabel(float v) => Mathf.Round(v * 100f).ToString() + "%";

            internal float GetGrainNormal() => SwingSurfaceGrain.NormalStrength;
            internal void SetGrainNormal(float v) => SwingSurfaceGrain.NormalStrength = v;
            /// <summary>
            /// Under 0.01 reads "flat"; otherwise it shows a whole percentage. The grime and
            /// lamp-glow labels below use the same cut with their own words.
            /// </summary>
            internal string GrainNormalLabel(float v) => v < 0.01f ? "flat" : Mathf.Round(v * 100f).ToString() + "%";
            internal float GetGrime() => SwingSurfaceGrain.GrimeStrength;
            internal void SetGrime(float v) => SwingSurfaceGrain.GrimeStrength = v;
            internal string GrimeLabel(float v) => v < 0.01f ? "clean" : Mathf.Round(v * 100f).ToString() + "%";
            /// <summary>
            /// Reads and writes the same SwingWetStreets.On as the earlier wet-streets pair, so
            /// both toggles always show the same state.
            /// </summary>
            internal bool GetWetStreets2() => SwingWetStreets.On;
            internal void SetWetStreets2(bool v) => SwingWetStreets.On = v;
            internal float GetLampFarGlow() => SwingStreetLamps.FarGlow;
            internal void SetLampFarGlow(float v) => SwingStreetLamps.FarGlow = v;
            internal string LampFarGlowLabel(float v) => v < 0.01f ? "off" : Mathf.Round(v * 100f).ToString() + "%";

            internal bool GetSpaceClimb() => SwingSpace.Climb;
            internal void SetSpaceClimb(bool v) => SwingSpace.Climb = v;
            internal bool GetBoats() => SwingBoats.On;
            internal void SetBoats(bool v) => SwingBoats.On = v;
            internal bool GetStrayCats() => SwingStrayCats.On;
            internal void SetStrayCats(bool v) => SwingStrayCats.On = v;
            internal float GetStrayCatCount() => SwingStrayCats.Count;
            /// <summary>
            /// Cat counts are rounded to whole numbers, with the same even rounding at halves as
            /// the other count setters.
            /// </summary>
            internal void SetStrayCatCount(float v) => SwingStrayCats.Count = Mathf.RoundToInt(v);
            internal string StrayCatCountLabel(float v) => v.ToString("0") + " about him";

            internal float GetPropPunch() => SwingPropForce.Punch;
            internal void SetPropPunch(float v) => SwingPropForce.Punch = v;
            internal float GetPropKick() => SwingPropForce.Kick;
            internal void SetPropKick(float v) => SwingPropForce.Kick = v;
            internal float GetPropBullet() => SwingPropForce.Bullet;
            internal void SetPropBullet(float v) => SwingPropForce.Bullet = v;
            internal float GetPropBolt() => SwingPropForce.Bolt;
            internal void SetPropBolt(float v) => SwingPropForce.Bolt = v;
            internal float GetPropCar() => SwingPropForce.Car;
            internal void SetPropCar(float v) => SwingPropForce.Car = v;
            /// <summary>
            /// Multiplier formatters that add an "x" after the number; 1.5 reads "1.50x" at two
            /// decimals and "1.5x" at one.
            /// </summary>
            internal string TimesTwoDecimals(float v) => v.ToString("0.00") + "x";
            internal string TimesOneDecimal(float v) => v.ToString("0.0") + "x";
            internal string TimesOneDecimal2(float v) => v.ToString("0.0") + "x";

            /// <summary>
            /// The rounded number is paired with TodName, which is given the unrounded value.
            /// </summary>
            internal string TimeOfDayLabel(float v) => Mathf.Round(v).ToString() + " · " + SwingSettingsMenu.TodName(v);
            /// <summary>
            /// Strictly above 0.5 reads ON, so 0.5 itself reads OFF, unlike the bullet-cam music
            /// label, which counts 0.5 as on.
            /// </summary>
            internal string OnOffLabel(float v) => v > 0.5f ? "ON" : "OFF";
            internal string WholeNumber3(float v) => v.ToString("0");

            /// <summary>
            /// Shown as a whole percentage and stored as a fraction, so 120 stores 1.2.
            /// </summary>
            internal float GetOpponentToughness() => Mathf.Round(SwingOpponentDamage.Toughness * 100f);
            internal void SetOpponentToughness(float v) => SwingOpponentDamage.Toughness = v / 100f;
            internal string WholeNumber4(float v) => v.ToString("0");
            internal string WholeNumber5(float v) => v.ToString("0");
            internal float GetLooseCarsMax() => SwingLooseCars.LooseMax;
            /// <summary>
            /// The cap on loose cars is rounded to a whole number before it is stored.
            /// </summary>
            internal void SetLooseCarsMax(float v) => SwingLooseCars.LooseMax = Mathf.RoundToInt(v);
            internal string WholeNumber6(float v) => v.ToString("0");

            internal float GetHealthPowered() => SwingPlayerDamage.HealthPowered;
            internal void SetHealthPowered(float v) => SwingPlayerDamage.HealthPowered = v;
            /// <summary>
            /// Only exactly 1 takes the singular. Because ToString has no format, 2 reads "2 rounds
            /// to kill him" and 1.5 reads "1.5 rounds to kill him".
            /// </summary>
            internal string HealthPoweredLabel(float v) => v.ToString() + (v == 1f ? " round" : " rounds") + " to kill him";
            internal float GetHealthHuman() => SwingPlayerDamage.HealthHuman;
            internal void SetHealthHuman(float v) => SwingPlayerDamage.HealthHuman = v;
            internal string HealthHumanLabel(float v) => v.ToString() + (v == 1f ? " round" : " rounds") + " to kill him";
            internal bool GetSuperLife() => SwingPlayerDamage.SuperLife;
            internal void SetSuperLife(bool v) => SwingPlayerDamage.SuperLife = v;

            /// <summary>
            /// The morality tuning values are stored exactly as given, with no rounding, clamping
            /// or label here.
            /// </summary>
            internal float GetMoralityH() => SwingMorality.H;
            internal void SetMoralityH(float v) => SwingMorality.H = v;
            internal float GetMoralityG() => SwingMorality.G;
            internal void SetMoralityG(float v) => SwingMorality.G = v;
            internal float GetChoiceSmall() => SwingMorality.ChoiceSmall;
            internal void SetChoiceSmall(float v) => SwingMorality.ChoiceSmall = v;
            internal float GetChoiceStep() => SwingMorality.ChoiceStep;
            internal void SetChoiceStep(float v) => SwingMorality.ChoiceStep = v;
            internal float GetChoiceBig() => SwingMorality.ChoiceBig;
            internal void SetChoiceBig(float v) => SwingMorality.ChoiceBig = v;
            internal float GetDefencelessFactor() => SwingMorality.FDefenceless;
            internal void SetDefencelessFactor(float v) => SwingMorality.FDefenceless = v;
            internal float GetFightingFactor() => SwingMorality.FFighting;
            internal void SetFightingFactor(float v) => SwingMorality.FFighting = v;
            internal float GetHelplessFactor() => SwingMorality.FHelpless;
            internal void SetHelplessFactor(float v) => SwingMorality.FHelpless = v;
            internal float GetCopFactor() => SwingMorality.FCop;
            internal void SetCopFactor(float v) => SwingMorality.FCop = v;
            internal float GetBrakedFactor() => SwingMorality.IBraked;
            internal void SetBrakedFactor(float v) => SwingMorality.IBraked = v;
            internal float GetPatternSeconds() => SwingMorality.PatternSeconds;
            internal void SetPatternSeconds(float v) => SwingMorality.PatternSeconds = v;
            internal float GetSideAt() => SwingMorality.SideAt;
            internal void SetSideAt(float v) => SwingMorality.SideAt = v;
            internal float GetOpeningLean() => SwingMorality.OpeningLean;
            internal void SetOpeningLean(float v) => SwingMorality.OpeningLean = v;
            internal float GetNameK() => SwingMorality.NameK;
            internal void SetNameK(float v) => SwingMorality.NameK = v;
            internal float GetNameFull() => SwingMorality.NameFull;
            internal void SetNameFull(float v) => SwingMorality.NameFull = v;
        }
    }
}
