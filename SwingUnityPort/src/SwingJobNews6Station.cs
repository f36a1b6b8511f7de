/*
 * Builds a walk-in news station out of scaled cubes, quads and a few meshes on one lot of a
 * generated city, and tells other code where its rooms, marks and screens are. A caller resets it
 * with Begin, hands in candidate lots with Offer, lets Choose pick the one nearest the wanted
 * block, can ask Takes whether a block went to the station, and then calls Build. Build checks the
 * lot's size, sets Origin and the _root transform, then runs the room builders in a fixed order.
 * Every room builder goes through the primitives at the end, and Wall, Deck and the File helpers
 * also register boxes and floors with SwingCityBoxes in game units. All state is static and
 * shared, so the lists filled during a build (Monitors, Lamps, OnAirLamps) and the chosen lot
 * persist until the next Begin.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    /// <summary>
    /// The News 6 station: a two-storey building with a lobby, a newsroom, a
    /// glass-walled studio, a raised control room with a remote room above it,
    /// a stair up to a roof with an uplink dish, and a yard with live trucks.
    /// </summary>
    public static class SwingJobNews6Station
    {
        // -------- The site. ---------------------------------------------
        /// <summary>Game units per metre.</summary>
        private const float U = 6.76f;

        /// <summary>The city block the station would like to stand on.</summary>
        public const int WantGx = 8;
        /// <summary>
        /// Together with WantGx this is the grid block Choose measures every offer against; an
        /// offer at exactly (8, -4) scores a distance of zero.
        /// </summary>
        public const int WantGz = -4;

        /// <summary>
        /// Building footprint in station-local metres: x from -14 to 14 (28 m wide) and z from -30
        /// to 36 (66 m long); every coordinate below is relative to Origin.
        /// </summary>
        private const float W = -14f, E = 14f, S = -30f, N = 36f;
        /// <summary>
        /// The lobby and hall band runs z -7 to 7; south of it lie the control room and studio,
        /// north of it the newsroom.
        /// </summary>
        private const float LobS = -7f, LobN = 7f;
        /// <summary>
        /// The hall runs between x -3 and 1; HallW is also the line of the control room glass,
        /// splitting the control room (west) from the studio (east).
        /// </summary>
        private const float HallW = -3f, HallE = 1f;
        /// <summary>
        /// The yard reaches 23 m south of the building's south wall, so the whole site spans 36 +
        /// 53 = 89 m along z.
        /// </summary>
        private const float YardS = -53f;
        /// <summary>
        /// Standard wall thickness; also reused as a box size for several small pieces.
        /// </summary>
        private const float T = 0.3f;
        /// <summary>Roof height; the roof deck sits at it.</summary>
        public const float Top = 9.2f;
        /// <summary>
        /// Height of the control room ceiling; InControl stops at this height, so the remote room
        /// above it is not counted as the control room.
        /// </summary>
        private const float Low = 5.2f;
        /// <summary>The control room's raised floor.</summary>
        public const float Riser = 0.9f;
        /// <summary>
        /// The control room window spans 12 m of the HallW wall, from z -27 to -15.
        /// </summary>
        private const float GlassS = -27f, GlassN = -15f;
        /// <summary>
        /// Sill and head heights of that window; the acoustic wall is built in pieces below GlassY0
        /// and above GlassY1.
        /// </summary>
        private const float GlassY0 = 1.7f, GlassY1 = 3.4f;
        /// <summary>
        /// Floor height of the remote room that sits on top of the control room's ceiling slab (5.2
        /// to 5.4).
        /// </summary>
        private const float RemoteY = 5.8f;
        /// <summary>The roof's open part: the stair's way up.</summary>
        private const float OpenX0 = 3.2f, OpenX1 = 11.2f;
        /// <summary>
        /// The roof opening spans x 3.2 to 11.2 and z 3.4 to 6.6; Shell's four Deck calls leave
        /// exactly this rectangle open, and the second stair flight rises through it.
        /// </summary>
        private const float OpenZ0 = 3.4f, OpenZ1 = 6.6f;
        /// <summary>
        /// x of the uplink cabinet; Roof builds the cabinet at this x and DishSwitch reports the
        /// same spot.
        /// </summary>
        private const float DishSwitchX = 3.2f;

        // -------- State. ------------------------------------------------
        private static readonly List<Lot> _offers = new List<Lot>(24);
        /// <summary>
        /// Index into _offers of the chosen lot, or -1 when nothing is chosen or the chosen lot
        /// proved too small.
        /// </summary>
        private static int _pick = -1;
        public static bool Built { get; private set; }
        /// <summary>
        /// Station-local (0,0,0) in world metres, derived from the lot centre and sidewalk height
        /// divided by U.
        /// </summary>
        public static Vector3 Origin { get; private set; }
        /// <summary>
        /// Parent of every generated object; the primitives parent to it with local positions, so
        /// _root must exist before any of them runs.
        /// </summary>
        private static Transform _root;
        /// <summary>
        /// Piece count for the build log; only Piece increments it, so screens, dish meshes, ramps,
        /// lights and text are not counted.
        /// </summary>
        private static int _made;
        private static Font _font;
        /// <summary>
        /// Shared label material, created on the first Text call and kept across builds.
        /// </summary>
        private static Material _textMat;

        #region Colours

        /// <summary>
        /// Materials shared by all pieces; created once by Materials and reused by later builds
        /// because Begin does not clear them.
        /// </summary>
        private static Material _brick, _stone, _plaster, _walnut, _walnutDark, _concrete, _roof, _asphalt;
        private static Material _terrazzo, _hallFloor, _carpet, _carpetDark, _studioFloor, _setFloor;
        private static Material _acoustic, _acousticDark, _marble, _rug, _desk, _blueFabric, _skin;
        private static Material _navy, _red, _redLit, _blueLit, _greenLit, _steel, _dark, _glossBlack;
        private static Material _brass, _white, _leaf, _yellow, _lampWarm, _lampCool, _screenBlue, _screenPale;
        private static Material _setBlue, _setCity, _seaDark, _seaLit, _glass, _bars, _card;

        /// <summary>
        /// Light colours passed to Light_; Warm, Cool, Screens, StudioWhite and Sea tint the point
        /// lights of the different rooms.
        /// </summary>
        private static readonly Color Warm = new Color(1.00f, 0.78f, 0.54f);
        private static readonly Color Cool = new Color(0.78f, 0.86f, 1.00f);
        private static readonly Color Screens = new Color(0.40f, 0.62f, 1.00f);
        private static readonly Color StudioWhite = new Color(1.00f, 0.94f, 0.86f);
        private static readonly Color Sea = new Color(0.30f, 0.78f, 0.85f);
        /// <summary>
        /// Dark text colour for labels on pale walls and boards.
        /// </summary>
        private static readonly Color _ink = new Color(0.08f, 0.11f, 0.20f);

        /// <summary>
        /// Creates every material once; the rooms below read these fields, so Build calls this
        /// before any room builder.
        /// </summary>
        private static void Materials()
        {
            // _brick doubles as the "already made" flag, so a second build reuses the existing
            // materials.
            if (_brick != null) return;
            _brick = Paint("brick", 0x6E4A3C);
            _stone = Paint("stone", 0xB9AE9C, 0.2f);
            _plaster = Paint("plaster", 0xD8CCB8);
            _walnut = Paint("walnut", 0x5A3B27, 0.42f);
            _walnutDark = Paint("walnut dark", 0x3A2418, 0.42f);
            _concrete = Paint("concrete", 0x7E7B75);
            _roof = Paint("roof", 0x33363A, 0.18f);
            _asphalt = Paint("asphalt", 0x26282B);
            _terrazzo = Paint("terrazzo", 0x9C8C78, 0.72f);
            _hallFloor = Paint("hall floor", 0x30333A, 0.5f);
            _carpet = Paint("carpet", 0x2C3A52);
            _carpetDark = Paint("carpet dark", 0x1C222C);
            _studioFloor = Paint("studio floor", 0x17191D, 0.55f);
            _setFloor = Paint("set floor", 0x16294C, 0.8f);
            _acoustic = Paint("acoustic", 0x2A2D33);
            _acousticDark = Paint("acoustic dark", 0x1A1C21);
            _marble = Paint("marble", 0xE4DDD2, 0.75f);
            _rug = Paint("rug", 0x7C2A22);
            _desk = Paint("desk", 0xA98A68, 0.35f);
            _blueFabric = Paint("blue fabric", 0x2C4C78);
            _skin = Paint("portrait", 0xB58163);
            _navy = Paint("navy", 0x142747, 0.45f, 0.20f);
            _red = Paint("red", 0x8E1B17, 0.40f);
            _redLit = Paint("red lit", 0xE8281F, 0.30f, 0f, 1.6f);
            _blueLit = Paint("blue lit", 0x2E7BFF, 0.30f, 0f, 1.5f);
            _greenLit = Paint("green lit", 0x3BE070, 0.30f, 0f, 1.4f);
            _steel = Paint("steel", 0x80868C, 0.50f, 0.7f);
            _dark = Paint("dark", 0x15171A, 0.32f);
            _glossBlack = Paint("gloss black", 0x07080A, 0.9f, 0.1f);
            _brass = Paint("brass", 0xA9824A, 0.60f, 0.8f);
            _white = Paint("white", 0xE8E6E0, 0.30f);
            _leaf = Paint("leaf", 0x2F5A2A);
            _yellow = Paint("yellow", 0xD9B02C);
            _lampWarm = Paint("lamp warm", 0xFFD09A, 0.2f, 0f, 1.7f);
            _lampCool = Paint("lamp cool", 0xCFE2FF, 0.2f, 0f, 1.5f);
            _screenBlue = Paint("screen blue", 0x2A62B8, 0.8f, 0f, 1.1f);
            _screenPale = Paint("screen pale", 0x9DB8CF, 0.8f, 0f, 0.8f);
            _setBlue = Paint("set blue", 0x0D2552, 0.6f, 0f, 0.25f);
            _setCity = Paint("set city", 0x4C86D8, 0.30f, 0f, 0.6f);
            // The game's glass shader when it is there, a plain dark glass otherwise.
            if (Shader.Find("Swing/RealGlass") is Shader gs)
            {
                _glass = new Material(gs) { name = "News6 glass" };
                _glass.SetColor("_Tint", new Color(0.45f, 0.58f, 0.66f, 0.16f));
            }
            else _glass = Paint("glass", 0x16202B, 0.9f, 0.5f);
            _seaDark = Paint("sea dark", 0x06161B, 0.1f);
            _seaLit = Paint("sea lit", 0x15707C, 0.80f, 0f, 0.9f);
            // The two idle pictures for screens: Screen gives feed 3 the _bars material and every
            // other feed the _card material.
            _bars = SwingJobNews6Air.Picture(SwingJobNews6Air.BarsTexture());
            _card = SwingJobNews6Air.Picture(SwingJobNews6Air.CardTexture());
        }

        /// <summary>
        /// Makes a Standard-shader material from a colour packed as 0xRRGGBB, with optional
        /// smoothness, metalness and glow.
        /// </summary>
        private static Material Paint(string name, int rgb, float smooth = 0.10f, float metal = 0f, float glow = 0f)
        {
            // Unpacks the packed colour: shifting by 16 and by 8 and then casting to byte keeps
            // the red, green and blue bytes in turn.
            Color c = new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);
            var m = new Material(Shader.Find("Standard"))
            {
                name = "News6 " + name, color = c, hideFlags = HideFlags.DontSave
            };
            m.SetFloat("_Glossiness", smooth); m.SetFloat("_Metallic", metal);
            // Glowing materials emit their own colour times glow, so a glow of 1.6 emits 1.6 times
            // the base colour; setting the GI flags to None keeps the emission out of global
            // illumination.
            if (glow > 0f) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", c * glow); m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None; }
            return m;
        }

        #endregion

        #region Site and the chosen shape

        /// <summary>A standing spot inside the station.</summary>
        public struct Mark { public float x, y, z, yaw; public string room;
            /// <summary>
            /// World position of the mark, found by adding its local coordinates to the current
            /// Origin, so it is only meaningful after Build has set Origin.
            /// </summary>
            public Vector3 At => P(x, y, z);
            public Mark(float x, float y, float z, float yaw, string room) { this.x = x; this.y = y; this.z = z; this.yaw = yaw; this.room = room; } }

        /// <summary>
        /// A candidate site: gx and gz are the grid block, and cx and cz are its centre in game
        /// units, which Build divides by U to get metres.
        /// </summary>
        private struct Lot { public int gx, gz; public float cx, cz; }

        /// <summary>
        /// Ground-floor guard posts in station-local metres; y is the floor the guard stands on
        /// (0.9 is the control room riser), yaw is in degrees, and room is a free label.
        /// </summary>
        public static readonly Mark[] Guards = new Mark[]
        {
            new Mark(-1.0f, 0f, -3.8f, 0f, "hall"),
            new Mark( 3.0f, 0f, -25.5f, 40f, "studio"),
            new Mark(-11.2f, 0.9f, -25.2f, 30f, "control"),
            new Mark(-7.2f, 0f, 13.6f, 170f, "newsroom"),
            new Mark(4.6f, 0f, -11.4f, 300f, "studio"),
            new Mark(-1.0f, 0f, 4.2f, 180f, "hall"),
            new Mark(-2.6f, 0f, 31f, 190f, "newsroom"),
            new Mark(-11.6f, 0f, 24.5f, 150f, "newsroom"),
            new Mark( 8.4f, 0f, -27.6f, 330f, "studio"),
        };

        /// <summary>
        /// Roof guard posts stand at y = Top, on the deck that Shell builds at that height.
        /// </summary>
        public static readonly Mark[] RoofGuards = new Mark[]
        {
            new Mark(-5.5f, Top, 24f, 170f, "roof"),
            new Mark( 9.5f, Top, 27.5f, 200f, "roof"),
            new Mark( 6.0f, Top, -14f, 10f, "roof"),
        };

        /// <summary>
        /// Staff spots; the anchor mark sits at the same point as AnchorSeat and the director
        /// stands on the riser.
        /// </summary>
        public static readonly Mark[] Staff = new Mark[]
        {
            new Mark( 11.2f, 0f, -19f, 270f, "anchor"),
            new Mark( -6.4f, Riser, -23.6f, 90f, "director"),
            new Mark(-12.8f, 0f, 14f, 90f, "newsroom"),
            new Mark(-12.8f, 0f, 16.2f, 90f, "newsroom"),
            new Mark( 5.2f, 0f, -21.6f, 100f, "camera"),
            new Mark(-5.0f, 0f, 4.2f, 270f, "reception"),
        };

        /// <summary>
        /// One screen quad made by Screen, kept so other code can change what it shows and restore
        /// it later.
        /// </summary>
        public sealed class Monitor
        {
            /// <summary>The screen's quad.</summary>
            public MeshRenderer picture;
            /// <summary>
            /// Feed number passed to Screen; 3 starts on _bars and 0, 1 and 2 start on _card.
            /// </summary>
            public int feed;
            /// <summary>What it shows at rest.</summary>
            public Material idle;
        }

        /// <summary>
        /// Filled by Screen during Build and emptied by Begin.
        /// </summary>
        public static readonly List<Monitor> Monitors = new List<Monitor>(32);

        /// <summary>
        /// A point light made by Light_; bright records whether it was forced to per-pixel
        /// rendering.
        /// </summary>
        public sealed class Lamp { public Light light; public bool bright; }
        public static readonly List<Lamp> Lamps = new List<Lamp>(20);

        /// <summary>
        /// Renderers of the red ON AIR boxes made by OnAir, all created with the unlit _red
        /// material.
        /// </summary>
        public static readonly List<Renderer> OnAirLamps = new List<Renderer>(4);

        /// <summary>
        /// Resets the chosen lot, the Built flag, the root and the collected lists ahead of a new
        /// city; materials, font and label material stay as they are.
        /// </summary>
        public static void Begin()
        {
            _offers.Clear(); _pick = -1; Built = false; _root = null;
            Monitors.Clear(); Lamps.Clear(); OnAirLamps.Clear();
        }

        /// <summary>
        /// Records a candidate lot; duplicates are kept, and Choose simply picks the first of any
        /// equal-distance offers.
        /// </summary>
        public static void Offer(int gx, int gz, float cxSource, float czSource) =>
            _offers.Add(new Lot { gx = gx, gz = gz, cx = cxSource, cz = czSource });

        /// <summary>Picks the offered lot nearest the wanted block.</summary>
        public static void Choose()
        {
            // Clearing first means an empty offer list leaves nothing chosen, so Build will log
            // and return.
            _pick = -1;
            if (_offers.Count == 0) return;
            float best = float.MaxValue;
            for (int i = 0; i < _offers.Count; i++)
            {
                // Grid distance is scaled by the cell size on each axis, so a block one step off
                // in z counts as CellZ and one step off in x counts as CellX.
                float dx = (_offers[i].gx - WantGx) * SwingCityBoxes.CellX;
                float dz = (_offers[i].gz - WantGz) * SwingCityBoxes.CellZ;
                float d = dx * dx + dz * dz;
                // Squared distance is enough for ranking; the strict less-than keeps the earliest
                // offer on ties.
                if (d < best) { best = d; _pick = i; }
            }
        }

        /// <summary>
        /// True only for the chosen lot's block; it stays false until Choose picks a lot and turns
        /// false again if Build rejects the lot.
        /// </summary>
        public static bool Takes(int gx, int gz) => _pick >= 0 && _offers[_pick].gx == gx && _offers[_pick].gz == gz;
        /// <summary>World position of a station-local point.</summary>
        public static Vector3 P(float x, float y, float z) => Origin + new Vector3(x, y, z);
        /// <summary>
        /// A point 1.8 m outside the west face, level with the front door at z = 0.
        /// </summary>
        public static Vector3 RingAt => P(W - 1.8f, 0f, 0f);
        /// <summary>The door on the west face.</summary>
        public static Vector3 Entrance => P(W + 0.8f, 0f, 0f);
        /// <summary>The control room's switcher console.</summary>
        public static Vector3 Console => P(HallW - 2.7f, Riser, -20.2f);
        /// <summary>
        /// The look target sits on the HallW glass line, 4.2 m up, across from the console rows.
        /// </summary>
        public static Vector3 ConsoleLook => P(HallW, 4.2f, -21f);
        /// <summary>The uplink cabinet on the roof.</summary>
        public static Vector3 DishSwitch => P(DishSwitchX, Top, 19.2f);
        /// <summary>
        /// Foot of the first stair flight, in front of the hall's east door at z -4.8.
        /// </summary>
        public static Vector3 StairFoot => P(2.2f, 0f, -4.8f);
        /// <summary>
        /// Fallback standing points 5 cm above the floor; ControlRetry lies on the control room's
        /// low floor between the lobby door (x -8) and the riser steps.
        /// </summary>
        public static Vector3 HallRetry => P(-1f, 0.05f, -1.5f);
        public static Vector3 ControlRetry => P(-8f, 0.05f, -8.4f);

        /// <summary>
        /// Anchor seat at x 11.2 and z -19, the centre line of the studio set, behind the anchor
        /// desk arc.
        /// </summary>
        public static Vector3 AnchorSeat => P(OpenX1, 0f, -19f);
        /// <summary>
        /// StudioCam is near the head-on studio camera at x 4.4, and StudioCamLook aims across the
        /// set at the anchor seat's x.
        /// </summary>
        public static Vector3 StudioCam => P(5.15f, 1.6f, -19f);
        public static Vector3 StudioCamLook => P(OpenX1, 1.25f, -19f);
        /// <summary>
        /// RemoteMan stands on the remote room floor facing its sea-window wall near x -13.4.
        /// </summary>
        public static Vector3 RemoteMan => P(-12f, RemoteY, -19f);
        public static Vector3 RemoteCam => P(-8.6f, 7.4f, -19f);
        public static Vector3 RemoteLook => P(-12f, 7.3f, -19f);

        /// <summary>Anywhere inside the building, below the roof.</summary>
        public static bool Inside(Vector3 w)
        {
            // Every location test returns false until Build has finished, since Built is set only
            // after all rooms are made.
            if (!Built) return false;
            Vector3 l = w - Origin;
            // Bounds are exclusive on x and z; the height cap Top - 0.1 meets OnRoof's lower bound
            // exactly, so a point is never both inside and on the roof.
            return l.x > W && l.x < E && l.z > S && l.z < N && l.y > -0.5f && l.y < Top - 0.1f;
        }

        /// <summary>The control room, below its ceiling.</summary>
        public static bool InControl(Vector3 w)
        {
            if (!Built) return false;
            Vector3 l = w - Origin;
            // Control room box: west wall to the glass line, south wall to the lobby wall, and
            // only up to its ceiling at Low.
            return l.x > W && l.x < HallW && l.z > S && l.z < LobS && l.y > -0.5f && l.y < Low;
        }

        /// <summary>The studio behind the control room glass.</summary>
        public static bool InStudio(Vector3 w)
        {
            if (!Built) return false;
            Vector3 l = w - Origin;
            // Studio box: glass line to east wall, south wall to the lobby wall, up to just under
            // the roof.
            return l.x > HallW && l.x < E && l.z > S && l.z < LobS && l.y > -0.5f && l.y < Top - 0.1f;
        }

        /// <summary>The roof deck.</summary>
        public static bool OnRoof(Vector3 w)
        {
            if (!Built) return false;
            Vector3 l = w - Origin;
            // Counts anything from just under the deck up to 6 m above it, within the building
            // footprint; the yard is excluded because its z is below S.
            return l.x > W && l.x < E && l.z > S && l.z < N && l.y >= Top - 0.1f && l.y < Top + 6f;
        }

        #endregion

        #region Building the station from its chosen site

        /// <summary>
        /// Builds the station on the chosen lot under parent, or logs and returns when no lot was
        /// chosen or the lot is too small.
        /// </summary>
        public static void Build(Transform parent)
        {
            // Choose found no offers, so the city gets no station and Built stays false.
            if (_pick < 0) { Debug.LogWarning("[SWING] news 6 · this city drew no built-up plaza lot for the station: none this time"); return; }
            Lot lot = _offers[_pick];
            // Free space in metres once 20 game units are subtracted from the sidewalk span on
            // each axis.
            float availableX = (SwingCityBoxes.SidewalkX - 20f) / U;
            float availableZ = (SwingCityBoxes.SidewalkZ - 20f) / U;
            // This needs at least 29 m across for the 28 m building, and along z twice the
            // farther reach from the lot centre, since the 89 m footprint is not centred on it.
            if (availableX < 29f || availableZ < 2f * Mathf.Max(N, -YardS))
            {
                Debug.LogWarning($"[SWING] news 6 · the lot is {availableX:0} x {availableZ:0} m, too small for the station");
                // Dropping the pick makes Takes return false, so the lot is left to whatever would
                // otherwise fill it.
                _pick = -1;
                return;
            }
            var sw = System.Diagnostics.Stopwatch.StartNew();
            Materials();
            // Origin sits at the lot centre and sidewalk height, converted from game units to
            // metres.
            Origin = new Vector3(lot.cx / U, SwingCityBoxes.SidewalkTop / U, lot.cz / U);
            _root = new GameObject("News 6 station").transform; _root.SetParent(parent, false);
            _root.position = Origin;
            // The root carries SwingBlackoutLamps, which sees the whole station hierarchy beneath
            // it.
            _root.gameObject.AddComponent<SwingBlackoutLamps>();
            // Reset so the log reports the pieces of this build only.
            _made = 0;

            // Materials, Origin and _root must all be set before this point: every piece parents
            // to _root with local coordinates, and every filed box adds Origin and multiplies by
            // U.
            Shell();
            Front();
            Lobby();
            Newsroom();
            Studio();
            Control();
            Remote();
            Stairs();
            Roof();
            Yard();

            // Set only after all rooms exist, which keeps the location tests false during
            // construction.
            Built = true;
            Debug.Log($"[SWING] news 6 · the station built on block ({lot.gx},{lot.gz}) at ({Origin.x:0}, {Origin.z:0}) m, {MapWidth:0} x {MapLength:0} m and its yard, the door at ({Entrance.x:0}, {Entrance.z:0}): {_made} pieces, {Monitors.Count} monitors, {Lamps.Count} lamps, {sw.ElapsedMilliseconds} ms");
        }

        /// <summary>
        /// 28 m and 66 m; used only in the build log.
        /// </summary>
        private const float MapWidth = E - W;
        private const float MapLength = N - S;

        #endregion

        /// <summary>
        /// Lays the floors, outer walls, inner partitions with doors, the control room glass wall,
        /// the roof deck with its stair opening, and the parapets.
        /// </summary>
        private static void Shell()
        {
            // Floor finishes are 2.5 cm decorative slabs; walkable surfaces come from the filed
            // floors and decks, not from these.
            Deco("Lobby floor tile", _terrazzo, W, 0f, LobS, HallW, 0.025f, LobN);
            Deco("Hall floor tile", _hallFloor, HallW, 0f, LobS, HallE, 0.025f, LobN);
            Deco("Stairs floor concrete", _concrete, HallE, 0f, LobS, E, 0.025f, LobN);
            Deco("Newsroom carpet fabric", _carpet, W, 0f, LobN, E, 0.025f, N);
            Deco("Studio floor wood", _studioFloor, HallW, 0f, S, E, 0.025f, LobS);

            // North and south outer walls span the full width, and the side walls fit between them
            // by starting at S + T and ending at N - T.
            Wall("Wall brick", _brick, W, 0f, N - T, E, Top, N);
            Wall("Wall brick", _brick, W, 0f, S, E, Top, S + T);
            Wall("Wall stone", _stone, W, 0f, S + T, W + T, Top, LobS);
            // The newsroom's west wall is solid below 2.7 m and above 6 m; the band between is
            // filled by the pier and window loop.
            Wall("Wall stone", _stone, W, 0f, LobN, W + T, 2.7f, N - T);
            Wall("Wall stone", _stone, W, 6f, LobN, W + T, Top, N - T);
            // The newsroom's west windows: a pier every 4.6 m, glass between.
            for (float z = LobN; z < 35f; z += 4.6f)
            {
                // Each bay starts with a 0.5 m stone pier, clamped at the north wall; for z = 34.6
                // the pier ends at 35.1 and the glass fills 35.1 to 35.7.
                float z1 = Mathf.Min(z + 0.5f, N - T);
                Wall("Wall stone", _stone, W, 2.7f, z, W + T, 6f, z1);
                if (z + 4.6f > z1)
                    Glass("Newsroom window glass", W + 0.11f, 2.7f, z1, W + 0.19f, 6f, Mathf.Min(z + 4.6f, N - T));
            }
            Wall("Wall brick", _brick, E - T, 0f, S + T, E, Top, N - T);

            // A loading shutter on the east face; the thin dark bands every 0.4 m give it ribs.
            Deco("Loading shutter metal", _steel, E, 0f, 27f, E + 0.07f, 3.4f, 31f);
            for (float y = 0.4f; y < 3.4f; y += 0.4f) Deco("Loading shutter metal", _dark, E + 0.07f, y, 27f, E + 0.1f, y + 0.05f, 31f);
            Deco("Trim metal", _dark, E, 3.4f, 26.7f, E + 0.14f, 3.7f, 31.3f);

            // The lobby's north wall: door centred at x -8, 2.2 m wide, so solid walls run from
            // -13.7 to -9.1 and from -6.9 to -3, with a lintel from 2.4 m up to the roof.
            WallDoorX("Wall plaster", _plaster, LobN, W + T, HallW, -8f, 2.2f, Top);
            WallDoorX("Wall plaster", _plaster, LobS, W + T, HallW, -8f, 1.8f, Top);
            // Walnut wall between lobby and hall, with a 2.4 m door centred on z = 0, matching the
            // front door line.
            WallDoorZ("Wall plaster", _walnut, HallW, LobS, LobN, 0f, 2.4f, Top);
            WallDoorX("Wall plaster", _plaster, LobN, HallW, HallE, -1f, 2f, Top);
            WallDoorX("Wall studio", _acoustic, LobS, HallW, HallE, -1f, 2f, Top);
            // Door from the hall to the stairwell, centred at z -4.8 where the first flight
            // starts.
            WallDoorZ("Wall concrete", _concrete, HallE, LobS, LobN, -4.8f, 1.8f, Top);
            // Partitions closing the stairwell from the newsroom and studio; they are 0.3 m thick,
            // centred on LobN and LobS.
            Wall("Wall concrete", _concrete, HallE, 0f, LobN - 0.15f, E - T, Top, LobN + 0.15f);
            Wall("Wall concrete", _concrete, HallE, 0f, LobS - 0.15f, E - T, Top, LobS + 0.15f);

            // The control room's glass onto the studio.
            float wx0 = HallW - 0.15f, wx1 = HallW + 0.15f;
            // The glass wall on HallW is built as solid pieces around the window opening (z -27 to
            // -15, sill 1.7 m, head 3.4 m), then glass and mullions are put in the opening.
            Wall("Wall studio", _acoustic, wx0, 0f, S + T, wx1, Top, GlassS);
            Wall("Wall studio", _acoustic, wx0, 0f, GlassS, wx1, GlassY0, GlassN);
            Wall("Wall studio", _acoustic, wx0, GlassY1, GlassS, wx1, Top, GlassN);
            Glass("Control room glass", HallW - 0.04f, GlassY0, GlassS, HallW + 0.04f, GlassY1, GlassN);
            // Mullions every 3 m from z -24, stopping before the north edge of the glass.
            for (float z = GlassS + 3f; z < GlassN - 0.1f; z += 3f)
                Deco("Mullion metal", _dark, HallW - 0.07f, GlassY0, z - 0.05f, HallW + 0.07f, GlassY1, z + 0.05f);
            // North of the window the wall has a door from z -10.6 to -8.8 below 2.4 m, framed by
            // the Frame call.
            Wall("Wall studio", _acoustic, wx0, 0f, GlassN, wx1, Top, -10.6f);
            Wall("Wall studio", _acoustic, wx0, 2.4f, -10.6f, wx1, Top, -8.8f);
            Wall("Wall studio", _acoustic, wx0, 0f, -8.8f, wx1, Top, LobS);
            Frame(HallW, -9.7f, 1.8f, false);

            // Four deck slabs tile the roof around the stair opening: full width south of it, the
            // strips west and east of it, and full width north of it.
            Deck(W, S, E, OpenZ0);
            Deck(W, OpenZ0, OpenX0, OpenZ1);
            Deck(OpenX1, OpenZ0, E, OpenZ1);
            Deck(W, OpenZ1, E, N);
            // Four parapet strips 0.35 m deep on the roof edges, each capped with a slightly wider
            // brass coping.
            foreach (var e in new[] { new[] { W, S, E, S + 0.35f }, new[] { W, N - 0.35f, E, N }, new[] { W, S + 0.35f, W + 0.35f, N - 0.35f }, new[] { E - 0.35f, S + 0.35f, E, N - 0.35f } })
            {
                Wall("Parapet concrete", _stone, e[0], Top, e[1], e[2], Top + 1.05f, e[3]);
                Deco("Coping metal", _brass, e[0] - 0.04f, Top + 1.05f, e[1] - 0.04f, e[2] + 0.04f, Top + 1.13f, e[3] + 0.04f);
            }
        }

        /// <summary>
        /// Dresses the west face: lobby glass around the front door, canopy, two signs, a street
        /// screen and wall lights.
        /// </summary>
        private static void Front()
        {
            // The lobby's west face: glass with a door in the middle, a canopy and the sign.
            Wall("Wall stone", _stone, W, 0f, LobS, W + T, OpenZ1, -6f);
            Wall("Wall stone", _stone, W, 0f, 6f, W + T, OpenZ1, LobN);
            Wall("Wall stone", _stone, W, OpenZ1, LobS, W + T, Top, LobN);
            // Glass on either side of the door and a transom pane over it; the 3 m door gap itself
            // below 3.2 m has no glass or wall piece.
            Glass("Lobby glass", W + 0.1f, 0f, -6f, W + 0.2f, OpenZ1, -1.5f);
            Glass("Lobby glass", W + 0.1f, 0f, 1.5f, W + 0.2f, OpenZ1, 6f);
            Glass("Lobby glass", W + 0.1f, 3.2f, -1.5f, W + 0.2f, OpenZ1, 1.5f);
            foreach (float z in new[] { -6f, -3.75f, -1.5f, 1.5f, 3.75f, 6f })
                Deco("Mullion metal", _brass, W, 0f, z - 0.07f, W + 0.28f, OpenZ1, z + 0.07f);
            Deco("Transom metal", _brass, W, 3.14f, -6f, W + 0.28f, 3.28f, 6f);
            // The canopy is solid, so it casts shadows and has a collider, unlike the decorative
            // edge and light under it.
            Solid("Canopy metal", _navy, W - 1.9f, 3.7f, -4.6f, W, 4.05f, 4.6f);
            Deco("Canopy edge metal", _red, W - 1.96f, 3.7f, -4.6f, W - 1.9f, 3.84f, 4.6f);
            Deco("Canopy light", _lampWarm, W - 1.7f, 3.67f, -4f, W - 0.3f, 3.7f, 4f);
            // Text with yaw 90 set just west of the canopy's edge.
            Text("NEWS 6", new Vector3(W - 1.98f, 4.4f, 0f), 90f, 0.75f, Color.white);
            Deco("Station sign metal", _navy, W - 0.14f, 6.8f, -3.6f, W, 9f, 3.6f);
            Deco("Station sign red", _redLit, W - 0.16f, 6.8f, -3.6f, W - 0.14f, 6.98f, 3.6f);
            Text("NEWS 6", new Vector3(W - 0.18f, 8f, 0f), 90f, 1.5f, Color.white);
            Deco("Street screen metal", _dark, W - 0.2f, 3f, -15.4f, W, 6.1f, -9.8f);
            // Street screen facing west (Vector3.left), feed 0.
            Screen(new Vector3(W - 0.215f, 4.55f, -12.6f), Vector3.left, 5.2f, 2.9f, 0);
            Text("THE CITY, AS IT HAPPENS", new Vector3(W - 0.03f, 2.6f, -12.6f), 90f, 0.3f, _ink);
            // A forced per-pixel warm light under the canopy.
            Light_(new Vector3(W - 1.2f, 3.4f, 0f), Warm, 1.5f, 9f, true);
            foreach (float z in new[] { -20f, 14f, 24f, 32f })
            {
                Deco("Wall light metal", _dark, W - 0.22f, 6.3f, z - 0.2f, W, 6.5f, z + 0.2f);
                Deco("Wall light", _lampWarm, W - 0.2f, 6.27f, z - 0.16f, W - 0.02f, 6.3f, z + 0.16f);
            }
        }

        /// <summary>
        /// Furnishes the lobby: slatted wall and logo behind reception, the desk, sofas, planters,
        /// portraits, signs, the on-air light over the studio door and the lighting.
        /// </summary>
        private static void Lobby()
        {
            // The slatted wall behind reception, open in the middle for the hall.
            for (float z = -6.6f; z < 6.6f; z += 0.5f)
                if (Mathf.Abs(z + 0.1f) >= 1.5f)
                    Deco("Slat wood", _walnutDark, HallW - 0.24f, 0.1f, z, HallW - 0.15f, 8.9f, z + 0.2f);
            Deco("Logo panel metal", _navy, HallW - 0.34f, 3.6f, -3.2f, HallW - 0.24f, 6.6f, 3.2f);
            Deco("Logo bar", _redLit, HallW - 0.36f, 3.6f, -3.2f, HallW - 0.34f, 3.85f, 3.2f);
            Text("6", new Vector3(HallW - 0.38f, 5.35f, -1.8f), 90f, 2.2f, Color.white);
            Text("NEWS", new Vector3(HallW - 0.38f, 5.2f, 0.9f), 90f, 1f, Color.white);
            // The reception counter uses Wall, so it blocks movement as well as showing.
            Wall("Reception wood", _walnut, -7.4f, 0f, 2.2f, -6.6f, 1.05f, 6f);
            Deco("Reception top marble", _marble, -7.5f, 1.05f, 2.1f, -6.5f, 1.12f, 6.1f);
            Deco("Reception light", _lampWarm, -7.44f, 0.08f, 2.3f, -7.4f, 0.12f, 5.9f);
            Deco("Monitor plastic", _dark, -6.85f, 1.12f, 3.2f, -6.8f, 1.5f, 3.9f);

            Deco("Rug fabric", _rug, -12.9f, 0.025f, -6.2f, -8.6f, 0.04f, -2f);
            // One sofa longer in x and one longer in z; Sofa puts the back on whichever side is
            // longer.
            Sofa(-12.6f, -6f, -9f, -5.1f);
            Sofa(-12.8f, -4.6f, -11.9f, -2.4f);
            Wall("Table marble", _marble, -11.2f, 0f, -4.1f, -9.8f, 0.4f, -3f);
            Planter(-13f, 6f);
            Planter(-13f, -1.9f);
            Planter(-4f, -6f);

            // Three portraits on the lobby's south wall.
            for (int i = 0; i < 3; i++)
            {
                // Portraits every 3.2 m along x at -12.2, -9 and -5.8; the middle one gets the red
                // background.
                float x = -12.2f + i * 3.2f;
                Deco("Picture frame wood", _brass, x - 0.65f, 2.2f, -6.85f, x + 0.65f, 3.9f, -6.79f);
                Deco("Picture fabric", i == 1 ? _red : _navy, x - 0.56f, 2.3f, -6.79f, x + 0.56f, 3.8f, -6.77f);
                Deco("Picture fabric", _skin, x - 0.16f, 3f, -6.77f, x + 0.16f, 3.4f, -6.75f);
                Deco("Picture fabric", _dark, x - 0.34f, 2.3f, -6.77f, x + 0.34f, 2.97f, -6.755f);
            }

            Screen(new Vector3(-11.4f, 3.4f, 6.81f), Vector3.back, 3f, 1.7f, 0);
            Text("NEWSROOM", new Vector3(-8f, 2.75f, 6.83f), 0f, 0.28f, _ink);
            Text("CONTROL ROOM", new Vector3(-8f, 2.75f, -6.83f), 180f, 0.28f, _ink);
            Text("STUDIO A", new Vector3(-1f, 2.75f, -6.83f), 180f, 0.28f, Color.white);
            // On-air light over the studio door, facing the hall.
            OnAir(new Vector3(-1f, 3.3f, -6.78f), true);
            Text("ROOF  ·  UPLINK", new Vector3(0.83f, 2.75f, -4.8f), 90f, 0.22f, _ink);

            // Three brass pendants hanging from just under the roof to 5.9 m.
            foreach (var p in new[] { new Vector2(-10.5f, -3.5f), new Vector2(-10.5f, 3.5f), new Vector2(-6f, 0f) })
            {
                Deco("Pendant rod metal", _brass, p.x - 0.02f, 5.9f, p.y - 0.02f, p.x + 0.02f, 8.9f, p.y + 0.02f);
                Deco("Pendant metal", _brass, p.x - 0.5f, 5.75f, p.y - 0.5f, p.x + 0.5f, 5.95f, p.y + 0.5f);
                Deco("Pendant light", _lampWarm, p.x - 0.44f, 5.71f, p.y - 0.44f, p.x + 0.44f, 5.75f, p.y + 0.44f);
            }
            // One forced per-pixel warm lobby light and one cheaper cool hall light.
            Light_(new Vector3(-9.5f, Low, 0f), Warm, 1.7f, 12f, true);
            Deco("Hall light", _lampCool, -1.6f, 3.9f, -5f, -0.4f, 3.95f, 5f);
            Light_(new Vector3(-1f, 3.6f, 0f), Cool, 1.1f, 7f, false);
        }

        /// <summary>
        /// Fills the newsroom: four desk pods, the assignment desk and board, the monitor wall with
        /// clocks, storage, coffee and the light troughs.
        /// </summary>
        private static void Newsroom()
        {
            // Pod centres on a 2 × 2 grid, 11.5 m apart in x and 10 m apart in z.
            foreach (var q in new[] { new Vector2(-6f, 17f), new Vector2(5.5f, 17f), new Vector2(-6f, 27f), new Vector2(5.5f, 27f) })
                Pod(q.x, q.y);

            // The assignment desk and board on the east wall.
            Wall("Assignment desk wood", _walnut, 10.5f, 0f, 9.6f, 13.2f, 1f, 10.8f);
            Deco("Assignment board", _white, 13.62f, 1.4f, 9f, 13.7f, 3.6f, 15f);
            Text("TODAY", new Vector3(13.6f, 3.3f, 12f), 90f, 0.3f, _ink);
            // Tonight's running order.
            string[] lines = { "HARBOUR  ·  SHARKS  ·  LIVE AT SIX", "THE FLASH  ·  \"LIGHTNING\"", "JEWELLERY ROBBERIES", "DAM  ·  NO COMMENT", "WEATHER  ·  STORM" };
            // The first line of the running order is set in red and the rest in the ink colour,
            // each 0.3 m below the last.
            for (int i = 0; i < lines.Length; i++)
                Text(lines[i], new Vector3(13.6f, 2.85f - i * 0.3f, 12f), 90f, 0.17f, i == 0 ? new Color(0.7f, 0.1f, 0.08f) : _ink);

            // The wall of monitors on the north wall.
            Deco("Wall of sets metal", _navy, -8f, 2.3f, 35.58f, 8f, 7f, N - T);
            Screen(new Vector3(0f, 4.6f, 35.56f), Vector3.back, 5.4f, 3.04f, 0);
            for (int i = 0; i < 4; i++)
            {
                // Side screens: i 0 and 1 go left (x -5.3), i 2 and 3 right; even i sits low at
                // 3.6 m, odd i high at 5.5 m; feeds come out as 1 for left-low, 3 for left-high
                // and right-low, and 2 for right-high.
                Screen(new Vector3(i < 2 ? -5.3f : 5.3f, i % 2 == 0 ? 3.6f : 5.5f, 35.56f), Vector3.back, 3f, 1.69f, i == 3 ? 2 : i == 0 ? 1 : 3);
            }
            // World clocks.
            string[] clocks = { "LOS ANGELES", "NEW YORK", "LONDON", "TOKYO" };
            for (int i = 0; i < clocks.Length; i++)
            {
                // Clock faces 4 m apart starting at x -6, each with two hands drawn as thin bars.
                float x = -6f + i * 4f;
                Deco("Clock plastic", _white, x - 0.35f, 7.3f, 35.6f, x + 0.35f, 8f, N - T);
                Deco("Clock hand", _dark, x - 0.02f, 7.65f, 35.57f, x + 0.02f, 7.92f, 35.6f);
                Deco("Clock hand", _dark, x - 0.02f, 7.63f, 35.57f, x + 0.18f, 7.67f, 35.6f);
                Text(clocks[i], new Vector3(x, 7.12f, 35.56f), 0f, 0.14f, Color.white);
            }
            // The filing cabinets, the copier, the coffee.
            for (int i = 0; i < 4; i++)
                Wall("Filing metal", _steel, 12.6f, 0f, 18f + i * 1.1f, 13.5f, 1.35f, 18.9f + i * 1.1f);
            Wall("Copier plastic", _white, 12.4f, 0f, 24f, 13.5f, 1.1f, 25.4f);
            Wall("Counter wood", _walnut, -13.5f, 0f, 32.6f, -10f, 0.95f, 35.4f);
            Deco("Coffee metal", _dark, -12.6f, 0.95f, 34.2f, -11.8f, 1.4f, 35f);
            Planter(9.5f, 34.6f);
            Planter(-9.2f, 8.2f);

            // Light troughs hung from the ceiling on rods.
            foreach (float at in new[] { -8f, -0.5f, 7.5f })
            {
                Deco("Trough metal", _dark, at - 0.14f, 6.5f, 9f, at + 0.14f, 6.62f, 34f);
                Deco("Trough light", _lampWarm, at - 0.1f, 6.47f, 9.1f, at + 0.1f, 6.5f, 33.9f);
                foreach (float lz in new[] { 11f, 21.5f, 32f })
                    Deco("Trough rod metal", _dark, at - 0.02f, 6.62f, lz, at + 0.02f, 8.9f, lz + 0.04f);
            }
            Light_(new Vector3(-4f, 5.6f, 15f), Warm, 1.4f, 12f, false);
            Light_(new Vector3(3f, 5.6f, 26f), Warm, 1.4f, 13f, false);
            Light_(new Vector3(0f, 4.4f, 33f), Screens, 0.9f, 7f, false);
        }

        /// <summary>
        /// Builds a desk pod centred at (x, z): a shared desk with a fabric divider and six seats,
        /// three on each side.
        /// </summary>
        private static void Pod(float x, float z)
        {
            Wall("Desk wood", _desk, x - 2.4f, 0.66f, z - 0.85f, x + 2.4f, 0.75f, z + 0.85f);
            Solid("Desk panel fabric", _blueFabric, x - 2.4f, 0.75f, z - 0.03f, x + 2.4f, 1.15f, z + 0.03f);
            foreach (float lx in new[] { -2.3f, 0f, 2.3f })
                Deco("Desk leg metal", _dark, x + lx - 0.05f, 0f, z - 0.75f, x + lx + 0.05f, 0.66f, z + 0.75f);
            // i chooses the seat along x (1.55 m apart) and j the side of the divider; the monitor
            // sits 0.32 m off the divider on its side.
            for (int i = -1; i <= 1; i++)
                for (int j = -1; j <= 1; j += 2)
                {
                    float px = x + i * 1.55f, pz = z + j * 0.32f;
                    Deco("Monitor plastic", _dark, px - 0.3f, 0.86f, pz - 0.025f, px + 0.3f, 1.22f, pz + 0.025f);
                    // The glow panel is pushed a little further out on the same side; C# remainder
                    // keeps the sign, so (i + j) of -2, 0 or 2 gives blue and ±1 gives pale.
                    Deco("Monitor glow", (i + j) % 2 == 0 ? _screenBlue : _screenPale, px - 0.27f, 0.89f, pz + j * 0.026f - 0.004f, px + 0.27f, 1.19f, pz + j * 0.026f + 0.004f);
                    Deco("Keyboard plastic", _dark, px - 0.22f, 0.75f, z + j * 0.55f - 0.07f, px + 0.22f, 0.77f, z + j * 0.55f + 0.07f);
                    // Paper stacks vary in height by (i + 2) % 3: i = -1 gives 1, 0 gives 2 and 1
                    // gives 0 extra steps of 2 cm.
                    Deco("Paper", _white, px + 0.36f, 0.75f, z + j * 0.5f - 0.14f, px + 0.58f, 0.765f + 0.02f * ((i + 2) % 3), z + j * 0.5f + 0.14f);
                    // Chairs sit 1.35 m out from the pod centre, and passing j makes each backrest
                    // face away from the desk.
                    Chair(px, z + j * 1.35f, j);
                }
        }

        /// <summary>
        /// Builds a chair from a seat, a backrest on the given side (+1 north, -1 south), a stem
        /// and a foot bar.
        /// </summary>
        private static void Chair(float x, float z, int side)
        {
            Deco("Chair fabric", _dark, x - 0.24f, 0.44f, z - 0.22f, x + 0.24f, 0.52f, z + 0.22f);
            Deco("Chair fabric", _dark, x - 0.22f, 0.56f, z + side * 0.22f - 0.03f, x + 0.22f, 1.02f, z + side * 0.22f + 0.03f);
            Deco("Chair metal", _steel, x - 0.03f, 0.04f, z - 0.03f, x + 0.03f, 0.44f, z + 0.03f);
            Deco("Chair metal", _steel, x - 0.22f, 0.02f, z - 0.03f, x + 0.22f, 0.07f, z + 0.03f);
        }

        /// <summary>
        /// Builds the studio set: acoustic panels, the curved backdrop, the anchor desk, three
        /// cameras, a floor monitor, the lighting grid with cans and panels, an on-air light and
        /// room lights.
        /// </summary>
        private static void Studio()
        {
            // Acoustic panels on the east wall and the back wall.
            for (float z = -29f; z < -8f; z += 2.2f)
                Deco("Acoustic panel fabric", _acousticDark, E - 0.36f, 4.8f, z, E - T, 7.6f, z + 1.8f);
            for (float x = -2.2f; x < 12f; x += 2.2f)
                Deco("Acoustic panel fabric", _acousticDark, x, 0.4f, S + T, x + 1.8f, 4.6f, S + 0.36f);

            Deco("Set floor", _setFloor, 7.6f, 0.025f, -25f, 13.6f, 0.05f, -13f);
            Deco("Set floor edge", _blueLit, 7.56f, 0.025f, -25f, 7.62f, 0.07f, -13f);
            // A curved backdrop of panels with a city skyline on it.
            for (int i = -3; i <= 3; i++)
            {
                // Seven backdrop panels on an arc of radius 7.1 around (6.1, -19), stretched by
                // 1.15 in z; i = 0 lands at (13.2, -19), and each panel is yawed by -f so it turns
                // to follow the curve.
                float f = i * 0.21f;
                var c = new Vector3(6.1f + 7.1f * Mathf.Cos(f), 2.3f, -19f + 7.1f * Mathf.Sin(f) * 1.15f);
                float yaw = -f * Mathf.Rad2Deg;
                Turned("Backdrop", _setBlue, c, new Vector3(0.14f, 4.5f, 1.72f), yaw, true);
                // The rib light is offset in the panel's own frame by rotating the offset with the
                // panel's yaw before adding it.
                Turned("Backdrop rib light", _blueLit, c + Quaternion.Euler(0, yaw, 0) * new Vector3(-0.09f, 0, 0.8f), new Vector3(0.04f, 4.4f, 0.06f), yaw, false);
                for (int j = 0; j < 4; j++)
                {
                    // Building heights come from a fixed arithmetic pattern, so every build looks
                    // the same: i = 0, j = 0 gives (4×37) % 9 = 4 and h = 0.5 + 0.64 = 1.14 m;
                    // heights range from 0.5 to 1.78 m.
                    float h = 0.5f + ((i + 4) * 37 + j * 23) % 9 * 0.16f;
                    // The block is raised so its base sits near the panel's lower part, and it
                    // steps 0.4 m along the panel for each j.
                    Turned("Backdrop city", _setCity, c + Quaternion.Euler(0, yaw, 0) * new Vector3(-0.11f, -2.25f + h * 0.5f + 0.4f, -0.62f + j * 0.4f), new Vector3(0.05f, h, T), yaw, false);
                }
            }
            Deco("Set screen metal", _dark, 12.75f, 2.25f, -20.9f, 12.85f, 4.35f, -17.1f);
            // Screen behind the anchors facing west, toward the cameras; feed 1.
            Screen(new Vector3(12.73f, 3.3f, -19f), Vector3.left, 3.5f, 1.97f, 1);

            // The anchor desk, an arc of five segments.
            for (int i = -2; i <= 2; i++)
            {
                // Five desk segments at 0.36 rad steps on an ellipse around (11.6, -19); i = 0
                // lands at (9.7, -19), in front of the anchor seat at x 11.2.
                float a = i * 0.36f;
                var c = new Vector3(11.6f - 1.9f * Mathf.Cos(a), 0.5f, -19f + 2.2f * Mathf.Sin(a));
                float yaw = a * Mathf.Rad2Deg;
                Turned("Anchor desk wood", _navy, c, new Vector3(0.5f, 1, 0.86f), yaw, true);
                Turned("Anchor desk top", _glossBlack, c + Vector3.up * 0.525f, new Vector3(0.7f, 0.05f, 0.9f), yaw, false);
                // The middle segment's front light is red and the others blue.
                Turned("Anchor desk light", i == 0 ? _redLit : _blueLit, c + Quaternion.Euler(0, yaw, 0) * new Vector3(-0.26f, -0.30f, 0f), new Vector3(0.02f, 0.07f, 0.8f), yaw, false);
            }
            // One collision box covers the whole desk arc, since the turned segments are solid for
            // shadows but not filed with the city boxes.
            FileWall(9.3f, 0f, -20.6f, 10.6f, 1f, -17.4f);
            Text("NEWS 6", new Vector3(9.4f, 0.62f, -19f), 90f, 0.3f, Color.white);
            Deco("Papers", _white, 9.65f, 1.05f, -19.3f, 9.9f, 1.07f, -18.9f);

            // Three cameras: the live one head-on, two angled.
            Camera_(4.4f, -19f, 90f, true);
            Camera_(5.2f, -23.4f, 62f, false);
            Camera_(5.2f, -14.6f, 118f, false);

            // The floor monitor and the camera cables.
            var monitorAt = new Vector3(6.6f, 1.2f, -12.2f);
            var monitorFacing = new Vector3(0.6f, 0f, -0.8f);
            // The facing vector is normalised because Screen uses it both to orient the quad and
            // to push it 1.2 cm forward.
            Screen(monitorAt, monitorFacing.normalized, 1f, 0.56f, 0);
            Deco("Monitor stand metal", _dark, 6.56f, 0f, -12.2f, 6.64f, 0.92f, -12.12f);
            // Cables run from x -2.8 at the glass wall to the two cameras on the south side.
            Deco("Cable", _dark, -2.8f, 0.025f, -19.05f, 4.4f, 0.05f, -18.97f);
            Deco("Cable", _dark, -2.8f, 0.025f, -23.45f, 5.2f, 0.05f, -23.37f);

            // The lighting grid and its hangers.
            foreach (float x in new[] { 0f, 3.5f, 7f, 10.5f })
                Deco("Grid pipe steel", _dark, x - 0.04f, 7f, -29.5f, x + 0.04f, 7.08f, -7.5f);
            // Cross pipes sit 8 cm above the long pipes, so the two layers of the grid do not
            // overlap.
            foreach (float z in new[] { GlassS, -23f, -19f, GlassN, -11f })
                Deco("Grid pipe steel", _dark, -2.7f, 7.08f, z - 0.04f, 13.5f, 7.16f, z + 0.04f);
            foreach (float x in new[] { 1.5f, 11.5f })
                foreach (float z in new[] { -26f, -19f, -12f })
                    Deco("Grid hanger steel", _dark, x - 0.02f, 7.16f, z - 0.02f, x + 0.02f, 8.9f, z + 0.02f);

            // All cans and panel lights aim at this point on the set, near the anchor desk.
            var look = new Vector3(11f, 1.3f, -19f);
            foreach (float x in new[] { 3.5f, 7f, 10.5f })
                foreach (float z in new[] { -25f, -21f, -17f, -13f })
                {
                    var base_ = new Vector3(x, 6.7f, z);
                    // LookRotation turns the can's forward axis toward the set; the lens is placed
                    // 0.22 m along that axis, just in front of the 0.42 m body.
                    var q = Quaternion.LookRotation((look - base_).normalized, Vector3.up);
                    Piece("Studio can metal", _dark, base_, new Vector3(T, T, 0.42f), q, false);
                    // Cans east of x 8 get the cool lens and the rest the warm one.
                    Piece("Studio can light", x > 8f ? _lampCool : _lampWarm, base_ + q * Vector3.forward * 0.22f, new Vector3(0.22f, 0.22f, 0.02f), q, false);
                    Deco("Can yoke metal", _dark, x - 0.02f, 6.8f, z - 0.02f, x + 0.02f, 7f, z + 0.02f);
                }

            foreach (float z in new[] { -22.2f, -15.8f })
            {
                var base_ = new Vector3(6f, 4.4f, z);
                var q = Quaternion.LookRotation((look - base_).normalized, Vector3.up);
                Piece("Panel light metal", _dark, base_, new Vector3(0.9f, 0.6f, 0.1f), q, false);
                Piece("Panel light", _lampCool, base_ + q * Vector3.forward * 0.06f, new Vector3(0.82f, 0.52f, 0.02f), q, false);
                Deco("Panel drop steel", _dark, 5.97f, 4.7f, z - 0.02f, 6.03f, 7f, z + 0.02f);
            }

            // The second ON AIR box sits just south of the lobby's south wall, inside the studio,
            // facing south.
            OnAir(new Vector3(-1f, 3f, -7.22f), false);

            // The main studio light is forced per-pixel; the screen fill and cool fill use Auto.
            Light_(new Vector3(7.4f, 4.2f, -19f), StudioWhite, 1.9f, 10f, true);
            Light_(new Vector3(12f, 3.8f, -22.4f), Screens, 1f, 6f, false);
            Light_(new Vector3(1.5f, 4.4f, -12f), Cool, 0.7f, 8f, false);
        }

        /// <summary>
        /// Builds a studio camera on a pedestal at (x, z), facing yaw degrees; the offsets below
        /// are along the camera's forward axis.
        /// </summary>
        private static void Camera_(float x, float z, float yaw, bool on)
        {
            var q = Quaternion.Euler(0, yaw, 0);
            var b = new Vector3(x, 0f, z);
            // The base plate is rotated an extra 45 degrees so its corners lie off the camera's
            // axis.
            Piece("Pedestal metal", _steel, b + Vector3.up * 0.1f, new Vector3(0.9f, 0.16f, 0.9f), q * Quaternion.Euler(0, 45, 0), false);
            Piece("Pedestal metal", _dark, b + Vector3.up * 0.7f, new Vector3(0.2f, 1.1f, 0.2f), q, true);
            Piece("Studio camera plastic", _dark, b + Vector3.up * 1.5f + q * new Vector3(0, 0, -0.06f), new Vector3(0.38f, 0.4f, 0.8f), q, true);
            Piece("Studio camera lens", _glossBlack, b + Vector3.up * 1.5f + q * new Vector3(0, 0, 0.42f), new Vector3(0.22f, 0.22f, 0.18f), q, false);
            // The prompter glass is tilted 35 degrees about its local x over the lens.
            Piece("Prompter glass", _glossBlack, b + Vector3.up * 1.78f + q * new Vector3(0, 0, 0.40f), new Vector3(0.42f, 0.03f, 0.36f), q * Quaternion.Euler(-35f, 0, 0), false);
            Piece("Viewfinder", _screenPale, b + Vector3.up * 1.72f + q * new Vector3(0, 0, -0.48f), new Vector3(T, 0.18f, 0.02f), q, false);
            // Only the live camera's tally uses the glowing red.
            Piece("Tally light", on ? _redLit : _red, b + Vector3.up * 1.74f + q * new Vector3(0, 0, 0.2f), new Vector3(0.14f, 0.06f, 0.08f), q, false);
        }

        /// <summary>
        /// Builds the control room: raised floor with steps and a ramp, console rows, the monitor
        /// wall over the glass, racks, a ceiling and lights.
        /// </summary>
        private static void Control()
        {
            // The raised floor with steps up from the hall side.
            Solid("Riser carpet fabric", _carpetDark, W + T, 0f, S + T, HallW - 0.15f, Riser, -12f);
            FileFloor(W + T, S + T, HallW - 0.15f, -12f, Riser);
            int steps = 5;
            for (int i = 0; i < steps; i++)
            {
                // Steps descend north from the riser edge: i = 0 is 0.74 m high at z -12 to
                // -11.64, and i = 4 is 0.02 m at z -10.56 to -10.2.
                float h = Riser * (steps - 1 - i) / steps + 0.02f, z = -12f + i * 0.36f;
                Deco("Step carpet fabric", _carpetDark, -9.6f, 0f, z, -6.4f, h, z + 0.36f);
                Deco("Step nosing metal", _brass, -9.6f, h, z + 0.31f, -6.4f, h + 0.012f, z + 0.36f);
                FileFloor(-9.6f, z, -6.4f, z + 0.36f, h);
            }
            // An invisible slope from height 0 at z -10.1 up to the riser height at z -12 under
            // the steps, giving them a smooth walking surface.
            Ramp(-9.6f, -6.4f, -12f, Riser, -10.1f, 0f);
            // Rails along the riser's north edge on both sides of the 3.2 m step opening.
            Rail(W + T, -12f, -9.6f, -12f, Riser);
            Rail(-6.4f, -12f, HallW - 0.15f, -12f, Riser);

            // Two rows of consoles facing the glass.
            Console_(-4.5f, -26.4f, -15.4f);
            Console_(-8.4f, -25.6f, -16.2f);
            Deco("Switcher keys", _redLit, -4.75f, 1.745f, -20.6f, -4.55f, 1.76f, -19.8f);

            // The monitor wall over the glass.
            float wallX = -3.2f;
            Deco("Monitor wall metal", _dark, wallX, 3.5f, -26.6f, wallX + 0.04f, 5.15f, -15.4f);
            // The large programme screen faces west into the control room with feed 1, and a red
            // tally strip runs under it.
            Screen(new Vector3(wallX - 0.01f, 4.33f, -21f), Vector3.left, 2.8f, 1.58f, 1); // the programme
            Deco("Programme tally", _redLit, wallX - 0.03f, 3.5f, -22.4f, wallX, 3.53f, -19.6f);
            foreach (float z in new[] { -23.55f, -25.4f, -18.45f, -16.6f })
                foreach (float y in new[] { 3.93f, 4.74f })
                    Screen(new Vector3(wallX - 0.01f, y, z), Vector3.left, 1.42f, 0.77f, y > 4.4f ? (z < -21f ? 2 : 0) : 3);
            Text("CONTROL", new Vector3(-13.68f, 3.5f, -20f), 270f, 0.4f, Color.white);

            // Equipment racks along the west wall.
            for (int i = 0; i < 4; i++)
            {
                // Four racks 1 m wide on a 1.15 m pitch, standing on the riser.
                float z = -28.8f + i * 1.15f;
                Wall("Rack metal", _dark, W + T, Riser, z, -12.8f, 3f, z + 1f);
                for (int j = 0; j < 7; j++)
                    Deco("Rack light", j % 3 == 0 ? _screenBlue : j % 3 == 1 ? _greenLit : _red, -12.8f, 1.2f + j * 0.25f, z + 0.1f, -12.78f, 1.23f + j * 0.25f, z + 0.15f + (j * 3 % 5) * 0.15f);
            }
            // The ceiling slab is a Wall, so it is filed as a box from Low to 5.4 m, under the
            // remote room floor.
            Wall("Ceiling plaster", _acousticDark, W + T, Low, S + T, HallW - 0.15f, 5.4f, LobS - 0.15f);
            foreach (float z in new[] { -25f, -19f, -10f })
                Deco("Downlight", _lampWarm, -9.2f, 5.17f, z - 0.15f, -8.8f, Low, z + 0.15f);
            Light_(new Vector3(-7.5f, 4.4f, -21f), Screens, 1.1f, 7.5f, true);
            Light_(new Vector3(-9f, 4.4f, -10f), Warm, 0.9f, 6f, false);
        }

        /// <summary>
        /// Builds one console row along x from z0 to z1, with operator positions and chairs on its
        /// west side.
        /// </summary>
        private static void Console_(float x, float z0, float z1)
        {
            Wall("Console metal", _steel, x - 0.45f, Riser, z0, x + 0.45f, 1.66f, z1);
            Deco("Console top", _glossBlack, x - 0.5f, 1.66f, z0, x + 0.5f, 1.72f, z1);
            // Positions repeat every 1.3 m from z0 + 0.5 and stop once within 0.4 m of z1; from
            // -26.4 to -15.4 that gives eight, the last at -16.8.
            for (float z = z0 + 0.5f; z < z1 - 0.4f; z += 1.3f)
            {
                Deco("Fader", _dark, x - 0.3f, 1.72f, z - 0.4f, x + 0.1f, 1.74f, z + 0.4f);
                for (int k = 0; k < 6; k++)
                    Deco("Key light", k % 2 == 0 ? _screenBlue : _lampWarm, x - 0.22f, 1.74f, z - 0.32f + k * 0.12f, x - 0.14f, 1.75f, z - 0.26f + k * 0.12f);
                // Chair seat and back are raised to suit the console top on the riser, with a stem
                // down to the riser floor.
                Deco("Chair fabric", _dark, x - 1.2f, 1.34f, z - 0.22f, x - 0.76f, 1.42f, z + 0.22f);
                Deco("Chair fabric", _dark, x - 1.24f, 1.46f, z - 0.22f, x - 1.18f, 1.92f, z + 0.22f);
                Deco("Chair metal", _steel, x - 1.01f, Riser, z - 0.03f, x - 0.95f, 1.34f, z + 0.03f);
            }
        }

        /// <summary>
        /// Builds the remote room on top of the control room ceiling: a floor, a dark wall with
        /// glowing windows and a sea-coloured light.
        /// </summary>
        private static void Remote()
        {
            Deco("Remote floor", _dark, W + T, RemoteY - 0.06f, S + T, HallW - 0.15f, RemoteY, LobS - 0.15f);
            // The floor is filed for walking at RemoteY, but no walls or door are built around
            // this room.
            FileFloor(W + T, S + T, HallW - 0.15f, LobS - 0.15f, RemoteY);
            Deco("Remote wall", _seaDark, -13.5f, RemoteY, -24f, -13.4f, 8.9f, -14f);
            // Five windows 2 m apart starting at z -23, each with a bar across it.
            for (int i = 0; i < 5; i++)
            {
                float z = -23f + i * 2f;
                Deco("Remote window light", _seaLit, -13.4f, 7.1f, z - 0.6f, -13.37f, 8.7f, z + 0.6f);
                Deco("Remote window frame", _dark, -13.37f, 7.85f, z - 0.66f, -13.34f, 7.95f, z + 0.66f);
            }
            Light_(new Vector3(-10f, 8.4f, -19.8f), Sea, 1.2f, 5f, false);
        }

        /// <summary>
        /// Builds the stair up to the roof: a landing on the east side at 4.6 m, a flight up to it
        /// from the hall side and a flight on through the roof opening.
        /// </summary>
        private static void Stairs()
        {
            // A landing on the east side, a flight up to it and a flight on to the roof.
            Wall("Landing concrete", _concrete, OpenX1, 4.4f, LobS + 0.15f, E - T, 4.6f, LobN - 0.15f);
            FileFloor(OpenX1, LobS + 0.15f, E - T, LobN - 0.15f, 4.6f);
            // The first flight rises eastward from x 3.2 to 11.2 along the south side of the
            // stairwell; the second comes back westward along the north side from 4.6 m to the
            // roof, under the deck opening.
            Flight(OpenX0, OpenX1, -6.4f, -3.6f, 0f, 4.6f);
            Flight(OpenX1, OpenX0, 3.6f, 6.4f, 4.6f, Top);

            // A guard rail on the landing's open west edge, between the two flights.
            Rail(OpenX1, -3.5f, OpenX1, 3.5f, 4.6f);
            Deco("Stair light", _lampCool, 6f, 4f, -6.85f, 9f, 4.12f, -6.78f);
            Text("ROOF", new Vector3(13.68f, 6.6f, 0f), 90f, 0.40f, _ink);
            Light_(new Vector3(8.5f, 6.4f, 0f), Cool, 1f, 9f, false);
        }

        /// <summary>
        /// Builds a 24-step flight along x from xFrom to xTo over the strip z0 to z1, climbing from
        /// yFrom to yTo; xTo may be smaller than xFrom.
        /// </summary>
        private static void Flight(float xFrom, float xTo, float z0, float z1, float yFrom, float yTo)
        {
            int steps = 24;
            for (int i = 0; i < steps; i++)
            {
                // For the first flight each step is 8 / 24 ≈ 0.33 m deep and rises 4.6 / 24 ≈ 0.19
                // m; step i's top sits at the height of its upper edge.
                float x0 = Mathf.Lerp(xFrom, xTo, (float)i / steps), x1 = Mathf.Lerp(xFrom, xTo, (i + 1f) / steps);
                float y = Mathf.Lerp(yFrom, yTo, (i + 1f) / steps);
                Deco("Step concrete", _concrete, x0, y - 0.2f, z0, x1, y, z1);
                Deco("Step nosing", _yellow, x0 - 0.015f, y - 0.03f, z0, x0 + 0.015f, y + 0.005f, z1);
                // Min and max are needed because the return flight runs toward smaller x, so x1
                // lies west of x0 there.
                FileFloor(Mathf.Min(x0, x1), z0, Mathf.Max(x0, x1), z1, y);
            }
            var a = new Vector3(xFrom, yFrom, (z0 + z1) * 0.5f);
            var b = new Vector3(xTo, yTo, (z0 + z1) * 0.5f);
            // An invisible sloped collider along the flight's centre line, as wide as the flight,
            // lies under the individual step floors.
            RampBox(a, b, z1 - z0);
            foreach (float z in new[] { z0 + 0.04f, z1 - 0.04f })
            {
                var p0 = new Vector3(xFrom, yFrom + 1f, z);
                var p1 = new Vector3(xTo, yTo + 1f, z);
                // Two handrails 1 m above the step line, 4 cm in from each side, each oriented by
                // LookRotation along the flight.
                Piece("Handrail steel", _steel, (p0 + p1) * 0.5f, new Vector3(0.06f, 0.06f, (p1 - p0).magnitude), Quaternion.LookRotation((p1 - p0).normalized, Vector3.up), false);
            }
        }

        /// <summary>
        /// Builds the roof: the stair hut, the uplink dish and its cabinet, air-conditioning units,
        /// a mast and a cable tray.
        /// </summary>
        private static void Roof()
        {
            // The hut over the stair's top.
            Wall("Stair hut brick", _brick, 2.2f, Top, 3.15f, 12.2f, Top + 3f, OpenZ0);
            Wall("Stair hut brick", _brick, 2.2f, Top, OpenZ1, 12.2f, Top + 3f, 6.85f);
            Wall("Stair hut brick", _brick, OpenX1, Top, OpenZ0, 11.5f, Top + 3f, OpenZ1);
            Solid("Stair hut roof metal", _roof, 2f, Top + 3f, 3f, 12.4f, Top + 3.2f, 7f);
            Deco("Stair hut light", _lampWarm, 2.16f, Top + 2.4f, 4.4f, 2.2f, Top + 2.6f, 5.6f);

            // The dish: a plinth, a yoke, and the reflector.
            Wall("Dish plinth concrete", _concrete, -2.2f, Top, 18f, 2.2f, Top + 0.6f, 22f);
            Solid("Dish yoke steel", _steel, -0.3f, Top + 0.6f, 19.7f, 0.3f, Top + 2.9f, 20.3f);
            // The dish aims up and toward -x and -z; the hub sits behind its centre along that aim
            // and the feed arm and red feed in front.
            var dir = new Vector3(-0.35f, 0.75f, -0.56f).normalized;
            var dq = Quaternion.LookRotation(dir, Vector3.up);
            var dc = new Vector3(0f, Top + 3.3f, 20f);
            DishMesh(dc, dq, 2.9f, 0.85f);
            Piece("Dish hub steel", _steel, dc - dq * Vector3.forward * T, new Vector3(0.6f, 0.6f, 0.6f), dq, true);
            Piece("Dish feed steel", _dark, dc + dq * Vector3.forward * 1.1f, new Vector3(0.08f, 0.08f, 2.2f), dq, false);
            Piece("Dish feed", _red, dc + dq * Vector3.forward * 2.2f, new Vector3(T, T, T), dq, false);

            // The uplink cabinet.
            var sw = new Vector3(DishSwitchX, Top, 19.2f);
            Wall("Uplink cabinet metal", _steel, sw.x - 0.35f, Top, 19.8f, sw.x + 0.35f, Top + 1.4f, 20.4f);
            Deco("Uplink label", _redLit, sw.x - 0.25f, Top + 1.1f, 19.78f, sw.x + 0.25f, Top + 1.25f, 19.8f);
            Text("UPLINK", new Vector3(sw.x, Top + 0.85f, 19.77f), 0f, 0.16f, Color.white);

            // Air-conditioning units.
            foreach (var pz in new[] { new Vector2(-8f, -22f), new Vector2(-8f, GlassN), new Vector2(8f, 31f), new Vector2(-9f, 30f) })
            {
                // Each unit is filed as a box; the grilles sit on its south face.
                Wall("AC unit metal", _steel, pz.x - 1.3f, Top, pz.y - 1.1f, pz.x + 1.3f, Top + 1.5f, pz.y + 1.1f);
                for (int i = 0; i < 4; i++)
                    Deco("AC grille metal", _dark, pz.x - 1f, Top + 0.3f + i * 0.28f, pz.y - 1.14f, pz.x + 1f, Top + 0.42f + i * 0.28f, pz.y - 1.1f);
            }
            // The mast.
            Solid("Mast steel", _red, 9.8f, Top, -24.2f, 10.2f, Top + 9f, -23.8f);
            // Mast arms every 1.7 m from 11.2 m up, ending below the beacon at Top + 9.
            for (float y = 11.2f; y < Top + 9f; y += 1.7f)
                Deco("Mast arm steel", _white, 9.2f, y, -24.05f, 10.8f, y + 0.12f, -23.95f);
            Deco("Mast beacon", _redLit, 9.85f, Top + 9f, -24.15f, 10.15f, Top + 9.3f, -23.85f);
            // A cable tray along x = 0 from the mast area to the dish plinth.
            Deco("Cable tray steel", _dark, -0.15f, Top, -22f, 0.15f, Top + 0.12f, 18f);
        }

        /// <summary>
        /// Builds the walled yard south of the building: asphalt, parking bays, two live trucks, a
        /// mast with two small dishes and the yard light and sign.
        /// </summary>
        private static void Yard()
        {
            // The walled yard south of the building, with bays, trucks and a mast.
            Deco("Yard asphalt", _asphalt, W, 0f, YardS, E, 0.02f, S);
            for (int i = 0; i < 5; i++)
                Deco("Yard bay paint", _white, -10f + i * 5f, 0.02f, -51.4f, -9.85f + i * 5f, 0.028f, -44f);
            Wall("Yard wall brick", _brick, W, 0f, YardS, E, 2.4f, YardS + T);
            Wall("Yard wall brick", _brick, E - T, 0f, YardS + T, E, 2.4f, S);
            // The west yard wall runs up to z -44 and starts again at -36, leaving an 8 m gate.
            Wall("Yard wall brick", _brick, W, 0f, YardS + T, W + T, 2.4f, -44f);
            Wall("Yard wall brick", _brick, W, 0f, -36f, W + T, 2.4f, S);   // the gap between is the gate

            // One truck turned 90 degrees and one facing north; FileWallAround inside LiveTruck
            // handles both orientations.
            LiveTruck(new Vector3(-5f, 0f, -48f), 90f);
            LiveTruck(new Vector3(8f, 0f, -38.5f), 0f);
            Solid("Yard mast steel", _steel, 10.7f, 0f, -50.8f, 11.3f, 22f, -50.2f);
            for (float y = 3; y < 22; y += 3)
                Deco("Yard mast steel", _red, 10.3f, y, -50.9f, 11.7f, y + 0.14f, -50.1f);
            foreach (float my in new[] { 15f, 18.5f })
                DishMesh(new Vector3(10.4f, my, -50.5f), Quaternion.LookRotation(Vector3.left), 0.8f, 0.25f);
            Deco("Yard mast beacon", _redLit, 10.8f, 22f, -50.7f, 11.2f, 22.35f, -50.3f);

            Deco("Yard lamp", _lampWarm, -1f, 4.4f, -30.16f, 1f, 4.6f, S);
            Light_(new Vector3(0f, 4.3f, -33f), Warm, 1.2f, 14f, false);
            Text("NEWS 6  ·  LIVE UNITS", new Vector3(0f, 3.4f, -30.03f), 0f, 0.50f, Color.white);
        }

        /// <summary>
        /// Builds a live truck at a yard point with a yaw; all parts are given in truck-local
        /// offsets.
        /// </summary>
        private static void LiveTruck(Vector3 at, float yaw)
        {
            var q = Quaternion.Euler(0f, yaw, 0f);
            // Rotates a truck-local centre by the yaw and adds the truck position, so every part
            // turns with the truck.
            void Ctn(string n, Material m, Vector3 c, Vector3 size, bool solid = false)
            {
                Piece(n, m, at + q * c, size, q, solid);
            }
            Ctn("Live truck body metal", _white, new Vector3(0, 1.55f, -0.6f), new Vector3(2.2f, 1.9f, 4.4f), true);
            Ctn("Live truck cab metal", _white, new Vector3(0, 1.2f, 2.4f), new Vector3(2.1f, 1.3f, 1.7f), true);
            Ctn("Live truck screen glass", _glossBlack, new Vector3(0, 1.62f, 2.9f), new Vector3(1.9f, 0.5f, 0.74f));
            Ctn("Live truck stripe", _red, new Vector3(0, 0.85f, 0.4f), new Vector3(2.24f, 0.22f, 5.9f));
            Ctn("Live truck band", _navy, new Vector3(0, 1.9f, -0.6f), new Vector3(2.24f, 0.7f, 4f));
            foreach (float lx in new[] { -1f, 1f })
                foreach (float lz in new[] { -1.9f, 2.4f })
                    Ctn("Live truck tyre rubber", _dark, new Vector3(lx, 0.4f, lz), new Vector3(0.28f, 0.8f, 0.8f));
            // The raised mast and its dish.
            Ctn("Live truck mast steel", _steel, new Vector3(0, 4f, -1.6f), new Vector3(0.14f, 3f, 0.14f));
            // The roof dish uses the truck's own rotation, so it faces the truck's forward
            // direction.
            DishMesh(at + q * new Vector3(0f, 5.5f, -1.3f), q, 0.7f, 0.22f);
            foreach (int s in new[] { -1, 1 })   // lettering on both flanks
            {
                // Lettering sits just outside each flank (s is -1 or 1); Text returns null when no
                // font is available, so the rotation is applied only when a label exists.
                Transform t = Text("NEWS 6", at + q * new Vector3(s * 1.135f, 1.9f, -0.6f), 0f, 0.5f, Color.white);
                // The label's forward axis points across the truck, toward the opposite flank.
                if (t != null) t.localRotation = Quaternion.LookRotation(q * new Vector3(-s, 0f, 0f), Vector3.up);
            }
            // Files one axis-aligned box for the whole truck; rotating the size by the yaw swaps
            // its footprint, so at yaw 90 the 2.3 × 6.4 m truck files as 6.4 m in x and 2.3 m in
            // z.
            FileWallAround(at, q, new Vector3(2.3f, 2.5f, 6.4f), new Vector3(0f, 0f, 0.2f));
        }

        /// <summary>
        /// Builds a sofa block filed as a wall, with its back along the longer side: the z0 edge
        /// when wider in x, otherwise the x0 edge.
        /// </summary>
        private static void Sofa(float x0, float z0, float x1, float z1)
        {
            Wall("Sofa fabric", _blueFabric, x0, 0f, z0, x1, 0.45f, z1);
            if (x1 - x0 > z1 - z0)
            {
                // The back rises from the 0.45 m seat to 0.9 m (the Riser value).
                Deco("Sofa back fabric", _blueFabric, x0, 0.45f, z0, x1, Riser, z0 + 0.22f);
            }
            else
            {
                Deco("Sofa back fabric", _blueFabric, x0, 0.45f, z0, x0 + 0.22f, Riser, z1);
            }
        }

        /// <summary>
        /// Builds a pot filed as a wall, with six tilted leaves around it.
        /// </summary>
        private static void Planter(float x, float z)
        {
            Wall("Planter ceramic", _dark, x - 0.32f, 0f, z - 0.32f, x + 0.32f, 0.6f, z + 0.32f);
            for (int i = 0; i < 6; i++)
            {
                // 1.047 rad is about 60 degrees, so six leaves go round the stem; alternate leaves
                // sit 0.15 m higher.
                float a = i * 1.047f;
                Piece("Plant leaves", _leaf, new Vector3(x + Mathf.Cos(a) * 0.18f, 1.05f + (i % 2) * 0.15f, z + Mathf.Sin(a) * 0.18f), new Vector3(0.14f, 0.85f, 0.05f), Quaternion.Euler(Mathf.Sin(a) * 22f, -a * Mathf.Rad2Deg, Mathf.Cos(a) * 22f), false);
            }
        }

        #region Primitives

        /// <summary>
        /// Makes one scaled unit cube under _root in station-local space; solid pieces cast shadows
        /// and get a BoxCollider, while other pieces cast no shadow.
        /// </summary>
        private static Transform Piece(string name, Material m, Vector3 centre, Vector3 size, Quaternion turn, bool solid)
        {
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            var t = go.transform; t.SetParent(_root, false);
            t.localPosition = centre; t.localRotation = turn; t.localScale = size;
            // All cubes share one mesh, so changing it would change every piece.
            go.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cube;
            var r = go.GetComponent<MeshRenderer>(); r.sharedMaterial = m; r.shadowCastingMode = solid ? ShadowCastingMode.On : ShadowCastingMode.Off;
            if (solid) go.AddComponent<BoxCollider>();
            _made++;
            return t;
        }

        /// <summary>
        /// A cube turned only about y by the given yaw in degrees.
        /// </summary>
        private static Transform Turned(string name, Material m, Vector3 centre, Vector3 size, float yaw, bool solid) =>
            Piece(name, m, centre, size, Quaternion.Euler(0, yaw, 0), solid);

        /// <summary>
        /// A non-solid axis-aligned cube from two opposite corners; the corners may be given in
        /// either order, because the size uses absolute differences.
        /// </summary>
        private static Transform Deco(string name, Material m, float x0, float y0, float z0, float x1, float y1, float z1) =>
            Piece(name, m, new Vector3(x0 + x1, y0 + y1, z0 + z1) * 0.5f, new Vector3(Mathf.Abs(x1 - x0), Mathf.Abs(y1 - y0), Mathf.Abs(z1 - z0)), Quaternion.identity, false);

        /// <summary>
        /// The same as Deco, but solid: it casts shadows and gets a collider.
        /// </summary>
        private static Transform Solid(string name, Material m, float x0, float y0, float z0, float x1, float y1, float z1) =>
            Piece(name, m, new Vector3(x0 + x1, y0 + y1, z0 + z1) * 0.5f, new Vector3(Mathf.Abs(x1 - x0), Mathf.Abs(y1 - y0), Mathf.Abs(z1 - z0)), Quaternion.identity, solid: true);

        /// <summary>
        /// A solid cube that is also filed with SwingCityBoxes, which Deco and Solid alone do not
        /// do.
        /// </summary>
        private static Transform Wall(string name, Material m, float x0, float y0, float z0, float x1, float y1, float z1)
        {
            Transform t = Solid(name, m, x0, y0, z0, x1, y1, z1);
            FileWall(x0, y0, z0, x1, y1, z1);
            return t;
        }

        /// <summary>
        /// Converts the local box to world game units, (Origin + local) × U, and passes centre x
        /// and z, width, depth, top and bottom to SwingCityBoxes.
        /// </summary>
        private static void FileWall(float x0, float y0, float z0, float x1, float y1, float z1) =>
            SwingCityBoxes.Add((Origin.x + (x0 + x1) * 0.5f) * U, (Origin.z + (z0 + z1) * 0.5f) * U, Mathf.Abs(x1 - x0) * U, Mathf.Abs(z1 - z0) * U, (Origin.y + Mathf.Max(y0, y1)) * U, (Origin.y + Mathf.Min(y0, y1)) * U);

        /// <summary>
        /// Files an axis-aligned box around a rotated object; the footprint comes from the rotated
        /// size vector's absolute x and z, and the height runs from 0 to size.y.
        /// </summary>
        private static void FileWallAround(Vector3 at, Quaternion q, Vector3 size, Vector3 middle)
        {
            var c = at + q * middle;
            var s = q * size;
            float hx = Mathf.Abs(s.x) * 0.5f, hz = Mathf.Abs(s.z) * 0.5f;
            FileWall(c.x - hx, 0f, c.z - hz, c.x + hx, size.y, c.z + hz);
        }

        /// <summary>
        /// Files a walkable slab whose top is at the given height and which reaches 0.2 m below it.
        /// </summary>
        private static void FileFloor(float x0, float z0, float x1, float z1, float top) =>
            SwingCityBoxes.AddFloor((Origin.x + (x0 + x1) * 0.5f) * U, (Origin.z + (z0 + z1) * 0.5f) * U, Mathf.Abs(x1 - x0) * U, Mathf.Abs(z1 - z0) * U, (Origin.y + top) * U, (Origin.y + top - 0.2f) * U);

        /// <summary>
        /// A roof slab 0.3 m thick, solid and filed as a floor at Top.
        /// </summary>
        private static void Deck(float x0, float z0, float x1, float z1) { Solid("Roof deck metal", _roof, x0, Top - 0.3f, z0, x1, Top, z1); FileFloor(x0, z0, x1, z1, Top); }

        /// <summary>A wall along x with a door opening in it.</summary>
        private static void WallDoorX(string name, Material m, float z, float x0, float x1, float door, float wide, float top)
        {
            // zn and zF bound the 0.3 m wall thickness; d0 and d1 are the door edges along x.
            float zn = z - 0.15f, zF = z + 0.15f, d0 = door - wide * 0.5f, d1 = door + wide * 0.5f;
            // Side pieces are skipped when the door reaches the wall's end, so a door at an end
            // leaves no zero-width piece.
            if (d0 > x0) Wall(name, m, x0, 0f, zn, d0, top, zF);
            if (x1 > d1) Wall(name, m, d1, 0f, zn, x1, top, zF);
            // The lintel always runs from 2.4 m to top over the door, and the frame is added.
            Wall(name, m, d0, 2.4f, zn, d1, top, zF);
            Frame(door, z, wide, true);
        }

        /// <summary>
        /// The same as WallDoorX for a wall running along z at the given x, with the door centred
        /// at z = door.
        /// </summary>
        private static void WallDoorZ(string name, Material m, float x, float z0, float z1, float door, float wide, float top)
        {
            float xn = x - 0.15f, xF = x + 0.15f, d0 = door - wide * 0.5f, d1 = door + wide * 0.5f;
            if (d0 > z0) Wall(name, m, xn, 0f, z0, xF, top, d0);
            if (z1 > d1) Wall(name, m, xn, 0f, d1, xF, top, z1);
            Wall(name, m, xn, 2.4f, d0, xF, top, d1);
            Frame(x, door, wide, false);
        }

        /// <summary>
        /// Draws a brass door frame: two jambs at the door's edges and a head bar at 2.4 m, 0.36 m
        /// deep across the wall; alongX says the wall runs along x.
        /// </summary>
        private static void Frame(float x, float z, float wide, bool alongX)
        {
            float half = wide * 0.5f, depth = 0.18f;
            foreach (int side in new[] { -1, 1 })
                if (alongX)
                    Deco("Door frame metal", _brass, x + side * half - 0.04f, 0f, z - depth, x + side * half + 0.04f, 2.45f, z + depth);
                else
                    Deco("Door frame metal", _brass, x - depth, 0f, z + side * half - 0.04f, x + depth, 2.45f, z + side * half + 0.04f);
            if (alongX)
                Deco("Door frame metal", _brass, x - half, 2.4f, z - depth, x + half, 2.48f, z + depth);
            else
                Deco("Door frame metal", _brass, x - depth, 2.4f, z - half, x + depth, 2.48f, z + half);
        }

        /// <summary>
        /// Glass is filed like a wall, so it blocks movement, but it casts no shadow.
        /// </summary>
        private static void Glass(string name, float x0, float y0, float z0, float x1, float y1, float z1) =>
            Wall(name + "~nomerge", _glass, x0, y0, z0, x1, y1, z1).GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;

        /// <summary>Guardrail between two points: two rails and a post about every 1.5 m.</summary>
        private static void Rail(float x0, float z0, float x1, float z1, float y)
        {
            var a = new Vector3(x0, y + 1f, z0);
            var b = new Vector3(x1, y + 1f, z1);
            float span = (b - a).magnitude;
            // Very short spans are skipped because the direction below divides by the span.
            if (span < 0.05f) return;
            Piece("Rail steel", _steel, (a + b) * 0.5f, new Vector3(0.07f, 0.07f, span), Quaternion.LookRotation((b - a) / span, Vector3.up), solid: true);
            Piece("Rail steel", _steel, (a + b) * 0.5f + Vector3.down * 0.5f, new Vector3(0.05f, 0.05f, span), Quaternion.LookRotation((b - a) / span, Vector3.up), solid: true);
            // There is at least one section, and the loop places posts + 1 posts, both ends
            // included.
            int posts = Mathf.Max(1, Mathf.RoundToInt(span / 1.5f));
            for (int i = 0; i <= posts; i++)
                Piece("Rail post steel", _steel, Vector3.Lerp(a, b, (float)i / posts) + Vector3.down * 0.5f, new Vector3(0.06f, 1f, 0.06f), Quaternion.identity, false);
        }

        /// <summary>A walkable slope over [x0, x1] from zLow (height yLow) to zHigh (height yHigh).</summary>
        private static void Ramp(float x0, float x1, float zHigh, float yHigh, float zLow, float yLow) => RampBox(new Vector3((x0 + x1) * 0.5f, yLow, zLow), new Vector3((x0 + x1) * 0.5f, yHigh, zHigh), Mathf.Abs(x1 - x0));

        /// <summary>An invisible sloped collider between two points.</summary>
        private static void RampBox(Vector3 a, Vector3 b, float wide)
        {
            var q = Quaternion.LookRotation((b - a).normalized, Vector3.up);
            var go = new GameObject("Stair ramp concrete~nomerge");
            go.transform.SetParent(_root, false);
            go.transform.localRotation = q;
            // Moving the box down by half its thickness along its own up puts its top face on the
            // line from a to b.
            go.transform.localPosition = (a + b) * 0.5f - q * Vector3.up * 0.15f;
            go.AddComponent<BoxCollider>().size = new Vector3(wide, T, (b - a).magnitude);
        }

        /// <summary>A dish's reflector: a shallow paraboloid, both faces.</summary>
        private static void DishMesh(Vector3 at, Quaternion aim, float radius, float deep)
        {
            var vs = new List<Vector3>(350);
            var tris = new List<int>(1728);
            // Each face has 7 rings of 25 vertices (the seam is duplicated), 175 per face and 350
            // in all; 6 × 24 quads of two triangles give 864 indices per face, matching the list
            // capacities.
            const int rings = 6, seg = 24;
            for (int side = 0; side < 2; side++)
            {
                int baseI = vs.Count;
                for (int r = 0; r <= rings; r++)
                    for (int s = 0; s <= seg; s++)
                    {
                        float t = (float)r / rings, a = s * Mathf.PI * 2f / seg;
                        // The depth grows with the square of the ring fraction, so the rim sits
                        // deep and the centre at 0; the two faces are 4 cm apart along z.
                        vs.Add(new Vector3(Mathf.Cos(a) * radius * t, Mathf.Sin(a) * radius * t, deep * t * t + (side == 0 ? 0.02f : -0.02f)));
                    }
                for (int r = 0; r < rings; r++)
                    for (int s = 0; s < seg; s++)
                    {
                        int i = baseI + r * (seg + 1) + s, j = i + seg + 1;
                        // The back face uses the opposite winding, so one face is visible from
                        // each side.
                        if (side == 0) tris.AddRange(new[] { i, j + 1, j, i, i + 1, j + 1 });
                        else tris.AddRange(new[] { i, j, j + 1, i, j + 1, i + 1 });
                    }
            }
            var mesh = new Mesh { name = "News 6 dish" };
            mesh.SetVertices(vs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            var go = new GameObject("Dish metal~nomerge", typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(_root, false);
            go.transform.localPosition = at;
            go.transform.localRotation = aim;
            // Each dish gets its own new mesh and uses the white material.
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            go.GetComponent<MeshRenderer>().sharedMaterial = _white;
        }

        /// <summary>
        /// Builds a w by h quad facing along n, adds it to Monitors with its idle material, and
        /// gives feed 3 the bars picture and other feeds the card.
        /// </summary>
        private static void Screen(Vector3 centre, Vector3 n, float w, float h, int feed)
        {
            // right lies across the screen, from the cross product of up with -n; for n = back
            // this is +x, and the triangle order then makes the visible face point along n. The
            // cross product is zero if n is vertical.
            Vector3 right = Vector3.Cross(Vector3.up, -n).normalized * (w * 0.5f), up = Vector3.up * (h * 0.5f);
            var mesh = new Mesh { name = "News 6 picture" };
            mesh.vertices = new[] { -right - up, -right + up, right + up, right - up };
            mesh.uv = new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
            mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            var go = new GameObject("News 6 monitor screen~nomerge", typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(_root, false);
            // The vertices are already oriented, so only position is set, 1.2 cm out along n to
            // sit in front of the surface behind it.
            go.transform.localPosition = centre + n * 0.012f;
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.GetComponent<MeshRenderer>();
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.sharedMaterial = feed == 3 ? _bars : _card;
            Monitors.Add(new Monitor { picture = r, feed = feed, idle = r.sharedMaterial });
        }

        /// <summary>A red ON AIR light with its label.</summary>
        private static void OnAir(Vector3 at, bool facesNorth)
        {
            var a = Piece("On air lamp~nomerge", _red, at, new Vector3(1.3f, 0.38f, 0.10f), Quaternion.identity, false);
            OnAirLamps.Add(a.GetComponent<MeshRenderer>());
            // facesNorth moves the label 6 cm toward +z and turns it 180 degrees; otherwise it
            // moves 6 cm toward -z with no turn.
            Text("ON AIR", at + Vector3.forward * (facesNorth ? 0.06f : -0.06f), facesNorth ? 180f : 0f, 0.24f, Color.white);
        }

        /// <summary>
        /// Makes a point light with no shadows; bright forces per-pixel rendering, and others leave
        /// the choice to the renderer.
        /// </summary>
        private static void Light_(Vector3 at, Color c, float intensity, float range, bool bright = false)
        {
            var go = new GameObject("News 6 lamp~nomerge");
            go.transform.SetParent(_root, false);
            go.transform.localPosition = at;
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = c;
            l.intensity = intensity;
            l.range = range;
            l.shadows = LightShadows.None;
            l.renderMode = bright ? LightRenderMode.ForcePixel : LightRenderMode.Auto;
            // Lights are created switched off and listed in Lamps with their bright flag.
            l.enabled = false;
            Lamps.Add(new Lamp { light = l, bright = bright });
        }

        /// <summary>
        /// Makes a bold centred TextMesh label turned by yaw, about height metres tall, or returns
        /// null when the built-in font cannot be loaded.
        /// </summary>
        private static Transform Text(string text, Vector3 at, float yaw, float height, Color colour)
        {
            // The font is loaded once and cached for later labels and builds.
            if (_font == null) _font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            if (_font == null) return null;
            var go = new GameObject("News 6 text~nomerge");
            go.transform.SetParent(_root, false);
            go.transform.localPosition = at;
            go.transform.localRotation = Quaternion.Euler(0, yaw, 0);
            var tm = go.AddComponent<TextMesh>();
            tm.text = text;
            tm.font = _font;
            tm.fontSize = 96;
            tm.fontStyle = FontStyle.Bold;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            // characterSize is height × 0.1, paired with the fixed font size of 96.
            tm.characterSize = height * 0.1f;
            tm.color = colour;
            if (_textMat == null)
            {
                Shader ls = Shader.Find("Swing/Label3D");
                // The label shader is used when present, with the font atlas as its texture;
                // otherwise the font's own material is shared.
                _textMat = ls != null ? new Material(ls) { name = "News 6 label", mainTexture = _font.material.mainTexture } : _font.material;
                // The font's atlas can be rebuilt after the labels are made.
                Font.textureRebuilt += (f) => { if (_textMat != null && f == _font) _textMat.mainTexture = f.material.mainTexture; };
            }
            go.GetComponent<MeshRenderer>().sharedMaterial = _textMat;
            return go.transform;
        }

        #endregion
    }
}
