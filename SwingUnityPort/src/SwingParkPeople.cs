/*
 * Hands spare bystanders park roles and then runs those roles until they end. Give reaches Take,
 * which picks a kind by weighted chance among kinds still under the day or night cap, and the
 * matching method finds a route and a free prop before Begin loads the route into the bystander
 * and registers the act. LateUpdate ticks the acts, then the dogs, bikes and boats, and Sweep
 * dismisses whatever is far, finished or unseen. When an act's Done runs, Drop lowers its kind's
 * count and Release returns its prop or seat to the pools. Bystander positions and routes are in
 * world units; transforms sit at those values divided by U.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    // ─────────────────────────────────────────────────────────────────────
    //  JOGGERS, CYCLISTS, DOG-WALKERS ON THE LEASH, BENCH- AND PICNIC-
    //  SITTERS, A BUSKER AT THE TERRACE, THEIR RENTED ROWBOATS.
    //
    //  One script owns the whole category: every act, and the bikes, dogs,
    //  blankets, guitar and boats they use, are pooled here. Each frame the
    //  acts tick first, then the dogs, bikes and boats; every half second a
    //  sweep retires whatever has gone out of sight, out of range or out of
    //  its time.
    //
    //  THE RIDER. The bike is one rigid piece (frame, wheels turning with
    //     distance, cranks turning with cadence); the rider's feet follow the
    //     pedals and his hands the bars, and the whole unit leans into the
    //     turn by speed and turn-rate together. A rider knocked off leaves
    //     the bike to fall over; he may walk back, right it and ride on.
    //
    //  THE DOG. The lead hangs from the walker's left wrist; the dog itself
    //     is `SwingParkDog`'s.
    //
    //  THE SEATED BODY. Bench, picnic and rowing poses drive the rig through
    //     a two-bone IK whose pole keeps its side, so a knee does not flip.
    //
    //  THE BUSKER. He stands at his pitch with one reused guitar and one
    //     reused open case; he is only sent away once neither is in view.
    //
    //  THE ROWER AND HIS BOAT. The boat wanders the pond, its oars swing on
    //     the stroke the rower's pose shares, and it flees an alert.
    // ─────────────────────────────────────────────────────────────────────
    public sealed class SwingParkPeople : MonoBehaviour
    {
        /// <summary>
        /// Scale between bystander world units and transform positions: positions and routes are
        /// divided by U before they go on a Transform, and transform readings are multiplied by U
        /// before they are compared with bystander positions.
        /// </summary>
        private const float U = 6.76f;

        // Kind ORDER is part of the contract — the caps and the weights are
        //    all parallel to it.
        private enum Kind { Jog, Ride, Dog, Bench, Picnic, Busk, Row }
        /// <summary>
        /// Length of the caps, weights and _count arrays; it must match the number of Kind members.
        /// </summary>
        private const int Kinds = 7;

        // HEADCOUNT — day ceiling (sum of CapDay) = 28; night ceiling (sum of
        //   CapNight) = 4.
        private static readonly int[]   CapDay   = { 5, 3, 3, 7, 7, 1, 2 };
        /// <summary>
        /// At night only joggers and dog-walkers are allowed, two of each, which gives the night
        /// ceiling of four.
        /// </summary>
        private static readonly int[]   CapNight = { 2, 0, 2, 0, 0, 0, 0 };
        // Relative weights for picking a kind among those still under their cap.
        private static readonly float[] WantDay   = { 0.24f, 0.08f, 0.14f, 0.22f, 0.16f, 0.07f, 0.09f };
        /// <summary>
        /// Take only sums weights of kinds under their cap, so the day weights need not add to one.
        /// With nothing at cap they total 1.0, and a draw of 0.30 runs 0.30 − 0.24 = 0.06, then
        /// 0.06 − 0.08 = −0.02, which lands on Ride.
        /// </summary>
        private static readonly float[] WantNight = { 0.50f, 0f, 0.50f, 0f, 0f, 0f, 0f };
        // Share of locals left to their own stroll; share of the crowd kept at night.
        private const float StrollShare = 0.30f;
        /// <summary>
        /// StrollShare is the chance Take refuses outright; NightShare is the floor the Share
        /// property eases down to.
        /// </summary>
        private const float NightShare  = 0.30f;
        // Beyond this a held act is dismissed once it is hidden from view.
        private const float FarCull = 1100f;

        // How many of each small prop the park keeps.
        private const int MostBikes  = 3;
        /// <summary>
        /// These caps bound the pools: the Free methods build a new prop only while the pool is
        /// under its cap and return null after that.
        /// </summary>
        private const int MostDogs   = 3;
        private const int MostBlankets = 4;
        private const int MostBoats  = 2;

        /// <summary>
        /// Wheel radius in transform units; it sets the axle height of both wheels and turns
        /// distance travelled into wheel spin.
        /// </summary>
        private const float RowSeat = 0.207f;
        private const float WheelR = 0.36f;

        /// <summary>
        /// Yaw added, in radians, to the blanket's yaw for each of the three picnic places; the
        /// third place faces the other way.
        /// </summary>
        private static readonly float[] PicnicTurn = { 0f, 0f, Mathf.PI };
        /// <summary>
        /// Offsets of the three picnic places from the blanket centre in the blanket's own frame,
        /// before scaling by U and turning by the blanket yaw in Blanket.SeatAt.
        /// </summary>
        private static readonly Vector3[] PicnicSeat = { new Vector3(-0.5f, 0f, 0.05f), new Vector3(0.15f, 0f, -0.55f), new Vector3(0.45f, 0f, 0.75f) };

        // Drain filter, hoisted (no per-frame Predicate alloc).
        private static readonly Predicate<Act> IsGone = a => a.gone;

        /// <summary>
        /// The crank axle point in the bike's frame. The frame struts, the crank transform and the
        /// rider's pedal targets in RiderPose all use this one value, so moving it keeps feet and
        /// pedals together.
        /// </summary>
        private static readonly Vector3 BikeBB = new Vector3(0f, 0.3f, -0.06f);
        private static readonly Color[] BikePaint = { new Color(0.13f, 0.14f, 0.15f), new Color(0.55f, 0.1f, 0.1f), new Color(0.12f, 0.22f, 0.42f), new Color(0.16f, 0.42f, 0.38f), new Color(0.82f, 0.78f, 0.66f) };
        private static readonly Color[] Gingham = { new Color(0.72f, 0.14f, 0.13f), new Color(0.16f, 0.3f, 0.6f), new Color(0.2f, 0.45f, 0.26f), new Color(0.8f, 0.6f, 0.16f) };
        private static readonly Color[] Hulls = { new Color(0.2f, 0.36f, 0.3f), new Color(0.9f, 0.88f, 0.82f), new Color(0.58f, 0.16f, 0.13f), new Color(0.2f, 0.3f, 0.48f) };

        /// <summary>
        /// The enabled instance, if any; Give reaches the park through it.
        /// </summary>
        public static SwingParkPeople Live { get; private set; }

        // The share of the usual crowd the park keeps: all of it by day, a
        // small share at night, eased through dusk.
        public static float Share
        {
            // Example: at a LampNight of 0.45 the InverseLerp gives 0.5, SmoothStep keeps 0.5, and
            // the share is Lerp(1, 0.30, 0.5) = 0.65. Below 0.30 it is 1; above 0.60 it is
            // NightShare.
            get
            {
                float t = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.30f, .60f, SwingTimeOfDay.LampNight));
                return Mathf.Lerp(1f, NightShare, t);
            }
        }
        /// <summary>
        /// Day flips at the midpoint of the dusk ease used by Share, so caps and weights switch
        /// from day to night tables all at once, at 0.45.
        /// </summary>
        private static bool Day { get { return SwingTimeOfDay.LampNight < .45f; } }

        // Hand a spare local to the park, if it has something for him to do.
        public static bool Give(SwingBystanders.Civ c)
        {
            // Refuses while the park is disabled or absent, so callers can offer every spare local
            // without checking first.
            return Live != null && Live.isActiveAndEnabled && Live.Take(c);
        }

        /// <summary>
        /// Live follows enable and disable; OnDisable clears it only if it still points here, so a
        /// second instance's enable is not undone.
        /// </summary>
        private void OnEnable() { Live = this; }
        private void OnDisable() { if (Live == this) Live = null; }

        // ─────────────────────────────────────────────────────────────────
        //  FURNITURE
        // ─────────────────────────────────────────────────────────────────
        private Transform _root;
        private Material _mat;
        /// <summary>
        /// Cache from bench id to the street prop found at that bench's spot, filled lazily by
        /// SeatStands.
        /// </summary>
        private readonly Dictionary<int, SwingStreetProp> _benchLive = new Dictionary<int, SwingStreetProp>(16);
        /// <summary>
        /// Sized in Start to the smaller of MostBlankets and the number of picnic spots; slots are
        /// built lazily by FreeBlanket.
        /// </summary>
        private Blanket[] _blankets;

        // Bench seat records frozen into plain managed structs.
        private SwingCentralPark.SeatRec[] _seats;
        // Two acts may never claim one seat.
        private SeatAct[] _seatBy;

        // One wheel, one crank and one oar mesh, shared by every bike and
        // every rowboat.
        private Mesh _wheelMesh;
        private Mesh _crankMesh;
        private Mesh _oarMesh;

        // The busker's guitar and his open case.
        private Transform _guitar;
        private Transform _case;

        private bool _guitarDown;
        private bool _caseOut;

        // One busker at a time.
        private BuskAct _busk;

        // Sweep timer — every half second.
        private float _sweepT;
        // Dogs made so far (seeds each new one).
        private int _made;
        /// <summary>
        /// Cached player transform; Him looks it up again while it is null.
        /// </summary>
        private Transform _him;

        /// <summary>
        /// Every act still running. Entries whose gone flag is set are removed at the start of
        /// LateUpdate, not when Done runs.
        /// </summary>
        private readonly List<Act> _acts = new List<Act>(40);
        /// <summary>
        /// Live acts per kind, indexed by (int)Kind; Begin raises it and Drop lowers it, and Take
        /// compares it with the caps.
        /// </summary>
        private readonly int[] _count = new int[Kinds];
        private readonly List<SwingParkDog> _dogs = new List<SwingParkDog>(MostDogs);
        private readonly List<Bike> _bikes = new List<Bike>(MostBikes);
        private readonly List<Boat> _boats = new List<Boat>(MostBoats);
        private readonly List<Mesh> _meshes = new List<Mesh>(24);

        /// <summary>
        /// Seats, picnic spots and paths are read once here from the park data; _seatBy is sized to
        /// the seat count so that seat index and claim index match.
        /// </summary>
        private void Start()
        {
            _mat = SwingCentralPark.PeopleMat;
            // Every prop is parented under this root, which is also handed to the replay
            // container.
            _root = new GameObject("ParkPeople~nomerge").transform;
            _root.SetParent(transform, false);
            SwingReplay.Container(_root);
            _seats = SwingCentralPark.PeopleSeats.ToArray();
            _seatBy = new SeatAct[_seats.Length];
            // With no picnic spots this array is empty and Picnic refuses every request.
            _blankets = new Blanket[Mathf.Min(MostBlankets, SwingCentralPark.PicnicSpots.Count)];
            Debug.Log(string.Format("[SWING] park people · {0} seats on {1} benches, ", _seats.Length, SwingCentralPark.PeopleSeats.Count / 2)
                + string.Format("{0} picnic spots, busker's pitch {1}, ", SwingCentralPark.PicnicSpots.Count, SwingCentralPark.HasPitch ? "by the terrace" : "(none)")
                + "the drive " + (SwingCentralPark.LoopLine != null ? "and" : "(none) and")
                + " the Mall " + (SwingCentralPark.MallLine != null ? "for joggers" : "(none)"));
        }

        /// <summary>
        /// Any bystander still running one of these acts is cut loose: his act is cleared and his
        /// route index set to the end so he does not keep following a park route. Meshes this
        /// script built are destroyed through the _meshes list.
        /// </summary>
        private void OnDestroy()
        {
            for (int i = 0; i < _acts.Count; i++)
            {
                Act act = _acts[i];
                SwingBystanders.Civ c = act.c;
                // Only release bystanders whose current act is still this one; someone who has
                // since moved on keeps his new job.
                if (c != null && ReferenceEquals(c.doing, act))
                {
                    c.doing = null;
                    c.calmPace = 0f;
                    c.laid = false;
                    // Setting the index to the route length marks the route as finished.
                    if (c.route != null) c.routeIndex = c.route.Length;
                }
            }
            _acts.Clear();
            if (_guitar != null) Destroy(_guitar.gameObject);
            foreach (SwingParkDog dog in _dogs) dog.Free();
            _dogs.Clear();
            foreach (Mesh mesh in _meshes)
                if (mesh != null) Destroy(mesh);
            _meshes.Clear();
        }

        /// <summary>
        /// Returns the player's position in transform units, falling back to the main camera and
        /// then to the origin. While no player motor is found it searches again on every call.
        /// </summary>
        private Vector3 Him()
        {
            if (_him == null)
            {
                SwingPlayerMotor motor = FindAnyObjectByType<SwingPlayerMotor>();
                if (motor != null) _him = motor.transform;
            }
            if (_him != null) return _him.position;
            Camera cam = Camera.main;
            return cam != null ? cam.transform.position : Vector3.zero;
        }

        // ─────────────────────────────────────────────────────────────────
        //  THE DOOR
        // ─────────────────────────────────────────────────────────────────
        private bool Take(SwingBystanders.Civ c)
        {
            // Bystanders already posted, out of a car, seated or carried are left alone, as is
            // anyone offered before Start has built the root.
            if (c == null || c.posted || c.outOfCar || c.seated || c.carried || SwingBystanders.Instance == null) return false;
            if (_root == null) return false;
            // A share of locals keep their own stroll.
            if (UnityEngine.Random.value < StrollShare) return false;
            // Day is read once so the sum and the pick below use the same cap and weight tables.
            bool day = Day;
            float totalW = 0f;
            // Sums the weights of kinds still under their cap; if none is, totalW is zero and the
            // offer is refused.
            for (int i = 0; i < Kinds; i++) if (_count[i] < (day ? CapDay[i] : CapNight[i])) totalW += day ? WantDay[i] : WantNight[i];
            if (totalW <= 0f) return false;
            // A draw in [0, totalW) is walked down through the same eligible kinds in order; the
            // kind where it reaches zero or below is chosen.
            float f = UnityEngine.Random.value * totalW;
            int kind = -1;
            for (int i = 0; i < Kinds; i++) if (_count[i] < (day ? CapDay[i] : CapNight[i])) { f -= day ? WantDay[i] : WantNight[i]; if (f <= 0f) { kind = i; break; } }
            Vector3 him = Him() * U;                 // world units
            switch ((Kind)kind)
            {
                case Kind.Jog:    return OnTheDrive(c, him, false);
                case Kind.Ride:   return OnTheDrive(c, him, true);
                case Kind.Dog:    return WalkTheDog(c, him);
                case Kind.Bench:  return SitOnABench(c, him);
                case Kind.Picnic: return Picnic(c, him);
                case Kind.Busk:   return Busk(c, him);
                case Kind.Row:    return Row(c, him);
            }
            return false;
        }

        /// <summary>
        /// Loads an act's route into the bystander and registers the act. A bystander who is
        /// already in place (there) starts with no idle pause and zero speed; anyone walking in
        /// waits 0.12 to 0.57 seconds first. Pace is read after doing is set, so acts whose pace
        /// depends on state set on him see it.
        /// </summary>
        private void Begin(SwingBystanders.Civ c, Act act, Vector3[] route, int index, Vector3 pos, float facing, bool there)
        {
            act.c = c;
            act.home = this;
            c.route = route;
            c.routeIndex = index;
            c.routeActive = true;
            c.routeAge = 0f;
            c.pos = pos;
            c.hasExit = false;
            c.crossIndex = -1;
            c.kerbT = 0f;
            c.facing = facing;
            // idleT is a short pause before a walker sets off.
            c.idleT = there ? 0f : 0.12f + UnityEngine.Random.value * 0.45f;
            if (there) c.moveSpeed = 0f;
            c.doing = act;
            c.calmPace = act.Pace(c);
            c.laid = false;
            _acts.Add(act);
            _count[(int)act.kind]++;
        }

        /// <summary>
        /// Clamped at zero so that a count can never go negative.
        /// </summary>
        private void Drop(Act act)
        {
            _count[(int)act.kind] = Mathf.Max(0, _count[(int)act.kind] - 1);
        }

        /// <summary>
        /// Index modulo n that stays non-negative: Wrap(-3, 10) gives (-3 % 10 + 10) % 10 = 7.
        /// </summary>
        private static int Wrap(int i, int n)
        {
            return (i % n + n) % n;
        }

        /// <summary>
        /// Index of the line point nearest to at in the ground plane; line points hold x and z as
        /// their x and y. Returns 0 for an empty line.
        /// </summary>
        private static int Nearest(List<Vector2> line, Vector3 at)
        {
            int best = 0;
            float bestD2 = float.MaxValue;
            for (int i = 0; i < line.Count; i++)
            {
                float dx = line[i].x - at.x;
                float dz = line[i].y - at.z;
                float d2 = dx * dx + dz * dz;
                if (d2 < bestD2)
                {
                    bestD2 = d2;
                    best = i;
                }
            }
            return best;
        }

        // Up to n ground points along a line from i0 in direction dir, held
        // `off` to the side of it.
        private static Vector3[] Along(List<Vector2> line, bool closed, int i0, int dir, int n, float off)
        {
            // On a closed line the last point is left out of the wrap, so stepping past the end
            // comes back to index 0.
            int count = closed ? line.Count - 1 : line.Count;
            List<Vector3> points = new List<Vector3>(n);
            for (int step = 0; step < n; step++)
            {
                int i = i0 + dir * step;
                // An open line stops at its ends, so the route can come back shorter than n.
                if (closed) i = Wrap(i, count);
                else if (i < 0 || i >= line.Count) break;
                // The direction at each point comes from its neighbours in travel order; at an
                // open end the clamp makes one neighbour the point itself.
                int prev = closed ? Wrap(i - dir, count) : Mathf.Clamp(i - dir, 0, line.Count - 1);
                int next = closed ? Wrap(i + dir, count) : Mathf.Clamp(i + dir, 0, line.Count - 1);
                Vector2 along = line[next] - line[prev];
                float len = along.magnitude;
                // Coincident neighbours give no direction, so a fixed one is used instead of
                // dividing by zero.
                along = len < 1e-05f ? Vector2.up : along / len;
                Vector2 p = line[i];
                // (along.y, −along.x) is the right-hand side of the direction of travel, so a
                // positive off puts the point to the walker's right. Heading along +z with off 5,
                // x grows by 5.
                float x = p.x + along.y * off;
                float z = p.y - along.x * off;
                points.Add(new Vector3(x, SwingCityBoxes.StreetSurfaceHeightAt(x, z), z));
            }
            return points.ToArray();
        }

        /// <summary>
        /// Yaw in radians with zero along +z, turning toward +x; the same convention as the
        /// bystanders' facing.
        /// </summary>
        private static float Facing(Vector3 from, Vector3 to)
        {
            return Mathf.Atan2(to.x - from.x, to.z - from.z);
        }

        /// <summary>
        /// Ground point in world units, with the height taken from the street surface.
        /// </summary>
        private static Vector3 OnGround(float x, float z)
        {
            return new Vector3(x, SwingCityBoxes.StreetSurfaceHeightAt(x, z), z);
        }

        /// <summary>
        /// True when no other active bystander stands within r world units of p in the ground
        /// plane. Bystanders whose route is not active do not count.
        /// </summary>
        private static bool NobodyAt(Vector3 p, SwingBystanders.Civ self, float r)
        {
            IReadOnlyList<SwingBystanders.Civ> civs = SwingBystanders.Instance != null ? SwingBystanders.Instance.Civs : null;
            if (civs == null) return true;
            for (int i = 0; i < civs.Count; i++)
            {
                SwingBystanders.Civ other = civs[i];
                // Bystanders whose route is not active are skipped, so only moving or placed
                // people count as being in the way.
                if (other == self || !other.routeActive) continue;
                float dx = other.pos.x - p.x;
                float dz = other.pos.z - p.z;
                if (dx * dx + dz * dz < r * r) return false;
            }
            return true;
        }

        /// <summary>
        /// A start point must be on land, clear of vans and subway openings, have no one within 18
        /// units, and be out of sight, so that nobody is seen to appear there.
        /// </summary>
        private static bool CanStart(Vector3 p, SwingBystanders.Civ self)
        {
            if (!SwingOcean.IsLand(p.x, p.z) || SwingVan.PointBlocked(p.x, p.z, 4f) || SwingSubway.BlocksWalker(p.x, p.z)) return false;
            if (!NobodyAt(p, self, 18f)) return false;
            return SwingBystanders.OutOfSight(p, 1.8f);
        }

        /// <summary>
        /// Starts a jogger or a rider on the drive or the Mall. Five attempts each pick a line, a
        /// direction and a start a few points behind the player's nearest point, so the route runs
        /// toward where he is, then shorten the route until it is clear.
        /// </summary>
        private bool OnTheDrive(SwingBystanders.Civ c, Vector3 him, bool ride)
        {
            List<Vector2> loop = SwingCentralPark.LoopLine;
            List<Vector2> mall = SwingCentralPark.MallLine;
            Bike bike = null;
            if (ride && (bike = FreeBike()) == null) return false;
            for (int attempt = 0; attempt < 5; attempt++)
            {
                // Riders always use the loop; joggers take the Mall three times in ten when it has
                // more than six points.
                bool onMall = !ride && mall != null && mall.Count > 6 && UnityEngine.Random.value < 0.3f;
                List<Vector2> line = onMall ? mall : loop;
                if (line == null || line.Count < 8) continue;
                bool closed = !onMall && SwingCentralPark.LoopClosed;
                int count = closed ? line.Count - 1 : line.Count;
                int dir = UnityEngine.Random.value < 0.5f ? -1 : 1;
                // Subtracting dir times the gap puts the start behind the player's nearest point
                // in the direction of travel.
                int start = Nearest(line, him) - dir * UnityEngine.Random.Range(4, 22);
                start = closed ? Wrap(start, count) : Mathf.Clamp(start, 0, line.Count - 1);
                // Point counts: Mall 10 to 24, riders 30 to 59, loop joggers 20 to 39.
                int length = onMall ? UnityEngine.Random.Range(10, 25) : ride ? UnityEngine.Random.Range(30, 60) : UnityEngine.Random.Range(20, 40);
                float width = onMall ? 17f : 11f;
                // Riders keep 0.55 of the width to the right of the line; Mall joggers spread
                // anywhere within ±0.6 of its width; loop joggers keep 0.22 to 0.48 of it to the
                // right.
                float off = ride ? width * 0.55f : onMall ? UnityEngine.Random.Range(-0.6f, 0.6f) * width : width * UnityEngine.Random.Range(0.22f, 0.48f);
                Vector3[] route = null;
                // Each failed try halves the length while it stays at least six, e.g. 40, then 20,
                // then 10; a route needs four points and a clear walk.
                for (int tries = 0; tries < 3 && length >= 6; tries++, length /= 2)
                {
                    route = Along(line, closed, start, dir, length, off);
                    if (route.Length >= 4 && SwingBystanders.WalkClear(route)) break;
                    route = null;
                }
                // A failed check moves to the next attempt with a fresh line and direction.
                if (route == null || !CanStart(route[0], c)) continue;
                float facing = Facing(route[0], route[1]);
                if (ride)
                {
                    RideAct rideAct = new RideAct { bike = bike, pace = 27f + UnityEngine.Random.value * 6f };
                    // The bike takes a transform-unit position and a yaw in degrees, while Begin
                    // takes world units and radians.
                    bike.Mount(c, rideAct, route[0] / U, facing * Mathf.Rad2Deg);
                    Begin(c, rideAct, route, 0, route[0], facing, false);
                }
                else
                {
                    PaceAct jog = new PaceAct(Kind.Jog) { pace = 21f + UnityEngine.Random.value * 5f };
                    Begin(c, jog, route, 0, route[0], facing, false);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Places a dog-walker on a random park path, starting 3 to 13 points behind the player's
        /// nearest point and held 2 to 6 units to one side of the path. The dog is claimed before
        /// the search and stays in the pool if every attempt fails.
        /// </summary>
        private bool WalkTheDog(SwingBystanders.Civ c, Vector3 him)
        {
            List<List<Vector2>> paths = SwingCentralPark.ParkPaths;
            if (paths == null || paths.Count == 0) return false;
            SwingParkDog dog = FreeDog();
            if (dog == null) return false;
            for (int attempt = 0; attempt < 5; attempt++)
            {
                List<Vector2> path = paths[UnityEngine.Random.Range(0, paths.Count)];
                if (path == null || path.Count < 8) continue;
                bool closed = path == SwingCentralPark.LoopLine && SwingCentralPark.LoopClosed;
                int count = closed ? path.Count - 1 : path.Count;
                int dir = UnityEngine.Random.value < 0.5f ? -1 : 1;
                int start = Nearest(path, him) - dir * UnityEngine.Random.Range(3, 14);
                start = closed ? Wrap(start, count) : Mathf.Clamp(start, 0, path.Count - 1);
                // A random side: negative off puts the walker left of the path.
                float off = UnityEngine.Random.Range(2f, 6f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
                Vector3[] route = null;
                // Length starts at 12 to 29 points and halves up to three times while it stays at
                // least five; three points and a clear walk are needed.
                for (int length = UnityEngine.Random.Range(12, 30), tries = 0; tries < 3 && length >= 5; tries++, length /= 2)
                {
                    route = Along(path, closed, start, dir, length, off);
                    if (route.Length >= 3 && SwingBystanders.WalkClear(route)) break;
                    route = null;
                }
                if (route == null || !CanStart(route[0], c)) continue;
                float facing = Facing(route[0], route[1]);
                // Right-hand vector for this facing: (cos, 0, −sin). Subtracting it puts the dog
                // half a unit on the walker's left, the side the lead hangs from.
                Vector3 side = new Vector3(Mathf.Cos(facing), 0f, -Mathf.Sin(facing));
                dog.owner = c;
                dog.held = true;
                // Place takes a transform-unit position and degrees.
                dog.Place(route[0] / U - side * 0.5f, facing * Mathf.Rad2Deg);
                dog.Show(true);
                Begin(c, new DogAct { dog = dog }, route, 0, route[0], facing, false);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Seats a bystander on a free bench seat 40 to 900 world units from the player whose bench
        /// still stands. An unseen seat is filled at once; otherwise he walks in along the seat's
        /// path and sits, and _seatBy records the claim so no second act takes it.
        /// </summary>
        private bool SitOnABench(SwingBystanders.Civ c, Vector3 him)
        {
            // Benches are used by day only.
            if (!Day || _seats == null || _seats.Length == 0) return false;
            List<List<Vector2>> paths = SwingCentralPark.ParkPaths;
            for (int attempt = 0; attempt < 16; attempt++)
            {
                int idx = UnityEngine.Random.Range(0, _seats.Length);
                if (_seatBy[idx] != null) continue;
                SwingCentralPark.SeatRec seat = _seats[idx];
                float dx = seat.at.x - him.x;
                float dz = seat.at.y - him.z;
                float d2 = dx * dx + dz * dz;
                // Squared distances: 810000 is 900 units and 1600 is 40 units.
                if (d2 > 810000f || d2 < 1600f || !SeatStands(seat)) continue;
                Vector3 at = OnGround(seat.at.x, seat.at.y);
                if (!NobodyAt(at, c, 5f)) continue;
                SeatAct act = new SeatAct(Kind.Bench) { at = at, yaw = seat.yaw, stay = 45f + UnityEngine.Random.value * 160f, seatIdx = idx };
                // Bench height above the ground is turned from world units into the rig's own
                // scale before building the pose; the bystander id picks one of three variants.
                act.pose = BenchPose((seat.top - at.y) / U / c.scale, seat.back, c.id);
                Vector3 front = OnGround(seat.front.x, seat.front.y);
                Vector3[] onward = Onward(seat, paths);
                Vector3[] route;
                // Unseen seat: he is simply already sitting there.
                if (SwingBystanders.OutOfSight(at, 1.4f) && (UnityEngine.Random.value < 0.7f || seat.path < 0))
                {
                    // Route for someone already seated: the seat, the point in front of it, then
                    // the onward walk. With stop 0 he is seated at index 0 and leaves by walking
                    // from the front point.
                    route = new Vector3[2 + onward.Length];
                    route[0] = at;
                    route[1] = front;
                    Array.Copy(onward, 0, route, 2, onward.Length);
                    // stop is the route index at which the act takes over and seats him.
                    act.stop = 0;
                    act.SitNow();
                    _seatBy[idx] = act;
                    Begin(c, act, route, 0, at, seat.yaw, true);
                    return true;
                }
                // Otherwise he walks up along the bench's path and sits down.
                if (seat.path >= 0 && paths != null && seat.path < paths.Count)
                {
                    // Approach starts 4 to 8 points before the seat's own path point and walks
                    // toward it in the seat's direction.
                    List<Vector2> path = paths[seat.path];
                    bool closed = path == SwingCentralPark.LoopLine && SwingCentralPark.LoopClosed;
                    int count = closed ? path.Count - 1 : path.Count;
                    int steps = UnityEngine.Random.Range(4, 9);
                    int dir = seat.dir;
                    int start = closed ? Wrap(seat.pt - dir * steps, count) : Mathf.Clamp(seat.pt - dir * steps, 0, path.Count - 1);
                    Vector3[] approach = Along(path, closed, start, dir, steps, 0f);
                    if (approach.Length >= 2 && SwingBystanders.WalkClear(approach) && CanStart(approach[0], c))
                    {
                        // Route: approach points, front, seat, front again, onward. stop is set to
                        // the seat's index, so reaching it hands control to the act and rising
                        // walks on through front and onward.
                        route = new Vector3[approach.Length + 3 + onward.Length];
                        Array.Copy(approach, route, approach.Length);
                        int t = approach.Length;
                        route[t] = front;
                        route[t + 1] = at;
                        route[t + 2] = front;
                        Array.Copy(onward, 0, route, t + 3, onward.Length);
                        act.stop = t + 1;
                        _seatBy[idx] = act;
                        Begin(c, act, route, 0, route[0], Facing(route[0], route[1]), false);
                        return true;
                    }
                }
            }
            return false;
        }

        // Where he walks on to once he gets up.
        private static Vector3[] Onward(SwingCentralPark.SeatRec s, List<List<Vector2>> paths)
        {
            // Stone seats follow the terrace way, from its start for plaza seats and from its
            // fourth point otherwise.
            if (s.stone)
            {
                List<Vector2> way = SwingCentralPark.TerraceWay;
                int from = s.plaza ? 0 : 3;
                List<Vector3> points = new List<Vector3>(way.Count);
                for (int i = from; i < way.Count; i++) points.Add(OnGround(way[i].x, way[i].y));
                return points.ToArray();
            }
            // A seat with no valid path gets no onward walk; the route then ends at the front
            // point.
            if (s.path < 0 || paths == null || s.path >= paths.Count) return Array.Empty<Vector3>();
            List<Vector2> path = paths[s.path];
            bool closed = path == SwingCentralPark.LoopLine && SwingCentralPark.LoopClosed;
            // Five to eleven points along the seat's path from its point in its direction; the
            // whole walk is dropped if it is not clear.
            Vector3[] route = Along(path, closed, s.pt, s.dir, UnityEngine.Random.Range(5, 12), 0f);
            if (!SwingBystanders.WalkClear(route)) return Array.Empty<Vector3>();
            return route;
        }

        // A seat is usable while its bench is still where it was and upright.
        private bool SeatStands(SwingCentralPark.SeatRec s)
        {
            // A seat with no bench id is tied to no prop and always counts as standing.
            if (s.bench < 0) return true;
            Vector3 benchAt = new Vector3(s.benchAt.x / U, 0f, s.benchAt.y / U);
            SwingStreetProp bench;
            // On a cache miss, the first bench prop within 1.2 transform units of the recorded
            // spot is taken as this bench.
            if (!_benchLive.TryGetValue(s.bench, out bench) || bench == null)
            {
                bench = null;
                List<SwingStreetProp> all = SwingStreetProp.All;
                for (int i = 0; i < all.Count; i++)
                {
                    SwingStreetProp prop = all[i];
                    if (prop == null || prop.kind != SwingStreetProp.Kind.Bench) continue;
                    Vector3 d = prop.transform.position - benchAt;
                    d.y = 0f;
                    if (d.sqrMagnitude < 1.44f)
                    {
                        bench = prop;
                        break;
                    }
                }
                // When no bench prop is found the cache entry is removed and the seat is treated
                // as usable.
                if (bench == null)
                {
                    _benchLive.Remove(s.bench);
                    return true;
                }
                _benchLive[s.bench] = bench;
            }
            // Usable while the bench has drifted under 0.35 units (0.1225 squared) and its up axis
            // still has a y above 0.95, a tilt under about 18 degrees.
            Vector3 drift = bench.transform.position - benchAt;
            drift.y = 0f;
            return drift.sqrMagnitude < 0.1225f && bench.transform.up.y > 0.95f;
        }

        /// <summary>
        /// First tries a free place on a blanket already laid and not packing up. Failing that it
        /// lays a new blanket on a free spot 170 to 950 units away, and keeps it only if the whole
        /// blanket is unseen and the first sitter can be put straight onto it.
        /// </summary>
        private bool Picnic(SwingBystanders.Civ c, Vector3 him)
        {
            // Picnics are used by day only.
            if (!Day || _blankets == null || _blankets.Length == 0) return false;
            for (int b = 0; b < _blankets.Length; b++)
            {
                Blanket blanket = _blankets[b];
                // Blankets that are packing up take no new sitters.
                if (blanket == null || !blanket.laid || blanket.packing) continue;
                for (int k = 0; k < 3; k++)
                    if (blanket.by[k] == null && PicnicSeatFor(c, blanket, k, him, false)) return true;
            }
            List<Vector3> spots = SwingCentralPark.PicnicSpots;
            // A spot is free only when no laid or packing blanket holds it.
            for (int attempt = 0; attempt < 10 && spots.Count > 0; attempt++)
            {
                int spot = UnityEngine.Random.Range(0, spots.Count);
                bool taken = false;
                foreach (Blanket other in _blankets)
                    if (other != null && (other.laid || other.packing) && other.spot == spot) taken = true;
                if (taken) continue;
                Vector3 at = spots[spot];
                float dx = at.x - him.x;
                float dz = at.z - him.z;
                float d2 = dx * dx + dz * dz;
                // Squared distances: 902500 is 950 units and 28900 is 170 units.
                if (d2 > 902500f || d2 < 28900f) continue;
                Blanket blanket = FreeBlanket();
                if (blanket == null) return false;
                // The spot's y holds the blanket yaw, so the ground height is sampled separately
                // and passed in.
                blanket.Lay(spot, at, OnGround(at.x, at.z).y);
                // The blanket stays down for 360 to 840 seconds from now; after that Sweep packs
                // it up once it is unseen.
                if (blanket.Unseen())
                {
                    blanket.until = Time.time + 360f + UnityEngine.Random.value * 480f;
                    if (PicnicSeatFor(c, blanket, UnityEngine.Random.Range(0, 3), him, true)) return true;
                }
                // Folding returns the blanket to the pool when it was in view or no sitter could
                // be placed.
                blanket.Fold();
            }
            return false;
        }

        /// <summary>
        /// Claims one place on a blanket. If the place is unseen and clear within 3 units, the
        /// picnicker is already there. Otherwise, unless mustBeThere, he walks in from the nearest
        /// park path point within 160 units and sits at the end of the route.
        /// </summary>
        private bool PicnicSeatFor(SwingBystanders.Civ c, Blanket bl, int k, Vector3 him, bool mustBeThere)
        {
            Vector3 at = bl.SeatAt(k);
            at.y = SwingCityBoxes.StreetSurfaceHeightAt(at.x, at.z);
            // The place's yaw is the blanket yaw plus the place's turn from PicnicTurn.
            float yaw = bl.yaw + PicnicTurn[k];
            SeatAct act = new SeatAct(Kind.Picnic) { at = at, yaw = yaw, stay = 1e+09f, unseenOnly = true, blanket = bl, place = k };
            // Place 0 lies prone, place 1 sits leaning back, place 2 kneels.
            act.pose = k == 1 ? SitOut(c.scale) : k == 0 ? Prone(c.scale) : Kneel(c.scale);
            // Picnic acts never rise on their own: stay is effectively endless and unseenOnly
            // blocks rising, so Sweep ends them when the blanket is packed up.
            if (SwingBystanders.OutOfSight(at, 1f) && NobodyAt(at, c, 3f))
            {
                act.stop = 0;
                act.SitNow();
                bl.by[k] = act;
                Begin(c, act, new[] { at }, 0, at, yaw, true);
                return true;
            }
            // A new blanket must be filled in place, so no walk-in is tried for it.
            if (mustBeThere) return false;
            List<List<Vector2>> paths = SwingCentralPark.ParkPaths;
            if (paths == null || paths.Count == 0) return false;
            // Nearest point over all park paths to the place.
            int best = -1;
            int bestPt = 0;
            float bestD2 = float.MaxValue;
            for (int i = 0; i < paths.Count; i++)
            {
                int pt = Nearest(paths[i], at);
                float d2 = (paths[i][pt] - new Vector2(at.x, at.z)).sqrMagnitude;
                if (d2 < bestD2)
                {
                    bestD2 = d2;
                    best = i;
                    bestPt = pt;
                }
            }
            // 25600 is 160 units squared; a place further from every path gets no walk-in.
            if (best < 0 || bestD2 > 25600f) return false;
            List<Vector2> path = paths[best];
            bool closed = path == SwingCentralPark.LoopLine && SwingCentralPark.LoopClosed;
            int count = closed ? path.Count - 1 : path.Count;
            int dir = UnityEngine.Random.value < 0.5f ? -1 : 1;
            int steps = UnityEngine.Random.Range(4, 8);
            // The approach starts 4 to 7 points before the nearest path point and walks toward it.
            int start = closed ? Wrap(bestPt - dir * steps, count) : Mathf.Clamp(bestPt - dir * steps, 0, path.Count - 1);
            Vector3[] approach = Along(path, closed, start, dir, steps, 0f);
            if (approach.Length < 2) return false;
            // Route: the approach, then the place itself; stop is the place's index, which is the
            // last one.
            Vector3[] route = new Vector3[approach.Length + 1];
            Array.Copy(approach, route, approach.Length);
            route[approach.Length] = at;
            if (!SwingBystanders.WalkClear(route) || !CanStart(route[0], c)) return false;
            act.stop = approach.Length;
            bl.by[k] = act;
            Begin(c, act, route, 0, route[0], Facing(route[0], route[1]), false);
            return true;
        }

        /// <summary>
        /// Starts the one busker at the pitch, by day only, when no busker is running and the
        /// guitar is not left lying on the ground. The pitch must be unseen and clear within 8
        /// units; the case's spot must be unseen too unless the case is already out. He plays for
        /// 600 to 1500 seconds.
        /// </summary>
        private bool Busk(SwingBystanders.Civ c, Vector3 him)
        {
            if (!Day || !SwingCentralPark.HasPitch || _busk != null || _guitarDown) return false;
            Vector2 pitch = SwingCentralPark.Pitch;
            Vector3 at = OnGround(pitch.x, pitch.y);
            float yaw = SwingCentralPark.PitchYaw;
            if (!SwingBystanders.OutOfSight(at, 1.8f) || !NobodyAt(at, c, 8f)) return false;
            Vector3 caseAt = CaseAt(at, yaw);
            if (!_caseOut && !SwingBystanders.OutOfSight(caseAt, 0.4f)) return false;
            BuskAct act = new BuskAct { at = at, yaw = yaw, until = Time.time + 600f + UnityEngine.Random.value * 900f };
            Begin(c, act, new[] { at }, 0, at, yaw, true);
            _busk = act;
            ShowCase(at, yaw);
            return true;
        }

        /// <summary>
        /// Case spot in world units: 1.05 transform units ahead of the pitch and 0.2 to its right,
        /// scaled by U, on the ground.
        /// </summary>
        private static Vector3 CaseAt(Vector3 pitchSource, float yaw)
        {
            Vector3 ahead = new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
            // Right of the ahead vector, (ahead.z, 0, −ahead.x).
            Vector3 side = new Vector3(ahead.z, 0f, -ahead.x);
            Vector3 at = pitchSource + (ahead * 1.05f + side * 0.2f) * U;
            at.y = SwingCityBoxes.StreetSurfaceHeightAt(at.x, at.z);
            return at;
        }

        /// <summary>
        /// Launches a free rowboat with the bystander as its rower, by day only. Eight attempts
        /// pick a pond point at least 120 units from the quay and 70 from any other afloat boat, at
        /// a yaw where the hull fits in the pond, and whose middle and both ends are unseen.
        /// </summary>
        private bool Row(SwingBystanders.Civ c, Vector3 him)
        {
            if (!Day || !SwingCentralPark.HasPond) return false;
            Boat boat = FreeBoat();
            if (boat == null) return false;
            for (int attempt = 0; attempt < 8; attempt++)
            {
                Vector2 at = SwingCentralPark.PondPoint(UnityEngine.Random.value, 0.15f + UnityEngine.Random.value * 0.7f);
                // 14400 is 120 units squared and 4900 is 70 units squared.
                if (SwingCentralPark.HasQuay && (at - SwingCentralPark.Quay).sqrMagnitude < 14400f) continue;
                bool crowded = false;
                foreach (Boat other in _boats)
                    if (other != boat && other.afloat && (other.p - at).sqrMagnitude < 4900f) crowded = true;
                if (crowded) continue;
                float yawDeg = UnityEngine.Random.value * 360f;
                // FitsAt checks a nine-point footprint of the hull against the pond outline.
                if (!boat.FitsAt(at, yawDeg)) continue;
                Vector3 mid = new Vector3(at.x, SwingCentralPark.PondWaterY, at.y);
                // Half the hull length along its heading, in world units; the same three points
                // are tested again by Boat.Unseen.
                Vector3 half = new Vector3(Mathf.Sin(yawDeg * Mathf.Deg2Rad), 0f, Mathf.Cos(yawDeg * Mathf.Deg2Rad)) * 7.5f;
                if (!SwingBystanders.OutOfSight(mid, 1.2f) || !SwingBystanders.OutOfSight(mid + half, 0.6f) || !SwingBystanders.OutOfSight(mid - half, 0.6f)) continue;
                boat.Launch(at, yawDeg);
                boat.rower = c;
                RowAct act = new RowAct { boat = boat, until = Time.time + 480f + UnityEngine.Random.value * 720f };
                boat.act = act;
                // His fame mode is cleared and marked as rolled; RowAct.Step repeats this every
                // frame he rows.
                c.fameRolled = true;
                c.fameMode = 0;
                Vector3 seat = boat.RowerRoot() * U;
                // He sits facing the stern, 180 degrees from the boat's yaw. RowerRoot is in
                // transform units and is scaled to world units for the route.
                Begin(c, act, new[] { seat }, 0, seat, (yawDeg + 180f) * Mathf.Deg2Rad, true);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Nothing runs while a replay plays back. Acts tick before the dogs, bikes and boats, so a
        /// rider knocked off this frame has his bike start falling in this frame's Bike.Tick.
        /// </summary>
        private void LateUpdate()
        {
            if (SwingReplay.Replaying) return;
            // dt is capped at 0.05 seconds so that a long frame cannot throw the falls, strokes
            // and walks far in one step.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            float now = Time.time;
            // Acts whose Done has run are cleared here, once per frame, instead of inside Done.
            _acts.RemoveAll(IsGone);
            Vector3 him = Him();
            Camera cam = Camera.main;
            // Acts receive the player and eye positions in transform units.
            Vector3 eye = cam != null ? cam.transform.position : him;
            for (int i = 0; i < _acts.Count; i++)
                if (!_acts[i].gone) _acts[i].Tick(dt, now, him, eye);
            for (int i = _dogs.Count - 1; i >= 0; i--)
            {
                SwingParkDog dog = _dogs[i];
                if (!dog.Shown) continue;
                SwingBystanders.Civ owner = dog.owner;
                // The lead hangs from the owner's left wrist bone when the rig has one, else from
                // a point 0.85 above his feet; an ownerless dog is handed its own position.
                Vector3 hand = owner != null ? owner.pos / U + Vector3.up * 0.85f : dog.pos;
                if (owner != null && owner.mesh != null && owner.mesh.Rig != null && owner.mesh.Rig.BoneWristL != null)
                    hand = owner.mesh.Rig.BoneWristL.position;
                dog.Step(dt, now, hand, him, eye);
            }
            // Bikes and boats tick even when no act is running them, so a fallen bike finishes
            // falling and an empty boat coasts to a stop.
            for (int i = 0; i < _bikes.Count; i++) _bikes[i].Tick(dt);
            for (int i = 0; i < _boats.Count; i++) _boats[i].Tick(dt, now);
            // Sweep runs every half second of capped time and takes the player position in world
            // units.
            _sweepT -= dt;
            if (_sweepT <= 0f)
            {
                _sweepT = 0.5f;
                Sweep(him * U);
            }
        }

        /// <summary>
        /// Dismisses held acts that are far and hidden or whose time is up and that are out of
        /// sight, packs and folds blankets, and hides props no act is using once they are out of
        /// view. Every check that would make something vanish waits until it cannot be seen.
        /// </summary>
        private void Sweep(Vector3 him)
        {
            bool day = Day;
            for (int i = 0; i < _acts.Count; i++)
            {
                Act act = _acts[i];
                SwingBystanders.Civ c = act.c;
                // Only acts reporting Held are swept here; people still walking in or walking away
                // are left alone.
                if (act.gone || c == null || !act.Held) continue;
                float dx = c.pos.x - him.x;
                float dz = c.pos.z - him.z;
                // FarCull is compared squared against the distance in the ground plane.
                if (dx * dx + dz * dz > FarCull * FarCull && SwingBystanders.HiddenFromView(c.pos))
                {
                    SwingBystanders.Dismiss(c);
                    continue;
                }
                BuskAct busk = act as BuskAct;
                // The busker goes when night falls or his time is up, once he and the case are
                // both unseen.
                if (busk != null && (!day || Time.time > busk.until) && busk.Unseen())
                {
                    SwingBystanders.Dismiss(c);
                    continue;
                }
                RowAct row = act as RowAct;
                // The rower goes on the same terms, once the boat is out of view.
                if (row != null && (!day || Time.time > row.until) && row.boat != null && row.boat.Unseen())
                    SwingBystanders.Dismiss(c);
            }
            // The sweep's half-second interval is added to emptyT, so an empty blanket folds after
            // more than eight seconds with no one on it, once unseen.
            if (_blankets != null)
            {
                for (int i = 0; i < _blankets.Length; i++)
                {
                    Blanket blanket = _blankets[i];
                    if (blanket == null || !blanket.laid) continue;
                    int sitting = blanket.Occupied();
                    bool over = !day || Time.time > blanket.until;
                    if (sitting == 0)
                    {
                        blanket.emptyT += 0.5f;
                        if (blanket.emptyT > 8f && blanket.Unseen()) blanket.Fold();
                    }
                    else
                    {
                        blanket.emptyT = 0f;
                        // A blanket whose time is over, or at night, is packed once unseen: its
                        // sitters are dismissed and it folds when none remain, else the next sweep
                        // folds it as empty.
                        if (over && blanket.Unseen())
                        {
                            // Packing stops PicnicSeatFor and Picnic from placing anyone else on
                            // it.
                            blanket.packing = true;
                            for (int k = 0; k < 3; k++)
                            {
                                SeatAct seat = blanket.by[k];
                                if (seat != null && seat.c != null) SwingBystanders.Dismiss(seat.c);
                            }
                            // Dismissing may not finish each act at once; Occupied counts only
                            // acts that are not gone.
                            if (blanket.Occupied() == 0) blanket.Fold();
                        }
                    }
                }
            }
            for (int i = 0; i < _bikes.Count; i++)
            {
                Bike bike = _bikes[i];
                // A bike still in use but with no act, one whose rider walked away from it, is put
                // away once unseen.
                if (bike.inUse && bike.act == null && bike.Unseen()) bike.Away();
            }
            for (int i = 0; i < _dogs.Count; i++)
            {
                SwingParkDog dog = _dogs[i];
                // Dogs whose walker's act has ended are hidden once unseen; FreeDog can then hand
                // them out again.
                if (dog.Shown && dog.owner == null && Unseen(dog.pos * U, 0.6f)) dog.Show(false);
            }
            for (int i = 0; i < _boats.Count; i++)
            {
                Boat boat = _boats[i];
                // A boat counts as abandoned when it has neither rower nor act.
                if (boat.afloat && boat.rower == null && boat.act == null && boat.Unseen()) boat.Away();
            }
            // The case and the guitar stay where they are after the busker leaves and are only
            // hidden once out of view.
            if (_caseOut && _busk == null && Unseen(_case.position * U, 0.4f))
            {
                _case.gameObject.SetActive(false);
                _caseOut = false;
            }
            if (_guitar != null && _guitarDown && _busk == null && Unseen(_guitar.position * U, 0.4f))
            {
                _guitar.gameObject.SetActive(false);
                _guitarDown = false;
            }
        }

        /// <summary>
        /// dog.pos and the prop transforms are in transform units, so callers scale them by U
        /// before this check.
        /// </summary>
        private static bool Unseen(Vector3 source, float tall)
        {
            return SwingBystanders.OutOfSight(source, tall);
        }

        /// <summary>
        /// Smoothstep on [0, 1]: 3k² − 2k³, with k clamped first; Smooth(0.5) is 0.5 and
        /// Smooth(0.25) is about 0.16.
        /// </summary>
        private static float Smooth(float k)
        {
            k = Mathf.Clamp01(k);
            return k * k * (3f - 2f * k);
        }

        // ─────────────────────────────────────────────────────────────────
        //  POSES
        // ─────────────────────────────────────────────────────────────────
        private static SwingStoreFire.Pose BenchPose(float h, bool back, int who)
        {
            // h is the seat height in the rig's own scale, so torso and hands ride on it while the
            // feet stay on the ground. back picks a reclined torso for seats with a backrest.
            SwingStoreFire.Pose pose = new SwingStoreFire.Pose
            {
                torso = new Vector3(0f, h + 0.41f, back ? -0.06f : 0f),
                torsoRot = new Vector3(back ? -9f : 3f, 0f, 0f),
                spine = back ? -4f : 4f,
                footL = new Vector3(-0.17f, 0.08f, 0.56f),
                footRotL = Vector3.zero,
                kneePoleL = new Vector3(-0.15f, 0.3f, 1f),
                footR = new Vector3(0.2f, 0.08f, 0.52f),
                footRotR = Vector3.zero,
                kneePoleR = new Vector3(0.15f, 0.3f, 1f),
                handL = new Vector3(-0.24f, h + 0.16f, 0.36f),
                elbowPoleL = new Vector3(-0.6f, -0.5f, -0.5f),
                handR = new Vector3(0.24f, h + 0.16f, 0.36f),
                elbowPoleR = new Vector3(0.6f, -0.5f, -0.5f),
                headPitch = 4f
            };
            // The absolute value keeps negative ids in range 0 to 2; variant 0 keeps the base pose
            // and variant 2 only changes it on benches with a backrest.
            switch (Mathf.Abs(who) % 3)
            {
                case 1:
                    // Leaning forward, hands in the lap.
                    pose.torso = new Vector3(0f, h + 0.39f, 0.03f);
                    pose.torsoRot = new Vector3(22f, 0f, 0f);
                    pose.spine = 10f;
                    pose.handL = new Vector3(-0.05f, h + 0.13f, 0.42f);
                    pose.handR = new Vector3(0.06f, h + 0.14f, 0.43f);
                    pose.elbowPoleL = new Vector3(-0.4f, -1f, 0f);
                    pose.elbowPoleR = new Vector3(0.4f, -1f, 0f);
                    pose.headPitch = 16f;
                    break;
                case 2:
                    // Slouched back, legs stretched out.
                    if (back)
                    {
                        pose.torso = new Vector3(0f, h + 0.4f, -0.08f);
                        pose.torsoRot = new Vector3(-14f, 0f, 0f);
                        pose.spine = -6f;
                        pose.footL = new Vector3(-0.04f, 0.07f, 0.68f);
                        pose.footR = new Vector3(0.06f, 0.07f, 0.66f);
                        pose.footRotL = pose.footRotR = new Vector3(-18f, 0f, 0f);
                        pose.handL = new Vector3(-0.1f, h + 0.12f, 0.2f);
                        pose.handR = new Vector3(0.1f, h + 0.13f, 0.2f);
                        pose.headPitch = -2f;
                    }
                    break;
            }
            return pose;
        }

        /// <summary>
        /// Seated on the ground leaning back on both hands, legs out in front. Positions are
        /// divided by scale so the targets stay the same world size for small and large bodies.
        /// </summary>
        private static SwingStoreFire.Pose SitOut(float scale)
        {
            float inv = 1f / scale;
            return new SwingStoreFire.Pose
            {
                torso = new Vector3(0f, 0.43f, -0.05f) * inv,
                torsoRot = new Vector3(-24f, 0f, 0f),
                spine = -6f,
                footL = new Vector3(-0.14f, 0.06f, 0.92f) * inv,
                footRotL = new Vector3(-62f, 0f, 0f),
                kneePoleL = new Vector3(-0.1f, 1f, 0.3f),
                footR = new Vector3(0.16f, 0.06f, 0.86f) * inv,
                footRotR = new Vector3(-62f, 0f, 0f),
                kneePoleR = new Vector3(0.1f, 1f, 0.3f),
                handL = new Vector3(-0.26f, 0.04f, -0.34f) * inv,
                elbowPoleL = new Vector3(-0.3f, 0f, -1f),
                handR = new Vector3(0.26f, 0.04f, -0.34f) * inv,
                elbowPoleR = new Vector3(0.3f, 0f, -1f),
                headPitch = 20f
            };
        }

        /// <summary>
        /// Kneeling, sitting back over the heels with the feet tucked behind; positions are divided
        /// by scale.
        /// </summary>
        private static SwingStoreFire.Pose Kneel(float scale)
        {
            float inv = 1f / scale;
            return new SwingStoreFire.Pose
            {
                torso = new Vector3(0f, 0.58f, -0.35f) * inv,
                torsoRot = new Vector3(15f, 0f, 0f),
                spine = 8f,
                footL = new Vector3(-0.16f, 0.09f, -0.38f) * inv,
                footRotL = new Vector3(175f, 0f, 0f),
                kneePoleL = Vector3.forward,
                footR = new Vector3(0.16f, 0.09f, -0.38f) * inv,
                footRotR = new Vector3(175f, 0f, 0f),
                kneePoleR = Vector3.forward,
                handL = new Vector3(-0.17f, 0.3f, -0.11f) * inv,
                elbowPoleL = new Vector3(-0.5f, 0f, -0.8f),
                handR = new Vector3(0.17f, 0.3f, -0.11f) * inv,
                elbowPoleR = new Vector3(0.5f, 0f, -0.8f),
                headPitch = 6f
            };
        }

        /// <summary>
        /// Lying face down propped on the forearms, feet behind; positions are divided by scale.
        /// </summary>
        private static SwingStoreFire.Pose Prone(float scale)
        {
            float inv = 1f / scale;
            return new SwingStoreFire.Pose
            {
                torso = new Vector3(0f, 0.25f, 0.3f) * inv,
                torsoRot = new Vector3(66f, 0f, 0f),
                spine = -10f,
                footL = new Vector3(-0.15f, 0.08f, -1f) * inv,
                footRotL = new Vector3(165f, 0f, 0f),
                kneePoleL = new Vector3(-1f, 0.3f, 0f),
                footR = new Vector3(0.15f, 0.08f, -0.98f) * inv,
                footRotR = new Vector3(165f, 0f, 0f),
                kneePoleR = new Vector3(1f, 0.3f, 0f),
                handL = new Vector3(-0.12f, 0.07f, 0.86f) * inv,
                elbowPoleL = new Vector3(-0.3f, -1f, -0.2f),
                handR = new Vector3(0.12f, 0.07f, 0.86f) * inv,
                elbowPoleR = new Vector3(0.3f, -1f, -0.2f),
                headPitch = 10f
            };
        }

        /// <summary>
        /// Torso leaned 26 degrees forward over the saddle, hands on the bars. The feet follow the
        /// pedals: at crank 0 the right pedal is 0.17 below the crank axle and the left 0.17 above
        /// it, and they stay opposite as the crank turns. With footDown the left foot goes to the
        /// ground beside the bike instead.
        /// </summary>
        private static SwingStoreFire.Pose RiderPose(float scale, float crankDeg, bool footDown)
        {
            float inv = 1f / scale;
            float lean = 26f * Mathf.Deg2Rad;
            float crank = crankDeg * Mathf.Deg2Rad;
            Vector3 torso = new Vector3(0f, 1f, -0.27f) + new Vector3(0f, Mathf.Cos(lean), Mathf.Sin(lean)) * 0.33f;
            Vector3 bb = BikeBB;
            Vector3 pedalR = bb + new Vector3(0.12f, -0.17f * Mathf.Cos(crank), -0.17f * Mathf.Sin(crank));
            Vector3 pedalL = bb + new Vector3(-0.12f, 0.17f * Mathf.Cos(crank), 0.17f * Mathf.Sin(crank));
            if (footDown) pedalL = new Vector3(-0.34f, 0.03f, -0.05f);
            return new SwingStoreFire.Pose
            {
                torso = torso * inv,
                torsoRot = new Vector3(26f, 0f, 0f),
                spine = 10f,
                footL = pedalL * inv,
                footRotL = Vector3.zero,
                kneePoleL = new Vector3(-0.15f, 0.25f, 1f),
                footR = pedalR * inv,
                footRotR = Vector3.zero,
                kneePoleR = new Vector3(0.15f, 0.25f, 1f),
                handL = new Vector3(-0.24f, 1f, 0.31f) * inv,
                elbowPoleL = new Vector3(-0.6f, -0.4f, -0.6f),
                handR = new Vector3(0.24f, 1f, 0.31f) * inv,
                elbowPoleR = new Vector3(0.6f, -0.4f, -0.6f),
                headPitch = -28f
            };
        }

        /// <summary>
        /// The hands follow the oar grips from Stroke; k, the stroke progress, swings the torso
        /// from 22 degrees forward at the catch to 14 back at the finish and moves spine and head
        /// with it.
        /// </summary>
        private static SwingStoreFire.Pose RowerPose(float scale, float phase)
        {
            float inv = 1f / scale;
            Vector3 handL, handR;
            float k;
            // k is taken from the left stroke; both sides share the phase, so it is the same for
            // the right.
            Stroke(phase, -1f, out handL, out _, out k);
            Stroke(phase, 1f, out handR, out _, out _);
            float lean = Mathf.Lerp(22f, -14f, k) * Mathf.Deg2Rad;
            Vector3 torso = new Vector3(0f, 0.287f, -0.02f) + new Vector3(0f, Mathf.Cos(lean), Mathf.Sin(lean)) * 0.33f;
            return new SwingStoreFire.Pose
            {
                torso = torso * inv,
                torsoRot = new Vector3(lean * Mathf.Rad2Deg, 0f, 0f),
                spine = Mathf.Lerp(8f, -2f, k),
                footL = new Vector3(-0.15f, 0.04f, 0.58f) * inv,
                footRotL = Vector3.zero,
                kneePoleL = new Vector3(-0.1f, 1f, 0.3f),
                footR = new Vector3(0.15f, 0.04f, 0.58f) * inv,
                footRotR = Vector3.zero,
                kneePoleR = new Vector3(0.1f, 1f, 0.3f),
                handL = handL * inv,
                elbowPoleL = new Vector3(-0.6f, -0.4f, -0.6f),
                handR = handR * inv,
                elbowPoleR = new Vector3(0.6f, -0.4f, -0.6f),
                headPitch = Mathf.Lerp(-6f, 8f, k)
            };
        }

        // One oar stroke: drive for the first 45% of the phase, recovery after.
        private static void Stroke(float phase, float side, out Vector3 hand, out Vector3 oarlock, out float k)
        {
            // k rises from 0 to 1 over the drive and falls back over the recovery. At phase 0.225,
            // k is Smooth(0.5) = 0.5 and the shaft sweep is halfway from 55 to −35 degrees, at 10
            // degrees.
            bool drive = phase < 0.45f;
            k = drive ? Smooth(phase / 0.45f) : 1f - Smooth((phase - 0.45f) / 0.55f);
            float sweep = Mathf.Lerp(55f, -35f, k) * Mathf.Deg2Rad;
            oarlock = new Vector3(side * 0.32f, 0.4f, 0.28f);
            Vector3 shaft = new Vector3(side * Mathf.Cos(sweep), 0f, -Mathf.Sin(sweep));
            hand = oarlock - shaft * 0.36f;
            // The hands lift by up to 0.08 during the drive, easing in over the first 0.07 of
            // phase and out over its last 0.07; they stay low on the recovery.
            float lift = drive ? Mathf.SmoothStep(0f, 1f, Mathf.Min(1f, phase / 0.07f)) * Mathf.SmoothStep(0f, 1f, Mathf.Min(1f, (0.45f - phase) / 0.07f)) : 0f;
            hand.y = 0.42f + 0.08f * lift;
        }

        // ─────────────────────────────────────────────────────────────────
        //  PROPS
        // ─────────────────────────────────────────────────────────────────
        private Transform Thing(string name, Mesh mesh, Transform parent = null, bool shadows = true)
        {
            // Every piece uses the one shared park material; shadows are turned off for flat props
            // such as blankets and the case.
            GameObject go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(parent != null ? parent : _root, false);
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = go.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = _mat;
            if (!shadows) renderer.shadowCastingMode = ShadowCastingMode.Off;
            return go.transform;
        }

        /// <summary>
        /// Registers a mesh built here so OnDestroy destroys it.
        /// </summary>
        private Mesh Keep(Mesh m)
        {
            _meshes.Add(m);
            return m;
        }

        /// <summary>
        /// Returns a bike that is not in use, or builds one while fewer than MostBikes exist. The
        /// wheel and crank meshes are built once and shared; each new frame gets the next paint
        /// colour in turn. New bikes start hidden until Mount.
        /// </summary>
        private Bike FreeBike()
        {
            foreach (Bike spare in _bikes)
                if (!spare.inUse) return spare;
            // Without the material nothing can be built, so null is returned as when the pool is
            // full.
            if (_bikes.Count >= MostBikes || _mat == null) return null;
            if (_wheelMesh == null)
            {
                ParkShape wheel = new ParkShape();
                Color tyre = new Color(0.07f, 0.07f, 0.07f);
                Color steel = new Color(0.55f, 0.56f, 0.58f);
                // Tyre of 18 short struts on a ring of radius 0.34 in the wheel's YZ plane, so it
                // rolls about the x axis as Place spins it.
                for (int i = 0; i < 18; i++)
                {
                    float a0 = i * Mathf.PI * 2f / 18f;
                    float a1 = (i + 1) * Mathf.PI * 2f / 18f;
                    wheel.Strut(new Vector3(0f, Mathf.Cos(a0), Mathf.Sin(a0)) * 0.34f, new Vector3(0f, Mathf.Cos(a1), Mathf.Sin(a1)) * 0.34f, 0.04f, tyre);
                }
                // Six spokes at 60-degree steps.
                for (int i = 0; i < 6; i++)
                {
                    float a = i * Mathf.PI / 3f;
                    wheel.Strut(Vector3.zero, new Vector3(0f, Mathf.Cos(a), Mathf.Sin(a)) * 0.32f, 0.008f, steel);
                }
                wheel.Blob(Vector3.zero, new Vector3(0.04f, 0.03f, 0.03f), steel, 3, 6);
                _wheelMesh = Keep(wheel.Make("ParkBikeWheel"));

                ParkShape cranks = new ParkShape();
                Color arm = new Color(0.5f, 0.5f, 0.52f);
                Color pedal = new Color(0.1f, 0.1f, 0.1f);
                cranks.Blob(new Vector3(0.06f, 0f, 0f), new Vector3(0.012f, 0.1f, 0.1f), arm, 3, 10);
                cranks.Strut(new Vector3(0.08f, 0f, 0f), new Vector3(0.1f, -0.17f, 0f), 0.025f, arm);
                cranks.Strut(new Vector3(-0.08f, 0f, 0f), new Vector3(-0.1f, 0.17f, 0f), 0.025f, arm);
                cranks.Box(new Vector3(0.14f, -0.17f, 0f), new Vector3(0.09f, 0.02f, 0.06f), Quaternion.identity, pedal);
                cranks.Box(new Vector3(-0.14f, 0.17f, 0f), new Vector3(0.09f, 0.02f, 0.06f), Quaternion.identity, pedal);
                _crankMesh = Keep(cranks.Make("ParkBikeCrank"));
            }
            // Frame points are laid out relative to the axles at WheelR height and the shared
            // crank axle point.
            ParkShape frame = new ParkShape();
            // Paint cycles through the five colours by pool index.
            Color paint = BikePaint[_bikes.Count % BikePaint.Length];
            Color black = new Color(0.08f, 0.08f, 0.08f);
            Color chrome = new Color(0.62f, 0.63f, 0.65f);
            Vector3 rearAxle = new Vector3(0f, WheelR, -0.52f);
            Vector3 frontAxle = new Vector3(0f, WheelR, 0.52f);
            Vector3 bb = BikeBB;
            Vector3 seatCluster = new Vector3(0f, 0.86f, -0.24f);
            Vector3 headTop = new Vector3(0f, 0.9f, 0.36f);
            Vector3 headLow = new Vector3(0f, 0.74f, 0.42f);
            Vector3 bars = new Vector3(0f, 1f, 0.33f);
            frame.Strut(seatCluster, headTop, 0.035f, paint);
            frame.Strut(bb, headLow, 0.04f, paint);
            frame.Strut(bb, seatCluster, 0.035f, paint);
            frame.Strut(headTop, headLow, 0.045f, paint);
            foreach (float side in new[] { -0.05f, 0.05f })
            {
                frame.Strut(bb + new Vector3(side, 0f, 0f), rearAxle + new Vector3(side, 0f, 0f), 0.022f, paint);
                frame.Strut(seatCluster + new Vector3(side * 0.6f, -0.04f, 0f), rearAxle + new Vector3(side, 0f, 0f), 0.02f, paint);
                frame.Strut(headLow + new Vector3(side * 0.8f, 0f, 0f), frontAxle + new Vector3(side, 0f, 0f), 0.025f, paint);
            }
            frame.Strut(headTop, bars, 0.03f, chrome);
            frame.Strut(bars + new Vector3(-0.27f, 0f, -0.02f), bars + new Vector3(0.27f, 0f, -0.02f), 0.026f, chrome);
            frame.Box(bars + new Vector3(-0.24f, 0f, -0.02f), new Vector3(0.1f, 0.034f, 0.034f), Quaternion.identity, black);
            frame.Box(bars + new Vector3(0.24f, 0f, -0.02f), new Vector3(0.1f, 0.034f, 0.034f), Quaternion.identity, black);
            frame.Strut(seatCluster, seatCluster + new Vector3(0f, 0.07f, -0.03f), 0.025f, chrome);
            frame.Box(new Vector3(0f, 0.95f, -0.27f), new Vector3(0.13f, 0.05f, 0.27f), Quaternion.identity, black);
            Mesh frameMesh = Keep(frame.Make("ParkBike"));
            Bike bike = new Bike();
            bike.root = new GameObject("ParkBike").transform;
            bike.root.SetParent(_root, false);
            Thing("Frame", frameMesh, bike.root, true);
            bike.wheelR = Thing("WheelRear", _wheelMesh, bike.root, true);
            bike.wheelR.localPosition = rearAxle;
            bike.wheelF = Thing("WheelFront", _wheelMesh, bike.root, true);
            bike.wheelF.localPosition = frontAxle;
            bike.crankT = Thing("Cranks", _crankMesh, bike.root, true);
            bike.crankT.localPosition = bb;
            // Hidden until Mount shows it.
            bike.root.gameObject.SetActive(false);
            _bikes.Add(bike);
            return bike;
        }

        /// <summary>
        /// A hidden dog is free; its owner and held flag are cleared before it is handed out.
        /// </summary>
        private SwingParkDog FreeDog()
        {
            foreach (SwingParkDog spare in _dogs)
            {
                if (!spare.Shown)
                {
                    spare.owner = null;
                    spare.held = false;
                    return spare;
                }
            }
            if (_dogs.Count >= MostDogs || _mat == null) return null;
            // Each new dog gets a different seed from the running _made count.
            SwingParkDog dog = SwingParkDog.Make(_root, _mat, 3334 + 977 * _made++);
            dog.Show(false);
            _dogs.Add(dog);
            return dog;
        }

        /// <summary>
        /// Builds each slot's blanket the first time the loop reaches it, and returns the first
        /// that is neither laid nor packing. Null when every blanket is in use.
        /// </summary>
        private Blanket FreeBlanket()
        {
            if (_blankets == null) return null;
            for (int i = 0; i < _blankets.Length; i++)
            {
                if (_blankets[i] == null)
                {
                    Blanket made = new Blanket();
                    made.root = Thing("ParkBlanket", Keep(BlanketMesh(Gingham[i % Gingham.Length], i)), null, false);
                    made.root.gameObject.SetActive(false);
                    _blankets[i] = made;
                }
                // Slots after the returned one stay unbuilt until a later call needs them.
                if (!_blankets[i].laid && !_blankets[i].packing) return _blankets[i];
            }
            return null;
        }

        /// <summary>
        /// A 1.8 by 2.2 gingham cloth of 8 by 10 checks with a hamper, plates, a bottle and a book.
        /// The seed only picks the book colour.
        /// </summary>
        private static Mesh BlanketMesh(Color col, int seed)
        {
            ParkShape shape = new ParkShape();
            Color cream = new Color(0.94f, 0.92f, 0.86f);
            Color half = Color.Lerp(col, cream, 0.5f);
            for (int i = 0; i < 8; i++)
            {
                for (int j = 0; j < 10; j++)
                {
                    float x0 = -0.9f + 1.8f * i / 8f;
                    float x1 = -0.9f + 1.8f * (i + 1) / 8f;
                    float z0 = -1.1f + 2.2f * j / 10f;
                    float z1 = -1.1f + 2.2f * (j + 1) / 10f;
                    // Counts odd indices: both odd gives the full colour, one odd the half tint,
                    // none the cream.
                    int odd = (i & 1) + (j & 1);
                    Color check = odd == 2 ? col : odd == 1 ? half : cream;
                    shape.Quad(new Vector3(x0, 0.012f, z0), new Vector3(x1, 0.012f, z0), new Vector3(x1, 0.012f, z1), new Vector3(x0, 0.012f, z1), Vector3.up, check);
                }
            }
            Color wicker = new Color(0.62f, 0.45f, 0.24f);
            Color plate = new Color(0.95f, 0.95f, 0.93f);
            Color bottle = new Color(0.16f, 0.36f, 0.2f);
            // Hamper with its handle.
            shape.Box(new Vector3(0.62f, 0.12f, -0.62f), new Vector3(0.36f, 0.22f, 0.24f), Quaternion.identity, wicker);
            shape.Box(new Vector3(0.62f, 0.235f, -0.62f), new Vector3(0.37f, 0.02f, 0.25f), Quaternion.identity, new Color(0.5f, 0.35f, 0.18f));
            shape.Strut(new Vector3(0.48f, 0.24f, -0.62f), new Vector3(0.55f, 0.36f, -0.62f), 0.02f, wicker);
            shape.Strut(new Vector3(0.55f, 0.36f, -0.62f), new Vector3(0.69f, 0.36f, -0.62f), 0.02f, wicker);
            shape.Strut(new Vector3(0.69f, 0.36f, -0.62f), new Vector3(0.76f, 0.24f, -0.62f), 0.02f, wicker);
            // Plates and food.
            shape.Blob(new Vector3(0.6f, 0.018f, 0.05f), new Vector3(0.11f, 0.008f, 0.11f), plate, 3, 12);
            shape.Blob(new Vector3(0.63f, 0.018f, 0.32f), new Vector3(0.11f, 0.008f, 0.11f), plate, 3, 12);
            shape.Blob(new Vector3(0.6f, 0.05f, 0.06f), new Vector3(0.035f, 0.035f, 0.035f), new Color(0.7f, 0.1f, 0.08f), 3, 6);
            shape.Blob(new Vector3(0.63f, 0.05f, 0.3f), new Vector3(0.09f, 0.035f, 0.045f), new Color(0.78f, 0.58f, 0.3f), 3, 8);
            // Bottle.
            shape.Strut(new Vector3(0.78f, 0.02f, -0.22f), new Vector3(0.78f, 0.24f, -0.22f), 0.07f, bottle);
            shape.Strut(new Vector3(0.78f, 0.24f, -0.22f), new Vector3(0.78f, 0.32f, -0.22f), 0.025f, bottle);
            // A book.
            shape.Box(new Vector3(-0.5f, 0.03f, 0.93f), new Vector3(0.22f, 0.03f, 0.16f), Quaternion.Euler(0f, 8f, 0f), seed % 2 == 0 ? new Color(0.2f, 0.25f, 0.45f) : new Color(0.55f, 0.2f, 0.18f));
            return shape.Make("ParkBlanket");
        }

        /// <summary>
        /// Builds the guitar once, lazily, and returns the same transform after that; null while
        /// there is no material. It is left hidden until a busker's pose shows it.
        /// </summary>
        private Transform Guitar()
        {
            if (_guitar != null) return _guitar;
            if (_mat == null) return null;
            ParkShape shape = new ParkShape();
            Color body = new Color(0.74f, 0.5f, 0.24f);
            Color wood = new Color(0.22f, 0.14f, 0.09f);
            Color hole = new Color(0.05f, 0.04f, 0.03f);
            Color strings = new Color(0.86f, 0.84f, 0.78f);
            shape.Blob(new Vector3(-0.11f, 0f, 0f), new Vector3(0.19f, 0.18f, 0.05f), body, 4, 14);
            shape.Blob(new Vector3(0.1f, 0f, 0f), new Vector3(0.13f, 0.14f, 0.05f), body, 4, 12);
            shape.Blob(new Vector3(0.02f, 0f, 0.047f), new Vector3(0.045f, 0.045f, 0.006f), hole, 3, 10);
            shape.Box(new Vector3(-0.15f, 0f, 0.05f), new Vector3(0.03f, 0.12f, 0.012f), Quaternion.identity, wood);
            shape.Box(new Vector3(0.45f, 0f, 0.03f), new Vector3(0.5f, 0.05f, 0.03f), Quaternion.identity, wood);
            shape.Box(new Vector3(0.79f, 0f, 0.025f), new Vector3(0.18f, 0.08f, 0.02f), Quaternion.identity, wood);
            shape.Box(new Vector3(0.32f, 0f, 0.052f), new Vector3(0.95f, 0.03f, 0.003f), Quaternion.identity, strings);
            _guitar = new GameObject("ParkBuskersGuitar").transform;
            _guitar.SetParent(_root, false);
            Thing("Guitar", Keep(shape.Make("ParkGuitar")), _guitar, true);
            _guitar.gameObject.SetActive(false);
            return _guitar;
        }

        /// <summary>
        /// Builds the open case once, then places it at the case spot for this pitch, turned half
        /// round from the pitch yaw, and marks it out.
        /// </summary>
        private void ShowCase(Vector3 pitchSource, float yaw)
        {
            if (_case == null)
            {
                ParkShape shape = new ParkShape();
                Color shell = new Color(0.1f, 0.1f, 0.11f);
                Color lining = new Color(0.45f, 0.08f, 0.1f);
                Color coin = new Color(0.85f, 0.7f, 0.3f);
                shape.Box(new Vector3(0f, 0.05f, 0f), new Vector3(1f, 0.1f, 0.38f), Quaternion.identity, shell);
                shape.Box(new Vector3(0f, 0.101f, 0f), new Vector3(0.92f, 0.01f, 0.3f), Quaternion.identity, lining);
                shape.Box(new Vector3(0f, 0.22f, 0.21f), new Vector3(1f, 0.36f, 0.04f), Quaternion.Euler(-12f, 0f, 0f), shell);
                for (int i = 0; i < 5; i++)
                    shape.Blob(new Vector3(-0.3f + i * 0.13f, 0.11f, -0.06f + i % 2 * 0.09f), new Vector3(0.012f, 0.003f, 0.012f), coin, 2, 6);
                _case = Thing("ParkBuskersCase", Keep(shape.Make("ParkGuitarCase")), null, false);
            }
            Vector3 at = CaseAt(pitchSource, yaw);
            // CaseAt returns world units, so the position is divided by U for the transform.
            _case.SetPositionAndRotation(at / U, Quaternion.Euler(0f, yaw * Mathf.Rad2Deg + 180f, 0f));
            _case.gameObject.SetActive(true);
            _caseOut = true;
        }

        /// <summary>
        /// Returns a boat that is not afloat, or builds one while fewer than MostBoats exist. The
        /// oar mesh is built once and shared; each hull gets its colour by pool index plus one.
        /// </summary>
        private Boat FreeBoat()
        {
            foreach (Boat spare in _boats)
                if (!spare.afloat) return spare;
            if (_boats.Count >= MostBoats || _mat == null) return null;
            if (_oarMesh == null)
            {
                ParkShape oar = new ParkShape();
                Color wood = new Color(0.62f, 0.5f, 0.33f);
                oar.Strut(new Vector3(0f, 0f, -0.36f), new Vector3(0f, 0f, 1.25f), 0.035f, wood);
                oar.Box(new Vector3(0f, 0f, 1.35f), new Vector3(0.016f, 0.13f, 0.42f), Quaternion.identity, wood);
                _oarMesh = Keep(oar.Make("ParkOar"));
            }
            Boat boat = new Boat();
            boat.root = new GameObject("ParkRowboat").transform;
            boat.root.SetParent(_root, false);
            // The hull colour index starts one ahead, so the first boat takes the second hull
            // colour.
            Thing("Hull", Keep(SwingCentralPark.RowboatOut(Hulls[(_boats.Count + 1) % Hulls.Length])), boat.root, true);
            boat.oarL = Thing("OarL", _oarMesh, boat.root, true);
            boat.oarR = Thing("OarR", _oarMesh, boat.root, true);
            boat.root.gameObject.SetActive(false);
            _boats.Add(boat);
            return boat;
        }

        // ─────────────────────────────────────────────────────────────────
        //  ACTS
        // ─────────────────────────────────────────────────────────────────
        private abstract class Act : SwingBystanders.IDoing
        {
            /// <summary>
            /// Kind indexes _count; Drop lowers that entry when the act ends.
            /// </summary>
            public readonly Kind kind;
            public SwingBystanders.Civ c;
            public SwingParkPeople home;
            /// <summary>
            /// Set by Done; it keeps Done from running twice and marks the act for removal in
            /// LateUpdate.
            /// </summary>
            public bool gone;
            /// <summary>
            /// Current pose weight, eased toward its target each frame by the subclass Pose
            /// methods.
            /// </summary>
            public float w;
            protected const int FameWalkUp = 2;
            /// <summary>
            /// Each act has its own pose layer, so its head smoothing and pole memory belong to one
            /// bystander.
            /// </summary>
            protected readonly Lay lay = new Lay();

            protected Act(Kind k)
            {
                kind = k;
            }

            /// <summary>
            /// Held acts are the ones Sweep may dismiss; the base says no.
            /// </summary>
            public virtual bool Held { get { return false; } }

            /// <summary>
            /// Pace handed to the bystander as calmPace by Begin; zero in the base.
            /// </summary>
            public virtual float Pace(SwingBystanders.Civ c)
            {
                return 0f;
            }

            /// <summary>
            /// Returns true on frames where the act moves or holds the bystander itself, false
            /// otherwise.
            /// </summary>
            public virtual bool Step(SwingBystanders.Civ c, float dt, bool panic)
            {
                return false;
            }

            public virtual void Pose(SwingBystanders.Civ c, float dt)
            {
                c.laid = false;
            }

            /// <summary>
            /// Ends the act once: it marks it gone, clears the lying flag, lowers the kind's count
            /// and lets the subclass release its prop or seat.
            /// </summary>
            public void Done(SwingBystanders.Civ c)
            {
                if (gone) return;
                gone = true;
                c.laid = false;
                if (home != null) home.Drop(this);
                Release();
            }

            /// <summary>
            /// Subclasses return seats, dogs, bikes, boats or the guitar here.
            /// </summary>
            protected virtual void Release() { }

            /// <summary>
            /// Per-frame work apart from walking, called from LateUpdate with player and eye
            /// positions in transform units.
            /// </summary>
            public virtual void Tick(float dt, float t, Vector3 him, Vector3 eye) { }

            /// <summary>
            /// True when the bystander is gone, no longer standing, dead, carried or held by a web;
            /// riders fall, rowers leave the boat, sitters leave and the busker drops his guitar on
            /// it.
            /// </summary>
            protected static bool Off(SwingBystanders.Civ c)
            {
                return c == null || c.state != "stand" || c.isDead || c.carried || SwingCombatWeb.HeldCountFor(c) > 0;
            }

            /// <summary>
            /// True when something else has his attention: panic, aiming, dodging a car, a state
            /// other than standing, or any fame mode. Seated poses ease out on it.
            /// </summary>
            protected static bool Yields(SwingBystanders.Civ c)
            {
                return c.panicT > .02f || c.aimMode != 0 || c.dodgeCarT > 0f || c.state != "stand" || c.fameMode != 0;
            }

            // Marks the body as lying, with the segment from hips to head.
            protected static void Laid(SwingBystanders.Civ c, SwingProceduralRig rig, bool on)
            {
                // Lying is only marked when the rig has both a root and a head bone.
                c.laid = on && rig != null && rig.BoneRoot != null && rig.BoneHead != null;
                if (!c.laid) return;
                Vector3 root = rig.BoneRoot.position;
                Vector3 head = rig.BoneHead.position;
                Vector3 down = root - head;
                float len = down.magnitude;
                // laidA is 0.3 transform units past the root, away from the head; both ends are
                // stored in world units.
                c.laidA = (len > 0.001f ? root + down / len * 0.3f : root) * U;
                c.laidB = head * U;
            }

            /// <summary>
            /// Turns facing toward aim by the shortest way, at a fraction dt × rate of the gap per
            /// frame, capped at the whole gap, and returns the gap before turning. Facing −3.0
            /// toward 3.0 gives a gap of about −0.28 rad, not +6.
            /// </summary>
            protected static float Turn(SwingBystanders.Civ c, float aim, float dt, float rate)
            {
                float delta = Mathf.Repeat(aim - c.facing + Mathf.PI, Mathf.PI * 2f) - Mathf.PI;
                c.facing += delta * Mathf.Min(1f, dt * rate);
                return Mathf.Abs(delta);
            }

            /// <summary>
            /// head is 1.6 above the player; the result is true when he is within 12 transform
            /// units in the ground plane (144 squared).
            /// </summary>
            protected static bool HisHead(SwingBystanders.Civ c, Vector3 him, out Vector3 head)
            {
                head = him + Vector3.up * 1.6f;
                Vector3 toHim = him - c.pos / U;
                toHim.y = 0f;
                return toHim.sqrMagnitude < 144f;
            }
        }

        /// <summary>
        /// Jogger act: it only sets a fixed pace and leaves the walking to the bystander's route.
        /// </summary>
        private sealed class PaceAct : Act
        {
            public float pace;

            public PaceAct(Kind k) : base(k) { }

            public override float Pace(SwingBystanders.Civ c)
            {
                return pace;
            }
        }

        /// <summary>
        /// Dog-walker act: the walking is the route's, the dog follows through LateUpdate, and Pose
        /// raises the left hand to hold the lead.
        /// </summary>
        private sealed class DogAct : Act
        {
            public SwingParkDog dog;

            /// <summary>
            /// Only the left hand and its elbow pole are set; Pose applies this with body and
            /// right-arm weights of zero.
            /// </summary>
            private static readonly SwingStoreFire.Pose Lead = new SwingStoreFire.Pose
            {
                handL = new Vector3(-0.21f, 0.86f, 0.2f),
                elbowPoleL = new Vector3(-0.5f, -0.6f, -0.6f)
            };

            public DogAct() : base(Kind.Dog) { }

            public override void Pose(SwingBystanders.Civ c, float dt)
            {
                c.laid = false;
                bool holding = dog != null && dog.held && dog.owner == c && c.aimMode == 0;
                // The hand goes up only while he really holds this dog and is not aiming, easing
                // at three per second toward a weight of 0.8.
                w = Mathf.MoveTowards(w, holding ? 0.8f : 0f, dt * 3f);
                if (w > 0.001f) lay.Apply(c.mesh.Rig, in Lead, 0f, w, 0f, false, Vector3.zero, dt);
            }

            /// <summary>
            /// The dog is let go on release; Sweep hides it once it is unseen.
            /// </summary>
            protected override void Release()
            {
                if (dog == null) return;
                dog.owner = null;
                dog.held = false;
            }
        }

        /// <summary>
        /// Rider act. While mounted, Tick drives the bike from the bystander's movement and Pose
        /// sets the rider on it. If knocked off, Step walks him back, rights the bike and remounts
        /// him, picking up his old route after the bike.
        /// </summary>
        private sealed class RideAct : Act
        {
            public Bike bike;
            public float pace;
            /// <summary>
            /// _toBike is true while he is heading back to the bike; _liftT times the short pause
            /// before he gets back on.
            /// </summary>
            private bool _toBike;
            private float _liftT;

            public RideAct() : base(Kind.Ride) { }

            /// <summary>
            /// Zero while off the bike, so the route walk does not keep riding pace while he is on
            /// foot.
            /// </summary>
            public override float Pace(SwingBystanders.Civ c)
            {
                if (bike == null || bike.rider != c) return 0f;
                return pace;
            }

            // Off the bike: walk back to it, right it and get on again.
            public override bool Step(SwingBystanders.Civ c, float dt, bool panic)
            {
                // Nothing to do while riding, with no bike, or after the bike was given up.
                if (bike == null || bike.rider == c || bike.act != this) return false;
                if (panic || c.isDead)
                {
                    _toBike = false;
                    return false;
                }
                // The bike's position is in transform units; scaled here to world units to compare
                // with his.
                Vector3 bikeAt = bike.pos * U;
                float dx = bikeAt.x - c.pos.x;
                float dz = bikeAt.z - c.pos.z;
                float dist = Mathf.Sqrt(dx * dx + dz * dz);
                if (!_toBike)
                {
                    // A bike further than 169 world units away is given up: the bike loses its act
                    // and this act its bike, and Sweep puts the bike away once unseen.
                    if (dist > 169f)
                    {
                        bike.act = null;
                        bike = null;
                        return false;
                    }
                    // New route: the bike's spot first, then whatever was left of the old route
                    // from his current index on.
                    int from = Mathf.Min(c.routeIndex, c.route.Length);
                    Vector3[] route = new Vector3[1 + c.route.Length - from];
                    route[0] = OnGround(bikeAt.x, bikeAt.z);
                    for (int i = from; i < c.route.Length; i++) route[1 + i - from] = c.route[i];
                    c.route = route;
                    c.routeIndex = 0;
                    c.hasExit = false;
                    _toBike = true;
                    _liftT = 0f;
                    return false;
                }
                // If the route walk has already moved him past the bike point, the plan is
                // dropped; the next call builds it again from where he is.
                if (c.routeIndex != 0)
                {
                    _toBike = false;
                    return false;
                }
                // Beyond 12 units the route walk brings him in; closer, this method takes over.
                if (dist > 12f) return false;
                // Between 2.5 and 12 units he walks straight to the bike at up to 6 units per
                // second, slowing as he nears it.
                if (dist > 2.5f)
                {
                    float want = Mathf.Min(6f, dist * 2f);
                    c.moveSpeed += (want - c.moveSpeed) * Mathf.Min(1f, dt * 5f);
                    float move = Mathf.Min(dist, c.moveSpeed * dt);
                    c.pos.x += dx / dist * move;
                    c.pos.z += dz / dist * move;
                    c.pos.y = SwingCityBoxes.StreetSurfaceHeightAt(c.pos.x, c.pos.z);
                    Turn(c, Mathf.Atan2(dx, dz), dt, 4f);
                    c.walkPhase = Mathf.Repeat(c.walkPhase + dt * SwingBipedAnim.Cadence(c.moveSpeed, in c.gait), 1f);
                    return true;
                }
                // At the bike he slows to a stop and turns to the bike's heading.
                c.moveSpeed += (0f - c.moveSpeed) * Mathf.Min(1f, dt * 6f);
                c.walkPhase = Mathf.Repeat(c.walkPhase + dt * 0.35f, 1f);
                Turn(c, bike.yaw * Mathf.Deg2Rad, dt, 4f);
                // A bike lying down is righted first, and the lift timer starts again each frame
                // until it is upright.
                if (!bike.Upright)
                {
                    bike.Right();
                    _liftT = 0f;
                    return true;
                }
                // He gets on 0.4 seconds after the bike is upright.
                _liftT += dt;
                if (_liftT < 0.4f) return true;
                c.pos = OnGround(bikeAt.x, bikeAt.z);
                c.facing = bike.yaw * Mathf.Deg2Rad;
                // Mount takes the bike's own transform-unit position and yaw in degrees, so the
                // bike does not move.
                bike.Mount(c, this, bike.pos, bike.yaw);
                // Index 1 skips the bike point and resumes the old route.
                c.routeIndex = Mathf.Min(1, c.route.Length);
                c.calmPace = pace;
                _toBike = false;
                return false;
            }

            /// <summary>
            /// While riding, the weight rises at two per second; off the bike it drops at five. The
            /// rig is rotated with the bike's roll so the whole body leans with it.
            /// </summary>
            public override void Pose(SwingBystanders.Civ c, float dt)
            {
                SwingProceduralRig rig = c.mesh.Rig;
                if (bike == null)
                {
                    w = 0f;
                    c.laid = false;
                    return;
                }
                bool riding = bike.rider == c;
                w = riding ? Mathf.MoveTowards(w, 1f, dt * 2f) : Mathf.MoveTowards(w, 0f, dt * 5f);
                if (w <= 0.001f || rig == null || !rig.RigBuilt)
                {
                    c.laid = false;
                    return;
                }
                // The roll comes from the bike, so rider and bike lean together.
                rig.transform.rotation = Quaternion.Euler(0f, c.facing * Mathf.Rad2Deg, bike.roll);
                // Under 3 units per second the left foot leaves the pedal and goes to the ground.
                bool footDown = c.moveSpeed < 3f;
                SwingStoreFire.Pose pose = RiderPose(c.scale, bike.crank, footDown);
                float body = Smooth(w);
                // Arms let go of the bars while aiming; the right arm also gives way as filmPose
                // rises.
                float arms = c.aimMode != 0 ? 0f : body;
                lay.Apply(rig, in pose, body, arms, arms * (1f - c.filmPose), false, Vector3.zero, dt);
                Laid(c, rig, body > 0.5f);
            }

            /// <summary>
            /// While mounted, the bike follows him each frame; if he is knocked off it falls and
            /// his pace drops to zero.
            /// </summary>
            public override void Tick(float dt, float t, Vector3 him, Vector3 eye)
            {
                if (bike == null) return;
                if (bike.rider == c)
                {
                    // Fall clears the bike's rider, so Step starts the walk back on following
                    // frames.
                    if (Off(c))
                    {
                        bike.Fall();
                        c.calmPace = 0f;
                        w = 0f;
                        return;
                    }
                    bike.Ride(c, dt);
                }
            }

            /// <summary>
            /// The bike is let go: put away at once if unseen, else it falls where it is and Sweep
            /// puts it away later.
            /// </summary>
            protected override void Release()
            {
                if (bike == null) return;
                if (bike.act == this) bike.act = null;
                if (bike.rider == c)
                {
                    bike.rider = null;
                    // Fall is skipped for an unseen bike, so nobody sees it vanish or topple
                    // without cause.
                    if (bike.Unseen())
                    {
                        bike.Away();
                        return;
                    }
                    bike.Fall();
                }
            }
        }

        /// <summary>
        /// Seat act for benches and picnic blankets. It moves through the S states: coming along
        /// the route, settling onto the spot, sitting, rising, and off. The seat stays claimed
        /// through _seatBy or the blanket's by array until Leave or Release frees it.
        /// </summary>
        private sealed class SeatAct : Act
        {
            public Vector3 at;
            public float yaw;
            /// <summary>
            /// Route index at which the act takes over from the route walk to seat him.
            /// </summary>
            public int stop;
            public SwingStoreFire.Pose pose;
            public float stay;
            /// <summary>
            /// Set for picnic places: the sitter never rises on his own, and leaves only when
            /// dismissed or disturbed.
            /// </summary>
            public bool unseenOnly;
            public Blanket blanket;
            public int place;
            /// <summary>
            /// Index into the bench seats, or −1 for picnic places and after the seat is freed.
            /// </summary>
            public int seatIdx = -1;
            private S _s;
            private float _stuckT;

            /// <summary>
            /// Coming and Off are the states where Held is false.
            /// </summary>
            private enum S { Coming, Settling, Sat, Rising, Off }

            public SeatAct(Kind k) : base(k) { }

            /// <summary>
            /// Sweep only dismisses sitters once they are at the seat or leaving it.
            /// </summary>
            public override bool Held
            {
                get { return _s == S.Sat || _s == S.Settling || _s == S.Rising; }
            }

            /// <summary>
            /// For someone placed already seated: sitting state and full pose weight from the first
            /// frame.
            /// </summary>
            public void SitNow()
            {
                _s = S.Sat;
                w = 1f;
            }

            /// <summary>
            /// Returns true on frames where the act moves or holds him; false lets the route walk
            /// continue, including after Leave has moved his route index past the seat.
            /// </summary>
            public override bool Step(SwingBystanders.Civ c, float dt, bool panic)
            {
                if (_s == S.Off) return false;
                if (panic)
                {
                    Leave(c);
                    return false;
                }
                // A bystander whose fame mode turns to FameWalkUp leaves his seat.
                if (c.fameMode == FameWalkUp)
                {
                    Leave(c);
                    return false;
                }
                if (_s == S.Coming)
                {
                    // Still on the approach; the route walk carries on.
                    if (c.routeIndex < stop) return false;
                    // Already past the seat index means the seat was missed, so the act gives up.
                    if (c.routeIndex > stop)
                    {
                        Leave(c);
                        return false;
                    }
                    float dx = at.x - c.pos.x;
                    float dz = at.z - c.pos.z;
                    // He must be within 14 world units (196 squared) of the seat before settling
                    // starts.
                    if (dx * dx + dz * dz > 196f) return false;
                    _s = S.Settling;
                    _stuckT = 0f;
                }
                if (_s == S.Settling)
                {
                    Vector3 toSeat = at - c.pos;
                    toSeat.y = 0f;
                    float dist = toSeat.magnitude;
                    // Walks straight to the seat at up to 6.5 units per second, slowing within 2.6
                    // units of it; after six seconds of trying he gives up.
                    if (dist > 0.35f)
                    {
                        float want = Mathf.Min(6.5f, dist * 2.5f);
                        c.moveSpeed += (want - c.moveSpeed) * Mathf.Min(1f, dt * 5f);
                        c.pos += toSeat / dist * Mathf.Min(dist, c.moveSpeed * dt);
                        c.pos.y = SwingCityBoxes.StreetSurfaceHeightAt(c.pos.x, c.pos.z);
                        Turn(c, Mathf.Atan2(toSeat.x, toSeat.z), dt, 4f);
                        c.walkPhase = Mathf.Repeat(c.walkPhase + dt * SwingBipedAnim.Cadence(c.moveSpeed, in c.gait), 1f);
                        _stuckT += dt;
                        if (_stuckT > 6f)
                        {
                            Leave(c);
                            return false;
                        }
                        return true;
                    }
                    // Snapped onto the seat; he stays settling until his facing is within 0.3
                    // radians of the seat yaw.
                    c.pos = at;
                    c.moveSpeed = 0f;
                    c.walkPhase = Mathf.Repeat(c.walkPhase + dt * 0.35f, 1f);
                    if (Turn(c, yaw, dt, 3.5f) > 0.3f) return true;
                    _s = S.Sat;
                }
                if (_s == S.Sat)
                {
                    float dx = at.x - c.pos.x;
                    float dz = at.z - c.pos.z;
                    // Pushed more than 0.6 units (0.36 squared) off the seat, he goes back to
                    // settling and walks onto it again.
                    if (dx * dx + dz * dz > 0.36f)
                    {
                        _s = S.Settling;
                        _stuckT = 0f;
                        return true;
                    }
                    c.pos = at;
                    c.moveSpeed += (0f - c.moveSpeed) * Mathf.Min(1f, dt * 6f);
                    Turn(c, yaw, dt, 3f);
                    c.walkPhase = Mathf.Repeat(c.walkPhase + dt * 0.35f, 1f);
                    // The bench check runs on one frame in 30 per sitter, offset by his id so
                    // sitters do not all check on the same frame.
                    if (seatIdx >= 0 && (Time.frameCount + c.id) % 30 == 0 && !home.SeatStands(home._seats[seatIdx]))
                    {
                        Leave(c);
                        return false;
                    }
                    stay -= dt;
                    // Rising waits until the sit pose is nearly full (weight above 0.95), so a
                    // sitter never stands before he has finished sitting down.
                    if (!unseenOnly && (stay <= 0f || !Day) && w > 0.95f)
                    {
                        _s = S.Rising;
                        _stuckT = 0f;
                    }
                    return true;
                }
                if (_s == S.Rising)
                {
                    c.walkPhase = Mathf.Repeat(c.walkPhase + dt * 0.35f, 1f);
                    _stuckT += dt;
                    // Rising ends when the pose has eased below 0.1 or after two seconds,
                    // whichever is first.
                    if (w > 0.1f && _stuckT < 2f) return true;
                    Leave(c);
                    return false;
                }
                return false;
            }

            /// <summary>
            /// Ends the sitting and frees the seat. A picnicker leaving sets his blanket packing,
            /// so no one new joins it.
            /// </summary>
            private void Leave(SwingBystanders.Civ c)
            {
                if (_s == S.Off) return;
                _s = S.Off;
                // Set before FreeSeat clears the blanket reference.
                if (blanket != null) blanket.packing = true;
                // Moves his route index to just past the seat, so the route walk takes him on
                // through the front point and onward.
                if (c.routeIndex <= stop) c.routeIndex = Mathf.Min(stop + 1, c.route.Length);
                FreeSeat();
            }

            /// <summary>
            /// Each claim is cleared only if it still belongs to this act, so a seat already
            /// reclaimed by another act is kept.
            /// </summary>
            private void FreeSeat()
            {
                if (seatIdx >= 0 && home != null && home._seatBy[seatIdx] == this) home._seatBy[seatIdx] = null;
                seatIdx = -1;
                if (blanket != null && blanket.by[place] == this) blanket.by[place] = null;
                blanket = null;
            }

            /// <summary>
            /// Sitting eases in over 0.9 seconds, drops out in 0.2 when something needs his
            /// attention and in 0.8 otherwise. The head turns toward the player while he is close.
            /// </summary>
            public override void Pose(SwingBystanders.Civ c, float dt)
            {
                SwingProceduralRig rig = c.mesh.Rig;
                bool sitting = _s == S.Sat && !Yields(c);
                // Rates per second for the weight: 1/0.9 while sitting, 5 when yielding, 1.25
                // otherwise.
                float rate = sitting ? 1f / 0.9f : Yields(c) ? 5f : 1.25f;
                w = Mathf.MoveTowards(w, sitting ? 1f : 0f, dt * rate);
                if (w <= 0.001f || rig == null || !rig.RigBuilt)
                {
                    c.laid = false;
                    return;
                }
                float k = Smooth(w);
                Vector3 head;
                // HisHead takes transform units; without a home the origin is used.
                bool look = HisHead(c, home != null ? home.Him() : Vector3.zero, out head);
                lay.Apply(rig, in pose, k, k, k * (1f - c.filmPose), look, head, dt);
                Laid(c, rig, k > 0.5f);
            }

            /// <summary>
            /// Disturbed while seated (knocked down, carried, dead), the pose drops at once and the
            /// seat is freed.
            /// </summary>
            public override void Tick(float dt, float t, Vector3 him, Vector3 eye)
            {
                if (_s != S.Off && Off(c))
                {
                    w = 0f;
                    Leave(c);
                }
            }

            protected override void Release()
            {
                FreeSeat();
            }
        }

        /// <summary>
        /// Busker act. He walks to the pitch and stands; Pose carries the guitar on his back and
        /// swings it round to play while nothing distracts him, and Tick leaves it on the ground if
        /// he is knocked out of it.
        /// </summary>
        private sealed class BuskAct : Act
        {
            public Vector3 at;
            public float yaw;
            public float until;
            private bool _off;
            private float _play;
            private float _t;
            private float _chordT;
            private float _chord;
            private float _chordTo;

            /// <summary>
            /// Guitar positions relative to the chest bone: on the back when idle, in front when
            /// playing; Pose blends between them by the play weight.
            /// </summary>
            private static readonly Vector3 PlayAt = new Vector3(0.07f, -0.16f, 0.17f);
            private static readonly Vector3 BackAt = new Vector3(0.02f, -0.02f, -0.17f);
            /// <summary>
            /// Frame builds a rotation with the guitar's z along face and its up axis at right
            /// angles to face and neck.
            /// </summary>
            private static readonly Quaternion PlayRot = Frame(new Vector3(0f, 0.17f, 0.985f), new Vector3(-0.94f, 0.34f, 0f));
            private static readonly Quaternion BackRot = Frame(new Vector3(0f, 0f, -1f), new Vector3(-0.5f, 0.866f, 0f));

            public BuskAct() : base(Kind.Busk) { }

            public override bool Held { get { return !_off; } }

            /// <summary>
            /// Unseen only when the busker and, if it exists, the case are both out of view.
            /// </summary>
            public bool Unseen()
            {
                return SwingBystanders.OutOfSight(at, 1.8f) && (home == null || home._case == null || SwingBystanders.OutOfSight(home._case.position * U, 0.4f));
            }

            /// <summary>
            /// On panic he stops for good and his route is marked finished. He walks to the pitch
            /// at up to 5 units per second and then holds there facing the pitch yaw.
            /// </summary>
            public override bool Step(SwingBystanders.Civ c, float dt, bool panic)
            {
                if (_off) return false;
                if (panic)
                {
                    _off = true;
                    c.routeIndex = c.route.Length;
                    return false;
                }
                // A walk-up fame mode is cleared, so the busker stays at his pitch.
                if (c.fameMode == FameWalkUp) c.fameMode = 0;
                float dx = at.x - c.pos.x;
                float dz = at.z - c.pos.z;
                float dist = Mathf.Sqrt(dx * dx + dz * dz);
                // Beyond 0.6 units he walks straight to the pitch, slowing within 2.5 units.
                if (dist > 0.6f)
                {
                    c.moveSpeed += (Mathf.Min(5f, dist * 2f) - c.moveSpeed) * Mathf.Min(1f, dt * 5f);
                    float move = Mathf.Min(dist, c.moveSpeed * dt);
                    c.pos.x += dx / dist * move;
                    c.pos.z += dz / dist * move;
                    c.pos.y = SwingCityBoxes.StreetSurfaceHeightAt(c.pos.x, c.pos.z);
                    Turn(c, Mathf.Atan2(dx, dz), dt, 4f);
                    c.walkPhase = Mathf.Repeat(c.walkPhase + dt * SwingBipedAnim.Cadence(c.moveSpeed, in c.gait), 1f);
                    return true;
                }
                c.pos = at;
                c.moveSpeed += (0f - c.moveSpeed) * Mathf.Min(1f, dt * 6f);
                Turn(c, yaw, dt, 3f);
                c.walkPhase = Mathf.Repeat(c.walkPhase + dt * 0.35f, 1f);
                return true;
            }

            /// <summary>
            /// LookRotation with face as forward and face × neck as up.
            /// </summary>
            private static Quaternion Frame(Vector3 face, Vector3 neck)
            {
                return Quaternion.LookRotation(face, Vector3.Cross(face, neck));
            }

            /// <summary>
            /// Places the guitar on his chest bone each frame, blended from back to front by _play,
            /// then moves both arms to the fret and strumming points. Nothing is done once the
            /// guitar lies on the ground.
            /// </summary>
            public override void Pose(SwingBystanders.Civ c, float dt)
            {
                c.laid = false;
                SwingProceduralRig rig = c.mesh.Rig;
                Transform guitar = home != null ? home.Guitar() : null;
                if (guitar == null || rig == null || !rig.RigBuilt || rig.BoneUpperBody == null) return;
                // A dropped guitar is left where Tick laid it.
                if (home._guitarDown) return;
                if (!guitar.gameObject.activeSelf) guitar.gameObject.SetActive(true);
                bool playing = !_off && !Yields(c) && c.fameMode == 0;
                // Play rises at 1.2 per second and falls at 4, so he puts the guitar away faster
                // than he takes it up.
                _play = Mathf.MoveTowards(_play, playing ? 1f : 0f, dt * (playing ? 1.2f : 4f));
                float k = Smooth(_play);
                Transform chest = rig.BoneUpperBody;
                guitar.SetPositionAndRotation(chest.TransformPoint(Vector3.Lerp(BackAt, PlayAt, k)), chest.rotation * Quaternion.Slerp(BackRot, PlayRot, k));
                guitar.localScale = Vector3.one * c.scale;
                if (k < 0.001f) return;
                _t += dt;
                _chordT -= dt;
                // Chords last 1.05, 2.1 or 3.15 seconds; the fret hand moves along the neck by 0,
                // 0.035, 0.07 or 0.105, at 0.6 units per second.
                if (_chordT <= 0f)
                {
                    _chordT = 1.05f * (1 + UnityEngine.Random.Range(0, 3));
                    _chordTo = UnityEngine.Random.Range(0, 4) * 0.035f;
                }
                _chord = Mathf.MoveTowards(_chord, _chordTo, dt * 0.6f);
                // The picking hand swings 1.9 times per second across the strings.
                float strum = Mathf.Sin(_t * Mathf.PI * 2f * 1.9f);
                Transform body = rig.transform;
                // Arm targets are points on the guitar mesh, so the hands follow it as it swings.
                Vector3 fret = guitar.TransformPoint(new Vector3(0.5f + _chord, -0.005f, -0.035f));
                Vector3 pick = guitar.TransformPoint(new Vector3(0.01f, 0.055f * strum, 0.075f));
                lay.ArmTo(rig, true, fret, body.TransformDirection(new Vector3(-0.3f, -1f, -0.35f)), k);
                lay.ArmTo(rig, false, pick, body.TransformDirection(new Vector3(0.8f, -0.35f, -0.45f)), k * (1f - c.filmPose));
                if (rig.BoneHead != null)
                    rig.BoneHead.localRotation = Quaternion.Euler(k * (9f + 4f * Mathf.Sin(_t * Mathf.PI * 2f * 0.95f)), 0f, 0f) * rig.BoneHead.localRotation;
            }

            // Knocked out of it: the guitar is left lying on the ground.
            public override void Tick(float dt, float t, Vector3 him, Vector3 eye)
            {
                // Only when he is knocked out of it; the guitar is laid once, and _guitarDown then
                // keeps Pose and Busk off it until Sweep hides it.
                if (home == null || !Off(c)) return;
                Transform guitar = home.Guitar();
                if (guitar == null || home._guitarDown) return;
                // 0.6 transform units to his right, just above the ground, lying flat.
                Vector3 at = c.pos / U + new Vector3(Mathf.Cos(c.facing), 0f, -Mathf.Sin(c.facing)) * 0.6f;
                at.y = SwingCityBoxes.StreetSurfaceHeightAt(at.x * U, at.z * U) / U + 0.06f;
                guitar.SetPositionAndRotation(at, Quaternion.Euler(-90f, c.facing * Mathf.Rad2Deg + 70f, 0f));
                // Busk refuses while this is set, so no new busker starts until Sweep has hidden
                // the guitar.
                home._guitarDown = true;
            }

            /// <summary>
            /// Frees the busker slot; a guitar still carried is hidden, one lying on the ground
            /// stays for Sweep.
            /// </summary>
            protected override void Release()
            {
                if (home == null) return;
                if (home._busk == this) home._busk = null;
                Transform guitar = home._guitar;
                if (guitar != null && !home._guitarDown) guitar.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Rower act. While he is in the boat Step pins him to the seat and Pose rows with the
        /// boat's stroke. Once he is out of it Step gives him one route to the nearest shore and on
        /// to a path.
        /// </summary>
        private sealed class RowAct : Act
        {
            public Boat boat;
            public float until;
            private bool _over;

            public RowAct() : base(Kind.Row) { }

            /// <summary>
            /// Held only while he is the boat's rower.
            /// </summary>
            public override bool Held
            {
                get { return boat != null && boat.rower == c; }
            }

            /// <summary>
            /// Returns true while he is pinned in the boat; after he is out, the first call builds
            /// the walk to shore and later calls leave him to it.
            /// </summary>
            public override bool Step(SwingBystanders.Civ c, float dt, bool panic)
            {
                if (boat == null || boat.rower != c)
                {
                    // Out of the boat: head for the nearest shore, then the nearest path.
                    if (_over) return false;
                    // _over makes the shore route be built only once.
                    _over = true;
                    Vector2 shore = SwingCentralPark.PondEscape(c.pos.x, c.pos.z);
                    List<Vector3> route = new List<Vector3>(4);
                    route.Add(OnGround(shore.x, shore.y));
                    List<List<Vector2>> paths = SwingCentralPark.ParkPaths;
                    if (paths != null)
                    {
                        int best = -1;
                        int bestPt = 0;
                        float bestD2 = float.MaxValue;
                        for (int i = 0; i < paths.Count; i++)
                        {
                            int pt = Nearest(paths[i], new Vector3(shore.x, 0f, shore.y));
                            float d2 = (paths[i][pt] - shore).sqrMagnitude;
                            if (d2 < bestD2)
                            {
                                bestD2 = d2;
                                best = i;
                                bestPt = pt;
                            }
                        }
                        // A path point is added only when one lies within 200 units (40000
                        // squared) of the shore point.
                        if (best >= 0 && bestD2 < 40000f) route.Add(OnGround(paths[best][bestPt].x, paths[best][bestPt].y));
                    }
                    c.route = route.ToArray();
                    c.routeIndex = 0;
                    c.hasExit = false;
                    return false;
                }
                // Fame mode is held off every frame he rows.
                c.fameRolled = true;
                c.fameMode = 0;
                c.pos = boat.RowerRoot() * U;
                c.facing = (boat.yaw + 180f) * Mathf.Deg2Rad;
                c.moveSpeed = 0f;
                c.walkPhase = Mathf.Repeat(c.walkPhase + dt * 0.35f, 1f);
                // Panic makes the boat row hard away from the alarm for four seconds.
                if (panic) boat.Flee();
                return true;
            }

            /// <summary>
            /// The pose snaps to full weight while he rows and drops at five per second after. Arms
            /// let go when aiming.
            /// </summary>
            public override void Pose(SwingBystanders.Civ c, float dt)
            {
                SwingProceduralRig rig = c.mesh.Rig;
                bool rowing = boat != null && boat.rower == c;
                // Full weight at once so the seated rower never blends from a standing pose.
                w = rowing ? 1f : Mathf.MoveTowards(w, 0f, dt * 5f);
                if (w <= 0.001f || rig == null || !rig.RigBuilt)
                {
                    c.laid = false;
                    return;
                }
                SwingStoreFire.Pose pose = RowerPose(c.scale, boat != null ? boat.phase : 0f);
                float arms = c.aimMode != 0 ? 0f : w;
                lay.Apply(rig, in pose, w, arms, arms, false, Vector3.zero, dt);
                Laid(c, rig, w > 0.5f);
            }

            /// <summary>
            /// Knocked out of it, he loses the boat; while aiming, the boat holds its stroke.
            /// </summary>
            public override void Tick(float dt, float t, Vector3 him, Vector3 eye)
            {
                if (boat != null && boat.rower == c && Off(c))
                {
                    boat.rower = null;
                    w = 0f;
                }
                // hold freezes the stroke phase and stops the pull in Boat.Tick.
                if (boat != null) boat.hold = boat.rower == c && c.aimMode != 0;
            }

            /// <summary>
            /// The boat is cleared of rower and act, and put away now if unseen; otherwise Sweep
            /// does it later.
            /// </summary>
            protected override void Release()
            {
                if (boat == null) return;
                if (boat.rower == c) boat.rower = null;
                if (boat.act == this) boat.act = null;
                if (boat.Unseen()) boat.Away();
            }
        }

        // ─────────────────────────────────────────────────────────────────
        //  POSE LAYER — root offset, spine, head, and two-bone IK limbs.
        // ─────────────────────────────────────────────────────────────────
        private sealed class Lay
        {
            /// <summary>
            /// Limb lengths for the IK, in the same U-scaled space as the bone positions passed to
            /// SolveIK.
            /// </summary>
            private const float LegUpper = 3.84f;
            private const float LegLower = 3.3f;
            private const float ArmUpper = 3.04f;
            private const float ArmLower = 2.64f;

            /// <summary>
            /// Smoothed head yaw and pitch in degrees, kept between frames.
            /// </summary>
            private float _yaw;
            private float _pitch;
            /// <summary>
            /// One pole memory per knee and elbow, kept between frames for the IK.
            /// </summary>
            private readonly SwingProceduralRig.PoleMemory _kL = new SwingProceduralRig.PoleMemory();
            private readonly SwingProceduralRig.PoleMemory _kR = new SwingProceduralRig.PoleMemory();
            private readonly SwingProceduralRig.PoleMemory _eL = new SwingProceduralRig.PoleMemory();
            private readonly SwingProceduralRig.PoleMemory _eR = new SwingProceduralRig.PoleMemory();

            /// <summary>
            /// Blends a pose onto the rig: root offset and turn, spine bend spread over three
            /// bones, head pitch or look, and both legs by wBody; each arm by its own weight. A
            /// weight near zero skips that part, so the rig keeps its own animation there.
            /// </summary>
            public void Apply(SwingProceduralRig rig, in SwingStoreFire.Pose p, float wBody, float wArmL, float wArmR, bool look, Vector3 lookAt, float dt)
            {
                if (rig == null || !rig.RigBuilt) return;
                Transform body = rig.transform;
                Transform root = rig.BoneRoot;
                Transform lumbar = rig.BoneLumbar;
                Transform thoracic = rig.BoneThoracic;
                Transform upper = rig.BoneUpperBody;
                Transform head = rig.BoneHead;
                Transform hipL = rig.BoneHipL;
                Transform kneeL = rig.BoneKneeL;
                Transform ankleL = rig.BoneAnkleL;
                Transform hipR = rig.BoneHipR;
                Transform kneeR = rig.BoneKneeR;
                Transform ankleR = rig.BoneAnkleR;
                Transform shoulderL = rig.BoneShoulderL;
                Transform elbowL = rig.BoneElbowL;
                Transform shoulderR = rig.BoneShoulderR;
                Transform elbowR = rig.BoneElbowR;
                // Ankles may be missing; every other bone listed is required or nothing is
                // applied.
                if (root == null || lumbar == null || thoracic == null || upper == null || head == null || hipL == null || kneeL == null || hipR == null || kneeR == null || shoulderL == null || elbowL == null || shoulderR == null || elbowR == null) return;
                if (wBody > 0.0005f)
                {
                    // Ankle and head rotations are captured before the root moves, so the blend
                    // starts from this frame's animated values.
                    Quaternion ankleRotL = ankleL != null ? ankleL.rotation : Quaternion.identity;
                    Quaternion ankleRotR = ankleR != null ? ankleR.rotation : Quaternion.identity;
                    Quaternion headRot = head.localRotation;
                    // Torso offset and turn are set in the body's local space and blended from the
                    // current animation by wBody.
                    root.localPosition = Vector3.Lerp(root.localPosition, p.torso, wBody);
                    root.localRotation = Quaternion.Slerp(root.localRotation, Quaternion.Euler(p.torsoRot), wBody);
                    // The pose's spine angle is split equally over lumbar, thoracic and upper
                    // body; each gets a third.
                    Quaternion bend = Quaternion.Euler(p.spine / 3f, 0f, 0f);
                    lumbar.localRotation = Quaternion.Slerp(lumbar.localRotation, bend, wBody);
                    thoracic.localRotation = Quaternion.Slerp(thoracic.localRotation, bend, wBody);
                    upper.localRotation = Quaternion.Slerp(upper.localRotation, bend, wBody);
                    float pitchTo = p.headPitch;
                    float yawTo = 0f;
                    if (look)
                    {
                        // The look target in the upper body's frame gives yaw from the sideways
                        // part and pitch from the height against the forward distance.
                        Vector3 toward = upper.InverseTransformDirection(lookAt - head.position);
                        if (toward.sqrMagnitude > 0.0001f)
                        {
                            toward.Normalize();
                            yawTo = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(toward.x, -1f, 1f)) * Mathf.Rad2Deg, -70f, 70f);
                            // Forward is floored at 0.08, so a target behind him gives a bounded
                            // pitch rather than a flipped one.
                            float fwd = Mathf.Max(0.08f, toward.z);
                            pitchTo = Mathf.Clamp(-Mathf.Atan2(toward.y, Mathf.Sqrt(fwd * fwd + toward.x * toward.x)) * Mathf.Rad2Deg, -68f, 40f);
                        }
                    }
                    // 1 − e^(−5 dt) is an easing fraction that gives the same settle time at any
                    // frame rate: about 8% at 60 frames per second.
                    float ease = 1f - Mathf.Exp(-dt * 5f);
                    _yaw = Mathf.Lerp(_yaw, yawTo, ease);
                    _pitch = Mathf.Lerp(_pitch, pitchTo, ease);
                    head.localRotation = Quaternion.Slerp(headRot, Quaternion.Euler(_pitch, _yaw, 0f), wBody);
                    // Feet, poles and foot rotations are in the body's frame and turned to world
                    // space here.
                    Leg(root, hipL, kneeL, ankleL, body.TransformPoint(p.footL), body.TransformDirection(p.kneePoleL), body.rotation * Quaternion.Euler(p.footRotL), ankleRotL, _kL, wBody);
                    Leg(root, hipR, kneeR, ankleR, body.TransformPoint(p.footR), body.TransformDirection(p.kneePoleR), body.rotation * Quaternion.Euler(p.footRotR), ankleRotR, _kR, wBody);
                }
                // Arms are applied after the spine and root so they solve from the posed
                // shoulders.
                if (wArmL > 0.0005f) Arm(upper, shoulderL, elbowL, body.TransformPoint(p.handL), body.TransformDirection(p.elbowPoleL), _eL, wArmL);
                if (wArmR > 0.0005f) Arm(upper, shoulderR, elbowR, body.TransformPoint(p.handR), body.TransformDirection(p.elbowPoleR), _eR, wArmR);
            }

            /// <summary>
            /// Solves one arm to a world-space hand target and pole, using the same elbow memory as
            /// Apply, at weight w.
            /// </summary>
            public void ArmTo(SwingProceduralRig rig, bool left, Vector3 hand, Vector3 pole, float w)
            {
                if (rig == null || !rig.RigBuilt || w <= 0.0005f) return;
                Transform upper = rig.BoneUpperBody;
                Transform shoulder = left ? rig.BoneShoulderL : rig.BoneShoulderR;
                Transform elbow = left ? rig.BoneElbowL : rig.BoneElbowR;
                if (upper == null || shoulder == null || elbow == null) return;
                Arm(upper, shoulder, elbow, hand, pole, left ? _eL : _eR, w);
            }

            /// <summary>
            /// Solves hip and knee in the torso's frame, scaled by U to the IK's space, then blends
            /// from the current rotations by w; the ankle blends from its captured rotation to the
            /// target foot rotation.
            /// </summary>
            private static void Leg(Transform torso, Transform hip, Transform knee, Transform ankle, Vector3 foot, Vector3 pole, Quaternion footRot, Quaternion ankle0, SwingProceduralRig.PoleMemory mem, float w)
            {
                Quaternion hip0 = hip.localRotation;
                Quaternion knee0 = knee.localRotation;
                Quaternion hipTo, kneeTo;
                // hip.localPosition is already in the torso's space; the foot and pole are brought
                // into it.
                SwingProceduralRig.SolveIK(hip.localPosition * U, torso.InverseTransformPoint(foot) * U, LegUpper, LegLower, torso.InverseTransformDirection(pole), mem, out hipTo, out kneeTo);
                hip.localRotation = Quaternion.Slerp(hip0, hipTo, w);
                knee.localRotation = Quaternion.Slerp(knee0, kneeTo, w);
                if (ankle != null) ankle.rotation = Quaternion.Slerp(ankle0, footRot, w);
            }

            /// <summary>
            /// Like Leg for the shoulder and elbow, solved in the upper body's frame; there is no
            /// wrist step.
            /// </summary>
            private static void Arm(Transform ub, Transform sh, Transform el, Vector3 hand, Vector3 pole, SwingProceduralRig.PoleMemory mem, float w)
            {
                Quaternion sh0 = sh.localRotation;
                Quaternion el0 = el.localRotation;
                Quaternion shTo, elTo;
                SwingProceduralRig.SolveIK(sh.localPosition * U, ub.InverseTransformPoint(hand) * U, ArmUpper, ArmLower, ub.InverseTransformDirection(pole), mem, out shTo, out elTo);
                sh.localRotation = Quaternion.Slerp(sh0, shTo, w);
                el.localRotation = Quaternion.Slerp(el0, elTo, w);
            }
        }

        // ─────────────────────────────────────────────────────────────────
        //  BIKE, BLANKET, BOAT
        // ─────────────────────────────────────────────────────────────────
        private sealed class Bike
        {
            /// <summary>
            /// Positions are in transform units and angles in degrees.
            /// </summary>
            public Transform root;
            public Transform wheelF;
            public Transform wheelR;
            public Transform crankT;
            public Vector3 pos;
            public float yaw;
            public float roll;
            public float spin;
            public float crank;
            public SwingBystanders.Civ rider;
            public RideAct act;
            public bool inUse;
            public bool falling;
            public bool righting;
            /// <summary>
            /// _lean is the smoothed riding lean; _rollTo, _rollV drive a fall, and _vel carries
            /// the bike forward as it falls.
            /// </summary>
            private float _lean;
            private float _rollTo;
            private float _rollV;
            private Vector3 _vel;

            /// <summary>
            /// A bike counts as upright under 12 degrees of roll when it is neither falling nor
            /// being righted.
            /// </summary>
            public bool Upright
            {
                get { return !falling && !righting && Mathf.Abs(roll) < 12f; }
            }

            /// <summary>
            /// Puts the bike in use under this rider at a transform-unit position and yaw in
            /// degrees, level, clearing any fall.
            /// </summary>
            public void Mount(SwingBystanders.Civ c, RideAct a, Vector3 at, float yawDeg)
            {
                inUse = true;
                rider = c;
                act = a;
                falling = righting = false;
                pos = at;
                yaw = yawDeg;
                roll = 0f;
                _lean = 0f;
                if (a != null) a.bike = this;
                root.gameObject.SetActive(true);
                Place();
            }

            /// <summary>
            /// Follows the rider: the bike takes his facing and position, leans from the turn rate
            /// and speed, and turns the wheels and cranks by the distance covered.
            /// </summary>
            public void Ride(SwingBystanders.Civ c, float dt)
            {
                float yawTo = c.facing * Mathf.Rad2Deg;
                // Turn rate in degrees per second from the heading change since last frame; zero
                // on a zero-length frame.
                float turnRate = dt > 0.0001f ? Mathf.DeltaAngle(yaw, yawTo) / dt : 0f;
                float speed = c.moveSpeed / U;
                yaw = yawTo;
                pos = c.pos / U;
                // Lean grows with turn rate × speed. At 30 degrees per second and speed 4, that is
                // −30 × 4 × 0.08 = −9.6 degrees, inside the ±10 clamp. Under 3 world units per
                // second the bike leans a fixed 6 degrees toward the rider's planted foot.
                float lean = c.moveSpeed < 3f ? 6f : Mathf.Clamp(-turnRate * speed * 0.08f, -10f, 10f);
                _lean = Mathf.Lerp(_lean, lean, 1f - Mathf.Exp(-dt * 4f));
                roll = _lean;
                // Rolling without slip: speed / WheelR radians per second, in degrees.
                spin = Mathf.Repeat(spin + speed / WheelR * Mathf.Rad2Deg * dt, 360f);
                // One crank turn per four transform units travelled.
                crank = Mathf.Repeat(crank + speed / 4f * 360f * dt, 360f);
                _vel = new Vector3(Mathf.Sin(yaw * Mathf.Deg2Rad), 0f, Mathf.Cos(yaw * Mathf.Deg2Rad)) * speed;
                Place();
            }

            /// <summary>
            /// Drops the rider and starts a fall toward 84 degrees on the side it already leans; a
            /// bike within half a degree of level picks a side at random.
            /// </summary>
            public void Fall()
            {
                rider = null;
                falling = true;
                righting = false;
                // The target lies past the Upright limit, so a fallen bike stays not upright until
                // righted.
                _rollTo = roll >= 0f ? 84f : -84f;
                if (Mathf.Abs(roll) < 0.5f) _rollTo = UnityEngine.Random.value < 0.5f ? 84f : -84f;
                _rollV = 0f;
            }

            /// <summary>
            /// Righting takes over from falling; called again while righting it does nothing.
            /// </summary>
            public void Right()
            {
                if (righting) return;
                righting = true;
                falling = false;
            }

            /// <summary>
            /// Moves a falling or righting bike; a bike just being ridden is placed by Ride
            /// instead.
            /// </summary>
            public void Tick(float dt)
            {
                if (!inUse || root == null) return;
                if (falling)
                {
                    // Roll accelerates at 380 degrees per second squared; from level it reaches 84
                    // in about √(2 × 84 / 380) ≈ 0.66 seconds.
                    _rollV += Mathf.Sign(_rollTo) * 380f * dt;
                    roll += _rollV * dt;
                    if (Mathf.Abs(roll) >= Mathf.Abs(_rollTo))
                    {
                        roll = _rollTo;
                        falling = false;
                    }
                    // The bike rolls on with its last riding velocity, which decays by e^(−3.5)
                    // per second.
                    pos += _vel * dt;
                    _vel *= Mathf.Exp(-3.5f * dt);
                    spin += _vel.magnitude / WheelR * Mathf.Rad2Deg * dt;
                    Place();
                    return;
                }
                // Righting brings roll back to zero at 160 degrees per second, about half a second
                // from 84.
                if (righting)
                {
                    roll = Mathf.MoveTowards(roll, 0f, dt * 160f);
                    if (Mathf.Abs(roll) < 0.01f) righting = false;
                    Place();
                }
            }

            /// <summary>
            /// Puts the bike on the ground at its position; a leaning bike is raised by 0.16 × |sin
            /// roll| so it does not sink into the ground as it tips.
            /// </summary>
            private void Place()
            {
                Vector3 at = pos;
                // Ground height is sampled in world units and turned back into transform units.
                at.y = SwingCityBoxes.StreetSurfaceHeightAt(at.x * U, at.z * U) / U + 0.16f * Mathf.Abs(Mathf.Sin(roll * Mathf.Deg2Rad));
                root.SetPositionAndRotation(at, Quaternion.Euler(0f, yaw, roll));
                wheelF.localRotation = Quaternion.Euler(spin, 0f, 0f);
                wheelR.localRotation = Quaternion.Euler(spin, 0f, 0f);
                crankT.localRotation = Quaternion.Euler(crank, 0f, 0f);
            }

            /// <summary>
            /// The bike's position is scaled to world units for the sight test.
            /// </summary>
            public bool Unseen()
            {
                return SwingBystanders.OutOfSight(pos * U, 1f);
            }

            /// <summary>
            /// Returns the bike to the pool, hidden and free.
            /// </summary>
            public void Away()
            {
                inUse = false;
                rider = null;
                act = null;
                falling = righting = false;
                if (root != null) root.gameObject.SetActive(false);
            }
        }

        private sealed class Blanket
        {
            /// <summary>
            /// laid means on the ground with sitters welcome; packing means still on the ground but
            /// taking nobody new.
            /// </summary>
            public Transform root;
            public bool laid;
            /// <summary>
            /// Set by a sitter leaving or by Sweep when its time is over; cleared by Lay and Fold.
            /// </summary>
            public bool packing;
            /// <summary>
            /// until is the time after which it is packed up; emptyT counts empty seconds for
            /// Sweep.
            /// </summary>
            public float until;
            public float emptyT;
            public float yaw;
            public Vector3 centre;
            public int spot = -1;
            public readonly SeatAct[] by = new SeatAct[3];

            /// <summary>
            /// The spot's x and z are the place, its y the yaw in radians; groundY gives the
            /// height.
            /// </summary>
            public void Lay(int si, Vector3 spotXYawZ, float groundY)
            {
                spot = si;
                laid = true;
                packing = false;
                emptyT = 0f;
                // The y of a picnic spot is read as the blanket's yaw.
                yaw = spotXYawZ.y;
                centre = new Vector3(spotXYawZ.x, groundY, spotXYawZ.z);
                root.SetPositionAndRotation(centre / U, Quaternion.Euler(0f, yaw * Mathf.Rad2Deg, 0f));
                root.gameObject.SetActive(true);
            }

            /// <summary>
            /// Returns the blanket to the pool and clears all three places without touching their
            /// acts.
            /// </summary>
            public void Fold()
            {
                laid = false;
                packing = false;
                spot = -1;
                for (int i = 0; i < 3; i++) by[i] = null;
                if (root != null) root.gameObject.SetActive(false);
            }

            /// <summary>
            /// World position of place k: its offset scaled by U and turned by the blanket yaw, at
            /// the centre's height.
            /// </summary>
            public Vector3 SeatAt(int k)
            {
                Vector3 local = PicnicSeat[k] * U;
                float cos = Mathf.Cos(yaw);
                float sin = Mathf.Sin(yaw);
                // Rotation by yaw with forward (sin, cos): local +z maps to world (sin, cos) and
                // local +x to (cos, −sin).
                return new Vector3(centre.x + local.x * cos + local.z * sin, centre.y, centre.z - local.x * sin + local.z * cos);
            }

            /// <summary>
            /// Counts places held by acts that are not gone.
            /// </summary>
            public int Occupied()
            {
                int n = 0;
                for (int i = 0; i < 3; i++)
                    if (by[i] != null && !by[i].gone) n++;
                return n;
            }

            /// <summary>
            /// Unseen when the centre and all four corners of the 1.8 by 2.2 cloth are out of
            /// sight.
            /// </summary>
            public bool Unseen()
            {
                if (!SwingBystanders.OutOfSight(centre, 1f)) return false;
                float cos = Mathf.Cos(yaw);
                float sin = Mathf.Sin(yaw);
                // Bits of i pick the corner: bit 0 sets x to ±0.9, bit 1 sets z to ±1.1.
                for (int i = 0; i < 4; i++)
                {
                    float x = (i & 1) == 0 ? -0.9f : 0.9f;
                    float z = (i & 2) == 0 ? -1.1f : 1.1f;
                    if (!SwingBystanders.OutOfSight(centre + new Vector3(x * cos + z * sin, 0f, -x * sin + z * cos) * U, 0.3f)) return false;
                }
                return true;
            }
        }

        private sealed class Boat
        {
            /// <summary>
            /// Boat state: p is the pond position in world units on x and z, yaw is in degrees,
            /// phase is the stroke from 0 to 1.
            /// </summary>
            public Transform root;
            public Transform oarL;
            public Transform oarR;
            /// <summary>
            /// p holds x and z as its x and y, in world units.
            /// </summary>
            public Vector2 p;
            public float yaw;
            public float speed;
            public float phase;
            public SwingBystanders.Civ rower;
            public RowAct act;
            public bool afloat;
            /// <summary>
            /// hold freezes the stroke while the rower aims.
            /// </summary>
            public bool hold;
            private Vector2 _goal;
            private float _goalT;
            private float _fleeT;

            /// <summary>
            /// Rower's root in the hull's frame; the oar points are mirrored around it.
            /// </summary>
            private static readonly Vector3 RowerAt = new Vector3(0f, -0.081f, -0.237f);

            /// <summary>
            /// Tests nine points in the pond: the keel at −9, 0 and 9 along the heading, and 6 to
            /// each side of each.
            /// </summary>
            public bool FitsAt(Vector2 at, float yawDeg)
            {
                Vector2 ahead = new Vector2(Mathf.Sin(yawDeg * Mathf.Deg2Rad), Mathf.Cos(yawDeg * Mathf.Deg2Rad));
                for (int i = -1; i <= 1; i++)
                {
                    Vector2 q = at + ahead * (i * 9f);
                    // (ahead.y, −ahead.x) is the right-hand side of the heading.
                    if (!SwingCentralPark.IsInPond(q.x, q.y) || !SwingCentralPark.IsInPond(q.x + ahead.y * 6f, q.y - ahead.x * 6f) || !SwingCentralPark.IsInPond(q.x - ahead.y * 6f, q.y + ahead.x * 6f)) return false;
                }
                return true;
            }

            /// <summary>
            /// Puts the boat on the water at rest with a random stroke phase.
            /// </summary>
            public void Launch(Vector2 at, float yawDeg)
            {
                afloat = true;
                p = at;
                yaw = yawDeg;
                speed = 0f;
                phase = UnityEngine.Random.value;
                _goalT = 0f;
                _fleeT = 0f;
                root.gameObject.SetActive(true);
                Place(0f);
            }

            /// <summary>
            /// Four seconds of hard rowing away from any alarm.
            /// </summary>
            public void Flee()
            {
                _fleeT = 4f;
            }

            /// <summary>
            /// Places the hull first so the seat point matches this frame's bob, then returns it in
            /// transform units.
            /// </summary>
            public Vector3 RowerRoot()
            {
                Place(Time.time);
                return root.TransformPoint(RowerAt);
            }

            /// <summary>
            /// With a rower, the stroke phase advances, the boat picks goals across the pond or
            /// flees an alarm, pulls on each drive and turns toward the goal. Without one it coasts
            /// to a stop. Any step that would take the bow or middle out of the pond is refused and
            /// the boat turns instead.
            /// </summary>
            public void Tick(float dt, float t)
            {
                if (!afloat || root == null) return;
                bool rowing = rower != null;
                if (rowing)
                {
                    _fleeT -= dt;
                    bool fleeing = _fleeT > 0f;
                    // A stroke lasts about 2.4 seconds (1 / 0.42), and under 1.3 seconds when
                    // fleeing.
                    if (!hold) phase = Mathf.Repeat(phase + dt * (fleeing ? 0.78f : 0.42f), 1f);
                    _goalT -= dt;
                    Vector3 alarm;
                    // While fleeing, the goal is pushed 120 units straight away from the alarm and
                    // renewed each second.
                    if (fleeing && SwingBystanders.Alerted(out alarm))
                    {
                        Vector2 away = p - new Vector2(alarm.x, alarm.z);
                        _goal = p + (away.sqrMagnitude > 1f ? away.normalized : Vector2.up) * 120f;
                        _goalT = 1f;
                    }
                    else if (_goalT <= 0f || (_goal - p).sqrMagnitude < 324f)
                    {
                        // New goals every 25 to 55 seconds, or once within 18 units (324 squared);
                        // up to six draws try to keep it more than 120 units from the quay.
                        _goalT = 25f + UnityEngine.Random.value * 30f;
                        for (int i = 0; i < 6; i++)
                        {
                            _goal = SwingCentralPark.PondPoint(UnityEngine.Random.value, 0.2f + UnityEngine.Random.value * 0.75f);
                            // Without a quay the first draw is kept.
                            if (!SwingCentralPark.HasQuay) break;
                            if ((_goal - SwingCentralPark.Quay).sqrMagnitude > 14400f) break;
                        }
                    }
                    // Pull only during the drive; averaged over a stroke, 1.1 × 0.45 ≈ 0.5, which
                    // against the 0.55 drag settles near 0.9.
                    float pull = phase < 0.45f && !hold ? (fleeing ? 1.9f : 1.1f) : 0f;
                    // Speed never goes below zero.
                    speed = Mathf.Max(0f, speed + (pull - 0.55f * speed) * dt);
                    Vector2 toGoal = _goal - p;
                    float goalYaw = Mathf.Atan2(toGoal.x, toGoal.y) * Mathf.Rad2Deg;
                    // Turning is limited to 11 degrees per second, 22 when fleeing.
                    yaw = Mathf.MoveTowardsAngle(yaw, goalYaw, dt * (fleeing ? 22f : 11f));
                }
                else
                {
                    // Coasting loses speed by e^(−0.35) per second.
                    speed *= Mathf.Exp(-0.35f * dt);
                }
                Vector2 ahead = new Vector2(Mathf.Sin(yaw * Mathf.Deg2Rad), Mathf.Cos(yaw * Mathf.Deg2Rad));
                // Next position in world units, with a bow point 9 units ahead.
                Vector2 next = p + ahead * speed * U * dt;
                Vector2 bow = next + ahead * 9f;
                // Both the bow and the new middle must be in the pond for the boat to move.
                if (SwingCentralPark.IsInPond(bow.x, bow.y) && SwingCentralPark.IsInPond(next.x, next.y))
                {
                    p = next;
                }
                else
                {
                    // A blocked boat turns 35 degrees per second and loses a tenth of its speed
                    // each frame until it has room.
                    yaw += 35f * dt;
                    speed *= 0.9f;
                }
                Place(t);
                Oars(rowing);
            }

            /// <summary>
            /// Sits the hull at the water line in transform units with a small bob and roll over
            /// time, and a pitch that follows the stroke while someone rows.
            /// </summary>
            private void Place(float t)
            {
                // The bob and roll use the position as a phase offset, so two boats do not bob in
                // step.
                float y = SwingCentralPark.PondWaterY / U + 0.012f * Mathf.Sin(t * 1.3f + p.x);
                // Pitch of ±1.2 degrees with the stroke, only while rowed.
                float pitch = rower != null ? 1.2f * Mathf.Sin(phase * Mathf.PI * 2f) : 0f;
                root.SetPositionAndRotation(new Vector3(p.x / U, y, p.y / U), Quaternion.Euler(pitch, yaw, 0.9f * Mathf.Sin(t * 0.9f + p.y)));
            }

            /// <summary>
            /// Oars rest along the hull when unmanned. When rowed each oar sits on its oarlock and
            /// points away from the rower's grip, following the same Stroke his hands follow.
            /// </summary>
            private void Oars(bool rowing)
            {
                for (int i = 0; i < 2; i++)
                {
                    Transform oar = i == 0 ? oarL : oarR;
                    float side = i == 0 ? -1f : 1f;
                    if (!rowing)
                    {
                        // Resting oars lie almost straight along the hull.
                        oar.localPosition = new Vector3(side * 0.16f, 0.04f, -0.1f);
                        oar.localRotation = Quaternion.Euler(0f, side * 3f, 0f);
                    }
                    else
                    {
                        Vector3 hand, oarlock;
                        Stroke(phase, side, out hand, out oarlock, out _);
                        // Stroke works in the rower's frame, who faces the stern, so x and z are
                        // negated to bring grip and oarlock into the hull's frame.
                        Vector3 grip = new Vector3(-hand.x, hand.y, -hand.z) + RowerAt;
                        Vector3 pin = new Vector3(-oarlock.x, oarlock.y, -oarlock.z) + RowerAt;
                        Vector3 shaft = pin - grip;
                        oar.localPosition = pin;
                        oar.localRotation = Quaternion.LookRotation(shaft.normalized, Vector3.up);
                    }
                }
            }

            /// <summary>
            /// Unseen when the middle and both ends of the hull, 7.5 units fore and aft, are out of
            /// sight.
            /// </summary>
            public bool Unseen()
            {
                Vector3 mid = new Vector3(p.x, SwingCentralPark.PondWaterY, p.y);
                Vector3 half = new Vector3(Mathf.Sin(yaw * Mathf.Deg2Rad), 0f, Mathf.Cos(yaw * Mathf.Deg2Rad)) * 7.5f;
                return SwingBystanders.OutOfSight(mid, 1.2f) && SwingBystanders.OutOfSight(mid + half, 0.6f) && SwingBystanders.OutOfSight(mid - half, 0.6f);
            }

            /// <summary>
            /// Returns the boat to the pool, hidden, stopped and free of rower and act.
            /// </summary>
            public void Away()
            {
                afloat = false;
                rower = null;
                act = null;
                speed = 0f;
                if (root != null) root.gameObject.SetActive(false);
            }
        }
    }
}
