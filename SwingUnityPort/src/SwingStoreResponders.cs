/*
 * Dispatches fire engines, police cruisers and ambulances to fires in the city, and routes world
 * queries (shots, nearby vehicle shells, strikes, grabs and kills) to every vehicle those
 * responses put on the street. Watch runs at most once per second: it gathers burning points from
 * SwingFire and SwingCarFire into areas and calls DispatchTo once an area has kept enough weight
 * for long enough, subject to a cap of two city responses and to cooldown zones. The static entry
 * points read the single instance _it and try the taken lists, then the store's response, then
 * each city response. Responder people come from a shared pool: Hire reuses or posts a bystander,
 * Release marks it leaving, and StaffTick walks it out of sight before freeing it again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    [DefaultExecutionOrder(75)]
    public sealed partial class SwingStoreResponders : MonoBehaviour
    {
        /// <summary>
        /// Join radius for Watch, which compares squared flat distances against 324, that is 18
        /// squared.
        /// </summary>
        private const float WatchJoin = 18f;
        /// <summary>
        /// Area weight at or above which Watch counts a pass toward heldFor; Watch writes it as the
        /// literal 2.2.
        /// </summary>
        private const float Enough = 2.2f;
        /// <summary>
        /// Seconds an area must stay above the weight before dispatch; Watch compares heldFor
        /// against 10.
        /// </summary>
        private const float EnoughFor = 10f;
        /// <summary>
        /// Cap on live city responses; Watch and DispatchTo both refuse once _city holds 2.
        /// </summary>
        private const int MostAtOnce = 2;
        /// <summary>
        /// Seconds a dispatch point stays on cooldown; DispatchTo adds Time.time + 150 to _cool.
        /// </summary>
        private const float Again = 150f;

        /// <summary>
        /// Scratch list shared by Watch and DispatchTo, cleared before each refill: xyz is a
        /// burning point and w is the weight that Watch sums into an area.
        /// </summary>
        private static readonly List<Vector4> _burning = new();

        /// <summary>
        /// Time.time before which Watch returns at once, giving it a one-second cadence.
        /// </summary>
        private float _watchAt;

        /// <summary>
        /// Look codes for Hire, OutfitFor and DressFor; Hire gives look 0 the Officer side and
        /// every other look the Medic side.
        /// </summary>
        private const int LookOfficer = 0;
        private const int LookChief = 1;
        private const int LookCrew = 2;
        private const int LookMedic = 3;

        /// <summary>
        /// Pool of responder people shared by every response; entries are reused once they are idle
        /// and their freeAt has passed.
        /// </summary>
        private static readonly List<Staff> _staff = new();

        /// <summary>
        /// Hair colours indexed by skin; Hire draws skin from 0 to 5 and OutfitFor clamps it, so
        /// skin 5 uses the last entry.
        /// </summary>
        private static readonly int[] Hair =
        {
            0x141008, 0x2A1A10, 0x6B3B1E, 0xB08A3E, 0xCFCFCF,
        };

        /// <summary>
        /// Hit buffer for Seen; only the first four hits the raycast reports are examined.
        /// </summary>
        private static readonly RaycastHit[] _seen = new RaycastHit[4];

        /// <summary>
        /// Walk-blocker owner id; Blockers clears owner 41 before the responses add their
        /// footprints again.
        /// </summary>
        private const int BlockerOwner = 41;

        /// <summary>
        /// Blockers does nothing until this is set, and it clears the flag before rebuilding.
        /// </summary>
        private static bool _blockersDirty;

        private const float SightWait = 14f;

        private const float PoliceSpeed = 15f;
        private const float EngineSpeed = 11.5f;
        private const float AmbulanceSpeed = 13f;

        /// <summary>
        /// Braking deceleration that Travel writes as 3.4, with its double 6.8 in the
        /// stopping-distance term.
        /// </summary>
        private const float Brake = 3.4f;

        private const float SirenPeak = 0.42f;

        private const float PumpLevel = 0.10f;
        private const float HoseLevel = 0.12f;
        private const float MotorLevel = 0.06f;

        private const float Quiet = 0.55f;

        private const float EN = 35.8f;
        private const float ET = -35.9f;
        private const float EW = 8.6f;
        private const float AN = 24.4f;
        private const float AT = -24.4f;
        private const float ABW = 8f;
        private const float ACW = 7.1f;

        private const float CarL = 6.6272187f;
        private const float CarW = 2.6840236f;
        private const float EngL = 10.606508f;
        private const float EngW = 2.5443788f;
        private const float AmbL = 7.2189345f;
        private const float AmbW = 2.3668637f;

        private static readonly Color Red = new Color(0.85f, 0.07f, 0.07f);
        private static readonly Color White = new Color(0.96f, 0.96f, 0.95f);
        private static readonly Color Blue = new Color(0.10f, 0.22f, 1f);
        private static readonly Color Amber = new Color(1f, 0.48f, 0.05f);

        private static readonly SwingBystanders.Outfit CopUniform = new SwingBystanders.Outfit
        {
            chest = 0x182244,
            arms = 0x182244,
            pelvis = 0x0E0E12,
            legs = 0x0E0E12,
            feet = 0x08080A,
            hands = 0x1A1A1C,
            hair = 0x141008,
            woman = false,
        };

        private static readonly Collider[] _over16 = new Collider[16];

        /// <summary>
        /// Backing field for Mpb, created on first use and reused by every Glow call.
        /// </summary>
        private static MaterialPropertyBlock _mpbI;

        /// <summary>
        /// Cached shader property id, so Glow and Lamps do not look up the string each time.
        /// </summary>
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

        /// <summary>
        /// Lamp state refreshed by Lamps at most once per unscaled second; _lampOn is true when
        /// _night is above 0.12.
        /// </summary>
        private static bool _lampOn;
        private static float _night;
        private static float _lampAt;
        private static Material _headMat, _tailMat, _sceneMat;

        private static Mesh _dome;
        private static readonly List<Vector3> _tv = new();
        private static readonly List<Vector3> _tn = new();
        private static readonly List<int> _tt = new();

        private static Texture2D _slatTex, _chevTex, _dropTex, _mistTex, _wetTex;
        private static Material _slatMat, _chevMat;

        private const float LegUpper = 3.84f;
        private const float LegLower = 3.30f;
        private const float ArmUpper = 3.04f;
        private const float ArmLower = 2.64f;

        private static readonly Pose Duck = new Crouch
        {
            bodyRx = 10f,
            headRx = -7f,
            hipR = -34f,
            kneeR = 46f,
            hipL = -5f,
            kneeL = 11f,
            armRL = -90f, elbowRL = -60f, armR_out = -66f, armR_fwd = -56f, elbowRR = -70f,
            armLL = -90f, elbowLL = -60f, armL_out = 66f, armL_fwd = -56f, elbowLR = -70f,
        };

        /// <summary>
        /// Material cache keyed by string name.
        /// </summary>
        private static readonly Dictionary<string, Material> _mats = new Dictionary<string, Material>();

        private static Font _font;
        private static Material _textMat;
        private static bool _textHooked;

        /// <summary>
        /// Scale between this class's coordinates and those of the ocean, street-height and
        /// bystander code: positions are multiplied by U before those calls, and bystander
        /// positions are divided by U on the way back.
        /// </summary>
        private const float U = 6.76f;

        /// <summary>
        /// Prefix for every log line written here.
        /// </summary>
        private const string Mark = "[SWING] responders · ";

        /// <summary>
        /// The single live instance; each static entry point returns its default when it is null.
        /// </summary>
        private static SwingStoreResponders _it;

        private const float SirensAfter = 3.5f;
        private const float PoliceAfter = 17.5f;
        private const float SecondCar = 2.3f;
        private const float EngineAfter = 10.5f;
        private const float AmbulanceAfter = 4f;

        /// <summary>
        /// Vehicles held outside any response; TakenNear, TakenShells and TakenStrike read them
        /// even when _it is null.
        /// </summary>
        private static readonly List<SwingVan> _takenEngines = new();
        private static readonly List<TakenCar> _takenCars = new();

        /// <summary>
        /// Seen uses Cam, falling back to Camera.main, and ignores raycast hits on Motor's
        /// hierarchy.
        /// </summary>
        private static SwingPlayerMotor Motor;
        private static Camera Cam;

        private static readonly Line[][][] Lines;

        private static Mesh _coneBody, _coneBands;
        private static Texture2D _tapeTex;
        private static Material _tapeMat;
        /// <summary>
        /// Eight-row bitmaps, top row first, '#' lit and '.' unlit; glyphs are four columns wide
        /// except 'M', which has five.
        /// </summary>
        private static readonly Dictionary<char, string[]> Glyphs = new Dictionary<char, string[]>
        {
            { 'P', new[] { "###.", "#..#", "#..#", "#..#", "###.", "#...", "#...", "#..." } },
            { 'O', new[] { ".##.", "#..#", "#..#", "#..#", "#..#", "#..#", "#..#", ".##." } },
            { 'L', new[] { "#...", "#...", "#...", "#...", "#...", "#...", "#...", "####" } },
            { 'I', new[] { ".##.", "..#.", "..#.", "..#.", "..#.", "..#.", "..#.", ".##." } },
            { 'C', new[] { ".##.", "#..#", "#...", "#...", "#...", "#...", "#..#", ".##." } },
            { 'E', new[] { "####", "#...", "#...", "###.", "#...", "#...", "#...", "####" } },
            { 'F', new[] { "####", "#...", "#...", "###.", "#...", "#...", "#...", "#..." } },
            { 'R', new[] { "###.", "#..#", "#..#", "###.", "#.#.", "#..#", "#..#", "#..#" } },
            { 'D', new[] { "###.", "#..#", "#..#", "#..#", "#..#", "#..#", "#..#", "###." } },
            { 'A', new[] { ".##.", "#..#", "#..#", "#..#", "####", "#..#", "#..#", "#..#" } },
            { 'M', new[] { "#...#", "##.##", "#.#.#", "#...#", "#...#", "#...#", "#...#", "#...#" } },
            { 'B', new[] { "###.", "#..#", "#..#", "###.", "#..#", "#..#", "#..#", "###." } },
            { 'N', new[] { "#..#", "##.#", "#.##", "#..#", "#..#", "#..#", "#..#", "#..#" } },
            { 'S', new[] { ".###", "#...", "#...", ".##.", "...#", "...#", "...#", "###." } },
            { 'T', new[] { "####", ".##.", ".##.", ".##.", ".##.", ".##.", ".##.", ".##." } },
            { '0', new[] { ".##.", "#..#", "#..#", "#.##", "##.#", "#..#", "#..#", ".##." } },
            { '1', new[] { ".##.", "..#.", "..#.", "..#.", "..#.", "..#.", "..#.", ".###" } },
            { '2', new[] { ".##.", "#..#", "...#", "..#.", ".#..", "#...", "#...", "####" } },
            { '3', new[] { "###.", "...#", "...#", ".##.", "...#", "...#", "...#", "###." } },
            { '4', new[] { "..#.", ".##.", "#.#.", "#.#.", "####", "..#.", "..#.", "..#." } },
            { '5', new[] { "####", "#...", "#...", "###.", "...#", "...#", "....", "###." } },
            { '6', new[] { ".##.", "#...", "#...", "###.", "#..#", "#..#", "#..#", ".##." } },
            { '7', new[] { "####", "...#", "...#", "..#.", ".#..", ".#..", ".#..", ".#.." } },
            { '8', new[] { ".##.", "#..#", "#..#", ".##.", "#..#", "#..#", "#..#", ".##." } },
            { '9', new[] { ".##.", "#..#", "#..#", ".###", "...#", "...#", "...#", ".##." } },
            { '-', new[] { "....", "....", "....", "####", "....", "....", "....", "...." } },
            { '.', new[] { "....", "....", "....", "....", "....", "....", ".##.", ".##." } },
        };

        /// <summary>
        /// Response for the store's scene; while it is non-null, Watch stays idle and DispatchTo
        /// refuses city dispatches.
        /// </summary>
        private Response _store;

        /// <summary>
        /// Number of live city responses, or 0 without an instance.
        /// </summary>
        internal static int LiveIncidents => _it == null ? 0 : _it._city.Count;

        /// <summary>
        /// Offers the shot from a to b to the store's response and then to each city response,
        /// stopping at the first that claims it; killed carries that response's result and is false
        /// when nothing claims the shot.
        /// </summary>
        public static bool ShootAboard(Vector3 a, Vector3 b, Vector3 vel, float holeScale, out bool killed, bool his = true)
        {
            killed = false;
            SwingStoreResponders u = _it;
            if (u == null)
            {
                return false;
            }

            if (u._store != null)
            {
                if (u._store.ShootAboard(a, b, vel, holeScale, out killed, his))
                {
                    return true;
                }
            }

            for (int i = 0; i < u._city.Count; i++)
            {
                if (u._city[i].ShootAboard(a, b, vel, holeScale, out killed, his))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Finds the nearest vehicle shell by passing the best car and squared distance so far by
        /// ref through the taken cars, the store's response and each city response; d2 stays
        /// float.MaxValue and the result null if nothing along the chain sets them.
        /// </summary>
        public static SwingTraffic.Car ShellNear(float x, float z, float pad, SwingTraffic.Car skip, out float d2)
        {
            d2 = float.MaxValue;
            SwingTraffic.Car c = null;
            TakenNear(x, z, pad, skip, ref c, ref d2);
            SwingStoreResponders u = _it;
            if (u == null)
            {
                return c;
            }

            if (u._store != null)
            {
                u._store.ShellNear(x, z, pad, skip, ref c, ref d2);
            }

            for (int i = 0; i < u._city.Count; i++)
            {
                u._city[i].ShellNear(x, z, pad, skip, ref c, ref d2);
            }

            return c;
        }

        /// <summary>
        /// Clears into, then appends the shells of the taken cars, the store's response and each
        /// city response, in that order.
        /// </summary>
        public static void Shells(List<SwingTraffic.Car> into)
        {
            if (into == null)
            {
                return;
            }

            into.Clear();
            TakenShells(into);
            SwingStoreResponders u = _it;
            if (u == null)
            {
                return;
            }

            if (u._store != null)
            {
                u._store.Shells(into);
            }

            for (int i = 0; i < u._city.Count; i++)
            {
                u._city[i].Shells(into);
            }
        }

        /// <summary>
        /// Applies one strike to the taken cars, the store's response and each city response, and
        /// returns the summed counts; a radius of zero or less returns 0 without calling any of
        /// them.
        /// </summary>
        public static int StrikeAt(Vector3 pointSource, float radiusSource, Vector3 originSource, float force, float lift, float spinAdd, bool falloff)
        {
            if (radiusSource <= 0f)
            {
                return 0;
            }

            int n = TakenStrike(pointSource, radiusSource, originSource, force, lift, spinAdd, falloff);
            SwingStoreResponders u = _it;
            if (u == null)
            {
                return n;
            }

            if (u._store != null)
            {
                n += u._store.StrikeAt(pointSource, radiusSource, originSource, force, lift, spinAdd, falloff);
            }

            for (int i = 0; i < u._city.Count; i++)
            {
                n += u._city[i].StrikeAt(pointSource, radiusSource, originSource, force, lift, spinAdd, falloff);
            }

            return n;
        }

        /// <summary>
        /// Hands a grabbed car to the first response that claims it; cars with cruiser or truck set
        /// are ignored, and the taken cars are not consulted.
        /// </summary>
        public static void Grabbed(SwingTraffic.Car car)
        {
            SwingStoreResponders u = _it;
            if (u == null || car == null || car.cruiser != null || car.truck != null)
            {
                return;
            }

            if (u._store != null)
            {
                if (u._store.Grabbed(car))
                {
                    return;
                }
            }

            for (int i = 0; i < u._city.Count; i++)
            {
                if (u._city[i].Grabbed(car))
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Same chain as Grabbed: returns true as soon as the store's response or a city response
        /// reports a kill aboard car.
        /// </summary>
        public static bool KillAboard(SwingTraffic.Car car, Vector3 centre, bool his = false)
        {
            SwingStoreResponders u = _it;
            if (u == null || car == null)
            {
                return false;
            }

            if (u._store != null)
            {
                if (u._store.KillAboard(car, centre, his))
                {
                    return true;
                }
            }

            for (int i = 0; i < u._city.Count; i++)
            {
                if (u._city[i].KillAboard(car, centre, his))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Runs at most once per second, from the instance since it reads _city and _areas. The
        /// area bookkeeping runs even when busy, so areas keep tracking while dispatch is blocked.
        /// </summary>
        private void Watch()
        {
            if (Time.time < _watchAt)
            {
                return;
            }

            _watchAt = Time.time + 1f;
            // Dispatch is held while the store's scene, the store fire, space or a hidden HUD is
            // active.
            bool busy = _store != null || SwingStoreFire.Running || SwingSpace.SpaceMap || SwingSpace.InSpace || SwingHomeScreen.HudSuppressed;
            _burning.Clear();
            SwingFire.Burning(_burning);
            SwingCarFire.Burning(_burning);
            // Accumulators restart every pass, so an area's weight reflects only the current
            // burning points.
            for (int a = 0; a < _areas.Count; a++)
            {
                _areas[a].sum = Vector3.zero;
                _areas[a].w = 0f;
                _areas[a].n = 0;
            }

            // Without a ready store the door is placed far away, so the 30-unit skip below never
            // matches.
            Vector3 storeDoor = SwingJewelryStore.Ready ? SwingJewelryStore.Door : new Vector3(1000000f, 0f, 1000000f);
            bool storeSkip = SwingJewelryStore.Ready && (SwingStoreFire.Running || SwingStoreFire.Over);
            for (int b = 0; b < _burning.Count; b++)
            {
                Vector4 h = _burning[b];
                Vector3 at = new Vector3(h.x, h.y, h.z);
                if (!SwingOcean.IsLand(at.x * U, at.z * U))
                {
                    continue;
                }

                // 900 is 30 squared: while the store fire runs or is over, points within 30 flat
                // units of the door are left to the store's scene.
                if (storeSkip && Flat(at - storeDoor).sqrMagnitude < 900f)
                {
                    continue;
                }

                // Heights are compared in this class's units, so points more than 12 units above
                // the street surface, such as upper floors, are skipped.
                if (at.y - SwingCityBoxes.StreetSurfaceHeightAt(at.x * U, at.z * U) / U > 12f)
                {
                    continue;
                }

                Area pick = null;
                // Starting at 324 (18 squared) limits the nearest-area search to 18 flat units;
                // farther points start a new area of their own.
                float best = 324f;
                for (int i = 0; i < _areas.Count; i++)
                {
                    float dd = Flat(_areas[i].at - at).sqrMagnitude;
                    if (dd < best)
                    {
                        best = dd;
                        pick = _areas[i];
                    }
                }

                if (pick == null)
                {
                    pick = new Area
                    {
                        at = at,
                        seenAt = Time.time,
                    };
                    _areas.Add(pick);
                }

                pick.sum += at * h.w;
                pick.w += h.w;
                pick.n++;
            }

            for (int k = _areas.Count - 1; k >= 0; k--)
            {
                Area ar = _areas[k];
                if (ar.w > 0f)
                {
                    // The centre becomes the weight-averaged position: points at x 0 and x 10 with
                    // weights 1 and 3 give x 7.5.
                    ar.at = ar.sum / ar.w;
                    ar.seenAt = Time.time;
                }
                else if (Time.time - ar.seenAt > 3f)
                {
                    _areas.RemoveAt(k);
                    continue;
                }

                // heldFor counts passes, roughly seconds, with weight of at least 2.2; it reaches
                // 10 on the tenth such pass, and any lighter pass resets it to 0.
                ar.heldFor = ar.w >= 2.2f ? ar.heldFor + 1f : 0f;
            }

            for (int m = _cool.Count - 1; m >= 0; m--)
            {
                if (Time.time > _cool[m].Item2)
                {
                    _cool.RemoveAt(m);
                }
            }

            if (busy)
            {
                return;
            }

            for (int n = 0; n < _areas.Count; n++)
            {
                Area area = _areas[n];
                // Rechecked on every pass of the loop, because DispatchTo adds to _city, so this
                // loop sends at most up to the cap.
                if (area.sent || area.heldFor < 10f || _city.Count >= 2)
                {
                    continue;
                }

                bool held = false;
                for (int c = 0; c < _cool.Count && !held; c++)
                {
                    // 2025 is 45 squared: an area within 45 flat units of a cooldown point or a
                    // live response's fire is not sent again.
                    held = Flat(_cool[c].Item1 - area.at).sqrMagnitude < 2025f;
                }

                for (int d = 0; d < _city.Count && !held; d++)
                {
                    held = Flat(_city[d].fireAt - area.at).sqrMagnitude < 2025f;
                }

                if (held)
                {
                    continue;
                }

                // sent is set whatever DispatchTo returns, so a refused area is not tried again
                // while it lives.
                area.sent = true;
                DispatchTo(area.at, true, true, "a fire", area.n);
            }
        }

        /// <summary>
        /// Starts a city response at a point. It refuses while the store's scene is active, at the
        /// cap, off land or in space, or when ReadyCity finds no street. On success it adds a
        /// 150-second cooldown at the point. A negative burning count is replaced by the number of
        /// burning points within 18 flat units, found by refilling _burning. Example: DispatchTo(p,
        /// false, true, why, -1) sends only a cruiser and logs the counted fires.
        /// </summary>
        internal static bool DispatchTo(Vector3 at, bool fire, bool police, string why, int burning)
        {
            SwingStoreResponders u = _it;
            if (u == null || (!fire && !police))
            {
                return false;
            }

            if (u._store != null || SwingStoreFire.Running)
            {
                Debug.Log(Mark + "not dispatched to (" + at.x.ToString("0") + ", " + at.z.ToString("0") + "): the store's scene has them");
                return false;
            }

            if (u._city.Count >= 2)
            {
                Debug.Log(Mark + "not dispatched to (" + at.x.ToString("0") + ", " + at.z.ToString("0") + "): " + 2.ToString() + " out already");
                return false;
            }

            if (!SwingOcean.IsLand(at.x * U, at.z * U) || SwingSpace.SpaceMap || SwingSpace.InSpace)
            {
                return false;
            }

            Response r = new Response(false)
            {
                fire = fire,
                police = police,
            };
            if (!r.ReadyCity(at))
            {
                // A response that failed ReadyCity is cleared before it is dropped, since it is
                // never added to _city.
                r.Clear(null, false);
                Debug.Log(Mark + "not dispatched to (" + at.x.ToString("0") + ", " + at.z.ToString("0") + "): no street there to come along");
                return false;
            }

            u._city.Add(r);
            u._cool.Add((at, Time.time + 150f));
            if (burning < 0)
            {
                burning = 0;
                _burning.Clear();
                SwingFire.Burning(_burning);
                SwingCarFire.Burning(_burning);
                for (int d = 0; d < _burning.Count; d++)
                {
                    // The cast drops the w weight; 324 is 18 squared, the same radius Watch uses
                    // to join areas.
                    if (Flat((Vector3)_burning[d] - at).sqrMagnitude < 324f)
                    {
                        burning++;
                    }
                }
            }

            Debug.Log(Mark + "dispatched to " + why + " at (" + at.x.ToString("0") + ", " + at.z.ToString("0") + "): " + burning.ToString() + " burning (" + (fire ? "an engine" : "") + (fire && police ? " and " : "") + (police ? "a cruiser" : "") + ")");
            return true;
        }

        /// <summary>
        /// Scans the pool from the end and prunes entries whose civ is null, or whose civ was once
        /// seen and has since lost its root. It takes the first idle, non-leaving entry of the
        /// wanted look whose freeAt has passed; the scan stops there, so later entries are not
        /// pruned on that call. Otherwise it posts a new bystander at y = -400 with a random skin
        /// from 0 to 5. Either way the entry is marked busy, its side is set, its flesh is cleared
        /// and its crouch is reset.
        /// </summary>
        private static Staff Hire(int look)
        {
            float now = Time.time;
            Staff pick = null;
            for (int i = _staff.Count - 1; i >= 0 && pick == null; i--)
            {
                Staff s = _staff[i];
                if (s.c == null || (s.seen && s.c.root == null))
                {
                    _staff.RemoveAt(i);
                    continue;
                }

                if (!s.busy && !s.leaving && s.look == look && !(now < s.freeAt))
                {
                    pick = s;
                }
            }

            if (pick == null)
            {
                int skin = UnityEngine.Random.Range(0, 6);
                SwingBystanders.Civ c = SwingBystanders.Post(new Vector3(0f, -400f, 0f), 0f, OutfitFor(look, skin), DressFor(look, skin));
                // MaxValue keeps the bystander from going back to its post until StaffTick or a
                // response changes it.
                c.postBackAt = float.MaxValue;
                pick = new Staff
                {
                    c = c,
                    look = look,
                    skin = skin,
                };
                _staff.Add(pick);
            }

            pick.busy = true;
            pick.leaving = pick.walking = false;
            pick.c.side = look == 0 ? SwingBystanders.Side.Officer : SwingBystanders.Side.Medic;
            if (pick.c.mesh != null && pick.c.mesh.root != null)
            {
                SwingFleshDummy.Clear(pick.c.mesh.root);
            }

            pick.c.crouch = 0f;
            return pick;
        }

        /// <summary>
        /// Only busy entries are released; quick skips the walk-away that StaffTick would otherwise
        /// do.
        /// </summary>
        private static void Release(Staff s, bool quick)
        {
            if (s == null || !s.busy)
            {
                return;
            }

            s.busy = false;
            s.leaving = true;
            s.quick = quick;
            s.walking = false;
            s.leftAt = Time.time;
        }

        /// <summary>
        /// Only leaving, standing and living staff are handled. If the release was not quick, the
        /// civ is routed and past its postBackAt, fewer than 25 seconds have passed, and the civ is
        /// on screen, it is sent walking 30 units away from the camera once and kept leaving. In
        /// every other case it is freed at once and can be hired again 0.6 seconds later.
        /// </summary>
        private static void StaffTick()
        {
            float now = Time.time;
            for (int i = _staff.Count - 1; i >= 0; i--)
            {
                Staff s = _staff[i];
                SwingBystanders.Civ c = s.c;
                if (c == null)
                {
                    _staff.RemoveAt(i);
                    continue;
                }

                if (c.root != null)
                {
                    s.seen = true;
                }

                if (!s.leaving || c.state != "stand" || c.isDead)
                {
                    continue;
                }

                bool backed = c.routeActive && c.root != null && c.root.gameObject.activeSelf && now >= c.postBackAt;
                if (!s.quick && backed && now - s.leftAt < 25f)
                {
                    // Uses the chest point when set, otherwise one unit above the feet.
                    if (Seen(c.chest.sqrMagnitude > 0f ? c.chest / U : c.pos / U + Vector3.up))
                    {
                        if (!s.walking)
                        {
                            s.walking = true;
                            Vector3 at0 = c.pos / U;
                            Vector3 toward = Flat(at0 - (Cam != null ? Cam.transform.position : at0 - Vector3.forward));
                            if (toward.sqrMagnitude < 0.01f)
                            {
                                toward = Vector3.forward;
                            }

                            // Camera at the origin and civ at (10, 0, 0) give a direction of (1,
                            // 0, 0), so the target is (40, 0, 0), scaled back by U.
                            c.postPos = (at0 + toward.normalized * 30f) * U;
                        }

                        continue;
                    }
                }

                c.postBackAt = float.MaxValue;
                c.crouch = 0f;
                s.leaving = s.walking = false;
                s.freeAt = now + 0.6f;
            }
        }

        /// <summary>
        /// Packs colours as 0xRRGGBB. Looks 1 and 2 share one outfit, with hands overridden; look 3
        /// and any unknown look fall to the default branch. Head and hands otherwise take the skin
        /// tone.
        /// </summary>
        private static SwingBystanders.Outfit OutfitFor(int look, int skin)
        {
            int tone = Rgb(SwingOpponentVisual.SkinTone(skin));
            SwingBystanders.Outfit o = new SwingBystanders.Outfit
            {
                head = tone,
                hands = tone,
                hair = Hair[Mathf.Clamp(skin, 0, Hair.Length - 1)],
                woman = false,
            };
            switch (look)
            {
                case LookOfficer:
                    o.chest = o.arms = 0x182A42;
                    o.pelvis = o.legs = 0x0C1522;
                    o.feet = 0x07090D;
                    break;
                case LookChief:
                case LookCrew:
                    o.chest = o.arms = 0x8A7444;
                    o.pelvis = o.legs = 0x7A663E;
                    o.feet = 0x121212;
                    o.hands = 0x3B2F22;
                    break;
                default:
                    o.chest = o.arms = 0x22384F;
                    o.pelvis = o.legs = 0x1A222D;
                    o.feet = 0x101214;
                    break;
            }

            return o;
        }

        /// <summary>
        /// Officers get a cap painted in their skin tone, while chief and crew get FireKit with the
        /// chief flag set accordingly; the medic and any other look get null.
        /// </summary>
        private static Action<SwingEnemyMesh> DressFor(int look, int skin)
        {
            switch (look)
            {
                case LookOfficer:
                    return body =>
                    {
                        body.WearPainted(0, SwingOpponentVisual.SkinTone(skin), SwingNpcWardrobe.Gear.Cap);
                    };
                case LookChief:
                    return body =>
                    {
                        FireKit(body, true);
                    };
                case LookCrew:
                    return body =>
                    {
                        FireKit(body, false);
                    };
                default:
                    return null;
            }
        }

        /// <summary>
        /// True when the point is in front of the camera, no more than 400 deep, within a 10%
        /// margin past the viewport edges, and either within 1 unit of the camera or unblocked by
        /// any collider except the player's own.
        /// </summary>
        private static bool Seen(Vector3 at)
        {
            Camera c = Cam != null ? Cam : Camera.main;
            if (c == null)
            {
                return false;
            }

            Vector3 vp = c.WorldToViewportPoint(at);
            if (vp.z <= 0f || vp.z > 400f || vp.x < -0.1f || vp.x > 1.1f || vp.y < -0.1f || vp.y > 1.1f)
            {
                return false;
            }

            Vector3 from = c.transform.position;
            Vector3 d = at - from;
            float len = d.magnitude;
            if (len < 1f)
            {
                return true;
            }

            // Mask ~4 clears bit 2, so colliders on the built-in Ignore Raycast layer are skipped.
            // Stopping 0.5 short keeps the target's own collider near the point from counting as a
            // blocker.
            int n = Physics.RaycastNonAlloc(from, d / len, _seen, len - 0.5f, ~4, QueryTriggerInteraction.Ignore);
            for (int j = 0; j < n; j++)
            {
                Collider h = _seen[j].collider;
                if (h == null)
                {
                    continue;
                }

                if (Motor != null && h.transform.IsChildOf(Motor.transform))
                {
                    continue;
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Rebuilds walk blockers only when flagged: it clears owner 41 and lets the store's
        /// response and each city response add their footprints again.
        /// </summary>
        private static void Blockers()
        {
            if (!_blockersDirty || _it == null)
            {
                return;
            }

            _blockersDirty = false;
            SwingWalkBlockers.Clear(41);
            if (_it._store != null)
            {
                _it._store.Footprints();
            }

            for (int i = 0; i < _it._city.Count; i++)
            {
                _it._city[i].Footprints();
            }
        }

        /// <summary>
        /// Clamps each channel and packs it as 0xRRGGBB: Color(1, 0.5, 0) gives 255 &lt;&lt; 16 |
        /// 128 &lt;&lt; 8, that is 0xFF8000.
        /// </summary>
        private static int Rgb(Color c)
        {
            return Mathf.RoundToInt(Mathf.Clamp01(c.r) * 255f) << 16
                 | Mathf.RoundToInt(Mathf.Clamp01(c.g) * 255f) << 8
                 | Mathf.RoundToInt(Mathf.Clamp01(c.b) * 255f);
        }

        /// <summary>
        /// Estimated time to cover tr.total at cruise speed tr.speed and then brake at 3.4; v*v/6.8
        /// is the stopping distance. Example: v 15 and d 100 give a stopping distance of about
        /// 33.1, so 66.9 / 15 + 15 / 3.4 is about 8.87 s. A distance within the stopping distance
        /// uses the braking-only time, so d 20 gives sqrt(40 / 3.4), about 3.43 s.
        /// </summary>
        private static float Travel(Truck tr)
        {
            float d = tr.total;
            float v = tr.speed;
            float keep = v * v / 6.8f;
            return d > keep ? (d - keep) / v + v / 3.4f : Mathf.Sqrt(2f * d / 3.4f);
        }

        /// <summary>
        /// f must be a unit vector and r is f turned a quarter turn. The four corners are written
        /// in order around the rectangle, front pair first, using full length and width halved
        /// here.
        /// </summary>
        private static void Corners(Vector2 c, Vector2 f, float len, float wid, Vector2[] into)
        {
            Vector2 r = new Vector2(f.y, -f.x);
            into[0] = c + f * len * 0.5f + r * wid * 0.5f;
            into[1] = c + f * len * 0.5f - r * wid * 0.5f;
            into[2] = c - f * len * 0.5f - r * wid * 0.5f;
            into[3] = c - f * len * 0.5f + r * wid * 0.5f;
        }

        /// <summary>
        /// Separating-axis test on two oriented rectangles, checking each box's forward and side
        /// axes. Unlike Corners, the projected radii use la, wa, lb and wb unhalved, so they act as
        /// half-lengths and half-widths. A gap of exactly the summed radii still counts as
        /// overlapping.
        /// </summary>
        private static bool Overlap(Vector2 ca, Vector2 fa, float la, float wa, Vector2 cb, Vector2 fb, float lb, float wb)
        {
            fa.Normalize();
            fb.Normalize();
            Vector2 ra = new Vector2(fa.y, -fa.x);
            Vector2 rb = new Vector2(fb.y, -fb.x);
            Vector2 d = cb - ca;
            Vector2[] axes = { fa, ra, fb, rb };
            for (int i = 0; i < 4; i++)
            {
                float rA = la * Mathf.Abs(Vector2.Dot(fa, axes[i])) + wa * Mathf.Abs(Vector2.Dot(ra, axes[i]));
                float rB = lb * Mathf.Abs(Vector2.Dot(fb, axes[i])) + wb * Mathf.Abs(Vector2.Dot(rb, axes[i]));
                if (Mathf.Abs(Vector2.Dot(d, axes[i])) > rA + rB)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Cubic Bezier with a and d as ends and b and c as controls; t = 0 gives a and t = 1 gives
        /// d.
        /// </summary>
        private static Vector2 Bez(Vector2 a, Vector2 b, Vector2 c, Vector2 d, float t)
        {
            float u = 1f - t;
            return u * u * u * a + 3f * u * u * t * b + 3f * u * t * t * c + t * t * t * d;
        }

        /// <summary>
        /// acc holds ascending cumulative distances, one per point. The binary search finds the
        /// bracketing pair and lerps between them: acc [0, 5, 12] with s = 8 picks points 1 and 2
        /// at t = 3/7. Values outside the range clamp to the first or last point, and the 1e-5
        /// floor guards duplicate points.
        /// </summary>
        private static Vector3 Along(List<Vector3> pts, List<float> acc, float s)
        {
            int n = pts.Count;
            if (n == 0)
            {
                return Vector3.zero;
            }

            if (s <= 0f)
            {
                return pts[0];
            }

            if (s >= acc[n - 1])
            {
                return pts[n - 1];
            }

            int lo = 0;
            int hi = n - 1;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) >> 1;
                if (acc[mid] <= s)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid;
                }
            }

            return Vector3.Lerp(pts[lo], pts[hi], (s - acc[lo]) / Mathf.Max(1e-05f, acc[hi] - acc[lo]));
        }

        /// <summary>
        /// Uniform Catmull-Rom segment: it passes p1 at t = 0 and p2 at t = 1, with p0 and p3
        /// setting the tangents.
        /// </summary>
        private static Vector2 CatmullRom(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, float t)
        {
            float t2 = t * t;
            float t3 = t2 * t;
            return 0.5f * (2f * p1 + (-p0 + p2) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 + (-p0 + 3f * p1 - 3f * p2 + p3) * t3);
        }

        private static Vector3 CatmullRom3(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            float t2 = t * t;
            float t3 = t2 * t;
            return 0.5f * (2f * p1 + (-p0 + p2) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 + (-p0 + 3f * p1 - 3f * p2 + p3) * t3);
        }

        /// <summary>
        /// Pitch and roll follow their targets as damped springs, stepped in slices of at most 0.02
        /// s so large frame times stay stable: dt 0.05 runs 3 steps of about 0.0167 s. Yaw is kept
        /// from the current rotation and the pitch and roll are replaced.
        /// </summary>
        private static void Lean(Truck tr, float dt, float pitchT, float rollT)
        {
            int steps = Mathf.Max(1, Mathf.CeilToInt(dt / 0.02f));
            float h = dt / steps;
            for (int i = 0; i < steps; i++)
            {
                tr.pitchV += ((pitchT - tr.pitch) * 70f - tr.pitchV * 10f) * h;
                tr.pitch += tr.pitchV * h;
                tr.rollV += ((rollT - tr.roll) * 55f - tr.rollV * 9f) * h;
                tr.roll += tr.rollV * h;
            }

            Vector3 e = tr.root.eulerAngles;
            tr.root.rotation = Quaternion.Euler(0f, e.y, 0f) * Quaternion.Euler(tr.pitch, 0f, tr.roll);
        }

        /// <summary>
        /// Lit in two windows of phase w, one below 0.10 and one between 0.17 and 0.27, giving a
        /// double flash.
        /// </summary>
        private static bool Strobe(float w)
        {
            return w < 0.10f || (w > 0.17f && w < 0.27f);
        }

        private static MaterialPropertyBlock Mpb => _mpbI ?? (_mpbI = new MaterialPropertyBlock());

        /// <summary>
        /// The shared block is cleared before each renderer, so only the emission colour is set:
        /// 3.2 times c when on, 0.05 times when off.
        /// </summary>
        private static void Glow(Renderer[] rs, Color c, bool on)
        {
            if (rs == null)
            {
                return;
            }

            for (int i = 0; i < rs.Length; i++)
            {
                Renderer r = rs[i];
                if (r == null)
                {
                    continue;
                }

                Mpb.Clear();
                Mpb.SetColor(EmissionId, c * (on ? 3.2f : 0.05f));
                r.SetPropertyBlock(Mpb);
            }
        }

        /// <summary>
        /// The three lamp materials are created on any call. Their emission is refreshed at most
        /// once per unscaled second unless now is true, and it scales with night: at full night the
        /// head lamps reach 0.25 + 1.7 = 1.95 times their colour.
        /// </summary>
        private static void Lamps(bool now)
        {
            if (_headMat == null)
            {
                _headMat = Mat("Lamp head", 0xDFE6EE, 0.9f, 0.1f, new Color(1f, 0.95f, 0.85f));
            }

            if (_tailMat == null)
            {
                _tailMat = Mat("Lamp tail", 0x2A0508, 0.65f, 0f, new Color(1f, 0.10f, 0.08f));
            }

            if (_sceneMat == null)
            {
                _sceneMat = Mat("Lamp scene", 0xE8E8E0, 0.8f, 0f, new Color(1f, 0.97f, 0.9f));
            }

            if (!now && Time.unscaledTime < _lampAt)
            {
                return;
            }

            _lampAt = Time.unscaledTime + 1f;
            _night = Mathf.Clamp01(SwingTimeOfDay.LampNight);
            _lampOn = _night > 0.12f;
            _headMat.SetColor(EmissionId, new Color(1f, 0.95f, 0.85f) * (0.25f + 1.7f * _night));
            _tailMat.SetColor(EmissionId, new Color(1f, 0.10f, 0.08f) * (0.35f + 1.3f * _night));
            _sceneMat.SetColor(EmissionId, new Color(1f, 0.97f, 0.9f) * (0.1f + 1.9f * _night));
        }

        private static void Ladder(Transform b, float x0, float y, float z0, float width, float length, Material alu)
        {
            for (int r = 0; r < 2; r++)
            {
                Sh(B(b, "Ladder rail", alu, 0.55f, 0.85f, length, x0 + r * width, y, z0 + length * 0.5f, 0f, 0f, 0f));
            }

            // Rungs start 1.2 along and step 2.3 while short of length minus 0.6: length 10 gives
            // rungs at 1.2, 3.5, 5.8 and 8.1.
            for (float t = 1.2f; t < length - 0.6f; t += 2.3f)
            {
                C(b, "Ladder rung", alu, 0.18f, width, x0 + width * 0.5f, y, z0 + t, 0);
            }
        }

        /// <summary>
        /// Empty child whose local transform starts at identity, because SetParent is passed false.
        /// </summary>
        private static Transform Group(Transform b, string name)
        {
            GameObject o = new GameObject(name);
            o.transform.SetParent(b, false);
            return o.transform;
        }

        /// <summary>
        /// The closure reads the actor's transform on each call, so it follows movement, and it
        /// returns zero once the actor is gone.
        /// </summary>
        private static Func<Vector3> At(SwingActor a, Vector3 local)
        {
            return () =>
            {
                return a != null ? a.transform.TransformPoint(local) : Vector3.zero;
            };
        }

        /// <summary>
        /// Velocity that reaches to from from in time t = distance / speed under a gravity of 9.81,
        /// where 4.905 is half of it. Example: 10 units level at speed 10 gives t = 1 and an upward
        /// part of 4.905. Speed is floored at 1 and t at 0.05.
        /// </summary>
        private static Vector3 Launch(Vector3 from, Vector3 to, float speed)
        {
            Vector3 d = to - from;
            float t = d.magnitude / Mathf.Max(1f, speed);
            return (d + Vector3.up * (4.905f * t * t)) / Mathf.Max(0.05f, t);
        }

        /// <summary>
        /// Child of the head whose local scale cancels the head's lossy scale, so things attached
        /// to it keep unit world scale; it takes the head's layer, and a null head gives null.
        /// </summary>
        private static Transform OnHead(Transform head, string name)
        {
            if (head == null)
            {
                return null;
            }

            GameObject o = new GameObject(name);
            Transform s = o.transform;
            s.SetParent(head, false);
            s.localPosition = Vector3.zero;
            s.localRotation = Quaternion.identity;
            Vector3 k = head.lossyScale;
            s.localScale = new Vector3(1f / Mathf.Max(1e-05f, Mathf.Abs(k.x)), 1f / Mathf.Max(1e-05f, Mathf.Abs(k.y)), 1f / Mathf.Max(1e-05f, Mathf.Abs(k.z)));
            o.layer = head.gameObject.layer;
            return s;
        }

        /// <summary>
        /// Puts the helmet on the head bone and the breathing set on the body bone; a null body
        /// does nothing.
        /// </summary>
        private static void FireKit(SwingEnemyMesh body, bool chief)
        {
            if (body == null)
            {
                return;
            }

            Helmet(body.HeadBone, chief);
            Scba(body.BodyBone);
        }

        private static Material Civ(int rgb, float rough)
        {
            return SwingBystanders.CivMaterial(rgb, rough);
        }
    }
}
