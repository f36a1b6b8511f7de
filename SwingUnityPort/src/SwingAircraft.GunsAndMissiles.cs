/*
 * Handles the flown aircraft's cannon, laser and missile fire, and the shared effects they leave
 * behind. ShotAt sets the aim point _shotAt and its velocity _shotVel, either from the lock when
 * it lies near the nose or from a raycast along the camera aim. Guns spends a running count of
 * owed rounds each frame, fires them through the motor's SwingGunner, and drives the shared muzzle
 * flame (GunFire, MakeFire) and the flash light; laser bolts lead the _shotAt and _shotVel that
 * ShotAt left. FireMissile adds Missile records to the static _missiles list, and StepMissiles
 * advances them until a fuse fires Explode, then Detonate and Blast, and Retire. RoundLanded puts
 * impact puffs and sparks on one particle system that MakeLanded builds on first use.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using Swing.UnityPort;

namespace Swing.UnityPort
{
    public sealed partial class SwingAircraft : MonoBehaviour
    {
        /// <summary>
        /// Local-space point under the nose: a fixed point for Lightning, and for other types a
        /// forward offset of 0.42 of rig.length.
        /// </summary>
        private Vector3 GunPort()
        {
            if (type == SwingAircraftBuild.Type.Lightning) return new Vector3(0f, -0.95f, 1.20f);
            return new Vector3(0f, 0.3f, rig.length * 0.42f);
        }
        /// <summary>
        /// Local muzzle offset for one side, with side expected to be +1 or -1 so only x mirrors;
        /// for example, side -1 on a non-Lightning type gives (-2.6, -0.1, 1.6).
        /// </summary>
        private Vector3 GunAt(int side)
        {
            if (type == SwingAircraftBuild.Type.Lightning) return new Vector3(side * 2.2f, -0.35f, 1.4f);
            return new Vector3(side * 2.6f, -0.1f, 1.6f);
        }

        /// <summary>
        /// Sets _shotAt and _shotVel; _shotVel stays zero unless a lock is used.
        /// </summary>
        private void ShotAt()
        {
            Vector3 h = _rot * Vector3.forward;
            _shotVel = Vector3.zero;
            if (_lock.kind != 0)
            {
                Lock l = _lock;
                // LockPos takes its argument by ref, so it is given the local l rather than the
                // field.
                Vector3 c = LockPos(ref l);
                Vector3 want = c - _pos;
                // The lock is only used when it is more than 1 m away and within 12 degrees of the
                // nose; otherwise control falls through to the camera aim.
                if (want.sqrMagnitude > 1f && Vector3.Angle(h, want) < 12f)
                {
                    _shotAt = c;
                    _shotVel = _lockVel;
                    return;
                }
            }

            Camera cam = Camera.main;
            Vector3 o = cam != null ? cam.transform.position : _pos;
            // Pitch is negated because a positive Euler x rotation tilts forward downward.
            Vector3 f = Quaternion.Euler(-_sfAimPitch, _sfAimYaw, 0f) * Vector3.forward;
            // Starts the ray just past the aircraft's depth along the aim, so nothing between the
            // camera and the plane is hit. For example, with the camera 30 m behind along f, d =
            // 42; if the plane is behind the camera, the dot is negative, is clamped to 0, and d =
            // 12.
            float d = Mathf.Max(0f, Vector3.Dot(_pos - o, f)) + 12f;
            // On a miss the aim point is the far end of the ray, at d + ShotFar along f.
            _shotAt = Physics.Raycast(o + f * d, f, out RaycastHit ah, ShotFar, Env,
                    QueryTriggerInteraction.Ignore)
                ? ah.point
                : o + f * (d + ShotFar);
        }
        /// <summary>
        /// Returns the unit direction, relative to the shooter, that a bolt at 520 m/s must take
        /// from m to meet a point at p moving at v. It solves |r + u·t| = B·t, i.e. (u·u - B²)t² +
        /// 2(r·u)t + r·r = 0. Example: a target 520 m dead ahead with no relative motion gives a =
        /// -B², b = 0, roots -1 and 1, so t = 1 and the result is straight at it.
        /// </summary>
        private Vector3 BoltTo(Vector3 m, Vector3 p, Vector3 v)
        {
            const float B = 520f;
            Vector3 r = p - m;
            Vector3 u = v - _vel;
            float a = Vector3.Dot(u, u) - B * B;
            float b = 2f * Vector3.Dot(r, u);
            float c = Vector3.Dot(r, r);
            float t = -1f;
            // When the relative speed equals the bolt speed the t² term vanishes and the equation
            // is linear.
            if (Mathf.Abs(a) < 1e-3f)
            {
                if (Mathf.Abs(b) > 1e-6f) t = -c / b;
            }
            else
            {
                float disc = b * b - 4f * a * c;
                if (disc >= 0f)
                {
                    float s = Mathf.Sqrt(disc);
                    float t1 = (-b - s) / (2f * a);
                    float t2 = (-b + s) / (2f * a);
                    float lo = Mathf.Min(t1, t2), hi = Mathf.Max(t1, t2);
                    // Prefers the earlier positive root; if that one is not positive the later
                    // root is taken, and a non-positive result is caught below.
                    t = lo > 1e-3f ? lo : hi;
                }
            }
            // With no future meeting time, the bolt aims at the target's current position.
            if (t <= 1e-3f) return r.normalized;
            // The meeting point r + u·t lies B·t away by construction, so this is already nearly
            // unit length; normalizing absorbs rounding.
            return ((r + u * t) / (B * t)).normalized;
        }
        private void Guns(float dt, bool fire)
        {
            // Releasing the trigger or wrecking drops any owed fraction, so the next burst starts
            // from zero, and it puts out the flash, the flame and the cannon loop.
            if (!fire || _mode == Mode.Wreck)
            {
                _gunOwed = 0f;
                Flash(false);
                GunFire(false);
                SwingSfx.LoopAt("jet_cannon", 0f);
                return;
            }
            // The gunner is fetched from the motor once and cached; with none, no rounds fire and
            // the owed count does not grow.
            if (_motor != null && _gunner == null) _gunner = _motor.GetComponent<SwingGunner>();
            if (_gunner == null) return;
            // Owed rounds build at 14 per second in space and at AssistTurnRate otherwise,
            // carrying fractions between frames. At 14/s with dt = 0.05, 0.7 is owed and nothing
            // fires; the next frame reaches 1.4, fires one and keeps 0.4.
            _gunOwed += dt * (_space ? 14f : AssistTurnRate);
            Vector3 f = _rot * Vector3.forward;
            while (_gunOwed >= 1f)
            {
                _gunOwed -= 1f;
                if (_space)
                {
                    // The sign flips on every bolt, so consecutive bolts leave opposite muzzles.
                    _laserSide = -_laserSide;
                    Vector3 lmu = _pos + _rot * new Vector3(_laserSide * 5.2f, -1.0f, -1.6f);
                    Vector3 lsd = BoltTo(lmu, _shotAt, _shotVel);
                    // Muzzle speed 520 matches B in BoltTo, so the lead it computed holds; 0.12
                    // degrees of jitter is added.
                    _gunner.FireExternal(lmu, _vel + Spread(lsd, 0.12f) * 520f, 2200f,
                        220f, 200f, AssistBrake, 1.9f, new Color(1f, 0.25f, 0.2f, 1f) * 3f, 0.55f,
                        true, true, 26f, false);
                    SwingSfx.Cockpit("laser_shot", 0.9f, 0.08f);
                    SwingRumble.Shot(SwingGunner.Weapon.Pistol);
                    GunFire(true, lmu, true);
                    // Keeps the laser flame showing for 0.05 s after each bolt; it is checked at
                    // the end of the method.
                    _boltOff = Time.time + 0.05f;
                }
                else
                {
                    _gunSide = -_gunSide;
                    Vector3 mu = _pos + _rot * GunAt(_gunSide);
                    // Cannon rounds do not lead; each muzzle aims at a point GunsMeetAt ahead of
                    // the nose, so both streams converge there.
                    Vector3 sd = (_pos + f * GunsMeetAt - mu).normalized;
                    // _gunN counts rounds with post-increment: counts 0 and 1 of every four are
                    // tracers, and 2 and 3 are not.
                    bool tracer = (_gunN++ % 4) < 2;
                    _gunner.FireExternal(mu, _vel + Spread(sd, 0.35f) * 1050f, 1800f,
                        110f, SfTurnMax, AssistBank, 2.2f, new Color(1f, 0.82f, 0.42f, 1f) * 4f, 0.34f,
                        tracer, false, 30f, false);

                    // After the increment, only every fifth round plays the sound, rumble and gun
                    // FX.
                    if (_gunN % 5 == 0)
                    {
                        SwingSfx.Cockpit("rifle_core", 0.7f, 0.1f);
                        SwingRumble.Shot(SwingGunner.Weapon.Rifle);
                        SwingGunFX.Shot(SwingGunner.Weapon.Rifle, null, mu, f, _vel, transform);
                    }
                }
            }
            // While the trigger is held, the cannon flame, flash, loop and shake refresh every
            // frame, even on frames with no round. The laser flame is only lit at a bolt and is
            // put out once _boltOff passes.
            if (!_space)
            {
                SwingSfx.LoopAt("jet_cannon", 1.0f);
                Flash(true);
                GunFire(true, _pos + _rot * GunAt(_gunSide));
                Shake(0.12f);
            }
            else if (Time.time > _boltOff) GunFire(false);
        }
        // One shared muzzle flame, placed at the muzzle that just fired and tinted for
        // cannon or laser. View 1 draws it at half size.
        private void GunFire(bool on, Vector3 at = default, bool laser = false)
        {
            if (!on)
            {
                // Only the flown plane puts the shared flame out.
                if (_fire != null && _fire.gameObject.activeSelf && ReferenceEquals(Flown, this))
                {
                    _fire.gameObject.SetActive(false);
                    SwingReplay.Touch(_fire);
                }
                return;
            }
            // The flame object and its material are built on the first call and then reused.
            if (_fire == null) MakeFire();
            _fireMat.color = laser
                ? new Color(1.0f, 0.28f, 0.22f, 1f) * 2f
                : new Color(1.0f, 0.8f, 0.42f, 1f) * 2f;
            // A random roll of up to 90 degrees each call makes the crossed quads flicker.
            _fire.SetPositionAndRotation(at, _rot * Quaternion.Euler(0f, 0f, Random.Range(0f, 90f)));
            // Lengths and widths are in local units, because the mesh spans 1 along z and 1
            // across.
            float len = laser ? Random.Range(3f, 5f) : Random.Range(5f, 9f);
            float wid = laser ? Random.Range(1.6f, 2.4f) : Random.Range(2.4f, 3.6f);
            if (_view == 1) { wid *= 0.5f; len *= 0.5f; }
            _fire.localScale = new Vector3(wid, wid, len);
            // The cannon flame is skipped on about one call in ten for flicker; the laser flame
            // always shows.
            _fire.gameObject.SetActive(laser || Random.value < 0.9f);
            SwingReplay.Touch(_fire);
        }
        // Built once: a texture bright along its middle and fading toward the tip, on a mesh
        // pivoted at its mount end.
        private static void MakeFire()
        {
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "JetGunFlame" };
            tex.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[64 * 64];
            for (int j = 0; j < 64; j++)
            {
                for (int i = 0; i < 64; i++)
                {
                    // u runs across the flame's width and v along its length from the mount.
                    float u = i / 63f, v = j / 63f;
                    // r is 1 on the centre column and 0 at both edges.
                    float r = 1f - Mathf.Abs(2f * u - 1f);
                    float core = Mathf.Pow(r, 2f) * Mathf.Pow(1f - v, 1.3f);
                    float lick = Mathf.Pow(r, 6f) * Mathf.Pow(1f - v, 3f);
                    // Grey and alpha take the same value. At u = 0.5, v = 0: core and lick are
                    // both 1, the sum clamps to 1 and gives 255. At v = 1 both terms are 0.
                    var a = (byte)Mathf.RoundToInt(Mathf.Clamp01(core + lick) * 255f);
                    px[j * 64 + i] = new Color32(a, a, a, a);
                }
            }
            tex.SetPixels32(px);
            // No mipmaps, and the CPU copy of the pixels is released, so the texture cannot be
            // written again.
            tex.Apply(false, true);
            _fireMat = SwingCourseMission.Glow("JetGunFlame", Color.white, tex);
            // Two crossed quads pivoted on the mount edge, so the flame reads from every angle.
            var m = new Mesh { name = "JetGunFlame", hideFlags = HideFlags.DontSave };
            m.vertices = new[]
            {
                new Vector3(-0.5f, 0f, 0f), new Vector3(0.5f, 0f, 0f),
                new Vector3(0.5f, 0f, 1f), new Vector3(-0.5f, 0f, 1f),
                new Vector3(0f, -0.5f, 0f), new Vector3(0f, 0.5f, 0f),
                new Vector3(0f, 0.5f, 1f), new Vector3(0f, -0.5f, 1f),
                // A flat cross-section at the muzzle, for a view straight down the barrel.
                new Vector3(-0.6f, -0.6f, 0.02f), new Vector3(0.6f, -0.6f, 0.02f),
                new Vector3(0.6f, 0.6f, 0.02f), new Vector3(-0.6f, 0.6f, 0.02f),
                new Vector3(-0.6f, -0.6f, 0.02f), new Vector3(0.6f, -0.6f, 0.02f),
                new Vector3(0.6f, 0.6f, 0.02f), new Vector3(-0.6f, 0.6f, 0.02f),
            };
            var U = new Vector2(0f, 0f);
            var T = new Vector2(1f, 0f);
            var V = new Vector2(1f, 1f);
            var S = new Vector2(0f, 1f);
            var mid = new Vector2(0f, 0.15f);
            var midR = new Vector2(1f, 0.15f);
            // The cross-section quads all sample row v = 0.15, so their brightness varies only
            // across x and peaks at the centre.
            m.uv = new[] { U, T, V, S, U, T, V, S, mid, midR, midR, mid, mid, mid, midR, midR };
            m.triangles = new[] { 0, 1, 2, 0, 2, 3, 4, 5, 6, 4, 6, 7,
                8, 9, 10, 8, 10, 11, 12, 13, 14, 12, 14, 15 };
            m.RecalculateBounds();
            var go = new GameObject("~JetGunFlame~nomerge", typeof(MeshFilter), typeof(MeshRenderer));
            // Kept across scene loads because the static field goes on pointing at it.
            Object.DontDestroyOnLoad(go);
            go.GetComponent<MeshFilter>().sharedMesh = m;
            var rend = go.GetComponent<MeshRenderer>();
            rend.sharedMaterial = _fireMat;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            _fire = go.transform;
            // Hidden until GunFire places and shows it.
            go.SetActive(false);
            SwingReplay.Keep(_fire);
        }

        // Where a round lands: a few dust puffs (none for lasers) and four sparks, all on one
        // shared particle system.
        public static void RoundLanded(Vector3 at, Vector3 normal)
        {
            // The laser or cannon look comes from the currently flown plane, whatever fired the
            // round; with no flown plane nothing is emitted.
            SwingAircraft a = Flown;
            if (a == null) return;
            if (_landed == null) MakeLanded();
            bool laser = a._space;
            // Shape is not applied, so the world positions set below are used as given.
            var ep = new ParticleSystem.EmitParams { applyShapeToPosition = false };
            // Lasers make no dust, only sparks.
            int cap = laser ? 0 : 3;
            for (int i = 0; i < cap; i++)
            {
                ep.position = at + normal * 0.3f + Random.insideUnitSphere * 0.5f;
                ep.velocity = (normal + Random.insideUnitSphere * 0.7f).normalized * Random.Range(3f, 8f);
                ep.startSize = Random.Range(1.6f, 3.4f);
                ep.startLifetime = Random.Range(0.5f, 1.1f);
                float shade = Random.Range(0.45f, 0.65f);
                ep.startColor = new Color(shade, shade * 0.92f, shade * 0.82f, 0.55f);
                _landed.Emit(ep, 1);
            }
            for (int i = 0; i < 4; i++)
            {
                ep.position = at + normal * 0.2f;
                ep.velocity = (normal + Random.insideUnitSphere).normalized * Random.Range(10f, 26f);
                ep.startSize = Random.Range(0.25f, 0.6f);
                ep.startLifetime = Random.Range(0.12f, 0.3f);
                ep.startColor = laser ? new Color(1f, 0.35f, 0.25f, 1f) : new Color(1f, 0.82f, 0.45f, 1f);
                _landed.Emit(ep, 1);
            }
        }
        private static void MakeLanded()
        {
            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "JetRoundLanded" };
            tex.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[32 * 32];
            // c = 15.5 is the texture centre, and d is the distance from it as a fraction of c.
            // Alpha is (1 - d)²: at d = 0.5 it is 0.25 × 255 ≈ 64, and it is 0 at d ≥ 1.
            const float c = (32f - 1f) * 0.5f;
            for (int j = 0; j < 32; j++)
                for (int i = 0; i < 32; i++)
                {
                    float d = Mathf.Sqrt((i - c) * (i - c) + (j - c) * (j - c)) / c;
                    px[j * 32 + i] = new Color32(255, 255, 255,
                        (byte)Mathf.RoundToInt(Mathf.Clamp01(1f - d) * Mathf.Clamp01(1f - d) * 255f));
                }
            tex.SetPixels32(px);
            tex.Apply(false, true);

            var go = new GameObject("~JetRoundsLanded");
            Object.DontDestroyOnLoad(go);
            _landed = go.AddComponent<ParticleSystem>();
            var main = _landed.main;
            // Looping and emission are off, and shape is disabled below, so particles come only
            // from Emit calls. Play at the end keeps the system running so emitted particles
            // simulate.
            main.playOnAwake = false;
            main.loop = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 600;
            main.gravityModifier = 0.6f;
            var em = _landed.emission; em.enabled = false;
            var sh = _landed.shape; sh.enabled = false;
            var so = _landed.sizeOverLifetime;
            so.enabled = true;
            // Each particle grows from 0.7 to 1.4 times its start size over its life.
            so.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.7f, 1f, 1.4f));
            var co = _landed.colorOverLifetime;
            co.enabled = true;
            var g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            co.color = g;
            var r = _landed.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = new Material(Shader.Find("Sprites/Default")) { name = "JetRoundLanded", mainTexture = tex };
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            _landed.Play();
        }

        /// <summary>
        /// Tilts f by up to deg degrees in pitch and yaw together, using a random point in a disc
        /// of that radius.
        /// </summary>
        private static Vector3 Spread(Vector3 f, float deg)
        {
            Vector2 j = Random.insideUnitCircle * deg;
            return Quaternion.Euler(j.x, j.y, 0f) * f;
        }
        private void Flash(bool on)
        {
            if (!on)
            {
                // The light is only switched off when this aircraft is the flown one.
                if (_flash != null && _flash.enabled && ReferenceEquals(Flown, this)) _flash.enabled = false;
                return;
            }
            if (_flash == null)
            {
                var go = new GameObject("GunFlash");
                _flash = go.AddComponent<Light>();
                _flash.type = LightType.Point;
                _flash.range = 14f;
                _flash.color = new Color(1f, 0.75f, 0.4f);
                _flash.shadows = LightShadows.None;
            }
            // Sits 1.2 units ahead of the muzzle that fired last.
            _flash.transform.position = _pos + _rot * (GunAt(_gunSide) + Vector3.forward * 1.2f);
            _flash.intensity = Random.Range(2f, 5f);
            // Lit on about four calls in five, for flicker.
            _flash.enabled = Random.value < 0.8f;
        }

        private Vector3 Pylon(int side)
        {
            // Space layout is checked first, so it applies to every type.
            if (_space) return new Vector3(side * 3.2f, -1.3f, -0.8f);
            if (type == SwingAircraftBuild.Type.Lightning) return new Vector3(side * 0.8f, -1.05f, 0.3f); // between the cannons
            return new Vector3(side * 3.1f, -0.55f, -0.9f);
        }
        private void FireMissile()
        {
            // Nothing launches while _missileCd is positive or the plane is wrecked; each launch
            // sets the cooldown to 0.55 s.
            if (_missileCd > 0f || _mode == Mode.Wreck) return;
            _missileCd = 0.55f;
            // Launches alternate between the left and right pylon.
            _pylon = -_pylon;
            Vector3 pos = _pos + _rot * Pylon(_pylon);
            // The missile drops off at 7 m/s along the aircraft's down and takes a copy of the
            // current lock as its target.
            var m = new Missile { pos = pos, vel = _vel + _rot * Vector3.down * 7f, target = _lock };

            var go = new GameObject("Missile");
            go.AddComponent<MeshFilter>().sharedMesh = MissileMesh();
            go.AddComponent<MeshRenderer>().sharedMaterial = _missileMat;
            var tr = go.AddComponent<TrailRenderer>();
            tr.time = 2.4f;
            tr.minVertexDistance = 1.5f;
            tr.widthCurve = new AnimationCurve(new Keyframe(0f, 0.45f), new Keyframe(1f, 2.6f));
            var grad = new Gradient();
            var tint = _space ? new Color(0.72f, 0.88f, 1f) : new Color(1f, 0.85f, 0.6f);
            grad.SetKeys(new[] {
                new GradientColorKey(tint, 0f),
                new GradientColorKey(new Color(0.85f, 0.85f, 0.85f), 0.08f),
                new GradientColorKey(new Color(0.6f, 0.6f, 0.6f), 1f)
            }, new[] { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0.55f, 0.2f), new GradientAlphaKey(0f, 1f) });
            tr.colorGradient = grad;
            tr.sharedMaterial = _trailMat;
            tr.emitting = false; // held until the motor lights - see StepMissiles
            tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            m.glow = go.AddComponent<Light>();
            m.glow.type = LightType.Point;
            m.glow.range = 16f;
            m.glow.color = _space ? new Color(0.6f, 0.82f, 1f) : new Color(1f, 0.6f, 0.25f);
            // The glow stays dark until StepMissiles finds the missile hot.
            m.glow.intensity = 0f;
            m.glow.shadows = LightShadows.None;

            m.t = go.transform;
            go.transform.SetPositionAndRotation(pos, _rot);
            SwingReplay.Adopt(go);

            // From here StepMissiles owns the missile.
            _missiles.Add(m);
            SwingSfx.Sea("missile_launch", pos, 1f, 30f);
        }

        private static void StepMissiles(float dt)
        {
            // Iterates backward so RemoveAt does not skip the next entry.
            for (int i = _missiles.Count - 1; i >= 0; i--)
            {
                Missile m = _missiles[i];
                // Records whose object has been destroyed are dropped without exploding.
                if (m.t == null) { _missiles.RemoveAt(i); continue; }
                m.age += dt;
                // Hot 0.3 s after leaving the pylon: from then on it steers, burns and trails.
                bool hot = m.age > 0.3f;

                // Below 1 m/s the heading falls back to the object's facing.
                Vector3 fwd = m.vel.sqrMagnitude > 1f ? m.vel.normalized : m.t.forward;
                // MaxValue means no target distance this step, which disables both proximity fuses
                // below.
                float closing = float.MaxValue;
                if (hot)
                {
                    if (m.target.kind != 0)
                    {
                        Vector3 to = LockPos(ref m.target) - m.pos;
                        closing = to.magnitude;
                        // kind is read again after LockPos, which receives the target by ref.
                        if (m.target.kind != 0 && closing > 0.1f)
                        {
                            // Turns at most 3.2 radians per second toward the target.
                            fwd = Vector3.RotateTowards(fwd, to / closing, 3.2f * dt, 0f);
                        }
                    }
                    float acc = 240f;
                    // Speed rises at 240 m/s² up to 700, and all of it is put along fwd. For
                    // example, 100 m/s with dt = 0.02 becomes 104.8.
                    float v = Mathf.Min(m.vel.magnitude + acc * dt, 700f);
                    m.vel = fwd * v;
                    var tr = m.t.GetComponent<TrailRenderer>();
                    if (tr != null && !tr.emitting) tr.emitting = true;
                    if (m.glow != null)
                    {
                        m.glow.intensity = 3f + Random.value * 2f;
                        SwingReplay.NoteLight(m.glow);
                    }
                }
                else
                {
                    // Before it is hot, the missile just falls under gravity with its launch
                    // velocity.
                    m.vel += Vector3.down * 9.81f * dt;
                }

                Vector3 next = m.pos + m.vel * dt;
                bool hit = false, water = false;
                Vector3 at = next;
                // Fuses are tried in this order: terrain along the step, proximity under 7 m, the
                // target within this step, the sea surface, then age over 9 s. The first match
                // sets the burst point.
                if (Physics.Linecast(m.pos, next, out RaycastHit hh, Env, QueryTriggerInteraction.Ignore))
                {
                    hit = true;
                    at = hh.point;
                }
                else if (closing < 7f)
                {
                    hit = true; // in blast range of wherever we reached (close fuse)
                    at = m.pos;
                }
                else if (closing < float.MaxValue && closing <= m.vel.magnitude * dt
                         && Vector3.Dot(LockPos(ref m.target) - m.pos, fwd) >= closing * 0.97f)
                {
                    // The target lies within this step and dead ahead: burst at its range.
                    hit = true;
                    at = m.pos + fwd * closing;
                }
                else if (Sea() && next.y < SeaLevel + SwingOcean.HeightAt(next.x, next.z))
                {
                    hit = true;
                    water = true;
                    // Bursts at SeaLevel, not at the wave height that triggered it.
                    at = new Vector3(next.x, SeaLevel, next.z);
                }
                else if (m.age > 9f) { hit = true; at = m.pos; } // ran out of fuel, popped

                if (hit)
                {
                    Explode(at, water);
                    Retire(m);
                    _missiles.RemoveAt(i);
                }
                else
                {
                    m.pos = next;
                    // The object is oriented along its heading, with world up.
                    m.t.SetPositionAndRotation(m.pos, Quaternion.LookRotation(fwd, Vector3.up));
                }
            }
        }

        private static void Retire(Missile m)
        {
            if (m.t == null) return;
            var tr = m.t.GetComponent<TrailRenderer>();
            if (tr != null)
            {
                // The trail stops growing and stays where it is until the object goes.
                tr.emitting = false;
                tr.transform.SetParent(null);
                tr.autodestruct = false;
            }
            SwingReplay.Ghost(m.t.gameObject);
            // The mesh and glow vanish at once; the object itself is destroyed after AssistFloor
            // seconds.
            foreach (MeshRenderer x in m.t.GetComponents<MeshRenderer>()) x.enabled = false;
            if (m.glow != null) m.glow.enabled = false;
            Object.Destroy(m.t.gameObject, AssistFloor);
        }

        private static void Explode(Vector3 at, bool sea)
        {
            TellBurst(at);
            // HisRound is set only for the duration of Detonate; finally resets it even if
            // Detonate throws.
            SwingCabCrew.HisRound = true;
            try
            {
                SwingAircraft.Detonate(at, 14f, sea, "jet_explosion");
            }
            finally { SwingCabCrew.HisRound = false; }
        }

        public static void Detonate(Vector3 at, float radius, bool sea, string sound)
        {
            // At sea a Boom plays; on land a fire explosion at 0.95 of the radius.
            if (sea) SwingAircraftFx.Boom(at, true);
            else SwingFire.Explosion(at, radius * 0.95f);
            // Falls back to "jet_explosion" when the named clip is not found.
            SwingSfx.Sea(SwingSfx.Clip(sound) != null ? sound : "jet_explosion", at, 1f, 70f);
            if (sea) SwingBoats.Splash(at, Vector3.up * 12f, 4f);
            SwingFx.Blast(at, radius, sea);
            Camera cam = Camera.main;
            if (cam != null)
            {
                float dist = (cam.transform.position - at).magnitude;
                if (dist < 120f)
                {
                    // Shake fades with camera distance: 20 m or less gives 1, 70 m gives 0.5 and
                    // 110 m gives 0.1; at 120 m or more there is no shake.
                    Shake(Mathf.Clamp01(1.2f - dist / 100f));
                    SwingRumble.Pulse(0.8f, 0.6f, 0.3f, 0f, 0f);
                }
            }
            Blast(at, radius);
        }

        // The exact closest point for primitive and convex colliders, the bounds' otherwise.
        private static Vector3 SafeClosestPoint(Collider c, Vector3 at)
        {
            // Concave mesh colliders and other types fall back to the nearest point on their
            // axis-aligned bounds.
            if (c is BoxCollider || c is SphereCollider || c is CapsuleCollider) return c.ClosestPoint(at);
            if (c is MeshCollider mc && mc.convex) return c.ClosestPoint(at);
            return c.bounds.ClosestPoint(at);
        }

        private static void Blast(Vector3 at, float radius)
        {
            // Begin and End bracket Blow, and finally runs both even if Blow throws. The root of
            // the car in SwingCarFire.Exploding, when one is set, is passed to SwingBlastSight.
            SwingCabCrew.BlastBegin();
            SwingTraffic.Car cook = SwingCarFire.Exploding;
            SwingBlastSight.Begin(at, cook != null ? cook.root : null);
            try { Blow(at, radius); }
            finally { SwingBlastSight.End(); SwingCabCrew.BlastEnd(); }
        }
    }
}
