using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// The tranq dart. One shared ledger: any actor, a person on foot, a
    /// mob opponent, the cop, a boss (a needle in one slows it a little, a few
    /// seconds) or an animal. Asleep means down; wake up on your own time, or
    /// die with the darts in. Also here: what one shot does to an animal's dose
    /// — it scales with its weight over DartKg, with an exponent for how hard
    /// that lands (DartPow, ~1/3: a 225 kg tiger's three darts).
    [DefaultExecutionOrder(300)]
    public sealed class SwingSedation : MonoBehaviour
    {
        public const string DartBy = "a dart";

        // -- tuning -----------------------------------------------------------------

        /// Darts a person needs to sleep.
        public static float PersonDarts = 1.0f;
        /// An animal's count = max(1, round((kg/DartKg)^DartPow)) (AnimalDarts).
        /// A smaller animal's asleep a little sooner: onset * clamp((kg/80)^0.15, 0.4, 1.6)
        /// — its own multiplier, on top of the dart count.
        public static float DartKg = 6.0f;
        public static float DartPow = 0.31f;
        /// Seconds one dart's dose takes to set in.
        public static float Onset = 3.5f;
        /// How long a sleeper stays down (seconds, picked between these).
        public static float SleepMin = 8.0f;
        public static float SleepMax = 12.0f;
        /// An awake one unhit fades a dart in this many seconds.
        public static float WearAwake = 45.0f;
        /// The share of the needed dose a sleeper wakes with (capped at 0.95):
        /// it walks it off, slowed, as it fades.
        public static float Groggy = 0.6f;
        /// Slow and weave a little while there's darts in you.
        public static float SlowMost = 0.65f;
        public static float WeaveMost = 14.0f;
        /// Seconds after the last dart (or waking), with the dose worn off, before
        /// an awake one's record and its darts go.
        public static float DartsStay = 30f;
        /// Seconds a dart stuck in the world lies before it's put away.
        public static float WorldDartsStay = 25f;
        /// A dart in the locked rival: slowed a little, a few seconds, no more.
        public static float RivalSlow = 0.15f;
        public static float RivalFor = 6.0f;

        private static readonly Dictionary<SwingGoreBody, float> _needs = new Dictionary<SwingGoreBody, float>(8);
        private enum Kind { Man, Civ, Actor, Rival, Animal }
        private enum St { Awake, Asleep, Dead }
        private sealed class Rec
        {
            public object who;
            public Kind kind;
            public St st;
            public float need, dose, pending, onset;
            public float sleepFor, sleepLeft, upAt = -1f;
            public float lastDart, phase, breathAt;
            public bool immune, noted;
            public string name;
        }
        private static readonly Dictionary<object, Rec> _recs = new Dictionary<object, Rec>(32);
        private static readonly List<Rec> _list = new List<Rec>(32);

        /// <summary>
        /// The weight rule. Worked example: a 225 kg tiger gives (225/6)^0.31 = 37.5^0.31 ≈ 3.07,
        /// so 3 darts. The 10 kg default gives 1.67^0.31 ≈ 1.17, so 1. The clamps keep a zero
        /// weight or a zero DartKg from dividing by zero, and the result is never below 1.
        /// </summary>
        public static int AnimalDarts(float kg) => Mathf.Max(1, Mathf.RoundToInt(
            Mathf.Pow(Mathf.Max(0.01f, kg) / Mathf.Max(0.1f, DartKg), Mathf.Clamp(DartPow, 0.05f, 1f))));
        /// darts >= 0.5: that animal's own count overrides the weight rule;
        /// below that, AnimalDarts (DartKg/DartPow).
        public static void Need(SwingGoreBody g, float darts)
        {
            if (g == null || g.Gone) return;
            // Above 48 entries, keys whose bodies are destroyed or gone are swept out, so the
            // table does not grow with dead animals. The removals are gathered first because a
            // Dictionary cannot be changed while it is being enumerated.
            if (_needs.Count > 48)
            {
                List<SwingGoreBody> gone = null;
                foreach (var p in _needs) if (p.Key == null || p.Key.Gone) (gone ?? (gone = new List<SwingGoreBody>(8))).Add(p.Key);
                if (gone != null) foreach (var z in gone) _needs.Remove(z);
            }
            bool has = darts >= 0.5f;
            // Below 0.5 the entry is removed, so a later record falls back to the weight rule. An
            // explicit count is rounded and never below 1.
            float want = has ? Mathf.Max(1f, Mathf.Round(darts)) : AnimalDarts(g.plan != null ? g.plan.kg : 10f);
            if (has) _needs[g] = want; else _needs.Remove(g);
            if (_recs.TryGetValue(g, out var rec) && rec.kind == Kind.Animal && !Mathf.Approximately(rec.need, want))
            { rec.need = want; Log(rec.name + ": " + want.ToString("0") + (has ? " to sleep, its keeper's word" : " to sleep, by its weight")); }
        }

        private static SwingSedation _it;
        private static float _breathAt;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh() { _recs.Clear(); _list.Clear(); _darts.Clear(); _needs.Clear(); _it = null; _breathAt = 0f; }
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (_it || !Application.isPlaying) return;
            var go = new GameObject("~SwingSedation");
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingSedation>();
        }
        private static Rec Of(object who) { return who == null || _recs.Count == 0 || !_recs.TryGetValue(who, out var r) ? null : r; }

        // -- queries the AI and the art read ------------------------------------------

        public static bool Asleep(object who) { var r = Of(who); return r != null && r.st == St.Asleep; }
        public static bool Holds(SwingOpponent o) => Asleep(o);
        public static float SleepLeft(object who) { var r = Of(who); return r == null || r.st != St.Asleep ? 0f : Mathf.Max(0f, r.sleepLeft); }
        const float U = 6.76f;
        /// How far under an awake one is (0 clear..1 asleep); 0 when asleep or immune.
        static float K(Rec r) { return r != null && r.st == St.Awake && !r.immune ? Mathf.Clamp01(r.dose / Mathf.Max(0.01f, r.need)) : 0f; }
        public static float Pace(object who)
        {
            var r = Of(who);
            if (r == null) return 1f;
            // A rival's dose is capped at 1, so its slow is at most RivalSlow: 15% at dose 1.
            if (r.kind == Kind.Rival) return 1f - Mathf.Clamp01(RivalSlow) * Mathf.Clamp01(r.dose);
            return 1f - Mathf.Clamp01(SlowMost) * K(r);
        }
        /// The lazy whole-body roll (degrees, + = right) while it walks —
        /// two off sines, so it's a drunk's lean that drifts, not a wobble.
        public static float WeaveDeg(object who) { var r = Of(who); float k = K(r); if (k <= 0f) return 0f; float t = Time.time; return WeaveMost * k * (Mathf.Sin(t * 2.4f + r.phase) * 0.7f + Mathf.Sin(t * 0.9f + r.phase * 1.7f) * 0.3f); }
        /// The whole travel, steered: speed slowed and the heading rolled.
        public static void Weave(object who, ref float dx, ref float dz, ref float speed)
        {
            float k = K(Of(who));
            if (k <= 0f) return;
            speed *= 1f - Mathf.Clamp01(SlowMost) * k;
            float a = WeaveDeg(who) * Mathf.Deg2Rad, c = Mathf.Cos(a), s = Mathf.Sin(a);
            // This rotates the heading by the weave angle about the vertical. A positive angle
            // turns toward +x when heading +z, so it turns right.
            float x = dx * c + dz * s, z = -dx * s + dz * c;
            dx = x; dz = z;
        }
        /// Lean a drowsy man's body as far as the dose takes it — his nodes moved
        /// in place, the hip barely, the head the floppiest bit.
        static readonly int[] SwayNodes = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 };
        static readonly float[] SwayWeights = { 0.15f, 0.55f, 0.78f, 1.0f, 0.62f, 0.62f, 0.55f, 0.55f, 0.5f, 0.5f };
        public static void Sway(SwingOpponent o)
        {
            var r = Of(o);
            float k = K(r);
            // Below 0.02 the lean is too small to bother moving nodes.
            if (k <= 0.02f || o == null) return;
            var f0 = o.forward; f0.y = 0f;
            if (f0.sqrMagnitude < 1e-6f) f0 = Vector3.forward;
            f0.Normalize();
            // This is the horizontal right of the facing.
            var side = new Vector3(f0.z, 0f, -f0.x);
            float t = Time.time;
            float wob = (Mathf.Sin(t * 1.8f + r.phase) * 0.8f + Mathf.Sin(t * 0.7f + r.phase * 2.3f) * 0.2f) * k;
            Vector3 lean = side * (0.95f * wob) + f0 * (0.25f * k);   // sideways, a little forward: a sleeper's weave, not a fainter's
            for (int i = 0; i < SwayNodes.Length; i++)
            {
                var nd = o.N[SwayNodes[i]]; float wgt = SwayWeights[i];
                var v = nd.pos + lean * wgt;
                if (SwayNodes[i] == 3) v.y -= 0.35f * k;   // a head settles a touch, it doesn't go higher
                nd.pos = v; nd.prev = v;                   // teleport, not velocity: this is one frame's lean, not a shove
            }
        }

        // -- darts: born and thrown ---------------------------------------------------

        /// A man takes one: stick the dart where the shot landed and start the count.
        public static void DartMan(SwingOpponent o, Vector3 a, Vector3 b, Vector3 dir)
        {
            if (o == null) return;
            var r = RecOf(o, Kind.Man);
            var dirt = SwingOpponentDirector.Live;
            var rigm = dirt ? dirt.MeshOf(o) : null;               // this man's own body when it has one
            Hit(StickPerson(rigm != null ? rigm.Rig : null, a, b, dir, r), true);
            Dose(r);
        }
        public static void DartCiv(SwingBystanders.Civ c, Vector3 a, Vector3 b, Vector3 dir)
        {
            if (c == null) return;
            var r = RecOf(c, Kind.Civ);
            Hit(StickPerson(c.mesh != null ? c.mesh.Rig : null, a, b, dir, r), true);
            // A standing civ hit by a dart panics for at least 5 s. The dose still goes in after.
            if (!c.isDead && c.state == "stand")               // shocked, not sedated: they bolt
            { c.routePanic = true; c.panicT = Mathf.Max(c.panicT, 5f); }
            Dose(r);
        }
        /// A named hand: dose it, and stick the dart if the rig carries limbs.
        public static void DartActor(SwingActor x, Vector3 at, Vector3 dir)
        {
            if (!x) return;
            var r = RecOf(x, Kind.Actor);
            // An actor is only given a point, so a 1.2-long line through it stands in for the
            // shot.
            Hit(StickPerson(x.Rig, at - dir * 0.6f, at + dir * 0.6f, dir, r), true);
            Dose(r);
        }
        /// The locked rival: a boss, still — a slow a little (RivalSlow, RivalFor).
        public static void DartRival(SwingRival rv, Vector3 a, Vector3 b, Vector3 dir)
        {
            if (!rv) return;
            var r = RecOf(rv, Kind.Rival);
            Hit(StickPerson(rv.Rig, a, b, dir, r), true);
            // A rival gets no pending dose: it is set straight to 1, the most it takes, and a
            // second dart does not deepen it.
            r.dose = Mathf.Min(1f, r.dose + 1f);
            r.lastDart = Time.time;
            Log("into the rival: a boss, slowed a little a few seconds");
        }
        /// An animal: the dart sticks in the live part nearest the hit and rides
        /// it; a piece or a corpse takes no dose.
        public static void DartAnimal(SwingGoreBody g, Vector3 at, int part, Vector3 dir, bool piece = false)
        {
            if (g == null || g.Gone) return;
            var r = RecOf(g, Kind.Animal);
            Stick(at, dir, AnimalPart(g, at), r);
            Hit(at, true);
            if (piece || g.Dead) return;
            if (r.immune) { Log("into " + r.name + ": no effect (" + (g.plan.swims ? "in the water" : "a giant, or a man in its shape") + ")"); return; }
            Dose(r);
        }

        /// An animal hit by the dart gun: the dart sticks as in DartAnimal, but
        /// the whole dose lands at once and it goes straight to sleep — unless
        /// it's immune. True when it's asleep after.
        internal static bool Darted(SwingGoreBody g, float nx, float nz, Vector3 at)
        {
            if (g == null || g.Dead || g.Gone) return false;
            var r = RecOf(g, Kind.Animal);
            var dir = new Vector3(nx, 0f, nz);
            // With no horizontal direction, the dart points straight down.
            if (dir.sqrMagnitude < 1e-6f) dir = Vector3.down; else dir.Normalize();
            Stick(at, dir, AnimalPart(g, at), r);
            Hit(at, true);
            if (r.immune) return false;
            r.pending = 0f;
            // The whole need lands at once. Sleep then fixes the length.
            r.dose = r.need;
            Sleep(r);
            return r.st == St.Asleep;
        }

        /// A dart into the world: it hangs off whatever collider it hit; with
        /// none, it bounces.
        public static void DartWorld(RaycastHit hit, Vector3 dir)
        {
            if (!hit.collider) { Bounce(hit.point, dir); return; }
            Stick(hit.point, dir, hit.collider.transform, null, true);
            Hit(hit.point, false);
        }
        public static void Bounce(Vector3 at, Vector3 dir)
        {
            Hit(at, false);
        }
        static void Hit(Vector3 at, bool flesh) { SwingSfx.Scene(flesh ? "dart_hit" : "dart_miss", at, flesh ? 0.85f : 0.7f, 4f, 22000f); }

        // -- the ledger ---------------------------------------------------------------

        static Rec RecOf(object who, Kind kind)
        {
            if (_recs.TryGetValue(who, out var r)) return r;
            // Boot here ensures a runner exists to step this record even when the first dart lands
            // before AfterSceneLoad.
            Boot();
            r = new Rec
            {
                who = who, kind = kind, phase = Random.value * 6.283f, onset = Onset,
                need = Mathf.Max(1f, Mathf.Round(PersonDarts))
            };
            if (kind == Kind.Rival) { r.immune = true; r.need = 9999f; }         // a boss is never a sleeper: the slow above is all
            if (kind == Kind.Animal)
            {
                var g = (SwingGoreBody)who;
                float kg = g.plan != null ? g.plan.kg : 10f;
                // This runs only when the record is first made. Need() updates the count of an
                // existing animal record itself.
                r.need = _needs.TryGetValue(g, out var known) ? known : AnimalDarts(kg);   // a spec's word (Need, above), else the weight rule
                // Onset scales with weight. A 225 kg animal gets 3.5 * (2.81^0.15 ≈ 1.17) ≈ 4.1 s.
                // A 10 kg one gets 3.5 * (0.125^0.15 ≈ 0.73) ≈ 2.6 s. The clamp bounds it to
                // 1.4..5.6 s.
                r.onset = Onset * Mathf.Clamp(Mathf.Pow(Mathf.Max(0.01f, kg) / 80f, 0.15f), 0.4f, 1.6f);
                // These are immune: an oversized body, a swimmer, or one the morality table marks
                // as a man. Their darts still stick and still log, but they never take a dose.
                r.immune = g.woundScale > 1.01f || (g.plan != null && g.plan.swims) || SwingMorality.AnimalOf(g).man;
            }
            r.name = NameOf(r);
            _recs[who] = r; _list.Add(r);
            return r;
        }

        /// One dart in: an awake one's pending dose grows by a dart (it sets in
        /// over its onset); a sleeping person's sleep is topped up.
        static void Dose(Rec r)
        {
            r.lastDart = Time.time;
            if (r.st == St.Dead || IsDead(r)) return;
            if (r.st == St.Asleep)
            {
                // An animal sleeper takes the dart but keeps its timer, because its own Sedate
                // call set that length.
                if (r.kind == Kind.Man || r.kind == Kind.Civ)     // an animal keeps its own timer
                {
                    // Each dart into a sleeper adds half the longer sleep bound: with SleepMax 12
                    // that is +6 s. The total is capped at 1.5 times that bound, so 18 s. sleepFor
                    // is raised to match so the countdown bar stays within 0..1.
                    r.sleepLeft = Mathf.Min(r.sleepLeft + 0.5f * Mathf.Max(SleepMin, SleepMax), Mathf.Max(SleepMin, SleepMax) * 1.5f);
                    r.sleepFor = Mathf.Max(r.sleepFor, r.sleepLeft);
                }
                Log("into " + r.name + ", asleep: " + Mathf.RoundToInt(r.sleepLeft) + " s left");
                return;
            }
            r.pending += 1f;
            Log("into " + r.name + ": " + (r.dose + r.pending).ToString("0.0") + " of " + r.need.ToString("0") + " to sleep");
        }

        // -- per-frame: the drug does its work ----------------------------------------

        void Update()
        {
            // While a replay runs, no time passes for the drug. Doses, sleeps and dart ages all
            // freeze.
            if (SwingReplay.Replaying) return;
            float dt = Time.deltaTime;
            if (dt > 0f && _list.Count > 0)
                for (int i = _list.Count - 1; i >= 0; i--)
                {
                    var r = _list[i];
                    // A record whose body was removed is dropped at once. Its darts are destroyed
                    // now instead of waiting for them to go out of sight.
                    if (!Valid(r)) { Drop(i, false); continue; }
                    // a sleeper the bullet caught is a corpse even unwoken
                    if (r.st != St.Dead && IsDead(r))
                    { r.st = St.Dead; Note(r, null, -1f); Log(r.name + " died with darts in it: they stay while the body lies"); continue; }
                    // A dead record stays in the list, with its darts, until Valid fails once the
                    // corpse goes.
                    if (r.st == St.Dead) continue;
                    if (r.st == St.Asleep) StepAsleep(r, dt);
                    else if (StepAwake(r, dt)) Drop(i, true);
                }
            if (_darts.Count > 0) AgeDarts();
        }

        /// One awake thing's frame: the pending dose sets in, or the dose wears
        /// off; enough and it sleeps. True when its record can go.
        bool StepAwake(Rec r, float dt)
        {
            if (r.pending > 0f)
            {
                // A pending dose sets in at one dart per onset seconds: with Onset 3.5 a single
                // dart has fully landed after 3.5 s, more slowly if the frame rate drops. A
                // rival's pending sets in over 0.3 s, so its slow bites almost at once.
                float di = Mathf.Min(r.pending, dt / Mathf.Max(0.05f, r.kind == Kind.Rival ? 0.3f : r.onset));
                r.pending -= di; r.dose += di;
            }
            else if (r.dose > 0f)
                r.dose = Mathf.Max(0f, r.dose - dt / Mathf.Max(1f, r.kind == Kind.Rival ? RivalFor : WearAwake));
            // The 0.01 slack lets float sums of whole darts reach the need. Immune ones never
            // sleep, however high the dose climbs.
            if (!r.immune && r.dose >= r.need - 0.01f) { Sleep(r); return false; }
            float k = K(r);
            if (k > 0.2f) Breathe(r, k, false);
            if (r.kind == Kind.Animal) Note(r, k > 0.01f ? "DROWSY" : null, k);
            // A record can go only once nothing is left in it and DartsStay has passed since the
            // later of the last dart and waking. upAt starts at -1, so before any waking the last
            // dart decides.
            return r.dose <= 0f && r.pending <= 0f && Time.time - Mathf.Max(r.lastDart, r.upAt) > DartsStay;
        }

        /// One sleeper's frame: an animal that's up and not carried wakes early;
        /// a person's kept down; otherwise it's a timer (a hand's runs on until
        /// its scene).
        private void StepAsleep(Rec r, float dt)
        {
            r.sleepLeft -= dt;
            if (r.kind == Kind.Animal)
            {
                var g = (SwingGoreBody)r.who;
                // A sedated animal that is neither limp nor being carried has got up on its own,
                // so its sleep ends now.
                if (!g.Limp && !g.Carried) { Wake(r, "up early"); return; }
                Note(r, "ASLEEP", Mathf.Clamp01(r.sleepLeft / Mathf.Max(1f, r.sleepFor)));
            }
            else KeepDown(r);
            Breathe(r, 1f, true);
            if (r.kind != Kind.Actor && r.sleepLeft <= 0f) Wake(r, "worn off");
        }

        // -- state changes ------------------------------------------------------------

        static void Sleep(Rec r)
        {
            r.pending = 0f; r.dose = r.need;
            // The Min/Max guards against swapped bounds. The sleep length is rolled once here. A
            // Man or Civ sleep can later be stretched by more darts in Dose.
            r.sleepFor = r.sleepLeft = Random.Range(Mathf.Min(SleepMin, SleepMax), Mathf.Max(SleepMin, SleepMax));
            // The lean is taken before the state flips, while the body still faces its live
            // direction.
            var lean = Lean(r);
            r.st = St.Asleep;
            switch (r.kind)
            {
                case Kind.Man: CollapseMan((SwingOpponent)r.who, lean); break;
                case Kind.Civ: CollapseCiv((SwingBystanders.Civ)r.who, lean, r.sleepLeft); break;
                case Kind.Actor:
                    var x = (SwingActor)r.who;
                    if (!x.Down) x.Struck(lean.x, lean.z, 14f, 0f, false, x.Chest, "asleep from a dart", 0f, default, true);   // quietly
                    // MaxValue means an actor's sleep never runs out here: StepAsleep never wakes
                    // an Actor. It stays asleep until its record is dropped.
                    r.sleepFor = r.sleepLeft = float.MaxValue;          // a hand's down until its next scene
                    break;
                case Kind.Animal:
                    var g = (SwingGoreBody)r.who;
                    // Sedate refuses a body that has already gone down its own way. The dose is
                    // then left at 0.95 of the need, just under the need - 0.01 threshold, so the
                    // next frame does not call Sleep again. The body stays one small top-up from
                    // sleeping.
                    if (!g.Sedate(r.sleepFor, lean * 0.6f, g.Middle))
                    {
                        // already gone down its own way: the dart does nothing
                        r.st = St.Awake;
                        r.dose = r.need * 0.95f;
                        return;
                    }
                    break;
            }
            r.breathAt = Time.time + 1.2f;
            var call = Call(r);
            if (call != null) SwingSfx.Scene(call, Where(r), 0.75f, 5f, 22000f);
            Log(r.name + " asleep" + (r.kind == Kind.Actor ? " (his scene's now)" : ", " + Mathf.RoundToInt(r.sleepFor) + " s"));
        }

        /// Comes around: groggy, part of the dose still in; a citizen's let back up.
        static void Wake(Rec r, string why)
        {
            r.st = St.Awake;
            // Worked example: with Groggy 0.6 and need 1, the sleeper wakes at K 0.6. Its pace is
            // then 1 - 0.65 * 0.6 = 0.61, and it recovers as the dose wears off. The 0.95 cap
            // keeps a wakened one from falling straight back asleep.
            r.dose = r.need * Mathf.Clamp(Groggy, 0f, 0.95f);
            // Setting upAt here restarts the DartsStay count, so the record and its darts outlive
            // the waking.
            r.pending = 0f; r.upAt = Time.time;            // the record's stay counts from waking
            if (r.kind == Kind.Civ)
            {
                var c = (SwingBystanders.Civ)r.who;
                c.downT = Mathf.Min(c.downT, 0.4f);
                if (c.rag != null) c.rag.Brain.alive = true;   // back up
            }
            Note(r, "DROWSY", K(r));
            Log(r.name + " waking, groggy (" + why + ")");
        }

        /// A sleeper's frame: a person who's got up is put back down, and their
        /// brain kept from recovering.
        static void KeepDown(Rec r)
        {
            switch (r.kind)
            {
                case Kind.Man:
                    var o = (SwingOpponent)r.who;
                    if (o.state == "stand" || o.state == "recover") CollapseMan(o, Lean(r));
                    o.Brain.Recovered = false;
                    // Alive is turned off each frame so the brain cannot stand him up. A carried
                    // one is skipped so the carry keeps working.
                    if (!o.carried) o.Brain.alive = false;             // a carried one keeps its brain going
                    break;
                case Kind.Civ:
                    var c = (SwingBystanders.Civ)r.who;
                    if (c.seated) break;
                    if (c.state == "stand") CollapseCiv(c, Lean(r), r.sleepLeft);
                    // The civ's down timer is held just past the sleep left, so it does not rise
                    // before the wake.
                    c.downT = Mathf.Max(c.downT, r.sleepLeft + 0.3f);
                    if (c.rag != null) { c.rag.Brain.Recovered = false; c.rag.Brain.alive = false; }
                    break;
            }
        }

        /// Down, full stop: a standing man goes ragdoll, his nodes given a fall
        /// along the lean (the higher, the more), and his brain begins the collapse.
        static void CollapseMan(SwingOpponent o, Vector3 lean)
        {
            if (o == null || o.Dead || o.carried) return;
            if (o.state == "stand" || o.state == "recover")
            {
                o.state = "ragdoll"; o.aiMode = "down"; o.ragT = 0f; o.settleT = 0f; o.corpseSleeping = false;
                o.attackT = 0f; o.attackHit = false; o.returning = false; o.cd = 0.22f;
                o.WantsRecovery = false; o.staggerT = 0f; o.drawn = false; o.drawHold = false;
                var hip = o.N[0].pos; var head = o.N[3].pos;
                // The hip-to-head height is floored at 1 so the division below stays finite on a
                // collapsed rig.
                float full = Mathf.Max(1f, head.y - hip.y);
                for (int i = 0; i < 16; i++)
                {
                    var n = o.N[i];
                    float h = Mathf.Clamp01((n.pos.y - hip.y) / full);
                    // The fall speed grows with height above the hip: the head gets 1.2 times the
                    // lean, the hip 0.3 times, plus a fixed drop. It is scaled by U into the rig's
                    // units.
                    var v = (lean * (0.3f + 0.9f * h) + Vector3.down * 0.4f) * U;
                    // Setting prev one 60 Hz step behind pos gives each node that speed in the
                    // Verlet step, without moving the body this frame.
                    n.prev = n.pos - v * 0.0166666683f;
                }
            }
            o.Brain.Begin(o, SwingOpponent.JMap, lean, 12f, -1, false, false, o.N[1].pos);
        }

        static void CollapseCiv(SwingBystanders.Civ c, Vector3 lean, float secs)
        {
            if (c == null || c.isDead || c.seated || c.carried) return;
            var chest = c.chest.sqrMagnitude > 0f ? c.chest : c.pos + Vector3.up * 9f;
            if (c.state == "stand")
            {
                var rag = SwingBystanders.EnsureRagdoll(c, true);
                if (rag != null) rag.Launch(Vector3.zero, lean.x, lean.z, 10f, 0f);
                c.state = "ragdoll"; c.moveSpeed = 0f; c.hitCd = 0.24f;
                // The collapse raises the same alert a hit would.
                SwingBystanders.TriggerAlert(c.pos.x, c.pos.z, 1.2f, 0.35f);      // reads as a real hit: the street notices
            }
            if (c.rag != null) c.rag.Think(lean, 10f, -1, false, true, chest);
            c.downT = Mathf.Max(c.downT, secs);
        }

        /// Which way a body falls: a man's aim, a person's facing, a hand's
        /// facing, an animal's spine (rump to head) — rolled a little by its phase.
        private static Vector3 Lean(Rec r)
        {
            var lean = Vector3.forward;
            switch (r.kind)
            {
                case Kind.Man: lean = ((SwingOpponent)r.who).forward; break;
                case Kind.Civ: { float f = ((SwingBystanders.Civ)r.who).facing; lean = new Vector3(Mathf.Sin(f), 0f, Mathf.Cos(f)); break; }
                case Kind.Actor: { float f = ((SwingActor)r.who).Yaw * Mathf.Deg2Rad; lean = new Vector3(Mathf.Sin(f), 0f, Mathf.Cos(f)); break; }
                case Kind.Animal: { var g = (SwingGoreBody)r.who; var n = g.Nodes; lean = n[g.plan.front] - n[g.plan.back]; break; }
            }
            lean.y = 0f;
            // A zero facing, such as an animal's nodes overlapping, falls back to +z.
            if (lean.sqrMagnitude < 1e-6f) return Vector3.forward;
            lean.Normalize();
            var side = new Vector3(lean.z, 0f, -lean.x);                    // the right — the roll line sways it, so two of a kind don't fall as twins
            // The phase rolls the fall up to about 22° sideways, fixed for each record.
            return (lean + side * (Mathf.Sin(r.phase) * 0.4f)).normalized;
        }

        // -- the things behind the records --------------------------------------------

        static bool Valid(Rec r)
        {
            switch (r.kind)
            {
                // A dead record stays valid only while the body still reads dead. Anything else
                // drops it.
                case Kind.Man: { var o = (SwingOpponent)r.who; return o != null && !o.corpseRemoved && !o.populationDisabled && (r.st != St.Dead || o.Dead); }
                case Kind.Civ: { var c = (SwingBystanders.Civ)r.who; return c != null && c.root != null && c.root.gameObject.activeInHierarchy && (r.st != St.Dead || c.isDead); }
                case Kind.Actor: return (SwingActor)r.who; case Kind.Rival: return (SwingRival)r.who;
                default: { var g = (SwingGoreBody)r.who; return g != null && !g.Gone; }
            }
        }
        /// A sleeper the bullet caught: the corpse state wins over sleep.
        static bool IsDead(Rec r)
        {
            switch (r.kind)
            {
                case Kind.Man: return ((SwingOpponent)r.who).Dead;
                case Kind.Civ: return ((SwingBystanders.Civ)r.who).isDead;
                case Kind.Actor: return ((SwingActor)r.who).DownDead;
                case Kind.Animal: return ((SwingGoreBody)r.who).Dead;
            }
            return false;
        }

        static void Drop(int i, bool unseen)
        {
            var r = _list[i];
            _list.RemoveAt(i);
            _recs.Remove(r.who);
            Note(r, null, -1f);
            for (int k = _darts.Count - 1; k >= 0; k--)
            {
                var x = _darts[k];
                if (x.of != r) continue;
                x.of = null;                               // unhooked
                // unseen is true only when a record aged out normally. Its darts then go once off
                // camera, so none vanish in view.
                if (unseen) PutAway(x); else Release(k);
            }
        }
        static string NameOf(Rec r)
        {
            switch (r.kind)
            {
                case Kind.Man: { var o = (SwingOpponent)r.who; return o.faction == "cop" ? "an officer" : (o.armyMan ? "one of the army's" : "a crook"); }
                case Kind.Civ: { var c = (SwingBystanders.Civ)r.who; return c.side == SwingBystanders.Side.Officer ? "an officer on foot" : (c.side == SwingBystanders.Side.Crook ? "a crook on foot" : "one of the street"); }
                case Kind.Actor: return ((SwingActor)r.who).name;
                case Kind.Rival: return "the rival";
            }
            var g = (SwingGoreBody)r.who;
            return string.IsNullOrEmpty(g.what) ? "an animal" : g.what;
        }
        static void Log(string what)
        { Debug.LogFormat(LogType.Log, LogOption.NoStacktrace, null, "{0}", "[SWING] dart · " + what); }

        /// What the loose-animal list shows: a bar beside the animal's row while
        /// it's drowsy (counting toward asleep) or asleep (counting down); cleared
        /// otherwise, and nothing for one that isn't loose.
        static void Note(Rec r, string tag, float bar)
        {
            if (r.kind != Kind.Animal) return;
            var g = r.who as SwingGoreBody;
            if (g == null || !g.root) return;
            if (tag == null)
            {
                if (r.noted) { r.noted = false; SwingLooseAnimals.Note(g.root, null, -1f); }
                return;
            }
            // Tags are only posted for loose animals. A clear is sent only if this record posted
            // one.
            if (!SwingLooseAnimals.IsLoose(g.root)) return;     // not loose: nothing to show
            r.noted = true;
            SwingLooseAnimals.Note(g.root, tag, bar);
        }

        static void Breathe(Rec r, float k, bool asleep)
        {
            float now = Time.time;
            // Two gates apply: each record's own next-breath time, and a shared half second
            // between any two breaths, so many drowsy ones do not stack their calls.
            if (now < r.breathAt || now < _breathAt) return;
            // Breaths come faster as the dose deepens: every 3.4 s near clear down to 2.2 s at
            // full. A sleeper breathes every 3.8 to 5 s.
            r.breathAt = now + (asleep ? Random.Range(3.8f, 5f) : Mathf.Lerp(3.4f, 2.2f, k));
            var call = Call(r);
            if (call == null) return;
            var at = Where(r);
            // Hearable-distance only: a breath from the next block over isn't a
            // real sound (drop the cue entirely past ~25 m of the listener).
            var cam = Camera.main;
            // This check comes after breathAt was advanced, so a distant one still keeps its own
            // rhythm. It also comes before the shared gate, so distant ones do not block near
            // ones.
            if (cam != null && (cam.transform.position - at).sqrMagnitude > 25f * 25f) return;
            _breathAt = now + 0.5f;
            SwingSfx.Scene(call, at, asleep ? 0.45f : 0.7f, 4f, 22000f);
        }
        static string Call(Rec r)
        {
            if (r.kind != Kind.Animal) return r.kind == Kind.Rival ? null : "drowsy_breath";
            var g = (SwingGoreBody)r.who;
            if (g.keeper is SwingBigCat) return "big_cat_breath";
            var b = g.keeper as SwingBeast;
            if (b != null) return b.kind == SwingBeast.Kind.Bear ? "bear_breath" : "wolf_whine";
            if (g.keeper is SwingElephant) return "elephant_breath";
            // other animals: what the kind breathes like
            string w = g.what ?? "";
            if (w.Contains("dog")) return "dog_whine";
            if (w.Contains("cat")) return "cat_purr";
            if (w.Contains("monkey") || w.Contains("macaque") || w.Contains("gibbon") || w.Contains("ape")) return "monkey_coo";
            return null;
        }
        /// Torso-high, world space — one read everywhere (the art's unit is
        /// ~6.76 units to the metre).
        static Vector3 Where(Rec r)
        {
            switch (r.kind)
            {
                // Dividing by U turns art units into world space: about 6.76 units to the metre.
                case Kind.Man: return ((SwingOpponent)r.who).N[1].pos / U;
                case Kind.Civ:
                {
                    var c = (SwingBystanders.Civ)r.who;
                    // The ragdoll's chest is used when it is down. The civ's chest is used when it
                    // is set. Otherwise a point 9 units up from its position is used.
                    return (c.state != "stand" && c.rag != null ? c.rag.N[1].pos : c.chest.sqrMagnitude > 0f ? c.chest : c.pos + Vector3.up * 9f) / U;
                }
                case Kind.Actor: { var x = (SwingActor)r.who; return x.Down ? x.Body : x.Chest; }
                case Kind.Rival: return ((SwingRival)r.who).ChestPos / U;
                default: return ((SwingGoreBody)r.who).Middle;
            }
        }

        // -- darts in the world -------------------------------------------------------

        static void Stick(Vector3 at, Vector3 dir, Transform on, Rec of, bool world = false)
        {
            Boot();
            if (_it == null) return;
            Trim(world);
            var t = SwingGunProp.DartRound(_it.transform);
            if (t == null) return;
            var d = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.forward;
            var sideway = Vector3.Cross(d, Vector3.up); if (sideway.sqrMagnitude < 0.0001f) sideway = Vector3.right;
            // A small random tilt (±8° and ±6°) so darts from one line do not stack parallel.
            d = (Quaternion.AngleAxis(Random.Range(-8f, 8f), sideway.normalized)
               * Quaternion.AngleAxis(Random.Range(-6f, 6f), Vector3.Cross(d, sideway).normalized)) * d;
            // Near vertical, the up hint switches to forward so LookRotation never gets parallel
            // axes.
            var rot = Quaternion.LookRotation(d, Mathf.Abs(d.y) > 0.98f ? Vector3.forward : Vector3.up);
            // the hub sits HubBack behind the hit, along the dart's line
            var hub = at - d * HubBack;
            t.SetPositionAndRotation(hub, rot);
            var x = new Dart { t = t, on = on, of = of, born = Time.time, world = world, touched = hub };
            // The offset is stored in the part's local space, so LateUpdate can replay it however
            // the part moves.
            if (on != null) { x.lp = on.InverseTransformPoint(hub); x.lq = Quaternion.Inverse(on.rotation) * rot; }
            _darts.Add(x);
            SwingReplay.Adopt(t.gameObject);
        }
        /// How far back along the dart's own line its hub sits behind the point
        /// it hit.
        const float HubBack = 0.034f;

        static readonly List<Dart> _darts = new List<Dart>(32);
        const int MostDarts = 40, MostWorld = 12;

        sealed class Dart
        {
            public Transform t;
            public Transform on;
            public Vector3 lp;
            public Quaternion lq;
            public Vector3 touched;
            public float touchAt;
            public Rec of;
            public float born;
            public bool world, going;
        }

        /// Room for a new dart: at most MostWorld in the world and MostDarts in
        /// all; the oldest goes first — a world one, else one in an awake or gone
        /// thing, else any.
        static void Trim(bool world)
        {
            int wor = 0;
            for (int i = 0; i < _darts.Count; i++) if (_darts[i].world) wor++;
            // A world dart only ever evicts another world dart, so the world's darts never crowd
            // out darts in bodies.
            if (world && wor >= MostWorld) { ReleaseOldest(x => x.world); return; }
            if (_darts.Count < MostDarts) return;
            if (wor > 0) { ReleaseOldest(x => x.world); return; }
            // Darts in sleepers are kept while any other dart can be evicted instead.
            if (!ReleaseOldest(x => x.of == null || x.of.st == St.Awake))
                ReleaseOldest(x => true);
        }
        static bool ReleaseOldest(System.Func<Dart, bool> which)
        {
            int k = -1; float been = float.MaxValue;
            for (int i = 0; i < _darts.Count; i++)
                if (_darts[i].born < been && which(_darts[i])) { been = _darts[i].born; k = i; }
            if (k < 0) return false;
            Release(k);
            return true;
        }
        static void Release(int k)
        {
            var x = _darts[k];
            _darts.RemoveAt(k);
            if (x.t == null) return;
            SwingReplay.Ghost(x.t.gameObject);
            Object.Destroy(x.t.gameObject);
        }
        /// Put a dart away once it's out of sight.
        static void PutAway(Dart x)
        {
            if (x.going || x.t == null) return;
            x.going = true;
            var go = x.t.gameObject;
            SwingUnseen.When(() => SwingUnseen.Of(go != null ? go.transform : null),
                delegate { if (go != null) { SwingReplay.Ghost(go); Object.Destroy(go); } }, go.transform, null);
        }
        /// World darts go after WorldDartsStay; a dart in a body goes once its
        /// record's gone.
        static void AgeDarts()
        {
            float now = Time.time;
            for (int i = _darts.Count - 1; i >= 0; i--)
            {
                var x = _darts[i];
                if (x.t == null) { _darts.RemoveAt(i); continue; }
                if (x.going) continue;                        // the unseen queue owns it now
                if (x.world && now - x.born > WorldDartsStay) PutAway(x);
                else if (!x.world && x.of == null) PutAway(x);
            }
        }

        /// After the animation: a dart rides the very transform it's stuck in.
        void LateUpdate()
        {
            if (_darts.Count == 0 || SwingReplay.Replaying) return;
            float now = Time.time;
            for (int i = _darts.Count - 1; i >= 0; i--)
            {
                var x = _darts[i];
                if (x.t == null) { _darts.RemoveAt(i); continue; }
                // A body dart whose part was destroyed goes at once. A world dart is left for
                // AgeDarts.
                if (x.on == null) { if (!x.world) Release(i); continue; }
                bool act = x.on.gameObject.activeInHierarchy;
                // The dart hides and shows with its part. The change is touched so a rewind
                // replays it.
                if (x.t.gameObject.activeSelf != act) { SwingReplay.Touch(x.t); x.t.gameObject.SetActive(act); }
                if (!act) continue;                         // the dart rides again the moment its part does
                var p = x.on.TransformPoint(x.lp);
                x.t.SetPositionAndRotation(p, x.on.rotation * x.lq);
                // The rewind record follows only when the part moved (and no more
                // often than every 0.4 s).
                if ((p - x.touched).sqrMagnitude > 0.0004f && now >= x.touchAt) { x.touched = p; x.touchAt = now + 0.4f; SwingReplay.Touch(x.t); }
            }
        }
        void OnDestroy() { if (_it == this) _it = null; }

        /// The dart's way into a person: the rig's part nearest the shot's line —
        /// torso, upper body, head, upper arms, forearms, thighs, shins — takes
        /// it, hung off that bone so it rides. Its hub sits where the line meets
        /// the part's tube. No rig or no part: it doesn't stick, and the shot's
        /// end is the hit.
        static Vector3 StickPerson(SwingProceduralRig rig, Vector3 a, Vector3 b, Vector3 dir, Rec of)
        {
            var d = dir.sqrMagnitude > 1e-6f ? dir.normalized : (b - a).normalized;
            if (rig == null || !rig.RigBuilt) return b;
            Transform best = null;
            float bd = float.MaxValue, br = 0.1f;
            Vector3 bq = b;
            void Try(Transform from, Transform to, Vector3 end, float r, Transform on)
            {
                if (from == null) return;
                var s = from.position; var e = to != null ? to.position : end;
                Closest(a, b, s, e, out var p, out var q);
                // This is a surface distance, so a thin forearm the line grazes can beat a thick
                // torso whose axis is nearer. A negative value means the line passes through the
                // tube.
                float dist = (p - q).magnitude - r;            // how far the shot's line passes outside this segment's tube
                if (dist < bd) { bd = dist; best = on != null ? on : from; br = r; bq = q; }
            }
            var head = rig.BoneHead; var up = rig.BoneUpperBody;
            // The head has no child bone, so its segment runs 0.2 up the neck's line past the
            // head. Without an upper body it runs straight up.
            var fork = head != null ? head.position + (up != null ? (head.position - up.position).normalized : Vector3.up) * 0.2f : b;
            Try(rig.BoneLumbar != null ? rig.BoneLumbar : rig.BoneRoot, up, b, 0.15f, rig.BoneThoracic);
            Try(up, head, b, 0.12f, up);
            Try(head, null, fork, 0.11f, head);
            Try(rig.BoneShoulderL, rig.BoneElbowL, b, 0.06f, null);
            Try(rig.BoneElbowL, rig.BoneWristL, b, 0.05f, null);
            Try(rig.BoneShoulderR, rig.BoneElbowR, b, 0.06f, null);
            Try(rig.BoneElbowR, rig.BoneWristR, b, 0.05f, null);
            Try(rig.BoneHipL, rig.BoneKneeL, b, 0.08f, null);
            Try(rig.BoneKneeL, rig.BoneAnkleL, b, 0.06f, null);
            Try(rig.BoneHipR, rig.BoneKneeR, b, 0.08f, null);
            Try(rig.BoneKneeR, rig.BoneAnkleR, b, 0.06f, null);
            if (best == null) return b;
            // the point on the shot's line nearest the part, then back to the
            // tube's wall along the line
            float tk = Vector3.Dot(bq - a, d);
            var entry = a + d * tk;
            float off = (bq - entry).sqrMagnitude;
            // This backs off from the point nearest the bone to where the line enters the tube:
            // the half-chord sqrt(r² - off²). Example: r 0.15 and a 0.09 offset give sqrt(0.0225 -
            // 0.0081) = 0.12. If the line misses the tube, the hub backs off a fixed min(r, 0.04).
            float back = off < br * br ? Mathf.Sqrt(br * br - off) : Mathf.Min(br, 0.04f);
            var hub = entry - d * back;                      // back end at the tube wall: the dart rides the bone where it passes
            Stick(hub, d, best, of);
            return hub;
        }
        /// The closest point on segment ab (point p) and on segment cd (point q)
        /// — Ericson's segment/segment, clamped.
        static void Closest(Vector3 a, Vector3 b, Vector3 c, Vector3 d, out Vector3 p, out Vector3 q)
        {
            var u = b - a; var v = d - c; var w = a - c;
            float du = u.sqrMagnitude, dv = v.sqrMagnitude, e = Vector3.Dot(v, w);
            float s, t;
            // Both segments may be degenerate (length near zero). Then each collapses to its start
            // point, and no division by a near-zero length happens.
            if (du < 1e-8f && dv < 1e-8f) { p = a; q = c; return; }
            if (du < 1e-8f) { s = 0f; t = Mathf.Clamp01(e / dv); }
            else
            {
                float c2 = Vector3.Dot(u, w);
                if (dv < 1e-8f) { t = 0f; s = Mathf.Clamp01(-c2 / du); }
                else
                {
                    float dot = Vector3.Dot(u, v), den = du * dv - dot * dot;
                    // Parallel segments give den near 0. s is then pinned at 0 and t is found from
                    // it.
                    s = den > 1e-8f ? Mathf.Clamp01((dot * e - c2 * dv) / den) : 0f;
                    t = (dot * s + e) / dv;
                    // If t was clamped onto an end of cd, s is found again against that end so
                    // both points stay nearest each other.
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c2 / du); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp01((dot - c2) / du); }
                }
            }
            p = a + u * s; q = c + v * t;
        }

        /// The animal part nearest the dart's entry: the living one closest to the
        /// shot's point, so the dart rides the part it's over.
        static Transform AnimalPart(SwingGoreBody g, Vector3 at)
        {
            var n = g.Nodes; int best = 0; float bd = float.MaxValue;
            for (int i = 0; i < n.Length; i++)
            {
                // Parts that are gone are skipped so the dart never sticks to a missing part. If
                // every part is gone, part 0 is used.
                if (g.PartGone(i)) continue;
                float d = (n[i] - at).sqrMagnitude;
                if (d < bd) { bd = d; best = i; }
            }
            return g.PartTransform(best);
        }
    }
}
