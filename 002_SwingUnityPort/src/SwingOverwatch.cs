using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The sniper lesson's place in the city: its nest on the tallest big roof, the ring at the
    /// nest where it is started (which owns the Y button while he stands in it) and the best
    /// score kept in the save.
    /// </summary>
    public static class SwingOverwatch
    {
        private const float U = 6.76f;
        /// <summary>A roof must be at least this wide and deep, in metres.</summary>
        private const float RoofMetres = 26f;
        /// <summary>The start ring's radius, in metres.</summary>
        private const float Ring = 4f;
        private const string BestKey = "swing.overwatch.lesson.best";

        private static Vector3? _nest;
        private static int _boxesRead = -1;
        private static SwingPlayerMotor _him;

        /// <summary>Whether a lesson is being run.</summary>
        public static bool Running { get; private set; }

        /// <summary>The nest, in metres: the middle of the tallest big roof. Null with no such roof.</summary>
        public static Vector3? Nest
        {
            get
            {
                IReadOnlyList<SwingCityBoxes.Box> boxes = SwingCityBoxes.Boxes;
                int n = boxes != null ? boxes.Count : 0;
                if (n == _boxesRead) return _nest;
                // The city is read again whenever its boxes change (a new city).
                _boxesRead = n;
                _nest = null;
                float best = float.MinValue;
                for (int i = 0; i < n; i++)
                {
                    SwingCityBoxes.Box b = boxes[i];
                    if (b.floorOnly || b.baseY != 0f || b.w < RoofMetres * U || b.d < RoofMetres * U || b.top <= best) continue;
                    best = b.top;
                    _nest = new Vector3(b.x, b.top, b.z) / U;
                }
                return _nest;
            }
        }

        /// <summary>Whether he stands in the nest's start ring with no lesson on.</summary>
        public static bool AtStart
        {
            get
            {
                if (Running) return false;
                Vector3? nest = Nest;
                if (!nest.HasValue) return false;
                if (_him == null) _him = Object.FindFirstObjectByType<SwingPlayerMotor>();
                if (_him == null) return false;
                Vector3 d = _him.transform.position - nest.Value;
                return new Vector2(d.x, d.z).sqrMagnitude < Ring * Ring && Mathf.Abs(d.y) < 3f;
            }
        }

        /// <summary>The lesson owns the Y button in its start ring and while it runs.</summary>
        public static bool OwnsY => Running || AtStart;

        /// <summary>The best score from the save, for the map.</summary>
        public static string BestText
        {
            get
            {
                int best = PlayerPrefs.GetInt(BestKey, 0);
                return best > 0 ? "best " + best : "not run yet";
            }
        }
    }
}
