using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Answers a fall into the ocean or the pond by putting the player back
    /// on dry ground and clearing the fall, optionally after a shark attack.
    /// Boats, aircraft and parachutes keep their own reset.
    /// </summary>
    [DefaultExecutionOrder(60)]
    public sealed class SwingWaterReset : MonoBehaviour
    {
        /// <summary>
        /// Scale between source units and world units: world times U gives source. For example,
        /// world y of -2 is -13.52 source.
        /// </summary>
        private const float U = 6.76f;

        // How far inland from the coast the fallback spot is, in source units.
        private const float InsetSource = 170f;

        // How far above the pond's water level a body still counts as in it.
        private const float TriggerAboveOcean = 4f;
        private const float StandClearance = 2f;
        private const float StoodWithin = 150f;
        private const float ProbeHeightSource = 900f;

        private static SwingWaterReset _it;
        private SwingPlayerMotor _motor;
        private SwingWebSystem _webs;
        private SwingAirTricks _tricks;
        private Rigidbody _rb;

        // Where the last "back where he stood" reset put him, so a spot that
        // just failed is not chosen again right away.
        private static Vector3 _putAt;
        private static float _putTime = -999f;
        private const float FailedWithinS = 60f;
        private const float FailedWithinM = 12f;
        private static readonly float[] OpenInsets = { InsetSource, 260f, 120f, 360f, 480f, 640f };

        // Highest ground, in source units, that the open-ground fallback accepts.
        private const float OpenMax = 27.04f;

        /// <summary>
        /// Is this spot in the pond or the sea, below the water line?
        /// </summary>
        public static bool InWater(Vector3 at)
        {
            // Pond and ocean tests work in source units, so the position is scaled by U first.
            float xs = at.x * U, zs = at.z * U, ys = at.y * U;
            if (SwingCentralPark.IsInPond(xs, zs))
            {
                return ys < SwingCentralPark.PondWaterY + TriggerAboveOcean;
            }

            // The sea counts only off land and below -10 source units, about -1.48 world units.
            return !SwingOcean.IsLand(xs, zs) && ys < -10f;
        }

        /// <summary>
        /// Puts the player back ashore from the given spot: the pond's own
        /// escape if it is in the pond, else the water reset.
        /// </summary>
        public static void PutBack(Vector3 p)
        {
            // With no motor or rigidbody there is nothing to move, so the call does nothing.
            if (_it == null || !_it.Resolve())
            {
                return;
            }

            float xs = p.x * U, zs = p.z * U;
            if (SwingCentralPark.IsInPond(xs, zs))
            {
                _it.ResetFromPond(xs, zs);
                return;
            }

            _it.ResetFromWater(xs, zs);
        }

        private void Awake()
        {
            _it = this;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Spawn()
        {
            // Only one instance is created, even across scene loads. Awake keeps the latest
            // instance in _it.
            if (FindAnyObjectByType<SwingWaterReset>() != null)
            {
                return;
            }

            var host = new GameObject("~SwingWaterReset");
            DontDestroyOnLoad(host);
            host.AddComponent<SwingWaterReset>();
        }

        private bool Resolve()
        {
            if (_motor == null)
            {
                _motor = FindAnyObjectByType<SwingPlayerMotor>();
            }

            if (_motor == null)
            {
                return false;
            }

            if (_rb == null)
            {
                _rb = _motor.GetComponent<Rigidbody>();
            }

            if (_webs == null)
            {
                _webs = _motor.GetComponent<SwingWebSystem>();
            }

            if (_tricks == null)
            {
                _tricks = _motor.GetComponent<SwingAirTricks>();
            }

            // Webs and tricks are optional; only the rigidbody is required for a reset.
            return _rb != null;
        }

        private void LateUpdate()
        {
            if (!Resolve())
            {
                return;
            }

            Vector3 pos = _rb.position;
            float xs = pos.x * U, zs = pos.z * U, ys = pos.y * U;

            // Below the lowest floor, unless swimming or a giant keeps him deep.
            if (ys < -149.2f && !SwingSwim.KeepsDeep(pos) && !SwingApexGiant.MegaKeepsDeep(pos))
            {
                ResetFromWater(xs, zs);
                return;
            }

            // A shark that is holding him decides where he goes.
            if (SwingShark.Holding)
            {
                return;
            }

            if (SwingWaterRun.Holding)
            {
                // Only a sinking water run with no suit, vehicle or parachute gets the shark;
                // otherwise the water run is left alone.
                if (SwingWaterRun.Sinking && !SwingSwim.Suit && !SwingBoats.Aboard && !SwingAircraft.Piloting && !SwingParachute.Holding)
                {
                    // The callback captures this copy, so the reset uses the position where the
                    // attack began.
                    Vector3 where = pos;
                    float deckSource = SwingCentralPark.IsInPond(xs, zs)
                        ? SwingCentralPark.PondWaterY / U
                        : -14f / U + SwingOcean.HeightAt(pos.x, pos.z);
                    SwingShark.Attack(where, deckSource, () => PutBack(where));
                }

                return;
            }

            // Boats, aircraft and parachutes carry their own reset.
            if (SwingBoats.Aboard || SwingAircraft.Piloting || SwingParachute.Holding)
            {
                return;
            }

            if (SwingSwim.Keeps(pos))
            {
                return;
            }

            // The pond: its own water level.
            if (SwingCentralPark.IsInPond(xs, zs) && ys < SwingCentralPark.PondWaterY + TriggerAboveOcean)
            {
                // Attack returns false when no attack starts; the reset then runs at once.
                // Otherwise the shark's callback runs it.
                if (!SwingShark.Attack(pos, SwingCentralPark.PondWaterY / U, () => ResetFromPond(xs, zs)))
                {
                    ResetFromPond(xs, zs);
                }

                return;
            }

            // Land is checked before depth, so low ground on land never triggers a reset.
            if (SwingOcean.IsLand(xs, zs))
            {
                return;
            }

            if (ys >= -10f)
            {
                return;
            }

            if (!SwingShark.Attack(pos, -14f / U + SwingOcean.HeightAt(pos.x, pos.z), () => ResetFromWater(xs, zs)))
            {
                ResetFromWater(xs, zs);
            }
        }

        /// <summary>
        /// Back to the pond's escape spot, on the ground there.
        /// </summary>
        private void ResetFromPond(float xs, float zs)
        {
            Vector2 spot = SwingCentralPark.PondEscape(xs, zs);
            float ySource = GroundHeightAt(spot.x, spot.y) + StandClearance;
            if (_motor != null)
            {
                // The safe position is dropped before the move so the motor does not restore a
                // spot in the water.
                _motor.ForgetSafePosition();
            }

            // Velocities are zeroed right after placing him so leftover fall speed does not carry
            // into the new spot.
            _rb.position = new Vector3(spot.x / U, ySource / U, spot.y / U);
            _rb.linearVelocity = Vector3.zero;
            _rb.angularVelocity = Vector3.zero;
            if (_webs != null)
            {
                _webs.ReleaseAll();
            }

            if (_tricks != null)
            {
                _tricks.Clear();
            }

            if (_motor != null)
            {
                _motor.ClearFall();
            }

            SwingImpactFlash.Fire(1f);
        }

        /// <summary>
        /// Three preferences, in order: back to where he last stood, if that
        /// place is dry, solid and did not just fail; else a nearby shore if
        /// it is closer than the coast; else inland from the coast along his
        /// direction, on low open ground.
        /// </summary>
        private void ResetFromWater(float xs, float zs)
        {
            Vector3 stood;
            if (SwingPlayerDamage.StoodNear(new Vector3(xs / U, 0f, zs / U), StoodWithin, out stood)
                && !InWater(stood) && StillGround(stood) && !JustFailed(stood))
            {
                // Recorded before the move so that if this same spot drops him back in the sea
                // within a minute, JustFailed rejects it.
                _putAt = stood;
                _putTime = Time.time;
                PutAshore(new Vector3(stood.x, stood.y + StandClearance / U, stood.z));
                Debug.Log($"[SWING] water · back where he last stood, {stood:F1}");
                return;
            }

            float x2, z2;
            Vector2 dir = new Vector2(xs, zs);
            float radius1 = dir.magnitude;
            float coast = 0f;
            // Within a unit of the centre there is no usable direction, so the spot is the centre
            // itself and coast stays 0.
            if (radius1 < 1f)
            {
                x2 = 0f;
                z2 = 0f;
            }
            else
            {
                dir /= radius1;
                coast = CoastRadius(dir);
                // Clamped so a coast closer than the inset puts the spot at the centre rather than
                // past it on the far side.
                float inland = Mathf.Max(0f, coast - InsetSource);
                x2 = dir.x * inland;
                z2 = dir.y * inland;
            }

            Vector3 shoreFrom;
            float reachSource;
            if (SwingIslands.ShoreNear(new Vector3(xs / U, 0f, zs / U), out shoreFrom, out reachSource)
                && reachSource < Mathf.Max(0f, radius1 - coast) / U)
            {
                PutAshore(new Vector3(shoreFrom.x, shoreFrom.y + StandClearance / U, shoreFrom.z));
                return;
            }

            // Pull the spot toward the centre until it is on land.
            for (int guard = 0; guard < 24 && !SwingOcean.IsLand(x2, z2); guard++)
            {
                x2 *= 0.85f;
                z2 *= 0.85f;
            }

            float y = GroundHeightAt(x2, z2);

            // Too high: look for lower open ground around the coast.
            if (y > OpenMax && radius1 >= 1f)
            {
                OpenGround(dir, coast, ref x2, ref z2, ref y);
            }

            PutAshore(new Vector3(x2 / U, (y + StandClearance) / U, z2 / U));
        }

        /// <summary>
        /// True if a "back where he stood" reset put him at this spot within
        /// the last minute, so it is not chosen again.
        /// </summary>
        private static bool JustFailed(Vector3 stood)
        {
            // _putTime starts at -999 so that the first check is always outside the window.
            if (Time.time - _putTime > FailedWithinS)
            {
                return false;
            }

            Vector3 d = stood - _putAt;
            // Only horizontal distance counts; a 12 m circle around the last spot is treated as
            // the same spot.
            d.y = 0f;
            if (d.magnitude > FailedWithinM)
            {
                return false;
            }

            Debug.Log($"[SWING] water · not back to {stood:F1} again: it put him in the sea {Time.time - _putTime:0} s ago; the shore instead");
            return true;
        }

        /// <summary>
        /// Something must be under where he stood, it must not be a moving
        /// body, and it must be above the water line.
        /// </summary>
        private static bool StillGround(Vector3 stood)
        {
            RaycastHit hit;
            // The ray starts 1.5 above the stood point and reaches 2.5 below it. Layer 2, the
            // ignore-raycast layer, is left out.
            if (!Physics.Raycast(stood + Vector3.up * 1.5f, Vector3.down, out hit, 4f, ~(1 << 2), QueryTriggerInteraction.Ignore))
            {
                Debug.Log($"[SWING] water · nothing under {stood:F1} now: the shore instead");
                return false;
            }

            if (hit.rigidbody != null)
            {
                Debug.Log($"[SWING] water · {stood:F1} was on {hit.collider.name}, which moves: the shore instead");
                return false;
            }

            // Ground must lie above -10 source units, the same line InWater uses for the sea.
            return hit.point.y > -10f / U;
        }

        /// <summary>
        /// Probes bearings around the given direction, alternating sides in
        /// 1.5 degree steps, and insets from the coast along each, for land
        /// no higher than OpenMax. Leaves the spot unchanged if none is found.
        /// </summary>
        private void OpenGround(Vector2 dir, float coast, ref float x, ref float z, ref float y)
        {
            float baseAngle = Mathf.Atan2(dir.y, dir.x);
            for (int guard = 0; guard <= 24; guard++)
            {
                // Bearing offsets run 0, +1, -1, +2, -2 … steps of 1.5 degrees, so guard 24
                // reaches ±12 steps, about 18 degrees either side. Integer division pairs each odd
                // and even guard on one magnitude.
                float step = (guard == 0 ? 0f : (guard + 1) / 2 * (guard % 2 == 1 ? 1 : -1)) * 1.5f * Mathf.Deg2Rad;
                Vector2 probe = new Vector2(Mathf.Cos(baseAngle + step), Mathf.Sin(baseAngle + step));
                // The first bearing reuses the coast radius already found for this direction;
                // every other bearing bisects its own.
                float perimeter = guard == 0 ? coast : CoastRadius(probe);
                // Insets are tried in listed order, so the nearest acceptable one to 170 source
                // units inland wins before deeper ones.
                foreach (float asset in OpenInsets)
                {
                    float radius = perimeter - asset;
                    // A coast closer to the centre than the inset would put the probe behind the
                    // centre, so that inset is skipped.
                    if (radius <= 0f)
                    {
                        continue;
                    }

                    float cx = probe.x * radius, cz = probe.y * radius;
                    if (!SwingOcean.IsLand(cx, cz))
                    {
                        continue;
                    }

                    float cy = GroundHeightAt(cx, cz);
                    if (cy > OpenMax)
                    {
                        continue;
                    }

                    x = cx;
                    z = cz;
                    y = cy;
                    return;
                }
            }
        }

        private void PutAshore(Vector3 at)
        {
            if (_motor != null)
            {
                _motor.ForgetSafePosition();
            }

            _rb.position = at;
            _rb.linearVelocity = Vector3.zero;
            _rb.angularVelocity = Vector3.zero;
            if (_webs != null)
            {
                _webs.ReleaseAll();
            }

            if (_tricks != null)
            {
                _tricks.Clear();
            }

            if (_motor != null)
            {
                _motor.ClearFall();
            }

            SwingImpactFlash.Fire(1f);
        }

        /// <summary>
        /// The distance from the centre along <paramref name="dir"/> at which
        /// the city land ends, found by bisection.
        /// </summary>
        private static float CoastRadius(Vector2 dir)
        {
            float lo = 0f;
            // The upper bound is the corner distance of the shore box plus one, so the bisection
            // starts beyond any city land. Twenty-six halvings shrink the interval by about 67
            // million times.
            float hi = Mathf.Sqrt(SwingOcean.ShoreX * SwingOcean.ShoreX + SwingOcean.ShoreZ * SwingOcean.ShoreZ) + 1f;
            for (int i = 0; i < 26; i++)
            {
                float mid = (lo + hi) * 0.5f;
                if (SwingShoreline.IsCityLand(dir.x * mid, dir.y * mid))
                {
                    lo = mid;
                }
                else
                {
                    hi = mid;
                }
            }

            // Returns the last radius known to be on city land, so the spot is on the land side of
            // the coast. If land ends at the centre this is 0.
            return lo;
        }

        private float GroundHeightAt(float xSource, float zSource)
        {
            RaycastHit hit;
            // The ray starts 900 source units up and runs 1800, so ground between +900 and -900 is
            // found.
            var origin = new Vector3(xSource / U, ProbeHeightSource / U, zSource / U);
            if (Physics.Raycast(origin, Vector3.down, out hit, (ProbeHeightSource * 2f) / U,
                _motor.environmentMask, QueryTriggerInteraction.Ignore))
            {
                return hit.point.y * U;
            }

            // With no hit the height falls back to 0 source units, so the player is set just above
            // that level.
            return 0f;
        }
    }
}
