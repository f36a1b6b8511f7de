/*
 * Turns hits on the warehouse glass into visible and audible damage. StepFists and StepBlast each
 * reduce a strike to one Blow call. Blow clamps the point, adds strain, stamps a bruise, throws
 * chips and hands the before and after StrainAt values to Cracks, which adds a web quad only when
 * a higher stage reaches a new spot. StepCharge feeds the nearest charge branch from TreeAt and
 * drives the hum, crackle and light, while StepMarks resizes and recolours every branch from the
 * strain under it. The crack, bruise and branch textures are drawn once from fixed seeds and
 * cached in static fields, so every run draws the same patterns.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort {
    /// <summary>
    /// The warehouse's acrylic glass wall. Fists, kicks, held ELECTRIC charge and blasts
    /// strain it; the strain shows as round bruises, crack webs that grow with it, chips
    /// of acrylic, and glowing charge branches with their own light and crackle. Every
    /// mark is a textured quad on the glass's face, adopted by the replay.
    /// </summary>
    public sealed partial class SwingStoryWarehouse : MonoBehaviour {
#region Methods

        private void Cracks(Vector3 l, float side, float was, float now)
        {
            // maps a strain value to a web stage: below 0.28 none, then 1, 2 and 3 at 0.28, 0.55
            // and 0.8; a value of 0.6 gives stage 2 and a 1.5-unit web.
            int Stage(float s) => s >= 0.8f ? 3 : s >= 0.55f ? 2 : s >= 0.28f ? 1 : 0;
            int stage = Stage(now);
            // nothing is drawn below stage 1, and a spot already holding a web of this stage or
            // higher keeps it, so repeated blows add a web only when the stage rises.
            if (stage == 0 || HasWeb(l, stage)) return;
            float span;
            span = stage == 1 ? 0.9f : stage == 2 ? 1.5f : 2.3f;
            // the crack material is made on first use, then shared by every web and tracked in
            // _mats.
            if (_spiderMat == null) {
                var sh = UnityEngine.Shader.Find("Sprites/Default");
                _spiderMat = new Material(sh != null ? sh : UnityEngine.Shader.Find("Standard")) {
                    name = "Cracks in the acrylic (warehouse)", mainTexture = SpiderTexture() };
                _spiderMat.color = new Color(0.93f, 0.98f, 0.97f, 0.85f);
                _mats.Add(_spiderMat);
            }
            var t = SwingPrimitives.Create(_glass, "Cracks in the acrylic", PrimitiveType.Quad, _spiderMat);
            // each stage sits 0.001 further off the face (stage 3 at 0.009), so overlapping webs
            // of different stages don't share one depth.
            t.localPosition = new Vector3(side * (_gHalf + 0.006f + 0.001f * stage), l.y, l.z);
            // the quad's forward axis points into the pane so its visible face looks out of the
            // side it sits on; the random roll keeps neighbouring webs from looking alike.
            t.localRotation = UnityEngine.Quaternion.LookRotation(side > 0f ? Vector3.left : Vector3.right, Vector3.up)
                * UnityEngine.Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(0f, 360f));
            t.localScale = new Vector3(span, span, 1f);
            t.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;
            // the web goes into _stars with the cell at l, the same list TreeAt uses for charge
            // branches, and into _webs so HasWeb can find it later.
            _stars.Add((t, CellAt(l)));
            _webs.Add((l, stage));
            _webQuads.Add(t);
            SwingReplay.Adopt(t.gameObject);
            var mark = _glass.TransformPoint(new Vector3(side * _gHalf, l.y, l.z));
            SwingSfx.Scene("glass_crack", mark, 0.75f + 0.15f * stage, 8f, 22000f);
            // the groan needs stage 2 or higher, at least 1.4 seconds since the last groan, and
            // SwingSfx.VoiceDuck above 0.95.
            if (stage >= 2 && UnityEngine.Time.time >= _groanAt && SwingSfx.VoiceDuck > 0.95f)
            {
                _groanAt = UnityEngine.Time.time + 1.4f;
                SwingSfx.Scene("hull_groan", mark, 0.45f + 0.15f * stage, 9f, 22000f);
            }
            Chips(l, side, 1f); // a spider's cracked spot sheds chips
            // logs only when the very first web made is stage 1; if the first web is already stage
            // 2 or 3, nothing is logged.
            if (stage == 1 && _webs.Count == 1)
                Log("the glass is cracking (" + _lastWay + ")");
        }

        private bool HasWeb(Vector3 l, int stage)
        {
            // only y and z are compared, so a web on either face counts. sqrMagnitude under 0.25
            // means within 0.5 units: a stage-2 web at (1, 2) blocks a new stage 1 or 2 at (1.3,
            // 2.3), since 0.09 + 0.09 = 0.18, but not a stage 3 there.
            for (int i = 0; i < _webs.Count; i++)
                if (_webs[i].Item2 >= stage
                    && new UnityEngine.Vector2(_webs[i].Item1.y - l.y, _webs[i].Item1.z - l.z).sqrMagnitude < 0.25f)
                    return true;
            return false;
        }

        // ELECTRIC held against the glass: strains it, feeds the nearest charge branch,
        // and drives the hum, the crackle and the charge's light.
        private void StepCharge(float dt)
        {
            // fedNow records whether either hand fed the glass on this call, and everything after
            // the loop keys off it.
            bool fedNow = false;
            if (_arc != null && _arc.isActiveAndEnabled && SwingAbilityWheel.SelectedName == "ELECTRIC") {
                // two passes, one for each of the arc's hands; a hand counts only once its
                // FireAnim reaches 0.3.
                for (int i = 0; i < 2; i++) {
                    bool first = i == 0;
                    if (_arc.FireAnim(first) < 0.3f) continue;
                    var at = _glass.InverseTransformPoint(_arc.AimPoint(first));
                    // the aim must be within 0.4 of the face and inside the GInset margins, and
                    // must not land on a cell that CellGoneAt reports.
                    if (Mathf.Abs(at.x) > _gHalf + 0.4f || at.y < GInset || at.y > _gH - GInset
                        || at.z < GInset || at.z > _gLen - GInset || CellGoneAt(at)) continue;
                    float side = at.x >= 0f ? 1f : -1f;
                    // strain is added per second of holding: 0.16 * dt, so one second of steady
                    // charge adds 0.16 at the aim.
                    AddStrain(at, 0.16f * dt, 0.7f, SwingStoryWarehouse.Way.Charge);
                    var tree = TreeAt(at, side);
                    tree.fedAt = UnityEngine.Time.time;
                    fedNow = true;
                    _humAt = _glass.TransformPoint(new Vector3(side * _gHalf, tree.l.y, tree.l.z));
                    SwingMusic.Fight(0.45f * dt, _humAt);
                }
            }
            // only branches fed within the last 0.3 seconds count, so the sound and light follow
            // the branch being charged now, not older ones.
            float mostBurned = 0f;
            for (int i = 0; i < _trees.Count; i++)
                if (UnityEngine.Time.time - _trees[i].fedAt < 0.3f)
                    mostBurned = Mathf.Max(mostBurned, _trees[i].k);
            // with the strongest fed branch at k = 0.5 the hum heads for 0.35 + 0.325 = 0.675; it
            // rises at 3 per second and dies at 1.5 per second.
            var target = fedNow ? 0.35f + 0.65f * mostBurned : 0f;
            _humK = UnityEngine.Mathf.MoveTowards(_humK, target, dt * (fedNow ? 3f : 1.5f));
            _humMost = mostBurned;
            // the gap between crackles shrinks as the branch grows: about 0.55 seconds at k = 0
            // and 0.13 at k = 1, each jittered by ±20%.
            if (fedNow && UnityEngine.Time.time >= _crackleAt) {
                _crackleAt = UnityEngine.Time.time
                             + UnityEngine.Mathf.Lerp(0.55f, 0.13f, mostBurned) * UnityEngine.Random.Range(0.8f, 1.2f);
                SwingSfx.Scene("arc_crack", _humAt + UnityEngine.Random.insideUnitSphere * 0.4f,
                    0.25f + 0.4f * mostBurned, 6f, 22000f);
            }

            // _zapLight fades at 18 intensity per second on every call, whether or not anything is
            // fed.
            if (_zapLight != null) _zapLight.intensity = UnityEngine.Mathf.MoveTowards(_zapLight.intensity, 0f, dt * 18f);
            // the charge light is made lazily on the first feed, parented to _set, and kept
            // afterwards; later it is only dimmed and disabled.
            if (fedNow && _chargeLight == null) {
                var lightGo = new GameObject("The charge in the glass, its light");
                lightGo.transform.SetParent(_set, false);
                _chargeLight = lightGo.AddComponent<Light>();
                _chargeLight.type = LightType.Point;
                _chargeLight.color = new Color(0.6f, 0.8f, 1f);
                _chargeLight.range = 6f;
                _chargeLight.shadows = LightShadows.None;
            }
            if (_chargeLight != null) {
                if (fedNow)
                    _chargeLight.transform.position = _humAt + _glass.TransformDirection(new Vector3(0.45f, 0f, 0f));
                // target brightness is 1.2 + 4.5k scaled by Perlin flicker between 0.6 and 1.0; at
                // k = 0.5 that is 3.45 at full flicker and about 2.07 at the lowest.
                var want = fedNow ? (1.2f + 4.5f * mostBurned) * (0.6f + 0.4f * Mathf.PerlinNoise(UnityEngine.Time.time * 37f, 0.5f)) : 0f;
                _chargeLight.intensity = UnityEngine.Mathf.MoveTowards(_chargeLight.intensity, want, dt * 30f);
                // once faded below 0.01 the light is switched off entirely.
                _chargeLight.enabled = _chargeLight.intensity > 0.01f;
            }
        }

        private static UnityEngine.Texture2D StarTexture()
        {
            // the bruise texture is built once and cached in _starTex; the fixed seed 1103 gives
            // the same bruise every time.
            if (_starTex != null) return _starTex;
            var px = new Color32[96 * 96];
            var rnd = new System.Random(1103);
            const int rays = 11;
            float[] ang = new float[rays], len = new float[rays];
            for (int r = 0; r < rays; r++) {
                // eleven rays evenly spaced around the circle, each nudged by up to 0.45 rad and
                // given a length of 0.55 to 1.0 of the half-width.
                ang[r] = (float)(r * 2 * System.Math.PI / rays + rnd.NextDouble() * 0.45);
                len[r] = 0.55f + (float)rnd.NextDouble() * 0.45f;
            }
            for (int y = 0; y < 96; y++)
                for (int x = 0; x < 96; x++) {
                    // u,v in -1..1 across
                    float u = (x + 0.5f) / 96f * 2f - 1f, v = (y + 0.5f) / 96f * 2f - 1f;
                    float d = Mathf.Sqrt(u * u + v * v);
                    float th = Mathf.Atan2(v, u);
                    float core = Mathf.Clamp01(1f - d / 0.2f);
                    float rim = 0f;
                    for (int r = 0; r < rays; r++) {
                        float da = Mathf.DeltaAngle(th * Mathf.Rad2Deg, ang[r] * Mathf.Rad2Deg) * Mathf.Deg2Rad;
                        float perp = Mathf.Abs(Mathf.Sin(da)) * d;
                        // a ray lights only pixels on its own side of the centre (cosine above
                        // zero) and within its length; it is 0.018 wide and fades to nothing at
                        // its tip.
                        if (Mathf.Cos(da) <= 0f || d > len[r]) continue;
                        rim = Mathf.Max(rim, Mathf.Clamp01(1f - perp / 0.018f) * (1f - d / len[r]));
                    }
                    // a faint half-strength ring 0.03 wide at radius 0.24 encircles the 0.2-radius
                    // core.
                    float ring = Mathf.Clamp01(1f - Mathf.Abs(d - 0.24f) / 0.03f) * 0.5f;
                    float alpha = Mathf.Clamp01(Mathf.Max(core * 0.95f, Mathf.Max(rim * 0.85f, ring)));
                    // colour darkens only inside radius 0.07: the exact centre falls to about 38
                    // of 255, and from 0.07 outward it is full white.
                    float grey = Mathf.Clamp01(1f - d / 0.07f);
                    byte bright = (byte)(255f * (1f - grey * 0.85f));
                    px[y * 96 + x] = new Color32(bright, bright, bright, (byte)(alpha * 255f));
                }
            var tex = new Texture2D(96, 96, TextureFormat.RGBA32, true) { name = "Round in the acrylic" };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.DontSave;
            _starTex = tex;
            _starTex.SetPixels32(px);
            // Apply(true, false) rebuilds the mipmaps made by the constructor and keeps the pixels
            // readable.
            _starTex.Apply(true, false);
            return _starTex;
        }

        private void Blow(Vector3 l, float side, float amount, float reach, SwingStoryWarehouse.Way way, float bruise, bool heard)
        {
            // blows are ignored while the glass is closed or missing, or when the cell at l is
            // gone.
            if (!GlassOpen || _glass == null) return;
            if (CellGoneAt(l)) return;
            // clamping keeps the mark at least 0.1 from each edge, so a blast off the pane's end
            // still lands inside it.
            l.y = UnityEngine.Mathf.Clamp(l.y, 0.1f, _gH - 0.1f);
            l.z = UnityEngine.Mathf.Clamp(l.z, 0.1f, _gLen - 0.1f);
            // the value before the strain is added is passed on to Cracks with the value after it.
            float was = StrainAt(l);
            AddStrain(l, amount, reach, way);
            if (bruise > 0f) StarQuad(l, side, bruise * UnityEngine.Random.Range(0.85f, 1.15f), CellAt(l));
            // chip count follows the blow: amount 0.06 gives k = 0.24 and round(4.4) = 4 chips.
            Chips(l, side, UnityEngine.Mathf.Clamp01(amount * 4f));
            Cracks(l, side, was, StrainAt(l));
            // the music push is clamped to 0.06..0.35, so amount 0.06 pushes 0.15 and anything
            // from 0.14 up pushes 0.35.
            SwingMusic.Fight(UnityEngine.Mathf.Clamp(amount * 2.5f, 0.06f, 0.35f), _glass.TransformPoint(l));
            // heard is false for fists, since StepFists plays its own strike sounds.
            if (heard) SwingSfx.Scene("impact_plastic", _glass.TransformPoint(new Vector3(side * _gHalf, l.y, l.z)),
                0.7f + amount * 2f, 7f, 22000f);
        }

        private void Chips(Vector3 l, float side, float k)
        {
            // the chip particle system is made on the first chip, then reused.
            if (_chips == null) _chips = ChipSystem();
            // k runs 0 to 1 and gives 2 to 12 chips.
            int n = Mathf.RoundToInt(2f + 10f * k);
            // chips start 0.04 out from the struck face and fly outward from it, with random
            // scatter and a slight upward lift.
            var p = _glass.TransformPoint(new Vector3(side * (_gHalf + 0.04f), l.y, l.z));
            var dir = _glass.TransformDirection(new Vector3(side, 0f, 0f));
            for (int i = 0; i < n; i++) {
                _chips.Emit(new ParticleSystem.EmitParams {
                    position = p + UnityEngine.Random.insideUnitSphere * 0.06f,
                    velocity = dir * UnityEngine.Random.Range(0.4f, 2.2f)
                                + UnityEngine.Random.insideUnitSphere * 1.1f + Vector3.up * 0.4f,
                    startSize = UnityEngine.Random.Range(0.018f, 0.045f),
                    startLifetime = UnityEngine.Random.Range(0.9f, 1.6f),
                    startColor = new Color(0.86f, 0.95f, 0.93f, 0.9f),
                    rotation = UnityEngine.Random.Range(0f, 360f)
                }, 1);
            }
        }

        private UnityEngine.ParticleSystem ChipSystem()
        {
            var go = new GameObject("The glass's chips");
            go.transform.SetParent(_set, false);
            var ps = go.AddComponent<UnityEngine.ParticleSystem>();
            // stopped and cleared first so the modules are set on an idle system with no leftover
            // particles.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var m = ps.main;
            m.loop = false;
            m.playOnAwake = false;
            m.maxParticles = 600;
            // world simulation space leaves chips where they fell even if _set later moves.
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.startSpeed = 0f;
            m.gravityModifier = 1f;
            var em = ps.emission;
            // emission and shape are off, so particles come only from the explicit Emit calls in
            // Chips.
            em.enabled = false;
            var sh = ps.shape;
            sh.enabled = false;
            var coll = ps.collision;
            coll.enabled = true;
            coll.type = ParticleSystemCollisionType.World;
            coll.mode = ParticleSystemCollisionMode.Collision3D;
            coll.bounce = 0.25f;
            coll.dampen = 0.5f;
            // each bounce takes 20% of a chip's remaining life, so chips that land settle and
            // vanish sooner.
            coll.lifetimeLoss = 0.2f;
            coll.quality = ParticleSystemCollisionQuality.Low;
            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = SwingSmokeSprite.Material;
            rend.shadowCastingMode = ShadowCastingMode.Off;
            // play is needed for emitted particles to simulate; with emission off it spawns
            // nothing of its own.
            ps.Play();
            return ps;
        }

        // the kick into the glass, measured at the balls.
        private void StepFists()
        {
            if (_combat == null || _motor == null) { return; }
            // outside combat the strike tracking resets, so the next strike starts clean.
            if (!_combat.Active) { _struckSeen = false; _strikeProg = 0f; return; }
            float p = _combat.Progress;
            // a new strike: progress rolls back, or the combat moved to a new stage or combo.
            if (p < _strikeProg - 0.15f || _combat.Stage != _strikeStage || _combat.ComboKind != _strikeKind) _struckSeen = false;
            _strikeProg = p; _strikeStage = _combat.Stage; _strikeKind = _combat.ComboKind;
            // one blow per strike: it lands once progress reaches 0.38, and _struckSeen blocks it
            // until a new strike is detected.
            if (_struckSeen || p < 0.38f) return;
            _struckSeen = true;
            bool kick = _combat.ComboKind == SwingCombat.Kind.Kick;
            float yaw = _motor.FacingYaw * Mathf.Deg2Rad;
            var flat = new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
            // the strike is measured from 0.95 above the feet for a kick and 1.3 for a punch.
            var hand = _motor.transform.position + Vector3.up * (kick ? 0.95f : 1.3f);
            var s = _glass.InverseTransformPoint(hand);
            var sg = _glass.InverseTransformDirection(flat);
            float sign = s.x >= 0f ? 1f : -1f;
            // sign is the side the body is on, so facing the glass means sg.x points against it;
            // the facing must carry at least 0.35 of its length into the pane.
            if (sg.x * sign > -0.35f) return; // aiming away from the glass
            // distance along the facing to the face plane: 0.6 beyond the face gives 0.6 when
            // facing straight in and 1.2 at |sg.x| = 0.5; GInset as the lower bound keeps a
            // near-parallel facing from dividing by almost zero.
            float dist = (Mathf.Abs(s.x) - _gHalf) / Mathf.Max(GInset, Mathf.Abs(sg.x));
            // from 0.3 inside the plane to 1.9 out counts as in reach; inside the plane the hit
            // stays at the body's own point.
            if (dist < -0.3f || dist > 1.9f) return;
            var hit = s + sg * Mathf.Max(0f, dist);
            // the top bound is _gH itself, while the bottom and both ends keep the GInset margin.
            if (hit.y < GInset || hit.y > _gH || hit.z < GInset || hit.z > _gLen - GInset) return;
            // punches push 0.06 and kicks 0.075, both ×1.6 at combat stage 2 or higher, so a
            // late-stage kick pushes 0.12.
            float push = (kick ? 0.075f : 0.06f) * (_combat.Stage >= 2 ? 1.6f : 1f);
            Blow(hit, sign, push, 0.5f, SwingStoryWarehouse.Way.Fists, kick ? 0.36f : 0.26f, false);
            var mark = _glass.TransformPoint(new Vector3(sign * _gHalf, hit.y, hit.z));
            SwingSfx.Scene("punch_heavy", mark, 0.75f + (_combat.Stage >= 2 ? 0.25f : 0f), 7f, 22000f);
            SwingSfx.Scene("impact_plastic", mark, 0.85f, 6f, 22000f);
            _combat.RaiseShake(_combat.Stage >= 2 ? 0.14f : 0.08f);
            if (_defy) Shock(mark, sign);
            if (SwingAbilityWheel.SelectedName == "FIRE")
                AddHeat(hit, 0.16f, 0.45f);
        }

        // the spider: fifteen wandering main cracks from the centre, rings between them.
        private static UnityEngine.Texture2D SpiderTexture()
        {
            // the crack texture is cached in _spiderTex; seed 4417 fixes its pattern.
            if (_spiderTex != null) return _spiderTex;
            float[] alpha = new float[256 * 256];
            var rnd = new System.Random(4417);
            float R() => (float)rnd.NextDouble();
            const int arms = 15;
            var paths = new Vector2[arms][];
            for (int a = 0; a < arms; a++) {
                // fifteen arms evenly spaced, each nudged by up to ±0.16 rad and reaching 0.62 to
                // 0.98 of the half-width.
                float ang = a * Mathf.PI * 2f / arms + (R() - 0.5f) * 0.32f;
                float reach = 0.62f + R() * 0.36f;
                var pts = new Vector2[9];
                pts[0] = Vector2.zero;
                for (int i = 1; i < pts.Length; i++) {
                    ang += (R() - 0.5f) * 0.16f;
                    // the nine points sit at evenly rising radii, so magnitudes grow along each
                    // path; Along relies on this.
                    float r = reach * i / (pts.Length - 1);
                    pts[i] = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * r;
                }
                paths[a] = pts;
                for (int i = 1; i < pts.Length; i++)
                    Line(alpha, 256, pts[i - 1], pts[i], 1.25f, 1f - 0.55f * (i - 1f) / (pts.Length - 1));
            }
            foreach (float ringAt in new[] { 0.17f, 0.31f, 0.48f, 0.66f }) {
                for (int a = 0; a < arms; a++) {
                    // each ring link between neighbouring arms is skipped 22% of the time, and its
                    // ends may sit up to 8% in or out of the ring radius.
                    if (R() < 0.22f) continue;
                    var p = Along(paths[a], ringAt * (0.92f + R() * 0.16f));
                    var q = Along(paths[(a + 1) % arms], ringAt * (0.92f + R() * 0.16f));
                    // zero from Along means an arm never reaches that radius, so the link is
                    // dropped.
                    if (p == Vector2.zero || q == Vector2.zero) continue;
                    // inner rings are stronger: 0.665 at 0.17, down to 0.42 at 0.66.
                    Line(alpha, 256, p, q, 1f, 0.75f - ringAt * 0.5f);
                }
            }
            // a solid centre about 6.4 pixels in radius where the arms meet.
            Disc(alpha, 256, Vector2.zero, 0.05f, 0.95f);
            _spiderTex = FromAlpha(alpha, 256, "Cracks in the acrylic");
            return _spiderTex;
        }

        // the point on a crack path at distance r from the centre, zero if it never gets there.
        private static Vector2 Along(Vector2[] path, float r)
        {
            for (int i = 1; i < path.Length; i++) {
                // takes the first point at or past r and interpolates by radius; an arm of reach
                // 0.7 asked for r = 0.8 returns zero.
                if (path[i].magnitude >= r) {
                    float from = path[i - 1].magnitude;
                    float to = path[i].magnitude;
                    return Vector2.Lerp(path[i - 1], path[i], Mathf.InverseLerp(from, to, r));
                }
            }
            return Vector2.zero;
        }

        // a soft line into an S x S alpha field; p0, p1 in -1..1, width in pixels.
        private static void Line(float[] alpha, int S, Vector2 p0, Vector2 p1, float w, float v)
        {
            // maps -1..1 to pixel units, so (0,0) lands at (128, 128) in a 256 field.
            var a = (p0 * 0.5f + Vector2.one * 0.5f) * S;
            var b = (p1 * 0.5f + Vector2.one * 0.5f) * S;
            // two stamps per pixel of length, and at least one step, so even a zero-length stroke
            // stamps once.
            int steps = Mathf.Max(1, Mathf.CeilToInt((b - a).magnitude * 2f));
            for (int s = 0; s <= steps; s++) {
                var c = Vector2.Lerp(a, b, (float)s / steps);
                int x0 = Mathf.FloorToInt(c.x - w - 1f), x1 = Mathf.CeilToInt(c.x + w + 1f);
                int y0 = Mathf.FloorToInt(c.y - w - 1f), y1 = Mathf.CeilToInt(c.y + w + 1f);
                for (int y = Mathf.Max(0, y0); y <= Mathf.Min(S - 1, y1); y++)
                    for (int x = Mathf.Max(0, x0); x <= Mathf.Min(S - 1, x1); x++) {
                        float d = (new Vector2(x + 0.5f, y + 0.5f) - c).magnitude;
                        // full strength within w/2 of the centre, falling to zero over max(0.5,
                        // 0.6w) beyond: at w = 1.25 full out to 0.625 px and gone by 1.375 px.
                        float k = Mathf.Clamp01(1f - (d - w * 0.5f) / Mathf.Max(0.5f, w * 0.6f)) * v;
                        // max-blending means crossing strokes don't add up; where they overlap,
                        // the brighter one shows.
                        if (k > alpha[y * S + x]) alpha[y * S + x] = k;
                    }
            }
        }

        private static void Disc(float[] alpha, int S, Vector2 c, float r, float v)
        {
            var centre = (c * 0.5f + Vector2.one * 0.5f) * S;
            // r is in the same -1..1 units, so 0.05 in a 256 field is 6.4 pixels; the loop bounds
            // pad two pixels and are clamped to the field.
            float rad = r * 0.5f * S;
            for (int y = Mathf.Max(0, (int)(centre.y - rad - 2f)); y <= Mathf.Min(S - 1, (int)(centre.y + rad + 2f)); y++)
                for (int x = Mathf.Max(0, (int)(centre.x - rad - 2f)); x <= Mathf.Min(S - 1, (int)(centre.x + rad + 2f)); x++) {
                    float d = (new Vector2(x + 0.5f, y + 0.5f) - centre).magnitude;
                    // linear falloff from v at the centre to zero at rad.
                    float k = Mathf.Clamp01(1f - d / rad) * v;
                    if (k > alpha[y * S + x]) alpha[y * S + x] = k;
                }
        }

        private static Texture2D FromAlpha(float[] alpha, int S, string name)
        {
            var px = new Color32[S * S];
            for (int i = 0; i < px.Length; i++)
                px[i] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(alpha[i]) * 255f));
            var tex = new Texture2D(S, S, TextureFormat.RGBA32, true) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.DontSave;
            tex.SetPixels32(px);
            tex.Apply(true, false);
            return tex;
        }

        // the charge branch nearest to l, or a new one there (at most six on the pane).
        private SwingStoryWarehouse.Tree TreeAt(Vector3 l, float side)
        {
            SwingStoryWarehouse.Tree best = null;
            float bestD = float.MaxValue;
            for (int i = 0; i < _trees.Count; i++) {
                // distance is measured in y and z only, so a branch on either face can be picked.
                float d = new Vector2(_trees[i].l.y - l.y, _trees[i].l.z - l.z).sqrMagnitude;
                if (d < bestD) { bestD = d; best = _trees[i]; }
            }
            // reuses the nearest branch within 0.6 units; once six exist, the nearest is reused
            // however far away it is.
            if (best != null && (bestD < 0.36f || _trees.Count >= 6)) return best;
            var sh = UnityEngine.Shader.Find("Sprites/Default");
            // each branch gets its own material so StepMarks can colour it alone; the texture is
            // shared.
            var mat = new Material(sh != null ? sh : UnityEngine.Shader.Find("Standard")) {
                name = "The charge in the acrylic (warehouse)", mainTexture = TreeTexture() };
            _mats.Add(mat);
            var t = SwingPrimitives.Create(_glass, "The charge in the acrylic", PrimitiveType.Quad, mat);
            // 0.012 off the face puts branches outside even the stage-3 webs at 0.009.
            t.localPosition = new Vector3(side * (_gHalf + 0.012f), l.y, l.z);
            t.localRotation = UnityEngine.Quaternion.LookRotation(side > 0f ? Vector3.left : Vector3.right, Vector3.up)
                * UnityEngine.Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(0f, 360f));
            t.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;
            var tree = new SwingStoryWarehouse.Tree { t = t, m = mat, l = l, side = side };
            _trees.Add(tree);
            _stars.Add((t, CellAt(l)));
            SwingReplay.Adopt(t.gameObject);
            if (_trees.Count == 1)
                Log("the charge is in the glass (ELECTRIC)");
            return tree;
        }

        // charge branches grow with the strain under them; fed they flicker pale blue,
        // left alone they cool to a dark scorch.
        private void StepMarks(float dt)
        {
            float now = UnityEngine.Time.time;
            for (int i = 0; i < _trees.Count; i++) {
                var tree = _trees[i];
                if (tree.t == null) continue;
                // k is StrainAt clamped to 0..1 and drives both size and the hum in StepCharge; a
                // new branch keeps its default scale until this runs.
                tree.k = Mathf.Clamp01(StrainAt(tree.l));
                // size runs from 0.35 units with no strain to 2.45 at full strain.
                float size = 0.35f + 2.1f * tree.k;
                tree.t.localScale = new Vector3(size, size, 1f);
                // freshness falls linearly from 1 at the last feed to 0 after 1.4 seconds,
                // blending from flickering pale blue to dark scorch.
                float fresh = Mathf.Clamp01(1f - (now - tree.fedAt) / 1.4f);
                // each branch samples its own Perlin row (i * 7.1), so branches don't flicker in
                // step.
                float flicker = 0.65f + 0.35f * Mathf.PerlinNoise(now * 31f, i * 7.1f);
                var hot = new Color(0.7f, 0.88f, 1f, 0.55f + 0.45f * flicker);
                var cold = new Color(0.24f, 0.17f, 0.11f, 0.8f);
                tree.m.color = Color.Lerp(cold, hot, fresh);
            }
        }

        // an electric blast near the glass strikes it once, weaker with distance.
        private void StepBlast()
        {
            int count = SwingElectricArc.BlastCount;
            // a negative _blastsSeen marks the first call, which only records the count, so blasts
            // from before that never strike.
            if (_blastsSeen < 0) { _blastsSeen = count; return; }
            // only the count is compared, so several blasts between calls strike once, at the
            // latest BlastAt.
            if (count == _blastsSeen) return;
            _blastsSeen = count;
            var at = _glass.InverseTransformPoint(SwingElectricArc.BlastAt + Vector3.up * 1.1f);
            // off is the distance outside the face; a blast inside the pane gives a negative off
            // and strikes at full strength.
            float off = Mathf.Abs(at.x) - _gHalf;
            if (off > 3.5f || at.z < -0.5f || at.z > _gLen + 0.5f) return;
            float side = at.x >= 0f ? 1f : -1f;
            at.x = side * _gHalf;
            // x is snapped onto the face before the call. Strength falls from BlastK at the face
            // to half at 3.5 away, for example 0.75 BlastK at 1.75; no bruise is stamped, and the
            // impact is heard.
            Blow(at, side, BlastK * (1f - Mathf.Clamp01(off / 3.5f) * 0.5f), 1.1f, SwingStoryWarehouse.Way.Charge, 0f, true);
        }

        // the charge's branching: nine wandering limbs from the centre that fork as they go.
        private static UnityEngine.Texture2D TreeTexture()
        {
            // cached in _treeTex; seed 9137 fixes the branching.
            if (_treeTex != null) return _treeTex;
            float[] alpha = new float[256 * 256];
            var rnd = new System.Random(9137);
            float R() => (float)rnd.NextDouble();
            void Branch(Vector2 p, float ang, float len, float w, float v, int depth)
            {
                // branches advance in 0.035 steps, so a length of 0.55 takes 16 steps; the minimum
                // is two.
                int steps = Mathf.Max(2, Mathf.RoundToInt(len / 0.035f));
                for (int s = 0; s < steps; s++) {
                    ang += (R() - 0.5f) * 0.7f;
                    var next = p + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * 0.035f;
                    // a branch stops before passing radius 0.97, keeping it inside the texture.
                    if (next.magnitude > 0.97f) return;
                    Line(alpha, 256, p, next, w, v * (1f - 0.35f * s / steps));
                    p = next;
                    // up to five levels of forks, each with a 14% chance per step; a fork turns
                    // 0.35 to 0.85 rad, and forks made late in a branch are shorter.
                    if (depth < 5 && R() < 0.14f)
                        Branch(p, ang + (R() < 0.5f ? -1f : 1f) * (0.35f + R() * 0.5f),
                            len * (0.45f + R() * 0.25f) * (1f - (float)s / steps),
                            Mathf.Max(0.7f, w * 0.72f), v * 0.88f, depth + 1);
                }
            }
            const int limbs = 9;
            // nine limbs, evenly spaced with up to ±0.25 rad jitter, 0.55 to 0.95 long and 2.4
            // pixels wide.
            for (int i = 0; i < limbs; i++)
                Branch(Vector2.zero, i * Mathf.PI * 2f / limbs + (R() - 0.5f) * 0.5f, 0.55f + R() * 0.4f, 2.4f, 1f, 0);
            Disc(alpha, 256, Vector2.zero, 0.07f, 1f);
            _treeTex = FromAlpha(alpha, 256, "The charge in the acrylic");
            return _treeTex;
        }
#endregion
    }
}
