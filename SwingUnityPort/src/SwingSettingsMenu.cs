/*
 * Builds several groups of settings rows and answers outside queries about them. Each row is wired
 * to closures that read and write live game state held elsewhere: lab dials, the apex story's cfg,
 * the cape's statics and the camera's medium view. The rows all land in the shared _rows list.
 * AnimalRows reads that list's last entry right after each add, ClothTab rescans it to retag rows,
 * and LabHasRow searches it on the static Instance. For that reason, ClothTab must run after the
 * cape and parachute rows exist, and LabHasRow only answers once that instance's _built flag is
 * set.
 */
using System;
using System.Collections.Generic;
using Unity.Profiling;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>The settings menu's rows: the animal lab's entry, the animal
    /// forms' dials, the apex story's tuning, the cape and the camera's
    /// medium view.</summary>
    public sealed partial class SwingSettingsMenu : MonoBehaviour
    {
        /// <summary>The animal form pages: each page's group and the form
        /// whose dials it lists.</summary>
        private static readonly string[,] AnimalTabs = {
            { "animals · ape", "ape" },
            { "animals · lion", "quad" },
            { "animals · giant spider", "spider" },
            { "animals · great white shark", "fish" },
            { "animals · rhino", "rhino" },
        };

        private static readonly Color CHome = new Color(0.45f, 1f, 0.6f, 1f);
        private static readonly Color CRide = new Color(0.5f, 0.8f, 1f, 1f);
        private static readonly HashSet<string> _edgePlaces;
        public static bool NoirMap;
        private static readonly Color NWater;
        private static readonly Color NRule;
        private static readonly Color NRead;
        private static readonly Color NMapInk;

        private const float NHeadH = 82f;
        private const float NFootH = 54f;
        /// <summary>The open settings panel's width.</summary>
        private const float NPanelW = 360f;

        private bool _noirPass;
        private GUIStyle _nStyle;

        private const string RealGroup = "real";

        private bool _rOnDoor;
        private bool _rInRows;
        private float _rScroll;
        private float _rScrollTo;
        private Row _rDrag;
        private float _rDragX0;
        private float _rDragX1;
        private Vector2 _rMouseWas;
        private bool _rListsRoom;
        private static readonly string[] ScreenNames;
        private static readonly string[] FrameNames;
        private static readonly int[] FrameRates;
        private static readonly string[] QualityNames;
        private const int QLow = 0;
        private const int QMed = 1;
        private const int QHigh = 2;
        private const int QCustom = 3;
        private bool _qLoaded;
        private bool _qApplying;
        private Row _rRender;
        private Row _rShadow;
        private Row _rQuality;
        private Row _rVsync;
        private Row _rFrame;
        private Row _rScreen;
        private Row _rRes;
        private static readonly (string, float, float)[] QualityExtras;
        private int _keepMode;
        private int _keepW;
        private int _keepH;
        /// <summary>
        /// These three keys spell out PrefPrefix, then RealGroup, then a name, by hand. Changing
        /// either constant leaves these keys on the old spelling, so keep them in step.
        /// </summary>
        private const string ModeKey = "swingCfg.real.screen mode";
        private const string WKey = "swingCfg.real.resolution w";
        private const string HKey = "swingCfg.real.resolution h";
        private bool _askOn;
        private string _askTitle2;
        private string _askSub2;
        private string _askYesW;
        private string _askNoW;
        private Action _askYes;
        private Action _askNo;
        private int _askSel;
        private float _askLeft;
        private Rect _askYesR;
        private Rect _askNoR;
        private static readonly Color InkOff;
        private Rect _pPrev;
        private Rect _pNext;
        private bool _pRead;
        private bool _pOpen;
        private int _pCtx;
        private int _pPage;
        private string _pLoaded;
        private Texture2D _pTex;
        private Rect _pImg;
        private Rect _pNav;
        private Rect _pBackR;
        private Rect _pPrevR;
        private Rect _pNextR;
        private bool _pHasNav;
        private const float U = 6.76f;
        private const string PrefPrefix = "swingCfg.";
        private static readonly string[,] Groups;
        private static bool _door;
        private static bool _doorRead;
        private int _sel;
        private bool _closeRequested;
        private Vector2 _scroll;
        private bool _open;
        private bool _built;
        private bool _mapOpen;
        private bool _prevMap;
        private string _toast;
        private float _toastT;
        private SwingPlayerMotor motor;
        private SwingProceduralRig rig;
        private SwingWebSystem web;
        private SwingWebThrow webThrow;
        private SwingWallContacts contacts;
        private SwingCameraRig cam;
        private SwingInput input;
        private SwingPostFX postfx;
        private SwingTimeOfDay tod;
        private static readonly (float, string)[] TodMarks;
        private float _repT;
        private int _rep;
        private int _navX;
        private int _navY;
        private bool _doorRequested;
        private bool _prevY;
        private bool _prevStart;
        private bool _prevA;
        private bool _prevB;
        private bool _prevLB;
        private bool _prevRB;
        private Vector2 _prevNav;
        private float _fps;
        private int _statLights;
        private int _statRenderers;
        private int _statBaked;
        private bool _roomWas;
        private bool _armyQuiet;
        private GUIStyle _armyStyle;
        private static readonly string[] ArmyArranged;
        private const int PrefVersion = 3;
        private List<Row> _visible;
        private string _visGroup;
        private bool _visDev;
        private bool _visRoom;
        private int _rowsBuilt;
        private bool _mapSat;
        private float _mapWheel;
        private float _mapTrig;
        private Vector2 _mapStick;
        private bool _mapToggle;
        private bool _mapPressing;
        private bool _mapDragging;
        private Vector2 _mapDownAt;
        private Vector2 _mapDownCenter;
        private bool _prevMapRB;
        private bool _prevMapT;
        private const float MapZoomMax = 10f;
        private static readonly Color CPanel;
        private static readonly Color CBorder;
        private static readonly Color CText;
        private static readonly Color CTitle;
        private static readonly Color CHint;
        private static readonly Color CCyan;
        private static readonly Color CTab;
        private static readonly Color CTabEdge;
        private static readonly Color CChaosBg;
        private static readonly Color CChaosTx;
        private static readonly Color CChaosEd;
        private static readonly Color CRed;
        private static readonly Color CRedEdge;
        private static readonly Color CLabel;
        private static readonly Color CLabelSel;
        private static readonly Color CSelBg;
        private static readonly Color CSelEdge;
        private static readonly Color CHoverBg;
        private static readonly Color CToastBg;
        private static readonly Color CTrack;
        private static readonly Color CMapDim;
        private static readonly Color CStation;
        private static readonly Color CPeer;
        private static readonly Color CWaypoint;
        private static readonly Color CWarehouse;
        private static readonly Color32 CDam;
        private static readonly Color32 CRock;
        private static readonly Color32 CZoo;
        private static readonly Color32 CCourse;
        private static readonly Color32 CRange;
        private static readonly Color32 CMarina;
        private static readonly Color32 CCarrier;
        private Vector2 _lastClickPos;
        private bool _skyTried;
        private int _mapNav;
        private bool _mapTravel;
        private bool _mapClear;
        private bool _mapWarp;
        private bool _prevMapUp;
        private bool _prevMapDown;
        private bool _prevMapX;
        private bool _prevMapY;
        private bool _prevMapB;
        private int _mapTab;
        private bool _mapEnter;
        private bool _prevMapL;
        private bool _prevMapR;
        private float _mapNavNext;
        private const float MapNavDelay = 0.4f;
        private const float MapNavRepeat = 0.07f;
        private const float LooseW = 34f;
        private const float LooseH = 25.5f;
        private bool _mapTurned;
        private bool _mapNorthUp;
        private Vector2 _mapPivot;
        private bool _layersOpen;
        private bool _layTraffic;
        private bool _layCrime;
        private Drop _drop;
        private Rect _dropPanel;
        private float _dropScroll;
        private float _dropMax;
        private Font _monoStylesFont;
        private Font _mono;
        private ProfilerRecorder _recBatches;
        private ProfilerRecorder _recTris;
        private SwingCityGenerator _statGen;
        private string _fpsLine1;
        private string _fpsLine2;
        private string _fpsLine3;
        private string _fpsLine4;
        private string _fpsLine5;
        private bool _fpsKey3d;
        private GUIStyle _hintStyle;
        private float _hintH;
        private string _hintWas;
        private Font _measuredWith;
        private static readonly string[] ChaosModes;
        private static readonly string[,] Cats;
        private const string RoomAbout = "What this room has set. Whoever made the room chose it, and it is the same for everyone in it.";
        private static readonly Line[] Table;

        /// <summary>The row that opens the animal lab, closing this menu and
        /// resuming play first; a lab that cannot open says why.</summary>
        private void LabRows(string g)
        {
            // The check comes before anything else runs. If SwingAnimalLab.CanOpen refuses, its
            // reason shows as a three-second villain-coloured toast, and the menu stays open with
            // the game still paused.
            A(g, "animal lab: dial the giant forms live", "OPEN", () =>
            {
                string why;
                if (!SwingAnimalLab.CanOpen(out why))
                {
                    SwingToast.Say(why, SwingUI.VillainC, 3f);
                    return;
                }
                // Only after a passing check does the menu close and play resume, and then the lab
                // opens. That order matches the row's summary, so the lab never opens with this
                // menu still up.
                SetOpen(false);
                SwingPauseMenu.Resume();
                SwingAnimalLab.Open();
            });
        }

        /// <summary>The animal forms' pages: each form's dials as rows, a
        /// dial with named choices as a choice row. A label that repeats on
        /// a page carries its dial's path. These rows are not saved.</summary>
        private void AnimalRows()
        {
            // One dial list is reused across every tab, sized for 64 to start so that a typical
            // page needs no regrowth. DialsOf is handed the same list for each form.
            var dials = new List<SwingAnimalLab.Dial>(64);
            var seen = new HashSet<string>();
            for (int t = 0; t < AnimalTabs.GetLength(0); t++)
            {
                string group = AnimalTabs[t, 0];
                SwingAnimalLab.DialsOf(AnimalTabs[t, 1], dials);
                // The repeat check is per page: a label that appears on two different forms stays
                // plain on both. Only a repeat within one form's page is changed.
                seen.Clear();
                foreach (var dial in dials)
                {
                    var d = dial;
                    // The key is the lowercased section, a " · " separator, then the label as
                    // given. For example, section "Legs" with label "reach" gives "legs · reach",
                    // and a dial with an empty or null section keeps only its label.
                    string key = (string.IsNullOrEmpty(d.section) ? "" : d.section.ToLowerInvariant() + " · ") + d.label;
                    // The first dial to claim a key keeps it; each later one is suffixed with its
                    // own path, e.g. "legs · reach (some.path)". Only the unsuffixed key is
                    // recorded in seen.
                    if (!seen.Add(key)) key = key + " (" + d.path + ")";
                    // A dial needs at least two names to become a choice row. A null list or a
                    // single name falls through to the numeric row with the dial's min, max and
                    // step.
                    if (d.names != null && d.names.Length > 1)
                    {
                        // The getter rounds the dial's value and clamps it to a valid name index.
                        // With three names and a value of 2.7, rounding gives 3 and the clamp
                        // returns 2, the last name. A negative value shows as the first name.
                        G(group, key, d.names,
                            () => Mathf.Clamp(Mathf.RoundToInt(d.Value), 0, d.names.Length - 1),
                            v => { d.Set(v); SwingAnimalLab.Keep(d); });
                    }
                    else
                    {
                        // Both branches apply a change the same way: the dial is set first, then
                        // handed to SwingAnimalLab.Keep. Formatting defers to the dial's own Show.
                        V(group, key, d.min, d.max, d.step,
                            () => d.Value,
                            v => { d.Set(v); SwingAnimalLab.Keep(d); },
                            v => d.Show(v));
                    }
                    // This takes the last entry of _rows as the row just made for this dial, so
                    // the call above must leave its row at the end of the list. Marking it Unsaved
                    // is also what keeps LabHasRow from ever reporting it.
                    var row = _rows[_rows.Count - 1];
                    row.Unsaved = true;
                    // Only a dial that declares a default gets one; others keep whatever default
                    // the row had.
                    if (d.hasDef) row.Default = d.def;
                }
            }
        }

        /// <summary>Whether the rows exist yet.</summary>
        internal static bool LabRowsBuilt => Instance != null && Instance._built;

        /// <summary>Whether a saved dial row exists under "group.key".</summary>
        internal static bool LabHasRow(string groupKey)
        {
            // The lookup answers false, rather than throwing, when there is no instance, the rows
            // are not built yet, or the key is null or empty.
            if (Instance == null || !Instance._built || string.IsNullOrEmpty(groupKey)) return false;
            for (int i = 0; i < Instance._rows.Count; i++)
            {
                // A button is not a dial, and an unsaved row is not the
                // player's to hand out.
                var r = Instance._rows[i];
                // The match is an exact, case-sensitive comparison against Group + "." + Key, such
                // as "character.cape · stiffness". A row must be non-null, a non-button, Backed
                // and not Unsaved to count. That rules out every animal dial row, since AnimalRows
                // marks them all Unsaved.
                if (r == null || r.Type == RowType.Act || !r.Backed
                    || r.Unsaved || r.Group + "." + r.Key != groupKey) continue;
                // The scan is linear over all rows and stops at the first match, so duplicates of
                // the same key do not change the answer.
                return true;
            }
            return false;
        }

        /// <summary>
        /// Lays out the apex story's test buttons and tuning, all under "world", after the tower
        /// score rows. Every row is followed by Move("enemies"), and a value or toggle row also
        /// gets Def with its starting value first. A new row should keep that same Def-then-Move
        /// sequence.
        /// </summary>
        private void ApexTowerRows()
        {
            TowerScoreRows();
            // The button rows hand a story method straight over as the row's action. Pressing one
            // calls it at once, with no confirmation from this menu.
            A("world", "apex tower: the ape to the top", "TO THE TOP", SwingStoryApex.DevToTop);
            Move("enemies");
            T("world", "apex tower: the ape fights a man on it",
                () => SwingStoryApex.cfg.battle, v => SwingStoryApex.cfg.battle = v);
            Def(1f);
            Move("enemies");
            V("world", "apex tower: how hard it fights him", 0.2f, 2f, 0.05f,
                () => SwingStoryApex.cfg.fightStreak, v => SwingStoryApex.cfg.fightStreak = v, v => "×" + v.ToString("0.00"));
            Def(1f);
            Move("enemies");
            // The slider steps in fives, and the setter also rounds whatever value it receives to
            // a whole number. That way cfg.crownHarm never holds a fraction, and the label's int
            // cast shows it exactly; for example, 100 reads "100".
            V("world", "apex tower: damage on the crown that knocks it off", 20f, 400f, 5f,
                () => SwingStoryApex.cfg.crownHarm, v => SwingStoryApex.cfg.crownHarm = Mathf.Round(v), v => ((int)v).ToString());
            Def(100f);
            Move("enemies");
            T("world", "apex tower: the man talks in the fight (as the beast)",
                () => SwingStoryApex.cfg.fightTalk, v => SwingStoryApex.cfg.fightTalk = v);
            Def(1f);
            Move("enemies");
            // The format "0.00" after "×" gives a reading like "×0.80" for the starting 0.8. These
            // ToString calls use the current culture, so the decimal mark can show as a comma on
            // some systems.
            V("world", "apex tower: its hold left at HE'S HURT · GRAB ONTO HIM", 0.05f, 0.95f, 0.05f,
                () => SwingStoryApex.cfg.holdGrabFraction, v => SwingStoryApex.cfg.holdGrabFraction = v, v => "×" + v.ToString("0.00"));
            Def(0.8f);
            Move("enemies");
            A("world", "apex tower: its bar down to the grab now (the finish's lesson)", "TO THE GRAB", SwingStoryApex.DevToGrab);
            Move("enemies");
            A("world", "apex tower: beat this form (its bar full: the big fall)", "BEAT IT", SwingStoryApex.DevFillHarm);
            Move("enemies");
            T("world", "apex tower: roof: the reveal and the man's round",
                () => SwingStoryApex.cfg.farewell, v => SwingStoryApex.cfg.farewell = v);
            Def(0f);
            Move("enemies");
            A("world", "apex tower: end the man's round", "END IT", SwingStoryApex.DevEndMan);
            Move("enemies");
            // Counts such as sprays are shown by truncating to int, and with a step of 1 from 1 to
            // 8 the slider only lands on whole numbers. The setter stores v unrounded, unlike the
            // crown and megalodon damage rows.
            V("world", "apex tower: the man's sprays in his round", 1f, 8f, 1f,
                () => SwingStoryApex.cfg.manFarewellSprays, v => SwingStoryApex.cfg.manFarewellSprays = v, v => ((int)v).ToString());
            Def(4f);
            Move("enemies");
            V("world", "apex tower: his hurt that ends his round", 0.1f, 0.85f, 0.05f,
                () => SwingStoryApex.cfg.manFarewellHurt, v => SwingStoryApex.cfg.manFarewellHurt = v, v => "×" + v.ToString("0.00"));
            Def(0.4f);
            Move("enemies");
            // In the "0.0s" format the trailing s is copied as a literal, so the starting 0.6
            // reads "0.6s".
            V("world", "apex tower: round two's gaps between its moves", 0.3f, 1f, 0.05f,
                () => SwingStoryApex.cfg.farewellBeatGap, v => SwingStoryApex.cfg.farewellBeatGap = v, v => v.ToString("0.0s"));
            Def(0.6f);
            Move("enemies");
            T("world", "apex street: THE TOWER's Y starts at the street",
                () => SwingStoryApex.cfg.streetStandUp, v => SwingStoryApex.cfg.streetStandUp = v);
            Def(0f);
            Move("enemies");
            A("world", "apex street: the street now (while THE TOWER runs)", "THE STREET NOW", SwingStoryApex.DevToStreet);
            Move("enemies");
            A("world", "apex sewer: flooded gate checkpoint (while THE TOWER runs)", "FLOODED GATE NOW", SwingStoryApex.DevFloodGate);
            Move("enemies");
            A("world", "apex street: beat this form (its beating full)", "BEAT IT", SwingStoryApex.DevStreetBeat);
            Move("enemies");
            A("world", "apex street: end the man's round (the wolves round: down to the drop)", "END IT", SwingStoryApex.DevStreetEndMan);
            Move("enemies");
            A("world", "apex street: the wolf now (in the street)", "THE WOLF NOW", SwingStoryApex.DevToWolf);
            Move("enemies");
            V("world", "apex street: his health left when he drops as the elephant", 0.05f, 0.8f, 0.05f,
                () => SwingStoryApex.cfg.streetDropHurt, v => SwingStoryApex.cfg.streetDropHurt = v, v => "×" + v.ToString("0.00"));
            Def(0.35f);
            Move("enemies");
            V("world", "apex street: a form's beating, of his health", 0.05f, 0.4f, 0.01f,
                () => SwingStoryApex.cfg.streetBeat, v => SwingStoryApex.cfg.streetBeat = v, v => "×" + v.ToString("0.00"));
            Def(0.15f);
            Move("enemies");
            V("world", "apex street: the man's sprays in the cats round", 1f, 8f, 1f,
                () => SwingStoryApex.cfg.manCatchSprays, v => SwingStoryApex.cfg.manCatchSprays = v, v => ((int)v).ToString());
            Def(4f);
            Move("enemies");
            V("world", "apex street: his hurt that ends the cats round", 0.05f, 0.6f, 0.05f,
                () => SwingStoryApex.cfg.manCatchHurt, v => SwingStoryApex.cfg.manCatchHurt = v, v => "×" + v.ToString("0.00"));
            Def(0.2f);
            Move("enemies");
            V("world", "apex street: his animals alive at once", 1f, 16f, 1f,
                () => SwingStoryApex.cfg.streetMaxActive, v => SwingStoryApex.cfg.streetMaxActive = v, v => ((int)v).ToString());
            Def(6f);
            Move("enemies");
            T("world", "apex sea: THE TOWER's Y starts at the sea",
                () => SwingStoryApex.cfg.seaStandUp, v => SwingStoryApex.cfg.seaStandUp = v);
            Def(0f);
            Move("enemies");
            A("world", "apex sea: the sea now (him at the outfall, from anywhere)", "THE SEA NOW", SwingStoryApex.DevToSea);
            Move("enemies");
            A("world", "apex sea: bring him up (he comes up after you now)", "BRING HIM UP", SwingStoryApex.DevSeaBreach);
            Move("enemies");
            A("world", "apex sea: beat the megalodon (its bar full)", "BEAT IT", SwingStoryApex.DevSeaBeat);
            Move("enemies");
            V("world", "apex sea: damage from off it that beats it", 20f, 400f, 5f,
                () => SwingStoryApex.cfg.megalodonOffHarm, v => SwingStoryApex.cfg.megalodonOffHarm = Mathf.Round(v), v => ((int)v).ToString());
            Def(100f);
            Move("enemies");
            V("world", "apex sea: its pace round the 8", 6f, 20f, 0.5f,
                () => SwingStoryApex.cfg.megalodonSpeed, v => SwingStoryApex.cfg.megalodonSpeed = v, v => v.ToString("0.0"));
            Def(11f);
            Move("enemies");
            // The m is likewise literal text after the truncated number, so the starting 150 reads
            // "150m".
            V("world", "apex sea: how near a man on the water brings it up", 60f, 300f, 10f,
                () => SwingStoryApex.cfg.assaultSense, v => SwingStoryApex.cfg.assaultSense = v, v => ((int)v).ToString() + "m");
            Def(150f);
            Move("enemies");
            V("world", "apex sea: its size (next made)", 2f, 5f, 0.1f,
                () => SwingStoryApex.cfg.megalodonScale, v => SwingStoryApex.cfg.megalodonScale = v, v => "×" + v.ToString("0.0"));
            Def(3.2f);
            Move("enemies");
            A("world", "the turn: THE BLAST now (inside the dam, while THE TURN runs)", "THE BLAST NOW", SwingStoryTurn.DevBlast);
            Move("enemies");
        }

        /// <summary>The cape's rows under the given group: whether it is
        /// worn, its cloth's dials, its detail and gaps, and mending it.</summary>
        private void CapeRows(string g)
        {
            // The three names map to indices 0 to 2, and the setter clamps any index into that
            // range before it reaches SwingCape.Mode. The starting value of 0 is "AS DRESSED".
            G(g, "cape", new[] { "AS DRESSED", "ON", "OFF" },
                () => SwingCape.Mode, v => SwingCape.Mode = Mathf.Clamp(v, 0, 2));
            Def(0f);
            // The label appends SwingCape.Ms, read each time the label is formatted, after the
            // multiplier. With a stiffness of 1.25 and Ms at 0.3 it reads "×1.25  ·  0.30 ms", so
            // the reading tracks the cloth's current cost rather than the slider.
            V(g, "cape · stiffness", 0.2f, 3f, 0.05f,
                () => SwingCape.Stiffness, v => SwingCape.Stiffness = v, v => "×" + v.ToString("0.00") + "  ·  " + SwingCape.Ms.ToString("0.00") + " ms");
            Def(1f);
            V(g, "cape · shoulders hold", 0f, 2f, 0.05f,
                () => SwingCape.ShoulderHold, v => SwingCape.ShoulderHold = v, v => "×" + v.ToString("0.00"));
            Def(1f);
            V(g, "cape · settle", 0f, 3f, 0.05f,
                () => SwingCape.Settle, v => SwingCape.Settle = v, v => "×" + v.ToString("0.00"));
            Def(1f);
            // Clasp and seam are plain strengths from 1 to 20 in half steps, shown with one
            // decimal and no × sign. Their starting values are 9 and 6 rather than 1.
            V(g, "cape · clasp", 1f, 20f, 0.5f,
                () => SwingCape.ClaspStrength, v => SwingCape.ClaspStrength = v, v => v.ToString("0.0"));
            Def(9f);
            V(g, "cape · seam", 1f, 20f, 0.5f,
                () => SwingCape.SeamStrength, v => SwingCape.SeamStrength = v, v => v.ToString("0.0"));
            Def(6f);
            V(g, "cape · air", 0.3f, 3f, 0.05f,
                () => SwingCape.AirK, v => SwingCape.AirK = v, v => "×" + v.ToString("0.00"));
            Def(1f);
            V(g, "cape · flutter", 0f, 2f, 0.05f,
                () => SwingCape.FlutterK, v => SwingCape.FlutterK = v, v => "×" + v.ToString("0.00"));
            Def(1f);
            V(g, "cape · wind", 0f, 3f, 0.05f,
                () => SwingCape.WindK, v => SwingCape.WindK = v, v => "×" + v.ToString("0.00"));
            Def(1f);
            // Detail follows the same clamp-to-range rule as the mode row, here over COARSE, FINE
            // and ULTRA, with FINE, index 1, as the starting value.
            G(g, "cape · detail", new[] { "COARSE", "FINE", "ULTRA" },
                () => SwingCape.Detail, v => SwingCape.Detail = Mathf.Clamp(v, 0, 2));
            Def(1f);
            // The choice is inverted from the flag: Bridges true shows index 0, BRIDGED, and any
            // index other than 0 sets Bridges false. The starting value of 0 therefore means
            // bridged.
            G(g, "cape · gaps by his arms", new[] { "BRIDGED", "OPEN" },
                () => SwingCape.Bridges ? 0 : 1, v => SwingCape.Bridges = v == 0);
            Def(0f);
            T(g, "cape · takes no damage",
                () => SwingCape.NoDamage, v => SwingCape.NoDamage = v);
            Def(0f);
            // The torn row is a button only; MendNow runs on press, and there is no value to save
            // or reset.
            A(g, "cape · torn", "MEND IT", SwingCape.MendNow);
        }

        /// <summary>
        /// Adds the camera's medium view multiplier to "game", from 1.2 to 3 in steps of 0.05, with
        /// a starting value of 1.6. Its label uses an ASCII x, so 1.6 reads "x1.60", unlike the ×
        /// used elsewhere in this menu.
        /// </summary>
        private void MediumViewRow()
        {
            V("game", "camera · medium view", 1.2f, 3f, 0.05f,
                () => SwingCameraRig.MediumK, v => SwingCameraRig.MediumK = v, v => "x" + v.ToString("0.00"));
            Def(1.6f);
        }

        /// <summary>The medium view row, then the character's cape rows and
        /// the game's parachute rows moved onto the chute tab.</summary>
        private void ClothTab()
        {
            // The medium view row is added first, but its key starts with "camera", so the scan
            // below leaves it on its own tab.
            MediumViewRow();
            // Only rows already in _rows are retagged. Cape or parachute rows built after this
            // call stay on their usual tab, so this must run once both sets exist.
            for (int i = 0; i < _rows.Count; i++)
            {
                var r = _rows[i];
                // Rows without a key are skipped before StartsWith, which would throw on a null
                // key.
                if (r.Key == null) continue;
                // Matching is by group and key prefix together: cape rows move only from
                // "character", and parachute rows only from "game". CapeRows run under any other
                // group, or a "cape" key in "game", stay put. StartsWith here is case-sensitive
                // and culture-aware.
                if ((r.Group == "character" && r.Key.StartsWith("cape"))
                 || (r.Group == "game" && r.Key.StartsWith("parachute")))
                    r.DevTab = "chute";
            }
        }
    }
}
