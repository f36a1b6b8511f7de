using System;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingDam : MonoBehaviour
    {
        // MARK: - Searchlights
        //
        // Each searchlight has a lamp with its own lens, so one can burn out while its twin still shines. It also has a visible beam hanging in the air and a pool
        // on whatever it hits. A real Light is kept only for the nearest one or two lamps; the rest get a painted pool.

        static void StepSearchlights(float dt)
        {
            var provider = SearchlightTarget;
            // A provider turns the search on, but clearing it doesn't turn the search off here.
            if (provider != null && !_search) SetSearchlights(true);
            if (_searchlights.Count == 0) return;

            // While a saved take is being watched, the beams are drawn from its tape instead of being simulated.
            if (SwingReplay.Replaying && !SwingReplay.PlayingFile) { SearchReplay(); return; }
            // After a replay the lens, beam and glare still show the replayed state; they are
            // restored to each lamp's own state before simulating.
            if (_searchPosed) SearchBack();

            float now = Time.time;
            _searchT += dt; _searchFrame++;
            Vector3 target = default; bool hasTarget = false;
            if (_search && provider != null)
            {
                try { target = provider();
                      hasTarget = true; }
                catch (Exception) { SearchlightTarget = null; }  // a broken provider is dropped for the rest of the session
            }
            Camera cam = Camera.main;
            Vector3 eye = cam != null ? cam.transform.position : _o;
            float night = SwingTimeOfDay.LampNight;

            bool any = false;
            for (int i = 0; i < _searchlights.Count; i++)
            {
                var s = _searchlights[i];
                if (s.head == null) continue;
                if (s.dead)
                {
                    if (now < s.smokeUntil && now >= s.smokeAt)   // the housing smoking and bursting for a while after the shot
                    {
                        // a runs from 1 just after the shot down to 0 at smokeUntil; puffs come
                        // faster while it is fresh (every 0.11 s near the start, every 0.5 s at
                        // the end), and sparks come only in the first quarter.
                        float a = Mathf.Clamp01((s.smokeUntil - now) / ROut);
                        s.smokeAt = now + Mathf.Lerp(0.5f, 0.11f, a);
                        SwingFire.Wisp(s.head.TransformPoint(0f, 0f, 0.5f), Vector3.up * 0.9f + 0.3f * UnityEngine.Random.insideUnitSphere, 0.4f + 0.5f * a, 1.4f + a, 0.22f);
                        if (a > 0.75f && UnityEngine.Random.value < 0.45f) SwingFire.Sparks(s.head.TransformPoint(0f, 0f, 0.6f), 3, 2.2f);
                    }
                    continue;
                }
                if (_search) Fit(s);
                if (_search || s.lit > 0.01f)   // a lamp that is off and dark doesn't sweep
                {
                    float yaw0 = s.baseYaw + 52f * Mathf.Sin(_searchT * 0.42f + s.phase), pitch0 = ROut + 6f * Mathf.Sin(_searchT * 0.31f + s.phase * 2f);
                    if (hasTarget)
                    {
                        Vector3 d = Loc(target) - s.head.localPosition;
                        // Within 2 m (squared distance 4) the aim direction is unstable, so the
                        // lamp keeps sweeping instead.
                        if (d.sqrMagnitude > 4f)
                        {
                            // A small sine wobble (±1.2° yaw, ±0.8° pitch) keeps a tracking lamp
                            // from looking locked rigid on its target.
                            yaw0 = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg + Mathf.Sin(_searchT * 0.9f + s.phase) * 1.2f;
                            pitch0 = Mathf.Atan2(-d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg + Mathf.Sin(_searchT * 1.3f + s.phase) * 0.8f;
                        }
                    }
                    pitch0 = Mathf.Clamp(pitch0, -6f, 86f);
                    // A damped turntable: it accelerates toward the aim and settles like a motor with weight, rate-limited at both ends.
                    float wn = 3f, wz = 1.24f * wn, dtl = Mathf.Min(dt, 0.05f);
                    // DeltaAngle takes the short way round, so a yaw aim across ±180° doesn't
                    // swing the lamp the long way; pitch has no wrap and uses a plain difference.
                    float ey = Mathf.DeltaAngle(s.yaw, yaw0), ep = pitch0 - s.pitch;
                    // Spring-damper at 3 rad/s natural frequency with damping 1.24 × wn, slightly
                    // overdamped, so the head settles without overshoot; angular rates are clamped
                    // to ±60°/s.
                    s.yawV   = Mathf.Clamp(s.yawV   + (ey * wn * wn - s.yawV   * wz) * dtl, -60f, 60f);
                    s.pitchV = Mathf.Clamp(s.pitchV + (ep * wn * wn - s.pitchV * wz) * dtl, -60f, 60f);
                    // Yaw is kept in [-180, 180); for example 179 + 3 becomes -178.
                    s.yaw   = Mathf.Repeat(s.yaw + s.yawV * dtl + 180f, 360f) - 180f;
                    s.pitch = Mathf.Clamp(s.pitch + s.pitchV * dtl, -6f, 86f);
                    s.head.localRotation = Quaternion.Euler(s.pitch, s.yaw, 0f);
                }

                // The lamp fades up or down with the search, and the lens and beam follow it.
                s.lit = Mathf.MoveTowards(s.lit, _search ? 1f : 0f, dt * (_search ? 5f : 9f));
                bool lit = s.lit > 0.01f;
                if (s.lens != null) { var m = lit ? _lampHead : LensDark(); if (s.lens.sharedMaterial != m) s.lens.sharedMaterial = m; }
                if (s.beamHold != null && s.beamHold.activeSelf != lit) s.beamHold.SetActive(lit);
                if (!lit) { s.real = false;
                    if (s.light != null && s.light.enabled) s.light.enabled = false;
                    if (s.glare != null && s.glare.enabled) s.glare.enabled = false;
                    continue; }

                any = true;
                Vector3 lens = s.head.TransformPoint(0f, 0f, 0.9f), dir = s.head.forward;
                // Each lamp raycasts only every third frame, offset by its index, so the casts are
                // spread over frames; the beam length is eased toward the new value between casts.
                if ((_searchFrame + i) % 3 == 0)   // the beam's end and whether it's lying on the sea
                {
                    float dist = SearchRange; bool hit = false;
                    int rn = Physics.RaycastNonAlloc(lens, dir, _searchRays, SearchRange, SearchEnv, UnityEngine.QueryTriggerInteraction.Ignore);
                    for (int j = 0; j < rn; j++)
                    {
                        var h = _searchRays[j];
                        // Hits on the lamp's own colliders are skipped, and only the nearest
                        // remaining hit is kept, because RaycastNonAlloc returns hits in no
                        // particular order.
                        if (h.collider == null || h.distance >= dist || h.collider.transform.IsChildOf(s.head)) continue;
                        dist = h.distance; hit = true;
                    }
                    bool onSea = false;
                    float seaY = -2.0710058f;
                    // The sea is a flat plane at seaY, tested analytically; it counts only when
                    // the beam points below the horizon and reaches the plane before any collider
                    // hit.
                    if (dir.y < -0.02f) { float tt = (lens.y - seaY) / -dir.y; if (tt > 0f && tt < dist) { dist = tt; hit = true; onSea = true; } }
                    s.hits = hit; s.onSea = onSea;
                    // The length never drops below 2 m; the 0.26 m pushes the end a little past
                    // the surface.
                    s.beamLen = Mathf.Lerp(s.beamLen, Mathf.Max(2f, dist + 0.26f), 0.6f);
                }
                // The spot is measured from 0.64 m along the head, while the raycast starts at 0.9
                // m, so the spot sits a little past the hit.
                s.spot = s.head.TransformPoint(0f, 0f, 0.64f) + dir * s.beamLen;
            }
            SearchNote(any);
            if (!any) return;

            // The shared air once, then each lit lamp's shaft, pool and Light. One tape row triple per lamp (level data, lens position, forward) so a replay can redraw it.
            if (_searchTape == null || _searchTape.Length != 3 * _searchlights.Count) _searchTape = new Vector4[3 * _searchlights.Count];
            Array.Clear(_searchTape, 0, _searchTape.Length);
            SwingHeliBuild.Air(night, Mathf.Clamp01(Mathf.Max(SwingWeather.Rain, Mathf.Max(SwingWeather.Storm, SwingWeather.Fog * 1.4f))), SwingWeather.Rain);
            var best = default(Searchlight); var second = default(Searchlight); float bestD = 1e12f, secondD = 1e12f;
            foreach (var s in _searchlights) { if (s.dead || s.head == null || s.lit <= 0.01f) continue;
                float d = Mathf.Min((s.head.position - eye).sqrMagnitude, (s.spot - eye).sqrMagnitude);
                if (d < bestD) { second = best;  secondD = bestD;  best = s;  bestD = d; }
                else if (d < secondD) { second = s;  secondD = d; } }
            float tanShaft = Mathf.Tan(5f * Mathf.Deg2Rad), glow = SwingHeliBuild.Glow;
            if (_searchMpb == null) _searchMpb = new MaterialPropertyBlock();
            for (int i = 0; i < _searchlights.Count; i++)
            {
                var s = _searchlights[i];
                if (s.dead || s.head == null || s.lit <= 0.01f) continue;
                // Only the two lamps nearest the camera, measured to either the head or the spot,
                // get a real Light, and only within 600 m (360000 is 600²); the rest get painted
                // pools.
                bool real = s.light != null && ((s == best && bestD < 360000f) || (s == second && secondD < 360000f));
                s.real = real;
                if (s.light != null)
                {
                    if (s.light.enabled != real) s.light.enabled = real;
                    if (real) { s.light.range = s.beamLen * 1.6f + 8f; s.light.intensity = Swing.UnityPort.SwingHeliRig.PoolLight * s.lit * Mathf.Lerp(0.3f, 1f, night); }
                }
                // Pool strength: none without a hit, a painted pool for a lamp without a real
                // Light, and a sea pool for a real light on the sea; a real light on solid ground
                // sets 0 because its Light already lights the ground.
                float poold = !s.hits ? 0f : !real ? SwingHeliRig.PoolPainted * glow : s.onSea ? SwingHeliRig.PoolOnSea * glow : 0f;
                // A beam that hits is drawn 30% plus 4 m longer than the hit, with sup 0; an
                // open-air beam keeps its length with sup 1.
                float shaftLen = s.hits ? s.beamLen * 1.3f + 4f : s.beamLen, sup = s.hits ? 0f : 1f;
                if (s.shaft != null) SwingHeliRig.Shape(s.shaft, shaftLen, SearchLampR, tanShaft, 1.5f * s.lit, sup, poold);
                Vector3 lens = s.head.TransformPoint(0f, 0f, 0.66f), fwd = s.head.forward;
                // Tape rows are indexed by lamp slot; dead or dark lamps keep zeroed rows from
                // Array.Clear, which the replay reads as unlit.
                _searchTape[3 * i]     = new Vector4(shaftLen, s.lit, sup, poold);
                _searchTape[3 * i + 1] = lens;
                _searchTape[3 * i + 2] = fwd;
                Glare(s, lens, fwd, s.lit, cam, eye, glow);
            }
            SwingReplay.DrawnVectors(SearchKey, _searchTape);
        }

        /// <summary>The glare of a lamp seen from the camera: a streak that grows as the viewer looks down its shaft.</summary>
        static void Glare(Searchlight s, Vector3 lens, Vector3 dir, float lit, Camera cam, Vector3 eye, float glow)
        {
            if (s.glare == null) return;
            float dist = (eye - lens).magnitude;
            bool show = cam != null && dist > 0.3f && dist < 1500f;
            if (s.glare.enabled != show) s.glare.enabled = show;
            if (!show) return;
            float cos = Vector3.Dot(dir, (eye - lens) / dist);
            // Glare starts just behind side-on (cos -0.05) and is full at about 63° off the axis
            // (cos 0.45); veil (cos⁶) and eyeStab (cos⁶⁰) pick out ever narrower cones down the
            // shaft.
            float face = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.05f, 0.45f, cos));
            float veil = Mathf.Pow(Mathf.Clamp01(cos), 6f), eyeStab = Mathf.Pow(Mathf.Clamp01(cos), 60f);
            s.glare.transform.position = lens;
            // The streak grows with distance so it keeps a visible size far off: 0.5 m nearby,
            // about 12 m at 1 km before the facing terms.
            float streak = (0.5f + dist * 0.011f) * (0.55f + 0.9f * veil + 2f * eyeStab);
            s.glare.GetPropertyBlock(_searchMpb);
            _searchMpb.SetVector("_Size", new Vector4(streak * (1f + 1.2f * eyeStab), streak, 3.5f, 0f));
            _searchMpb.SetFloat("_Glow", (Swing.UnityPort.SwingHeliRig.GlareFace * face + Swing.UnityPort.SwingHeliRig.GlareBroad * veil + Swing.UnityPort.SwingHeliRig.GlareOnEye * eyeStab) * Mathf.Lerp(0.3f, 1f, glow) * lit);
            _searchMpb.SetFloat("_Streak", 0.25f + 0.9f * eyeStab);
            s.glare.SetPropertyBlock(_searchMpb);
        }

        // Records when the beams switched on or off, so a replay knows whether the tape rows apply at a given time.
        static void SearchNote(bool any)
        {
            int n = _searchOnAt.Count;
            // Only changes are recorded, so the lists alternate between on and off, and the first
            // entry is always a switch on.
            if ((n > 0 ? _searchOnWas[n - 1] : false) == any) return;
            float now = Time.time;
            // Entries go one at a time once the second is over 200 s old, and at least three are
            // kept.
            if (_searchOnAt.Count > 2 && _searchOnAt[1] < now - 200f) { _searchOnAt.RemoveAt(0); _searchOnWas.RemoveAt(0); }
            _searchOnAt.Add(now); _searchOnWas.Add(any);
        }

        /// <summary>Draws the searchlights for a replayed moment: each lamp's shaft, lens and glare from what the live frame recorded on the tape,
        /// and dark when the beams were off at that time.</summary>
        static void SearchReplay()
        {
            _searchPosed = true;
            float t = SwingReplay.PoseTime;
            bool on = false;
            // Entries are in time order; the last switch at or before the replay time decides, and
            // before any switch the beams count as off.
            for (int i = 0; i < _searchOnAt.Count && _searchOnAt[i] <= t; i++) on = _searchOnWas[i];
            int n = _searchlights.Count;
            // A tape of the wrong length, or a time the replay has no vectors for, draws every
            // lamp dark.
            bool drawn = on && _searchTape != null && _searchTape.Length == 3 * n && SwingReplay.DrawnVectorsAt(SearchKey, _searchTape);
            Camera cam = Camera.main;
            Vector3 eye = cam != null ? cam.transform.position : _o;
            if (drawn) SwingHeliBuild.Air(SwingTimeOfDay.LampNight, Mathf.Clamp01(Mathf.Max(SwingWeather.Rain, Mathf.Max(SwingWeather.Storm, SwingWeather.Fog * 1.4f))), SwingWeather.Rain);
            float tanShaft = Mathf.Tan(5f * Mathf.Deg2Rad), glow = SwingHeliBuild.Glow;
            if (_searchMpb == null) _searchMpb = new MaterialPropertyBlock();
            for (int i = 0; i < n; i++)
            {
                var s = _searchlights[i];
                if (s.head == null) continue;
                Vector4 row = drawn ? _searchTape[3 * i] : Vector4.zero;   // beam length, level, spark, upness
                bool lit = row.y > 0.01f;
                if (s.lens != null) { var m = lit ? _lampHead : LensDark(); if (s.lens.sharedMaterial != m) s.lens.sharedMaterial = m; }
                if (s.beamHold != null && s.beamHold.activeSelf != lit) s.beamHold.SetActive(lit);
                if (!lit) { if (s.glare != null && s.glare.enabled) s.glare.enabled = false; continue; }
                if (s.shaft != null) SwingHeliRig.Shape(s.shaft, row.x, SearchLampR, tanShaft, 1.5f * row.y, row.z, row.w);
                Vector3 fwd = (Vector3)_searchTape[3 * i + 2];
                // A zero forward from a cleared row falls back to the head's current forward so
                // normalisation can't fail.
                Glare(s, (Vector3)_searchTape[3 * i + 1], fwd.sqrMagnitude > 1e-6f ? fwd.normalized : s.head.forward, row.y, cam, eye, glow);
            }
        }

        /// <summary>Back to the live state after drawing replayed moments: lenses, beams and glare follow each lamp's own state again.</summary>
        static void SearchBack()
        {
            _searchPosed = false;
            foreach (var s in _searchlights)
            {
                if (s.head == null) continue;
                // Dead lamps keep their lens renderer disabled, so its material isn't touched.
                bool lit = !s.dead && s.lit > 0.01f;
                if (s.lens != null && !s.dead) { var m = lit ? _lampHead : LensDark(); if (s.lens.sharedMaterial != m) s.lens.sharedMaterial = m; }
                if (s.beamHold != null && s.beamHold.activeSelf != lit) s.beamHold.SetActive(lit);
                if (!lit && s.glare != null && s.glare.enabled) s.glare.enabled = false;
            }
        }

        static Material LensDark()
            => _lensDark != null ? _lensDark : (_lensDark = Std("DamSearchLensDark", 0x15181B, 0.12f, 0.30f));

        /// <summary>A round hitting a collider: the control pane or a searchlight's lamp. True if it was one of them.</summary>
        public static bool Shot(Collider col, Vector3 at, Vector3 dir, float force)
        {
            if (col != null && _ctrlPane != null && col == _ctrlPane) { PaneShot(at); return true; }
            if (col == null || _searchlights.Count == 0) return false;
            for (int i = 0; i < _searchlights.Count; i++) if (_searchlights[i].lamp == col) { ShootOutSearchlight(i, at, dir); return true; }
            return false;
        }

        /// <summary>A strike at a point (world metres): every live searchlight whose lamp lies within the strike's radius is shot out.
        /// A falloff strike counts with a tighter radius. Returns how many lamps were hit.</summary>
        public static int StrikeAt(Vector3 pointSource, float radiusSource, Vector3 originSource, bool falloff)
        {
            if (_searchlights.Count == 0) return 0;
            // Strike inputs are in source units and are divided by U into scene metres.
            Vector3 p = pointSource / U, origin = originSource / U;
            float r = radiusSource / U;
            // A falloff strike uses 30% of its radius, up to 3 m; a direct strike uses its full
            // radius, up to 0.8 m; both add 0.25 m for the lamp's size.
            float radius = (falloff ? Mathf.Min(r * 0.3f, 3f) : Mathf.Min(r, 0.8f)) + 0.25f;
            int hit = 0;
            for (int i = 0; i < _searchlights.Count; i++)
            {
                var s = _searchlights[i];
                if (s.dead || s.head == null) continue;
                Vector3 far = s.head.TransformPoint(0f, 0f, 0.62f);
                // Distance is to the lamp collider's bounds when there is one, otherwise to a
                // point 0.62 m along the head.
                float d = s.lamp != null ? s.lamp.bounds.SqrDistance(p) : (far - p).sqrMagnitude;
                if (d > radius * radius) continue;
                ShootOutSearchlight(i, far, far - origin);
                hit++;
            }
            return hit;
        }

        /// <summary>Shoots out one searchlight by its index: the light, beam, glare and lens go dark, the glass breaks,
        /// and the housing smokes for a while afterwards.</summary>
        public static void ShootOutSearchlight(int i, Vector3 at, Vector3 dir)
        {
            if (i < 0 || i >= _searchlights.Count) return;
            var s = _searchlights[i];
            // A lamp already shot out is ignored, so a second hit doesn't repeat effects or
            // events.
            if (s.dead || s.head == null) return;
            s.dead = true; s.lit = 0f; s.real = false;
            SwingReplay.Touch(s.head);
            // smokeAt 0 makes the first puff come on the next step.
            s.smokeUntil = Time.time + ROut; s.smokeAt = 0f;   // it smokes and bursts for a while after the shot (see StepSearchlights)
            if (s.light != null) s.light.enabled = false;
            if (s.beamHold != null) s.beamHold.SetActive(false);
            if (s.glare != null) s.glare.enabled = false;
            if (s.lens != null) s.lens.enabled = false;
            // The lens breaks into shards: a thin disc across the lamp's forward axis.
            Vector3 cone = s.head.TransformPoint(0f, 0f, 0.62f);
            Vector3 d = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.down;
            Vector3 fwd = s.head.forward, af = new Vector3(Mathf.Abs(fwd.x), Mathf.Abs(fwd.y), Mathf.Abs(fwd.z));
            // The shard box is thin (0.05) along the lamp's dominant axis, so the glass breaks as
            // a disc facing that way.
            Vector3 seed = af.x > af.y && af.x > af.z ? new Vector3(0.05f, 0.6f, 0.6f) : af.y > af.z ? new Vector3(0.6f, 0.05f, 0.6f) : new Vector3(0.6f, 0.6f, 0.05f);
            SwingGlassShards.Break(new Bounds(cone, seed), at, d, 0.35f);
            // Sparks and the sound of glass at the lens, then the power going down.
            if (SwingBulletMark.Instance != null) SwingBulletMark.Instance.SpawnSpark(cone, -d);
            SwingFire.Sparks(cone, 18, 3.5f);
            SwingSfx.BulletImpact(cone, SwingSfx.Surface.Glass, 1f);
            SwingSfx.PowerDown(cone);
            Debug.Log($"[SWING] dam · tower {i + 1}'s searchlight shot out: the beam and its pool gone, the housing smoking ({SearchlightsAlive} of {_searchlights.Count} left)");
            SearchlightShotOut?.Invoke(i, cone);
        }

        public static void RepairSearchlights()
        {
            // Repair doesn't relight anything; lit comes back through the normal fade while the
            // search is on.
            foreach (var s in _searchlights) { s.dead = false; s.smokeUntil = 0f; if (s.lens != null) s.lens.enabled = true; }
        }

        static void StepWater(float dt, float near)
        {
            _waterT += dt;
            if (_water != null) _water.SetTextureOffset("_BumpMap", new Vector2(_waterT * 0.012f, _waterT * 0.007f));
            if (_pitWater != null) _pitWater.SetTextureOffset("_BumpMap", new Vector2(_waterT * 0.005f, _waterT * -0.0035f));
            // The offset is wrapped into [0, 1) so the float doesn't grow without bound and lose
            // precision over a long session.
            if (_spill != null) _spill.mainTextureOffset = new Vector2(0f, Mathf.Repeat(-_waterT * 0.9f, 1f));

            // Mist and foam only while near: a looping particle system does spawn work every frame it's enabled.
            bool listen = near < SearchRange;
            foreach (var sp in _spills)
            {
                if (sp.mist != null) { var em = sp.mist.emission; if (em.enabled != listen) em.enabled = listen; }
                if (!listen || Time.time < sp.foamAt) continue;
                // One foam patch per spillway every 0.35 s, scattered across 90% of its width.
                sp.foamAt = Time.time + 0.35f;
                Vector2 at = new Vector2(sp.foot.x, sp.foot.z) + UnityEngine.Random.insideUnitCircle * sp.width * 0.45f;
                var vel = new Vector2(sp.flow.x, sp.flow.z) * UnityEngine.Random.Range(1.2f, 2.6f);
                SwingBoats.FoamPatch(at, vel, UnityEngine.Random.Range(5f, 9f), sp.width * 0.35f, sp.width * 1.3f, 0.85f, 0.15f);
            }
        }

        static ParticleSystem Mist(Transform parent, Vector3 footLocal, Vector3 flowLocal, float width)
        {
            // One soft radial puff, made once (white, soft-edged, falling off with the radius²), shared by every mist sprite.
            if (_puff == null)
            {
                var t = new Texture2D(32, 32, TextureFormat.RGBA32, true) { name = "DamPuff" };
                t.wrapMode = TextureWrapMode.Clamp;
                _puff = t;
                int size = 32;
                var px = new Color32[size * size];
                for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float u = (x + .5f) / size * 2 - 1, v = (y + .5f) / size * 2 - 1;
                    float f = Mathf.Clamp01(1 - Mathf.Sqrt(u * u + v * v));
                    f *= f;
                    px[y * size + x] = new Color32(255, 255, 255, (byte)(f * 255));
                }
                _puff.SetPixels32(px);
                _puff.Apply(true);
            }

            var go = new GameObject("Spillway mist~nomerge");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = footLocal;
            // The emitter leans up and along the flow, so the mist rises out of the falling water.
            go.transform.localRotation = Quaternion.LookRotation(new Vector3(flowLocal.x, 0f, flowLocal.z).normalized + Vector3.up * 0.9f);
            var ps = go.AddComponent<ParticleSystem>();
            // A new system is stopped and cleared first so the module settings below take effect
            // before any emission.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true; main.playOnAwake = true; main.maxParticles = 260;
            main.startLifetime = new ParticleSystem.MinMaxCurve(2.2f, GateHalf); main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 4.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(1.6f, GateHalf); main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.02f);
            // World simulation space keeps puffs where they were emitted if the parent moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // at night the mist is dimmed so it doesn't glow white in the dark
            float k = Mathf.Lerp(1f, 0.25f, SwingTimeOfDay.LampNight);
            main.startColor = new Color(0.9f * k, 0.94f * k, 1f * k, 0.35f);
            var em = ps.emission; em.rateOverTime = 34f;
            var shape = ps.shape; shape.shapeType = ParticleSystemShapeType.Box; shape.scale = new Vector3(width, 0.6f, 1.2f);
            var col = ps.colorOverLifetime; col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0.45f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            // Puffs swell from 0.6× to 2.2× their start size as they die.
            var sz = ps.sizeOverLifetime; sz.enabled = true; sz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 2.2f));
            var pr = go.GetComponent<ParticleSystemRenderer>();
            var mat = new Material(Shader.Find("Sprites/Default")) { name = "DamMist" };
            mat.mainTexture = _puff;
            pr.sharedMaterial = mat;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;   // a particle billboard, not a thing in the room
            ps.Play();
            return ps;
        }

        /// <summary>How many light fixtures the plant carries: indoors and out.</summary>
        public static int Fixtures => _fixtures.Count + _outdoorLamps.Count;

        /// <summary>A light in one zone, in local coordinates; pointing down, or along dirLocal when it is a spot.</summary>
        static void Fitting(string zone, Vector3 local, float range, float intensity, Color colour, bool spot = false, Vector3 dirLocal = default)
            => _fixtures.Add(new Fixture
            {
                at = W(local), dir = spot ? Dir(dirLocal).normalized : Vector3.down, zone = zone,
                range = range, intensity = intensity, colour = colour, spot = spot,
            });

        /// <summary>An outdoor spot lamp in local coordinates, with no zone.</summary>
        static void OutdoorLamp(Vector3 local, Vector3 dirLocal, float range, float intensity)
            => _outdoorLamps.Add(new Fixture { at = W(local), dir = Dir(dirLocal).normalized, zone = null,
                range = range, intensity = intensity, colour = new Color(1f, 0.93f, 0.8f), spot = true });

        /// <summary>An outdoor spot lamp at the dock, in world coordinates, with its own cone angle and the dock's warm colour.</summary>
        static void DockLight(Vector3 world, Vector3 dirWorld, float range, float intensity, float angle)
            => _outdoorLamps.Add(new Fixture { at = world, dir = dirWorld.normalized, zone = null,
                range = range, intensity = intensity, angle = angle, colour = DockWarm, spot = true });

        /// <summary>Links a lamp's glass renderer to its fixture index.</summary>
        static void LinkLamp(Renderer glass, int lamp) { if (glass != null && lamp >= 0) _fitLinks.Add((glass, lamp)); }
    }
}
