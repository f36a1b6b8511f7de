using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The outfits a look can wear, by index (a look's outfitPreset): each with its name and its
    /// main colour (0xRRGGBB). The everyday outfits come first (44 is the delivery driver's
    /// uniform), then the super suits, then every shirt-and-pants mix of the closet. The names
    /// and colours are chosen here: the code names only DRESS, TACTICAL and the uniform at 44.
    /// </summary>
    public static class SwingOutfits
    {
        public sealed class Look
        {
            public string name;
            public uint primary;

            public Look(string name, uint primary) { this.name = name; this.primary = primary; }
        }

        /// <summary>A packed 0xRRGGBB colour as a Color.</summary>
        public static class RGB
        {
            public static Color Hex(uint c) => new Color32((byte)(c >> 16), (byte)(c >> 8), (byte)c, 255);
        }

        public static readonly string[] ShirtNames = { "WHITE SHIRT", "BLUE SHIRT", "RED SHIRT", "GREEN SHIRT", "BLACK SHIRT" };
        public static readonly uint[] ShirtHex = { 0xE9ECEFu, 0x2B5C9Eu, 0xB23A33u, 0x3D7C47u, 0x1B1C20u };
        public static readonly string[] PantsNames = { "JEANS", "KHAKIS", "BLACK PANTS", "GREY PANTS", "NAVY PANTS" };
        public static readonly uint[] PantsHex = { 0x34507Au, 0xB39B72u, 0x17181Bu, 0x6E7177u, 0x1E2A44u };

        /// <summary>The colours an outfit's main piece can be recoloured to.</summary>
        public static readonly uint[] FabricColours =
        {
            0xE9ECEFu, 0x1B1C20u, 0xB23A33u, 0xE07A1Fu, 0xE2C24Au, 0x3D7C47u, 0x2F6D5Au, 0x2B5C9Eu, 0x1E2A44u, 0x6A3F5Bu, 0xC08A9Eu,
        };

        const int Everyday = 45, Supers = 5, MixFirst = Everyday + Supers;

        public static readonly Look[] Looks = BuildLooks();

        /// <summary>The super suits, in the order the closet shows them, for a hero and for a villain.</summary>
        public static readonly int[] SuperOrder = { 45, 46, 47 };
        public static readonly int[] SuperOrderVillain = { 48, 49, 46 };

        /// <summary>
        /// The everyday outfits in the closet's order. The basic closet shows those before 44, then 44.
        /// </summary>
        public static readonly int[] DisplayOrder = BuildOrder();

        public static bool IsSuper(int look) => look >= Everyday && look < MixFirst;

        /// <summary>The outfit that is this shirt over these pants.</summary>
        public static int MixLook(int shirt, int pants)
        {
            return MixFirst + Mathf.Clamp(shirt, 0, ShirtNames.Length - 1) * PantsNames.Length + Mathf.Clamp(pants, 0, PantsNames.Length - 1);
        }

        static Look[] BuildLooks()
        {
            string[] names =
            {
                "STREET", "COP", "HOODIE", "JACKET", "TRACKSUIT", "SUIT", "LAB COAT", "WORK SHIRT", "HI-VIS", "FIREFIGHTER",
                "PARAMEDIC", "CHEF", "WAITER", "MECHANIC", "PILOT", "SAILOR", "SOLDIER", "CAMO", "SAFARI", "RUNNER",
                "CYCLIST", "SKATER", "BIKER", "COWBOY", "CASUAL", "POLO", "BLACK TEE", "FLANNEL", "BLAZER", "VARSITY",
                "NIGHT OUT", "RED SHIRT", "DOORMAN", "JANITOR", "T-SHIRT", "SCRUBS", "SWAT", "CAB DRIVER", "COAT", "DRESS",
                "BLOUSE", "SKIRT SUIT", "SUMMER", "TACTICAL", "DELIVERY DRIVER",
                "SUPER SUIT", "STEALTH SUIT", "GOLD SUIT", "VILLAIN SUIT", "SHARK SUIT",
            };
            uint[] colours =
            {
                0x2B4970u, 0x182A42u, 0x5E6670u, 0x3C2A20u, 0x9D2F52u, 0x24303Fu, 0xEAEFF7u, 0x4C5A3Bu, 0xE2E14Au, 0x2D2A26u,
                0x1F4E8Cu, 0xF2F2EEu, 0x141417u, 0x33434Fu, 0x202737u, 0xE6E2D2u, 0x4C5A3Bu, 0x5A6B3Fu, 0xB8946Au, 0xE07A1Fu,
                0x2F6D5Au, 0x8C9096u, 0x151518u, 0x7A4A2Au, 0x4F7099u, 0x3D7C47u, 0x18191Cu, 0xA8232Au, 0x2D3137u, 0x5E2A2Eu,
                0x3C2A46u, 0xB44536u, 0x1E2A44u, 0x6B5A3Eu, 0xBFD2E6u, 0x6FA7A0u, 0x151C27u, 0xE2C24Au, 0x2B2E33u, 0x7A2E45u,
                0xE9EEF3u, 0x6A3F5Bu, 0xC08A9Eu, 0x33343Au, 0x2B5C9Eu,
                0xC22A2Eu, 0x1B1C20u, 0xD4A640u, 0x4B1F5Eu, 0x5B7A8Cu,
            };
            var looks = new Look[MixFirst + ShirtNames.Length * PantsNames.Length];
            for (int i = 0; i < MixFirst; i++) looks[i] = new Look(names[i], colours[i]);
            for (int s = 0; s < ShirtNames.Length; s++)
                for (int p = 0; p < PantsNames.Length; p++)
                    looks[MixLook(s, p)] = new Look(ShirtNames[s] + " · " + PantsNames[p], ShirtHex[s]);
            return looks;
        }

        static int[] BuildOrder()
        {
            // Street, jacket, hoodie and T-shirt lead; the uniform follows; the rest keep their order.
            int[] first = { 0, 3, 2, 34, 44 };
            var order = new System.Collections.Generic.List<int>(first);
            for (int i = 0; i < Everyday; i++) if (!order.Contains(i)) order.Add(i);
            return order.ToArray();
        }
    }
}
