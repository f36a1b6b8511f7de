/*
 * Spoken barks for the police and crew sides, and for allies, are played as SwingSfx scene sounds
 * located at a position. Every bark opens a shared quiet window that blocks the next one, so lines
 * never overlap. Tick rations ambient talk to one attempt every 2.4–4.6 s, and ally lines keep
 * their own longer gap. All timing lives in statics, and Fresh clears them at subsystem
 * registration.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public static class SwingStoryChatter
    {
        static float _next;
        static float _quietUntil;
        static string _last;
        static float _allyNext;

        static string Side(bool police)
        {
            return police ? "swat" : "crew";
        }

        /// <summary>
        /// A random entry is drawn. If it matches the last bark, and the list has more than one
        /// entry, the next entry is taken instead, wrapping at the end. _last is shared across all
        /// lists.
        /// </summary>
        static string Pick(string[] from)
        {
            var next = from[Random.Range(0, from.Length)];
            if (next == _last && from.Length > 1) next = from[(System.Array.IndexOf(from, next) + 1) % from.Length];
            _last = next;
            return next;
        }

        public static void Say(bool police, string what, Vector3 at, float scale = 1.7f)
        {
            // Any bark inside the quiet window is dropped. A played bark opens a 1.1 s window,
            // which the final step sets.
            if (Time.time < _quietUntil) return;
            SwingSfx.Scene("bark_" + Side(police) + "_" + what,
                at + Vector3.up * 1.6f, scale, 9f, cutoff: 22000f);
            _quietUntil = Time.time + 1.1f;
        }

        // -- moments -----------------------------------------------------------

        static readonly string[] SwatTalk = { "righthere", "mymark", "regroup", "moving", "cover",
            "contact", "there", "hold", "reloading" };
        static readonly string[] CrewTalk = { "righthere", "mymark", "regroup", "move", "cover",
            "thereheis", "flank", "push", "reloading", "alive", "down", "inhere" };
        static readonly string[] SwatIn = { "breach", "go", "police" };
        static readonly string[] CrewIn = { "go", "move", "inhere" };

        public static void Wave(bool police, Vector3 at)
        {
            // The quiet window is cleared first, so a wave's opening shout always plays.
            _quietUntil = 0;
            Say(police, Pick(police ? SwatIn : CrewIn), at, 2f);
        }

        public static void Spot(bool police, Vector3 at)
        {
            Say(police, police ? "there" : "thereheis", at, 1.7f);
        }

        public static void Down(bool police, Vector3 at)
        {
            // Only 55% of downed men draw a "mandown" bark.
            if (Random.value < 0.55f) Say(police, "mandown", at, 1.7f);
        }

        public static void Tick(bool police, Vector3 me, List<Vector3> men)
        {
            if (Time.time < _next || men == null || men.Count == 0) return;
            // The next attempt is scheduled even when nobody turns out to be in range.
            _next = Time.time + Random.Range(2.4f, 4.6f);

            Vector3 them = Vector3.zero;
            var best = float.MaxValue;
            var n = 0;
            foreach (var m in men)
            {
                var dd = (m - me).sqrMagnitude;
                // Men farther than 30 units are skipped, compared on squared distance.
                if (dd > 30 * 30) continue;
                // Squared distance is scaled by a random factor between 0.4 and 1.6. The nearest
                // man usually wins but not always, and the bark comes from the winner's position.
                var score = dd * Random.Range(0.4f, 1.6f);
                if (score < best) { best = score; them = m; }
                n++;
            }
            if (n == 0) return;
            Say(police, Pick(police ? SwatTalk : CrewTalk), them, 1.7f);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh()
        {
            _next = 0; _quietUntil = 0; _last = null; _allyNext = 0f;
        }

        public static bool Ally(string moment, Vector3 at, bool now = false)
        {
            var t = Time.time;
            // A now request skips the ally gap but still respects the shared quiet window. The
            // return value says whether the line played.
            if (t < _quietUntil || (!now && t < _allyNext)) return false;
            SwingSfx.Scene("bark_ally_" + moment, at + Vector3.up * 1.6f,
                1.7f, 9f, cutoff: 22000f);
            // An ally bark holds everyone quiet for 1.8 s and keeps further ally lines back for
            // 8–14 s.
            _quietUntil = t + 1.8f;
            _allyNext = t + Random.Range(8f, AllyGapMax);
            return true;
        }
        public const float AllyGapMin = 8f, AllyGapMax = 14f;

        public static void Reset() { _next = 0f; _quietUntil = 0f; _last = null; }
    }

}
