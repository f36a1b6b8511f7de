/*
 * Connects each menu setting to a static tuning or display value held on another type. Most
 * settings come as a get, set and format method on this nested class. Each getter reads the live
 * static value. Each setter writes it straight back, sometimes rounding the slider's float to a
 * whole number, turning a percent into a fraction or shifting an index by one. Each format method
 * builds the label text for a value. Some labels multiply the value by a fixed factor to show a
 * derived figure. A few also read live counters or other settings, so their text can change while
 * the value itself stays put. The methods shown keep no state of their own. Everything they touch
 * lives in static members elsewhere, so a setter's change is visible to every later getter call.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

namespace Swing.UnityPort
{
    public sealed partial class SwingSettingsMenu : MonoBehaviour
    {
        private sealed partial class SettingBindings
        {
            /// <summary>
            /// One shared instance for the menu's bindings to call through. None of the methods
            /// shown touch instance data, so every caller can use this same object.
            /// </summary>
            public static readonly SwingSettingsMenu.SettingBindings Instance = new SwingSettingsMenu.SettingBindings();

            public SettingBindings()
            {
            }

            /// <summary>
            /// Boolean settings like this one are plain pass-throughs: the getter returns the
            /// stored flag and the setter writes the incoming value unchanged.
            /// </summary>
            internal bool GetTowerApeFightsRider()
            {
                return SwingApexGiant.TowerApe.FightsRider;
            }

            internal void SetTowerApeFightsRider(bool v)
            {
                SwingApexGiant.TowerApe.FightsRider = v;
            }

            internal float GetTowerApeFightK()
            {
                return SwingApexGiant.TowerApe.FightK;
            }

            internal void SetTowerApeFightK(float v)
            {
                SwingApexGiant.TowerApe.FightK = v;
            }

            /// <summary>
            /// Two fixed decimals, so 1.5 shows as "×1.50 its shake, buck and swat". The multiplier
            /// is shown bare, with no derived figure.
            /// </summary>
            internal string FormatTowerApeFightK(float v)
            {
                return "×" + v.ToString("0.00") + " its shake, buck and swat";
            }

            internal float GetTowerApeHarmMost()
            {
                return SwingApexGiant.TowerApe.HarmMost;
            }

            internal void SetTowerApeHarmMost(float v)
            {
                SwingApexGiant.TowerApe.HarmMost = v;
            }

            /// <summary>
            /// Shows the raw value and that value divided by 1.6 as whole seconds. For example, 80
            /// gives "80  ·  50 s flat out".
            /// </summary>
            internal string FormatTowerApeHarmMost(float v)
            {
                return v.ToString("0") + "  ·  " + (v / 1.6f).ToString("0") + " s flat out";
            }

            internal bool GetManTalks()
            {
                return SwingStoryApex.ManTalks;
            }

            internal void SetManTalks(bool v)
            {
                SwingStoryApex.ManTalks = v;
            }

            internal float GetGrabAt()
            {
                return SwingStoryApex.GrabAt;
            }

            internal void SetGrabAt(float v)
            {
                SwingStoryApex.GrabAt = v;
            }

            /// <summary>
            /// The stored value is a fraction, and the label shows it as a whole percent. For
            /// example, 0.35 becomes "35 % left: ...". Mathf.RoundToInt sends exact halves to the
            /// even neighbour, so 0.125 (12.5) shows 12.
            /// </summary>
            internal string FormatGrabAt(float v)
            {
                return Mathf.RoundToInt(v * 100f).ToString() + " % left: no lower from off it, then the pour from on it";
            }

            internal bool GetRoofRounds()
            {
                return SwingStoryApex.RoofRounds;
            }

            internal void SetRoofRounds(bool v)
            {
                SwingStoryApex.RoofRounds = v;
            }

            internal float GetManSprays()
            {
                return SwingStoryApex.ManSprays;
            }

            /// <summary>
            /// The slider hands over a float, but the count is stored as a whole number.
            /// Mathf.RoundToInt turns 3.6 into 4 before it is written. The getter hands the whole
            /// number back widened to float.
            /// </summary>
            internal void SetManSprays(float v)
            {
                SwingStoryApex.ManSprays = Mathf.RoundToInt(v);
            }

            /// <summary>
            /// Format "0" prints no decimals, so the label matches the whole-number count the
            /// setter stores for values away from exact halves.
            /// </summary>
            internal string FormatManSprays(float v)
            {
                return v.ToString("0") + " sprays";
            }

            internal float GetManHurtEnds()
            {
                return SwingStoryApex.ManHurtEnds;
            }

            internal void SetManHurtEnds(float v)
            {
                SwingStoryApex.ManHurtEnds = v;
            }

            /// <summary>
            /// Same fraction-to-percent display as the grab point. A stored 0.25 reads "25 % of his
            /// health".
            /// </summary>
            internal string FormatManHurtEnds(float v)
            {
                return Mathf.RoundToInt(v * 100f).ToString() + " % of his health";
            }

            internal float GetRoundTwoGaps()
            {
                return SwingStoryApex.RoundTwoGaps;
            }

            internal void SetRoundTwoGaps(float v)
            {
                SwingStoryApex.RoundTwoGaps = v;
            }

            /// <summary>
            /// The value is a multiplier on the first round's gaps, shown to two decimals. For
            /// example, 0.8 gives "×0.80 round one's".
            /// </summary>
            internal string FormatRoundTwoGaps(float v)
            {
                return "×" + v.ToString("0.00") + " round one's";
            }

            internal bool GetStreetFromY()
            {
                return SwingStoryApex.StreetFromY;
            }

            internal void SetStreetFromY(bool v)
            {
                SwingStoryApex.StreetFromY = v;
            }

            internal float GetElephantAt()
            {
                return SwingStoryApex.ElephantAt;
            }

            internal void SetElephantAt(float v)
            {
                SwingStoryApex.ElephantAt = v;
            }

            /// <summary>
            /// Fraction of health shown as a rounded percent. For example, 0.5 gives "50 % of his
            /// health".
            /// </summary>
            internal string FormatElephantAt(float v)
            {
                return Mathf.RoundToInt(v * 100f).ToString() + " % of his health";
            }

            internal float GetStreetFormShare()
            {
                return SwingStoryApex.StreetFormShare;
            }

            internal void SetStreetFormShare(float v)
            {
                SwingStoryApex.StreetFormShare = v;
            }

            /// <summary>
            /// Only the percent depends on v. The seconds in brackets come from the current
            /// SwingGiantRide.PourSecs, rounded to a whole number. For example, v 0.4 with PourSecs
            /// 12.3 gives "40 % of him (about 12 s poured in from on it)".
            /// </summary>
            internal string FormatStreetFormShare(float v)
            {
                return Mathf.RoundToInt(v * 100f).ToString() + " % of him (about " + SwingGiantRide.PourSecs.ToString("0") + " s poured in from on it)";
            }

            internal float GetStreetSprays()
            {
                return SwingStoryApex.StreetSprays;
            }

            /// <summary>
            /// Rounded to a whole count before storing, like the other spray count.
            /// </summary>
            internal void SetStreetSprays(float v)
            {
                SwingStoryApex.StreetSprays = Mathf.RoundToInt(v);
            }

            internal string FormatStreetSprays(float v)
            {
                return v.ToString("0") + " sprays";
            }

            internal float GetStreetHurtEnds()
            {
                return SwingStoryApex.StreetHurtEnds;
            }

            internal void SetStreetHurtEnds(float v)
            {
                SwingStoryApex.StreetHurtEnds = v;
            }

            internal string FormatStreetHurtEnds(float v)
            {
                return Mathf.RoundToInt(v * 100f).ToString() + " % of his health";
            }

            internal float GetStreetRivalMost()
            {
                return SwingRival.StreetMost;
            }

            /// <summary>
            /// The rival cap is stored whole. A slider value of 2.4 stores 2.
            /// </summary>
            internal void SetStreetRivalMost(float v)
            {
                SwingRival.StreetMost = Mathf.RoundToInt(v);
            }

            internal string FormatStreetRivalMost(float v)
            {
                return v.ToString("0") + " at once";
            }

            internal bool GetSeaFromY()
            {
                return SwingStoryApex.SeaFromY;
            }

            internal void SetSeaFromY(bool v)
            {
                SwingStoryApex.SeaFromY = v;
            }

            internal float GetSeaMegaHarmMost()
            {
                return SwingApexGiant.SeaMega.HarmMost;
            }

            internal void SetSeaMegaHarmMost(float v)
            {
                SwingApexGiant.SeaMega.HarmMost = v;
            }

            /// <summary>
            /// Same divide-by-1.6 seconds figure as the tower ape's harm cap. For example, 160
            /// gives "160  ·  100 s of hits ...".
            /// </summary>
            internal string FormatSeaMegaHarmMost(float v)
            {
                return v.ToString("0") + "  ·  " + (v / 1.6f).ToString("0") + " s of hits flat out while it's up";
            }

            internal float GetSeaMegaCruise()
            {
                return SwingApexGiant.SeaMega.Cruise;
            }

            internal void SetSeaMegaCruise(float v)
            {
                SwingApexGiant.SeaMega.Cruise = v;
            }

            /// <summary>
            /// Lap minutes are 3800 divided by the speed, then by 60. For example, 20 m/s gives
            /// 3800 / 20 = 190 s, which shows as "3.2 min a lap". Mathf.Max keeps the divisor at 1
            /// or above, so 0 or a negative speed shows the 1 m/s figure (63.3 min) instead of
            /// dividing by zero.
            /// </summary>
            internal string FormatSeaMegaCruise(float v)
            {
                return v.ToString("0.0") + " m/s  ·  " + (3800f / Mathf.Max(1f, v) / 60f).ToString("0.0") + " min a lap";
            }

            internal float GetSeaMegaBaitRange()
            {
                return SwingApexGiant.SeaMega.BaitRange;
            }

            internal void SetSeaMegaBaitRange(float v)
            {
                SwingApexGiant.SeaMega.BaitRange = v;
            }

            internal string FormatSeaMegaBaitRange(float v)
            {
                return v.ToString("0") + " m";
            }

            internal float GetSeaMegaSize()
            {
                return SwingApexGiant.SeaMega.Size;
            }

            internal void SetSeaMegaSize(float v)
            {
                SwingApexGiant.SeaMega.Size = v;
            }

            /// <summary>
            /// Shows the multiplier and that multiplier times 7.15 as whole metres. For example, 2
            /// gives "×2.0  ·  14 m" (14.3 rounded).
            /// </summary>
            internal string FormatSeaMegaSize(float v)
            {
                return "×" + v.ToString("0.0") + "  ·  " + (7.15f * v).ToString("0") + " m";
            }

            /// <summary>
            /// The final villain is an integer choice. The getter returns the stored index as is.
            /// </summary>
            internal int GetFinalVillain()
            {
                return SwingFinalVillain.Wanted;
            }

            /// <summary>
            /// Steps to an unavailable villain are redirected rather than refused outright, so the
            /// choice moves between the entries the player may use. Developer mode, 0 and any
            /// earned villain are all stored as asked. Otherwise the setter leaves the value alone
            /// if nothing is earned, or falls back to 0 or to the fallback pick.
            /// </summary>
            internal void SetFinalVillain(int v)
            {
                // The int is cast to the Who enum only for the Earned check. The value stored is
                // still the raw int.
                if (SwingSettingsMenu.Developer || v == 0 || SwingFinalVillain.Earned((SwingFinalVillain.Who)v))
                {
                    SwingFinalVillain.Wanted = v;
                    return;
                }
                // With no villain earned at all, the request is dropped and Wanted keeps its
                // current value, so the choice stays where it was.
                if (!SwingFinalVillain.AnyEarned)
                {
                    return;
                }
                // Some villain is earned but not the requested one. From a non-zero choice this
                // falls back to 0. For example, Wanted 2 with an unearned 3 requested ends at 0.
                if (SwingFinalVillain.Wanted != 0)
                {
                    SwingFinalVillain.Wanted = 0;
                }
                else
                {
                    // From 0, this jumps to 1 when SharkMan is earned, otherwise to 2. For
                    // example, Wanted 0, 1 requested but not earned, SharkMan not earned: Wanted
                    // becomes 2.
                    SwingFinalVillain.Wanted = SwingFinalVillain.Earned(SwingFinalVillain.Who.SharkMan) ? 1 : 2;
                }
            }

            internal float GetVillainSize()
            {
                return SwingFinalVillain.Size;
            }

            internal void SetVillainSize(float v)
            {
                SwingFinalVillain.Size = v;
            }

            /// <summary>
            /// The size is a multiplier shown beside the fixed reference of 1.00 for a man. For
            /// example, 1.8 gives "×1.80  ·  a man's 1.00".
            /// </summary>
            internal string FormatVillainSize(float v)
            {
                return "×" + v.ToString("0.00") + "  ·  a man's 1.00";
            }

            internal float GetVillainJumpHeight()
            {
                return SwingFinalVillain.JumpHeight;
            }

            internal void SetVillainJumpHeight(float v)
            {
                SwingFinalVillain.JumpHeight = v;
            }

            /// <summary>
            /// One decimal, followed by the fixed control hint in the label.
            /// </summary>
            internal string FormatVillainJumpHeight(float v)
            {
                return "×" + v.ToString("0.0") + " as high  ·  SWING, ON FOOT";
            }

            internal bool GetVillainAllFoursBursts()
            {
                return SwingFinalVillain.AllFoursBursts;
            }

            internal void SetVillainAllFoursBursts(bool v)
            {
                SwingFinalVillain.AllFoursBursts = v;
            }

            internal float GetVillainBurstFor()
            {
                return SwingFinalVillain.BurstFor;
            }

            internal void SetVillainBurstFor(float v)
            {
                SwingFinalVillain.BurstFor = v;
            }

            /// <summary>
            /// Burst length in seconds, to one decimal, with the fixed trigger hint after it.
            /// </summary>
            internal string FormatVillainBurstFor(float v)
            {
                return v.ToString("0.0") + " s  ·  RT on his feet";
            }

            internal float GetVillainBurstSpeed()
            {
                return SwingFinalVillain.BurstSpeed;
            }

            internal void SetVillainBurstSpeed(float v)
            {
                SwingFinalVillain.BurstSpeed = v;
            }

            /// <summary>
            /// Burst speed is a multiplier against the hero's sprint, shown to two decimals.
            /// </summary>
            internal string FormatVillainBurstSpeed(float v)
            {
                return "×" + v.ToString("0.00") + " the hero's sprint";
            }

            internal float GetVillainBurstRest()
            {
                return SwingFinalVillain.BurstRest;
            }

            internal void SetVillainBurstRest(float v)
            {
                SwingFinalVillain.BurstRest = v;
            }

            /// <summary>
            /// Rest between bursts in seconds, to one decimal.
            /// </summary>
            internal string FormatVillainBurstRest(float v)
            {
                return v.ToString("0.0") + " s before the next";
            }

            internal float GetBeastRate()
            {
                return SwingApexBeasts.Rate;
            }

            internal void SetBeastRate(float v)
            {
                SwingApexBeasts.Rate = v;
            }

            /// <summary>
            /// Format "0.#" drops a trailing zero. 2 shows as "2", and 2.5 as "2.5".
            /// </summary>
            internal string FormatBeastRate(float v)
            {
                return v.ToString("0.#") + "  ·  every spray wedge, in bursts";
            }

            internal float GetBeastsMostAlive()
            {
                return SwingApexBeasts.MostAlive;
            }

            /// <summary>
            /// Stored as a whole number. The label below rounds the same way, so the text matches
            /// what is kept.
            /// </summary>
            internal void SetBeastsMostAlive(float v)
            {
                SwingApexBeasts.MostAlive = Mathf.RoundToInt(v);
            }

            /// <summary>
            /// The label rounds with Mathf.RoundToInt, the same call the setter uses, so it always
            /// shows the stored count.
            /// </summary>
            internal string FormatBeastsMostAlive(float v)
            {
                return Mathf.RoundToInt(v).ToString() + "  ·  past it the oldest out of sight goes; none in view";
            }

            internal float GetSlamSnakes()
            {
                return SwingApexBeasts.SlamSnakes;
            }

            /// <summary>
            /// Rounded to a whole number of snakes before storing.
            /// </summary>
            internal void SetSlamSnakes(float v)
            {
                SwingApexBeasts.SlamSnakes = Mathf.RoundToInt(v);
            }

            /// <summary>
            /// Zero or a negative count after rounding reads "none". A slider value of 0.4 rounds
            /// to 0 and also shows "none".
            /// </summary>
            internal string FormatSlamSnakes(float v)
            {
                int count = Mathf.RoundToInt(v);
                if (count > 0)
                {
                    return count.ToString() + "  ·  B B in the air";
                }
                return "none";
            }

            internal float GetCatScale()
            {
                return SwingApexGiant.CatScale;
            }

            internal void SetCatScale(float v)
            {
                SwingApexGiant.CatScale = v;
            }

            /// <summary>
            /// The second figure is v times 2.6, rounded to whole metres. For example, 3 gives
            /// "×3.0 a cat  ·  8 m nose to rump" (7.8 rounded).
            /// </summary>
            internal string FormatCatScale(float v)
            {
                return "×" + v.ToString("0.0") + " a cat  ·  " + Mathf.RoundToInt(v * 2.6f).ToString() + " m nose to rump";
            }

            /// <summary>
            /// An integer choice with no format method here. The index is stored exactly as given.
            /// </summary>
            internal int GetCatKind()
            {
                return SwingApexGiant.CatKind;
            }

            internal void SetCatKind(int v)
            {
                SwingApexGiant.CatKind = v;
            }

            internal float GetSnakeLength()
            {
                return SwingApexGiant.SnakeLength;
            }

            internal void SetSnakeLength(float v)
            {
                SwingApexGiant.SnakeLength = v;
            }

            /// <summary>
            /// Length is stored as given and only rounded for display. 17.6 reads "18 m".
            /// </summary>
            internal string FormatSnakeLength(float v)
            {
                return Mathf.RoundToInt(v).ToString() + " m";
            }

            internal float GetSharkScale()
            {
                return SwingApexGiant.SharkScale;
            }

            internal void SetSharkScale(float v)
            {
                SwingApexGiant.SharkScale = v;
            }

            /// <summary>
            /// Scale times 7.15, rounded to metres. For example, 5 gives 35.75, which shows as "36
            /// m".
            /// </summary>
            internal string FormatSharkScale(float v)
            {
                return Mathf.RoundToInt(v * 7.15f).ToString() + " m";
            }

            internal float GetMegaCruise()
            {
                return SwingApexGiant.MegaCruise;
            }

            internal void SetMegaCruise(float v)
            {
                SwingApexGiant.MegaCruise = v;
            }

            /// <summary>
            /// Speed is rounded for the label only. The stored value keeps its fraction.
            /// </summary>
            internal string FormatMegaCruise(float v)
            {
                return Mathf.RoundToInt(v).ToString() + " m/s";
            }

            internal float GetMegaTop()
            {
                return SwingApexGiant.MegaTop;
            }

            internal void SetMegaTop(float v)
            {
                SwingApexGiant.MegaTop = v;
            }

            /// <summary>
            /// Top speed to whole m/s, plus the fixed trigger hint.
            /// </summary>
            internal string FormatMegaTop(float v)
            {
                return Mathf.RoundToInt(v).ToString() + " m/s  ·  RT held";
            }

            internal float GetMegaTurn()
            {
                return SwingApexGiant.MegaTurn;
            }

            internal void SetMegaTurn(float v)
            {
                SwingApexGiant.MegaTurn = v;
            }

            /// <summary>
            /// A bare multiplier to two decimals, with no derived figure.
            /// </summary>
            internal string FormatMegaTurn(float v)
            {
                return "×" + v.ToString("0.00");
            }

            internal float GetBearScale()
            {
                return SwingApexGiant.BearScale;
            }

            internal void SetBearScale(float v)
            {
                SwingApexGiant.BearScale = v;
            }

            /// <summary>
            /// Scale times 1.9, rounded. For example, 4 gives 7.6, which shows as "8 m".
            /// </summary>
            internal string FormatBearScale(float v)
            {
                return Mathf.RoundToInt(v * 1.9f).ToString() + " m";
            }

            internal float GetWolfScale()
            {
                return SwingApexGiant.WolfScale;
            }

            internal void SetWolfScale(float v)
            {
                SwingApexGiant.WolfScale = v;
            }

            /// <summary>
            /// Scale times 1.4, rounded. For example, 5 gives "7 m".
            /// </summary>
            internal string FormatWolfScale(float v)
            {
                return Mathf.RoundToInt(v * 1.4f).ToString() + " m";
            }

            internal float GetElephantScale()
            {
                return SwingApexGiant.ElephantScale;
            }

            internal void SetElephantScale(float v)
            {
                SwingApexGiant.ElephantScale = v;
            }

            /// <summary>
            /// The elephant's scale is shown against a cow, to one decimal.
            /// </summary>
            internal string FormatElephantScale(float v)
            {
                return "×" + v.ToString("0.0") + " a cow";
            }

            internal float GetApeScale()
            {
                return SwingApexGiant.ApeScale;
            }

            internal void SetApeScale(float v)
            {
                SwingApexGiant.ApeScale = v;
            }

            /// <summary>
            /// Two derived heights from one scale: times 0.5 on all fours and times 0.8 standing.
            /// For example, 10 gives "5 m on all fours, 8 m stood".
            /// </summary>
            internal string FormatApeScale(float v)
            {
                return Mathf.RoundToInt(v * 0.5f).ToString() + " m on all fours, " + Mathf.RoundToInt(v * 0.8f).ToString() + " m stood";
            }

            internal float GetApeClimbK()
            {
                return SwingApexGiant.ApeClimbK;
            }

            internal void SetApeClimbK(float v)
            {
                SwingApexGiant.ApeClimbK = v;
            }

            /// <summary>
            /// A bare multiplier, like the shark's turn.
            /// </summary>
            internal string FormatApeClimbK(float v)
            {
                return "×" + v.ToString("0.00");
            }

            internal float GetEagleScale()
            {
                return SwingApexGiant.EagleScale;
            }

            internal void SetEagleScale(float v)
            {
                SwingApexGiant.EagleScale = v;
            }

            /// <summary>
            /// Multiplier against an eagle, to one decimal.
            /// </summary>
            internal string FormatEagleScale(float v)
            {
                return "×" + v.ToString("0.0") + " an eagle";
            }

            internal float GetCrocScale()
            {
                return SwingApexGiant.CrocScale;
            }

            internal void SetCrocScale(float v)
            {
                SwingApexGiant.CrocScale = v;
            }

            /// <summary>
            /// Scale times 3.8, rounded. For example, 5 gives 19, which shows as "19 m".
            /// </summary>
            internal string FormatCrocScale(float v)
            {
                return Mathf.RoundToInt(v * 3.8f).ToString() + " m";
            }

            internal float GetCatClingFor()
            {
                return SwingApexGiant.CatClingFor;
            }

            internal void SetCatClingFor(float v)
            {
                SwingApexGiant.CatClingFor = v;
            }

            /// <summary>
            /// Cling time in seconds, to one decimal.
            /// </summary>
            internal string FormatCatClingFor(float v)
            {
                return v.ToString("0.0") + " s on a face, then it slides";
            }

            internal float GetWallLeapK()
            {
                return SwingApexGiant.WallLeapK;
            }

            internal void SetWallLeapK(float v)
            {
                SwingApexGiant.WallLeapK = v;
            }

            /// <summary>
            /// The label names both the cat and the ape, so this one factor is presented as
            /// covering both wall leaps.
            /// </summary>
            internal string FormatWallLeapK(float v)
            {
                return "×" + v.ToString("0.00") + "  ·  the cat's and the ape's";
            }

            internal float GetPaceK()
            {
                return SwingApexGiant.PaceK;
            }

            internal void SetPaceK(float v)
            {
                SwingApexGiant.PaceK = v;
            }

            /// <summary>
            /// Multiplies v by three fixed base speeds, 22, 15 and 8 m/s, and rounds each one. For
            /// example, 1.25 gives 27.5 -&gt; 28 (even on a half), 18.75 -&gt; 19 and 10, so the
            /// label reads "×1.25  ·  a 5× lion 28 m/s, a bear 19, an elephant 10".
            /// </summary>
            internal string FormatPaceK(float v)
            {
                return "×" + v.ToString("0.00") + "  ·  a 5× lion " + Mathf.RoundToInt(22f * v).ToString() + " m/s, a bear " + Mathf.RoundToInt(15f * v).ToString() + ", an elephant " + Mathf.RoundToInt(8f * v).ToString();
            }

            internal float GetLeapK()
            {
                return SwingApexGiant.LeapK;
            }

            internal void SetLeapK(float v)
            {
                SwingApexGiant.LeapK = v;
            }

            /// <summary>
            /// Two heights-of-itself figures: 1.6 times v and 0.6 times v, to one decimal. For
            /// example, 1.5 gives "a lion 2.4 of its heights, a bear 0.9".
            /// </summary>
            internal string FormatLeapK(float v)
            {
                return "×" + v.ToString("0.00") + "  ·  a lion " + (1.6f * v).ToString("0.0") + " of its heights, a bear " + (0.6f * v).ToString("0.0");
            }

            internal float GetCrocJump()
            {
                return SwingApexGiant.CrocJump;
            }

            internal void SetCrocJump(float v)
            {
                SwingApexGiant.CrocJump = v;
            }

            /// <summary>
            /// Printed to two decimals as is. The label's note about bigger sizes is text only and
            /// involves no arithmetic here.
            /// </summary>
            internal string FormatCrocJump(float v)
            {
                return v.ToString("0.00") + " of its height at 5×  ·  less for its size bigger";
            }

            internal float GetCrocSwim()
            {
                return SwingApexGiant.CrocSwim;
            }

            internal void SetCrocSwim(float v)
            {
                SwingApexGiant.CrocSwim = v;
            }

            /// <summary>
            /// One decimal of m/s, labelled for the 5× size.
            /// </summary>
            internal string FormatCrocSwim(float v)
            {
                return v.ToString("0.0") + " m/s at 5×";
            }

            internal float GetCrocDiveRate()
            {
                return SwingApexGiant.CrocDiveRate;
            }

            internal void SetCrocDiveRate(float v)
            {
                SwingApexGiant.CrocDiveRate = v;
            }

            /// <summary>
            /// Dive rate to one decimal, with the fixed bumper hint.
            /// </summary>
            internal string FormatCrocDiveRate(float v)
            {
                return v.ToString("0.0") + " m/s down or up at 5×  ·  RB / LB";
            }

            internal float GetSnakeClimbK()
            {
                return SwingApexGiant.SnakeClimbK;
            }

            internal void SetSnakeClimbK(float v)
            {
                SwingApexGiant.SnakeClimbK = v;
            }

            /// <summary>
            /// This label depends on the current snake length as well as on v, so changing the
            /// length setting changes the speed shown here.
            /// </summary>
            internal string FormatSnakeClimbK(float v)
            {
                // The length over 3.6 is clamped to the range 1 to 16. Lengths of 3.6 m or less
                // count as 1, and lengths of 57.6 m or more count as 16.
                float sizeK = Mathf.Clamp(SwingApexGiant.SnakeLength / 3.6f, 1f, 16f);
                // Speed grows with the square root of that size ratio. A 24 m snake gives 6.667
                // and about 6.3 m/s at v 1. A clamped 1 gives about 2.4 m/s, and a clamped 16
                // gives about 9.7 m/s.
                float climbSpeed = 5.029586f * Mathf.Sqrt(sizeK / 6.67f) * 1.25f * v;
                return "×" + v.ToString("0.00") + "  ·  " + climbSpeed.ToString("0.0") + " m/s up a face";
            }

            internal float GetWildMost()
            {
                return SwingApexBeasts.WildMost;
            }

            /// <summary>
            /// Rounded to a whole count before storing.
            /// </summary>
            internal void SetWildMost(float v)
            {
                SwingApexBeasts.WildMost = Mathf.RoundToInt(v);
            }

            internal string FormatWildMost(float v)
            {
                return Mathf.RoundToInt(v).ToString() + "  ·  roofs and water";
            }

            internal float GetToughness()
            {
                return SwingApexGiant.Toughness;
            }

            internal void SetToughness(float v)
            {
                SwingApexGiant.Toughness = v;
            }

            /// <summary>
            /// Format "0.#" drops a trailing zero. 2 reads "×2 his wounds to kill", and 1.5 reads
            /// "×1.5 ...".
            /// </summary>
            internal string FormatToughness(float v)
            {
                return "×" + v.ToString("0.#") + " his wounds to kill";
            }

            internal float GetStars()
            {
                return SwingApexGiant.Stars;
            }

            /// <summary>
            /// Stars are stored as a whole number, rounded from the slider.
            /// </summary>
            internal void SetStars(float v)
            {
                SwingApexGiant.Stars = Mathf.RoundToInt(v);
            }

            /// <summary>
            /// A rounded count of zero or less reads "nothing". Otherwise the label gives the whole
            /// count.
            /// </summary>
            internal string FormatStars(float v)
            {
                int stars = Mathf.RoundToInt(v);
                if (stars > 0)
                {
                    return stars.ToString() + " star(s)";
                }
                return "nothing";
            }

            /// <summary>
            /// The camera labels come without a getter or setter here. The value shown is a
            /// multiplier on his own camera's distance.
            /// </summary>
            internal string FormatCameraDistance(float v)
            {
                return "×" + v.ToString("0.0") + " his own camera's distance";
            }

            /// <summary>
            /// Height offset in metres, to one decimal.
            /// </summary>
            internal string FormatCameraHeight(float v)
            {
                return v.ToString("0.0") + " m higher";
            }

            /// <summary>
            /// Rounded to whole degrees with a plus sign in front. For example, 12.6 gives "+13°".
            /// </summary>
            internal string FormatCameraPitch(float v)
            {
                return "+" + Mathf.RoundToInt(v).ToString() + "°";
            }

            internal float GetMegalodonCount()
            {
                return SwingApexMegalodons.Count;
            }

            /// <summary>
            /// Rounded to a whole number of megalodons.
            /// </summary>
            internal void SetMegalodonCount(float v)
            {
                SwingApexMegalodons.Count = Mathf.RoundToInt(v);
            }

            internal string FormatMegalodonCount(float v)
            {
                return Mathf.RoundToInt(v).ToString() + "  ·  MEGAS on his wheel";
            }

            internal float GetMegalodonScale()
            {
                return SwingApexMegalodons.Scale;
            }

            internal void SetMegalodonScale(float v)
            {
                SwingApexMegalodons.Scale = v;
            }

            /// <summary>
            /// Same times-7.15 metres conversion as the shark scale. For example, 2 gives 14.3,
            /// which shows as "14 m".
            /// </summary>
            internal string FormatMegalodonScale(float v)
            {
                return Mathf.RoundToInt(v * 7.15f).ToString() + " m";
            }

            /// <summary>
            /// The stored FX version is one more than the menu's index. Version 1 reads as index 0,
            /// and version 2 as index 1.
            /// </summary>
            internal int GetFxVersion()
            {
                return SwingFx.Version - 1;
            }

            /// <summary>
            /// Adds the one back, so index 0 stores Version 1. Get and set are exact inverses.
            /// </summary>
            internal void SetFxVersion(int v)
            {
                SwingFx.Version = v + 1;
            }

            internal bool GetFxOn()
            {
                return SwingFx.On;
            }

            internal void SetFxOn(bool v)
            {
                SwingFx.On = v;
            }

            internal float GetFxBudget()
            {
                return SwingFx.Budget;
            }

            /// <summary>
            /// The budget is stored as a whole number.
            /// </summary>
            internal void SetFxBudget(float v)
            {
                SwingFx.Budget = Mathf.RoundToInt(v);
            }

            internal string FormatFxBudget(float v)
            {
                return Mathf.RoundToInt(v).ToString();
            }

            /// <summary>
            /// Takes no value. It reports the live FX count and the FX time in ms to two decimals,
            /// so the text follows the current load rather than a setting.
            /// </summary>
            internal string DescribeFxLoad()
            {
                return SwingFx.LiveCount.ToString() + "  ·  " + SwingFx.OwnMs.ToString("0.00") + " ms";
            }

            internal float GetFxRange()
            {
                return SwingFx.Range;
            }

            internal void SetFxRange(float v)
            {
                SwingFx.Range = v;
            }

            /// <summary>
            /// Range is rounded to whole metres for display only.
            /// </summary>
            internal string FormatFxRange(float v)
            {
                return Mathf.RoundToInt(v).ToString() + " m";
            }

            /// <summary>
            /// The flag maps to a two-entry choice: 0 means the old flames and 1 the new.
            /// </summary>
            internal int GetFlamesStyle()
            {
                return SwingFire.OldFlames ? 0 : 1;
            }

            /// <summary>
            /// Only index 0 sets the old style. Any other index clears the flag, and the getter
            /// then reads 1.
            /// </summary>
            internal void SetFlamesStyle(int v)
            {
                SwingFire.OldFlames = v == 0;
            }

            /// <summary>
            /// Same 0 = old, 1 = new mapping as the flames.
            /// </summary>
            internal int GetSmokeStyle()
            {
                return SwingFire.OldSmoke ? 0 : 1;
            }

            internal void SetSmokeStyle(int v)
            {
                SwingFire.OldSmoke = v == 0;
            }

            /// <summary>
            /// Same 0 = old, 1 = new mapping, here for the blast ball.
            /// </summary>
            internal int GetBlastBallStyle()
            {
                return SwingBlast.OldBall ? 0 : 1;
            }

            internal void SetBlastBallStyle(int v)
            {
                SwingBlast.OldBall = v == 0;
            }

            /// <summary>
            /// Same 0 = old, 1 = new mapping, for the blast parts.
            /// </summary>
            internal int GetBlastPartsStyle()
            {
                return SwingBlast.OldParts ? 0 : 1;
            }

            internal void SetBlastPartsStyle(int v)
            {
                SwingBlast.OldParts = v == 0;
            }

            internal float GetFireExposure()
            {
                return SwingPostFX.FireExposure;
            }

            internal void SetFireExposure(float v)
            {
                SwingPostFX.FireExposure = v;
            }

            /// <summary>
            /// One decimal with an "x" prefix. For example, 1.5 gives "x1.5".
            /// </summary>
            internal string FormatFireExposure(float v)
            {
                return "x" + v.ToString("0.0");
            }

            /// <summary>
            /// Mist is stored as a fraction and shown as a whole percent. A MistK of 0.347 reads as
            /// 35, so a write-back of that figure stores 0.35 and drops the finer part.
            /// </summary>
            internal float GetMistPercent()
            {
                return Mathf.Round(SwingFx.MistK * 100f);
            }

            /// <summary>
            /// Divides by 100 to turn the percent back into the stored fraction. For example, 40
            /// becomes 0.4.
            /// </summary>
            internal void SetMistPercent(float v)
            {
                SwingFx.MistK = v / 100f;
            }

            internal string FormatMistPercent(float v)
            {
                return Mathf.RoundToInt(v).ToString() + "%";
            }

            internal int GetGarmentMode()
            {
                return SwingGarments.Mode;
            }

            /// <summary>
            /// Only 0 and 1 are allowed. A request of 2 stores 1, and -1 stores 0.
            /// </summary>
            internal void SetGarmentMode(int v)
            {
                SwingGarments.Mode = Mathf.Clamp(v, 0, 1);
            }

            internal float GetGarmentSimCap()
            {
                return SwingGarments.SimCap;
            }

            /// <summary>
            /// The simulation cap is stored as a whole number.
            /// </summary>
            internal void SetGarmentSimCap(float v)
            {
                SwingGarments.SimCap = Mathf.RoundToInt(v);
            }

            /// <summary>
            /// Besides the cap, the label reads the live count being simulated and the time in ms,
            /// so it changes as the game runs.
            /// </summary>
            internal string FormatGarmentSimCap(float v)
            {
                return Mathf.RoundToInt(v).ToString() + " · " + SwingGarments.SimNow.ToString() + " now · " + SwingGarments.Ms.ToString("0.0") + " ms";
            }

            internal float GetGarmentSimSize()
            {
                return SwingGarments.SimSize;
            }

            /// <summary>
            /// The size is a fraction of height. It is stored as given, and the label turns it into
            /// a percent.
            /// </summary>
            internal void SetGarmentSimSize(float v)
            {
                SwingGarments.SimSize = v;
            }

            /// <summary>
            /// The fraction shows as a rounded percent. 0.75 gives "75% tall", followed by the live
            /// count of those asleep.
            /// </summary>
            internal string FormatGarmentSimSize(float v)
            {
                return Mathf.RoundToInt(v * 100f).ToString() + "% tall · " + SwingGarments.SleepNow.ToString() + " asleep";
            }

            internal float GetGarmentDetailCap()
            {
                return SwingGarments.DetailCap;
            }

            /// <summary>
            /// The detail cap is stored as a whole number.
            /// </summary>
            internal void SetGarmentDetailCap(float v)
            {
                SwingGarments.DetailCap = Mathf.RoundToInt(v);
            }

            /// <summary>
            /// The cap, followed by the live count now in detail.
            /// </summary>
            internal string FormatGarmentDetailCap(float v)
            {
                return Mathf.RoundToInt(v).ToString() + " · " + SwingGarments.DetailNow.ToString() + " now";
            }

            internal float GetGarmentDetailSize()
            {
                return SwingGarments.DetailSize;
            }

            internal void SetGarmentDetailSize(float v)
            {
                SwingGarments.DetailSize = v;
            }

            /// <summary>
            /// Unlike the sim size, this keeps one decimal of the percent. 0.125 gives "12.5%
            /// tall", and 0.5 gives "50% tall".
            /// </summary>
            internal string FormatGarmentDetailSize(float v)
            {
                return (v * 100f).ToString("0.#") + "% tall";
            }

            internal bool GetGiantVoiceOn()
            {
                return SwingGiantVoice.On;
            }

            internal void SetGiantVoiceOn(bool v)
            {
                SwingGiantVoice.On = v;
            }

            internal float GetApeVoiceDeeper()
            {
                return SwingGiantVoice.ApeDeeper;
            }

            internal void SetApeVoiceDeeper(float v)
            {
                SwingGiantVoice.ApeDeeper = v;
            }

            /// <summary>
            /// A minus sign is put in front of the positive amount, so 3 reads "-3.0 semitones".
            /// </summary>
            internal string FormatApeVoiceDeeper(float v)
            {
                return "-" + v.ToString("0.0") + " semitones  ·  his formants kept";
            }

            internal float GetApeVoiceSize()
            {
                return SwingGiantVoice.ApeSize;
            }

            internal void SetApeVoiceSize(float v)
            {
                SwingGiantVoice.ApeSize = v;
            }

            /// <summary>
            /// Two decimals, with a fixed description of what the value affects.
            /// </summary>
            internal string FormatApeVoiceSize(float v)
            {
                return v.ToString("0.00") + "  ·  the space round it and the chest under it";
            }

            internal float GetSnakeVoiceS()
            {
                return SwingGiantVoice.SnakeS;
            }

            internal void SetSnakeVoiceS(float v)
            {
                SwingGiantVoice.SnakeS = v;
            }

            /// <summary>
            /// Multiplier on length, to one decimal.
            /// </summary>
            internal string FormatSnakeVoiceS(float v)
            {
                return "×" + v.ToString("0.0") + " as long";
            }

            internal float GetSnakeHiss()
            {
                return SwingGiantVoice.SnakeHiss;
            }

            internal void SetSnakeHiss(float v)
            {
                SwingGiantVoice.SnakeHiss = v;
            }

            /// <summary>
            /// Two decimals, with a fixed description of where the hiss sits.
            /// </summary>
            internal string FormatSnakeHiss(float v)
            {
                return v.ToString("0.00") + "  ·  on its S's and under the line";
            }

            internal float GetSharkClearer()
            {
                return SwingGiantVoice.SharkClearer;
            }

            internal void SetSharkClearer(float v)
            {
                SwingGiantVoice.SharkClearer = v;
            }

            /// <summary>
            /// Maps 0 to 1 onto 480 Hz to 22000 Hz on a logarithmic scale. Equal steps of v
            /// multiply the frequency by the same ratio.
            /// </summary>
            internal string FormatSharkClearer(float v)
            {
                // Interpolates the natural logs, then exponentiates. v 0 gives 480, v 1 gives
                // 22000, and v 0.5 gives the geometric mean, about 3250 Hz. Mathf.Lerp clamps v to
                // the range 0 to 1, so values outside it show an endpoint.
                float cutoff = Mathf.Exp(Mathf.Lerp(Mathf.Log(480f), Mathf.Log(22000f), v));
                return v.ToString("0.00") + "  ·  " + Mathf.RoundToInt(cutoff).ToString() + " Hz (from above: 480)";
            }

            /// <summary>
            /// A read-only value with no setter here.
            /// </summary>
            internal float GetHearAs()
            {
                return SwingGiantVoice.HearAs;
            }

            /// <summary>
            /// Builds the story with the same false flag that is handed to DevHear, so the two
            /// arguments agree.
            /// </summary>
            internal void HearManStoryOff()
            {
                SwingGiantVoice.DevHear(false, SwingStoryApex.ManStory(false));
            }

            /// <summary>
            /// The same pairing with true for both arguments.
            /// </summary>
            internal void HearManStoryOn()
            {
                SwingGiantVoice.DevHear(true, SwingStoryApex.ManStory(true));
            }

            /// <summary>
            /// A button action that asks SwingRival to summon right away. It takes no value.
            /// </summary>
            internal void SummonRival()
            {
                SwingRival.SummonNow();
            }

            internal float GetVillainHard()
            {
                return SwingRival.VillainHard;
            }

            internal void SetVillainHard(float v)
            {
                SwingRival.VillainHard = v;
            }

            /// <summary>
            /// Two decimals, with a fixed description of what the multiplier scales.
            /// </summary>
            internal string FormatVillainHard(float v)
            {
                return "×" + v.ToString("0.00") + "  ·  his tells, his breaths, his blows, his animals";
            }

            internal float GetVillainHealth()
            {
                return SwingRival.VillainHealth;
            }

            internal void SetVillainHealth(float v)
            {
                SwingRival.VillainHealth = v;
            }

            /// <summary>
            /// Two derived figures: the health against a man's, taken as v / 6, and the rounds
            /// needed to deplete it.
            /// </summary>
            internal string FormatVillainHealth(float v)
            {
                // Divides the health by one bullet's damage at the LooseW scale and rounds up,
                // since a part-round still needs a whole shot. For example, if that damage were 4
                // and v 30, 7.5 rounds up to 8.
                int rounds = Mathf.CeilToInt(v / SwingRival.BulletDamageOnRivalScale(LooseW));
                // Format "0.#" on v / 6 means 30 reads "×5 a man's" and 9 reads "×1.5 a man's".
                return "×" + (v / 6f).ToString("0.#") + " a man's  ·  ~" + rounds.ToString() + " rifle rounds";
            }

            internal float GetVillainAnimals()
            {
                return SwingRival.VillainAnimals;
            }

            /// <summary>
            /// Rounded to a whole count before storing.
            /// </summary>
            internal void SetVillainAnimals(float v)
            {
                SwingRival.VillainAnimals = Mathf.RoundToInt(v);
            }

            /// <summary>
            /// Rounded the same way as the setter, so the label shows the stored count.
            /// </summary>
            internal string FormatVillainAnimals(float v)
            {
                return Mathf.RoundToInt(v).ToString() + "  ·  his spray and his slam's snakes";
            }

            /// <summary>
            /// The rival's ability toggles that follow are plain pass-through flags, one per
            /// ability.
            /// </summary>
            internal bool GetRivalMayFly()
            {
                return SwingRival.MayFly;
            }

            internal void SetRivalMayFly(bool v)
            {
                SwingRival.MayFly = v;
            }

            internal bool GetRivalMayClimb()
            {
                return SwingRival.MayClimb;
            }

            internal void SetRivalMayClimb(bool v)
            {
                SwingRival.MayClimb = v;
            }

            internal bool GetRivalMaySwing()
            {
                return SwingRival.MaySwing;
            }

            internal void SetRivalMaySwing(bool v)
            {
                SwingRival.MaySwing = v;
            }

            internal bool GetRivalMaySpray()
            {
                return SwingRival.MaySpray;
            }

            internal void SetRivalMaySpray(bool v)
            {
                SwingRival.MaySpray = v;
            }

            internal bool GetRivalMaySlam()
            {
                return SwingRival.MaySlam;
            }

            internal void SetRivalMaySlam(bool v)
            {
                SwingRival.MaySlam = v;
            }

            internal bool GetRivalMayChange()
            {
                return SwingRival.MayChange;
            }

            internal void SetRivalMayChange(bool v)
            {
                SwingRival.MayChange = v;
            }

            internal bool GetRivalMayMegas()
            {
                return SwingRival.MayMegas;
            }

            internal void SetRivalMayMegas(bool v)
            {
                SwingRival.MayMegas = v;
            }

            internal bool GetMusicOn()
            {
                return SwingMusic.On;
            }

            internal void SetMusicOn(bool v)
            {
                SwingMusic.On = v;
            }

            internal float GetMusicTrimDb()
            {
                return SwingMusic.TrimDb;
            }

            /// <summary>
            /// Written as given. No format method for this value appears here.
            /// </summary>
            internal void SetMusicTrimDb(float v)
            {
                SwingMusic.TrimDb = v;
            }

            internal float GetMusicUnderTvDb()
            {
                return SwingMusic.UnderTvDb;
            }

            internal void SetMusicUnderTvDb(float v)
            {
                SwingMusic.UnderTvDb = v;
            }

            internal bool GetMusicShowNames()
            {
                return SwingMusic.ShowNames;
            }

            internal void SetMusicShowNames(bool v)
            {
                SwingMusic.ShowNames = v;
            }

            /// <summary>
            /// AudioListener.volume is Unity's global volume from 0 to 1. Here it is shown as a
            /// whole percent, so 0.8 reads 80.
            /// </summary>
            internal float GetMasterVolume()
            {
                return Mathf.Round(AudioListener.volume * 100f);
            }

            /// <summary>
            /// Divides by 100 back to Unity's 0 to 1 range. For example, 65 becomes 0.65.
            /// </summary>
            internal void SetMasterVolume(float v)
            {
                AudioListener.volume = v / 100f;
            }

            /// <summary>
            /// Uses ToString with no format, so it relies on the value already being whole. The
            /// getter's Mathf.Round gives that for values it reads.
            /// </summary>
            internal string FormatMasterVolume(float v)
            {
                return v.ToString() + "%";
            }

            internal float GetMoralityRecord()
            {
                return SwingMorality.Record;
            }

            /// <summary>
            /// Writes through SwingMorality.SetRecord rather than assigning the field directly.
            /// </summary>
            internal void SetMoralityRecord(float v)
            {
                SwingMorality.SetRecord(v);
            }

            /// <summary>
            /// The sign is only added for zero and up, because negative numbers already print their
            /// own minus. 0.42 gives the standing text then "  +42", and -0.1 gives "  -10".
            /// </summary>
            internal string FormatMoralityRecord(float v)
            {
                return SwingMorality.StandingOf(v) + (v >= 0f ? "  +" : "  ") + Mathf.RoundToInt(v * 100f).ToString();
            }

            /// <summary>
            /// The button text follows SwingPathRecorder's state. While recording it shows the
            /// elapsed clock and offers a stop. Otherwise it offers a start.
            /// </summary>
            internal string DescribeRecordButton()
            {
                if (SwingPathRecorder.Recording)
                {
                    return "REC " + SwingSettingsMenu.Clock(SwingPathRecorder.Elapsed) + "  ·  STOP";
                }
                return "START";
            }

            /// <summary>
            /// With a last file known, the label names its length through Clock. If LastFile is
            /// null, it falls back to the newest recording.
            /// </summary>
            internal string DescribeOpenButton()
            {
                if (SwingPathRecorder.LastFile != null)
                {
                    return "OPEN " + SwingSettingsMenu.Clock(SwingPathRecorder.LastSeconds) + " IN CAMERA";
                }
                return "OPEN THE NEWEST IN CAMERA";
            }

            /// <summary>
            /// Chooses the same length-or-newest wording as the open button. Both texts then get
            /// the same export folder appended.
            /// </summary>
            internal string DescribeExportButton()
            {
                string what = SwingPathRecorder.LastFile != null
                    ? "EXPORT " + SwingSettingsMenu.Clock(SwingPathRecorder.LastSeconds)
                    : "EXPORT THE NEWEST";
                return what + "  ·  ~/Movies/SWING";
            }

            internal bool GetCompassStrip()
            {
                return SwingCompass.StripOn;
            }

            internal void SetCompassStrip(bool v)
            {
                SwingCompass.StripOn = v;
            }

            /// <summary>
            /// The UI scale is stored as a factor and shown as a whole percent. A scale of 1.25
            /// reads 125.
            /// </summary>
            internal float GetUiScale()
            {
                return Mathf.Round(SwingUI.Scale * 100f);
            }

            /// <summary>
            /// Divides by 100 back to the factor. For example, 90 becomes 0.9.
            /// </summary>
            internal void SetUiScale(float v)
            {
                SwingUI.Scale = v / 100f;
            }

            /// <summary>
            /// Format "0" prints the percent without decimals.
            /// </summary>
            internal string FormatUiScale(float v)
            {
                return v.ToString("0") + "%";
            }

            internal bool GetCompassLine()
            {
                return SwingCompass.LineOn;
            }

            internal void SetCompassLine(bool v)
            {
                SwingCompass.LineOn = v;
            }

            internal bool GetRadarShown()
            {
                return SwingRadar.Shown;
            }

            internal void SetRadarShown(bool v)
            {
                SwingRadar.Shown = v;
            }

            internal bool GetSpeedoShown()
            {
                return SwingRadar.SpeedoShown;
            }

            internal void SetSpeedoShown(bool v)
            {
                SwingRadar.SpeedoShown = v;
            }

            internal bool GetRouteArrowsShown()
            {
                return SwingRouteArrows.Shown;
            }

            internal void SetRouteArrowsShown(bool v)
            {
                SwingRouteArrows.Shown = v;
            }

            internal bool GetWheelNoir()
            {
                return SwingWheelNoir.On;
            }

            internal void SetWheelNoir(bool v)
            {
                SwingWheelNoir.On = v;
            }

            /// <summary>
            /// This flag lives on the menu class itself rather than on a separate system.
            /// </summary>
            internal bool GetNoirMap()
            {
                return SwingSettingsMenu.NoirMap;
            }

            internal void SetNoirMap(bool v)
            {
                SwingSettingsMenu.NoirMap = v;
            }

            internal bool GetMarkerPlaces()
            {
                return SwingMarker.Places;
            }

            internal void SetMarkerPlaces(bool v)
            {
                SwingMarker.Places = v;
            }

            internal bool GetMarkerMinor()
            {
                return SwingMarker.Minor;
            }

            internal void SetMarkerMinor(bool v)
            {
                SwingMarker.Minor = v;
            }

            internal bool GetMarkerDistances()
            {
                return SwingMarker.Distances;
            }

            internal void SetMarkerDistances(bool v)
            {
                SwingMarker.Distances = v;
            }

            internal float GetMarkerRange()
            {
                return SwingMarker.Range;
            }

            internal void SetMarkerRange(float v)
            {
                SwingMarker.Range = v;
            }

            /// <summary>
            /// Defers to SwingType.Metres for the text, so the range reads the same as the other
            /// distances that call uses.
            /// </summary>
            internal string FormatMarkerRange(float v)
            {
                return SwingType.Metres(v);
            }

            internal bool GetGoalsShown()
            {
                return SwingGoals.Shown;
            }

            internal void SetGoalsShown(bool v)
            {
                SwingGoals.Shown = v;
            }

            internal bool GetMoralityShown()
            {
                return SwingMorality.Shown;
            }

            internal void SetMoralityShown(bool v)
            {
                SwingMorality.Shown = v;
            }

            internal bool GetReticleShown()
            {
                return SwingReticle.Shown;
            }

            internal void SetReticleShown(bool v)
            {
                SwingReticle.Shown = v;
            }

            /// <summary>
            /// Stored as a factor and shown as a whole percent, the same as the UI scale.
            /// </summary>
            internal float GetReticleSize()
            {
                return Mathf.Round(SwingReticle.SizeK * 100f);
            }

            /// <summary>
            /// Divides by 100 back to the factor. For example, 150 becomes 1.5.
            /// </summary>
            internal void SetReticleSize(float v)
            {
                SwingReticle.SizeK = v / 100f;
            }

            internal string FormatReticleSize(float v)
            {
                return v.ToString("0") + "%";
            }

            internal bool GetHudTips()
            {
                return SwingHud.Tips;
            }

            internal void SetHudTips(bool v)
            {
                SwingHud.Tips = v;
            }

            internal bool GetFlowCounter()
            {
                return SwingFlowHud.Counter;
            }

            internal void SetFlowCounter(bool v)
            {
                SwingFlowHud.Counter = v;
            }

            internal bool GetImpactFlashShown()
            {
                return SwingImpactFlash.Shown;
            }

            internal void SetImpactFlashShown(bool v)
            {
                SwingImpactFlash.Shown = v;
            }

            /// <summary>
            /// A shared label for percent settings. Mathf.Round sends halves to the even neighbour,
            /// so 12.5 shows "12%" and 13.5 shows "14%".
            /// </summary>
            internal string FormatRoundedPercent(float v)
            {
                return Mathf.Round(v).ToString() + "%";
            }

            internal bool GetBoatCamInvertX()
            {
                return SwingBoats.CamInvertX;
            }

            internal void SetBoatCamInvertX(bool v)
            {
                SwingBoats.CamInvertX = v;
            }

            internal bool GetIntroCutsceneOn()
            {
                return SwingIntroCutscene.On;
            }

            internal void SetIntroCutsceneOn(bool v)
            {
                SwingIntroCutscene.On = v;
            }

            internal bool GetHurtEachOther()
            {
                return SwingNet.HurtEachOther;
            }

            internal void SetHurtEachOther(bool v)
            {
                SwingNet.HurtEachOther = v;
            }

            /// <summary>
            /// A plain pass-through flag for the player motor's continuous physics option.
            /// </summary>
            internal bool GetContinuousPhysics()
            {
                return SwingPlayerMotor.ContinuousPhysics;
            }

            internal void SetContinuousPhysics(bool v)
            {
                SwingPlayerMotor.ContinuousPhysics = v;
            }

            internal bool GetWebClimbOn()
            {
                return SwingWebSystem.ClimbOn;
            }

            internal void SetWebClimbOn(bool v)
            {
                SwingWebSystem.ClimbOn = v;
            }

            /// <summary>
            /// The climb style is chosen by number. The getter widens the stored value to float for
            /// the slider.
            /// </summary>
            internal float GetClimbStyle()
            {
                return SwingProceduralRig.ClimbStyle;
            }

            /// <summary>
            /// Rounded to a whole style number before storing, so a slider value of 1.6 picks style
            /// 2.
            /// </summary>
            internal void SetClimbStyle(float v)
            {
                SwingProceduralRig.ClimbStyle = Mathf.RoundToInt(v);
            }
        }
    }
}
