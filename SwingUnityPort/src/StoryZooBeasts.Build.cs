/*
 * Reads the back wing's rooms into glass panes, a footprint, a pool and a water level, and then
 * builds the lion, lioness, silverback, monkey, crocodile and swimming crocodile from those marks.
 * Build runs Layout first and MakeAll second, and a refused build leaves _built false so that a
 * later call can try again. Clear strikes every creature and resets the flags that Build and Stage
 * set. The public getters and the small geometry helpers answer the rest of the level from the
 * same per-animal records, and the delegates cached in Awake let the creatures call back into this
 * class.
 */
using System;
using UnityEngine;

namespace Swing.UnityPort
{
    // Everything the game wants to know about the animal delivery is drawn from the back wing's own
    // geometry, once: which glass is which lair's, which way is out of each pen, where the yard is,
    // whether there is a pool to swim in. When the marks aren't there, the pipeline beats stand down
    // rather than act on an answer they don't have.
    public sealed partial class SwingStoryZooBeasts
    {
        // ——— what the rest of the level asks ———
        public int DownCount
        {
            // Counts the three records whose catch reports DownNow; a record with no catch yet
            // adds nothing.
            get
            {
                int n = 0;
                for (int i = 0; i < 3; i++)
                    if (_b[i].grab != null && _b[i].grab.DownNow) n++;
                return n;
            }
        }

        public bool AllCaged
        {
            // True only when all three records are caught; a dead animal that was never caught
            // keeps this false.
            get { return _b[0].caught && _b[1].caught && _b[2].caught; }
        }

        public bool Lifting
        {
            // Returns at the first catch that is Sent or Waiting, so one lift in progress is
            // enough.
            get
            {
                for (int i = 0; i < 3; i++)
                {
                    if (_b[i].grab != null && (_b[i].grab.Sent || _b[i].grab.Waiting)) return true;
                }
                return false;
            }
        }

        public bool Caged(Who w) { return _b[(int)w].caught; }

        public bool Dead(Who w) { return _b[(int)w].dead; }

        public float Threat { get { return _threat; } }

        public SwingGoreBody BodyOf(Who w) { return _b[(int)w].body; }

        public SwingAnimalCatch CatchOf(Who w) { return _b[(int)w].grab; }

        /// <summary>
        /// Skips animals that are unreleased, caught, dead, bodiless or gone. It compares squared
        /// distances, so bodies 3 m and 5 m away compare as 9 and 25 and the nearer one wins. When
        /// nothing qualifies it returns false, with at zero and who left as Lion.
        /// </summary>
        public bool Nearest(Vector3 from, out Vector3 at, out Who who)
        {
            at = Vector3.zero;
            who = Who.Lion;
            float best = float.MaxValue;
            bool found = false;
            for (int i = 0; i < 3; i++)
            {
                Book k = _b[i];
                if (!k.released || k.caught || k.dead || k.body == null || k.body.Gone) continue;
                Vector3 m = k.body.Middle;
                float d = (m - from).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    at = m;
                    who = k.who;
                    found = true;
                }
            }
            return found;
        }

        public bool Eyes(Who w, out Vector3 left, out Vector3 right)
        {
            left = right = Vector3.zero;
            // Only the lion and the crocodile answer here; any other value returns false with both
            // points at zero.
            switch (w)
            {
                case Who.Lion: return CatEyes(_lion, out left, out right);
                case Who.Crocodile: return RigEyes(_croc, _crocEyeL, _crocEyeR, out left, out right);
                default: return false;
            }
        }

        public bool FourthEyes(out Vector3 left, out Vector3 right)
        {
            return CatEyes(_lioness, out left, out right);
        }

        /// <summary>
        /// Refuses an inactive, downed or limp cat. The bone array must hold at least 12 entries
        /// because indices 10 and 11 are read, and either of those bones being null also refuses.
        /// </summary>
        private static bool CatEyes(SwingBigCat c, out Vector3 left, out Vector3 right)
        {
            left = right = Vector3.zero;
            if (c == null || !c.gameObject.activeInHierarchy || c.Down) return false;
            if (c.Gore != null && c.Gore.Limp) return false;
            Transform[] bones = c.Bones;
            if (bones == null || bones.Length <= 11) return false;
            Transform l = bones[10];
            Transform r = bones[11];
            if (l == null || r == null) return false;
            left = l.position;
            right = r.position;
            return true;
        }

        private static bool RigEyes(SwingReptileRig r, Transform l, Transform rt, out Vector3 left, out Vector3 right)
        {
            left = right = Vector3.zero;
            // Refuses when the rig has no root, is limp or has shut above 0.5, or when either eye
            // transform is missing or the left one is inactive.
            if (r == null || r.root == null || r.limp || r.shut > 0.5f || l == null || rt == null
                || !l.gameObject.activeInHierarchy) return false;
            SkinnedMeshRenderer skin = r.SkinRenderer;
            // A missing skin renderer passes; only a present but disabled one refuses.
            if (skin != null && !skin.enabled) return false;
            left = l.position;
            right = rt.position;
            return true;
        }

        // ——— small helpers ———
        private static void Say(string who, string what)
        {
            // Every log line from this class carries the same prefix, which makes them easy to
            // filter together.
            Debug.Log("[SWING] zoo delivery · " + who + ": " + what);
        }

        private void Say(Who w, string what) { Say(_b[(int)w].name, what); }

        /// <summary>
        /// Horizontal length with y ignored, so (3, 10, 4) gives 5.
        /// </summary>
        private static float Flat(Vector3 d) { return Mathf.Sqrt(d.x * d.x + d.z * d.z); }

        private static Vector3 FlatV(Vector3 d) { d.y = 0f; return d; }

        /// <summary>
        /// Degrees measured from +z toward +x: (1,0,0) gives 90 and (0,0,-1) gives 180. Fwd is the
        /// inverse, so Fwd(90) is (1,0,0).
        /// </summary>
        private static float YawOf(Vector3 d) { return Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg; }

        private static Vector3 Fwd(float yaw)
        {
            float r = yaw * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(r), 0f, Mathf.Cos(r));
        }

        private static float Smooth(float x)
        {
            x = Mathf.Clamp01(x);
            // Smoothstep curve: 0.25 maps to 0.15625, 0.5 to 0.5, and inputs outside 0..1 are
            // clamped first.
            return x * x * (3f - 2f * x);
        }

        /// <summary>
        /// Treats a vector shorter than 0.001 as unset, so an all-zero mark counts as absent.
        /// </summary>
        private static bool Has(Vector3 v) { return v.sqrMagnitude > 1e-06f; }

        /// <summary>
        /// A bounds counts only when both x and z exceed 0.01; its height is not checked.
        /// </summary>
        private static bool Has(Bounds b) { return b.size.x > 0.01f && b.size.z > 0.01f; }

        private static bool InXZ(Bounds b, Vector3 p, float grow)
        {
            // Strict comparisons, with grow widening every side; a negative grow would shrink the
            // box.
            return p.x > b.min.x - grow && p.x < b.max.x + grow && p.z > b.min.z - grow && p.z < b.max.z + grow;
        }

        private static Vector3 ClampXZ(Bounds b, Vector3 p, float inset)
        {
            // The inset is capped at 90% of the half-extent so that min never passes max. A 2 m
            // wide box asked for 1.3 uses 0.9, leaving a 0.2 m band.
            float ix = Mathf.Min(inset, b.extents.x * 0.9f);
            float iz = Mathf.Min(inset, b.extents.z * 0.9f);
            p.x = Mathf.Clamp(p.x, b.min.x + ix, b.max.x - ix);
            p.z = Mathf.Clamp(p.z, b.min.z + iz, b.max.z - iz);
            return p;
        }

        private static Vector3 Him { get { return SwingZooCreatures.Him; } }

        private Vector3 HimFeet
        {
            get
            {
                // While the motor is missing, it is looked up again at most every 2 unscaled
                // seconds rather than on every read.
                if (_motor == null && Time.unscaledTime >= _motorAt)
                {
                    _motorAt = Time.unscaledTime + 2f;
                    _motor = FindFirstObjectByType<SwingPlayerMotor>();
                }
                // Without a motor, the feet are taken as 1.1 below Him.
                return _motor != null ? _motor.transform.position : Him - Vector3.up * 1.1f;
            }
        }

        private Vector3 HisHead() { return Him + Vector3.up * ApeStill; }

        private Vector3 HisVelocity
        {
            // Zero until a motor has been found.
            get { return _motor != null ? _motor.Velocity : Vector3.zero; }
        }

        private SwingZooBackHouse.Room Room(int i)
        {
            // Index 3 returns the fourth room even when Rooms is null; other indices are
            // bounds-checked and return null when out of range.
            if (_house == null) return null;
            if (i == 3) return _house.Fourth;
            if (_house.Rooms == null || i < 0 || i >= _house.Rooms.Length) return null;
            return _house.Rooms[i];
        }

        /// <summary>
        /// Sources are tried in a fixed order: the first catch whose floor lies under p, then a
        /// roof p stands on, then the house inside the wing footprint, and finally the city boxes.
        /// A cage floor therefore wins over a roof or the house below it.
        /// </summary>
        private float Ground(Vector3 p)
        {
            for (int i = 0; i < 3; i++)
            {
                SwingAnimalCatch g = _b[i].grab;
                float y;
                if (g != null && g.FloorUnder(p, out y)) return y;
            }
            for (int i = 0; i < _roofs.Count; i++)
            {
                Roof r = _roofs[i];
                // A roof counts while p is no more than 0.7 below its standing height and within
                // 0.25 of its footprint.
                if (p.y > r.stand.y - 0.7f && InXZ(r.over, p, 0.25f)) return r.stand.y;
            }
            if (_hasWing && _house != null && InXZ(_wing, p, CrocRestSink)) return _house.GroundAt(p);
            // The city lookup works in units scaled by U and probes from 1.5 above p; the result
            // is divided back out.
            return SwingCityBoxes.GroundHeightAt(p.x * U, p.z * U, (p.y + 1.5f) * U) / U;
        }

        private Vector3 G(Vector3 p)
        {
            // Probing from 0.5 above lets a point sunk slightly into the floor still find the
            // surface above it.
            p.y = Ground(new Vector3(p.x, p.y + 0.5f, p.z));
            return p;
        }

        private bool InPool(Vector3 p)
        {
            // A point counts as in the pool only inside the water's footprint where the floor lies
            // more than 0.3 below the water top, so a shallow rim counts as dry.
            return _poolOk && InXZ(_pool, p, 0f) && Ground(new Vector3(p.x, _waterY - 0.5f, p.z)) < _waterY - 0.3f;
        }

        /// <summary>
        /// Clamps p into the pen with the margin. For the three glass rooms it then pushes p inward
        /// until it is at least margin plus GlassSkin from the pane: a depth of 0.2 against a need
        /// of 0.5 moves it 0.3 inward. Room 3 gets the clamp only.
        /// </summary>
        private Vector3 InPen(int room, Vector3 p, float margin)
        {
            SwingZooBackHouse.Room r = Room(room);
            if (r == null || !Has(r.pen)) return p;
            p = ClampXZ(r.pen, p, margin);
            if (room < 3 && _pane[room].ok)
            {
                float depth = _pane[room].Depth(p);
                float need = margin + GlassSkin;
                if (depth < need) p += _pane[room].inward * (need - depth);
            }
            return p;
        }

        private Vector3 GlassFeet(int room, float back, float margin, float atHim, float lead)
        {
            SwingZooBackHouse.Room r = Room(room);
            Pane p = _pane[room];
            if (r == null) return Vector3.zero;
            if (!p.ok) return G(r.atGlass);
            // Blends between the room's glass mark (or the pane's middle) and where he will be
            // after lead seconds of flat velocity; atHim 0 ignores him and 1 follows him.
            float s = Mathf.Lerp(Has(r.atGlass) ? p.Along(r.atGlass) : p.len * 0.5f,
                p.Along(Him + FlatV(HisVelocity) * lead), atHim);
            // The end margin is capped at 45% of the pane length. On a 6 m pane asked for 4, m is
            // 2.7 and s stays between 2.7 and 3.3.
            float m = Mathf.Min(margin, p.len * 0.45f);
            s = Mathf.Clamp(s, m, p.len - m);
            // The result stands back from the glass by back plus GlassSkin and is dropped to the
            // ground.
            return G(p.At(s, back + GlassSkin, p.floor + 0.3f));
        }

        private Vector3 OnGlass(int room, Vector3 at, float up)
        {
            Pane p = _pane[room];
            if (!p.ok) return new Vector3(at.x, at.y + up, at.z);
            float y = p.floor + up;
            // The height is clamped into the pane band only when that band is taller than
            // ApeStill; otherwise floor plus up is used as is.
            if (p.y1 > p.y0 + ApeStill) y = Mathf.Clamp(y, p.y0 + 0.15f, p.y1 - 0.15f);
            // The point sits 0.04 off the pane plane, with its position along the pane clamped to
            // the pane's length.
            return p.At(Mathf.Clamp(p.Along(at), 0f, p.len), 0.04f, y);
        }

        private float FaceGlass(int room, Vector3 from)
        {
            Pane p = _pane[room];
            // With a pane, this is the yaw looking out through the glass, opposite inward.
            if (p.ok) return YawOf(-p.inward);
            SwingZooBackHouse.Room r = Room(room);
            // Without a pane it faces the glass mark, falling back to 180 when the mark is unset
            // or within 0.3 m horizontally.
            if (r == null || !Has(r.atGlass) || !(Flat(r.atGlass - from) > 0.3f)) return 180f;
            return YawOf(r.atGlass - from);
        }

        private void Layout()
        {
            SwingZooBackHouse h = _house;
            for (int i = 0; i < 3; i++)
            {
                SwingZooBackHouse.Room r = Room(i);
                Pane p = new Pane();
                if (r != null)
                {
                    Vector3 along = FlatV(r.glassB - r.glassA);
                    Vector3 inward = FlatV(r.inward);
                    // A pane is built only when the glass span is over 0.5 m horizontally;
                    // otherwise ok stays false and callers use the room marks directly.
                    if (along.magnitude > 0.5f)
                    {
                        p.a = r.glassA;
                        p.len = along.magnitude;
                        p.along = along / p.len;
                        // An inward shorter than 0.5 is rebuilt from up crossed with along, then
                        // flipped toward the pen centre. For along (1,0,0) the cross gives
                        // (0,0,-1), which becomes (0,0,1) when the pen lies at +z.
                        if (inward.sqrMagnitude < 0.25f)
                        {
                            inward = Vector3.Cross(Vector3.up, p.along);
                            if (Has(r.pen) && Vector3.Dot(inward, r.pen.center - r.glassA) < 0f) inward = -inward;
                        }
                        p.inward = inward.normalized;
                        p.y0 = r.glassY0;
                        p.y1 = r.glassY1;
                        // The floor is the bottom of the inside volume when that volume exists,
                        // else the height of glass end A.
                        p.floor = Has(r.inside) ? r.inside.min.y : r.glassA.y;
                        p.ok = true;
                    }
                }
                _pane[i] = p;
            }

            // the wing's footprint — inside it the house itself answers where the ground is.
            _hasWing = false;
            _wing = new Bounds();
            // Empty bounds are skipped so that a default zero-size box never pulls the footprint
            // out to the origin; the first real box seeds it.
            void Grow(Bounds k)
            {
                if (!Has(k)) return;
                if (!_hasWing) { _wing = k; _hasWing = true; }
                else _wing.Encapsulate(k);
            }
            // This loop includes the fourth room as well as the three glass rooms.
            for (int i = 0; i < 4; i++)
            {
                SwingZooBackHouse.Room r = Room(i);
                if (r != null) { Grow(r.inside); Grow(r.pen); }
            }
            // h is dereferenced here without a check, which depends on Build having already
            // refused a null house.
            Grow(h.Yard);

            SwingZooBackHouse.Room pr = Room(2);
            // The pool comes only from room 2's water, and the water level is the top of that
            // bounds.
            _poolOk = pr != null && Has(pr.water);
            _pool = _poolOk ? pr.water : new Bounds();
            _waterY = _poolOk ? pr.water.max.y : 0f;

            // These run after the panes, footprint and pool fields have been set.
            LayoutRoofs();
            LayoutWalk();
            LayoutHunt();
        }

        // ——— build / teardown ———
        public static SwingStoryZooBeasts Make(SwingZooBackHouse house, Transform parent)
        {
            // When It is already set, it is returned as it stands; its house is replaced only when
            // a non-null one is passed.
            if (It != null)
            {
                if (house != null) It._house = house;
                return It;
            }
            GameObject o = new GameObject("Zoo delivery · the animals~nomerge");
            // Parenting keeps the world pose.
            if (parent != null) o.transform.SetParent(parent, true);
            SwingStoryZooBeasts s = o.AddComponent<SwingStoryZooBeasts>();
            s._house = house;
            It = s;
            s.Build(false);              // the level's pipeline brings it up at its own beat
            return s;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh() { It = null; _lumpMat = null; }

        private void Awake()
        {
            // Each delegate is created once so that the same instance can later be removed;
            // StrikeCat removes _lionDown with -=, which only works when this exact instance was
            // added.
            _ground = Ground;
            _lookHim = () => HisHead();
            _lookLionSlab = () => _lionSlab;
            _lookLionessSlab = () => _lionessSlab;
            _keepCrocPen = p => InPen(2, p, 0.35f);
            _keepCrocDry = p => Dry(p) ? p : (_croc != null ? _croc.pos : p);
            _keepSwim = p => _poolOk ? ClampXZ(_pool, p, 0.3f) : p;
            _lionLanded = LionLanded;
            _lionPounced = LionPounced;
            _apeLanded = ApeLanded;
            _monkeyLanded = MonkeyLanded;
            _lionDown = c => Killed(Who.Lion);
            _apeDied = p => Killed(Who.Silverback);
            _crocLimpFn = CrocLimp;
            _crocDiedFn = (g, his) => Killed(Who.Crocodile);
            _lionGotHim = LionGotHim;
            _crocGotHim = CrocGotHim;
            _apeGotHim = ApeGotHim;
            _lionPouncing = () => _lion != null && _lionSt == LionSt.Pounce;
            _crocLunging = () => _croc != null && _croc.root != null && _crocSt == CrocSt.HuntLunge;
            _apeBlowing = () => _ape != null && _ape.root != null && _apeSt == ApeSt.Blow;
            _crocJaws = CrocJawsNow;
            for (int i = 0; i < 3; i++)
            {
                Book k = _b[i];
                // k is declared inside the loop body, so each closure captures its own record
                // rather than the last one.
                k.where = () => k.body != null && !k.body.Gone ? k.body.Middle : Vector3.zero;
            }
            HuntAwake();
        }

        private void OnDestroy() { Clear(); if (It == this) It = null; }

        public void Strike()
        {
            // The Unity null check also catches an object that has already been destroyed.
            if (!this) return;
            Clear();
            if (It == this) It = null;
            Destroy(gameObject);
        }

        private void Clear()
        {
            // Drops all three records, cages included, and leaves the records themselves in place
            // for reuse.
            for (int i = 0; i < 3; i++) Drop(_b[i], true);
            StrikeCat(ref _lion);
            StrikeCat(ref _lioness);
            StrikeApe(ref _ape);
            StrikeApe(ref _monkey);
            StrikeRig(ref _croc);
            StrikeRig(ref _swim);
            _crocEyeL = _crocEyeR = null;
            ClearThrown();
            _crocBite = null;
            _apeBlowW = null;
            _built = false;
            _released = false;
            _threat = 0f;
        }

        private void Drop(Book k, bool cageToo)
        {
            // The mark is reported to the loose-animal list before it is cleared.
            if (k.mark != null) SwingLooseAnimals.Caught(k.mark);
            if (k.grab != null)
            {
                // With cageToo false, a grab that has already caught its animal survives, and the
                // caught flag is kept as well.
                if (cageToo || !k.grab.Caught) { k.grab.Strike(); k.grab = null; }
            }
            if (cageToo) k.caught = false;
            k.body = null;
            k.mark = null;
            k.released = false;
            k.dead = k.limp = k.charging = false;
            k.darts = 0;
            k.outAt = -1f;
            k.hasAt = false;
            k.closing = 0f;
        }

        private void StrikeCat(ref SwingBigCat c)
        {
            if (c != null)
            {
                SwingContact.CloseAll(c.transform);
                // The lioness goes through this too, where removing a delegate that was never
                // added does nothing.
                c.onDown -= _lionDown;
                c.Strike();
            }
            c = null;
        }

        private static void StrikeApe(ref SwingPrimate p)
        {
            if (p != null)
            {
                if (p.root != null) SwingContact.CloseAll(p.root);
                // onDied is cleared before Free so that freeing the primate cannot call Killed.
                p.onDied = null;
                p.Free();
            }
            p = null;
        }

        private static void StrikeRig(ref SwingReptileRig r)
        {
            if (r != null)
            {
                if (r.root != null)
                {
                    SwingContact.CloseAll(r.root);
                    // The root is handed to the replay as a ghost before the rig is destroyed.
                    SwingReplay.Ghost(r.root.gameObject);
                }
                if (r.body != null) { r.body.OnLimp = null; r.body.OnDied = null; }
                r.Destroy();
            }
            r = null;
        }

        private bool Build(bool now)
        {
            if (_built) return true;
            SwingZooBackHouse h = _house;
            // Refuses until three non-null rooms exist and at least one of them has a lair mark.
            if (h == null || h.Rooms == null || h.Rooms.Length < 3) return false;
            for (int i = 0; i < 3; i++) if (h.Rooms[i] == null) return false;
            // the pens mark the lairs — without them the wing has no answer yet
            if (!Has(h.Rooms[0].lair) && !Has(h.Rooms[1].lair) && !Has(h.Rooms[2].lair)) return false;

            Layout();
            // When the build is not forced and the lion's lair is within 70 m (compared squared,
            // as 4900), it refuses while any lair spot is already in view, so the animals never
            // appear on camera. Layout still reruns on each refused attempt.
            if (!now && (LionLair - Him).sqrMagnitude < 70f * 70f)
            {
                SwingZooBackHouse.Room yd = Room(3);
                if (SeenAt(LionLair) || SeenAt(ApeTop) || SeenAt(CrocRest + Vector3.up * _waterY)
                    || (yd != null && Has(yd.lair) && SeenAt(yd.lair))) return false;
            }
            Say("the beasts", string.Format("the wing read: panes {0}{1}{2}, {3} roofs, pool {4}, footprint {5}; {6}",
                _pane[0].ok ? 1 : 0, _pane[1].ok ? 1 : 0, _pane[2].ok ? 1 : 0, _roofs.Count,
                _poolOk ? "yes" : "no",
                _hasWing ? string.Format("({0:0}, {1:0}) to ({2:0}, {3:0})", _wing.min.x, _wing.min.z, _wing.max.x, _wing.max.z) : "unknown",
                HuntPlan()));
            // Voices is called before the creatures are made.
            SwingZooCreatures.Voices();
            MakeAll();
            _built = true;
            // A fresh build always starts at stage 0.
            Stage(0);
            Say("the beasts", string.Format("made in their lairs{0}: the lion {1}, the silverback {2}, the crocodile {3}, he {4:0} m off",
                now ? " (now: a beat was asked before they were)" : "",
                At(_lion != null ? _lion.Feet : Vector3.zero), At(_apeFeet), At(_croc != null ? _croc.pos : Vector3.zero),
                Flat(Him - (_hasWing ? _wing.center : Him))));
            return true;
        }

        private static string At(Vector3 p) { return string.Format("({0:0.0}, {1:0.0}, {2:0.0})", p.x, p.y, p.z); }

        // the cameraman's question: is this place in the wing in view already.
        private static bool SeenAt(Vector3 feet)
        {
            // The box is 3.6 m square, centred 0.9 above the feet, and LionRunLead tall.
            Bounds b = new Bounds(feet + Vector3.up * 0.9f, new Vector3(3.6f, LionRunLead, 3.6f));
            return SwingJobUnseen.Seen(b, null);
        }

        private bool Ready(string beat)
        {
            if (_built) return true;
            // A beat forces the build, skipping the in-view check, because it cannot wait for one.
            if (Build(true)) return true;
            Say("the beasts", beat + " asked, but the wing's marks aren't laid: nothing to play it");
            return false;
        }

        private void MakeAll()
        {
            // Each creature starts in its lair facing its own glass.
            MakeLion(LionLair, FaceGlass(0, LionLair));
            MakeApe(ApeTop, FaceGlass(1, ApeTop));
            MakeCroc(CrocRest, FaceGlass(2, CrocRest));
            MakeSwimmer();
            MakeMonkey();
            MakeLioness();
        }

        private void Need(Book k)
        {
            if (k.body == null) return;
            // The need is 0 when DartsBySpec is off.
            SwingSedation.Need(k.body, DartsBySpec ? DartsOf((int)k.who) : 0f);
        }

        private static float DartsOf(int i)
        {
            float d = Darts[i];
            if (i == 1)
                d = Mathf.Max(1f, Mathf.Round(d * Mathf.Pow(2.744f, Mathf.Clamp(SwingSedation.DartPow, 0.05f, 1f))));
            return d;
        }

        private void MakeLion(Vector3 at, float yaw)
        {
            // Any earlier lion is struck first, and the record and state are reset so a rebuilt
            // lion starts clean.
            StrikeCat(ref _lion);
            _lion = SwingBigCat.Make(SwingBigCat.Kind.Lion, transform, at, yaw, LionSeed);
            _lion.onDown += _lionDown;
            _lion.LookAt(_lookHim);
            Book k = _b[0];
            k.body = _lion.Gore;
            k.mark = _lion.transform;
            k.dead = k.limp = false;
            k.darts = 0;
            Need(k);
            _lionSt = LionSt.None;
            _lionT = 0f;
            _lionFedAt = false;
            _lionReHits = 0;
        }

        private void MakeLioness()
        {
            StrikeCat(ref _lioness);
            SwingZooBackHouse.Room r = Room(3);
            // The lioness exists only when the fourth room has a lair. She stands 1.3 m inside her
            // pen and faces the feed when it is more than 0.5 m away, otherwise yaw 0. She has no
            // record in the three-animal set.
            if (r == null || !Has(r.lair)) return;
            Vector3 at = G(InPen(3, r.lair, 1.3f));
            _lioness = SwingBigCat.Make(SwingBigCat.Kind.Lioness, transform, at,
                Has(r.feed) && Flat(r.feed - at) > 0.5f ? YawOf(r.feed - at) : 0f, LionessSeed);
            _lionessSt = 0;
        }

        private void MakeApe(Vector3 at, float yaw)
        {
            // Every pose and gait field is reset along with the primate, and Drive places it at
            // the lair.
            StrikeApe(ref _ape);
            _ape = SwingPrimate.Make(transform, SwingPrimateBody.Kind.Gorilla, 0, ApeSize, 1f, ApeSeed,
                "the zoo's silverback", null, at, yaw);
            _ape.male = true;
            _ape.knuckles = true;
            _ape.onDied = _apeDied;
            if (_ape.Body != null)
            {
                _ape.Body.GroundAt = _ground;
                _ape.Body.corpseStays = true;
            }
            _apeFeet = at;
            _apeYaw = yaw;
            _apeSpeed = 0f;
            _apeLeaping = false;
            _apeRear = _apeRearTo = 0f;
            _apeRearV = 0f;
            _apeCrouch = 0f;
            _apePitch = 0f;
            _apeFL = _apeFR = null;
            _apeOpenL = _apeOpenR = 0f;
            _apeLook = null;
            _apeEats = false;
            _ape.Drive(at, yaw);
            Book k = _b[1];
            k.body = _ape.Body;
            k.mark = _ape.root;
            k.dead = k.limp = false;
            k.darts = 0;
            Need(k);
            _apeSt = ApeSt.None;
            _apeT = 0f;
            _apeReHits = 0;
        }

        private void MakeCroc(Vector3 at, float yaw)
        {
            StrikeRig(ref _croc);
            _croc = new SwingReptileRig(SwingReptileRig.SpecOf(SwingReptileRig.Kind.Crocodile),
                transform, at, yaw, CrocSeed);
            _croc.groundAt = _ground;
            _croc.liftTo = 0f;
            _croc.keep = _keepCrocPen;
            SwingReplay.KeepRig(_croc.root, null);
            SwingGoreBody g = _croc.MakeBody("the zoo's crocodile", NotInAFilm);
            g.corpseStays = true;
            g.OnLimp = _crocLimpFn;
            g.OnDied = _crocDiedFn;
            // The eyes are found by child name; when the head or an eye is missing, the transforms
            // stay null and RigEyes returns false.
            Transform head = _croc.root.Find("Head");
            _crocEyeL = head != null ? head.Find("Eye L") : null;
            _crocEyeR = head != null ? head.Find("Eye R") : null;
            Book k = _b[2];
            k.body = g;
            k.mark = _croc.root;
            k.dead = k.limp = false;
            k.darts = 0;
            Need(k);
            _crocSt = CrocSt.None;
            _crocT = 0f;
            _crocHeadK = -1;
            _crocHold = at;
            _crocReHits = 0;
            _crocThrashHit = false;
        }

        private void MakeSwimmer()
        {
            StrikeRig(ref _swim);
            SwingZooBackHouse.Room r = Room(2);
            _swimSt = SwimSt.None;
            _swimPassed = false;
            // A swimmer needs both swim points, at least 2 m apart horizontally; without them,
            // _swimPassed is set and no rig is made.
            if (r == null || !Has(r.swimA) || !Has(r.swimB) || Flat(r.swimB - r.swimA) < 2f)
            {
                _swimPassed = true;
                return;
            }
            _swim = new SwingReptileRig(SwingReptileRig.SpecOf(SwingReptileRig.Kind.Crocodile),
                transform, r.swimA, YawOf(r.swimB - r.swimA), SwimSeed);
            _swim.groundAt = _ground;
            _swim.liftTo = 0f;
            _swim.keep = _keepSwim;
            SwingReplay.KeepRig(_swim.root, null);
            // The swimmer is made hidden.
            _swim.Show(false);
        }

        private void MakeMonkey()
        {
            StrikeApe(ref _monkey);
            _monkeySt = MonkeySt.None;
            _monkeyZapped = null;
            Vector3[] w = _house != null ? _house.MonkeyWay : null;
            // A monkey needs at least two way points. It starts 0.7 along _outDir and 1.3 below
            // the first point, facing the second, and is made hidden.
            if (w == null || w.Length < 2) return;
            Vector3 at = w[0] + _outDir * 0.7f - Vector3.up * 1.3f;
            _monkey = SwingPrimate.Make(transform, SwingPrimateBody.Kind.Macaque, 0, MonkeySize, 1f,
                MonkeySeed, "the zoo delivery's monkey", null, at, YawOf(w[1] - w[0]));
            _monkey.male = true;
            if (_monkey.Body != null) _monkey.Body.GroundAt = _ground;
            _monkeyFeet = at;
            _monkey.Show(false);
        }

        // ——— inspector / validator ———
        public void Again(int stage)
        {
            // Stage is clamped to 0..2. Stage 2 on a built wing only reruns the hunt and clears
            // nothing.
            stage = Mathf.Clamp(stage, 0, 2);
            if (stage == 2 && _built) { AgainHunt(); return; }
            // Every other case clears everything and forces a rebuild; stage 2 then also releases
            // the animals.
            Clear();
            if (!Build(true))
            {
                Say("the beasts", string.Format("again from stage {0} asked, but the wing's marks aren't laid", stage));
                return;
            }
            Stage(stage);
            if (stage == 2) Release();
            Say("the beasts", string.Format("again from stage {0}: {1}", stage,
                stage == 1 ? "the feeding, the walk's events over" : stage == 0 ? "the walk, all in their lairs" : "the hunt"));
        }

        private void Stage(int stage)
        {
            _stage = stage;
            _released = false;
            _threat = 0f;
            // From stage 1 on, all three start scared; at stage 0, none are.
            for (int i = 0; i < 3; i++) _scared[i] = stage >= 1;
            WalkStage(stage);
        }
    }
}
