/*
 * Holds the fire system's shared state and the static calls other code uses to read, douse and
 * clear fires. Burning surface patches live in _patches and burning objects or bodies in _blazes,
 * both owned by the single instance _it. Every static entry returns early while _it is null. Damp
 * lowers fuel on anything in range, removes spent entries and puffs steam. ClearAll and ClearOn
 * strip fires and marks wholesale or beneath one transform.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingFire : MonoBehaviour
    {
        public enum Fuel : byte { Fuel, Tyre, Cloth, Flesh, Wood, Foliage, Steam, }
        public enum Burnt  { Metal, Flesh, Wood, Fabric }

        /// <summary>
        /// Chooses which reference field of a Blaze is in use. Burning and Damp handle Stuff, Civ,
        /// Opp, Actor and Rival, and skip the other kinds.
        /// </summary>
        private enum Kind { Civ, Opp, Player, Stuff, Actor, Rival, Animal }
        private enum Shape : byte { Disc, Box, Points, Nodes }

        /// <summary>
        /// Per-body scratch with three fixed 11-slot arrays, the same size as the _sa, _sb, _sr and
        /// _sw buffers.
        /// </summary>
        private sealed class BodyNow
        {
            public int n;
            public Vector3 vel;
            public float lowest;
            public float at;
            public readonly Vector3[] a = new Vector3[11];
            public readonly Vector3[] b = new Vector3[11];
            public readonly float[] r = new float[11];
        }

        private sealed class Strand
        {
            public LineRenderer line;
            public readonly List<JetPt> pts = new List<JetPt>(96);
            public float lastAdd = -9f;
            public readonly Gradient grad = new Gradient();
        }

        /// <summary>
        /// A fire on a surface. on, local and localN tie it to a transform, while pos and n are the
        /// world point and normal that Burning and Damp read. Water patches are never reported or
        /// damped.
        /// </summary>
        private sealed class Patch
        {
            public Transform on;
            public Vector3 local;
            public Vector3 localN;
            public Vector3 pos;
            public Vector3 n;
            public float fuel;
            public float size;
            public float maxSize;
            public bool lit;
            public bool player;
            public bool water;
            public bool marked;
            public float spreadAt;
            public byte roof;
        }

        /// <summary>
        /// A burning object or body. Only the reference field that matches kind is read. left over
        /// total sets how strongly a Stuff blaze is reported, and done is set once it leaves
        /// _blazes.
        /// </summary>
        private sealed class Blaze
        {
            public Kind kind;
            public SwingBystanders.Civ civ;
            public SwingOpponent opp;
            public SwingBreakable stuff;
            public Renderer box;
            public SwingStreetProp prop;
            public SwingActor actor;
            public SwingRival rival;
            public SwingGoreBody animal;
            public Transform[] pts;
            public float at;
            public float left;
            public float total;
            public float tick;
            public SwingProceduralRig rig;
            public float hp;
            public bool player;
            public bool fell;
            public bool charred;
            public bool done;
            public Renderer[] rends;
            public Material[][] mats;
            public float glowFrom;
            public float fellAt = -1f;
        }

        private struct BodyQ
        {
            public Blaze b;
            public SwingOpponent o;
            public float k;
            public float dt;
        }

        private struct Clung
        {
            public object key;
            public int seg;
            public bool ground;
            public float along;
            public float round;
            public float rise;
            public float wob;
            public float dieAt;
            public Vector3 sph;
        }

        private struct Drop
        {
            public Vector3 p;
            public Vector3 v;
            public float age;
            public float fuel;
            public float flameT;
            public bool lit;
            public bool player;
            public bool quiet;
        }

        private struct Hot
        {
            public Vector3 at;
            public float size;
        }

        private struct JetPt
        {
            public Vector3 p;
            public Vector3 v;
            public float age;
            public bool stuck;
        }

        private struct TruckBox
        {
            public SwingVan v;
            public Matrix4x4 toLocal;
            public Vector3 c;
            public Vector3 h;
        }

        private Vector3 _camR = Vector3.right;
        private Vector3 _camU = Vector3.up;
        private int _camAtFrame = -1;
        private readonly Dictionary<object, Vector4> _vel = new Dictionary<object, Vector4>(32);
        private readonly Dictionary<object, Vector3> _velNow = new Dictionary<object, Vector3>(32);
        private readonly List<object> _velGone = new List<object>(8);
        private readonly List<BodyQ> _bodyQ = new List<BodyQ>(16);
        private readonly Vector3[] _sa = new Vector3[11];
        private readonly Vector3[] _sb = new Vector3[11];
        private readonly float[] _sr = new float[11];
        private readonly float[] _sw = new float[11];
        private readonly Dictionary<object, BodyNow> _bodiesNow = new Dictionary<object, BodyNow>(8);
        private readonly Dictionary<uint, Clung> _sticks = new Dictionary<uint, Clung>(512);
        private readonly List<uint> _stickGone = new List<uint>(64);
        private readonly List<object> _bodyGone = new List<object>(4);
        private ParticleSystem.Particle[] _bp = new ParticleSystem.Particle[256];
        private uint _stickSeed = 1u;
        private readonly Dictionary<object, Vector4> _trailLast = new Dictionary<object, Vector4>(8);
        /// <summary>
        /// Fixed pool of 700. ClearAll empties it by zeroing _dropN, not by clearing the array.
        /// </summary>
        private readonly Drop[] _drops = new Drop[700];
        private readonly List<Strand>[] _strands = { new List<Strand>(4), new List<Strand>(4) };
        private readonly List<Strand> _spare = new List<Strand>(8);
        private readonly GradientColorKey[] _gc =
            { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private readonly GradientAlphaKey[] _ga =
            { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 1f) };
        private Vector3[] _linePts = new Vector3[128];
        private readonly List<SwingBystanders.Civ> _nearCivs = new List<SwingBystanders.Civ>(32);
        private readonly List<SwingOpponent> _nearOpps = new List<SwingOpponent>(32);
        private readonly List<SwingActor> _nearActors = new List<SwingActor>(8);
        private readonly List<Patch> _patches = new List<Patch>(128);
        private readonly List<SwingVan> _nearTrucks = new List<SwingVan>(8);
        private readonly List<TruckBox> _truckBoxes = new List<TruckBox>(8);
        private int _truckBoxesAt = -1;
        private float _budgetK = 1f;
        private readonly Dictionary<Transform, SwingTraffic.Car> _carRoots = new Dictionary<Transform, SwingTraffic.Car>(128);
        private readonly List<SwingTraffic.Car> _responders = new List<SwingTraffic.Car>(8);
        private float _carRootsAt = -9f;
        private readonly List<Blaze> _blazes = new List<Blaze>(32);
        /// <summary>
        /// Maps a burning object to its Blaze. ClearAll calls Uncharr on every non-null value
        /// before clearing it.
        /// </summary>
        private readonly Dictionary<object, Blaze> _blazeOf = new Dictionary<object, Blaze>(32);
        private readonly Dictionary<SwingBreakable, float> _kindled = new Dictionary<SwingBreakable, float>(64);
        private readonly Dictionary<SwingStreetProp, float> _kindledProps = new Dictionary<SwingStreetProp, float>(16);
        private readonly List<SwingGoreBody> _nearAnimals = new List<SwingGoreBody>(16);
        private readonly List<Blaze> _cooling = new List<Blaze>(32);
        private readonly List<Blaze> _burnt = new List<Blaze>(32);
        /// <summary>
        /// Scorch-mark transforms. ClearAll destroys all of them, and ClearOn destroys those under
        /// a given root.
        /// </summary>
        private readonly List<Transform> _marks = new List<Transform>(300);
        private readonly List<ParticleSystem> _booms = new List<ParticleSystem>(2);
        private readonly List<Material> _boomMats = new List<Material>(2);
        private readonly List<Hot> _hot = new List<Hot>(64);
        private readonly Hot[] _lit = new Hot[6];

        /// <summary>
        /// Appends one Vector4 per active fire to into, with the position in xyz and a weight in w,
        /// and returns how many it added. into is not cleared first. Bodies always weigh 0.7. Civ,
        /// Opp and Rival positions are divided by U, while an Actor's Body is used as it is.
        /// </summary>
        public static int Burning(List<Vector4> into)
        {
            if (_it == null || into == null) return 0;
            int n = 0;
            var pl = _it._patches;
            for (int i = 0; i < pl.Count; i++)
            {
                Patch p = pl[i];
                if (!p.lit || p.water || p.fuel <= 0) continue;

                // The weight grows with remaining fuel and clamps at full from fuel 1.02. Example:
                // size 1 and fuel 0.6 give 0.6/1.2+0.15 = 0.65.
                float w = p.size * Mathf.Clamp01(p.fuel / 1.2f + 0.15f);
                into.Add(new Vector4(p.pos.x, p.pos.y, p.pos.z, w));
                n++;
            }
            
            var bz = _it._blazes;
            for (int k = 0; k < bz.Count; k++)
            {
                Blaze b = bz[k];
                if (b.done) continue;
                
                Vector3 c; float w;
                if (b.kind == Kind.Stuff && b.box != null)
                {
                    // Bounds, because the thing may have been swathed off the centre by now
                    var bd = b.box.bounds;  c = bd.center;
                    // The bounds diagonal times PuffSize is clamped to 0.3–2.5. It is then scaled
                    // by left/total × 1.6, so the weight stays full until left drops below 62.5%
                    // of total. At 30% it is 0.48 of full.
                    w = Mathf.Clamp(bd.size.magnitude * PuffSize, 0.3f, 2.5f)
                          * Mathf.Clamp01(b.left / Mathf.Max(0.1f, b.total) * 1.6f);
                }
                else if (b.kind == Kind.Civ)
                {
                    if (b.civ == null || b.civ.root == null) continue;
                    c = b.civ.chest / U;  w = 0.7f;
                }
                else if (b.kind == Kind.Opp)
                {
                    if (b.opp == null) continue;
                    c = b.opp.N[1].pos / U;  w = 0.7f;
                }
                else if (b.kind == Kind.Actor)
                {
                    if (b.actor == null) continue;
                    c = b.actor.Body;  w = 0.7f;
                }
                else if (b.kind == Kind.Rival)
                {
                    // The implicit bool test also treats a destroyed rival as missing.
                    if (!b.rival) continue;
                    c = b.rival.ChestPos / U;  w = 0.7f;
                }
                else
                {
                    continue;                               // Animal, Player
                }
                into.Add(new Vector4(c.x, c.y, c.z, w));  n++;
            }
            return n;
        }

        /// <summary>
        /// fires counts lit patches that still have fuel plus every unfinished blaze. Unlike
        /// Burning, it does not leave out water patches. lights counts enabled non-null entries,
        /// and flames is the live particle count.
        /// </summary>
        public static void Tally(out int fires, out int lights, out int flames)
        {
            fires = 0;  lights = 0;  flames = 0;
            if (_it == null) return;

            var pl = _it._patches;
            for (int i = 0; i < pl.Count; i++) if (pl[i].lit && pl[i].fuel > 0) fires++;
            
            var bz = _it._blazes;
            for (int i = 0; i < bz.Count; i++) if (!bz[i].done) fires++;
            
            var ls = _it._lights;
            if (ls != null)
                for (int i = 0; i < ls.Length; i++)
                    if (ls[i] != null && ls[i].enabled) lights++;
            
            if (_it._flames != null)  flames = _it._flames.particleCount;
        }

        /// <summary>
        /// Returns how many patches and blazes fell within reach. Both lists are walked backwards
        /// so RemoveAt never skips the next entry. Nothing happens for amount ≤ 0.
        /// </summary>
        public static int Damp(Vector3 at, float radius, float amount)
        {
            if (_it == null || amount <= 0) return 0;
            _it.Build();
            int n = 0;

            var pl = _it._patches;
            for (int i = pl.Count - 1; i >= 0; i--)
            {
                Patch p = pl[i];
                if (!p.lit || p.water) continue;

                // Reach grows by half the patch size. Example: radius 2 and size 1 give 2.5,
                // compared squared against the distance.
                float rr = radius + p.size * 0.5f;
                if ((p.pos - at).sqrMagnitude > rr * rr) continue;
                n++;
                p.fuel -= amount;
                // About 35% of hits puff steam, so repeated dousing does not flood the emitter.
                if (UnityEngine.Random.value < 0.35f)
                    _it.Steam(p.pos + p.n * 0.1f, 0.3f + p.size * 0.5f);
                // A spent patch gets its mark before it is removed, followed by a bigger steam
                // puff.
                if (p.fuel <= 0)
                {
                    _it.Mark(p);  pl.RemoveAt(i);
                    _it.Steam(p.pos, PuffSize + p.size);
                }
            }

            var bz = _it._blazes;
            for (int i = bz.Count - 1; i >= 0; i--)
            {
                Blaze b = bz[i];
                Vector3 at2; float rr;
                if (b.kind == Kind.Stuff && b.box != null)
                {
                    // Objects are reached by their bounds' half-diagonal. Bodies use a fixed 0.5.
                    var bd = b.box.bounds;  at2 = bd.center;  rr = radius + bd.extents.magnitude;
                }
                else if (b.kind == Kind.Civ)
                {
                    if (b.civ == null || b.civ.root == null) continue;
                    at2 = b.civ.chest / U;  rr = radius + 0.5f;
                }
                else if (b.kind == Kind.Opp)
                {
                    if (b.opp == null) continue;
                    at2 = b.opp.N[1].pos / U;  rr = radius + 0.5f;
                }
                else if (b.kind == Kind.Actor)
                {
                    if (b.actor == null) continue;
                    at2 = b.actor.Body;  rr = radius + 0.5f;
                }
                else if (b.kind == Kind.Rival)
                {
                    if (!b.rival) continue;
                    at2 = b.rival.ChestPos / U;  rr = radius + 0.5f;
                }
                else
                {
                    // Animal and Player blazes cannot be doused here.
                    continue;
                }

                if ((at2 - at).sqrMagnitude > rr * rr) continue;
                n++;
                if (UnityEngine.Random.value < 0.35f) _it.Steam(at2, 0.5f);

                // Objects lose 2.5 × amount from left, so amount 0.4 takes off 1.0. Once left
                // reaches 0 the blaze is charred if it is not yet, left smoldering, removed and
                // marked done.
                if (b.kind == Kind.Stuff)
                {
                    b.left -= amount * 2.5f;
                    if (b.left <= 0)
                    {
                        if (!b.charred) _it.Char(b, Burner(b));
                        _it.Smolder(b);
                        bz.RemoveAt(i);  b.done = true;
                        _it.Steam(at2, 0.9f);
                    }
                }
                else
                {
                    // A body in reach is finished straight away, whatever the amount.
                    _it.Steam(at2, 0.8f);
                    _it.Finish(b, i);
                }
            }
            return n;
        }

        // Builds here first.
        public static void SteamAt(Vector3 at, float size)
        {
            if (_it == null) return;
            _it.Build();  _it.Steam(at, size);
        }

        /// <summary>
        /// Emits 2 + floor(size × 3) rising particles: size 0.5 gives 3 and size 1 gives 5. Spread
        /// and start size both scale with size. The hiss sound plays at most once every 1.1 s.
        /// </summary>
        private void Steam(Vector3 at, float size)
        {
            if (_steam == null) return;
            for (int i = 0; i < 2 + (int)(size * 3); i++)
            {
                _ep.position = at + UnityEngine.Random.insideUnitSphere * size * 0.4f;
                _ep.velocity = Vector3.up * UnityEngine.Random.Range(1.2f, 2.6f)
                             + UnityEngine.Random.insideUnitSphere * PuffSize;
                _ep.startSize = UnityEngine.Random.Range(0.4f, 1f) * (PuffSize + size);
                _ep.startLifetime = UnityEngine.Random.Range(1.2f, 2.6f);
                _ep.rotation = UnityEngine.Random.Range(0f, 360f);
                _ep.startColor = new Color(0.92f, 0.94f, 0.96f, 0.5f);
                // When _puffs is set, this colour replaces the pale grey.
                if (_puffs)     _ep.startColor = new Color(0f, 0f, 1f, 0.85f);
                _steam.Emit(_ep, 1);
            }
            if (Time.time > _steamSaidAt) { _steamSaidAt = Time.time + 1.1f;  SwingSfx.Sea("fire_hiss", at, 0.3f, 6); }
        }

        /// <summary>
        /// Returns the number of patches plus blazes from before clearing. Blazes are finished from
        /// the end of the list. Then every known and burnt blaze is uncharred, before the lookup
        /// tables that reference them are emptied. Patches are dropped without leaving marks.
        /// </summary>
        public static int ClearAll()
        {
            if (_it == null) return 0;
            int n = _it._patches.Count + _it._blazes.Count;
            _it._dropN = 0;
            _it._patches.Clear();
            for (int i = _it._blazes.Count - 1; i >= 0; i--) _it.Finish(_it._blazes[i], i);
            foreach (var b in _it._blazeOf.Values) if (b != null) _it.Uncharr(b);
            for (int i = 0; i < _it._burnt.Count; i++)   _it.Uncharr(_it._burnt[i]);
            _it._burnt.Clear();  _it._cooling.Clear();
            _it._blazeOf.Clear();  _it._kindled.Clear();  _it._kindledProps.Clear();
            _it._player = null;
            for (int i = 0; i < _it._marks.Count;  i++)
                if (_it._marks[i] != null) Destroy(_it._marks[i].gameObject);
            _it._marks.Clear();  return n;
        }

        /// <summary>
        /// Removes patches attached to root or its descendants, since IsChildOf also matches the
        /// transform itself. Patches with no transform are kept.
        /// </summary>
        public static void ClearOn(Transform root)
        {
            if (_it == null || root == null) return;
            var pl = _it._patches;
            for (int i = pl.Count - 1; i >= 0;  i--)
                if (pl[i].on != null && pl[i].on != null && pl[i].on.IsChildOf(root)) pl.RemoveAt(i);
            
            var ms = _it._marks;
            for (int i = ms.Count - 1; i >= 0;  i--)
            {
                Transform m = ms[i];
                // Marks already destroyed elsewhere are pruned while walking the list.
                if (m == null) { ms.RemoveAt(i);  continue; }

                if (!m.IsChildOf(root)) continue;
                Destroy(m.gameObject);  ms.RemoveAt(i);
            }
        }
    }
}
