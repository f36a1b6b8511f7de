/*
 * Holds a fixed table of named numeric settings and offers one lookup over it. Each key is a group
 * name and a label joined by a dot. The table is built once, when the class is first used, and is
 * only read afterwards through TryGet. Callers get either a stored float or a false result that
 * they must handle themselves.
 */
namespace Swing.UnityPort
{
    using System.Collections.Generic;

    /// <summary>
    /// The class is static and has no instance state. TryGet is its only public member, so the
    /// table cannot be changed from outside.
    /// </summary>
    public static class SwingSettingsDialed
    {
        /// <summary>
        /// Keys are matched with the default string comparer, so case, spaces and symbols such as
        /// the middle dot or the arrow must match exactly. For example, 'weather.time of day' and
        /// 'world.time of day' are separate entries with different values. The initializer uses
        /// indexer assignment, so a repeated key would keep the last value and not throw. Notes
        /// such as '· 1.0 = full' are only part of the key text, and nothing parses them. Entry
        /// order has no effect on lookup.
        /// </summary>
        private static readonly Dictionary<string, float> Values =
            new Dictionary<string, float>
            {
                ["display.compass bar"] = 0f,
                ["display.fps meter"] = 0f,
                ["display.noir ability wheel"] = 1f,
                ["display.noir map"] = 1f,
                ["display.wet streets"] = 0f,
                ["game.aimTargetRange"] = 1700f,
                ["game.apartment destruction"] = 1f,
                ["game.car entry / exit animation"] = 1f,
                ["game.climb style"] = 6f,
                ["game.continuous physics"] = 1f,
                ["game.enemy toughness"] = 20f,
                ["game.gore"] = 1f,
                ["game.gore force"] = 125f,
                ["game.gore option"] = 10f,
                ["game.gun hold"] = 2f,
                ["game.guns"] = 2f,
                ["game.indoor pace"] = 10.5f,
                ["game.invert cam y"] = 0f,
                ["game.kill cam"] = 1f,
                ["display.route arrow"] = 1f,
                ["game.kill cam music"] = 1f,
                ["game.motion blur"] = 0f,
                ["game.motion blur amount"] = 190f,
                ["game.padLookScale"] = 1f,
                ["game.parachute 6 · camera distance"] = 23f,
                ["game.parachute 6 · camera lag"] = 0.35f,
                ["game.parachute 6 · collision forgiveness"] = 0.5f,
                ["game.parachute 6 · fabric detail"] = 3f,
                ["game.parachute 6 · opening time"] = 0.95f,
                ["game.parachute 6 · turn rate"] = 1.3f,
                ["game.parachute 6 · wind"] = 0.15f,
                ["game.parachute style"] = 7f,
                ["game.quality"] = 1f,
                ["game.render scale · 1.0 = full"] = 1f,
                ["game.slam gore"] = 45f,
                ["game.speed obliterates from"] = 7f,
                ["game.super strength"] = 100f,
                ["game.triggerSense"] = 0.3f,
                ["neon.bloom"] = 1f,
                ["neon.bloom spread · passes"] = 2f,
                ["neon.bloom threshold"] = 1.25f,
                ["neon.bloom ×"] = 0.15f,
                ["neon.tonemap exposure (1.35 = source)"] = 1.35f,
                ["perf.shadow distance"] = 500f,
                ["rag.punch force"] = 66f,
                ["volume.MASTER VOLUME"] = 75f,
                ["volume.music"] = 1f,
                ["volume.music level"] = -3f,
                ["volume.show track names"] = 1f,
                ["water.choppiness"] = 0.9f,
                ["water.ripples"] = 1.1f,
                ["water.swell length"] = 46f,
                ["water.wave height"] = 3.25f,
                ["water.wave speed"] = 0.6f,
                ["water.whitecaps"] = 0.15f,
                ["water.wind direction"] = 120f,
                ["weather.day length"] = 52f,
                ["weather.street reflections"] = 1f,
                ["weather.time of day"] = 66f,
                ["weather.weather"] = 0f,
                ["world.climb to space"] = 1f,
                ["world.enemies"] = 1f,
                ["world.police"] = 1f,
                ["world.police population · lower PC"] = 15f,
                ["world.rival (blue)"] = 1f,
                ["world.skyline reach · 1.0 = source exact"] = 4f,
                ["world.time of day"] = 64f,
                ["world.wrecks kept · 0 → 150"] = 10f,
                ["spaceplane.turn"] = 1.2f,
                ["fx.most particles at once"] = 4500f,
                ["fx.reach from the camera"] = 300f,
                ["fx.gore amount"] = 200f,
                ["fx.fire amount"] = 200f,
                ["fx.vehicles amount"] = 200f,
                ["fx.world amount"] = 200f,
                ["character.cape · stiffness"] = 0.95f,
                ["character.cape · shoulders hold"] = 1.75f,
                ["character.cape · settle"] = 1.8f,
                ["character.cape · seam"] = 9.5f,
                ["world.stray cats · how many"] = 12f,
                ["world.pedestrian cameos · quiet → busy corners"] = 159f,
                ["health.with powers"] = 4f,
                ["health.no powers"] = 2f,
                ["hybrid.first walk's fish"] = 0f,
                ["character.cape · air"] = 1.3f,
                ["character.cape · flutter"] = 1.4f
            };

        /// <summary>
        /// The dialed settings, by key (group.label). Falls through to false
        /// for anything not listed.
        /// </summary>
        public static bool TryGet(string key, out float value)
        {
            // On a missing key, value is set to 0f. Several stored entries, such as 'display.fps
            // meter' and 'weather.weather', also hold 0f, so only the returned bool tells a miss
            // from a stored zero. A null key makes TryGetValue throw ArgumentNullException rather
            // than return false.
            return Values.TryGetValue(key, out value);
        }
    }
}
