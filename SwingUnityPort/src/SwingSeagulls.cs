/*
 * Places gull flocks on a built waterfront and moves them each frame, with coast, rail and box
 * data read in metres. Update first finds the player's motor (and its gunner), then waits for
 * Shore to confirm a waterfront and re-read the coast whenever a new build appears. Each frame it
 * records the camera eye, forward and view-cone cosine that Seen, InCone and Heard rely on, so
 * those must not run before Update has set them. Every half second it runs the flock and
 * far-flight upkeep, then steps every flock. Placement goes through PlaceAt: site functions fill
 * the scratch lists _s and _y with seats and yaws, Commit copies them into the flock, and
 * AssignSlots hands them to its birds.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort {
    /// <summary>
    /// Seagulls on the waterfront: flocks that sit on the rail caps, the promenade paving,
    /// the piers, the bollards, the roofs and the water, placed along the coast that
    /// SwingWaterfront builds and steered through SwingAnimals.
    /// </summary>
    [DefaultExecutionOrder(1010)]
    public sealed partial class SwingSeagulls : MonoBehaviour, SwingAnimals.IFlock, SwingAnimals.IFlockDrawn, SwingAnimals.IFlockApart {
        /// <summary>
        /// Divisor that turns waterfront and city-box coordinates into the metres used here; a box
        /// top of 67.6 reads as 10 m.
        /// </summary>
        private const float U = 6.76f;
        const int SitFlocks = 9;
        const float Range = 240f;
        const float RetireAt = 340f;
        const float SpawnMin = 14f;
        const float SpawnMax = 220f;
        const float ViewMax = 250f;
        const float Inland = 70f;          // metres from the coast a waterfront box can stand
        const float RaftMin = 12f, RaftMax = 120f;
        const float ScareNear = 8f;
        const float ScareFast = 20f;
        const float ScareShot = 70f;

        // ------------------------------------------------------------------ species
        const float Cruise = 9.5f, MinSpeed = 4.5f, MaxSpeed = 15f, MaxAccel = 12f;
        /// <summary>
        /// These also act as plain numbers: GapGround (0.9) is a random threshold in PickKind,
        /// PickLand and the rail yaws, and the least normal.y in Ground. GapWater (1.5) is the roof
        /// clearance in Floor and the upper bound of the rail step factor.
        /// </summary>
        const float GapRail = 0.62f, GapGround = 0.9f, GapWater = 1.5f;

        // ------------------------------------------------------------------ world ---
        static SwingSeagulls _instance;
        Stack<Bird>[] _spare;             // freed birds, by species
        Species[] _sp;
        SwingPlayerMotor _motor;
        SwingGunner _gunner;
        /// <summary>
        /// Last ShotCount read from the gunner; a change between frames counts as a shot.
        /// </summary>
        int _shots;
        /// <summary>
        /// Time of the next Manage and FarKeep pass, kept on a half-second cadence.
        /// </summary>
        float _nextCheck;
        float _showAt;
        Material _mat;
        Material _featherMat;

        // what is looking this frame
        Vector3 _eye, _fwd;
        /// <summary>
        /// Set each frame once a camera is found; Seen and Heard answer false until then.
        /// </summary>
        bool _viewOk;
        int _spawned;
        int _failed;

        // ------------------------------------------------------------------ the shore -
        int _n;
        Vector2[] _coast, _rail, _out;    // stand, rail stock, seaward normal - in metres
        /// <summary>
        /// Length in metres from rail point i to i+1, wrapping at the end; Advance walks along
        /// these.
        /// </summary>
        float[] _railLen;
        float _promTop;                   // paving, m up
        float _railTop;                   // rail cap, m up
        /// <summary>
        /// Earliest time Front may re-read the city boxes.
        /// </summary>
        float _frontAt;
        int _pi;

        // ------------------------------------------------------------------ the bed -
        static int _perchIds;
        float _bed = SwingWaterAtlasBoard.BedAtCitySurveyEyes;
        float _bedSent = SwingWaterAtlasBoard.BedNever;
        Vector3 _bedAt;
        bool _bedHas;
        static float _otherLevel;
        static Vector3 _otherAt;
        static SwingBodyPlan[] _plans;

        // ------------------------------------------------------------------ the far flight --
        const int FarTarget = 12;
        const float FarNear = 215f;
        const float FarMax = 950f;
        const float FarSpeed = 9f;
        /// <summary>
        /// Set while far birds follow a replay, so FarUnreplay runs once when live play resumes.
        /// </summary>
        bool _farReplayed;
        Material _cardMat;
        Texture2D _cardTex;
        MaterialPropertyBlock _cardFly, _cardSit;
        bool _cardFailed;
        float _farFlightAt;

        // ================================================================ lifecycle ======

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot() {
            // Creates a single instance after the scene loads, unless one is already present.
            if (Object.FindFirstObjectByType<SwingSeagulls>() != null) return;
            new GameObject("SwingSeagulls").AddComponent<SwingSeagulls>();
        }

        /// <summary>
        /// Runs before scenes load, so statics left from a previous play session start fresh.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() {
            _perches.Clear(); _perchIds = 0; _instance = null; _otherFrame = -10; _otherLevel = 0f;
        }

        /// <summary>
        /// The latest enabled instance becomes _instance and is registered with SwingAnimals.
        /// </summary>
        void OnEnable() { _instance = this; SwingAnimals.Flock(this); }
        void OnDisable() {
            // Clears _instance only if it still points here, so a second instance being disabled
            // does not drop the active one.
            if (_instance == this) _instance = null;
            SwingAnimals.Unflock(this);
        }

        // ================================================================ the world ======

        void Update() {
            // Nothing runs until a player motor exists; the gunner is looked up on the same object
            // once.
            if (_motor == null) {
                _motor = Object.FindFirstObjectByType<SwingPlayerMotor>();
                if (_motor == null) return;
                _gunner = _motor.GetComponent<SwingGunner>();
            }
            // Shore both gates the update and rebuilds the coast data when the waterfront is
            // rebuilt.
            if (!Shore()) return;

            // In the space map there are no local flocks at all.
            if (SwingSpace.SpaceMap) {
                for (int i = _flocks.Count - 1; i >= 0; i--) Retire(i);
                for (int k = _far.Count - 1; k >= 0; k--) FarRemove(k);
                return;
            }
            Camera cam = Camera.main;
            if (cam == null) return;

            // Caps the step at 0.05 s, so a 0.3 s hitch moves flocks as one 0.05 s step.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            Vector3 player = _motor.transform.position;
            Vector3 vel = _motor.Velocity;

            bool shot = false;
            // Any change of the counter counts as a shot, except a change from 0 to a value of 0
            // or less.
            if (_gunner != null && _gunner.ShotCount != _shots) { shot = _shots != 0 || _gunner.ShotCount > 0; _shots = _gunner.ShotCount; }

            _eye = cam.transform.position;
            _fwd = cam.transform.forward;
            _viewOk = true;
            // Half the vertical FOV is widened by the aspect (at least 1), padded by 4° and capped
            // at 80°. With FOV 60 at 16:9, that is 30 × 1.778 + 4 ≈ 57.3°, giving a cosine near
            // 0.54.
            _cosHalf = Mathf.Cos(Mathf.Min(80f, cam.fieldOfView * 0.5f * Mathf.Max(1f, cam.aspect) + 4f) * Mathf.Deg2Rad);

            if (shot) ShotAtSea();
            // Upkeep waits until the city has more than 50 boxes.
            if (Time.time >= _nextCheck && SwingCityBoxes.Boxes.Count > 50) {
                _nextCheck = Time.time + 0.5f;
                Manage(player);
                FarKeep(player);
            }

            for (int i = 0; i < _flocks.Count; i++) Step(_flocks[i], player, vel, shot, dt);
            // During replay, far birds take their pose from the replay clock instead of being
            // stepped.
            if (SwingReplay.Replaying) FarReplay(SwingReplay.PoseTime);
            else {
                if (_farReplayed) FarUnreplay();
                FarStep(player, dt);
            }
            Bed(dt);
        }

        /// <summary>True while a waterfront is built. On a new build every flock is retired
        /// and the coast, rail and seaward normals are re-read in metres.</summary>
        bool Shore() {
            // No coast, no shoreline or no build yet means nothing to sit on.
            if (!SwingShoreline.Ready || SwingWaterfront.Builds == 0 || SwingWaterfront.Coast == null) return false;
            // The Builds counter marks a rebuild; the coast is re-read only once per build.
            if (_built == SwingWaterfront.Builds) return true;
            // Flocks store coast indices, so all are retired before the arrays are replaced.
            for (int i = _flocks.Count - 1; i >= 0; i--) Retire(i);
            for (int i = _far.Count - 1; i >= 0; i--) FarRemove(i);
            _built = SwingWaterfront.Builds;
            Vector2[] c = SwingWaterfront.Coast;
            _n = c.Length;
            _coast = new Vector2[_n];
            _rail = new Vector2[_n];
            _out = new Vector2[_n];
            _railLen = new float[_n];
            for (int i = 0; i < _n; i++) {
                _coast[i] = c[i] / U;
                _rail[i] = SwingWaterfront.RailAt(i) / U;
            }
            for (int i = 0; i < _n; i++) {
                // The tangent spans the neighbours i-1 to i+1, wrapping as a closed loop, and is
                // turned into a normal. If the neighbours coincide, the normal falls back to the
                // direction from the origin. It is flipped to face away from the origin. For a
                // point (100,0) with neighbours (100,-10) and (100,10): t = (0,20), o = (1,0).
                Vector2 t = _coast[(i + 1) % _n] - _coast[((i - 1) + _n) % _n];
                Vector2 o = t.sqrMagnitude > 1e-8f ? new Vector2(t.y, -t.x).normalized : _coast[i].normalized;
                if (Vector2.Dot(o, _coast[i]) < 0f) o = -o;
                _out[i] = o;
                // Rail segment lengths go from i to the next point, matching how Advance steps i
                // forward.
                _railLen[i] = Vector2.Distance(_rail[i], _rail[(i + 1) % _n]);
            }
            _promTop = SwingWaterfront.PromenadeTop;
            _railTop = SwingWaterfront.RailTop;
            _frontCount = -1;                                // read the boxes against the new set
            _frontAt = 0f;
            EnsureParts();
            Debug.Log("[SWING] gulls · the front: " + _n + " stretches of coast, the rail's top " +
                      _railTop.ToString("0.00") + " m up, " + SwingWaterfront.Piers.Count + " piers, " +
                      SwingWaterfront.BollardTops.Count + " bollards.");
            return true;
        }

        /// <summary>The nominal sea plane, in metres.</summary>
        static float SeaY => -2.0710058f;
        /// <summary>The sea surface at (x, z), in metres.</summary>
        static float Water(float x, float z) {
            return -2.0710058f + SwingOcean.HeightAt(x, z);
        }

        static Vector3 Flat(Vector3 v) { return new Vector3(v.x, 0f, v.z); }
        static float FlatSq(Vector3 v) { return v.x * v.x + v.z * v.z; }
        static Vector3 V3(Vector2 p, float y) { return new Vector3(p.x, y, p.y); }
        /// <summary>Degrees about Y.</summary>
        static float YawOf(Vector2 d) { return Mathf.Atan2(d.x, d.y) * Mathf.Rad2Deg; }
        /// <summary>The direction the wind blows from.</summary>
        static Vector2 WindFrom() {
            // SwingOcean.Wind is negated to get the source direction: Wind 0 gives (-1,0), a yaw
            // of -90°.
            float w = SwingOcean.Wind * Mathf.Deg2Rad;
            return new Vector2(-Mathf.Cos(w), -Mathf.Sin(w));
        }
        static float WindYaw() { return YawOf(WindFrom()); }

        Vector2 CoastAt(int i, float t) { return Vector2.Lerp(_coast[i], _coast[(i + 1) % _n], t); }
        Vector2 RailAt(int i, float t) { return Vector2.Lerp(_rail[i], _rail[(i + 1) % _n], t); }
        Vector2 OutAt(int i, float t) {
            // Blends the two neighbouring normals; if they nearly cancel, it keeps the normal of
            // point i.
            Vector2 v = Vector2.Lerp(_out[i], _out[(i + 1) % _n], t);
            return v.sqrMagnitude > 1e-6f ? v.normalized : _out[i];
        }

        /// <summary>The nearest coast vertex to here; dist is measured to the two segments
        /// either side of it.</summary>
        int CoastNear(float x, float z, out float dist) {
            // A linear scan finds the nearest vertex by squared distance. The exact distance is
            // then taken to both adjoining segments, which can be shorter than the vertex
            // distance.
            int best = 0;
            float bd = float.MaxValue;
            for (int i = 0; i < _n; i++) {
                float dx = _coast[i].x - x, dz = _coast[i].y - z;
                float d = dx * dx + dz * dz;
                if (d < bd) { bd = d; best = i; }
            }
            Vector2 p = new Vector2(x, z);
            dist = Mathf.Min(SegDist(p, _coast[(best - 1 + _n) % _n], _coast[best]),
                             SegDist(p, _coast[best], _coast[(best + 1) % _n]));
            return best;
        }

        static float SegDist(Vector2 p, Vector2 a, Vector2 b) {
            Vector2 ab = b - a;
            // Clamps the projection to the segment; a zero-length segment gives t = 0 and the
            // distance to a.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
            return (p - (a + ab * t)).magnitude;
        }

        static float DistToSegment(Vector3 p, Vector3 a, Vector3 b) {
            Vector3 ab = b - a;
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
            return (p - (a + ab * t)).magnitude;
        }

        /// <summary>Walk d metres along the railing from (i, t), across as many stretches
        /// as it takes.</summary>
        Vector2 Advance(ref int i, ref float t, float d) {
            // Capped at 64 segments, so a huge d cannot loop forever; distance left after the cap
            // is dropped. Example: len 10, t 0.5, d 7 uses up 5, moves to the next point with 2
            // left, and on a 4 m segment ends at t 0.5.
            for (int n = 0; d > 0f && n < 64; n++) {
                // The floor of 1e-4 keeps zero-length segments from dividing by zero.
                float len = Mathf.Max(_railLen[i], 1e-4f);
                float left = (1f - t) * len;
                if (d < left) { t += d / len; d = 0f; break; }
                d -= left; t = 0f; i = (i + 1) % _n;
            }
            return RailAt(i, t);
        }

        /// <summary>How much of the coast (metres) is within r of p; a stretch with one end
        /// inside counts half.</summary>
        float CoastWithin(Vector3 p, float r) {
            // A segment that passes through the circle with both ends outside adds nothing.
            float len = 0f, r2 = r * r;
            for (int i = 0; i < _n; i++) {
                Vector2 a = _coast[i], b = _coast[(i + 1) % _n];
                float da = (a.x - p.x) * (a.x - p.x) + (a.y - p.z) * (a.y - p.z);
                float db = (b.x - p.x) * (b.x - p.x) + (b.y - p.z) * (b.y - p.z);
                if (da < r2 && db < r2) len += Vector2.Distance(a, b);
                else if (da < r2 || db < r2) len += Vector2.Distance(a, b) * 0.5f;
            }
            return len;
        }

        /// <summary>A random coast vertex within the band round p, kept inside the view cone
        /// when one is given. The nearer of two random picks.</summary>
        int CoastPick(Vector3 around, float minD, float maxD, float cone, float pad) {
            // Lowers the inner band by pad, so vertices short of minD still qualify. With minD 14
            // and pad 25, the lower bound is 0. The site's own SiteOk applies the exact band
            // later.
            _pick.Clear();
            float down = Mathf.Max(0f, minD - pad);
            float dn2 = down * down, up2 = maxD * maxD;
            for (int i = 0; i < _n; i++) {
                float dx = _coast[i].x - around.x, dz = _coast[i].y - around.z;
                float d2 = dx * dx + dz * dz;
                if (d2 < dn2 || d2 > up2) continue;
                // A cone below -1.5 means no view test; PlaceAt passes -2 on its later passes.
                if (cone > -1.5f && !InCone(new Vector3(_coast[i].x, _promTop, _coast[i].y), cone)) continue;
                _pick.Add(i);
            }
            if (_pick.Count == 0) return -1;
            int a = _pick[Random.Range(0, _pick.Count)], b = _pick[Random.Range(0, _pick.Count)];
            Vector2 p = new Vector2(around.x, around.z);
            // Taking the nearer of two random picks biases choices towards the centre point.
            return (_coast[a] - p).sqrMagnitude <= (_coast[b] - p).sqrMagnitude ? a : b;
        }

        /// <summary>Which city boxes stand on the waterfront: big and tall enough, near the
        /// edge of the city and within Inland of the coast.</summary>
        void Front() {
            IReadOnlyList<SwingCityBoxes.Box> boxes = SwingCityBoxes.Boxes;
            // Re-reads only when the box count has changed, and at most every 5 s; Shore sets the
            // count to -1 to force a read.
            if (_frontCount == boxes.Count || Time.time < _frontAt) return;
            _frontCount = boxes.Count;
            _frontAt = Time.time + 5f;
            _front.Clear();
            // Half-extents of the inner rectangle, converted to metres to match the boxes.
            SwingShoreline.InnerRect(out float hw, out float hd);
            hw /= U; hd /= U;
            for (int i = 0; i < boxes.Count; i++) {
                SwingCityBoxes.Box b = boxes[i];
                float top = b.top / U;
                // Keeps only real buildings 5–260 m tall with a footprint of at least 5 m each
                // way.
                if (b.floorOnly || top < 5f || top > 260f) continue;
                if (b.w / U < 5f || b.d / U < 5f) continue;
                float half = 0.5f * Mathf.Max(b.w, b.d) / U;
                // Skips boxes deep inside the rectangle. With hw = hd = 500, a box at x 100, z 0
                // and half-size 10 gives min(400, 500) = 400 > 80, so it is skipped.
                if (Mathf.Min(hw - Mathf.Abs(b.x / U), hd - Mathf.Abs(b.z / U)) > Inland + half) continue;
                CoastNear(b.x / U, b.z / U, out float dist);
                // The final test compares the box edge, not its centre, against the coast.
                if (dist - 0.5f * Mathf.Max(b.w, b.d) / U < Inland) _front.Add(i);
            }
        }

        // ============================================================== flocks ======

        bool Seen(Vector3 at) {
            if (!_viewOk) return false;
            Vector3 d = at - _eye;
            float dist = d.magnitude;
            // Visible means within 280 m, more than 1 m away and inside the camera cone.
            return dist < ViewMax + 30f && dist > 1f && Vector3.Dot(d / dist, _fwd) > _cosHalf;
        }

        bool InCone(Vector3 p, float cone) {
            Vector3 d = p - _eye;
            float dist = d.magnitude;
            // Unlike Seen, this takes an explicit cosine and has no range limit.
            return dist > 1f && Vector3.Dot(d / dist, _fwd) > cone;
        }

        /// <summary>Heard: within range, in view unless close, and with nothing but glass or
        /// the player in the way.</summary>
        bool Heard(Vector3 at, float range, float close) {
            if (!_viewOk) return false;
            Vector3 d = at - _eye;
            float dist = d.magnitude;
            if (dist > range) return false;
            // Within close, a bird is heard even when outside the view cone.
            if (dist > close && Vector3.Dot(d / Mathf.Max(dist, 1e-3f), _fwd) < _cosHalf) return false;
            // Aims 0.4 m above the bird and stops 0.8 m short of it; hits past the _los buffer's
            // size are not returned.
            Vector3 t = at + Vector3.up * 0.4f - _eye;
            float td = t.magnitude;
            if (td < 1f) return true;
            int n = Physics.RaycastNonAlloc(_eye, t / td, _los, td - 0.8f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++) {
                Collider col = _los[i].collider;
                if (col == null) continue;
                // Glass and the player's own body do not block; any other hit does.
                if (col.GetComponentInParent<SwingApartmentGlass>() != null) continue;
                if (col.attachedRigidbody != null && col.attachedRigidbody.GetComponent<SwingPlayerMotor>() != null) continue;
                return false;
            }
            return true;
        }

        static Vector3 Centre(Flock f) {
            Vector3 c = Vector3.zero;
            for (int i = 0; i < f.birds.Count; i++) c += f.birds[i].pos;
            // An empty flock reports its patch as its centre.
            return f.birds.Count > 0 ? c / f.birds.Count : f.patch;
        }

        /// <summary>Centre of a Vector3 list.</summary>
        static Vector3 Centroid(List<Vector3> s) {
            Vector3 c = Vector3.zero;
            for (int i = 0; i < s.Count; i++) c += s[i];
            return s.Count > 0 ? c / s.Count : c;
        }

        /// <summary>Squared distance from p to the nearest bird.</summary>
        static float NearestSq(Flock f, Vector3 p) {
            float d = float.MaxValue;
            for (int i = 0; i < f.birds.Count; i++) { float q = (f.birds[i].pos - p).sqrMagnitude; if (q < d) d = q; }
            return d;
        }

        static bool Sits(Flock f) { return (f.state == State.Perched || f.state == State.Float) && !f.wander; }

        /// <summary>Where a sitting bird stands or floats.</summary>
        Vector3 Seat(Bird b) {
            Species sp = _sp[b.sp];
            // Floating birds ride the local wave height plus a size-scaled float offset; others
            // stand on the slot.
            if (b.wet) return new Vector3(b.slot.x, Water(b.slot.x, b.slot.z) + sp.floatH * b.size, b.slot.z);
            return b.slot + Vector3.up * (sp.standH * b.size);
        }

        /// <summary>Is p, in the horizontal, within r of any OTHER flock that is sitting or
        /// heading to land.</summary>
        bool Taken(Flock self, Vector3 p, float r) {
            float r2 = r * r;
            for (int i = 0; i < _flocks.Count; i++) {
                Flock o = _flocks[i];
                // Only flocks that are sitting, heading to a destination or landing claim space;
                // wanderers and kiting flocks never do. The test is horizontal, against each
                // flock's patch.
                if (o == self || o.wander || o.state == State.Kite || o.toKite) continue;
                if (!(o.state == State.Perched || o.state == State.Float || o.hasDest || o.state == State.Land)) continue;
                if (FlatSq(o.patch - p) < r2) return true;
            }
            return false;
        }

        /// <summary>Is another flock roosting on box?</summary>
        bool Hosted(int box, Flock self) {
            for (int i = 0; i < _flocks.Count; i++)
                if (_flocks[i] != self && _flocks[i].site == Site.Roof && _flocks[i].box == box) return true;
            return false;
        }

        /// <summary>Distance band, player clearance and occupancy of a candidate site.</summary>
        bool SiteOk(Flock f, Vector3 centre, Vector3 around, Vector3 player, float minD, float maxD, float clear, float room) {
            float dist = Flat(centre - around).magnitude;
            if (dist < minD || dist > maxD) return false;
            // The site must also keep the player clear, and lie within ViewMax + 10 of them.
            if (Flat(centre - player).magnitude < clear || Flat(centre - player).magnitude > ViewMax + 10f) return false;
            return !Taken(f, centre, room);
        }

        // -------------------------------------------------------------- commit -----

        void Commit(Flock f, Site kind, int coast, Vector3 centre, float radius, Vector3 outward) {
            // Needs at least one seat in _s, since the first and last seats become a and b. The
            // roof list is gathered around the centre alone, and every earlier anchor, box, pier
            // and perch is cleared.
            f.slots.Clear(); f.slotYaws.Clear();
            for (int i = 0; i < _s.Count; i++) { f.slots.Add(_s[i]); f.slotYaws.Add(_y[i]); }
            f.site = kind;
            f.coast = coast;
            f.patch = centre;
            f.patchR = radius;
            f.outward = outward;
            f.box = -1; f.pier = -1; f.perch = -1;
            f.anchor = null;
            f.local.Clear();
            f.a = _s[0];
            f.b = _s[_s.Count - 1];
            Roofs(f, centre, centre);
            AssignSlots(f);
        }

        /// <summary>Birds to slots by index; any bird beyond the slot count sits spread out
        /// around its slot.</summary>
        void AssignSlots(Flock f) {
            int n = f.slots.Count;
            // With no slots, the birds keep whatever slots they had.
            if (n == 0) return;
            for (int i = 0; i < f.birds.Count; i++) {
                Bird b = f.birds[i];
                int k = i % n;
                // Extra birds reuse slot i % n and are pushed aside: with 5 slots, bird 7 takes
                // slot 2 plus an offset.
                b.slot = f.slots[k] + (i >= n ? Spare(i, f.site) : Vector3.zero);
                b.slotYaw = f.slotYaws[k];
                b.wet = f.site == Site.Water;
            }
        }

        static Vector3 Spare(int i, Site s) {
            // Steps 2.39996 rad per bird on a ring of gap × 1, 1.5 or 2 by i % 3. Bird 5 on the
            // ground: angle 12.0 rad, radius 0.9 × 2 = 1.8 m.
            float a = i * 2.39996f, r = (s == Site.Water ? GapWater : GapGround) * (1f + (i % 3) * 0.5f);
            return new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r;
        }

        // -------------------------------------------------------------- roofs ------

        /// <summary>The boxes near the segment between the two points, kept for the roof
        /// reads.</summary>
        void Roofs(Flock f, Vector3 a, Vector3 b) {
            f.roofs.Clear();
            IReadOnlyList<SwingCityBoxes.Box> boxes = SwingCityBoxes.Boxes;
            Vector3 p0 = Flat(a), p1 = Flat(b);
            for (int i = 0; i < boxes.Count; i++) {
                SwingCityBoxes.Box bx = boxes[i];
                // Skips floor-only boxes and boxes under 3 m, then keeps those within Inland plus
                // half their size of the segment.
                if (bx.floorOnly || bx.top / U < 3f) continue;
                float half = Inland + 0.5f * Mathf.Max(bx.w, bx.d) / U;
                if (DistToSegment(new Vector3(bx.x / U, 0f, bx.z / U), p0, p1) >= half) continue;
                f.roofs.Add(bx);
            }
            f.roofsAt = Flat((a + b) * 0.5f);
        }

        /// <summary>The top of the highest roof under (x, z), in metres - 0 off roof.</summary>
        static float RoofUnder(Flock f, float x, float z) {
            // Box bounds stay in world units, so the point is scaled back up by U. Strict bounds
            // mean a point on an edge counts as off the roof.
            float top = 0f, px = x * U, pz = z * U;
            for (int i = 0; i < f.roofs.Count; i++) {
                SwingCityBoxes.Box b = f.roofs[i];
                if (px > b.MinX && px < b.MaxX && pz > b.MinZ && pz < b.MaxZ && b.top / U > top) top = b.top / U;
            }
            return top;
        }

        /// <summary>The lowest a bird may be: above the roofs, and near the ground above the
        /// paving on land or the sea plane off it.</summary>
        float Floor(Flock f, Bird b) {
            // Above 6 m only roofs matter. Lower down, land adds paving + 1.5 and sea adds the sea
            // plane + 1.2. Over open sea at y 3 with no roof: stone 1.5 and water ≈ -0.87, giving
            // 1.5.
            float stone = RoofUnder(f, b.pos.x, b.pos.z) + GapWater;
            if (b.pos.y > 6f) return stone;
            float water = SwingOcean.IsLand(b.pos.x * U, b.pos.z * U)
                ? _promTop + GapWater : SeaY + 1.2f;
            return Mathf.Max(stone, water);
        }

        // ==================================================================================

        static float Dwell(Flock f) {
            // Seconds a flock stays put: water 60–200, perch 30–120, others 50–180.
            return f.site == Site.Water ? Random.Range(60f, 200f)
                : f.site == Site.Perch ? Random.Range(30f, RaftMax) : Random.Range(50f, 180f);
        }

        /// <summary>The kind of site for a new flock, from a random number.</summary>
        static Site PickKind(float r) {
            // Odds: water 30%, rail 28%, promenade 14%, pier 12%, bollards 6%, roof 10%.
            if (r < 0.30f) return Site.Water;
            if (r < 0.58f) return Site.Rail;
            if (r < 0.72f) return Site.Promenade;
            if (r < 0.84f) return Site.Pier;
            if (r < GapGround) return Site.Bollards;
            return Site.Roof;
        }

        /// <summary>A kind of site on land.</summary>
        static Site PickLand() {
            // Odds: rail 50%, promenade 22%, pier 18%, roof 10%.
            float r = Random.value;
            if (r < 0.50f) return Site.Rail;
            if (r < 0.72f) return Site.Promenade;
            return r < GapGround ? Site.Pier : Site.Roof;
        }

        /// <summary>How many birds a flock on this kind of site wants.</summary>
        static int WantFor(Site s) {
            switch (s) {
                // Integer Random.Range excludes its upper bound, so water flocks hold 8–30 birds.
                case Site.Water: return Random.Range(8, 31);
                // One rail flock in about eight is large (18–30); the rest hold 5–16. Bollards and
                // perches fall to 1–4.
                case Site.Rail: return Random.value < 0.12f ? Random.Range(18, 31) : Random.Range(5, 17);
                case Site.Promenade: return Random.Range(6, 21);
                case Site.Pier: return Random.Range(4, 15);
                case Site.Roof: return Random.Range(4, 13);
                default: return Random.Range(1, 5);
            }
        }

        /// <summary>Default the want, then up to five tries around a point; the view cone only
        /// holds for the first three.</summary>
        bool PlaceAt(Flock f, Site kind, Vector3 around, Vector3 player, float minD, float maxD, float cone, float clear, int want) {
            if (want <= 0) want = WantFor(kind);
            f.want = want;
            // Coast-based kinds get five tries; the others stop after a second failure.
            for (int pass = 0; pass < 5; pass++) {
                float c = pass < 3 ? cone : -2f;
                bool ok;
                switch (kind) {
                    case Site.Pier: case Site.Bollards:
                        ok = PierSite(f, kind == Site.Bollards, around, player, minD, maxD, c, clear, want);
                        break;
                    case Site.Roof:
                        ok = RoofSite(f, around, player, minD, maxD, c, clear, want);
                        break;
                    case Site.Perch:
                        ok = PerchSite(f, around, player, minD, maxD, clear, want);
                        break;
                    default:                                          // rail / promenade / water use the coast
                        // Here box holds a coast vertex index. Water rafts may start up to 120 m
                        // inside minD, other kinds up to 25 m.
                        int box = CoastPick(around, minD, maxD, c, kind == Site.Water ? RaftMax : 25f);
                        if (box < 0) { ok = false; break; }
                        float t = Random.value;
                        ok = kind == Site.Promenade ? PromSite(f, box, t, want, around, player, minD, maxD, clear)
                            : kind == Site.Rail ? RailSite(f, box, t, want, around, player, minD, maxD, clear)
                            : WaterSite(f, box, t, want, around, player, minD, maxD, clear, false, default);
                        break;
                }
                if (ok) return true;
                if (kind != Site.Rail && kind != Site.Promenade && kind != Site.Water && pass >= 1) break;
            }
            return false;
        }

        // ----------------------------------------------------------------- the sites .....

        /// <summary>Gulls strung along the rail cap, mostly facing the wind.</summary>
        bool RailSite(Flock f, int i, float t, int want, Vector3 around, Vector3 player, float minD, float maxD, float clear) {
            // A flock already holding birds must seat exactly those; an empty one seats its want.
            int have = f.birds.Count > 0 ? f.birds.Count : want;
            _s.Clear(); _y.Clear();
            float wind = WindYaw(), yOut = YawOf(_out[i]);
            int bi = i;
            float bt = t;
            Vector2 p = RailAt(bi, bt);
            // Walks at most twice the wanted number of steps. A seat is kept only where the player
            // is clear, nothing is built above and the rail stands.
            for (int n = 0; n < have * 2 && _s.Count < have; n++) {
                Vector3 q = V3(p, _railTop);
                if (Flat(q - player).magnitude >= clear && RailClear(q) && SwingWaterfront.RailStands(q)) {
                    _s.Add(q);
                    float r = Random.value;
                    // About 68% face into the wind (±20°), 22% face seaward (±30°) and the rest
                    // face anywhere.
                    _y.Add(r < 0.68f ? wind + Random.Range(-20f, 20f)
                        : r < GapGround ? yOut + Random.Range(-30f, 30f) : Random.Range(0f, 360f));
                }
                // Seats sit 0.62–0.93 m apart; one step in about eight is 2–4 times longer,
                // leaving gaps in the row.
                float step = GapRail * Random.Range(1f, GapWater) * (Random.value < 0.12f ? Random.Range(2f, 4f) : 1f);
                p = Advance(ref bi, ref bt, step);
            }
            // With birds on board the site has to take all of them.
            if (_s.Count < Mathf.Min(3, have) || (f.birds.Count > 0 && _s.Count < have)) return false;
            // The middle seat stands for the flock, which needs 12 m clear of other sitting
            // flocks.
            Vector3 centre = _s[_s.Count / 2];
            if (!SiteOk(f, centre, around, player, minD, maxD, clear, 12f)) return false;
            // The patch radius is half the span from the first seat to the last.
            Commit(f, Site.Rail, i, centre, Vector3.Distance(_s[0], _s[_s.Count - 1]) * 0.5f, V3(_out[i], 0f));
            return true;
        }

        // ------------------------------------------------------------- helpers ---

        /// <summary>Nothing built just above the rail cap.</summary>
        static bool RailClear(Vector3 q) {
            // Casts from 4 m above the cap down 3.9 m, stopping 0.1 m short so the cap itself is
            // not hit.
            return !Physics.Raycast(q + Vector3.up * 4f, Vector3.down, 3.9f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        }

        /// <summary>Flat paving under a point, at the promenade's height.</summary>
        bool Ground(Vector3 p, out Vector3 hit) {
            hit = p;
            // Casts from 3 m above the paving down 4 m, reaching 1 m below it.
            if (!Physics.Raycast(new Vector3(p.x, _promTop + 3f, p.z), Vector3.down, out RaycastHit h, 4f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                return false;
            // Accepts surfaces within about 26° of level that lie within 8 cm of the promenade
            // height.
            if (h.normal.y < GapGround || Mathf.Abs(h.point.y - _promTop) > 0.08f) return false;
            hit = h.point;
            return true;
        }

        bool Crowded(Vector3 p, float gap) {
            // Checks only seats already chosen in _s, horizontally, against gap squared.
            for (int i = 0; i < _s.Count; i++)
                if (FlatSq(_s[i] - p) < gap * gap) return true;
            return false;
        }
    }
}
