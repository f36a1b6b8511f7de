using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The animals his spray makes (poured from a hand, burst from the ground, sent in waves at the
    /// dam), the tower's birds that fly in formation, and the lunges that let a made beast strike.
    /// Written from its callers.
    /// </summary>
    public static class SwingApexBeasts
    {
        /// <summary>
        /// What a spray makes. The numbers are the ones the callers store as ints: 1 and 2 the cats,
        /// 3 snakes, 4 all, 5 bears, 6 wolves; the rest follow in order (11, fuel, is the tower's
        /// default spray).
        /// </summary>
        public enum Kind { None, Lions, Tigers, Snakes, All, Bears, Wolves, Raptors, Crocs, Apes, Elephants, Fuel }

        /// <summary>Which body builds an animal.</summary>
        public enum Maker { Cat, Beast, Snake, Shark, Elephant, Primate, Raptor, Reptile }

        /// <summary>One animal the world can make: its giant form's name, its maker and the maker's kind.</summary>
        public sealed class Animal
        {
            public string name;
            public string form;
            public Maker maker;
            public int kind;
            public bool built;
            public Kind spray;
        }

        /// <summary>Every animal, in the sheet's own order. Beast kind 0 is the wolf, 1 the bear.</summary>
        public static readonly Animal[] Animals =
        {
            new Animal { name = "lion", form = "CAT", maker = Maker.Cat, kind = 0, built = true, spray = Kind.Lions },
            new Animal { name = "tiger", form = "CAT", maker = Maker.Cat, kind = 1, built = true, spray = Kind.Tigers },
            new Animal { name = "snake", form = "SNAKE", maker = Maker.Snake, kind = 0, built = true, spray = Kind.Snakes },
            new Animal { name = "wolf", form = "WOLF", maker = Maker.Beast, kind = 0, built = true, spray = Kind.Wolves },
            new Animal { name = "bear", form = "BEAR", maker = Maker.Beast, kind = 1, built = true, spray = Kind.Bears },
            new Animal { name = "eagle", form = "EAGLE", maker = Maker.Raptor, kind = 0, built = true, spray = Kind.Raptors },
            new Animal { name = "crocodile", form = "CROCODILE", maker = Maker.Reptile, kind = 0, built = true, spray = Kind.Crocs },
            new Animal { name = "ape", form = "APE", maker = Maker.Primate, kind = 0, built = true, spray = Kind.Apes },
            new Animal { name = "elephant", form = "ELEPHANT", maker = Maker.Elephant, kind = 0, built = true, spray = Kind.Elephants },
            new Animal { name = "megalodon", form = "MEGALODON", maker = Maker.Shark, kind = 0, built = true, spray = Kind.None },
        };

        // ---- settings ------------------------------------------------------------------------------

        /// <summary>Animals a spray makes per second.</summary>
        public static float Rate = 3f;
        /// <summary>Most of his own sprayed animals alive at once.</summary>
        public static int MostAlive = 12;
        /// <summary>Snakes a slam bursts from the ground when the caller gives no count.</summary>
        public static int SlamSnakes = 4;
        /// <summary>Most wild animals (dam waves) alive at once.</summary>
        public static int WildMost = 8;

        // ---- the foe's sprays ----------------------------------------------------------------------

        /// <summary>Most of the foe's animals alive at once.</summary>
        public static int FoeMost = 8;
        /// <summary>How hard the foe's animals wound, as a share of a full hurt.</summary>
        public static float FoeWounds = 1f;
        /// <summary>True while the foe is about and spraying.</summary>
        public static bool FoeAbout;

        /// <summary>The cats he sprays: tigers when the giant's cat kind is 1, else lions.</summary>
        public static Kind HisCats => SwingApexGiant.CatKind == 1 ? Kind.Tigers : Kind.Lions;

        // ---- the made animals ----------------------------------------------------------------------

        const int TowerMost = 8;            // tower birds alive at once (chosen)
        const float Spread = 1.6f;          // metres between animals of one pour
        const float LeaveFor = 6f;          // seconds a sent-off animal runs before it is removed
        const float Silverback = 3.066f;    // a gorilla's size at scale 1, the zoo's and the dam's silverback

        sealed class Made
        {
            public Animal a;
            public GameObject go;
            public Transform root;
            public SwingGoreBody gore;
            public object keeper;
            public SwingBigCat cat;
            public SwingPrimate ape;
            public SwingBeast beast;
            public SwingSnake snake;
            public SwingElephant elephant;
            public SwingRaptorRig raptor;
            public SwingReptileRig croc;
            public bool foe, dam, tower, perched;
            public int formation = -1;      // the formation (line of birds) it flies in, -1 none
            public int file;                // its place in the line, 0 the lead
            public Vector3 goal;
            public float yaw;
            public float leaving = -1f;     // time it was sent off, -1 while it stays
            public bool Live => root != null && (gore == null || !gore.Dead) && leaving < 0f;
        }

        static readonly List<Made> _made = new List<Made>(32);
        static readonly float[] _pour = new float[4];   // spawn carry per hand (left/right) and per side (his/foe)
        static int _seed = 7100;
        static int _formations;
        static Vector3 _towerCentre;
        static bool _hasCentre;
        static Transform _parent;

        static Transform Parent()
        {
            if (_parent == null)
            {
                var go = new GameObject("SwingApexBeasts");
                go.AddComponent<Runner>();
                _parent = go.transform;
            }
            return _parent;
        }

        /// <summary>Ticks the made animals: walks them to their goals, flies the tower's lines, removes the sent-off.</summary>
        sealed class Runner : MonoBehaviour
        {
            void Update() { Tick(Time.deltaTime); }
        }

        static Animal Of(Kind k, int pick)
        {
            if (k == Kind.All)
            {
                // All: turns through every land animal that a spray can make.
                var land = new List<Animal>(8);
                foreach (var a in Animals)
                    if (a.spray != Kind.None && a.spray != Kind.Raptors && a.maker != Maker.Shark) land.Add(a);
                return land[Mathf.Abs(pick) % land.Count];
            }
            foreach (var a in Animals) if (a.spray == k) return a;
            return null;
        }

        static int Alive(bool foe, bool dam, bool tower)
        {
            int n = 0;
            foreach (var m in _made) if (m.Live && m.foe == foe && m.dam == dam && m.tower == tower) n++;
            return n;
        }

        static Made Make(Animal a, Vector3 at, float yaw, bool foe, float scale = 1f)
        {
            if (a == null) return null;
            var m = new Made { a = a, yaw = yaw, foe = foe, goal = at };
            int seed = _seed++;
            Transform p = Parent();
            string what = (foe ? "his " : "a sprayed ") + a.name;
            try
            {
                switch (a.maker)
                {
                    case Maker.Cat:
                        m.cat = SwingBigCat.Make(a.kind == 1 ? SwingBigCat.Kind.Tiger : SwingBigCat.Kind.Lion, p, at, yaw, seed, scale);
                        if (m.cat == null) return null;
                        m.root = m.cat.transform; m.gore = m.cat.Gore; m.keeper = m.cat;
                        break;
                    case Maker.Primate:
                        m.ape = SwingPrimate.Make(p, SwingPrimateBody.Kind.Gorilla, 0, Silverback * scale, 1f, seed, what, null, at, yaw);
                        if (m.ape == null) return null;
                        m.root = m.ape.root; m.gore = m.ape.Body; m.keeper = m.ape;
                        break;
                    case Maker.Beast:
                        m.beast = SwingBeast.Make(a.kind == 0 ? SwingBeast.Kind.Wolf : SwingBeast.Kind.Bear, p, at, yaw, seed, scale);
                        if (m.beast == null) return null;
                        m.root = m.beast.transform; m.gore = m.beast.Gore; m.keeper = m.beast;
                        break;
                    case Maker.Snake:
                        m.snake = SwingSnake.Make(p, (SwingSnake.Look)(seed % 3), 3.5f * scale, at, yaw, seed);
                        if (m.snake == null) return null;
                        m.root = m.snake.transform; m.gore = m.snake.Body; m.keeper = m.snake;
                        break;
                    case Maker.Elephant:
                        m.elephant = SwingElephant.Make(SwingElephant.Kind.Cow, p, at, yaw, seed, scale);
                        if (m.elephant == null) return null;
                        m.root = m.elephant.transform; m.gore = m.elephant.Gore; m.keeper = m.elephant;
                        break;
                    case Maker.Raptor:
                        m.raptor = SwingRaptorRig.Make(p, SwingRaptorRig.Kind.BaldEagle, scale, what);
                        if (m.raptor == null) return null;
                        m.root = m.raptor.root;
                        m.root.position = at; m.root.rotation = Quaternion.Euler(0f, yaw, 0f);
                        m.gore = m.raptor.MakeGore(what); m.keeper = m.raptor;
                        break;
                    case Maker.Reptile:
                        m.croc = new SwingReptileRig(SwingReptileRig.SpecOf(SwingReptileRig.Kind.Crocodile), p, at, yaw, seed);
                        m.root = m.croc.root;
                        m.gore = m.croc.MakeBody(what, null); m.keeper = m.croc;
                        break;
                    default:
                        return null;
                }
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                return null;
            }
            if (m.root == null) return null;
            m.go = m.root.gameObject;
            if (m.gore != null && m.gore.keeper == null) m.gore.keeper = m.keeper;
            _made.Add(m);
            return m;
        }

        static Vector3 Ground(Vector3 at)
        {
            if (Physics.Raycast(at + Vector3.up * 3f, Vector3.down, out RaycastHit hit, 40f)) return hit.point;
            return at;
        }

        static Vector3 HimAt()
        {
            var p = UnityEngine.Object.FindFirstObjectByType<SwingPlayerMotor>();
            return p != null ? p.transform.position : Vector3.zero;
        }

        static void Go(Made m, Vector3 to, bool run)
        {
            m.goal = to;
            if (m.cat != null) m.cat.Walk(new List<Vector3> { to }, run);
            else if (m.beast != null) m.beast.Walk(to, run ? 9f : 3f);
            else if (m.snake != null) m.snake.GoTo(to, run);
            else if (m.elephant != null) m.elephant.GoTo(to, run ? SwingElephant.Pace.Hurry : SwingElephant.Pace.Walk);
            else if (m.ape != null) m.ape.GoTo(m.ape.surf, to, run ? 2.4f : 1f, false);
        }

        // ---- sprays --------------------------------------------------------------------------------

        /// <summary>
        /// One hand's spray for one frame: makes animals of the kind at the spray's landing point at
        /// Rate per second, up to MostAlive (FoeMost for the foe), and sends them on at the target.
        /// Fuel pours as fire instead.
        /// </summary>
        public static void Pour(bool left, Vector3 from, Vector3 dir, Vector3 to, bool hit, bool locked, int kind, float dt, bool foe)
        {
            var k = (Kind)kind;
            if (k == Kind.None || dt <= 0f) return;
            if (k == Kind.Fuel)
            {
                SwingFire.Spray(from + dir * 0.1f, dir, Vector3.zero, 18f, 1f, dt, 0.04f, !foe, true);
                return;
            }
            int slot = (left ? 0 : 1) + (foe ? 2 : 0);
            _pour[slot] += Mathf.Max(0f, Rate) * dt;
            // The spray lands at its target when it hits; otherwise a stream's reach along its aim.
            Vector3 land = hit ? to : from + dir * 12f;
            int most = foe ? FoeMost : MostAlive;
            while (_pour[slot] >= 1f)
            {
                _pour[slot] -= 1f;
                if (Alive(foe, false, false) >= most) { _pour[slot] = 0f; break; }
                Vector2 r = UnityEngine.Random.insideUnitCircle * Spread;
                Vector3 at = Ground(land + new Vector3(r.x, 0f, r.y));
                var a = Of(k, _seed);
                float yaw = Quaternion.LookRotation(new Vector3(dir.x, 0f, dir.z).sqrMagnitude > 1e-6f ? new Vector3(dir.x, 0f, dir.z) : Vector3.forward).eulerAngles.y;
                var m = Make(a, at, yaw, foe);
                if (m == null) continue;
                // His own animals run on along the aim (at the locked target when locked); the foe's run at him.
                Vector3 goal = foe ? HimAt() : locked ? to : at + new Vector3(dir.x, 0f, dir.z).normalized * 20f;
                Go(m, goal, true);
            }
        }

        /// <summary>A slam: snakes burst from the ground around the point. A count below 0 takes SlamSnakes.</summary>
        public static void Burst(Vector3 at, Vector3 normal, bool foe, int count)
        {
            int n = count < 0 ? SlamSnakes : count;
            int most = foe ? FoeMost : MostAlive;
            Vector3 side = Vector3.Cross(normal.sqrMagnitude > 1e-6f ? normal.normalized : Vector3.up, Vector3.forward);
            if (side.sqrMagnitude < 1e-6f) side = Vector3.right;
            side.Normalize();
            for (int i = 0; i < n; i++)
            {
                if (Alive(foe, false, false) >= most) break;
                float ang = 360f * i / Mathf.Max(1, n);
                Vector3 off = Quaternion.AngleAxis(ang, normal.sqrMagnitude > 1e-6f ? normal : Vector3.up) * side * Spread;
                var m = Make(Of(Kind.Snakes, i), at + off, ang, foe);
                if (m != null) Go(m, foe ? HimAt() : at + off * 6f, true);
            }
        }

        /// <summary>A wave of wild animals at the dam: made at `at` and sent at `near`, up to WildMost.</summary>
        public static void DamWave(Kind kind, Vector3 near, Vector3 at)
        {
            const int Wave = 4;  // animals per wave (chosen)
            for (int i = 0; i < Wave; i++)
            {
                if (Alive(true, true, false) >= WildMost) break;
                Vector2 r = UnityEngine.Random.insideUnitCircle * Spread * 1.5f;
                Vector3 p = kind == Kind.Raptors ? at + new Vector3(r.x, 0f, r.y) : Ground(at + new Vector3(r.x, 0f, r.y));
                Vector3 d = near - p; d.y = 0f;
                float yaw = d.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(d).eulerAngles.y : 0f;
                var m = Make(Of(kind, i), p, yaw, true);
                if (m == null) continue;
                m.dam = true;
                Go(m, near, true);
            }
        }

        /// <summary>Sends off the foe's sprayed animals (and the dam's waves too when `dam`); returns how many went.</summary>
        public static int SendOff(bool dam = false)
        {
            int n = 0;
            float now = Time.time;
            Vector3 him = HimAt();
            foreach (var m in _made)
            {
                if (!m.Live || !m.foe || m.tower || (m.dam && !dam)) continue;
                m.leaving = now;
                Vector3 at = m.ape != null ? m.ape.Pos : m.root.position;   // a primate's root stays where it was made
                Vector3 away = at - him; away.y = 0f;
                Go(m, at + (away.sqrMagnitude > 1e-6f ? away.normalized : Vector3.forward) * 40f, true);
                n++;
            }
            return n;
        }

        /// <summary>Removes every made animal at once, dead or alive.</summary>
        public static void Clear()
        {
            foreach (var m in _made) Remove(m);
            _made.Clear();
            Array.Clear(_pour, 0, _pour.Length);
        }

        static void Remove(Made m)
        {
            if (m.raptor != null) m.raptor.Destroy();
            else if (m.croc != null) m.croc.Destroy();
            else if (m.ape != null) m.ape.Free();
            else if (m.go != null) UnityEngine.Object.Destroy(m.go);
        }

        /// <summary>Whether the keeper of a body is a sprayed animal, and whether it is the foe's.</summary>
        public static bool Sprayed(object keeper, out bool foe)
        {
            foe = false;
            if (keeper == null) return false;
            foreach (var m in _made)
                if (ReferenceEquals(m.keeper, keeper)) { foe = m.foe; return !m.tower; }
            return false;
        }

        // ---- a made beast's strike -----------------------------------------------------------------

        /// <summary>
        /// A cat's pounce: a contact window on its paws and jaws from now until the leap lands
        /// (`time` s), striking while the cat is up and `contact` holds.
        /// </summary>
        public static SwingContact.Window Pounce(SwingBigCat c, float time, float force, float up, float damage, string by,
            bool his = false, Action<SwingContact.Touch> landed = null, Func<bool> contact = null)
        {
            if (c == null || c.Gore == null) return null;
            var parts = new List<SwingContact.Part>();
            var paws = SwingContact.Of(c.Gore, SwingContact.Strikes.Paws);
            var jaws = SwingContact.Of(c.Gore, SwingContact.Strikes.Jaws);
            if (paws != null) parts.AddRange(paws);
            if (jaws != null) parts.AddRange(jaws);
            var w = SwingContact.Animal(c.transform, parts.ToArray(), 0f, time, force, up, damage, by, his, landed);
            if (w != null) w.alive = () => c != null && !c.Down && (contact == null || contact());
            return w;
        }

        /// <summary>
        /// The parts a beast strikes with (paws for a bear, jaws for a wolf) and its window's span:
        /// opening after `span` s and closing at `height` s, both growing with the beast's size.
        /// </summary>
        public static bool BeastWindow(SwingBeast b, out SwingContact.Part[] parts, out float span, out float height)
        {
            parts = null; span = 0f; height = 0f;
            if (b == null || b.Down || b.Gore == null) return false;
            bool wolf = b.kind == SwingBeast.Kind.Wolf;
            parts = SwingContact.Of(b.Gore, wolf ? SwingContact.Strikes.Jaws : SwingContact.Strikes.Paws);
            if (parts == null) return false;
            float size = Mathf.Max(0.3f, b.transform.lossyScale.y);
            span = (wolf ? 0.12f : 0.2f) * Mathf.Sqrt(size);
            height = span + (wolf ? 0.3f : 0.45f) * Mathf.Sqrt(size);
            return true;
        }

        // ---- the tower's birds ---------------------------------------------------------------------

        /// <summary>Tower birds alive.</summary>
        public static int TowerAlive
        {
            get { int n = 0; foreach (var m in _made) if (m.tower && m.Live) n++; return n; }
        }

        /// <summary>
        /// A tower bird made at `at`, facing `yaw`: perched ones sit, the rest fly at `target` in a
        /// line behind the newest flying bird. False when the tower has its most.
        /// </summary>
        public static bool TowerBird(Vector3 at, Vector3 target, bool perched, float yaw)
        {
            if (TowerAlive >= TowerMost) return false;
            var m = Make(Of(Kind.Raptors, 0), at, yaw, true);
            if (m == null) return false;
            m.tower = true; m.perched = perched; m.goal = target;
            if (!perched)
            {
                // Joins the last line while it has room for three, else leads a new one.
                int f = -1, count = 0;
                for (int i = _made.Count - 2; i >= 0; i--)
                    if (_made[i].tower && _made[i].Live && _made[i].formation >= 0) { f = _made[i].formation; break; }
                if (f >= 0) foreach (var o in _made) if (o.formation == f && o.Live) count++;
                if (f < 0 || count >= 3) { f = _formations++; count = 0; }
                m.formation = f; m.file = count;
            }
            return true;
        }

        /// <summary>The point the tower's flying birds circle.</summary>
        public static void TowerCentre(Vector3 at) { _towerCentre = at; _hasCentre = true; }

        /// <summary>Sends the tower's birds away; with `corpses`, the dead ones are removed too.</summary>
        public static void TowerOff(bool corpses = false)
        {
            for (int i = _made.Count - 1; i >= 0; i--)
            {
                var m = _made[i];
                if (!m.tower) continue;
                bool dead = m.gore != null && m.gore.Dead;
                if (dead && !corpses) continue;
                Remove(m);
                _made.RemoveAt(i);
            }
            _hasCentre = false;
        }

        /// <summary>True when the body is a bird of the tower's lines.</summary>
        public static bool FormationBird(SwingGoreBody body)
        {
            var m = Find(body);
            return m != null && m.tower && m.formation >= 0;
        }

        /// <summary>True when the body flies in a line with at least one other live bird.</summary>
        public static bool InFormation(SwingGoreBody body)
        {
            var m = Find(body);
            if (m == null || m.formation < 0) return false;
            int n = 0;
            foreach (var o in _made) if (o.formation == m.formation && o.Live) n++;
            return n > 1;
        }

        /// <summary>Fills `into` with the live birds of the head's line, lead first; returns how many.</summary>
        public static int FormationOf(SwingGoreBody head, List<SwingGoreBody> into)
        {
            into.Clear();
            var m = Find(head);
            if (m == null || m.formation < 0) return 0;
            var line = Line(m.formation);
            foreach (var o in line) if (o.gore != null) into.Add(o.gore);
            return into.Count;
        }

        /// <summary>The lead of the body's line when it is within `reach` of `from`; null when the body flies in none.</summary>
        public static SwingGoreBody FileLead(SwingGoreBody body, Vector3 from, float reach)
        {
            var m = Find(body);
            if (m == null || m.formation < 0) return null;
            var line = Line(m.formation);
            foreach (var o in line)
                if (o.gore != null && (o.root.position - from).sqrMagnitude <= reach * reach) return o.gore;
            return null;
        }

        /// <summary>After `gone`, the next live bird of its line within `reach` of `from`.</summary>
        public static SwingGoreBody FileNext(SwingGoreBody gone, Vector3 from, float reach)
        {
            var m = Find(gone);
            if (m == null || m.formation < 0) return null;
            foreach (var o in Line(m.formation))
                if (o != m && o.gore != null && (o.root.position - from).sqrMagnitude <= reach * reach) return o.gore;
            return null;
        }

        /// <summary>The lead of the tower's first live line and how many birds fly in it.</summary>
        public static bool FormationLeadAtTower(out Vector3 lead, out int alive)
        {
            lead = Vector3.zero; alive = 0;
            for (int f = 0; f < _formations; f++)
            {
                var line = Line(f);
                if (line.Count == 0) continue;
                lead = line[0].root.position;
                alive = line.Count;
                return true;
            }
            return false;
        }

        static Made Find(SwingGoreBody b)
        {
            if (b == null) return null;
            foreach (var m in _made) if (m.gore == b) return m;
            return null;
        }

        static List<Made> Line(int f)
        {
            var line = new List<Made>(4);
            foreach (var m in _made) if (m.formation == f && m.Live) line.Add(m);
            line.Sort((x, y) => x.file.CompareTo(y.file));
            return line;
        }

        // ---- each frame ----------------------------------------------------------------------------

        static void Tick(float dt)
        {
            float now = Time.time;
            for (int i = _made.Count - 1; i >= 0; i--)
            {
                var m = _made[i];
                if (m.root == null) { _made.RemoveAt(i); continue; }
                if (m.leaving >= 0f && now - m.leaving > LeaveFor) { Remove(m); _made.RemoveAt(i); continue; }
                if (m.croc != null) m.croc.Step(dt, true);
                if (m.ape != null) m.ape.Step(dt, false);
            }
            // The tower's lines: each lead circles the centre (or flies at its goal), the rest follow in file.
            for (int f = 0; f < _formations; f++)
            {
                var line = Line(f);
                for (int k = 0; k < line.Count; k++)
                {
                    var m = line[k];
                    if (m.gore != null && m.gore.Dead) continue;
                    Vector3 goal;
                    if (k == 0)
                    {
                        Vector3 c = _hasCentre ? _towerCentre : m.goal;
                        float ang = now * 0.35f + f * 1.7f;
                        goal = c + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * 25f;
                    }
                    else
                    {
                        Transform ahead = line[k - 1].root;
                        goal = ahead.position - ahead.forward * 4f + ahead.right * (k % 2 == 0 ? 2.5f : -2.5f);
                    }
                    Vector3 d = goal - m.root.position;
                    const float Speed = 14f;
                    if (d.sqrMagnitude > 1e-4f)
                    {
                        m.root.position += Vector3.ClampMagnitude(d, Speed * dt);
                        m.root.rotation = Quaternion.Slerp(m.root.rotation, Quaternion.LookRotation(d.normalized), Mathf.Clamp01(3f * dt));
                    }
                }
            }
        }
    }
}
