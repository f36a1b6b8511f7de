/*
 * Tracks a static list of animal transforms, registered with Loose and dropped with Caught, and
 * posts a marker above the nearest of them every frame. A hidden host object is created after the
 * first scene loads; its Update measures horizontal distance from the player motor, or else from
 * the main camera, and calls Read to get a distance-sorted list. While any hunt key is set,
 * animals inside the built zoo's lands are listed too, the 600-unit cutoff is lifted and markers
 * switch to the Target kind. While any hide key is set, Read returns nothing. Each frame's marker
 * positions are kept, so Posted can tell whether a world point already has a beacon.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The execution order of 260 runs this Update after scripts with the default order of 0.
    /// </summary>
    [DefaultExecutionOrder(260)]
    public sealed class SwingLooseAnimals : MonoBehaviour
    {
        private sealed class Entry
        {
            public Transform   t;             // the animal's root
            public Kind        kind;
            /// <summary>
            /// When null, Where falls back to t.position.
            /// </summary>
            public Func<Vector3> at;          // where it is if that isn't just t.position
            public string      tag;
            /// <summary>
            /// The value -1 is both the default here and Note's default argument.
            /// </summary>
            public float       bar      = -1f;
        }

        public enum Kind { Lion, Lioness, Tiger, Bear, Wolf, Elephant, Monkey, Gibbon, Eagle, Vulture, Crocodile, Lizard, Snake, Gorilla }
        public enum Icon { Cat, Bear, Wolf, Elephant, Monkey, Bird, Reptile, Snake }

        public struct Seen
        {
            public Vector3 at;
            public Kind    kind;
            public Icon    icon;
            public string  name;
            /// <summary>
            /// Horizontal distance only: Read ignores the Y difference.
            /// </summary>
            public float   metres;
            public bool    inZoo;       // standing inside one of the BUILT zoo's lands right now
            public string  tag;
            public float   bar;
        }

        /// <summary>
        /// Both lists start with room for 24 items. _seen is reused by Update every frame, so the
        /// frame does not allocate a new list.
        /// </summary>
        private static readonly List<Entry> _all = new List<Entry>(24);
        private static readonly List<Seen> _seen = new List<Seen>(24);

        /// <summary>
        /// These are keyed sets, so calling Hunt("x", true) twice and then Hunt("x", false) once
        /// clears the key. Hunting stays on while any key remains.
        /// </summary>
        private static readonly HashSet<string> _hunts = new HashSet<string>();
        public const float HuntGrow = 1.4f;

        private static readonly HashSet<string> _hides = new HashSet<string>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh()
        {
            // Runs at subsystem registration, before any scene loads, so each play session starts
            // with empty static state even when static fields survive between sessions.
            _all.Clear(); _hunts.Clear(); _hides.Clear(); _it = null;
            _postedN = 0; _postedFrame = -1;
        }

        private static SwingLooseAnimals _it;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // Unity's boolean test is false for a destroyed host as well as for null, so a
            // destroyed host is replaced.
            if (_it) return;
            var go = new GameObject("~SwingLooseAnimals");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingLooseAnimals>();
        }

        // ---- who calls it --------------------------------------------------
        // `at` is for when the animal does NOT stand where its body is

        public static void Loose(Transform t, Kind kind, Func<Vector3> at = null)
        {
            if (!t) return;
            var found = Find(t);
            // Registering the same transform again updates the existing entry instead of adding a
            // duplicate. A null at keeps the previous position function.
            if (found != null) { found.kind = kind; if (at != null) found.at = at; return; }
            _all.Add(new Entry { t = t, kind = kind, at = at });
            Debug.Log($"[SWING] loose animals · a {Name(kind).ToLowerInvariant()} is loose ({_all.Count} now)");
        }

        public static void Caught(Transform t)
        {
            // The loop runs backwards so that RemoveAt does not skip the next entry, and it
            // removes every entry for t.
            for (int i = _all.Count - 1; i >= 0; i--)
                if (_all[i].t == t)
                {
                    var k = _all[i].kind;
                    _all.RemoveAt(i);
                    Debug.Log($"[SWING] loose animals · a {Name(k).ToLowerInvariant()} off the list ({_all.Count} left)");
                }
        }

        // A CHANGING READING — a tag and an optional bar shown with the marker
        public static void Note(Transform t, string tag, float bar = -1f)
        {
            var found = Find(t);
            if (found == null) return;
            // An empty tag is stored as null, so Update shows only the animal's name.
            found.tag = string.IsNullOrEmpty(tag) ? null : tag;
            found.bar = bar;
        }

        public static void Hunt(string who, bool on)
        {
            // Null is stored as the empty string, because the set's key may not be null.
            if (on) _hunts.Add(who ?? ""); else _hunts.Remove(who ?? "");
        }

        public static void Hide(string who, bool on)
        {
            if (on) _hides.Add(who ?? ""); else _hides.Remove(who ?? "");
        }

        public static bool Hunting => _hunts.Count > 0;

        public static float Grow => Hunting ? HuntGrow : 1f;
        /// <summary>
        /// Wave runs from 0 to 1 at 1.1 cycles per second of unscaled time. Pulse therefore swings
        /// between 0.86 and 1.0, and PulseAlpha between 0.70 and 1.0.
        /// </summary>
        public static float Pulse => Hunting ? 0.86f + 0.14f * Wave : 1f;
        public static float PulseAlpha => Hunting ? 0.70f + 0.30f * Wave : 1f;
        private static float Wave => 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * Mathf.PI * 2f * 1.1f);

        public static bool IsLooseUnder(Transform t)
        {
            // Checks t and at most four ancestors. A loose root five levels up is not found.
            for (int i = 0; i < 5 && t; i++, t = t.parent)
                if (IsLoose(t)) return true;
            return false;
        }

        public static bool Hidden => _hides.Count > 0;

        public static bool IsLoose(Transform t) => t && Find(t) != null;
        /// <summary>
        /// Prunes first, so destroyed animals are not counted.
        /// </summary>
        public static int  Count                { get { Prune(); return _all.Count; } }

        // ---- reading -------------------------------------------------------

        public static int Read(List<Seen> into, Vector3 from)
        {
            // Into is cleared even when the method returns early, so callers never see stale
            // entries.
            into.Clear();
            Prune();
            if (Hidden || _all.Count == 0) return 0;

            bool hunting = Hunting;
            for (int i = 0; i < _all.Count; i++)
            {
                var e = _all[i];
                if (!e.t.gameObject.activeInHierarchy) continue;

                var at = Where(e);
                bool inZoo = InZoo(at);
                // Animals inside the zoo are listed only while hunting.
                if (inZoo && !hunting) continue;

                float dx = at.x - from.x, dz = at.z - from.z;
                var s = new Seen
                {
                    at = at, kind = e.kind, icon = IconOf(e.kind), name = Name(e.kind),
                    metres = Mathf.Sqrt(dx * dx + dz * dz), inZoo = inZoo, tag = e.tag, bar = e.bar,
                };

                int j = into.Count;
                into.Add(s);
                // Insertion sort keeps the list ascending by metres. For example, if 30 is already
                // present and 10 arrives, the 30 shifts to index 1 and the 10 lands at index 0.
                // Equal distances keep their arrival order.
                while (j > 0 && into[j - 1].metres > s.metres) { into[j] = into[j - 1]; j--; }
                into[j] = s;
            }
            return into.Count;
        }

        // ---- the radar's red beacon ---------------------------------------
        private const float PostRange = 600f;
        private const int   MaxPosts  = 8;

        private static readonly Vector3[] _posted = new Vector3[MaxPosts];
        private static int _postedN, _postedFrame = -1;

        public static bool Posted(Vector3 world)
        {
            // Positions count only if they were posted on this frame or the frame before, because
            // Update resets them every frame.
            if (_postedFrame < Time.frameCount - 1) return false;   // nothing posted on a frame since
            for (int i = 0; i < _postedN; i++)
                if ((_posted[i] - world).sqrMagnitude < 0.25f) return true;
            return false;
        }

        public static string Name(Kind k) => k switch
        {
            Kind.Lion => "LION", Kind.Lioness => "LIONESS", Kind.Tiger => "TIGER", Kind.Bear => "BEAR",
            Kind.Wolf => "WOLF", Kind.Elephant => "ELEPHANT", Kind.Monkey => "MONKEY", Kind.Gibbon => "GIBBON",
            Kind.Eagle => "EAGLE", Kind.Vulture => "VULTURE", Kind.Crocodile => "CROCODILE",
            Kind.Lizard => "LIZARD", Kind.Gorilla => "GORILLA", _ => "SNAKE",
        };

        public static Icon IconOf(Kind k) => k switch
        {
            Kind.Lion or Kind.Lioness or Kind.Tiger => Icon.Cat,
            Kind.Bear => Icon.Bear,
            Kind.Wolf => Icon.Wolf,
            Kind.Elephant => Icon.Elephant,
            Kind.Monkey or Kind.Gibbon or Kind.Gorilla => Icon.Monkey,
            Kind.Eagle or Kind.Vulture => Icon.Bird,
            Kind.Crocodile or Kind.Lizard => Icon.Reptile,
            _ => Icon.Snake,
        };

        public static Kind Of(SwingBigCat.Kind k) => k switch
        {
            SwingBigCat.Kind.Tiger => Kind.Tiger, SwingBigCat.Kind.Lion => Kind.Lion, _ => Kind.Lioness };

        public static Color Ink => SwingUI.DangerC;

        // ---- the beacons ----------------------------------------------------

        private SwingPlayerMotor _motor;
        private float _findAt = -10f;

        private void Update()
        {
            // The reset happens before the early returns. A frame with no animals, or one spent
            // replaying, therefore leaves nothing posted.
            _postedN = 0; _postedFrame = Time.frameCount;

            if (_all.Count == 0 || SwingReplay.Replaying) return;
            // The search for the motor is throttled to once per unscaled second while none is
            // found.
            if (_motor == null && Time.unscaledTime - _findAt > 1f)
            {
                _findAt = Time.unscaledTime;
                _motor = FindFirstObjectByType<SwingPlayerMotor>();
            }
            Vector3 from;
            if (_motor != null) from = _motor.transform.position;
            else
            {
                var cam = Camera.main;
                if (cam == null) return;
                from = cam.transform.position;
            }
            int n = Read(_seen, from);
            bool hunting = Hunting;
            // At most MaxPosts (8) markers are posted per frame.
            for (int i = 0; i < n && _postedN < MaxPosts; i++)
            {
                var s = _seen[i];
                // Because the list is sorted, the first animal beyond 600 units ends the loop
                // outside a hunt.
                if (!hunting && s.metres > PostRange) break;

                var ink = Lift(s.kind);
                var at = s.at + Vector3.up * ink;

                var note = s.tag == null ? s.name : s.name + "  ·  " + s.tag;
                if (hunting) SwingMarker.Post(at, note, SwingMarker.Kind.Target, null, true, s.bar);
                else         SwingMarker.Post(at, note, SwingMarker.Kind.Danger, null, false, s.bar, true);

                // The stored point is the lifted marker position, not the animal's root, so Posted
                // must be given the same lifted point.
                _posted[_postedN++] = at;
            }
        }

        // ---- lookups --------------------------------------------------------

        private static Entry Find(Transform t)
        {
            for (int i = 0; i < _all.Count; i++) if (_all[i].t == t) return _all[i];
            return null;
        }

        private static void Prune()
        {
            // Unity's == null is also true for destroyed transforms, so this removes animals whose
            // objects were destroyed without a Caught call.
            for (int i = _all.Count - 1; i >= 0; i--) if (_all[i].t == null) _all.RemoveAt(i);
        }

        private static Vector3 Where(Entry e) => e.at != null ? e.at() : e.t.position;

        private static bool InZoo(Vector3 at) =>
            SwingZooLand.Built && SwingZooLand.KindAt(at.x, at.z) != SwingZooLand.None;

        // marker height above the animal's root
        private static float Lift(Kind k) => k switch
        {
            Kind.Elephant => 2.4f,
            Kind.Lion or Kind.Lioness or Kind.Tiger => 1.3f,
            Kind.Bear => HuntGrow,
            Kind.Wolf => 1.1f,
            Kind.Monkey or Kind.Gibbon => 0.9f,
            Kind.Gorilla => 1.5f,
            Kind.Eagle or Kind.Vulture => 0.8f,
            Kind.Crocodile => 0.9f,
            _ => 0.6f,
        };
    }
}
