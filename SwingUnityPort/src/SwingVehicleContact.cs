using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Contact between the car the player drives and another vehicle, in source units (metres
    /// times U). The driven car's position is its root and its velocity and spin the state held
    /// by SwingLooseCars (SwingDriver writes both before the call and reads them back after).
    /// The two footprints are pushed apart along the axis of least overlap and trade momentum
    /// along it by mass; a lane car or van struck hard enough is knocked loose.
    /// </summary>
    public static class SwingVehicleContact
    {
        private const float U = 6.76f;
        // Bounce along the normal and the closing speed (units a second, about 1.2 m/s) that
        // knocks a lane vehicle off its lane are chosen values; the callers give neither.
        private const float Restitution = 0.2f;
        private const float KnockLoose = 8f;
        private const float VanMassRef = 1500f;

        /// <summary>Resolves the driven car against another car, lane, loose or a cruiser's shell.</summary>
        public static void CarContact(SwingTraffic.Car car, SwingTraffic.Car other)
        {
            if (car == null || other == null || car.root == null || other.root == null || car == other) return;
            Vector3 a = car.root.position * U, b = other.root.position * U;
            float ya = car.root.eulerAngles.y * Mathf.Deg2Rad, yb = other.root.eulerAngles.y * Mathf.Deg2Rad;
            if (!Overlap(a, ya, car.kind.w * 0.5f, car.kind.l * 0.5f, b, yb, other.kind.w * 0.5f, other.kind.l * 0.5f,
                    out Vector3 n, out float depth))
                return;

            SwingLooseCars.ReadState(car, out Vector3 va, out float spinA);
            Vector3 vb;
            float spinB = 0f;
            if (other.loose) SwingLooseCars.ReadState(other, out vb, out spinB);
            else vb = other.alongZ ? new Vector3(0f, 0f, other.dir * Mathf.Abs(other.vel)) : new Vector3(other.dir * Mathf.Abs(other.vel), 0f, 0f);

            float ma = Mathf.Max(1f, car.kind.m), mb = Mathf.Max(1f, other.kind.m);
            float closing = Vector3.Dot(va - vb, n);
            bool knock = other.loose || closing > KnockLoose;

            // A car still on its lane is a wall to the push; a loose one takes its mass share.
            float shareA = knock ? mb / (ma + mb) : 1f;
            car.root.position = (a - n * depth * shareA) / U;
            if (closing > 0f)
            {
                float inv = 1f / ma + (knock ? 1f / mb : 0f);
                float j = (1f + Restitution) * closing / inv;
                Vector3 hitAt = (a + b) * 0.5f;
                va -= n * (j / ma);
                spinA += Twist(hitAt - a, -n * j, ma, car.kind.w, car.kind.l);
                if (knock)
                {
                    // GoLoose scales a push by 1500 over the mass, so the impulse goes in over 1500.
                    float spinPush = Twist(hitAt - b, n * j, mb, other.kind.w, other.kind.l) * other.MassRatio;
                    SwingLooseCars.GoLoose(other, n.x * j / 1500f, n.z * j / 1500f, spinPush, closing / 60f, true);
                }
            }
            if (knock)
            {
                SwingLooseCars.ReadState(other, out vb, out spinB);
                other.root.position = (b + n * depth * (1f - shareA)) / U;
                SwingLooseCars.PushDrivenState(other, vb, spinB);
            }
            SwingLooseCars.PushDrivenState(car, va, spinA);
        }

        /// <summary>
        /// Resolves the driven car against a van's box. Returns false when they do not touch.
        /// A van on its route is a wall unless struck hard enough to knock it loose; a loose van
        /// takes its mass share of the push.
        /// </summary>
        public static bool ResolveCarVan(SwingTraffic.Car car, SwingVan van)
        {
            if (car == null || van == null || car.root == null || !van.initialized) return false;
            Vector3 a = car.root.position * U;
            float ya = car.root.eulerAngles.y * Mathf.Deg2Rad;
            // The standard van box sits 2.3 toward the tail; a car body is centred (SwingVan.BoxMidLocal).
            float midZ = van.BoxMidLocal.z * U;
            Vector3 b = van.pos + new Vector3(Mathf.Sin(van.yaw), 0f, Mathf.Cos(van.yaw)) * midZ;
            if (!Overlap(a, ya, car.kind.w * 0.5f, car.kind.l * 0.5f, b, van.yaw, van.BoxHalfW, van.BoxHalfL,
                    out Vector3 n, out float depth))
                return false;

            SwingLooseCars.ReadState(car, out Vector3 va, out float spinA);
            Vector3 vb = van.loose ? van.lv : new Vector3(Mathf.Sin(van.yaw), 0f, Mathf.Cos(van.yaw)) * van.speed;
            float ma = Mathf.Max(1f, car.kind.m), mb = Mathf.Max(1f, van.mass);
            float closing = Vector3.Dot(va - vb, n);
            bool knock = (van.loose || closing > KnockLoose) && !van.driven;

            float shareA = knock ? mb / (ma + mb) : 1f;
            car.root.position = (a - n * depth * shareA) / U;
            if (knock) van.pos += n * depth * (1f - shareA);
            if (closing > 0f)
            {
                float inv = 1f / ma + (knock ? 1f / mb : 0f);
                float j = (1f + Restitution) * closing / inv;
                Vector3 hitAt = (a + b) * 0.5f;
                va -= n * (j / ma);
                spinA += Twist(hitAt - a, -n * j, ma, car.kind.w, car.kind.l);
                if (knock)
                {
                    // SwingVan.GoLoose scales a push by 1500 over the mass as well.
                    float spinPush = Twist(hitAt - b, n * j, mb, van.BoxHalfW * 2f, van.BoxHalfL * 2f) * (mb / VanMassRef);
                    van.GoLoose(n.x * j / VanMassRef, n.z * j / VanMassRef, spinPush, closing / 60f, 0f, true);
                }
            }
            if (knock) van.WriteTransform();
            SwingLooseCars.PushDrivenState(car, va, spinA);
            return true;
        }

        // Spin (radians a second) an impulse gives a box about its centre: the planar lever
        // crossed with the impulse, over the box's moment of inertia.
        private static float Twist(Vector3 lever, Vector3 impulse, float mass, float width, float length)
        {
            float inertia = mass * (width * width + length * length) / 12f;
            return (lever.z * impulse.x - lever.x * impulse.z) / Mathf.Max(1f, inertia);
        }

        // Separating-axis test of two turned rectangles on the ground plane. The normal points
        // from the first toward the second; depth is the smallest overlap.
        private static bool Overlap(Vector3 a, float ya, float wa, float la, Vector3 b, float yb, float wb, float lb,
            out Vector3 n, out float depth)
        {
            n = Vector3.zero;
            depth = float.PositiveInfinity;
            float sa = Mathf.Sin(ya), ca = Mathf.Cos(ya), sb = Mathf.Sin(yb), cb = Mathf.Cos(yb);
            float dx = b.x - a.x, dz = b.z - a.z;
            for (int i = 0; i < 4; i++)
            {
                // Each box's forward (sin, cos) and right (cos, -sin).
                float ux = i == 0 ? sa : i == 1 ? ca : i == 2 ? sb : cb;
                float uz = i == 0 ? ca : i == 1 ? -sa : i == 2 ? cb : -sb;
                float reach = Reach(wa, la, ca, sa, ux, uz) + Reach(wb, lb, cb, sb, ux, uz);
                float over = reach - Mathf.Abs(dx * ux + dz * uz);
                if (over <= 0f) return false;
                if (over < depth) { depth = over; n = new Vector3(ux, 0f, uz); }
            }
            if (dx * n.x + dz * n.z < 0f) n = -n;
            return true;
        }

        private static float Reach(float hw, float hl, float co, float si, float ux, float uz)
            => Mathf.Abs(si * ux + co * uz) * hl + Mathf.Abs(co * ux - si * uz) * hw;
    }
}
