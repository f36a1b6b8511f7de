/*
 * Streams street props around the player and lets traffic knock them about. Each frame it sets the
 * street-prop night level and streams props around a focus point near the player. Every half
 * second it sends fallen props to Fell and puts far props to sleep or wakes near ones. It then
 * estimates each car's velocity from where the car was on the last frame and knocks any prop
 * inside the car's footprint. The per-car positions in _last are kept between frames, so Forget
 * should be called for a car that is gone; Ensure makes the single driver on first use.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    /// Streams street props around the player, puts far props to sleep, recovers fallen
    /// ones, and lets traffic knock props about.
    public sealed class SwingStreetPropsDriver : MonoBehaviour
    {
        /// <summary>
        /// Car kind sizes are divided by U before the footprint test against props.
        /// </summary>
        private const float U = 6.76f;
        /// <summary>
        /// Set only by Ensure, which creates at most one driver while this one exists.
        /// </summary>
        private static SwingStreetPropsDriver _instance;

        /// Each car's position last frame, to get its speed.
        private readonly Dictionary<SwingTraffic.Car, Vector3> _last =
            new Dictionary<SwingTraffic.Car, Vector3>();

        /// Scratch copies of the live props and their positions, grown to a power of two
        /// and never shrunk.
        private SwingStreetProp[] _pp = new SwingStreetProp[256];
        /// <summary>
        /// Parallel to _pp: _pw[k] is where _pp[k] stood when this frame's snapshot was taken.
        /// </summary>
        private Vector3[] _pw = new Vector3[256];

        /// <summary>
        /// Time the next half-second scan is due; it starts at zero, so the first frame runs a
        /// scan.
        /// </summary>
        private float _nextFar;
        private Transform _player;

        /// Joins the street the first time anything calls in.
        public static void Ensure()
        {
            // A destroyed driver compares equal to null in Unity, so a new one would be made here.
            if (_instance != null) return;
            GameObject go = new GameObject("SwingStreetProps");
            _instance = go.AddComponent<SwingStreetPropsDriver>();
        }

        /// A car that can't exist any more.
        public static void Forget(SwingTraffic.Car c)
        {
            // After this, a car that turns up again only records its position on its first frame
            // and is not tested against props.
            if (_instance != null && c != null) _instance._last.Remove(c);
        }

        private void Update()
        {
            SwingStreetProps.PullNight(SwingTimeOfDay.LampNight * SwingJobPowerGrid.LitShare);
            // The player search is costly, so between scans it runs only on every 16th frame.
            if (_player == null && (Time.frameCount & 15) == 0){
                SwingPlayerMotor found = FindFirstObjectByType<SwingPlayerMotor>();
                if (found != null) _player = found.transform;
            }
            if (_player != null) SwingStreetProps.Stream(SwingDetailFocus.Near(_player.position));

            // The fall-out and distance scan runs every half second.
            if (Time.time >= _nextFar)
            {
                // Scheduled from now rather than from the last due time, so a long stall gives one
                // scan, not a burst.
                _nextFar = Time.time + 0.5f;
                if (_player == null)
                {
                    // The scan searches too, so it can find the player on frames that are not a
                    // multiple of 16.
                    SwingPlayerMotor found = FindFirstObjectByType<SwingPlayerMotor>();
                    if (found != null) _player = found.transform;
                }
                if (_player != null)
                {
                    Vector3 player = _player.position;
                    // Backwards, so a prop that leaves the list mid-walk skips nothing.
                    // Far props sleep, near ones wake, with a gap between the two thresholds.
                    for (int i = SwingStreetProp.All.Count - 1; i >= 0; i--)
                    {
                        SwingStreetProp prop = SwingStreetProp.All[i];
                        if (prop == null) continue;
                        Vector3 p = prop.transform.position;
                        // A prop below -200 goes to Fell and skips the distance test.
                        if (p.y < -200f) prop.Fell();
                        else
                        {
                            float d2 = (p - player).sqrMagnitude;
                            // 8100 is 90 squared and 6400 is 80 squared, so a prop between 80 and
                            // 90 keeps its state and doesn't flip on every scan at the border.
                            if (d2 > 8100f) prop.FarSleep(true);
                            else if (d2 < 6400f) prop.FarSleep(false);
                        }
                    }
                    // Roof props that fell out of the world.
                    for (int i = SwingStreetProp.Roofs.Count - 1; i >= 0; i--)
                    {
                        SwingStreetProp r = SwingStreetProp.Roofs[i];
                        // Roof props get only the fall check, never the sleep test.
                        if (r != null && r.transform.position.y < -200f) r.Fell();
                    }
                }
            }

            SwingTraffic traffic = SwingTraffic.Instance;
            if (traffic == null || SwingStreetProp.All.Count == 0) return;
            // Floored so the velocity division never divides by zero.
            float dt = Mathf.Max(0.001f, Time.deltaTime);

            IReadOnlyList<SwingTraffic.Car> cars = traffic.Cars;
            List<SwingStreetProp> all = SwingStreetProp.All;
            if (_pp.Length < all.Count)
            {
                // For example, 300 props grow both arrays to 512; old contents are dropped and
                // refilled below.
                int grow = Mathf.NextPowerOfTwo(all.Count);
                _pp = new SwingStreetProp[grow]; _pw = new Vector3[grow];
            }
            // Newest first.
            int n = 0;
            // Props without a body are skipped; n counts the valid entries, and slots past n hold
            // stale entries from earlier frames.
            for (int i = all.Count - 1; i >= 0; i--)
            {
                SwingStreetProp prop = all[i];
                if (prop == null || prop.body == null) continue;
                _pp[n] = prop; _pw[n] = prop.transform.position; n++;
            }
            for (int ci = 0; ci < cars.Count; ci++)
            {
                SwingTraffic.Car c = cars[ci];
                if (c == null || c.root == null) continue;
                Vector3 pos = c.root.position;
                // The first time a car is seen, its position is only recorded, since there is no
                // earlier one to measure against.
                if (!_last.TryGetValue(c, out Vector3 before)) { _last[c] = pos; continue; }
                _last[c] = pos;

                // Horizontal speed from this frame's move: 0.5 moved in 0.02 s gives 25.
                Vector3 vel = (pos - before) / dt; vel.y = 0f;
                float speed = vel.magnitude;
                // Speeds below 1.5 or above 80 are skipped.
                if (speed < 1.5f || speed > 80f) continue;
                Vector3 fwd = c.root.forward; fwd.y = 0f; fwd.Normalize();
                Vector3 right = Vector3.Cross(Vector3.up, fwd);
                // Half the footprint along the car's heading, padded by 0.2; reach adds 3 for a
                // cheap circle test before the box test.
                float along = c.kind.l * 0.5f / U + 0.2f;
                float width = c.kind.w * 0.5f / U + 0.1f;
                float reach = along + 3f;

                for (int k = 0; k < n; k++)
                {
                    Vector3 d = _pw[k] - pos;
                    // Only props more than 2.2 above the car's root are skipped; props below it
                    // are still tested.
                    if (d.y > 2.2f) continue;
                    d.y = 0f;
                    if (d.sqrMagnitude > reach * reach) continue;
                    SwingStreetProp prop = _pp[k];
                    if (prop == null || prop.body == null) continue;
                    // x is the offset along the heading and y the offset sideways; the box is
                    // widened by the prop's radius.
                    float x = Vector3.Dot(d, fwd), y = Vector3.Dot(d, right);
                    if (Mathf.Abs(x) > along + prop.radius) continue;
                    if (Mathf.Abs(y) > width + prop.radius) continue;
                    // A 0.3 s cooldown per prop, so one contact doesn't apply an impulse every
                    // frame.
                    if (Time.time - prop._carHitAt < 0.3f) continue;
                    prop._carHitAt = Time.time;

                    // The car's heading, lifted by 0.35 and pushed 0.4 sideways toward whichever
                    // side of the car the prop sits on.
                    Vector3 push = (vel.normalized + Vector3.up * 0.35f
                                  + right * (y >= 0f ? 0.4f : -0.4f)).normalized;
                    // Mass caps at 150 and speed at 30.
                    float impulse = Mathf.Min(prop.body.mass, 150f)
                                  * Mathf.Min(speed, 30f) * 0.8f * SwingPropForce.Car;
                    // Mass 40 at speed 20 gives 40 × 20 × 0.8 = 640 times SwingPropForce.Car; the
                    // last argument is true above speed 7.
                    prop.Knock(push * impulse, prop.transform.position + Vector3.up * 0.3f, speed > 7f);

                    // Heavy props slow other cars down; the player's car is left alone.
                    if (SwingDriver.Instance != null && SwingDriver.Instance.Car == c) continue;
                    // Only props of mass 100 or more slow the car.
                    if (prop.body.mass < 100f) continue;
                    // Mass 300 keeps 1 − 300/900 ≈ 0.67 of the car's speed; mass 900 or more stops
                    // it.
                    float thru = Mathf.Clamp01(1f - prop.body.mass / 900f);
                    c.speed *= thru;
                    c.vel *= thru;
                    // Raised to at least 0.4 and never lowered here.
                    c.struckT = Mathf.Max(c.struckT, 0.4f);
                }
            }
        }
    }
}
