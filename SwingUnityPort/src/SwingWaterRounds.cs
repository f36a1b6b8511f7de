/*
 * Turns bullets that cross below a water surface into simulated rounds with bubbles, muzzle gas,
 * splash rings and silt, and draws them with instanced meshes. Shooting code calls Takes,
 * Crossfire or ShotUnder; Enter finds where the path met the surface, takes a Round from a fixed
 * pool and wakes the component. Each LateUpdate moves every round through Run, Tumble, Drift, Rest
 * and Fade until it is Off, emitting bubbles along the way, then steps gas, bubbles and rings and
 * draws. While SwingReplay records, each bubble, gas puff and ring is logged with its birth time.
 * During a replay nothing is stepped, and DrawTaped rebuilds the scene from those logs in closed
 * form.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    /// <summary>
    /// Order 70 makes Unity run this component's updates after those of scripts with a lower
    /// execution order.
    /// </summary>
    [DefaultExecutionOrder(70)]
    public sealed class SwingWaterRounds : MonoBehaviour
    {
        /// <summary>
        /// Positions are multiplied by U before the park and ocean lookups in WaterAt, and the pond
        /// height is divided by it to come back.
        /// </summary>
        const float U = 6.76f;
        /// <summary>
        /// Index of the last Spec. Only Crossfire rounds use it, and they are never the shooter's
        /// own, so it is not handed to WetStrike.
        /// </summary>
        const int CrossfireGun = 4;

        /// <summary>
        /// TumbleDrag is the exponential speed decay per second while tumbling; TumbleMax caps
        /// tumble time in seconds and also sets how far below a pond surface still counts as water;
        /// DriftMax, RestFor and FadeFor are the seconds spent drifting, lying on the floor and
        /// fading.
        /// </summary>
        const float TumbleDrag = 5.5f, TumbleMax = 1.5f, DriftMax = 6f, RestFor = 6f, FadeFor = 0.7f;
        /// <summary>
        /// Distance between cavity bubbles laid along a running round's path. It also sets the
        /// depth band used by Under and the depth at which film bubbles are removed.
        /// </summary>
        const float CavitySpacing = 0.030f;
        /// <summary>
        /// Longest tumble substep. For example, a 1/30 s frame is split into four substeps of 1/120
        /// s.
        /// </summary>
        const float MaxStep = 1f / 120f;
        /// <summary>
        /// Pool sizes. When the bubble pool is full, new bubbles are dropped. When every round slot
        /// is running or tumbling, a new round is not spawned.
        /// </summary>
        const int MaxRounds = 96, MaxBubbles = 4000, MaxGas = 12, MaxRings = 24;

        /// <summary>
        /// Set by Awake and cleared by OnDestroy. Every static entry point does nothing, or only
        /// plays sound, while it is null.
        /// </summary>
        static SwingWaterRounds _it;

        // Five weapons, indexed by the gun's number; the last one is the Crossfire's.
        static readonly Spec[] Specs =
        {
            new Spec { name = "rifle",     reach = 1.80f, tumbleV = 5.5f, cavR = 0.020f, kink = 60f, turn = 20f, sink = 0.55f,
                slug = new Vector3(.012f, .024f, .012f), gasR = 0.085f, crown = 12, core = "rifle_core" },
            new Spec { name = "shotgun",   reach = 0.80f, tumbleV = 3.5f, cavR = 0.012f, kink = 35f, turn = 12f, sink = 0.42f,
                slug = new Vector3(.013f, .0065f, .013f), gasR = 0.12f, crown = 5, core = "shotgun_core" },
            new Spec { name = "sniper",    reach = 2.80f, tumbleV = 7.0f, cavR = 0.026f, kink = 55f, turn = 16f, sink = 0.70f,
                slug = new Vector3(.016f, .036f, .016f), gasR = 0.13f, crown = 16, core = "sniper_core" },
            new Spec { name = "pistol",    reach = 1.10f, tumbleV = 4.5f, cavR = 0.017f, kink = 70f, turn = 24f, sink = 0.6f,
                slug = new Vector3(.018f, .016f, .018f), gasR = 0.065f, crown = 9, core = "pistol_core" },
            new Spec { name = "crossfire", reach = 1.40f, tumbleV = 5.0f, cavR = 0.018f, kink = 60f, turn = 20f, sink = 0.55f,
                slug = new Vector3(.012f, .024f, .012f), gasR = 0f, crown = 10, core = "" },
        };

        // A spent round. [Run] is the slug flying through water inside its own reach. [Tumble] and [Drift] are
        // past it. [Rest] is a round lying on the floor until it fades.
        enum St { Off, Run, Tumble, Drift, Rest, Fade }

        /// <summary>
        /// reach and tumbleV set the drag length in Enter; cavR sizes the cavity and scales splash,
        /// rings and tumble puffs; kink is the degrees the path bends at tumble start; turn is the
        /// curl rate in radians per second; sink is the drift sink speed; gasR sizes the muzzle gas
        /// and its bubble count; slug is the drawn capsule scale; crown is the number of splash
        /// drops; core is the underwater shot sound.
        /// </summary>
        sealed class Spec { public string name, core; public float reach, tumbleV, cavR, kink, turn, sink, gasR; public Vector3 slug; public int crown; }

        /// <summary>
        /// One pooled round. Fields are overwritten by Enter and by each state's start method, so a
        /// recycled round carries no meaningful leftovers.
        /// </summary>
        sealed class Round
        {
            public St st;
            public Spec s;
            public int gun;                 // the weapon
            /// <summary>
            /// his rounds come from Takes with a shooter and use WetStrike and the animals; others
            /// carve the gore body and can hit the player. hidden keeps a round that started
            /// underwater from drawing until it passes its muzzle. pond selects the three-unit pond
            /// floor in Floor.
            /// </summary>
            public bool his, hidden, pond;
            public bool born;               // just entered — its first step is half a frame
            public bool carved;             // it has already marked a body
            public Vector3 pos, vel;
            public Vector3 side;            // what it rolls across
            public Vector3 axis;            // its own axis
            public Vector3 spinAx;          // the axis it turns around
            public Vector3 flutDir;
            public Vector3 show;            // the muzzle, while [hidden] keeps it from being drawn
            /// <summary>
            /// v0 is the entry speed and L the drag length; t is time spent in the current state;
            /// psi is the roll rate and omega the path curl rate, both in radians per second;
            /// flutPh and flutRate drive the sideways flutter while drifting.
            /// </summary>
            public float v0, L, age, t, spin, psi, omega, sink, flutPh, flutRate;
            /// <summary>
            /// damage, force and up are scaled by the share of entry speed left at a hit. life runs
            /// from 1 to 0 while fading. surf is the surface height at entry and floor the bottom
            /// found at drift start. emit is the path length carried between cavity bubbles in Run,
            /// and the distance since the last bubble in Tumble.
            /// </summary>
            public float damage, force, up, hole, life = 1f, surf, floor, emit;
            public SwingGunner by;
        }

        /// <summary>
        /// Filled once in Awake. A slot whose state is Off is free.
        /// </summary>
        readonly Round[] _r = new Round[MaxRounds];

        // Bubbles and silt: placed once and stepped where they are; a replay recomputes them from their birth.
        struct Bub
        {
            public byte kind;               // 0 film, 1 cavity, 2 silt
            public Vector3 p, v;
            public Vector3 c0, c1, c2;      // a cavity's axis frame
            /// <summary>
            /// r is the radius; len is a cavity's length along c1.
            /// </summary>
            public float r, len;
            /// <summary>
            /// In seconds; the bubble expires when age reaches life.
            /// </summary>
            public float age, life;
            /// <summary>
            /// surf is the height at which a film bubble is removed; wob is a random phase for the
            /// wobble.
            /// </summary>
            public float surf, wob;
        }

        /// <summary>
        /// p and d are the puff's position and direction, R its peak radius and age its time since
        /// firing.
        /// </summary>
        struct Gas { public bool on; public Vector3 p, d; public float age, R; }
        /// <summary>
        /// r1 is the radius a ring grows to over its life.
        /// </summary>
        struct Ring { public bool on; public Vector3 p; public float age, life, r1; }

        /// <summary>
        /// Only the first _nB entries are live. Removal swaps the last live entry into the hole, so
        /// order is not kept.
        /// </summary>
        readonly Bub[] _b = new Bub[MaxBubbles];
        /// <summary>
        /// Gas and ring slots are flagged with on and counted in _nG and _nRing rather than packed.
        /// </summary>
        readonly Gas[] _g = new Gas[MaxGas];
        readonly Ring[] _ring = new Ring[MaxRings];
        /// <summary>
        /// LateUpdate resets all four counts to zero and may disable the component once none is
        /// positive.
        /// </summary>
        int _nR, _nB, _nG, _nRing;

        /// <summary>
        /// Time of the last splash sound. Splashes within 0.03 s of it make no new sound.
        /// </summary>
        float _splashSaid = -9f;

        /// <summary>
        /// Found by Sea(), which retries the search at most every 3 s of unscaled time, tracked in
        /// _oceanAt.
        /// </summary>
        static SwingOcean _ocean;
        /// <summary>
        /// Layer mask for every linecast and raycast here. Resolve replaces it with the motor's
        /// environmentMask once the motor is found.
        /// </summary>
        int _mask = -5;
        SwingPlayerMotor _motor;
        SwingPlayerCombatState _him;
        SwingProceduralRig _body;
        /// <summary>
        /// Time of the last search for the player's motor, combat state and rig. Searches repeat
        /// every 2 s while any is missing.
        /// </summary>
        float _motorAt = -9f;
        static float _oceanAt = -99f;
        /// <summary>
        /// Seconds a gas puff lives before it collapses into bubbles. GasR's curve ends at the same
        /// point: 0.130 + 0.045 = 0.175.
        /// </summary>
        const float GasLife = 0.175f;

        /// <summary>
        /// Shared by every instance and built once by Looks.
        /// </summary>
        static Material _bubMat, _siltMat, _slugMat, _glintMat, _hotMat, _ringMat;
        static Mesh _ringMesh;
        /// <summary>
        /// Lets each ring get its own colour and alpha through one shared material.
        /// </summary>
        MaterialPropertyBlock _ringMpb;
        static readonly int IdColor = Shader.PropertyToID("_Color");

        /// <summary>
        /// 1023 is the most instances one DrawMeshInstanced call takes. Draw flushes a batch
        /// whenever a buffer fills.
        /// </summary>
        readonly Matrix4x4[] _mBub = new Matrix4x4[1023], _mSilt = new Matrix4x4[1023];
        /// <summary>
        /// One slot per round, so a frame never overflows them.
        /// </summary>
        readonly Matrix4x4[] _mSlug = new Matrix4x4[MaxRounds], _mGlint = new Matrix4x4[MaxRounds];
        /// <summary>
        /// Seven spheres per gas puff: a centre plus the six Lobe offsets.
        /// </summary>
        readonly Matrix4x4[] _mGas = new Matrix4x4[MaxGas * 7], _mHot = new Matrix4x4[MaxGas * 7];
        /// <summary>
        /// Lobe offsets in the puff's c0, c1, c2 frame. They are scaled by 0.42 R, with the c1
        /// component stretched by 1.25.
        /// </summary>
        static readonly Vector3[] Lobe = { new Vector3(.9f, .1f, .2f), new Vector3(-.85f, -.15f, .3f),
            new Vector3(.2f, .75f, -.8f), new Vector3(-.3f, -.7f, -.75f), new Vector3(.15f, .9f, .7f), new Vector3(-.2f, -.95f, .6f) };

        /// <summary>
        /// Number of rounds not Off, for display or debugging.
        /// </summary>
        public static int Live => _it != null ? _it._nR : 0;
        public static int Bubbles => _it != null ? _it._nB : 0;
        /// <summary>
        /// Counts every round Enter set up. Rounds not spawned because they were too slow or the
        /// pool was full are not counted.
        /// </summary>
        public static int Taken { get; private set; }
        /// <summary>
        /// Counts hits on a body, an animal or the player that landed.
        /// </summary>
        public static int Strikes { get; private set; }
        /// <summary>
        /// Milliseconds spent in the last LateUpdate, or zero on an idle frame.
        /// </summary>
        public static float LastMs { get; private set; }

        /// <summary>
        /// After the first scene load, makes one persistent object that survives scene changes.
        /// AddComponent runs Awake straight away, so _it and the pool exist before this method
        /// returns.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (_it != null) return;
            var go = new GameObject("~SwingWaterRounds");
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingWaterRounds>();
            // Starts disabled so LateUpdate does not run until Enter or ShotUnder sets enabled.
            _it.enabled = false;
        }

        void Awake()
        {
            _it = this;
            // Every slot holds a Round from here on, so Acquire and LateUpdate never meet a null
            // entry.
            for (int i = 0; i < MaxRounds; i++) _r[i] = new Round();
        }

        /// <summary>
        /// Only clears the static if this is still the live instance, so a second copy being
        /// destroyed does not unhook the first.
        /// </summary>
        void OnDestroy() { if (_it == this) _it = null; }

        // ------------------------------------------------------------------ where the water is

        static bool Sea()
        {
            // FindFirstObjectByType searches the scene, so while no ocean exists it runs at most
            // once every 3 s.
            if (_ocean == null && Time.unscaledTime - _oceanAt > 3f)
            {
                _oceanAt = Time.unscaledTime;
                _ocean = FindFirstObjectByType<SwingOcean>();
            }
            // An ocean that exists but is disabled counts as no sea.
            return _ocean != null && _ocean.isActiveAndEnabled;
        }

        /// The water surface at p, if there is water there; [pond] when it is a park pond.
        static bool WaterAt(Vector3 p, out float y, out bool pond)
        {
            // The checks run in a fixed order: crocodile hall, dam pit, a height cutoff, the
            // intake channel, the park pond, then the open sea. The first check that claims the
            // point supplies y.
            y = 0; pond = false;
            if (SwingCrocHall.WaterFace(p, out y)) return true;
            if (SwingDam.PitFace(p, out y)) return true;
            // Well above the pond surface nothing counts as water.
            if (p.y > 1.9289942f && p.y > SwingCentralPark.PondWaterY / U + 1f) return false;
            // The scaled x and z feed IsInPond and IsLand. The ocean height at the end is read
            // with the unscaled p.x and p.z.
            var x = p.x * U; var z = p.z * U;
            if (SwingJobPowerSet.IntakeFace(p, out y)) return true;   // the floodway channel
            pond = SwingCentralPark.IsInPond(x, z);
            // In a pond, water extends from the surface down only TumbleMax. With the surface at y
            // 2.0, a point at 0.4 is 1.6 below and is not water.
            if (pond) { y = SwingCentralPark.PondWaterY / U; return p.y > y - TumbleMax; }
            // There is no sea in space, without an active ocean, or over land.
            if (SwingSpace.InSpace || !Sea() || SwingOcean.IsLand(x, z)) return false;
            // A dry lair under the sea is not water.
            if (SwingStoryLair.DryAt(p)) return false;
            // A locked lair's own face takes priority over the ocean height.
            if (SwingLairLock.Face(p, out y)) return true;
            // The open-sea surface follows the ocean's wave height at this point, plus a fixed
            // offset.
            y = -2.0710058f + SwingOcean.HeightAt(p.x, p.z);
            return true;
        }

        /// True when p is below the surface.
        public static bool Under(Vector3 p)
        {
            float y; bool pond;
            // The point must be more than 3 cm below the surface. Points in the band from 3 cm
            // below up to the surface are neither Under nor OverWater.
            return WaterAt(p, out y, out pond) && p.y < y - CavitySpacing;
        }

        public static bool OverWater(Vector3 p)
        {
            float y; bool pond;
            return WaterAt(p, out y, out pond) && p.y >= y;
        }

        public static bool SurfaceAt(Vector3 p, out float y) { bool pond; return WaterAt(p, out y, out pond); }

        // ------------------------------------------------------------------ the muzzle

        /// Hands a shot over to the water once it is below the surface; false while it is not.
        public static bool Takes(Vector3 prev, Vector3 pos, Vector3 vel, Vector3 origin, SwingGunner.Weapon w,
            float damage, float force, float up, float hole, SwingGunner by, out Vector3 at)
        {
            // When the shot is not taken, at is simply pos.
            at = pos;
            float y; bool pond;
            // Without the instance, without water here, or with pos still at or above the surface,
            // the caller keeps flying its own shot.
            if (_it == null || !WaterAt(pos, out y, out pond) || pos.y >= y) return false;
            // Enter returns true on every path, so from here the shot belongs to the water even if
            // no round is spawned.
            return _it.Enter(prev, pos, vel, origin, (int)w, true, damage, force, up, hole, by, y, pond, out at);
        }

        /// The Crossfire's rounds: no shooter, and no damage handed on.
        public static bool Crossfire(Vector3 prev, Vector3 pos, Vector3 vel, bool rifle)
        {
            float y; bool pond;
            if (_it == null || !WaterAt(pos, out y, out pond) || pos.y >= y) return false;
            Vector3 at;
            // The muzzle is taken to be prev, there is no shooter, and damage is 1 for a rifle and
            // 0 otherwise. Run later reads damage above 0.5 as the flag passed to TakeBullet.
            return _it.Enter(prev, pos, vel, prev, CrossfireGun, false, rifle ? 1f : 0f, 0f, 0f, 1f, null, y, pond, out at);
        }

        bool Enter(Vector3 prev, Vector3 pos, Vector3 vel, Vector3 origin, int gun, bool his,
            float damage, float force, float up, float hole, SwingGunner by, float s, bool pond, out Vector3 at)
        {
            // Resolve the plane crossing directly: the segment's entry point, or, for a shot that starts
            // underwater, the muzzle when it lies ahead along the path.
            bool above = !WaterAt(prev, out float ps, out _) || prev.y >= ps;
            // For a shot whose previous point was already underwater, the round starts at prev.
            Vector3 hit = prev;
            if (above)
            {
                // The fraction of the step at which the path met the surface. For example, prev.y
                // 1.0, pos.y 0.6 and surface 0.8 give 0.5. A level or rising segment, where dy is
                // tiny, uses pos.
                float dy = prev.y - pos.y;
                hit = dy > 1e-5f ? Vector3.Lerp(prev, pos, Mathf.Clamp01((prev.y - s) / dy)) : pos;
            }
            // at is the muzzle only when the shot began underwater and the muzzle lies ahead along
            // the velocity; otherwise it is the entry point.
            at = !above && Vector3.Dot(origin - hit, vel) > 0f ? origin : hit;

            float v = vel.magnitude;
            // Below 0.5 speed the shot is swallowed without spawning a round.
            if (v < 0.5f) return true;

            var r = Acquire();
            // A null here means every slot is running or tumbling, so the shot is dropped.
            if (r == null) return true;

            var sp = Specs[gun];
            r.st = St.Run; r.s = sp; r.gun = gun; r.his = his; r.by = by; r.pond = pond; r.carved = false;
            r.pos = hit; r.vel = vel; r.v0 = v; r.age = 0f; r.t = 0f; r.emit = 0f; r.life = 1f; r.born = true;
            // L is chosen so the closed-form drag in Run spends exactly reach before slowing to
            // tumbleV. For a rifle at 300: ln(300/5.5) ≈ 4.0, so L ≈ 0.45, and L·ln(v/tumbleV) =
            // 1.8 = reach. When v/tumbleV is under e, L is reach itself and the run is shorter.
            r.L = sp.reach / Mathf.Max(1f, Mathf.Log(v / sp.tumbleV));
            r.damage = damage; r.force = force; r.up = up; r.hole = hole; r.surf = s;
            r.axis = vel / v;
            // Uses the same test as at: a round that started underwater behind its muzzle is not
            // drawn, and lays no cavity, until it passes the muzzle.
            r.show = origin; r.hidden = !above && Vector3.Dot(origin - hit, vel) > 0f;
            Taken++;

            // only a round coming in from above splashes
            if (above) Splash(hit, vel, sp, pond);
            // Wakes LateUpdate, which stops itself again once everything has died out.
            enabled = true;
            return true;
        }

        /// A free slot, or else the oldest round that is already drifting, resting or fading.
        Round Acquire()
        {
            // Tracks the oldest Drift, Rest or Fade round by age as a fallback.
            Round quietest = null; float quietAge = -1f;
            for (int i = 0; i < MaxRounds; i++)
            {
                var r = _r[i];
                // The live count rises only for a fresh slot. A recycled round was already
                // counted.
                if (r.st == St.Off) { _nR++; return r; }
                // Running and tumbling rounds are never taken over.
                if (r.st == St.Drift || r.st == St.Rest || r.st == St.Fade)
                    if (r.age > quietAge) { quietAge = r.age; quietest = r; }
            }
            return quietest;
        }

        // ------------------------------------------------------------------ the muzzle, underwater

        /// A shot fired under the surface: its sound, the gas it leaves at the muzzle and the bubbles thrown ahead.
        public static void ShotUnder(SwingGunner.Weapon w, Vector3 muzzle, Vector3 dir)
        {
            SwingMusic.Fight(0.35f, muzzle);

            var sp = Specs[(int)w];
            // Sniper and shotgun also add a deeper underwater boom below.
            SwingSfx.Scene(sp.core, muzzle, w == SwingGunner.Weapon.Pistol ? FadeFor : 0.85f, 12f, 520f);
            if (w == SwingGunner.Weapon.Sniper || w == SwingGunner.Weapon.Shotgun)
                SwingSfx.Sea("boom_sub", muzzle, 0.30f, 12f);
            // The sounds play even when there is no instance to show the gas.
            if (_it == null) return;
            _it.enabled = true;
            // A zero direction falls back to world forward.
            var d = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.forward;

            WaterAt(muzzle, out float s, out bool _);
            // Takes the first free gas slot. With all 12 busy, no puff is added but the bubbles
            // below are still thrown.
            for (int i = 0; i < MaxGas; i++)
                if (!_it._g[i].on)
                {
                    _it._g[i] = new Gas { on = true, p = muzzle, d = d, age = 0f, R = sp.gasR * UnityEngine.Random.Range(.9f, 1.1f) };
                    _it._nG++;
                    if (SwingReplay.Recording)
                    {
                        // Logs the puff with its birth time so DrawTaped can place it by age
                        // alone.
                        _it._bornG.Add((Time.time, _it._g[i]));
                        _it._tapeLast = Time.time;
                    }
                    break;
                }

            // The bubble count scales with gas size. The rifle's 0.085 gives round(7.65) = 8
            // bubbles; the Crossfire's gasR of 0 gives none.
            int n = Mathf.RoundToInt(sp.gasR * 90f);
            for (int i = 0; i < n; i++)
                _it.Emit(muzzle + d * UnityEngine.Random.Range(0f, .08f),
                    d * UnityEngine.Random.Range(1.2f, 3.2f) + UnityEngine.Random.insideUnitSphere * .5f,
                    UnityEngine.Random.Range(.003f, .009f), UnityEngine.Random.Range(.5f, 1.3f), s);
        }

        // ------------------------------------------------------------------ making a mark

        void Splash(Vector3 at, Vector3 vel, Spec spec, bool pond)
        {
            // Many rounds entering in one burst share a single impact sound.
            if (Time.time - _splashSaid > 0.03f) { _splashSaid = Time.time; SwingSfx.BulletImpact(at, SwingSfx.Surface.Water, 0.7f); }
            // The shot's horizontal velocity, scaled down, leans the spray in the direction of
            // travel.
            var drift = new Vector3(vel.x, 0, vel.z) * 0.012f;

            // The crown and the drops, only where spray is allowed.
            if (SwingBoats.CanSpray)
            {
                // Crown drops are thrown outward in random directions around the entry point, each
                // rising 1.4 to 3.2 units per second.
                for (int i = 0; i < spec.crown; i++)
                {
                    var off = UnityEngine.Random.insideUnitCircle.normalized;
                    var nrm = new Vector3(off.x, 0, off.y);
                    SwingBoats.DiveDrop(at + nrm * 0.04f + Vector3.up * 0.02f,
                        Vector3.up * UnityEngine.Random.Range(1.4f, 3.2f) + nrm * UnityEngine.Random.Range(.5f, 1.3f) + drift,
                        UnityEngine.Random.Range(.03f, .06f), UnityEngine.Random.Range(.40f, .75f), 0.95f, false, 0.6f);
                }
                // Two drops form a central column; the second starts 6 cm higher and is 1.2 cm
                // smaller in radius.
                for (int i = 0; i < 2; i++)
                    SwingBoats.DiveDrop(at + Vector3.up * (0.03f + 0.06f * i),
                        Vector3.up * UnityEngine.Random.Range(2.8f, 4.2f) + drift,
                        0.050f - 0.012f * i, 0.6f, 1f, false, 0.7f);

                // the dome over the column
                SwingBoats.DiveMist(at + Vector3.up * 0.06f, Vector3.up * .6f + drift, 0.16f + spec.cavR * 5f, .5f, 0.25f);
            }

            // Ponds get no foam.
            if (!pond) SwingBoats.FoamPatch(new Vector2(at.x, at.z), Vector2.zero, 0.8f, .05f, 0.18f + spec.cavR * 5f, .18f, 0f);

            // Takes the first free ring slot, or skips the ring when all 24 are on. A rifle gets
            // life 0.8 + 0.02·16 = 1.12 s and radius 0.32 + 0.02·15 = 0.62.
            for (int i = 0; i < MaxRings; i++)
                if (!_ring[i].on) { _ring[i] = new Ring { on = true, p = at, age = 0f, life = 0.8f + spec.cavR * 16f, r1 = 0.32f + spec.cavR * 15f }; _nRing++;
                    if (SwingReplay.Recording) { _bornR.Add((Time.time, _ring[i])); _tapeLast = Time.time; } break; }

            // Six bubbles are thrown just past the entry point along the shot. Emit drops any that
            // end up within 2 cm of the surface height at.y.
            var nvel = vel.normalized;
            for (int i = 0; i < 6; i++)
                Emit(at + nvel * UnityEngine.Random.Range(.02f, .2f), nvel * UnityEngine.Random.Range(.4f, 1.4f) + UnityEngine.Random.insideUnitSphere * .3f,
                    UnityEngine.Random.Range(.006f, .02f), UnityEngine.Random.Range(.6f, 1.4f), at.y);
        }

        // ------------------------------------------------------------------ the bodies

        void Resolve()
        {
            // Scene searches happen at most every 2 s, and only while one of the three references
            // is missing.
            if (_motor == null || _him == null || _body == null)
                if (Time.unscaledTime - _motorAt > 2f)
                {
                    _motorAt = Time.unscaledTime;
                    if (_motor == null) _motor = FindFirstObjectByType<SwingPlayerMotor>();
                    // The rig is looked for under the motor, so it can only be found once the
                    // motor is.
                    if (_motor != null && _body == null) _body = _motor.GetComponentInChildren<SwingProceduralRig>();
                    if (_him == null) _him = FindFirstObjectByType<SwingPlayerCombatState>();
                }
            // Once the motor exists, its mask is re-read every frame.
            if (_motor != null) _mask = (int)_motor.environmentMask;
        }

        // ------------------------------------------------------------------ the simulation, LateUpdate, last

        void LateUpdate()
        {
            float t0 = Time.realtimeSinceStartup;

            // A replay steps nothing: it draws what was taped, placed by time alone.
            if (SwingReplay.Replaying)
            {
                // DrawTaped needs none of the live pools. Counts and live state stay untouched
                // until the replay ends.
                Resolve();
                DrawTaped();
                LastMs = (Time.realtimeSinceStartup - t0) * 1000f;
                return;
            }

            // Trimming happens before the idle test because TapeHolds depends on these lists being
            // empty.
            TrimTape();
            // Counts that drifted below zero are reset. The component stays enabled while the tape
            // holds anything, so a replay started later still gets LateUpdate calls to run
            // DrawTaped.
            if (_nR <= 0 && _nB <= 0 && _nG <= 0 && _nRing <= 0) { _nR = _nB = _nG = _nRing = 0; LastMs = 0f; if (!TapeHolds) enabled = false; return; }

            Resolve();

            float dt = Time.deltaTime;     // bubbles, the gas and the rings live in this world's seconds
            // With time stopped, nothing moves, but the frame is still drawn.
            if (dt > 0f)
            {
                for (int i = 0; i < MaxRounds; i++)
                {
                    var r = _r[i];
                    if (r.st == St.Off) continue;
                    // born is cleared after its first use, so only the first step is halved.
                    float step = r.born ? dt * 0.5f : dt; r.born = false;
                    StepRound(r, step);
                    // The count drops in the same frame a Fade runs out.
                    if (r.st == St.Off) _nR--;
                }
                StepGas(dt);
                StepBubbles(dt);
                StepRings(dt);
            }
            Draw();
            LastMs = (Time.realtimeSinceStartup - t0) * 1000f;
        }

        void StepRound(Round r, float dt)
        {
            // Age keeps counting through every state; Acquire recycles by it.
            r.age += dt;
            switch (r.st)
            {
                case St.Run:    Run(r, dt); break;
                case St.Tumble: Tumble(r, dt); break;
                case St.Drift:  Drift(r, dt); break;
                // After RestFor (6 s) on the floor the round starts to fade, with t reset.
                case St.Rest:   r.t += dt; if (r.t > RestFor) { r.st = St.Fade; r.t = 0f; } break;
                // life falls linearly from 1 to 0 over 0.7 s, and Draw scales the capsule by it.
                case St.Fade:   r.t += dt; r.life = 1f - r.t / FadeFor; if (r.life <= 0f) r.st = St.Off; break;
            }
        }

        // The drag law integrated in closed form: speed falls as v / (1 + v t / L) and the distance covered is
        // L ln(1 + v t / L), until the round is down to its tumble speed.

        void Run(Round r, float dt)
        {
            float v = r.vel.magnitude;
            // A round that is almost stopped goes straight to tumbling, with no leftover time.
            if (v < 1e-3f) { StartTumble(r, 0f); return; }
            var d = r.vel / v;

            float tt = r.s.tumbleV;
            // Time left before speed falls to tumbleV, from solving v / (1 + v t / L) = tumbleV.
            // For the rifle at 300 with L 0.45, that is 0.45 · (1/5.5 − 1/300) ≈ 0.080 s.
            float room = Mathf.Max(0f, r.L * (1f / tt - 1f / v));
            float span = Mathf.Min(dt, room);
            // Continuing that example over a 1/60 s step: k = 1 + 300 · 0.0167 / 0.45 ≈ 12.1, vEnd
            // ≈ 24.8, and he = 0.45 · ln 12.1 ≈ 1.12 units covered.
            float k = 1f + v * span / r.L;
            float vEnd = v / k;
            float he = r.L * Mathf.Log(k);

            var a = r.pos;
            var b = a + d * he;
            // A rising round is cut off 2 cm below the surface height recorded at entry, and later
            // surfaces.
            bool atSurface = b.y > r.surf - .02f && d.y > 0f;
            if (atSurface) { float f = Mathf.Clamp01((r.surf - .02f - a.y) / Mathf.Max(1e-4f, b.y - a.y)); b = Vector3.Lerp(a, b, f); }

            // the share of its entry speed it still has
            float air = v / Mathf.Max(1f, r.v0);

            // World geometry is tested first. A hit there ends the step before any body test runs.
            if (Physics.Linecast(a, b, out var hit, _mask, QueryTriggerInteraction.Ignore))
            {
                Trail(r, a, hit.point, v, vEnd);
                Impact(r, hit, d, air);
                return;
            }

            // The shooter's own rounds go through his hit test and the animals; the others can mark a body and
            // hit the player.
            if (r.his)
            {
                // The weapon index is clamped to at most Pistol before being cast back. After a
                // strike, the round keeps at most speed 1 along its path and starts drifting.
                if (r.by != null && r.by.WetStrike(a, b, r.vel, (SwingGunner.Weapon)Mathf.Min(r.gun, (int)SwingGunner.Weapon.Pistol),
                    r.damage * air, r.force * air, r.up * air, r.hole))
                { Strikes++; Trail(r, a, b, v, vEnd); r.pos = b; r.vel = d * Mathf.Min(vEnd, 1f); Puff(b, 10, .5f, r.surf); StartDrift(r); return; }
                // A hit animal reports an exit point, where the round carries on drifting.
                if (SwingAnimals.RoundAlong(a, b, b, null, d, r.hole * Mathf.Max(.3f, air), true, out var exit, out _))
                { Strikes++; Trail(r, a, exit, v, vEnd); r.pos = exit; r.vel = d * Mathf.Min(vEnd, 1f); Puff(exit, 10, .5f, r.surf); StartDrift(r); return; }
            }
            else
            {
                // A round marks the gore body at most once, and only while it keeps more than a
                // quarter of its entry speed.
                if (!r.carved && air > .25f && FormCarve(a, b, d, r.hole * Mathf.Max(.3f, air))) r.carved = true;
                // HitsHim runs first and may set at. If the round is too slow, it passes through
                // the player untouched.
                if (HitsHim(a, b, out var at) && air > .25f)
                {
                    Trail(r, a, at, v, vEnd);
                    // below 60% of its entry speed a hit only lands some of the time
                    if ((air >= .6f || UnityEngine.Random.value < (air - .25f) / .35f) && _him != null)
                    {
                        // TakeBullet gets the horizontal direction of travel as a unit x, z pair.
                        float hm = Mathf.Max(1e-4f, new Vector2(d.x, d.z).magnitude);
                        _him.TakeBullet(d.x / hm, d.z / hm, r.damage > .5f);
                        Strikes++;
                    }
                    // Whether or not the hit landed, the round is stopped at the body and sent
                    // back at 0.3 along the reverse of its path.
                    r.pos = at; r.vel = -d * 0.3f; Puff(at, 8, .5f, r.surf); StartDrift(r); return;
                }
            }

            Trail(r, a, b, v, vEnd);
            r.pos = b; r.vel = d * vEnd;

            // A round that reached the surface band stops running and sinks back from there.
            if (atSurface) { Surfacing(r); return; }

            // out of reach, or slowed to the tumble speed: it tumbles for the rest of the step
            if (span < dt - 1e-6f || vEnd <= tt * 1.001f) StartTumble(r, dt - span);
        }

        /// Lets the gore body mark the segment as a wound.
        static bool FormCarve(Vector3 a, Vector3 b, Vector3 dir, float hole)
        {
            // Without a gore body there is no mark, so carved stays false and later steps try
            // again.
            var m = SwingApexGiant.FormGore;
            return m != null && m.MarkRound(a, b, dir, hole);
        }

        void Trail(Round r, Vector3 a, Vector3 b, float va, float vb)
        {
            var seg = b - a; var ln = seg.magnitude;
            // Zero-length segments lay nothing and leave emit unchanged.
            if (ln < 1e-5f) return;
            var dir = seg / ln;

            // While hidden, the cavity only starts past the muzzle. Later steps continue from r.emit, so the
            // spacing carries over from one step to the next.
            float t = 0f;
            if (r.hidden)
            {
                // f is how far b lies past the muzzle along the path. Until it is positive,
                // nothing is laid and the round stays hidden.
                float f = Vector3.Dot(b - r.show, dir);
                if (f <= 0f) return;
                // Laying starts where the muzzle falls inside the segment. Setting emit to a full
                // spacing puts the first cavity right at that point.
                t = Mathf.Max(0f, ln - f); r.hidden = false; r.emit = CavitySpacing;
            }

            Basis(dir, out var c0, out var c1, out var c2);
            // emit is the distance already covered since the last cavity, so the first one here
            // sits the rest of a spacing in. For example, emit 0.01 puts it at 0.02.
            for (float a0 = t + (CavitySpacing - r.emit); a0 <= ln; a0 += CavitySpacing)
            {
                float f = a0 / ln;

                // the cavity narrows as the round slows
                float air = Mathf.Clamp01(Mathf.Lerp(va, vb, f) / Mathf.Max(1f, r.v0));
                // The radius follows the square root of the speed share, so at a quarter of entry
                // speed it is half cavR. It varies by ±15% and never drops below 1.5 mm.
                float rad = r.s.cavR * Mathf.Sqrt(air) * UnityEngine.Random.Range(.85f, 1.15f) + 0.0015f;
                EmitCavity(a + seg * f, c0, c1, c2, rad, 0.056999996f, 0.05f + rad * 7f + UnityEngine.Random.Range(0f, .04f), r.surf);
            }
            // Carries the distance since the last cavity into the next step. With emit 0.01 and a
            // 0.1 segment, cavities land at 0.02, 0.05 and 0.08, and emit becomes 0.02.
            r.emit = (r.emit + ln - t) % CavitySpacing;
        }

        void StartTumble(Round r, float rest)
        {
            r.st = St.Tumble; r.t = 0f;

            var tdr = r.vel.magnitude > 1e-4f ? r.vel / r.vel.magnitude : Vector3.forward;
            // A random perpendicular to the path; the fallback covers a random axis that was
            // almost parallel.
            var perp = Vector3.Cross(tdr, UnityEngine.Random.onUnitSphere);
            if (perp.sqrMagnitude < 1e-4f) perp = Vector3.Cross(tdr, Vector3.up);
            perp.Normalize();

            // The path bends by 40% to 100% of the weapon's kink, in degrees, within the plane of
            // the path and perp.
            tdr = Quaternion.AngleAxis(r.s.kink * UnityEngine.Random.Range(.4f, 1f), Vector3.Cross(tdr, perp)) * tdr;
            // side is perp turned up to 60° about the new path, then kept perpendicular to it.
            r.side = Vector3.ProjectOnPlane(Quaternion.AngleAxis(UnityEngine.Random.Range(-60f, 60f), tdr) * perp, tdr).normalized;
            // The tumble restarts at roughly tumbleV, whatever speed the run ended with.
            r.vel = tdr * r.s.tumbleV * UnityEngine.Random.Range(.85f, 1.1f);

            // Which way it turns and how fast its path curls; both vary round to round.
            r.omega = r.s.turn * UnityEngine.Random.Range(0.7f, 1.3f);
            // Roll rate about the path, in radians per second, with a random sign.
            r.psi = UnityEngine.Random.Range(8f, 18f) * (UnityEngine.Random.value < .5f ? -1f : 1f);
            r.spinAx = r.side; r.spin = UnityEngine.Random.Range(14f, 26f);

            // The puff size follows cavity size; a rifle gets 6 + 6 = 12 bubbles.
            Puff(r.pos, 6 + (int)(r.s.cavR * 300f), .35f, r.surf);
            // Spends the leftover run time from this step, if any.
            if (rest > 0f) Tumble(r, rest);
        }

        void Tumble(Round r, float dt)
        {
            r.t += dt;
            var start = r.pos;
            float tt = r.s.tumbleV;

            // Number of substeps so none is longer than MaxStep.
            int steps = Mathf.Max(1, Mathf.CeilToInt(dt / MaxStep));
            float h = dt / steps;

            for (int i = 0; i < steps; i++)
            {
                float v = r.vel.magnitude;
                var t = v > 1e-4f ? r.vel / v : Vector3.down;

                // side is kept perpendicular to the current direction; if it collapses, it is
                // rebuilt from world up.
                r.side = Vector3.ProjectOnPlane(r.side, t);
                if (r.side.sqrMagnitude < 1e-6f) r.side = Vector3.Cross(t, Vector3.up);
                r.side = Quaternion.AngleAxis(r.psi * h * Mathf.Rad2Deg, t) * r.side.normalized;

                // The path curls about the axis normal to both direction and side. The rate rises
                // with speed and reaches full omega at or above tumbleV.
                t = Quaternion.AngleAxis(r.omega * Mathf.Clamp01(0.35f + v / tt) * h * Mathf.Rad2Deg,
                    Vector3.Cross(t, r.side)) * t;

                // Exponential drag: over a whole second, speed falls to e^-5.5 ≈ 0.4% of its
                // start.
                v *= Mathf.Exp(-TumbleDrag * h);
                // A small downward pull is added to velocity each substep and becomes part of the
                // next substep's speed.
                r.vel = t * v + Vector3.down * 1.2f * h;

                var was = r.pos;
                r.pos += r.vel * h;

                // Every 3.5 cm of path, one mist bubble is emitted, plus a cavity if speed is
                // still above 2.
                r.emit += v * h;
                if (r.emit >= .035f)
                {
                    r.emit = 0f;
                    if (v > 2f)
                    {
                        // a short cavity behind it while it is still fast
                        Basis(t, out var c0, out var c1, out var c2);
                        float rad = r.s.cavR * .35f * Mathf.Clamp01(v / tt) + 0.0015f;
                        EmitCavity(r.pos, c0, c1, c2, rad, 0.050f, 0.08f + UnityEngine.Random.Range(0f, .06f), r.surf);
                    }
                    // the mist thrown off as it goes by
                    Emit(was + UnityEngine.Random.insideUnitSphere * .01f, UnityEngine.Random.insideUnitSphere * .12f,
                        UnityEngine.Random.Range(.0025f, .0065f), UnityEngine.Random.Range(.6f, 1.6f), r.surf);
                }
            }

            // The spin eases toward a slow roll, and its axis precesses about the path.
            r.spin = Mathf.MoveTowards(r.spin, 4f, dt * 10f);
            // The spin axis turns about the path at half the roll rate, converted from radians to
            // degrees.
            r.spinAx = Quaternion.AngleAxis(r.psi * .5f * dt * Mathf.Rad2Deg, r.vel.sqrMagnitude > 1e-6f ? r.vel.normalized : Vector3.up) * r.spinAx;
            r.axis = Quaternion.AngleAxis(r.spin * dt * Mathf.Rad2Deg, r.spinAx) * r.axis;

            // it cannot rise through the surface
            if (r.pos.y > r.surf - .02f)
            {
                r.pos.y = r.surf - .02f; r.vel.y = Mathf.Min(0f, r.vel.y);
            }

            // One linecast covers the whole step, from where it began to where the substeps ended.
            if (Physics.Linecast(start, r.pos, out var hit, _mask, QueryTriggerInteraction.Ignore))
            {
                r.pos = hit.point + hit.normal * .006f;
                // A surface facing mostly up (normal y above 0.55) is a floor to rest on. Anything
                // steeper bounces the round off at 0.3 of its speed into a drift.
                if (hit.normal.y > .55f) Settle(r, hit.normal, false);
                else { r.vel = Vector3.Reflect(r.vel, hit.normal) * .3f; StartDrift(r); }
                return;
            }

            // Tumbling ends when speed is under 0.45 or after TumbleMax (1.5 s).
            if (r.vel.magnitude < .45f || r.t > TumbleMax) StartDrift(r);
        }

        // ------------------------------------------------------------------ what it is after that

        void StartDrift(Round r)
        {
            r.st = St.Drift; r.t = 0f;
            // Sink speed varies by ±15% round to round.
            r.sink = r.s.sink * UnityEngine.Random.Range(.85f, 1.15f);
            var f = UnityEngine.Random.insideUnitCircle.normalized;
            // Flutter is a random horizontal direction.
            r.flutDir = new Vector3(f.x, 0, f.y);
            r.flutPh = UnityEngine.Random.Range(0f, 6.28f);
            r.flutRate = UnityEngine.Random.Range(6.5f, 10f);
            r.spin = UnityEngine.Random.Range(3f, 6f);
            // A round that never tumbled has no spin axis yet, so it gets a random one.
            if (r.spinAx.sqrMagnitude < 1e-4f) r.spinAx = UnityEngine.Random.onUnitSphere;
            // The floor is found once here. Drift does not re-query it while sinking.
            r.floor = Floor(r.pos, r.pond);
        }

        void Drift(Round r, float dt)
        {
            r.t += dt;
            r.flutPh += r.flutRate * dt;

            // Target motion: sinking at r.sink, swaying 0.16 along flutDir, and a half-rate sway
            // of 0.05 across it.
            var want = Vector3.down * r.sink
                + r.flutDir * (Mathf.Sin(r.flutPh) * .16f)
                + Vector3.Cross(r.flutDir, Vector3.up) * (Mathf.Cos(r.flutPh * .5f) * .05f);
            // Eases velocity toward the target at rate 2.5 per second, independent of frame rate.
            r.vel = Vector3.Lerp(r.vel, want, 1f - Mathf.Exp(-2.5f * dt));

            var next = r.pos + r.vel * dt;

            // The spin axis precesses at 40 degrees per second about the flutter direction.
            r.spinAx = Quaternion.AngleAxis(40f * dt, r.flutDir) * r.spinAx;
            r.axis = Quaternion.AngleAxis(r.spin * dt * Mathf.Rad2Deg, r.spinAx) * r.axis;

            // Reaching the floor height found at drift start settles the round 4 mm above it,
            // before any linecast runs.
            if (next.y <= r.floor + .004f)
            {
                r.pos = new Vector3(next.x, r.floor + .004f, next.z);
                Settle(r, Vector3.up, true);
                return;
            }
            // Mostly upward surfaces catch the round. Steeper ones push it 1 cm off and leave it
            // sliding along the surface.
            if (Physics.Linecast(r.pos, next, out var hit, _mask, QueryTriggerInteraction.Ignore))
            {
                if (hit.normal.y > .55f) { r.pos = hit.point + hit.normal * .006f; Settle(r, hit.normal, true); return; }
                next = hit.point + hit.normal * .01f;
                r.vel = Vector3.ProjectOnPlane(r.vel, hit.normal);
            }
            r.pos = next;

            // A round still drifting after DriftMax (6 s) fades where it is without landing.
            if (r.t > DriftMax) { r.st = St.Fade; r.t = 0f; }
        }

        void Settle(Round r, Vector3 n, bool gentle)
        {
            r.st = St.Rest; r.t = 0f; r.vel = Vector3.zero;
            // it lies flat on whatever it landed on
            var a = Vector3.ProjectOnPlane(r.axis, n);
            // A round pointing straight along the normal is laid along an axis built from the
            // normal and world right instead.
            r.axis = a.sqrMagnitude > 1e-4f ? a.normalized : Vector3.Cross(n, Vector3.right).normalized;
            // and kicks up a little silt
            Silt(r.pos, n, gentle ? 4 : 9, gentle ? .25f : .6f);
        }

        void Impact(Round r, RaycastHit hit, Vector3 d, float f)
        {
            r.pos = hit.point + hit.normal * .006f;
            SwingSfx.BulletImpact(hit, 0.25f + 0.35f * f);
            Puff(hit.point + hit.normal * .02f, 6 + (int)(10f * f), .5f, r.surf);
            Silt(hit.point, hit.normal, 6 + (int)(14f * f), .4f + .8f * f);
            if (hit.normal.y > .55f) { Settle(r, hit.normal, false); return; }
            // A steep surface reflects the round at 0.4 speed into a drift.
            r.vel = Vector3.Reflect(d, hit.normal) * .4f;
            StartDrift(r);
        }

        void Surfacing(Round r)
        {
            // Three small drops mark the surfacing, when spray is allowed.
            if (SwingBoats.CanSpray)
                for (int i = 0; i < 3; i++)
                    SwingBoats.DiveDrop(r.pos + Vector3.up * .04f,
                        Vector3.up * UnityEngine.Random.Range(.8f, 1.6f) + UnityEngine.Random.insideUnitSphere * .3f,
                        .02f, .4f, .8f, false, .3f);
            // The round is pushed back down at 0.2 and left to drift.
            r.vel = Vector3.down * .2f;
            StartDrift(r);
        }

        // ------------------------------------------------------------------ where the bottom is

        float Floor(Vector3 p, bool pond)
        {
            // A pond is taken as three metres deep; the open sea has its own bed.
            float f = pond ? p.y - 3f : SwingOpenSea.BedY(p.x, p.z);
            // and whatever a structure has put between it and that
            if (Physics.Raycast(p, Vector3.down, out var hit, Mathf.Max(0.1f, p.y - f + .5f), _mask, QueryTriggerInteraction.Ignore))
                f = Mathf.Max(f, hit.point.y);
            return f;
        }

        // ------------------------------------------------------------------ the player's own body, in the way of it

        bool HitsHim(Vector3 a, Vector3 b, out Vector3 at)
        {
            // When nothing is hit, at stays as b.
            at = b;
            // Nothing is hit while the player or rig is missing or the player is down.
            if (_him == null || _body == null || _him.IsDown) return false;
            // Upper body (0.42), head (0.24), then the midpoint of both hips (0.38) are tried in
            // turn. The first sphere the segment passes within sets at.
            return Near(_body.BoneUpperBody, a, b, 0.42f, ref at)
                || Near(_body.BoneHead, a, b, 0.24f, ref at)
                || (_body.BoneHipL != null && _body.BoneHipR != null
                    && NearP((_body.BoneHipL.position + _body.BoneHipR.position) * .5f, a, b, 0.38f, ref at));
        }

        static bool Near(Transform t, Vector3 a, Vector3 b, float rad, ref Vector3 at)
            => t != null && NearP(t.position, a, b, rad, ref at);

        static bool NearP(Vector3 c, Vector3 a, Vector3 b, float rad, ref Vector3 at)
        {
            var ab = b - a; float l2 = ab.sqrMagnitude;
            // Fraction along the segment of the point closest to c, clamped to the segment. A
            // zero-length segment uses a.
            float f = l2 > 1e-8f ? Mathf.Clamp01(Vector3.Dot(c - a, ab) / l2) : 0f;
            var q = a + ab * f;
            // Misses when that closest point lies outside the sphere of radius rad.
            if ((q - c).sqrMagnitude > rad * rad) return false;
            at = q;
            return true;
        }

        // ------------------------------------------------------------------ the gas: almost nothing, briefly

        static float GasR(float t)
        {
            // Radius factor over the gas's life: eases out from 0 to 1 over 35 ms, collapses to
            // 0.32 by 90 ms, rebounds to 0.62 by 130 ms, then shrinks to 0.15 by 175 ms.
            if (t < .035f) { float o = t / .035f; return 1f - (1f - o) * (1f - o); }
            if (t < .090f) { float o = (t - .035f) / .055f; return Mathf.Lerp(1f, .32f, o * o); }
            if (t < .130f) { float o = (t - .090f) / .040f; return Mathf.Lerp(.32f, .62f, Mathf.Sin(o * 1.5708f)); }
            float e = Mathf.Clamp01((t - .130f) / .045f); return Mathf.Lerp(.62f, .15f, e * e);
        }

        void StepGas(float dt)
        {
            for (int i = 0; i < MaxGas; i++)
            {
                if (!_g[i].on) continue;
                _g[i].age += dt;
                // The puff slides along its direction at 0.9 e^(−12 age) and rises at 0.15.
                // DrawTaped uses the integral of the same motion.
                _g[i].p += _g[i].d * (.9f * Mathf.Exp(-_g[i].age * 12f)) * dt + Vector3.up * .15f * dt;
                if (_g[i].age < GasLife) continue;

                // collapse into a burst of bubbles where it is
                float R = _g[i].R;
                WaterAt(_g[i].p, out float s, out bool _);
                // Bubble count grows with radius. R 0.085 gives 18 + 18 = 36 bubbles, thrown
                // outward with a slight lift.
                int n = 18 + (int)(R * 220f);
                for (int k = 0; k < n; k++)
                {
                    var o = UnityEngine.Random.insideUnitSphere * R * .8f;
                    Emit(_g[i].p + o, o.normalized * UnityEngine.Random.Range(.1f, .5f) + Vector3.up * .25f,
                        Mathf.Min(.016f, UnityEngine.Random.Range(.003f, .016f) * (.6f + R * 4f)), UnityEngine.Random.Range(.9f, 2.4f), s);
                }
                // The slot frees, and the count drops once for each puff that ends.
                _g[i].on = false; _nG--;
            }
        }

        // ------------------------------------------------------------------ marks

        void Emit(Vector3 p, Vector3 v, float r, float life, float surf)
        {
            // A bubble is dropped when the pool is full or its start lies within 2 cm of its
            // surface height.
            if (_nB >= MaxBubbles || p.y > surf - .02f) return;
            // Radius never goes below 3.5 mm.
            _b[_nB++] = new Bub { kind = 0, p = p, v = v, r = Mathf.Max(.0035f, r), life = life, surf = surf, wob = UnityEngine.Random.Range(0f, 6.28f) };
            // Recording happens after the bubble is stored, so the tape gets the exact starting
            // state.
            Born(_b[_nB - 1]);
        }

        void EmitCavity(Vector3 p, Vector3 c0, Vector3 c1, Vector3 c2, float r, float len, float life, float surf)
        {
            // Cavities are refused only within 1 cm of the surface, closer than film bubbles.
            if (_nB >= MaxBubbles || p.y > surf - .01f) return;
            _b[_nB++] = new Bub { kind = 1, p = p, c0 = c0, c1 = c1, c2 = c2, r = r, len = len, life = life, surf = surf, wob = UnityEngine.Random.Range(0f, 6.28f) };
            Born(_b[_nB - 1]);
        }

        void Puff(Vector3 p, int n, float spread, float surf)
        {
            for (int i = 0; i < n; i++)
                Emit(p + UnityEngine.Random.insideUnitSphere * .03f, UnityEngine.Random.insideUnitSphere * spread + Vector3.up * .15f,
                    UnityEngine.Random.Range(.003f, .011f), UnityEngine.Random.Range(.6f, 1.6f), surf);
        }

        void Silt(Vector3 p, Vector3 n, int count, float speed)
        {
            // Stops early when the pool fills.
            for (int i = 0; i < count && _nB < MaxBubbles; i++)
            {
                var v = (n * UnityEngine.Random.Range(.4f, 1f) + UnityEngine.Random.insideUnitSphere * .8f).normalized
                    * UnityEngine.Random.Range(.3f, 1f) * speed;
                // Silt starts 1 cm off the surface it hit.
                _b[_nB++] = new Bub { kind = 2, p = p + n * .01f, v = v, r = UnityEngine.Random.Range(.004f, .013f),
                    life = UnityEngine.Random.Range(1.2f, 2.6f), surf = 99f, wob = UnityEngine.Random.Range(0f, 6.28f) };
                Born(_b[_nB - 1]);
            }
        }

        void StepBubbles(float dt)
        {
            // Per-step blend factors: film bubbles approach their rise velocity at rate 3 per
            // second, and silt approaches its slow sink at 1.6.
            float kR = 1f - Mathf.Exp(-3.0f * dt), kS = 1f - Mathf.Exp(-1.6f * dt);
            for (int i = 0; i < _nB; i++)
            {
                ref var b = ref _b[i];
                b.age += dt;
                bool gone = b.age >= b.life;

                if (b.kind == 1)
                {
                    if (gone)
                    {
                        float surf = b.surf;
                        var at = b.p; var dir = b.c1; float r = b.r, len = b.len;
                        // Swap-remove, then step back so the entry moved into slot i is processed
                        // too. Bubbles emitted below are appended, so they are reached later in
                        // this same loop.
                        _b[i] = _b[--_nB]; i--;
                        // A cavity pops into two film bubbles above 8 mm radius and one otherwise.
                        // Each is 45% to 80% of the cavity's radius and is placed along its axis.
                        int n = r > .008f ? 2 : 1;
                        for (int k = 0; k < n; k++)
                            Emit(at + dir * UnityEngine.Random.Range(-.4f, .4f) * len, UnityEngine.Random.insideUnitSphere * .08f,
                                r * UnityEngine.Random.Range(.45f, .8f), UnityEngine.Random.Range(.6f, 1.8f), surf);
                    }
                    // Cavities never move; they only age.
                    continue;
                }

                if (gone) { _b[i] = _b[--_nB]; i--; continue; }

                if (b.kind == 0)
                {
                    // Rise speed grows with size. At r 5 mm it is 0.12 + 0.07 = 0.19, and the
                    // wobble speeds up too.
                    float term = .12f + 14f * b.r; b.wob += dt * (5f + 60f * b.r);
                    var want = new Vector3(Mathf.Sin(b.wob) * term * .25f, term, Mathf.Cos(b.wob * .8f) * term * .25f);
                    b.v += (want - b.v) * kR;
                    b.p += b.v * dt;
                    // A film bubble is removed once it rises to 3 cm below its surface.
                    if (b.p.y > b.surf - CavitySpacing) { _b[i] = _b[--_nB]; i--; }
                }
                else
                {
                    // Silt eases toward a slow sink of 0.04.
                    b.v += (new Vector3(0f, -.04f, 0f) - b.v) * kS;
                    b.p += b.v * dt;
                }
            }
        }

        void StepRings(float dt)
        {
            for (int i = 0; i < MaxRings; i++)
                if (_ring[i].on) { _ring[i].age += dt; if (_ring[i].age >= _ring[i].life) { _ring[i].on = false; _nRing--; } }
        }

        static void Basis(Vector3 d, out Vector3 c0, out Vector3 c1, out Vector3 c2)
        {
            // c1 is the direction, and c0 is perpendicular to it, built from world up unless the
            // direction is near vertical. For a unit direction, the three vectors are orthonormal.
            c1 = d; c0 = Vector3.Cross(d, Mathf.Abs(d.y) < .95f ? Vector3.up : Vector3.right).normalized;
            c2 = Vector3.Cross(c0, d);
        }

        // ------------------------------------------------------------------ what the marks look like

        static Material Solid(string name, Color albedo, Color emission, float gloss, float metal = 0f)
        {
            // Without the Standard shader, no material is made; Looks then reports false and
            // nothing is drawn.
            var sh = Shader.Find("Standard"); if (sh == null) return null;
            // Instancing must be enabled on the material for DrawMeshInstanced.
            var m = new Material(sh) { name = name, color = albedo, enableInstancing = true };
            m.SetFloat("_Glossiness", gloss); m.SetFloat("_Metallic", metal);
            m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", emission);
            return m;
        }

        bool Looks()
        {
            if (_ringMpb == null) _ringMpb = new MaterialPropertyBlock();
            // Everything below runs once, on the first successful call.
            if (_bubMat != null) return true;
            _bubMat = Solid("WaterRoundBubble", new Color(.78f, .88f, .95f), new Color(.44f, .58f, .68f), .95f, 0f);
            _siltMat = Solid("WaterRoundSilt", new Color(.42f, .40f, .33f), new Color(.030f, .030f, .025f), .10f, 0f);
            _slugMat = Solid("WaterRoundSlug", new Color(.80f, .52f, .28f), new Color(.6f, .36f, .16f), .6f, .25f);
            _glintMat = Solid("WaterRoundGlint", new Color(.95f, .78f, .55f), new Color(2.4f, 1.9f, 1.35f), .9f, .25f);
            _hotMat = Solid("WaterRoundHotGas", new Color(.80f, .88f, .94f), new Color(.72f, .74f, .74f), .95f, 0f);
            var sh = Shader.Find("Swing/Additive");
            // The ring material is optional. Rings are skipped whenever it is null.
            if (sh != null) { _ringMat = new Material(sh) { name = "WaterRoundRing" }; _ringMat.SetFloat("_CullMode", 0f); }
            _ringMpb = new MaterialPropertyBlock();
            // Success depends on the bubble material alone.
            return _bubMat != null;
        }

        static Mesh RingMesh()
        {
            if (_ringMesh != null) return _ringMesh;
            // A flat ring of 40 segments in the XZ plane, inner radius 0.93 of the outer unit
            // radius. DrawRing scales it to size.
            const int N = 40;
            var v = new Vector3[N * 2]; var c = new Color[N * 2]; var t = new int[N * 6];
            for (int i = 0; i < N; i++)
            {
                float a = i / (float)N * Mathf.PI * 2f;
                var o = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                v[i * 2] = o * .93f; v[i * 2 + 1] = o; c[i * 2] = c[i * 2 + 1] = Color.white;
                int j = (i + 1) % N;
                // Two triangles join each segment's inner and outer vertices to the next
                // segment's.
                t[i * 6] = i * 2; t[i * 6 + 1] = j * 2; t[i * 6 + 2] = i * 2 + 1;
                t[i * 6 + 3] = i * 2 + 1; t[i * 6 + 4] = j * 2; t[i * 6 + 5] = j * 2 + 1;
            }
            _ringMesh = new Mesh { name = "WaterRoundRing", vertices = v, colors = c, triangles = t };
            _ringMesh.RecalculateBounds();
            return _ringMesh;
        }

        void Draw()
        {
            if (!Looks()) return;
            var mesh = SwingSwim.BubbleMesh();
            var cam = Camera.main;
            var camPos = cam != null ? cam.transform.position : Vector3.zero;
            // Direction toward the sun, or straight up without one. A sun lower than y 0.15 is
            // also treated as overhead.
            var toSun = RenderSettings.sun != null ? -RenderSettings.sun.transform.forward : Vector3.up;
            if (toSun.y < .15f) toSun = Vector3.up;

            int ns = 0, ng = 0;
            bool rec = SwingReplay.Recording;
            // Clearing matters: empty slots keep m33 at zero, while TRS matrices have m33 = 1.
            // DrawTaped reads m33 to tell a live round from a gap.
            if (rec) Array.Clear(_tapeRound, 0, MaxRounds);
            for (int i = 0; i < MaxRounds; i++)
            {
                var r = _r[i];
                if (r.st == St.Off || r.hidden) continue;
                // A running round points along its velocity; every other state points along its
                // own axis.
                var d = r.st == St.Run ? (r.vel.sqrMagnitude > 1e-6f ? r.vel.normalized : r.axis) : r.axis;
                if (d.sqrMagnitude < 1e-6f) d = Vector3.up;

                float fade = r.st == St.Fade ? Mathf.Clamp01(r.life) : 1f;
                // The unit capsule is stood along d and scaled by the weapon's slug size and the
                // fade.
                var m = Matrix4x4.TRS(r.pos, Quaternion.FromToRotation(Vector3.up, d), r.s.slug * fade);
                bool glint = false;
                // a round no longer running glints when it lies across the half-way of sun and camera
                if (r.st != St.Run)
                {
                    var toCam = (camPos - r.pos).normalized;
                    var sun = (toSun + toCam).normalized;
                    // Glints when the axis is within about 5° of perpendicular to the sun–camera
                    // half vector, where the dot product is under 0.09.
                    glint = Mathf.Abs(Vector3.Dot(d.normalized, sun)) < 0.09f;
                }
                if (glint) _mGlint[ng++] = m; else _mSlug[ns++] = m;
                if (rec) { _tapeRound[i] = m; _tapeGlint[i] = glint ? 1f : 0f; }
            }
            bool takeR = ns + ng > 0;
            // Also tapes the first frame after the last round disappears, so a replay sees the
            // rounds vanish instead of holding the last frame.
            if (rec && (takeR || _roundsWere)) { SwingReplay.Drawn(TapeRounds, _tapeRound, _tapeGlint, null, MaxRounds); _tapeLast = Time.time; }
            _roundsWere = takeR;
            if (ns > 0) Graphics.DrawMeshInstanced(SwingPrimitives.Capsule, 0, _slugMat, _mSlug, ns, null, ShadowCastingMode.Off, false);
            if (ng > 0) Graphics.DrawMeshInstanced(SwingPrimitives.Capsule, 0, _glintMat, _mGlint, ng, null, ShadowCastingMode.Off, false);

            int nb = 0, nsl = 0;
            // batches of 1023, the most one instanced draw takes
            for (int i = 0; i < _nB; i++)
            {
                ref var b = ref _b[i];
                var m = BubM(in b);
                // When the silt buffer fills, it is drawn and reused.
                if (b.kind == 2) { _mSilt[nsl++] = m; if (nsl == 1023) { Graphics.DrawMeshInstanced(mesh, 0, _siltMat, _mSilt, nsl, null, ShadowCastingMode.Off, false); nsl = 0; } }
                else { _mBub[nb++] = m; if (nb == 1023) { Graphics.DrawMeshInstanced(mesh, 0, _bubMat, _mBub, nb, null, ShadowCastingMode.Off, false); nb = 0; } }
            }
            {
                int ngs = 0, nhs = 0;
                for (int i = 0; i < MaxGas; i++)
                {
                    if (!_g[i].on) continue;
                    // Current radius is the peak R times the GasR curve at this age.
                    float R = _g[i].R * GasR(_g[i].age); float age = _g[i].age;
                    Basis(_g[i].d, out var c0, out var c1, out var c2);
                    // The cluster is centred a little ahead of the muzzle along d.
                    var p0 = _g[i].p + _g[i].d * R * .55f;
                    // For the first 20 ms the puff uses the hot material.
                    bool fire = age < .02f;

                    for (int k = 0; k < 7; k++)
                    {
                        var o = k == 0 ? Vector3.zero : Lobe[k - 1];
                        float warble = 1f + .22f * Mathf.Sin(age * (95f + 23f * k) + k * 1.7f);
                        // Each sphere wobbles by ±22% at its own rate. The centre sphere is 1.3 R
                        // and the lobes 0.62 R; doubled, since the mesh is scaled by diameter.
                        float d = R * (k == 0 ? 1.3f : .62f) * warble * 2f;
                        var p = p0 + (c0 * o.x + c1 * o.y * 1.25f + c2 * o.z) * R * .42f;
                        var m = Matrix4x4.identity; m.m00 = d; m.m11 = d * .92f; m.m22 = d; m.m03 = p.x; m.m13 = p.y; m.m23 = p.z;
                        if (fire) { if (nhs < _mHot.Length) _mHot[nhs++] = m; }
                        else if (ngs < _mGas.Length) _mGas[ngs++] = m;
                    }
                }
                // Flushes whatever is left of the bubble and silt batches.
                if (nb > 0) Graphics.DrawMeshInstanced(mesh, 0, _bubMat, _mBub, nb, null, ShadowCastingMode.Off, false);
                if (nsl > 0) Graphics.DrawMeshInstanced(mesh, 0, _siltMat, _mSilt, nsl, null, ShadowCastingMode.Off, false);
                if (ngs > 0) Graphics.DrawMeshInstanced(mesh, 0, _bubMat, _mGas, ngs, null, ShadowCastingMode.Off, false);
                if (nhs > 0) Graphics.DrawMeshInstanced(mesh, 0, _hotMat, _mHot, nhs, null, ShadowCastingMode.Off, false);
            }

            // Rings are not drawn while SwingUnderwater.Under is true.
            if (_nRing > 0 && _ringMat != null && !SwingUnderwater.Under)
            {
                // Rings dim to 20% brightness as the night lamp factor rises.
                float day = Mathf.Lerp(1f, .20f, SwingTimeOfDay.LampNight);
                var m = RingMesh();
                for (int i = 0; i < MaxRings; i++)
                {
                    if (!_ring[i].on) continue;
                    DrawRing(m, _ring[i].p, _ring[i].age / _ring[i].life, _ring[i].r1, day);
                }
            }
        }

        void DrawRing(Mesh mesh, Vector3 p, float u, float r1, float day)
        {
            // The radius eases out from 0.04 to r1. At u 0.5 it has covered 75% of the way.
            float d = Mathf.Lerp(.04f, r1, 1f - (1f - u) * (1f - u));
            // the ring sits on the surface as it is now
            WaterAt(p, out float s, out bool _);
            // The ring sits 1.2 cm above the surface as it is this frame.
            p.y = s + .012f;
            // Alpha starts at 0.38 and falls with (1 − u)². At u 0.5 it is 0.095.
            _ringMpb.SetColor(IdColor, new Color(.85f * day, .92f * day, 1f * day, .38f * (1f - u) * (1f - u)));
            Graphics.DrawMesh(mesh, Matrix4x4.TRS(p, Quaternion.identity, new Vector3(d, 1f, d)), _ringMat, 0, null, 0, _ringMpb, ShadowCastingMode.Off, false);
        }

        // ------------------------------------------------------------------ at a held time

        static Matrix4x4 BubM(in Bub b)
        {
            // u is the bubble's life fraction, 0 at birth and 1 at death.
            float u = b.age / b.life;
            var m = Matrix4x4.identity;
            if (b.kind == 1)
            {
                // A cavity's diameter shrinks by 1 − u², wobbling by ±18%, while its length falls
                // to half over its life.
                float dr = b.r * (1f - u * u) * (1f + .18f * Mathf.Sin(b.wob + u * 9f)) * 2f;
                float dl = b.len * (1f - .5f * u);
                // The matrix columns are the cavity frame scaled, so its long side lies along the
                // path.
                m.SetColumn(0, b.c0 * dr); m.SetColumn(1, b.c1 * dl); m.SetColumn(2, b.c2 * dr);
            }
            else
            {
                // Film and silt shrink to nothing over the last 20% of life. Film bubbles also
                // grow from 40% to full size over the first 8%.
                float d = b.r * 2f * (u > .8f ? (1f - u) / .2f : 1f) * (b.kind == 0 && u < .08f ? u / .08f * .6f + .4f : 1f);
                // Film bubbles are drawn 15% flatter vertically.
                m.m00 = d; m.m11 = b.kind == 0 ? d * .85f : d; m.m22 = d;
            }
            m.m03 = b.p.x; m.m13 = b.p.y; m.m23 = b.p.z;
            return m;
        }

        /// <summary>
        /// Logs the state a bubble had at birth together with the time, so DrawTaped can replay it
        /// by age.
        /// </summary>
        void Born(in Bub b) { if (!SwingReplay.Recording) return; _bornB.Add((Time.time, b)); _tapeLast = Time.time; }
        /// <summary>
        /// True while any birth is logged, or within the replay window plus 1 s of the last taping.
        /// </summary>
        bool TapeHolds => _bornB.Count > 0 || _bornG.Count > 0 || _bornR.Count > 0 || Time.time - _tapeLast < SwingReplay.Window + 1f;
        void TrimTape()
        {
            // Births more than 4 s before the replay's start are dropped. Bubble births are also
            // capped at the newest 60,000.
            float off = SwingReplay.From - 4f; int drop = 0;
            const int BornMax = 60000;
            while (drop < _bornB.Count && (_bornB[drop].t < off || _bornB.Count - drop > BornMax)) drop++;
            if (drop > 0) _bornB.RemoveRange(0, drop);
            drop = 0; while (drop < _bornG.Count && _bornG[drop].t < off) drop++;
            if (drop > 0) _bornG.RemoveRange(0, drop);
            drop = 0; while (drop < _bornR.Count && _bornR[drop].t < off) drop++;
            if (drop > 0) _bornR.RemoveRange(0, drop);
        }

        /// <summary>
        /// Round matrices for this frame, one per pool slot, handed to SwingReplay.Drawn.
        /// </summary>
        readonly Matrix4x4[] _tapeRound = new Matrix4x4[MaxRounds];
       readonly float[] _tapeGlint = new float[MaxRounds];
        bool _roundsWere;
        /// <summary>
        /// Channel name under which round matrices are taped and read back.
        /// </summary>
        const string TapeRounds = "water.rounds";
        /// <summary>
        /// Appended with Time.time, so each list stays in time order. The binary search and early
        /// breaks in DrawTaped rely on that.
        /// </summary>
        readonly List<(float t, Bub b)> _bornB = new List<(float, Bub)>(512);
        readonly List<(float t, Gas g)> _bornG = new List<(float, Gas)>(16);
        readonly List<(float t, Ring o)> _bornR = new List<(float, Ring)>(16);
        float _tapeLast = -999f;

        void DrawTaped()
        {
            if (!Looks()) return;
            // The moment being replayed.
            float at = SwingReplay.PoseTime;
            var mesh = SwingSwim.BubbleMesh();

            int ns = 0, ng = 0;
            // Round matrices taped for that moment. A slot with m33 below 0.5 was empty when
            // taped.
            if (SwingReplay.DrawnAt(TapeRounds, out var rm, out var rg, out _, out int rn, 0f, .25f) && rm != null)
                for (int i = 0; i < rn && i < MaxRounds; i++)
                    if (rm[i].m33 >= .5f) { if (rg != null && i < rg.Length && rg[i] >= .5f) _mGlint[ng++] = rm[i]; else _mSlug[ns++] = rm[i]; }
            if (ns > 0) Graphics.DrawMeshInstanced(SwingPrimitives.Capsule, 0, _slugMat, _mSlug, ns, null, ShadowCastingMode.Off, false);
            if (ng > 0) Graphics.DrawMeshInstanced(SwingPrimitives.Capsule, 0, _glintMat, _mGlint, ng, null, ShadowCastingMode.Off, false);

            int nb = 0, nsl = 0;
            // _bornB is in time order, so what is more than three seconds old is skipped with a binary search.
            int loB = 0, hiB = _bornB.Count;
            // No bubble here lives longer than 2.6 s, the longest silt life, so a birth more than
            // 3 s before the replay moment cannot be showing.
            while (loB < hiB) { int mid = (loB + hiB) >> 1; if (_bornB[mid].t < at - 3f) loB = mid + 1; else hiB = mid; }
            for (int n = loB; n < _bornB.Count; n++)
            {
                var (tB, src) = _bornB[n];
                // Births after the replay moment end the scan, since the list is sorted.
                if (tB > at) break;
                // Rebuilds the bubble's state at its age, skipping ones expired or already popped
                // at the surface.
                if (!BubAt(src, at - tB, out var b)) continue;
                var m = BubM(in b);
                if (b.kind == 2) { _mSilt[nsl++] = m; if (nsl == 1023) { Graphics.DrawMeshInstanced(mesh, 0, _siltMat, _mSilt, nsl, null, ShadowCastingMode.Off, false); nsl = 0; } }
                else { _mBub[nb++] = m; if (nb == 1023) { Graphics.DrawMeshInstanced(mesh, 0, _bubMat, _mBub, nb, null, ShadowCastingMode.Off, false); nb = 0; } }
            }

            // gas within its life, placed by its age
            int ngs = 0, nhs = 0;
            for (int n = 0; n < _bornG.Count; n++)
            {
                var (t, g) = _bornG[n]; float gage = at - t;
                // Sorted, so the first puff born after the moment ends the scan.
                if (gage < 0f) break;
                if (gage >= GasLife) continue;
                {
                    // Position from the integrated live drift: ∫0.9 e^(−12u) du = 0.9 (1 − e^(−12
                    // age)) / 12, plus the steady rise.
                    var g2 = new Gas { on = true, p = g.p + g.d * (.9f * (1f - Mathf.Exp(-12f * gage)) / 12f) + Vector3.up * .15f * gage, d = g.d, R = g.R, age = gage };
                    float R = g2.R * GasR(gage);
                    Basis(g2.d, out var c0, out var c1, out var c2);
                    var p0 = g2.p + g2.d * R * .55f;
                    bool fire = gage < .02f;
                    for (int k = 0; k < 7; k++)
                    {
                        var o = k == 0 ? Vector3.zero : Lobe[k - 1];
                        float warble = 1f + .22f * Mathf.Sin(gage * (95f + 23f * k) + k * 1.7f);
                        float d = R * (k == 0 ? 1.3f : .62f) * warble * 2f;
                        var p = p0 + (c0 * o.x + c1 * o.y * 1.25f + c2 * o.z) * R * .42f;
                        var m = Matrix4x4.identity; m.m00 = d; m.m11 = d * .92f; m.m22 = d; m.m03 = p.x; m.m13 = p.y; m.m23 = p.z;
                        if (fire) { if (nhs < _mHot.Length) _mHot[nhs++] = m; }
                        else if (ngs < _mGas.Length) _mGas[ngs++] = m;
                    }
                }
            }
            if (nb > 0) Graphics.DrawMeshInstanced(mesh, 0, _bubMat, _mBub, nb, null, ShadowCastingMode.Off, false);
            if (nsl > 0) Graphics.DrawMeshInstanced(mesh, 0, _siltMat, _mSilt, nsl, null, ShadowCastingMode.Off, false);
            if (ngs > 0) Graphics.DrawMeshInstanced(mesh, 0, _bubMat, _mGas, ngs, null, ShadowCastingMode.Off, false);
            if (nhs > 0) Graphics.DrawMeshInstanced(mesh, 0, _hotMat, _mHot, nhs, null, ShadowCastingMode.Off, false);

            if (_bornR.Count > 0 && _ringMat != null && !SwingUnderwater.Under)
            {
                float day = Mathf.Lerp(1f, .20f, SwingTimeOfDay.LampNight);
                var rmesh = RingMesh();
                for (int n = 0; n < _bornR.Count; n++)
                {
                    var (tR, src) = _bornR[n]; float ringAge = at - tR;
                    // Rings born after the moment end the scan; expired ones are skipped.
                    if (ringAge < 0f) break;
                    if (ringAge >= src.life) continue;
                    DrawRing(rmesh, src.p, ringAge / src.life, src.r1, day);
                }
            }
        }

        static bool BubAt(Bub b, float a, out Bub at)
        {
            at = b;
            // A bubble not yet born or past its life is not drawn.
            if (a < 0f || a >= b.life) return false;
            at.age = a;
            // Cavities never move, so only their age changes.
            if (b.kind == 1) return true;
            if (b.kind == 2)
            {
                // the live drag toward a slow sink, integrated
                var g0 = new Vector3(0, -.04f, 0);
                // Closed form of the live exponential approach to a 0.04 sink at rate 1.6,
                // starting from the birth velocity.
                at.p = b.p + g0 * a + (b.v - g0) * ((1f - Mathf.Exp(-1.6f * a)) / 1.6f);
                return true;
            }
            // term and k are the same rise speed and wobble rate that StepBubbles uses for this
            // radius.
            float term = .12f + 14f * b.r, k = 5f + 60f * b.r;
            float kR = (1f - Mathf.Exp(-3f * a)) / 3f; // ∫(1−e^{−3u})du
            at.wob = b.wob + k * a;
            // Height: a steady rise at term, plus the birth velocity's difference from it decaying
            // at rate 3.
            at.p.y = b.p.y + term * a + (b.v.y - term) * kR;
            float s = term * .25f * .45f / k;
            // x and z add the integral of the wobble's sideways drift: sin integrates to a
            // difference of cosines divided by k, and the 0.8-rate cosine to sines scaled by
            // 1.25/k.
            at.p.x = b.p.x + b.v.x * kR + s * (Mathf.Cos(b.wob) - Mathf.Cos(at.wob));
            at.p.z = b.p.z + b.v.z * kR + s * 1.25f * (Mathf.Sin(at.wob * .8f) - Mathf.Sin(b.wob * .8f));
            // As in the live step, a film bubble that has risen to 3 cm below its surface is gone.
            return at.p.y <= b.surf - CavitySpacing;
        }
    }
}
