/*
 * Collects wall grab points near a position and reports each one through the consider callback.
 * The search radius scales with hang, and a wall under the aim ray is remembered first. Five
 * horizontal lanes are then cast from a raised origin. Each wall face that is kept is sampled on a
 * 4-by-3 grid: along the wall, and at three heights above floorY.
 */
using UnityEngine;

namespace Swing.UnityPort
{

    public sealed partial class SwingApexGiant : MonoBehaviour
    {
        private void ApeStreetFaces(
            int side, Vector3 from, Vector3 ahead, Vector3 right, float reach, float hang, float floorY,
            Ray aim, int mask, System.Action<Vector3, Vector3, ApeHoldKind, int> consider)
        {
            // Example: ApeStreetHold 2, ApeStreetHoldRT 0.5 and hang 1.5 give radius 3 and
            // radiusRt 1.5; a radius of 0.1 or less reports nothing.
            float radius = Mathf.Max(0f, ApeStreetHold) * hang;
            float radiusRt = Mathf.Clamp01(ApeStreetHoldRT) * radius;
            if (radius <= 0.1f)
            {
                return;
            }

            // aimed is set only for a wall-like hit above half of hang over the floor and within
            // radius plus reach horizontally; hits on that collider bypass the side filter.
            Collider aimed = null;
            if (Physics.Raycast(aim, out RaycastHit aimed0, 3f * reach + 20f, mask, QueryTriggerInteraction.Ignore)
                && Mathf.Abs(aimed0.normal.y) <= SwallowFor
                && aimed0.point.y > floorY + 0.5f * hang
                && FlatV(aimed0.point - from).magnitude < radius + reach)
            {
                aimed = aimed0.collider;
            }

            // The origin is raised to at least 0.3 of hang above the floor, so the lanes run above
            // floor height.
            Vector3 origin = new(from.x, Mathf.Max(from.y, floorY + 0.3f * hang), from.z);
            for (int d = 0; d < 5; d++)
            {
                Vector3 lane = d switch { 0 => ahead, 1 => (ahead + right).normalized, 2 => (ahead - right).normalized, 3 => right, _ => -right };
                if (!Physics.Raycast(origin, lane, out RaycastHit hit, radius + 0.35f * reach, mask, QueryTriggerInteraction.Ignore)
                    || Mathf.Abs(hit.normal.y) > SwallowFor)
                {
                    continue;
                }
                Vector3 n = FlatV(hit.normal);
                if (n.sqrMagnitude < 0.0001f)
                {
                    continue;
                }
                n.Normalize();
                // facing is the distance from the origin to the hit plane along its flat normal; a
                // negative value puts the origin behind the face.
                float facing = Vector3.Dot(origin - hit.point, n);
                if (facing < 0f || facing > radius)
                {
                    continue;
                }
                bool frontal = Vector3.Dot(ahead, -n) >= GrabHunt;
                bool keep = side == 0 || frontal || (aimed != null && hit.collider == aimed)
                    || (facing <= radiusRt && Vector3.Dot(-n, right) >= 0.5f) || facing <= 0.5f * radiusRt;
                if (!keep)
                {
                    continue;
                }
                // step is ahead projected onto the wall; when ahead points almost straight into
                // the wall, the wall tangent is used instead, with its sign chosen from side and
                // right.
                Vector3 step = ahead - n * Vector3.Dot(ahead, n);
                step.y = 0f;
                if (step.sqrMagnitude < CD0)
                {
                    step = Vector3.Cross(Vector3.up, n) * (side == 0 ? -1f : 1f)
                        * (Vector3.Dot(Vector3.Cross(Vector3.up, n), right) >= 0f ? 1f : -1f);
                }
                step.Normalize();
                Vector3 onPlane = origin - n * facing;

                for (int k = 0; k < 4; k++)
                {
                    for (int h = 0; h < 3; h++)
                    {
                        float ahead0 = (k switch { 0 => 0f, 1 => 0.22f, 2 => 0.45f, _ => -0.2f }) * reach;
                        float z = floorY + (h switch { 0 => 0.82f, 1 => 0.92f, _ => 1.04f }) * hang;
                        Vector3 point = new(onPlane.x, z, onPlane.z);
                        Vector3 at = point + step * ahead0;

                        // The ray starts BwFat out from the sample and casts back into the wall.
                        if (!Physics.Raycast(at + n * BwFat, -n, out RaycastHit face, 2.4f, mask, QueryTriggerInteraction.Ignore)
                            || Mathf.Abs(face.normal.y) > SwallowFor)
                        {
                            continue;
                        }
                        Vector3 m = FlatV(face.normal).normalized;
                        // A sample is reported only if a ray 0.08 of hang higher also hits
                        // something.
                        if (Physics.Raycast(at + Vector3.up * (0.08f * hang) + n * BwFat, -n, 2.4f, mask, QueryTriggerInteraction.Ignore))
                        {
                            // The point is moved 0.04 off the face along its flat normal.
                            consider(face.point + m * 0.04f, m, ApeHoldKind.Face, -1);
                        }
                    }
                }
            }
        }
    }
}
