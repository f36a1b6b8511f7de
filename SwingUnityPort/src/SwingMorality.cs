/*
 * Keeps one persistent record from -1 (villain) to +1 (hero), shows it on the HUD, and saves it
 * with lifetime counts of lives taken, lives saved and lives taken on the bridge. Harm, Help,
 * Nudge, story choices, pledges and the opening lean all call Load first, so the PlayerPrefs value
 * is read once before any change. Every change then goes through Move, which clamps the record,
 * marks it dirty, may raise a pop and sting, and may show a toast. Animal works out what killing
 * or hurting a creature is worth and passes it to Harm or Help, keeping per-body tracks so
 * repeated hits on one body add up to one kill at most. Update lets the shown bar creep toward the
 * record and saves at most once every two seconds; OnGUI draws the meter row, the pop badge and
 * the flash after a story choice.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// THE HERO/VILLAIN MORALITY METER.
    ///
    /// One number, -1 (villain) to +1 (hero). Harm lowers it. Help raises it.
    /// </summary>
    public sealed class SwingMorality : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs key of the record; the lifetime counters and each story site's paid amount
        /// use keys of their own.
        /// </summary>
        const string Key = "SWING.morality";

        static bool _loaded;
        /// <summary>
        /// Set by every change, including Book; Update saves and clears it, no more than once per
        /// two seconds.
        /// </summary>
        static bool _dirty;

        /// What is shown lags the real value and creeps toward it.
        static float _shown;

        /// <summary>
        /// Percent points a full harm (d = 1) takes from the record before the victim factor,
        /// intent and villain damping are applied.
        /// </summary>
        public static float H        = 15f;
        public static float G        = 10f;   // +10 helping a civilian
        const float DownGrace        = 1.2f;
        /// <summary>
        /// Victim factors: the cost is scaled by (1 - factor), so 0 means full cost and 1 means no
        /// cost at all, as with anyone fighting back.
        /// </summary>
        public static float FDefenceless = 0f;
        public static float FFighting    = 1f;
        public static float FHelpless    = 0.67f;
        public static float FCop         = 0.2f;
        public static float FAnimal      = 0f;
        public const float CopHurt    = 0.25f;

        public static bool AtTheWheel;
        /// <summary>
        /// Intent share for a first killing by car after the driver braked; a second killing within
        /// PatternSeconds is charged in full.
        /// </summary>
        public static float IBraked = 0.33f;
        public static float PatternSeconds = 30f;
        /// <summary>
        /// Time of the last lethal harm at the wheel; the start value puts the first one outside
        /// the pattern window.
        /// </summary>
        static float _lastCarAt = -999f;
        public static float SideAt = 40f;

        /// <summary>
        /// Always held within -1..1 by Move, Load and SetRecord.
        /// </summary>
        public static float Record { get; private set; }   // -1..1, villain to hero

        /// <summary>
        /// Record boundary between GUARDIAN and VIGILANTE and between ROGUE and MENACE; 0.4 by
        /// default.
        /// </summary>
        public static float Side => SideAt * 0.01f;

        /// <summary>
        /// Example: a harm that moves the record by 0.15 with 3 or more witnesses gives 5 × 15 × 1
        /// = 75 xp; with one witness it gives 25.
        /// </summary>
        public static float NameK = 5f;    // xp per point of |delta|, scaled by witnesses

        /// Witness count for a FULL namemaking reward.
        public static float NameFull = 3f;

        public static int LivesTaken { get; private set; }
        public static int LivesSaved { get; private set; }
        public static int TakenOnBridge { get; private set; }

        // ════════════════════════════ AN ANIMAL'S WEIGHT ════════════════════════════

        public static float AnimalFullKg = 3f;
        /// <summary>
        /// Lowest weight share of an animal's cost, so a 0.1 kg creature still costs 0.1 of a full
        /// kill rather than 0.033.
        /// </summary>
        public static float AnimalLeast  = 0.1f;      // never free
        public static float AnimalHurtShare = 0.25f;
        public static float AnimalHurtMost  = 0.5f;
        public static float AnimalNear    = 25f;
        public static float AnimalSaved   = 1f;
        public static float AnimalRunK    = 0.5f;      // the next life pays this share of the last
        public static float AnimalRun     = 30f;       // s after which the run resets
        public static int   AnimalMass    = 3;
        public static float AnimalMassSeconds = 120f;
        /// <summary>
        /// Hurt and kill history per body; Prune runs once 128 entries are reached.
        /// </summary>
        static readonly Dictionary<SwingGoreBody, Track> _tracks = new Dictionary<SwingGoreBody, Track>(32);
        static readonly List<SwingGoreBody> _pruned = new List<SwingGoreBody>(32);
        /// <summary>
        /// Recent kill times by group, used by Mass; capped at 64 entries.
        /// </summary>
        static readonly List<(object group, float t)> _massAt = new List<(object, float)>(16);
        /// <summary>
        /// Start of the current run of dangerous animals put down; each kill in the run pays
        /// AnimalRunK times the kill before it.
        /// </summary>
        static float _runAt = -999f;
        static int _runN;

        /// Owned per body.
        sealed class Track
        {
            /// <summary>
            /// paid is how much of the full cost hurts have already taken; provoked means he hurt
            /// it while it was harmless; done means it has been killed.
            /// </summary>
            public float paid;
            public bool provoked, done;
        }

        public enum Who { Defenceless, Fighting, Helpless, Cop, Animal, Crook, Bodyguard }

        /// <summary>
        /// Handles only his own deeds, outside a network room or replay. With no body, the beast
        /// comes from the text name and position, its name is also its group, and kept and zoo both
        /// follow SwingZooCreatures.Kept.
        /// </summary>
        public static void Animal(SwingGoreBody b, bool killed, bool his, string what = null, Vector3 at = default)
        {
            if (!his || SwingNet.InRoom || SwingReplay.Replaying) return;
            var a = b != null ? AnimalOf(b)
                              : new Beast { name = Bare(what), at = at };
            if (b == null) { a.group = a.name; a.kept = a.zoo = SwingZooCreatures.Kept(at); }

            // Ridden, driven or working animals, and the story's giant body, cost nothing and are
            // not logged.
            if (a.man || a.job) return;

            Track k = null;
            if (b != null)
            {
                // The first hit on a body opens a track; when the dictionary is full, dead or
                // missing bodies are pruned first.
                if (!_tracks.TryGetValue(b, out k))
                {
                    if (_tracks.Count >= 128) Prune();
                    k = new Track();
                    _tracks[b] = k;
                }
                // Once a body is killed, any later hurt or kill of it does nothing.
                if (k.done) return;
                if (killed) k.done = true;     // hurt may grow toward the kill; killed does nothing twice
            }

            var deed = killed ? "killed" : "hurt";
            var desc = Desc(a);

            // A sprayed beast of his own, or the foe's during the apex story, costs nothing; only
            // the kill is logged.
            if (a.sprayed && !a.foe) { if (killed) Unpaid(deed, desc, "his own"); return; }

            if (a.sprayed && a.foe && SwingStoryApex.Running) { if (killed) Unpaid(deed, desc, "the man's, in his fight"); return; }

            // Weight share of a full kill: a 0.6 kg animal gives 0.6 / 3 = 0.2, a 10 kg one is
            // capped at 1.
            var f   = Mathf.Clamp(a.kg / Mathf.Max(0.01f, AnimalFullKg), Mathf.Clamp01(AnimalLeast), 1f);   // animals can never be free
            var paid = k != null ? k.paid : 0f;

            if (!killed)
            {
                // Hurting a dangerous animal is free and does not mark it provoked. Otherwise each
                // hurt takes at most a quarter of the weight share and hurts together stop at
                // half: for f = 1, two hurts of 0.25, then nothing more.
                if (a.Danger) return;
                if (k != null) k.provoked = true;
                float d = Mathf.Min(AnimalHurtShare * f, AnimalHurtMost * f - paid);
                if (d <= 0.001f) return;
                if (k != null) k.paid += d;
                Harm(Who.Animal, d, $"animal hurt ({desc}): cruelty", a.at);
                return;
            }

            // Only harmless, non-foe animals are counted toward a herd; calling Mass also records
            // this death.
            bool mass = !a.predator && !a.foe && Mass(a.group);

            if (a.Danger && !mass)
            {
                // Putting down a dangerous animal earns help only when he did not first provoke
                // it, people are within AnimalNear metres, and the kill is not part of a herd
                // killing.
                if (k != null && k.provoked) { Unpaid(deed, desc, "he set it on them"); return; }

                if (!PeopleNear(a.at, AnimalNear)) { Unpaid(deed, desc, "nobody near"); return; }

                float now = Time.time;
                // The run resets after AnimalRun seconds without such a kill, or if the clock is
                // behind the last one.
                if (now - _runAt > AnimalRun || now < _runAt) _runN = 0;
                // Example: kills in one run pay 1, then 0.5, then 0.25 of AnimalSaved.
                float pay = AnimalSaved * Mathf.Pow(Mathf.Clamp01(AnimalRunK), _runN);
                _runN++; _runAt = now;
                Help(pay, $"animal put down ({desc} near people): protected them");
                return;
            }

            // A kill is charged the weight share minus what hurts already took: f = 1 after two
            // hurts leaves 1 - 0.5 = 0.5.
            float owed = f - paid;
            if (owed > 0.001f)
                Harm(Who.Animal, owed, $"animal killed ({desc}): cruelty" + (mass && a.Danger ? ", one of a herd" : ""), a.at);
        }

        /// How many lives of this group have died within the window; the striking body counts itself.
        static bool Mass(object group)
        {
            // Example with AnimalMass = 3: two earlier deaths of the same group within 120 s plus
            // this one give 3, a herd killing. Stale entries are removed as it scans.
            float now = Time.time;
            int count = 1;
            for (int k = _massAt.Count - 1; k >= 0; k--)
            {
                var (g, t) = _massAt[k];
                // An entry with a time ahead of now is also removed, so a reset clock does not
                // keep old deaths.
                if (now - t > AnimalMassSeconds || now < t) { _massAt.RemoveAt(k); continue; }
                if (Equals(g, group)) count++;
            }
            // Past 64 entries this death is not recorded, though it is still counted.
            if (_massAt.Count < 64) _massAt.Add((group, now));
            return count >= Mathf.Max(1, AnimalMass);
        }

        static void Prune()
        {
            _pruned.Clear();
            // Dead bodies are gathered first and removed after, because the dictionary cannot
            // change while it is enumerated.
            foreach (var e in _tracks) if (e.Key == null || e.Key.Gone) _pruned.Add(e.Key);
            for (int k = 0; k < _pruned.Count; k++) _tracks.Remove(_pruned[k]);
            // If pruning cannot bring the count under 256, every track is dropped.
            if (_tracks.Count >= 256) _tracks.Clear();
        }

        /// Whether anyone is near enough that a death is a public death.
        static bool PeopleNear(Vector3 at, float m)
        {
            // Compares squared distances to avoid square roots; checks civilians, actors and live
            // opponents in turn and stops at the first found.
            float m2 = m * m;

            var bs = SwingBystanders.Instance;
            if (bs != null)
            {
                var civs = bs.Civs;
                for (int k = 0; k < civs.Count; k++)
                {
                    var c = civs[k];
                    // Only active, living, unseated civilians count; their position is divided by
                    // 6.76 before comparing.
                    if (c != null && c.root != null && c.root.gameObject.activeInHierarchy
                        && !c.isDead && !c.seated && Within(c.pos / 6.76f, at, m2))
                        return true;
                }
            }
            for (int k = 0; k < SwingActor.All.Count; k++)
            {
                var a = SwingActor.All[k];
                if (a != null && !a.Down && a.Takes && Within(a.Feet, at, m2)) return true;
            }
            var d = SwingOpponentDirector.Live;
            if (d != null)
            {
                var opps = d.Opponents;
                for (int k = 0; k < opps.Count; k++)
                {
                    var o = opps[k];
                    if (o != null && !SwingOpponentDirector.Off(o) && !o.Dead && Within(o.N[0].pos / 6.76f, at, m2)) return true;
                }
            }
            return false;
        }

        static bool Within(Vector3 q, Vector3 at, float m2)
        {
            float dx = q.x - at.x, dz = q.z - at.z;
            // Horizontal distance on x and z within the radius, and height within 8 units either
            // way.
            return dx * dx + dz * dz <= m2 && Mathf.Abs(q.y - at.y) < 8f;
        }

        /// A whole ANIMAL, assembled once.
        public struct Beast
        {
            public string name;
            public float  kg;
            public Vector3 at;
            public bool predator, kept, zoo, loose, wild, going, sprayed, foe, man, job;
            public object group;
            /// <summary>
            /// Foes are always dangerous; otherwise a predator or a charging animal is dangerous
            /// only when not kept.
            /// </summary>
            public bool Danger => foe || (!kept && (predator || going));
        }

        /// <summary>
        /// Returns an all-default Beast for a null body. The group is the keeper component's type
        /// when there is one, so deaths of one kind of creature are counted together, else the bare
        /// name.
        /// </summary>
        public static Beast AnimalOf(SwingGoreBody b)
        {
            var a = default(Beast);
            if (b == null) return a;
            var k = b.keeper;
            a.name = Bare(b.what);
            a.kg   = b.plan != null ? b.plan.kg : 1f;
            a.at   = b.Middle;
            a.group = k != null ? k.GetType() : (object)a.name;

            a.loose = b.root != null && SwingLooseAnimals.IsLoose(b.root);
            // Loose animals are never kept; otherwise a frame, or being kept at that position,
            // makes it kept, and kept animals on zoo land count as zoo animals.
            a.kept  = !a.loose && (b.frame != null || SwingZooCreatures.Kept(a.at));
            a.zoo   = a.kept && SwingZooLand.IsZoo(a.at.x * 6.76f, a.at.z * 6.76f);
            // Unity objects are tested with their bool conversion before members are read, so a
            // destroyed keeper only sets the predator flag.
            switch (k)
            {
                case SwingBigCat c:
                    a.predator = true;
                    if (c)
                    {
                        a.man = c.Ridden;
                        a.job = c.GetComponentInParent<SwingJobZoo>() != null;
                    }
                    break;
                case SwingBeast:   a.predator = true; break;
                case SwingElephant e: a.going = e && e.Doing == SwingElephant.Act.Charge; break;
                case SwingSnake s:     a.man = s && s.Driven; break;
                case SwingPrimate p when p == SwingStoryApex.GiantBody: a.man = true; break;
            }

            a.wild     = b.plan == SwingSharkBody.SeaPlan || b.plan == SwingSharkBody.LeapPlan;
            // Sea or leaping shark bodies, and names holding shark, blacktip or crocodile, count
            // as predators too.
            if (!a.predator) a.predator = a.wild || Has(a.name, "shark") || Has(a.name, "blacktip") || Has(a.name, "crocodile");

            // Sprayed also reports through foe whether the beast belongs to the other side.
            if (k != null) a.sprayed = SwingApexBeasts.Sprayed(k, out a.foe);
            return a;
        }

        /// <summary>
        /// Each call stamps the time, so the first killing is softened if he braked, and any
        /// killing within PatternSeconds of the last is charged at full intent.
        /// </summary>
        static float CarIntent()
        {
            float now = Time.time;
            bool pattern = now - _lastCarAt < PatternSeconds;
            _lastCarAt = now;
            return !pattern && SwingDriver.HeBraked ? IBraked : 1f;   // THE CAR's intent, not the driver's
        }

        /// <summary>
        /// Builds the label used in log and toast lines, checked in order: sprayed, kept, charging,
        /// loose, else the bare name.
        /// </summary>
        static string Desc(Beast a)
        {
            if (a.sprayed && a.foe && a.name != null && a.name.StartsWith("man's "))
                return "the " + a.name;
            if (a.sprayed) return (a.foe ? SwingStoryApex.Running ? "the man's " : "the villain's " : "his own ") + a.name;
            if (a.kept) return (a.zoo ? "zoo " : "caged ") + a.name;
            if (a.going) return "charging " + a.name;
            if (a.loose || (a.predator && !a.wild)) return "loose " + a.name;
            return a.name;
        }

        /// <summary>
        /// Strips a leading a, an or the with its space; null or empty gives "animal".
        /// </summary>
        static string Bare(string what)
        {
            if (string.IsNullOrEmpty(what)) return "animal";
            if (what.StartsWith("a ")) return what.Substring(2);
            if (what.StartsWith("an ")) return what.Substring(3);
            if (what.StartsWith("the ")) return what.Substring(4);
            return what;
        }

        static bool Has(string s, string part) => s != null && s.IndexOf(part, System.StringComparison.OrdinalIgnoreCase) >= 0;

        static void Unpaid(string deed, string desc, string why)
        {
            Debug.LogFormat(LogType.Log, LogOption.NoStacktrace, null, "{0}",
                $"[SWING] animal meter · animal {deed} ({desc}): nothing, {why}");
        }

        /// <summary>
        /// Runs after the first scene loads and creates the one persistent meter object unless one
        /// already exists.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (FindFirstObjectByType<SwingMorality>() != null) return;
            var go = new GameObject(nameof(SwingMorality));
            DontDestroyOnLoad(go);
            go.AddComponent<SwingMorality>();
        }

        void Awake() => useGUILayout = false;

        /// <summary>
        /// The next Load reads PlayerPrefs again, dropping unsaved in-memory changes.
        /// </summary>
        public static void Reload() { _loaded = false; _dirty = false; }

        /// <summary>
        /// Writes the values into PlayerPrefs but does not call PlayerPrefs.Save; Update and quit
        /// do that.
        /// </summary>
        public static void Flush()
        {
            if (!_loaded) return;
            Write();
            _dirty = false;
        }

        const string TakenKey = "SWING.morality.taken";
        const string SavedKey = "SWING.morality.saved";
        const string BridgeKey = "SWING.morality.bridge";

        static void Write()
        {
            PlayerPrefs.SetFloat(Key, Record);
            PlayerPrefs.SetInt(TakenKey, LivesTaken);
            PlayerPrefs.SetInt(SavedKey, LivesSaved);
            PlayerPrefs.SetInt(BridgeKey, TakenOnBridge);
        }

        static void Load()
        {
            if (_loaded) return;
            _loaded = true;
            // Clamped on read, so an out-of-range stored value still gives a valid record; the
            // shown bar starts at the record instead of creeping.
            Record = Mathf.Clamp(PlayerPrefs.GetFloat(Key, 0f), -1f, 1f);
            LivesTaken = PlayerPrefs.GetInt(TakenKey, 0);
            LivesSaved = PlayerPrefs.GetInt(SavedKey, 0);
            TakenOnBridge = PlayerPrefs.GetInt(BridgeKey, 0);
            _shown = Record;
        }

        /// What one body's harm costs, given who it is.
        static float F(Who w)
        {
            // Crook, Bodyguard and Cop all fall to the default and share FCop.
            switch (w)
            {
                case Who.Animal:     return FAnimal;
                case Who.Helpless:   return FHelpless;
                case Who.Fighting:   return FFighting;
                case Who.Defenceless:return FDefenceless;
                default:             return FCop;
            }
        }

        public static bool OfficerLook(SwingArmyBodies.Look l)
            => l == SwingArmyBodies.Look.Cop || l == SwingArmyBodies.Look.Swat
               || l == SwingArmyBodies.Look.Guard || l == SwingArmyBodies.Look.Detective;

        public static bool Officer(SwingOpponent o) => o != null && ClassOf(o) == Who.Cop;

        public static string Deed(Who who, bool killed)
            => who == Who.Cop ? (killed ? "officer killed" : "officer hurt")
                              : (killed ? "ally killed"   : "ally hurt");

        public static Who ClassOf(SwingOpponent o)
        {
            // Checked in order, first match wins. A null opponent counts as a cop. Army men with
            // an officer look are cops, allies are defenceless, soldiers and those with no look
            // are fighting; other army men go on to the tests below.
            if (o == null || o.faction == "cop") return Who.Cop;

            if (o.armyMan)
            {
                if (!SwingJobHands.LookOf(o, out var look)) return Who.Fighting;
                if (OfficerLook(look)) return Who.Cop;
                if (o.armyAlly)        return Who.Defenceless;
                if (look == SwingArmyBodies.Look.Soldier) return Who.Fighting;
            }

            // Fleeing or returning targets, bodies ragdolled for at least DownGrace seconds, and
            // held bodies not standing are helpless.
            if (o.tac == "flee" || o.returning) return Who.Helpless;

            if (o.state == "ragdoll" && o.ragT >= DownGrace) return Who.Helpless;

            if (o.state != "stand" && SwingCombatWeb.HeldCountFor(o) > 0) return Who.Helpless;

            return Who.Fighting;
        }

        /// <summary>
        /// Offline, the record change is -H% × d × (1 - victim factor) × intent, damped by up to
        /// 60% when the record is already villainous. Example: killing a defenceless person (d = 1,
        /// f = 0) at record 0 gives -0.15; at record -0.5 it gives -0.105.
        /// </summary>
        public static void Harm(Who who, float d, string why, Vector3 at, bool notALife = false, bool moment = false, bool noStars = false)
        {
            if (d <= 0f) return;
            if (SwingAnimalLab.Quiet) return;
            if (who == Who.Animal && SwingNet.InRoom) return;

            Load();

            // d of 1 or more is a death unless the caller says it is not a life.
            bool lethal = d >= 1f && !notALife;
            int witnessCount = -1;
            // delta is the crime weight for the room's step and for wanted heat: 0.8 for killing a
            // cop, 0.2 for hurting one, d for the defenceless, 0 for all others.
            float delta = who == Who.Cop ? (lethal ? 0.8f : 0.2f)
                        : who == Who.Defenceless ? d
                        : 0f;

            if (SwingNet.InRoom)
            {
                // In a network room the step is 15% of delta, damped the same way; a lethal blow
                // on anyone else gives a small hero step, damped when already heroic.
                if (delta > 0f) Move(-delta * 0.15f * (1f - 0.6f * Mathf.Max(0f, -Record)), why, moment: moment || (who == Who.Defenceless && lethal));
                else if (lethal) Move(0.04f * (1f - 0.6f * Mathf.Max(0f, Record)), "crook taken down");
            }
            else
            {
                var f = F(who);

                float intent = AtTheWheel && lethal ? CarIntent() : 1f;

                var g = -H * 0.01f * d * (1f - f) * intent * (1f - 0.6f * Mathf.Max(0f, -Record));
                if (g != 0f)
                    Move(g, why, moment: moment || (who == Who.Defenceless && lethal));

                // Only defenceless, cop and animal harm that moved the record is witnessed;
                // witnesses turn it into xp and the deadly toast.
                if (g != 0f && (who == Who.Defenceless || who == Who.Cop || who == Who.Animal))
                {
                    witnessCount = SwingWitness.Count(at);
                    // Witnesses are capped at NameFull for the share, so more than three earn no
                    // more.
                    int named = Mathf.RoundToInt(NameK * Mathf.Abs(g) * 100f * Mathf.Clamp01(witnessCount / NameFull));
                    if (named > 0) SwingGoals.Xp(named);
                    if (lethal && Showing && !string.IsNullOrEmpty(why))
                        SwingToast.Say("VILLAIN  ·  " + why + "  ·  "
                            + (witnessCount > 0 ? $"+{named} {SwingGoals.NameWord}, "
                                                + (witnessCount >= 6 ? "THEY ALL" : witnessCount == 1 ? "SOMEONE" : witnessCount.ToString())
                                                + " SAW IT" : "NOBODY SAW THAT"), SwingToast.Rank.State, 3f, "moral", false);
                    Debug.Log($"[SWING] name · {witnessCount} saw it, +{named}");
                }

                // Only deaths of the defenceless and cops count as lives taken, with a separate
                // count when the dam is built and the spot is on its bridge.
                if (lethal && (who == Who.Defenceless || who == Who.Cop))
                {
                    LivesTaken++;
                    if (SwingDam.Built && SwingDam.OnBridge(at.x * 6.76f, at.z * 6.76f)) TakenOnBridge++;
                    _dirty = true;
                }

                Say($"d {d:0.##} f {f:0.##} i {intent:0.##}", g, why);
            }

            // Animals only shift the music; they never raise wanted stars.
            if (who == Who.Animal) { SwingMusic.Evil(d, at); return; }
            if (delta <= 0f) return;

            SwingMusic.Evil(delta, at);
            if (noStars) { Debug.Log("[SWING] wanted · " + why + ": one of the villain's job's own police, no stars (the job's police are the heat)"); return; }
            // With no witness check (in a room, or when the record did not move) or for cops it is
            // a crime; otherwise it is reported only if someone saw it, and an unseen act raises
            // no stars.
            if (who == Who.Cop || witnessCount < 0) SwingWanted.Crime(delta, why, at);
            else if (witnessCount > 0) SwingWanted.Reported(delta, why, at);
        }

        /// For helping a civilian.
        public static void Help(float r, string why, bool moment = false)
        {
            if (r <= 0f) return;
            if (SwingAnimalLab.Quiet) return;

            Load();

            // Example: r = 1 at record 0 gives +0.1; at record 0.5 it gives 0.1 × 0.7 = 0.07, so
            // heroes gain more slowly.
            float d = (SwingNet.InRoom
                       ? 10f
                       : G) * 0.01f * r
                      * (1f - 0.6f * Mathf.Max(0f, Record));

            Move(d, why, moment: moment);

            // Lives saved are counted and logged only outside a network room.
            if (SwingNet.InRoom) return;
            LivesSaved++;
            _dirty = true;
            Say($"r {r:0.##}", d, why);
        }

        static void Say(string terms, float dm, string why)
        {
            Debug.LogFormat(LogType.Log, LogOption.NoStacktrace, null, "{0}",
                $"[SWING] record · {terms} → {dm * 100f:+0.0;-0.0;0.0}, now {Record * 100f:+0.0;-0.0;0.0} · {why}");
        }

        /// A change applied from outside: moves it and says why, nothing else.
        public static void Nudge(float d, string why) { Load(); Move(d, why); }

        // --- THE CHOICES THE STORY ASKS, and the price of changing one's mind. -----------------

        public static float ChoiceSmall = 10f;
        public static float ChoiceStep = 20f;
        public static float ChoiceBig = 35f;
        public static float OpeningLean = 10f;

        /// <summary>
        /// Each story site keeps in PlayerPrefs the signed amount its last answer moved the record,
        /// so a changed answer can be undone.
        /// </summary>
        const string PaidAt = "swing.story.paid.";
        static float Paid(string site)
            => site != null ? PlayerPrefs.GetFloat(PaidAt + site, 0f) : 0f;

        /// <summary>
        /// A null site records nothing, so such choices cannot be retracted later.
        /// </summary>
        static void Book(string site, float d)
        { if (site == null) return; PlayerPrefs.SetFloat(PaidAt + site, d); _dirty = true; }

        /// Give back what the last answer took, and nothing else.
        public static void Retract(string site, bool quiet = false)
        {
            Load();
            // Amounts under 1e-5 are treated as nothing to give back.
            float had = Paid(site);
            if (Mathf.Abs(had) < 1e-5f) return;
            // Moving by minus the stored amount and then booking 0 means a second retract at the
            // same site does nothing.
            float before = Record; Move(-had, "took back an answer", quiet: quiet, moment: !quiet); Book(site, 0f);
            Debug.Log($"[SWING] record · the {site}'s last answer taken back · {(Record - before) * 100f:+0;-0} → now {Record * 100f:0}");
        }

        public enum Weight { Small, Step, Big }

        public static void Choice(bool good, Weight w, string why, string site = null)
        {
            Load();
            float before = Record;
            // Minus the answer being retaken, so re-choosing re-does rather than adds.
            float b = Mathf.Clamp(Record - Paid(site), -1f, 1f);
            // Example: first answer good and Big from 0 goes to 0.35 and books 0.35; changing it
            // to bad gives base 0, target -0.35, a move of -0.7, and books -0.35.
            float step = (w == Weight.Big ? ChoiceBig : w == Weight.Step ? ChoiceStep : ChoiceSmall) * 0.01f;
            float t = Mathf.Clamp(b + (good ? step : -step), -1f, 1f);
            // A choice that crosses a side boundary moves quietly with no pop and no flash.
            bool crosses = SwingStoryAsk.Crosses(before, t);
            Move(t - Record, why, big: true, quiet: crosses, moment: true);
            // Books what this answer moved from the base, not the clamped change from the old
            // record.
            Book(site, t - b);
            // Sets up DrawFlash to sweep the big meter from the old value to the new one.
            if (!crosses) { _flashFrom = before; _flashTo = Record; _flashAt = Time.unscaledTime; }
            Debug.Log($"[SWING] record · story choice ({w}): {why} · {(Record - before) * 100f:+0;-0} → now {Record * 100f:0}");
            SwingStoryAsk.ChoiceMade(before);
        }

        public static void Pledge(bool shark, string why, string site = null, bool quiet = false)
        {
            Load();
            float before = Record;
            float b = Mathf.Clamp(Record - Paid(site), -1f, 1f);
            // Pledging goes a Big step from the base and at least 5 points past Side: with the
            // defaults, from base 0.1 to the Shark Man gives min(-0.25, -0.45) = -0.45; from 0.3
            // to the colonel gives 0.65.
            float side = (SideAt + 5f) * 0.01f;
            float step = ChoiceBig * 0.01f;
            float t = Mathf.Clamp(shark ? Mathf.Min(b - step, -side) : Mathf.Max(b + step, side), -1f, 1f);
            bool crosses = !quiet && SwingStoryAsk.Crosses(before, t);
            Move(t - Record, why, big: true, quiet: crosses || quiet, moment: !quiet);
            Book(site, t - b);
            if (!crosses && !quiet) { _flashFrom = before; _flashTo = Record; _flashAt = Time.unscaledTime; }
            Debug.Log($"[SWING] record · pledge to {(shark ? "the Shark Man" : "the colonel")}: {why}{(quiet ? " (the map's row, quietly)" : "")} · {(Record - before) * 100f:+0;-0} → now {Record * 100f:0}");
            if (!quiet) SwingStoryAsk.ChoiceMade(before);
        }

        /// <summary>
        /// Loads first, unlike Record, so callers reading before any change still see the saved
        /// value.
        /// </summary>
        public static float RecordNow { get { Load(); return Record; } }

        public static void Lean(bool hero)
        {
            Load();
            float l = OpeningLean * 0.01f;
            // Brings the record to at least 0.1 on the chosen side, and leaves it alone if it is
            // already further that way.
            float t = hero ? Mathf.Max(Record, l) : Mathf.Min(Record, -l);
            float before = Record;
            if (Mathf.Approximately(t, Record)) return;
            Move(t - Record, hero ? "the hero, he says" : "the villain, he says", quiet: true, moment: false);
            Debug.Log($"[SWING] record · the opening's pick: {(hero ? "the hero" : "the villain")} · {(Record - before) * 100f:+0;-0} → now {Record * 100f:0}");
        }

        // --- THE METER REALLY MOVED: say so. --------------------------------------------------
        static int _popDir, _accDir;
        /// <summary>
        /// State for the pop badge: the current direction and time, and the same-direction total
        /// gathered within PopRun seconds.
        /// </summary>
        static float _popAt = -9f, _popLast = -9f, _acc, _accLast = -9f;
        public static float PopRun = 1.5f;
        public static float PopHold = 1.2f;

        public static float StreetSting = 4f;
        static float _stingAt = -99f;

        /// <summary>
        /// Story moments pop at once with the big sting; street moves pop only in the street, once
        /// same-direction moves add up to 0.01, with their sting at most every StreetSting seconds.
        /// </summary>
        static void Pop(float d, bool moment)
        {
            if (Mathf.Abs(d) < 1e-6f) return;
            if (!moment && !SwingSides.InStreet) return;
            int dir = d > 0f ? 1 : -1;
            float now = Time.unscaledTime;
            // A change of direction or a gap longer than PopRun restarts the total.
            if (dir != _accDir || now - _accLast > PopRun) _acc = 0f;
            _accDir = dir; _accLast = now;
            _acc += Mathf.Abs(d);
            if (!moment && _acc < 0.01f) return;
            _acc = 0f;
            _popDir = dir; _popAt = _popLast = now;
            if (moment) SwingSfx.Ui(Sting(dir, true));
            else if (now - _stingAt >= StreetSting)
            {
                _stingAt = now;
                SwingSfx.Ui(Sting(dir, false));
            }
        }

        static string Sting(int dir, bool big)
            => dir <= 0 ? (big ? "meter_villain_big" : "meter_villain")
                        : (big ? "meter_hero_big" : "meter_hero");

        static void DrawPop(Vector2 at, float h, float alpha)
        {
            float now = Time.unscaledTime;
            float hot = now - _popLast, age = now - _popAt;
            // The badge stays for PopHold seconds after the last pop, then fades out over 0.3 s.
            if (_popDir == 0 || hot > PopHold + 0.3f) return;
            float a = alpha * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((hot - PopHold) / 0.3f)));
            if (a <= 0.003f) return;
            // Scale grows from half to full in 0.12 s, with a sine bump of up to 12% over the
            // first 0.24 s.
            float s = Mathf.Lerp(0.5f, 1f, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / 0.12f)))
                    + 0.12f * Mathf.Sin(Mathf.PI * Mathf.Clamp01(age / 0.24f));
            float k = SwingUI.K;
            float pad = Mathf.Round(10f * k), gap = Mathf.Round(4f * k);
            float emSz = Mathf.Round(h * 0.78f), laneW = Mathf.Round(h * 0.42f);
            var r = SwingBox.Snap(new Rect(at.x, at.y - h * 0.5f, pad + emSz + gap + laneW + pad, h));
            SwingBox.Draw(r, a, false);
            Color c = SwingBox.A(_popDir > 0 ? SwingUI.HeroC : SwingUI.VillainC, a);
            float cy = r.center.y;

            float icx = r.x + pad + emSz * 0.5f, lx = r.x + pad + emSz + gap + laneW * 0.5f;
            float iSz = emSz * s, lnSz = laneW * s;
            SwingInk.Tex(new Rect(icx - iSz * 0.5f, cy - iSz * 0.5f, iSz, iSz), SwingInk.Mask(emSz), c);
            SwingInk.Tex(new Rect(lx - lnSz * 0.5f, cy - lnSz * 0.5f, lnSz, lnSz), SwingInk.Chevron(laneW, _popDir > 0), c);
        }

        static float _flashAt = -1f;
        static float _flashFrom, _flashTo;
        const float FlashFor = 3.4f;

        static void DrawFlash()
        {
            float age = Time.unscaledTime - _flashAt;
            // Past FlashFor the flash is switched off; OnGUI then uses its normal depth and draws
            // the pop badge beside the row again.
            if (age > FlashFor) { _flashAt = -1f; return; }
            float a = Mathf.Clamp01(age / 0.3f) * Mathf.Clamp01((FlashFor - age) / 0.5f);
            // The meter holds the old value for 0.45 s, then eases to the new one by 1.45 s; fade
            // in takes 0.3 s and fade out the last 0.5 s.
            float rf = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.45f, 1.45f, age));
            bool sweeping = rf > 0f && rf < 1f;
            var c = new Vector2(Screen.width * 0.5f, Screen.height * 0.2f);
            PaintBig(c, Mathf.Lerp(_flashFrom, _flashTo, rf), s: 1.5f, moving: sweeping, alpha: a);
            float k15 = SwingUI.K * 1.5f, glyphW = Mathf.Ceil(463f * k15);
            DrawPop(new Vector2(c.x + glyphW * 0.5f + Mathf.Round(8f * SwingUI.K), c.y), Mathf.Round(64f * k15 * 0.8f), a);
        }

        static float _lastAt = -99f;

        /// <summary>
        /// The pop receives the change actually applied after clamping, so a push past ±1 makes no
        /// pop; the toast side follows the sign of the requested d.
        /// </summary>
        static void Move(float d, string why, bool big = false, bool quiet = false, bool moment = false)
        {
            float before = Record;
            Record = Mathf.Clamp(Record + d, -1f, 1f);

            if (!quiet) Pop(Record - before, moment);
            _lastAt = Time.unscaledTime;
            _dirty = true;
            if (Showing && !string.IsNullOrEmpty(why))
                SwingToast.Say((d < 0f ? "VILLAIN  ·  " : "HERO  ·  ") + why, SwingToast.Rank.State, 3f, "moral", false);
        }

        public static string Standing => StandingOf(Record);

        /// <summary>
        /// Example with Side 0.4: 0.5 is GUARDIAN, 0.3 VIGILANTE, -0.12 UNKNOWN, -0.3 ROGUE, -0.6
        /// MENACE.
        /// </summary>
        public static string StandingOf(float r)
        {
            if (r > 0.75f) return "HERO";
            if (r > Side) return "GUARDIAN";
            if (r > 0.12f) return "VIGILANTE";
            if (r >= -0.12f) return "UNKNOWN";
            if (r >= -Side) return "ROGUE";
            if (r >= -0.75f) return "MENACE";
            return "VILLAIN";
        }

        /// Set the record directly. Not the step arithmetic.
        public static void SetRecord(float r)
        {
            Load();
            r = Mathf.Clamp(r, -1f, 1f);
            if (Mathf.Approximately(r, Record)) return;
            // Sets the shown value too, so the bar jumps instead of creeping, and tells the story
            // it changed sides.
            Record = r; _shown = r; _dirty = true;
            SwingStoryAsk.SideIsNow("set by hand");
        }

        public static float Below { get; private set; }

        public static bool Shown = true;

        /// <summary>
        /// Part is whether the HUD may carry the meter at all; Showing also needs play to be on.
        /// </summary>
        static bool Part => !SwingHomeScreen.HudSuppressed && !SwingCharacterEditor.Active && !SwingStoryGuide.HidesMeter;

        static bool Showing => Part && SwingHud.Play;

        float _saveAt;

        void Update()
        {
            Load();

            // Below is where other HUD elements may start: zero when hidden, under the line row
            // when the compass or wanted stars are up, else just under the meter row.
            Below = !Part ? 0f
                : SwingCompass.Stands || SwingWanted.Stars > 0
                      ? SwingHud.LineRow.yMax
                      : SwingHud.MeterRow.yMax + Mathf.Round(6f * SwingUI.K);

            // The bar moves at 0.35 per second, so a swing from -1 to +1 takes about 5.7 s.
            _shown = Mathf.MoveTowards(_shown, Record, Time.unscaledDeltaTime * 0.35f);
            // Saves at most once every two seconds however often the record changes.
            if (_dirty && Time.unscaledTime > _saveAt)
            { _saveAt = Time.unscaledTime + 2f; _dirty = false; Write(); PlayerPrefs.Save(); }
        }

        /// <summary>
        /// Writes only if something was loaded, so a record that was never read does not overwrite
        /// the saved one.
        /// </summary>
        void OnApplicationQuit() { if (_loaded) { Write(); PlayerPrefs.Save(); } }

        /// The big meter with its standing underneath; returns the bottom of what it drew.
        public static float PaintBig(Vector2 centre, float value, float s, bool moving, float alpha, float lit = 0f)
        {
            // Returns the centre unchanged when nearly invisible; otherwise the bottom of the
            // standing line under the box.
            if (alpha <= 0.003f) return centre.y;
            float k = SwingUI.K * s;
            float pad = 26f * k, cap = 18f * k, gap = 7.5f * k, barW = 360f * k, barH = 18f * k, h = 64f * k;
            float w = Mathf.Ceil(pad * 2f + cap * 2f + gap * 2f + barW);
            var r = SwingBox.Snap(new Rect(centre.x - w * 0.5f, centre.y - h * 0.5f, w, h));
            SwingBox.Draw(r, alpha, false);
            float x = r.x + pad, cy = r.center.y;
            // A positive lit grows and whitens the hero cap by up to 40%, a negative one the
            // villain cap.
            float villainLit = Mathf.Clamp01(-lit), heroLit = Mathf.Clamp01(lit);
            SwingBox.Square(new Vector2(x + cap * 0.5f, cy), Mathf.Round(cap * (1f + 0.4f * villainLit)),
                            Color.Lerp(SwingUI.VillainC, SwingUI.White, 0.4f * villainLit), alpha, false);
            float barX = x + (cap + gap);
            SwingMeter.Centre(new Rect(barX, cy - barH * 0.5f, barW, barH), value, SwingUI.VillainC, SwingUI.HeroC,
                              moving ? SwingUI.Paper : SwingUI.White, alpha, s);
            SwingBox.Square(new Vector2(barX + (barW + gap) + cap * 0.5f, cy), Mathf.Round(cap * (1f + 0.4f * heroLit)),
                            Color.Lerp(SwingUI.HeroC, SwingUI.White, 0.4f * heroLit), alpha, false);
            Color ink = value > 0.12f ? SwingUI.HeroC : value < -0.12f ? SwingUI.VillainC : SwingUI.White;
            float lineH = 44f * SwingUI.K;
            SwingType.Caps(new Rect(0f, r.yMax + 6f * SwingUI.K, Screen.width, lineH), StandingOf(value), 45f, SwingBox.A(ink, alpha), TextAnchor.MiddleCenter);
            return r.yMax + lineH;
        }

        void OnGUI()
        {
            // While the flash is running the meter draws above other GUI; otherwise it sits
            // behind.
            GUI.depth = _flashAt >= 0f ? -62 : 40;
            if (!SwingPauseMenu.Up && _flashAt >= 0f && Event.current.type == EventType.Repaint) DrawFlash();
            if (SwingPauseMenu.Up) return;
            if (Event.current.type != EventType.Repaint || !Showing) return;

            float k = SwingUI.K;
            float since = Time.unscaledTime - _lastAt;
            string word = Standing;
            Color ink = Record > 0.12f ? SwingUI.HeroC : Record < -0.12f ? SwingUI.VillainC : SwingUI.White;
            float pad = 26f * k, cap = 18f * k, gap = 7.5f * k, barW = 360f * k, barH = 18f * k, wordGap = 21f * k;
            float wordW = SwingType.CapsWidth(word, 36f);
            Rect row = SwingHud.MeterRow;
            float w = Mathf.Ceil(pad * 2f + cap * 2f + gap * 2f + barW + wordGap + wordW);
            // When the row is too narrow the bar gives up the overflow, but never narrower than
            // 120 scaled units.
            if (w > row.width)
            {
                float cut = Mathf.Min(w - row.width, barW - 120f * k);
                barW -= cut;
                w -= cut;
            }
            var r = SwingBox.Snap(new Rect(row.center.x - w * 0.5f, row.y, w, row.height));
            // Nothing is drawn when another element holds the row; hiding the meter with Shown
            // still leaves the pop badge.
            if (!SwingHud.RowFree(r)) return;
            if (_flashAt < 0f) DrawPop(new Vector2(r.xMax + Mathf.Round(6f * k), r.center.y), r.height, 1f);
            if (!Shown) return;

            SwingBox.Draw(r, 1f, false);
            float x = r.x + pad, cy = r.center.y;
            SwingBox.Square(new Vector2(x + cap * 0.5f, cy), cap, SwingUI.VillainC, 1f, false);
            x += cap + gap;
            var bar = new Rect(x, cy - barH * 0.5f, barW, barH);
            // While the music's fallen level is above 0.05, the villain half of the bar is
            // outlined.
            if (SwingMusic.Fallen > 0.05f)
            {
                float o = Mathf.Round(4f * k);
                SwingBox.Rule(Rect.MinMaxRect(bar.x - o, bar.y - o, bar.center.x - o, bar.yMax + o), SwingUI.VillainC, 2f * k);
            }
            // The bar shows the lagging value, with its marker highlighted for DownGrace seconds
            // after the last change.
            SwingMeter.Centre(bar, _shown, SwingUI.VillainC, SwingUI.HeroC, since < DownGrace ? SwingUI.Paper : SwingUI.White, 1f, 1f);
            x += barW + gap;
            SwingBox.Square(new Vector2(x + cap * 0.5f, cy), cap, SwingUI.HeroC, 1f, false);
            x += cap + wordGap;
            SwingType.Caps(new Rect(x, r.y, wordW + 4f, r.height), word, 36f, ink, TextAnchor.MiddleLeft);
        }
    }
}
