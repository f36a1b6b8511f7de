/*
 * Surveys the city's coast for stunt jump sites, builds the chosen ramps, and judges each run over
 * one. CityWatch starts Survey once the shoreline or waterfront changes and the box count settles.
 * Survey then rebuilds the set saved under the city's key, or samples the coast with TryWater and
 * TryCargo, keeps a spaced set that Speeds can fly, saves it and calls BuildAll. Built kickers go
 * to SwingCarJumps, whose launch, landing and splash events drive an Attempt that StepAttempt
 * judges after touchdown. A counted run gets a side camera, brief slow motion and OnGUI captions,
 * and completions are saved by a rounded lip key.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    // Stunt jumps surveyed from the city's coast: ramps that throw the car over a
    // stretch of water, or along the waterfront over a parked vehicle or road works,
    // onto open ground beyond. A jump counts when the car leaves the lip fast enough
    // and comes down inside the landing without crashing; a completed jump is shown
    // on screen and saved once per place.
    [DefaultExecutionOrder(1990)]
    public sealed class SwingStuntJumps : MonoBehaviour
    {
        // === Construction ==========================================================
        static Material _steel, _steelDark, _yellow, _black, _white, _wood, _woodDark,
            _ply, _plate, _sleeper, _earth, _earthDark, _stone, _orange, _flagBlack,
            _flagWhite, _pole, _lampGlow, _boxBlue, _boxRed, _boxGreen, _cabWhite,
            _carrierRed, _glass, _tyre, _hub, _vanStripe, _rust;

        // The kicker: 11 m long, 2.1 m of rise, 6.6 m wide.
        const float KickLen = 11f;
        /// <summary>
        /// The face follows y = rise·(z/len)², so the slope at the lip is 2 × 2.1 / 11 ≈ 0.38,
        /// about 21°. Kicker, OnFace, OnFaceStrip and LipAngle all use that same profile.
        /// </summary>
        const float KickRise = 2.1f;
        const float KickWidth = 6.6f;
        /// <summary>
        /// Fly takes the upward speed off the lip as min(v·2·KickRise/KickLen, Climb). At 16 m/s
        /// that is about 6.1 m/s up, and from about 42 m/s on it stays at 16.
        /// </summary>
        const float Climb = 16f;      // the most upward speed a kicker gives, and the least lip speed tried
        /// <summary>
        /// RunUpMin also caps how far back the car is put after a splash. It also sets the
        /// provisional landing end used in the first spacing checks.
        /// </summary>
        const float RunUpMin = 60f;   // shortest run-up a jump may have
        const float RunUpLook = 150f; // how far back a run-up is looked for
        /// <summary>
        /// Speeds keeps the far landing this far short of the open ground's end. The landing
        /// clearance in Build also reaches this far beyond the landing.
        /// </summary>
        const float RunOut = 34f;     // ground must run on at least this far past the landing
        const float RunHalf = 2.3f;   // half width of the run-up lane
        const float LandHalf = 3.2f;  // half width of the landing
        /// <summary>
        /// OnPromenade needs a lane's near side at least PromIn from the water's edge and its far
        /// side at most PromOut from it. FileBays also pads every parking spot by PromIn.
        /// </summary>
        const float PromIn = 1.2f;    // nearest a lane may come to the water's edge
        const float PromOut = 14.4f;  // farthest a lane may be from the water's edge
        const float LandMost = 64f;   // farthest landing from the lip
        /// <summary>
        /// Spacing also decides lighting: StepLights turns a jump's lamp on only while the camera
        /// is nearer than this to its lip.
        /// </summary>
        const float Spacing = 200f;   // keep the set to a few jumps, spread through the city
        /// <summary>
        /// Selection stops once this many are kept. Water jumps may take up to MaxWater of them,
        /// and land jumps fill the rest.
        /// </summary>
        const int Want = 12;          // jumps per city
        const int MaxWater = 7;       // at most this many over water
        const float VMax = 72f;       // fastest lip speed tried

        /// <summary>
        /// The real time at which the current slice of survey work began. The survey yields a frame
        /// whenever Budget passes 2.5 ms and then resets this.
        /// </summary>
        float _budgetAt;
        float Budget => Time.realtimeSinceStartup - _budgetAt;

        // The chosen set, stored per city: a city surveyed before is built again
        // from the list without surveying the ground.
        const string CacheKey = "swing.stunts.places";
        /// <summary>
        /// Part of the cache key, so a saved set with any other version prefix is not read and the
        /// city is surveyed again.
        /// </summary>
        const string SurveyVersion = "v5";
        /// <summary>
        /// The number of obstacle kinds, one per entry of Cargo, CargoAcross, CargoDepth and
        /// CargoTall.
        /// </summary>
        const int Kinds = 5;
        /// <summary>
        /// TryCargo and CargoFits both put the obstacle's near face here. A kind's gap therefore
        /// runs from 13 m to 13 m plus its depth.
        /// </summary>
        const float CargoAt0 = 13f; // how far past the lip the cargo starts

        // === Watching the car ======================================================
        bool _shot;
        bool _dressed;
        Camera _cam;
        /// <summary>
        /// _camAt is the fixed camera position, and _look is the smoothed point it aims at. _fov0
        /// is the field of view that is restored when the shot ends.
        /// </summary>
        Vector3 _camAt, _look;
        float _shotT, _fov0;
        /// <summary>
        /// The car the shot was begun for. StepShot ends the shot as soon as the driven car is any
        /// other.
        /// </summary>
        SwingTraffic.Car _shotCar;

        // === What appears on screen ================================================
        enum Say { None, Jump, Complete, Again }
        Say _say = Say.None;
        float _sayT;
        /// <summary>
        /// Figures for the COMPLETE panel, taken when a jump is judged, so later changes to the set
        /// do not alter what is shown.
        /// </summary>
        Done _done;
        const float JumpMost = 8f;      // longest the STUNT JUMP caption stays
        const float CompleteFor = 4.6f;
        const float AgainFor = 1.9f;
        const float U = 6.76f;          // world units per metre

        // === Found ==================================================================
        public const string FoundKey = "swing.stunts.found";

        /// <summary>
        /// The single instance, created by Boot. Static members such as All, Found, Blocked and
        /// Seen reach the live set through it.
        /// </summary>
        static SwingStuntJumps _it;
        /// <summary>
        /// The parent of every built jump. Destroying it in Strike removes the whole set, and
        /// Blocked and Seen pass over colliders beneath it.
        /// </summary>
        Transform _set;
        /// <summary>
        /// Seconds the city's box count has stayed unchanged while a new survey is pending.
        /// </summary>
        float _settle;
        /// <summary>
        /// Non-null while Survey runs, which keeps CityWatch from starting a second survey.
        /// </summary>
        Coroutine _survey;
        /// <summary>
        /// The built jumps in id order. A jump's id is its index here, and that index is also the
        /// tag SwingCarJumps reports on launch.
        /// </summary>
        readonly List<Jump> _jumps = new List<Jump>(Want);
        /// <summary>
        /// Keys of every jump ever completed in any city, as stored under FoundKey.
        /// </summary>
        readonly HashSet<string> _foundKeys = new HashSet<string>();

        // === The car, leaving the lip ==============================================
        Attempt _attempt;
        /// <summary>
        /// The jump whose run-up the car is being put back on after a splash, together with the
        /// unscaled time since the fade began.
        /// </summary>
        Jump _putBack;
        float _putBackT;

        // Slow motion over the top of a counted jump: 0.3, held, then eased back to 1.
        const float Slow = 0.3f;
        const float SlowHold = 0.8f;
        const float SlowOut = 0.45f;
        /// <summary>
        /// True while this class holds the time-scale override. _timeAt is the unscaled time at
        /// which it took it.
        /// </summary>
        bool _timeTaken;
        float _timeAt;
        /// <summary>
        /// _builtFor is the shoreline and waterfront signature last surveyed for. _boxesWere is the
        /// last box count seen while waiting; it starts at -1, a count CityWatch never acts on
        /// because it needs more than 50 boxes.
        /// </summary>
        int _builtFor = -1;
        int _boxesWere = -1;

        /// <summary>
        /// Names for obstacle kinds 0 to 4 in order. Dress uses the name as a land jump's title.
        /// </summary>
        static readonly string[] Cargo =
        {
            "THE CONTAINERS", "THE CAR CARRIER", "THE REMOVAL VAN", "THE TOW TRUCK", "THE ROAD WORKS"
        };
        /// <summary>
        /// Per kind, indexed like Cargo: the width across the lane, the depth along the jump and
        /// the height, in metres. Depth sets the gap a car must clear, and height sets how low it
        /// may pass over the obstacle in Fly.
        /// </summary>
        static readonly float[] CargoAcross = { 6.3f, 7.8f, 7.4f, 7.6f, 5.2f };
        static readonly float[] CargoDepth = { 5.2f, 2.7f, 2.6f, 2.6f, 0.6f };
        static readonly float[] CargoTall = { 2.65f, 3.45f, 3.35f, 2.8f, 1.05f };
        /// <summary>
        /// Padded parking rectangles. Each one is filed under every 20 m grid cell it touches, so
        /// InBay only has to look in one cell.
        /// </summary>
        static readonly Dictionary<long, List<Rect>> _bays = new Dictionary<long, List<Rect>>();
        /// <summary>
        /// The HUD slot tag under which OnGUI reserves screen space for its captions.
        /// </summary>
        static readonly int ShowTag = SwingHud.Id("stuntjumps.show");

        // ---------------------------------------------------------------- dress
        static void Materials()
        {
            // The materials are made once and shared by every jump, including jumps rebuilt after
            // a re-survey.
            if (_steel != null) return;

            _steel = Mat("Kicker steel", new Color(0.42f, 0.44f, 0.46f), 0.55f, 0.40f);
            _steelDark = Mat("Kicker frame", new Color(0.13f, 0.14f, 0.15f), 0.40f, Slow);
            _yellow = Glow("Safety yellow", new Color(0.95f, 0.74f, 0.05f), Slow);
            _black = Mat("Chevron black", new Color(0.03f, 0.03f, 0.03f), 0.20f, Slow);
            _white = Mat("Paint white", new Color(0.86f, 0.87f, 0.88f), 0.10f, 0.50f);
            _wood = Mat("Scaffold board", new Color(0.72f, 0.57f, 0.38f), 0f, 0.18f);
            _woodDark = Mat("Board seam", new Color(0.30f, 0.22f, 0.14f), 0f, 0.10f);
            _ply = Mat("Ply", new Color(0.55f, 0.42f, 0.27f), 0f, 0.15f);
            _plate = Mat("Trench plate", new Color(0.52f, 0.47f, 0.42f), 0.35f, 0.32f);
            _sleeper = Mat("Sleeper", new Color(0.36f, 0.27f, 0.19f), 0f, 0.10f);
            _earth = Mat("Earth", new Color(0.36f, 0.27f, 0.18f), 0f, 0.08f);
            _earthDark = Mat("Earth rut", new Color(0.22f, 0.16f, 0.10f), 0f, 0.05f);
            _stone = Mat("Stone", new Color(0.50f, 0.48f, 0.45f), 0f, 0.20f);
            _orange = Mat("Barrier orange", new Color(0.95f, 0.36f, 0.05f), 0f, 0.35f);
            _flagBlack = Mat("Flag black", new Color(0.02f, 0.02f, 0.02f), 0f, 0.20f);
            _flagWhite = Glow("Flag white", new Color(0.92f, 0.92f, 0.90f), 0.12f);
            _pole = Mat("Flag pole", new Color(0.75f, 0.76f, 0.78f), 0.8f, 0.6f);
            _lampGlow = Glow("Flag lamp", new Color(1f, 0.62f, 0.12f), LandHalf);
            _boxBlue = Mat("Container blue", new Color(0.10f, 0.25f, 0.50f), 0.40f, Slow);
            _boxRed = Mat("Container red", new Color(0.55f, 0.12f, 0.08f), 0.40f, Slow);
            _boxGreen = Mat("Container green", new Color(0.12f, 0.35f, 0.20f), 0.40f, Slow);
            _cabWhite = Mat("Cab white", new Color(0.86f, 0.87f, 0.88f), 0.20f, 0.55f);
            _carrierRed = Mat("Carrier red", new Color(0.78f, 0.14f, 0.10f), 0.20f, 0.45f);
            _glass = Mat("Cab glass", new Color(0.05f, 0.07f, 0.09f), 0.1f, 0.90f);
            _tyre = Mat("Tyre", new Color(0.03f, 0.03f, 0.03f), 0f, 0.12f);
            _hub = Mat("Hub", new Color(0.45f, 0.46f, 0.47f), 0.8f, 0.5f);
            _vanStripe = Mat("Van stripe", new Color(0.08f, 0.22f, 0.55f), 0.2f, 0.5f);
            _rust = Mat("Rust", new Color(0.40f, 0.20f, 0.10f), Slow, 0.2f);
        }

        static Material Mat(string name, Color c, float metal, float gloss)
        {
            // Uses a Standard-shader material; _Metallic and _Glossiness are that shader's own
            // property names for metalness and smoothness.
            var m = new Material(Shader.Find("Standard")) { name = name + " (stunts)", color = c };
            m.SetFloat("_Metallic", metal);
            m.SetFloat("_Glossiness", gloss);
            return m;
        }

        static Material Glow(string name, Color c, float strength)
        {
            // The base colour is dimmed to 60%, while the emission is the full colour times
            // strength. The glow therefore scales with strength while the base tint stays the
            // same.
            var m = Mat(name, c * 0.6f, 0f, 0.4f);
            // The Standard shader only uses _EmissionColor while the _EMISSION keyword is enabled.
            m.EnableKeyword("_EMISSION");
            m.SetColor("_EmissionColor", c * strength);
            return m;
        }

        // Names a jump after what it crosses, and picks the look of its ramp.
        void Dress(Jump j, in Cand c, int i)
        {
            // The middle of the gap on the ground plane, measured along the jump from the lip. The
            // nearby-feature tests below measure from this point.
            Vector3 over = c.lip + c.dir * ((c.gapFrom + c.gapTo) * 0.5f);

            string theme;
            if (c.water)
            {
                // The nearest feature sets the title, checked in this order: the marina within 140
                // m of its mouth, then the warehouse bay within 260 m, then a pier within half its
                // length plus 40 m, and otherwise the width of the gap.
                bool marina = SwingWaterfront.HasMarina
                    && Flat(new Vector3(SwingWaterfront.MarinaMouth.x, 0, SwingWaterfront.MarinaMouth.y) - over) < 140f;
                bool pier = false;
                foreach (var p in SwingWaterfront.Piers)
                    if (Flat(p.centre - over) < p.length * 0.5f + 40f) { pier = true; break; }
                bool wh = false;
                if (SwingWarehouseDistrict.Built > 0)
                {
                    SwingWarehouseDistrict.RazorBay(out Vector3 wb, out _);
                    wh = Flat(wb - over) < 260f;
                }
                // Example: a gap from 6 m to 52 m is 46 m wide, so with no marina, bay or pier
                // near it the jump is THE HARBOUR; a 30 m gap gives THE INLET.
                theme = marina ? "THE MARINA" : wh ? "THE WAREHOUSE DOCK" :
                    pier ? "THE PIER" : (c.gapTo - c.gapFrom) > 40f ? "THE HARBOUR" : "THE INLET";
                j.over = pier ? "the water and the pier" : "the water";
                j.art = (i % 2 == 0) ? 0 : 2; // steel or sleepers, alternating
            }
            else
            {
                // The kind is clamped so that an out-of-range value still finds a name.
                theme = Cargo[Mathf.Clamp(c.obstacle, 0, Cargo.Length - 1)];
                j.over = theme.ToLowerInvariant();
                // Art by kind: containers and the tow truck get steel, the car carrier gets ply,
                // the removal van gets earth, and road works get sleepers.
                j.art = c.obstacle == 0 ? 0 : c.obstacle == 1 ? 1
                      : c.obstacle == 2 ? 3 : c.obstacle == 3 ? 0 : 2;
            }

            // The compass word comes from where the gap lies about the world origin: east or west
            // unless |z| is at least 2.4 times |x|. Example: over at (100, 0, 200) gives 240 >
            // 200, so EAST.
            string dir = Mathf.Abs(over.x) * 2.4f > Mathf.Abs(over.z)
                ? (over.x > 0 ? "EAST" : "WEST") : (over.z > 0 ? "NORTH" : "SOUTH");
            // A theme already used, whether bare or with a suffix, gets the direction appended.
            // The first jump of a theme keeps the bare name.
            j.name = theme;
            foreach (var o in _jumps)
                if (o.name == theme || o.name.StartsWith(theme + " ·")) { j.name = theme + " · " + dir; break; }
            // Further clashes get a numeral: II, III, then 4 up to 8. Example: a third pier jump
            // to the east, with THE PIER · EAST already taken, becomes THE PIER · EAST II.
            for (int n = 2; n < 9; n++)
            {
                bool clash = false;
                foreach (var o in _jumps) if (o.name == j.name) { clash = true; break; }
                if (!clash) break;
                j.name = theme + " · " + dir + " " + (n == 2 ? "II" : n == 3 ? "III" : n.ToString());
            }
        }

        // ---------------------------------------------------------------- mesh
        void Build(Jump j, in Cand c)
        {
            // Materials must exist before any part is made; after the first time the call returns
            // at once.
            Materials();
            var root = new GameObject("Stunt jump · " + j.name).transform;
            root.SetParent(_set, false);
            // The root sits at the ramp's foot facing along the jump. Every part below is placed
            // in a frame where z runs from the foot towards the landing and x runs across.
            root.SetPositionAndRotation(j.foot, Quaternion.LookRotation(j.dir, Vector3.up));
            j.root = root;

            Kicker(root, j);
            Flags(root, j);
            // Land jumps get their obstacle placed in the gap. Water jumps get bollards and cones
            // beside the run-up instead.
            if (!c.water) CargoAt(root, j, c);
            else Bollards(root, j);

            // The kicker is handed to the car's jump physics.
            SwingCarJumps.AddKicker(this, j.id, j.foot, j.dir, j.len, j.rise, j.width, j.fly, Climb);

            // The merge runs after every part exists. The run-up clearance that follows is centred
            // half the run-up behind the foot, reaching from 5.5 m beyond the run-up's far end to
            // the middle of the kicker.
            SwingStaticMerge.Merge(root, "stunt · " + j.name);

            // The run-up and the landing are cleared of placed props.
            SwingSpotClear.Clear(j.foot - j.dir * (j.runUp * 0.5f), Yaw(j.dir),
                j.runUp * 0.5f + KickLen * 0.5f, 3.1f,
                "a stunt jump's run-up", PromIn);
            // The landing clearance is centred halfway between the landing's near end and RunOut
            // past its far end. Example: a landing from 30 to 50 m gives a centre 57 m past the
            // lip and a half length of (20 + 34) / 2 + 6 = 33 m, so it clears from 24 to 90 m.
            Vector3 land = j.Lip + j.dir * ((j.landNear + j.landFar) * 0.5f + (RunOut * 0.5f));
            SwingSpotClear.Clear(new Vector3(land.x, j.foot.y, land.z), Yaw(j.dir),
                (j.landFar - j.landNear + RunOut) * 0.5f + 6f, LandHalf,
                "a stunt jump's landing", PromIn);
        }

        /// <summary>
        /// Compass yaw in degrees, 0 along +z and 90 along +x, as Atan2(x, z) gives.
        /// </summary>
        static float Yaw(Vector3 d) => Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;

        // ---- the ramp itself: a curved wedge the car rolls up
        void Kicker(Transform root, Jump j)
        {
            // hw is the half width. Only art 3, the earth ramp, flares its sides, widening 1.4 m
            // at the base for every metre of face height.
            float len = j.len, rise = j.rise, hw = j.width * 0.5f;
            bool sides = j.art == 3;
            float flare = sides ? 1.4f : 0f;

            var verts = new List<Vector3>(26 * 10);
            var tris = new List<int>(26 * 10);
            var uv = new List<Vector2>(26 * 10);
            // The face profile used by every part on it: y = rise·(z/len)². Example: halfway up
            // the 11 m ramp, y = 2.1 × 0.25 = 0.525 m.
            System.Func<float, float> rise01 = z =>
            {
                float t = Mathf.Clamp01(z / len);
                return rise * t * t; // flat at the foot, steepest at the lip
            };
            // Adds a quad as two triangles that share corner a, each quad with its own four
            // vertices and UVs. Normals are therefore never averaged across neighbouring quads.
            System.Action<Vector3, Vector3, Vector3, Vector3> Quad = (a, b, c, d) =>
            {
                int i = verts.Count;
                verts.Add(a); verts.Add(b); verts.Add(c); verts.Add(d);
                uv.Add(new Vector2(0, 0)); uv.Add(new Vector2(1, 0));
                uv.Add(new Vector2(1, 1)); uv.Add(new Vector2(0, 1));
                tris.Add(i); tris.Add(i + 1); tris.Add(i + 2);
                tris.Add(i); tris.Add(i + 2); tris.Add(i + 3);
            };
            // Twenty strips along the ramp. Each strip has a top quad plus a side quad on each
            // side running down to the ground.
            const int seg = 20;
            for (int i = 0; i < seg; i++)
            {
                float z0 = len * i / seg, z1 = len * (i + 1) / seg;
                float y0 = rise01(z0), y1 = rise01(z1);
                // top
                Quad(new Vector3(-hw, y0, z0), new Vector3(-hw, y1, z1),
                     new Vector3(hw, y1, z1), new Vector3(hw, y0, z0));
                // sides (flared out if we chose that art)
                float x0 = hw + flare * y0, x1 = hw + flare * y1;
                Quad(new Vector3(hw, y0, z0), new Vector3(hw, y1, z1),
                     new Vector3(x1, 0, z1), new Vector3(x0, 0, z0));
                Quad(new Vector3(-x0, 0, z0), new Vector3(-x1, 0, z1),
                     new Vector3(-hw, y1, z1), new Vector3(-hw, y0, z0));
            }
            // face and back
            float tip = hw + flare * rise;
            // The earth ramp gets a sloped back that runs 1.5 times the rise behind the lip, plus
            // two triangles that close its flared sides. The other ramps end in a vertical face.
            if (sides)
            {
                float back = rise * 1.5f;
                Quad(new Vector3(hw, rise, len), new Vector3(-hw, rise, len),
                     new Vector3(-tip, 0, len + back), new Vector3(tip, 0, len + back));
                // Repeating the first corner as the last turns this quad into a single triangle;
                // its second triangle has no area.
                Quad(new Vector3(hw, rise, len), new Vector3(tip, 0, len + back),
                     new Vector3(tip, 0, len), new Vector3(hw, rise, len));
                Quad(new Vector3(-hw, rise, len), new Vector3(-tip, 0, len),
                     new Vector3(-tip, 0, len + back), new Vector3(-hw, rise, len));
            }
            else
            {
                Quad(new Vector3(hw, rise, len), new Vector3(-hw, rise, len),
                     new Vector3(-hw, 0, len), new Vector3(hw, 0, len));
            }
            // Wound so the top faces up, or the collider cannot be hit from above.
            if (Vector3.Cross(verts[tris[1]] - verts[tris[0]], verts[tris[2]] - verts[tris[0]]).y < 0f)
                for (int i = 0; i < tris.Count; i += 3)
                {
                    int t = tris[i + 1]; tris[i + 1] = tris[i + 2]; tris[i + 2] = t;
                }
            // RecalculateNormals follows the winding settled above. The same mesh serves as both
            // the rendered shape and the collider.
            var mesh = new Mesh { name = "Stunt kicker" };
            mesh.SetVertices(verts); mesh.SetTriangles(tris, 0); mesh.SetUVs(0, uv);
            mesh.RecalculateNormals(); mesh.RecalculateBounds();

            var go = new GameObject("Kicker", typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(root, false);
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            // Art index to face material: 0 steel, 1 ply, 2 sleeper, and anything else earth.
            go.GetComponent<MeshRenderer>().sharedMaterial =
                j.art == 0 ? _steel : j.art == 1 ? _ply : j.art == 2 ? _sleeper : _earth;
            var col = go.AddComponent<MeshCollider>();
            col.sharedMesh = mesh;
            // The collider is registered with SwingCarJumps, alongside the kicker figures handed
            // over in Build.
            SwingCarJumps.Rides(this, col);

            // ---- the surface
            int art = j.art;
            switch (art)
            {
                case 0: // steel ribs across the face, yellow edges
                    // Ribs every 0.55 m from 0.6 m up to 0.2 m short of the lip, which makes 19
                    // ribs on the 11 m ramp.
                    for (float z = 0.6f; z < len - 0.2f; z += 0.55f)
                        OnFace(root, j, "Rib", _steelDark, z,
                            new Vector3(j.width - 0.3f, 0.025f, 0.05f), 0f, 0.004f);
                    Edges(root, j, _yellow, 0.14f);
                    break;
                case 1: // plywood boards
                    // Seam strips every 0.24 m lie under eight boards. Each board covers an eighth
                    // of the length less 3 cm, so the seams show in the gaps between boards.
                    for (float z = 0.15f; z < len; z += 0.24f)
                        OnFace(root, j, "Board seam", _woodDark, z,
                            new Vector3(j.width - 0.05f, 0.012f, 0.02f), 0f, 0.004f);
                    for (int k = 0; k < 8; k++)
                        OnFace(root, j, "Board", _wood, len * (k + 0.5f) / 8f,
                            new Vector3(j.width - 0.02f, 0.03f, len / 8f - 0.03f), 0f, 0.006f);
                    Edges(root, j, _yellow, 0.1f);
                    break;
                case 2: // trench plates on the face, sleepers stacked along the sides
                    OnFaceStrip(root, j, "Plate L", _plate, -hw * 0.5f, hw - 0.02f, 0.035f);
                    OnFaceStrip(root, j, "Plate R", _plate, hw * 0.5f, hw - 0.02f, 0.03f);
                    // Here z is a height: sleeper rows rise in 0.2 m steps from 0.09 m while still
                    // below the lip.
                    for (float z = 0.09f; z < rise; z += 0.20f)
                        foreach (float side in new[] { -1f, 1f })
                        {
                            // Inverting the face profile gives the distance at which the face
                            // reaches height z, and each sleeper row runs from there to the lip.
                            // Example: z = 0.49 gives √0.233 × 11 ≈ 5.3 m, so the sleeper is 5.7 m
                            // long and centred 8.2 m from the foot.
                            float zz = Mathf.Sqrt(Mathf.Clamp01(z / rise)) * len;
                            Part(root, "Sleeper", PrimitiveType.Cube, _sleeper,
                                new Vector3(side * (hw + 0.12f), z, (zz + len) * 0.5f),
                                new Vector3(0.24f, 0.17f, Mathf.Max(0.3f, len - zz)));
                        }
                    Edges(root, j, _yellow, 0.1f);
                    break;
                default: // an earth ramp with ruts, stones along its sides
                    OnFaceStrip(root, j, "Rut L", _earthDark, -0.9f, 0.55f, 0.012f);
                    OnFaceStrip(root, j, "Rut R", _earthDark, 0.9f, 0.55f, 0.012f);
                    // Nine stones alternate sides, spread from 1.2 m up to the lip. Each is pushed
                    // outward with the face height so they follow the flared side, and k·37° gives
                    // each one a different turn.
                    for (int k = 0; k < 9; k++)
                    {
                        float side = k % 2 == 0 ? -1f : 1f;
                        float z = 1.2f + k * (len - 1.5f) / 9f;
                        Part(root, "Stone", PrimitiveType.Sphere, _stone,
                            new Vector3(side * (hw + 0.4f + rise01(z) * 1.2f), 0.12f, z),
                            new Vector3(0.5f, 0.28f, 0.42f), new Vector3(0, k * 37f, 0));
                    }
                    break;
            }

            // A steel lip across the top, pitched like the face there, striped over.
            float lipAngle = Mathf.Atan2(2f * rise, len) * Mathf.Rad2Deg;
            // The lip bar and stripes are pitched by the face's slope at the lip,
            // atan(2·rise/len), about 21°, and sit 6 cm back from the edge.
            Part(root, "Lip angle", PrimitiveType.Cube, _steelDark,
                new Vector3(0, rise - 0.03f, len - 0.06f),
                new Vector3(j.width + 0.04f, 0.1f, 0.14f), new Vector3(-lipAngle, 0, 0));
            // Seven stripes across the full width, alternating yellow and black, starting and
            // ending with yellow.
            for (int k = 0; k < 7; k++)
                Part(root, "Lip stripe", PrimitiveType.Cube, (k % 2 == 0) ? _yellow : _black,
                    new Vector3(-hw + j.width * (k + 0.5f) / 7f, rise + 0.025f, len - 0.06f),
                    new Vector3(j.width / 7f, 0.012f, 0.15f), new Vector3(-lipAngle, 0, 0));
        }

        // A box laid on the ramp's curved face at distance z along it, pitched to match.
        void OnFace(Transform root, Jump j, string name, Material m, float z, Vector3 size,
            float x = 0f, float lift = 0.004f)
        {
            // This uses the same profile as the mesh. The pitch is the slope 2·rise·t/len at that
            // point, negated because a positive x rotation tips +z downward in Unity.
            float t = Mathf.Clamp01(z / j.len);
            float y = j.rise * t * t;
            float pitch = Mathf.Atan2(2f * j.rise * t, j.len) * Mathf.Rad2Deg;
            // The box is raised by half its height plus lift, so its underside sits just above the
            // face instead of cutting into it.
            Part(root, name, PrimitiveType.Cube, m,
                new Vector3(x, y + lift + size.y * 0.5f, z), size, new Vector3(-pitch, 0, 0));
        }

        void OnFaceStrip(Transform root, Jump j, string name, Material m, float x, float w, float thick)
        {
            // Twenty straight pieces follow the chords of the curve. Each is 1 cm longer than its
            // chord, so neighbours overlap and no gap shows at the bends.
            const int n = 20;
            for (int i = 0; i < n; i++)
            {
                float z0 = j.len * i / n, z1 = j.len * (i + 1) / n;
                float y0 = j.rise * (z0 / j.len) * (z0 / j.len);
                float y1 = j.rise * (z1 / j.len) * (z1 / j.len);
                float pitch = Mathf.Atan2(y1 - y0, z1 - z0) * Mathf.Rad2Deg;
                float run = Mathf.Sqrt((z1 - z0) * (z1 - z0) + (y1 - y0) * (y1 - y0));
                Part(root, name, PrimitiveType.Cube, m,
                    new Vector3(x, (y0 + y1) * 0.5f + thick * 0.5f + 0.003f, (z0 + z1) * 0.5f),
                    new Vector3(w, thick, run + 0.01f), new Vector3(-pitch, 0, 0));
            }
        }

        void Edges(Transform root, Jump j, Material m, float w)
        {
            // The edge strips lie inside the face, with their outer sides flush with the ramp's
            // edges.
            float hw = j.width * 0.5f;
            OnFaceStrip(root, j, "Edge L", m, -hw + w * 0.5f, w, 0.02f);
            OnFaceStrip(root, j, "Edge R", m, hw - w * 0.5f, w, 0.02f);
        }

        void Flags(Transform root, Jump j)
        {
            float hw = j.width * 0.5f;
            foreach (float s in new[] { -1f, 1f })
            {
                // Poles stand 0.6 m outside each side, 0.4 m short of the lip. A Unity cylinder is
                // 2 units tall, so a y scale of 3.5 centred at 3.5 spans from the ground to 7 m,
                // with the lamp just above.
                var at = new Vector3(s * (hw + 0.6f), 0f, j.len - 0.4f);
                Part(root, "Flag pole", PrimitiveType.Cylinder, _pole, at + Vector3.up * 3.5f,
                    new Vector3(0.12f, 3.5f, 0.12f), default, solid: true);
                Part(root, "Pole foot", PrimitiveType.Cylinder, _steelDark, at + Vector3.up * 0.1f,
                    new Vector3(0.6f, 0.1f, 0.6f));
                Part(root, "Pole lamp", PrimitiveType.Sphere, _lampGlow, at + Vector3.up * 7.15f,
                    Vector3.one * 0.3f);
                // The flag gets its own transform hung at 6.85 m, and it is listed in j.flags so
                // StepLights can swing it about the pole.
                var flag = new GameObject("Flag~nomerge").transform;
                flag.SetParent(root, false);
                flag.localPosition = at + Vector3.up * 6.85f;
                // A 5 by 3 checker, 2 m long and 1.2 m deep, trailing back from the pole along -z
                // and hanging below the hook point.
                for (int x = 0; x < 5; x++)
                    for (int y = 0; y < 3; y++)
                        Part(flag, "Square", PrimitiveType.Cube,
                            ((x + y) % 2 == 0) ? _flagBlack : _flagWhite,
                            new Vector3(0, -1.2f * (y + 0.5f) / 3f, -2f * (x + 0.5f) / 5f - 0.08f),
                            new Vector3(0.025f, 0.4f, 0.4f));
                j.flags.Add(flag);
            }

            // A small warm lamp over the lip, switched on only while the camera is near.
            var lampGo = new GameObject("Stunt lamp");
            lampGo.transform.SetParent(root, false);
            lampGo.transform.localPosition = new Vector3(0, j.rise + 4.5f, j.len - 1.5f);
            var lamp = lampGo.AddComponent<Light>();
            lamp.type = LightType.Point;
            lamp.color = new Color(1f, 0.72f, 0.4f);
            lamp.intensity = 2.6f;
            lamp.range = 22f;
            lamp.shadows = LightShadows.None;
            // The lamp starts switched off; StepLights turns it on and off by the camera's
            // distance.
            lamp.enabled = false;
            j.lamp = lamp;
        }

        // ---- what it goes over (offsets along DIR from the lip)
        void CargoAt(Transform root, Jump j, in Cand c)
        {
            // The cargo group sits at the middle of the gap, measured from the foot, so its parts
            // spread about local z = 0. The vehicles are laid lengthwise along x, across the lane.
            var parts = new GameObject("Cargo").transform;
            parts.SetParent(root, false);
            parts.localPosition = new Vector3(0f, 0f, j.len + (c.gapFrom + c.gapTo) * 0.5f);
            parts.localRotation = Quaternion.identity;

            switch (c.obstacle)
            {
                case 0:
                    // Two containers side by side along the jump, 2.64 m between centres and 2.44
                    // m wide each, 5.08 m deep together against the kind's 5.2 m. The second
                    // container's colour alternates with the jump's id.
                    Container(parts, new Vector3(0f, 0f, -1.32f), 6.1f, _boxBlue);
                    Container(parts, new Vector3(0f, 0f, 1.32f), 6.1f,
                        Mathf.Abs(j.id) % 2 == 0 ? _boxRed : _boxGreen);
                    break;
                case 1: CargoCarCarrier(parts); break;
                case 2: CargoRemovalVan(parts); break;
                case 3: CargoTowTruck(parts); break;
                default: CargoRoadWorks(parts); break;
            }
        }

        // A shipping container with ribbed sides and rust-coloured doors.
        void Container(Transform t, Vector3 at, float length, Material m)
        {
            // The 2.6 m tall body rests on the ground. Ribs every 0.6 m run along both long sides,
            // and rust-coloured doors close both ends.
            Part(t, "Container", PrimitiveType.Cube, m, at + Vector3.up * 1.30f,
                new Vector3(length, 2.6f, 2.44f), default, solid: true);
            for (float x = -length * 0.5f + 0.3f; x < length * 0.5f; x += 0.6f)
                foreach (float s in new[] { -1f, 1f })
                    Part(t, "Rib", PrimitiveType.Cube, m, at + new Vector3(x, 1.30f, s * 1.23f),
                        new Vector3(0.12f, 2.45f, 0.04f));
            foreach (float s in new[] { -1f, 1f })
                Part(t, "Doors", PrimitiveType.Cube, _rust,
                    at + new Vector3(s * (length * 0.5f + 0.01f), 1.30f, 0),
                    new Vector3(0.03f, 2.40f, RunHalf));
        }

        void CargoCarCarrier(Transform t)
        {
            // A two-deck trailer in which only the two decks are solid; the uprights, edges, cars,
            // drawbar and stand are scenery.
            Part(t, "Lower deck", PrimitiveType.Cube, _carrierRed, new Vector3(0, 0.85f, 0),
                new Vector3(7.6f, 0.3f, 2.5f), default, solid: true);
            Part(t, "Top deck", PrimitiveType.Cube, _steel, new Vector3(0, 2.25f, 0),
                new Vector3(7.4f, 0.12f, 2.5f), default, solid: true);
            for (float x = -3.6f; x <= 3.7f; x += 1.8f)
                foreach (float s in new[] { -1f, 1f })
                    Part(t, "Upright", PrimitiveType.Cube, _carrierRed,
                        new Vector3(x, 1.55f, s * 1.22f), new Vector3(0.12f, 1.4f, 0.12f));
            foreach (float s in new[] { -1f, 1f })
                Part(t, "Deck edge", PrimitiveType.Cube, _yellow, new Vector3(0, 2.33f, s * 1.24f),
                    new Vector3(7.4f, 0.05f, 0.05f));
            // A car on each deck.
            var blue = Mat("Carried car", new Color(0.10f, 0.28f, 0.55f), 0.4f, 0.6f);
            var white = Mat("Carried car 2", new Color(0.82f, 0.8f, 0.76f), 0.4f, 0.6f);
            foreach (float deckY in new[] { 1f, 2.31f })
            {
                Part(t, "Car", PrimitiveType.Cube, (deckY < 2f) ? blue : white,
                    new Vector3(0.3f, deckY + 0.36f, 0), new Vector3(4.2f, 0.55f, 1.8f));
                Part(t, "Car cabin", PrimitiveType.Cube, _glass,
                    new Vector3(0.1f, deckY + 0.82f, 0), new Vector3(2.1f, 0.4f, 1.6f));
            }
            Part(t, "Drawbar", PrimitiveType.Cube, _steelDark, new Vector3(4.3f, 0.6f, 0),
                new Vector3(1.4f, 0.14f, 0.3f), default, solid: false);
            Wheels(t, -2.6f, 1.05f, 0.45f);
            Wheels(t, -1.6f, 1.05f, 0.45f);
            Part(t, "Stand", PrimitiveType.Cube, _steelDark, new Vector3(3.3f, 0.35f, 0), new Vector3(0.15f, 0.7f, 0.15f));
        }

        void CargoRemovalVan(Transform t)
        {
            // The box sits behind the cab, and the two rear doors stand open, swung 75° each way.
            Part(t, "Box", PrimitiveType.Cube, _cabWhite, new Vector3(-0.8f, 1.95f, 0),
                new Vector3(5.4f, 2.6f, 2.5f), default, solid: true);
            foreach (float s in new[] { -1f, 1f })
                Part(t, "Stripe", PrimitiveType.Cube, _vanStripe, new Vector3(-0.8f, 1.9f, s * 1.26f),
                    new Vector3(5.3f, 0.45f, 0.02f));
            var cab = _cabWhite;
            // The cab spans from x = 1.9 to its front at 3.6, meeting the front end of the box.
            Cab(t, cab, xFront: 3.6f, len: 1.7f, halfW: 1.2f, top: 2.7f);
            Wheels(t, 2.4f, 1.0f, 0.45f);
            Wheels(t, -2.3f, 1.0f, 0.45f);
            foreach (float s in new[] { -1f, 1f })
                Part(t, "Rear door", PrimitiveType.Cube, cab, new Vector3(-3.55f, 1.95f, s * 1.25f + s * 0.55f),
                    new Vector3(0.04f, 2.4f, 1.15f), new Vector3(0, s * 75f, 0));
        }

        void CargoTowTruck(Transform t)
        {
            Part(t, "Flatbed", PrimitiveType.Cube, _steel, new Vector3(-1.1f, 1.25f, 0),
                new Vector3(5.2f, 0.16f, 2.5f), default, solid: true);
            Part(t, "Chassis", PrimitiveType.Cube, _steelDark, new Vector3(0, 0.8f, 0),
                new Vector3(7.4f, 0.4f, 1.1f), default, solid: true);
            foreach (float s in new[] { -1f, 1f })
                Part(t, "Bed rail", PrimitiveType.Cube, _yellow, new Vector3(-1.1f, 1.38f, s * 1.22f),
                    new Vector3(5.2f, 0.1f, 0.08f));
            Cab(t, _cabWhite, xFront: 3.7f, len: 2.1f, halfW: 1.2f, top: 2.6f);
            // Four amber beacons sit on the cab roof, and a new emissive material is made for each
            // one.
            for (int k = 0; k < 4; k++)
                Part(t, "Beacon", PrimitiveType.Cube, Glow("Tow beacon", new Color(1f, 0.55f, 0.05f), 2.5f),
                    new Vector3(2.6f, 2.67f, -0.66f + k * 0.44f), new Vector3(0.2f, 0.12f, 0.3f));
            Wheels(t, -2.6f, 1.05f, 0.5f);
            Wheels(t, -1.5f, 1.05f, 0.5f);
            Wheels(t, 2.9f, 1.05f, 0.5f);
        }

        void CargoRoadWorks(Transform t)
        {
            // Three water barriers end to end across the lane (orange, white, orange), with lamps
            // at both ends and a row of cones 1.2 m along the jump from them.
            for (int i = 0; i < 3; i++)
            {
                float x = -1.8f + i * 1.8f;
                Part(t, "Water barrier", PrimitiveType.Cube, (i % 2 == 0) ? _orange : _white,
                    new Vector3(x, 0.45f, 0f), new Vector3(1.75f, 0.9f, 0.45f), default, solid: true);
            }
            foreach (float s in new[] { -1f, 1f })
                Part(t, "Lamp", PrimitiveType.Sphere, _lampGlow, new Vector3(s * 2.6f, 1.02f, 0f),
                    Vector3.one * 0.18f);
            // A row of cones beside the barriers.
            for (int i = 0; i < 4; i++)
                Part(t, "Cone", PrimitiveType.Cylinder, _orange,
                    new Vector3(-2.2f + i * 1.45f, 0.36f, 1.2f), new Vector3(0.3f, 0.36f, 0.3f));
        }

        void Cab(Transform t, Material paint, float xFront, float len, float halfW, float top)
        {
            // fc is the cab's centre along x. The cab runs from 0.85 m up to top, so its height is
            // top minus 0.85.
            float fc = xFront - len * 0.5f;
            Part(t, "Cab", PrimitiveType.Cube, paint, new Vector3(fc, (0.85f + top) * 0.5f, 0f),
                new Vector3(len, top - 0.85f, halfW * 2f), default, solid: true);
            Part(t, "Windscreen", PrimitiveType.Cube, _glass,
                new Vector3(xFront + 0.01f, top - 0.42f, 0), new Vector3(0.03f, 0.6f, halfW * 2f - 0.25f));
            Part(t, "Bumper", PrimitiveType.Cube, _steelDark, new Vector3(xFront + 0.08f, 0.7f, 0),
                new Vector3(0.2f, 0.3f, halfW * 2f));
        }

        // A pair of wheels, turned so their round faces point out to the sides,
        // each with a hub just outside the tyre.
        void Wheels(Transform t, float x, float halfTrack, float r)
        {
            // x is the axle's place along the vehicle, and halfTrack is each tyre's offset to the
            // side. The cylinder is turned 90° about x so its axis runs across the vehicle, and
            // its y scale of 0.14 makes a 0.28 m wide tyre.
            foreach (float s in new[] { -1f, 1f })
            {
                var at = new Vector3(x, r, s * halfTrack);
                Part(t, "Tyre", PrimitiveType.Cylinder, _tyre, at, new Vector3(r * 2, 0.14f, r * 2),
                    new Vector3(90, 0, 0));
                Part(t, "Hub", PrimitiveType.Cylinder, _hub, new Vector3(x, r, s * (halfTrack + 0.08f)),
                    new Vector3(r, 0.02f, r), new Vector3(90, 0, 0));
            }
        }

        void Bollards(Transform root, Jump j)
        {
            // Bollards stand 2.2 m outside each side of the ramp and 2 m behind the foot. Four
            // cones sit in two alternating pairs along the run-up, 1.5 m and 5.5 m behind the
            // foot.
            float hw = j.width * 0.5f;
            foreach (float s in new[] { -1f, 1f })
            {
                var at = new Vector3(s * (hw + 2.2f), 0.35f, -2f);
                Part(root, "Bollard", PrimitiveType.Cylinder, _steelDark, at, new Vector3(0.45f, 0.35f, 0.45f), default, solid: true);
                Part(root, "Bollard cap", PrimitiveType.Cylinder, _steelDark, at + Vector3.up * 0.37f,
                    new Vector3(0.62f, 0.05f, 0.62f));
            }
            for (int i = 0; i < 4; i++)
                Part(root, "Cone", PrimitiveType.Cylinder, _orange,
                    new Vector3(((i % 2 == 0) ? -1f : 1f) * (hw + 0.6f), 0.36f, -1.5f - (i / 2) * 4f),
                    new Vector3(0.3f, 0.36f, 0.3f));
        }

        // A primitive placed under the parent; solid parts get a box collider, one
        // twice as tall for a cylinder so it matches the cylinder's height.
        Transform Part(Transform parent, string name, PrimitiveType type, Material m, Vector3 pos,
            Vector3 size, Vector3 euler = default, bool solid = false)
        {
            // SwingPrimitives.Create makes the primitive under the parent. Its position, rotation
            // and scale are then set local to that parent.
            var tr = SwingPrimitives.Create(parent, name, type, m);
            tr.localPosition = pos;
            tr.localRotation = Quaternion.Euler(euler);
            tr.localScale = size;
            if (solid)
            {
                var bc = tr.gameObject.AddComponent<BoxCollider>();
                // A cylinder is 2 units tall in local space against a cube's 1, so the collider is
                // stretched to match.
                if (type == PrimitiveType.Cylinder) bc.size = new Vector3(1f, 2f, 1f);
            }
            return tr;
        }

        // === The survey ==========================================================
        static string CityKey()
        {
            // The key changes with the version, the city's seed and its box count, so a change in
            // any of them makes the saved set miss. With no world session the seed counts as 0.
            var ws = FindAnyObjectByType<SwingWorldSession>();
            return SurveyVersion + "_" + (ws != null ? ws.CitySeed : 0u) + "_" + SwingCityBoxes.Count;
        }

        static string Write(List<Cand> keep)
        {
            // Each record holds nineteen numbers, comma-separated in invariant culture at up to
            // three decimals, and ends with ';'. The order must match the indices Read uses, and
            // the score is not saved.
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            var s = new System.Text.StringBuilder();
            foreach (var c0 in keep)
            {
                var c = c0;
                var f = new[]
                {
                    c.lip.x, c.lip.z, c.lipY, c.dir.x, c.dir.z, c.water ? 1f : 0f,
                    c.gapFrom, c.gapTo, c.landEnd, c.runUp, c.vmin, c.fly,
                    c.landNear, c.landFar, c.obstacle, c.obsH, c.obsDepth,
                    c.prom.x, c.prom.z
                };
                for (int k = 0; k < f.Length; k++)
                    s.Append(k == 0 ? "" : ",").Append(f[k].ToString("0.###", inv));
                s.Append(';');
            }
            return s.ToString();
        }

        static bool Read(string s, List<Cand> into)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // A record with other than 19 fields, or with a field that does not parse, fails the
            // whole read, and the caller then surveys. A string with no records also reads as a
            // failure.
            foreach (var rec in s.Split(';'))
            {
                if (rec.Length == 0) continue;
                var p = rec.Split(',');
                if (p.Length != 19) return false;
                var f = new float[19];
                for (int i = 0; i < 19; i++)
                    if (!float.TryParse(p[i], System.Globalization.NumberStyles.Float, inv, out f[i])) return false;
                into.Add(new Cand
                {
                    lip = new Vector3(f[0], 0f, f[1]), lipY = f[2],
                    dir = new Vector3(f[3], 0f, f[4]).normalized,
                    water = f[5] > 0.5f, gapFrom = f[6], gapTo = f[7], landEnd = f[8],
                    runUp = f[9], vmin = f[10], fly = f[11], landNear = f[12], landFar = f[13],
                    obstacle = Mathf.RoundToInt(f[14]), obsH = f[15], obsDepth = f[16],
                    prom = new Vector3(f[17], 0f, f[18])
                });
            }
            return into.Count > 0;
        }

        IEnumerator Survey()
        {
            // Strike clears the old set first. Waiting one frame lets Unity's deferred Destroy
            // remove the old colliders before the overlap probes below can hit them.
            Strike();
            yield return null;
            float t0 = Time.realtimeSinceStartup;
            _budgetAt = t0;
            _blockers.Clear();
            // The blocker tally and the parking bays are rebuilt for this survey; FlatGround reads
            // the bays through InBay.
            FileBays();
            var loop = SwingWaterfront.Coast;
            // A coast of fewer than eight points is not surveyed. _survey is cleared so that a
            // later signature change can start another survey.
            if (loop == null || loop.Length < 8) { _survey = null; yield break; }

            string key = CityKey();
            string cached = PlayerPrefs.GetString(CacheKey, "");
            var built = new List<Cand>(Want);
            // The saved string is the key, then '|', then the records. It is used only when that
            // prefix matches this city's key exactly.
            if (cached.StartsWith(key + "|") && Read(cached.Substring(key.Length + 1), built))
            {
                Log($"this city's {built.Count} found before (its key {key}): built from that");
                BuildAll(built);
                _survey = null;
                yield break;
            }

            // Sites every 14 m along the coast, each with the direction inland.
            var at = new List<Vector3>(1024);
            var ind = new List<Vector3>(1024);
            // Coast points are in world units and are divided by U to give metres. spareLeft
            // carries the distance to the next site over each corner, so sites stay 14 m apart
            // along the whole loop.
            const float perimStep = 14f;
            {
                float spareLeft = 0f;
                for (int i = 0; i < loop.Length; i++)
                {
                    var a0 = loop[i] / U;
                    var a1 = loop[(i + 1) % loop.Length] / U;
                    var e = a1 - a0;
                    float L = e.magnitude;
                    if (L < 0.001f) continue; // coincident corners
                    var n = e / L;
                    for (float x = spareLeft; x < L; x += perimStep)
                    {
                        var q = a0 + n * x;
                        // o is the edge's normal. It is flipped towards whichever side has land 6
                        // m out, and the site is kept only when land lies on exactly one side, so
                        // o ends up pointing inland.
                        var o = new Vector3(-n.y, 0, n.x);
                        var site = new Vector3(q.x, 0, q.y);
                        if (!Land(site + o * 6f)) o = -o;
                        if (!Land(site + o * 6f) || Land(site - o * 6f)) continue; // land on neither side, or on both
                        at.Add(site); ind.Add(o);
                    }
                    // Mathf.Repeat keeps the carried offset between 0 and 14. Example: starting at
                    // 0 on a 30 m edge, sites fall at 0, 14 and 28; Repeat(-30, 14) = 12, so the
                    // next edge's first site is 12 m in, 14 m after the last.
                    spareLeft = Mathf.Repeat(spareLeft - L, perimStep);
                }
            }

            var cands = new List<Cand>(256);
            int tried = 0;
            for (int i = 0; i < at.Count; i++)
            {
                var c0 = at[i];
                // Over the water: the lip 4 or 8 m inland, facing out to sea.
                var nIn = ind[i];
                // tan runs along the shore. d turns the seaward direction by multiples of 15°,
                // skipping the three nearest to straight out, so water lines leave at 30°, 45°,
                // 60° or 75° to either side.
                var tan = Vector3.Cross(Vector3.up, nIn);
                for (int k = -5; k <= 5; k++)
                {
                    var d = Quaternion.Euler(0f, k * 15f, 0f) * -nIn;
                    if (Mathf.Abs(k) < 2) continue;
                    for (int t = 0; t < 2; t++)
                    {
                        tried++;
                        // The lip is set back 4 or 8 m against d, so each of the eight directions
                        // is tried twice: 16 lines per site.
                        var lip = c0 - d * (4f + t * 4f);
                        if (TryWater(lip, d, out var got)) cands.Add(got);
                    }
                    // After each direction, the survey yields once this frame's slice has used 2.5
                    // ms of real time.
                    if (Budget > 0.0025f) { yield return null; _budgetAt = Time.realtimeSinceStartup; }
                }
                // Along the waterfront: the lip inland of the edge, facing either way
                // along the shore and turned a few degrees each way, over some cargo.
                for (int t = 0; t < 4; t++)
                    for (int m = -1; m <= 1; m += 2)
                        for (int k = -3; k <= 3; k++)
                        {
                            tried++;
                            // Lips sit 4, 5.6, 7.2 and 8.8 m inland, face either way along the
                            // shore, and are turned up to 4.5° in 1.5° steps: 56 lines per site.
                            var d = Quaternion.Euler(0f, k * 1.5f, 0f) * (tan * m);
                            var lip = c0 + nIn * (4f + t * 1.6f);
                            if (TryCargo(lip, d, nIn, out var got)) cands.Add(got);
                            if (Budget > 0.0025f)
                            { yield return null; _budgetAt = Time.realtimeSinceStartup; }
                        }
            }
            // Sorted best score first, so each pass below meets its strongest candidates first.
            cands.Sort((a, b) => b.score.CompareTo(a.score));

            // Two passes, best first: the water jumps, up to MaxWater of them, then the
            // land ones. A kept jump stays clear of every other one and of the
            // warehouse bay, and must have a speed range that lands.
            var keep = new List<Cand>(Want);
            // flown counts candidates that passed the cheap checks and went on to the flight
            // tests. used counts the land jumps kept of each kind.
            int flown = 0;
            var used = new int[Kinds];
            for (int pass = 0; pass < 2 && keep.Count < Want; pass++)
            {
                for (int i = 0; i < cands.Count && keep.Count < Want; i++)
                {
                    var c = cands[i];
                    // Pass 0 takes only water jumps, until MaxWater are kept. Pass 1 takes only
                    // land jumps.
                    if (pass == 0 && (!c.water || Count(keep, true) >= MaxWater)) continue;
                    if (pass == 1 && c.water) continue;

                    // A first landing end for the spacing checks; Speeds sets the real one.
                    c.landFar = Mathf.Min(c.landEnd - RunOut, c.gapTo + RunUpMin);
                    // Example of the provisional landing end: a water gap ending at 40 m, with
                    // open land to 200 m, gives min(166, 100) = 100 m. Spacing and the warehouse
                    // bay are checked against it before any costly flight.
                    if (!Spaced(keep, c) || NearStory(c)) continue;

                    flown++;
                    bool ok;
                    // c is a copy, so Speeds fills in the landing and speeds on the copy alone;
                    // only a copy that passes is added.
                    if (c.water) ok = Speeds(ref c);
                    else
                    {
                        ok = false;
                        // Least-used kind first (starting at the site's own kind),
                        // so the set is made of every kind rather than whichever the
                        // first terrain in the city happened to offer.
                        var order = new int[Kinds];
                        // Kinds are tried least-used first, and ties go to the kind nearest after
                        // the site's own. Example: own kind 3 with uses {1, 0, 0, 2, 0} gives the
                        // order 4, 1, 2, 0, 3.
                        for (int k = 0; k < Kinds; k++) order[k] = (k + c.obstacle) % Kinds;
                        System.Array.Sort(order, (x, y) =>
                        {
                            if (used[x] != used[y]) return used[x].CompareTo(used[y]);
                            return ((x - c.obstacle + Kinds) % Kinds)
                                .CompareTo((y - c.obstacle + Kinds) % Kinds);
                        });
                        foreach (int k in order)
                        {
                            if (!CargoFits(c.lip, c.dir, c.prom, k, c.lipY)) continue;
                            var cc = c;
                            cc.obstacle = k;
                            // Each kind brings its own gap (13 m to 13 m plus its depth) and its
                            // own height, so Speeds is run again for every kind tried.
                            cc.gapTo = CargoAt0 + CargoDepth[k];
                            cc.obsH = CargoTall[k];
                            cc.obsDepth = CargoDepth[k];
                            if (!Speeds(ref cc)) continue;
                            c = cc;
                            ok = true;
                            used[k]++;
                            break;
                        }
                    }
                    if (Budget > 0.0025f) { yield return null; _budgetAt = Time.realtimeSinceStartup; }
                    // Spaced is checked again here with the real landing end from Speeds, which
                    // can differ from the provisional one.
                    if (ok && Spaced(keep, c)) keep.Add(c);
                }
            }

            var txt = new System.Text.StringBuilder();
            // Only blockers hit more than 40 times are listed in the log line.
            foreach (var kv in _blockers) if (kv.Value > 40) txt.Append(' ').Append(kv.Key).Append('×').Append(kv.Value);
            Log($"surveyed {at.Count} places on the coast, {tried} lines tried, " +
                $"{cands.Count} would do on the ground, {flown} flown, {keep.Count} kept, " +
                $"in {Time.realtimeSinceStartup - t0:0.0} s (what stood in the way most:{txt})");

            // The set is saved under this city's key even when it is empty. An empty set reads
            // back as a failure, so such a city is surveyed again next time.
            PlayerPrefs.SetString(CacheKey, key + "|" + Write(keep));
            PlayerPrefs.Save();

            BuildAll(keep);
            _survey = null;
        }

        void BuildAll(List<Cand> keep)
        {
            _set = new GameObject("Stunt jumps (set)").transform;
            _set.SetParent(transform, false);
            // Sorted by bearing from the centre, so the ids are the same across runs
            // and across the cache.
            keep.Sort((a, b) => Mathf.Atan2(a.lip.z, a.lip.x).CompareTo(Mathf.Atan2(b.lip.z, b.lip.x)));
            for (int i = 0; i < keep.Count; i++)
            {
                var c = keep[i];
                var j = new Jump
                {
                    id = i,
                    dir = c.dir,
                    right = Vector3.Cross(Vector3.up, c.dir),
                    len = KickLen, rise = KickRise, width = KickWidth,
                    water = c.water,
                    gapFrom = c.gapFrom, gapTo = c.gapTo,
                    runUp = c.runUp, minSpeed = c.vmin, fly = c.fly,
                    landNear = c.landNear, landFar = c.landFar, landHalf = LandHalf
                };
                // The Cand lip is at ground level. The foot is one kicker length back from it at
                // the ground height lipY, and Jump.Lip adds the rise back on top.
                j.foot = c.lip - c.dir * KickLen;
                j.foot.y = c.lipY;
                // The found key rounds the lip's x and z to 4 m, so a jump rebuilt at nearly the
                // same place keeps its found state. Example: a lip at (101.7, y, -59) gives
                // 100_-60.
                j.key = KeyOf(j.Lip);
                Dress(j, in c, i);
                Build(j, in c);
                _jumps.Add(j);
                Log($"#{i} {j.name}: lip {j.Lip.ToString("0")} facing " +
                    $"{Mathf.Atan2(j.dir.x, j.dir.z) * Mathf.Rad2Deg:0}°, over {j.over} " +
                    $"({c.gapFrom:0} to {c.gapTo:0} m on), {c.runUp:0} m run-up, counts from " +
                    $"{c.vmin * 2.237f:0} mph, carries to {c.fly * 2.237f:0} mph, " +
                    $"lands {c.landNear:0} to {c.landFar:0} m on");
            }
            // Found state is applied only after every jump has its key.
            LoadFound();
            Log($"{_jumps.Count} stunt jumps in this city, {Found} found");
        }

        static int Count(List<Cand> l, bool water)
        {
            int n = 0;
            foreach (var c in l) if (c.water == water) n++;
            return n;
        }

        // A new jump stays Spacing off every other lip, 120 m off their landings,
        // and 30 m off their whole lines.
        static bool Spaced(List<Cand> keep, in Cand c)
        {
            // Each kept jump is tested against the new one: lips at least 200 m apart, landing
            // ends at least 120 m apart, and no sampled point of a kept line within 30 m of the
            // new line.
            foreach (var k in keep)
            {
                if (Flat(k.lip - c.lip) < Spacing) return false;
                var a = k.lip + k.dir * k.landFar;
                var b = c.lip + c.dir * c.landFar;
                if (Flat(a - b) < 120f) return false;
                if (SegmentsNear(k, c)) return false;
            }
            return true;
        }

        static bool SegmentsNear(in Cand a, in Cand b)
        {
            // Each line runs from 51 m behind the lip to RunOut past its landing end. Eleven
            // evenly spaced points on a are tested against the nearest point on b.
            var a0 = a.lip - a.dir * 51f;
            var a1 = a.lip + a.dir * (a.landFar + RunOut);
            var b0 = b.lip - b.dir * 51f;
            var b1 = b.lip + b.dir * (b.landFar + RunOut);
            for (int s = 0; s <= 10; s++)
            {
                var p = Vector3.Lerp(a0, a1, s / 10f);
                var q = Closest(b0, b1, p);
                if (Flat(p - q) < 30f) return true;
            }
            return false;
        }

        static Vector3 Closest(Vector3 a, Vector3 b, Vector3 p)
        {
            var e = b - a;
            // The projection is clamped to the segment's ends. The 1e-4 floor keeps a zero-length
            // segment from dividing by zero; such a segment returns a.
            float t = Mathf.Clamp01(Vector3.Dot(p - a, e) / Mathf.Max(1e-4f, e.sqrMagnitude));
            return a + e * t;
        }

        // ---- water ------------------------------------------------------
        // Keeps a jump's whole line at least 90 m from the warehouse district's bay.
        static bool NearStory(in Cand c)
        {
            // Without a warehouse district there is no bay to keep clear of.
            if (SwingWarehouseDistrict.Built == 0) return false;
            SwingWarehouseDistrict.RazorBay(out var razor, out _);
            // The line runs from the back of the run-up, past the kicker, to RunOut beyond the
            // landing's far end.
            var a0 = c.lip - c.dir * (KickLen + c.runUp);
            var a1 = c.lip + c.dir * (c.landFar + RunOut);
            return Flat(Closest(a0, a1, razor) - razor) < 90f;
        }

        // A jump off the shore: water starting within 10 m of the lip, a gap of
        // 16 to 70 m, and at least 70 m of open, level land beyond it.
        bool TryWater(Vector3 lip, Vector3 d, out Cand c)
        {
            c = default;
            if (!Land(lip)) return false; // the ramp itself stands on land

            // Where the water starts, and where land comes back.
            float gapFrom = -1f, gapTo = -1f;
            // Steps out 1 m at a time up to 90 m. The first water point is the start of the gap
            // and must come within 10 m; the first land after it is the gap's end.
            for (float s = 1f; s <= 90f; s += 1f)
            {
                bool land = Land(lip + d * s);
                if (gapFrom < 0)
                {
                    if (!land) gapFrom = s;
                    else if (s > 10f) return false; // the water is too far from the lip
                    continue;
                }
                if (land) { gapTo = s; break; }
            }
            // The line is rejected when there is no water, when no far shore appears within 90 m,
            // or when the gap falls outside 16 to 70 m.
            if (gapFrom < 0f || gapTo < 0f || gapTo - gapFrom < 16f || gapTo - gapFrom > 70f) return false;

            // It must actually land somewhere a landing can be built.
            float landEnd = gapTo;
            // The landing may reach up to 230 m past the far shore, for as long as the lane stays
            // on mainland outside the park 3.2 m to each side. At least 70 m is needed.
            for (float e = gapTo; e <= gapTo + 230f; e += 2f)
            {
                if (!LandAcross(lip + d * e, d, LandHalf)) break;
                landEnd = e;
            }
            if (landEnd - gapTo < 70f) return false;
            // The ramp stands on level, open land.
            float gLip = Ground(lip);
            // From 13 m behind the lip to 2 m past it, covering the kicker, the ground across ±2.9
            // m must be within 0.3 m of the lip's height.
            if (!FlatGround(lip, d, -(KickLen + 2f), 2f, 2.9f, gLip)) return false;
            // The landing lane must also be level and unobstructed from 2 m past the far shore.
            // With prom zero, no waterfront-strip test applies.
            float openUntil = OpenRun(lip, d, gapTo + 2f, landEnd, LandHalf, gLip,
                prom: Vector3.zero, out bool wet);
            if (openUntil - gapTo < 70f) return false;
            float runUp = RunUp(lip, d, gLip, prom: Vector3.zero);
            if (runUp < RunUpMin) return false;

            c = new Cand { lip = lip, dir = d, lipY = gLip, water = true,
                gapFrom = gapFrom, gapTo = gapTo, landEnd = openUntil, runUp = runUp,
                obstacle = -1 };
            float gap = gapTo - gapFrom;
            // Example: a 36 m gap with a 140 m run-up and 160 m of open land scores 100 + 43.2 − 0
            // + 21 + 16 = 180.2.
            c.score = 100f + Mathf.Min(gap, 50f) * 1.2f   // a wider gap scores more
                     - Mathf.Abs(gap - 36f) * 0.4f         // best near 36 m
                     + Mathf.Min(runUp, 140f) * 0.15f
                     + Mathf.Min(openUntil - gapTo, 160f) * 0.1f;
            return true;
        }

        // ---- land -------------------------------------------------------
        // A jump along the waterfront over a parked vehicle or road works; the kind
        // is the first that fits, starting from one the site's position picks.
        bool TryCargo(Vector3 lip, Vector3 d, Vector3 nIn, out Cand c)
        {
            c = default;
            // The lip and the ramp behind it stay on the waterfront strip, on level ground.
            if (!LandAcross(lip, d, RunHalf) || !OnPromenade(lip, nIn, RunHalf)) return false;
            float gLip = Ground(lip);
            // From 13 m behind the lip to 2 m past it, across ±2.7 m, the ground must sit level
            // with the lip.
            if (!FlatGround(lip, d, -13f, 2f, 2.7f, gLip)) return false;
            // The kicker's length must also lie on the waterfront strip, here with a wider half
            // width of 3.3 m.
            for (float s = -11; s <= 1; s += 2f)
                if (!OnPromenade(lip + d * s, nIn, 3.3f)) return false;
            // The open run past the lip is measured only out to 118 m and must reach at least 84
            // m.
            float openUntil = OpenRun(lip, d, 2f, 118f, LandHalf, gLip, nIn, out _);
            if (openUntil < 84f) return false;
            float runUp = RunUp(lip, d, gLip, nIn);
            if (runUp < RunUpMin) return false;

            // Start where the site's own position points and turn through the rest.
            int start = Mathf.Abs(Mathf.RoundToInt(lip.x * 0.13f + lip.z * 0.07f)) % Kinds;
            // Example of the starting kind: a lip at (100, 0, -40) gives round(13 − 2.8) = 10, and
            // 10 % 5 = 0, the containers. Kinds are then tried in order 0, 1, 2, 3, 4.
            for (int t = 0; t < Kinds; t++)
            {
                int k = (start + t) % Kinds;
                if (CargoFits(lip, d, nIn, k, gLip))
                {
                    // Land scores start at 40 and reach at most 81, below any water score. The two
                    // kinds are only ranked within their own passes.
                    c = new Cand
                    {
                        lip = lip, dir = d, lipY = gLip, water = false,
                        gapFrom = CargoAt0, gapTo = CargoAt0 + CargoDepth[k],
                        landEnd = openUntil, runUp = runUp, obstacle = k,
                        obsH = CargoTall[k], obsDepth = CargoDepth[k], prom = nIn,
                        score = 40f + Mathf.Min(runUp, 140f) * 0.15f
                              + Mathf.Min(openUntil, 200f) * 0.1f
                    };
                    return true;
                }
            }
            return false;
        }

        bool CargoFits(Vector3 lip, Vector3 d, Vector3 nIn, int k, float g)
        {
            // The obstacle's centre is 13 m plus half its depth past the lip, where CargoAt places
            // it.
            float depth = CargoDepth[k];
            var a = lip + d * (CargoAt0 + depth * 0.5f);
            if (!OnPromenade(a, nIn, CargoAcross[k] * 0.5f + 0.3f)) return false;
            // Its corners on land and off building footprints, and nothing in its box.
            var wheels = Vector3.Cross(Vector3.up, d) * (CargoAcross[k] * 0.5f);
            // The points tested are the two side midpoints at the centre and two opposite corners;
            // each must be on land and off building footprints.
            foreach (var xz in new[] { a + wheels, a - wheels,
                                       a + wheels + d * depth * 0.5f,
                                       a - wheels - d * depth * 0.5f })
            {
                if (!Land(xz) || SwingCityBoxes.FootprintAt(xz.x * U, xz.z * U, 2.028f))
                    return false;
            }
            // The box is moved from the sample point's height to the ground height g and centred
            // half the obstacle's height plus 0.2 m above it. It is padded 0.2 m on every side
            // except in height.
            return !Blocked(a + Vector3.up * (g - a.y + CargoTall[k] * 0.5f + 0.2f),
                new Vector3(CargoAcross[k] * 0.5f + 0.2f, CargoTall[k] * 0.5f, depth * 0.5f + 0.2f),
                Quaternion.LookRotation(d));
        }

        static bool OnPromenade(Vector3 p, Vector3 nIn, float half)
        {
            // The first point back towards the water that is no longer land.
            float edge = -1f;
            // Walks back towards the water in 0.5 m steps for up to 18.4 m. If no water is found
            // within that reach, the test fails.
            for (float s = 0; s <= 18.4f; s += 0.5f)
                if (!Land(p - nIn * s)) { edge = s; break; }
            // Example: with half 2.3, the water's edge must lie between 3.5 and 12.1 m behind p.
            return edge >= 0f && edge - half >= PromIn && edge + half <= PromOut;
        }

        // ---- the jump itself -------------------------------------------
        /// <summary>Finds the least lip speed that clears the gap, at that speed and
        /// 2 m/s above it, and the greatest that still comes down on the open ground
        /// with the speeds between it flying clear too.</summary>
        bool Speeds(ref Cand c)
        {
            float vmin = -1f;
            // The least speed is the first whole m/s from 16 up whose flight, and the flight 2 m/s
            // faster, both land at least 5 m past the gap's end. Its landing point becomes the
            // landing's near end.
            for (float v = Climb; v <= VMax; v += 1f)
                if (Fly(in c, v, out var e) && e >= c.gapTo + 5f
                    && Fly(in c, v + 2f, out var e2) && e2 >= c.gapTo + 5f)
                { vmin = v; c.landNear = e; break; }
            if (vmin < 0f) return false;

            float vmax = -1f;
            // The greatest speed is sought from 72 m/s down in 3 m/s steps, stopping at 6 above
            // the least. It must land before the open ground's last 34 m and within 64 m of the
            // lip, and every 6 m/s step from 4 above the least up to it must also fly clear.
            for (float v = VMax; v >= vmin + 6f; v -= 3f)
            {
                if (!Fly(in c, v, out var e) || e > c.landEnd - RunOut || e > LandMost) continue;
                bool good = true;
                for (float w = vmin + 4f; w < v && good; w += 6f)
                    good = Fly(in c, w, out _);
                if (!good) continue;
                vmax = v; c.landFar = e;
                break;
            }
            if (vmax < 0) return false;
            // The counting speed is set one m/s above the least speed found, and fly keeps the
            // greatest.
            c.vmin = vmin + 1f; c.fly = vmax;
            return true;
        }

        /// <summary>How far along the jump the car comes down at lip speed <paramref name="v"/>;
        /// false when it hits the cargo, a building or anything else first.</summary>
        bool Fly(in Cand c, float v, out float x)
        {
            x = 0f;
            // Upward speed off the lip grows with the face's end slope and is capped at Climb.
            // Example: 20 m/s gives 20 × 0.382 ≈ 7.6 m/s up.
            float climb = Mathf.Min(v * 2f * KickRise / KickLen, Climb);
            var back = Quaternion.LookRotation(c.dir);
            // the car's half extents
            var half = new Vector3(1.05f, 0.5f, RunHalf);
            float hy = c.lipY + KickRise;
            // Steps of 0.04 s for up to 8 s. A flight still in the air after that counts as a
            // failure.
            for (float t = 0.04f; t < 8f; t += 0.04f)
            {
                x = v * t;
                // The height under constant gravity, starting from the top of the lip at lipY plus
                // the rise.
                float hz = hy + climb * t - 0.5f * SwingCarJumps.Gravity * t * t;
                var car = c.lip + c.dir * x;
                float g = GroundAt(car, hz);
                // Meeting the ground ends the flight at distance x; over open sea, that ground is
                // GroundAt's fixed sea height.
                if (hz <= g) return true;
                // Over a land jump, it is a hit if any part of the car's length is above the
                // obstacle while the car is lower than 0.25 m above the obstacle's top.
                if (!c.water && x + half.z > c.gapFrom && x - half.z < c.gapTo
                    && hz < c.lipY + c.obsH + 0.25f) return false;
                // a building above the car
                if (SwingCityBoxes.GroundHeightAt(car.x * U, car.z * U, 1e6f) / U > hz + 0.05f
                    && SwingCityBoxes.FootprintAt(car.x * U, car.z * U, 0f)) return false;
                // The first metre past the lip is not probed. After that, any non-moving collider
                // in the car's box ends the flight.
                if (x > 1f && Blocked(car + Vector3.up * (hz - car.y + half.y + 0.05f), half, back))
                    return false;
            }
            return false;
        }

        // ---- terrain ---------------------------------------------------
        // Mainland only: ground the ocean marks as land that is not one of the islands.
        static bool Land(Vector3 p) =>
            SwingOcean.IsLand(p.x * U, p.z * U) && !SwingIslands.IsLand(p.x * U, p.z * U);

        // Land at the point and half a width to each side, outside the central park.
        static bool LandAcross(Vector3 p, Vector3 d, float half)
        {
            // The two side points lie half a width out along the right-hand direction. Only the
            // centre point is tested against the park.
            var s = Vector3.Cross(Vector3.up, d) * half;
            return Land(p) && Land(p + s) && Land(p - s)
                   && !SwingCentralPark.IsParkWorld(p.x * U, p.z * U);
        }

        static float Ground(Vector3 p) => SwingCityBoxes.GroundHeightAt(p.x * U, p.z * U, 40.56f) / U;

        // Every point on land, off building footprints, within 0.3 of height g, and
        // off lot pads, parking bays and subway holes.
        bool FlatGround(Vector3 p, Vector3 d, float a, float b, float half, float g)
        {
            var w = Vector3.Cross(Vector3.up, d);
            // Samples every 2 m from a to b along d, at the centre and at both sides, and rejects
            // on the first bad point.
            for (float s = a; s <= b; s += 2f)
                for (int wd = -1; wd <= 1; wd++)
                {
                    var q = p + d * s + w * (half * wd);
                    if (!Land(q) || SwingCityBoxes.FootprintAt(q.x * U, q.z * U, 2.7040002f))
                        return false;
                    // Level means within 0.3 m of g at every sample.
                    if (Mathf.Abs(Ground(q) - g) > 0.30f) return false;
                    if (SwingLotFill.PadTop(q.x * U, q.z * U, out _) || InBay(q)) return false;
                    if (SwingSubwayHole(q)) return false;
                }
            return true;
        }

        // How far along `d`, in 4 m steps from `from`, the lane stays on land, level
        // and unobstructed; `wet` is set when it ran into water.
        float OpenRun(Vector3 p, Vector3 d, float from, float to, float half, float g,
            Vector3 prom, out bool wet)
        {
            wet = false;
            var back = Quaternion.LookRotation(d);
            float edge = from;
            // Example: from 2 to 118 with every step clear, the last sample, s = 118, is returned.
            // If the first sample fails, from is returned unchanged.
            for (float s = from; s <= to; s += 4f)
            {
                var q = p + d * s;
                if (!LandAcross(q, d, half)) { wet = true; break; }
                // A prom of zero skips the waterfront-strip test. Land jumps pass their inland
                // direction, so their landing stays on the strip.
                if (prom != Vector3.zero && !OnPromenade(q, prom, half)) break;
                if (!FlatGround(q, d, 0f, 0f, half, g)) break;
                // The probe box reaches from 0.4 to 2.1 m above g and is 4 m long along the lane.
                if (Blocked(q + Vector3.up * (g - q.y + 1.25f),
                    new Vector3(half, 0.85f, 2f), back)) break;
                edge = s;
            }
            return edge;
        }

        // How long a clear, level run-up there is behind the ramp's foot, up to
        // RunUpLook; none at all when something stands right behind the ramp.
        float RunUp(Vector3 lip, Vector3 d, float g, Vector3 prom)
        {
            var start = lip - d * KickLen;
            var back = Quaternion.LookRotation(d);
            float got = 0f;
            // Samples at 2.5, 7.5 and so on behind the foot, and each clear sample extends the
            // run-up to 2.5 m past it. Example: if all 30 samples pass, s reaches 147.5 and the
            // run-up is 150 m.
            for (float s = 2.5f; s <= RunUpLook; s += 5f)
            {
                var q = start - d * s;
                if (!LandAcross(q, d, RunHalf)) break;
                if (prom != Vector3.zero && !OnPromenade(q, prom, RunHalf)) break;
                if (!FlatGround(q, d, 0f, 0f, RunHalf, g)) break;
                if (Blocked(q + Vector3.up * (g - q.y + 1.25f), new Vector3(RunHalf, 0.85f, 2.5f), back)) break;
                got = s + 2.5f;
            }
            // A box over the kicker itself, from 0.9 to 4.1 m above the ground, must be empty, or
            // the site gets no run-up at all.
            if (Blocked(lip - d * (KickLen * 0.5f) + Vector3.up * (g - lip.y + 2.5f),
                new Vector3(3.6f, 1.6f, KickLen * 0.5f + 1f), back)) return 0f;
            return got;
        }

        // === Parking bays, filed on a 20 m grid ====================================
        static long BayKey(int x, int z) => ((long)x << 32) | (uint)z;

        static void FileBays()
        {
            _bays.Clear();
            foreach (var lot in SwingLotFill.ParkingLots)
                foreach (var s in lot.spots)
                {
                    // Each spot is grown by 13 and 26 world units, swapped when the spot runs
                    // along z, then converted to metres and padded by PromIn all round.
                    float a = (s.alongZ ? 13f : 26f) / U + PromIn;
                    float b = (s.alongZ ? 26f : 13f) / U + PromIn;
                    FileBay(new Rect(s.at.x / U - a, s.at.z / U - b, a * 2f, b * 2f));
                }
            var t = SwingLotFill.Root;
            if (t != null)
                foreach (var bc in t.GetComponentsInChildren<BoxCollider>(true))
                {
                    if (bc == null || bc.name != "LotSolid") continue;
                    var xf = bc.transform;
                    var min = Vector3.one * float.MaxValue;
                    var max = Vector3.one * float.MinValue;
                    for (int k = 0; k < 8; k++)
                    {
                        // The bits of k choose the sign on x, y and z for each of the eight
                        // corners. The box enclosing them, grown by 1 in x and z, is filed.
                        var corner = xf.TransformPoint(bc.center + Vector3.Scale(bc.size * 0.5f,
                            new Vector3((k & 1) == 0 ? -1f : 1f, (k & 2) == 0 ? -1f : 1f,
                                (k & 4) == 0 ? -1f : 1f)));
                        min = Vector3.Min(min, corner);
                        max = Vector3.Max(max, corner);
                    }
                    FileBay(Rect.MinMaxRect(min.x - 1f, min.z - 1f, max.x + 1f, max.z + 1f));
                }
        }

        static void FileBay(Rect r)
        {
            // The rectangle is filed in every 20 m cell it overlaps, end cells included. Example:
            // x from 35 to 62 covers cells 1 to 3.
            for (int x = Mathf.FloorToInt(r.xMin / 20f); x <= Mathf.FloorToInt(r.xMax / 20f); x++)
                for (int z = Mathf.FloorToInt(r.yMin / 20f); z <= Mathf.FloorToInt(r.yMax / 20f); z++)
                {
                    // BayKey packs the cell's x into the high 32 bits and z into the low 32. The
                    // uint cast keeps a negative z from filling the high bits.
                    long k = BayKey(x, z);
                    if (!_bays.TryGetValue(k, out var list))
                        _bays[k] = list = new List<Rect>(4);
                    list.Add(r);
                }
        }

        static bool InBay(Vector3 p)
        {
            // Looks only in p's own cell, which holds every rectangle that reaches it.
            if (!_bays.TryGetValue(BayKey(Mathf.FloorToInt(p.x / 20f),
                Mathf.FloorToInt(p.z / 20f)), out var lots)) return false;
            for (int i = 0; i < lots.Count; i++) if (lots[i].Contains(new Vector2(p.x, p.z))) return true;
            return false;
        }

        static bool SwingSubwayHole(Vector3 p)
        {
            var holes = SwingSubway.Holes;
            // Subway holes are in world units, so p is converted and each hole is padded by half
            // on every side.
            float x = p.x * U, z = p.z * U, half = 20.28f;
            for (int i = 0; i < holes.Count; i++)
                if (x > holes[i].x0 - half && x < holes[i].x1 + half &&
                    z > holes[i].z0 - half && z < holes[i].z1 + half) return true;
            return false;
        }

        const int BlockMask = ~0; // every layer

        /// <summary>
        /// A shared buffer for overlap results; at most 32 colliders are read per probe.
        /// </summary>
        static readonly Collider[] _over = new Collider[32];

        // What stood in the way, counted by name, for the survey's log line.
        static readonly Dictionary<string, int> _blockers = new Dictionary<string, int>();

        // Whether any collider is in the box, leaving out moving bodies, the park's
        // ground, lots, gate ramps, the player and this set's own parts.
        static bool Blocked(Vector3 centre, Vector3 half, Quaternion q)
        {
            int hits = Physics.OverlapBoxNonAlloc(centre, half, _over, q, BlockMask,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                var c = _over[i];
                if (c == null) continue;
                var body = c.attachedRigidbody;
                // Bodies that move under physics are passed over.
                if (body != null && !body.isKinematic) continue;
                string n = c.name;
                if (n.StartsWith("ParkGround") || n.StartsWith("ParkLawns")
                    || n.StartsWith("ParkPath") || n == "Lot" || n == "GateRamp") continue;
                if (c.GetComponentInParent<SwingPlayerMotor>() != null) continue;
                // The set's own parts are skipped, so a built jump does not block probes near it.
                if (_it != null && _it._set != null && c.transform.IsChildOf(_it._set)) continue;
                // The first collider that counts is tallied under its parent and name, cut to 40
                // characters, for the survey's log line.
                string who = c.transform.parent != null ? c.transform.parent.name + "/" + n : n;
                if (who.Length > 40) who = who.Substring(0, 40);
                _blockers.TryGetValue(who, out int k);
                _blockers[who] = k + 1;
                return true;
            }
            return false;
        }

        // === Watching it from the side ==========================================
        // A fixed camera beside the landing for a counted jump, placed where it can
        // see the lip, the top of the arc and the place the car comes down.
        void BeginShot(Jump j, Attempt a)
        {
            _cam = Camera.main;
            var car = SwingDriver.Instance != null ? SwingDriver.Instance.Car : null;
            if (_cam == null || car == null || car.root == null) return;

            // Where the car will be at the top of its arc and where it comes down,
            // from its expected flight and the speed it actually carries.
            float real = Mathf.Clamp(a.flight, 20f, 160f);
            // The lip speed is capped at the jump's greatest carrying speed, as in Flight.
            float sp = j.fly > 0f ? Mathf.Min(a.speed, j.fly) : a.speed;
            float climb = Mathf.Min(sp * 2f * j.rise / j.len, Climb);
            // The time to the top of the arc is the upward speed over gravity, and the rise above
            // the lip is climb × air / 2. Example: 12 m/s up with a gravity of 10 m/s² peaks after
            // 1.2 s, 7.2 m above the lip.
            float air = climb / SwingCarJumps.Gravity, vz = sp;
            float top = j.foot.y + j.rise + climb * air * 0.5f;
            var lip = j.foot + j.dir * j.len + Vector3.up * j.rise;
            var apex = j.foot + j.dir * (j.len + vz * air);
            apex.y = top + 0.6f;
            var down = j.foot + j.dir * (j.len + real);
            down.y = GroundAt(down, top) + 0.8f;
            if (down.y < -2.0710058f) down.y = j.foot.y + 0.8f; // into the water
            // down2 is 45% of the way along the flight, and the camera is placed out to the side
            // of it.
            var down2 = j.foot + j.dir * (j.len + real * 0.45f);

            // Either side of the flight, nearer or farther, wherever all three are in view.
            bool placed = false;
            Vector3 at = Vector3.zero;
            // Tried in order: normal distance, then nearer, then farther, each on the right side
            // before the left. The first position that passes every test is used.
            foreach (float near in new[] { 1f, 0.75f, 1.35f })
            {
                foreach (float side in new[] { 1f, -1f })
                {
                    // Example: a 40 m flight at normal distance puts the camera 19.4 m to the side
                    // of down2 and 2.4 m back from it.
                    var c = down2 + j.right * side * (13f + real * 0.16f) * near
                                        - j.dir * (real * 0.06f);
                    float g = Mathf.Max(GroundAt(c, top + 6f), -0.8710058f);
                    // The camera's height is 1.7 m over the ground plus 22% of the apex height
                    // above the foot.
                    c.y = g + 1.7f + Mathf.Max(0f, top - j.foot.y) * 0.22f;
                    // A position is rejected when it is inside a footprint whose roof is above the
                    // camera, when anything solid lies within 0.8 m, or when the lip, the apex or
                    // the landing is hidden from it.
                    if (SwingCityBoxes.FootprintAt(c.x * U, c.z * U, 10.14f)
                        && SwingCityBoxes.GroundHeightAt(c.x * U, c.z * U, 1e6f) / U > c.y - 1f)
                        continue;
                    if (Physics.CheckSphere(c, 0.8f, BlockMask, QueryTriggerInteraction.Ignore))
                        continue;
                    if (!Seen(c, lip + Vector3.up * 0.6f, car)) continue;
                    if (!Seen(c, apex, car)) continue;
                    if (!Seen(c, down, car)) continue;
                    at = c; placed = true; break;
                }
                if (placed) break;
            }
            if (!placed)
            {
                Log($"{j.name}: no clear side to watch it from: the chase camera keeps it");
                return;
            }

            _camAt = at;
            // The aim starts on the car, so the first frame of the shot does not swing.
            _look = car.root.position + Vector3.up * 0.7f;
            _shotT = 0f; _fov0 = _cam.fieldOfView;
            _shot = true; _shotCar = car;

            SwingDriverCamera.Cinema = true;
            // Only in camera mode 0 is the car's camera dressing switched on for the shot; EndShot
            // then restores it.
            if (SwingDriverCamera.Mode == 0)
            {
                SwingFidelityCar.SetCameraDressing(car, true);
                _dressed = true;
            }
        }

        // Whether the line between the points is clear, ignoring the car itself and
        // moving bodies.
        static bool Seen(Vector3 from, Vector3 to, SwingTraffic.Car car)
        {
            var dv = to - from;
            float dist = dv.magnitude;
            if (dist < 0.1f) return true;
            // The ray stops 0.4 m short of the target so the target's own surface does not hide
            // it. Layer 2 is excluded.
            var hits = SwingRayHits.All(from, dv / dist, dist - 0.4f, ~(1 << 2), // all but Ignore Raycast
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++)
            {
                var h = hits[i];
                if (h.collider == null) continue;
                if (car != null && car.root != null && h.collider.transform.IsChildOf(car.root)) continue;
                var body = h.collider.attachedRigidbody;
                if (body != null && !body.isKinematic) continue;
                // The kicker's own mesh does not hide the shot; every other part does.
                if (_it != null && _it._set != null && h.collider.transform.IsChildOf(_it._set)
                    && h.collider is MeshCollider) continue;
                return false;
            }
            return true;
        }

        void StepShot()
        {
            if (!_shot) return;
            var car = SwingDriver.Active && SwingDriver.Instance != null
                ? SwingDriver.Instance.Car : null;
            // Another car, a cutscene or the bullet camera ends the shot.
            if (_cam == null || car == null || car != _shotCar || car.root == null
                || SwingCutscene.Playing || SwingBulletCam.Active)
            { EndShot(); return; }

            // Unscaled time, capped at 0.1 s per frame, so the shot runs at normal pace through
            // slow motion and a long frame does not make it jump.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            _shotT += dt;
            // The camera stays put and turns to follow the car, narrowing its view.
            var target = car.root.position + Vector3.up * 0.7f;
            // 1 − exp(−14·dt) makes the catch-up rate independent of frame rate; at 60 fps the aim
            // closes about 21% of the remaining distance each frame.
            _look = Vector3.Lerp(_look, target, 1f - Mathf.Exp(-dt * 14f));
            // The view narrows from 50° to 36° over the first 2.4 s, and the shot ends after 7 s.
            float fov = Mathf.Lerp(50f, 36f, Mathf.SmoothStep(0f, 1f, _shotT / 2.4f));
            _cam.transform.SetPositionAndRotation(_camAt, Quaternion.LookRotation((_look - _camAt).normalized, Vector3.up));
            _cam.fieldOfView = fov;
            if (_shotT > 7f) EndShot();
        }

        void EndShot()
        {
            if (!_shot) return;
            _shot = false;
            SwingDriverCamera.Cinema = false;
            if (_cam != null) _cam.fieldOfView = _fov0;
            // The dressing goes back to what the current camera mode calls for, not to what it was
            // before the shot.
            if (_dressed && _shotCar != null && _shotCar.root != null)
                SwingFidelityCar.SetCameraDressing(_shotCar, SwingDriverCamera.Mode != 0);
            _dressed = false;
            _shotCar = null;
        }

        void OnGUI()
        {
            if (_say == Say.None) return;
            if (Event.current.type == EventType.Layout) return;
            GUI.depth = 40;
            if (Event.current.type != EventType.Repaint) return;
            float limit = _say == Say.Jump ? JumpMost
                : _say == Say.Complete ? CompleteFor : AgainFor;
            // Expiry is checked here, during repaint, so _say returns to None even while another
            // HUD screen hides the caption.
            if (_sayT > limit) { _say = Say.None; return; }
            // Nothing shows while another HUD screen is up.
            if (SwingHud.Now != 0) return;
            // Captions fade in over 0.14 s. COMPLETE and TRY AGAIN fade out over their last 0.3 s,
            // while STUNT JUMP stays at full strength until its limit. Example: TRY AGAIN at 1.75
            // s of its 1.9 s has leave = 1 − 0.15 / 0.3 = 0.5.
            float enter = Mathf.Clamp01(_sayT / 0.14f);
            float leave = _say == Say.Jump ? 1f
                : 1f - Mathf.Clamp01((_sayT - (limit - 0.3f)) / 0.3f);
            float a = enter * leave;
            if (a <= 0.003f) return;
            float k = SwingUI.K;
            float width = Screen.width;
            float y = Mathf.Max(SwingHud.TopCentreBottom + 22f * k, Screen.height * 0.17f);
            // The caption slides up into place by up to 10 scaled pixels as it fades in.
            float slide = Mathf.Round((1f - enter) * 10f * k);
            var isz = _say == Say.Jump ? SwingBox.CaptionSize("STUNT JUMP", 60f)
                : _say == Say.Again ? SwingBox.CaptionSize("TRY AGAIN", 27f)
                : CompleteSize(k);
            // The slot is reserved at the measured size. SwingHud.Block may move it down, and y
            // follows by the same amount.
            var slot = new Rect(Mathf.Round(width * 0.5f - isz.x * 0.5f), Mathf.Round(y), isz.x, isz.y);
            y += SwingHud.Block(slot, ShowTag).y - slot.y;
            switch (_say)
            {
                case Say.Jump:
                    SwingBox.Caption(new Vector2(width * 0.5f, y - slide),
                        TextAnchor.UpperCenter, "STUNT JUMP", 60f, SwingUI.White, a);
                    break;
                case Say.Again:
                    SwingBox.Caption(new Vector2(width * 0.5f, y - slide),
                        TextAnchor.UpperCenter, "TRY AGAIN", 27f,
                        SwingUI.Paper, a * 0.85f);
                    break;
                case Say.Complete:
                    PaintComplete(width * 0.5f, y - slide, a, k);
                    break;
            }
            SwingHud.EndBlock();
        }

        Vector2 CompleteSize(float k)
        {
            // Sizes the COMPLETE panel before it is drawn, using placeholder figures of the widest
            // expected shape for the three pairs.
            string title = _done.first ? "STUNT JUMP  ·  NEW" : "STUNT JUMP";
            float pad = 36f * k, g1 = 20f * k, gA = 22f * k;
            float w = Mathf.Max(SwingType.CapsWidth(title, 27f), SwingType.CapsWidth("COMPLETE", 60f));
            var a = SwingBox.PairSize("DISTANCE", "000 M", 36f);
            var b = SwingBox.PairSize("HEIGHT", "00 M", 36f);
            var c = SwingBox.PairSize("FOUND", "00 / 00", 36f);
            float gap = 12f * k;
            float want = a.x + b.x + c.x + gap * 2f;
            float inner = Mathf.Max(w + pad * 2f, Mathf.Min(want, w + pad * 2f + 120f * k));
            float outer = Mathf.Ceil(Mathf.Max(inner, want));
            float rule = Mathf.Max(1f, Mathf.Round(2f * k));
            float twoW = Mathf.Round(66f * k);
            // Box height: top padding, title row, gap, rule, gap, the COMPLETE row and bottom
            // padding. The row of pairs hangs 10 scaled pixels below the box.
            float hBox = Mathf.Ceil(g1 + 30f * k + 9f * k + rule + 10f * k + twoW + gA);
            float hAll = hBox + Mathf.Round(10f * k) + Mathf.Max(a.y, Mathf.Max(b.y, c.y));
            return new Vector2(outer, hAll);
        }

        void PaintComplete(float cx, float y, float a, float k)
        {
            string title = _done.first ? "STUNT JUMP  ·  NEW" : "STUNT JUMP";
            float pad = 36f * k;              // box gutter
            float g1 = 20f * k, gA = 22f * k; // padding above and below
            float easyW = SwingType.CapsWidth(title, 27f);
            float twoW = SwingType.CapsWidth("COMPLETE", 60f);

            // How far, how high, and how many of the set are found.
            string dist = Mathf.RoundToInt(_done.distance) + " M";
            // Heights under 10 m show one decimal; larger ones show whole metres. Example: 7.46
            // gives 7.5 M, and 12.6 gives 13 M.
            string ht = (_done.height < 10f
                ? _done.height.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
                : Mathf.RoundToInt(_done.height).ToString()) + " M";
            string of = SwingType.Ratio(_done.found, _done.total);
            var one = SwingBox.PairSize("DISTANCE", dist, 36f);
            var two = SwingBox.PairSize("HEIGHT", ht, 36f);
            var many = SwingBox.PairSize("FOUND", of, 36f);
            float gap = 12f * k;
            float want = one.x + two.x + many.x + gap * 2f;
            float inner = Mathf.Max(easyW, twoW) + pad * 2f;

            // The box is at least as wide as the wider of its title and COMPLETE plus gutters. It
            // is widened towards the row of pairs by at most 120 scaled pixels.
            float outer = Mathf.Ceil(Mathf.Max(inner, Mathf.Min(want, inner + 120f * k)));
            float rule = Mathf.Max(1f, Mathf.Round(2f * k));
            float twoH = Mathf.Round(66f * k);
            float hBox = Mathf.Ceil(g1 + 30f * k + 9f * k + rule + 10f * k + twoH + gA);
            var rect = new Rect(Mathf.Round(cx - outer * 0.5f), Mathf.Round(y), outer, hBox);
            SwingBox.Draw(rect, a);

            float xx = rect.x + pad, ww = rect.width - pad * 2f;
            float yy = rect.y + g1;
            // The title, a rule under it, then COMPLETE; a first find is in the hero colour.
            SwingType.Caps(new Rect(xx, yy, ww, 30f * k),
                title, 27f, SwingBox.A(_done.first ? SwingUI.HeroC : SwingUI.White, a),
                TextAnchor.MiddleCenter);
            SwingInk.Fill(new Rect(xx, Mathf.Round(yy + 39f * k), ww, rule),
                                  SwingBox.A(SwingUI.White, a));
            yy += 30f * k + 9f * k + rule + 10f * k;
            SwingType.Caps(new Rect(xx, yy, ww, twoH), "COMPLETE", 60f,
                SwingBox.A(SwingUI.GoodC, a), TextAnchor.MiddleCenter);
            // The three figures in a row under the box.
            float sx = Mathf.Round(cx - want * 0.5f), sy = Mathf.Round(rect.yMax + 10f * k);
            SwingBox.Pair(new Vector2(sx, sy), TextAnchor.UpperLeft,
                "DISTANCE", dist, SwingUI.White, a);
            float x2 = sx + one.x + gap;
            SwingBox.Pair(new Vector2(x2, sy), TextAnchor.UpperLeft,
                "HEIGHT", ht, SwingUI.White, a);
            SwingBox.Pair(new Vector2(x2 + two.x + gap, sy), TextAnchor.UpperLeft,
                "FOUND", of, _done.first ? SwingUI.HeroC : SwingUI.White, a);
        }

        // === The set, for the map ==========================================
        public static IReadOnlyList<Jump> All => _it != null ? _it._jumps : System.Array.Empty<Jump>();
        public static int Total => _it != null ? _it._jumps.Count : 0;
        /// <summary>
        /// Counts jumps in this city whose key is in the found list, not every key ever saved.
        /// </summary>
        public static int Found
        {
            get
            {
                int n = 0;
                if (_it != null) foreach (var j in _it._jumps) if (j.found) n++;
                return n;
            }
        }
        /// <summary>Calls <paramref name="each"/> with the lip of every found jump.</summary>
        public static void EachFound(System.Action<Vector3> each)
        {
            if (_it == null || each == null) return;
            foreach (var j in _it._jumps) if (j.found) each(j.Lip);
        }

        // ---------------------------------------------------------------- the rest
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Runs after the first scene loads. The object survives later scene loads, and only
            // one instance is made.
            if (_it != null) return;
            var go = new GameObject("~Stunt jumps");
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingStuntJumps>();
        }

        /// <summary>
        /// With useGUILayout off, OnGUI draws only at explicit rectangles and uses no GUILayout
        /// calls.
        /// </summary>
        void Awake() => useGUILayout = false;

        void OnEnable()
        {
            // Removing each handler before adding it keeps a handler from being attached twice
            // when the component is enabled again.
            SwingCarJumps.Launched -= OnLaunched;
            SwingCarJumps.Launched += OnLaunched;
            SwingCarJumps.Landed -= OnLanded;
            SwingCarJumps.Landed += OnLanded;
            SwingCarJumps.Splashed -= OnSplashed;
            SwingCarJumps.Splashed += OnSplashed;
            SwingDriver.Crash -= OnCrash;
            SwingDriver.Crash += OnCrash;
        }

        void OnDisable()
        {
            SwingCarJumps.Launched -= OnLaunched;
            SwingCarJumps.Landed -= OnLanded;
            SwingCarJumps.Splashed -= OnSplashed;
            SwingDriver.Crash -= OnCrash;
            // Disabling releases the time-scale override, so the world is not left slowed.
            LetGoOfTime();
        }

        void Update()
        {
            // Unscaled time, so captions keep their length during slow motion.
            if (_say != Say.None) _sayT += Time.unscaledDeltaTime;
            CityWatch();
            StepAttempt();
            StepLights();
        }

        // Surveys again when the shoreline or the waterfront has changed, once the
        // city's box count has held still for 2.5 s.
        void CityWatch()
        {
            // Nothing happens until the shoreline and waterfront exist, the city has more than 50
            // boxes and traffic is running, nor while a survey is already running.
            if (!SwingShoreline.Ready || SwingWaterfront.Builds <= 0
                || SwingWaterfront.Coast == null || SwingCityBoxes.Count <= 50
                || SwingTraffic.Instance == null || _survey != null)
                return;
            // A signature combining the shoreline version and the waterfront build count. A change
            // in either one starts the wait for a new survey.
            int sig = SwingShoreline.Version * 7919 + SwingWaterfront.Builds;
            int boxes = SwingCityBoxes.Count;
            if (sig == _builtFor) return;
            // The city still arriving in waves: wait for it to settle.
            if (boxes != _boxesWere)
            {
                _boxesWere = boxes;
                _settle = 0f;
                return;
            }
            _settle += Time.unscaledDeltaTime;
            if (_settle < 2.5f) return;
            _settle = 0f;
            // The signature is recorded before the survey starts, so the same state is not
            // surveyed twice even when the survey keeps nothing.
            _builtFor = sig;
            _survey = StartCoroutine(Survey());
        }

        void Strike()
        {
            // Everything tied to the old set stops before the set is destroyed: the shot, slow
            // motion, the run, its caption and the kickers held by SwingCarJumps.
            EndShot();
            LetGoOfTime();
            _attempt = null;
            _say = Say.None;
            if (_set != null) Destroy(_set.gameObject);
            _set = null;
            _jumps.Clear();
            SwingCarJumps.Clear(this);
        }

        void LoadFound()
        {
            _foundKeys.Clear();
            // Keys are separated by ';', and empty parts are ignored.
            var s = PlayerPrefs.GetString(FoundKey, "");
            if (!string.IsNullOrEmpty(s))
                foreach (var k in s.Split(';'))
                    if (k.Length > 0) _foundKeys.Add(k);
            foreach (var j in _jumps) j.found = _foundKeys.Contains(j.key);
        }

        void SaveFound(Jump j)
        {
            if (j.found) return;
            j.found = true;
            _foundKeys.Add(j.key);
            // The whole found set is written back each time, so keys from other cities are kept.
            PlayerPrefs.SetString(FoundKey, string.Join(";", _foundKeys));
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Rounds to the nearest multiple of 4, with halves going to the even multiple as
        /// Mathf.RoundToInt does. Example: both 6 and 10 become 8.
        /// </summary>
        static string KeyOf(Vector3 lip) =>
            Mathf.RoundToInt(lip.x / 4f) * 4 + "_" + Mathf.RoundToInt(lip.z / 4f) * 4;

        // ---------------------------------------------------------------- ramp
        static bool Open => SwingDriver.Active && SwingDriver.Instance != null
                            && SwingDriver.Instance.Car != null && !SwingCutscene.Playing
                            && !SwingDirector.On && !SwingTitleCard.Up
                            && !SwingHomeScreen.Active;

        void OnLaunched(int tag, Vector3 at, float speed)
        {
            // The tag is the jump's index, and launches from kickers registered by other owners
            // are ignored.
            if (tag < 0 || tag >= _jumps.Count || SwingCarJumps.LaunchOwner != (object)this) return;
            var j = _jumps[tag];
            _attempt = new Attempt { j = j, speed = speed, lip = at, topY = at.y,
                counts = Open && speed >= j.minSpeed, t0 = Time.time };
            // This distance estimate from the jump's figures feeds the camera placement and the
            // log.
            _attempt.flight = Flight(j, speed);
            Log($"{j.name}: off the lip at {speed * 2.237f:0} mph (least {j.minSpeed * 2.237f:0})" +
                $"{(_attempt.counts ? ": STUNT JUMP" : ": too slow, just a ramp")}, " +
                $"flying about {_attempt.flight:0} m (lands {j.landNear:0} to {j.landFar:0})");
            // A run below speed is still followed to its landing, but gets no caption and no shot.
            if (!_attempt.counts) return;
            _say = Say.Jump; _sayT = 0f;
            BeginShot(j, _attempt);
        }

        /// <summary>A crash during a counted jump spoils it.</summary>
        void OnCrash(SwingTraffic.Car car, float jolt)
        {
            // Only the first crash of a counted run is noted. A crash in the air or while settling
            // after touchdown spoils the run.
            if (_attempt != null && _attempt.counts && !_attempt.crashed)
            {
                _attempt.crashed = true;
                Log($"{_attempt.j.name}: a crash ({jolt / U:0.0} m/s) {(_attempt.down ? "after the landing" : "in the air")}");
            }
        }

        void OnLanded(Vector3 at, float hard)
        {
            var a = _attempt;
            // Only the first touchdown is recorded; later bounces do not move it.
            if (a == null || a.down) return;
            a.down = true; a.downAt = at; a.downT = Time.time;
            Log($"{a.j.name}: down {Along(a.j, at):0.0} m on from the lip, " +
                $"{Across(a.j, at):0.0} m off its line, {hard:0.0} m/s, " +
                $"highest {a.topY - a.lip.y + a.j.rise:0.0} m");
        }

        void OnSplashed(Vector3 at)
        {
            var a = _attempt;
            if (a == null) return;
            Log($"{a.j.name}: into the sea {Along(a.j, at):0} m on: back to its run-up");
            // The car is put back on the run-up behind a fade, in LateUpdate.
            _putBack = a.j; _putBackT = 0f;
            // A splash on a counted run shows TRY AGAIN. Either way, the run ends here without
            // being judged.
            if (a.counts) { _say = Say.Again; _sayT = 0f; }
            EndShot();
            LetGoOfTime();
            SwingSfx.Scene("splash", at, 1f, 20f, 22000f);
            _attempt = null;
        }

        void StepAttempt()
        {
            var a = _attempt;
            if (a == null) return;
            // With the car gone, the run is dropped along with its shot, its slow motion and any
            // STUNT JUMP caption.
            if (!SwingDriver.Active || SwingDriver.Instance == null || SwingDriver.Instance.Car == null
                || SwingDriver.Instance.Car.root == null)
            { EndShot(); LetGoOfTime(); _attempt = null; if (_say == Say.Jump) _say = Say.None; return; }

            var p = SwingDriver.Instance.Car.root.position;
            // The highest point is tracked only until the landing.
            if (!a.down) a.topY = Mathf.Max(a.topY, p.y);

            // Slow motion starts at the top of the arc of a counted jump.
            if (a.counts && !a.apex && SwingCarJumps.Airborne && SwingCarJumps.Climb <= 0f)
            { a.apex = true; TakeTime(); }

            // A landing that never reached the touchdown hook.
            if (!a.down && !SwingCarJumps.Airborne && Time.time - a.t0 > 0.1f)
            { a.down = true; a.downAt = p; a.downT = Time.time; }
            if (!a.down)
            {
                // In a run's first 0.1 s, the run is dropped if the car is on the ground while
                // SwingCarJumps reports another jump's launch tag.
                if (!SwingCarJumps.Airborne && SwingCarJumps.LaunchTag != a.j.id)
                { EndShot(); LetGoOfTime(); _attempt = null; if (_say == Say.Jump) _say = Say.None; }
                return;
            }
            // The side shot ends 0.12 s after touchdown. Judgement waits 0.5 s, so a crash on
            // landing can still spoil the run.
            if (Time.time - a.downT > 0.12f) EndShot();
            if (Time.time - a.downT < 0.5f) return; // let it settle before it is judged
            LetGoOfTime();

            if (!a.counts) { _attempt = null; return; }

            float along = Along(a.j, a.downAt);
            float across = Mathf.Abs(Across(a.j, a.downAt));
            // The landing window is widened by 4 m short, 12 m long and 2 m to each side. Example:
            // a 30 to 50 m landing accepts touchdowns from 26 to 62 m past the lip, within 5.2 m
            // of the line.
            bool landed = along >= a.j.landNear - 4f && along <= a.j.landFar + 12f
                          && across <= a.j.landHalf + 2f;

            if (landed && !a.crashed)
            {
                // first is read before SaveFound marks the jump, so a repeat completion shows
                // without NEW.
                bool first = !a.j.found;
                SaveFound(a.j);
                _done = new Done { name = a.j.name,
                    distance = Flat(a.downAt - a.lip),
                    height = Mathf.Max(0f, a.topY - a.j.foot.y),
                    found = Found, total = Total, first = first };
                _say = Say.Complete; _sayT = 0f;
                Log($"{a.j.name}: STUNT JUMP COMPLETE, {_done.distance:0} m, " +
                    $"{_done.height:0.0} m high, {_done.found} / {_done.total}" + (first ? " (new)" : ""));
            }
            else
            {
                _say = Say.Again; _sayT = 0f;
                Log($"{a.j.name}: missed (" + (a.crashed ? "a crash"
                    : !landed ? $"down {along:0} m on, {across:0} m off: outside its landing" : "?") + "): TRY AGAIN");
            }
            _attempt = null;
        }

        void LateUpdate()
        {
            if (_putBack != null)
            {
                // A fade to black and back; the car is moved at its darkest.
                _putBackT += Time.unscaledDeltaTime;
                // A triangular fade: clear at the start, fully black at 0.35 s, and clear again at
                // 0.7 s.
                SwingFade.Set("stunt jump", Mathf.Clamp01(1f - Mathf.Abs(_putBackT - 0.35f) / 0.35f));
                // The car is moved once, on the frame that crosses 0.35 s.
                if (_putBackT >= 0.35f && _putBackT - Time.unscaledDeltaTime < 0.35f
                    && SwingDriver.Active && SwingDriver.Instance != null)
                {
                    var j = _putBack;
                    // The car goes back min(runUp − 6, 60) m behind the foot. Example: a 150 m
                    // run-up puts it 60 m back, and a 62 m run-up puts it 56 m back.
                    var p = j.foot - j.dir * Mathf.Min(j.runUp - 6f, RunUpMin);
                    // Ground is looked for starting 3 m above that point.
                    p.y = SwingCityBoxes.GroundHeightAt(p.x * U, p.z * U, (p.y + 3f) * U) / U;
                    SwingDriver.Instance.PlaceCar(p, Mathf.Atan2(j.dir.x, j.dir.z) * Mathf.Rad2Deg);
                    // The camera rig is turned by the angle between its yaw and the jump's
                    // direction, so it faces along the jump.
                    var rig = Camera.main != null ? Camera.main.GetComponent<SwingCameraRig>() : null;
                    if (rig != null)
                        rig.AddYawDegrees(Mathf.DeltaAngle(rig.CameraYawDegrees,
                            Mathf.Atan2(j.dir.x, j.dir.z) * Mathf.Rad2Deg));
                }
                if (_putBackT >= 0.7f) _putBack = null;
            }
            // The shot sets the camera in LateUpdate, and the high execution order runs this after
            // scripts with lower order.
            StepShot();
        }

        // Slow motion through the time-scale override, never in a networked room.
        void TakeTime()
        {
            // Slow motion is never used in a networked room and is never taken twice.
            if (SwingNet.InRoom || _timeTaken) return;
            // Someone else already holds the override.
            if (SwingSpiderSense.Override >= 0) return;
            _timeTaken = true; _timeAt = Time.unscaledTime;
            SwingSpiderSense.Override = Slow;
        }

        void StepTime()
        {
            if (!_timeTaken) return;
            float u = Time.unscaledTime - _timeAt;
            // The scale is 0.3 for 0.8 s, then eased with SmoothStep to 1 over 0.45 s. Example: at
            // 1.025 s, halfway through the ease, the scale is 0.65.
            float w = u < SlowHold ? Slow : Mathf.Lerp(Slow, 1f,
                Mathf.SmoothStep(0f, 1f, (u - SlowHold) / SlowOut));
            // The override was taken back, or a cutscene started: let it go.
            if (SwingSpiderSense.Override < 0f || SwingCutscene.Playing)
            { _timeTaken = false; return; }
            // Never leave the world slowed.
            if (u >= 1.25f) { LetGoOfTime(); return; }
            SwingSpiderSense.Override = w;
        }

        void LetGoOfTime()
        {
            if (!_timeTaken) return;
            _timeTaken = false;
            // The override is cleared only when it holds a value from 0 to 1, the range this class
            // sets; anything outside that range is left alone.
            if (SwingSpiderSense.Override >= 0f && SwingSpiderSense.Override <= 1f)
                SwingSpiderSense.Override = -1f;
        }

        // The lamps light near the camera, and the flags wave while in sight.
        void StepLights()
        {
            // Time stepping runs here so it happens every Update, even when there are no jumps.
            StepTime();
            if (_jumps.Count == 0) return;
            var cam = Camera.main != null ? Camera.main.transform.position : Vector3.zero;
            float t = Time.time;
            for (int i = 0; i < _jumps.Count; i++)
            {
                var j = _jumps[i];
                if (j.root == null) continue;
                float d = Flat(j.Lip - cam);
                if (j.lamp != null)
                {
                    bool show = d < Spacing;
                    if (j.lamp.enabled != show) j.lamp.enabled = show;
                }
                if (d > 320f) continue; // out of sight, not worth animating
                // The first time a jump comes near, its flags are handed to SwingReplay.Keep once.
                if (!j.flagsKept)
                {
                    j.flagsKept = true;
                    for (int k = 0; k < j.flags.Count; k++)
                        if (j.flags[k] != null) SwingReplay.Keep(j.flags[k]);
                }
                // Each flag's phase from the jump's index and its own.
                for (int k = 0; k < j.flags.Count; k++)
                {
                    var f = j.flags[k];
                    if (f == null) continue;
                    // Example: jump 2's second flag adds a phase of 2 × 1.7 + 2.1 = 5.5 to the
                    // slow swing.
                    float yaw = Mathf.Sin(t * 2.3f + i * 1.7f + k * 2.1f) * 9f
                                + Mathf.Sin(t * 5.1f + k) * 3f; // a quicker flutter on top
                    f.localRotation = Quaternion.Euler(0f, yaw, Mathf.Sin(t * 3.3f + k * 0.7f) * 2f);
                }
            }
        }

        // ---------------------------------------------------------------- util
        static float Along(Jump j, Vector3 p) => Vector3.Dot(Flat3(p - (j.foot + j.dir * j.len)), j.dir);
        /// <summary>
        /// Along and Across measure in the ground plane from the lip's ground point, forward and to
        /// the right. A negative Across means left of the line.
        /// </summary>
        static float Across(Jump j, Vector3 p) => Vector3.Dot(Flat3(p - (j.foot + j.dir * j.len)), j.right);
        static float Flat(Vector3 v) { v.y = 0; return v.magnitude; }
        static Vector3 Flat3(Vector3 v) { v.y = 0; return v; }

        // How far past the lip the car comes down at this speed.
        static float Flight(Jump j, float speed)
        {
            // Speed is capped at fly, as in BeginShot. The flight is stepped 0.01 s at a time for
            // at most 20 s and returns the horizontal distance at the step where the car meets the
            // ground, or the distance after 20 s.
            float sp = j.fly > 0f ? Mathf.Min(speed, j.fly) : speed;
            float climb = Mathf.Min(sp * 2f * j.rise / j.len, Climb);
            var lip = j.foot + j.dir * j.len + Vector3.up * j.rise;
            float t = 0f, vz = 0f;
            for (int i = 0; i < 2000; i++)
            {
                t += 0.01f;
                vz = sp * t;
                float y = lip.y + climb * t - 0.5f * SwingCarJumps.Gravity * t * t;
                if (y <= GroundAt(lip + j.dir * vz, y)) break;
            }
            return vz;
        }

        static float GroundAt(Vector3 p, float y)
        {
            // Open sea that is not under a bridge returns the fixed sea height. Elsewhere the
            // height is queried from 3 units above y.
            if (!SwingOcean.IsLand(p.x * U, p.z * U) && !SwingDam.OnBridge(p.x * U, p.z * U)) return -6.071006f; // the sea
            float g = SwingCityBoxes.GroundHeightAt(p.x * U, p.z * U, y * U + 3f);
            // Warehouse ground is never taken lower than 1.2 world units.
            if (SwingWarehouseDistrict.IsWarehouseWorld(p.x * U, p.z * U))
                g = Mathf.Max(g, 1.2f);
            return g / U;
        }

        static void Log(string s) => Debug.Log("[SWING] stunts · " + s);

        /// <summary>
        /// A built jump: its placement, the speeds and landing found by the survey, its scene
        /// objects and its found state.
        /// </summary>
        public sealed class Jump
        {
            public int id;
            public string name;
            public string key;
            /// <summary>
            /// 0 steel, 1 ply, 2 sleepers, 3 earth.
            /// </summary>
            public int art;
            /// <summary>
            /// The ground point at the start of the kicker; Lip is the top of its far edge.
            /// </summary>
            public Vector3 foot;
            public Vector3 dir;
            public Vector3 right;
            public float len;
            public float rise;
            public float width;
            /// <summary>
            /// The least lip speed that counts: one above the least speed found to clear.
            /// </summary>
            public float minSpeed;
            /// <summary>
            /// The greatest lip speed found to land inside the open ground. Flight and BeginShot
            /// cap the speed at this value.
            /// </summary>
            public float fly;
            /// <summary>
            /// The landing spans from landNear to landFar metres past the lip along dir.
            /// </summary>
            public float landNear;
            public float landFar;
            public float landHalf;
            public float gapFrom;
            public float gapTo;
            public bool water;
            public string over;
            public float runUp;
            public Transform root;
            public Light lamp;
            public bool flagsKept;
            public bool found;
            public Vector3 Lip => foot + dir * len + Vector3.up * rise;
            /// <summary>
            /// The face's slope angle at the lip, about 20.9° for the standard kicker.
            /// </summary>
            public float LipAngle => Mathf.Atan(2f * rise / len) * Mathf.Rad2Deg;
            public readonly List<Transform> flags = new List<Transform>(2);
        }

        /// <summary>
        /// One run off a lip, from launch to judgement.
        /// </summary>
        sealed class Attempt
        {
            public Jump j;
            public bool counts;
            public float speed;
            public Vector3 lip;
            /// <summary>
            /// The highest car height seen before touchdown, used for the height figure.
            /// </summary>
            public float topY;
            /// <summary>
            /// Set once slow motion has been started at the top of the arc.
            /// </summary>
            public bool apex;
            public bool crashed;
            public bool down;
            public Vector3 downAt;
            public float downT;
            /// <summary>
            /// The estimated flight distance, used for the camera and the log.
            /// </summary>
            public float flight;
            public float t0;
        }

        /// <summary>
        /// A surveyed line: the lip on the ground plane, the direction, the ground height, and the
        /// gap, landing and run-up found for it. The score only orders candidates and is not saved.
        /// </summary>
        struct Cand
        {
            public Vector3 lip;
            public Vector3 dir;
            public float lipY;
            public bool water;
            public float gapFrom;
            public float gapTo;
            /// <summary>
            /// Where the open ground past the lip ends, measured from the lip.
            /// </summary>
            public float landEnd;
            public float runUp;
            /// <summary>
            /// The inland direction for land jumps and zero for water jumps; a non-zero value turns
            /// on the waterfront-strip tests.
            /// </summary>
            public Vector3 prom;
            public float vmin;
            public float fly;
            public float landNear;
            public float landFar;
            /// <summary>
            /// -1 for water jumps; otherwise the kind index.
            /// </summary>
            public int obstacle;
            public float obsH;
            public float obsDepth;
            public float score;
        }

        /// <summary>
        /// The figures shown on the COMPLETE panel.
        /// </summary>
        struct Done
        {
            public string name;
            public float distance;
            public float height;
            public int found;
            public int total;
            public bool first;
        }
    }
}
