using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Where the city's detail (people, props, traffic) gathers: around the player, or, while a
    /// film tells where its camera will be a few seconds ahead, around that shot instead.
    /// </summary>
    public static class SwingDetailFocus
    {
        const float Hold = 0.5f;     // an expected shot counts this long after its last word
        const float Ahead = 25f;     // metres down the shot's view its centre sits

        static Vector3 _at, _look;
        static float _until = -1f;

        static bool Live => Time.unscaledTime < _until;

        /// <summary>The camera will be at p looking along dir (metres).</summary>
        public static void Expect(Vector3 p, Vector3 dir)
        {
            _at = p;
            _look = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.forward;
            _until = Time.unscaledTime + Hold;
        }

        /// <summary>The point detail must be near: the expected camera, else the player.</summary>
        public static Vector3 Near(Vector3 player) => Live ? _at : player;

        /// <summary>The middle of the area to fill: down the expected shot, else the player.</summary>
        public static Vector3 Centre(Vector3 player) => Live ? _at + _look * Ahead : player;
    }
}
