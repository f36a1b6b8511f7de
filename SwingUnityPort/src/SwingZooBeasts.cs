/*
 * Runs the zoo's bears and wolves as one persistent component that boots after scene load and
 * steps every animal each frame. It wakes when the camera comes within range of a fixed zoo point,
 * builds both habitats from the zoo plan and the built land, tops each one up to its head count,
 * and drives each animal through an act state machine: bears draw weighted acts, while wolves
 * follow a shared pack state led by the lowest-ranked living wolf along a ring buffer of the
 * leader's recent positions. A blast near a wall, a shot lock or Release opens an enclosure. Its
 * animals then walk a waypoint list out, are marked loose partway along it, and at the end walk
 * the street graph, hunting bystanders and the player. Habitat answers the ground, water,
 * keep-inside and steering queries each beast is bound to, and Life holds each animal's state and
 * its own xorshift random source.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The bears and the wolves, each in its own enclosure, by day and by night.
    /// The bears forage, dig, drink, swim, meet and spar, watch the visitors, and keep
    /// to their den at night. The wolves keep a pack behind a leader: rest, patrol,
    /// drink, play, greet, howl at night. A wall blown or a lock shot off and they
    /// step out one by one, into the city.
    /// </summary>
    [DefaultExecutionOrder(190)]
    public sealed class SwingZooBeasts : MonoBehaviour
    {
        /// <summary>
        /// Hands out the component's own live list, not a copy, so callers see animals added and
        /// removed as frames run. Before boot it returns an empty array.
        /// </summary>
        public static IReadOnlyList<SwingBeast> Animals => _it != null ? _it._list : Array.Empty<SwingBeast>();

        /// <summary>
        /// Target head counts that Stock tops up to. Stock counts every Life that has not left the
        /// zoo, dead bodies included, so a killed animal whose Life is still held is not replaced.
        /// </summary>
        public static int Bears = 2;
        public static int Wolves = 6;

        /// <summary>
        /// Wake and Asleep give hysteresis: the zoo wakes at 650 and sleeps only beyond 900, so a
        /// player hovering near one edge does not toggle it every frame. Positions from bystanders
        /// and the street grid are divided by U to reach these units, and multiplied by U on the
        /// way back.
        /// </summary>
        private const float U = 6.76f, Wake = 650f, Asleep = 900f, PreyAt = 18f, PanicAt = 32f;
        /// <summary>
        /// GoesForHim, scaled by a beast's Scale (never below 1), is the radius inside which a
        /// loose animal goes for the player. StrikeAt is the reach of a strike and also the width
        /// of the spawn visibility box.
        /// </summary>
        private const float GoesForHim = 9f, StrikeAt = 2.4f;

        /// <summary>
        /// The single instance. Boot creates it and Fresh clears it, and every static entry point
        /// returns early while it is null.
        /// </summary>
        private static SwingZooBeasts _it;
        /// <summary>
        /// Kept in step with _list: each Life is added together with its beast, and each removal
        /// takes both out.
        /// </summary>
        private readonly List<Life> _lives = new List<Life>(12);
        private readonly List<SwingBeast> _list = new List<SwingBeast>(12);
        private Habitat _bears, _wolves;
        private Transform _builtFor, _root;
        /// <summary>
        /// _clock only advances on frames that are stepped (not replaying, positive dt). Every
        /// until, cool and alarm deadline in this class is measured against it.
        /// </summary>
        private float _clock, _nextScan, _visitorsAt;
        private int _bearVisitors, _wolfVisitors;

        private SwingPlayerMotor _motor;
        /// <summary>
        /// Earliest unscaled time for the next search for the player motor, so the scene search
        /// runs at most once a second while no motor is found.
        /// </summary>
        private float _motorFindAt;
        /// <summary>
        /// _him is the player's position (the motor's, or the camera's when there is no motor).
        /// _eye is the main camera, which alone decides waking and sleeping.
        /// </summary>
        private Vector3 _him, _eye;

        /// <summary>
        /// Static so OnBlast can queue before or between frames. Each entry packs a position in xyz
        /// and a radius in w, and Blasts drains the queue each stepped frame.
        /// </summary>
        private static readonly Queue<Vector4> _blasts = new Queue<Vector4>(4);
        private bool _awake;
        /// <summary>
        /// Count of beasts ever made. It is mixed into the seeds so a replacement animal does not
        /// repeat its predecessor's random sequence.
        /// </summary>
        private int _made;

        // The pack, and marks for it to keep.
        private enum Pack { Rest, Patrol, Alarm, Night }
        /// <summary>
        /// Shared state of the whole pack. StepPack moves it between Rest, Patrol, Night and Alarm,
        /// and StepWolf switches each wolf's behaviour on it.
        /// </summary>
        private Pack _pack;
        /// <summary>
        /// Deadline of the current pack state. Alarm, Rest and Patrol each end when _clock passes
        /// it.
        /// </summary>
        private float _packUntil;
        /// <summary>
        /// The point the pack gathers around. Resting wolves stand at RestOffset around it, and the
        /// alarm run heads for it.
        /// </summary>
        private Vector3 _packAt;
        private bool _duskHowled;
        /// <summary>
        /// 0 means no chorus is running. A value n above 0 means the (n-1)th eligible wolf howls
        /// next.
        /// </summary>
        private int _howlStage;
        /// <summary>
        /// _howlAt is when the next night chorus may start (-1 when none is set). _howlNext spaces
        /// the howls within a chorus.
        /// </summary>
        private float _howlNext, _howlAt = -1f;
        /// <summary>
        /// A ring of 64 leader positions sampled every 0.25 s, which is 16 seconds of path for
        /// followers to tread.
        /// </summary>
        private readonly Vector3[] _trail = new Vector3[64];
        private int _trailHead;
        private float _trailAt;

        /// <summary>
        /// Holds the night level of the last stepped frame.
        /// </summary>
        private float _lastNight;

        /// <summary>
        /// Gate materials, created once on the first MakeGate and then shared by both gates.
        /// </summary>
        private static Material _iron, _brass;

        /// <summary>
        /// One enum serves both species. Loose, Prey and Bolt are only used once an animal is out,
        /// and Leave covers the walk out.
        /// </summary>
        private enum Act
        {
            None, Idle, Roam, Forage, Dig, Drink, Swim, Shake, Rest, Nap, Sit, Rear, Scratch,
            Visit, Meet, Spar, Den, InDen, Out, Watch, Flee, Threat, Charge, Retreat,
            Follow, Patrol, Play, Chase, Greet, Howl, Sleep, Leave, Loose, Prey, Bolt
        }

        /// <summary>
        /// Runs at subsystem registration to clear the static instance, so a new play session
        /// without a domain reload boots a fresh component instead of keeping a stale reference.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh() { _it = null; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // A second call finds the instance already made and does nothing, so only one
            // component ever exists.
            if (_it != null) return;
            var go = new GameObject("~SwingZooBeasts");
            // The holder survives scene loads, and Update rebuilds against whatever land root is
            // current.
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingZooBeasts>();
            // Unsubscribing first keeps the handler attached exactly once, even if Boot runs again
            // after the instance is cleared.
            SwingAnimals.Blasted -= OnBlast;
            SwingAnimals.Blasted += OnBlast;
        }

        private static void OnBlast(Vector3 at, float r)
        {
            // Only queues the blast. At most 8 are held, and further blasts are dropped until
            // Blasts drains the queue.
            if (_blasts.Count < 8) _blasts.Enqueue(new Vector4(at.x, at.y, at.z, r));
        }

        /// <summary>The job: open the enclosure and let its animals out.</summary>
        public static void Release(SwingZooPlan.Kind kind)
        {
            // Does nothing before boot or before the habitats are built, because _bears and
            // _wolves are null then. Any other kind also yields null and is ignored.
            if (_it == null) return;
            var h = kind == SwingZooPlan.Kind.Bears ? _it._bears : kind == SwingZooPlan.Kind.Wolves ? _it._wolves : null;
            if (h != null) _it.Open(h, "released");
        }

        /// <summary>A breach from outside, read the way a blast is.</summary>
        public static void Breach(Vector3 at, float r) { OnBlast(at, r); }

        /// <summary>How many are loose and alive.</summary>
        public static int LooseCount
        {
            // Counts by walking the lives, so the count is only as fresh as the last Update.
            get
            {
                int n = 0;
                if (_it != null)
                    foreach (var l in _it._lives) if (l.loose && !l.dead) n++;
                return n;
            }
        }

        /// <summary>
        /// Runs in a fixed order each frame: sense the player, wake or sleep, restock, then listen,
        /// count visitors, run the gates, apply blasts, sample the trail, step the pack, step each
        /// animal, and finally push overlaps apart.
        /// </summary>
        private void Update()
        {
            float dt = Time.deltaTime;
            // Replays and paused frames (dt of zero) leave every animal and timer untouched.
            if (SwingReplay.Replaying || dt <= 0) return;
            // Without built zoo land, every animal is struck at once, so none is left behind
            // without a home.
            if (!SwingZooLand.Built || SwingZooLand.Root == null)
            {
                if (_lives.Count > 0) StrikeAll();
                return;
            }
            // A new land root invalidates everything: animals are struck and the habitat
            // references cleared, so Habitats rebuilds against the new root on the next wake.
            if (_builtFor != SwingZooLand.Root) { StrikeAll(); _builtFor = SwingZooLand.Root; _root = null; _bears = _wolves = null; }
            _clock += dt;
            Him();

            Vector3 from = SwingZooPlan.W(150, 0, -10);
            // Flat distance from the camera to a fixed plan point. Waking looks at the camera, not
            // the motor.
            float dist = new Vector2(_eye.x - from.x, _eye.z - from.z).magnitude;
            // Waking also needs no networked room and both beast kinds reporting warm. The
            // habitats are built only once per land root.
            if (!_awake && dist <= Wake && !SwingNet.InRoom && Warm())
            {
                if (_bears == null) Habitats();
                _awake = true;
                Log(string.Format("awake, he's {0:0} m off", dist));
            }
            else if (_awake && dist > Asleep)
            { PutAwayAll(); _awake = false; Log("asleep (he's gone)"); }
            // Asleep with nothing left means no work. Loose animals kept by PutAwayAll keep the
            // rest of this running.
            if (!_awake && _lives.Count == 0) return;
            // Runs every awake frame, and each call makes at most one bear and one wolf, so a full
            // stock arrives over a few frames.
            if (_awake) Stock();

            float night = SwingTimeOfDay.LampNight;
            Hear();
            Visitors();
            StepGates(dt);
            Blasts();
            Trail();
            // Trail must sample the leader before StepPack and StepWolf read it, and gates and
            // blasts must open enclosures before the animals step, so a Leave set this frame takes
            // effect at once.
            StepPack(night);

            for (int i = _lives.Count - 1; i >= 0; i--)
            {
                // Beasts destroyed elsewhere show as null and are dropped from both lists, walking
                // backwards so RemoveAt keeps the indices valid.
                if (_lives[i].b == null) { _list.Remove(_lives[i].b); _lives.RemoveAt(i); }
            }
            for (int i = 0; i < _lives.Count; i++)
            {
                var l = _lives[i];
                // While asleep, only loose animals keep moving. Penned ones freeze where they
                // stand.
                if (l.b == null || (!_awake && !l.loose)) continue;
                // Runs for dead animals too, so a distant corpse also animates less often.
                Lod(l);
                if (l.dead) continue;
                // Died runs only once per animal. After that the dead flag skips the animal on
                // every later frame.
                if (l.b.Down) { Died(l); continue; }
                if (l.b.Limp) continue;
                // The strike and charge cooldown counts down here, once per stepped frame, for
                // every living animal.
                l.cool -= dt;
                if (l.loose) StepLoose(l, dt);
                else if (l.bear) StepBear(l, dt, night);
                else StepWolf(l, dt, night);
            }
            // Runs after all moves so this frame's steps are resolved before anyone presses on.
            Apart(dt);
            _lastNight = night;
        }

        /// <summary>
        /// Beasts do not walk through one another: push overlapping pairs apart
        /// before anyone presses on. A spar keeps its touch.
        /// </summary>
        private void Apart(float dt)
        {
            // Checks each pair once. The list is small, so the cost of checking every pair stays
            // low.
            for (int i = 0; i < _lives.Count; i++)
            {
                var a = _lives[i];
                if (a.b == null || a.dead || a.hidden || a.b.Limp) continue;
                for (int j = i + 1; j < _lives.Count; j++)
                {
                    var c = _lives[j];
                    if (c.b == null || c.dead || c.hidden || c.b.Limp) continue;
                    // Only checked when the earlier of the two in the list is the one sparring
                    // with the later, which Choose and Meet set up for both partners.
                    if (a.act == Act.Spar && a.partner == c) continue;
                    // Two bears at scale 1 must stay 1.9 apart, a bear and a wolf 1.35, and two
                    // wolves 0.8.
                    float gap = (a.bear ? 0.95f : 0.4f) * a.b.Scale
                                + (c.bear ? 0.95f : 0.4f) * c.b.Scale;
                    var v = a.b.Feet - c.b.Feet; v.y = 0;
                    float mag = v.magnitude;
                    // Exactly coincident feet have no direction to push along, so they are skipped
                    // rather than divided by zero.
                    if (mag >= gap || mag < 1e-4f) continue;
                    // The push is capped at 3 per second. At dt 0.02 two bears 1.5 apart get 0.06
                    // this frame, split 0.03 to each side.
                    var push = v / mag * Mathf.Min(gap - mag, dt * 3);
                    a.b.Nudge(push * 0.5f);
                    c.b.Nudge(-push * 0.5f);
                }
            }
        }

        private void Him()
        {
            var cam = Camera.main;
            _eye = cam != null ? cam.transform.position : Vector3.zero;
            // Only searched while no motor is held, and at most once per unscaled second.
            if (_motor == null && Time.unscaledTime >= _motorFindAt)
            {
                _motorFindAt = Time.unscaledTime + 1;
                _motor = FindFirstObjectByType<SwingPlayerMotor>();
            }
            // With no motor the player is taken to be where the camera is.
            _him = _motor != null ? _motor.transform.position : _eye;
        }

        private static void Log(string s) { Debug.Log("[SWING] zoo beasts · " + s); }

        private bool Warm()
        {
            // Gives both warm-up calls a shared deadline 1/500 of a second of Stopwatch ticks
            // ahead. The wolf call runs only once the bear call returns true.
            long by = System.Diagnostics.Stopwatch.GetTimestamp() +
                      System.Diagnostics.Stopwatch.Frequency / 500;
            return SwingBeast.Warm(SwingBeast.Kind.Bear, by) && SwingBeast.Warm(SwingBeast.Kind.Wolf, by);
        }

        private void Lod(Life l)
        {
            // Seen distance divided by Scale (never below 0.5). A scale-1 beast seen at 100
            // animates every 2nd frame, and a scale-2 beast at 100 counts as 50 and animates every
            // frame.
            float eye = SwingCritterView.Seen(l.b.Feet) / Mathf.Max(0.5f, l.b.Scale);
            l.b.animEvery = eye < 60 ? 1 : eye < 150 ? 2 : 4;
        }

        // ============================================================= the zoo

        private static Vector3 W(float u, float v) { return SwingZooPlan.W(u, 0, v); }

        /// <summary>
        /// Rect.MinMaxRect takes the first point as the minimum, so the first plan corner must map
        /// to the lower world x and z to give a positive-size rect.
        /// </summary>
        private static Rect WR(float u0, float v0, float u1, float v1)
        {
            var a = W(u0, v0); var b = W(u1, v1);
            return Rect.MinMaxRect(a.x, a.z, b.x, b.z);
        }

        private void Habitats()
        {
            // One parent for every gate and part built here, placed under the land root so it goes
            // when the land goes.
            _root = new GameObject("Zoo beasts").transform;
            _root.SetParent(SwingZooLand.Root, true);
            // SetParent kept the world pose, so the position is reset to zero, which keeps the
            // world coordinates used below valid.
            _root.position = Vector3.zero;

            // Declared up front so the local functions WLog and Ww can capture them. They are
            // assigned before either function is called.
            Habitat wolves;
            float wf;

            // Reads the enclosure data: floor height, spawn points and the visitor viewpoints used
            // by Visitors.
            SwingZooPlan.Exhibit(SwingZooPlan.Kind.Bears, out var de);
            var bears = new Habitat { kind = SwingZooPlan.Kind.Bears, e = de };
            float bf = de.floor;
            Vector3 Wb(float u, float v) { return SwingZooPlan.W(u, bf, v); }
            void Log2(Vector2 a, Vector2 b, float rr, float top)
            {
                // Steps f by 0.12 from 0 to 0.96, laying 9 round rocks along the segment, each
                // topped at the bear floor plus top.
                for (float f = 0; f <= 1.001f; f += 0.12f)
                {
                    var p = W(Mathf.Lerp(a.x, b.x, f), Mathf.Lerp(a.y, b.y, f));
                    bears.rocks.Add(new Vector4(p.x, p.z, rr, bf + top));
                }
            }
            void Post(float u, float v, float t)
            {
                var p = W(u, v);
                // A post stores world x and z in x and y, and its radius in z. Keep, Blocked and
                // Steer read it the same way.
                bears.posts.Add(new Vector3(p.x, p.z, t));
            }
            void WLog(Vector2 a, Vector2 b, float rr, float top)
            {
                for (float f = 0; f <= 1.001f; f += 0.12f)
                {
                    var p = W(Mathf.Lerp(a.x, b.x, f), Mathf.Lerp(a.y, b.y, f));
                    wolves.rocks.Add(new Vector4(p.x, p.z, rr, wf + top));
                }
            }
            Vector3 Ww(float u, float v) { return SwingZooPlan.W(u, wf, v); }

            // ----- The grotto.

            bears.floor = bf + 0.02f;
            var b = SwingZooPlan.Bears;
            // The roaming area is the plan's bear rect inset 2.6 on each side, clipped in v to the
            // band from -126.4 to -96.3.
            bears.area = WR(b.xMin + 2.6f, -126.4f, b.xMax - 2.6f, -96.3f);
            // The lane to the den. Keep lets a bear leave the area only inside this lane, and only
            // while a den or leave act is running.
            bears.denLane = WR(213.6f, b.yMin - 1.4f, 216.4f, -125);

            var pool = Wb(SwingZooPlan.BearPool.x, SwingZooPlan.BearPool.y);
            bears.pool = new Vector2(pool.x, pool.z);
            // Radii shrunk by 0.3 so the water and the bowl sit inside the drawn pool rim.
            bears.poolR = SwingZooPlan.BearPoolR - new Vector2(0.3f, 0.3f);
            bears.poolY = bf + 0.08f; bears.poolDeep = 1.3f;
            // Of the 14 rocks placed round the pool, those whose angle has a sine above 0.45 are
            // skipped, which leaves the positive-v arc open.
            for (int i = 0; i < 14; i++)
            {
                float a = i * Mathf.PI * 2 / 14;
                // Four angles (indices 2 to 5) are skipped, so 10 rocks ring the pool.
                if (Mathf.Sin(a) > 0.45f) continue;
                var p = Wb(SwingZooPlan.BearPool.x + Mathf.Cos(a) * (SwingZooPlan.BearPoolR.x + 0.9f),
                           SwingZooPlan.BearPool.y + Mathf.Sin(a) * (SwingZooPlan.BearPoolR.y + 0.9f));
                bears.rocks.Add(new Vector4(p.x, p.z, 1.05f, bf + 0.62f));
            }
            Log2(new Vector2(222, -112), new Vector2(230, -108), 0.5f, 0.72f);
            Log2(new Vector2(196, -121), new Vector2(201, -117), 0.45f, 0.66f);

            Post(203.5f, -103.2f, 2.3f); Post(205.3f, -101.9f, 0.8f);
            // The third post added, at index 2, is the one Scratch backs the bear onto.
            Post(234, -118.0f, 0.42f);
            // Five posts 4 apart, alternating between v -104 and v -110.
            for (int i = 0; i < 5; i++) Post(220 + i * 4, -104 - (i % 2) * 6, 1.25f);

            // The den path runs denFront, denMouth, denIn, all on u 215. Den and InDen walk it in
            // and Out walks it back.
            bears.denMouth = Wb(215, -128.2f);
            bears.denIn = Wb(215, b.yMin - 0.6f);
            bears.denFront = Wb(215, -124.4f);
            bears.scratch = Wb(234f, -117.25f);
            // Viewing spots along the visitor side, where Visit sends a bear.
            bears.front = new[] { Wb(209, -96.6f), Wb(213, -96.6f), Wb(217, -96.6f) };
            bears.rests = new[]
            {
                Wb(200, -124), Wb(226, -123.5f), Wb(238, -111), Wb(193, -113), Wb(216, -121)
            };

            // The bear gate has no collider (solid is false), and its lock sits near the latch
            // end, 1.05 up.
            bears.gate = MakeGate(Wb(214, b.yMin - 0.65f),
                Wb(216, b.yMin - 0.65f), 2.3f, false, Wb(215.85f, b.yMin - 0.75f) + Vector3.up * 1.05f);

            float southV = SwingZooPlan.SouthRoadV;
            // The u where the south road meets the coast. The last waypoint stops 20 short of it.
            float e = SwingZooLand.CoastU(southV);
            var tun = SwingZooPlan.BearTunnel;
            // The tunnel rect, widened 2 in x, is the ramp on which Ground slopes from the grotto
            // floor toward 0.02.
            bears.ramp = WR(tun.xMin, tun.yMin, tun.xMax + 2f, tun.yMax);
            // Ground interpolates across this world x range: at rampX0 it gives the grotto floor,
            // at rampX1 street level.
            bears.rampX0 = W(223, 0).x; bears.rampX1 = W(237.5f, 0).x;
            float y = tun.center.y;
            // The way out: den interior, down the tunnel, then west along the south road. Blasts
            // may insert two points at the front of this list.
            foreach (var p in new[]
            {
                Wb(215, y), Wb(223.5f, y), W(238.5f, y),
                W(239.5f, southV + 1.8f), W(200, southV + 1.8f), W(150, southV + 1.8f),
                W(100, southV + 1.8f), W(40, southV + 1.8f), W(e - 20f, southV + 1.8f)
            })
                bears.outWay.Add(p);
            // An animal is marked loose once it sets off for the waypoint at index 4 (the second
            // road point), before it reaches the end of the list.
            bears.looseAt = 5;
            _bears = bears;

            // ----- The woods.

            SwingZooPlan.Exhibit(SwingZooPlan.Kind.Wolves, out var we);
            wolves = new Habitat { kind = SwingZooPlan.Kind.Wolves, e = we };
            wf = we.floor;
            wolves.floor = wf + 0.02f;
            var ww = SwingZooPlan.Wolves;
            // The wolves' area is the plan's rect inset by about 1.5 on each side.
            wolves.area = WR(ww.xMin + 1.5f, ww.yMin + 1.6f, ww.xMax - 1.5f, ww.yMax - 1.5f);

            // The wolves' pool, shallower at 0.34 than the grotto's 1.3.
            var breed = W(118, 96f);
            wolves.pool = new Vector2(breed.x, breed.z);
            wolves.poolR = new Vector2(4.6f, 3.6f);
            wolves.poolY = wf + 0.07f; wolves.poolDeep = 0.34f;
            WLog(new Vector2(130, 94), new Vector2(139, 98), 0.42f, 0.62f);
            WLog(new Vector2(158, 90), new Vector2(165, 86), 0.38f, 0.56f);
            for (int i = 0; i < 7; i++)
            {
                // Seven posts spaced 10 apart in u, with v stepping through 86 + 3×((i×7) mod 5).
                var p = W(106 + i * 10f, 86 + ((i * 7) % 5) * 3f);
                wolves.posts.Add(new Vector3(p.x, p.z, 1.35f));
            }

            // The trunks and the pile the land built, read from the chunks.
            var den = SwingZooPlan.W(152f, wf, ww.yMax - 8f);
            int posts = 0;
            // Tree trunks and the den pile come from the land's own colliders, so the animals
            // avoid what is actually there.
            var world = FindChunk("The wolf woods");
            if (world != null)
            {
                var solid = world.Find("Solid");
                if (solid != null)
                    foreach (var box in solid.GetComponentsInChildren<BoxCollider>(true))
                    {
                        var s = Vector3.Scale(box.size, box.transform.lossyScale);
                        var c = box.transform.TransformPoint(box.center);
                        // A box under 1.2 across in x and z and over 1.5 tall becomes a post. A
                        // 0.6 × 4 × 0.6 trunk gives radius 0.42. Boxes over 3 in both x and z
                        // become blocks, and every other box is ignored.
                        if (s.x < 1.2f && s.z < 1.2f && s.y > 1.5f)
                        {
                            wolves.posts.Add(new Vector3(c.x, c.z, Mathf.Max(s.x, s.z) * 0.5f + 0.12f));
                            posts++;
                        }
                        else if (s.x > 3 && s.z > 3)
                            wolves.blocks.Add(Rect.MinMaxRect(c.x - s.x * 0.5f, c.z - s.z * 0.5f,
                                c.x + s.x * 0.5f, c.z + s.z * 0.5f));
                    }
            }
            // With no blocks found, a 7 × 5.5 block is placed round the den so it still has a
            // solid.
            if (wolves.blocks.Count == 0)
                wolves.blocks.Add(Rect.MinMaxRect(den.x - 3.5f, den.z - 2.75f, den.x + 3.5f, den.z + 2.75f));

            wolves.denMouth = new Vector3(den.x, wf, den.z - 5.2f);
            wolves.denIn = new Vector3(den.x, wf, den.z - 1.5f);
            wolves.denFront = new Vector3(den.x, wf, den.z - 6.6f);
            // The den lane is 2.2 wide and runs from 6 south of the den up to its centre.
            wolves.denLane = Rect.MinMaxRect(den.x - 1.1f, den.z - 6, den.x + 1.1f, den.z);
            wolves.front = new[] { Ww(134, 82.2f), Ww(141, 82.2f) };
            // Six rest spots in an arc south of the den. Dawn starts at the first, and
            // Patrol-to-Rest may pick any.
            wolves.rests = new[]
            {
                new Vector3(den.x - 4.5f, wf, den.z - 6.2f), new Vector3(den.x + 4.2f, wf, den.z - 5.8f),
                new Vector3(den.x - 1.5f, wf, den.z - 7.4f), new Vector3(den.x + 1.8f, wf, den.z - 7.1f),
                new Vector3(den.x - 6.4f, wf, den.z - 3.4f), new Vector3(den.x + 6.2f, wf, den.z - 3f)
            };
            // The wolf gate is solid: its leaf carries a box collider that swings with it.
            wolves.gate = MakeGate(Ww(134.5f, ww.yMax),
                Ww(137.5f, ww.yMax), 3.2f, true, Ww(137.3f, ww.yMax - 0.12f) + Vector3.up * 1.1f);

            float northV = SwingZooPlan.NorthRoadV;
            // The u where v 0 meets the coast. The wolves' route ends 20 short of it.
            float un = SwingZooLand.CoastU(0);
            var wram = SwingZooPlan.WolfRamp;
            wolves.ramp = WR(wram.xMin, wram.yMin, wram.xMax + 2f, wram.yMax);
            wolves.rampX0 = W(139, 0).x; wolves.rampX1 = W(153.5f, 0).x;
            float wy = wram.center.y;
            // The way out: up the ramp, along the north road, then south and west to the coast.
            foreach (var p in new[]
            {
                Ww(136, wy), Ww(139.5f, wy), W(154.5f, wy),
                W(156, northV), W(94, northV), W(96, 80), W(97, 20),
                W(80, 6), W(40, 2), W(0, 2), W(un - 20, 2)
            })
                wolves.outWay.Add(p);
            // As with the bears, the loose mark comes at the waypoint at index 4, here the
            // north-road point at u 94.
            wolves.looseAt = 5;
            _wolves = wolves;

            Log(string.Format("the grotto and the woods read: {0} trunks, {1} solids in the woods",
                posts, wolves.blocks.Count));
        }

        private static Transform FindChunk(string name)
        {
            // Searches the whole land, inactive children included, and returns the first name
            // match in hierarchy order, or null.
            var root = SwingZooLand.Root;
            if (root == null) return null;
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }

        // ============================================================= the keeper logic

        private void Stock()
        {
            // Before Habitats has run there is nothing to stock.
            if (_bears == null) return;
            int b = 0, w = 0;
            // A Life whose animal has left the zoo no longer counts, so one that gets all the way
            // out is replaced at home.
            foreach (var l in _lives) { if (!l.outOfZoo) { if (l.bear) b++; else w++; } }
            if (b < Bears) TryMake(_bears, true, b);
            if (w < Wolves) TryMake(_wolves, false, w);
        }

        /// <summary>
        /// An open habitat is never restocked, so a released enclosure stays empty.
        /// </summary>
        private void TryMake(Habitat h, bool bear, int index)
        {
            if (h.open) return;
            var e = h.e;
            // A throwaway Life, used only for its seed so the spot and the jitter can be drawn
            // before the real Life exists.
            var l = new Life
            {
                rs = (uint)((index * 7919 + (bear ? 101 : 211) + _made * 31) * -1640531535 | 1)
            };
            // Spawns cycle through the enclosure's spawn points by index. With none, a random dry
            // spot at least 2 from the edges is used.
            var at = e.spawns != null && e.spawns.Length > 0
                ? e.spawns[index % e.spawns.Length] : h.Spot(l.R, true, 2f);
            at += new Vector3(l.R(-1.5f, 1.5f), 0, l.R(-1.5f, 1.5f));
            // Jitter of up to 1.5 each way, then pulled back inside the area and off posts and
            // blocks.
            at = h.Keep(at, bear ? 0.9f : 0.5f, false, false);
            bool den = false;
            // If SwingJobUnseen reports this spot as seen, the animal starts inside the den
            // instead, so it does not pop up in plain view.
            if (SwingJobUnseen.Seen(new Bounds(at + Vector3.up * 0.7f, new Vector3(StrikeAt, 1.5f, StrikeAt)), null))
            { at = h.denIn; den = true; }
            at.y = h.Ground(at);
            var kind = bear ? SwingBeast.Kind.Bear : SwingBeast.Kind.Wolf;
            // The last argument mixes index, species and make count into a seed number for the
            // beast.
            var b = SwingBeast.Make(kind, _root, at, l.R(0, 360), 9000 + index * 37 + (bear ? 0 : 500) + _made * 13);
            _made++;
            // The rank is the stocking index, so the wolf stocked at index 0 leads. The real Life
            // reseeds from the throwaway one.
            var life = new Life { b = b, h = h, bear = bear, rank = index, rs = l.rs ^ 0x5bd1e995, act = Act.Idle, until = _clock + l.R(0.5f, 3f) };
            Bind(life);
            if (den)
            {
                // The den start shows the animal. StepBear hides a bear later, once it stands at
                // the den interior unseen.
                life.act = Act.InDen; life.hidden = false; life.until = _clock + life.R(0.5f, 2f);
                // Faces it toward the den mouth, falling back to yaw 0 if the two points coincide.
                b.Place(h.denIn, (h.denMouth - h.denIn).sqrMagnitude > 0 ? Yaw(h.denMouth - h.denIn) : 0);
            }
            _lives.Add(life);
            _list.Add(b);
            Log("a " + (bear ? "bear" : "wolf") + " in the " + (bear ? "grotto" : "woods") + (den ? ", out of its den" : ""));
        }

        private void Bind(Life l)
        {
            var b = l.b;
            var h = l.h;
            // Each closure captures this Life, so every call reads the current loose flag and act.
            // A loose beast stands on the street surface, looked up in street units and scaled
            // back by U.
            b.GroundAt = p => l.loose ? SwingCityBoxes.StreetSurfaceHeightAt(p.x * U, p.z * U) / U : h.Ground(p);
            b.WaterAt = p => l.loose ? float.NaN : h.Water(p);
            float r = l.bear ? 0.9f : 0.45f;
            // Keep allows the den lane only during Den, InDen, Out and Leave, and lets the animal
            // go anywhere once it is loose or leaving an open habitat.
            b.Keep = p => h.Keep(p, r, l.act == Act.Den || l.act == Act.InDen || l.act == Act.Out || l.act == Act.Leave, l.loose || (l.act == Act.Leave && h.open));
            // Steering is switched off at the same times, and also for Den and Out, so the den
            // path and the way out are walked straight.
            b.Steer = (at, dir, rad) => h.Steer(at, dir, rad, l.loose || (l.act == Act.Leave && h.open) || l.act == Act.Den || l.act == Act.Out);
            b.HardAt = p => l.loose ? -1 : h.Hard(p);
            b.corpseStays = true;
            // Every hurt is routed to Hurt, which decides flight or attack from the player's
            // distance and whether he landed the hit.
            b.Hurt = _ => Hurt(l);
        }

        /// <summary>He leaves: everything home and still, the enclosures shut.</summary>
        private void PutAwayAll()
        {
            // Walks backwards so RemoveAt keeps the remaining indices valid.
            for (int i = _lives.Count - 1; i >= 0; i--)
            {
                var l = _lives[i];
                if (l.loose && !l.dead) continue;   // a released one stays, the city holds it
                // Dead loose animals are put away here too. Only living loose ones stay.
                if (l.b != null) l.b.PutAway();
                _list.Remove(l.b);
                _lives.RemoveAt(i);
            }
            // The gates are shut and the flags cleared, but the habitats stay built, so the next
            // wake restocks them as they were.
            if (_bears != null) { _bears.open = false; Shut(_bears.gate); }
            if (_wolves != null) { _wolves.open = false; Shut(_wolves.gate); }
        }

        /// <summary>The job ends: everything still here goes home.</summary>
        private void StrikeAll()
        {
            // Each beast is reported caught before it is struck, loose ones included. _awake is
            // cleared so waking is judged afresh.
            foreach (var l in _lives) if (l.b != null) { SwingLooseAnimals.Caught(l.b.transform); l.b.Strike(); }
            _lives.Clear(); _list.Clear();
            _awake = false;
        }

        private void Died(Life l)
        {
            // Runs once, so a beast that stays Down does not log or promote again.
            if (l.deadSaid) return;
            l.dead = l.deadSaid = true;
            if (l.b != null) SwingLooseAnimals.Caught(l.b.transform);
            Log("a " + (l.bear ? "bear" : "wolf") + " killed" + (l.b.KilledByHim ? ", his hand" : "") + (l.loose ? ", loose" : ""));
            // When the leader dies, the remaining living wolves are renumbered so a new rank 0
            // exists.
            if (!l.bear && l.rank == 0) Promote();
        }

        // ============================================================= hearing

        private void Hear()
        {
            Vector3 at = default;
            bool have = false;
            // A gunshot takes priority. A bystander alert is only heard every 15th frame, so a
            // standing alert does not add alarm on every frame.
            SwingBigCat.Ray.Read();
            if (SwingBigCat.Ray.Fired) { have = true; at = SwingBigCat.Ray.From; }
            else if (SwingBystanders.Alerted(out var p) && Time.frameCount % 15 == 0) { have = true; at = p / U; }
            if (!have) return;
            foreach (var l in _lives)
            {
                if (l.b == null || l.dead || l.hidden) continue;
                float d = Flat(at - l.b.Feet);
                // Only animals within 150 flat hear at all. Hidden ones in the den hear nothing.
                if (d > 150) continue;
                // Alarm is capped at 3. A shot within 40 adds 1.2, so two such shots reach 2.4,
                // one over the bear's flee threshold in Startle.
                l.alarm = Mathf.Min(3f, l.alarm + (d < 40 ? 1.2f : 0.6f));
                l.alarmFrom = at;
                Startle(l, at, d);
            }
        }

        // ============================================================= visitors

        /// <summary>Counts the visitors at each enclosure's viewpoints: he counts two, a bystander one.</summary>
        private void Visitors()
        {
            // Counted every 1.5 s of _clock. Between counts the old totals stand.
            if (_clock < _visitorsAt) return;
            _visitorsAt = _clock + 1.5f;
            _bearVisitors = _wolfVisitors = 0;
            var civs = SwingBystanders.Instance != null ? SwingBystanders.Instance.Civs : null;
            void near(Habitat h, ref int n)
            {
                if (h == null || h.e.views == null) return;
                foreach (var p in h.e.views)
                {
                    // Counted per viewpoint, so someone standing near two viewpoints counts at
                    // both.
                    if (Flat(_him - p) < 6 && Mathf.Abs(_him.y - p.y) < 3) n += 2;
                    if (civs == null) continue;
                    for (int i = 0; i < civs.Count; i++)
                    {
                        var c = civs[i];
                        if (!Alive(c)) continue;
                        // Bystander positions are in street units and are divided by U before
                        // measuring.
                        if (Flat(c.pos / U - p) < 6) n += 1;
                    }
                }
            }
            near(_bears, ref _bearVisitors);
            near(_wolves, ref _wolfVisitors);
        }

        // ============================================================= one animal

        private static bool Alive(SwingBystanders.Civ v)
        { return v != null && v.root != null && v.root.gameObject.activeInHierarchy && !v.isDead && !v.seated && v.state != "ragdoll"; }

        /// <summary>
        /// The negative margin widens the area by 0.5. The player must also be within 2.6 of the
        /// floor height and alive.
        /// </summary>
        private bool HimIn(Habitat h) { return h != null && h.InArea(_him, -0.5f) && Mathf.Abs(_him.y - h.floor) < 2.6f && !SwingPlayerDamage.Dead; }

        /// <summary>
        /// Distance on the ground plane, ignoring height.
        /// </summary>
        private static float Flat(Vector3 v) { v.y = 0; return v.magnitude; }
        /// <summary>
        /// Yaw in degrees: 0 looks along +z and 90 along +x.
        /// </summary>
        private static float Yaw(Vector3 d) { return Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg; }

        /// <summary>
        /// Sets act, target, deadline and stage 0 in one place, and stands the beast before walking
        /// so a lying pose does not carry into the move.
        /// </summary>
        private void Go(Life l, Act act, Vector3 to, float pace, float secs)
        {
            l.act = act; l.spot = to; l.until = _clock + secs; l.stage = 0;
            l.b.Doing = SwingBeastRig.Do.Stand;
            l.b.Walk(to, pace);
        }

        /// <summary>
        /// Stops the beast where it is and poses it for secs. Stage is reset so the act's steps
        /// start over.
        /// </summary>
        private void Hold(Life l, Act act, SwingBeastRig.Do pose, float secs)
        {
            l.act = act; l.until = _clock + secs; l.stage = 0;
            l.b.Stop(); l.b.Doing = pose;
        }

        // ============================================================= the bear

        private void StepBear(Life l, float dt, float night)
        {
            var b = l.b;
            var h = l.h;
            // Alarm bleeds off at 0.08 a second, so a full 3 clears in 37.5 s.
            l.alarm = Mathf.Max(0, l.alarm - dt * 0.08f);
            bool near = HimIn(h);
            float d = Flat(_him - b.Feet);

            // Mood eases toward -0.8 in threat or charge, 0.5 when alarmed, else 0, at a rate of 2
            // per second.
            b.Mood = Mathf.Lerp(b.Mood, l.act == Act.Threat || l.act == Act.Charge ? -0.8f : l.alarm > 0.5f ? 0.5f : 0, dt * 2);

            // The player inside the grotto within 16 puts any bear that is out of the den into the
            // threat loop. A retreat that has arrived or timed out turns back to threat.
            if (near && !l.hidden && l.act != Act.Den && l.act != Act.InDen && d < 16)
            {
                if (l.act != Act.Threat && l.act != Act.Charge && l.act != Act.Retreat)
                { Hold(l, Act.Threat, SwingBeastRig.Do.Stand, l.R(2f, 4f)); b.Say("huff"); }
                else if (l.act == Act.Retreat && (b.Arrived || _clock > l.until))
                    Hold(l, Act.Threat, SwingBeastRig.Do.Stand, l.R(2f, 4f));
                StepThreatBear(l, d);
                return;
            }
            // A threat or charge left over once the player is out of the grotto ends in a fresh
            // choice. Otherwise the loop goes on.
            if (l.act == Act.Threat || l.act == Act.Charge) { if (!near) Choose(l, night); else StepThreatBear(l, d); return; }

            b.LookAt = null;
            switch (l.act)
            {
                case Act.InDen:
                    // Hidden only at the den interior and only when not drawn on screen. Hidden
                    // bears are skipped by Apart, Hear and Partner.
                    if (!l.hidden && Flat(b.Feet - h.denIn) < 1 && !SwingJobUnseen.SeenDrawn(b.transform))
                    { b.Show(false); l.hidden = true; }
                    // Bears leave the den only once night falls below 0.42. They are sent in above
                    // 0.62, so the gap keeps them from flapping at dusk.
                    if (night < 0.42f && _clock > l.until)
                    {
                        if (l.hidden) { b.Show(true); l.hidden = false; }
                        Go(l, Act.Out, h.denMouth, 1.1f, 25);
                        // Go sets the act and deadline. The walk is then replaced by a two-point
                        // path out through the mouth to a spot just in front.
                        b.Walk(new[] { h.denMouth, h.denFront + new Vector3(l.R(-0.6f, 0.6f), 0, 0.8f) }, 1.1f);
                    }
                    break;
                case Act.Den:
                    // If something redirected the bear's goal away from the den mouth, it is
                    // re-pathed via the den front.
                    if (l.stage == 0 && !b.Arrived && b.Goal.HasValue && Flat(b.Goal.Value - h.denMouth) > 0.5f)
                        b.Walk(new[] { h.denFront, h.denMouth }, 1.1f);
                    // Stage 0 is the walk to the mouth and stage 1 the walk inside. On arriving
                    // inside it becomes InDen with a 30 s hold.
                    if (b.Arrived && l.stage == 0)
                    { l.stage = 1; b.Walk(h.denIn, 0.9f); }
                    else if (b.Arrived && l.stage == 1)
                    { l.act = Act.InDen; l.until = _clock + 30; }
                    break;
                case Act.Out:
                    if (b.Arrived || _clock > l.until) Choose(l, night);
                    break;
                case Act.Leave:
                    StepLeave(l);
                    break;
                default:
                    // Every daytime act except Den and Flee breaks off for the den once night
                    // passes 0.62.
                    if (night > 0.62f && l.act != Act.Den && l.act != Act.Flee)
                    { Go(l, Act.Den, h.denMouth, 1.1f, 60); b.Nose = 0; break; }
                    switch (l.act)
                    {
                        case Act.Dig:
                            // Half the time a dig ends in eating where it stands, held as a Rest
                            // at stage 5. Otherwise the bear chooses anew.
                            if (_clock > l.until) { if (l.R() < 0.5f) { Hold(l, Act.Rest, SwingBeastRig.Do.Eat, l.R(6, 12)); l.stage = 5; } else Choose(l, night); }
                            break;
                        case Act.Rest:
                            // On arriving at a rest spot the bear lies 60% of the time, else
                            // sleeps, for 20 to 50 s.
                            if (l.stage == 0 && b.Arrived) { l.stage = 1; b.Doing = l.R() < 0.6f ? SwingBeastRig.Do.Lie : SwingBeastRig.Do.Sleep; l.until = _clock + l.R(20, 50); }
                            // A moan about once every 50 s while resting.
                            if (l.stage >= 1 && l.R() < dt * 0.02f) b.Say("moan", 0.6f);
                            if ((l.stage >= 1 || l.stage == 5) && _clock > l.until) { b.Doing = SwingBeastRig.Do.Stand; Choose(l, night); }
                            break;
                        case Act.Nap:
                            if (l.R() < dt * 0.015f) b.Say("moan", 0.5f);
                            if (_clock > l.until) { b.Doing = SwingBeastRig.Do.Stand; Choose(l, night); }
                            break;
                        case Act.Forage:
                            // Nose and sniff stay up for the whole forage and are cleared only
                            // when it ends.
                            b.Nose = 1f; b.Sniff = 1f;
                            if (b.Arrived)
                            {
                                // At each stop: 45% dig for 4 to 9 s, else sniff on to a nearby
                                // point until the forage time runs out.
                                if (l.R() < 0.45f) { Hold(l, Act.Dig, SwingBeastRig.Do.Dig, l.R(4, 9)); b.Nose = 0; }
                                else if (_clock < l.until) b.Walk(Near(l, h, 7f), l.R(0.8f, 1.2f));
                                else { b.Nose = 0; b.Sniff = 0; Choose(l, night); }
                            }
                            break;
                        case Act.Roam:
                            // A roam also ends when the beast is wedged against something.
                            if (b.Arrived || b.Wedged || _clock > l.until) Choose(l, night);
                            break;
                        case Act.Drink:
                            // Stage 0 walks to the pool edge. On arrival it faces the pool centre
                            // and drinks for 5 to 10 s.
                            if (l.stage == 0 && b.Arrived) { l.stage = 1; b.Face(new Vector3(h.pool.x, 0, h.pool.y)); b.Doing = SwingBeastRig.Do.Drink; l.until = _clock + l.R(5, 10); }
                            else if (l.stage == 1 && _clock > l.until) { b.Doing = SwingBeastRig.Do.Stand; Choose(l, night); }
                            break;
                        case Act.Swim:
                        {
                            // Counts as swimming inside the pool shrunk by 1.4, so the edges of
                            // the bowl are walked, not swum.
                            bool wet = h.InPool(b.Feet, -1.4f);
                            b.Doing = wet ? SwingBeastRig.Do.Swim : SwingBeastRig.Do.Stand;
                            if (wet) l.wet = 1;
                            if (b.Arrived)
                            {
                                // Stages 0 to 2 each walk to a point at 55% of the pool radius,
                                // three legs in all. Stage 3 wades out to 1.6 past the rim, and
                                // arriving there starts the shake.
                                if (l.stage < 3) { l.stage++; b.Walk(PoolPoint(l, h, 0.55f), 0.85f); }
                                else if (l.stage == 3) { l.stage = 4; float f; b.Walk(h.PoolEdge(b.Feet, 1.6f, out f), 0.9f); }
                                else { b.Doing = SwingBeastRig.Do.Stand; l.act = Act.Shake; l.until = _clock + 1.4f; b.Stop(); b.Shake(); }
                            }
                            break;
                        }
                        case Act.Shake:
                            // The wet mark clears once the shake's 1.4 s are up.
                            if (_clock > l.until) { l.wet = 0; Choose(l, night); }
                            break;
                        case Act.Scratch:
                            // Turns its back on the third post (the scratching post) and waits 1.2
                            // s to turn. It then rubs for 5 to 9 s.
                            if (l.stage == 0 && b.Arrived) { l.stage = 1; b.Face(b.Feet + (b.Feet - new Vector3(h.posts[2].x, 0, h.posts[2].y))); l.until = _clock + 1.2f; }
                            else if (l.stage == 1 && _clock > l.until) { l.stage = 2; b.Doing = SwingBeastRig.Do.Scratch; l.until = _clock + l.R(5, 9); }
                            else if (l.stage == 2 && _clock > l.until) { b.Doing = SwingBeastRig.Do.Stand; Choose(l, night); }
                            break;
                        case Act.Visit:
                            // Faces +z on arrival. Four seconds before the end it rears (with a
                            // sniff) or sits. It leaves early if the visitors go.
                            if (l.stage == 0 && b.Arrived) { l.stage = 1; b.Face(b.Feet + Vector3.forward * 4); l.until = _clock + l.R(6, 14); }
                            if (l.stage >= 1)
                            {
                                b.LookAt = VisitorAt(h, b.Feet);
                                if (l.stage == 1 && _clock > l.until - 4) { l.stage = 2; b.Doing = l.R() < 0.5f ? SwingBeastRig.Do.Rear : SwingBeastRig.Do.Sit; if (b.Doing == SwingBeastRig.Do.Rear) b.Say("sniff", 0.7f); }
                                if (_clock > l.until || _bearVisitors == 0) { b.Doing = SwingBeastRig.Do.Stand; Choose(l, night); }
                            }
                            break;
                        case Act.Meet:
                        {
                            var o = l.partner;
                            // The meeting is dropped if the partner has gone, died, hidden or got
                            // loose.
                            if (o == null || o.b == null || o.dead || o.hidden || o.loose) { Choose(l, night); break; }
                            float dd = Flat(o.b.Feet - b.Feet);
                            if (l.stage == 0)
                            {
                                // The walk toward the partner is refreshed every 20th frame while
                                // they are more than 2.6 apart.
                                if (dd > 2.6f)
                                { if (Time.frameCount % 20 == 0) b.Walk(o.b.Feet, 1.1f); }
                                else
                                {
                                    l.stage = 1; b.Stop(); b.Face(o.b.HeadAt); b.LookAt = o.b.HeadAt;
                                    b.Sniff = 1f; l.until = _clock + l.R(3, 5);
                                    // A partner not already sparring is drawn into the meeting and
                                    // faces back. Its 6 s hold outlasts this bear's 3 to 5 s.
                                    if (o.act != Act.Spar)
                                    { Hold(o, Act.Meet, SwingBeastRig.Do.Stand, 6f); o.partner = l; o.stage = 1; o.b.Face(b.HeadAt); o.b.LookAt = b.HeadAt; }
                                }
                            }
                            else if (_clock > l.until)
                            {
                                b.Sniff = 0;
                                // After the sniff, a 40% chance of sparring if the partner is
                                // still meeting. Otherwise both choose anew.
                                if (l.R() < 0.4f && o.act == Act.Meet)
                                { Hold(l, Act.Spar, SwingBeastRig.Do.Rear, l.R(4, 7)); Hold(o, Act.Spar, SwingBeastRig.Do.Rear, l.until - _clock + 0.4f); o.partner = l; b.Say("growl", 0.8f); }
                                else { Choose(l, night); if (o.act == Act.Meet) Choose(o, night); }
                            }
                            break;
                        }
                        case Act.Spar:
                        {
                            var o = l.partner;
                            if (o != null && o.b != null)
                            {
                                b.Face(o.b.Feet); b.LookAt = o.b.HeadAt;
                                // Keeps within strike reach of the partner, closing in slowly at
                                // 0.6 when drawn apart.
                                if (Flat(o.b.Feet - b.Feet) > StrikeAt) b.Walk(o.b.Feet, 0.6f); else b.Stop();
                            }
                            // A 2 s cycle offset by rank: rearing for the first 1.4 s (70%) and
                            // standing for the rest.
                            b.Doing = Mathf.Repeat(_clock * 0.9f + l.rank * 0.5f, 2f) < 1.4f ? SwingBeastRig.Do.Rear : SwingBeastRig.Do.Stand;
                            // A growl or huff about 0.8 times a second while sparring.
                            if (l.R() < dt * 0.8f) b.Say(l.R() < 0.5f ? "growl" : "huff", 0.8f);
                            if (_clock > l.until) { b.Doing = SwingBeastRig.Do.Stand; Choose(l, night); }
                            break;
                        }
                        case Act.Watch:
                            b.LookAt = l.alarmFrom + Vector3.up * 1.5f;
                            if (_clock > l.until) { b.Doing = SwingBeastRig.Do.Stand; Choose(l, night); }
                            break;
                        case Act.Flee:
                            // A finished flight turns into 6 to 12 s of watching the source of the
                            // alarm.
                            if (b.Arrived || _clock > l.until) { Hold(l, Act.Watch, SwingBeastRig.Do.Stand, l.R(6, 12)); b.Face(l.alarmFrom); }
                            break;
                        case Act.Retreat:
                            if (b.Arrived || _clock > l.until) Choose(l, night);
                            break;
                        default:
                            // Any other act chooses again once its deadline passes.
                            if (_clock > l.until || (l.act == Act.Idle && b.Arrived && _clock > l.until)) Choose(l, night);
                            break;
                    }
                    // A catch-all: any act except InDen that runs 30 s past its deadline is
                    // replaced.
                    if (_clock > l.until + 30 && l.act != Act.InDen) Choose(l, night);
                    break;
            }
        }

        private void Choose(Life l, float night)
        {
            var b = l.b;
            var h = l.h;
            // Clears the gaze and the nose, sniff and wag channels, so no act inherits the last
            // one's.
            b.LookAt = null; b.Nose = 0; b.Sniff = 0; b.Wag = 0;
            if (l.bear)
            {
                // After dark a bear's only choice is the den.
                if (night > 0.62f) { Go(l, Act.Den, h.denMouth, 1.1f, 60); return; }
                // Visitors at the front draw a bear there; another bear near may be met.
                float crowd = _bearVisitors > 0 ? 0.25f : 0f;
                var other = Partner(l);
                float pair = other != null ? 0.08f : 0f;
                // Weights are taken off w in order. With no visitors and no partner, w runs from 0
                // to 1: forage below 0.30, drink to 0.40, swim to 0.49, scratch to 0.55, rest to
                // 0.68, sit to 0.74, rear to 0.79, nap to 0.85, roam above.
                float w = l.R() * (1 + crowd + pair);
                // Visitors widen the draw to 1.25, and the first 0.25 is a visit, about 20% of
                // draws.
                if ((w -= crowd) < 0)
                {
                    Vector3 at = h.front[(int)(l.R() * h.front.Length) % h.front.Length];
                    Go(l, Act.Visit, at + new Vector3(l.R(-1.2f, 1.2f), 0, 0), 1.15f, 40);
                    return;
                }
                if ((w -= pair) < 0)
                { l.partner = other; l.act = Act.Meet; l.stage = 0; l.until = _clock + 30; b.Walk(other.b.Feet, 1.1f); return; }
                if ((w -= 0.30f) < 0) { Go(l, Act.Forage, Near(l, h, 8f), l.R(0.8f, 1.2f), l.R(25, 50)); b.Nose = 1f; return; }
                if ((w -= 0.10f) < 0) { float f; Go(l, Act.Drink, h.PoolEdge(b.Feet, 1.4f, out f), 1.1f, 40); return; }
                if ((w -= 0.09f) < 0) { float f; Go(l, Act.Swim, h.PoolEdge(b.Feet, 0.6f, out f), 1f, 70); l.stage = 0; return; }
                if ((w -= 0.06f) < 0) { Go(l, Act.Scratch, h.scratch, 1f, 40); return; }
                if ((w -= 0.13f) < 0) { Vector3 f = h.rests[(int)(l.R() * h.rests.Length) % h.rests.Length]; Go(l, Act.Rest, f, 1f, 30); l.stage = 0; return; }
                if ((w -= 0.06f) < 0) { Hold(l, Act.Sit, SwingBeastRig.Do.Sit, l.R(6, 14)); return; }
                if ((w -= 0.05f) < 0) { Hold(l, Act.Rear, SwingBeastRig.Do.Rear, l.R(3, 6)); b.Say("sniff", 0.7f); return; }
                if ((w -= 0.06f) < 0) { Hold(l, Act.Nap, SwingBeastRig.Do.Sleep, l.R(20, 50)); return; }
                // The remaining 0.15 of the draw roams to a dry spot at least 1.5 from the edges.
                Go(l, Act.Roam, h.Spot(l.R, true, 1.5f), l.R(1, 1.3f), 30);
                return;
            }
            // A wolf goes back to following the pack.
            l.act = Act.Follow; l.until = _clock + 5;
        }

        private Life Partner(Life l)
        {
            // Returns the first other bear that is visible, not loose, in the same habitat and
            // within 30, else null.
            foreach (var o in _lives)
                if (!ReferenceEquals(o, l) && o.bear == l.bear && o.b != null && !o.dead && !o.hidden
                    && !o.loose && ReferenceEquals(o.h, l.h) && Flat(o.b.Feet - l.b.Feet) < 30)
                    return o;
            return null;
        }

        private static Vector3 Near(Life l, Habitat h, float r)
        {
            // Up to 8 random tries within r each way, each inside the area by 1.2, clear of the
            // pool widened by 1 and not blocked. Failing that, any dry spot.
            for (int i = 0; i < 8; i++)
            {
                var p = l.b.Feet + new Vector3(l.R(-r, r), 0, l.R(-r, r));
                if (h.InArea(p, 1.2f) && !h.InPool(p, 1f) && !h.Blocked(p, 1)) { p.y = h.Ground(p); return p; }
            }
            return h.Spot(l.R, true, 1.5f);
        }

        private static Vector3 PoolPoint(Life l, Habitat h, float k)
        {
            // A random angle on an ellipse at fraction k of the pool radii. k 0.55 keeps swimmers
            // well inside the water.
            float a = l.R(0, Mathf.PI * 2);
            var p = new Vector3(h.pool.x + Mathf.Cos(a) * h.poolR.x * k, 0, h.pool.y + Mathf.Sin(a) * h.poolR.y * k);
            p.y = h.Ground(p);
            return p;
        }

        private Vector3? VisitorAt(Habitat h, Vector3 from)
        {
            // The player is preferred when within 14 and outside the enclosure. Otherwise the
            // nearest living bystander within 14, at head height 1.5.
            if (Flat(_him - from) < 14 && !HimIn(h)) return _him + Vector3.up * 1.5f;
            var civs = SwingBystanders.Instance != null ? SwingBystanders.Instance.Civs : null;
            if (civs == null) return null;
            float best = 14f; Vector3? at = null;
            for (int i = 0; i < civs.Count; i++)
            {
                var c = civs[i];
                if (!Alive(c)) continue;
                var p = c.pos / U; float d = Flat(p - from);
                if (d < best) { best = d; at = p + Vector3.up * 1.5f; }
            }
            return at;
        }

        // Startle: bears slope off their ground and come back; the wolves leave it to the pack.
        private void Startle(Life l, Vector3 src, float d)
        {
            var b = l.b;
            // Animals busy with the player, the den or leaving ignore a startle.
            if (l.loose || l.act == Act.Threat || l.act == Act.Charge || l.act == Act.Den || l.act == Act.InDen || l.act == Act.Leave) return;
            if (l.bear)
            {
                // A near shot with alarm over 1.5, or any alarm over 2.4, sends the bear fleeing
                // to the den front at pace 6. Lesser alarm makes it watch.
                if ((d < 40 && l.alarm > 1.5f) || l.alarm > 2.4f)
                { b.Say("huff"); b.Doing = SwingBeastRig.Do.Stand; Go(l, Act.Flee, l.h.denFront, 6, 20); return; }
                // An animal already watching keeps its watch rather than turning again.
                if (l.act != Act.Watch) { Hold(l, Act.Watch, l.R() < 0.6f ? SwingBeastRig.Do.Rear : SwingBeastRig.Do.Stand, l.R(4, 8)); b.Face(src); b.LookAt = src + Vector3.up * 1.5f; b.Say(l.R() < 0.5f ? "huff" : "jawpop"); }
            }
            else if (_pack != Pack.Alarm) { b.Say("bark"); Alarm(src); }
        }

        private void StepThreatBear(Life l, float him)
        {
            var b = l.b;
            b.LookAt = _him + Vector3.up * 1.4f;
            b.Mood = -0.9f;
            // A threat holds its deadline and then charges only if the player is within 12 and the
            // cooldown has run out.
            if (l.act == Act.Threat)
            {
                b.Face(_him);
                if (l.R() < Time.deltaTime * 0.7f) b.Say(l.R() < 0.5f ? "jawpop" : "huff");
                // Stage 1 is a real charge, chosen when the player is within 6 or the bear was hit
                // in the last 20 s. Stage 0 is a bluff that stops short.
                if (_clock > l.until && him < 12f && l.cool <= 0)
                { l.act = Act.Charge; l.stage = him < 6f || l.hitAt > _clock - 20 ? 1 : 0; l.until = _clock + 3; b.Doing = SwingBeastRig.Do.Stand; b.Walk(_him, 9); b.Say("roar"); return; }
                // While the threat drags on, the posture is renewed every 1.5 to 3 s: rearing when
                // the player is within 5.
                if (_clock > l.until + 3) { l.until = _clock + l.R(1.5f, 3); if (him < 5) b.Doing = SwingBeastRig.Do.Rear; else b.Doing = SwingBeastRig.Do.Stand; }
            }
            else if (l.act == Act.Charge)
            {
                // The target is refreshed every 6th frame at pace 9.
                if (Time.frameCount % 6 == 0) b.Walk(_him, 9);
                bool hit = l.stage == 1;
                // A bluff breaks off at 3.6: the bear rears and backs 6 away, with a 5 to 9 s
                // cooldown before the next charge.
                if (!hit && him < 3.6f)
                { l.act = Act.Retreat; l.cool = l.R(5, 9); b.Stop(); b.Doing = SwingBeastRig.Do.Rear; b.Say("huff"); l.until = _clock + 3; StartCoroutineFree(l, l.h.Keep(b.Feet + (b.Feet - _him).normalized * 6, 0.9f, false, false)); }
                else if (hit && him < StrikeAt * b.Scale && Mathf.Abs(_him.y - b.Feet.y) < 1.8f * b.Scale)
                { b.Swipe(); Strike(l, 130, 1.5f, "a bear"); b.Say("roar"); l.cool = l.R(4, 7); l.act = Act.Retreat; l.until = _clock + 4; b.Walk(l.h.Keep(b.Feet + (b.Feet - _him).normalized * 7, 0.9f, false, false), 2.5f); }
                else if (_clock > l.until) { l.act = Act.Threat; l.until = _clock + 2; b.Stop(); }
            }
        }

        /// <summary>
        /// The wolf's leap, shared by charge and chase: from close in it leaps
        /// the last yards and bites on landing, if he is still within reach.
        /// </summary>
        private bool LeapAtHim(Life l, float him, float bite, System.Action onBite)
        {
            var b = l.b;
            // Bears never leap. While a leap is in the air it returns true, so callers wait for
            // the landing.
            if (l.bear || b.Leaping) return b.Leaping;
            // Leaps only from within 3.6 × Scale, not from closer than 1.25 × bite (where a plain
            // bite will do), and within 1.2 × Scale of the player's height.
            if (him > 3.6f * b.Scale || him < 1.25f * bite ||
                Mathf.Abs(_him.y - b.Feet.y) > 1.2f * b.Scale) return false;
            var d = _him - b.Feet; d.y = 0;
            float len = d.magnitude;
            if (len < 1e-3f) return false;
            // Lands 0.8 × Scale short of where the player is now.
            var land = _him - d / len * (0.8f * b.Scale);
            // Flight time is 0.14 + 0.05 × distance / Scale, kept between 0.26 and 0.4. At 3 m and
            // scale 1 that is 0.29 s.
            b.Leap(land, Mathf.Clamp(0.14f + 0.05f * len / b.Scale, 0.26f, 0.4f), () =>
            {
                // The bite is judged on landing against where the player is then, so a player who
                // moved out of reach is missed.
                if (Flat(_him - b.Feet) < bite * 1.2f &&
                    Mathf.Abs(_him.y - b.Feet.y) < 1.4f * b.Scale) onBite();
            });
            b.Say("growl");
            return true;
        }

        private void StrikeHim(Life l)
        {
            var b = l.b;
            b.Say(l.bear ? "roar" : "snap");
            if (!l.bear) b.Bite(); else b.Swipe();
            Strike(l, l.bear ? 130 : 90, l.bear ? 1.5f : 0.6f, l.bear ? "a bear" : "a wolf");
            // Fixed cooldowns (6 for a bear, 4 for a wolf), then a 5 s bolt away through the
            // streets.
            l.cool = l.bear ? 6 : 4;
            l.act = Act.Bolt; l.until = _clock + 5;
            Bolt(l);
        }

        private void WolfBite(Life l)
        {
            var b = l.b; var h = l.h;
            b.Say("snap"); b.Bite();
            // The cooldown runs 3 to 5 s. The wolf then backs 10 away from the player at pace 7,
            // to a spot cleared of obstacles.
            l.cool = l.R(3, 5);
            Strike(l, 90, 0.6f, "a wolf");
            l.act = Act.Retreat; l.until = _clock + 3;
            b.Walk(Clear(h, h.Keep(b.Feet + (b.Feet - _him).normalized * 10, 0.5f, false, false)), 7);
        }

        private void Strike(Life l, float force, float wounds, string what)
        {
            var b = l.b;
            // Does nothing unless SwingApexBeasts supplies the beast's hit window.
            if (!SwingApexBeasts.BeastWindow(b, out var parts, out float span, out float height)) return;
            void hurt(SwingContact.Touch t)
            {
                if (!SwingPlayerDamage.Dead && !SwingCutscene.Playing)
                    SwingPlayerDamage.Hurt(b, wounds, what);
            }
            // The damage callback is attached only when wounds is above 0, so prey strikes (wounds
            // 0) never call SwingPlayerDamage.
            var w = SwingContact.Animal(b.transform, parts, span, height, force, 24,
                SwingOpponentDamage.HitDamage(force, 24), what, false,
                wounds > 0 ? hurt : (System.Action<SwingContact.Touch>)null);
            if (w != null)
            {
                // The contact is made non-lethal and knocks the target down. It stays live only
                // while the beast is active, standing and alive and no cutscene plays.
                w.lethal = false; w.floored = true;
                w.alive = () => b != null && b.isActiveAndEnabled && !b.Down && !l.dead && !SwingCutscene.Playing;
            }
        }

        /// <summary>
        /// Records the point and stage 9 and walks the beast there at pace 2.
        /// </summary>
        private void StartCoroutineFree(Life l, Vector3 to) { l.spot = to; l.stage = 9; l.b.Walk(to, 2f); }

        private void Hurt(Life l)
        {
            var b = l.b;
            // Stamped on every hurt. Threat and wolf logic read it to strike harder or to turn on
            // the player.
            l.hitAt = _clock;
            bool hit = b.LastHitByHim;
            float him = Flat(_him - b.Feet);
            // A loose animal hit by the player within 16 drops its cooldown so Prowl goes for him
            // at once. Otherwise it bolts for 6 s.
            if (l.loose)
            { if (hit && him < 16) { l.cool = 0; return; } l.act = Act.Bolt; l.until = _clock + 6; return; }
            if (l.bear)
            {
                // A bear the player hit, while he is inside or within 10, charges for real at
                // once. Any other hurt sends it fleeing to the den front with full alarm.
                if (hit && (HimIn(l.h) || him < 10)) { l.act = Act.Charge; l.stage = 1; l.until = _clock + 4; l.cool = 0; b.Walk(_him, 9); return; }
                l.alarm = 3f; l.alarmFrom = _him;
                Go(l, Act.Flee, l.h.denFront, 7, 15);
                return;
            }
            Alarm(_him);
            // Any wolf hurt raises the pack alarm. If the player hit it from inside, within 6, it
            // also charges at pace 8.
            if (hit && HimIn(l.h) && him < 6) { l.act = Act.Charge; l.until = _clock + 3; b.Walk(_him, 8); }
        }

        // ============================================================= wolves

        private Life Leader()
        {
            Life l = null;
            // Dead or loose wolves are passed over, so leadership moves even before Promote
            // renumbers.
            foreach (var o in _lives) if (!o.bear && !o.dead && o.b != null && !o.loose) if (l == null || o.rank < l.rank) l = o;
            return l;
        }

        private void Promote()
        {
            int r = 0;
            // Renumbers living wolves from 0 in list order, loose ones included.
            foreach (var o in _lives) if (!o.bear && !o.dead) o.rank = r++;
        }

        private void Trail()
        {
            var l = Leader();
            // Samples every 0.25 s, and only while a leader exists.
            if (l == null || _clock < _trailAt) return;
            _trailAt = _clock + 0.25f;
            _trailHead = (_trailHead + 1) % _trail.Length;
            _trail[_trailHead] = l.b.Feet;
        }

        private Vector3 TrailAt(float secsAgo)
        {
            // Rounds to 0.25 s steps and clamps at 63 steps. Rank 3 with gap 1.1 asks for 3.3 s,
            // which is 13 steps back.
            int back = Mathf.Clamp(Mathf.RoundToInt(secsAgo / 0.25f), 0, _trail.Length - 1);
            var p = _trail[(_trailHead - back + _trail.Length) % _trail.Length];
            // A slot still at zero has never been written, so the newest sample stands in.
            return p == Vector3.zero ? _trail[_trailHead] : p;
        }

        private void Alarm(Vector3 src)
        {
            if (_wolves == null) return;
            var l = Leader();
            if (l == null) return;
            // The alarm lasts 26 s. The pack runs to a point 42% of the smaller area dimension
            // from the centre, on the side away from the source.
            _pack = Pack.Alarm; _packUntil = _clock + 26;
            var a = _wolves.area;
            var center = new Vector3(a.center.x, 0, a.center.y);
            var away = center - src; away.y = 0;
            // A source at the centre gives no direction, so +z is used.
            if (away.sqrMagnitude < 1f) away = Vector3.forward;
            _packAt = _wolves.Keep(center + away.normalized * Mathf.Min(a.width, a.height) * 0.42f, 0.5f, false, false);
            _packAt = Clear(_wolves, _packAt);
            foreach (var o in _lives)
            {
                if (o.bear || o.dead || o.loose || o.b == null) continue;
                // Every penned wolf is marked as fleeing. Its movement comes from the Alarm branch
                // of StepWolf.
                o.alarmFrom = src; o.act = Act.Flee; o.stage = 0;
                o.b.Doing = SwingBeastRig.Do.Stand;
                o.b.Mood = 0.3f;
            }
            l.b.Walk(_packAt, 8);
            Log("the pack runs");
        }

        private static Vector3 Clear(Habitat h, Vector3 p)
        {
            // While blocked, steps up to 12 times on a spiral of widening steps (1, 1.5, 2 …). It
            // then clamps inside, so the result may still lie against a post.
            for (int i = 0; i < 12 && h.Blocked(p, 1.2f); i++)
                p += new Vector3(Mathf.Sin(i * 2.4f), 0, Mathf.Cos(i * 2.4f)) * (1f + i * 0.5f);
            p = h.Keep(p, 0.5f, false, false);
            p.y = h.Ground(p);
            return p;
        }

        private void StepPack(float night)
        {
            if (_wolves == null) return;
            var l = Leader();
            if (l == null) return;

            // The pack counts as dark above 0.58, slightly earlier than the bears' 0.62.
            bool dark = night > 0.58f;
            // A spent alarm falls back to Night or Rest to match the hour.
            if (_pack == Pack.Alarm && _clock > _packUntil) _pack = dark ? Pack.Night : Pack.Rest;
            if (_pack != Pack.Alarm)
            {
                // Nightfall gathers the pack at the den mouth and sets the first howl 6 s later.
                if (dark && _pack != Pack.Night) { _pack = Pack.Night; _packAt = _wolves.denMouth; _howlAt = _clock + 6; _duskHowled = false; }
                // At dawn the pack rests 20 s at the first rest spot before patrolling.
                if (!dark && _pack == Pack.Night) { _pack = Pack.Rest; _packUntil = _clock + 20; _packAt = _wolves.rests[0]; }
                if (_pack == Pack.Rest && _clock > _packUntil)
                {
                    _pack = Pack.Patrol; _packUntil = _clock + l.R(45, 90);
                    // Patrol lasts 45 to 90 s. The leader heads for a random spot, snapped to an
                    // edge 60% of the time.
                    l.b.Walk(_wolves.Spot(l.R, true, 2.5f, 0.6f), 2.7f);
                    l.act = Act.Patrol;
                }
                else if (_pack == Pack.Patrol && _clock > _packUntil)
                {
                    _pack = Pack.Rest; _packUntil = _clock + l.R(70, 160);
                    // Resting lasts 70 to 160 s, at a rest spot 60% of the time, else at a cleared
                    // open spot.
                    _packAt = l.R() < 0.6f ? _wolves.rests[(int)(l.R() * _wolves.rests.Length) % _wolves.rests.Length]
                        : Clear(_wolves, _wolves.Spot(l.R, true, 4));
                    l.b.Walk(_packAt, 1.4f);
                    l.act = Act.Rest; l.stage = 0;
                }
            }
            // A chorus starts only at night, once its time has come, and never over a chorus
            // already running.
            if (_pack == Pack.Night && _howlAt > 0 && _clock > _howlAt && _howlStage == 0)
            { _howlStage = 1; _howlNext = _clock; Log(_duskHowled ? "the pack howls" : "the pack howls at dusk"); _duskHowled = true; }
            if (_howlStage > 0 && _clock >= _howlNext)
            {
                int i = 0;
                foreach (var o in _lives)
                {
                    if (o.bear || o.dead || o.loose || o.b == null) continue;
                    // Each beat adds one howler in list order. The chorus sound plays once the
                    // third wolf joins.
                    if (i++ == _howlStage - 1) { Hold(o, Act.Howl, SwingBeastRig.Do.Howl, o.R(7, 10)); o.b.Say("howl"); if (_howlStage == 3) SwingSfx.Scene("wolf_chorus", _wolves.denMouth + Vector3.up, 1, 20, 22000); }
                }
                _howlStage++;
                _howlNext = _clock + l.R(0.8f, 2.6f);
                // With 6 wolves the beats for stages 1 to 6 each add one howl. The stage 7 beat
                // finds nobody and ends the chorus, and the next is set 150 to 320 s on.
                if (_howlStage > i + 1)
                { _howlStage = 0; _howlAt = _clock + l.R(150, 320); }
            }
        }

        private void StepWolf(Life l, float dt, float night)
        {
            var b = l.b;
            var h = l.h;
            var ld = Leader();
            bool leader = ReferenceEquals(ld, l);

            // A wolf's alarm bleeds off at 0.06 a second, slower than a bear's.
            l.alarm = Mathf.Max(0, l.alarm - dt * 0.06f);
            float him = Flat(_him - b.Feet);
            // The player inside within 14 overrides the pack, except during an alarm or this
            // wolf's own charge.
            if (HimIn(h) && him < 14 && _pack != Pack.Alarm && l.act != Act.Charge)
            {
                // He is in with them: they back off, and one cornered or hit goes for him.
                var away = (b.Feet - _him); away.y = 0;
                var spot = h.Keep(b.Feet + away.normalized * 9, 0.5f, false, false);
                // A wolf turns to charge if backed into a corner (its retreat spot lies within 3
                // while the player is within 4) or hit in the last 10 s. It also needs the player
                // within 5 and its cooldown spent.
                if ((Flat(spot - b.Feet) < 3 && him < 4) || l.hitAt > _clock - 10)
                {
                    if (him < 5 && l.cool <= 0)
                    { l.act = Act.Charge; l.until = _clock + 2.5f; b.Walk(_him, 8); b.Say("growl"); return; }
                }
                // The retreat is re-pathed only when not already retreating or once arrived, so a
                // wolf does not turn on every frame.
                if (l.act != Act.Retreat || b.Arrived)
                { l.act = Act.Retreat; l.until = _clock + 3; b.Walk(Clear(h, spot), 2.8f); }
                b.LookAt = _him + Vector3.up * 1.4f;
                b.Mood = -0.3f;
                b.Doing = SwingBeastRig.Do.Stand;
                if (him < 7 && l.R() < dt * 0.3f) b.Say("growl", 0.7f);
                return;
            }

            if (l.act == Act.Charge)
            {
                b.LookAt = _him + Vector3.up;
                b.Mood = -1f;
                // The target is refreshed every 5th frame at pace 8.
                if (Time.frameCount % 5 == 0) b.Walk(_him, 8);
                if (b.Leaping) return;      // the charge waits for the landing
                // Leap the last distance onto him, or bite when he is close.
                if (_clock - l.leapt > 2.5f &&
                    LeapAtHim(l, him, 1.7f * b.Scale,
                        () => { if (l.act == Act.Charge) WolfBite(l); }))
                { l.leapt = _clock; return; }
                // Close in and level with the player, it bites without leaping.
                if (him < 1.7f * b.Scale && Mathf.Abs(_him.y - b.Feet.y) < 1.4f)
                { WolfBite(l); return; }
                // A charge that finds nothing gives way to a 2 s retreat.
                if (_clock > l.until) { l.act = Act.Retreat; l.until = _clock + 2; }
                return;
            }
            if (l.act == Act.Leave) { StepLeave(l); return; }
            // A wolf in the den walks out once its hold ends, then falls in to follow on arrival.
            if (l.act == Act.InDen) { if (_clock > l.until) { l.act = Act.Out; b.Walk(h.denMouth, 1.2f); } return; }
            if (l.act == Act.Out) { if (b.Arrived) l.act = Act.Follow; return; }

            b.LookAt = null;
            // Wag eases toward 1 in play or greeting and toward 0 otherwise, at 2 per second.
            b.Wag = Mathf.MoveTowards(b.Wag, l.act == Act.Play || l.act == Act.Greet ? 1f : 0f, dt * 2);

            switch (_pack)
            {
                case Pack.Alarm:
                    b.Doing = SwingBeastRig.Do.Stand;
                    b.Mood = 0.25f;
                    // In an alarm the leader faces the source once it arrives. The others follow
                    // fast, with a 1.6 s gap each along the trail.
                    if (leader) { if (b.Arrived) { b.Face(l.alarmFrom); b.LookAt = l.alarmFrom + Vector3.up; } }
                    else Follow(l, ld, 8, 1.6f);
                    // Any wolf that has come to rest within 6 of the leader also faces the threat.
                    if (b.Arrived && Flat(b.Feet - ld.b.Feet) < 6) { b.Face(l.alarmFrom); b.LookAt = l.alarmFrom + Vector3.up; }
                    // A bark or growl about once every 20 s during the alarm.
                    if (l.R() < dt * 0.05f) b.Say(l.R() < 0.5f ? "bark" : "growl", 0.6f);
                    break;
                case Pack.Patrol:
                    b.Mood = 0.1f; b.Doing = SwingBeastRig.Do.Stand;
                    if (leader)
                    {
                        // The leader's nose lifts now and then as it goes, on a 2% chance each
                        // frame.
                        b.Nose = Mathf.MoveTowards(b.Nose, l.R() < 0.02f ? 1f : 0f, dt);
                        // The leader picks a new edge-leaning spot whenever it arrives or gets
                        // wedged.
                        if (b.Arrived || b.Wedged) b.Walk(h.Spot(l.R, true, 2.5f, 0.6f), 2.7f);
                    }
                    else
                    {
                        if (l.act == Act.Drink) { StepDrinkWolf(l); break; }
                        if (l.act == Act.Visit) { StepVisitWolf(l); break; }
                        // A follower within 9 of the pool leaves to drink about once every 7 s.
                        if (Flat(b.Feet - new Vector3(h.pool.x, 0, h.pool.y)) < 9 && l.R() < dt * 0.15f)
                        { float f; b.Walk(h.PoolEdge(b.Feet, 0.6f, out f), 1.3f); l.act = Act.Drink; l.stage = 0; break; }
                        // Only rank 2 breaks off to watch visitors, and only while the wolves have
                        // visitors.
                        if (l.rank == 2 && _wolfVisitors > 0 && l.R() < dt * 0.02f)
                        { b.Walk(h.front[(int)(l.R() * h.front.Length) % h.front.Length], 1.4f); l.act = Act.Visit; l.stage = 0; break; }
                        l.act = Act.Follow;
                        Follow(l, ld, 2.9f, 1.1f);
                    }
                    break;
                case Pack.Rest:
                case Pack.Night:
                    StepRestWolf(l, ld, leader, night, dt);
                    break;
            }
        }

        private void Follow(Life l, Life ld, float pace, float gap)
        {
            var b = l.b;
            // Each follower treads the leader's trail from rank × gap seconds back, set 0.55 to
            // the side by rank parity. Rank 2 with gap 2.9 aims where the leader was 5.8 s ago.
            var spot = TrailAt(l.rank * gap) + Quaternion.Euler(0, ld.b.Yaw, 0) * new Vector3(l.rank % 2 == 0 ? 1 : -1, 0, 0) * 0.55f;
            spot = Clear(l.h, spot);
            float g = Flat(spot - b.Feet);
            // Re-paths are spread over frames by rank mod 8, so the pack does not all re-path on
            // one frame.
            if (Time.frameCount % 8 == l.rank % 8)
            {
                // Pace scales with lag: over 6 behind ×1.6, over 3 ×1.1, else ×0.8. Close in
                // behind a leader that has stopped, it stops and faces it.
                if (g > 1.2f) b.Walk(spot, g > 6 ? pace * 1.6f : g > 3 ? pace * 1.1f : pace * 0.8f);
                else if (ld.b.Speed < 0.2f) { b.Stop(); b.Face(ld.b.Feet); }
            }
        }

        private void StepRestWolf(Life l, Life ld, bool leader, float night, float dt)
        {
            var b = l.b;
            var h = l.h;
            bool dark = _pack == Pack.Night;

            // After a howl the wolf lies at night or sits by day, resting 20 to 60 s.
            if (l.act == Act.Howl) { b.LookAt = null; if (_clock > l.until) { b.Doing = dark ? SwingBeastRig.Do.Lie : SwingBeastRig.Do.Sit; l.act = Act.Rest; l.stage = 2; l.until = _clock + l.R(20, 60); } return; }
            if (l.act == Act.Play || l.act == Act.Chase) { StepPlay(l, dt); return; }
            if (l.act == Act.Greet) { StepGreet(l, ld); return; }
            if (l.act == Act.Drink) { StepDrinkWolf(l); return; }
            if (l.act == Act.Visit) { StepVisitWolf(l); return; }

            // A wolf not yet resting is sent to its place round _packAt. One still walking
            // re-paths every 30 frames, on the frame that matches its rank.
            if (l.act != Act.Rest || (l.stage == 0 && Time.frameCount % 30 == l.rank && !b.Arrived))
            {
                var spot = Clear(h, _packAt + RestOffset(l));
                if (l.act != Act.Rest)
                { l.act = Act.Rest; l.stage = 0; b.Doing = SwingBeastRig.Do.Stand; }
                // Trots at 2.7 when more than 10 away, else walks at 1.3.
                b.Walk(spot, Flat(spot - b.Feet) > 10 ? 2.7f : 1.3f);
            }
            if (l.stage == 0)
            {
                // On arriving the wolf turns to a random heading and settles 0.8 to 2 s later.
                if (b.Arrived) { l.stage = 1; b.Face(b.Feet + Quaternion.Euler(0, l.R(0, 360), 0) * Vector3.forward); l.until = _clock + l.R(0.8f, 2f); }
                return;
            }
            if (l.stage == 1 && _clock > l.until)
            {
                l.stage = 2; l.until = _clock + l.R(25, 80);
                // At night 80% sleep, else lie. By day 55% lie, and of the rest half sleep and
                // half sit.
                b.Doing = dark ? (l.R() < 0.8f ? SwingBeastRig.Do.Sleep : SwingBeastRig.Do.Lie)
                               : (l.R() < 0.55f ? SwingBeastRig.Do.Lie : l.R() < 0.5f ? SwingBeastRig.Do.Sleep : SwingBeastRig.Do.Sit);
                return;
            }
            if (l.stage == 2 && _clock > l.until)
            {
                // Only non-leaders by day break rest for company. One draw r picks the act, so a
                // failed play at r below 0.22 falls through to a greeting.
                if (!dark && !leader)
                {
                    float r = l.R();
                    // Play needs rank 2 or lower in the pack order and a resting partner.
                    if (r < 0.22f && l.rank >= 2)
                    {
                        var mate = Playmate(l);
                        if (mate != null) { StartPlay(l, mate); return; }
                    }
                    if (r < 0.34f && ld != null) { l.act = Act.Greet; l.stage = 0; b.Doing = SwingBeastRig.Do.Stand; b.Walk(ld.b.Feet, 1.6f); return; }
                    if (r < 0.46f) { l.act = Act.Drink; l.stage = 0; b.Doing = SwingBeastRig.Do.Stand; float f; b.Walk(h.PoolEdge(b.Feet, 0.6f, out f), 1.4f); return; }
                    // A visit needs rank 2 and visitors present. Otherwise the wolf changes pose
                    // in place.
                    if (r < 0.52f && _wolfVisitors > 0 && l.rank == 2) { l.act = Act.Visit; l.stage = 0; b.Doing = SwingBeastRig.Do.Stand; b.Walk(h.front[0], 1.4f); return; }
                }
                float ch = l.R();
                // At night it always sleeps. By day 8% scratch and 5% dig, and the rest split
                // among lie, sit and sleep.
                b.Doing = dark ? SwingBeastRig.Do.Sleep : ch < 0.08f ? SwingBeastRig.Do.Scratch : ch < 0.13f ? SwingBeastRig.Do.Dig : l.R() < 0.5f ? SwingBeastRig.Do.Lie : l.R() < 0.6f ? SwingBeastRig.Do.Sit : SwingBeastRig.Do.Sleep;
                // A dig lasts only 3 to 6 s. Other poses last 25 to 80 s.
                l.until = _clock + (b.Doing == SwingBeastRig.Do.Dig ? l.R(3, 6) : l.R(25, 80));
            }
        }

        private Vector3 RestOffset(Life l)
        {
            // The leader takes the centre. Others fan out on a spiral of radius 1.6 + 0.55 × rank,
            // which is 2.15 for rank 1 and 4.35 for rank 5.
            float a = l.rank * 2.39996f + 0.4f;
            float rr = l.rank == 0 ? 0 : 1.6f + 0.55f * l.rank;
            return new Vector3(Mathf.Cos(a) * rr, 0, Mathf.Sin(a) * rr);
        }

        private Life Playmate(Life l)
        {
            // The first other wolf of rank 2 or lower that is lying at rest in stage 2.
            foreach (var o in _lives)
                if (!ReferenceEquals(o, l) && !o.bear && !o.dead && !o.loose && o.b != null && o.rank >= 2 && o.act == Act.Rest && o.stage == 2)
                    return o;
            return null;
        }

        private void StartPlay(Life a, Life b)
        {
            // The initiator plays and the other chases, both sharing one deadline of 18 to 35 s.
            a.act = Act.Play; a.partner = b; a.stage = 0; a.until = _clock + a.R(18, 35);
            b.act = Act.Chase; b.partner = a; b.stage = 0; b.until = a.until;
            a.b.Doing = SwingBeastRig.Do.Bow;
            b.b.Doing = SwingBeastRig.Do.Stand; b.b.Face(a.b.Feet);
            a.b.Face(b.b.Feet); a.b.Say("yip", 0.8f);
            // The initiator's bow holds 1.2 s before its first dash.
            a.step = _clock + 1.2f;
        }

        private void StepPlay(Life l, float dt)
        {
            var b = l.b;
            var o = l.partner;
            // Play also ends when the pack leaves Rest, so nightfall or an alarm breaks it up.
            if (o == null || o.b == null || o.dead || _clock > l.until || _pack != Pack.Rest)
            { l.act = Act.Rest; l.stage = 0; b.Doing = SwingBeastRig.Do.Stand; return; }
            b.Wag = 1; b.Mood = 0.6f;
            if (l.act == Act.Play)
            {
                // After each bow, the player dashes to a random open spot at pace 5 to 8, then
                // bows again on arrival facing its partner.
                if (_clock > l.step && b.Arrived)
                {
                    b.Doing = SwingBeastRig.Do.Stand;
                    var p = l.h.Spot(l.R, true, 3f);
                    b.Walk(Clear(l.h, p), l.R(5, 8));
                    l.step = _clock + l.R(2.5f, 4.5f);
                    if (l.R() < 0.4f) b.Say("yip", 0.7f);
                }
                else if (b.Arrived && b.Doing != SwingBeastRig.Do.Bow)
                { b.Doing = SwingBeastRig.Do.Bow; b.Face(o.b.Feet); l.step = _clock + l.R(0.8f, 1.6f); }
            }
            else
            {
                float g = Flat(o.b.Feet - b.Feet);
                // The chaser bows back only when within 1.6 of a bowing partner.
                b.Doing = g < 1.6f && o.b.Doing == SwingBeastRig.Do.Bow ? SwingBeastRig.Do.Bow : SwingBeastRig.Do.Stand;
                if (Time.frameCount % 6 == 0)
                {
                    // Re-paths every 6th frame at 1.4 × the gap, kept between 2 and 8.5. A gap of
                    // 4 gives pace 5.6.
                    if (g > 1.8f) b.Walk(o.b.Feet, Mathf.Clamp(g * 1.4f, 2f, 8.5f));
                    else { b.Stop(); b.Face(o.b.Feet); }
                }
                // A snap or yip about 0.6 times a second while close.
                if (g < 1.4f && l.R() < dt * 0.6f) b.Say(l.R() < 0.5f ? "snap" : "yip", 0.6f);
            }
        }

        private void StepGreet(Life l, Life ld)
        {
            var b = l.b;
            if (ld == null || ld.b == null) { l.act = Act.Rest; l.stage = 0; return; }
            float g = Flat(ld.b.Feet - b.Feet);
            b.Mood = -0.35f; b.Wag = 0.8f;
            if (l.stage == 0)
            {
                // Approaches the leader's head, re-pathing every 10th frame until within 1.4.
                if (g > 1.4f) { if (Time.frameCount % 10 == 0) b.Walk(ld.b.HeadAt, 1.4f); }
                else
                {
                    l.stage = 1; b.Stop(); b.Face(ld.b.HeadAt); b.LookAt = ld.b.HeadAt;
                    // Holds 2 to 3.5 s with a whine while the leader looks back. Both gazes clear
                    // together at the end.
                    l.until = _clock + l.R(2f, 3.5f); b.Say("whine", 0.6f);
                    ld.b.LookAt = b.HeadAt;
                }
            }
            else if (_clock > l.until)
            { b.LookAt = null; ld.b.LookAt = null; l.act = Act.Rest; l.stage = 0; b.Mood = 0; }
        }

        private void StepDrinkWolf(Life l)
        {
            var b = l.b;
            var h = l.h;
            // Drinks 4 to 8 s facing the pool centre.
            if (l.stage == 0 && b.Arrived) { l.stage = 1; b.Face(new Vector3(h.pool.x, 0, h.pool.y)); b.Doing = SwingBeastRig.Do.Drink; l.until = _clock + l.R(4, 8); }
            else if (l.stage == 1 && _clock > l.until)
            {
                b.Doing = SwingBeastRig.Do.Stand;
                // A 25% chance to wade to 45% of the pool radius. Otherwise the wolf returns to
                // follow on patrol, or to rest.
                if (l.R() < 0.25f) { l.stage = 2; b.Walk(PoolPoint(l, h, 0.45f), 1.1f); l.until = _clock + 8; }
                else { l.act = _pack == Pack.Patrol ? Act.Follow : Act.Rest; l.stage = 0; }
            }
            else if (l.stage == 2 && (b.Arrived || _clock > l.until)) { l.stage = 3; float f; b.Walk(h.PoolEdge(b.Feet, 1.2f, out f), 1.2f); l.until = _clock + 8; }
            else if (l.stage == 3 && (b.Arrived || _clock > l.until)) { b.Shake(); l.act = _pack == Pack.Patrol ? Act.Follow : Act.Rest; l.stage = 0; }
        }

        private void StepVisitWolf(Life l)
        {
            var b = l.b;
            var h = l.h;
            // Sits on arrival for 5 to 10 s, its gaze tracking the nearest visitor.
            if (l.stage == 0 && b.Arrived) { l.stage = 1; l.until = _clock + l.R(5, 10); b.Doing = SwingBeastRig.Do.Sit; }
            if (l.stage == 1)
            {
                b.LookAt = VisitorAt(h, b.Feet);
                if (_clock > l.until)
                { b.Doing = SwingBeastRig.Do.Stand; b.LookAt = null; l.act = _pack == Pack.Patrol ? Act.Follow : Act.Rest; l.stage = 0; }
            }
        }

        // ============================================================= the enclosures

        private void Open(Habitat h, string why)
        {
            // Opening happens once. Later blasts, shots and releases skip an open habitat.
            if (h.open) return;
            // The gate flag is set even when a wall was blown, so StepGates swings it open too.
            h.open = true; h.openedAt = _clock;
            if (h.gate != null) h.gate.open = true;
            Log("the " + (h.kind == SwingZooPlan.Kind.Bears ? "grotto" : "woods") + " open (" + why + "): its animals will go out");
            int n = 0;
            foreach (var l in _lives)
            {
                if (!ReferenceEquals(l.h, h) || l.dead || l.b == null) continue;
                l.act = Act.Leave; l.stage = -1;
                // Starts are staggered: animal n waits 1.5 + n × (1.5 to 4) + up to 2 s, so the
                // third (n 2) waits at least 4.5 s.
                l.until = _clock + 1.5f + n * l.R(1.5f, 4) + l.R(0, 2);
                // way is the index of the next waypoint. Stage -1 holds the animal until its start
                // time.
                l.way = 0;
                // Bears hidden in the den are shown so they can walk out.
                if (l.hidden) { l.b.Show(true); l.hidden = false; }
                n++;
            }
        }

        private void StepLeave(Life l)
        {
            var b = l.b;
            var h = l.h;
            if (l.stage == -1)
            {
                if (_clock < l.until) return;
                l.stage = 0; b.Doing = SwingBeastRig.Do.Stand;
            }
            if (l.stage == 0)
            {
                var first = h.outWay[0];
                // A bear with its gate open goes through the den first, walking front, mouth and
                // interior to the first waypoint. Others head straight there.
                if (l.bear && h.gate != null && h.gate.open && l.way == 0)
                    b.Walk(new[] { h.denFront, h.denMouth, h.denIn, first }, l.R(1.4f, 2.6f));
                else b.Walk(first, l.R(1.6f, 3f));
                l.stage = 1; l.way = 1;
                return;
            }
            // Each later waypoint is taken only after arriving at the last.
            if (!b.Arrived) return;
            if (l.way < h.outWay.Count)
            {
                b.Walk(h.outWay[l.way], l.bear ? l.R(1.4f, 2.4f) : l.R(2.4f, 3.2f));
                l.way++;
                // Marked loose at the looseAt waypoint, before the list ends. From then on it
                // stands on the street surface and leaves the Keep and Steer limits.
                if (l.way == h.looseAt) { l.loose = true; Marked(l); }
                return;
            }
            // At the end of the list it is out of the zoo for good. It leaves no lasting corpse
            // and starts on the street node nearest its feet.
            l.loose = true; l.outOfZoo = true; l.act = Act.Loose; l.stage = 0;
            b.corpseStays = false; Marked(l);
            SwingStreetWalk.NodeOf(b.Feet, out l.gx, out l.gz);
            l.px = l.gx; l.pz = l.gz;
            Log("a " + (l.bear ? "bear" : "wolf") + " is loose in the city");
        }

        private static void Marked(Life l)
        {
            var b = l.b;
            if (b == null) return;
            // The position callback falls back to zero once the beast is gone.
            SwingLooseAnimals.Loose(b.transform, l.bear ? SwingLooseAnimals.Kind.Bear : SwingLooseAnimals.Kind.Wolf,
                () => b != null ? b.Middle : Vector3.zero);
        }

        // ============================================================= the loose ones

        private void StepLoose(Life l, float dt)
        {
            var b = l.b;
            // Still on the way out, a loose animal keeps walking it but already alarms bystanders
            // and may go for prey or the player.
            if (l.act == Act.Leave) { StepLeave(l); Panic(l); Prowl(l); return; }

            float him = Flat(_him - b.Feet);
            Panic(l);
            // More than 700 from the player for 40 s in a row, the animal is put away and counted
            // dead.
            l.farFor = him > 700 ? l.farFor + dt : 0;
            if (l.farFor > 40) { SwingLooseAnimals.Caught(l.b.transform); l.b.PutAway(); l.dead = true; Log("a loose animal put away (he's far off)"); return; }
            // While Prowl is pursuing the player or prey, street walking pauses.
            if (Prowl(l)) return;
            if (l.act == Act.Bolt && _clock > l.until) l.act = Act.Loose;
            // One still on its way out goes back to the way out once nothing holds it.
            if (!l.outOfZoo && l.act != Act.Leave)
            {
                l.act = Act.Leave;
                b.Walk(l.h.outWay[l.way - 1], l.bear ? l.R(1.4f, 2.4f) : l.R(2.4f, 3.2f));
                return;
            }
            // Street steps are taken only on arrival at the last node.
            if (!b.Arrived || !l.outOfZoo) return;
            // The bias passed to the street walk is -1 while bolting, 0.7 when the player is over
            // 90 away, else 0.
            float want = l.act == Act.Bolt ? -1f : him > 90 ? 0.7f : 0f;
            if (!SwingStreetWalk.Next(l.gx, l.gz, l.px, l.pz, _him, want, l.R(), out int tx, out int tz)) return;
            // The previous node is kept so Next can tell where the animal came from.
            l.px = l.gx; l.pz = l.gz; l.gx = tx; l.gz = tz;
            bool runs = him > 70 && NearestPerson(b.Feet, out _) > PanicAt;
            // Bolting runs at 7 (bear) or 8 (wolf). A far-off player with nobody within PanicAt
            // lets it lope. Otherwise it walks.
            b.Walk(SwingStreetWalk.NodeAt(tx, tz), l.act == Act.Bolt ? (l.bear ? 7f : 8f) : runs ? (l.bear ? 2.4f : 2.9f) : (l.bear ? 1.3f : 2.6f));
        }

        private bool Prowl(Life l)
        {
            var b = l.b;
            float him = Flat(_him - b.Feet);
            // A cooling animal neither pursues nor hunts.
            if (l.cool > 0) return false;
            // A bear of scale 1.5 goes for the player within 13.5. Below scale 1 the radius stays
            // 9.
            float r = GoesForHim * Mathf.Max(1, b.Scale);
            // Not while the player drives, is dead, or is more than 2.5 off in height.
            if (him < r && Mathf.Abs(_him.y - b.Feet.y) < 2.5f && !SwingDriver.Active && !SwingPlayerDamage.Dead)
            {
                if (Time.frameCount % 6 == 0) b.Walk(_him, l.bear ? 8f : 8.5f);
                b.LookAt = _him + Vector3.up;
                b.Mood = -1f;
                if (l.R() < Time.deltaTime * 0.8f) b.Say(l.bear ? "roar" : "growl");
                if (b.Leaping) return true;
                // Wolves leap at most every 2.5 s. The landing strike only counts if the cooldown
                // is still spent.
                if (!l.bear && _clock - l.leapt > 2.5f &&
                    LeapAtHim(l, him, StrikeAt * b.Scale, () => { if (l.cool <= 0) StrikeHim(l); }))
                { l.leapt = _clock; return true; }
                if (him < StrikeAt * b.Scale) StrikeHim(l);
                return true;
            }
            // Prey is scanned every 12th frame, staggered by rank. In between, the result says
            // whether a hunt is still on.
            if (Time.frameCount % 12 != l.rank % 12) return l.act == Act.Prey;
            float best = NearestPerson(b.Feet, out var p);
            // A bystander within 18 becomes prey. The run is fast while over 7 away and slows to 3
            // close in.
            if (p != null && best < PreyAt)
            {
                l.act = Act.Prey; l.prey = p;
                var pos = p.pos / U;
                b.Walk(pos, best > 7 ? (l.bear ? 7f : 8f) : 3f);
                b.LookAt = pos + Vector3.up;
                // The strike lands within 1.5 × Scale for a bear or 1 × Scale for a wolf. With
                // wounds 0 it never hurts the player, and a 7 s cooldown and 6 s bolt follow.
                if (best < (l.bear ? 1.5f : 1f) * b.Scale)
                {
                    if (l.bear) b.Swipe(); else b.Bite();
                    Strike(l, l.bear ? 130 : 90, 0, l.bear ? "a bear" : "a wolf");
                    b.Say(l.bear ? "roar" : "snap");
                    l.cool = 7f; l.act = Act.Bolt; l.until = _clock + 6; l.prey = null;
                    Bolt(l);
                }
                return true;
            }
            // Losing the prey returns the animal to plain loose walking.
            if (l.act == Act.Prey) { l.act = Act.Loose; l.prey = null; }
            return false;
        }

        private void Bolt(Life l)
        {
            // Only an animal already on the streets can bolt along them. One still leaving just
            // carries its Bolt act.
            if (!l.outOfZoo) return;
            // Re-snaps to the nearest node, since the animal may have left the graph while
            // chasing.
            SwingStreetWalk.NodeOf(l.b.Feet, out l.gx, out l.gz);
            l.px = l.gx; l.pz = l.gz;
            if (!SwingStreetWalk.Next(l.gx, l.gz, l.px, l.pz, _him, -1f, l.R(), out int tx, out int tz)) return;
            l.gx = tx; l.gz = tz;
            l.b.Walk(SwingStreetWalk.NodeAt(tx, tz), l.bear ? 7f : 8f);
        }

        private void Panic(Life l)
        {
            // Checked at most every 0.8 s per animal.
            if (_clock < l.alertAt) return;
            l.alertAt = _clock + 0.8f;
            // Bystanders are alerted at the animal's position in street units (× U) when anyone is
            // within PanicAt.
            if (NearestPerson(l.b.Feet, out _) < PanicAt)
                SwingBystanders.TriggerAlert(l.b.Feet.x * U, l.b.Feet.z * U, 2.6f, 1.2f);
        }

        private static float NearestPerson(Vector3 at, out SwingBystanders.Civ who)
        {
            who = null;
            var civs = SwingBystanders.Instance != null ? SwingBystanders.Instance.Civs : null;
            // 999 means nobody alive was found, and who stays null.
            if (civs == null) return 999f;
            float best = 999f;
            for (int i = 0; i < civs.Count; i++)
            {
                var c = civs[i];
                if (!Alive(c)) continue;
                float d = Flat(c.pos / U - at);
                if (d < best) { best = d; who = c; }
            }
            return best;
        }

        // ============================================================= doors

        private void Blasts()
        {
            while (_blasts.Count > 0)
            {
                var v = _blasts.Dequeue();
                var at = new Vector3(v.x, v.y, v.z);
                foreach (var h in new[] { _bears, _wolves })
                {
                    if (h == null || h.open) continue;
                    var ra = h.area;
                    // dx and dz are the blast's distance outside the area rect on each axis (0
                    // when inside).
                    float dx = Mathf.Max(Mathf.Max(ra.xMin - at.x, 0), at.x - ra.xMax);
                    float dz = Mathf.Max(Mathf.Max(ra.yMin - at.z, 0), at.z - ra.yMax);
                    // rim is the distance from the blast to the nearest wall line.
                    float rim = Mathf.Min(Mathf.Min(Mathf.Abs(at.x - ra.xMin), Mathf.Abs(at.x - ra.xMax)),
                        Mathf.Min(Mathf.Abs(at.z - ra.yMin), Mathf.Abs(at.z - ra.yMax)));
                    // A blast more than its radius plus 2 from the area leaves it shut.
                    if (dx * dx + dz * dz >= (v.w + 2f) * (v.w + 2f)) continue;
                    // A blast inside the area with every wall farther than radius + 1.5 breaks
                    // nothing.
                    if (h.InArea(at, 0) && rim >= v.w + 1.5f) continue;
                    if (v.w < 4) continue;      // a rifle round is a crack, not a hole
                    var c = new Vector3(ra.center.x, 0, ra.center.y);
                    // A second point 4 past the blast, away from the area centre. A blast 3
                    // outside the wall adds the blast point, then a point 7 out.
                    var away = at + (at - c).normalized * 4;
                    // The breach points go at the front of the route, which moves the loose mark
                    // two waypoints earlier.
                    h.outWay.Insert(0, new Vector3(at.x, 0, at.z));
                    h.outWay.Insert(1, away);
                    Open(h, "a wall blown");
                }
            }
        }

        // ============================================================= the gates

        private Gate MakeGate(Vector3 hinge, Vector3 latch, float tall, bool solid, Vector3 lockAt)
        {
            // Both materials are made together on the first call and shared from then on.
            if (_iron == null)
            {
                _iron = SwingLairKit.Std("Zoo gate iron", new Color(0.13f, 0.135f, 0.14f), 0.25f);
                _brass = SwingLairKit.Std("Zoo gate lock", new Color(0.55f, 0.42f, 0.16f), 0.5f);
            }
            var g = new Gate();
            g.root = new GameObject("Keepers' gate~nomerge").transform;
            g.root.SetParent(_root, false);
            // dir becomes the unit vector from hinge to latch, and w the gate width, guarded
            // against zero.
            var dir = latch - hinge; float w = dir.magnitude; dir /= Mathf.Max(0.01f, w);
            // The root stands at the hinge, facing across the gate line.
            g.root.SetPositionAndRotation(hinge, Quaternion.LookRotation(Vector3.Cross(dir, Vector3.up), Vector3.up));
            g.leaf = new GameObject("Leaf").transform;
            g.leaf.SetParent(g.root, false);
            // The hinge-to-latch direction in the root's local space, used to lay the bars along
            // the leaf.
            var lx = g.root.InverseTransformDirection(dir);

            Transform Bar(Vector3 at, Vector3 size, Material m)
            {
                var t = SwingPrimitives.Create(g.leaf, "Bar", PrimitiveType.Cube, m).transform;
                t.localPosition = at; t.localScale = size;
                // Bars carry no collider. A solid gate gets a single box below instead.
                var col = t.GetComponent<Collider>(); if (col != null) Destroy(col);
                return t;
            }
            // The local point at fraction f of the width along the leaf.
            Vector3 X(float f) { return lx * (f * w); }
            // A spear gate: a top bar, a bottom bar, a middle rail, and a line of spears between.
            float h2 = tall - 0.04f;
            Bar(X(0.5f) + Vector3.up * h2, new Vector3(Mathf.Abs(lx.x) * w + 0.06f, 0.08f, Mathf.Abs(lx.z) * w + 0.06f), _iron);
            Bar(X(0.5f) + Vector3.up * 0.12f, new Vector3(Mathf.Abs(lx.x) * w + 0.06f, 0.08f, Mathf.Abs(lx.z) * w + 0.06f), _iron);
            Bar(X(0.5f) + Vector3.up * (tall * 0.5f), new Vector3(Mathf.Abs(lx.x) * w + 0.04f, 0.05f, Mathf.Abs(lx.z) * w + 0.04f), _iron);
            // One spear per 0.13 of width, at least 3. The loop includes both ends, so a 2 wide
            // gate gets 15 intervals and 16 spears.
            int spears = Mathf.Max(3, Mathf.RoundToInt(w / 0.13f));
            for (int i = 0; i <= spears; i++)
                Bar(X((float)i / spears) + Vector3.up * (tall * 0.5f + 0.04f), new Vector3(0.035f, tall - 0.06f, 0.035f), _iron);

            // The lock hangs on the leaf so it swings with it. It is placed by world position.
            var lock_ = SwingPrimitives.Create(g.leaf, "Lock", PrimitiveType.Cube, _brass).transform;
            lock_.position = lockAt;
            lock_.localScale = new Vector3(0.12f, 0.16f, 0.12f);
            { var col = lock_.GetComponent<Collider>(); if (col != null) Destroy(col); }
            g.lockAt = lockAt;

            // The box spans the whole leaf and turns with it as it swings.
            if (solid)
            {
                var box = g.leaf.gameObject.AddComponent<BoxCollider>();
                box.center = X(0.5f) + Vector3.up * (tall * 0.5f);
                box.size = new Vector3(Mathf.Abs(lx.x) * w + 0.1f, tall, Mathf.Abs(lx.z) * w + 0.1f);
            }
            SwingReplay.Keep(g.root);
            return g;
        }

        private void StepGates(float dt)
        {
            foreach (var h in new[] { _bears, _wolves })
            {
                var g = h != null ? h.gate : null;
                if (g == null || g.leaf == null) continue;
                // A closed gate only listens for a shot at its lock, and only while the player is
                // within 120.
                if (!g.open)
                {
                    if (Flat(_him - g.lockAt) < 120)
                    {
                        SwingBigCat.Ray.Read();
                        // A ray passing within 0.26 of the lock opens the gate with a clang.
                        if (SwingBigCat.Ray.Hits(g.lockAt, 0.26f, g.root, out _, out _))
                        { SwingSfx.Scene("gate", g.lockAt, 1f, 8, 22000); Open(h, "its lock shot off"); }
                    }
                    continue;
                }
                if (g.swing >= 1f) continue;
                // Swings over 0.9 s. The smoothstep e eases both ends: at swing 0.5, e is 0.5 and
                // the leaf stands at -50°.
                g.swing = Mathf.MoveTowards(g.swing, 1f, dt / 0.9f);
                float e = g.swing * g.swing * (3 - 2 * g.swing);
                // The leaf is touched for replay before it turns.
                SwingReplay.Touch(g.leaf);
                g.leaf.localRotation = Quaternion.Euler(0f, -100f * e * g.hingeSign, 0f);
            }
        }

        private static void Shut(Gate g)
        {
            if (g == null || g.leaf == null) return;
            // Snaps shut with no animation and resets swing so the next open swings again.
            g.open = false; g.swing = 0;
            g.leaf.localRotation = Quaternion.identity;
        }

        private sealed class Gate
        {
            public Transform root, leaf;
            public Vector3 lockAt;
            public bool open;
            /// <summary>
            /// swing runs from 0 (shut) to 1 (fully open). hingeSign flips the swing direction.
            /// </summary>
            public float swing, hingeSign = 1f;
        }

        private sealed class Habitat
        {
            public SwingZooPlan.Kind kind;
            public SwingZooPlan.Enclosure e;
            public Rect area, denLane;
            public Vector2 pool, poolR;
            /// <summary>
            /// A NaN poolY means no pool: InPool is false, Ground skips the bowl, and Water reports
            /// NaN.
            /// </summary>
            public float poolY = float.NaN, poolDeep;
            public float floor = 0.02f;
            public Vector3 denMouth, denIn, denFront, scratch;
            public Vector3[] front, rests;
            public readonly List<Vector3> posts = new List<Vector3>(96);
            public readonly List<Rect> blocks = new List<Rect>(8);
            /// <summary>
            /// Rocks are round domes: Ground raises the floor over them, and Hard reports their
            /// centres as hard ground.
            /// </summary>
            public readonly List<Vector4> rocks = new List<Vector4>(32);   // x, z, r, top
            public Rect ramp;
            public float rampX0, rampX1;
            /// <summary>
            /// Overridden to 5 for both habitats when they are built.
            /// </summary>
            public int looseAt = 2;
            public readonly List<Vector3> outWay = new List<Vector3>(12);
            public Gate gate;
            public bool open;
            /// <summary>
            /// Set with the _clock time at opening.
            /// </summary>
            public float openedAt = -1;

            public bool InPool(Vector3 p, float grow = 0)
            {
                // An elliptical test on the pool radii. Grow widens it and a negative grow shrinks
                // it.
                if (float.IsNaN(poolY)) return false;
                float dx = (p.x - pool.x) / (poolR.x + grow), dz = (p.z - pool.y) / (poolR.y + grow);
                return dx * dx + dz * dz < 1;
            }

            /// <summary>The floor: rock tops over it and the pool's bed in it.
            /// The tunnel's slope takes it down to the street.</summary>
            public float Ground(Vector3 p)
            {
                // On the ramp, height runs linearly from floor to 0.02 across the ramp's x range.
                // Halfway along it is halfway between them.
                if (ramp.width > 0 && p.x > ramp.xMin && p.x < ramp.xMax &&
                    p.z > ramp.yMin && p.z < ramp.yMax)
                    return Mathf.Lerp(floor, 0.02f, Mathf.InverseLerp(rampX0, rampX1, p.x));
                float y = floor;
                for (int i = 0; i < rocks.Count; i++)
                {
                    var k = rocks[i];
                    float dx = p.x - k.x, dz = p.z - k.y, rr = k.z * k.z;
                    float f = (dx * dx + dz * dz) / rr;
                    if (f >= 1) continue;
                    // Each rock is a dome of height floor + (top - floor) × √(1 - f), and the
                    // highest dome under the point wins.
                    y = Mathf.Max(y, floor + (k.w - floor) * Mathf.Sqrt(1 - f));
                }
                if (!float.IsNaN(poolY))
                {
                    float dx = (p.x - pool.x) / poolR.x, dz = (p.z - pool.y) / poolR.y;
                    float f = dx * dx + dz * dz;
                    if (f < 1)
                        y = Mathf.Min(y, poolY - poolDeep * Mathf.Sqrt(1 - f) * Mathf.Clamp01((1 - f) * 4));
                }
                return y;
            }

            /// <summary>
            /// The surface height is given only inside the pool. Elsewhere NaN tells the beast
            /// there is no water.
            /// </summary>
            public float Water(Vector3 p) { return InPool(p) ? poolY : float.NaN; }

            public int Hard(Vector3 p)
            {
                for (int i = 0; i < rocks.Count; i++)
                {
                    var k = rocks[i];
                    float dx = p.x - k.x, dz = p.z - k.y;
                    // Hard within √0.8 (about 89%) of a rock's radius. 0 means soft ground.
                    if (dx * dx + dz * dz < k.z * k.z * 0.8f) return 1;
                }
                return 0;
            }

            /// <summary>
            /// A positive margin shrinks the area and a negative one grows it.
            /// </summary>
            public bool InArea(Vector3 p, float m) { return p.x > area.xMin + m && p.x < area.xMax - m && p.z > area.yMin + m && p.z < area.yMax - m; }

            /// <summary>Inside the area, unless in the den lane on the way in or out:
            /// the outer wall pulls them in, a post, a trunk or a block pushes them out.</summary>
            public Vector3 Keep(Vector3 p, float r, bool den, bool loose)
            {
                // Loose animals are not held to the enclosure.
                if (loose) return p;
                // Clamped inside the area by half the body radius, unless a den act has the animal
                // inside the den lane.
                if (!(den && p.x > denLane.xMin && p.x < denLane.xMax && p.z > denLane.yMin && p.z < denLane.yMax))
                {
                    p.x = Mathf.Clamp(p.x, area.xMin + r * 0.5f, area.xMax - r * 0.5f);
                    p.z = Mathf.Clamp(p.z, area.yMin + r * 0.5f, area.yMax - r * 0.5f);
                }
                for (int i = 0; i < posts.Count; i++)
                {
                    var s = posts[i];
                    // A post pushes the point out to its radius plus 0.6 of the body radius. A
                    // point dead on a post's centre has no direction and stays put.
                    float dx = p.x - s.x, dz = p.z - s.y, rr = s.z + r * 0.6f;
                    float d = dx * dx + dz * dz;
                    if (d >= rr * rr || d <= 1e-6f) continue;
                    float dd = Mathf.Sqrt(d);
                    p.x = s.x + dx / dd * rr;
                    p.z = s.y + dz / dd * rr;
                }
                for (int i = 0; i < blocks.Count; i++)
                {
                    var k = blocks[i];
                    float m = r * 0.6f;
                    // A block the animal stands inside: over the nearest edge, home.
                    if (p.x > k.xMin - m && p.x < k.xMax + m && p.z > k.yMin - m && p.z < k.yMax + m)
                    {
                        float lx = p.x - (k.xMin - m), rx = (k.xMax + m) - p.x;
                        float lz = p.z - (k.yMin - m), rz = (k.yMax + m) - p.z;
                        // Moved to whichever grown edge of the block is nearest, the first match
                        // in order left, right, near, far.
                        float e = Mathf.Min(Mathf.Min(lx, rx), Mathf.Min(lz, rz));
                        if (e == lx) p.x = k.xMin - m;
                        else if (e == rx) p.x = k.xMax + m;
                        else if (e == lz) p.z = k.yMin - m;
                        else p.z = k.yMax + m;
                    }
                }
                return p;
            }

            public Vector3 Spot(System.Func<float> rnd, bool dry, float margin, float edge = 0)
            {
                // Up to 24 tries. Failing that, the area centre at floor height.
                for (int i = 0; i < 24; i++)
                {
                    float x = Mathf.Lerp(area.xMin + margin, area.xMax - margin, rnd());
                    float z = Mathf.Lerp(area.yMin + margin, area.yMax - margin, rnd());
                    // With probability edge the point snaps to one random side, inset by margin.
                    // Patrols use this to skirt the edges.
                    if (edge > 0 && rnd() < edge)
                    {
                        int side = (int)(rnd() * 4);
                        if (side == 0) x = area.xMin + margin;
                        else if (side == 1) x = area.xMax - margin;
                        else if (side == 2) z = area.yMin + margin;
                        else z = area.yMax - margin;
                    }
                    var p = new Vector3(x, 0, z);
                    // A dry spot avoids the pool widened by 1.2.
                    if (dry && InPool(p, 1.2f)) continue;
                    if (Blocked(p, margin)) continue;
                    p.y = Ground(p);
                    return p;
                }
                return new Vector3(area.center.x, floor, area.center.y);
            }

            public bool Blocked(Vector3 p, float m)
            {
                for (int i = 0; i < posts.Count; i++)
                {
                    var s = posts[i];
                    float dx = p.x - s.x, dz = p.z - s.y;
                    // Blocked within margin of a post's radius, or within margin of a block's
                    // rect.
                    if (dx * dx + dz * dz < (s.z + m) * (s.z + m)) return true;
                }
                for (int i = 0; i < blocks.Count; i++)
                {
                    var k = blocks[i];
                    if (p.x > k.xMin - m && p.x < k.xMax + m && p.z > k.yMin - m && p.z < k.yMax + m) return true;
                }
                return false;
            }

            /// <summary>The woods ahead, steered the way the streets are: a post or a trunk
            /// pushes the way round, a block ahead turns it aside, the wall turns it back.</summary>
            public Vector3 Steer(Vector3 at, Vector3 dir, float r, bool loose)
            {
                // Loose animals keep their own heading.
                if (loose) return dir;
                var w = new Vector2(dir.x, dir.z).normalized;
                var rt = new Vector2(-w.y, w.x);
                var p = new Vector2(at.x, at.z);
                const float back = 0.2f, look = 2.2f;
                // A wider body looks farther ahead: r 0.45 looks 3.5, r 0.9 looks 4.4.
                float ahead = 2.6f + r * 2f;
                Vector2 bend = Vector2.zero;
                for (int i = 0; i < posts.Count; i++)
                {
                    var s = posts[i];
                    var d = new Vector2(s.x, s.y) - p;
                    float f = Vector2.Dot(d, w);
                    // Only posts from 0.2 behind to the look-ahead plus the post's radius count.
                    if (f < -back || f > ahead + s.z) continue;
                    float sd = Vector2.Dot(d, rt);
                    float need = s.z + r + 0.3f;
                    if (Mathf.Abs(sd) >= need) continue;
                    // The push is stronger the more directly ahead and the closer the post, and it
                    // turns toward the free side.
                    float weight = (need - Mathf.Abs(sd)) / need * (1 - Mathf.Clamp01(f / (ahead + s.z)));
                    bend -= rt * (sd >= 0 ? 1 : -1) * weight;
                }
                for (int i = 0; i < blocks.Count; i++)
                {
                    var k = blocks[i];
                    // A block is tested at a single point at most 2.2 ahead. If the point falls
                    // within the block plus r, the heading bends 0.9 away from the block's centre
                    // side.
                    var a2 = p + w * Mathf.Min(ahead, look);
                    if (a2.x < k.xMin - r || a2.x > k.xMax + r || a2.y < k.yMin - r || a2.y > k.yMax + r) continue;
                    var d = k.center - p;
                    bend -= rt * (Vector2.Dot(d, rt) >= 0 ? 1 : -1) * 0.9f;
                }
                float edge = r + 1.2f;
                // Within r + 1.2 of a wall and heading into it, the inward part is reversed.
                // Heading +x near xMax gives w.x × (1 - 1.8), turning back.
                if (at.x < area.xMin + edge && w.x < 0) bend.x -= w.x * 1.2f;
                if (at.x > area.xMax - edge && w.x > 0) bend.x -= w.x * 1.2f;
                if (at.z < area.yMin + edge && w.y < 0) bend.y -= w.y * 1.2f;
                if (at.z > area.yMax - edge && w.y > 0) bend.y -= w.y * 1.2f;
                var best = w + bend * 1.5f;
                // If the pushes cancel the heading out entirely, the animal turns right.
                if (best.sqrMagnitude < 1e-4f) best = rt;
                best.Normalize();
                return new Vector3(best.x, 0, best.y);
            }

            public Vector3 PoolEdge(Vector3 p, float inset, out float face)
            {
                // The direction from the pool centre is measured in pool-radius units, so points
                // on an oval pool map onto its rim. A point at the centre uses +x.
                var c = new Vector2((p.x - pool.x) / poolR.x, (p.z - pool.y) / poolR.y);
                if (c.sqrMagnitude < 1e-4f) c = Vector2.right;
                c.Normalize();
                var at = new Vector3(pool.x + c.x * (poolR.x + inset), 0, pool.y + c.y * (poolR.y + inset));
                // face is the yaw looking back at the pool centre. From a point due +x it is -90°.
                face = Mathf.Atan2(-c.x, -c.y) * Mathf.Rad2Deg;
                // The edge point is inset outward past the rim by inset and set on the ground.
                at.y = Ground(at);
                return at;
            }
        }

        private sealed class Life
        {
            public SwingBeast b;
            public Habitat h;
            public bool bear;
            /// <summary>
            /// For wolves, the pack order: 0 leads, and Follow, RestOffset, Playmate and the howl
            /// order all read it. For bears it only offsets the spar rhythm.
            /// </summary>
            public int rank;
            public Act act;
            /// <summary>
            /// until is the current act's deadline in _clock time.
            /// </summary>
            public float until, think;
            public Vector3 spot;
            public float face;
            public Life partner;
            /// <summary>
            /// The xorshift state, advanced by every draw, so each animal's draws repeat from its
            /// seed.
            /// </summary>
            public uint rs;
            /// <summary>
            /// cool is the strike cooldown, counted down in Update. alarm decays from a cap of 3.
            /// step times the moves within play.
            /// </summary>
            public float cool, alarm, sayAt, step;
            public Vector3 alarmFrom;
            public bool hidden, loose, outOfZoo, dead, deadSaid;
            /// <summary>
            /// way is the next waypoint index. gx, gz are the current street node and px, pz the
            /// previous one.
            /// </summary>
            public int way, gx, gz, px, pz;
            public SwingBystanders.Civ prey;
            /// <summary>
            /// farFor counts seconds spent over 700 from the player. alertAt spaces Panic's checks.
            /// </summary>
            public float farFor, alertAt, wet;
            /// <summary>
            /// The step within the current act. Each act gives its own meaning to the values, and 9
            /// marks a walk set by StartCoroutineFree.
            /// </summary>
            public int stage;
            /// <summary>
            /// Start well in the past so the first hit and leap checks read as long ago.
            /// </summary>
            public float hitAt = -99f, leapt = -99f;

            private uint Rand32()
            {
                // Xorshift with shifts 13, 17 and 5.
                uint x = rs;
                x ^= x << 13;
                x ^= x >> 17;
                x ^= x << 5;
                rs = x;
                return x;
            }

            /// <summary>
            /// The low 24 bits scaled into [0, 1).
            /// </summary>
            public float R() { return (Rand32() & 0xFFFFFFu) / 16777216f; }
            /// <summary>
            /// Uniform between lo and hi. R(0.5, 3) may give anything from 0.5 up to just under 3.
            /// </summary>
            public float R(float lo, float hi) { return lo + (hi - lo) * R(); }
        }
    }
}
