using UnityEngine;

namespace Swing.UnityPort
{
    /// The climb. A big character inches up the side of a city box.
    ///
    /// The game calls it for every big character (`Step`, `Pulse`, `Lunge`,
    /// `Box`).
    ///
    /// Two gaits. Hands and feet each keep their own rhythm: a hand stays
    /// down for `handDuty` of a cycle, a foot for `duty`. When a hand is
    /// reaching, the body heaves toward the limbs still holding.
    public sealed class SwingBigClimb
    {
        const float LungeFootGo = 0.16f;

        public enum Hold { Face, Lip, Seam, Top, Edge, Floor }

        // ------------------------------------------------------------------ state

        public sealed class Limb
        {
            public Vector3 hold;
            public Vector3 n = Vector3.forward;
            public Vector3 from;
            public Hold kind = Hold.Face;
            public bool planted, have;
            public float t, dur = 0.3f;

            public Vector3 at;
            public Vector3 sn = Vector3.forward, tip = Vector3.up;
            public float curl;
            public Vector3 dSn = Vector3.forward, dTip = Vector3.up;
            public float dCurl;
            public int side;
            public int box = -1;

            /// What this limb carries, 0..1.
            public float share;

            /// Where the limb and its pose were when the reach began.
            public Vector3 relFrom, relSn, relTip;
            public float relCurl;
        }

        /// One face of one box — the only kind of support the climb knows.
        public struct BoxFaceAt
        {
            /// Which box.
            public int box;
            public int side;

            /// Out of the face.
            public Vector3 n;
            /// Along the face, level.
            public Vector3 t;
            /// A point on the face.
            public Vector3 p0;
            /// The face's plane along `n`, the extent along `t`, the
            /// height along up.
            public float plane, u0, u1, y0, y1;

            public Vector3 Point(float u, float y) => n * plane + t * u + Vector3.up * y;

            /// The character is on this face: on its plane, over it.
            public bool Has(Vector3 c, Vector3 nn) =>
                box >= 0 && Vector3.Dot(nn, n) >= .72f &&
                Mathf.Abs(Vector3.Dot(c, n) - plane) < 1.2f &&
                Vector3.Dot(c, t) is var u && u > u0 - .6f && u < u1 + .6f &&
                c.y > y0 - 1 && c.y < y1 + 1;

            /// The face of another box that carries on where this one ends
            /// at `y`, just past the end.
            public bool Continues(bool hi, float y, out BoxFaceAt next) =>
                BoxFace(Point(hi ? u1 + .3f : u0 - .3f, y), n, .15f, out next) && next.box != box;
        }

        public readonly Limb[] limbs;
        float _phase;
        public float Phase => _phase;
        public readonly int hands;
        Vector3 _dyn, _dynV;  // the reaching hands' tug on the spine, world metres
        float _give, _giveV;  // the spine's give along up
        Vector3 _sag, _sagV;
        float _roll, _rollV;
        int _next;
        float _since;
        float _heave;
        readonly float _size;
        BoxFaceAt _face;

        float TouchAt (int i) =>
            i == 0 ? (limbPhase + 0) / 1 :
            i == 3 ? 0.5f :
            i == 2 ? 0f :
                     limbPhase - 0.5f;

        /// Where the body is, counting every grounded limb and the swing's pull.
        public Vector3 Sag => _sag + _dyn + Vector3.up * _give;

        /// The shoulders rolling. Out of one limb, into the others.
        public float Roll => _roll;

        /// How far a reaching limb has come: 0 at lift, 1 at the hold.
        /// Negative when the limb is planted.
        public float Reach(int i)
        {
            var l = limbs[i];
            return l.planted ? -1 : Mathf.Clamp01(l.t / Mathf.Max(.02f, l.dur));
        }

        public Vector3 HoldAt(int i) => limbs[i].hold;
        public float Load(int i) => limbs[i].share;
        public float Catch(int i) => _catch[Mathf.Clamp(i, 0, _catch.Length - 1)];

        /// The climb's steps a second.
        public float CycleHz { get; private set; }

        /// The fraction of a cycle a foot stays planted.
        public float duty = 0.69f;

        /// Where in the cycle the first hand touches; the second comes half a
        /// cycle behind it. The feet touch at 0 and at half a cycle.
        public float limbPhase = 0.62f;
        float DutyOf (int i) => i >= hands ? duty : handDuty;

        // ------------------------------------------------------------------ lunge

        static float LungeE(float u) { u = Mathf.Clamp01(u); return 1 - (1 - u) * (1 - u); }

        int _lungeLead;
        Vector3 _lungeRise;

        /// 0..1 through the current lunge; negative when there is none.
        public float LungeU => _lungeT < 0 ? -1 : Mathf.Clamp01(_lungeT / _lungeFor);
        public int LungeLead => _lungeLead;

        /// Throws the whole body along `rise` over `T` seconds: every limb
        /// lets go at once, the lead hand reaching highest and landing first,
        /// the feet leaving a beat behind.
        public void Lunge(Vector3 rise, float T, Vector3[] roots, int lead)
        {
            if (_fresh) return;
            _lungeT = 0;
            _lungeFor = Mathf.Max(.2f, T);
            _lungeLead = Mathf.Clamp(lead, 0, 1);
            _lungeRise = rise;
            var up = Vector3.up;
            var right = Vector3.Cross(_face.n, up).normalized;
            for (int i = 0; i < limbs.Length; i++)
            {
                var l = limbs[i];
                bool hand = i < hands;
                float side = i % 2 == 0 ? -1 : 1;
                var root = roots[i] + rise;
                var want = hand
                    ? root + up * ((i == _lungeLead ? .9f : .62f) * reach) + right * (side * handWide * reach)
                    : root - up * (.3f * footReach) + right * (side * .1f * stride);
                l.from = l.at;
                l.relFrom = l.at;
                l.relSn = l.dSn; l.relTip = l.dTip; l.relCurl = l.dCurl;
                Place(l, i, root, want, hand);
                l.planted = false;
                l.have = true;
                if (hand)
                {
                    l.dur = (i == _lungeLead ? .8f : .94f) * _lungeFor;
                    l.t = 0;
                }
                else
                {
                    l.dur = .72f * _lungeFor;
                    l.t = -LungeFootGo * _lungeFor;
                }
            }
            _heave = 0;
        }

        /// The box the climb is on; negative when it is on none.
        public int Box => _face.box;

        // ------------------------------------------------------------------ knobs

        /// Who landed. Fires once per plant with the limb, its hold and the
        /// hold's normal.
        public System.Action<int, Vector3, Vector3> onPlant;
        public float reach = 2f;
        public float footReach = 1.5f;
        public float stride = 1f;
        public float stand = 0.6f;
        /// How long a hand's reach lasts, in seconds; a foot's is a little shorter.
        public float reachFor = 0.3f;

        readonly int[] _cyc = new int[8];
        readonly bool[] _due = new bool[8];

        /// What the hold casts hit.
        public int mask = -5;
        /// No hold above this height; NaN for none.
        public float top = float.NaN;

        // ------------------------------------------------------- pulse, sag, wind
        //
        // Rough, continuous body motion all comes from this engine, so it
        // follows which limb is reaching.

        /// Multiplies the body's height scale: swells while a hand is up,
        /// dips when one has just landed.
        public float Pulse { get; private set; } = 1f;

        /// A limb's catch: jumps up when the limb lands, eases down after.
        /// All limbs, so feet flex too.
        readonly float[] _catch = new float[4];

        /// How far a reaching limb bows off the straight line, in strides.
        public float reachArc = 0.2f;

        /// How wide a hand climbs off the spine, in its own span.
        public float handWide = 0.3f;
        /// The fraction of a cycle a hand stays planted.
        public float handDuty = 0.55f;

        float _lungeT = -1f;
        float _lungeFor = 1f;
        bool _fresh = true;

        public SwingBigClimb(int hands, int feet, float size)
        {
            this.hands = hands;
            this._size = Mathf.Max(.5f, size);
            limbs = new Limb[hands + feet];
            for (int i = 0; i < limbs.Length; i++) limbs[i] = new Limb();
        }

        /// Stand somewhere. Used on spawn and after a cut reseats the body.
        public void Reset()
        {
            _fresh = true;
            _sag = _sagV = Vector3.zero;
            _roll = _rollV = 0;
            _heave = 0;
            Pulse = 1;
            _face.box = -1;
            _dyn = _dynV = Vector3.zero;
            _give = _giveV = 0;
            CycleHz = 0;
            for (int i = 0; i < _catch.Length; i++) _catch[i] = 0;
            _lungeT = -1;
            foreach (var l in limbs) { l.have = false; l.planted = false; }
        }

        public Vector3 At(int i) => limbs[i].at;
        public bool Planted(int i) => limbs[i].planted;
        public Vector3 Normal(int i) => limbs[i].n;
        public Vector3 Surface(int i) => limbs[i].dSn;
        public Vector3 Tip(int i) => limbs[i].dTip;
        public float Curl(int i) => limbs[i].dCurl;

        /// 0 on the ground, 1 at the top of the reach — for hanging hands and
        /// spreading feet.
        public float Open(int i)
        {
            var l = limbs[i];
            return l.planted ? 0 : Mathf.Sin(Mathf.Clamp01(l.t / Mathf.Max(.02f, l.dur)) * Mathf.PI);
        }

        // ------------------------------------------------------------------ step

        /// `n` is which way the surface faces. `root` is where each limb starts.
        public void Step(Vector3 c, Vector3 n, Vector3[] roots, Vector3 move, float dt)
        {
            n.y = 0;
            n = n.sqrMagnitude > .0001f ? n.normalized : Vector3.forward;
            var up = Vector3.up;
            var right = Vector3.Cross(n, up).normalized;
            float spd = move.magnitude;
            var dir = spd > .2f ? move / spd : up;

            if (!_face.Has(c, n)) BoxFace(c, n, 1.2f, out _face);
            if (_face.box < 0) { _face.n = n; _face.p0 = c; }

            if (_fresh)
            {
                _fresh = false;
                for (int i = 0; i < limbs.Length; i++)
                {
                    var l = limbs[i];
                    bool hand = i < hands;
                    var aim = roots[i] + (hand ? up * (.75f * reach) : -up * (.7f * footReach));
                    Place(l, i, roots[i], aim, hand);
                    l.at = l.hold;
                    // Planting straight onto the hold skips the reach, so the first frame shows
                    // every limb already gripping, with no swing in from the origin.
                    l.planted = true;
                    l.have = true;
                    l.t = 0;
                    // Start with the pose already set, not easing in from default.
                    l.dSn = l.sn;
                    l.dTip = l.tip;
                    l.dCurl = l.curl;
                }
                _next = 0;
                _since = 0;
                // The per-limb cycle arrays hold eight entries, so limbs past the eighth never
                // come due on the cycle and move only when left too far behind or stranded.
                for (int i = 0; i < limbs.Length && i < 8; i++)
                {
                    // Seeds each limb's cycle count at the current phase, so the due check below
                    // fires only once the phase crosses the next touch and does not fire for every
                    // cycle already behind.
                    _cyc[i] = Mathf.FloorToInt(_phase - (TouchAt(i) - (1 - DutyOf(i))));
                    _due[i] = false;
                }
            }

            _since += dt;

            // Which limbs are already in the air.
            int lifted = -1, gone = 0;

            for (int i = 0; i < limbs.Length; i++)
                if (!limbs[i].planted) { if (lifted < 0) lifted = i; gone++; }

            // A limb whose hold the body has turned away from lets go, while
            // fewer than two are in the air.
            for (int i = 0; i < limbs.Length && gone < 2; i++)
            {
                var l0 = limbs[i]; if (!l0.planted || !Stranded(l0, roots[i]) || !CanLetGo(i)) continue;
                Begin(i, roots[i], dir); gone++;
                if (lifted < 0) lifted = i;
            }

            // The cycle advances a stride at a time.
            if (spd > .3f) _phase += spd * dt / Mathf.Max(.1f, stride);
            CycleHz = spd > .3f ? spd / Mathf.Max(.1f, stride) : 0;

            // A lunge ends when every limb has landed, or when it overruns.
            if (_lungeT >= 0)
            {
                _lungeT += dt;
                bool all = true;
                for (int j = 0; j < limbs.Length; j++) if (!limbs[j].planted) all = false;
                if (all || _lungeT > 1.3f * _lungeFor) _lungeT = -1;
            }

            // Which limbs are due — each at its own touch.
            for (int i = 0; i < limbs.Length && i < 8; i++)
            {
                var l = limbs[i];
                // A limb comes due once a cycle, at its touch less the part
                // of the cycle it spends in the air.
                float frac = 1 - Mathf.Clamp(DutyOf(i), .3f, .95f);
                // Example: a foot touching at 0 with duty .69 has frac .31, so with phase 2.4 the
                // count is floor(2.71) = 2. It goes up when the phase reaches 2.69, which is .31
                // of a cycle before the touch at 3.
                int cyc = Mathf.FloorToInt(_phase - (TouchAt(i) - frac));
                if (cyc > _cyc[i]) { _cyc[i] = cyc; _due[i] = true; }
                // During a lunge nothing else moves until it's done.
                if (_lungeT >= 0)
                {
                    _due[i] = false;
                }
                // A limb already in the air isn't due again.
                else if (!l.planted) _due[i] = false;
                else
                {
                    var d = roots[i] - l.hold;
                    // Due while moving, or left too far behind.
                    bool far = d.magnitude > 1.02f * (i < hands ? reach : footReach);
                    // CanLetGo is checked last, so a limb that is due but blocked keeps its due
                    // flag and lifts as soon as enough others are planted.
                    if ((_due[i] && spd > .3f || far) && CanLetGo(i))
                    {
                        _due[i] = false;
                        // The reach lasts as long as the body takes to cover the
                        // limb's time in the air, within bounds, and aims where
                        // the body will be by then.
                        float adv = Mathf.Clamp(frac * stride / Mathf.Max(.3f, spd), .6f * reachFor, 2.5f * reachFor);
                        Begin(i, roots[i] + move * adv, dir);
                        // Overrides the duration Begin sets, so a reach on the cycle follows the
                        // body's speed and not reachFor.
                        l.dur = adv;
                    }
                }
            }

            // Move everything.
            for (int i = 0; i < limbs.Length; i++)
            {
                var l = limbs[i];
                if (l.planted)
                {
                    l.at = l.hold;
                    Grip(l, 1, dt);
                    continue;
                }

                l.t += dt;
                // Negative time is the feet's lunge delay. The limb waits at its start, opening
                // its grip, until the clock passes zero.
                if (l.t < 0) { l.at = l.from; Grip(l, 0, dt); continue; }

                float u = Mathf.Clamp01(l.t / Mathf.Max(.02f, l.dur));
                float e = u * u * (3 - 2 * u);

                // From where the limb left to the hold, bowed out between the
                // hold's normal and the face's. In a lunge the start rides
                // along with the body.
                var ideal = (l.n + _face.n).normalized;
                var fromWay = l.from;
                if (_lungeT >= 0)
                {
                    // The lunge lift follows the same ease-out as the body. The feet subtract the
                    // lift already covered by the time they leave, so they start from where the
                    // body has them, not from the ground.
                    fromWay += _lungeRise *
                        Mathf.Max(0, LungeE(_lungeT / _lungeFor) -
                                     (i < hands ? 0 : LungeE(LungeFootGo)));
                }
                l.at = Vector3.Lerp(fromWay, l.hold, e) +
                       ideal * (Mathf.Sin(u * Mathf.PI) * reachArc * stride);
                Grip(l, u, dt);

                if (u >= 1)
                {
                    l.planted = true;
                    l.at = l.hold;
                    // A lunge landing dips the pulse no further, because the heave is zeroed, and
                    // it kicks the spine's give harder. That kick grows with the square root of
                    // size, so a size-9 body gets three times a size-1 body's kick.
                    if (i < hands) { _heave = _lungeT >= 0 ? 0 : 1; _giveV -= GiveK * (_lungeT >= 0 ? 1.7f : 1.1f) * Mathf.Sqrt(_size); }
                    if (i < _catch.Length) _catch[i] = 1;
                    onPlant?.Invoke(i, l.hold, l.n);
                }
            }

            // Weight shifts onto the limbs that are down. A hand still in the
            // air is a hand not taking the weight.
            bool handAway = false;
            for (int i = 0; i < hands; i++) if (!limbs[i].planted) handAway = true;
            // The heave fades from 1 to 0 over 1.2 reachFor; with reachFor .3 that is .36 s.
            _heave = Mathf.MoveTowards(_heave, 0, dt / Mathf.Max(.05f, 1.2f * reachFor));

            // The pulse swells with the highest reaching hand's arc and dips
            // while a landing's heave lasts.
            float ug = 0;
            for (int i = 0; i < hands; i++)
            {
                var l = limbs[i];
                if (l.planted) continue;
                ug = Mathf.Max(ug, Mathf.Sin(Mathf.Clamp01(l.t / Mathf.Max(.02f, l.dur)) * Mathf.PI));
            }
            float bob = 1 + .28f * ug;
            // Example: one hand at mid-reach with no heave gives 1.28. Just after a landing, with
            // no hand up, gives 1 - .45 = .55. The exponential lerp takes about 1/14 s to cover
            // most of the gap.
            Pulse = Mathf.Lerp(Pulse, bob * (1 - .45f * _heave * _heave), 1 - Mathf.Exp(-dt * 14));
            for (int i = 0; i < _catch.Length; i++)
                _catch[i] = Mathf.MoveTowards(_catch[i], 0, dt / Mathf.Max(.05f, 1.6f * reachFor));

            // Reaching hands tug the spine sideways along the face, even
            // indices one way and odd the other.
            var lungeAway = Vector3.zero;
            for (int i = 0; i < hands; i++)
            {
                var l = limbs[i];
                if (l.planted) continue;
                float u = Mathf.Clamp01(l.t / Mathf.Max(.02f, l.dur));
                lungeAway += right * ((i % 2 == 0 ? -1 : 1) * Mathf.Sin(u * Mathf.PI));
            }
            var lunge = lungeAway * (LungeK * .07f * stride);
            // Calm springs, softer the bigger the body. The give is clamped
            // so it squashes more than it stretches.
            float fL = 9.424778f / Mathf.Sqrt(Mathf.Max(1f, _size / 9f));
            float fU = 13.823009f / Mathf.Sqrt(Mathf.Max(1f, _size / 9f));
            SwingSpine.Spring(ref _dyn.x, ref _dynV.x, lunge.x, fL, .35f, dt);
            SwingSpine.Spring(ref _dyn.y, ref _dynV.y, lunge.y, fL, .35f, dt);
            SwingSpine.Spring(ref _dyn.z, ref _dynV.z, lunge.z, fL, .35f, dt);
            SwingSpine.Spring(ref _give, ref _giveV, 0, fU, .5f, dt);
            // With size 10 the give ranges from -.5 down to +.2, so a landing sinks further than
            // the spring can overshoot upward.
            _give = Mathf.Clamp(_give, -.05f * _size, .02f * _size);
            // Weighted centroid of the planted limbs, then relax toward it + a
            // small drop when a hand is off.
            Share(dir);

            // Centroid, and which side of the body the weight is on.
            var cen = Vector3.zero;
            var rel = Vector3.zero;
            float sum = 0, left = 0, rightSide = 0;

            for (int i = 0; i < limbs.Length; i++)
            {
                // The rest point averages every limb root, planted or not, so the weighted
                // centroid is measured against the body's own frame.
                rel += roots[i];
                var l = limbs[i];
                if (!l.planted || l.share <= 0) continue;
                cen += l.hold * l.share;
                sum += l.share;
                if (Vector3.Dot(l.hold - c, right) < 0) left += l.share;
                else rightSide += l.share;
            }

            rel /= Mathf.Max(1, limbs.Length);
            var want = Vector3.zero;
            float roll = 0;
            if (sum > .001f)
            {
                cen /= sum;
                var d = cen - rel;
                // Drops the part along the wall's normal, so the weight never pulls the body into
                // or out of the face.
                d -= n * Vector3.Dot(d, n);
                // Only the sideways part, damped, and a dip while a hand is
                // off; no lean into the wall.
                want = right * Vector3.Dot(d, right) * .35f - up * (handAway ? .06f * stride : 0);
                // Roll reaches ±9 only when all the carried weight is on one side; an even split
                // gives 0.
                roll = Mathf.Clamp((left - rightSide) / sum, -1, 1) * 9;
            }

            // 6.9115043 is 2.2π, softened the same way as above but from size 3 up.
            float fP = 6.9115043f / Mathf.Sqrt(Mathf.Max(1f, _size / 3f));
            SwingSpine.Spring(ref _sag.x, ref _sagV.x, want.x, fP, .5f, dt);
            SwingSpine.Spring(ref _sag.y, ref _sagV.y, want.y, fP, .5f, dt);
            SwingSpine.Spring(ref _sag.z, ref _sagV.z, want.z, fP, .5f, dt);
            SwingSpine.Spring(ref _roll, ref _rollV, roll, fP, .5f, dt);
        }

        /// The weights. With feet down too the hands carry .6 between them;
        /// with no foot down, all of it; with no hand down, none.
        void Share(Vector3 way)
        {
            int h = 0, f = 0;
            for (int i = 0; i < limbs.Length; i++)
                if (limbs[i].planted) { if (i < hands) h++; else f++; }

            // Example: two hands and two feet planted give the hands .3 each and the feet .2 each.
            // One hand with two feet gives that hand .6.
            float wh = f == 0 ? 1 : h == 0 ? 0 : .6f, wf = 1 - wh;
            for (int i = 0; i < limbs.Length; i++)
            {
                var l = limbs[i];
                l.share = !l.planted ? 0 : i < hands ? wh / Mathf.Max(1, h) : wf / Mathf.Max(1, f);
            }
        }

        /// Whether a limb may lift: two others stay planted (fewer on a
        /// small rig), and at least one of them is a hand.
        bool CanLetGo(int skip)
        {
            int n = 0, h = 0;
            for (int i = 0; i < limbs.Length; i++)
                if (i != skip && limbs[i].planted) { n++; if (i < hands) h++; }
            // On a rig of two limbs only one other need stay down. A rig with hands always keeps
            // one hand planted, so a foot can't lift while the only planted hand is the other
            // limb.
            return n >= Mathf.Min(2, limbs.Length - 1) && (hands == 0 || h > 0);
        }

        /// Still holding a face the body has turned away from, and not
        /// left behind it.
        bool Stranded(Limb l, Vector3 root)
        {
            if (l.kind == Hold.Edge || l.kind == Hold.Floor) return false;
            // A limb whose root has come more than .15 stride out in front of its hold is left
            // alone, so a hold the body has passed is not dropped early.
            if (Vector3.Dot(root - l.hold, l.n) > .15f * stride) return false;
            // Turned away means the hold's normal and the current face differ by more than about
            // 45 degrees.
            return Vector3.Dot(l.n, _face.n) < .7f;
        }

        void Begin(int i, Vector3 root, Vector3 way)
        {
            var l = limbs[i];
            bool hand = i < hands;
            var up = Vector3.up;
            var right = Vector3.Cross(_face.n, up).normalized;
            float side = i % 2 == 0 ? -1 : 1;

            // how far up the surface the body is heading, 0 level to 1 straight up
            float surf = Mathf.Clamp01(Vector3.Dot(way, up));
            // A hand reaches up the more the body climbs; a foot stays lower
            // the more the body climbs, and is set closer in sideways.
            var want = hand
                ? root
                  + way * (.5f * stride)
                  + up * (.45f * reach) *
                        Mathf.Clamp01(Vector3.Dot(way, up) + .6f)
                  + right * (side * handWide * reach)
                : root
                  + way * (.5f * stride)
                  - up * (.5f * stride * surf +
                     Mathf.Lerp(.65f, .12f, surf) * footReach)
                  + right * (side * .1f * stride);

            l.from = l.at;
            l.relFrom = l.at;
            l.relSn = l.dSn; l.relTip = l.dTip; l.relCurl = l.dCurl;
            Place(l, i, root, want, hand);
            l.planted = false;
            l.t = 0;
            l.dur = hand ? reachFor : .85f * reachFor;
            if (hand)
            {
                _next++;
            }
        }

        /// The hold for a limb, given where the body would like it, kept
        /// within the limb's reach of its root.
        void Place(Limb l, int i, Vector3 root, Vector3 want, bool hand)
        {
            float place = hand ? reach : footReach;
            var up = Vector3.up;

            var surf = _face;
            var fn = surf.n;

            if (surf.box < 0)
            {
                // No box: cast for a hold on whatever the character is on.
                var hp = FindHold(OnPlane(want, surf.p0, fn), fn, .4f * stride, mask, top, out var floorKind);
                // Pulling the hold back to full reach puts it back on the plane, so the clamp does
                // not lift it off the surface.
                var d = hp - root; if (d.magnitude > place) hp = OnPlane(root + d.normalized * place, surf.p0, fn);
                l.hold = hp;
                l.kind = floorKind;
                l.n = fn;
                l.box = -1;
                Frame(l, hand, fn, Vector3.Cross(fn, up).normalized);
                return;
            }

            // The face's own directions. Every hold is a point on the face
            // plus height, so `n` comes straight off the box.
            var t = surf.t;

            float u = Vector3.Dot(want, t), y = want.y;
            // The top knob lowers the wrap height but never raises it above the box's own top.
            float wrapU = float.IsNaN(top) ? surf.y1 : Mathf.Min(surf.y1, top);
            float bottom = surf.y0 + .2f;

            // Not at the box's own edge.
            float margin = (hand ? .04f : .06f) * _size;
            var kind = Hold.Face;

            var sn = fn;
            int box = surf.box, side = surf.side;

            var wrapT = t;

            Vector3 pos;
            // Within margin of either end of the face, the hold treats the face end as a corner
            // and does not hold it flat.
            if (u > surf.u1 - margin || u < surf.u0 + margin)
            {
                bool hi = u > surf.u1 - margin;
                float end = hi ? surf.u1 : surf.u0;
                var way = hi ? t : -t;
                var corner = surf.Point(end, y);
                if (surf.Continues(hi, y, out var onto))
                {
                    // Another box carries the face on: hold on this face's
                    // plane and count the hold to that box.
                    pos = surf.Point(Mathf.Min(u, onto.u1), y);
                    box = onto.box;
                    side = onto.side;
                }
                else if (Vector3.Dot(root - corner, way) > .2f * place)
                {
                    // The limb is already round the corner: hold on the side
                    // face, back from the corner.
                    float step = Mathf.Clamp(Mathf.Abs(u - end), margin, .8f * place);
                    pos = corner - fn * step;
                    sn = way;
                    kind = Hold.Face;
                    side = SideOf(way);
                }
                else
                {
                    // Hold the corner itself.
                    pos = surf.Point(hi ? surf.u1 - .3f * margin : surf.u0 + .3f * margin, y);
                    kind = Hold.Edge;
                    wrapT = way;
                }
            }
            else pos = surf.Point(u, y);

            // At the top of the face: the top edge.
            if (pos.y > wrapU - .05f)
            {
                pos.y = wrapU - .02f;
                kind = kind == Hold.Edge ? Hold.Edge : Hold.Lip;
            }

            if (pos.y < bottom) pos.y = bottom;

            var d2 = pos - root;
            if (d2.magnitude > place)
            {
                // Pulled in to the reach, kept on the hold's plane; a lip
                // pulled well below the top is a face hold.
                var p = root + d2.normalized * place;
                // Projects the clamped point back onto the hold's own plane, so a hold round a
                // corner stays on the side face.
                p -= sn * Vector3.Dot(p - pos, sn);
                if (kind == Hold.Lip && p.y < pos.y - .05f) kind = Hold.Face;
                pos = p;
            }
            // Lifted 2 cm off the surface along its normal, so the limb rests on the face and
            // doesn't sink into it.
            l.hold = pos + sn * .02f;
            l.kind = kind;
            l.n = sn;
            l.box = box;
            l.side = side;
            Frame(l, hand, sn, wrapT);
        }

        /// The pose for a limb on its hold: which way the palm or sole
        /// faces, where the fingers or toes point, and how far they curl.
        void Frame(Limb l, bool hand, Vector3 n, Vector3 wrapT)
        {
            switch (l.kind)
            {
                case Hold.Lip:
                case Hold.Top:
                    if (hand) { l.sn = Vector3.up; l.tip = (-n * .96f + Vector3.up * .28f).normalized; l.curl = .55f; return; }

                    l.sn = n;
                    l.tip = (Vector3.up * .9f - n * .2f).normalized;
                    l.curl = .5f;
                    return;

                // On the corner: the tips lean round it and up.
                case Hold.Edge:
                    l.sn = n; l.tip = (wrapT * .85f + Vector3.up * .5f).normalized;
                    l.curl = hand ? .8f : .55f;
                    return;
                case Hold.Floor:
                    // Down on the flat, tips pointing back from the face.
                    l.sn = Vector3.up; l.tip = -n;
                    l.curl = hand ? .85f : .1f;  // fist vs. barefoot
                    return;
                default:
                    l.sn = n;      // palm, or sole, flat on the face
                    l.tip = Vector3.up;
                    l.curl = hand ? .42f : .34f;
                    return;
            }
        }

        /// Eases the limb's shown pose toward its hold's. Planted, it
        /// settles quickly; reaching, it turns from the pose it left with
        /// through the halfway pose to the hold's, opening mid-reach.
        static void Grip(Limb l, float u, float dt)
        {
            if (u >= 1)
            {
                float k = 1 - Mathf.Exp(-dt * 30);
                l.dSn = Vector3.Slerp(l.dSn, l.sn, k).normalized;
                l.dTip = Vector3.Slerp(l.dTip, l.tip, k).normalized;
                l.dCurl = Mathf.Lerp(l.dCurl, l.curl, k);
                return;
            }

            // The pose turns toward the halfway pose over the first 30% of the reach and onto the
            // hold's pose over the last 40%; in between it holds at halfway.
            float toward = Smooth(u / .3f), to = Smooth((u - .6f) / .4f);
            // Halfway between the old pose and the new; when the two are
            // opposite there is no halfway, so the new one stands in.
            var ideal = (l.relSn + l.sn).normalized;
            var idealT = (l.relTip + l.tip).normalized;
            if (ideal.sqrMagnitude < 1e-4f) ideal = l.sn;
            if (idealT.sqrMagnitude < 1e-4f) idealT = l.tip;
            var s = Vector3.Slerp(Vector3.Slerp(l.relSn, ideal, toward), l.sn, to).normalized;
            var tp = Vector3.Slerp(Vector3.Slerp(l.relTip, idealT, toward), l.tip, to).normalized;
            float open = Mathf.Sin(u * Mathf.PI);
            l.dSn = s;
            l.dTip = tp;
            // The curl opens almost flat at mid-reach and closes into the hold's curl by the
            // landing.
            l.dCurl = Mathf.Lerp(Mathf.Lerp(l.relCurl, l.curl, to), .05f, open);
        }

        static float Smooth(float x)
        {
            x = Mathf.Clamp01(x); return x * x * (3 - 2 * x);
        }

        /// <summary>
        /// Projects onto the plane through c, then sets the point 4 cm out along n.
        /// </summary>
        static Vector3 OnPlane(Vector3 p, Vector3 c, Vector3 n) => p - n * (Vector3.Dot(p - c, n) - .04f);
        static int SideOf(Vector3 n) =>
            Mathf.Abs(n.x) > Mathf.Abs(n.z) ? n.x > 0 ? 0 : 1 :
            n.z > 0 ? 2 : 3;

        /// The box and face whose plane the character is nearest, within
        /// `tol`, facing the way `n` does.
        public static bool BoxFace(Vector3 c, Vector3 n, float tol, out BoxFaceAt f)
        {
            f = default; f.box = -1;
            n.y = 0;
            if (n.sqrMagnitude < .0001f) return false;

            int s = SideOf(n.normalized);
            // Normals more than about 47 degrees off every axis find no face, so a diagonal
            // heading never matches one.
            if (Vector3.Dot(n.normalized, SideN[s]) < .68f) return false;
            var boxes = SwingCityBoxes.Boxes;

            float best = tol;
            // 6.76 converts between the city box units and world metres. The box extents and the
            // search radius are scaled by it both ways.
            SwingCityBoxes.NearBoxes(c.x * 6.76f, c.z * 6.76f, (tol + 1) * 6.76f, _nearBoxes);
            for (int k = 0; k < _nearBoxes.Count; k++)
            {
                int i = _nearBoxes[k];
                var v = boxes[i];
                if (v.floorOnly) continue;
                float mnX = v.MinX / 6.76f, mxX = v.MaxX / 6.76f, mnZ = v.MinZ / 6.76f, mxZ = v.MaxZ / 6.76f;
                float top = v.top / 6.76f, baseY = v.baseY / 6.76f;
                if (c.y < baseY - 1 || c.y > top + 1) continue;
                float plane = s == 0 ? mxX : s == 1 ? mnX : s == 2 ? mxZ : mnZ;
                float q = s < 2 ? c.z : c.x, u0 = s < 2 ? mnZ : mnX, u1 = s < 2 ? mxZ : mxX;
                float gap = s < 2 ? c.x - plane : c.z - plane;
                // Every pass tightens best to the gap just found, so the loop keeps the nearest
                // plane and a later box must be strictly nearer.
                if (Mathf.Abs(gap) > best || q < u0 - .3f || q > u1 + .3f) continue;
                best = Mathf.Abs(gap);
                var fn = SideN[s];
                f.box = i; f.side = s; f.n = fn;
                f.t = s < 2 ? Vector3.forward : Vector3.right;
                // The sign is negated for the left and back faces so that Dot(point, n) equals
                // plane on each face, which is what Has and Point assume.
                f.plane = s == 0 ? mxX : s == 1 ? -mnX : s == 2 ? mxZ : -mnZ;
                f.u0 = u0; f.u1 = u1; f.y0 = baseY; f.y1 = top;
                f.p0 = c;
            }
            return f.box >= 0;
        }

        static Vector3 OnFace(Vector3 p, Vector3 c, Vector3 n) =>
            p - n * (Vector3.Dot(p - c, n) - .04f);

        /// Casts eight rows at the surface around `want`, from `radius`
        /// above to `radius` below, and takes the row nearest `want` where
        /// the surface starts (a top) or steps (a lip). Failing that, a seam
        /// on the 3.4 m storey grid within `radius`. Never above `top`.
        /// `kind` is which feature was found.
        public static Vector3 FindHold(Vector3 want, Vector3 n, float radius, int mask, float top, out Hold kind)
        {
            kind = Hold.Face;

            n.y = 0;
            n = n.sqrMagnitude > .0001f ? n.normalized : Vector3.forward;

            int steps = 7;
            var fallback = want;
            float best = float.MaxValue;
            float prev = float.NaN;
            for (int i = 0; i <= steps; i++)
            {
                float t = Mathf.Lerp(radius, -radius, i / (float)steps);

                // Hits steeper than about 37 degrees off the vertical are ignored, so ledge tops
                // and floors never count as the face.
                float d = Physics.Raycast(want + Vector3.up * t + n * 1.5f, -n,
                    out var hit, 3f, mask, QueryTriggerInteraction.Ignore) && Mathf.Abs(hit.normal.y) < .6f
                    ? hit.distance
                    : float.NaN;

                if (i > 0)
                {
                    bool was = !float.IsNaN(prev), now = !float.IsNaN(d);
                    // The feature sits between this row and the previous one, so its height is
                    // half a row back.
                    float rowY = want.y + Mathf.Lerp(radius, -radius, (i - .5f) / steps);
                    if (!was && now) Consider(want, rowY, Hold.Top, ref fallback, ref best, ref kind);
                    else if (was && now && Mathf.Abs(prev - d) > .12f)
                        Consider(want, rowY, Hold.Lip, ref fallback, ref best, ref kind);
                }
                prev = d;
            }

            // A seam is used only when no top or lip is found in any row. The storey line must lie
            // within radius, or the wanted point stays as a face hold.
            if (best == float.MaxValue)
            {
                float lift = Mathf.Round(want.y / 3.4f) * 3.4f;
                if (Mathf.Abs(lift - want.y) <= radius)
                {
                    fallback = new Vector3(want.x, lift, want.z);
                    kind = Hold.Seam;
                }
            }

            // The edge of the top is a hold too, never above it.
            if (!float.IsNaN(top) && fallback.y > top - .05f)
            {
                fallback.y = top - .05f;
                kind = Hold.Top;
            }

            return fallback;
        }

        static void Consider(Vector3 want, float y, Hold k, ref Vector3 best, ref float bestD, ref Hold kind)
        {
            // Nearest to the wanted height wins; a top counts as nearer
            // than a lip the same distance off.
            float d = Mathf.Abs(y - want.y) * (k == Hold.Top ? .6f : 1);
            if (d >= bestD) return;
            bestD = d; best = new Vector3(want.x, y, want.z); kind = k;
        }

        // ------------------------------------------------------------------- cast

        static readonly Vector3[] SideN = { Vector3.right, Vector3.left, Vector3.forward, Vector3.back };
        static readonly System.Collections.Generic.List<int> _nearBoxes = new System.Collections.Generic.List<int>(32);

        /// Closed-form joint placement: the point `l1` out of `a` and `l2`
        /// out of `c`, both distances held, bent toward `pole`. When the
        /// limb can't reach, it straightens along the line.
        /// `most` caps how far the second bone may stretch past its length
        /// toward a far end it cannot reach.
        public static Vector3 TwoBone(Vector3 a, Vector3 c, float l1, float l2, Vector3 pole, float most = 1)
        {
            var v = c - a;
            float d = v.magnitude;
            // With both ends at the same point there is no line, so the joint goes l1 along the
            // pole.
            if (d < 1e-5f) return a + pole.normalized * l1;

            var n = v / d;
            float reach = l2;
            if (d > l1 + l2)
                reach = Mathf.Min(l2 * Mathf.Max(1, most), d - l1 + 1e-4f);

            // Clamping the distance keeps the triangle valid, so the square root below stays real
            // and the joint never folds fully flat.
            d = Mathf.Clamp(d, Mathf.Abs(l1 - reach) + 1e-4f, l1 + reach - 1e-5f);
            float x = (l1 * l1 - reach * reach + d * d) / (2 * d);
            float y = Mathf.Sqrt(Mathf.Max(0, l1 * l1 - x * x));

            var p = pole - n * Vector3.Dot(pole, n);
            // A pole lying along the line gives no bend direction, so any perpendicular is used.
            if (p.sqrMagnitude < 1e-8f) p = Vector3.Cross(n, Vector3.right);
            p.Normalize();

            return a + n * x + p * y;
        }

        // --------------------------------------------------------------- knobs

        // Scales on the reaching hands' tug and on a landing's give.
        public static float LungeK = 1;
        public static float GiveK = 1;
    }
}
