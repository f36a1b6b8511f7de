using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingSettingsMenu : MonoBehaviour
    {
        // The tabs, one per row builder's group and per tab that Move or ClothTab sends rows to,
        // then the animal pages: id, then label. The time-of-day names by the hour they start at.
        static SwingSettingsMenu()
        {
            Groups = new string[,] { { "game", "GAME" }, { "character", "CHARACTER" }, { "chute", "CHUTE" }, { "giant ride", "GIANT RIDE" },
                { "world", "WORLD" }, { "enemies", "ENEMIES" }, { "fx", "FX" }, { "volume", "VOLUME" }, { "vehicles", "VEHICLES" },
                { "spaceplane", "SPACEPLANE" }, { "animals · ape", "APE" }, { "animals · lion", "LION" },
                { "animals · giant spider", "GIANT SPIDER" }, { "animals · great white shark", "GREAT WHITE SHARK" }, { "animals · rhino", "RHINO" } };
            TodMarks = new[] { (0f, "night"), (5f, "dawn"), (8f, "morning"), (12f, "noon"), (14f, "afternoon"), (18f, "dusk"), (21f, "night") };
        }

        /// <summary>
        /// Every tab's rows once: the builders (the villain row last, as it moves itself up), the
        /// cape and parachute rows moved onto the chute tab, the real menu over them, then the
        /// saved values.
        /// </summary>
        void Build()
        {
            CharacterRows(); GiantRideRows(); DartRows(); GunLightRows(); FormChangeRows(); GiantVoiceRows(); TurnEscapeRows();
            ApexTowerRows(); FxRows(); SpaceplaneRows(); VehicleRows(); AnimalRows(); ClothTab(); VillainRow();
            BuildReal();
            _built = true;
            _rowsBuilt++;
            LoadPrefs();
            RealAfterLoad();
        }

        // ---- the character tab's own values (their defaults are the tab's Def values) ----

        /// <summary>The chosen character: 0 MY GUY, 1 THE SHARK MAN, 2 THE COLONEL.</summary>
        private int character;
        private bool animalBurstEnabled = true;
        private float animalSpeedMaxTime = 2.5f;
        private float animalSpeedBoost = 1.45f;
        private float animalSpeedGraceTime = 2f;
        private float animalSpawnRate = 6f;
        private float animalMaxCount = 80f;
        private float animalSlamBurstCount = 12f;

        // Kept here until the motor is found, then the motor's own value is the one.
        private float _jumpBoost = 2.5f;
        private float jumpBoost
        {
            get => motor != null ? motor.jumpBoost : _jumpBoost;
            set { _jumpBoost = value; if (motor != null) motor.jumpBoost = value; }
        }

        /// <summary>Wear the chosen character.</summary>
        private void SelectCharacter(int i)
        {
            character = Mathf.Clamp(i, 0, 2);
            Debug.Log("[SWING] settings · character " + character);
        }

        /// <summary>One screen size for the resolution list; a size already listed is skipped.</summary>
        void AddRes(int w, int h)
        {
            if (w <= 0 || h <= 0) return;
            var r = new Vector2Int(w, h);
            if (!_res.Contains(r)) _res.Add(r);
        }

        /// <summary>A heading in the map's drop-down list; big for a chapter-sized heading.</summary>
        void HeadRow(string head, Color tint, bool big, string note)
        {
            _dropRows.Add(new DropRow { head = head, tint = tint, big = big, note = note,
                place = -1, chapter = -1, cut = -1, h = big ? 28f : 24f });
        }

        /// <summary>
        /// A place the game has laid out, at (metres): a row of the map's list and a pin to set.
        /// story names the pin when it differs from the place's name.
        /// </summary>
        void FromGame(string group, string name, string note, Vector3 at, bool exact = false,
            Color tint = default, string story = null)
        {
            _places.Add(new Place { group = group, name = name, note = note ?? "", at = at, exact = exact,
                tint = tint, label = story ?? name.ToLowerInvariant() });
        }
    }
}
