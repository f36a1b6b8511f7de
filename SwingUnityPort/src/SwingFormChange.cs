/*
 * Plays a timed body change between the "MAN" form and animal forms, or between two animal forms.
 * Begin creates an instance, the caller assigns the From and To renderers, and Step is called once
 * per frame. Step advances T through three phases: the old body collapses into Core over InFor, a
 * man phase lasts ManFor (or LightDown when ending as man), and the new body erupts over OutFor.
 * While a body is changing, its real renderer is hidden and a Twin copy is posed in its place.
 * Sound, camera shake, particle bursts, a point light and a flare are fired at the phase edges.
 * End or Finish releases the twins and the light and restores hidden renderers, while public
 * properties such as ManShown and Size01 report the current phase to callers.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    public sealed class SwingFormChange
    {
        /// <summary>
        /// Phase lengths in seconds. They are static and mutable, and Total reads them on every
        /// call, so changing them also changes the end time of changes already running.
        /// </summary>
        public static float InFor = 0.5f;
        public static float ManFor = 1f;
        public static float OutFor = 0.8f;
        public static float Gather = 0.15f;
        public static float LightDown = 0.6f;

        private static readonly Color Gold = new Color(0.95f, 0.78f, 0.38f);

        /// <summary>
        /// Copies a skinned mesh onto a set of bones it owns, so each frame it can read the real
        /// bones' poses and write moved, twisted and scaled poses without touching the real
        /// skeleton.
        /// </summary>
        private sealed class Twin
        {
            private Transform _root;
            private SkinnedMeshRenderer _r;
            private Transform[] _src;
            private Transform[] _b;
            /// <summary>
            /// Each bone's distance from the bone centroid at Make time, scaled to 0..1 so the
            /// farthest bone is 1.
            /// </summary>
            private float[] _dn;
            /// <summary>
            /// Per-bone twist strength in 0.45..1, paired with the unit axis in _ax at the same
            /// index.
            /// </summary>
            private float[] _bk;
            private Vector3[] _ax;
            private MaterialPropertyBlock _mpb;

            public SkinnedMeshRenderer Of { get; private set; }
            /// <summary>
            /// True only between a Make that got past its early returns and the next Drop.
            /// </summary>
            public bool Up => _r != null;

            public void Make(SkinnedMeshRenderer src, Transform parent)
            {
                // Releases any previous copy first, so calling Make again never leaves an older
                // hierarchy behind.
                Drop();
                if (src == null || src.sharedMesh == null) return;
                Transform[] o = src.bones;
                if (o == null || o.Length == 0) return;
                _root = new GameObject("The change's twin").transform;
                _root.SetParent(parent, false);
                int n = o.Length;
                int ri = -1;
                _src = o;
                _b = new Transform[n];
                _dn = new float[n];
                _bk = new float[n];
                _ax = new Vector3[n];
                Vector3 c = Mean(o);
                // Starting above zero keeps the division at the end of Make finite when every bone
                // sits on the centroid, as with a single bone.
                float far = 0.001f;
                for (int i = 0; i < n; i++)
                {
                    var g = new GameObject(o[i] != null ? o[i].name : "bone");
                    g.transform.SetParent(_root, false);
                    _b[i] = g.transform;
                    if (o[i] == src.rootBone) ri = i;
                    if (o[i] != null)
                    {
                        _dn[i] = (o[i].position - c).magnitude;
                        far = Mathf.Max(far, _dn[i]);
                    }
                    // Fixed integer hash of the index, so each bone always gets the same axis and
                    // twist on every run.
                    uint r = (uint)((i + 1) * unchecked((int)0x9E3779B1));
                    // Three 10-bit fields of the hash, each mapped to -0.5..0.5.
                    Vector3 a = new Vector3((r & 1023u) / 1023f - 0.5f, ((r >> 10) & 1023u) / 1023f - 0.5f, ((r >> 20) & 1023u) / 1023f - 0.5f);
                    _ax[i] = a.sqrMagnitude > 0.0001f ? a.normalized : Vector3.right;
                    // Bits 7..14 give 0..1, which maps to a twist strength of 0.45..1.
                    _bk[i] = 0.45f + 0.55f * (((r >> 7) & 255u) / 255f);
                }
                // Example: if the farthest bone is 2 from the centroid, a bone at distance 1 gets
                // 0.5.
                for (int i = 0; i < n; i++) _dn[i] = Mathf.Clamp01(_dn[i] / far);
                var rnd = new GameObject("Skin");
                rnd.transform.SetParent(_root, false);
                rnd.layer = src.gameObject.layer;
                _r = rnd.AddComponent<SkinnedMeshRenderer>();
                _r.sharedMesh = src.sharedMesh;
                _r.bones = _b;
                _r.rootBone = ri >= 0 ? _b[ri] : null;
                _r.sharedMaterials = src.sharedMaterials;
                _r.quality = src.quality;
                _r.localBounds = src.localBounds;
                // The bones get moved far from the copied bounds, so bounds are recomputed every
                // frame to keep the copy from being culled.
                _r.updateWhenOffscreen = true;
                _r.shadowCastingMode = ShadowCastingMode.On;
                _r.receiveShadows = src.receiveShadows;
                // The block survives Drop and is reused by later Makes.
                if (_mpb == null) _mpb = new MaterialPropertyBlock();
                Of = src;
            }
            /// <summary>
            /// k is the collapse progress, 0..1. With whole set, every bone moves together without
            /// twist; otherwise outer bones lead and twist as they go.
            /// </summary>
            public void Collapse(float k, Vector3 core, bool whole)
            {
                if (_r == null || Of == null) return;
                // The real renderer is hidden by forceRenderingOff, so the copy instead follows
                // whether the source object is active.
                _r.enabled = Of.gameObject.activeInHierarchy;
                Vector3 c = Mean(_src);
                // The gathering point glides from the live centroid to core along smoothstep.
                Vector3 s = Vector3.LerpUnclamped(c, core, SwingFormChange.Smooth(k));
                float g = Mathf.Clamp01((k - 0.68f) / 0.32f);
                // l fades from 1 to 0 over the last 32% of k. Example: k = 0.84 gives g = 0.5 and
                // l = 0.5.
                float l = 1f - g * g * (3f - 2f * g);
                for (int i = 0; i < _b.Length; i++)
                {
                    Transform o = _src[i];
                    Transform t = _b[i];
                    if (o == null || t == null) continue;
                    // Bones with _dn = 1 start at once, while the most central bones wait until k
                    // = 0.28.
                    float d = whole ? 0f : 0.28f * (1f - _dn[i]);
                    // Every bone reaches a = 1 at k = 0.86. Example: d = 0.28 and k = 0.57 gives a
                    // = 0.5.
                    float a = Mathf.Clamp01((k - d) / (0.86f - d));
                    float x = 1f - a * a;
                    float v = l * Mathf.Lerp(1f, 0.6f, a);
                    // Both the offset and the scale shrink by the product of x and v, so the body
                    // shrinks faster than with x alone.
                    if (whole) { x *= v; v = x; }
                    t.SetPositionAndRotation(s + (o.position - c) * x, whole ? o.rotation : Quaternion.AngleAxis(58f * a * _bk[i], _ax[i]) * o.rotation);
                    // Floored so a bone's scale never reaches zero.
                    t.localScale = o.lossyScale * Mathf.Max(0.0001f, v);
                }
                if (whole)
                {
                    float a = Mathf.Clamp01(k / 0.86f);
                    float p = Mathf.Max(0.02f, (1f - a * a) * l);
                    // p is floored at 0.02, the same floor as the other Dress call.
                    Dress(s, p);
                }
                else Dress(s, Mathf.Max(0.02f, (1f - SwingFormChange.Smooth(k)) * l));
            }
            /// <summary>
            /// k is the eruption progress, 0..1. Here inner bones lead, the reverse of Collapse.
            /// </summary>
            public void Erupt(float k, Vector3 core)
            {
                if (_r == null || Of == null) return;
                _r.enabled = Of.gameObject.activeInHierarchy;
                Vector3 c = Mean(_src);
                // The origin moves from core back to the live centroid over the first 60% of k.
                Vector3 o = Vector3.LerpUnclamped(core, c, SwingFormChange.Smooth(Mathf.Clamp01(k / 0.6f)));
                for (int i = 0; i < _b.Length; i++)
                {
                    Transform m = _src[i];
                    Transform t = _b[i];
                    if (m == null || t == null) continue;
                    float d = _dn[i];
                    float e = Mathf.Clamp01((k - 0.28f * d) / 0.42f);
                    float g = 1f - e;
                    // Ease-out cubic: fast at first, then settling. The start of the expansion is
                    // delayed by 0.28 × _dn, so the outermost bone starts at k = 0.28.
                    float h = 1f - g * g * g;
                    float a = Mathf.Clamp01((k - 0.25f - 0.15f * d) / 0.35f);
                    // Scale grows from 0.14 to 1, starting at k = 0.25 for central bones and k =
                    // 0.40 for the farthest.
                    float f = Mathf.Lerp(0.14f, 1f, 1f - (1f - a) * (1f - a));
                    float u = Mathf.Clamp01((k - 0.6f - 0.1f * d) / 0.3f);
                    // A decaying wobble of up to ±7.5% over two sine cycles after the scale has
                    // mostly grown.
                    if (u > 0f && u < 1f) f *= 1f + 0.075f * (1f - u) * (1f - u) * Mathf.Sin(u * 4f * Mathf.PI);
                    // The twist starts at -42° × _bk and unwinds to zero as e reaches 1.
                    t.SetPositionAndRotation(o + (m.position - c) * h, Quaternion.AngleAxis(-42f * g * _bk[i], _ax[i]) * m.rotation);
                    t.localScale = m.lossyScale * f;
                }
                Dress(o, Mathf.Max(0.02f, SwingFormChange.Smooth(Mathf.Clamp01(k / 0.75f))));
            }
            private void Dress(Vector3 about, float s)
            {
                // Starts from the source renderer's own block, so whatever the source has set
                // shows on the copy. Change marks are then added over it until s is almost 1.
                Of.GetPropertyBlock(_mpb);
                if (s < 0.999f) SwingApexGiant.ChangeMarks(_mpb, about, s);
                _r.SetPropertyBlock(_mpb);
                SwingMuscles.CopyWeights(Of, _r);
            }

            public Vector3 RandomBone(Vector3 or)
            {
                // Falls back to the given point when there are no bones or the chosen bone has
                // been destroyed.
                if (_b == null || _b.Length == 0) return or;
                Transform b = _b[Random.Range(0, _b.Length)];
                return b != null ? b.position : or;
            }
            public void Drop()
            {
                // Destroying the root also takes the skin and every copied bone with it.
                if (_root != null) Object.Destroy(_root.gameObject);
                _root = null;
                _r = null;
                _b = null;
                _src = null;
                Of = null;
            }

            /// <summary>
            /// Average position of the bones that are not null, or the zero vector when every bone
            /// is null.
            /// </summary>
            private static Vector3 Mean(Transform[] b)
            {
                Vector3 s = Vector3.zero;
                int n = 0;
                for (int i = 0; i < b.Length; i++)
                    if (b[i] != null) { s += b[i].position; n++; }
                if (n <= 0) return Vector3.zero;
                return s / n;
            }
        }

        /// <summary>
        /// Null means the man form, because Begin turns "MAN" and empty names into null.
        /// </summary>
        public readonly string from;
        public readonly string to;
        /// <summary>
        /// Set by the caller after Begin. While one is null, Step skips that side's copy and
        /// hiding.
        /// </summary>
        public SkinnedMeshRenderer From;
        public SkinnedMeshRenderer To;
        public Vector3 Core;
        /// <summary>
        /// Smoothed during the collapse from the motion of the old body, then passed to bursts and
        /// particles.
        /// </summary>
        public Vector3 Vel;
        public bool Air;
        /// <summary>
        /// Passed to Collapse as whole.
        /// </summary>
        public bool Marked;
        /// <summary>
        /// Time scale applied in Step, floored at 0.1.
        /// </summary>
        public float Pace = 1f;

        private bool _done, _saidBurst1, _saidOut, _saidBurst2, _breathed, _started, _velKnown;
        /// <summary>
        /// Negative values mean the length has not been measured yet. _shedAcc carries the
        /// fractional particle count from frame to frame.
        /// </summary>
        private float _lk, _oldLen = -1f, _newLen = -1f, _shedAcc;
        private Vector3 _oldMid, _lastMid, _lightAt;
        private bool _hidOld, _hidNew;
        private readonly Twin _old = new Twin(), _new = new Twin();
        private AudioSource _voice, _cry;
        private string _voiceClip, _cryClip;
        /// <summary>
        /// Start pitch, end pitch, duration and start time of the current voice pitch glide that
        /// Glide applies.
        /// </summary>
        private float _voiceFrom = 1, _voiceTo = 1, _voiceFor = 1, _voiceT0;
        private Light _light;
        private MaterialPropertyBlock _mpb, _heart;
        private static Mesh _quad;
        private static Material _flareMat;
        private static SwingPlayerCombatState _cs;

        /// <summary>
        /// With the defaults, MAN to WOLF takes 0.15 + 0.8 = 0.95 s, WOLF to MAN takes 0.5 + 0.6 =
        /// 1.1 s, WOLF to BEAR takes 0.5 + 1 + 0.8 = 2.3 s, and MAN to MAN takes 0.
        /// </summary>
        public static float Total(string from, string to)
        {
            bool f = IsMan(from), t = IsMan(to);
            if (f && t) return 0f;
            if (t) return InFor + LightDown;
            if (f) return Gather + OutFor;
            return InFor + ManFor + OutFor;
        }

        /// <summary>
        /// Same value as the private E: the time at which the new form bursts out.
        /// </summary>
        public static float EruptAt(string from, string to) => IsMan(from) ? Gather : InFor + ManFor;

        /// <summary>
        /// Null, empty and "MAN" all count as the man form.
        /// </summary>
        private static bool IsMan(string f) => string.IsNullOrEmpty(f) || f == "MAN";

        public static SwingFormChange Begin(string from, string to, Vector3 core, bool air, Vector3 vel = default(Vector3))
        {
            // With the names turned to null for the man form, FromMan and ToMan become simple null
            // checks.
            var c = new SwingFormChange(IsMan(from) ? null : from, IsMan(to) ? null : to);
            c.Core = core;
            c.Air = air;
            c.Vel = vel;
            c._mpb = new MaterialPropertyBlock();
            c._heart = new MaterialPropertyBlock();
            Say((c.from ?? "the man") + " to " + (c.to ?? "the man") + (air ? " in the air" : "") + " at " + core.ToString("0") + " (" + Total(from, to).ToString("0.00") + " s)");
            return c;
        }

        private SwingFormChange(string f, string t)
        {
            from = f;
            to = t;
        }
        public float T { get; private set; }
        private bool FromMan => from == null;
        private bool ToMan => to == null;
        /// <summary>
        /// The eruption time: 0.15 s after the start from man, or 1.5 s with defaults after an
        /// animal collapse.
        /// </summary>
        private float E => (!FromMan) ? (InFor + ManFor) : (Gather);
        private float EndT => Total(from, to);
        public bool ManShown
        {
            get
            {
                // Animal to animal: shown from InFor until E, for example 0.5 to 1.5 s. Animal to
                // man: shown from InFor onward.
                if (!FromMan) return !ToMan ? (T >= InFor && T < E) : (T >= InFor);
                return T < E;
            }
        }
        public bool OldGone => !FromMan && T >= InFor;
        /// <summary>
        /// Turns true 0.3 s before the eruption, so a caller can get the new form ready.
        /// </summary>
        public bool WantNew => !ToMan && T >= (E - 0.3f);
        public bool Erupting => !ToMan && T >= E && T < (E + OutFor);
        public bool NewReal => !ToMan && T >= (E + OutFor);
        public bool Breathe { get; private set; }
        public bool Done => _done;
        public float Size01
        {
            get
            {
                // 1 - k² during the collapse. Example: T = 0.25 with InFor = 0.5 gives 0.75.
                if (!FromMan && T < InFor)
                {
                    float k = T / InFor;
                    return Mathf.Max(0.02f, 1f - k * k);
                }
                if (!ToMan && T >= E)
                {
                    float j = Mathf.Clamp01((T - E) / OutFor);
                    // Smoothstep from 0.05 to 1 over the eruption.
                    return Mathf.Lerp(0.05f, 1f, Smooth(j));
                }
                return 0.02f;
            }
        }

        public float Light01 => _lk;

        public void Step(float dt)
        {
            if (_done) return;
            // Negative dt is treated as zero, and a Pace of zero still advances at one tenth
            // speed.
            dt = Mathf.Max(0, dt) * Mathf.Max(0.1f, Pace);
            // Cleared on every Step that runs, so Breathe reads true only until the next running
            // Step. Steps after the change is done return before this line and leave it as it was.
            Breathe = false;
            if (!_started)
            {
                _started = true;
                // Runs on the first Step rather than in Begin, so that a From assigned after Begin
                // is used.
                Begun();
            }
            T += dt;
            if (!FromMan)
            {
                if (From != null)
                {
                    Vector3 b = From.bounds.center;
                    if (_velKnown && T < InFor && dt > 1e-5f)
                    {
                        Vector3 v = (b - _lastMid) / dt;
                        // Exponential smoothing with a 0.1 s time constant. At dt = 1/60 each
                        // sample moves Vel about 15% toward the new estimate.
                        Vel = Vector3.Lerp(Vel, v, 1f - Mathf.Exp(-dt / 0.1f));
                    }
                    _lastMid = b;
                    _velKnown = true;
                    _oldMid = b;
                    // Measured once: 80% of the bounds diagonal, at least 1.5.
                    if (_oldLen < 0f) _oldLen = Mathf.Max(1.5f, From.bounds.size.magnitude * 0.8f);
                }
                else _oldMid = Core;
                if (T < InFor)
                {
                    float k = T / InFor;
                    if (From != null)
                    {
                        if (!_old.Up) _old.Make(From, Root);
                        From.forceRenderingOff = true;
                        _hidOld = true;
                        _old.Collapse(k, Core, Marked);
                        Shed(k, dt);
                    }
                }
                else if (_old.Up || !_saidBurst1)
                {
                    _old.Drop();
                    if (!_saidBurst1)
                    {
                        _saidBurst1 = true;
                        Burst(Core, OldLen, true);
                    }
                }
            }
            if (!ToMan)
            {
                // The new form's sounds start 0.12 s before the eruption.
                if (T >= E - 0.12f && !_saidOut)
                {
                    _saidOut = true;
                    OutBegins();
                }
                if (To != null)
                {
                    if (_newLen < 0f) _newLen = Mathf.Max(1.5f, To.bounds.size.magnitude * 0.8f);
                    // The new form is hidden as soon as To is known, but its copy is only built
                    // and posed from E onward.
                    if (T < E + OutFor)
                    {
                        To.forceRenderingOff = true;
                        _hidNew = true;
                        if (T >= E)
                        {
                            if (!_new.Up) _new.Make(To, Root);
                            _new.Erupt(Mathf.Clamp01((T - E) / OutFor), Core);
                        }
                    }
                    else if (_hidNew)
                    {
                        _new.Drop();
                        To.forceRenderingOff = false;
                        _hidNew = false;
                    }
                }
                if (T >= E && !_saidBurst2)
                {
                    _saidBurst2 = true;
                    Burst(Core, NewLen, false);
                }
                // Raised once, at 68% of the eruption.
                if (!_breathed && T >= E + 0.68f * OutFor)
                {
                    _breathed = true;
                    Breathe = true;
                }
            }
            Glide();
            Glow(dt);
            if (T >= EndT)
            {
                SwingFormChange.Say("done: " + (from ?? "the man") + " to " + (to ?? "the man"));
                End();
            }
        }

        public void Finish()
        {
            if (_done) return;
            // Skips ahead to the end. Bursts that have not fired yet are not played.
            T = Mathf.Max(T, EndT);
            if (!ToMan && To != null)
            {
                _new.Drop();
                To.forceRenderingOff = false;
                _hidNew = false;
            }
            if (!_breathed && !ToMan)
            {
                _breathed = true;
                Breathe = true;
            }
            End();
        }

        public void End()
        {
            // Once everything has been released, repeated calls do nothing. A call that finds a
            // light or a copy still present cleans it up.
            if (_done && _light == null && !_old.Up && !_new.Up) return;
            _done = true;
            _old.Drop();
            _new.Drop();
            if (_hidOld && From != null && T < InFor) From.forceRenderingOff = false;
            if (_hidNew && To != null) To.forceRenderingOff = false;
            _hidOld = _hidNew = false;
            if (_light != null)
            {
                Object.Destroy(_light.gameObject);
                _light = null;
            }
            // The audio sources are not stopped. Only their references are dropped, which also
            // ends the pitch glide.
            _voice = null;
            _cry = null;
        }

        /// <summary>
        /// Uses the measured length when there is one, otherwise the length from the table for the
        /// form.
        /// </summary>
        private float OldLen => _oldLen > 0f ? _oldLen : Look(from).len;
        private float NewLen => _newLen > 0f ? _newLen : Look(to).len;
        private static Transform _root;
        private static Transform Root
        {
            get
            {
                // Created lazily and shared by every change. It survives scene loads and is
                // registered with SwingReplay.
                if (_root != null) return _root;
                var g = new GameObject("~The form change");
                Object.DontDestroyOnLoad(g);
                _root = g.transform;
                SwingReplay.Keep(_root);
                return _root;
            }
        }

        private void Begun()
        {
            // Only changes that start from an animal play the collapse sounds.
            if (FromMan) return;
            var L = Look(from);
            Vector3 at = From != null ? From.bounds.center : Core;
            _cry = Sfx(L.cry, at, 1.1f, 30f, L.cryPitch);
            _cryClip = L.cry;
            Sfx("bone_snap", at, 1.3f, 24f, 0.45f);
            Sfx("shark_rip", at, 1.1f, 24f, 0.6f);
            Shake(at, OldLen, 0.35f);
        }

        private void OutBegins()
        {
            var N = Look(to);
            _voice = Sfx("grunt_male", Core, 1.3f, 24f, 1f);
            _voiceClip = "grunt_male";
            _voiceFrom = 1.0f;
            _voiceTo = 0.5f;
            _voiceT0 = T;
            // With the default OutFor, the pitch falls from 1.0 to 0.5 over 0.52 s.
            _voiceFor = 0.12f + 0.5f * OutFor;
            Sfx(N.growl, Core, 1.2f, 30f, N.growlPitch * 0.85f);
            Sfx("bone_snap", Core, 1.2f, 24f, 0.42f);
            Sfx("eagle_tear", Core, 1f, 20f, 0.5f);
        }

        private void Burst(Vector3 at, float len, bool going)
        {
            Vector3 v = Vel;
            SwingFx.ChangeBurst(at, len, v);
            if (going) SwingFx.Gore(at, Vector3.up, 6f, 2);
            // The position is scaled by 6.76 into the units SwingCityBoxes uses, and the returned
            // height is scaled back.
            float g = SwingCityBoxes.GroundHeightAt(at.x * 6.76f, at.z * 6.76f, (at.y + 0.5f) * 6.76f) / 6.76f;
            // A ground ring is drawn only when the burst is between 1 below and 0.5 + max(3, 0.45
            // × len) above the ground. Example: len = 20 gives up to 9.5.
            if (at.y - g < 0.5f + Mathf.Max(3f, 0.45f * len) && at.y - g > -1f)
            {
                SwingFx.ChangeRing(new Vector3(at.x, g, at.z), len);
            }
            Sfx("boom_sub", at, 1.2f, 40f, 0.8f);
            Sfx("body_land_huge", at, 0.8f, 40f, going ? 0.6f : 0.7f);
            if (going)
            {
                _voice = Sfx("grunt_male", at, 1.2f, 24f, 0.55f);
                _voiceClip = "grunt_male";
                _voiceFrom = 0.55f;
                _voiceTo = 1.0f;
                _voiceT0 = T;
                _voiceFor = 0.3f;
            }
            Shake(at, len, 1f);
            Say((going ? "the " + (from ?? "?").ToLowerInvariant() + " gone into him" : "the " + (to ?? "?").ToLowerInvariant() + " out of him") + " at " + at.ToString("0") + (Vel.sqrMagnitude > 1f ? ", carried at " + Vel.magnitude.ToString("0") + " m/s" : ""));
        }

        private void Shed(float k, float dt)
        {
            // Shedding starts at 20% of the collapse.
            if (k < 0.2f || dt <= 0f) return;
            FormLook L = Look(from);
            float len = OldLen;
            // Example: len = 13 gives 69 / 0.4 = 172.5 particles per second, about 2.9 per frame
            // at 60 fps. The fractional part carries over to the next frame.
            _shedAcc += Mathf.Clamp(30f + 3f * len, 30f, 110f) / (0.8f * InFor) * dt;
            int n = (int)_shedAcc;
            if (n <= 0) return;
            _shedAcc -= n;
            for (int i = 0; i < n; i++)
            {
                Vector3 at = _old.RandomBone(_oldMid);
                // Particles start at random copied bones and are aimed away from the old body's
                // center.
                SwingFx.ChangeShed(at, Vel, at - _oldMid, L.coat, Mathf.Clamp(len / 7f, 0.5f, 3f), L.shed, 1f);
            }
        }

        private void Glide()
        {
            if (_voice == null) return;
            // The glide stops once the source is no longer playing or now plays a different clip.
            if (!_voice.isPlaying || _voice.clip == null || !_voice.clip.name.StartsWith(_voiceClip))
            {
                _voice = null;
                return;
            }
            float t = Mathf.Clamp01((T - _voiceT0) / Mathf.Max(0.05f, _voiceFor));
            // The pitch is lowered by up to half as SwingSlowMix.Depth rises.
            _voice.pitch = Mathf.Lerp(_voiceFrom, _voiceTo, Smooth(t)) * Mathf.Lerp(1f, 0.5f, SwingSlowMix.Depth);
        }

        private void Glow(float dt)
        {
            float k = 0f;
            Vector3 at = Core;
            if (!FromMan)
            {
                if (T < InFor)
                {
                    float p = T / InFor;
                    // The glow rises as p³ while its position moves from the old body's center to
                    // Core.
                    k = p * p * p;
                    at = Vector3.Lerp(_oldMid, Core, Smooth(p));
                }
                else
                {
                    float d = T - InFor;
                    float dd = ToMan ? LightDown : ManFor;
                    // After the collapse, a flash decaying with a 0.16 s time constant, over a
                    // 0.22 tail that fades over the man phase or LightDown.
                    k = Mathf.Max(Mathf.Exp(-d / 0.16f), 0.22f * (1f - Smooth(d / Mathf.Max(0.1f, dd))));
                }
            }
            if (!ToMan)
            {
                float d2 = T - E;
                // Rises quadratically over the 0.15 s before E, then decays and fades to zero at E
                // + OutFor.
                float s = d2 < 0f ? (d2 > -0.15f ? Mathf.Pow(1f + d2 / 0.15f, 2f) : 0f) : Mathf.Exp(-d2 / (0.28f * OutFor)) * (1f - Smooth(d2 / OutFor));
                k = Mathf.Max(k, s);
            }
            _lk = Mathf.Clamp01(k);
            _lightAt = at;
            float size = SizeNow();
            bool on = _lk > 0.02f;
            // The light is created on first need and then only disabled while dim. End destroys
            // it.
            if (_light == null && on)
            {
                var g = new GameObject("The change's light");
                g.transform.SetParent(Root, false);
                _light = g.AddComponent<Light>();
                _light.type = LightType.Point;
                _light.color = Gold;
                _light.shadows = LightShadows.None;
            }
            if (_light != null)
            {
                _light.enabled = on;
                if (on)
                {
                    _light.transform.position = at;
                    _light.range = 4f + 1.6f * size;
                    _light.intensity = 8f * _lk;
                    SwingReplay.NoteLight(_light);
                }
            }
            if (!on) return;
            SwingFx.ChangeShimmer(at, Mathf.Min(size, 12f), Vel, _lk, dt);
            DrawFlare(at, _lk, size);
        }

        private float SizeNow()
        {
            float h = 1.8f;
            // Before InFor, Smooth clamps to 0, so h stays at OldLen. It then shrinks to 1.8 over
            // 0.45 s.
            if (!FromMan) h = Mathf.Lerp(OldLen, 1.8f, Smooth((T - InFor) / 0.45f));
            // Grows toward NewLen over 0.4 s, starting 0.1 s before E.
            if (!ToMan) h = Mathf.Max(h, Mathf.Lerp(1.8f, NewLen, Smooth((T - E + 0.1f) / 0.4f)));
            return h;
        }

        private void DrawFlare(Vector3 at, float k, float size)
        {
            Camera c = Camera.main;
            if (c == null) return;
            // The texture and material are built once and shared by all changes.
            if (_flareMat == null)
            {
                _quad = SwingPrimitives.Of(PrimitiveType.Quad);
                var t = new Texture2D(64, 64, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp };
                var px = new Color32[64 * 64];
                for (int y = 0; y < 64; y++)
                    for (int x = 0; x < 64; x++)
                    {
                        float u = (x + 0.5f) / 64 * 2 - 1, v = (y + 0.5f) / 64 * 2 - 1;
                        float d = Mathf.Sqrt(u * u + v * v);
                        float f = Mathf.Clamp01(1 - d);
                        // Radial falloff. Example: halfway to the edge, d = 0.5, so f = 0.25 ×
                        // 0.675 ≈ 0.17, which is alpha 43.
                        f = f * f * (0.35f + 0.65f * f);
                        byte a = (byte)(255f * f);
                        px[y * 64 + x] = new Color32(a, a, a, a);
                    }
                t.SetPixels32(px);
                t.Apply(false, true);
                _flareMat = SwingLairKit.Add("The change's flare", Gold, t);
            }
            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            _mpb.SetColor("_Color", new Color(Gold.r * 1.5f * k, Gold.g * 1.5f * k, Gold.b * 1.5f * k, 1f));
            // Width is 0.45 × size clamped to 2..14, then scaled by 0.5..1.2 with k.
            float w = Mathf.Clamp(0.45f * size, 2f, 14f) * (0.5f + 0.7f * k);
            // Drawn only for the main camera and turned to face it.
            Graphics.DrawMesh(_quad, Matrix4x4.TRS(at, c.transform.rotation, Vector3.one * w), _flareMat, 0, c, 0, _mpb, ShadowCastingMode.Off, false);
            if (_heart == null) _heart = new MaterialPropertyBlock();
            // A brighter core at 30% of the width. Its color scales with k², so it fades faster
            // than the outer flare.
            _heart.SetColor("_Color", new Color(2.2f * k * k, 2.0f * k * k, 1.6f * k * k, 1f));
            Graphics.DrawMesh(_quad, Matrix4x4.TRS(at, c.transform.rotation, Vector3.one * (w * 0.3f)), _flareMat, 0, c, 0, _heart, ShadowCastingMode.Off, false);
        }

        private static void Shake(Vector3 at, float len, float k)
        {
            Camera c = Camera.main;
            float d = c != null ? Vector3.Distance(c.transform.position, at) : 30f;
            // Falls off with distance. Example: len = 9 gives a radius of 45, so a camera 30 away
            // gets a ≈ 0.33. Without a camera, a distance of 30 is assumed.
            float a = Mathf.Clamp01(1f - d / Mathf.Max(20f, 5f * len));
            if (a <= 0.02f) return;
            // The search runs again on each call for as long as no combat state has been found.
            if (_cs == null) _cs = Object.FindFirstObjectByType<SwingPlayerCombatState>();
            if (_cs != null) _cs.AddShake(0.9f * a * k);
            SwingRumble.Pulse(0.7f * a * k, 0.45f * a * k, 0.35f, 0f, 0f);
        }

        private static AudioSource Sfx(string name, Vector3 at, float scale, float near, float pitch)
        {
            // Returns null for an empty name, so callers must allow for a null source.
            if (string.IsNullOrEmpty(name)) return null;
            return SwingSfx.BodyImpact(name, at, scale, near, pitch, 0.85f, 0.15f, 0.2f);
        }

        private static void Say(string s)
        {
            Debug.Log("[SWING] the change · " + s);
        }

        private struct FormLook
        {
            public Color coat;
            public int shed;
            public string cry;
            public string growl;
            public float cryPitch;
            public float growlPitch;
            public float len;
        }

        /// <summary>
        /// Unknown names get the default look with length 8, and null (the man form) gets length
        /// 1.8.
        /// </summary>
        private static FormLook Look(string f)
        {
            switch (f)
            {
                case "CAT":
                    bool pard = SwingApexGiant.CatKind == 1;
                    return new FormLook { coat = pard ? new Color(0.78f, 0.43f, 0.14f) : new Color(0.72f, 0.56f, 0.34f), shed = 0, cry = "big_cat_growl", growl = "big_cat_growl", cryPitch = 0.75f, growlPitch = 0.9f, len = 13f };
                case "WOLF": return new FormLook { coat = new Color(0.43f, 0.41f, 0.38f), shed = 0, cry = "wolf_hurt", growl = "wolf_growl", cryPitch = 0.7f, growlPitch = 0.8f, len = 9f };
                case "BEAR": return new FormLook { coat = new Color(0.29f, 0.20f, 0.13f), shed = 0, cry = "bear_growl", growl = "bear_growl", cryPitch = 0.75f, growlPitch = 0.85f, len = 11f };
                case "APE": return new FormLook { coat = new Color(0.11f, 0.11f, 0.12f), shed = 0, cry = "monkey_hurt", growl = "monkey_threat", cryPitch = 0.5f, growlPitch = 0.55f, len = 9f };
                case "ELEPHANT": return new FormLook { coat = new Color(0.42f, 0.40f, 0.38f), shed = 3, cry = "elephant_hurt", growl = "elephant_rumble", cryPitch = 0.75f, growlPitch = 0.8f, len = 20f };
                case "SNAKE": return new FormLook { coat = new Color(0.36f, 0.31f, 0.16f), shed = 2, cry = "cat_hiss", growl = "cat_hiss", cryPitch = 0.6f, growlPitch = 0.55f, len = 24f };
                case "CROCODILE": return new FormLook { coat = new Color(0.25f, 0.28f, 0.18f), shed = 2, cry = "croc_growl", growl = "croc_growl", cryPitch = 0.8f, growlPitch = 0.75f, len = 19f };
                case "EAGLE": return new FormLook { coat = new Color(0.30f, 0.20f, 0.12f), shed = 1, cry = "eagle_tear", growl = "eagle_tear", cryPitch = 0.8f, growlPitch = 0.7f, len = 6f };
                case "MEGALODON": return new FormLook { coat = new Color(0.40f, 0.45f, 0.50f), shed = 3, cry = "shark_rip", growl = "shark_rip", cryPitch = 0.6f, growlPitch = 0.55f, len = 18f };
            }
            return new FormLook { coat = new Color(0.5f, 0.45f, 0.4f), shed = 0, cry = "big_cat_growl", growl = "big_cat_growl", cryPitch = 0.8f, growlPitch = 0.85f, len = f == null ? 1.8f : 8f };
        }

        private static float Smooth(float t)
        {
            // Clamped smoothstep. Example: 0.25 gives 0.156 and 0.5 gives 0.5.
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }
    }
}
