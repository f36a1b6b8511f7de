namespace Swing.UnityPort
{
    /// <summary>
    /// The looks the story's landing puts on its people, shared by the jobs that bring the same
    /// people back: the shark man's grey crew and the colonel's soldiers.
    /// </summary>
    public static class SwingStoryLanding
    {
        /// <summary>The shark man's crewman: the crew set, grey-skinned, bare-chested.</summary>
        public static SwingCharacterSkinData CrewLook()
        {
            SwingCharacterSkinData look = SwingCharacterSkin.Default();
            look.outfitPreset = 46;                 // the crewman's set
            look.skinColor = "#2C2D33";
            look.clothingColor = "";
            look.parts.Clear();
            return look;
        }

        /// <summary>One of the colonel's men: the uniform set in his olive, capped, without his medals.</summary>
        public static SwingCharacterSkinData SoldierLook()
        {
            SwingCharacterSkinData look = SwingCharacterSkin.Default();
            look.parts.Clear();
            look.outfitPreset = 1;
            look.clothingColor = "#4C5A3B";
            look.skinColor = "#C49A7A";
            look.headgear = 12;
            look.medals = 0;
            return look;
        }
    }
}
