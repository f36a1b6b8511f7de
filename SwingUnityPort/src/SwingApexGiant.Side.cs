/*
 * Talon timing, steering and the eagle's scaled flight constants, used by the flight step. A
 * pending grab is a non-negative _grabAt; Take or GripTalons closes it, and a miss stamps _missAt
 * so TalonsOut can fade the talons back in. Timestamps use -9 as unset, and EagleFresh returns
 * them all to it. Every size derives from EagleScale floored at 2: mass grows with the cube of
 * GoldK and wing area with its square.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingApexGiant
    {
        // ------------------------------ geometry ------------------------------
        private static float RakeLow => 1.8f + 0.3f * Mathf.Max(2f, EagleScale);
        /// <summary>
        /// EagleRk is a square root, so this grows with the fourth root of the scale; at EagleScale
        /// 8, EagleRk is 1 and the tail is 0.12.
        /// </summary>
        private float TalonTail => 0.12f * Mathf.Sqrt(EagleRk);

        private bool Take(bool last)
        {
            float now = Time.time;
            if (_grabAt < 0f) return false;
            if (_wHeld)
            {
                _grabAt = -9f;
                return true;
            }
            // A grab cannot stay open once the eagle form or its flight ends, so it counts as a
            // miss and the talons start retracting.
            if (!IsEagle || !_eFly)
            {
                _grabAt = -9f;
                _missAt = now;
                return false;
            }
            if (last)
            {
                _grabAt = -9f;
                _missAt = now;
            }
            return false;
        }

        private bool GripTalons(SwingContact.Touch t)
        {
            // WildTake is asked only when every other condition holds, and a refused take leaves
            // _grabAt open for a later contact.
            if (!IsEagle || !_eFly || _wHeld || _grabAt < 0f || !WildTake(t, true)) return false;
            float now = Time.time;
            _grabAt = -9f;
            _clutchAt = now;
            // The carried weight slows the bird.
            _eSpeed *= 1f / (1f + CarryK);
            Say($"took one at {_eSpeed:0.0} m/s, {_clear:0.0} m up; carrying {BlowWeightFrom * CarryK:0.0}% of its own weight");
            return true;
        }
        private void Rake()
        {
            // Rescheduled before any check, so the next try is 0.12 s away whether or not a sound
            // plays.
            _rakeNext = Time.time + 0.12f;
            if (!IsEagle || !_eFly || _wHeld || _grabAt >= 0f || _clear > RakeLow + 1f) return;
            SwingApexGiant.EagleBody b = (SwingApexGiant.EagleBody)_body;
            SwingSfx.Animal("eagle_talons", b.Talons, ApeSpinFor, PlungeClimb, Oswald, 0.25f);
        }
        // Turn the eagle toward a world direction at most `most` degrees away,
        // through the kick the flight already carries.
        private void SteerTo(Vector3 dir, float most)
        {
            if (dir.sqrMagnitude < 0.0001f) return;
            // Heading from +z toward +x in degrees, so (1,0,0) gives 90.
            float seen = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            // Measured from yaw plus the kick still queued, so calls don't stack: yaw 0, kick 10,
            // target 90, most 30 adds 30 for a kick of 40.
            _eYawKick += Mathf.Clamp(Mathf.DeltaAngle(_eYaw + _eYawKick, seen), -most, most);
        }
        private float TalonsOut(float now)
        {
            // The strongest of: the open window, a linear fade after a miss, a strike fully out
            // for StrikeIn + 0.6 s then fading over TalonsBack, and SpinCatch for 0.35 s after a
            // drop; halfway through TalonsBack after a miss gives 0.5.
            float a = _grabAt >= 0f ? 1f : 0f;
            if (now - _missAt < TalonsBack) a = Mathf.Max(a, 1f - (now - _missAt) / TalonsBack);
            if (now - _strikeAt < StrikeIn + 0.6f) a = Mathf.Max(a, 1f);
            else if (now - _strikeAt < StrikeIn + 0.6f + TalonsBack)
                a = Mathf.Max(a, 1f - (now - _strikeAt - StrikeIn - 0.6f) / TalonsBack);
            if (now - _dropAt < 0.35f) a = Mathf.Max(a, SpinCatch);
            return a;
        }

        private void EagleFresh()
        {
            _spinOn = false; _spinNext = 0; _rollV = Vector3.zero; _fsAt = -9f; _fsOver = false;
            _aStroke = -1f; _toAt = -9f; _eLeapAt = -9f; _landAt = -9f; _grabAt = -9f;
            _clutchAt = -9f; _missAt = -9f; _dropAt = -9f; _strikeAt = -9f; _rakeNext = -9f;
            _swoopArmed = false; _swoopIn = false; _reactDue = false; _reactAt = -9f;
            _pullOut = false; _landBeat = false; _eN = 1f; _holdTL = _holdTR = 0f;
            _relL = _relR = false; _crashAt = -9f; _huntKind = Mark.None; _huntWho = null;
            _eHurtSeen = SwingPlayerDamage.HurtAt;
            _eLoad = 0f; _eFlare = 0f; _eFlareV = 0f; _eAoA = 0f; _eAoA0 = 0f; _eAoAV = 0f;
        }

        // ------------------------------ the flight ------------------------------
        private static float EagleRk => Mathf.Sqrt(Mathf.Max(2f, EagleScale) / 8f);
        private float CrouchFor => 0.25f * Mathf.Sqrt(EagleRk);
        /// <summary>
        /// Mass over area grows linearly with GoldK, so StallAt and TrimAt grow with its square
        /// root: doubling GoldK gives eight times the mass, four times the area and about 1.41
        /// times the stall speed.
        /// </summary>
        private static float GoldK => Mathf.Max(2f, EagleScale) * 2f / RefSpan;
        public static float EagleKg => 5f * GoldK * GoldK * GoldK;
        private static float WingArea => 0.6485293f * GoldK * GoldK;
        private static float InducedK => 0.05507091f;
        public static float StallAt => Mathf.Sqrt(2f * EagleKg * G / (Rho * WingArea * 1.8f));
        // Where lift demand equals straight-level drag.
        public static float TrimAt => Mathf.Sqrt(2f * EagleKg * G / (Rho * WingArea * Mathf.Sqrt(CD0 / InducedK)));
        /// <summary>
        /// Best lift-to-drag ratio of a parabolic drag polar, 1 / (2·sqrt(CD0·InducedK)).
        /// </summary>
        public static float GlideRatio => 0.5f * Mathf.Sqrt(1f / (CD0 * InducedK));
        // Parasite, induced and flare drag as accelerations.
        private static float DragP => Rho * WingArea * CD0 / (2f * EagleKg);
        private static float DragI => 2f * InducedK * EagleKg * G * G / (Rho * WingArea);
        private static float DragFlare => Rho * WingArea * 2f / (2f * EagleKg);
        // A carried weight of 80 against the eagle's own.
        private static float CarryK => 80f / EagleKg;
    }
}
