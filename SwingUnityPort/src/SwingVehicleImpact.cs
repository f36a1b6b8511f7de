using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Shove, dent and crush for vehicles struck by blasts and projectiles.
    /// </summary>
    public static class SwingVehicleImpact
    {
        /// <summary>
        /// Horizontal force per unit of shove handed on by callers; used only by code outside this
        /// file.
        /// </summary>
        public const float ShoveMul = 3.2f;
        /// <summary>
        /// Fist strength while an ability is active and the Gunner is off.
        /// </summary>
        public static float SuperStrength = 1f;
        public const float TruckMul = 2.6f;
        public static float FistMan { get {
            // Without an ability, or with the Gunner on, fists stay at the
            // unpowered strength.
            if (SwingAbilityWheel.NoAbility || SwingAbilityWheel.GunnerEnabled)
                return FistNone;
            return SuperStrength;
        } }
        /// <summary>
        /// True exactly when FistMan returns SuperStrength rather than FistNone.
        /// </summary>
        public static bool FistPowered => !SwingAbilityWheel.NoAbility
                                          && !SwingAbilityWheel.GunnerEnabled;
        public const float FistRunCap = 72f;
        public const float FistNone = 0.25f;

        /// <summary>Something solid struck a car along <paramref name="dir"/>;
        /// the dent's severity scales with the force.</summary>
        public static void Dent(SwingTraffic.Car c, Vector3 dir, float force, bool his = false)
        {
            if (c == null || c.root == null)
                return;
            // Severity is force over 160, held to 0.35..1.6; force 80 gives 0.5, and force 400 is
            // capped at 1.6.
            float sev = Mathf.Clamp(force / 160f, 0.35f, 1.6f);
            // Aims the dent at 0.45 of the car's height, with kind.h divided by 6.76 to match the
            // scale of root.position.
            Vector3 at = c.root.position + Vector3.up * (c.kind.h / 6.76f * 0.45f);
            Vector3 into = new Vector3(dir.x, 0f, dir.z);
            // A purely vertical direction leaves nothing to dent sideways, so nothing is struck.
            if (into.sqrMagnitude < 1e-6f)
                return;
            SwingCarDamage.Struck(c, at, into.normalized, sev, his);
        }

        // A crush is declared once per car within CrushOnce seconds; later
        // contacts only add the part that goes deeper.
        static readonly Dictionary<SwingTraffic.Car, Vector2> _crushed
            = new Dictionary<SwingTraffic.Car, Vector2>();
        public static float CrushOnce = 0.35f; // s before it can happen again

        /// <summary>Something squeezed a car — from above or along its
        /// flanks. The deformation belongs to the car only.</summary>
        public static void Crush(SwingTraffic.Car c, Vector3 at, Vector3 into,
                                 float takenKJ, bool his = false,
                                 float closingMost = float.MaxValue,
                                 float radius = -1f)
        {
            if (c == null || c.root == null || takenKJ <= 0.05f
                || into.sqrMagnitude < 1e-8f)
                return;
            // Car-local direction, so "from above" means along the car's own down axis even when
            // it is tilted.
            Vector3 local = c.root.InverseTransformDirection(into);
            // A squeeze pointing mostly down the car's local up axis goes to the roof crush first;
            // only if FromAbove declines does it fall through to a flank dent.
            if (local.sqrMagnitude > 1e-6f
                && local.normalized.y < -0.6f
                && SwingCarCrush.FromAbove(c, at, takenKJ, radius, his))
                return;

            // Too little energy to change the car at all.
            if (takenKJ <= 0.5f)
                return;

            // The dent is rated by a closing speed recovered from the energy
            // taken, capped by the caller's closing speed.
            float fallSpeed = Mathf.Min(Mathf.Sqrt(takenKJ / 0.36f),
                                        Mathf.Max(0f, closingMost));
            // Example: 9 kJ gives sqrt(25) = 5, and 5 * 6.76 * 0.24 is about 8.1 dent; the result
            // stays within 2..90.
            float dent = Mathf.Clamp(fallSpeed * 6.76f * 0.24f,
                                     2f, 90f);

            float now = Time.time;
            bool old = _crushed.TryGetValue(c, out Vector2 rec);
            // Within CrushOnce of the first contact, rec.x keeps the first contact's time, so a
            // long sweep cannot keep renewing its window.
            if (old && now - rec.x < CrushOnce)
            {
                // The 0.5 margin keeps tiny increases from the same contact from denting again.
                if (dent <= rec.y + 0.5f)
                    return;               // same contact still sweeping
                _crushed[c] = new Vector2(rec.x, dent);
                // Only the new, deeper part is applied; for example, rec.y 10 and dent 14 give an
                // extra dent of 4.
                dent -= rec.y;            // only the new, deeper part
            }
            else
            {
                // Crude bound on memory: past 512 tracked cars every record is dropped, so a car
                // may be crushed again early.
                if (_crushed.Count > 512)
                    _crushed.Clear();
                _crushed[c] = new Vector2(now, dent);
            }

            SwingCarDamage.Hurt(c, at, into.normalized, dent, true,
                                heavy: false, sev: 1f, keepWheels: true,
                                byPlayer: his);
            // A hard enough squeeze also breaks the glass on the side it
            // came from.
            if (fallSpeed > 3f)
            {
                // Flattened to the ground plane; near-vertical squeezes fall back to the car's
                // forward axis.
                Vector3 cm = new Vector3(into.x, 0f, into.z);
                cm = cm.sqrMagnitude > 0.01f ? cm.normalized
                                             : c.root.forward;
                // The glass break is placed 1.2 behind the contact, against the squeeze, with its
                // heading in degrees; radius and strength grow with speed.
                SwingCarGlass.BreakInFront(at - cm * 1.2f,
                    Mathf.Atan2(cm.x, cm.z) * Mathf.Rad2Deg,
                    2.5f + 0.1f * fallSpeed, 1f + fallSpeed / 8f);
            }
        }

        /// <summary>Blast that shoves vehicles within a radius of the point,
        /// away from the origin. Falloff fades the shove with distance from
        /// the blast point. trueMass skips the van TruckMul multiplier.
        /// Returns how many were struck.</summary>
        public static int ApplyAt(Vector3 pointSource, float radiusSource,
                                  Vector3 originSource, float force,
                                  float lift = 0f, float spin = 0f,
                                  float damage = 1f,
                                  bool falloff = true, bool byPlayer = true,
                                  bool includeCars = true,
                                  bool trueMass = false,
                                  float crushKJ = 0f)
        {
            // A zero or negative radius strikes nothing and skips every other vehicle type as
            // well.
            if (radiusSource <= 0f)
                return 0;
            int n = 0;
            SwingTraffic tm = includeCars ? SwingTraffic.Instance : null;
            if (tm != null)
            {
                var cars = tm.Cars;
                for (int i = 0; i < cars.Count; i++)
                {
                    var c = cars[i];
                    // A positive struckT means the car was hit moments ago; skipping it stops
                    // overlapping blasts from stacking. Each hit sets it to 0.3.
                    if (c == null || c.root == null || c.struckT > 0f)
                        continue;
                    // Loose cars track position in root metres, so they are scaled by 6.76 to
                    // match the world units of pointSource.
                    Vector3 cp = c.loose ? c.root.position * 6.76f : c.WorldPos;
                    float dx = cp.x - pointSource.x;
                    float dz = cp.z - pointSource.z;
                    float d = Mathf.Sqrt(dx * dx + dz * dz);
                    if (d > radiusSource)
                        continue;
                    // With falloff, the edge of the radius gets 0.4 of the force and the centre
                    // gets full force; halfway out gives 0.7.
                    float fall = falloff
                        ? Mathf.Lerp(0.4f, 1f, 1f - Mathf.Clamp01(d / radiusSource))
                        : 1f;
                    Vector3 dir = Dir(cp, originSource, dx, dz, d);
                    c.struckT = 0.3f;
                    SwingLooseCars.GoLoose(c,
                        dir.x * force * fall,
                        dir.z * force * fall,
                        spin * fall, damage * fall, byPlayer);
                    if (lift > 0f)
                        SwingLooseCars.AddLift(c, lift * fall);
                    Dent(c, dir, force * fall, byPlayer);
                    // Close enough to the blast, a covered car is also
                    // crushed from above.
                    if (crushKJ > 0f && d < radiusSource * 0.6f
                        && SwingCarCrush.Covers(c))
                    {
                        // The crush fades quadratically to zero at 0.6 of the radius, so at 0.3 of
                        // the radius ff is 0.5 and the energy is 0.25 * crushKJ.
                        float ff = 1f - d / (radiusSource * 0.6f);
                        // The blast point is converted to metres; height is 2 above the car root
                        // so the crush lands on the roof.
                        Vector3 at = new Vector3(pointSource.x, 0f,
                                                 pointSource.z) / 6.76f;
                        at.y = c.root.position.y + 2f;
                        SwingCarCrush.FromAbove(c, at, crushKJ * ff * ff,
                                                0.6f + radiusSource / 6.76f
                                                     * 0.15f,
                                                byPlayer);
                    }
                    n++;
                }
            }

            // Vans — same radius and direction as cars.
            var vans = SwingVanController.AllVans;
            for (int i = 0; vans != null && i < vans.Count; i++)
            {
                var v = vans[i];
                // Driven, inactive, uninitialised or recently struck vans are left alone.
                if (v == null || !v.initialized || v.root == null
                    || !v.root.gameObject.activeSelf || v.struckT > 0f
                    || v.driven)
                    continue;
                float dx = v.pos.x - pointSource.x;
                float dz = v.pos.z - pointSource.z;
                float d = Mathf.Sqrt(dx * dx + dz * dz);
                if (d > radiusSource)
                    continue;
                float fall = falloff
                    ? Mathf.Lerp(0.4f, 1f, 1f - Mathf.Clamp01(d / radiusSource))
                    : 1f;
                Vector3 dir = Dir(v.pos, originSource, dx, dz, d);
                v.struckT = 0.3f;
                // Vans are shoved TruckMul times harder unless trueMass is set, and their spin is
                // halved.
                float szVan = (trueMass ? 1f : TruckMul) * fall;
                v.GoLoose(
                    dir.x * force * szVan,
                    dir.z * force * szVan,
                    spin * 0.5f * fall, damage * fall,
                    lift * (trueMass ? 1f : 0.8f) * fall, byPlayer);
                n++;
            }

            // Police cars, helicopters, aircraft, boats and the dam each
            // react to the same blast in their own way.
            n += SwingCopCars.StrikeAt(pointSource, radiusSource,
                                       originSource, force, lift, spin,
                                       falloff);
            n += SwingHeliDamage.StrikeAt(pointSource, radiusSource,
                                          originSource, force, damage,
                                          falloff, byPlayer);
            n += SwingAircraft.StrikeAt(pointSource, radiusSource,
                                        originSource, force, lift,
                                        falloff, trueMass);
            n += SwingBoats.StrikeAt(pointSource, radiusSource,
                                     originSource, force, lift, falloff);
            n += SwingDam.StrikeAt(pointSource, radiusSource,
                                   originSource, falloff);
            return n;
        }

        // Direction for ApplyAt's sweep: away from the origin. When the
        // vehicle sits on the origin, away from the blast point instead,
        // and forward when that coincides too.
        static Vector3 Dir(Vector3 vehicleSource, Vector3 originSource,
                           float dx, float dz, float d)
        {
            float ox = vehicleSource.x - originSource.x;
            float oz = vehicleSource.z - originSource.z;
            float od = Mathf.Sqrt(ox * ox + oz * oz);
            if (od < 1e-4f)
            {
                // A vehicle on the origin is pushed away from the blast point; if it is also on
                // the point, the zero-length case falls through to forward.
                od = d < 1e-4f ? 1f : d;
                ox = dx;
                oz = dz;
                if (od < 1e-4f)
                    return Vector3.forward;
            }
            return new Vector3(ox / od, 0f, oz / od);
        }
    }
}
