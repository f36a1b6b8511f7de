/*
 * Moves the dam's lift cars and gantry hoist each physics step, and holds the records and builders
 * used by the dam's lights and sea. A DamLift eases its car toward a called stop, and it carries a
 * rider standing in its footprint along with it. The static Lift, PierLift and YardLift classes
 * pass their calls through to the _shaftLift, _pierLift and _yardLift instances. CaseLift is a
 * single static hoist that steps through climb, cross and descend phases, then raises Arrived when
 * it sets down. Setup code assigns the transforms and stops, then calls Snap to place everything,
 * and Forget drops those references. The rest are plain data holders, guard components that react
 * to OnDisable or OnDestroy, a mesh builder for the sea, and OpenKit helpers that make reef
 * materials, caustic and sand textures, and fish assets.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Swing.UnityPort
{
    public sealed partial class SwingDam : MonoBehaviour
    {
        /// <summary>A lift car moving between fixed deck heights, carrying a rider standing on it.</summary>
        internal sealed partial class DamLift
        {
            /// <summary>
            /// Fixed caps the car's speed at topSpeed. accel sets how fast the car speeds up after
            /// a call, and it also sets the braking curve near the target.
            /// </summary>
            public float topSpeed = 4.2f;
            public float accel = 2.2f;
            /// <summary>
            /// Sound name passed to SwingSfx.LoopAt. Fixed sends it at volume 0.8 on each moving
            /// step and at volume 0 once the car arrives.
            /// </summary>
            public string hum = "lift_hum";
            /// <summary>
            /// Index of the stop being travelled to while moving, or -1 when no trip is pending.
            /// _at only takes this value on arrival.
            /// </summary>
            private int _to = -1;

            /// <summary>
            /// True when the rider's position, converted by SwingDam.Loc, falls within the car's
            /// footprint and height band. half.x bounds x and half.y bounds z. For example, with
            /// local.x 10 and half.x 1.5, a rider at x 11.4 counts and one at 11.6 does not. The
            /// rider must also be between ShaftT below the deck and 2.6 above it.
            /// </summary>
            public bool RiderOn
            {
                get
                {
                    Rigidbody rider = SwingDam.Rider();
                    if (rider == null || car == null)
                    {
                        return false;
                    }
                    Vector3 rl = SwingDam.Loc(rider.position);
                    return Mathf.Abs(rl.x - local.x) <= half.x && Mathf.Abs(rl.z - local.z) <= half.y
                        && rl.y > _y - ShaftT && rl.y < _y + 2.6f;
                }
            }

            public float DeckY
            {
                get { return _y; }
            }

            /// <summary>
            /// Out-of-range indices and a null stops array are ignored. A call made while moving
            /// retargets the car and sets its speed back to zero, so the car ramps up again from
            /// where it is.
            /// </summary>
            public void Call(int i)
            {
                if (stops == null || i < 0 || i >= stops.Length)
                {
                    return;
                }
                // This check applies only at rest. While moving, _at still holds the departure
                // stop, so calling it turns the car back.
                if (i == _at && !_moving)
                {
                    return;
                }
                _to = i;
                _moving = true;
                _v = 0f;
                SwingDam.Sfx("lift_start", "lift_button", SwingDam.W(local.x, _y, local.z), 0.8f, 6f);
                Debug.Log(string.Format("[SWING] dam · {0} to stop {1}", name, i));
            }

            /// <summary>
            /// From a middle stop the car goes to stop 0. While moving, the choice uses the last
            /// stop it arrived at, not the current target.
            /// </summary>
            public void Ride()
            {
                // Toggles between the first and the last stop.
                if (stops != null)
                {
                    Call(_at == 0 ? stops.Length - 1 : 0);
                }
            }

            /// <summary>
            /// Teleports the car with no sound and cancels any trip. An index past either end is
            /// clamped, so 7 with three stops becomes stop 2.
            /// </summary>
            public void Snap(int i)
            {
                if (stops == null)
                {
                    return;
                }
                _at = Mathf.Clamp(i, 0, stops.Length - 1);
                _y = stops[_at];
                _moving = false;
                _to = -1;
                Place();
            }

            /// <summary>
            /// After this, Fixed does nothing and RiderOn is false until new references are
            /// assigned. _y keeps its last value.
            /// </summary>
            public void Forget()
            {
                car = null;
                body = null;
                stops = null;
                _moving = false;
                _at = 0;
                _to = -1;
            }

            /// <summary>
            /// Runs once per physics step. It advances _y toward the target, carries the rider by
            /// this step's velocity, and then moves the car.
            /// </summary>
            public void Fixed(float dt)
            {
                if (car == null || stops == null)
                {
                    return;
                }
                // The rider test uses the deck height from before this step's move, so a rider
                // standing on the deck still counts while it pulls away.
                float oldY = _y;
                if (_moving)
                {
                    float target = stops[_to];
                    float left = Mathf.Abs(target - _y);
                    // The speed is the smallest of three values: the ramped-up speed, topSpeed,
                    // and sqrt(2·accel·distance left), which is the speed from which accel can
                    // still stop the car in time. With accel 2.2 and 0.5 left, that last term is
                    // about 1.48.
                    _v = Mathf.Min(Mathf.Min(_v + accel * dt, topSpeed),
                        Mathf.Sqrt(2f * accel * Mathf.Max(left, 0.001f)));
                    // Near the target the braking term heads toward zero. At 0.01 left it is about
                    // 0.21, so this floor keeps the car closing at 0.25 per second instead of
                    // crawling.
                    _v = Mathf.Max(_v, 0.25f);
                    _y = Mathf.MoveTowards(_y, target, _v * dt);
                    SwingSfx.LoopAt(hum, 0.8f, car.position, 6f, 1f, 3f);
                    // MoveTowards does not overshoot, so the car does end within this tolerance,
                    // and the assignment makes the stop height exact.
                    if (Mathf.Abs(_y - target) < 0.002f)
                    {
                        _y = target;
                        _moving = false;
                        _at = _to;
                        _v = 0f;
                        SwingSfx.LoopAt(hum, 0f, car.position, 6f, 1f, 3f);
                        SwingDam.Sfx("lift_stop", "door_close", car.position, FinSink, 6f);
                        Debug.Log(string.Format("[SWING] dam · {0} at stop {1}", name, _at));
                    }
                }
                // The car's target position in world space. Dividing this step's displacement by
                // dt gives the velocity handed to the carry helper, and the dt guard avoids
                // dividing by zero.
                Vector3 to = SwingDam.W(local.x, _y, local.z);
                Vector3 vel = (to - car.position) / Mathf.Max(dt, 0.0001f);
                Rigidbody rider = SwingDam.Rider();
                // This repeats the RiderOn footprint test, but against oldY and before the car
                // moves.
                if (rider != null && body != null)
                {
                    Vector3 rl = SwingDam.Loc(rider.position);
                    if (Mathf.Abs(rl.x - local.x) <= half.x && Mathf.Abs(rl.z - local.z) <= half.y
                        && rl.y > oldY - ShaftT && rl.y < oldY + 2.6f)
                    {
                        SwingPlatformCarry.Carry(rider, vel, body, Vector3.zero);
                    }
                }
                // A car with a Rigidbody is moved through MovePosition within the physics
                // simulation. A car without one is set directly on its transform.
                if (body != null)
                {
                    body.MovePosition(to);
                }
                else
                {
                    car.position = to;
                }
            }

            /// <summary>
            /// Places the car at _y with no velocity or rider carry. Snap uses it.
            /// </summary>
            private void Place()
            {
                if (car != null)
                {
                    car.position = SwingDam.W(local.x, _y, local.z);
                }
            }
        }

        /// <summary>
        /// Static access to the shaft lift. The internal properties let setup code write
        /// _shaftLift's references, and the public members expose its status and calls.
        /// </summary>
        public static class Lift
        {
            internal static Transform car
            {
                get { return _shaftLift.car; }
                set { _shaftLift.car = value; }
            }

            internal static Rigidbody body
            {
                get { return _shaftLift.body; }
                set { _shaftLift.body = value; }
            }

            internal static float[] stops
            {
                get { return _shaftLift.stops; }
                set { _shaftLift.stops = value; }
            }

            internal static Vector3 local
            {
                get { return _shaftLift.local; }
                set { _shaftLift.local = value; }
            }

            internal static Vector2 half
            {
                get { return _shaftLift.half; }
                set { _shaftLift.half = value; }
            }

            public static int At
            {
                get { return _shaftLift.At; }
            }

            public static bool Moving
            {
                get { return _shaftLift.Moving; }
            }

            public static int Stops
            {
                get { return _shaftLift.Stops; }
            }

            public static bool RiderOn
            {
                get { return _shaftLift.RiderOn; }
            }

            public static void Call(int i)
            {
                _shaftLift.Call(i);
            }

            public static void Ride()
            {
                _shaftLift.Ride();
            }

            internal static void Snap(int i)
            {
                _shaftLift.Snap(i);
            }

            internal static void Forget()
            {
                _shaftLift.Forget();
            }

            internal static void Step(float dt)
            {
            }

            internal static void Fixed(float dt)
            {
                _shaftLift.Fixed(dt);
            }
        }

        /// <summary>
        /// Exposes only the pier lift's status, its calls and its platform transform. Assigning its
        /// references happens elsewhere.
        /// </summary>
        public static class PierLift
        {
            public static int At
            {
                get { return _pierLift.At; }
            }

            public static bool Moving
            {
                get { return _pierLift.Moving; }
            }

            public static void Call(int stop)
            {
                _pierLift.Call(stop);
            }

            public static void Ride()
            {
                _pierLift.Ride();
            }

            public static Transform Platform
            {
                get { return _pierLift.car; }
            }
        }

        /// <summary>
        /// Works the same way as PierLift, but for _yardLift.
        /// </summary>
        public static class YardLift
        {
            public static int At
            {
                get { return _yardLift.At; }
            }

            public static bool Moving
            {
                get { return _yardLift.Moving; }
            }

            public static void Call(int stop)
            {
                _yardLift.Call(stop);
            }

            public static void Ride()
            {
                _yardLift.Ride();
            }

            public static Transform Platform
            {
                get { return _yardLift.car; }
            }
        }

        /// <summary>A two-bay gantry hoist: the trolley runs along the beam and the platform
        /// hangs from it on cables.</summary>
        public static class CaseLift
        {
            /// <summary>
            /// Scene references that Place moves. The platform can also be driven through body.
            /// </summary>
            internal static Transform trolley;
            internal static Transform hook;
            internal static Transform platform;
            internal static Rigidbody body;
            /// <summary>
            /// cables, cableTops and cableFeet are matched by index. Each top and foot holds an x/z
            /// offset from the trolley's x and z, and a cable with no matching offsets is skipped.
            /// </summary>
            internal static readonly List<Transform> cables = new List<Transform>(4);
            internal static readonly List<Vector3> cableTops = new List<Vector3>(4);
            internal static readonly List<Vector3> cableFeet = new List<Vector3>(4);
            /// <summary>
            /// xNear and xFar give the local x of bay 0 and bay 1, and z is the fixed depth the
            /// hoist runs along.
            /// </summary>
            internal static float xNear;
            internal static float xFar;
            internal static float z;
            /// <summary>
            /// restY is the platform height when set down, carryY is its height while crossing, and
            /// beamY is the trolley's height.
            /// </summary>
            internal static float restY;
            internal static float carryY;
            internal static float beamY;
            /// <summary>
            /// Half-extents of the footprint used for the rider test. x bounds local x and y bounds
            /// local z.
            /// </summary>
            internal static Vector2 half;

            /// <summary>
            /// _x and _y hold the platform's current local position, and Fixed advances them. _at
            /// is the bay it rests at, 0 or 1, and _to is the bay it is heading to, or -1.
            /// </summary>
            private static float _x;
            private static float _y;
            private static int _at;
            private static int _to = -1;
            private static int _phase; // 0 rest, 1 hoist up, 2 run across, 3 hoist down
            /// <summary>
            /// Hoist is the vertical speed in phases 1 and 3. Run caps the horizontal speed in
            /// phase 2.
            /// </summary>
            private const float Hoist = 0.85f;
            private const float Run = 2.2f;

            /// <summary>
            /// The bay the hoist rests at, or the bay it is heading to while it moves.
            /// </summary>
            public static int End
            {
                get { return _phase == 0 ? _at : _to; }
            }

            public static bool Moving
            {
                get { return _phase != 0; }
            }

            public static Transform Platform
            {
                get { return platform; }
            }

            public static Vector3 Deck
            {
                get { return platform != null ? platform.position : Vector3.zero; }
            }

            /// <summary>
            /// Invoked with the bay index once the platform is set down. Forget clears the
            /// subscribers.
            /// </summary>
            public static event Action<int> Arrived;

            /// <summary>
            /// Only bays 0 and 1 are valid. Calling the other bay mid-trip sets phase 1 again. If
            /// the platform is already at carryY, phase 1 finishes on the next step and the trolley
            /// runs to the new bay. If it was descending, it climbs back up first.
            /// </summary>
            public static void Call(int end)
            {
                if (platform == null || end < 0 || end > 1)
                {
                    return;
                }
                if (end == _at && _phase == 0)
                {
                    return;
                }
                if (_phase != 0 && end == _to)
                {
                    return;
                }
                _to = end;
                _phase = 1;
                Debug.Log("[SWING] dam · hoist to the " + (end == 0 ? "near" : "far") + " bay");
            }

            /// <summary>
            /// At rest this flips _at, so bay 0 goes to 1. While moving it aims at the opposite of
            /// _to, which reverses the trip.
            /// </summary>
            public static void Ride()
            {
                // Like the plain Lift.Ride: the crane only knows two bays, so ride toggles.
                int target = _phase == 0 ? 1 - _at : 1 - _to;
                Call(target);
            }

            /// <summary>
            /// An end of 0 places the hoist at xNear and any other value at xFar. Everything,
            /// including the platform, is placed at restY, and Arrived is not raised.
            /// </summary>
            internal static void Snap(int end)
            {
                if (platform == null)
                {
                    return;
                }
                _at = end;
                _phase = 0;
                _to = -1;
                _x = end == 0 ? xNear : xFar;
                _y = restY;
                Place(_x, _y, true);
            }

            /// <summary>
            /// Clearing Arrived stops handlers subscribed for the dropped platform from running
            /// later. _x and _y keep their values.
            /// </summary>
            internal static void Forget()
            {
                platform = null;
                hook = null;
                trolley = null;
                body = null;
                cables.Clear();
                cableTops.Clear();
                cableFeet.Clear();
                _phase = 0;
                _at = 0;
                _to = -1;
                Arrived = null;
            }

            /// <summary>
            /// Runs per frame. The motor loop plays at volume 0.9 in any phase other than rest.
            /// </summary>
            internal static void Step(float dt)
            {
                if (platform == null)
                {
                    return;
                }
                // Motor hum while climbing, running, or descending.
                SwingSfx.LoopAt(
                    "crane_motor",
                    _phase != 0 ? 0.9f : 0f,
                    trolley != null ? trolley.position : platform.position,
                    8f, 1f, 3f);
            }

            /// <summary>
            /// Phases run in order: 1 climbs to carryY, 2 runs to the target bay's x, and 3
            /// descends to restY. Because MoveTowards lands exactly on its target, each
            /// Approximately check passes on the step that arrives.
            /// </summary>
            internal static void Fixed(float dt)
            {
                if (platform == null)
                {
                    return;
                }
                float oldX = _x, oldY = _y;
                if (_phase == 1)
                {
                    _y = Mathf.MoveTowards(_y, carryY, Hoist * dt);
                    if (Mathf.Approximately(_y, carryY))
                    {
                        _phase = 2;
                    }
                }
                else if (_phase == 2)
                {
                    float tx = _to == 0 ? xNear : xFar;
                    float dist = Mathf.Abs(tx - _x);
                    // Speed falls off by 0.6 per unit as the remaining distance shrinks and never
                    // goes above Run. ShaftT keeps a floor so the trolley still reaches its
                    // target.
                    float speed = Mathf.Min(Run, ShaftT + dist * 0.6f);
                    _x = Mathf.MoveTowards(_x, tx, speed * dt);
                    if (Mathf.Approximately(_x, tx))
                    {
                        _phase = 3;
                    }
                }
                else if (_phase == 3)
                {
                    _y = Mathf.MoveTowards(_y, restY, Hoist * dt);
                    if (Mathf.Approximately(_y, restY))
                    {
                        _phase = 0;
                        // The state is set to rest before Arrived is raised, so a handler sees End
                        // as the new bay and can call again.
                        _at = _to;
                        _to = -1;
                        SwingDam.Sfx("lift_stop", "door_close", platform.position, 0.8f, 7f);
                        Debug.Log("[SWING] dam · hoist set down at the "
                                  + (_at == 0 ? "near" : "far") + " bay");
                        // The delegate is copied to a local before the call. The call is wrapped
                        // so that a throwing handler is only logged and does not break the physics
                        // step.
                        try
                        {
                            var h = Arrived;
                            if (h != null)
                            {
                                h(_at);
                            }
                        }
                        catch (Exception e)
                        {
                            Debug.LogException(e);
                        }
                    }
                }
                Vector3 to = W(_x, _y, z);
                Vector3 vel = (to - platform.position) / Mathf.Max(dt, 0.0001f);
                Rigidbody rider = Rider();
                if (rider != null && body != null)
                {
                    Vector3 rl = Loc(rider.position);
                    // These bounds are strict, while DamLift uses <=. They are measured against
                    // the position before this step, because _x may have just changed.
                    if (Mathf.Abs(rl.x - oldX) < half.x && Mathf.Abs(rl.z - z) < half.y
                        && rl.y > oldY - ShaftT && rl.y < oldY + 2.6f)
                    {
                        SwingPlatformCarry.Carry(rider, vel, body, Vector3.zero);
                    }
                }
                if (body != null)
                {
                    body.MovePosition(to);
                }
                else
                {
                    platform.position = to;
                }
                // Trolley, hook and cables follow; the platform was moved above.
                Place(_x, _y, false);
            }

            /// <summary>
            /// Derives the trolley, hook and cable poses from one x and y. The trolley sits on the
            /// beam at x, and the hook hangs 1.6 above the platform.
            /// </summary>
            private static void Place(float x, float y, bool platformToo = true)
            {
                if (platformToo && platform != null)
                    platform.position = W(x, y, z);
                if (trolley != null)
                    trolley.position = W(x, beamY, z);
                if (hook != null)
                    hook.position = W(x, y + 1.6f, z);
                for (int i = 0; i < cables.Count; i++)
                {
                    Transform cable = cables[i];
                    if (cable == null || i >= cableTops.Count || i >= cableFeet.Count)
                        continue;
                    // A cable runs from 0.35 below the beam down to 0.2 above the platform. With
                    // beamY 10.35 and y 4, the top is at 10 and the foot at 4.2, so length 5.8 and
                    // centre 7.1.
                    Vector3 top = W(x + cableTops[i].x, beamY - 0.35f, z + cableTops[i].z);
                    Vector3 feet = W(x + cableFeet[i].x, y + 0.2f, z + cableFeet[i].z);
                    Vector3 delta = top - feet;
                    // A floor on the length keeps the division and the scale away from zero. The
                    // transform is set to the midpoint, rotated so its up axis lies along the
                    // cable, and given half the length as its y scale.
                    float len = Mathf.Max(0.05f, delta.magnitude);
                    cable.position = (top + feet) * 0.5f;
                    cable.rotation = Quaternion.FromToRotation(Vector3.up, delta / len);
                    cable.localScale = new Vector3(0.03f, len * 0.5f, 0.03f);
                }
            }
        }

        private sealed class Beacon
        {
            public Transform rotor;
            public Renderer lens;
            public Light light;
            public string zone;
            public bool strobe;
            public SwingCarGlass glass;
            public bool shotSeen;
        }

        /// <summary>
        /// State record for each searchlight. beamLen starts at 60.
        /// </summary>
        private sealed class Searchlight
        {
            public Transform head;
            public Renderer lens, shaft, glare;
            public GameObject beamHold;
            public Light light;
            public Collider lamp;
            public float baseYaw;
            public float phase;
            public float yaw, pitch, yawV, pitchV;
            public float lit;
            public float smokeUntil;
            public float smokeAt;
            public float beamLen = 60f;
            public bool dead;
            public bool hits;
            public bool onSea;
            public bool real;
            public Vector3 spot;
        }

        private sealed class Spill
        {
            public Vector3 foot, flow;
            public float width;
            public ParticleSystem mist;
            public float foamAt;
        }

        /// <summary>
        /// Pose record. fwd starts at Vector3.back, and has marks whether the pose has been filled.
        /// </summary>
        private sealed class CastBody
        {
            public Vector3 pos;
            public float bank;
            public bool has;
            public Vector3 fwd = Vector3.back;
        }

        /// <summary>Turns the hybrid room light off when disabled.</summary>
        private sealed class HybridGuard : MonoBehaviour
        {
            /// <summary>
            /// Unity also calls OnDisable when an active object is destroyed, so the light is
            /// switched off in that case too.
            /// </summary>
            private void OnDisable()
            {
                SwingDam.HybridRoomLightOff();
            }
        }

        private sealed class SeaLaneOut
        {
            public string name;
            public Vector3[] p;
            public float r;
            public Vector3 lo, hi;
        }

        private sealed class SeaBandOut
        {
            public string name;
            public Vector3 c, r;
        }

        /// <summary>Growing vertex, colour, uv and triangle lists that build into a sea-owned mesh.</summary>
        private sealed class SeaMesh
        {
            public readonly List<Vector3> v = new List<Vector3>(4096);
            public readonly List<Vector3> n = new List<Vector3>(4096);
            public readonly List<Color> colour = new List<Color>(4096);
            public readonly List<Vector2> uv = new List<Vector2>(4096);
            public readonly List<Vector4> uv2 = new List<Vector4>(4096);
            public readonly List<int> t = new List<int>(8192);

            /// <summary>
            /// Appends one entry to every per-vertex list, so all of them stay the same length, and
            /// returns the new vertex's index for use with Tri or Quad.
            /// </summary>
            public int Vert(Vector3 p, Vector3 nn, Color c, Vector2 u, Vector4 u2)
            {
                v.Add(p);
                n.Add(nn);
                colour.Add(c);
                uv.Add(u);
                uv2.Add(u2);
                return v.Count - 1;
            }

            public int Vert(Vector3 p, Vector3 nn, Color c)
            {
                return Vert(p, nn, c, Vector2.zero, Vector4.zero);
            }

            public void Tri(int a, int b, int c)
            {
                t.Add(a);
                t.Add(b);
                t.Add(c);
            }

            /// <summary>
            /// Splits the quad into triangles a,b,c and a,c,d along the a–c diagonal, so a, b, c, d
            /// should go around the quad in order.
            /// </summary>
            public void Quad(int a, int b, int c, int d)
            {
                t.Add(a);
                t.Add(b);
                t.Add(c);
                t.Add(a);
                t.Add(c);
                t.Add(d);
            }

            public Mesh Build(string name, bool recalcNormals = false, float sway = 0f)
            {
                Mesh mesh = new Mesh { name = name };
                // 16-bit indices reach at most 65535, so meshes with more than 65000 vertices
                // switch to 32-bit indices.
                mesh.indexFormat = v.Count > 65000
                    ? UnityEngine.Rendering.IndexFormat.UInt32
                    : UnityEngine.Rendering.IndexFormat.UInt16;
                mesh.SetVertices(v);
                mesh.SetNormals(n);
                mesh.SetColors(colour);
                mesh.SetUVs(0, uv);
                mesh.SetUVs(1, uv2);
                mesh.SetTriangles(t, 0);
                if (recalcNormals)
                {
                    mesh.RecalculateNormals();
                }
                // Degenerate normals point up.
                Vector3[] normals = mesh.normals;
                bool patched = false;
                for (int i = 0; i < normals.Length; i++)
                {
                    // The negated test also catches NaN normals, which fail every comparison, and
                    // replaces them with up.
                    if (!(normals[i].sqrMagnitude > 1e-08f))
                    {
                        normals[i] = Vector3.up;
                        patched = true;
                    }
                }
                if (patched)
                {
                    mesh.normals = normals;
                }
                mesh.RecalculateBounds();
                // Bounds.Expand grows the total size, so sway 0.5 adds 1 per axis and moves each
                // face out by 0.5.
                if (sway > 0f)
                {
                    Bounds bounds = mesh.bounds;
                    bounds.Expand(sway * 2f);
                    mesh.bounds = bounds;
                }
                return SwingDam.SeaOwn(mesh);
            }
        }

        private sealed class SeaGuard : MonoBehaviour
        {
            private void OnDisable()
            {
                // Acts only while the sea is marked on, so the reset happens once. It also clears
                // the under-sea state.
                if (!SwingDam._seaOn)
                {
                    return;
                }
                SwingDam._seaOn = false;
                SwingDam.SeaLastSound(0f);
                SwingDam._seaUnder = false;
                SwingDam._seaUnder01 = 0f;
            }
        }

        /// <summary>
        /// One instanced group: count instances, with matrices in m and per-instance phase, swim
        /// and stroke values.
        /// </summary>
        private sealed class Kind
        {
            public string name;
            public Mesh mesh;
            public Material mat;
            public int count;
            public Matrix4x4[] m;
            public float[] phase;
            public float[] swim;
            public MaterialPropertyBlock props;
            public float[] stroke;
            public string module;
            public bool off;
            public float beat = -1f;
            public int beatFrame = -1;
        }

        private sealed class Lane
        {
            public Vector3[] p;        // waypoints
            public Vector3[] up;
            public float[] cum;        // arclength to each waypoint
            public float len;
        }

        private sealed class Runner
        {
            public Kind kind;
            public int index;          // the instance in kind.m this runner writes its pose to
            public Lane lane;
            /// <summary>
            /// at is the runner's position along the lane's arc length, compared against lane.cum
            /// and lane.len.
            /// </summary>
            public float at;
            public float at0;
            public float speed, vary;
            public float bank, bankK = 9f;
            public Vector3 fwd;
            public Vector3 pos;
            public bool started;
            public bool hold;
            public float swim = 1f, scale = 1f;
        }

        private sealed class SeaLightGuard : MonoBehaviour
        {
            private void OnDisable()
            {
                SwingDam.LightGiveBack();
            }
        }

        /// <summary>Lets go of the original sea when its object is destroyed.</summary>
        private sealed class SeaGuardOld : MonoBehaviour
        {
            private void OnDestroy()
            {
                // Acts only when this object is the recorded old sea.
                if (!ReferenceEquals(SwingDam._seaOld, transform))
                {
                    return;
                }
                if (SwingDam.SeaOriginal)
                {
                    // With the original sea active, it is switched off and unsubscribed from
                    // SwingSaveGame.Loaded, and the room is restored. If RoomPutBackOld throws,
                    // the exception is logged and a fixed note goes into the message instead.
                    SwingDam.SeaOriginal = false;
                    SwingSaveGame.Loaded -= SwingDam.SeaOriginalKeysTaken;
                    string mend;
                    try
                    {
                        mend = SwingDam.RoomPutBackOld();
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                        mend = "the room not put back";
                    }
                    Debug.Log("[SWING] dam · sea (original) · let go (its sea went with the dam): "
                        + mend + "; the new sea walk is the sea again");
                }
                // The old-sea references are dropped in every case that passes the check above,
                // whether or not the original sea was active.
                SwingDam.SeaForgetOld(true);
            }
        }

        private sealed class KindOld
        {
            public string name;
            public Mesh mesh;
            public Material mat;
            public int count;
            public Matrix4x4[] m;
            public float[] phase;
            public float[] swim;
            public MaterialPropertyBlock props;
            public float[] stroke;
            public float beat = -1f;
            public int beatFrame = -1;
        }

        private sealed class ShoalOld
        {
            public KindOld kind;
            public int first, count;
            public bool tube;
            public float s, home;
            public float sLo, sHi;
            public float lead;
            public float aS, phi0, aPhi, d0, thick;
            public float w, tau;
            public float scale, pace;
            public float[] lag;
            public float[] oPhi, oD;
            public float[] flee;
            public Vector3[] prev;
        }

        private sealed class LaneOld
        {
            public Vector3[] p;        // waypoints
            public Vector3[] up;
            public float[] cum;        // arclength to each waypoint
            public float len;
        }

        private sealed class RunnerOld
        {
            public KindOld kind;
            public int index;
            public LaneOld lane;
            public float at;
            public float speed, vary;
            public float bank, bankK = 9f;
            public Vector3 fwd;
            public Vector3 pos;
            public bool started;
            public float swim = 1f, scale = 1f;
        }

        internal static partial class OpenKit
        {
            private static bool _palette;

            /// <summary>
            /// Runs ReefPalette once per run. The flag never resets.
            /// </summary>
            private static void Palette()
            {
                if (_palette)
                {
                    return;
                }
                _palette = true;
                ReefPalette();
            }

            /// <summary>
            /// Removes the object from _seaOwned and returns the same object. A null passes through
            /// unchanged.
            /// </summary>
            private static T Lend<T>(T o) where T : UnityEngine.Object
            {
                if (o != null)
                {
                    _seaOwned.Remove(o);
                }
                return o;
            }

            /// <summary>Hard and soft reef materials on the Swing/SeaReef shader; both stay
            /// null when the shader is missing.</summary>
            internal static void ReefMaterials(out Material hard, out Material soft)
            {
                hard = null;
                soft = null;
                Shader sh = SeaShader("Swing/SeaReef");
                if (sh == null)
                {
                    return;
                }
                // Both materials share this single pore texture and the four settings in the loop.
                // They differ only in _Sway and _Cull.
                Texture2D pores = SwingDam.Paint(128, 128, ReefPorePixel, false, true);
                pores.name = "OpenSeaReefPores";
                hard = new Material(sh) { name = "OpenSeaReefHard" };
                soft = new Material(sh) { name = "OpenSeaReefSoft" };
                foreach (Material m in new Material[] { hard, soft })
                {
                    m.SetTexture("_MainTex", pores);
                    m.SetFloat("_Lift", 1.1f);
                    m.SetFloat("_CausticK", 1f);
                    m.SetFloat("_Drain", 0.45f);
                    m.SetFloat("_Glow", 0.6f);
                }
                hard.SetFloat("_Sway", 0f);
                hard.SetFloat("_Cull", 2f);
                soft.SetFloat("_Sway", 1f);
                soft.SetFloat("_Cull", 0.0f);
            }

            /// <summary>One seamless 256x256 mono caustics layer: the gap between the two nearest
            /// points of a tiled 7x7 jittered-point grid, sharpened, with mipmaps.</summary>
            internal static Texture2D Caustics()
            {
                // The fixed seed makes the same point layout, and so the same texture, on every
                // run.
                System.Random rnd = new System.Random(789079);
                Vector2[] pts = new Vector2[49];
                for (int i = 0; i < pts.Length; i++)
                {
                    pts[i] = new Vector2((float)rnd.NextDouble(), (float)rnd.NextDouble());
                }
                Color32[] px = new Color32[256 * 256];
                for (int y = 0; y < 256; y++)
                {
                    for (int x = 0; x < 256; x++)
                    {
                        // Maps the pixel into 7x7 cell space. For example, x 128 gives gx 3.5 in
                        // cell 3, and each cell holds one point from pts.
                        float gx = x / 256f * 7f;
                        float gy = y / 256f * 7f;
                        int ix = Mathf.FloorToInt(gx);
                        int iy = Mathf.FloorToInt(gy);
                        // a and b track the nearest and second-nearest distances. They start at 9,
                        // which is above any distance reachable inside the 3x3 block of cells, so
                        // the first real distances always replace them.
                        float a = 9f;
                        float b = 9f;
                        for (int oy = -1; oy <= 1; oy++)
                        {
                            for (int ox = -1; ox <= 1; ox++)
                            {
                                int nx = ix + ox;
                                int ny = iy + oy;
                                // Neighbour indices wrap modulo 7, adjusted so negatives stay in
                                // range. For example, -1 becomes 6, so the edges match and the
                                // texture tiles seamlessly.
                                Vector2 p = pts[((ny % 7) + 7) % 7 * 7 + (nx % 7 + 7) % 7];
                                float d = Vector2.Distance(new Vector2(gx, gy), new Vector2(nx + p.x, ny + p.y));
                                if (d < a)
                                {
                                    b = a;
                                    a = d;
                                }
                                else if (d < b)
                                {
                                    b = d;
                                }
                            }
                        }
                        // m is near 0 on the borders between cells, where the two nearest points
                        // are about equally far. There v reaches 255, and it fades out as m nears
                        // SchBaitLen.
                        float m = b - a;
                        byte v = (byte)(Mathf.Clamp01(Mathf.Pow(Mathf.Clamp01(1f - m / SchBaitLen), 3.2f)) * 255f);
                        px[y * 256 + x] = new Color32(v, v, v, 255);
                    }
                }
                Texture2D t = new Texture2D(256, 256, TextureFormat.RGBA32, true, true) { name = "OpenSeaCaustics" };
                t.wrapMode = TextureWrapMode.Repeat;
                t.filterMode = FilterMode.Trilinear;
                t.SetPixels32(px);
                // Generates mipmaps and keeps the pixels readable.
                t.Apply(true, false);
                return t;
            }

            /// <summary>128x128 sand tile: sine dune banding over hashed speckle, with rare
            /// dark grains.</summary>
            internal static Texture2D Sand()
            {
                return Swing.UnityPort.SwingDam.Paint(128, 128, delegate(float u, float v) {
                    // 6.2832 is 2π. The bands and the warp use whole cycle counts per tile, 9
                    // bands along v warped by 2 waves along u with amplitude 0.35, so the tile
                    // repeats without seams.
                    float dune = 0.5f + 0.5f * Mathf.Sin(
                        (v * 9f + Mathf.Sin(u * 6.2832f * 2f) * 0.35f) * 6.2832f);
                    float grain = Swing.UnityPort.SwingDam.Hash01(u * 911f, v * 577f);
                    // Shade ranges from 0.81 to 0.99: a base of 0.86, up to 0.08 from the dunes,
                    // and ±0.05 from the grain hash.
                    float shade = 0.86f + 0.08f * dune + 0.1f * (grain - 0.5f);
                    Color col = new Color(0.82f, 0.76f, 0.6f) * shade;
                    // A second hash, above 0.985, darkens the rare grain to 55 percent.
                    if (Swing.UnityPort.SwingDam.Hash01(u * 131f + 7f, v * 173f) > 0.985f)
                    {
                        col *= 0.55f;
                    }
                    return col;
                }, false, false);
            }

            /// <summary>Mesh and instanced material for one fish kind; false for an unknown kind
            /// or when either is missing.</summary>
            internal static bool Fish(string kind, out Mesh mesh, out Material mat)
            {
                mesh = null;
                mat = null;
                // Each known kind pairs its own mesh builder with a SeaFishMat call. Any other
                // string returns false with both outputs null.
                switch (kind)
                {
                    case "bait":
                        mesh = BaitMesh();
                        mat = SeaFishMat("OpenSeaBait", BaitSkin(), 0.46f, SeamW, 0.9f, 2.4f, 0.9f, 0f, 1f, AxPadR, 0.32f);
                        break;
                    case "jack":
                        mesh = JackMesh();
                        mat = SeaFishMat("OpenSeaJack", JackSkin(), SchJackLen, 0.06f, 0.85f, ShaftIn, 0.6f, 0f, 1f, AxPadR, 0.3f);
                        break;
                    case "grouper":
                        mesh = GrouperMesh();
                        mat = SeaFishMat("OpenSeaGrouper", GrouperSkin(), YStartLat, 0.12f, FinSink, 0.9f, 0.08f, 0f, 1f, 1.75f, 0.3f);
                        break;
                    default:
                        return false;
                }
                // Both assets are taken out of _seaOwned, and instancing is enabled on the
                // material.
                Lend(mesh);
                Lend(mat);
                if (mat != null)
                {
                    mat.enableInstancing = true;
                }
                return mesh != null && mat != null;
            }

            /// <summary>An instanced, untextured fish material with the given body-wave and
            /// lighting settings.</summary>
            internal static Material FishMat(string name, float length, float wave, float waves,
                float speed, float lit, float rim)
            {
                // The white texture leaves the shading to the given parameters.
                Material m = SeaFishMat(name, Texture2D.whiteTexture, length, wave, waves, speed, 0.06f, 0f, 1f, lit, rim);
                if (m != null)
                {
                    m.enableInstancing = true;
                }
                return Lend(m);
            }

            /// <summary>Builds reef geometry into a hard and a soft mesh.</summary>
            internal sealed partial class Reef
            {
                /// <summary>
                /// The vertex counts from both meshes the reef builds into.
                /// </summary>
                public int Verts { get { return _hard.v.Count + _soft.v.Count; } }
                public int HardVerts { get { return _hard.v.Count; } }
                public int SoftVerts { get { return _soft.v.Count; } }

                private readonly SeaMesh _hard = new SeaMesh();
                private readonly SeaMesh _soft = new SeaMesh();

                public Reef()
                {
                    // Makes sure the reef palette is set up before any piece is picked.
                    OpenKit.Palette();
                }

                /// <summary>One picked reef piece for a zone, scaled about its foot.</summary>
                public void Piece(int zone, Vector3 foot, float pick, float sz, float yaw, int seed, float scale = 1f)
                {
                    ReefPiece p;
                    // Zone 1 picks far pieces and zone 0 mid pieces. Any other zone picks canyon
                    // pieces, passing true for even seeds and false for odd ones.
                    switch (zone)
                    {
                        case 1:
                            p = ReefPickFar(pick, sz, yaw, seed, foot);
                            break;
                        case 0:
                            p = ReefPickMid(pick, sz, yaw, seed, foot);
                            break;
                        default:
                            p = ReefPickCanyon(pick, sz, yaw, seed, foot, (seed & 1) == 0);
                            break;
                    }
                    Emit(p, scale);
                }

                public void Rock(Vector3 foot, float size, float tall, float yaw, int seed, float crust = 1f)
                {
                    // Builds a rock piece directly, growing straight up in two tiers with a white
                    // tint, and without the pick step.
                    ReefPiece p = new ReefPiece
                    {
                        form = ReefForm.Rock, foot = foot, grow = Vector3.up, size = size, tall = tall,
                        yaw = yaw, seed = seed, crust = crust, closed = false, tint = Color.white, tiers = 2
                    };
                    Emit(p, 1f);
                }

                public void Fan(Vector3 foot, float size, float yaw, int seed, int tint)
                {
                    // The tint index folds to one of three values: tint 4 gives 4 % 3 = 1, so 1/3
                    // + 0.01 ≈ 0.343.
                    ReefPiece p = ReefPickFan(foot, size, yaw, seed, ((tint % 3) / 3f) + 0.01f);
                    Emit(p, 1f);
                }

                /// <summary>
                /// Scales size and height, fixes minW, alpha, tube and far, then has ReefEmit write
                /// the piece into the hard and soft meshes.
                /// </summary>
                private void Emit(ReefPiece p, float scale)
                {
                    p.size *= scale;
                    p.tall *= scale;
                    p.minW = 0.08f;
                    p.alpha = 1f;
                    p.tube = false;
                    p.far = false;
                    ReefEmit(p, _hard, _soft);
                }
            }
        }
    }
}
