/*
 * Holds one shared set of static rule values that start at the field initializers. Indoors, Yard
 * and LastMen each apply the common Chapter overrides, which set On to true, and then set their
 * own FireCap and EngageSu. Reset puts every value back, and Fresh calls it when Unity starts the
 * runtime.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    public static class SwingArmyRules
    {
        /// <summary>
        /// The setter is private, so only Chapter sets this to true and only Reset sets it to
        /// false.
        /// </summary>
        public static bool On { get; private set; }

        /// <summary>
        /// These initializers match the values in Reset, so any change here must be repeated there.
        /// </summary>
        public static float FootHealth = 100f;
        public static float ArmourHealth = 100f;
        public static int FireCap = 0;
        public static float EngageSu = 420f;
        public static float ChaseSu = 0f;
        public static float ArmourChaseSu = 0f;
        public static bool NoFlee = false;
        public static bool Tactics = true;
        public static float CoverRunSu = 0f;
        public static float CorpseSeen = 42.5f;
        public static float CorpseUnseen = 42.5f;
        public static bool NoCredit = false;
        public static bool Torches = false;
        public static float SnapDeg = 0f;
        public static float TruckHp = 0f;
        public static float TruckLitAfter = float.PositiveInfinity;
        public static float WreckBlowsAfter = float.PositiveInfinity;

        private static void Chapter()
        {
            On = true;
            FootHealth = 34f;
            ArmourHealth = 68f;

            ChaseSu = 20.3f;
            ArmourChaseSu = 10.7f;
            NoFlee = true;
            Tactics = false;

            CoverRunSu = 27f;

            CorpseSeen = 12f;
            CorpseUnseen = 4f;

            // The value is copied once when Chapter runs, so a later change to SwingArmy.Police is
            // not seen until a preset is applied again.
            NoCredit = SwingArmy.Police;

            Torches = true;
            SnapDeg = 20f;

            TruckHp = 10f;
            TruckLitAfter = 1.5f;
            WreckBlowsAfter = 1.5f;
        }

        public static void Indoors()
        {
            // Chapter runs first so that the FireCap and EngageSu values set after it take effect.
            Chapter();
            FireCap = 4;
            EngageSu = 420f;
        }

        public static void Yard()
        {
            Chapter();
            FireCap = 6;
            EngageSu = 1352f;
        }

        /// <summary>
        /// Sets the same values as Yard.
        /// </summary>
        public static void LastMen()
        {
            Chapter();
            FireCap = 6;
            EngageSu = 1352f;
        }

        public static void Reset()
        {
            On = false;
            FootHealth = 100f;
            ArmourHealth = 100f;
            FireCap = 0;
            EngageSu = 420f;
            ChaseSu = 0f;
            ArmourChaseSu = 0f;
            NoFlee = false;
            Tactics = true;
            CoverRunSu = 0f;
            CorpseSeen = 42.5f;
            CorpseUnseen = 42.5f;
            NoCredit = false;
            Torches = false;
            SnapDeg = 0f;
            TruckHp = 0f;
            TruckLitAfter = float.PositiveInfinity;
            WreckBlowsAfter = float.PositiveInfinity;
        }

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so static values left over from
        /// an earlier play session are cleared.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh() { Reset(); }
    }
}
