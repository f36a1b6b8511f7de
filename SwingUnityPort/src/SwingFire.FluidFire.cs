/*
 * Runs up to three GPU fluid grids and draws each one as a box with its own material. Fires call
 * Feed each frame, and BoxFor finds, reuses or places a volume for each point. Each call queues
 * one source, and LateUpdate consumes the queue in one Step per live volume before handing the
 * newest field texture to that volume's material. While SwingDirector.On is true, feeding is
 * ignored and the boxes are hidden. PoseBegin, PoseBox and PoseEnd must be called in that order:
 * they save the volumes' placement, let outside code place and step each box directly, then
 * restore the saved placement.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    /// <summary>
    /// A GPU grid simulation of flame and smoke, in up to three volumes placed around
    /// the fires that feed them.
    ///
    /// Each volume is a 44x88x44 grid of 0.14u cells, solved as compute kernels
    /// (advection, forces, vorticity confinement, a Jacobi pressure projection) and
    /// drawn by a material on a box around the grid. A volume that is not fed for 9 s
    /// goes idle and its slot can be reused.
    /// </summary>
    public sealed class SwingFluidFire : MonoBehaviour
    {
        /// <summary>
        /// Grid size in cells; at 0.14u per cell a volume is 6.16u wide and deep and 12.32u tall.
        /// </summary>
        const int W = 44, H = 88, D = 44;
        const float Cell = 0.14f;
        const int MaxVolumes = 3;
        const int MaxSources = 16;
        /// <summary>
        /// Pressure solver passes per step; the count is even, so after the loop the newest
        /// pressure is back in p0.
        /// </summary>
        const int Jacobi = 20;

        /// <summary>
        /// The single running instance, set by Awake and read by every static entry point.
        /// </summary>
        static SwingFluidFire _it;

        ComputeShader _cs;
        Material _look;
        bool _ok;
        int _kAdvect, _kForces, _kCurl, _kConfine, _kDiv, _kJacobi, _kProject, _kClear;
        int _gx, _gy, _gz;

        /// <summary>
        /// True only once Awake has found the shader, the material shader and every kernel without
        /// error.
        /// </summary>
        public static bool On { get { return _it != null && _it._ok; } }

        /// <summary>
        /// Creates the simulation once, except on WebGL or where compute shaders or 3D
        /// render textures are not supported.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // No volumes exist on these platforms, so every static call returns early through the
            // null _it.
            if (Application.platform == RuntimePlatform.WebGLPlayer) return;
            if (!SystemInfo.supportsComputeShaders || !SystemInfo.supports3DRenderTextures) return;
            // Only one instance is created, even if one was placed in the scene by hand.
            if (FindFirstObjectByType<SwingFluidFire>() != null) return;
            GameObject go = new GameObject("~SwingFluidFire");
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingFluidFire>();
        }

        private void Awake()
        {
            // _it is set before the checks, so a failed check still leaves On false through _ok
            // rather than through a null _it.
            _it = this;
            try
            {
                _cs = Resources.Load<ComputeShader>("SwingFluidFire");
                Shader sh = Shader.Find("Swing/FluidFire");
                // Returning here leaves _ok false, so Feed, Covers and LateUpdate all do nothing.
                if (_cs == null || sh == null || !sh.isSupported)
                { Debug.Log("[SWING] fluid fire · not available here, particles only"); return; }
                _kAdvect = _cs.FindKernel("Advect");
                _kForces = _cs.FindKernel("Forces");
                _kCurl = _cs.FindKernel("Curl");
                _kConfine = _cs.FindKernel("Confine");
                _kDiv = _cs.FindKernel("Divergence");
                _kJacobi = _cs.FindKernel("Jacobi");
                _kProject = _cs.FindKernel("Project");
                _kClear = _cs.FindKernel("Clear");
                int[] kernels = { _kAdvect, _kForces, _kCurl, _kConfine, _kDiv, _kJacobi, _kProject, _kClear };
                // A single unsupported kernel disables the whole simulation.
                for (int i = 0; i < kernels.Length; i++)
                    if (!_cs.IsSupported(kernels[i]))
                    { Debug.Log("[SWING] fluid fire · a kernel is not supported here, particles only"); return; }
                _look = new Material(sh) { name = "FluidFire" };
                _look.SetFloat("_Density", 9f);
                // Thread groups per axis, rounded up for groups 8 wide: 44 gives 6, and 88 gives
                // 11.
                _gx = (W + 7) / 8; _gy = (H + 7) / 8; _gz = (D + 7) / 8;
                _ok = true;
            }
            catch (Exception e)
            {
                // Any exception during setup turns the simulation off instead of stopping the
                // scene.
                Debug.LogWarning("[SWING] fluid fire · off: " + e.Message);
                _ok = false;
            }
        }

        /// <summary>
        /// Feed heat/smoke/velocity into the volume covering a point for the next step.
        /// `radius` is in world units; at most 16 sources per volume per step.
        /// </summary>
        public static void Feed(Vector3 at, float radius, float heat, float smoke, float up,
                                float flicker = 0.6f)
        {
            if (_it == null || !_it._ok) return;
            if (SwingDirector.On) return;
            Vol v = _it.BoxFor(at);
            if (v == null) return;
            // Sources beyond 16 in one step are dropped, but the volume is still kept alive by
            // earlier feeds.
            if (v.count >= MaxSources) return;
            // Converts the point to grid cells from the volume's corner, so a point 1.4u in from
            // the corner has x = 10.
            Vector3 local = (at - v.min) / Cell;
            // The radius is stored in cells with a floor of 1.5; for example, radius 0.1 gives
            // 0.71 cells, which is raised to 1.5.
            v.src[v.count] = new Vector4(local.x, local.y, local.z, Mathf.Max(1.5f, radius / Cell));
            v.srcK[v.count] = new Vector4(heat, smoke, up, flicker);
            v.count++;
            // fedAt is what keeps the volume from going idle after 9 s and from being taken by
            // BoxFor after 1.5 s.
            v.fedAt = Time.time;
        }

        /// <summary>Is this point already inside a live volume ?</summary>
        public static bool Covers(Vector3 at)
        {
            if (_it == null || !_it._ok) return false;
            if (SwingDirector.On) return false;
            for (int i = 0; i < MaxVolumes; i++)
            {
                Vol v = _it._vols[i];
                // Only volumes fed within the last 0.5 s count as covering a point.
                if (v == null || !v.live || Time.time - v.fedAt >= 0.5f) continue;
                if (Inside(v, at, 1f)) return true;
            }
            return false;
        }

        /// <summary>
        /// The margin is in world units and is converted to cells. Horizontally the point must be
        /// at least that far inside the walls. Vertically it must lie between one cell below the
        /// floor and 45% of the height (39.6 cells, about 5.5u).
        /// </summary>
        private static bool Inside(Vol v, Vector3 p, float margin)
        {
            Vector3 local = (p - v.min) / Cell;
            float m = margin / Cell;
            return local.x > m && local.x < W - m && local.z > m && local.z < D - m
                && local.y > -1f && local.y < H * 0.45f;
        }

        /// <summary>
        /// The volume already grown around a point, or a free one, or the oldest one not
        /// fed for 1.5 s, grown around it and standing on the ground below it.
        /// </summary>
        private Vol BoxFor(Vector3 at)
        {
            for (int i = 0; i < MaxVolumes; i++)
            {
                Vol v = _vols[i];
                // A live volume already holding the point is reused, so nearby fires share one
                // grid.
                if (v != null && v.live && Inside(v, at, 1.2f)) return v;
            }
            int slot = -1;
            float oldest = float.MaxValue;
            // An empty or idle slot is taken at once. Otherwise the slot whose last feed is oldest
            // is taken, but only among those not fed for more than 1.5 s.
            for (int i = 0; i < MaxVolumes; i++)
            {
                Vol v = _vols[i];
                if (v == null || !v.live) { slot = i; break; }
                if (Time.time - v.fedAt <= 1.5f) continue;
                if (v.fedAt < oldest) { oldest = v.fedAt; slot = i; }
            }
            // All three volumes are busy, so the feed is dropped.
            if (slot < 0) return null;
            if (_vols[slot] == null) _vols[slot] = Make();
            Vol vol = _vols[slot];
            // The default floor is 0.6u below the point if the ray hits nothing.
            float floor = at.y - 0.6f;
            // The ray hits every layer except 2, 5, 6 and 30.
            int mask = ~((1 << 2) | (1 << 5) | (1 << 6) | (1 << 30));
            // The ray starts 0.5u above the point and runs 4u down, so it finds ground from 0.5u
            // above the point to 3.5u below it; triggers are ignored.
            if (Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, out RaycastHit h, 4f,
                                mask, QueryTriggerInteraction.Ignore))
                floor = h.point.y;
            // The box is centred on the point horizontally (3.08u to each side) and its bottom
            // sits 0.15u below the floor.
            vol.min = new Vector3(at.x - W * Cell * 0.5f, floor - 0.15f, at.z - D * Cell * 0.5f);
            vol.live = true;
            vol.bornAt = Time.time;
            vol.fedAt = Time.time;
            vol.count = 0;
            // The slot may still hold another fire's field, so both ping-pong halves are zeroed.
            ClearVol(vol);
            // A unit cube, centred on the grid and scaled to its world size, serves as the drawing
            // volume.
            vol.box.transform.position = vol.min
                + new Vector3(W, H, D) * Cell * 0.5f;
            vol.box.transform.localScale = new Vector3(W, H, D) * Cell;
            vol.box.SetActive(true);
            return vol;
        }

        /// <summary>
        /// Allocates a volume's eight 3D textures and its drawing cube. The material is copied so
        /// that each volume can carry its own field texture and bounds.
        /// </summary>
        private Vol Make()
        {
            Vol vol = new Vol();
            // Each 0/1 pair is a ping-pong pair: a pass reads 0, writes 1, then the two are
            // swapped.
            vol.vel0 = Rt(RenderTextureFormat.ARGBHalf);
            vol.vel1 = Rt(RenderTextureFormat.ARGBHalf);
            vol.fld0 = Rt(RenderTextureFormat.RGHalf);
            vol.fld1 = Rt(RenderTextureFormat.RGHalf);
            vol.p0 = Rt(RenderTextureFormat.RHalf);
            vol.p1 = Rt(RenderTextureFormat.RHalf);
            vol.div = Rt(RenderTextureFormat.RHalf);
            vol.curl = Rt(RenderTextureFormat.ARGBHalf);
            vol.box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            vol.box.name = "FluidFire~nomerge";
            // The collider is removed so the box takes no part in physics or raycasts.
            Destroy(vol.box.GetComponent<Collider>());
            vol.box.transform.SetParent(transform, false);
            vol.mr = vol.box.GetComponent<MeshRenderer>();
            vol.mat = new Material(_look);
            vol.mr.sharedMaterial = vol.mat;
            vol.mr.shadowCastingMode = ShadowCastingMode.Off;
            vol.mr.receiveShadows = false;
            vol.box.SetActive(false);
            return vol;
        }

        /// <summary>
        /// Builds a W by H texture with D slices. Random write is enabled so compute kernels can
        /// write it, and clamping keeps sampling at the edges from wrapping around.
        /// </summary>
        private static RenderTexture Rt(RenderTextureFormat f)
        {
            RenderTexture t = new RenderTexture(W, H, 0, f, RenderTextureReadWrite.Linear);
            t.dimension = TextureDimension.Tex3D;
            t.volumeDepth = D;
            t.enableRandomWrite = true;
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            t.name = "SwingFluid";
            t.Create();
            return t;
        }

        /// <summary>
        /// Zeroes velocity, field and pressure in both halves of their pairs. The divergence and
        /// curl textures are skipped because Step rewrites each of them before reading it.
        /// </summary>
        private void ClearVol(Vol v)
        {
            Sizes();
            RenderTexture[][] planes = {
                new[] { v.vel0, v.fld0, v.p0 },
                new[] { v.vel1, v.fld1, v.p1 }
            };
            for (int i = 0; i < 2; i++)
            {
                _cs.SetTexture(_kClear, "_VelOut", planes[i][0]);
                _cs.SetTexture(_kClear, "_FldOut", planes[i][1]);
                _cs.SetTexture(_kClear, "_POut", planes[i][2]);
                _cs.Dispatch(_kClear, _gx, _gy, _gz);
            }
        }

        /// <summary>
        /// The compute shader is shared by all volumes, so its constants are set again before each
        /// batch of dispatches.
        /// </summary>
        private void Sizes()
        {
            _cs.SetInts("_Size", W, H, D);
            _cs.SetFloat("_Cell", Cell);
        }

        // --- driving the volumes from outside ---

        /// <summary>How many volumes there are.</summary>
        public static int Boxes { get { return MaxVolumes; } }

        /// <summary>What box `i` fed in its last step : its corner and its sources.</summary>
        public static bool Fed(int i, out Vector3 min, out int count,
                               Vector4[] src, Vector4[] srcK)
        {
            // The out values are set before any early return, as C# requires.
            min = Vector3.zero;
            count = 0;
            if (_it == null || !_it._ok || _posed || i < 0 || i >= MaxVolumes) return false;
            Vol v = _it._vols[i];
            // Reports only a step that had sources and ran within the last 0.2 s.
            if (v == null || !v.live || v.lastCount <= 0 || Time.time - v.lastAt > 0.2f)
                return false;
            min = v.min;
            // The count is clipped to the caller's arrays, which must not be null.
            count = Mathf.Min(v.lastCount, Mathf.Min(src.Length, srcK.Length));
            Array.Copy(v.lastSrc, src, count);
            Array.Copy(v.lastSrcK, srcK, count);
            return true;
        }

        /// <summary>
        /// Parks the volumes, keeping their state, and hands them over to `PoseBox`.
        /// </summary>
        public static void PoseBegin()
        {
            if (_it == null || !_it._ok || _posed) return;
            _posed = true;
            for (int i = 0; i < MaxVolumes; i++)
            {
                Vol v = _it._vols[i];
                if (v == null) continue;
                // Saved so that PoseEnd can put each volume back where it was.
                v.live0 = v.live;
                v.min0 = v.min;
                v.fedAt0 = v.fedAt;
                v.bornAt0 = v.bornAt;
                v.live = false;
                v.count = 0;
                v.box.SetActive(false);
            }
        }

        /// <summary>
        /// Drives box `i` directly. `on' false hides it. A `dt' above zero feeds it the
        /// given sources and steps it; `reset' clears it first, as does a new corner.
        /// </summary>
        public static void PoseBox(int i, bool on, Vector3 min, int count,
                                   Vector4[] src, Vector4[] srcK, float dt, bool reset)
        {
            if (_it == null || !_it._ok || !_posed || i < 0 || i >= MaxVolumes) return;
            SwingFluidFire f = _it;
            Vol v = f._vols[i];
            // Hiding an unlive or never-made box does nothing.
            if (!on) { if (v != null && v.live) { v.live = false; v.box.SetActive(false); } return; }
            if (v == null) v = f._vols[i] = f.Make();
            // The volume is rebuilt when reset is asked, when it is not live, or when the corner
            // moved more than 0.001u (the square root of 1e-6).
            if (reset || !v.live || (v.min - min).sqrMagnitude > 1e-6f)
            {
                v.min = min;
                v.live = true;
                v.count = 0;
                f.ClearVol(v);
                v.box.transform.position = v.min + new Vector3(W, H, D) * Cell * 0.5f;
                v.box.transform.localScale = new Vector3(W, H, D) * Cell;
                v.box.SetActive(true);
            }
            v.mr.enabled = true;
            if (dt > 0f)
            {
                // Null arrays give zero sources; otherwise the count is capped at 16 and at both
                // array lengths.
                v.count = src != null && srcK != null
                    ? Mathf.Min(count, Mathf.Min(MaxSources, Mathf.Min(src.Length, srcK.Length))) : 0;
                for (int s = 0; s < v.count; s++) { v.src[s] = src[s]; v.srcK[s] = srcK[s]; }
                // A posed step is capped at 1/15 s; an exception here turns the simulation off for
                // good.
                try { f.Step(v, Mathf.Min(dt, 1f / 15f)); }
                catch (Exception e)
                {
                    Debug.LogWarning("[SWING] fluid fire · off: " + e.Message);
                    f._ok = false;
                    return;
                }
                // Sources last for one step only; the next call must pass them again.
                v.count = 0;
            }
            v.mat.SetTexture("_Field", v.fld0);
            v.mat.SetVector("_BoxMin", v.min);
            v.mat.SetVector("_BoxSize", new Vector3(W, H, D) * Cell);
        }

        /// <summary>Restores the volumes parked by `PoseBegin`.</summary>
        public static void PoseEnd()
        {
            if (_it == null || !_posed) return;
            // _posed is cleared even when the simulation has failed, so a later PoseBegin can run.
            _posed = false;
            if (!_it._ok) return;
            for (int i = 0; i < MaxVolumes; i++)
            {
                Vol v = _it._vols[i];
                if (v == null) continue;
                v.live = v.live0;
                v.min = v.min0;
                v.fedAt = v.fedAt0;
                v.bornAt = v.bornAt0;
                v.count = 0;
                if (v.live)
                {
                    // The textures were stepped while posed, so a restored live volume starts from
                    // an empty grid at its saved corner.
                    _it.ClearVol(v);
                    v.box.transform.position = v.min + new Vector3(W, H, D) * Cell * 0.5f;
                    v.box.transform.localScale = new Vector3(W, H, D) * Cell;
                }
                v.box.SetActive(v.live);
            }
        }

        /// <summary>
        /// Shared by all static calls; while true, LateUpdate leaves the volumes alone.
        /// </summary>
        private static bool _posed;

        // --- the sim ---

        private void LateUpdate()
        {
            if (!_ok || _posed) return;
            // Capping dt at 1/30 s keeps a long frame from making one large, unstable step.
            float dt = Mathf.Min(Time.deltaTime, 1f / 30f);
            bool cut = SwingDirector.On;
            for (int s = 0; s < MaxVolumes; s++)
            {
                Vol v = _vols[s];
                if (v == null || !v.live) continue;
                v.mr.enabled = !cut;
                // While cut, renderers stay hidden and queued sources are thrown away without
                // stepping.
                if (cut || dt <= 0f) { v.count = 0; continue; }
                // A volume not fed for 9 s goes idle and frees its slot.
                if (Time.time - v.fedAt > 9f) { v.live = false; v.box.SetActive(false); v.count = 0; continue; }
                // A snapshot of this step's sources, which Fed can read back within 0.2 s.
                v.lastCount = v.count;
                v.lastAt = Time.time;
                if (v.count > 0) { Array.Copy(v.src, v.lastSrc, v.count); Array.Copy(v.srcK, v.lastSrcK, v.count); }
                try { Step(v, dt); }
                catch (Exception e)
                {
                    Debug.LogWarning("[SWING] fluid fire · off: " + e.Message);
                    _ok = false;
                    // After a failure every box is hidden and no further volume is stepped.
                    foreach (Vol off in _vols) if (off != null) off.box.SetActive(false);
                    break;
                }
                // A plume is emitted with chance dt times 5 per frame, about 5 per second at any
                // frame rate. Its size is the summed smoke times 0.35, clamped to 1.5–4; for
                // example, smoke totals of 6 give 2.1.
                if (Time.time - v.fedAt < 0.5f && v.count > 0 && UnityEngine.Random.value < dt * 5f)
                {
                    float head = 0f;
                    for (int i = 0; i < v.count; i++) head += v.srcK[i].y;
                    SwingFire.Plume(v.min + new Vector3(W * 0.5f, H * 0.78f, D * 0.5f) * Cell
                                    + UnityEngine.Random.insideUnitSphere * 0.8f,
                                    Mathf.Clamp(head * 0.35f, 1.5f, 4f));
                }
                // The queue is emptied so that next frame's Feed calls start at index 0.
                v.count = 0;
                // Set after the step, since the swaps change which texture fld0 refers to.
                v.mat.SetTexture("_Field", v.fld0);
                v.mat.SetVector("_BoxMin", v.min);
                v.mat.SetVector("_BoxSize", new Vector3(W, H, D) * Cell);
            }
        }

        /// <summary>
        /// Advects velocity and field, applies forces, adds vorticity confinement, solves for
        /// pressure and projects the velocity. Each pass leaves its newest result in the 0 texture,
        /// and the next pass depends on that order.
        /// </summary>
        private void Step(Vol v, float dt)
        {
            ComputeShader c = _cs;
            Sizes();
            c.SetFloat("_Dt", dt);
            c.SetFloat("_Time", Time.time);
            // Heat cools faster than smoke hangs.
            c.SetFloat("_VelKeep", Mathf.Exp(-0.35f * dt));
            c.SetFloat("_SmokeKeep", Mathf.Exp(-0.22f * dt)) ;
            c.SetFloat("_HeatKeep", Mathf.Exp(-2.7f * dt));
            c.SetFloat("_Buoyancy", 14f);
            c.SetFloat("_Weight", 1.2f);
            c.SetFloat("_Vort", 3.2f);
            // Horizontal wind only.
            Vector3 wind = SwingFire.WindNow;
            c.SetVector("_Wind", new Vector4(wind.x, 0f, wind.z, 0f));
            c.SetFloat("_WindK", 0.8f);
            // All 16 slots are always uploaded; _Count tells the kernels how many are valid this
            // step.
            c.SetInt("_Count", v.count);
            c.SetVectorArray("_Src", v.src);
            c.SetVectorArray("_SrcK", v.srcK);

            c.SetTexture(_kAdvect, "_VelIn", v.vel0);
            c.SetTexture(_kAdvect, "_FldIn", v.fld0);
            c.SetTexture(_kAdvect, "_VelOut", v.vel1);
            c.SetTexture(_kAdvect, "_FldOut", v.fld1);
            c.Dispatch(_kAdvect, _gx, _gy, _gz);
            Swap(ref v.vel0, ref v.vel1);
            Swap(ref v.fld0, ref v.fld1);

            c.SetTexture(_kForces, "_VelIn", v.vel0);
            c.SetTexture(_kForces, "_FldIn", v.fld0);
            c.SetTexture(_kForces, "_VelOut", v.vel1);
            c.SetTexture(_kForces, "_FldOut", v.fld1);
            c.Dispatch(_kForces, _gx, _gy, _gz);
            Swap(ref v.vel0, ref v.vel1);
            Swap(ref v.fld0, ref v.fld1);

            // Curl writes to its own texture, so no swap is needed.
            c.SetTexture(_kCurl, "_VelIn", v.vel0);
            c.SetTexture(_kCurl, "_CurlOut", v.curl);
            c.Dispatch(_kCurl, _gx, _gy, _gz);

            c.SetTexture(_kConfine, "_VelIn", v.vel0);
            c.SetTexture(_kConfine, "_CurlIn", v.curl);
            c.SetTexture(_kConfine, "_VelOut", v.vel1);
            c.Dispatch(_kConfine, _gx, _gy, _gz);
            Swap(ref v.vel0, ref v.vel1);

            c.SetTexture(_kDiv, "_VelIn", v.vel0);
            c.SetTexture(_kDiv, "_DivOut", v.div);
            c.Dispatch(_kDiv, _gx, _gy, _gz);

            // Divergence stays fixed across the iterations, so it is bound once.
            c.SetTexture(_kJacobi, "_DivIn", v.div);
            // p0 is not cleared between steps, so the last step's pressure is the starting guess.
            for (int it = 0; it < Jacobi; it++)
            {
                c.SetTexture(_kJacobi, "_PIn", v.p0);
                c.SetTexture(_kJacobi, "_POut", v.p1);
                c.Dispatch(_kJacobi, _gx, _gy, _gz);
                Swap(ref v.p0, ref v.p1);
            }

            c.SetTexture(_kProject, "_VelIn", v.vel0);
            c.SetTexture(_kProject, "_PIn", v.p0);
            c.SetTexture(_kProject, "_VelOut", v.vel1);
            c.Dispatch(_kProject, _gx, _gy, _gz);
            Swap(ref v.vel0, ref v.vel1);
        }

        /// <summary>
        /// Swaps only the references, so no texture data is copied.
        /// </summary>
        private static void Swap(ref RenderTexture a, ref RenderTexture b)
        {
            RenderTexture t = a; a = b; b = t;
        }

        /// <summary>
        /// Releases the GPU memory of every allocated texture when the component is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            foreach (Vol v in _vols)
            {
                if (v == null) continue;
                RenderTexture[] each = { v.vel0, v.vel1, v.fld0, v.fld1, v.p0, v.p1, v.div, v.curl };
                for (int i = 0; i < each.Length; i++)
                    if (each[i] != null) each[i].Release();
            }
        }

        private readonly Vol[] _vols = new Vol[MaxVolumes];

        /// <summary>
        /// Per-volume state: placement, ping-pong textures, the source queue and its last snapshot,
        /// and the copies saved while posed.
        /// </summary>
        private sealed class Vol
        {
            public bool live;
            public Vector3 min;
            public RenderTexture vel0, vel1, fld0, fld1, p0, p1, div, curl;
            public int count;
            public float fedAt, bornAt;
            public GameObject box;
            public MeshRenderer mr;
            public Material mat;
            public readonly Vector4[] src = new Vector4[MaxSources];
            public readonly Vector4[] srcK = new Vector4[MaxSources];
            public readonly Vector4[] lastSrc = new Vector4[MaxSources];
            public readonly Vector4[] lastSrcK = new Vector4[MaxSources];
            public int lastCount;
            /// <summary>
            /// Starts at -1 so that Fed rejects a volume that has never been stepped.
            /// </summary>
            public float lastAt = -1f;
            public bool live0;
            public Vector3 min0;
            public float fedAt0, bornAt0;
        }
    }
}
