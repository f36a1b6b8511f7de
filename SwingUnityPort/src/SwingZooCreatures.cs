using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort {
    /// <summary>
    /// Shared state the zoo's animals read: where the eye and the player are, how dark it is, which noises
    /// just happened and where, who might be watching, and which ground is kept inside an exhibit. Also
    /// small helpers for springs, smoothing, wobble and seeded randomness, and the animals' calls.
    /// </summary>
    public static class SwingZooCreatures {
        private const float U = 6.76f;
        /// <summary>
        /// A ring of the sixteen latest noises; a seventeenth overwrites the oldest.
        /// </summary>
        private static readonly Bang[] _bangs = new Bang[16];
        private static int _bangNext;
        private static bool _voices;
        private static Vector3 _eye;   // the camera's, else the origin
        private static Vector3 _him;   // the player's chest, else the eye
        /// <summary>
        /// -1 can never equal Time.frameCount, so the first read after a reset resolves the frame.
        /// </summary>
        private static int _frame = -1;
        private static float _nightV;
        private static bool _nightSet;
        private static float _night;
        private static SwingPlayerMotor _motor;
        private static SwingGunner _gunner;
        private static float _lookFor;
        /// <summary>
        /// -1 means no count has been seen yet, so the first count read is not taken for a shot.
        /// </summary>
        private static int _shots = -1;
        /// <summary>
        /// A time no real shot can have, so the first shot time seen only primes the field.
        /// </summary>
        private static float _shotAtHim = -99f;

        public static Vector3 Eye { get { Frame(); return _eye; } }
        public static Vector3 Him { get { Frame(); return _him; } }
        public static float Night { get { Frame(); return _night; } }

        /// <summary>How big the viewer sees this point.</summary>
        public static float Looks(Vector3 p) {
            return SwingCritterView.Seen(p);
        }

        /// <summary>
        /// What detail this viewer may make out at <i>p</i>, from 0 (least) to 3 (most), by how big the
        /// point is seen.
        /// </summary>
        public static int Lod(Vector3 p) {
            float seen = SwingCritterView.Seen(p);
            // Thresholds rise roughly two and a half times per step: 35, 90, 220.
            if (seen < 35f) return 0;
            if (seen < 90f) return 1;
            if (seen < 220f) return 2;
            return 3;
        }

        /// <summary>Metres, from the eye.</summary>
        public static bool Within(Vector3 p, float m) {
            Frame();
            // Compared squared to skip the root; the edge itself counts as outside.
            return (p - _eye).sqrMagnitude < m * m;
        }

        /// <summary>Someone made a noise at this point (a shot). k scales how hard it hit.</summary>
        public static void Noise(Vector3 at, float radius, float k = 1f) {
            // The radius has a floor of 0.5 so the falloff in Startle never divides by zero.
            _bangs[_bangNext] = new Bang { at = at, r = Mathf.Max(0.5f, radius), k = k, t = Time.time };
            _bangNext = (_bangNext + 1) % _bangs.Length;
        }

        /// <summary>How much a noise that just happened at <i>at</i> should startle something there; 0..1, gone within <i>within</i> seconds.</summary>
        public static float Startle(Vector3 at, float range = 1f, float within = 0.35f) {
            Frame();
            float best = 0f, now = Time.time;
            Bang[] bangs = _bangs;
            for (int i = 0; i < bangs.Length; i++) {
                ref readonly Bang b = ref bangs[i];
                // Skips empty slots, whose k is zero, bangs older than the window, and bangs
                // stamped after now, as after a clock reset.
                if (b.k <= 0f || now - b.t > within || now < b.t) continue;
                float d = Vector3.Distance(at, b.at);
                // range scales the bang's own radius and is held at 0.1 or more.
                float r = b.r * Mathf.Max(0.1f, range);
                // Falls off linearly: a bang with k 1 and r 10 gives 0.6 at 4 m and 0 at 10 m.
                if (d <= r) best = Mathf.Max(best, b.k * (1f - d / r));
            }
            return best;
        }

        /// <summary>The loudest fresh bang heard at <i>at</i> within <i>within</i> seconds, where from and whether one was heard.</summary>
        public static bool NoiseFrom(
            Vector3 at,
            float range,
            float within,
            out Vector3 from
        ) {
            // With nothing heard, from stays at the listener's own point.
            from = at;
            float best = 0f, now = Time.time;
            Bang[] bangs = _bangs;
            for (int i = 0; i < bangs.Length; i++) {
                ref readonly Bang b = ref bangs[i];
                if (b.k <= 0f || now - b.t > within || now < b.t) continue;
                float d = Vector3.Distance(at, b.at);
                float r = b.r * Mathf.Max(0.1f, range);
                if (d <= r) {
                    float h = b.k * (1f - d / r);
                    if (h > best) {
                        best = h;
                        from = b.at;
                    }
                }
            }
            // Only a bang strictly louder than the previous best moves from, so on a tie the
            // earlier slot wins.
            return best > 0f;
        }

        /// <summary>Something that might look at the player: the player, and any visitor going round before dusk.</summary>
        public static bool Watcher(Vector3 p, float within, out Vector3 at, out bool him) {
            Frame();
            at = _him;
            him = true;
            // The player is the default watcher; a visitor replaces him only when strictly nearer.
            float keep = (p - _him).sqrMagnitude;
            // Visitors walk the loop only before dusk; each looks from eye height above its feet.
            if (_night < 0.35f && SwingJobs.Now != "swing.job.zoo" && SwingZooPlan.Ready) {
                // Visitor spots are rebuilt when the shoreline changes or the list is empty.
                if (_feetFor != SwingShoreline.Version || _feet.Count == 0) {
                    _feetFor = SwingShoreline.Version;
                    SwingZooPlan.Visitors(_feet, _yaws);
                }
                for (int i = 0; i < _feet.Count; i++) {
                    Vector3 q = _feet[i] + Vector3.up * 1.6f;
                    float d = (p - q).sqrMagnitude;
                    if (d < keep) {
                        keep = d;
                        at = q;
                        him = false;
                    }
                }
            }
            // The test is strict, so a watcher exactly at within does not count.
            return keep < within * within;
        }

        /// <summary>Marks a collider as one to see through.</summary>
        public static void SeeThroughToo(Collider c) { if (c != null) _seeThrough.Add(c); }

        /// <summary>A marked collider, or a net inside the zoo's own land.</summary>
        public static bool SeeThrough(Collider c) {
            if (c == null) return false;
            if (_seeThrough.Contains(c)) return true;
            // A net is see-through only when it sits under the zoo's land root.
            return c.name == "Net" && SwingZooLand.Root != null && c.transform.IsChildOf(SwingZooLand.Root);
        }

        /// <param name="open">True to release this exhibit, false to hold it again.</param>
        public static void Release(SwingZooPlan.Kind k, bool open = true) {
            if (open) _released.Add(k); else _released.Remove(k);
        }

        public static bool Released(SwingZooPlan.Kind k) {
            return _released.Contains(k);
        }

        // The polygons every fenced exhibit's animal holds, with the height band each counts in, and the
        // barn's yard. Keyed by the shoreline version.
        private static readonly List<Vector2[]> _keptEdge = new List<Vector2[]>(10);
        private static readonly List<Vector2> _keptY = new List<Vector2>(10);
        private static int _keptFor = int.MinValue;

        public static bool Kept(Vector3 p) {
            if (!SwingZooPlan.Ready) return false;
            // The polygons are rebuilt only when the shoreline version changes or none are held.
            if (_keptFor != SwingShoreline.Version || _keptEdge.Count == 0) {
                _keptFor = SwingShoreline.Version;
                _keptEdge.Clear();
                _keptY.Clear();
                // Kinds 0 to 7 are the fenced exhibits; a missing one or one with fewer than three
                // corners is skipped.
                for (int k = 0; k <= 7; k++) {
                    if (!SwingZooPlan.Exhibit((SwingZooPlan.Kind)k, out var e) || e.edge == null || e.edge.Length < 3) continue;
                    _keptEdge.Add(e.edge);
                    // The band reaches 2 m below the habitat and 3 m above it.
                    _keptY.Add(new Vector2(e.habitat.min.y - 2f, e.habitat.max.y + 3f));
                }
                // The barn's yard, out to its own rectangle.
                Rect b = SwingZooPlan.Barn;
                Vector3 lo = SwingZooPlan.W(b.xMin, 0f, b.yMin), hi = SwingZooPlan.W(b.xMax, 0f, b.yMax);
                _keptEdge.Add(new[] { new Vector2(lo.x, lo.z), new Vector2(hi.x, lo.z), new Vector2(hi.x, hi.z), new Vector2(lo.x, hi.z) });
                // The barn's yard counts from 2 m below zero to 9 m up.
                _keptY.Add(new Vector2(-2f, 9f));
            }
            for (int i = 0; i < _keptEdge.Count; i++) {
                if (p.y >= _keptY[i].x && p.y <= _keptY[i].y && InEdge(_keptEdge[i], p.x, p.z)) return true;
            }
            return false;
        }

        private static bool InEdge(Vector2[] poly, float x, float z) {
            bool inside = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++) {
                Vector2 a = poly[i], b = poly[j];
                // Even-odd ray test along x; the straddle check means b.y minus a.y is never zero
                // when divided.
                if (a.y > z != b.y > z && x < (b.x - a.x) * (z - a.y) / (b.y - a.y) + a.x) inside = !inside;
            }
            return inside;
        }

        // ============ movement ============

        // Seeded, the same every time the same point is asked; -1..1.
        private static float Hash(float seed, int i) {
            // Integer overflow wraps by design here; the same seed and index always give the same
            // value.
            int h = i * 374761393 + (int)(uint)(seed * 668265263f);
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            // The low 16 bits give 0..65535, mapped to about -1..1.
            return ((uint)(h ^ (int)((uint)h >> 16)) & 0xffffu) / 32767.5f - 1f;
        }

        public static float Wobble(float seed, float t) {
            var i = Mathf.FloorToInt(t);
            var x = t - i;
            // A spline through hashed points, two either side.
            var p0 = Hash(seed, i - 1);
            var p1 = Hash(seed, i);
            var p2 = Hash(seed, i + 1);
            var p3 = Hash(seed, i + 2);
            // Catmull-Rom between p1 and p2, so the curve passes through each hashed point at
            // whole t.
            return 0.5f * (2f * p1 + (-p0 + p2) * x + (2f * p0 - 5f * p1 + 4f * p2 - p3) * x * x + (-p0 + 3f * p1 - 3f * p2 + p3) * x * x * x);
        }

        /// <param name="z">Damping ratio, held below 1: the lower, the more it bounces past and comes back.</param>
        public static void Spring(ref float x, ref float v, float to, float w, float z, float dt) {
            if (dt <= 0f) return;
            // Held below 1 so wd stays real and above zero; at 1 the division by wd would fail.
            z = Mathf.Clamp(z, 0.02f, 0.999f);
            float disp = x - to;
            // Snaps once motion is negligible so the spring settles exactly on its target.
            if (disp * disp < 1e-12f && v * v < 1e-10f) { x = to; v = 0f; return; }
            float wd = w * Mathf.Sqrt(1f - z * z);
            float d = z * w;
            float e = Mathf.Exp(-d * dt);
            float co = Mathf.Cos(wd * dt), si = Mathf.Sin(wd * dt);
            float g = (v + d * disp) / wd;
            // Exact solution of the underdamped spring over dt, so a large step stays stable.
            x = to + e * (disp * co + g * si);
            v = e * ((g * wd - d * disp) * co - (disp * wd + d * g) * si);
        }

        /// <summary>Unity's SmoothDamp with no speed cap; a step of zero or less leaves x as it is.</summary>
        public static float Damp(float x, float to, ref float v, float T, float dt) {
            // Written as not greater than zero so a NaN step also leaves x alone.
            if (!(dt > 0f)) return x;
            // The smoothing time is held at 1 ms or more so SmoothDamp never divides by zero.
            return Mathf.SmoothDamp(x, to, ref v, Mathf.Max(0.001f, T), float.PositiveInfinity, dt);
        }

        public static float DampAngle(float x, float to, ref float v, float T, float dt) {
            if (!(dt > 0f)) return x;
            return Mathf.SmoothDampAngle(x, to, ref v, Mathf.Max(0.001f, T), float.PositiveInfinity, dt);
        }

        public static Vector3 Damp(Vector3 x, Vector3 to, ref Vector3 v, float T, float dt) {
            if (!(dt > 0f)) return x;
            return Vector3.SmoothDamp(x, to, ref v, Mathf.Max(0.001f, T), float.PositiveInfinity, dt);
        }

        // ============ sound ============
        private static readonly List<Vector3> _feet = new List<Vector3>(32);
        private static readonly List<float> _yaws = new List<float>(32);
        private static int _feetFor = -1;
        /// <summary>One say: plays this animal's name at most once per <paramref name="gap"/>s
        /// (jittered, so it is not metronomic), with the listener inside <paramref name="heard"/>m of the camera.</summary>
        public static bool Say(
            string name,
            Vector3 at,
            float scale,
            float near,
            ref float nextAt,
            float gap,
            float jitter = 0.5f,
            float heard = 45f,
            float pitch = 1f
        ) {
            float now = Time.time;
            if (now < nextAt || SwingReplay.Replaying) return false;
            // jitter 0.5 gives a wait from 0.9 to 1.1 times gap; jitter 1 gives 0.8 to 1.2.
            nextAt = now + gap * (0.8f + 0.4f * Mathf.Clamp01(jitter));
            Frame();
            // The wait is set before the distance test, so an out-of-range call still uses up its
            // turn.
            if ((at - _eye).sqrMagnitude > heard * heard) return false;
            return SwingSfx.Animal(name, at, scale, near, pitch, -1f) != null;
        }

        /// <summary>
        /// Registers the animals' hurt, death and air calls once; the sharks and rays get none.
        /// </summary>
        public static void Voices() {
            // Registers only once per load; Fresh clears the flag.
            if (_voices) return;
            _voices = true;
            SwingBodyImpacts.Calls eagle = new SwingBodyImpacts.Calls {
                hurt = "eagle_hurt", death = "eagle_die", air = "eagle_hurt", near = 12f, refKg = 4.5f
            };
            SwingBodyImpacts.CallsFor("bald eagle", eagle);
            SwingBodyImpacts.CallsFor("golden eagle", eagle);
            SwingBodyImpacts.CallsFor("griffon vulture", new SwingBodyImpacts.Calls {
                hurt = "eagle_vulture_hiss", death = "eagle_die", air = "eagle_vulture_hiss", near = 10f, pitch = 0.92f, refKg = 8f
            });
            SwingBodyImpacts.CallsFor("a crocodile", new SwingBodyImpacts.Calls {
                hurt = "croc_hurt", death = "croc_hurt", air = "croc_hiss", near = 14f, refKg = 250f
            });
            SwingBodyImpacts.Calls lizard = new SwingBodyImpacts.Calls {
                hurt = "lizard_hiss", death = "lizard_hiss", air = "lizard_hiss", near = 5f, refKg = 8f
            };
            SwingBodyImpacts.CallsFor("a monitor lizard", lizard);
            SwingBodyImpacts.CallsFor("an iguana", new SwingBodyImpacts.Calls {
                hurt = "lizard_hiss", death = "lizard_hiss", near = 4f, pitch = 1.12f, refKg = 4f, scale = 0.8f
            });
            SwingBodyImpacts.CallsFor("a bearded dragon", new SwingBodyImpacts.Calls {
                hurt = "lizard_hiss", death = "lizard_hiss", near = 3f, pitch = 1.3f, refKg = 0.45f, scale = 0.6f
            });
            SwingBodyImpacts.Calls snake = new SwingBodyImpacts.Calls {
                hurt = "snake_hiss", death = "snake_writhe", air = "snake_hiss_short", near = 5f, refKg = 3f
            };
            SwingBodyImpacts.CallsFor("a python", snake);
            SwingBodyImpacts.CallsFor("a mamba", snake);
            SwingBodyImpacts.CallsFor("a diamondback", snake);
            // Registered with null calls, so these fish make no sound.
            foreach (string s in new[] { "sand tiger", "blacktip", "eagle ray", "stingray" })
                SwingBodyImpacts.CallsFor(s, null);
        }

        /// <summary>A looped sound at <paramref name="at"/>: full inside <paramref name="near"/>, down to nothing past <paramref name="far"/>.</summary>
        public static void Bed(string name, Vector3 at, float scale, float near, float far) {
            Frame();
            float d = Vector3.Distance(at, _eye);
            float k =
                d >= far ? 0f
                : d <= near ? 1f
                : 1f - (d - near) / Mathf.Max(0.1f, far - near);
            SwingSfx.LoopAt(name, scale * k, at, near, 1f, 1.5f);
        }

        private static readonly HashSet<Collider> _seeThrough = new HashSet<Collider>();
        private static readonly HashSet<SwingZooPlan.Kind> _released = new HashSet<SwingZooPlan.Kind>();

        /// <summary>
        /// Runs before a scene loads, so static state left over from an earlier play session is
        /// cleared.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh() {
            _frame = -1;
            _voices = false;
            _seeThrough.Clear();
            _motor = null;
            _gunner = null;
            _lookFor = 0f;
            _shots = -1;
            _shotAtHim = -99f;
            _nightSet = false;
            _released.Clear();
            for (int i = 0; i < _bangs.Length; i++)
                _bangs[i] = default(Bang);
            _feet.Clear();
            _feetFor = -1;
        }

        // Resolved once per frame.
        private static void Frame() {
            if (_frame == Time.frameCount) return;
            _frame = Time.frameCount;
            Camera cm = Camera.main;
            _eye = cm != null ? cm.transform.position : Vector3.zero;
            // Look for the player at most once a second while none is found.
            if (_motor == null && Time.unscaledTime >= _lookFor) {
                _lookFor = Time.unscaledTime + 1f;
                _motor = Object.FindFirstObjectByType<SwingPlayerMotor>();
                if (_motor != null) {
                    _gunner = _motor.GetComponent<SwingGunner>();
                    if (_gunner == null) _gunner = Object.FindFirstObjectByType<SwingGunner>();
                }
            }
            // Chest height is 1.2 m above the motor's root.
            _him = _motor != null ? _motor.transform.position + Vector3.up * 1.2f : _eye;
            // First frame is a snap; after that the night eases in.
            float targetNight = Mathf.Clamp01(SwingTimeOfDay.LampNight);
            if (!_nightSet) {
                _night = targetNight;
                _nightSet = true;
            } else {
                // Eases over about 2.5 s of unscaled time, so a paused game still shifts.
                _night = Mathf.SmoothDamp(_night, targetNight, ref _nightV, 2.5f, float.PositiveInfinity, Mathf.Max(0f, Time.unscaledDeltaTime));
            }
            // A change in the gunner's shot counter is a shot, and a noise at the player.
            if (_gunner != null) {
                int n = _gunner.ShotCount;
                // Needs a count already seen, so picking up a gunner does not count as a shot.
                if (_shots >= 0 && n != _shots) Noise(_him, 70f);
                _shots = n;
            }
            // A shot at the player is a noise at the player too.
            if (SwingBullets.ShotAtHimAt > _shotAtHim) {
                // The first shot time seen only primes the field and makes no noise.
                if (_shotAtHim > -98f) Noise(_him, 60f, 0.9f);
                _shotAtHim = SwingBullets.ShotAtHimAt;
            }
        }

        /// <summary>A small seeded xorshift generator.</summary>
        public struct Rng {
            private uint _s;

            public Rng(int seed) {
                // Xorshift sticks at zero, so a zero state is moved to 1; three warm-up steps mix
                // the seed.
                _s = (uint)(seed * 486187739 + 1013904223) ^ 0x9E3779B9u;
                if (_s == 0u) _s = 1u;
                for (int i = 0; i < 3; i++) Next();
            }

            /// <summary>0..1.</summary>
            public float Next() {
                _s ^= _s << 13;
                _s ^= _s >> 17;
                _s ^= _s << 5;
                // The low 24 bits over 2 to the 24 give 0 up to just under 1.
                return (_s & 0xFFFFFFu) / 16777216f;
            }

            public float Range(float a, float b) {
                return a + (b - a) * Next();
            }

            public int Int(int n) {
                // Held at n minus 1 so a rounding edge can never return n.
                return Mathf.Min(n - 1, (int)(Next() * n));
            }

            /// <summary>A point in the unit disc.</summary>
            public Vector2 Disc() {
                float a = Next() * Mathf.PI * 2f;
                // The square root spreads points evenly over the area instead of bunching them at
                // the centre.
                float r = Mathf.Sqrt(Next());
                return new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r);
            }
        }

        private struct Bang {
            public Vector3 at;
            public float r;
            public float k;
            public float t;
        }
    }
}
