/*
 * Draws the army's men each frame from SwingArmy.Slots, each standing on the ground height read
 * under him. A hidden Runner created after scene load calls Tick from LateUpdate. Tick waits for
 * SwingArmyRanksBake to finish one step per frame, checks materials and instancing, then grounds
 * every waiting or flashing man. On the simple path it fills per-pose matrix lists and draws them
 * at once. On the real-parts path it fills _ones, which PreCull then draws for the same camera in
 * the same frame. While a replay runs, TapeOnes records the _ones to a tape and reads them back
 * from it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Swing;

namespace Swing.UnityPort
{
    /// <summary>The men themselves: each waiting man, each torch-bearer, each flash gun, drawn instanced from the ground height he stands on, the musket at the shoulder, and each man in his own cut and his own colour.</summary>
    public static class SwingArmyRanks
    {
        /// <summary>
        /// Scale between this code's units and the city's: positions are multiplied by U before
        /// SwingCityBoxes.GroundHeightAt, and the height it returns is divided by U.
        /// </summary>
        private const float U = 6.76f;
        private static readonly int SkinId = Shader.PropertyToID("_SkinColor");
        private static readonly int PixelSizeId = Shader.PropertyToID("_PixelSize");
        /// <summary>
        /// A muzzle flash is drawn for 0.06 s from s.flash; the rifle report and boot step sounds
        /// repeat at most every 0.25 s and 0.26 s.
        /// </summary>
        private const float FlashFor = 0.06f;
        private const float ReportEvery = 0.25f;
        private const float BootEvery = 0.26f;

        /// <summary>
        /// Cap on every matrix list. Add and Batch.Add drop matrices past 1023, which is also
        /// Graphics.DrawMeshInstanced's per-call limit.
        /// </summary>
        private const int Most = 1023;

        /// <summary>
        /// Tan of the half field of view at which the glow pixel size stays 0.0018. A 70° view
        /// gives tan 35° ≈ 0.700, so the size stays about the same.
        /// </summary>
        private const float LampLens = 0.7f;

        /// <summary>
        /// Distance within which men cast shadows when ManShadowsNow is 1; also passed as the boot
        /// sound's range.
        /// </summary>
        private const float FarShadowMetres = 12f;

        /// <summary>
        /// A man is still counted as in view while his mid point is up to 2.5 behind a frustum
        /// plane, so men at the screen edge do not pop.
        /// </summary>
        private const float Reach = 2.5f;
        /// <summary>
        /// On the real path, the far torch glow appears past this zoom-scaled distance; it is also
        /// added to the shadow distance.
        /// </summary>
        private const float LampPast = 10f;

        /// <summary>
        /// Index is body * 4 + pose, so 3 body or gear cuts times 4 poses; the batch arrays hold
        /// two such halves, unshadowed then shadowed.
        /// </summary>
        private const int BodyBatches = 12;
        private const int GearBatches = 12;

        private static void Log(string s)
        { Debug.Log("[SWING] army · " + s); }

        private static Runner _runner;
        private static Material _figureMat, _glowMat;
        /// <summary>
        /// Set on the first Mats attempt so a missing shader is searched for only once, until
        /// FreeAll resets it.
        /// </summary>
        private static bool _matsTried;
        private static bool _saidDraw, _saidOff;
        private static bool _wasActive;
        private static float _reportAt, _bootAt;

        // The slot list the placed men were placed from: a new one resets the placed set.
        private static SwingArmy.Slot _first;

        /// <summary>
        /// Counts of valid entries in _flashM and _torchM this frame.
        /// </summary>
        private static int _flashN, _torchN;
        /// <summary>
        /// Number of valid entries in _ones, shared between Tick, TapeOnes and PreCull.
        /// </summary>
        private static int _oneN;

        /// <summary>
        /// Releases everything drawn with and clears _matsTried, so a later activation loads the
        /// materials again.
        /// </summary>
        private static void FreeAll()
        {
            SwingArmyRanksBake.Release();
            if (_cones != null) UnityEngine.Object.Destroy(_cones);
            if (_figureMat) UnityEngine.Object.Destroy(_figureMat);
            if (_glowMat) UnityEngine.Object.Destroy(_glowMat);
            _cones = null; _figureMat = null; _glowMat = null; _matsTried = false;
        }

        /// <summary>Drops the placed set and the per-frame lists.</summary>
        public static void Clear()
        {
            // Emptying the ground arrays makes the next Tick resize them and read every man's
            // ground again; the _m lists themselves are kept for reuse.
            _oneN = 0;
            _oneFrame = -1;
            _gx = new float[0]; _gz = new float[0]; _gy = new float[0]; _heard = new float[0];
            _saidDraw = false; _saidOff = false; _reportAt = 0; _bootAt = 0;
            for (int a = 0; a < _n.Length; a++) _n[a] = 0;
            _flashN = _torchN = 0;
            _first = null;
        }

        /// <summary>
        /// Runs before any scene loads, so static state from an earlier play session does not carry
        /// over when the domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh()
        {
            _runner = null; _figureMat = null; _glowMat = null; _matsTried = false; _wasActive = false;
            _cones = null; _drawCam = null; _drawnFrame = -1;
            _tapeT.Clear(); _tapeS.Clear(); _tapeLast = -999;
            Clear();
        }

        /// <summary>
        /// Reuses a Runner already in the scene, or else makes a hidden one that survives scene
        /// loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            try
            {
                if (_runner != null) return;
                _runner = UnityEngine.Object.FindFirstObjectByType<Runner>();
                if (_runner != null) return;
                GameObject h = new GameObject("SwingArmyRanks") { hideFlags = HideFlags.HideInHierarchy };
                UnityEngine.Object.DontDestroyOnLoad(h);
                _runner = h.AddComponent<Runner>();
            }
            catch (Exception e) { Debug.LogError("[SWING] army · figures · could not start: " + e); }
        }

        /// <summary>The army's own materials, found exactly once: Resources first, Shader.Find behind it. Returns true when both are there to draw with.</summary>
        private static bool Mats()
        {
            // Once both copies exist, later calls return true at once without loading anything.
            if (_figureMat && _glowMat) return true;
            if (_matsTried) return false;
            _matsTried = true;
            Material f = Resources.Load<Material>("Instancing/VertexColorLitInstanced"), g = Resources.Load<Material>("Instancing/BoatGlowInstanced");
            if (f != null) _figureMat = new Material(f);
            else
            {
                Shader s = Shader.Find("Swing/VertexColorLit");
                if (s != null) _figureMat = new Material(s);
            }
            if (g != null) _glowMat = new Material(g);
            else { Shader s = Shader.Find("Swing/BoatGlow"); if (s != null) _glowMat = new Material(s); }
            if (_figureMat == null || _glowMat == null) return false;
            _figureMat.name = "SwingArmyRanks figure";
            _figureMat.enableInstancing = true;
            _figureMat.SetFloat("_Gloss", 0.2f);
            _glowMat.name = "SwingArmyRanks glow";
            _glowMat.enableInstancing = true;
            _glowMat.SetFloat("_Intensity", 1f);
            _glowMat.SetFloat("_PixelSize", 0.0018f);
            return true;
        }

        /// <summary>
        /// The order matters: the activity check, then the bake, then the reasons to turn off, then
        /// the placement. No frame draws anything until the bake is ready.
        /// </summary>
        private static void Tick(Transform host)
        {
            // Clears and frees only on the frame the army turns inactive, not on every inactive
            // frame.
            if (!SwingArmy.Active) { if (_wasActive) { _wasActive = false; Clear(); FreeAll(); } return; }
            if (!_wasActive)
            {
                _wasActive = true;
                Clear();
            }
            if (SwingArmyRanksBake.Stale) SwingArmyRanksBake.Release();
            // The bake advances one step per frame and returns, so building the figures is spread
            // over frames.
            if (!SwingArmyRanksBake.Ready && !SwingArmyRanksBake.Failed) { SwingArmyRanksBake.Step(host); return; }
            bool inst = SystemInfo.supportsInstancing;
            bool wasm = Application.platform == RuntimePlatform.WebGLPlayer;
            // The first failing reason wins. WebGL without instancing is not turned off; it draws
            // one by one, because inst stays false.
            string off = SwingArmyRanksBake.Failed ? "the figures could not be made" : !Mats() ? "the figures' shaders are not in this build" : !inst && !wasm ? "no instancing" : null;
            if (off != null)
            {
                // Turning RanksOn off hands the waiting men to the out-of-frame path named in the
                // log; the message is logged only once.
                if (SwingArmy.RanksOn) { SwingArmy.RanksOn = false; if (!_saidOff) { _saidOff = true; Log("cap · figures: 0 drawn in 0 draws (off: " + off + "); the waiting men come on out of frame instead"); } }
                return;
            }
            if (!SwingArmy.RanksOn) return;
            IReadOnlyList<SwingArmy.Slot> slots = SwingArmy.Slots;
            int slotCount = slots.Count;
            if (slotCount == 0) return;
            // A new slot list, seen by a new first slot, resets every cached ground height and
            // heard flash.
            if (!ReferenceEquals(slots[0], _first)) { Clear(); _first = slots[0]; }
            if (_gy.Length < slotCount)
            {
                int placed = _gy.Length; System.Array.Resize(ref _gx, slotCount); System.Array.Resize(ref _gz, slotCount); System.Array.Resize(ref _gy, slotCount); System.Array.Resize(ref _heard, slotCount);
                // float.MaxValue makes the moved check below certain to pass, so a new man's
                // ground is read on his first frame; _heard starts at his current flash so an old
                // shot is not heard.
                for (int gi = placed; gi < slotCount; gi++) { _gx[gi] = float.MaxValue; _gz[gi] = float.MaxValue; _heard[gi] = slots[gi].flash; }
            }
            Camera cam = Camera.main;
            if (cam == null) return;
            Vector3 eye = cam.transform.position;
            float now = Time.time;
            bool police = SwingArmy.Police, gone = SwingArmy.Wave >= 1;
            bool oned = SwingArmyRanksBake.Real;
            bool linear = QualitySettings.activeColorSpace == ColorSpace.Linear;
            // Tan of half the vertical field of view, clamped to avoid 0 and infinity: 60° gives
            // about 0.577.
            float lens = Mathf.Tan(Mathf.Clamp(cam.fieldOfView, 1f, 179f) * 0.5f * Mathf.Deg2Rad);
            // On the real path the glow pixel size follows zoom: at 60° it is 0.0018 * 0.577 / 0.7
            // ≈ 0.00148.
            _glowMat.SetFloat(PixelSizeId, oned ? 0.0018f * lens / LampLens : 0.0018f);
            for (int r2 = 0; r2 < _n.Length; r2++) _n[r2] = 0;
            _flashN = _torchN = 0;
            _oneN = 0;
            int drawn = 0;
            // The nearest boot this frame and the nearest report: one sound each.
            bool stepping = false; Vector3 bootAt = default; float heardD = float.MaxValue;
            bool heard = false; Vector3 whenAt = default; float whenD = float.MaxValue;
            for (int a = 0; a < slotCount; a++)
            {
                SwingArmy.Slot s = slots[a];
                if (!s.figure) continue;
                // Bright only from the flash time up to 0.06 s after it; a flash time in the
                // future is not bright.
                bool wait = s.state == SwingArmy.State.Waiting, bright = now - s.flash < FlashFor && now >= s.flash;
                // A man neither waiting nor flashing still has his flash marked as heard, so it
                // never sounds later.
                if (!wait && !bright) { _heard[a] = s.flash; continue; }
                // The ground under the man, read again only once he has moved.
                Vector3 at = s.at;
                // Manhattan move in x and z. A step of 0.2 by 0.2 (0.4 in total) reads the ground
                // again; 0.1 by 0.2 does not.
                if (Mathf.Abs(at.x - _gx[a]) + Mathf.Abs(at.z - _gz[a]) > 0.35f)
                { _gx[a] = at.x; _gz[a] = at.z; _gy[a] = SwingCityBoxes.GroundHeightAt(at.x * U, at.z * U, at.y * U + 8f) / U; }
                at.y = _gy[a];
                // Poses above 3 fall back to 0. Pose 3 gets no torch, and poses 1 and 2 make boot
                // steps.
                int pose = s.pose > 3 ? 0 : s.pose;
                float yaw = s.yaw;
                // A waiting man at rest sways a little about his own heading.
                if (wait && pose == 0) yaw += Mathf.Sin(now * 0.7f + s.id * 1.7f) * 1.3f;
                Quaternion turn = Quaternion.Euler(0, yaw, 0);
                Matrix4x4 m = Matrix4x4.TRS(at, turn, Vector3.one);
                Matrix4x4 gun = oned ? SwingArmyRanksBake.RifleAt(pose, at, turn) : default(Matrix4x4);
                // Flashes are drawn even for men no longer waiting; on the real path they sit on
                // the rifle matrix.
                if (bright)
                    Add(ref _flashM, ref _flashN, oned ? SwingArmyRanksBake.FlashAt(gun) : m * SwingArmyRanksBake.FlashIn(pose));
                if (!wait) { _heard[a] = s.flash; continue; }
                float de = (at - eye).sqrMagnitude;
                if (oned)
                {
                    SwingArmyBodies.Look look = SwingArmy.LookOf(s.unit); Color skin = SwingArmyBodies.SkinOf(look, s.id);
                    // Doubles _ones when full. Entries are added in slot order, so ids in _ones
                    // run upward, which OnesAt's merge relies on.
                    if (_oneN >= _ones.Length) System.Array.Resize(ref _ones, _ones.Length * 2);
                    // Skin is stored in linear space when the project renders in linear colour,
                    // matching what the shader receives.
                    _ones[_oneN++] = new One { m = m, gun = gun, at = at, pose = pose, yaw = yaw, id = a,
                        body = SwingArmyRanksBake.BodyOf(look), gear = SwingArmyRanksBake.GearOf(look), skin = (Vector4)(linear ? skin.linear : skin) };
                }
                else
                {
                    // Lists 0 to 3 are the plain poses and 4 to 7 the officers' poses for counted
                    // men under police. This matches Figure(a / 4, a % 4) below.
                    int slot = (police && s.counted ? 1 : 0) * 4 + pose;
                    Add(ref _m[slot], ref _n[slot], m);
                }
                drawn++;
                // The real path adds the glow quad only for far men. At 60° lens² ≈ 0.333, so de
                // must pass 300, about 17.3 m; nearer men get a cone in DrawReal instead.
                if (pose != 3 && SwingArmyRules.Torches)
                { if (!oned) Add(ref _torchM, ref _torchN, m * SwingArmyRanksBake.TorchIn(pose)); else if (de * lens * lens > LampPast * LampPast) Add(ref _torchM, ref _torchN, SwingArmyRanksBake.TorchAt(gun)); }
                // Keeps the nearest stepping man, so a single boot sound plays at him.
                if (pose == 1 || pose == 2) { stepping = true; if (de < heardD) { heardD = de; bootAt = at; } }
                // A changed flash time is a new shot, but it is only heard if it is still bright
                // this frame.
                if (s.flash != _heard[a])
                {
                    _heard[a] = s.flash;
                    if (bright && de < whenD) { heard = true; whenD = de; whenAt = at + Vector3.up * 1.4f; }
                }
            }
            // Reports sound only once Wave is 1 or more, at most every 0.25 s.
            if (heard && gone && now >= _reportAt)
            { _reportAt = now + ReportEvery; SwingSfx.Scene("rifle_tail", whenAt, 0.8f, 24f, 22000f); }
            if (stepping && now >= _bootAt)
            { _bootAt = now + BootEvery; SwingSfx.Scene("boot_step", bootAt, 1.0f, FarShadowMetres, 22000f); }
            if (oned) TapeOnes(now);
            // Stamps the frame and camera so PreCull draws the real parts only for this camera in
            // this frame.
            _oneFrame = Time.frameCount; _drawCam = cam;
            bool replaying = SwingReplay.Replaying;
            if (drawn == 0 && _flashN == 0 && !replaying) return;
            int raws = 0;
            // While replaying, a list is drawn even when empty, because Draw takes its matrices
            // from the replay.
            for (int a = 0; a < _n.Length; a++)
                if (_n[a] != 0 || (replaying && _m[a] != null))
                { Mesh fm = SwingArmyRanksBake.Figure(a / 4, a % 4); raws += Draw(fm, _figureMat, _m[a], _n[a], cam, inst); }
            raws += Draw(SwingArmyRanksBake.TorchQuad, _glowMat, _torchM, _torchN, cam, inst);
            int flashes = Draw(SwingArmyRanksBake.FlashQuad, _glowMat, _flashM, _flashN, cam, inst);
            // Logs once, and only on the simple path; when instanced, all flashes count as one
            // draw.
            if (!_saidDraw && drawn > 0 && !oned)
            {
                _saidDraw = true;
                int shown = raws + (inst ? 1 : flashes);
                Log($"cap · figures: {drawn} drawn in {shown} draws ({(inst ? "instanced" : "one by one")}), "
                    + $"{(police ? "officers" : "militia")}, {SwingArmyRanksBake.MostTriangles} triangles each at most, no shadows");
            }
        }
        /// <summary>
        /// Lists start at 128 and double up to 1023; anything past that is silently dropped.
        /// </summary>
        private static void Add(ref Matrix4x4[] list, ref int n, Matrix4x4 m)
        {
            if (list == null) list = new Matrix4x4[128];
            if (n >= list.Length)
            {
                if (list.Length >= Most) return;
                Array.Resize(ref list, Mathf.Min(Most, list.Length * 2));
            }
            list[n++] = m;
        }

        /// <summary>
        /// Returns the number of draw calls: 1 when instanced, otherwise one per matrix. While
        /// replaying, the list and count are replaced by what SwingReplay.DrawnAt gives, and
        /// nothing is drawn when it returns false.
        /// </summary>
        private static int Draw(Mesh mesh, Material mat, Matrix4x4[] list, int n, Camera cam, bool inst)
        {
            if (mesh == null || mat == null || list == null) return 0;
            Matrix4x4[] use; float[] ub; float[] ur; int count;
            if (SwingReplay.Replaying) { if (!SwingReplay.DrawnAt(list, out use, out ub, out ur, out count, 0f, 0.5f)) return 0; list = use; n = count; }
            else SwingReplay.Drawn(list, list, null, null, n);
            if (n <= 0) return 0;
            // Instanced draws cast no shadows and use no light probes.
            if (inst) { Graphics.DrawMeshInstanced(mesh, 0, mat, list, n, null, UnityEngine.Rendering.ShadowCastingMode.Off, false, 0, cam, LightProbeUsage.Off); return 1; }
            for (int i = 0; i < n; i++) Graphics.DrawMesh(mesh, list[i], mat, 0, cam, 0, null, false, false, false);
            return n;
        }

        /// <summary>
        /// Snapshots are taken at most 20 per second; a replay time more than 0.3 s from every
        /// snapshot shows no men.
        /// </summary>
        private const float TapeRate = 20f, TapeGap = 0.3f;

        private static readonly List<float> _tapeT = new List<float>(256);
        private static readonly List<Taped[]> _tapeS = new List<Taped[]>(256);
        private static float _tapeLast = -999;

        /// <summary>Records the placed men while a recording runs, and reads them back from the tape while a replay runs.</summary>
        private static void TapeOnes(float now)
        {
            if (SwingReplay.Replaying) { OnesAt(SwingReplay.PoseTime); return; }
            // Drops snapshots older than 1 s before SwingReplay.From, so the tape covers only the
            // replayable span.
            float cut = SwingReplay.From - 1f;
            int cut2 = 0; while (cut2 < _tapeT.Count && _tapeT[cut2] < cut) cut2++;
            if (cut2 > 0) { _tapeT.RemoveRange(0, cut2); _tapeS.RemoveRange(0, cut2); }
            // At most one snapshot every 0.05 s, and only while recording.
            if (!SwingReplay.Recording || now - _tapeLast < 1f / TapeRate) return;
            int tn = _tapeT.Count;
            // An empty frame is taped only right after a non-empty one, which marks the men as
            // gone.
            if (_oneN == 0) { if (tn == 0 || _tapeS[tn - 1].Length == 0) return; }
            _tapeLast = now;
            Taped[] men = new Taped[_oneN];
            // Packs body, gear and pose a byte each. Body 2, gear 1, pose 3 gives 2 + 256 + 196608
            // = 196866; Stand unpacks it with & 0xFF.
            for (int i = 0; i < _oneN; i++) { ref One o = ref _ones[i]; men[i] = new Taped { id = o.id, code = o.body | o.gear << 8 | o.pose << 16, at = o.at, yaw = o.yaw, skin = o.skin }; }
            _tapeT.Add(now); _tapeS.Add(men);
        }

        /// <summary>
        /// Rebuilds _ones for replay time t from the two snapshots around it. With times 1.00 and
        /// 1.05 and t = 1.02, to = 1, i0 = 0, i1 = 1 and f = 0.4.
        /// </summary>
        private static void OnesAt(float t)
        {
            _oneN = 0;
            int tn = _tapeT.Count;
            if (tn == 0 || t < _tapeT[0] - TapeGap) return;
            int to = 0; while (to < tn && _tapeT[to] < t) to++;
            // Past either end of the tape, both indices clamp to the same snapshot and f becomes
            // 0.
            int i0 = Mathf.Max(0, to - 1), i1 = Mathf.Min(tn - 1, to);
            float st = _tapeT[i0], su = _tapeT[i1];
            if (Mathf.Min(Mathf.Abs(t - st), Mathf.Abs(su - t)) > TapeGap) return;
            float f = su - st > 0.00001f ? Mathf.Clamp01((t - st) / (su - st)) : 0;
            // Across a gap over 0.6 s the men snap to the nearer snapshot instead of sliding.
            if (su - st > 0.6f) f = f < 0.5f ? 0 : 1;
            Taped[] a = _tapeS[i0], b = _tapeS[i1];
            int p = 0, q = 0;
            // Merges two id-sorted snapshots. A man in both is blended; a man in only one shows
            // while that snapshot is the nearer one.
            while (p < a.Length || q < b.Length)
            {
                bool ap = p < a.Length, bp = q < b.Length;
                if (ap && bp && a[p].id == b[q].id) { Stand(a[p], b[q], f); p++; q++; }
                else if (ap && (!bp || a[p].id < b[q].id)) { if (f < 0.5f) Stand(a[p], a[p], 0); p++; }
                else { if (f >= 0.5f) Stand(b[q], b[q], 0); q++; }
            }
        }

        /// <summary>
        /// Discrete fields and skin come from the nearer snapshot; position is blended and yaw
        /// turns the short way, then both matrices are rebuilt.
        /// </summary>
        private static void Stand(in Taped x, in Taped y, float f)
        {
            if (_oneN >= _ones.Length) System.Array.Resize(ref _ones, _ones.Length * 2);
            ref One o = ref _ones[_oneN++];
            int code = f < 0.5f ? x.code : y.code;
            o.id = x.id;
            o.body = code & 0xFF;
            o.gear = (code >> 8) & 0xFF;
            o.pose = (code >> 16) & 0xFF;
            o.at = Vector3.LerpUnclamped(x.at, y.at, f);
            o.yaw = Mathf.LerpAngle(x.yaw, y.yaw, f);
            o.skin = f < 0.5f ? x.skin : y.skin;
            Quaternion q = Quaternion.Euler(0, o.yaw, 0);
            o.m = Matrix4x4.TRS(o.at, q, Vector3.one);
            o.gun = SwingArmyRanksBake.RifleAt(o.pose, o.at, q);
        }

        /// <summary>
        /// Creates batches lazily, so unused cut and pose slots never allocate.
        /// </summary>
        private static Batch Of(Batch[] all, int i)
        {
            Batch b = all[i];
            if (b == null) all[i] = b = new Batch();
            return b;
        }

        /// <summary>
        /// onPreCull fires for every camera, and possibly more than once per frame, so this draws
        /// at most once, for Tick's camera in Tick's frame.
        /// </summary>
        private static void PreCull(Camera cam)
        {
            if (cam == null || cam != _drawCam || _oneFrame != Time.frameCount || _drawnFrame == Time.frameCount) return;
            _drawnFrame = Time.frameCount;
            if (_oneN > 0 && SwingArmyRanksBake.Real) DrawReal(cam);
        }

        /// <summary>The placed men's real parts, batched by shadow, part and pose, with every torch's cone in one mesh.</summary>
        private static void DrawReal(Camera cam)
        {
            GeometryUtility.CalculateFrustumPlanes(cam, _planes);
            Vector3 eye = cam.transform.position;
            int shadows = SwingArmyOptions.ManShadowsNow;
            // Mode 2 casts within the lesser of the quality shadow distance and the option's
            // shadow range, plus 10.
            float far = Mathf.Min(QualitySettings.shadowDistance, SwingArmyOptions.Shadow(60f)) + LampPast;
            bool torches = SwingArmyRules.Torches;
            for (int i = 0; i < _bodyB.Length; i++) if (_bodyB[i] != null) _bodyB[i].n = 0;
            for (int i = 0; i < _gearB.Length; i++) if (_gearB[i] != null) _gearB[i].n = 0;
            for (int i = 0; i < _rifleB.Length; i++) if (_rifleB[i] != null) _rifleB[i].n = 0;
            _coneV.Clear(); _coneU.Clear(); _coneI.Clear();
            Vector3[] coneV = SwingArmyRanksBake.ConeV;
            Vector2[] coneU = SwingArmyRanksBake.ConeUV;
            int[] coneT = SwingArmyRanksBake.ConeT;
            Vector3 beam = SwingGunProp.TorchBeamLocal;
            int inView = 0;
            Vector4 none = default;
            for (int o = 0; o < _oneN; o++)
            {
                ref One p = ref _ones[o];
                Vector3 mid = p.at + Vector3.up * 0.9f;
                float d = Vector3.Distance(mid, eye);
                // ManShadowsNow 2 casts within far, 1 only within 12, and 0 never.
                bool cast = shadows == 2 ? d < far : shadows == 1 && d <= FarShadowMetres;
                bool seen = true;
                for (int v = 0; v < 6 && seen; v++) seen = _planes[v].GetDistanceToPoint(mid) >= -Reach;
                // Men out of view are still drawn when they cast, so their shadows can fall into
                // view.
                if (!seen && !cast) continue;
                int u = cast ? 1 : 0;
                if (seen) inView++;
                // Only body batches carry skin; the gear index 0 means no gear.
                Of(_bodyB, u * BodyBatches + p.body * 4 + p.pose).Add(in p.m, in p.skin, true);
                if (p.gear > 0) Of(_gearB, u * GearBatches + p.gear * 4 + p.pose).Add(in p.m, in none, false);
                Of(_rifleB, u).Add(in p.gun, in none, false);
                // Cones are built only for men in view; their vertices go to world space through
                // the rifle matrix, and the indices are offset by first.
                if (seen && torches && coneV != null)
                {
                    int first = _coneV.Count;
                    for (int x = 0; x < coneV.Length; x++) { _coneV.Add(p.gun.MultiplyPoint3x4(coneV[x] + beam)); _coneU.Add(coneU[x]); }
                    for (int y = 0; y < coneT.Length; y++) _coneI.Add(first + coneT[y]);
                }
            }
            int draws = 0;
            for (int z = 0; z < 2; z++)
            {
                ShadowCastingMode mode = z == 1 ? ShadowCastingMode.On : ShadowCastingMode.Off;
                for (int i = 0; i < BodyBatches; i++)
                {
                    Batch b = _bodyB[z * BodyBatches + i];
                    // Body batches always add with cloth, so props exists once any man has been
                    // added.
                    if (b == null || b.n == 0 || b.props == null) continue;
                    b.props.SetVectorArray(SkinId, b.skin);
                    draws += Pieces(SwingArmyRanksBake.BodyPieces(i / 4, i % 4), b, cam, mode);
                }
                for (int i = 0; i < GearBatches; i++)
                {
                    Batch b = _gearB[z * GearBatches + i];
                    if (b == null || b.n == 0) continue;
                    draws += Pieces(SwingArmyRanksBake.GearPieces(i / 4, i % 4), b, cam, mode);
                }
                Batch rb = _rifleB[z];
                // The rifle mesh with a torch fitted is used whenever torches are on.
                Mesh rifle = torches ? SwingArmyRanksBake.RifleTorch : SwingArmyRanksBake.RiflePlain;
                Material rifleMat = SwingArmyRanksBake.RifleMat;
                if (rb != null && rb.n > 0 && rifle != null && rifleMat != null)
                {
                    Graphics.DrawMeshInstanced(rifle, 0, rifleMat, rb.m, rb.n, null, mode, true, 0, cam, LightProbeUsage.BlendProbes);
                    draws++;
                }
            }
            if (_coneV.Count > 0)
            {
                Material beamMat = SwingGunProp.TorchBeamMaterial;
                // One dynamic mesh holds every cone and is rebuilt each frame.
                if (_cones == null)
                {
                    _cones = new Mesh { name = "SwingArmyRanks torch cones", hideFlags = HideFlags.DontSave };
                    _cones.MarkDynamic();
                }
                _cones.Clear();
                _cones.SetVertices(_coneV);
                _cones.SetUVs(0, _coneU);
                _cones.SetTriangles(_coneI, 0, false);
                _cones.RecalculateBounds();
                if (beamMat != null)
                {
                    // Identity matrix, because the cone vertices are already in world space.
                    Graphics.DrawMesh(_cones, Matrix4x4.identity, beamMat, 0, cam, 0, null, false, false, false);
                    draws++;
                }
            }
            if (!_saidDraw)
            {
                _saidDraw = true;
                Log($"cap · figures: {_oneN} standing, {inView} of them in view, in {draws} draws (instanced, real parts: "
                    + $"the man's own materials, skin per instance, about {SwingArmyRanksBake.MostTriangles} triangles each at most), "
                    + (shadows == 2 ? "shadows as the men's: all" : shadows == 1 ? "shadows as the men's: inside 12 m" : "shadows as the men's: none"));
            }
        }

        /// <summary>
        /// Draws each piece instanced, passing the skin block only for cloth pieces; returns the
        /// number of draw calls made.
        /// </summary>
        private static int Pieces(List<SwingArmyRanksBake.Piece> pieces, Batch b, Camera cam, ShadowCastingMode cast)
        {
            if (pieces == null) return 0;
            int draws = 0;
            for (int i = 0; i < pieces.Count; i++)
            {
                SwingArmyRanksBake.Piece p = pieces[i];
                if (p.mesh == null || p.mat == null) continue;
                Graphics.DrawMeshInstanced(p.mesh, 0, p.mat, b.m, b.n, p.cloth ? b.props : null, cast, p.receive, p.layer, cam, p.probes);
                draws++;
            }
            return draws;
        }

        /// <summary>
        /// Eight lists: two groups of men times four poses, counted in _n.
        /// </summary>
        private static readonly Matrix4x4[][] _m = new Matrix4x4[8][];
        private static readonly int[] _n = new int[8];
        private static Matrix4x4[] _flashM = new Matrix4x4[32], _torchM = new Matrix4x4[128];
        private static float[] _gx = new float[0], _gz = new float[0], _gy = new float[0], _heard = new float[0];

        /// <summary>
        /// One placed man on the real path: body and rifle matrices, ground position, skin, cut
        /// indices, pose, slot id and yaw.
        /// </summary>
        private struct One { public Matrix4x4 m, gun; public Vector3 at; public Vector4 skin; public int body, gear, pose, id; public float yaw; }

        /// <summary>
        /// A man's taped state, with body, gear and pose packed into code.
        /// </summary>
        private struct Taped { public int id; public int code; public Vector3 at; public float yaw; public Vector4 skin; }

        private static Mesh _cones;

        private static Camera _drawCam; private static int _drawnFrame = -1;

        private static One[] _ones = new One[128];
        private static int _oneFrame = -1;

        /// <summary>
        /// Matrices for one instanced draw, with an optional per-instance skin array kept the same
        /// length as m.
        /// </summary>
        private sealed class Batch
        {
            public Matrix4x4[] m = new Matrix4x4[64]; public int n; public Vector4[] skin; public MaterialPropertyBlock props;

            public void Add(in Matrix4x4 at, in Vector4 tone, bool cloth)
            {
                if (n >= m.Length)
                {
                    if (m.Length >= Most) return;
                    Array.Resize(ref m, Mathf.Min(Most, m.Length * 2));
                }
                if (cloth)
                {
                    // Whenever the skin array grows, a fresh property block comes with it.
                    if (skin == null || skin.Length < m.Length) { var grown = new Vector4[m.Length]; if (skin != null) Array.Copy(skin, grown, skin.Length); skin = grown; props = new MaterialPropertyBlock(); }
                    skin[n] = tone;
                }
                m[n++] = at;
            }
        }
        private static readonly Batch[] _bodyB = new Batch[24], _gearB = new Batch[24], _rifleB = new Batch[2];

        private static readonly Plane[] _planes = new Plane[6];
        private static readonly List<Vector3> _coneV = new List<Vector3>(1024); private static readonly List<Vector2> _coneU = new List<Vector2>(1024); private static readonly List<int> _coneI = new List<int>(2048);

        /// <summary>
        /// Hooks camera pre-cull for the real parts and runs Tick each LateUpdate. Each error path
        /// logs its first throw, then a count every 600th.
        /// </summary>
        private sealed class Runner : MonoBehaviour
        {
            void OnEnable() { Camera.onPreCull += Lens; }
            void OnDisable() { Camera.onPreCull -= Lens; }
            private int _oopsLens;
            private void Lens(Camera cam)
            {
                try { SwingArmyRanks.PreCull(cam); }
                catch (Exception e) { if (_oopsLens++ == 0) Debug.LogError("[SWING] army · figures · the real parts' draw threw: " + e); else if (_oopsLens % 600 == 0) Debug.LogWarning("[SWING] army · figures · the real parts' draw has thrown " + _oopsLens + " times"); }
            }

            /// <summary>
            /// LateUpdate runs before cameras cull, so PreCull sees the _ones this frame's Tick
            /// filled.
            /// </summary>
            void LateUpdate()
            { try { Tick(transform); } catch (Exception e) { if (_oops++ == 0) Debug.LogError("[SWING] army · figures · the frame threw: " + e); else if (_oops % 600 == 0) Debug.LogWarning("[SWING] army · figures · the frame has thrown " + _oops + " times"); } }
            private int _oops;
        }
    }
}
