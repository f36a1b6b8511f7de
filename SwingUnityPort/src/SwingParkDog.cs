/*
 * Builds and runs one procedurally modelled park dog that walks beside a bystander on a lead,
 * sniffs, sits, bolts from alarms, and makes sounds. Make picks coat, size and gait quirks from a
 * seed, sculpts or reuses the meshes, builds the transform hierarchy under root, and attaches a
 * SwingGoreBody whose callbacks feed back into the dog's state. Each frame Step chooses a goal and
 * speed, moves pos over the ground, and turns yaw. It then calls Draw for posture, stride, head,
 * ears and tail, PlaceLead for the lead, and Voice for sounds, in that order. Static fields are
 * shared by every dog: mesh caches, the nearest-dog election, the last park bark and the gunner
 * lookup. Place must run before Step, and Free ends the dog.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Swing.UnityPort
{
    // A dog in the park. It trots along on a lead for its owner, sniffs at the grass,
    // barks, and lies down when the owner stands still.
    public sealed class SwingParkDog
    {
        /// <summary>
        /// The transform placed at pos and yaw on every Draw; Free sets it to null, and Step
        /// returns at once when it is null.
        /// </summary>
        public Transform root;

        /// <summary>
        /// Child of root, uniformly scaled by _size; Draw writes the sit pitch and gait bob into
        /// its local pose, and every body part is parented below it.
        /// </summary>
        Transform _model;

        // The dog itself: a shared spine with hips, back and shoulders; a trot/gallop
        // pelvis, two-bone legs and ground planting; ears, a tail and breathing. The
        // legs are simple parented meshes. Held still it is the hand-posed dog.
        Transform _head, _tail, _lead;
        /// <summary>
        /// Indexed like HipAt: left fore, right fore, left rear, right rear; each leg has one shin
        /// child at the same index in _shins.
        /// </summary>
        readonly Transform[] _legs = new Transform[4];
        readonly Transform[] _shins = new Transform[4];
        Mesh _body, _headMesh, _tailMesh, _legMesh, _shinMesh, _leadMesh;
        /// <summary>
        /// Position in the dog's own units; every street, park and blocker query multiplies x and z
        /// by U, and owner and alarm positions are divided by U on the way in.
        /// </summary>
        public Vector3 pos;
        /// <summary>
        /// Degrees about world up; forward is (sin yaw, 0, cos yaw) everywhere in this class.
        /// </summary>
        public float yaw;
        float _wagAmp = 20f, _wagRate = 7f;
        const float Thigh = 0.215f, Shin = 0.243f;
        /// <summary>
        /// _yawV is the SmoothDampAngle velocity; _yawRate is degrees per second from the last
        /// Step, read by the tail lag and the shoulder and hip twist.
        /// </summary>
        float _yawV, _yawRate;
        /// <summary>
        /// _gallopW blends 0 for trot to 1 for gallop, and _gallopV is its SmoothDamp velocity.
        /// </summary>
        float _gallopW, _gallopV;
        /// <summary>
        /// Read for pos, facing, moveSpeed, panicT and its stand state; null leaves the dog
        /// wandering on its own.
        /// </summary>
        public SwingBystanders.Civ owner;
        /// <summary>
        /// On the lead. Step sets it only near a standing owner; Bolt, Died, Limp and the Out path
        /// clear it.
        /// </summary>
        public bool held;
        /// <summary>
        /// Model scale, .62 to 1.04 from Make; it also scales gait cycle, stride lift, mass and the
        /// gallop threshold.
        /// </summary>
        float _size;
        float _wagAmpV, _wagRateV;      // SmoothDamp velocities for the tail wag — owned here,
        float _tailLag, _tailLagV;      //  where the spring lives, not shared across dogs.
        /// <summary>
        /// Gait amount, 0 standing to 1 at 0.6×_size speed, eased over about .12 s; it scales every
        /// bob and sway.
        /// </summary>
        float _bobK, _bobKV;
        bool _animWas;
        /// <summary>
        /// Per-dog speed factor, .87 to 1.13, multiplied into spring frequencies, head easing and
        /// wag rate so dogs do not move in lockstep.
        /// </summary>
        float _life = 1f;
        /// <summary>
        /// Longest flat distance from the owner while held, 1.45 to 1.95; Step clamps to it, and
        /// Voice counts the lead taut above 95% of it.
        /// </summary>
        float _leadLen;
        float _speed;
        /// <summary>
        /// Fractional part is the position in the stride. Draw advances it, SwingPaws.Step takes it
        /// by ref, and Voice turns it into pad beats.
        /// </summary>
        float _phase;
        float _sideT;
        /// <summary>
        /// _sniffT counts down to the next sniff, _sniffFor is the time left nosing at one spot,
        /// and _stillT is the seconds spent standing without fussing.
        /// </summary>
        float _sniffT, _sniffFor, _stillT;
        /// <summary>
        /// Sit amount, 0 to 1, moved at 2.2 per second; Draw eases it with smoothstep before
        /// posing.
        /// </summary>
        float _sitK;
        /// <summary>
        /// Seconds of running left toward _scareTo; while positive, Voice stops after pending
        /// sounds and no new lead is taken.
        /// </summary>
        float _scareT;
        float _headYaw, _headPitch;
        float _tailWag, _tailUp;
        Vector3 _sniffAt, _scareTo;
        bool _sniffing;
        /// <summary>
        /// +1 or -1: which side of the owner the dog walks and sniffs on while held.
        /// </summary>
        float _side = 1f;
        /// <summary>
        /// Seeded per dog. Make draws from it in a fixed order, so one seed always gives the same
        /// coat, size, lead and timing offsets.
        /// </summary>
        readonly System.Random _rng;
        float R01 => (float)_rng.NextDouble();

        // A straight back, a shoulder hump, a deep ribcage, and a thinner back half.
        const int BackN = 3, SpineN = 5, TailN = 5;
        /// <summary>
        /// Each of the five tail segments is 0.052 long along TailDir.
        /// </summary>
        const float TailLen = 0.26f, TailSeg = TailLen / TailN;
        Transform _hips, _shoulders, _neck;
        readonly Transform[] _back = new Transform[BackN];
        readonly Transform[] _tailSegs = new Transform[TailN];
        Mesh _chestMesh, _neckMesh;
        readonly Mesh[] _backMesh = new Mesh[BackN];
        /// <summary>
        /// Solved each frame between hips and shoulders; nodes 1 to 3 of its result become the
        /// three back segments.
        /// </summary>
        readonly SwingSpine _spine = new SwingSpine(SpineN);
        readonly SwingSpine _neckSpine = new SwingSpine(3);
        /// <summary>
        /// Plans paw placement; Draw fills its per-leg home, ground and phase offsets, then reads
        /// the landed positions from at[].
        /// </summary>
        readonly SwingPaws _paws = new SwingPaws();
        float _kSpine = 1f;
        /// <summary>
        /// _breath is a phase in radians; _pantK 0 to 1 is how hard the dog pants; _runT is seconds
        /// spent galloping, capped at 10.
        /// </summary>
        float _breathRate = 1f, _breath, _pantK, _runT;
        float _sniffK;                 // the held nose-down pose
        float _hipYaw, _hipYawV, _shYaw, _shYawV;
        /// <summary>
        /// Spring state per tail segment: yaw and pitch angles with their velocities.
        /// </summary>
        readonly float[] _tY = new float[TailN], _tYV = new float[TailN],
            _tP = new float[TailN], _tPV = new float[TailN];
        /// <summary>
        /// False makes the next Draw snap every tail segment to its target with zero velocity
        /// rather than springing from stale angles.
        /// </summary>
        bool _tailSet;
        // A body that can be hurt.
        SwingGoreBody _gore;
        Color _coat;
        /// <summary>
        /// The hurtable body; null after TakenAway until Place rebuilds it, and after Free.
        /// </summary>
        public SwingGoreBody Body => _gore;
        // Dead or sedated.
        public bool Out => _gore != null && !_gore.Gone && (_gore.Dead || _gore.Limp);
        // Built once for the dog's size, then handed to the body.
        static readonly Dictionary<int, SwingBodyPlan> _plans = new Dictionary<int, SwingBodyPlan>(10);
        /// <summary>
        /// Plans are keyed by size in twentieths, clamped to 10..24, and shared by every dog with
        /// that key. For example, size .83 gives 16.6, rounds to 17, so s = .85, and mass = 29 ×
        /// .85³ ≈ 17.8, within the 8..32 clamp.
        /// </summary>
        static SwingBodyPlan PlanFor(float size)
        {
            int k = Mathf.Clamp(Mathf.RoundToInt(size * 20f), 10, 24);
            if (_plans.TryGetValue(k, out SwingBodyPlan p) && p != null) return p;
            float s = k / 20f;
            p = SwingBodyPlan.Quadruped("a dog", 0.95f * s, 0.55f * s, TailLen * s,
                Mathf.Clamp(29f * s * s * s, 8f, 32f));
            // Zeroes SeverFrom at each leg's third node (the hock or wrist in ReadBody) and at
            // node 1; the shared plan keeps these for every dog with this key.
            for (int i = 0; i < 4; i++) p.SeverFrom[SwingBodyPlan.Q.Leg(i) + 2] = 0;
            p.SeverFrom[1] = 0;   // the chest
            _plans[k] = p;
            return p;
        }
        /// <summary>
        /// Given to the body as Takes: false while either cutscene is playing.
        /// </summary>
        static readonly Func<bool> NotInAFilm = () => !SwingCutscene.Playing && !SwingIntroCutscene.Playing;

        /// <summary>
        /// Runs once per body: it returns if a body exists or if root or model is missing. Node
        /// indices match ReadBody: 0 hips, 1 mid back, 2 shoulders, 3 neck, 4 head, four per leg
        /// from Q.Leg(i), and 21 to 23 along the tail.
        /// </summary>
        void MakeBody()
        {
            if (_gore != null || root == null || _model == null) return;
            _gore = new SwingGoreBody(PlanFor(_size), root, "a dog") { coat = _coat };
            _gore.ReadNodes = ReadBody;
            // A shove moves pos straight away; the next Step moves on from there and drops the new
            // point onto the ground.
            _gore.Shoved = d => { pos += d; };
            _gore.HitTest = HitPart;
            _gore.Takes = NotInAFilm;
            _gore.Drive(_model, 1, 2, trunk: true);
            _gore.Drive(_head, 3, 4);
            _gore.Drive(_tail, 21, 22);
            for (int i = 0; i < 4; i++)
            {
                int k = SwingBodyPlan.Q.Leg(i);
                _gore.Drive(_legs[i], k, k + 1); _gore.Drive(_shins[i], k + 1, k + 3);
            }
            _gore.Drive(_hips, 0, 1, trunk: true);
            _gore.Drive(_back[0], 0, 1, trunk: true);
            _gore.Drive(_back[1], 1, 2, trunk: true);
            _gore.Drive(_back[2], 1, 2, trunk: true);
            _gore.Drive(_shoulders, 2, 1, trunk: true);
            _gore.Drive(_neck, 3, 4);
            // Tail segments 1 and 2 are driven between nodes 21 and 22, and segments 3 and 4
            // between 22 and 23.
            for (int i = 1; i < TailN; i++) _gore.Drive(_tailSegs[i], i < 3 ? 21 : 22, i < 3 ? 22 : 23);
            _gore.OnHurt = Hurt; _gore.OnDied = Died;
            _gore.OnLimp = Limp; _gore.OnGone = TakenAway;
        }

        /// <summary>
        /// Writes world positions into the body's node array in the same layout that MakeBody
        /// drives; does nothing before the model exists.
        /// </summary>
        void ReadBody(Vector3[] n)
        {
            if (_model == null) return;
            n[0] = _hips.position;
            n[1] = _back[1].position;
            n[2] = _shoulders.TransformPoint(0f, 0.010f, -0.01f);
            n[3] = _neck.position;
            n[4] = _head.TransformPoint(0f, 0.020f, 0.10f);
            for (int i = 0; i < 4; i++)
            {
                int k = SwingBodyPlan.Q.Leg(i);
                n[k] = _legs[i].position;                          // socket
                n[k + 1] = _shins[i].position;                     // knee
                n[k + 2] = _shins[i].TransformPoint(0f, -Shin * 0.72f, 0f);   // hock / wrist
                n[k + 3] = _shins[i].TransformPoint(0f, -Shin, 0f);            // paw
            }
            n[21] = _tail.position;
            // Node 22 sits a little along the third segment; node 23 is the far end of the last
            // segment, one TailSeg out along TailDir.
            n[22] = _tailSegs[2].TransformPoint(TailDir * 0.026f);
            n[23] = _tailSegs[4].TransformPoint(TailDir * TailSeg);
        }

        bool HitPart(Vector3 a, Vector3 b, out float t, out int part, out Vector3 at, out Vector3 normal)
        {
            bool f = _gore.PlanHit(a, b, out t, out part, out at, out normal);
            // the whole carpal and tarsal stack for one hit point, as with the cat
            if (part == 7 || part == 11 || part == 15 || part == 19) part++;
            return f;
        }
        void Hurt(SwingGoreBody g)
        {
            // The body that cannot answer does not bolt.
            if (g.Limp) return;
            Bolt();
        }
        /// <summary>
        /// Runs from _him, the last position passed to Step, on the flat. If _him was never set or
        /// the dog stands on it, it runs backward along its facing. It drops the lead and any sit
        /// or sniff, runs 3 to 5 s, and aims 12 to 20 units away.
        /// </summary>
        void Bolt()
        {
            Vector3 away = Flat(pos - _him);
            if (_him == Vector3.zero || away.sqrMagnitude < 0.001f)
                away = -new Vector3(Mathf.Sin(yaw * Mathf.Deg2Rad), 0f, Mathf.Cos(yaw * Mathf.Deg2Rad));
            held = false; _sniffing = false; _sitK = 0f; _stillT = 0f;
            _scareT = 3.0f + R01 * 2f; _scareTo = pos + away.normalized * (12f + R01 * 8f);
        }
        void Died(SwingGoreBody g, bool his)
        {
            // A dog killed on the lead makes the lead sound where it stands.
            if (held && root != null) Say("dog_lead", root.position + Vector3.up * 0.3f, 0.6f, 2.5f, 1f);
            held = false; _speed = 0f; _sniffing = false; _scareT = 0f;
            Debug.Log("[SWING] park dogs · a dog killed" + (his ? ", his hand" : ""));
        }
        /// <summary>
        /// Going limp only stops the dog. Waking up rebuilds it where the body lies: at the
        /// midpoint of nodes 0 and 2, facing the body's current heading. It then bolts and queues a
        /// shake in .45 to .85 s.
        /// </summary>
        void Limp(SwingGoreBody g, bool limp)
        {
            if (limp)
            {
                held = false; _speed = 0f; _sniffing = false;
                return;
            }
            var q = g.Nodes;
            Vector3 sp = (q[0] + q[2]) * 0.5f;
            float yD = g.FacingNow;
            // See the cat: the dog must answer to where it is, not where the rest
            // pose was, when the sedation lets go.
            Rehang();
            Place(sp, yD);
            Bolt();
            _shakeIn = 0.45f + UnityEngine.Random.value * 0.4f;
        }
        /// <summary>
        /// Dropping _gore makes the next Place build a fresh body. The dog hides its model and lead
        /// and waits; Step keeps it idle until Place is called, or hides it if the owner is gone.
        /// </summary>
        void TakenAway(SwingGoreBody g)
        {
            // The same dog comes back to the same owner.
            _gore = null;
            held = false; _scareT = 0f; _speed = 0f;
            Rehang();
            if (owner == null) { Show(false); return; }
            _waiting = true;
            if (_model != null) _model.gameObject.SetActive(false);
            if (_lead != null) _lead.gameObject.SetActive(false);
        }
        // Each run begins with the posture it was shipped in, not with whatever
        // the fit last left behind.
        void Rehang()
        {
            if (_model == null) return;
            _model.localPosition = Vector3.zero;
            _model.localRotation = Quaternion.identity;
            _head.localPosition = HeadAt; _head.localRotation = Quaternion.identity;
            _tail.localPosition = TailAt; _tail.localRotation = Quaternion.identity;
            for (int i = 0; i < 4; i++)
            {
                _legs[i].localPosition = HipAt[i]; _legs[i].localRotation = Quaternion.identity;
                _shins[i].localPosition = new Vector3(0f, -Thigh, 0f); _shins[i].localRotation = Quaternion.identity;
            }
            _hips.localPosition = HipsAt;       _hips.localRotation = Quaternion.identity;
            _shoulders.localPosition = ShouldersAt; _shoulders.localRotation = Quaternion.identity;
            _shoulders.localScale = Vector3.one;
            for (int i = 0; i < BackN; i++)
            {
                _back[i].localPosition = BackRest(i);
                _back[i].localRotation = Quaternion.identity;
            }
            _neck.localPosition = NeckMid;      _neck.localRotation = Quaternion.identity;
            for (int i = 1; i < TailN; i++) { _tailSegs[i].localPosition = TailDir * TailSeg; _tailSegs[i].localRotation = Quaternion.identity; }
        }
        /// <summary>
        /// Zeroes the spine and neck springs, the hip and shoulder twist, run time and panting, and
        /// marks the tail to snap on its next Draw.
        /// </summary>
        void ResetSprings()
        {
            _spine.Reset(); _neckSpine.Reset();
            _hipYaw = _hipYawV = _shYaw = _shYawV = 0f;
            _tailSet = false; _runT = 0f; _pantK = 0f;
        }

        // Faces and ears, cached by coat.
        static readonly Dictionary<int, Mesh> _faces = new Dictionary<int, Mesh>(8);
        /// <summary>
        /// Face meshes are keyed by coat index; ear meshes by coat, floppiness and side. Each mesh
        /// is shared by every dog with that key.
        /// </summary>
        static readonly Dictionary<int, Mesh> _ears = new Dictionary<int, Mesh>(16);
        static readonly Vector3 EyeAtR = new Vector3(0.037f, 0.047f, 0.124f);
        static readonly Vector3 EyeH = new Vector3(.0122f, .0094f, .0066f);
        // Cleared on load, so no stale meshes survive into the next play session.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void FreshFaces() { _faces.Clear(); _ears.Clear(); }
        /// <summary>
        /// Time of the last bark by any dog; other dogs wait .7 to 2 s after it before barking.
        /// </summary>
        static float _parkBarkAt = -99f;
        /// <summary>
        /// Next time the shared gunner lookup may run; the lookup runs at most every 2 s for all
        /// dogs together.
        /// </summary>
        static float _gunAt = -99f;
        /// <summary>
        /// Nearest-dog election. The first dog to run Voice in a new frame copies last frame's
        /// winner into _nearWas and clears the race, so each dog acts on a result one frame old.
        /// </summary>
        static int _nearFrame = -1;
        static SwingParkDog _nearDog, _nearWas;
        static SwingGunner _gun;
        static float _nearD;

        /// <summary>
        /// The eye's axis: forward, turned outward by side sd (-1 left, +1 right), tipped up
        /// slightly, then rolled 7° about that axis.
        /// </summary>
        static Quaternion EyeQ(float sd) =>
            Quaternion.LookRotation(new Vector3(.42f * sd, .08f, .9f), Vector3.up) * Quaternion.Euler(0f, 0f, -7f * sd);

        // The face half-egg, each eye a tiny mound on the brow, eye-rings, the nose
        // and its bridge, a dark mouth seam. `body` is the coat; `belly` washes the
        // muzzle and its underside.
        static Mesh FaceMesh(int coat, Color body, Color belly)
        {
            if (_faces.TryGetValue(coat, out Mesh fm) && fm != null) return fm;
            var bd = new SwingSculpt.Builder();
            // Coat 1 is the darkest coat and gets a muzzle greyed toward a dark neutral rather
            // than lightened toward the belly.
            bool plain = coat == 1;
            // a dark dog gets a grey muzzle, the others a lighter one
            Color muzzle = plain
                ? Color.Lerp(body, new Color(0.20f, 0.19f, 0.18f), 0.25f)
                : Color.Lerp(body, belly, 0.35f);
            var rim = new Color(.07f, .055f, .05f);
            var lip = new Color(.08f, .065f, .06f);
            var eL = new Vector3(-EyeAtR.x, EyeAtR.y, EyeAtR.z); var eR = EyeAtR;

            // Skull back at z=-.045, the nose the egg's pole at .252, the eyes at
            // x plus or minus .037.
            SwingSculpt.Shape h = new SwingSculpt.Shape();
            // a little forward of the eyes, so the two crests meet in the middle
            h.Ell(new Vector3(0f, .042f, .05f), new Vector3(.064f, .050f, .085f), 0);
            h.Ell(new Vector3(0f, .035f, -.005f), new Vector3(.048f, .05f, .05f), .03f);
            for (int sd = -1; sd <= 1; sd += 2)
            {
                // the eye ring fills its hole; the raised cheek sits behind and lower
                h.Ell(new Vector3(.03f * sd, .058f, .115f), new Vector3(.027f, .019f, .026f), .02f);
                h.Ell(new Vector3(.047f * sd, .008f, .085f), new Vector3(.035f, .042f, .055f), .03f);
                // the jaw from the cheek down under it, so the underside has a line to it
                h.Ell(new Vector3(.027f * sd, -.024f, .19f), new Vector3(.021f, .027f, .055f), .015f);
            }
            h.Ell(new Vector3(0f, .0f, .178f), new Vector3(.041f, .04f, .074f), .035f);   // bridge
            h.Rod(new Vector3(0f, .033f, .125f), .027f, new Vector3(0f, .024f, .236f), .023f, .02f);
            h.Ell(new Vector3(0f, -.04f, .155f), new Vector3(.029f, .017f, .064f), .015f);
            h.Ell(new Vector3(0f, .018f, .244f), new Vector3(.020f, .016f, .012f), .010f); // nose
            // Each eye is cut square onto the wall it points at: it sits where a line
            // along its own axis leaves the surface, a little above that.
            for (int s = -1; s <= 1; s += 2) { Vector3 c = new Vector3(EyeAtR.x * s, EyeAtR.y, EyeAtR.z), d = EyeQ(s) * Vector3.forward; float k = h.Exit(c - d * .03f, d, 0f, .3f) - .03f; Vector3 k1 = c + d * (k - EyeH.z + .0028f); if (s < 0) eL = k1; else eR = k1; }
            // Each eye's socket is pressed in where the eye was just placed, a little wider and
            // deeper than the eye itself.
            for (int s = -1; s <= 1; s += 2) h.Dent(s < 0 ? eL : eR, new Vector3(EyeH.x * .97f, EyeH.y * .93f, EyeH.z * 1.8f), EyeQ(s), .004f);
            // The profile: a cap at the skull back, 27 rings from z -.045 to .252 whose centre
            // drops from y .035 to .016 between z .05 and .25, and a cap at the nose.
            var fp = new List<SwingSculpt.Ring>(36);
            SwingSculpt.Caps(fp, new Vector3(0, .035f, -.045f), Vector3.forward, Vector3.up, true, 6);
            for (int k = 0; k <= 26; k++) { float z = Mathf.Lerp(-.045f, .252f, k / 26f); fp.Add(new SwingSculpt.Ring { o = new Vector3(0, Mathf.Lerp(.035f, .016f, Mathf.InverseLerp(.05f, .25f, z)), z), ax = Vector3.forward, up = Vector3.up }); }
            SwingSculpt.Caps(fp, new Vector3(0, .016f, .252f), Vector3.forward, Vector3.up, false, 5);
            foreach (int rr in SwingSculpt.Loft(bd, h, fp, 24, 0.12f, new SwingSculpt.VAttr((i, j, phi, p, n) =>
            {
                // Per-vertex colour: coat blends to muzzle between z .13 and .19, undersides
                // facing down take the belly colour, a dark rim rings each eye within about .017,
                // and a thin dark line follows the mouth.
                float pz = Mathf.PerlinNoise(p.x * 90f + 2.3f + p.y * 40f, p.z * 90f + 5.1f);
                Color c = Color.Lerp(Color.Lerp(body, muzzle, SwingSculpt.Smooth(.13f, .19f, p.z)), belly,
                    .6f * SwingSculpt.Smooth(-.3f, -.75f, n.y) * SwingSculpt.Smooth(.02f, .1f, p.z));
                float de = Mathf.Min((p - eL).magnitude, (p - eR).magnitude);
                c = Color.Lerp(c, rim, SwingSculpt.Smooth(.017f, .0125f, de));
                // one under-lid line along the mouth
                c = Color.Lerp(c, lip, SwingSculpt.Smooth(.008f, 0f, Mathf.Abs(p.y + .0310f + .05f * Mathf.Max(0, .14f - p.z))) * SwingSculpt.Smooth(.11f, .15f, p.z) * SwingSculpt.Smooth(.2f, -.3f, n.y));
                return Vc(Mul(c, .9f + .18f * pz));
            }), 0)) { }
            for (int s = -1; s <= 1; s += 2)
            {
                Vector3 c = s < 0 ? eL : eR;
                // Eye colour by radius on the egg: a dark pupil at the centre, brown iris shading
                // out, a dark outer rim, and the back half (u.z below .2) dark.
                SwingSculpt.Egg(bd, c, EyeQ(s), EyeH, 8, 16, 0, 0, (u, p) =>
                {
                    float r = new Vector2(u.x * .85f, u.y * 1.25f).magnitude;
                    Color ec = Color.Lerp(Color.Lerp(new Color(.42f, .24f, .1f), new Color(.24f, .13f, .06f), SwingSculpt.Smooth(.3f, .75f, r)),
                        new Color(.025f, .02f, .02f), Mathf.Max(SwingSculpt.Smooth(.42f, .34f, r), SwingSculpt.Smooth(.78f, .95f, r)));
                    if (u.z < .2f) ec = new Color(.05f, .04f, .035f);
                    return Vc(ec);
                }, 0);
            }
            // the nose leather, with its nostrils
            Color leather = coat == 2 ? new Color(.26f, .15f, .11f) : new Color(.06f, .05f, .05f);
            SwingSculpt.Egg(bd, new Vector3(0f, .023f, .257f), Quaternion.Euler(-14f, 0f, 0f), new Vector3(.024f, .0175f, .013f), 7, 16, 0, 0, (u, p) =>
            {
                float d = Mathf.Max(SwingSculpt.Smooth(.26f, .12f, new Vector2(u.x - .42f, (u.y + .15f) * .8f).magnitude),
                    SwingSculpt.Smooth(.26f, .12f, new Vector2(u.x + .42f, (u.y + .15f) * .8f).magnitude));
                return Vc(Color.Lerp(Mul(leather, 1f + .4f * Mathf.PerlinNoise(u.x * 9f, u.y * 9f)), new Color(.01f, .01f, .01f), d * SwingSculpt.Smooth(.2f, .6f, u.z)));
            }, 0);
            fm = ToMesh(bd, "ParkDogFace");
            _faces[coat] = fm;
            return fm;
        }

        /// <summary>
        /// Copies the builder's q colours into mesh vertex colours with alpha 1, then sets
        /// vertices, normals, colours and one submesh of triangles.
        /// </summary>
        static Mesh ToMesh(SwingSculpt.Builder bd, string name)
        {
            var m = new Mesh { name = name };
            var cols = new List<Color>(bd.q.Count);
            for (int i = 0; i < bd.q.Count; i++) cols.Add(new Color(bd.q[i].x, bd.q[i].y, bd.q[i].z, 1f));
            m.SetVertices(bd.v); m.SetNormals(bd.n); m.SetColors(cols); m.SetTriangles(bd.tri, 0);
            m.RecalculateBounds();
            return m;
        }
        static Color Mul(Color c, float k) => new Color(c.r * k, c.g * k, c.b * k, 1f);
        static SwingSculpt.Vtx Vc(Color c) => new SwingSculpt.Vtx { q = new Vector4(c.r, c.g, c.b, 1f), flow = Vector3.back };

        static Vector3 EarRoot(float sd, bool floppy) => floppy
            ? new Vector3(.056f * sd, .062f, .018f) : new Vector3(.04f * sd, .07f, .02f);
        static Mesh EarMesh(int coat, Color body, Color dark, bool floppy, float sd)
        {
            // Keys coat×4 + floppy×2 + side. With six coats this gives keys 0..23, so no two
            // variants share a slot.
            int key = coat * 4 + (floppy ? 2 : 0) + (sd > 0 ? 1 : 0);
            if (_ears.TryGetValue(key, out Mesh m) && m != null) return m;
            var bd = new SwingSculpt.Builder();
            Color ear = Color.Lerp(body, dark, .45f), inner = Color.Lerp(body, new Color(.78f, .6f, .55f), .5f);
            // Floppy ears hang as long thin eggs rolled upside down; pricked ears stand as short
            // flat eggs tilted outward with a pink inner face.
            if (floppy)
            {
                SwingSculpt.Egg(bd, new Vector3(.012f * sd, -.045f, -.004f),
                    Quaternion.Euler(-6f, 0, 180f + 12f * sd), new Vector3(.0085f, .05f, 31f / 1000f),
                    10, 14, 0, .35f, (u, p) =>
                        Vc(Mul(Color.Lerp(ear, inner, .35f * SwingSculpt.Smooth(.2f, .8f, u.x * sd)), .92f + .14f * Mathf.PerlinNoise(p.y * 120f, p.z * 120f))), 0);
            }
            else
            {
                SwingSculpt.Egg(bd, new Vector3(.006f * sd, .035f, 0),
                    Quaternion.Euler(-10f, 15f * sd, -10f * sd), new Vector3(.025f, .038f, .007f),
                    10, 14, 1.1f, .8f, (u, p) => Vc(u.z > .2f ? Color.Lerp(inner, ear, SwingSculpt.Smooth(.6f, .95f, new Vector2(u.x, u.y).magnitude)) : Mul(body, .95f)), 0);
            }
            m = ToMesh(bd, "ParkDogEar");
            _ears[key] = m;
            return m;
        }

        // The ears follow the head and lag it: when the head stops they keep coming
        // a moment after, and then settle. Floppy ears swing more than pricked ones.
        void Ears(float dt)
        {
            if (_earL == null || _earR == null || _head == null) return;
            Vector3 hp = _head.position; float hy = _head.eulerAngles.y;
            if (!_headWasSet || dt <= 0f) { _headWas = hp; _headYawWas = hy; _headWasSet = true; if (dt <= 0f) return; }
            Vector3 vel = (hp - _headWas) / dt;
            float yd = Mathf.DeltaAngle(_headYawWas, hy) / dt;
            _headWas = hp; _headYawWas = hy;
            // the ear coordinates are the model's scaled box, so the vector's too
            Vector3 lv = _model.InverseTransformDirection(vel) / Mathf.Max(0.3f, _size);
            float g = _floppy ? 1f : .2f;
            // Forward flap target from vertical and forward head speed, clamped to ±35°; pricked
            // ears get 20% of it. For example, lv.y = .2 and lv.z = 1 give 18 + 14 = 32° floppy,
            // or 6.4° pricked.
            float tf = Mathf.Clamp(lv.y * 90f + lv.z * 14f, -35f, 35f) * g;
            float ts = Mathf.Clamp(Mathf.Abs(yd) * .08f, 0f, 25f) * g;
            // Spring frequency is 4.2 Hz for floppy ears and 9 Hz for pricked, times _life.
            float w = Mathf.PI * 2f * (_floppy ? 4.2f : 9f) * _life;
            SwingSpine.Spring(ref _earF, ref _earFV, tf, w, .32f, dt);
            SwingSpine.Spring(ref _earS, ref _earSV, ts, w, .40f, dt);
            // Both ears share the flap; the side swing is mirrored by sign so they splay out
            // together.
            _earL.localRotation = Quaternion.Euler(-_earF, 0, -_earS);
            _earR.localRotation = Quaternion.Euler(-_earF, 0,  _earS);
        }

        float _earF, _earFV, _earS, _earSV;
        Vector3 _headWas; float _headYawWas; bool _headWasSet;
        bool _floppy;
        Transform _earL, _earR;
        // Barking, whining, growling, panting, the tags and the lead.
        float _barkAt, _growlAt, _whineAt, _pantAt, _pantFor,
              _runFor, _tagsAt, _leadAt, _helloAt, _voiceAt;
        /// <summary>
        /// Negative means nothing is pending; a non-negative value counts down to a second bark or
        /// a shake.
        /// </summary>
        float _barkIn = -1f, _shakeIn = -1f;
        float _sitWas;
        /// <summary>
        /// _him is the last player position passed to Step, read by Bolt. _waiting holds the dog
        /// idle after its body was taken away.
        /// </summary>
        Vector3 _him; bool _waiting;
        int _padBeat;
        // Whether the dog was held last frame, and whether the lead was taut.
        bool _heldWas;
        bool _tautWas;
        // Where he was last frame, for his speed.
        bool _himSet;
        Vector3 _himWas;
        /// <summary>
        /// The collar ring on the neck mesh, used for the lead's end and for collar sounds; it
        /// falls back to the model, then to pos, when parts are missing.
        /// </summary>
        Vector3 Collar => _neck != null ? _neck.TransformPoint(new Vector3(0f, .600f, .30f) - NeckMid)
            : _model != null ? _model.TransformPoint(new Vector3(0f, .600f, .3f)) : pos + Vector3.up * .5f;
        Vector3 Mouth => _head != null ? _head.TransformPoint(new Vector3(0f, 0f, .2f)) : pos + Vector3.up * .6f;
        /// <summary>
        /// The same mass curve PlanFor uses, without the quantizing: size .62 gives 6.9, clamped to
        /// 8, and size 1.04 gives 32.6, clamped to 32.
        /// </summary>
        float Kg => Mathf.Clamp(29f * _size * _size * _size, 8f, 32f);
        float Heavy => Mathf.InverseLerp(8f, 32f, Kg);   // 0 a toy dog · 1 a big one
        /// <summary>
        /// Three bark bands by mass: under 13, under 23, and the rest.
        /// </summary>
        string BarkName => Kg < 13f ? "dog_bark_small" : Kg < 23f ? "dog_bark_mid" : "dog_bark_big";
        /// <summary>
        /// Pitch falls across each band and jumps back up at each band edge. For example, 12.9 kg
        /// gives about .97, and 13 kg gives 1.05.
        /// </summary>
        float VoicePitch => Kg < 13f ? Mathf.Lerp(1.06f, .97f, Mathf.InverseLerp(8f, 13f, Kg))
            : Kg < 23f ? Mathf.Lerp(1.05f, .96f, Mathf.InverseLerp(13f, 23f, Kg))
            : Mathf.Lerp(1.04f, .94f, Mathf.InverseLerp(23f, 32f, Kg));
        static AudioSource Say(string name, Vector3 at, float scale, float near, float pitch = 1f)
            => SwingSfx.Animal(name, at, scale, near, pitch, -1);
        /// <summary>
        /// moved is the dog's ground speed this frame, up is whether the owner stands on an active
        /// route, and flatToOwner is the flat distance to the owner.
        /// </summary>
        void Voice(float dt, Vector3 him, bool happy, float moved, bool up, float flatToOwner)
        {
            float t = Time.time;
            Vector3 dv = Flat(him - pos);
            float dist = dv.magnitude, dy = Mathf.Abs(him.y - pos.y);
            Vector3 wv = Vector3.zero;
            // The player's velocity by difference; anything above 90 units per second is treated
            // as a jump and ignored.
            if (_himSet && dt > 0f) { wv = (him - _himWas) / dt; if (wv.sqrMagnitude > 90f * 90f) wv = Vector3.zero; }
            _himWas = him; _himSet = true;
            float pace = wv.magnitude;
            // once per frame, wherever each dog happened to run in the loop
            if (_nearFrame != Time.frameCount) { _nearFrame = Time.frameCount; _nearWas = _nearDog; _nearDog = null; _nearD = float.MaxValue; }
            if (dist < _nearD) { _nearD = dist; _nearDog = this; }
            bool nearest = _nearWas == this;   // one mouth for the nearest dog, not three
            var o = owner;
            // Taut means held and beyond 95% of the lead length.
            bool heldNow = held && flatToOwner > _leadLen * .95f;
            // Taking or dropping the lead clinks it, at most every .8 s; otherwise a lead newly
            // gone taut clinks, at most every 1.6 s.
            if (held != _heldWas)
            {
                _heldWas = held;
                if (dist < 12f && t > _leadAt) { _leadAt = t + .8f; Say("dog_lead", Collar, .7f, 2.5f, 1f); }
            }
            else if (heldNow && !_tautWas && dist < 10f && t > _leadAt)
            {
                _leadAt = t + 1.6f;                       // the lead came tight
                Say("dog_lead", Collar, .5f, 2f, 1f);
            }
            _tautWas = heldNow;
            // Beyond 45 flat or 25 vertical the dog is silent, and pending barks and shakes are
            // dropped, not deferred.
            if (dist > 45 || dy > 25) { _barkIn = -1; _shakeIn = -1; return; }
            // pads on every half cycle while she is walking
            int beat = Mathf.FloorToInt(_phase * 2f);
            if (beat != _padBeat)
            {
                _padBeat = beat;
                if (moved > .25f && dist < 5)
                {
                    // Loudness rises with speed up to 3.5; heavier dogs sound louder and lower.
                    float k = Mathf.Clamp01(moved / 3.5f);
                    // grass takes the claws' sound
                    if (!OnGrass(pos)) Say("dog_claws", pos, Mathf.Lerp(.45f, .85f, k)
                        * Mathf.Lerp(.8f, 1.1f, Heavy), 1.2f, Mathf.Lerp(1.08f, .93f, Heavy));
                    if ((beat & 1) == 0 && t > _tagsAt)   // her tags come up with her, not while she stands
                    {
                        _tagsAt = t + Random.Range(.45f, .8f);
                        Say("dog_tags", Collar, Mathf.Lerp(.4f, .8f, k), 1.2f);
                    }
                }
            }
            // a pending shake, with the sound and the coat
            if (_shakeIn >= 0)
            {
                _shakeIn -= dt;
                if (_shakeIn < 0 && dist < 25)
                {
                    Say("dog_shake", Collar, .85f, 3f, VoicePitch);
                    SwingFx.CoatShake(Collar - Vector3.up * .15f * _size, _size);
                }
            }
            // getting up from sitting she sometimes shakes herself out
            if (_sitWas > .9f && _sitK < .5f && Random.value < .12f && dist < 12) _shakeIn = .2f;
            _sitWas = _sitK;
            // how long she has been running
            if (moved > 2.2f) _runFor += dt;
            else _runFor = Mathf.Max(0, _runFor - dt * .25f);
            // a proper run earns panting afterwards, longer the longer she ran
            if (moved > 2.2f && _runFor > 2.5f) _pantFor = Mathf.Max(_pantFor,
                Mathf.Min(10f, _runFor * 1.5f));
            if (_pantFor > 0) _pantFor -= dt;
            // Only the elected nearest dog pants, and only when slow, within 4.5, and a second
            // after its last voice.
            if (nearest && moved < 1.6f && dist < 4.5f && t > _pantAt && t - _voiceAt > 1f)
            {
                if (_pantFor > 0)
                {
                    _pantAt = t + Random.Range(1.9f, 2.6f);
                    Say("dog_pant", Mouth, .75f, 1.3f, VoicePitch);
                }
                else if (_sitK > .5f && happy)
                { _pantAt = t + Random.Range(14f, 26f); if (Random.value < .6f) Say("dog_pant", Mouth, .55f, 1.2f, VoicePitch); }
            }
            // a second bark that was queued
            if (_barkIn >= 0)
            {
                _barkIn -= dt;
                if (_barkIn < 0) Bark(t, .9f, false);
            }
            // A fleeing dog runs any pending shake or bark above, but nothing below.
            if (_scareT > 0) return;
            // a gun aimed at her: growl
            if (t > _gunAt) { _gunAt = t + 2f; if (_gun == null) _gun = Object.FindFirstObjectByType<SwingGunner>(); }
            // Growls when the gunner's aim, read from the player position, covers a sphere at the
            // dog's chest sized to the dog.
            if (_gun != null && dist < 16 && t > _growlAt
                && SwingCat.Aim.Read(_gun, him).Covers(pos + Vector3.up * .45f * _size, .5f * _size + .2f))
            { Growl(t); return; }
            // Someone running close by gets barked at; a big dog that he rushes
            // growls first, then barks.
            float closing = dist > .05f ? Vector3.Dot(wv, -dv / dist) : 0f;         // speed toward the dog
            if (pace > 5f && dist < 10f && dy < 8f && t > _barkAt && t - _parkBarkAt > 1f)
            {
                // A heavy dog rushed from under 3 units at more than 3 per second growls first and
                // queues a bark .55 to .85 s later.
                if (dist < 3f && closing > 3f && Heavy > .5f && t > _growlAt) { Growl(t); _barkIn = .55f + Random.value * .3f; _barkAt = t + Random.Range(5f, 9f); return; }
                Bark(t, 1f, true); _barkAt = t + Random.Range(5f, 9f); return;
            }
            // the owner panicking, or an alarm nearby
            if ((o != null && o.panicT > .02f
                || SwingBystanders.Alerted(out Vector3 alarm) && Flat(alarm / U - pos).sqrMagnitude < 30f * 30f)
                && _scareT <= 0 && t > _barkAt && t - _parkBarkAt > .7f)
            { Bark(t, 1f, true); _barkAt = t + Random.Range(2.5f, 4.5f); return; }
            // left behind by the owner: whine
            if (o != null && !up && _scareT <= 0f && dist < 25 && t > _whineAt && t - _voiceAt > 1f)
            {
                _whineAt = t + Random.Range(3.5f, 7f);
                Say("dog_whine", Mouth, .8f, 3f, VoicePitch); _voiceAt = t;
                return;
            }
            // held and standing still too long: now and then a whine
            if (nearest && held && _stillT > 6f && dist < 8f && t > _whineAt && t - _voiceAt > 1f)
            { _whineAt = t + Random.Range(15f, 30f); if (Random.value < .35f) { Say("dog_whine", Mouth, .6f, 2.5f, VoicePitch); _voiceAt = t; } return; }
            // a happy hello to someone near and calm
            if (nearest && happy && dist < 7 && pace < 2f && t > _helloAt && t > _barkAt)
            {
                _helloAt = t + Random.Range(25f, 50f);
                if (Random.value < .5f && t - _parkBarkAt > 2f) { Bark(t, .75f, false); _barkAt = t + 4f; }
            }
        }

        /// <summary>
        /// Refuses within .35 s of its own last sound. Heavier dogs are louder and carry 8 to 12
        /// units; with more set, 40% of barks queue a second bark .6 to 1 s later.
        /// </summary>
        void Bark(float now, float scale, bool more)
        {
            if (now - _voiceAt < .35f) return;
            _parkBarkAt = now; _voiceAt = now;
            Say(BarkName, Mouth, scale * Mathf.Lerp(.85f, 1f, Heavy), Mathf.Lerp(8f, 12f, Heavy), VoicePitch);
            if (more && Random.value < .4f) _barkIn = .6f + Random.value * .4f;
        }
        /// <summary>
        /// Sets both the growl cooldown and the voice time, so pants and whines also wait.
        /// </summary>
        void Growl(float now)
        {
            _growlAt = now + Random.Range(3.5f, 6f); _voiceAt = now;   // no growl-on-growl
            Say("dog_growl", Mouth, Mathf.Lerp(.7f, 1f, Heavy), 3f, VoicePitch);
        }
        // Grass in the park: not the ramp shelf and not the asphalt.
        static bool OnGrass(Vector3 p)
        {
            float x = p.x * U, z = p.z * U;
            if (!SwingCentralPark.IsParkWorld(x, z)) return false;   // off-park: never grass
            float nd = SwingCentralPark.SurfaceHeightAt(x, z) - SwingCentralPark.SurfaceTop;   // 0 grass · 1.6 ramp · -0.1 asphalt
            // Counts as grass only when the height offset is neither within .05 of 1.6 nor within
            // .02 of 0.
            return Mathf.Abs(nd - 1.6f) >= .05f && Mathf.Abs(nd) >= .02f;   // not the ramp shelf, not the asphalt
        }
        /// <summary>
        /// Scale between the dog's units and the street and park queries: multiply by it going out,
        /// divide coming back.
        /// </summary>
        const float U = 6.76f;
        /// <summary>
        /// Beyond this distance from the eye (after SwingCritterView.Looks), Draw only places root
        /// and skips all posing.
        /// </summary>
        const float AnimRange = 70f;
        /// <summary>
        /// The rest draw used by Place: speed 0, animated, no velocity.
        /// </summary>
        void Draw(float dt, float t, bool happy, Vector3 lookAt, bool sniff) => Draw(dt, t, happy, lookAt, sniff, 0f, true, Vector3.zero);

        // The trot moves each diagonal pair together, half a cycle apart; the gallop
        // staggers the fore pair and the hind pair.
        static readonly float[] TrotOff = { 0, .5f, .5f, 0 }, GallopOff = { 0, .1f, .5f, .6f };

        void Draw(float dt, float t, bool happy, Vector3 lookAt, bool sniff, float speed, bool anim, Vector3 vel)
        {
            root.SetPositionAndRotation(pos, Quaternion.Euler(0, yaw, 0));
            if (!anim) { _animWas = false; return; }
            // Coming back into range resets paws and springs, so nothing springs in from a pose
            // left far away.
            if (!_animWas) { _animWas = true; _paws.Reset(); ResetSprings(); }
            // Steer-and-urgency read the surroundings and belong to Step; Draw is posture and stride.
            bool gallopWant = _gallopW > .5f ? speed > 2.4f * _size : speed > 2.8f * _size;
            if (dt > 0)
            {
                _gallopW = Mathf.SmoothDamp(_gallopW, gallopWant ? 1f : 0f, ref _gallopV, .15f, float.PositiveInfinity, dt);
                _bobK = Mathf.SmoothDamp(_bobK, Mathf.Clamp01(speed / (.6f * _size)), ref _bobKV, .12f, float.PositiveInfinity, dt);
            }
            float gw = Mathf.Clamp01(_gallopW), k = Mathf.Clamp01(_bobK);

            // ---- The gait, from ground speed alone.
            float cyc = Mathf.Lerp(.62f, 1.25f, gw) * _size;
            float stance = Mathf.Lerp(.42f, .3f, gw);
            // The 0.2 floor keeps the phase from racing if cyc were ever tiny.
            _phase += dt * speed / Mathf.Max(.2f, cyc);
            float ph = _phase - Mathf.Floor(_phase), tau = 6.2831f;
            float sit = Smooth(_sitK);
            // the seat drops a little as the rear sets to and comes back up on the push
            float seat = Mathf.Cos(tau * (ph - stance * .5f));
            float air = k * ((1 - gw) * .012f * seat * seat + gw * .022f * Mathf.Sin(tau * ph));
            float bob = k * gw * 4f * Mathf.Cos(tau * ph);
            // Sitting pitches the body about the hind hip.
            float hipA = 24f * sit * Mathf.Deg2Rad;
            float hz = HipAt[2].y * Mathf.Sin(hipA) + HipAt[2].z * (1 - Mathf.Cos(hipA));
            _model.localPosition = new Vector3(0, (air - .11f * sit) * _size, hz * _size);
            _model.localRotation = Quaternion.Euler(-24f * sit + bob, 0, 0);

            // BackPose sets hips, back segments and shoulders and returns the hip and shoulder
            // frames that the legs, neck and tail attach to.
            BackPose(dt, ph, stance, k, gw, sit, sniff, out var H, out var qH, out var S, out var qS);
            Vector3 fwd = new Vector3(Mathf.Sin(yaw * Mathf.Deg2Rad), 0f, Mathf.Cos(yaw * Mathf.Deg2Rad));
            for (int i = 0; i < 4; i++)
            {
                // Fore legs ride the shoulder frame and hind legs the hip frame, so the legs
                // follow every twist and pitch of the trunk.
                Vector3 rp = i < 2 ? S + qS * (HipAt[i] - ShouldersAt) : H + qH * (HipAt[i] - HipsAt);
                _legs[i].localPosition = rp;
                // Each paw's home is the ground point below its leg root in world space.
                Vector3 home = Ground(_model.TransformPoint(rp));
                _paws.home[i] = home; _paws.free[i] = home; _paws.ground[i] = 1f;
                _paws.ahead[i] = fwd;
                _paws.offs[i] = Mathf.Lerp(TrotOff[i], GallopOff[i], gw);
            }
            // The dog's flat velocity, capped.
            Vector3 gv = Flat(vel);
            // Velocity handed to the paws is capped at 8.
            if (gv.sqrMagnitude > 8 * 8) gv = gv.normalized * 8f;
            var stride = new SwingPaws.Stride
            {
                stance = stance, length = stance * cyc, speed = speed, vel = gv,
                lift = Mathf.Lerp(.07f, .1f, gw) * _size, gait = k,
                // the paw reaches to land and settles at the end of its swing
                settle = .05f * _size, settleTime = .2f, minSwing = .08f, maxSwing = .36f,
            };
            _paws.Step(dt, ref _phase, stride);
            for (int i = 0; i < 4; i++)
            {
                // Two-bone solve from each paw's landed point, taken relative to the leg root in
                // model space. Its four outputs set thigh pitch and roll, shin pitch, and a shin
                // stretch along its length.
                SwingPaws.Leg(_model.InverseTransformPoint(_paws.at[i]) - _legs[i].localPosition, Thigh, Shin, i < 2, 1.06f,
                     out var th, out var sh, out var rs, out var st);
                _legs[i].localRotation = Quaternion.Euler(th, 0, rs);
                _shins[i].localRotation = Quaternion.Euler(sh, 0, 0);
                _shins[i].localScale = new Vector3(1, st, 1);
            }

            // ---- Head, and the nose down to the grass.
            float hy = 0f, hp = sniff ? 38f : 4f;
            if (lookAt != Vector3.zero && !sniff)
            {
                // Aims at a point 1.2 above the target's feet, clamped to ±55° yaw and -30..20°
                // pitch; the 0.1 floor on forward distance keeps the yaw from flipping for targets
                // behind.
                Vector3 l = _model.InverseTransformDirection(lookAt + Vector3.up * 1.2f - _head.position);
                hy = Mathf.Clamp(Mathf.Atan2(l.x, Mathf.Max(.1f, l.z)) * Mathf.Rad2Deg, -55, 55);
                hp = Mathf.Clamp(-Mathf.Atan2(l.y, Mathf.Sqrt(l.x * l.x + l.z * l.z)) * Mathf.Rad2Deg, -30, 20);
            }
            // Frame-rate-independent easing. At 60 fps with _life 1, each frame closes about 9.5%
            // of the gap.
            float kk = 1f - Mathf.Exp(-dt * 6f * _life);
            _headYaw = Mathf.Lerp(_headYaw, hy, kk); _headPitch = Mathf.Lerp(_headPitch, hp, kk);
            _head.localPosition = HeadAt - new Vector3(0, air * .6f, 0);
            float s = _headYaw * Mathf.Deg2Rad;
            // Turning the head shifts it a little sideways and back; sniffing drops it .07 and
            // pushes it .02 forward.
            _head.localPosition += new Vector3(.04f * Mathf.Sin(s), -.07f * _sniffK,
                .02f * _sniffK - .04f * (1f - Mathf.Cos(s)));
            _head.localRotation = Quaternion.Euler(_headPitch + 18f * sit - bob * .8f, _headYaw, 0);

            // ---- Neck, from the shoulders to the head.
            _neckSpine.k = _kSpine;
            // The neck is solved from its root on the shoulder frame to the head pose just set, so
            // it must run after the head; node 1 is its middle.
            _neckSpine.Bow(0f, 0f).Solve(S + qS * (NeckRoot - ShouldersAt), qS, _head.localPosition, _head.localRotation, dt);
            _neck.localPosition = _neckSpine.pos[1]; _neck.localRotation = _neckSpine.rot[1];

            Ears(dt);

            if (dt > 0)
            {
                // Happy raises the tail and unhappy lowers it; happy wags widen to 32° and unhappy
                // to 10°, at rates of 7 (moving) or 10 (standing) against 3.
                _tailUp = Mathf.Lerp(_tailUp, happy ? 1f : -1f, kk);
                _wagAmp = Mathf.SmoothDamp(_wagAmp, happy ? 32f : 10f, ref _wagAmpV, .35f, float.PositiveInfinity, dt);
                _wagRate = Mathf.SmoothDamp(_wagRate, (happy ? (speed > .3f ? 7f : 10f) : 3f) * _life, ref _wagRateV, .4f, float.PositiveInfinity, dt);
                // positive turning rate is a right turn: the tail comes out the LEFT side
                _tailLag = Mathf.SmoothDamp(_tailLag, Mathf.Clamp(-_yawRate * .12f, -28f, 28f), ref _tailLagV, .16f, float.PositiveInfinity, dt);
            }
            _tailWag += dt * _wagRate;
            // The tail root follows the pelvis; each segment then springs toward its
            // own share of the wag, lag and lift.
            _tail.localPosition = H + qH * (TailAt - HipsAt);
            for (int i = 0; i < TailN; i++)
            {
                // Each segment's wave trails the one before by .55 rad, sending the wag down the
                // tail.
                float w = Mathf.Sin(_tailWag - .55f * i) * _wagAmp;
                float ay = (i == 0 ? .45f : .3f) * w + _tailLag * (i == 0 ? .5f : .13f);
                // Only the root takes the big lift terms: the happy raise, 30° up when sitting,
                // and a kick against vertical gait bounce.
                float ap = (i == 0 ? -10f * _tailUp + 30f * sit - air * 120f : -2f * _tailUp + 2f * sit);
                if (!_tailSet)
                {
                    _tY[i] = ay; _tP[i] = ap; _tYV[i] = _tPV[i] = 0;
                }
                else
                {
                    // Springs soften toward the tip: 7 Hz at the root down to 3.4 Hz at the last
                    // segment, times _life.
                    float w2 = Mathf.PI * 2f * (7f - .9f * i) * _life;
                    SwingSpine.Spring(ref _tY[i], ref _tYV[i], ay, w2, .45f, dt);
                    SwingSpine.Spring(ref _tP[i], ref _tPV[i], ap, w2, .45f, dt);
                }
                var q = Quaternion.Euler(_tP[i], _tY[i], 0);
                // The root composes with the pelvis rotation; later segments are local to their
                // parent segment.
                if (i == 0) _tail.localRotation = qH * q; else _tailSegs[i].localRotation = q;
            }
            _tailSet = true;
        }

        /// <summary>
        /// The trot drives a side-to-side weave (amp), and the gallop drives a pitch rock and a
        /// flex of the back (bamp); going is the gait amount from Draw.
        /// </summary>
        void BackPose(float dt, float ph, float stance, float going, float gw, float sit, bool sniff,
                      out Vector3 H, out Quaternion qH, out Vector3 S, out Quaternion qS)
        {
            float amp = going * (1 - gw), bamp = going * gw;
            float w = Mathf.Cos(6.2831f * (ph - stance * .5f));     // steering weave, across the body
            // push peaks at phase .88, late in stance, and reach peaks half a cycle away; the two
            // always sum to 1.
            float pc = Mathf.Cos(6.2831f * (ph - .88f));  // push synced with late stance
            float push = .5f * (1 - pc), reach = .5f * (1 + pc);

            if (dt > 0)
            {
                _sniffK = Mathf.Lerp(_sniffK, sniff ? 1f : 0f, 1f - Mathf.Exp(-dt * 5f * _life));
                _runT = bamp > .5f ? Mathf.Min(_runT + dt, 10f) : Mathf.Max(0, _runT - dt * .4f);
                _pantK = Mathf.Lerp(_pantK, Mathf.Clamp01((_runT - 1.5f) * .5f), 1f - Mathf.Exp(-dt * 2f));
                // Turning rate swings the shoulders one way and the hips the other.
                float turn = Mathf.Clamp(_yawRate * .06f, -14f, 14f);
                SwingSpine.Spring(ref _shYaw, ref _shYawV, turn + .2f * _headYaw, Mathf.PI * 6f * _kSpine, .7f, dt);
                SwingSpine.Spring(ref _hipYaw, ref _hipYawV, -.7f * turn - .05f * _headYaw, Mathf.PI * 4f * _kSpine, .6f, dt);
            }
            // The gallop rocks hips and shoulders in opposite pitch, and the trot rolls them in
            // opposite directions; sitting tips the hips a further 12°.
            float pT = (9f * push - 4 * reach) * bamp, wT = 3f * amp * w;
            qH = Quaternion.Euler(-pT - 12f * sit, _hipYaw, wT);
            qS = Quaternion.Euler(pT, _shYaw, -wT);
            // in the gallop the hips and shoulders draw together and apart
            float pi = .012f * pc * bamp;
            // In the gallop, hips and shoulders move up to .012 toward and away from each other.
            H = HipsAt + new Vector3(0, 0, -pi);
            S = ShouldersAt + new Vector3(0, 0, pi);

            float bob = (.035f * push - .012f * reach) * bamp - 0.006f * amp * Mathf.Cos(Mathf.PI * 4f * (ph - .06f))
                      + .02f * sit + .006f * _sniffK;

            // Breathing: the back rises and settles, less deep when the dog pants.
            float inhale = Mathf.Sin(_breath);
            _spine.k = _kSpine;
            // The spine gets the gait bob, a breath that is half as deep at full pant, and both
            // end frames, then solves between them.
            _spine.Bow(bob, 0).Breathe(.003f * (1 - .5f * _pantK) * inhale).Solve(H, qH, S, qS, dt);
            _hips.localPosition = H;     _hips.localRotation = qH;
            for (int i = 0; i < BackN; i++)
            {
                _back[i].localPosition = _spine.pos[i + 1];
                _back[i].localRotation = _spine.rot[i + 1];
            }
            _shoulders.localPosition = S; _shoulders.localRotation = qS;
            // Ribcage: it swells with each breath, and breathes faster as the dog pants.
            float squash = .018f * (1 - .4f * _pantK) * inhale;
            _shoulders.localScale = new Vector3(1 + squash, 1 + squash * .7f, 1);
            // About .42 breaths per second at rest, rising by 2.6 per second at full pant.
            if (dt > 0) _breath += dt * Mathf.PI * 2f * (.42f * _breathRate + 2.6f * _pantK);
        }

        /// <summary>
        /// The lead mesh is a strut one unit long along +z, so scaling z by the distance stretches
        /// it from collar to hand; unheld, it lies .85 behind on the ground.
        /// </summary>
        void PlaceLead(Vector3 hand)
        {
            if (_lead == null) return;
            Vector3 at = Collar, to;
            if (held) to = hand;
            else
            {
                // the slack dragging behind her
                Vector3 bf = -new Vector3(Mathf.Sin(yaw * Mathf.Deg2Rad), 0, Mathf.Cos(yaw * Mathf.Deg2Rad));
                to = Ground(at + bf * .85f) + Vector3.up * .015f;
            }
            Vector3 d = to - at; float len = d.magnitude;
            // When the ends meet, the lead collapses to a stub rather than looking along a zero
            // vector.
            if (len < .02f) { _lead.localScale = new Vector3(1, 1, .02f); return; }
            _lead.SetPositionAndRotation(at, Quaternion.LookRotation(d / len, Vector3.up));
            _lead.localScale = new Vector3(1, 1, len);
        }

        static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }
        /// <summary>
        /// Smoothstep on 0..1; input outside that range is clamped first.
        /// </summary>
        static float Smooth(float k) { k = Mathf.Clamp01(k); return k * k * (3f - 2f * k); }

        // ---------------------------------------- the dog ---
        static readonly Vector3[] HipAt = {   // left fore, right fore, left rear, right rear
            new Vector3(-.075f, .45f, .17f), new Vector3(.075f, .45f, .17f),
            new Vector3(-.075f, .45f, -.2f), new Vector3(.075f, .45f, -.2f)
        };
        static readonly Vector3 HeadAt = new Vector3(0f, .66f, .33f),
            TailAt = new Vector3(0f, .53f, -.33f);
        /// <summary>
        /// Six coats: index 1 is the darkest and is treated as plain, index 2 gets the brown nose,
        /// and index 3 gets coat-coloured paws.
        /// </summary>
        static readonly Color[] Coats = {
            new Color(.78f, .6f, .34f), new Color(.09f, .08f, .08f), new Color(.36f, .22f, .13f),
            new Color(.88f, .86f, .80f), new Color(.50f, .49f, .47f), new Color(.62f, .38f, .18f),
        };
        static readonly Color[] Collars = {
            new Color(.72f, .12f, .10f), new Color(.12f, .26f, .62f),
            new Color(.16f, .50f, .22f), new Color(.85f, .62f, .10f),
        };
        static readonly Vector3 HipsAt = new Vector3(0, .47f, -.2f);
        static readonly Vector3 ShouldersAt = new Vector3(0, .47f, .16f);
        static readonly Vector3 NeckRoot = new Vector3(0, .54f, .23f);
        static readonly Vector3 NeckMid = (NeckRoot + HeadAt) * .5f;
        static readonly Vector3 TailDir = new Vector3(0, .1f, -.24f).normalized;

        // The back segments at rest, evenly spaced from the hips to the shoulders.
        static Vector3 BackRest(int j) => Vector3.Lerp(HipsAt, ShouldersAt, (j + 1f) / 4f);

        /// <summary>
        /// Private: dogs are made only through Make, which owns the seed.
        /// </summary>
        SwingParkDog(int seed) { _rng = new System.Random(seed); }

        static Transform Pivot(Transform parent, string name, Vector3 at)
        {
            var tr = new GameObject(name).transform;
            tr.SetParent(parent, false);
            tr.localPosition = at;
            return tr;
        }

        /// <summary>
        /// A mesh part with shared mesh and material; it takes no ownership of either.
        /// </summary>
        static Transform Piece(Transform parent, string name, Mesh mesh, Material mat, Vector3 at = default)
        {
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            go.GetComponent<MeshRenderer>().sharedMaterial = mat;
            return go.transform;
        }

        /// <summary>
        /// The random draws run in a fixed order: coat, collar, ear type, size, lead, side timer,
        /// sniff timer, then life, tail wag, phase and paw seed. Adding a draw in the middle
        /// changes every later trait for every seed.
        /// </summary>
        public static SwingParkDog Make(Transform parent, Material mat, int seed)
        {
            var b = new SwingParkDog(seed);
            // Coat and girth chosen up front, then paint and mesh are built once.
            int ci = b._rng.Next(Coats.Length);
            Color c = Coats[ci];
            Color belly = Color.Lerp(c, new Color(.92f, .88f, .8f), ci == 1 ? .06f : .3f);
            Color dark = new Color(c.r * .55f, c.g * .55f, c.b * .55f, 1f);
            Color collar = Collars[b._rng.Next(Collars.Length)];
            bool floppy = b.R01 < .6f;
            b._size = .62f + b.R01 * .42f;
            b._coat = c;
            b._leadLen = 1.45f + b.R01 * .5f;
            b._sideT = b.R01 * 6f;
            b._sniffT = 2 + b.R01 * 6f;
            b.root = new GameObject("ParkDog").transform; b.root.SetParent(parent, false);
            b._model = new GameObject("Model").transform; b._model.SetParent(b.root, false);
            b._model.localScale = Vector3.one * b._size;

            var body = new ParkShape();
            body.Blob(new Vector3(0, .47f, -.22f) - HipsAt, new Vector3(.125f, .130f, .15f), c, 5, 8);
            b._body = body.Make("ParkDogBody");

            b._hips = Pivot(b._model, "Hips", HipsAt);
            Piece(b._hips, "Body", b._body, mat);
            for (int i = 0; i < BackN; i++)
            {
                Vector3 rp = BackRest(i);
                // Tapers each back segment toward the ends: the middle one (z -.02) keeps full
                // width, and the outer two (s = ±.27) keep about 96%.
                float s = (rp.z + .02f) / .33f, tt = Mathf.Sqrt(Mathf.Max(.1f, 1 - s * s));
                var back = new ParkShape();
                back.Blob(new Vector3(0, .47f - rp.y, 0), new Vector3(.13f * tt, .14f * tt, .19f), c, 5, 8);
                b._backMesh[i] = back.Make("ParkDogBack" + i);
                b._back[i] = Pivot(b._model, "Back" + i, rp);
                Piece(b._back[i], "BackShape", b._backMesh[i], mat);
            }
            // The chest, deep at the front, with the belly colour underneath.
            var chest = new ParkShape();
            chest.Blob(new Vector3(0, .48f, .16f) - ShouldersAt, new Vector3(.14f, .160f, .170f), c, 5, 8);
            chest.Blob(new Vector3(0, .41f, .10f) - ShouldersAt, new Vector3(.10f, .10f, .15f), belly, 5, 8);
            b._chestMesh = chest.Make("ParkDogChest");
            b._shoulders = Pivot(b._model, "Shoulders", ShouldersAt);
            Piece(b._shoulders, "ChestShape", b._chestMesh, mat);
            // The neck, from the chest up to the head.
            var neck = new ParkShape();
            neck.Blob(new Vector3(0, .600f, .28f) - NeckMid, new Vector3(.075f, .10f, .085f), c, 5, 8);
            // the collar
            neck.Blob(new Vector3(0, .600f, .29f) - NeckMid, new Vector3(.085f, .025f, .095f), collar, 3, 10);
            b._neckMesh = neck.Make("ParkDogNeck");
            b._neck = Pivot(b._model, "Neck", NeckMid);
            Piece(b._neck, "NeckShape", b._neckMesh, mat);

            b._head = Pivot(b._model, "Head", HeadAt);
            Piece(b._head, "HeadShape", FaceMesh(ci, c, belly), mat);
            b._floppy = floppy;
            for (int k = 0; k < 2; k++)
            {
                float sd = k == 0 ? -1 : 1;
                var pv = Pivot(b._head, k == 0 ? "EarL" : "EarR", EarRoot(sd, floppy));
                Piece(pv, "EarShape", EarMesh(ci, c, dark, floppy, sd), mat);
                if (k == 0) b._earL = pv; else b._earR = pv;
            }

            b._tail = Pivot(b._model, "Tail", TailAt);
            // One tail segment mesh, shared by every segment along TailDir.
            var tailMesh = new ParkShape();
            // One segment mesh starts slightly behind its pivot so the root sinks into the rump;
            // every segment reuses it.
            tailMesh.Strut(-TailDir * .012f, TailDir * TailSeg, .035f, c);   // root merges into the rump
            b._tailMesh = tailMesh.Make("ParkDogTail");
            Piece(b._tail, "TailShape", b._tailMesh, mat);
            // Segment 0 is the tail pivot itself; segments 1 to 4 are chained children one TailSeg
            // apart.
            b._tailSegs[0] = b._tail;
            for (int i = 1; i < TailN; i++)
            {
                b._tailSegs[i] = Pivot(b._tailSegs[i - 1], "Tail" + i, TailDir * TailSeg);
                Piece(b._tailSegs[i], "TailShape", b._tailMesh, mat);
            }

            var leg = new ParkShape();
            leg.Strut(Vector3.zero, new Vector3(0, -Thigh, 0), .060f, c);
            b._legMesh = leg.Make("ParkDogThigh");
            var shin = new ParkShape();
            shin.Strut(new Vector3(0, .012f, 0), new Vector3(0, -.223f, 0), .045f, c);
            shin.Blob(new Vector3(0, -.225f, .020f), new Vector3(.030f, .018f, .042f), ci == 3 ? c : belly, 3, 6);   // the paw
            b._shinMesh = shin.Make("ParkDogShin");
            for (int i = 0; i < 4; i++)
            {
                b._legs[i] = Pivot(b._model, "Leg" + i, HipAt[i]);
                Piece(b._legs[i], "LegShape", b._legMesh, mat);
                b._shins[i] = Pivot(b._legs[i], "Shin" + i, new Vector3(0, -Thigh, 0));
                Piece(b._shins[i], "ShinShape", b._shinMesh, mat);
            }
            // Paws find the ground with the same scaled street query as Ground.
            b._paws.groundAt = q => SwingCityBoxes.StreetSurfaceHeightAt(q.x * U, q.z * U) / U;
            var lead = new ParkShape();
            lead.Strut(Vector3.zero, Vector3.forward, .014f, new Color(collar.r * .8f, collar.g * .8f, collar.b * .8f));
            b._leadMesh = lead.Make("ParkDogLead");
            b._lead = Pivot(b.root, "Lead", Vector3.zero);
            Piece(b._lead, "LeadShape", b._leadMesh, mat).GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Each dog trots at its own cadence and has its own tail.
            b._life = .87f + .26f * b.R01;
            b._tailWag = b.R01 * Mathf.PI * 2f; b._phase = b.R01; b._paws.seed = b.R01;
            // A second stream for spine and breathing, so these draws leave the main stream's
            // sequence untouched.
            var pr = new System.Random(seed * 7919 + 23326); // own stream for the spine and breathing
            b._kSpine = .88f + .24f * (float)pr.NextDouble();
            b._breathRate = .87f + .26f * (float)pr.NextDouble();
            b._breath = (float)pr.NextDouble() * Mathf.PI * 2f;
            // The back spring is tuned to 2.6 Hz with .55 damping; the neck gets an axis toward
            // the head and a stiffer 3.5 Hz.
            b._spine.hz = 2.6f; b._spine.zeta = .55f; b._spine.stiffA = .7f; b._spine.stiffB = 1;
            b._neckSpine.Axis(HeadAt - NeckRoot, Vector3.up);
            b._neckSpine.hz = 3.5f; b._neckSpine.zeta = .6f; b._neckSpine.stiffA = 1;
            b.MakeBody();
            return b;
        }

        /// <summary>
        /// Puts the dog at a point dropped onto the ground and clears waiting, motion, sit, sniff,
        /// paws and springs. It rebuilds the body if it was taken, and draws one rest frame with dt
        /// 0.
        /// </summary>
        public void Place(Vector3 at, float yawDeg)
        {
            _waiting = false;
            if (_model != null && !_model.gameObject.activeSelf) _model.gameObject.SetActive(true);
            if (_lead != null && !_lead.gameObject.activeSelf) _lead.gameObject.SetActive(true);
            if (_gore == null) MakeBody();   // back from having been recovered once
            pos = Ground(at); yaw = yawDeg;
            _speed = 0f; _sitK = 0f; _stillT = 0f; _sniffing = false;
            _yawV = 0f; _yawRate = 0f; _gallopW = 0; _tailLag = 0; _bobK = 0;
            _paws.Reset();
            ResetSprings(); _sniffK = 0;
            Draw(0f, 0f, true, Vector3.zero, false);
        }
        public bool Shown => root != null && root.gameObject.activeSelf;
        /// <summary>
        /// A dead or sedated dog is never hidden, only shown; the body is shown or hidden with the
        /// root.
        /// </summary>
        public void Show(bool on)
        {
            if (!on && Out) return;   // a downed dog stays in view
            if (root != null && root.gameObject.activeSelf != on) root.gameObject.SetActive(on);
            if (_gore != null) _gore.Show(on);
        }
        /// <summary>
        /// Disposes the body, hands root to the replay ghost before destroying it, and destroys
        /// this dog's own meshes; cached face and ear meshes are not among them.
        /// </summary>
        public void Free()
        {
            if (_gore != null) { _gore.Dispose(); _gore = null; }
            if (root != null)
            {
                SwingReplay.Ghost(root.gameObject);
                Object.Destroy(root.gameObject);
            }
            root = null;
            if (_body != null) Object.Destroy(_body);
            if (_chestMesh != null) Object.Destroy(_chestMesh);
            if (_neckMesh != null) Object.Destroy(_neckMesh);
            for (int i = 0; i < BackN; i++) if (_backMesh[i] != null) Object.Destroy(_backMesh[i]);
            if (_headMesh != null) Object.Destroy(_headMesh);
            if (_tailMesh != null) Object.Destroy(_tailMesh);
            if (_legMesh != null) Object.Destroy(_legMesh);
            if (_shinMesh != null) Object.Destroy(_shinMesh);
            if (_leadMesh != null) Object.Destroy(_leadMesh);
        }

        // The point dropped onto the street surface.
        static Vector3 Ground(Vector3 p)
        {
            // Height comes from the scaled street surface query and is divided back into the dog's
            // units.
            p.y = SwingCityBoxes.StreetSurfaceHeightAt(p.x * U, p.z * U) / U;   // the bridge deck she is stopped on is part of her ground
            return p;
        }

        // How a held dog moves: toward the owner when she is straying, a sniff now and
        // then, a pace when the owner stops. A dog with an owner but not held comes back
        // to the owner; while an alarm is in the air she clears off.
        public void Step(float dt, float t, Vector3 hand, Vector3 him, Vector3 eye)
        {
            if (root == null || dt <= 0) return;
            _him = him;
            // A downed dog only lays out its lead, and clears held and taut so no lead sound fires
            // when it stands.
            if (Out) { held = false; _heldWas = false; _tautWas = false; PlaceLead(hand); return; }
            if (_waiting)
                { held = false; if (owner == null) { _waiting = false; Show(false); } return; }
            var o = owner;
            // The dog sits and may be held only while the owner stands on an active route, alive,
            // not carried, visible, and not held by the combat web.
            bool sit = o != null && o.routeActive && o.state == "stand" && !o.isDead && !o.carried
                && o.root != null && o.root.gameObject.activeSelf && SwingCombatWeb.HeldCountFor(o) == 0;
            // The owner's position in the dog's units; with no owner the dog's own position stands
            // in.
            Vector3 op = o != null ? o.pos / U : pos;
            Vector3 fwdD = new Vector3(Mathf.Sin(yaw * Mathf.Deg2Rad), 0f, Mathf.Cos(yaw * Mathf.Deg2Rad));
            Vector3 goal = pos; float goalSpeed = 1.1f; bool steer = true;
            bool fussing = false;
            float fromGoal = Flat(pos - op).magnitude;
            // close to a standing owner, she is taken on the lead
            if (!held && sit && fromGoal < 1.6f && _scareT <= 0) held = true;
            if (held && !sit) held = false;

            if (held)
            {
                // The owner's facing is in radians here, unlike the dog's yaw in degrees; across
                // is its right-hand side.
                Vector3 onward = new Vector3(Mathf.Sin(o.facing), 0, Mathf.Cos(o.facing));
                Vector3 across = new Vector3(onward.z, 0, -onward.x);
                float pace = o.moveSpeed / U;
                bool panic = o.panicT > .02f;
                _sideT -= dt;
                // Every 5 to 14 s there is a 45% chance to switch sides.
                if (_sideT <= 0) { _sideT = 5 + R01 * 9; if (R01 < .45f) _side = -_side; }
                if (panic)
                { goal = op + onward * .9f + across * (_side * .4f); goalSpeed = Mathf.Max(pace * 1.3f, 3.2f); _sniffing = false; steer = false; }
                else if (pace > .3f)
                {
                    _sniffT -= dt;
                    // Sniff spots are 1.1 to 1.6 ahead of the owner and .55 to 1 to the side.
                    if (!_sniffing && _sniffT <= 0) { _sniffing = true; _sniffFor = 1.1f + R01 * 1.8f; _sniffAt = op + onward * (1.1f + R01 * .5f) + across * (_side * (.55f + R01 * .45f)); }
                    if (_sniffing)
                    {
                        goal = _sniffAt;
                        // Reaching the spot, or the lead going 97% taut, makes the dog hold
                        // nose-down there; the lead cuts the sniff short.
                        if (Flat(pos - _sniffAt).sqrMagnitude < .06f || fromGoal > _leadLen * .97f)
                        {
                            fussing = true;
                            goal = pos;
                            _sniffFor -= dt;
                            if (_sniffFor <= 0 || fromGoal > _leadLen * .97f) { _sniffing = false; _sniffT = 4 + R01 * 9; }
                        }
                    }
                    else goal = op + onward * (.5f + .25f * _size) + across * (_side * .42f);
                    goalSpeed = pace * 1.4f + .7f;
                }
                else { goal = fromGoal > _leadLen * .75f ? op + Flat(pos - op).normalized * (_leadLen * .55f) : pos; goalSpeed = 1.1f; }
            }
            else if (o != null)
            {
                // An alarm within 26 makes an unheld dog flee 12 to 20 units away for 3 to 5 s.
                if (SwingBystanders.Alerted(out Vector3 alarm)) { Vector3 da = Flat(pos - alarm / U); if (da.sqrMagnitude < 26f * 26f && _scareT <= 0) { _scareT = 3.0f + R01 * 2f; Vector3 away = da.sqrMagnitude > .001f ? da.normalized : -fwdD; _scareTo = pos + away * (12f + R01 * 8f); } }
                if (_scareT > 0)
                { _scareT -= dt; goal = _scareTo; goalSpeed = 5f; steer = false; }
                else if (sit) { Vector3 sw = Flat(pos - op); if (sw.sqrMagnitude < .001f) sw = -fwdD; goal = op + sw.normalized * .7f; goalSpeed = Mathf.Max(o.moveSpeed / U * 1.4f + .8f, 2.5f); }
                else
                {
                    // Otherwise it keeps .9 from the owner without sitting, and fusses briefly
                    // when the slow sine is high.
                    Vector3 dd = Flat(pos - op); if (dd.sqrMagnitude < .001f) dd = -fwdD;
                    goal = op + dd.normalized * .9f; goalSpeed = 1.4f; steer = false;
                    fussing = Flat(goal - pos).sqrMagnitude < .05f && Mathf.Sin(t * .9f) > .2f;
                }
            }
            else if (_scareT > 0) { _scareT -= dt; goal = _scareTo; goalSpeed = 5f; steer = false; }
            else { goal = pos + fwdD * 2f; goalSpeed = 1.1f; }

            // The speed eases toward the goal and stops inside it.
            Vector3 toGoal = Flat(goal - pos);
            float gd = toGoal.magnitude;
            // Slows in proportion to distance: a goal .3 away caps speed at .66. Sedation scales
            // the result, and within .05 the target is 0.
            float targetSpeed = Mathf.Min(goalSpeed, gd * 2.2f) * SwingSedation.Pace(_gore);
            if (gd < .05f) targetSpeed = 0f;
            // Speeds up at 4.5 per second² and brakes at 6.
            _speed = Mathf.MoveTowards(_speed, targetSpeed, dt * (targetSpeed > _speed ? 4.5f : 6f));

            Vector3 move = gd > .001f ? toGoal / gd : fwdD;
            Vector3 np = pos + move * _speed * dt;
            // A blocked step is refused only when the current spot is free; if both are blocked,
            // the move goes ahead.
            if (SwingWalkBlockers.Blocked(np.x * U, np.z * U, pos.y * U, 1, false))
            {
                if (!SwingWalkBlockers.Blocked(pos.x * U, pos.z * U, pos.y * U, 1, false)) np = pos;
            }
            if (held)
            {
                // A held dog is pulled back to the lead circle, keeping its height.
                Vector3 v = Flat(np - op);            // the lead's length still holds
                if (v.magnitude > _leadLen) np = op + v.normalized * _leadLen + Vector3.up * np.y;
            }
            // A step into the pond is turned toward the owner at the same speed; with no owner
            // that direction is zero, so the dog stays.
            if (SwingCentralPark.IsParkWorld(np.x * U, np.z * U) && SwingCentralPark.IsInPond(np.x * U, np.z * U))
                np = pos + Flat(op - pos).normalized * _speed * dt;
            np = Ground(np);
            Vector3 delta = Flat(np - pos);
            // Per-second ground speed from this frame's actual move; it drives Draw's gait and
            // Voice.
            float dist = delta.magnitude / Mathf.Max(dt, .0001f);
            pos = np;

            float want = yaw;
            // Moving dogs face their motion, plus any sedation weave. Slow dogs face the owner
            // unless fussing or within .2.
            if (dist > .15f) want = Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg + SwingSedation.WeaveDeg(_gore);
            else if (o != null) { Vector3 l = Flat(op - pos); if (l.sqrMagnitude > .04f && !fussing) want = Mathf.Atan2(l.x, l.z) * Mathf.Rad2Deg; }
            float yprev = yaw;
            // Turns faster when moving over 2: .12 s smoothing with up to 260°/s, against .2 s and
            // 160°/s.
            yaw = Mathf.SmoothDampAngle(yaw, want, ref _yawV, dist > 2f ? .12f : .2f, dist > 2f ? 260 : 160, dt);
            _yawRate = Mathf.DeltaAngle(yprev, yaw) / dt;

            _stillT = dist < .1f && !fussing ? _stillT + dt : 0;
            // Sitting needs 2.5 s still and a happy state; fleeing, panicking and the unheld heel
            // states never sit.
            _sitK = Mathf.MoveTowards(_sitK, _stillT > 2.5f && steer ? 1 : 0, dt * 2.2f);

            Vector3 tHim = Flat(him - pos);
            // Looks at the player when within 6 on the flat.
            bool lookingAt = tHim.sqrMagnitude < 36f;
            // Looks at him when he is near; animated only within range of the eye.
            Draw(dt, t, steer, lookingAt ? him : Vector3.zero, fussing, dist, SwingCritterView.Looks(Vector3.Distance(eye, pos)) < AnimRange, Flat(delta / dt));
            PlaceLead(hand);
            // Voice runs last, after the pose, because it reads _phase, _sitK and the neck and
            // head positions for its sounds.
            Voice(dt, him, steer, dist, sit, fromGoal);
        }
    }
}
