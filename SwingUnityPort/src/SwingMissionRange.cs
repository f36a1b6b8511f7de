using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// A mission can name how far the player may go from its centre. Staying
    /// past that range for <see cref="Seconds"/> abandons the mission, either
    /// through the mission's own way out or through the pause menu's quit.
    /// </summary>
    public sealed class SwingMissionRange : MonoBehaviour
    {
        public const string Words = "RETURN TO THE MISSION";

        static SwingMissionRange _it;
        static string _mission;
        static string _words;
        static float _away;
        static float _radius;
        static float _t;
        static bool _warned;
        static float _saidAt = -10f;
        static Action _abandonRoad;

        /// <summary>Whether a warning is currently running for a mission that is
        /// still reporting its range.</summary>
        public static bool Warning => _warned && Time.time - _saidAt <= Gap;

        const float Gap = 0.25f;

        /// <summary>How long the player may stay out of range.</summary>
        public const float Seconds = 10f;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            if (_it != null) return;
            var go = new GameObject("SwingMissionRange");
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingMissionRange>();
        }

        /// <summary>Whole seconds left before the mission is abandoned.</summary>
        public static int Left =>
            Mathf.CeilToInt(Mathf.Max(0f, Seconds - _t));

        /// <summary>Report where this mission's player is against its own range.
        /// Call every frame while that mission is on. Returns whether this
        /// frame is past the range.</summary>
        public static bool Stay(string mission, float away, float radius, string words = null)
        {
            // Cleared on every call so only the overload that passes an action keeps one; a
            // mission must pass it each frame.
            _abandonRoad = null;
            Boot();
            // A different mission, or a report gap longer than Gap, restarts the clock, so frames
            // skipped for over a quarter second lose the count.
            if (_mission != mission || Time.time - _saidAt > Gap)
            {
                _t = 0f;
                _warned = false;
            }
            _mission = mission;
            _away = away;
            _radius = radius;
            _words = string.IsNullOrEmpty(words) ? Words : words;
            _saidAt = Time.time;
            return away > radius;
        }

        /// <summary>As <see cref="Stay(string, float, float, string)"/>, for a
        /// mission whose way out is its own action rather than the pause
        /// menu's quit.</summary>
        public static bool Stay(string mission, float away, float radius, string words, Action abandon)
        {
            var r = Stay(mission, away, radius, words);
            _abandonRoad = abandon;
            return r;
        }

        /// <summary>As <see cref="Stay(string, float, float, string)"/>, with the
        /// distance measured horizontally between the centre and the player.</summary>
        public static bool Stay(string mission, Vector3 centre, Vector3 me, float radius, string words = null)
        {
            var dx = me.x - centre.x;
            var dz = me.z - centre.z;
            return Stay(mission, Mathf.Sqrt(dx * dx + dz * dz), radius, words);
        }

        /// <summary>Disarm: clears the clock, the warning, which mission this
        /// is and its own way out.</summary>
        public static void Clear()
        {
            _t = 0f;
            _warned = false;
            _saidAt = -10f;
            _mission = null;
            _abandonRoad = null;
        }

        void Update()
        {
            // No report within Gap means no mission is reporting a range; the count resets rather
            // than carrying over.
            if (Time.time - _saidAt > Gap)
            {
                if (_warned || _t > 0f)
                {
                    _t = 0f;
                    _warned = false;
                }
                NoSite();
                return;
            }
            _noSiteFor = 0f;

            if (_away <= _radius)
            {
                if (_warned)
                    Debug.Log("[SWING] mission range · " + _mission + ": back inside ("
                              + _away.ToString("0") + " m, its range " + _radius.ToString("0") + " m): the count is cleared");
                _t = 0f;
                _warned = false;
                return;
            }

            // Returning here leaves _t as it was, so the countdown resumes from where it paused
            // instead of restarting.
            if (SwingCutscene.Playing || SwingPlayerDamage.Dead)
            {
                // A cutscene, or being down, holds the clock.
                return;
            }

            if (!_warned)
            {
                _warned = true;
                // Reset once when the warning begins, so the full ten seconds start from the first
                // frame seen out of range.
                _t = 0f;
                Debug.Log("[SWING] mission range · " + _mission + ": "
                          + _away.ToString("0") + " m off, past its range of "
                          + _radius.ToString("0") + " m: " + _words + ", " + Seconds.ToString("0") + " s");
            }

            _t += Time.deltaTime;
            SwingHud.Count("mission.range", _words, Left, SwingUI.DangerC, 11);
            if (_t < Seconds)
                return;

            if (_abandonRoad != null)
            {
                var road = _abandonRoad;
                Debug.Log("[SWING] mission range · " + _mission + ": abandoned, "
                          + _away.ToString("0") + " m off (its range " + _radius.ToString("0") + " m) for " + Seconds.ToString("0")
                          + " s: the mission's own way out");
                // Cleared before the callback so an exception from it, or a callback that reports
                // again, starts from a disarmed state.
                Clear();
                try { road(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
                return;
            }
            string banner;
            if (!SwingMissionMenu.Quit(out banner, out var source))
            {
                // No mission on offer to quit: say so rather than
                // announce an abandon that delivered nothing.
                Debug.Log("[SWING] mission range · " + _mission + ": out of range for "
                          + Seconds.ToString("0") + " s, but the pause menu has no mission on to quit: nothing done");
                Clear();
                return;
            }

            // A non-empty source skips the quit without clearing, so this branch is reached again
            // every later frame while out of range.
            if (!string.IsNullOrEmpty(source)) return;
            Debug.Log("[SWING] mission range · " + _mission + ": abandoned, "
                      + _away.ToString("0") + " m off (its range " + _radius.ToString("0") + " m) for " + Seconds.ToString("0")
                      + " s: QUIT MISSION (" + banner + ")");
            // Kept before Clear nulls the mission name, so the warning below can still name it.
            var here = _mission;
            Clear();
            try { SwingMissionMenu.DoQuit(); }
            catch (Exception e)
            {
                Debug.LogException(e);
                Debug.LogWarning("[SWING] mission range · couldn't quit " + here);
            }
        }

        static readonly HashSet<string> _noSite = new HashSet<string>();

        void NoSite()
        {
            // Uses unscaled time so the check keeps its half-second pace while the game is paused
            // or slowed.
            if (Time.unscaledTime < _noSiteNext) return;
            _noSiteNext = Time.unscaledTime + 0.5f;
            if (!SwingMissionMenu.Quit(out var banner, out _)
                || string.IsNullOrEmpty(banner)) { _noSiteFor = 0f; return; }
            _noSiteFor += 0.5f;
            // Logs only after four checks in a row, about two seconds, and at most once per banner
            // for the whole run.
            if (_noSiteFor < 2f || !_noSite.Add(banner)) return;
            // A mission is on but reports no range: say so once per banner.
            Debug.Log("[SWING] mission range · '" + banner
                      + "' names no site (none declared, or a leg he's meant to travel on): no range on it,"
                      + " never abandoned for going too far");
        }

        /// <summary>
        /// Declared static, so this state is shared by every instance and not only the one created
        /// in Boot.
        /// </summary>
        static float _noSiteFor, _noSiteNext;
    }
}
