/*
 * Builds a snake from a shared skinned tube mesh and N bone transforms, and animates it by moving
 * one head point, _head. Each frame the head either crawls toward a goal or is placed by its owner
 * through Drive or DriveOn, and is then snapped to the ground through GroundUnder. Update pushes
 * the head onto the front of _trail, and Lay spaces the bones by arc length along that trail. Lay
 * also blends the front of the body into a coil while wrapping, and adds the strike lunge,
 * undulation, flinch sway and a travelling bulge. Strike and Wrap run timers in Update that fire
 * their callbacks once, and Update does nothing while Dead or while the attached body is Limp.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// A snake: a chain of bones laid along the trail its head leaves. It crawls to a goal or is
    /// driven by its owner, strikes (wind-up, strike, recoil, rest), coils round a point, and
    /// wears a ragdoll body from SwingSnakeBody.
    public sealed class SwingSnake : MonoBehaviour
    {
        public enum Look { Diamondback, Mamba, Python }

        /// <summary>
        /// The bone count; the mesh weights and bindposes in MeshFor are built for exactly this
        /// many bones.
        /// </summary>
        const int N = 24;
        /// <summary>
        /// GroundUnder multiplies positions by this factor before asking SwingCityBoxes, and
        /// divides the height it returns by it.
        /// </summary>
        const float U = 6.76f;
        /// <summary>
        /// One mesh per look, shared by every snake and kept until Fresh clears it.
        /// </summary>
        static readonly Dictionary<Look, Mesh> _meshes = new Dictionary<Look, Mesh>();

        /// Ground override (point, height searched from) for places like tanks; NaN falls through.
        public static Func<Vector3, float, float> GroundHook;

        /// <summary>
        /// Runs at subsystem registration, before any scene loads, so a cached mesh or hook from an
        /// earlier run is not reused.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh() { _meshes.Clear(); GroundHook = null; }

        /// <summary>
        /// The hook is asked first, and any non-NaN answer wins. Otherwise the city is asked in its
        /// own scale, searching from one unit above `from`; e.g. p (2,0,3) and from 0.5 query x
        /// 13.52, z 20.28, from 10.14, and the answer is divided by 6.76.
        /// </summary>
        public static float GroundUnder(Vector3 p, float from)
        {
            if (GroundHook != null)
            {
                float y = GroundHook(p, from);
                if (!float.IsNaN(y)) return y;
            }
            return SwingCityBoxes.GroundHeightAt(p.x * U, p.z * U, (from + 1f) * U) / U;
        }

        /// A body length for the look from a 0..1 draw.
        public static float LengthFor(Look look, float r)
        {
            // Out-of-range draws are clamped, so every look has a fixed span: Mamba 2–3,
            // Diamondback 1–1.8, Python 3–5.5 (r 0.5 gives a Mamba of 2.5).
            r = Mathf.Clamp01(r);
            switch (look)
            {
                case Look.Mamba: return Mathf.Lerp(2f, 3f, r);
                case Look.Diamondback: return Mathf.Lerp(1f, 1.8f, r);
                default: return Mathf.Lerp(3f, 5.5f, r);
            }
        }

        /// <summary>
        /// True only after MeshFor has built that look; Warm builds it ahead of the first Make.
        /// </summary>
        public static bool Ready(Look look) => _meshes.ContainsKey(look);
        public static void Warm(Look look) { MeshFor(look); }

        /// <summary>
        /// The tube radius as a share of the unit-length mesh, so the real radius is this times
        /// Length.
        /// </summary>
        static float Girth(Look look) => look == Look.Python ? 0.03f : look == Look.Mamba ? 0.014f : 0.022f;

        /// A unit-length tube (head at z 0, tail at z -1), each ring skinned to its nearest two bones.
        static Mesh MeshFor(Look look)
        {
            if (_meshes.TryGetValue(look, out Mesh m)) return m;
            const int rings = 60, sides = 10;
            var v = new List<Vector3>(); var bw = new List<BoneWeight>(); var tri = new List<int>();
            float g = Girth(look);
            for (int r = 0; r <= rings; r++)
            {
                float s = r / (float)rings;
                // The radius profile along the body: a narrow snout widening over the first 4%, a
                // neck reaching full girth by 12%, full girth to 72%, then a taper to 8% at the
                // tail tip.
                float rad = g * (s < 0.04f ? Mathf.Lerp(0.45f, 0.85f, s / 0.04f) : s < 0.12f ? Mathf.Lerp(0.75f, 1f, (s - 0.04f) / 0.08f)
                    : s < 0.72f ? 1f : Mathf.Lerp(1f, 0.08f, (s - 0.72f) / 0.28f));
                // Each ring is shared between two neighbouring bones. At s 0.5, bf is 11.5, so
                // bones 11 and 12 weigh half each. At s 1, b0 is clamped to 22 and w1 is 1, so the
                // tip follows bone 23 only.
                float bf = s * (N - 1);
                int b0 = Mathf.Min(N - 2, Mathf.FloorToInt(bf));
                float w1 = Mathf.Clamp01(bf - b0);
                for (int k = 0; k < sides; k++)
                {
                    float a = k * Mathf.PI * 2f / sides;
                    // The cross-section's lowest point sits at y 0 and its top at 1.6 × rad, so
                    // the belly rests on the bone line.
                    v.Add(new Vector3(Mathf.Cos(a) * rad, (Mathf.Sin(a) * 0.8f + 0.8f) * rad, -s));
                    bw.Add(new BoneWeight { boneIndex0 = b0, weight0 = 1f - w1, boneIndex1 = b0 + 1, weight1 = w1 });
                }
            }
            for (int r = 0; r < rings; r++)
                for (int k = 0; k < sides; k++)
                {
                    // Two triangles join side k of ring r to ring r+1, and the modulo closes the
                    // tube round its last side.
                    int a = r * sides + k, b = r * sides + (k + 1) % sides, c = a + sides, d = b + sides;
                    tri.Add(a); tri.Add(c); tri.Add(b); tri.Add(b); tri.Add(c); tri.Add(d);
                }
            var bind = new Matrix4x4[N];
            // Bone i rests at z −i/(N−1) down the unit tube, and each bindpose is the inverse of
            // that rest placement.
            for (int i = 0; i < N; i++) bind[i] = Matrix4x4.Translate(new Vector3(0f, 0f, i / (N - 1f)));
            m = new Mesh { name = "Snake " + look };
            m.SetVertices(v);
            m.SetTriangles(tri, 0);
            m.boneWeights = bw.ToArray();
            m.bindposes = bind;
            m.RecalculateNormals();
            m.RecalculateBounds();
            _meshes[look] = m;
            return m;
        }

        /// Builds a snake of the look and length, head at `at`, facing yaw.
        public static SwingSnake Make(Transform parent, Look look, float len, Vector3 at, float yaw, int seed)
        {
            var go = new GameObject("Snake (" + look + ")");
            go.transform.SetParent(parent, false);
            var s = go.AddComponent<SwingSnake>();
            // Lengths below 0.3 are raised to 0.3.
            s.Build(look, Mathf.Max(0.3f, len), at, yaw, seed);
            return s;
        }

        Look _look;
        /// <summary>
        /// _size scales _len into Length; _t is the running time that drives the undulation wave.
        /// </summary>
        float _len, _size = 1f, _yaw, _t;
        System.Random _rng;
        readonly Transform[] _bones = new Transform[N];
        /// <summary>
        /// The head's path, newest point first; Lay walks it from index 0 to place bones by
        /// distance.
        /// </summary>
        readonly List<Vector3> _trail = new List<Vector3>();
        /// <summary>
        /// _lunge is how far the drawn head sits from _head during a strike; _up is the surface
        /// normal used for sway and bone roll.
        /// </summary>
        Vector3 _lunge, _head, _up = Vector3.up, _goal, _aim, _wrapAt;
        bool _hasGoal, _fast, _driven, _air;
        /// <summary>
        /// A damped spring: _flinch is the sideways offset, _flinchV its velocity.
        /// </summary>
        float _flinch, _flinchV;
        int _stage;
        float _stageT, _wind;
        Action _onBite, _onCrush;
        /// <summary>
        /// _wrapT is −1 when not wrapping; otherwise it counts up toward _wrapFor.
        /// </summary>
        float _wrapT = -1f, _wrapFor, _wrapTight;
        /// <summary>
        /// _bulgeT is −1 when there is no bulge; otherwise it counts up toward _bulgeFor.
        /// </summary>
        float _bulgeT = -1f, _bulgeFor, _bulgeSize;

        public SwingGoreBody Body { get; private set; }
        public bool Dead { get; private set; }
        public bool Driven => _driven;
        public bool Glide { get; set; }
        public bool Wrapping => _wrapT >= 0f;
        public bool WrapCrushed => Wrapping && _wrapT >= _wrapFor;
        /// 0 none, 1 wind-up, 2 strike, 3 recoil, 4 rest.
        public int StrikeStage => _stage;
        /// <summary>
        /// Rest (stage 4) does not count as busy, so a new Strike or Wrap may begin during rest.
        /// </summary>
        public bool Busy => (_stage >= 1 && _stage <= 3) || Wrapping;
        public bool Arrived => !_hasGoal;
        public float Length => _len * _size;
        /// <summary>
        /// The strike reach, 35% of the body length; Update clamps the strike vector to it.
        /// </summary>
        public float Reach => 0.35f * Length;
        public Vector3 Head => _bones[0] != null ? _bones[0].position : _head;
        public Vector3 Snout => Head + (_bones[0] != null ? _bones[0].forward : Vector3.forward) * (0.03f * Length);
        public float Size
        {
            get => _size;
            // Because the mesh is one unit long, scaling the object by Length stretches it to the
            // full body.
            set { _size = Mathf.Max(0.001f, value); transform.localScale = Vector3.one * Length; }
        }

        void Build(Look look, float len, Vector3 at, float yaw, int seed)
        {
            _look = look; _len = len; _yaw = yaw; _head = at;
            _rng = new System.Random(seed);
            for (int i = 0; i < N; i++)
            {
                _bones[i] = new GameObject(i == 0 ? "head" : "bone " + i).transform;
                _bones[i].SetParent(transform, false);
            }
            var skin = new GameObject("Skin").AddComponent<SkinnedMeshRenderer>();
            skin.transform.SetParent(transform, false);
            skin.sharedMesh = MeshFor(look);
            skin.bones = _bones;
            // The middle bone is the root, and bounds are refreshed every frame so the moving
            // bones are not culled.
            skin.rootBone = _bones[N / 2];
            skin.updateWhenOffscreen = true;
            var coat = look == Look.Mamba ? new Color(.33f, .34f, .29f) : look == Look.Diamondback ? new Color(.50f, .45f, .35f) : new Color(.58f, .46f, .30f);
            // Each snake gets its own material instance in its look's coat colour.
            skin.sharedMaterial = new Material(Shader.Find("Standard")) { color = coat };
            // The trail starts as a straight line behind the head.
            Vector3 back = Quaternion.Euler(0f, yaw, 0f) * Vector3.back;
            // Uses len and not Length because _size is still 1 here.
            _trail.Add(at); _trail.Add(at + back * len);
            transform.position = at;
            transform.localScale = Vector3.one * Length;
            Lay();
            // Mass grows with length squared; e.g. a Python of length 2 weighs 6·4·1.6 = 38.4.
            float kg = 6f * len * len * (look == Look.Python ? 1.6f : 0.5f);
            // The predicate lets the body check whether the snake is still alive.
            Body = SwingSnakeBody.Attach(this, _bones, N, look, len, kg, () => !Dead);
        }

        public void GoTo(Vector3 at, bool fast) { _goal = at; _hasGoal = true; _fast = fast; }
        public void Stop() { _hasGoal = false; }
        public void Face(float yaw) { _yaw = yaw; }
        public void Flinch(float side, float k) { _flinchV += side * 5f * k; }
        public void Bulge(float size, float seconds) { _bulgeT = 0f; _bulgeSize = size; _bulgeFor = Mathf.Max(0.1f, seconds); }

        public void Drive(Vector3 at, Vector3 vel, bool air = false)
        {
            // Heading follows the velocity only when its horizontal speed exceeds 0.01, so near
            // standstill the yaw holds.
            _driven = true; _air = air; _up = Vector3.up;
            Vector3 flat = vel; flat.y = 0f;
            if (flat.sqrMagnitude > 1e-4f) _yaw = Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg;
            _head = at;
        }

        public void DriveOn(Vector3 point, Vector3 vel, Vector3 normal)
        {
            _driven = true; _air = false;
            _up = normal.sqrMagnitude > 1e-6f ? normal.normalized : Vector3.up;
            Vector3 along = Vector3.ProjectOnPlane(vel, _up);
            if (along.sqrMagnitude > 1e-4f) _yaw = Mathf.Atan2(along.x, along.z) * Mathf.Rad2Deg;
            // Lifts the head off the surface along the normal by one tube radius, Girth × Length.
            _head = point + _up * (Girth(_look) * Length);
        }

        public void Undrive() { _driven = false; _up = Vector3.up; }

        /// Starts a strike at aim after a wind-up; false if busy or dead.
        public bool Strike(Vector3 aim, Action onBite, float windUp = 0.15f)
        {
            if (Dead || Busy) return false;
            // The wind-up is at least 0.02 s, which keeps the stage 1 divide in Update finite.
            _aim = aim; _onBite = onBite; _wind = Mathf.Max(0.02f, windUp);
            _stage = 1; _stageT = 0f;
            SwingSfx.Animal("snake_hiss_short", Head, 1f, 10f);
            return true;
        }

        /// The radius of a coil made with this share of the body, wound twice.
        public float WrapTight(float share) => Mathf.Clamp01(share) * Length / (4f * Mathf.PI);

        /// Coils round aim at the given radius over `time`; onCrush is called when closed.
        public bool Wrap(Vector3 aim, float tight, float time, Action onCrush)
        {
            if (Dead || Busy) return false;
            // The coil closes in 60% of `time`, and never in under 0.1 s. Any crawl goal is
            // dropped.
            _wrapAt = aim; _wrapTight = Mathf.Max(0.05f, tight); _wrapFor = Mathf.Max(0.1f, 0.6f * time);
            _wrapT = 0f; _onCrush = onCrush; _hasGoal = false;
            return true;
        }

        public void Unwrap() { _wrapT = -1f; _onCrush = null; }

        public void Kill()
        {
            if (Dead) return;
            // Setting Dead makes Update return early, so the bones stay where they were last laid.
            Dead = true; _hasGoal = false; _stage = 0; _wrapT = -1f; _driven = false;
            Debug.Log("[SWING] snake · " + _look + " killed");
        }

        public void PutAway() { SwingUnseen.PutAway(gameObject, null); }

        public void Gone()
        {
            Body?.Dispose();
            Body = null;
            // The check uses Unity's null test, so a second call after destruction does nothing.
            if (this != null) Destroy(gameObject);
        }

        void Update()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f || Dead || (Body != null && Body.Limp)) return;
            _t += dt;
            float L = Length;
            Vector3 fwd = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;
            if (!_driven && _hasGoal && !Wrapping && _stage == 0)
            {
                Vector3 to = _goal - _head; to.y = 0f;
                float d = to.magnitude;
                // Counts as arrived within 5% of the length plus 0.05, measured flat.
                if (d < 0.05f * L + 0.05f) _hasGoal = false;
                else
                {
                    // Turns at most 120°/s. The step scales with √L and is capped at the remaining
                    // distance, so it never overshoots; a fast snake of length 4 covers 1 unit/s.
                    _yaw = Mathf.MoveTowardsAngle(_yaw, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg, 120f * dt);
                    fwd = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;
                    _head += fwd * Mathf.Min(d, (_fast ? 0.5f : 0.18f) * Mathf.Sqrt(L) * dt);
                }
            }
            // Searches for ground from half a unit above the head.
            if (!_driven && !Glide) _head.y = GroundUnder(_head, _head.y + 0.5f);
            // the strike: the head is drawn back, thrown to the aim, then drawn home
            Vector3 headAt = _head;
            if (_stage > 0)
            {
                _stageT += dt;
                Vector3 to = Vector3.ClampMagnitude(_aim - _head, Reach);
                // Stage durations, indexed by stage; stage 2 lasts 0.12 s, recoil 0.35 s and rest
                // 0.3 s.
                float[] len = { 0f, _wind, 0.12f, 0.35f, 0.3f };
                // Wind-up draws the head back by up to 10% of Reach and raises it by 10% along
                // _up. The strike then runs out to the aim, and recoil returns the head over the
                // recoil time.
                if (_stage == 1) headAt = _head - to.normalized * (0.1f * Reach * Mathf.Clamp01(_stageT / _wind)) + _up * 0.1f * Reach;
                else if (_stage == 2) headAt = _head + to * Mathf.Clamp01(_stageT / len[2]);
                else if (_stage == 3) headAt = _head + to * (1f - Mathf.Clamp01(_stageT / len[3]));
                // The bite fires when stage 2 ends, at full extension, and the callback is cleared
                // so it runs once. After rest, the stage returns to 0.
                if (_stageT >= len[_stage])
                {
                    if (_stage == 2) { SwingSfx.Animal("snake_bite", headAt, 1f, 12f); _onBite?.Invoke(); _onBite = null; }
                    _stageT = 0f;
                    _stage = _stage >= 4 ? 0 : _stage + 1;
                }
            }
            if (Wrapping)
            {
                _wrapT += dt;
                // The callback is taken out of the field before it is called, so it fires once
                // however long the wrap lasts.
                if (_wrapT >= _wrapFor && _onCrush != null) { var c = _onCrush; _onCrush = null; c(); }
            }
            // The bulge travels head to tail as _bulgeT/_bulgeFor goes from 0 to 1, then switches
            // off.
            if (_bulgeT >= 0f && (_bulgeT += dt) > _bulgeFor) _bulgeT = -1f;
            // Spring with stiffness 60 and damping 8; Flinch kicks its velocity, and the offset
            // rings out back to zero.
            _flinchV -= (_flinch * 60f + _flinchV * 8f) * dt; _flinch += _flinchV * dt;
            // The trail keeps the head's path; points closer than 2% of the length are merged.
            _lunge = headAt - _head;
            // For length 4, a new point is inserted only once the head is 0.08 from the newest
            // one; otherwise the newest point just moves.
            if ((_head - _trail[0]).sqrMagnitude > (0.02f * L) * (0.02f * L)) _trail.Insert(0, _head);
            else _trail[0] = _head;
            Lay();
        }

        /// Lays the bones along the trail (or round the coil), undulating as it moves.
        void Lay()
        {
            float L = Length;
            transform.position = _trail[0];
            // The root sits at the head with no rotation, and every bone is then placed in world
            // space.
            transform.rotation = Quaternion.identity;
            // seg and used carry over from bone to bone, so the trail is walked once, front to
            // back, as `want` grows.
            float used = 0f; int seg = 0;
            Vector3 prev = _trail[0];
            for (int i = 0; i < N; i++)
            {
                float s = i / (N - 1f), want = s * L;
                Vector3 p;
                if (Wrapping)
                {
                    // the front share winds twice round the aim, tightening as the coil closes
                    float k = Mathf.Clamp01(_wrapT / _wrapFor), share = 0.6f;
                    // The front 60% of the body makes two full turns (angle 4π at s 0.6). The
                    // radius shrinks from 1.6× to 1× the set radius, and the coil rises 0.08 L up
                    // its height.
                    float a = s / share * Mathf.PI * 4f, r = _wrapTight * Mathf.Lerp(1.6f, 1f, k);
                    Vector3 coil = _wrapAt + new Vector3(Mathf.Cos(a) * r, s / share * 0.08f * L, Mathf.Sin(a) * r);
                    // Bones in the front share slide from the trail onto the coil as k goes from 0
                    // to 1; the rest stay on the trail.
                    p = s <= share ? Vector3.Lerp(TrailAt(want, ref seg, ref used), coil, k) : TrailAt(want, ref seg, ref used);
                }
                else p = TrailAt(want, ref seg, ref used);
                // The head aims from a point 3% back along the trail; every other bone aims at the
                // bone before it.
                Vector3 dir = i == 0 ? (p - TrailPoint(0.03f * L)) : (prev - p);
                Vector3 side = Vector3.Cross(_up, dir.sqrMagnitude > 1e-8f ? dir.normalized : Vector3.forward);
                // Sway runs only while moving and not gliding, and grows toward the tail.
                float wave = (_hasGoal || _driven) && !Glide ? Mathf.Sin(_t * 5f - s * 12f) * 0.03f * L * s : 0f;
                // The lunge moves the head fully and fades to nothing by 30% down the body.
                p += _lunge * Mathf.Max(0f, 1f - s / 0.3f);
                // Flinch sway is largest mid-body and zero at both ends.
                p += side * (wave + _flinch * 0.05f * L * Mathf.Sin(s * Mathf.PI));
                Transform b = _bones[i];
                b.position = p;
                Vector3 look = i == 0 ? dir : prev - p;
                if (look.sqrMagnitude > 1e-8f) b.rotation = Quaternion.LookRotation(look.normalized, _up);
                // A Gaussian swelling centred at the bulge's position; 0.125 of the body away it
                // falls to e⁻¹ of its peak.
                float bulge = _bulgeT >= 0f ? _bulgeSize * Mathf.Exp(-Mathf.Pow((s - _bulgeT / _bulgeFor) * 8f, 2f)) : 0f;
                b.localScale = Vector3.one * (1f + bulge);
                prev = p;
            }
            // The trail is trimmed to a little more than the body.
            while (_trail.Count > 2 && seg < _trail.Count - 2) _trail.RemoveAt(_trail.Count - 1);
            if (_trail.Count < 2) _trail.Add(_trail[0] + Quaternion.Euler(0f, _yaw, 0f) * Vector3.back * L);
        }

        /// <summary>
        /// A fresh walk from the head, for single lookups outside the bone loop.
        /// </summary>
        Vector3 TrailPoint(float d) { int seg = 0; float used = 0f; return TrailAt(d, ref seg, ref used); }

        /// The point `want` along the trail from the head; past the end it runs straight on.
        Vector3 TrailAt(float want, ref int seg, ref float used)
        {
            while (seg < _trail.Count - 1)
            {
                float l = Vector3.Distance(_trail[seg], _trail[seg + 1]);
                // Zero-length segments return their start, which avoids a divide by zero.
                if (used + l >= want) return Vector3.Lerp(_trail[seg], _trail[seg + 1], l > 1e-6f ? (want - used) / l : 0f);
                used += l; seg++;
            }
            // Past the last point, the trail is extended along the direction of its final segment,
            // or straight back if that segment has no length.
            Vector3 last = _trail[_trail.Count - 1], before = _trail[Mathf.Max(0, _trail.Count - 2)];
            Vector3 on = last - before;
            return last + (on.sqrMagnitude > 1e-8f ? on.normalized : Vector3.back) * (want - used);
        }
    }
}
