using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Her cats: a graph of floor points on her storey, with the cats laid out on it from their homes.
    /// Gunfire scatters them into cover. They dodge when aimed at and step out of his way.
    /// Between times they wander to the bowls, the tray and the post, go home, meow and purr.
    /// </summary>
    public sealed class SwingHerCats : MonoBehaviour, SwingCat.IHost
    {
        const float U = 6.76f;
        /// <summary>
        /// Divides a world offset into plan units in OnHerStorey, the inverse of the plan-to-world
        /// scale.
        /// </summary>
        const float F = 0.3581361f;
        /// <summary>
        /// Widens the aim test around a cat's ribs: for a size 1 cat the radius is .3 × 1 × 1.15 +
        /// .1 = .445.
        /// </summary>
        const float K = 1.15f;
        /// <summary>
        /// Each pair joins two named plan nodes both ways; a name not in Plan is logged and the
        /// pair dropped, not thrown.
        /// </summary>
        const string Links = "L0-L1 L0-K1 K1-K0 K1-L15 L1-L2 L1-L15 L1-L3 L2-C0 C0-C1 L2-L3 L3-L23 L3-L4 L3-L13 L18-L4 L18-L17 L17-L16 L16-BS0 BS0-BS1 BS1-L6 L6-L5 L6-B0 L5-L21 L5-L23 L5-L4 L5-L8 L21-L23 L23-L4 L4-L22 L22-L7 L4-L7 L4-L8 L8-L9 L9-L10 L10-L7 L10-L11 L11-L12 L12-TP L12-L13 L11-L13 L7-L13 L13-L15 L13-L14 L14-D0 L14-L20 L12-L20 L15-L14 B0-B1 B1-UB0 UB0-UB1 B0-R0 R0-R1 B1-B2 B2-B3 B2-BA BA-A0 A0-A1 B0-B2";

        int _storey;
        float _floorY;
        SwingPlayerMotor _motor;
        Rigidbody _rb;
        SwingGunner _gun;
        bool _wasNear;
        bool _purring;
        float _meowAt;
        float _chirpAt;
        Vector3 _bowls;
        Vector3 _tray;
        float _bowlsYaw;
        float _trayYaw;
        float _postYaw;
        SwingCatKit _kit;
        SwingCat.Voice _voice;

        public static SwingHerCats Live { get; private set; }

        public int Renderers { get { return _kit == null ? 0 : _kit.Renderers; } }

        /// <param name="homes">Where she left each one - named plan point, facing, what he was doing.</param>
        /// <param name="bowls">Where the bowls stand.</param>
        /// <param name="tray">Where the litter tray stands.</param>
        public static SwingHerCats Make(Transform parent, int storey, List<Home> homes,
                                        Vector3 bowls, Vector3 tray)
        {
            var home = new GameObject("Her cats");
            home.transform.SetParent(parent, false);
            home.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            var cats = home.AddComponent<SwingHerCats>();
            cats._storey = storey;
            cats._bowls = bowls;
            cats._tray = tray;
            cats.Lay(homes);
            Live = cats;
            return cats;
        }

        public struct Home
        {
            public Vector3 at;
            public float yaw;
            public SwingCat.Act act;
            public string down;
            public float ledge;
            public SwingCat.Coat coat;
            public float size;
            public bool collar;
            public int tailSide;
            public bool lap;
        }

        readonly List<Node> _nodes = new(48);
        readonly Dictionary<string, int> _named = new();
        readonly List<Cat> _cats = new(16);
        /// <summary>
        /// Shot tally last seen; -1 until he first arrives on her storey.
        /// </summary>
        int _lastShot = -1;
        /// <summary>
        /// Reused by Nearest so that a lookup does not allocate a new list.
        /// </summary>
        readonly List<int> _order = new(64);
        /// <summary>
        /// Scratch arrays for Search, indexed by node; 64 slots, so the plan must stay at or below
        /// 64 nodes or Search writes past the end.
        /// </summary>
        readonly float[] _dist = new float[64];
        readonly int[] _prev = new int[64];
        readonly bool[] _done = new bool[64];

        // A plan point on her storey in world space; the object's own position if the storey has none.
        Vector3 P(float x, float z)
        {
            if (!SwingApartment.StoreyWorld(_storey, x, 0f, z, out Vector3 w)) return transform.position;
            return w;
        }

        float PlanYaw(float dx, float dz) { return SwingCat.YawOf(SwingApartment.PlanDir(dx, dz)); }

        // INPUT: where each cat lives. OUTPUT: the graph joined, the cats built and put down.
        void Lay(List<Home> homes)
        {
            _voice = new SwingCat.Voice("her cats", Said);
            _floorY = P(0, 0).y;
            foreach (var node in Plan)
            {
                var n = new Node { name = node.name, w = P(node.x, node.z), cover = node.cover };
                if (node.cover > 0) n.jitter = SwingApartment.PlanDir(node.jx, node.jz);
                _named[node.name] = _nodes.Count;
                _nodes.Add(n);
            }
            foreach (string link in Links.Split(' '))
            {
                if (link.Length == 0) continue;
                string[] ends = link.Split('-');
                if (ends.Length != 2 || !_named.TryGetValue(ends[0], out int a) || !_named.TryGetValue(ends[1], out int b))
                { Debug.LogWarning("[SWING] her cats · no such way: " + link); continue; }
                _nodes[a].to.Add(b);
                _nodes[b].to.Add(a);
            }
            _bowlsYaw = PlanYaw(0, -1);
            _trayYaw = PlanYaw(0, 1);
            _postYaw = PlanYaw(0, 1);
            _kit = new SwingCatKit();
            // Fixed seed, so each load gives every cat the same tail side, rates and timers in the
            // same order; adding or reordering homes shifts every later cat's values.
            var rng = new System.Random(4545);
            // Uniform float in [a, p); R(0.85f, 1.15f) gives 0.85 to 1.15.
            float R(float a, float p) => a + (float)rng.NextDouble() * (p - a);
            for (int k = 0; k < homes.Count; k++)
            {
                var h = homes[k];
                var c = new Cat { host = this, id = k, coat = h.coat, size = h.size > 0 ? h.size : 1f,
                                  collar = h.collar, home = h, homed = h.act != SwingCat.Act.Wander };
                // A given tail side wins; 0 means pick one at random.
                c.side = h.tailSide != 0 ? h.tailSide : rng.NextDouble() < 0.5 ? -1 : 1;
                c.seedA = R(0, 100); c.seedB = R(0, 100);
                c.breathRate = R(0.85f, 1.15f); c.tailRate = R(0.75f, 1.3f); c.swish = R(0.7f, 1.3f);
                c.stride = R(0.92f, 1.08f); c.pace = R(0.85f, 1.15f);
                c.ease = R(0.19f, 0.26f);
                c.blinkAt = R(0.5f, 4f); c.flickAt = R(2, 8);
                c.earNextL = R(0.5f, 3f); c.earNextR = R(0.5f, 3f); c.nextLook = R(0.5f, 3f);
                _kit.Build(c, transform);
                if (c.homed)
                {
                    c.c = h.at; c.heading = c.front = c.rear = h.yaw;
                    // No ledge given means 99, which does not limit the drop.
                    c.ledge = h.ledge > 0 ? h.ledge : 99f;
                    // Counts as perched only when more than .12 above the floor.
                    c.perched = h.at.y > _floorY + .12f; c.down = h.down;
                    SwingCat.Rest(c, h.act, 0f);
                }
                else
                {
                    // A wanderer starts on the node named by its down field if there is one, else
                    // at its at position, and sits for 1 to 5 seconds first.
                    int hd = !string.IsNullOrEmpty(h.down) && _named.TryGetValue(h.down, out int at0) ? at0 : 0;
                    c.c = !string.IsNullOrEmpty(h.down) && _named.TryGetValue(h.down, out _) ? _nodes[hd].w : h.at;
                    c.heading = c.front = c.rear = h.yaw;
                    SwingCat.Rest(c, SwingCat.Act.Sit, R(1f, 5f));
                }
                c.shape = SwingCat.ShapeOf(c.homed ? h.act : SwingCat.Act.Sit);
                SwingCat.Pose(c.want, c.shape, c.side);
                // Starts the pose already at its target so the first frame does not blend in from
                // nothing; 47 is the length copied.
                Array.Copy(c.want, c.pose, 47);
                _cats.Add(c);
                // One zero-time step so the body is posed before its physics body is made from it.
                SwingCat.Animate(c, 0f, 0f);
                Body(c);
            }
            Debug.Log($"[SWING] her cats · {_cats.Count} cats laid out, {Renderers} renderers, {_kit.Materials} materials; {_nodes.Count} floor points");
        }

        // INPUT: a cat with no body yet. OUTPUT: one body whose hurt, limp, death and removal
        // frighten, stop, clear or hide the cat; none can be hurt while a film plays.
        void Body(Cat k)
        {
            var body = k.MakeBody("one of her cats", NotInAFilm);
            if (body is null) return;
            // A limp body is not frightened again; the fright source is raised 1.4 to about his
            // head height.
            body.OnHurt = g => { k.hurtAt = Time.time; Vector3 him; if (!g.Limp && Him(out him)) Fright(k, him + Vector3.up * 1.4f, Time.time, .02f); };
            body.OnDied = (g, his) => { k.hideAt = -1; k.path.Clear(); k.at = 0; k.goal = SwingCat.Goal.None; k.speed = 0f;
                                        Debug.Log($"[SWING] her cats · the {k.coat} killed{(his ? ", his hand" : "")}"); };
            // Going limp drops any path and hiding place; coming round takes the cat back and
            // sends it to cover, marked away from home if it has one.
            body.OnLimp = (g, limp) => { if (limp) { k.hideAt = -1; k.path.Clear(); k.at = 0; k.speed = 0f; }
                                         else { k.TakeBack(); k.away = k.homed;
                                                Vector3 him; Fright(k, Him(out him) ? him + Vector3.up * 1.4f : k.c + Vector3.up, Time.time, .02f); } };
            body.OnGone = g => { k.gone = true; if (k.root != null) k.root.gameObject.SetActive(false); };
        }

        // INPUT: the motor, the gunner's shot tally, where he stands. OUTPUT: every cat stepped,
        // the voices, and nothing at all while he is not on her storey.
        void Update()
        {
            // Capped at .05 so a long hitch does not throw cats across the floor in one step.
            float Dt = Mathf.Min(Time.deltaTime, .05f);
            if (Dt <= 0) return;
            // The motor is looked for again each frame until one exists.
            if (_motor == null)
            {
                _motor = FindFirstObjectByType<SwingPlayerMotor>();
                if (_motor != null) { _rb = _motor.GetComponent<Rigidbody>(); _gun = _motor.GetComponent<SwingGunner>(); }
            }
            bool him = _motor != null && OnHerStorey(_motor.transform.position);
            if (!him)
            {
                // Silences the purr loop once as he leaves, so it does not go on playing on an
                // empty floor.
                if (_purring) { SwingSfx.LoopAt("cat_purr", 0f, null, 14f, 1f, 3f); _purring = false; }
                _wasNear = false;
                return;
            }
            if (!_wasNear)
            {   // just arrived: shots fired before he got here are not heard
                _wasNear = true;
                _lastShot = _gun != null ? _gun.ShotCount : -1;
            }
            float now = Time.time;
            Hear(now);
            Watch(now);
            // Cats that are Out are moved by physics, not stepped.
            for (int i = 0; i < _cats.Count; i++) if (!_cats[i].Out) _cats[i].Step(Dt, now);
            Voices(now);
        }

        void OnDisable() { if (_purring) { SwingSfx.LoopAt("cat_purr", 0f, null, 14f, 1f, 3f); _purring = false; } }
        void OnDestroy()
        {
            if (Live == this) Live = null;
            for (int i = 0; i < _cats.Count; i++) _cats[i].body?.Dispose();
            _kit?.Dispose();
        }

        // Within a storey's reach of her floor and inside the plan's rectangle.
        bool OnHerStorey(Vector3 p)
        {
            // His feet must be within 2.4 of a point one above her floor.
            if (Mathf.Abs(p.y - _floorY - 1f) > 2.4f) return false;
            Vector3 d = p - P(0, 0);
            float x = Vector3.Dot(d, SwingApartment.PlanDir(1, 0)) / F;
            float z = Vector3.Dot(d, SwingApartment.PlanDir(0, 1)) / F;
            // The plan rectangle in plan units, x from -60 to 8 and z from 0 to 46, around every
            // node in Plan.
            return x > -60f && x < 8f && z > 0f && z < 46f;
        }

        // INPUT: the gunner's shot tally and the army's live slots. OUTPUT: a scatter on a shot.
        void Hear(float now)
        {
            if (_gun != null)
            {
                int shots = _gun.ShotCount;
                // Any change in the tally counts as one shot, so several shots in one frame
                // scatter the cats only once.
                if (shots != _lastShot)
                { _lastShot = shots; Scatter(_motor.transform.position + Vector3.up * 1.4f, now); }
            }
            var slots = SwingArmy.Slots;
            if (slots != null) for (int i = 0; i < slots.Count; i++)
            {
                var s = slots[i];
                if (s?.man is null || s.man.Dead) continue;
                var gun = s.man.gunProp;
                // a gun flashing on her storey
                if (gun == null || gun.flashT < .045f || gun.root == null) continue;
                Vector3 from = gun.root.position;
                // One flashing gun is enough; the rest are not checked this frame.
                if (OnHerStorey(from)) { Scatter(from, now); return; }
            }
        }

        // Every cat frightened, the far ones a little later.
        void Scatter(Vector3 from, float now)
        {
            for (int i = 0; i < _cats.Count; i++)
            {
                var k = _cats[i];
                if (k.Out) continue;
                float d = Vector3.Distance(from, k.c);
                // Farther cats react later: 10 units away adds .12 s on top of the cat's own
                // reaction and up to .05 s of noise.
                Fright(k, from, now, k.React + UnityEngine.Random.Range(0f, .05f) + d * .012f);
            }
        }

        // INPUT: where he stands, how fast he moves, where he aims. OUTPUT: a dodge when aimed at,
        // a fright when he rushes up, a step aside when he walks into a resting cat.
        void Watch(float now)
        {
            Vector3 me = _motor.transform.position;
            Vector3 vel = _rb != null ? _rb.linearVelocity : Vector3.zero;
            vel.y = 0f;
            float speed = vel.magnitude;
            var aim = SwingCat.Aim.Read(_gun, me);
            for (int i = 0; i < _cats.Count; i++)
            {
                var k = _cats[i];
                // Cats already startled or bolting are left alone.
                if (k.Out || k.mode == SwingCat.Mode.Startle || k.mode == SwingCat.Mode.Bolt) continue;
                Vector3 ribs = k.ribs.position;
                // Being aimed at comes first and skips the other checks for this cat.
                if (aim.Covers(ribs, .3f * k.size * K + .1f)) { Dodge(k, aim.eye, aim.at, now); continue; }
                float gap = SwingCat.Flat(ribs - me);
                // A cat more than 1.6 above or below him is on another level and ignores him.
                if (Mathf.Abs(ribs.y - me.y) > 1.6f) continue;
                // Rushing means over 3.6 within 1.9; a gentle walk-up only moves a loafing floor
                // cat that is awake.
                if (speed > 3.6f && gap < 1.9f && k.mode != SwingCat.Mode.Hide) Fright(k, me, now, k.React * .5f);
                else if (speed > .25f && gap < .8f && !k.perched && k.mode == SwingCat.Mode.Rest && k.act != SwingCat.Act.Sleep) Scoot(k, me, now);
            }
        }

        // INPUT: a cat, where the fright came from, how long before it reacts. OUTPUT: a startle into cover.
        void Fright(Cat k, Vector3 from, float now, float delay)
        {
            if (k.Out) return;
            // A cat mid-jump (jumpT at least 0) finishes its jump before reacting.
            if (k.mode == SwingCat.Mode.Startle || k.mode == SwingCat.Mode.Bolt || k.jumpT >= 0) return;
            if (k.mode == SwingCat.Mode.Hide || k.mode == SwingCat.Mode.Peek)
            {
                // Already under cover: stay hidden a while longer.
                k.mode = SwingCat.Mode.Hide; k.until = Mathf.Max(k.until, now + UnityEngine.Random.Range(8f, 14f));
                k.threat = from; return;
            }
            k.threat = from;
            // If no cover can be reached, the cat stays as it is apart from remembering the
            // threat.
            if (!PlanCover(k, from, null)) return;
            k.mode = SwingCat.Mode.Startle; k.t = -delay; k.hopped = false; k.jumpT = -1;
        }

        // INPUT: a cat he is aiming at, his eye, where he aims. OUTPUT: a bolt sideways to the side with more room.
        void Dodge(Cat k, Vector3 eye, Vector3 aim, float now)
        {
            if (k.Out || k.jumpT >= 0) return;
            Vector3 off = SwingCat.SideOff(k.c, eye, aim);
            // Sideways room is capped at .8 × size, with the size taken as at least .8.
            Vector3 from = k.c; float most = 0.8f * Mathf.Max(0.8f, k.size);
            Vector3 away; float left, right;
            // A perched cat dodges from the floor node below its perch, so the bolt ends on the
            // floor.
            if (k.perched && !string.IsNullOrEmpty(k.down) && _named.TryGetValue(k.down, out int at)) { var p = _nodes[at].w; left = Clear(p, off, 0.6f); right = Clear(p, -off, 0.6f); away = p + (left >= right ? off * left : -off * right); }
            else { left = Clear(from, off, most); right = Clear(from, -off, most); away = from + (left >= right * 1.2f ? off * left : -off * right); away.y = from.y; }
            k.threat = eye;
            if (!PlanCover(k, eye, away)) return;
            k.mode = SwingCat.Mode.Bolt; k.t = 0; k.jumpT = -1;
            Say(UnityEngine.Random.value < .6f ? "cat_hiss" : "cat_yowl", k.c, .55f, 2.5f, now, .25f);
        }

        // INPUT: him walking into a resting cat. OUTPUT: one step along the graph, away from him.
        void Scoot(Cat k, Vector3 me, float now)
        {
            if (k.Out) return;
            int here = Nearest(k.c, true); if (here < 0) return;
            // A neighbour is taken only if it is more than .3 farther from him than the current
            // best.
            int dest = -1; float far = SwingCat.Flat(_nodes[here].w - me);
            foreach (int x in _nodes[here].to)
            {
                var gap = SwingCat.Flat(_nodes[x].w - me);
                if (gap > far + .3f) { far = gap; dest = x; }
            }
            // With no better neighbour the cat goes to its own node if that is over 1.2 from him,
            // else it stays.
            if (dest < 0) { if (far > 1.2f) dest = here; else return; }
            k.path.Clear(); k.at = 0;
            // Walk onto the node first unless already within .1 of it.
            if (SwingCat.Flat(_nodes[here].w - k.c) > .1f) k.path.Add(new SwingCat.Leg { to = _nodes[here].w });
            if (dest != here) k.path.Add(new SwingCat.Leg { to = _nodes[dest].w });
            k.goal = SwingCat.Goal.Away; k.goalAct = SwingCat.Act.Sit; k.goalTurn = false;
            k.goalNode = _nodes[dest].name;
            SwingCat.Go(k, SwingCat.Mode.Walk);
        }

        /// <summary>Where he stands, if there is a player motor at all.</summary>
        public bool Him(out Vector3 feet)
        {
            if (_motor != null) { feet = _motor.transform.position; return true; }
            feet = default; return false;
        }

        // INPUT: a cat with nothing to do. OUTPUT: a check that its perch still holds, then a fresh goal when one is owed.
        public void Idled(SwingCat c, float now)
        {
            var k = (Cat)c;
            bool atHome = k.homed && !k.away;
            // Lap cats skip the perch check; others test it every .5 s while resting at home.
            if (atHome && k.perched && !k.home.lap && now > k.perchCheckAt)
            {
                k.perchCheckAt = now + .5f;
                // With no surface under it the home is marked lost, and the cat takes fright and
                // leaves.
                if (!Holds(k.c))
                {
                    k.homeLost = true;
                    Fright(k, k.c + Vector3.up, now, k.React * .5f);
                    return;
                }
            }
            if (now < k.until) return;
            if (!k.homed)
            {
                var v = Visits[UnityEngine.Random.Range(0, Visits.Length)];
                if (!PlanVisit(k, v.node, v.act)) { k.until = now + 3f; return; }
                bool rest = k.act == SwingCat.Act.Loaf || k.act == SwingCat.Act.Sleep || k.act == SwingCat.Act.Sprawl;
                SwingCat.Go(k, rest && UnityEngine.Random.value < .6f ? SwingCat.Mode.Stretch : SwingCat.Mode.Walk);
            }
            else if (!atHome && !PlanHome(k)) { k.until = now + 9999f; return; }
            else if (!atHome) SwingCat.Go(k, SwingCat.Mode.Walk);
        }

        // INPUT: a cat at the end of its path. OUTPUT: the rest it settles into.
        public void Arrived(SwingCat c, float now)
        {
            var k = (Cat)c;
            k.speed = 0f; k.path.Clear(); k.at = 0;
            switch (k.goal)
            {
                case SwingCat.Goal.Hide:
                    k.mode = SwingCat.Mode.Hide; k.t = 0;
                    k.until = now + UnityEngine.Random.Range(9f, 18f);
                    // Turns roughly to face the threat, within 40 degrees either way.
                    if (k.hideAt >= 0) k.heading = SwingCat.YawOf(k.c - k.threat) + 180f + UnityEngine.Random.Range(-40f, 40f);
                    break;
                case SwingCat.Goal.Home:
                    // Arrival uses a .05 height test, while laying out and PlanHome use .12.
                    k.perched = k.home.at.y > _floorY + .05f; k.down = k.home.down;
                    k.ledge = k.home.ledge > 0 ? k.home.ledge : 99f;
                    k.heading = k.home.yaw; k.homeLost = false; k.away = false;
                    SwingCat.Rest(k, k.home.act, 9999f);
                    break;
                case SwingCat.Goal.Visit: case SwingCat.Goal.Away:
                    if (k.goalTurn) k.heading = k.goalYaw;
                    k.perched = k.c.y > _floorY + .05f; k.down = k.goalNode;
                    float dwell = k.goalAct == SwingCat.Act.Litter ? 5.5f : k.goalAct == SwingCat.Act.Scratch ? 5f : UnityEngine.Random.Range(6f, 14f);
                    SwingCat.Rest(k, k.goalAct, dwell);
                    k.away = k.homed;
                    // A cat whose home is lost waits 9999 s before heading home again.
                    if (k.goal == SwingCat.Goal.Away && k.homed) k.until = now + (k.homeLost ? 9999f : UnityEngine.Random.Range(7f, 13f));
                    break;
                default: SwingCat.Rest(k, SwingCat.Act.Sit, UnityEngine.Random.Range(3f, 6f)); break;
            }
            k.goal = SwingCat.Goal.None;
        }

        // How far a cat can go along dir before a wall, at most 'most'.
        float Clear(Vector3 from, Vector3 dir, float most)
        {
            // Cast from .12 up with .15 extra reach, so the result stops .15 short of a wall.
            foreach (var h in SwingRayHits.All(from + Vector3.up * .12f, dir, most + .15f, -1,
                     QueryTriggerInteraction.Ignore))
            {
                // His own body is not a wall.
                if (_rb != null && h.rigidbody == _rb) continue;
                // Nor is anything dynamic; static and kinematic colliders are.
                if (h.collider != null && h.collider.attachedRigidbody != null && !h.collider.attachedRigidbody.isKinematic) continue;
                // A hit closer than .15 gives a negative value, clamped to 0 below.
                most = Mathf.Min(most, h.distance - .15f);
            }
            return Mathf.Max(0f, most);
        }
        // A surface under the paw.
        static bool Holds(Vector3 at) { return Physics.Raycast(at + Vector3.up * .2f, Vector3.down, .45f, -1, QueryTriggerInteraction.Ignore); }

        // INPUT: a point, whether the way to the node must be clear. OUTPUT: the nearest node, or -1 from an empty graph.
        int Nearest(Vector3 p, bool clear)
        {
            _order.Clear();
            for (int i = 0; i < _nodes.Count; i++) _order.Add(i);
            // Sorts every node by flat distance; with the node count fixed this is a small list.
            _order.Sort((a, b) => SwingCat.Flat(_nodes[a].w - p).CompareTo(SwingCat.Flat(_nodes[b].w - p)));
            if (_order.Count == 0) return -1;
            if (!clear) return _order[0];
            // scan the six nearest for one with clear floor between
            for (int i = 0; i < Mathf.Min(6, _order.Count); i++)
            {
                int a = _order[i];
                Vector3 off = _nodes[a].w - p; off.y = 0; float dist = off.magnitude;
                if (dist < .2f) return a;
                // Tested at floor height, so a perched cat's height does not block the cast.
                if (Clear(new Vector3(p.x, _floorY, p.z), off / dist, dist) >= dist - .05f) return a;
            }
            // If none of the six nearest has clear floor, the nearest is taken anyway.
            return _order[0];
        }

        // Shortest ways over the graph from one node.
        void Search(int from)
        {
            int n = _nodes.Count;
            // Dijkstra by linear scan; edge weights are flat distances, so all are zero or more.
            for (int i = 0; i < n; i++) { _dist[i] = float.MaxValue; _prev[i] = -1; _done[i] = false; }
            _dist[from] = 0f;
            for (int round = 0; round < n; round++)
            {
                int cur = -1; float best = float.MaxValue;
                for (int i = 0; i < n; i++) if (!_done[i] && _dist[i] < best) { best = _dist[i]; cur = i; }
                if (cur < 0) break;
                _done[cur] = true;
                foreach (int x in _nodes[cur].to)
                {
                    float alt = _dist[cur] + SwingCat.Flat(_nodes[cur].w - _nodes[x].w);
                    if (alt < _dist[x]) { _dist[x] = alt; _prev[x] = cur; }
                }
            }
        }

        // The searched way to a node, appended to the cat's path.
        void Route(Cat k, int to)
        {
            var way = new List<int>(16);
            // Walks _prev back from the target, so the list runs target first; it relies on Search
            // having run from the same start.
            for (int x = to; x >= 0; x = _prev[x]) way.Add(x);
            for (int i = way.Count - 1; i >= 0; i--)
            {
                Vector3 w = _nodes[way[i]].w;
                // The start node is skipped when the path already ends within .05 of it, so there
                // is no zero-length leg.
                if (i == way.Count - 1 && SwingCat.Flat(w - Last(k)) < .05f) continue;
                k.path.Add(new SwingCat.Leg { to = w });
            }
        }

        Vector3 Last(Cat k) { return k.path.Count > 0 ? k.path[k.path.Count - 1].to : k.c; }

        // A fresh path: a hop first if one is given, else down off a perch; returns the node to search from.
        int Begin(Cat k, Vector3? from)
        {
            k.path.Clear(); k.at = 0; k.jumpT = -1;
            if (from.HasValue)
            {
                // A dodge hop is a quick jump to that spot, and the search then starts from the
                // node nearest the landing.
                k.path.Add(new SwingCat.Leg { to = from.Value, jump = true, quick = true });
                return Nearest(from.Value, true);
            }
            if (k.perched && !string.IsNullOrEmpty(k.down) && _named.TryGetValue(k.down, out int at))
            {
                // A perched cat jumps down to its floor node first, and the search starts there.
                k.path.Add(new SwingCat.Leg { to = _nodes[at].w, jump = true });
                return at;
            }
            return Nearest(k.c, true);
        }

        // INPUT: a cat, the threat, an optional first hop. OUTPUT: a way to the best free hiding place,
        // near, not full and not close to the threat.
        bool PlanCover(Cat k, Vector3 threat, Vector3? hop)
        {
            int start = Begin(k, hop);
            if (start < 0) return false;
            Search(start);
            int best = -1; float bestScore = float.MaxValue;
            for (int i = 0; i < _nodes.Count; i++)
            {
                var n = _nodes[i];
                if (n.cover <= 0 || _dist[i] == float.MaxValue) continue;
                int taken = 0;
                // Counts other cats already bound for this spot; a node takes at most its cover
                // value.
                foreach (var o in _cats) if (o != k && o.hideAt == i) taken++;
                if (taken >= n.cover) continue;
                float gap = SwingCat.Flat(n.w - threat);
                // Lower is better: graph distance, plus 2.5 per cat already there, plus 8 within 4
                // of the threat, minus .15 per unit of gap, plus up to 1.5 of noise.
                float score = _dist[i] + taken * 2.5f + (gap < 4f ? 8f : 0f) - gap * .15f + UnityEngine.Random.Range(0f, 1.5f);
                if (score < bestScore) { bestScore = score; best = i; }
            }
            if (best < 0) return false;
            Route(k, best);
            int already = 0;
            foreach (var o in _cats) if (o != k && o.hideAt == best) already++;
            k.hideAt = best;
            // Each extra hider is set .28 farther along the node's jitter direction, so the second
            // cat at a node sits .28 off.
            Vector3 spot = _nodes[best].w + _nodes[best].jitter * (already * .28f)
                           + new Vector3(UnityEngine.Random.Range(-.06f, .06f), 0f, UnityEngine.Random.Range(-.06f, .06f));
            k.path.Add(new SwingCat.Leg { to = spot });
            k.goal = SwingCat.Goal.Hide;
            return true;
        }

        /// <summary>A way home; a wanderer visits somewhere instead, and a cat whose perch no longer
        /// holds only goes as far as the floor beneath it.</summary>
        public bool PlanHome(SwingCat c)
        {
            var k = (Cat)c;
            if (!k.homed) return PlanVisit(k, Visits[UnityEngine.Random.Range(0, Visits.Length)].node, SwingCat.Act.Sit);
            if (!_named.TryGetValue(k.home.down, out int home)) return false;
            bool up = k.home.at.y > _floorY + .12f;
            // A raised home with no surface under it sends the cat only to the floor node beneath,
            // to loaf as away.
            if (up && !k.home.lap && (k.homeLost || !Holds(k.home.at)))
            {
                k.homeLost = true;
                int from = Begin(k, null);
                if (from < 0) return false;
                Search(from);
                if (_dist[home] == float.MaxValue) return false;
                Route(k, home);
                k.goal = SwingCat.Goal.Away; k.goalAct = SwingCat.Act.Loaf; k.goalTurn = false;
                k.goalNode = k.home.down;
                return true;
            }
            int start = Begin(k, null);
            if (start < 0) return false;
            Search(start);
            if (_dist[home] == float.MaxValue) return false;
            Route(k, home);
            // The last leg reaches the exact home spot, as a jump when the home is raised.
            if (SwingCat.Flat(k.home.at - Last(k)) > .03f || up)
                k.path.Add(new SwingCat.Leg { to = k.home.at, jump = up, ledge = k.home.ledge });
            k.goal = SwingCat.Goal.Home;
            return true;
        }

        // INPUT: a cat, a named node, what to do there. OUTPUT: a way to it, to a bowl, the tray or the post.
        bool PlanVisit(Cat k, string node, SwingCat.Act act)
        {
            if (!_named.TryGetValue(node, out int to)) return false;
            int from = Begin(k, null);
            if (from < 0) return false;
            Search(from);
            if (_dist[to] == float.MaxValue) return false;
            Route(k, to);
            k.goal = SwingCat.Goal.Visit; k.goalAct = act; k.goalTurn = false; k.goalNode = node;
            if (act == SwingCat.Act.Eat)
            {   // two bowls side by side, even and odd cats at opposite ones
                // The bowls stand .19 either side of the bowls point along the plan x axis.
                Vector3 bowl = _bowls + SwingApartment.PlanDir(-1, 0) * (.19f * (k.id % 2 == 0 ? 1f : -1f));
                k.path.Add(new SwingCat.Leg { to = bowl });
                k.goalYaw = _bowlsYaw; k.goalTurn = true;
            }
            else if (act == SwingCat.Act.Litter)
            {
                // The tray is hopped into with a ledge of .2.
                k.path.Add(new SwingCat.Leg { to = _tray, jump = true, ledge = .2f });
                k.goalYaw = _trayYaw; k.goalTurn = true;
            }
            else if (act == SwingCat.Act.Scratch) { k.goalYaw = _postYaw; k.goalTurn = true; }
            // A route that added nothing because the cat is already there still gets one leg.
            if (k.path.Count == 0) k.path.Add(new SwingCat.Leg { to = _nodes[to].w });
            return true;
        }

        public void Say(string name, Vector3 at, float scale, float near, float now, float gap)
        { _voice.Say(name, at, scale, near, now, gap); }

        // INPUT: where he stands. OUTPUT: a meow now and then, chirps near him, a meow on the way
        // to the bowls, and the purr from the nearest sleeping or lap cat.
        void Voices(float now)
        {
            if (!Him(out var him)) return;
            if (now > _meowAt)
            {
                _meowAt = now + UnityEngine.Random.Range(22f, 55f);
                // A picked cat that is not loafing awake stays quiet this time, and the next try
                // waits another 22 to 55 s.
                var who = _cats[UnityEngine.Random.Range(0, _cats.Count)];
                if (!who.Out && who.mode == SwingCat.Mode.Rest && who.act != SwingCat.Act.Sleep
                    && who.act != SwingCat.Act.Sprawl)
                    Say(UnityEngine.Vector3.Distance(him, who.c) < 3.5 && UnityEngine.Random.value < .55f
                        ? "cat_meow_long" : UnityEngine.Random.value < .3f ? "cat_meow_short" : "cat_meow",
                        who.head.position, .45f, 2.5f, now, 0);
            }
            Cat near = null; float nd = 2.3f;
            foreach (var who in _cats)
            {
                if (who.Out) continue;
                float dd = UnityEngine.Vector3.Distance(him, who.c);
                if (who.mode == SwingCat.Mode.Rest && who.act != SwingCat.Act.Sleep && who.act != SwingCat.Act.Sprawl
                    && dd < 1.8f && now > who.chirpAt && now > _chirpAt)
                {
                    // Each cat chirps at most every 40 s, and the group at most every 7 s.
                    who.chirpAt = now + 40f; _chirpAt = now + 7f;
                    if (UnityEngine.Random.value < .6f) Say("cat_chirp", who.head.position, .4f, 1.8f, now, 0);
                    else Say("cat_meow_short", who.head.position, .4f, 1.8f, now, 0);
                }
                if (who.mode == SwingCat.Mode.Walk && who.goal == SwingCat.Goal.Visit && who.goalAct == SwingCat.Act.Eat
                    && dd < 6f && now > who.chirpAt && now > _chirpAt)
                {
                    who.chirpAt = now + 40f; _chirpAt = now + 7f;
                    Say("cat_meow_long", who.head.position, .45f, 2.5f, now, 0);
                }
                // Only the closest sleeping or lap cat within 2.3 purrs; one loop plays for them
                // all.
                if (who.mode == SwingCat.Mode.Rest && (who.act == SwingCat.Act.Sleep || who.home.lap) && dd < nd) { nd = dd; near = who; }
            }
            if (near != null)
            {
                // The purr is counted once each time it starts, not every frame.
                if (!_purring) _voice.Tally("cat_purr");
                _purring = true;
                // Moves the single purr loop to the chosen cat each frame.
                SwingSfx.LoopAt("cat_purr", .35f, near.ribs.position, .5f, 1.0f, 3.0f);
            }
            else if (_purring) { _purring = false; SwingSfx.LoopAt("cat_purr", 0f, null, 14f, 1f, 3f); }
        }

        public int Count() { return _cats.Count; }
        public Vector3 BodyOf(int i) { return _cats[i].ribs.position; }
        public float FacingOf(int i) { return _cats[i].front; }
        public string StateOf(int i)
        {
            var n = _cats[i];
            return (n.body?.Dead == true ? n.gone ? "gone " : "dead " : n.Out ? "thrown " : "") + n.mode + "/" + n.act + "/" + n.shape
                   + (n.hideAt >= 0 ? " @" + _nodes[n.hideAt].name : "");
        }
        public string CoatOf(int i) { return _cats[i].coat.ToString(); }
        public bool Send(int i, string node)
        {
            var k = _cats[i];
            if (!PlanVisit(k, node, SwingCat.Act.Sit)) return false;
            SwingCat.Go(k, SwingCat.Mode.Walk);
            return true;
        }

        /// <summary>
        /// Shared by every instance; passed into the voice when it is made.
        /// </summary>
        public static readonly Dictionary<string, int> Said = new();

        // Floor nodes in plan units: name, x, z, how many cats it hides, the way extra hiders spread.
        static readonly (string name, float x, float z, int cover, float jx, float jz)[] Plan =
        {
            ("L0", -14f, 9f, 0, 0f, 0f),
            ("L1", -14f, 16f, 0, 0f, 0f),
            ("L2", -18f, 16f, 0, 0f, 0f),
            ("C0", -18f, 12.3f, 1, 1f, 0f),
            ("C1", -21f, 11.2f, 2, 1f, 0f),
            ("L3", -20f, 21f, 0, 0f, 0f),
            ("L4", -25.5f, 27.5f, 0, 0f, 0f),
            ("L5", -30.5f, 24.3f, 0, 0f, 0f),
            ("L6", -34.9f, 22.7f, 0, 0f, 0f),
            ("BS1", -34.95f, 20.3f, 2, 0f, -1f),
            ("BS0", -34.95f, 16.6f, 2, 0f, 1f),
            ("L16", -34.5f, 12f, 0, 0f, 0f),
            ("L17", -29.5f, 11f, 0, 0f, 0f),
            ("L18", -27.6f, 14.8f, 0, 0f, 0f),
            ("L21", -31.1f, 20.9f, 0, 0f, 0f),
            ("L22", -26f, 30.6f, 0, 0f, 0f),
            ("L7", -23f, 31f, 0, 0f, 0f),
            ("L8", -32.4f, 27.4f, 0, 0f, 0f),
            ("L9", -32.2f, 38.6f, 0, 0f, 0f),
            ("L10", -24.5f, 38.2f, 0, 0f, 0f),
            ("L11", -15.8f, 37.6f, 0, 0f, 0f),
            ("L12", -8.5f, 36.4f, 0, 0f, 0f),
            ("TP", -5.8f, 38.85f, 0, 0f, 0f),
            ("L13", -11f, 28f, 0, 0f, 0f),
            ("L14", 0f, 25.2f, 0, 0f, 0f),
            ("D0", 0f, 21f, 2, 1f, 0f),
            ("L20", 1f, 30f, 0, 0f, 0f),
            ("L15", -10f, 18f, 0, 0f, 0f),
            ("K1", -9f, 12.5f, 0, 0f, 0f),
            ("K0", -4.6f, 11.3f, 0, 0f, 0f),
            ("L23", -27f, 23.2f, 0, 0f, 0f),
            ("B0", -38.3f, 24.2f, 0, 0f, 0f),
            ("B1", -40f, 28.2f, 0, 0f, 0f),
            ("UB0", -39.3f, 32.3f, 2, -1f, 0f),
            ("UB1", -39.6f, 34f, 2, -1f, 0f),
            ("B2", -46f, 27f, 0, 0f, 0f),
            ("B3", -48f, 37.5f, 0, 0f, 0f),
            ("BA", -54f, 25f, 0, 0f, 0f),
            ("A0", -51f, 16f, 2, 0f, -1f),
            ("A1", -52.5f, 10f, 1, 1f, 0f),
            ("R0", -38.3f, 19.2f, 1, 0f, -1f),
            ("R1", -40.2f, 12f, 2, 0f, 1f),
        };

        // Where a wandering cat goes and what it does there.
        static readonly (string node, SwingCat.Act act)[] Visits =
        {
            ("L23", SwingCat.Act.Sit),
            ("L23", SwingCat.Act.Groom),
            ("K0", SwingCat.Act.Eat),
            ("TP", SwingCat.Act.Scratch),
            ("C1", SwingCat.Act.Litter),
            ("L4", SwingCat.Act.Sit),
            ("L9", SwingCat.Act.Sit),
            ("L11", SwingCat.Act.Loaf),
            ("L13", SwingCat.Act.Groom),
            ("B2", SwingCat.Act.Sit),
            ("L14", SwingCat.Act.Loaf),
            ("L17", SwingCat.Act.Sit),
            ("L20", SwingCat.Act.Sit),
            ("L10", SwingCat.Act.Loaf),
            ("B3", SwingCat.Act.Groom),
            ("TP", SwingCat.Act.Scratch),
            ("K0", SwingCat.Act.Eat),
        };

        /// <summary>
        /// Bodies take no hurt while either cutscene is playing.
        /// </summary>
        static readonly Func<bool> NotInAFilm = () => !SwingCutscene.Playing && !SwingIntroCutscene.Playing;

        sealed class Node
        {
            public string name;
            public Vector3 w;
            public int cover;
            public Vector3 jitter;
            public readonly List<int> to = new(6);
        }

        sealed class Cat : SwingCat
        {
            public Home home;
            public bool homed;
            public bool homeLost;
            public bool away;
            public bool gone;
        }
    }
}
