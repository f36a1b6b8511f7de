/*
 * Turns the laser beam's motion between frames into cuts on vehicles, other targets and anatomy
 * slices. Beam reads the beam at most once a frame and keeps the previous frame's eye and
 * direction. Bodies whose rough sphere lies clear of the swept fan are skipped; for the rest,
 * Follow interpolates the beam through sub-steps in the body's own space, and Step keeps a
 * per-body Track of when the line went on and off. A full pass hands the body to
 * SwingLaserTargets.Free through Free; a body the line touched but did not free gets a Job of
 * local planes from Queue. Work runs those jobs under a stopwatch budget, and Carve clips each
 * renderer's Carved mesh copy and caps the slab walls. Scorch and the carves record roots in
 * _carvedRoots, which Uncarve uses to put them back.
 */
using System.Collections.Generic;
using Swing;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Cutting what the laser sweeps across.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Every car, other target and anatomy slice the beam meets is read every frame, each against
    /// its own line between last frame's beam and this one, in the body's own space. A body the line
    /// passes clean across is freed along the plane between the two lines (<see cref="Free"/>).
    /// </para>
    /// <para>
    /// A body that is only entered is queued to be carved (<see cref="Queue"/>): a slab along the
    /// swept plane, and a rod along the beam while it is still on the body. The carves run under a
    /// time budget per frame (<see cref="BudgetMs"/>).
    /// </para>
    /// </remarks>
    public static class SwingLaserCarve
    {
        /// <summary>Per body state: where the line was on it last, and where it came on.</summary>
        private sealed class Track
        {
            /// <summary>
            /// True while the latest step's line runs through the body; cleared by Free and when
            /// the line leaves.
            /// </summary>
            public bool on;
            /// <summary>
            /// Set when the line was already on the body at first sight, with no earlier line to
            /// enter from; Step then judges the exit by StartedShare instead of by how far the line
            /// moved.
            /// </summary>
            public bool startOn;
            /// <summary>
            /// Start line, origin so and direction sd, in the body's local space: the last line off
            /// the body before it came on, or the first line if it came on already on it.
            /// </summary>
            public Vector3 so;
            public Vector3 sd;
            /// <summary>
            /// Point of the start line nearest the box centre; how far later lines' nearest points
            /// lie from it measures how far the beam travelled across.
            /// </summary>
            public Vector3 sq;
            /// <summary>
            /// Largest such distance reached while on the body; Step treats an exit much closer
            /// than this as a slot going back out the way it came.
            /// </summary>
            public float far;
            /// <summary>
            /// Line at the last step, in local space, and whether one exists; it carries over
            /// between frames so the next sweep starts where this one ended.
            /// </summary>
            public Vector3 lo; public Vector3 ld; public bool hasLast;

            /// <summary>Seconds. A track not met for half a second is dropped.</summary>
            public float seen;
            /// <summary>The sub-step the line of sight was last asked at.</summary>
            public int sightStep;
            /// <summary>
            /// Sight asks spent this frame, the cached answer, and the frame they belong to; the -1
            /// start makes the first Seen call reset them.
            /// </summary>
            public int sightAsks;
            public bool sightOk;
            public int sightFrame = -1;
            /// <summary>Which part of the target this track follows.</summary>
            public int part;
        }

        /// <summary>
        /// Tracks keyed by root and part, so several parts of one target keep separate on/off
        /// state; all are cleared whenever a read does not continue from the frame before.
        /// </summary>
        private static readonly Dictionary<(Transform t, int part), Track> _track = new Dictionary<(Transform t, int part), Track>(16);
        /// <summary>
        /// Scratch list of keys to drop, filled and emptied by Beam and Uncarve, because the
        /// dictionary cannot be changed while it is enumerated.
        /// </summary>
        private static readonly List<(Transform t, int part)> _goneKeys = new List<(Transform t, int part)>(8);
        /// <summary>Which bodies queued a carve this frame, so each queues at most one.</summary>
        private static readonly HashSet<Transform> _carvedNow = new HashSet<Transform>();

        /// <summary>
        /// Last two recorded poses per root, so a body's motion between frames can be interpolated
        /// along with the beam's; Beam prunes it once it passes 512 entries.
        /// </summary>
        private static readonly Dictionary<Transform, Pose> _pose = new Dictionary<Transform, Pose>(64);
        /// <summary>Roots already followed this frame.</summary>
        private static readonly HashSet<Transform> _seenRoots = new HashSet<Transform>();
        /// <summary>
        /// Reused lists that SwingLaserTargets fills on each read, so a read allocates no new list.
        /// </summary>
        private static readonly List<SwingTraffic.Car> _cars = new List<SwingTraffic.Car>(64);
        private static readonly List<SwingLaserTargets.Other> _others = new List<SwingLaserTargets.Other>(96);
        /// <summary>
        /// Scratch for pose keys to drop.
        /// </summary>
        private static readonly List<Transform> _gone = new List<Transform>(8);

        /// <summary>The frame the beam was last read on.</summary>
        private static int _frameLast = -9;

        /// <summary>How many line of sight checks one body may ask for in a frame.</summary>
        public static int SightAsks = 6;
        /// <summary>
        /// Pending carves, oldest first; Work takes from the front, puts an unfinished carve back
        /// at the front, and trims the list to the newest 400.
        /// </summary>
        private static readonly List<Job> _jobs = new List<Job>(32);

        /// <summary>Roots that have been carved or scorched, so <see cref="Uncarve"/> knows what to put back.</summary>
        private static readonly HashSet<Transform> _carvedRoots = new HashSet<Transform>();
        /// <summary>
        /// Matches destroyed transforms, so RemoveWhere can prune the carved roots with one shared
        /// delegate.
        /// </summary>
        private static readonly System.Predicate<Transform> _isGone = t => t == null;
        /// <summary>
        /// Scratch renderer lists for Scorch and Carve; each is cleared after use.
        /// </summary>
        private static readonly List<MeshRenderer> _rsBurn = new List<MeshRenderer>(64);
        private static readonly System.Collections.Generic.List<MeshRenderer> _rs = new System.Collections.Generic.List<MeshRenderer>(256);

        /// <summary>Off: the beam still frees bodies but queues no carves.</summary>
        public static bool On = true;
        /// <summary>Half the breadth of the slab and rod a carve cuts.</summary>
        public static float Radius = 0.0125f;
        /// <summary>Milliseconds a frame the queued carves may take.</summary>
        public static float BudgetMs = 3f;
        /// <summary>
        /// The sweep between two frames is split into steps no longer than <see cref="StepM"/> and no wider
        /// than <see cref="StepDeg"/>; a turn past <see cref="SnapDeg"/> restarts the line.
        /// </summary>
        public static float StepDeg = 0.4f, StepM = 0.1f, SnapDeg = 75f;
        /// <summary>The most steps one sweep is split into.</summary>
        public static int MaxSteps = 64;
        /// <summary>Off: a sweep is then always one step (<see cref="LastSteps"/> = 1).</summary>
        public static bool Fine = true;
        /// <summary>A line that came on already on a body and leaves having gone less than this share of the way across made a slot, not a cut.</summary>
        public static float StartedOnShare = 0.25f;

        /// <summary>The most steps any body's sweep took this frame.</summary>
        public static int LastSteps;

        /// <summary>
        /// Eye position and unit beam direction from the last frame the beam was taken on; a frame
        /// skipped by a snap leaves them unchanged, so the next frame still measures its turn from
        /// the older direction.
        /// </summary>
        private static Vector3 _eLast;

        private static Vector3 _dLast;

        /// <summary>Consecutive frames the beam turned past <see cref="SnapDeg"/>.</summary>
        private static int _snaps;

        /// <summary>One carve of one body, until it has been cut through all its renderers.</summary>
        private struct Job
        {
            /// <summary>
            /// The planes, e and axis are in root's local space; draws, when set, is where the
            /// renderers to cut are looked up instead of under root.
            /// </summary>
            public Transform root, draws;
            /// <summary>
            /// Local planes; a point where every plane's value is negative is removed. For a slab,
            /// the planes at slab and slab+1 are the two faces that walls are capped on.
            /// </summary>
            public Vector4[] planes;
            /// <summary>
            /// slab is the index of the first slab face, or -1 for a rod, which gets no walls; from
            /// is the renderer index to resume at.
            /// </summary>
            public int slab, from;
            /// <summary>
            /// e is on the slab's centre plane or is the rod's origin; axis is the slab's normal or
            /// the rod's direction, used by Cut to skip triangles far from the cut.
            /// </summary>
            public Vector3 e, axis;
            /// <summary>
            /// With mend, Carve registers the root for Uncarve on its first pass; Follow sets it
            /// when it was given neither a car nor a collider.
            /// </summary>
            public bool rod, mend;
        }

        /// <summary>A root's pose this frame and the frame before.</summary>
        private struct Pose
        {
            public Vector3 p;
            public Vector3 pp;
            public Quaternion r;
            public Quaternion pr;
            /// <summary>
            /// frame is when p and r were recorded, pframe when pp and pr were; pframe is -99 until
            /// a second pose exists.
            /// </summary>
            public int frame;
            public int pframe;
        }

        #region The beam

        /// <summary>Whether a ray from <paramref name="e"/> along <paramref name="dir"/> meets the root's local box within the laser's range.</summary>
        public static bool RayHits(Vector3 e, Vector3 dir, Transform root, Bounds local)
        {
            // A zero direction cannot be normalized.
            if (root == null || dir.sqrMagnitude < 1e-10f)
                return false;
            // Eye and direction move into the root's local space so the axis-aligned local box can
            // be tested directly.
            Vector3 o = root.InverseTransformPoint(e);
            Vector3 d = root.InverseTransformDirection(dir.normalized);
            return local.IntersectRay(new Ray(o, d), out float dist) && dist < SwingLaserEyes.Range;
        }

        /// <summary>
        /// Reads the beam from <paramref name="e"/> to <paramref name="p1"/> for this frame and returns how many bodies it freed;
        /// <paramref name="at"/> is where the first of them was cut.
        /// </summary>
        public static int Beam(Vector3 e, Vector3 p1, out Vector3 at)
        {
            // With no body freed, the caller keeps the beam's end point.
            at = p1;
            // While SwingNet.InRoom the beam cuts nothing, and forgetting the last frame makes the
            // next read start fresh.
            if (SwingNet.InRoom)
            {
                _frameLast = -9;
                return 0;
            }
            // A second read in the same frame is ignored, so each frame's sweep is taken once.
            int frame = Time.frameCount;
            if (_frameLast == frame)
                return 0;
            Vector3 dir = p1 - e;
            // An eye and end that coincide give no direction.
            if (dir.sqrMagnitude < 1e-08f)
                return 0;
            dir.Normalize();

            // The sweep continues from the stored beam only if that was read on the frame just
            // before; otherwise this read starts still, with no sweep.
            bool cont = _frameLast == frame - 1;
            Vector3 ePrev = cont ? _eLast : e;
            Vector3 dPrev = cont ? _dLast : dir;
            float turn = cont ? Vector3.Angle(dPrev, dir) : 0f;
            // A turn past SnapDeg is taken as a jump. The first two such frames in a row are
            // skipped without storing the new beam, and the third restarts the line from here.
            // Example: turns of 80, 80 and 80 degrees from the stored direction skip two frames
            // and restart on the third.
            if (turn > SnapDeg)
            {
                if (++_snaps <= 2)
                {
                    _frameLast = frame;
                    return 0;
                }
                cont = false;
                ePrev = e;
                dPrev = dir;
                turn = 0f;
            }
            // Any frame that gets this far ends a run of snaps.
            _snaps = 0;
            // Without a continuous sweep, every body's on/off history no longer applies and is
            // dropped.
            if (!cont)
                _track.Clear();
            _eLast = e;
            _dLast = dir;
            _frameLast = frame;

            // Under 0.05 degrees the beam counts as held still: the sweep is tested as the current
            // ray alone, and no fan plane is formed.
            bool held = turn < 0.05f;
            // Normal of the plane the beam direction turned in; Clear measures how far a body lies
            // off it.
            Vector3 fan = held ? Vector3.zero : Vector3.Cross(dPrev, dir).normalized;
            // How far the eye moved this frame; added to clearance radii so a moving eye does not
            // miss bodies beside the fan.
            float moved = (e - ePrev).magnitude;
            float now = Time.time;
            int freed = 0;
            LastSteps = 0;
            _seenRoots.Clear();
            _carvedNow.Clear();

            SwingLaserTargets.Vehicles(_cars);
            foreach (SwingTraffic.Car car in _cars)
            {
                // Boats, jets, inactive cars and the car being driven are not cut; _seenRoots
                // keeps a root listed twice from being followed twice.
                if (car == null || car.root == null || !car.root.gameObject.activeInHierarchy || car.boat != null || car.jet != null)
                    continue;
                if (SwingDriver.Active && SwingDriver.Instance != null && SwingDriver.Instance.Car == car)
                    continue;
                if (!_seenRoots.Add(car.root))
                    continue;
                // An untracked car whose rough sphere is clear of the sweep is not followed, but
                // its pose is still recorded, so that its motion from the frame before is known if
                // the beam reaches it later.
                if (!_track.ContainsKey((car.root, 0)) && Clear(car.root.position, Mathf.Max(car.kind.w, car.kind.l) / 6.76f + 1.5f + moved, e, dPrev, dir, cont, held, fan))
                    PoseOf(car.root, frame, out _, out _);
                else if (Follow(car.root, 0, SwingLaserTargets.BodyBox(car.root), null, car, null, ePrev, dPrev, e, dir, cont, held, fan, moved, frame, now, ref at, freed == 0, false, null, true))
                    freed++;
            }

            SwingLaserTargets.Others(_others);
            for (int i = 0; i < _others.Count; i++)
            {
                SwingLaserTargets.Other other = _others[i];
                if (other.root == null || !other.root.gameObject.activeInHierarchy)
                    continue;
                // A cheap distance cut before any pose work: bodies farther than the laser's range
                // plus their reach plus 60 are skipped.
                float reach = SwingLaserEyes.Range + other.reach + 60f;
                if ((other.root.position - e).sqrMagnitude > reach * reach)
                    continue;
                // Recording the pose first also gives how far the body moved since the last frame,
                // which widens its clearance sphere.
                float shift = PoseOf(other.root, frame, out Vector3 was, out _) ? (other.root.position - was).magnitude : 0f;
                if (!_track.ContainsKey((other.root, other.part)) && Clear(other.root.position, other.reach + moved + shift, e, dPrev, dir, cont, held, fan))
                    continue;
                // A target that SwingLaserTargets.OtherMay rejects loses its track, so it cannot
                // be freed on a line that began earlier.
                if (!SwingLaserTargets.OtherMay(other))
                    _track.Remove((other.root, other.part));
                else if (Follow(other.root, other.part, SwingLaserTargets.OtherBox(other), null, null, null, ePrev, dPrev, e, dir, cont, held, fan, moved, frame, now, ref at, freed == 0, other.sight, other.draws, other.carve))
                    freed++;
            }

            // The index is checked against the current count on each pass, so the loop stays in
            // range if the list shrinks while it runs.
            List<SwingAnatomySlice.SlicePiece> slices = SwingAnatomySlice.All;
            for (int i = slices.Count - 1; i >= 0; i--)
            {
                SwingAnatomySlice.SlicePiece slice = i < slices.Count ? slices[i] : null;
                // Slices below SmallestCut are skipped, as are ones with no usable collider mesh,
                // duplicates, and ones whose cut glow is under 0.2 seconds old, so a fresh piece
                // is not cut again at once.
                if (slice == null || slice.Smallest < SwingAnatomySlice.SmallestCut)
                    continue;
                MeshCollider mc = slice.GetComponent<MeshCollider>();
                if (mc == null || !mc.enabled || mc.sharedMesh == null || !_seenRoots.Add(slice.transform))
                    continue;
                SwingPlaneCut.CutGlow glow = slice.GetComponent<SwingPlaneCut.CutGlow>();
                if (glow != null && glow.Age < 0.2f)
                    continue;
                // Slices pass their bounding planes, so on/off is tested against the convex piece
                // rather than its mesh box.
                if (Follow(slice.transform, 0, mc.sharedMesh.bounds, slice.planes, null, mc, ePrev, dPrev, e, dir, cont, held, fan, moved, frame, now, ref at, freed == 0, false, null, true))
                    freed++;
            }

            // Tracks of destroyed or inactive bodies, or of bodies unseen for half a second, are
            // dropped after the loops, since the dictionary cannot change while it is enumerated.
            _goneKeys.Clear();
            foreach (KeyValuePair<(Transform t, int part), Track> kv in _track)
            {
                if (kv.Key.t == null || !kv.Key.t.gameObject.activeInHierarchy || now - kv.Value.seen > 0.5f)
                    _goneKeys.Add(kv.Key);
            }
            foreach ((Transform t, int part) key in _goneKeys)
                _track.Remove(key);

            // Poses are pruned only past 512 entries; then every entry not updated within the last
            // two frames goes.
            if (_pose.Count > 512)
            {
                _gone.Clear();
                foreach (KeyValuePair<Transform, Pose> kv in _pose)
                {
                    if (kv.Key == null || frame - kv.Value.frame > 2)
                        _gone.Add(kv.Key);
                }
                foreach (Transform t in _gone)
                    _pose.Remove(t);
            }
            // Destroyed roots are pruned from the carved set once it passes 64.
            if (_carvedRoots.Count > 64)
                _carvedRoots.RemoveWhere(_isGone);

            // Queued carves run at the end of each read, within BudgetMs.
            Work();
            return freed;
        }

        /// <summary>Records the root's pose for this frame; true, with the pose of the frame before, if that is recent enough.</summary>
        private static bool PoseOf(Transform root, int frame, out Vector3 p0, out Quaternion r0)
        {
            Vector3 p = root.position;
            Quaternion r = root.rotation;
            p0 = p;
            r0 = r;
            // On first sight only this frame's pose exists, and the pframe of -99 makes the age
            // check below fail.
            if (!_pose.TryGetValue(root, out Pose pose))
            {
                pose = new Pose { p = p, r = r, frame = frame, pframe = -99 };
                _pose[root] = pose;
            }
            else if (pose.frame != frame)
            {
                // A new frame shifts the stored pose into the previous slot; a second call in the
                // same frame leaves both as they are.
                pose = new Pose { p = p, r = r, frame = frame, pp = pose.p, pr = pose.r, pframe = pose.frame };
                _pose[root] = pose;
            }
            // The previous pose is used only if it is at most 3 frames old; otherwise p0 and r0
            // stay the current pose and the body is treated as still. Example: poses on frames 100
            // and 104 give 4, which returns false.
            if (frame - pose.pframe > 3)
                return false;
            p0 = pose.pp;
            r0 = pose.pr;
            return true;
        }

        /// <summary>Whether a sphere at <paramref name="at"/> is clear of everything the beam swept this frame.</summary>
        private static bool Clear(Vector3 at, float rad, Vector3 e1, Vector3 d0, Vector3 d1, bool cont, bool held, Vector3 nFan)
        {
            Vector3 rel = at - e1;
            float reach = SwingLaserEyes.Range + rad;
            // Beyond the range plus the radius, nothing the beam swept can touch the sphere.
            if (rel.sqrMagnitude > reach * reach)
                return true;
            // With no fan (held still, or a fresh read) only the current ray counts: the centre's
            // distance from the ray, clamped to the eye for points behind it, must exceed the
            // radius.
            if (held || !cont)
                return (rel - d1 * Mathf.Max(0f, Vector3.Dot(rel, d1))).sqrMagnitude > rad * rad;
            // With a fan, the sphere is clear if its centre is more than the radius off the fan's
            // plane, or more than the radius behind both the old and the new direction. Example:
            // rel (0,0,5) with nFan (1,0,0) lies on the plane, so only the behind test can clear
            // it.
            return Mathf.Abs(Vector3.Dot(rel, nFan)) > rad || Vector3.Dot(rel, d0) < -rad && Vector3.Dot(rel, d1) < -rad;
        }

        /// <summary>
        /// Reciprocal of a scale, with near-zero components left at 1 so a flattened axis does not
        /// divide by zero.
        /// </summary>
        private static Vector3 Inv(Vector3 s)
        {
            return new Vector3(Mathf.Abs(s.x) > 1e-06f ? 1f / s.x : 1f, Mathf.Abs(s.y) > 1e-06f ? 1f / s.y : 1f, Mathf.Abs(s.z) > 1e-06f ? 1f / s.z : 1f);
        }

        /// <summary>
        /// Maps a world point into a root's space at the given position and rotation: undo the
        /// translation, then the rotation, then the scale through inv.
        /// </summary>
        private static Vector3 Local(Vector3 w, Vector3 p, Quaternion r, Vector3 inv)
        {
            return Vector3.Scale(inv, Quaternion.Inverse(r) * (w - p));
        }

        /// <summary>
        /// The same for a direction, without translation; renormalized because the scale changes
        /// its length.
        /// </summary>
        private static Vector3 LocalDir(Vector3 d, Quaternion r, Vector3 inv)
        {
            return Vector3.Scale(inv, Quaternion.Inverse(r) * d).normalized;
        }

        /// <summary>The point of the line nearest the box's centre.</summary>
        private static Vector3 Mid(Vector3 o, Vector3 d, Bounds box)
        {
            // d must be unit length for the projection to land on the line.
            return o + d * Vector3.Dot(box.center - o, d);
        }

        /// <summary>
        /// Whether the ray meets the local box no farther than the laser's range along d.
        /// </summary>
        private static bool OnIt(Bounds box, Vector3 o, Vector3 d)
        {
            return box.IntersectRay(new Ray(o, d), out float dist) && dist < SwingLaserEyes.Range;
        }

        /// <summary>Whether the ray runs through the convex body the planes bound, within the laser's range.</summary>
        private static bool OnIt(List<Vector4> planes, Vector3 o, Vector3 d)
        {
            // Clips the ray against each plane as a half-space, inside where the plane's value is
            // negative: enter and exit narrow from [0, Range], and the ray is on the body while
            // enter does not pass exit.
            float enter = 0f;
            float exit = SwingLaserEyes.Range;
            for (int i = 0; i < planes.Count; i++)
            {
                Vector4 pl = planes[i];
                float along = pl.x * d.x + pl.y * d.y + pl.z * d.z;
                float dist = pl.x * o.x + pl.y * o.y + pl.z * o.z + pl.w;
                // A ray parallel to a plane is either wholly inside that half-space or wholly
                // outside it.
                if (along > -1e-09f && along < 1e-09f)
                {
                    if (dist > 0f)
                        return false;
                }
                else
                {
                    // t is where the ray crosses the plane; moving against the normal (along < 0)
                    // enters the half-space there, moving with it leaves. Example: dist 2 with
                    // along -1 gives t 2, a new entry.
                    float t = -dist / along;
                    if (along < 0f)
                    {
                        if (t > enter)
                            enter = t;
                    }
                    else if (t < exit)
                    {
                        exit = t;
                    }
                    if (enter > exit)
                        return false;
                }
            }
            return true;
        }

        /// <summary>Follows the beam across one body in steps; true if it freed the body.</summary>
        private static bool Follow(Transform root, int part, Bounds box, List<Vector4> planes, SwingTraffic.Car car, Collider col, Vector3 e0, Vector3 d0, Vector3 e1, Vector3 d1, bool cont, bool held, Vector3 nFan, float moved, int frame, float now, ref Vector3 at, bool first, bool sight, Transform draws, bool carve)
        {
            // The current pose, and through PoseOf the previous one, so each sub-step can place
            // the body between them.
            Vector3 p1 = root.position;
            Quaternion r1 = root.rotation;
            PoseOf(root, frame, out Vector3 p0, out Quaternion r0);
            _track.TryGetValue((root, part), out Track tk);
            // An untracked body first gets a clearance test with a sphere covering its scaled box,
            // the body's and the eye's motion, and a 0.25 margin; only if that test fails does it
            // get a track.
            if (tk == null)
            {
                float reach = Vector3.Scale(box.extents, root.lossyScale).magnitude + (p1 - p0).magnitude + moved + 0.25f;
                if (Clear(root.TransformPoint(box.center), reach, e1, d0, d1, cont, held, nFan))
                    return false;
                tk = new Track { part = part };
                _track[(root, part)] = tk;
            }
            // Marks the track as seen so the half-second pruning in Beam keeps it.
            tk.seen = now;
            // This frame's scale inverse, used for both poses.
            Vector3 inv = Inv(root.lossyScale);
            // A new track in a continuing sweep takes last frame's line, placed in the body's
            // previous pose, as its starting line, so the sweep from there is followed like any
            // other.
            if (!tk.hasLast && cont)
            {
                tk.lo = Local(e0, p0, r0, inv);
                tk.ld = LocalDir(d0, r0, inv);
                tk.hasLast = true;
                // Pieces with at least four planes test the convex body; others test the box.
                tk.on = planes != null && planes.Count >= 4 ? OnIt(planes, tk.lo, tk.ld) : OnIt(box, tk.lo, tk.ld);
                // Where sight is needed, a line the eye cannot see does not count as on.
                if (tk.on && sight && !SeenAt(root, box, tk.lo, tk.ld, e0, d0))
                    tk.on = false;
                // On at the very start: the beam came on already on it, so the exit is judged by
                // StartedShare.
                if (tk.on)
                {
                    tk.startOn = true;
                    tk.so = tk.lo;
                    tk.sd = tk.ld;
                    tk.sq = Mid(tk.so, tk.sd, box);
                    tk.far = 0f;
                }
            }
            // The line this frame's sweep starts from, kept for the carve queued below, since Step
            // moves tk.lo on.
            Vector3 oFirst = tk.lo;
            Vector3 dFirst = tk.ld;
            bool hadLast = tk.hasLast;

            // With no continuing sweep, or with Fine off, the whole frame is one step.
            int steps = 1;
            if (cont && Fine)
            {
                // Measured at the body's distance (at least 1), this is how far the beam's far end
                // slides across the body; the eye's own slide is compared too, and the larger one
                // counts.
                float dist = Mathf.Max(1f, (root.TransformPoint(box.center) - e1).magnitude);
                Vector3 farFrom = Local(e0 + d0 * dist, p0, r0, inv);
                Vector3 farTo = Local(e1 + d1 * dist, p1, r1, inv);
                Vector3 eyeFrom = Local(e0, p0, r0, inv);
                Vector3 eyeTo = Local(e1, p1, r1, inv);
                float slide = Mathf.Max((farTo - farFrom).magnitude, (eyeTo - eyeFrom).magnitude);
                // Each step slides at most StepM and turns at most StepDeg, within 1 to MaxSteps.
                // Example: a 2 degree turn needs 5 steps at 0.4 and a 0.3 slide needs 3 at 0.1, so
                // 5 steps are taken.
                steps = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(slide / Mathf.Max(0.01f, StepM), Vector3.Angle(d0, d1) / Mathf.Max(0.01f, StepDeg))), 1, Mathf.Max(1, MaxSteps));
            }
            if (steps > LastSteps)
                LastSteps = steps;

            Vector3 o = tk.lo;
            Vector3 d = tk.ld;
            bool onNow = false;
            // crossed starts true when the line was already on the body, so a carve is queued even
            // if this frame's steps leave it.
            bool crossed = tk.hasLast && tk.on;
            // Spacing of sight asks, so that SightAsks of them spread over the sweep. Example: 64
            // steps and 6 asks give a stride of 11.
            int stride = Mathf.Max(1, Mathf.CeilToInt((float)steps / Mathf.Max(1, SightAsks)));
            // s starts at 1 because the line at share 0 is last frame's, already held in the
            // track.
            for (int s = 1; s <= steps; s++)
            {
                float w = (float)s / steps;
                Quaternion r = steps == 1 ? r1 : Quaternion.Slerp(r0, r1, w);
                Vector3 dW = steps == 1 ? d1 : Vector3.Slerp(d0, d1, w);
                // Eye, beam direction, body position and body rotation are all interpolated by the
                // same share w, and the line is taken into the body's space at that pose.
                o = Local(Vector3.Lerp(e0, e1, w), Vector3.Lerp(p0, p1, w), r, inv);
                d = LocalDir(dW, r, inv);
                onNow = planes != null && planes.Count >= 4 ? OnIt(planes, o, d) : OnIt(box, o, d);
                // Sight is asked only while the line is not yet on; once on, it stays on until it
                // leaves the body.
                if (onNow && sight && !tk.on && !Seen(tk, root, box, o, d, Vector3.Lerp(e0, e1, w), dW, frame, s, stride))
                    onNow = false;
                crossed |= onNow;
                // Bodies with planes, or needing sight, count as pieces, which Step does not free
                // from a jump across between two steps.
                if (Step(tk, root, box, planes != null || sight, car, col, o, d, onNow, ref at, first))
                    return true;
            }
            // Debug boxes are drawn only when SwingLaserTargets.Show is set.
            if (SwingLaserTargets.Show)
                SwingLaserSees.Box(root, box, crossed ? SwingLaserSees.Crossed : SwingLaserSees.Near);
            // At most one carve per root per frame, and only if carving is on and the target
            // allows it. It spans from the line this frame started on to the last step's line;
            // without an earlier line both are the last step's, so only a rod can result.
            if (crossed && On && carve && _carvedNow.Add(root))
                Queue(root, box, hadLast ? oFirst : o, hadLast ? dFirst : d, o, d, onNow, draws, car == null && col == null);
            return false;
        }

        /// <summary>Whether the eye can see the body at this step, asking at most <see cref="SightAsks"/> times a frame, <paramref name="stride"/> steps apart.</summary>
        private static bool Seen(Track tk, Transform root, Bounds box, Vector3 o, Vector3 d, Vector3 eW, Vector3 dW, int frame, int s, int stride)
        {
            // A new frame resets the count and the answer, then asks at once.
            if (tk.sightFrame != frame)
            {
                tk.sightFrame = frame;
                tk.sightAsks = 0;
                tk.sightOk = false;
            }
            else if (tk.sightOk || s - tk.sightStep < stride || tk.sightAsks >= SightAsks)
            {
                // Within a frame the cached answer stands once it is yes, before stride steps have
                // passed since the last ask, or once SightAsks asks are spent.
                return tk.sightOk;
            }
            tk.sightStep = s;
            tk.sightAsks++;
            tk.sightOk = SeenAt(root, box, o, d, eW, dW);
            return tk.sightOk;
        }

        private static bool SeenAt(Transform root, Bounds box, Vector3 o, Vector3 d, Vector3 eW, Vector3 dW)
        {
            // The point checked is where the line enters the box; a miss or a negative distance
            // falls back to the eye itself.
            if (!box.IntersectRay(new Ray(o, d), out float dist) || dist < 0f)
                dist = 0f;
            // The local distance becomes a world length through the x scale alone, or 1 when that
            // is near zero.
            float scale = root.lossyScale.x;
            // The body counts as seen unless SwingLaserVehicles.HiddenFrom reports something
            // between the eye and that point.
            return !SwingLaserVehicles.HiddenFrom(eW, eW + dW.normalized * dist * (Mathf.Abs(scale) > 0.0001f ? Mathf.Abs(scale) : 1f), root);
        }

        /// <summary>One step of the line over a body; true if it freed the body.</summary>
        private static bool Step(Track tk, Transform root, Bounds box, bool piece, SwingTraffic.Car car, Collider col, Vector3 o, Vector3 d, bool on, ref Vector3 at, bool first)
        {
            // The previous step's line is kept, and then the track moves on to this one.
            bool hadLast = tk.hasLast;
            Vector3 oLast = tk.lo;
            Vector3 dLast = tk.ld;
            tk.lo = o;
            tk.ld = d;
            tk.hasLast = true;
            if (!tk.on)
            {
                if (on)
                {
                    tk.on = true;
                    // With a previous line this is a normal entry, and that line, the last one off
                    // the body, becomes the start; with none, the beam came on already on it and
                    // this line is the start.
                    tk.startOn = !hadLast;
                    if (hadLast)
                    {
                        tk.so = oLast;
                        tk.sd = dLast;
                    }
                    else
                    {
                        tk.so = o;
                        tk.sd = d;
                    }
                    tk.sq = Mid(tk.so, tk.sd, box);
                    tk.far = 0f;
                    SwingLaserTargets.Note(root, hadLast ? "on" : "came on already on it");
                    return false;
                }
                // Still off: for box bodies the line may have jumped right across between two
                // steps. The quad swept between the two lines out to the laser's range is tested
                // as two triangles against the box, and a hit frees the body along those lines.
                if (hadLast && !piece)
                {
                    float range = SwingLaserEyes.Range;
                    if (TriBox(oLast, oLast + dLast * range, o + d * range, box) || TriBox(oLast, o + d * range, o, box))
                    {
                        SwingLaserTargets.Note(root, "across it between two steps");
                        return Free(tk, root, box, car, col, oLast, dLast, o, d, ref at, first);
                    }
                }
                return false;
            }
            // Still on: far keeps the greatest distance the line's nearest point to the box centre
            // has moved from where it came on.
            if (on)
            {
                tk.far = Mathf.Max(tk.far, (Mid(o, d, box) - tk.sq).magnitude);
                return false;
            }
            // The line has just left the body.
            tk.on = false;
            if (tk.startOn)
            {
                // A line that came on already on the body must have gone at least StartedOnShare
                // of the way across to count as a cut.
                float share = StartedShare(tk.so, tk.sd, o, d, box);
                if (share < StartedOnShare)
                {
                    SwingLaserTargets.Note(root, "off it after coming on already on it, " + (share * 100f).ToString("0") + "% of the way across: a slot");
                    return false;
                }
            }
            else
            {
                // Otherwise the exit must lie well away from the entry: under 60% of the farthest
                // the line got, or under 0.02, it went back out the side it came in. Example: far
                // 0.5 and gap 0.2 is under 0.3, a slot; gap 0.4 frees the body.
                float gap = (Mid(o, d, box) - tk.sq).magnitude;
                if (gap < 0.6f * tk.far || gap < 0.02f)
                {
                    SwingLaserTargets.Note(root, "out the side it went in: a slot");
                    return false;
                }
            }
            // A full pass, freed along the plane between the start line and this one.
            return Free(tk, root, box, car, col, tk.so, tk.sd, o, d, ref at, first);
        }

        /// <summary>How much of the way across the body the line went, judged by how far back it would have to be swung to leave it.</summary>
        private static float StartedShare(Vector3 so, Vector3 sd, Vector3 eo, Vector3 ed, Bounds box)
        {
            // Swings the line back past its start: k = 1 is the start line, and larger k
            // extrapolates further back, in steps of 0.05 up to 8. The first k whose line misses
            // the box gives a share of 1/k. Example: a miss at k = 2 means the start was half way
            // across, 0.5; still on at k = 8 gives 0.
            for (float k = 1f; k <= 8f; k += 0.05f)
            {
                Vector3 o = Vector3.LerpUnclamped(eo, so, k);
                Vector3 d = Vector3.LerpUnclamped(ed, sd, k);
                // A direction that cancels to zero cannot be tested; the search stops and gives 0.
                if (d.sqrMagnitude < 1e-08f)
                    break;
                if (!OnIt(box, o, d.normalized))
                    return 1f / k;
            }
            return 0f;
        }

        /// <summary>Frees the body along the plane between the two lines.</summary>
        private static bool Free(Track tk, Transform root, Bounds box, SwingTraffic.Car car, Collider col, Vector3 ao, Vector3 ad, Vector3 bo, Vector3 bd, ref Vector3 at, bool first)
        {
            // Freeing ends the track's pass, so this pass cannot free or slot again.
            tk.on = false;
            tk.startOn = false;
            Vector3 centre = box.center;
            // The box's half-diagonal brackets its centre along each line: near and far points sit
            // that far before and after the point nearest the centre, but no closer to the origin
            // than 0.05 and 0.1, which keeps the quad in front of the eye.
            float half = box.extents.magnitude;
            float ca = Vector3.Dot(centre - ao, ad);
            float cb = Vector3.Dot(centre - bo, bd);
            Vector3 nearA = ao + ad * Mathf.Max(0.05f, ca - half);
            Vector3 farA = ao + ad * Mathf.Max(0.1f, ca + half);
            Vector3 farB = bo + bd * Mathf.Max(0.1f, cb + half);
            Vector3 nearB = bo + bd * Mathf.Max(0.05f, cb - half);
            // The quad's normal is the cross of its two diagonals, which stays defined when the
            // quad is bent.
            Vector3 normal = Vector3.Cross(farB - nearA, nearB - farA);
            // Lines that coincide or are parallel give no plane, and nothing is freed.
            if (normal.sqrMagnitude < 1e-12f)
            {
                SwingLaserTargets.Note(root, "no plane between its lines");
                return false;
            }
            normal.Normalize();
            // The cut plane passes through the quad's centre; sweep is the average move from line
            // A's points to line B's, the way the beam travelled.
            Vector3 mid = (nearA + farA + farB + nearB) * 0.25f;
            Vector3 sweep = (farB + nearB - nearA - farA) * 0.5f;
            // Pending carves of the body are dropped, since the body is freed instead.
            Cancel(root);
            SwingLaserTargets.Free(car, col, root, mid, normal, sweep, box, tk.part);
            // Only the first body freed in a Beam call sets the reported point, placed in world
            // space at the root's current pose.
            if (first)
                at = root.TransformPoint(mid);
            return true;
        }

        /// <summary>Separating axis test of a triangle against a box.</summary>
        private static bool TriBox(Vector3 v0, Vector3 v1, Vector3 v2, Bounds box)
        {
            // The triangle is shifted so the box sits at the origin; each test projects both onto
            // an axis and compares the triangle's interval with the box's projected half-width r.
            Vector3 centre = box.center;
            Vector3 ext = box.extents;
            v0 -= centre;
            v1 -= centre;
            v2 -= centre;
            Vector3 e0 = v1 - v0;
            Vector3 e1 = v2 - v1;
            Vector3 e2 = v0 - v2;
            // First the nine axes crossing each box axis with each triangle edge; an axis that
            // comes out zero for a parallel pair is skipped.
            for (int a = 0; a < 3; a++)
            {
                Vector3 boxAxis = a == 0 ? Vector3.right : a == 1 ? Vector3.up : Vector3.forward;
                for (int b = 0; b < 3; b++)
                {
                    Vector3 edge = b == 0 ? e0 : b == 1 ? e1 : e2;
                    Vector3 axis = Vector3.Cross(boxAxis, edge);
                    if (axis.sqrMagnitude < 1e-12f)
                        continue;
                    float p0 = Vector3.Dot(v0, axis);
                    float p1 = Vector3.Dot(v1, axis);
                    float p2 = Vector3.Dot(v2, axis);
                    float r = ext.x * Mathf.Abs(axis.x) + ext.y * Mathf.Abs(axis.y) + ext.z * Mathf.Abs(axis.z);
                    if (Mathf.Min(p0, Mathf.Min(p1, p2)) > r || Mathf.Max(p0, Mathf.Max(p1, p2)) < -r)
                        return false;
                }
            }
            // Then the box's three face axes, which compare the triangle's extents directly.
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Max(v0[i], Mathf.Max(v1[i], v2[i])) < -ext[i] || Mathf.Min(v0[i], Mathf.Min(v1[i], v2[i])) > ext[i])
                    return false;
            }
            // Last the triangle's normal; with no separating axis among all thirteen, the two
            // overlap.
            Vector3 n = Vector3.Cross(e0, e1);
            return Mathf.Abs(Vector3.Dot(n, v0)) <= ext.x * Mathf.Abs(n.x) + ext.y * Mathf.Abs(n.y) + ext.z * Mathf.Abs(n.z);
        }

        #endregion
        #region The carves

        /// <summary>
        /// Queues a slab along the plane the two lines sweep, bounded by the lines themselves, and while the
        /// beam is still on the body a rod along it.
        /// </summary>
        private static void Queue(Transform root, Bounds box, Vector3 o0, Vector3 d0, Vector3 o1, Vector3 d1, bool onNow, Transform draws, bool mend)
        {
            List<Vector4> planes = new List<Vector4>(12);
            Vector3 centre = box.center;
            // The same bracketing as Free: near and far points on each line around the box centre,
            // forming a quad in the swept surface.
            float half = box.extents.magnitude;
            float c0 = Vector3.Dot(centre - o0, d0);
            float c1 = Vector3.Dot(centre - o1, d1);
            Vector3 near0 = o0 + d0 * Mathf.Max(0.05f, c0 - half);
            Vector3 far0 = o0 + d0 * Mathf.Max(0.1f, c0 + half);
            Vector3 far1 = o1 + d1 * Mathf.Max(0.1f, c1 + half);
            Vector3 near1 = o1 + d1 * Mathf.Max(0.05f, c1 - half);
            // axis is the quad's normal, the direction of the slab's thickness.
            Vector3 axis = Vector3.Cross(far1 - near0, near1 - far0);
            // No slab if the quad is degenerate or the two lines differ by no more than 0.001 at
            // both ends, which includes a carve whose start and end lines are the same.
            if (axis.sqrMagnitude > 1e-08f && ((far1 - far0).sqrMagnitude > 1e-06f || (near1 - near0).sqrMagnitude > 1e-06f))
            {
                axis.Normalize();
                Vector3 mid = (near0 + far0 + far1 + near1) * 0.25f;
                // n0 and n1 lie in the swept surface, square to each line; each is flipped to
                // point away from the other line, so together they confine the slab to the wedge
                // between the lines.
                Vector3 n0 = Vector3.Cross(d0, axis).normalized;
                Vector3 n1 = Vector3.Cross(d1, axis).normalized;
                if (Vector3.Dot(n0, (far1 + near1) * 0.5f - o0) > 0f)
                    n0 = -n0;
                if (Vector3.Dot(n1, (near0 + far0) * 0.5f - o1) > 0f)
                    n1 = -n1;
                planes.Add(P(n0, o0, 0f));
                planes.Add(P(n1, o1, 0f));
                // When the eye moved more than 0.001, a third plane along its path, flipped so the
                // far ends lie inside, closes the wedge; a zero normal from a slide along the axis
                // fails the 0.5 check.
                Vector3 slide = o1 - o0;
                if (slide.sqrMagnitude > 1e-06f)
                {
                    Vector3 n2 = Vector3.Cross(slide, axis).normalized;
                    if (Vector3.Dot(n2, (far0 + far1) * 0.5f - o0) > 0f)
                        n2 = -n2;
                    if (n2.sqrMagnitude > 0.5f)
                        planes.Add(P(n2, o0, 0f));
                }
                // slab marks the index of the first face; the two faces sit Radius either side of
                // the centre plane, so the slab is 2 * Radius thick. Example: Radius 0.0125 gives
                // 0.025.
                int slab = planes.Count;
                planes.Add(P(axis, mid, Radius));
                planes.Add(P(-axis, mid, Radius));
                // ToArray copies the planes, so the list can be cleared and reused for the rod.
                _jobs.Add(new Job { root = root, draws = draws, planes = planes.ToArray(), slab = slab, e = mid, axis = axis, mend = mend });
                planes.Clear();
            }
            // The rod is cut only while the beam still ends on the body.
            if (!onNow)
                return;
            // Two unit vectors square to the beam; world up is the reference unless the beam is
            // nearly vertical.
            Vector3 side = Vector3.Cross(d1, Mathf.Abs(d1.y) < 0.95f ? Vector3.up : Vector3.right).normalized;
            Vector3 up = Vector3.Cross(d1, side);
            // Eight planes at 45 degree steps around the beam, each Radius from it, make an
            // octagonal prism; the last plane faces back along the beam through o1 and limits the
            // rod to what lies ahead of o1.
            for (int t = 0; t < 8; t++)
            {
                float angle = t * Mathf.PI / 4f;
                planes.Add(P(side * Mathf.Cos(angle) + up * Mathf.Sin(angle), o1, Radius));
            }
            planes.Add(P(-d1, o1, 0f));
            _jobs.Add(new Job { root = root, draws = draws, planes = planes.ToArray(), slab = -1, e = o1, axis = d1, rod = true, mend = mend });
        }

        /// <summary>A plane with normal <paramref name="n"/> through <paramref name="e"/>, pushed out by <paramref name="off"/>.</summary>
        private static Vector4 P(Vector3 n, Vector3 e, float off)
        {
            // With a unit normal, the value at a point is its distance along n from e minus off,
            // so the negative inside region reaches off past e. Example: n (0,1,0), e at the
            // origin and off 0.0125 give -0.0025 at y 0.01, inside.
            return new Vector4(n.x, n.y, n.z, -Vector3.Dot(n, e) - off);
        }

        /// <summary>A local plane in world space.</summary>
        private static Vector4 World(Vector4 pl, Matrix4x4 m, Matrix4x4 nm)
        {
            Vector3 n = new Vector3(pl.x, pl.y, pl.z);
            // The plane's point nearest the local origin is moved by the matrix; the normal goes
            // through the inverse transpose so it stays square to the plane under non-uniform
            // scale, and w is rebuilt from both.
            Vector3 on = m.MultiplyPoint3x4(-pl.w * n / Mathf.Max(1e-08f, n.sqrMagnitude));
            Vector3 nW = nm.MultiplyVector(n).normalized;
            return new Vector4(nW.x, nW.y, nW.z, -Vector3.Dot(nW, on));
        }

        private static void Cancel(Transform root)
        {
            // Walked backwards so removals do not skip entries.
            for (int i = _jobs.Count - 1; i >= 0; i--)
            {
                if (_jobs[i].root == root)
                    _jobs.RemoveAt(i);
            }
        }

        /// <summary>Marks a transform and its children as never to be carved.</summary>
        public static void KeepWhole(Transform t)
        {
            // Added at most once; Carve looks for it on each renderer and all its parents.
            if (t != null && t.GetComponent<Uncarved>() == null)
                t.gameObject.AddComponent<Uncarved>();
        }

        /// <summary>
        /// Whether the root is in the set Uncarve restores from, filled by Scorch and by carves
        /// with mend set.
        /// </summary>
        public static bool IsCarved(Transform root)
        {
            return root != null && _carvedRoots.Contains(root);
        }

        /// <summary>
        /// Darkens the vertex colours of the root's meshes within <paramref name="radius"/> of <paramref name="atW"/>; renderers that
        /// carry no vertex colours go to <paramref name="unpainted"/>. Returns how many renderers were scorched.
        /// </summary>
        public static int Scorch(Transform root, Vector3 atW, float radius, Color burnt, float sheen, List<MeshRenderer> unpainted = null, System.Predicate<MeshRenderer> skip = null)
        {
            if (root == null || radius <= 0f)
                return 0;
            int scorched = 0;
            // A per-root noise offset from the low ten bits of its instance ID, so different roots
            // burn in different patterns.
            float seed = (root.GetInstanceID() & 1023) * 0.173f;
            // Only active renderers are collected.
            root.GetComponentsInChildren(false, _rsBurn);
            for (int i = 0; i < _rsBurn.Count; i++)
            {
                MeshRenderer mr = _rsBurn[i];
                // Contact shadows, renderers marked SkipCut and section faces are not scorched.
                if (mr == null || !mr.enabled || mr.name == "ContactShadow" || mr.GetComponent<SwingPlaneCut.SkipCut>() != null || mr.GetComponent<SwingAnatomySection.SectionFace>() != null)
                    continue;
                if (skip != null && skip(mr))
                    continue;
                // A quick bounds test at 1.2 times the radius, matching the reach Carved.Scorch
                // uses; 1.44 is 1.2 squared.
                if ((mr.bounds.ClosestPoint(atW) - atW).sqrMagnitude > radius * radius * 1.44f)
                    continue;
                MeshFilter mf = mr.GetComponent<MeshFilter>();
                Mesh mesh = mf != null ? mf.sharedMesh : null;
                if (mesh == null)
                    continue;
                Carved carved = mr.GetComponent<Carved>();
                if (carved == null)
                {
                    // A mesh copy is made here only for readable meshes that carry vertex colours;
                    // others go to unpainted for the caller to handle.
                    if (!mesh.isReadable || !mesh.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.Color))
                    {
                        if (unpainted != null)
                            unpainted.Add(mr);
                        continue;
                    }
                    carved = Carved.Make(mr);
                    if (carved == null)
                        continue;
                }
                // A copy made earlier by a carve may have no colours; it goes to unpainted too.
                if (!carved.Painted)
                {
                    if (unpainted != null)
                        unpainted.Add(mr);
                }
                else if (carved.Scorch(atW, radius, burnt, sheen, seed))
                {
                    scorched++;
                }
            }
            _rsBurn.Clear();
            // Only a root with at least one scorched renderer is registered for Uncarve.
            if (scorched > 0)
                _carvedRoots.Add(root);
            return scorched;
        }

        /// <summary>Drops every pending carve and track of the root, and puts back the meshes carved on it.</summary>
        public static void Uncarve(Transform root, Transform draws = null)
        {
            if (root == null)
                return;
            // Queued carves and tracks are dropped whether or not the root was carved; meshes are
            // restored only if it was registered.
            Cancel(root);
            _goneKeys.Clear();
            foreach (KeyValuePair<(Transform t, int part), Track> kv in _track)
            {
                if (kv.Key.t == root)
                    _goneKeys.Add(kv.Key);
            }
            foreach ((Transform t, int part) key in _goneKeys)
                _track.Remove(key);
            if (!_carvedRoots.Remove(root))
                return;
            // Carved copies under draws, or under the root when no draws is given, are put back,
            // inactive ones included; with draws set, the root's own copies are restored as well.
            foreach (Carved carved in (draws != null ? draws : root).GetComponentsInChildren<Carved>(true))
            {
                if (carved != null)
                    carved.Undo();
            }
            if (draws != null)
            {
                foreach (Carved carved in root.GetComponentsInChildren<Carved>(true))
                {
                    if (carved != null)
                        carved.Undo();
                }
            }
            for (int i = root.childCount - 1; i >= 0; i--)
            {
                Transform child = root.GetChild(i);
                // Face holders created by Walls are hidden first, since Destroy only takes effect
                // at the end of the frame.
                if (child.name == "~carved faces")
                {
                    child.gameObject.SetActive(false);
                    Object.Destroy(child.gameObject);
                }
            }
        }

        /// <summary>Runs queued carves until the frame's budget is spent; a carve cut short resumes where it stopped.</summary>
        private static void Work()
        {
            // Deadline in stopwatch ticks. Example: BudgetMs 3 with a 10,000,000 Hz clock gives
            // 30,000 ticks.
            long end = System.Diagnostics.Stopwatch.GetTimestamp() + (long)(BudgetMs * 0.001 * System.Diagnostics.Stopwatch.Frequency);
            while (_jobs.Count > 0 && System.Diagnostics.Stopwatch.GetTimestamp() < end)
            {
                // Jobs run first in, first out; a job whose root is gone or inactive is dropped.
                Job job = _jobs[0];
                _jobs.RemoveAt(0);
                if (job.root == null || !job.root.gameObject.activeInHierarchy)
                    continue;
                int from = Carve(job, end);
                // A carve stopped by the deadline goes back at the front with its resume index,
                // and work stops for this frame.
                if (from >= 0)
                {
                    job.from = from;
                    _jobs.Insert(0, job);
                    break;
                }
            }
            // Above 400 pending carves the oldest are discarded. Example: 450 pending drops the
            // first 50.
            if (_jobs.Count > 400)
                _jobs.RemoveRange(0, _jobs.Count - 400);
        }

        /// <summary>Cuts the job's planes into its renderers; returns the renderer to resume at, or -1 when done.</summary>
        private static int Carve(Job job, long end)
        {
            Transform root = job.root;
            // Only on a carve's first pass: SwingAnatomy.Expose is called on the root, and a job
            // with mend registers the root so Uncarve can restore it.
            if (job.from == 0)
            {
                SwingAnatomy.Expose(root);
                if (job.mend)
                    _carvedRoots.Add(root);
            }
            // Planes, point and axis go to world space with the root's pose at carve time, so a
            // body that moved after queueing is cut where the beam met it on the body.
            Matrix4x4 m = root.localToWorldMatrix;
            Matrix4x4 nm = m.inverse.transpose;
            Vector4[] planes = new Vector4[job.planes.Length];
            for (int i = 0; i < planes.Length; i++)
                planes[i] = World(job.planes[i], m, nm);
            Vector3 eW = m.MultiplyPoint3x4(job.e);
            Vector3 axisW = nm.MultiplyVector(job.axis).normalized;
            // A rod's axis is a direction and goes through the matrix itself; a slab's axis is a
            // plane normal and goes through the inverse transpose.
            if (job.rod)
                axisW = m.MultiplyVector(job.axis).normalized;
            (job.draws != null ? job.draws : root).GetComponentsInChildren(false, _rs);
            for (int k = job.from; k < _rs.Count; k++)
            {
                // The deadline is checked before each renderer; on timeout the current index is
                // returned, so the next frame starts there.
                if (System.Diagnostics.Stopwatch.GetTimestamp() > end)
                {
                    _rs.Clear();
                    return k;
                }
                MeshRenderer mr = _rs[k];
                if (mr == null || !mr.enabled || mr.name == "ContactShadow" || mr.GetComponent<SwingPlaneCut.SkipCut>() != null)
                    continue;
                // Section faces are cut only when they are also anatomy pieces.
                if (mr.GetComponent<SwingAnatomySection.SectionFace>() != null && mr.GetComponent<SwingAnatomy.Piece>() == null)
                    continue;
                // A renderer whose world bounds lie wholly outside any one plane cannot lose
                // anything; an Uncarved component on it or any parent also protects it.
                if (!Touches(mr.bounds, planes) || mr.GetComponentInParent<Uncarved>() != null)
                    continue;
                SwingCarGlass glass = mr.GetComponent<SwingCarGlass>();
                // Intact glass other than lamps and windscreens shatters at its point nearest the
                // cut instead of being carved.
                if (glass != null && glass.Intact && !glass.lamp && !Screen(mr))
                {
                    glass.Shatter(mr.bounds.ClosestPoint(eW), Vector3.down, true);
                }
                else
                {
                    Carved carved = mr.GetComponent<Carved>();
                    if (carved == null)
                    {
                        // A mesh that cannot be copied is left whole.
                        carved = Carved.Make(mr);
                        if (carved == null)
                            continue;
                    }
                    carved.Cut(planes, job.slab, root, job.rod, eW, axisW);
                }
            }
            _rs.Clear();
            return -1;
        }

        /// <summary>Whether the box is not wholly outside any one of the planes.</summary>
        private static bool Touches(Bounds wb, Vector4[] planes)
        {
            foreach (Vector4 pl in planes)
            {
                Vector3 n = new Vector3(pl.x, pl.y, pl.z);
                // r is the box's half-width projected on the plane's normal; if even the box's
                // nearest corner is on the positive side, the box is outside.
                float r = wb.extents.x * Mathf.Abs(n.x) + wb.extents.y * Mathf.Abs(n.y) + wb.extents.z * Mathf.Abs(n.z);
                if (Vector3.Dot(n, wb.center) + pl.w > r)
                    return false;
            }
            return true;
        }

        /// <summary>A windscreen, which is carved rather than shattered.</summary>
        private static bool Screen(Renderer r)
        {
            string name = r.name.ToLowerInvariant();
            return name.Contains("windshield") || name.Contains("windscreen");
        }

        /// <summary>Combines the cut faces under a parent into one mesh per material.</summary>
        private static void Merge(Transform parent)
        {
            // Children are grouped by shared material, each mesh transformed into the parent's
            // space.
            Dictionary<Material, List<CombineInstance>> byMaterial = new Dictionary<Material, List<CombineInstance>>();
            List<GameObject> merged = new List<GameObject>();
            // born takes the latest SectionFace.born among the merged faces, or stays -1 if none
            // had one.
            float born = -1f;
            Matrix4x4 toParent = parent.worldToLocalMatrix;
            foreach (Transform child in parent)
            {
                MeshFilter mf = child.GetComponent<MeshFilter>();
                MeshRenderer mr = child.GetComponent<MeshRenderer>();
                if (mf == null || mr == null || mf.sharedMesh == null)
                    continue;
                Material mat = mr.sharedMaterial;
                if (!byMaterial.TryGetValue(mat, out List<CombineInstance> list))
                {
                    list = new List<CombineInstance>();
                    byMaterial[mat] = list;
                }
                list.Add(new CombineInstance { mesh = mf.sharedMesh, transform = toParent * child.localToWorldMatrix });
                SwingAnatomySection.SectionFace face = child.GetComponent<SwingAnatomySection.SectionFace>();
                if (face != null)
                    born = Mathf.Max(born, face.born);
                merged.Add(child.gameObject);
            }
            foreach (KeyValuePair<Material, List<CombineInstance>> kv in byMaterial)
            {
                // Submeshes are merged into one and the child matrices applied; lightmap data is
                // not used.
                Mesh mesh = new Mesh { name = "carved faces" };
                if (kv.Value.Count > 0)
                    mesh.CombineMeshes(kv.Value.ToArray(), true, true, false);
                GameObject go = new GameObject("carved faces") { layer = parent.gameObject.layer };
                go.transform.SetParent(parent, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                go.AddComponent<MeshRenderer>().sharedMaterial = kv.Key;
                // OwnMerged destroys the new mesh along with its object.
                go.AddComponent<OwnMerged>().mesh = mesh;
                go.AddComponent<SwingAnatomySection.SectionFace>().born = born;
            }
            // The merged children are destroyed after the new objects exist; the new ones are not
            // in the list, so they remain.
            foreach (GameObject go in merged)
                Object.Destroy(go);
        }

        #endregion

        /// <summary>Keeps a transform and its children from being carved.</summary>
        public sealed class Uncarved : MonoBehaviour
        {
        }

        /// <summary>An editable copy of a renderer's mesh that carves and scorches are applied to.</summary>
        public sealed class Carved : MonoBehaviour
        {
            /// <summary>
            /// Whether the source had colours, second UVs and tangents for every vertex; only then
            /// are they kept and interpolated.
            /// </summary>
            private bool _hasC;
            private bool _hasUv1;
            private bool _hasTan;
            /// <summary>
            /// _mesh is the editable copy shown once cut; _src is the mesh that Undo puts back.
            /// </summary>
            private Mesh _mesh;
            private Mesh _src;
            private MeshFilter _mf;
            private MeshRenderer _mr;
            /// <summary>
            /// Holder of the wall faces under the root; _mergeAt throttles merging of its children.
            /// </summary>
            private Transform _faces;
            private float _mergeAt;
            /// <summary>
            /// Tolerance for plane tests: a vertex within it of a plane counts as outside.
            /// </summary>
            private const float Eps = 1e-05f;

            /// <summary>
            /// Working copy of the vertex channels; cuts only append vertices, so the indices held
            /// by triangles stay valid.
            /// </summary>
            private readonly List<Vector3> _v = new List<Vector3>();
            private readonly List<Vector3> _n = new List<Vector3>();
            private readonly List<Vector2> _uv = new List<Vector2>();
            private readonly List<Color> _c = new List<Color>();
            private readonly List<Vector2> _uv1 = new List<Vector2>();
            private readonly List<Vector4> _tan = new List<Vector4>();
            /// <summary>
            /// Triangle indices per submesh.
            /// </summary>
            private readonly List<List<int>> _t = new List<List<int>>();

            /// <summary>
            /// Scratch shared by all instances: _seg and _segN hold an outline in root space for
            /// capping; _sa/_sb and _sna/_snb gather crossing segments on the two slab faces as
            /// point pairs; _poly, _in and _out hold the polygon being clipped.
            /// </summary>
            private static readonly List<Vector3> _seg = new List<Vector3>(256);
            private static readonly List<Vector3> _segN = new List<Vector3>(256);
            private static readonly List<Vector3> _sa = new List<Vector3>(256);
            private static readonly List<Vector3> _sb = new List<Vector3>(256);
            private static readonly List<Vector3> _sna = new List<Vector3>(256);
            private static readonly List<Vector3> _snb = new List<Vector3>(256);
            private static readonly List<int> _poly = new List<int>(8);
            private static readonly List<int> _in = new List<int>(8);
            private static readonly List<int> _out = new List<int>(8);

            /// <summary>
            /// True when the copy carries vertex colours, which Scorch needs.
            /// </summary>
            public bool Painted
            {
                get { return _hasC; }
            }

            /// <summary>Adds a carvable copy of the renderer's mesh, or null if it cannot be read.</summary>
            public static Carved Make(MeshRenderer mr)
            {
                MeshFilter mf = mr.GetComponent<MeshFilter>();
                // Unreadable or static-batched meshes cannot be copied, so no component is added.
                if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable || mr.isPartOfStaticBatch)
                    return null;
                Mesh src = mf.sharedMesh;
                Carved carved = mr.gameObject.AddComponent<Carved>();
                carved._mf = mf;
                carved._mr = mr;
                carved._src = src;
                src.GetVertices(carved._v);
                src.GetNormals(carved._n);
                src.GetUVs(0, carved._uv);
                // Missing normals and UVs are padded so every channel has one entry per vertex.
                while (carved._n.Count < carved._v.Count)
                    carved._n.Add(Vector3.up);
                while (carved._uv.Count < carved._v.Count)
                    carved._uv.Add(Vector2.zero);
                src.GetColors(carved._c);
                // Optional channels are kept only when they cover every vertex, and are cleared
                // otherwise.
                carved._hasC = carved._c.Count == carved._v.Count && carved._v.Count > 0;
                if (!carved._hasC)
                    carved._c.Clear();
                src.GetUVs(1, carved._uv1);
                carved._hasUv1 = carved._uv1.Count == carved._v.Count && carved._v.Count > 0;
                if (!carved._hasUv1)
                    carved._uv1.Clear();
                src.GetTangents(carved._tan);
                carved._hasTan = carved._tan.Count == carved._v.Count && carved._v.Count > 0;
                if (!carved._hasTan)
                    carved._tan.Clear();
                // A submesh that is not triangles gets an empty index list.
                for (int s = 0; s < src.subMeshCount; s++)
                {
                    List<int> tris = new List<int>();
                    if (src.GetTopology(s) == MeshTopology.Triangles)
                        src.GetTriangles(tris, s);
                    carved._t.Add(tris);
                }
                // The copy is dynamic because every cut rewrites it; it is assigned to the filter
                // only by the first Rebuild.
                carved._mesh = new Mesh { name = src.name + " (carved)" };
                carved._mesh.MarkDynamic();
                return carved;
            }

            /// <summary>
            /// The copy belongs to the component and is destroyed with it.
            /// </summary>
            private void OnDestroy()
            {
                if (_mesh != null)
                    Destroy(_mesh);
            }

            /// <summary>Puts the original mesh back and removes the cut faces.</summary>
            internal void Undo()
            {
                // The source goes back only if the filter still shows this copy.
                if (_mf != null && _src != null && _mf.sharedMesh == _mesh)
                    _mf.sharedMesh = _src;
                if (_faces != null)
                {
                    _faces.gameObject.SetActive(false);
                    Destroy(_faces.gameObject);
                }
                // Removing the component also destroys the copy through OnDestroy.
                Destroy(this);
            }

            /// <summary>
            /// Removes what lies inside all the world planes. Triangles far from the cut are kept as they are; ones the
            /// planes cross are clipped, and the slab's two planes record the cut's outline for its walls.
            /// </summary>
            public void Cut(Vector4[] planes, int slab, Transform root, bool rod, Vector3 eW, Vector3 axisW)
            {
                // The cut's point and axis are taken into this renderer's space for the
                // near-or-far test.
                Vector3 eye = transform.InverseTransformPoint(eW);
                Vector3 axis = transform.InverseTransformDirection(axisW);
                Vector3 scale = transform.lossyScale;
                // toLocal turns a world length into local units by the smallest scale component,
                // so reach is long enough on the most shrunk axis. Example: scale 0.5 gives 2, and
                // with Radius 0.0125 reach is 0.0395.
                float toLocal = scale.x == 0f ? 1f : 1f / Mathf.Max(0.0001f, Mathf.Min(Mathf.Abs(scale.x), Mathf.Min(Mathf.Abs(scale.y), Mathf.Abs(scale.z))));
                float reach = Radius * toLocal * 1.5f + 0.002f;
                axis = axis.sqrMagnitude > 1e-12f ? axis.normalized : Vector3.forward;
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector4[] local = new Vector4[planes.Length];
                Vector3 origin = m.GetColumn(3);
                for (int i = 0; i < planes.Length; i++)
                {
                    Vector3 n = new Vector3(planes[i].x, planes[i].y, planes[i].z);
                    Vector3 ln = m.transpose.MultiplyVector(n);
                    // Each world plane comes into local space: its normal through the transpose of
                    // the matrix, and w shifted by the translation, so every value keeps its sign.
                    // Normals are not renormalized.
                    local[i] = new Vector4(ln.x, ln.y, ln.z, Vector3.Dot(n, origin) + planes[i].w);
                }
                bool changed = false;
                _sa.Clear();
                _sb.Clear();
                _sna.Clear();
                _snb.Clear();
                for (int s = 0; s < _t.Count; s++)
                {
                    List<int> tris = _t[s];
                    List<int> kept = new List<int>(tris.Count);
                    for (int t = 0; t + 2 < tris.Count; t += 3)
                    {
                        int i0 = tris[t];
                        int i1 = tris[t + 1];
                        int i2 = tris[t + 2];
                        Vector3 v0 = _v[i0];
                        Vector3 v1 = _v[i1];
                        Vector3 v2 = _v[i2];
                        Vector3 centre = (v0 + v1 + v2) / 3f;
                        float size = Mathf.Sqrt(Mathf.Max((v0 - centre).sqrMagnitude, Mathf.Max((v1 - centre).sqrMagnitude, (v2 - centre).sqrMagnitude)));
                        Vector3 rel = centre - eye;
                        // Distance of the triangle's centre from the rod's line, or from the
                        // slab's centre plane; a triangle farther than its own size (with 20%
                        // spare) plus reach cannot be touched and is kept unchanged.
                        float off = rod ? (rel - axis * Vector3.Dot(rel, axis)).magnitude : Mathf.Abs(Vector3.Dot(rel, axis));
                        if (off > size * 1.2f + reach)
                        {
                            kept.Add(i0);
                            kept.Add(i1);
                            kept.Add(i2);
                            continue;
                        }
                        bool outside = false;
                        bool inside = true;
                        // A triangle with all vertices on or outside any one plane lies outside
                        // the removed region and is kept; it is wholly inside only if every vertex
                        // is strictly inside every plane.
                        for (int p = 0; p < local.Length; p++)
                        {
                            float a0 = D(local[p], v0);
                            float a1 = D(local[p], v1);
                            float a2 = D(local[p], v2);
                            if (a0 > -Eps && a1 > -Eps && a2 > -Eps)
                            {
                                outside = true;
                                break;
                            }
                            if (a0 > -Eps || a1 > -Eps || a2 > -Eps)
                                inside = false;
                        }
                        if (outside)
                        {
                            kept.Add(i0);
                            kept.Add(i1);
                            kept.Add(i2);
                            continue;
                        }
                        changed = true;
                        // Wholly inside: dropped.
                        if (inside)
                            continue;
                        _poly.Clear();
                        _poly.Add(i0);
                        _poly.Add(i1);
                        _poly.Add(i2);
                        // Clipped plane by plane: the part outside each plane is kept as a
                        // triangle fan, the part inside goes on to the next plane, and whatever is
                        // inside all of them is dropped. Only the slab's two faces record their
                        // crossing segments.
                        for (int p = 0; p < local.Length && _poly.Count >= 3; p++)
                        {
                            Split(_poly, local[p], _in, _out, p >= slab && slab >= 0 ? (p == slab ? _sa : _sb) : null, p == slab ? _sna : _snb);
                            if (_out.Count >= 3)
                            {
                                for (int k = 1; k + 1 < _out.Count; k++)
                                {
                                    kept.Add(_out[0]);
                                    kept.Add(_out[k]);
                                    kept.Add(_out[k + 1]);
                                }
                            }
                            _poly.Clear();
                            _poly.AddRange(_in);
                        }
                    }
                    _t[s] = kept;
                }
                // With nothing removed, the mesh is neither rebuilt nor swapped in.
                if (!changed)
                    return;
                Rebuild();
                // Rods get no walls.
                if (slab >= 0)
                    Walls(planes, slab, root);
            }

            private void Rebuild()
            {
                _mesh.Clear();
                // Past 65000 vertices, 32-bit indices are used, since 16-bit ones stop at 65535.
                if (_v.Count > 65000)
                    _mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                _mesh.SetVertices(_v);
                _mesh.SetNormals(_n);
                _mesh.SetUVs(0, _uv);
                // Optional channels are set only while they still match the vertex count.
                if (_hasC && _c.Count == _v.Count)
                    _mesh.SetColors(_c);
                if (_hasUv1 && _uv1.Count == _v.Count)
                    _mesh.SetUVs(1, _uv1);
                if (_hasTan && _tan.Count == _v.Count)
                    _mesh.SetTangents(_tan);
                _mesh.subMeshCount = _t.Count;
                for (int s = 0; s < _t.Count; s++)
                    _mesh.SetTriangles(_t[s], s, false);
                // Bounds are computed once here, since SetTriangles above skips them.
                _mesh.RecalculateBounds();
                if (_mf.sharedMesh != _mesh)
                    _mf.sharedMesh = _mesh;
            }

            /// <summary>Blends the vertex colours near <paramref name="atW"/> toward <paramref name="burnt"/>, never lightening them.</summary>
            public bool Scorch(Vector3 atW, float radius, Color burnt, float sheen, float seed)
            {
                if (!_hasC || _c.Count != _v.Count || radius <= 0f)
                    return false;
                Matrix4x4 m = transform.localToWorldMatrix;
                bool changed = false;
                // 1.2 times the radius, squared.
                float reach = radius * radius * 1.44f;
                for (int i = 0; i < _v.Count; i++)
                {
                    Vector3 w = m.MultiplyPoint3x4(_v[i]);
                    float distSq = (w - atW).sqrMagnitude;
                    if (distSq > reach)
                        continue;
                    // Two Perlin layers weighted 0.7 and 0.3, offset by the root's seed, roughen
                    // the edge of the burn.
                    float noise = Mathf.PerlinNoise(w.x * 0.37f + seed, w.z * 0.37f + w.y * 0.21f) * 0.7f + Mathf.PerlinNoise(w.x * 1.9f + seed * 2f, w.y * 1.9f + w.z * 0.6f) * 0.3f;
                    // Burn falls from 1.6 at the point to 0 at the radius, shifted by up to 0.45
                    // by the noise. Example: half the radius away with noise 0.5 gives 0.8.
                    float burn = Mathf.Clamp01((1f - Mathf.Sqrt(distSq) / radius) * 1.6f + (noise - 0.5f) * 0.9f);
                    if (burn <= 0.01f)
                        continue;
                    // Vertices below the point burn less: the factor runs from 0.75 at 1 below to
                    // 1 at 1 above, 0.875 level with it.
                    burn *= Mathf.Lerp(0.75f, 1f, Mathf.Clamp01((w.y - atW.y) * 0.5f + 0.5f));
                    Color was = _c[i];
                    Color now = Color.Lerp(was, new Color(burnt.r, burnt.g, burnt.b, was.a), burn);
                    // Above 0.55 the alpha moves toward sheen, reaching it at full burn; below
                    // that it is kept.
                    now.a = burn > 0.55f ? Mathf.Lerp(was.a, sheen, (burn - 0.55f) / 0.45f) : was.a;
                    // A change that would brighten the colour overall is skipped, so an already
                    // darker colour stays.
                    if (now.r + now.g + now.b > was.r + was.g + was.b)
                        continue;
                    _c[i] = now;
                    changed = true;
                }
                if (changed)
                    Rebuild();
                return changed;
            }

            /// <summary>Caps the slab's two sides with faces under the root, merging them once there are many.</summary>
            private void Walls(Vector4[] planes, int slab, Transform root)
            {
                // One face holder per renderer, parented under the root on its layer; Uncarve
                // finds it by name.
                if (_faces == null)
                {
                    GameObject go = new GameObject("~carved faces");
                    go.layer = root.gameObject.layer;
                    _faces = go.transform;
                    _faces.SetParent(root, false);
                }
                // From this renderer's space to the root's, where the caps are built.
                Matrix4x4 toRoot = root.worldToLocalMatrix * transform.localToWorldMatrix;
                Vector3 inside = root.position + root.up * 0.8f;
                for (int side = 0; side < 2; side++)
                {
                    List<Vector3> seg = side == 0 ? _sa : _sb;
                    List<Vector3> segN = side == 0 ? _sna : _snb;
                    // A side needs at least two segments (four points) to be capped.
                    if (seg.Count < 4)
                        continue;
                    _seg.Clear();
                    _segN.Clear();
                    foreach (Vector3 p in seg)
                        _seg.Add(toRoot.MultiplyPoint3x4(p));
                    foreach (Vector3 n in segN)
                        _segN.Add(toRoot.MultiplyVector(n));
                    // This side's world slab face gives the cap's normal.
                    Vector4 pl = planes[slab + side];
                    Vector3 normal = new Vector3(pl.x, pl.y, pl.z);
                    Renderer owner = _mr != null ? _mr : GetComponent<Renderer>();
                    SwingAnatomySection.Cap(owner, _seg, _segN, 0, _seg.Count, normal, _faces, _faces, inside, false, 1);
                }
                // Past 24 face objects they are merged, at most once every 0.3 seconds per
                // renderer.
                if (_faces.childCount > 24 && Time.time > _mergeAt)
                {
                    _mergeAt = Time.time + 0.3f;
                    Merge(_faces);
                }
            }

            /// <summary>Splits a polygon by a plane, adding the crossing vertices; the crossing edge goes to <paramref name="seg"/>.</summary>
            private void Split(List<int> poly, Vector4 pl, List<int> inside, List<int> outside, List<Vector3> seg, List<Vector3> segN)
            {
                inside.Clear();
                outside.Clear();
                int count = poly.Count;
                int first = -1;
                int second = -1;
                for (int i = 0; i < count; i++)
                {
                    int a = poly[i];
                    int b = poly[(i + 1) % count];
                    float da = D(pl, _v[a]);
                    float db = D(pl, _v[b]);
                    // A vertex goes inside only when it is clearly inside; vertices within Eps of
                    // the plane go outside.
                    if (da <= -Eps)
                        inside.Add(a);
                    else
                        outside.Add(a);
                    // An edge whose ends are on opposite sides gets a new vertex at the crossing,
                    // interpolated in every channel and added to both halves. Example: da 0.2 and
                    // db -0.6 give t 0.25.
                    if (da <= -Eps != db <= -Eps)
                    {
                        float t = da / (da - db);
                        int added = _v.Count;
                        _v.Add(Vector3.Lerp(_v[a], _v[b], t));
                        _n.Add(Vector3.Lerp(_n[a], _n[b], t).normalized);
                        _uv.Add(Vector2.Lerp(_uv[a], _uv[b], t));
                        if (_hasC)
                            _c.Add(Color.Lerp(_c[a], _c[b], t));
                        if (_hasUv1)
                            _uv1.Add(Vector2.Lerp(_uv1[a], _uv1[b], t));
                        if (_hasTan)
                            _tan.Add(Vector4.Lerp(_tan[a], _tan[b], t));
                        inside.Add(added);
                        outside.Add(added);
                        if (first < 0)
                            first = added;
                        else
                            second = added;
                    }
                }
                // A convex polygon crosses a plane at most twice; those two new vertices make the
                // outline segment.
                if (seg != null && first >= 0 && second >= 0)
                {
                    seg.Add(_v[first]);
                    seg.Add(_v[second]);
                    segN.Add(_n[first]);
                    segN.Add(_n[second]);
                }
            }

            /// <summary>
            /// Plane value at a point: negative inside, scaled by the normal's length.
            /// </summary>
            private static float D(Vector4 pl, Vector3 p)
            {
                return pl.x * p.x + pl.y * p.y + pl.z * p.z + pl.w;
            }
        }

        /// <summary>Destroys a merged mesh with its object.</summary>
        private sealed class OwnMerged : MonoBehaviour
        {
            public Mesh mesh;

            private void OnDestroy()
            {
                if (mesh != null)
                    Destroy(mesh);
            }
        }
    }
}
