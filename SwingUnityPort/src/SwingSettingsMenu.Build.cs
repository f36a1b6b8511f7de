using System.Collections.Generic;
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

            // The map's places the lair's own ride takes her to: the names LairPlace gives its one place.
            _edgePlaces = new HashSet<string> { "THE BASE", "THE STATION" };

            // The noir map: paper-toned water behind the chart, hairline rules on the ink bars,
            // reading text a step under white, the scale bar in the ink it draws on the chart with.
            NWater = new Color(0.80f, 0.79f, 0.75f);                 // chosen
            NRule = new Color(1f, 1f, 1f, 0.2f);                     // chosen
            NRead = new Color(1f, 1f, 1f, 0.8f);                     // chosen
            NMapInk = new Color(0.078f, 0.071f, 0.063f, 0.9f);       // chosen

            // Screen mode by ModeFor's index: 0 exclusive full screen, 1 a full-screen window, 2 a window.
            ScreenNames = new[] { "FULL SCREEN", "BORDERLESS", "WINDOWED" };
            // Frame limit: index 0 is FrameIndex's fallback, the engine's own (-1); the rest by the rate.
            FrameNames = new[] { "OFF", "30", "60", "120", "144" };
            FrameRates = new[] { -1, 30, 60, 120, 144 };                                  // chosen rates
            // By QLow, QMed, QHigh, QCustom; the last is the one SetQualityRow steps past.
            QualityNames = new[] { "LOW", "MEDIUM", "HIGH", "MANUAL" };
            // Rows Low and Medium also force: the row's group.label, its Low value, its Medium value.
            QualityExtras = new[]
            {
                ("fx.most particles at once", 2000f, 3000f),                          // chosen
                ("fx.reach from the camera", 80f, 110f),                              // chosen
                ("character.people's cloth · at once", 2f, 4f),                       // chosen
                ("character.cloth details · at once", 8f, 16f),                       // chosen
                ("vehicles.insides · full detail within (m)", 10f, 18f),              // chosen
            };
            InkOff = new Color(1f, 1f, 1f, 0.35f);                                    // chosen

            // The army rows an arrangement sets, one per value of an arrangement's set.
            ArmyArranged = new[] { "men at once", "stand-ins", "trucks", "helicopters", "body pool",
                "count to kill", "men's shadows", "shadow cascades", "lamps", "lamp shadows",
                "truck lamps", "far ranks", "view reach", "shadow reach", "searchlights", "bridge shut",
                "car lamps out", "cars hidden", "rooms hidden", "insides shut", "torches" };          // chosen keys

            // The developer panel: dark, hairline edges, cyan for values and what is picked.
            CPanel = new Color(0.04f, 0.05f, 0.07f, 0.92f);          // chosen
            CBorder = new Color(1f, 1f, 1f, 0.14f);                  // chosen
            CText = new Color(0.86f, 0.89f, 0.93f);                  // chosen
            CTitle = new Color(0.95f, 0.97f, 1f);                    // chosen
            CHint = new Color(0.6f, 0.65f, 0.72f);                   // chosen
            CCyan = new Color(0.3f, 0.9f, 1f);                       // chosen
            CTab = new Color(0.7f, 0.75f, 0.82f);                    // chosen
            CTabEdge = new Color(1f, 1f, 1f, 0.22f);                 // chosen
            CChaosBg = new Color(0.12f, 0.05f, 0.06f, 0.9f);         // chosen
            CChaosTx = new Color(0.95f, 0.75f, 0.72f);               // chosen
            CChaosEd = new Color(0.6f, 0.25f, 0.25f, 0.7f);          // chosen
            CRed = new Color(1f, 0.3f, 0.28f);                       // chosen
            CRedEdge = new Color(0.95f, 0.2f, 0.17f);                // chosen
            CLabel = new Color(0.82f, 0.86f, 0.9f);                  // chosen
            CLabelSel = Color.white;                                 // chosen
            CSelBg = new Color(0.3f, 0.9f, 1f, 0.14f);               // chosen
            CSelEdge = new Color(0.3f, 0.9f, 1f, 0.6f);              // chosen
            CHoverBg = new Color(1f, 1f, 1f, 0.07f);                 // chosen
            CToastBg = new Color(0.02f, 0.1f, 0.13f, 0.95f);         // chosen
            CTrack = new Color(1f, 1f, 1f, 0.15f);                   // chosen
            CMapDim = new Color(0f, 0f, 0f, 0.7f);                   // chosen
            // The subway stations in the orange the map draws the transit line in.
            CStation = new Color(0.93f, 0.45f, 0.13f);
            CPeer = new Color(1f, 0.55f, 0.9f);                      // chosen
            CWaypoint = new Color(1f, 0.78f, 0.25f);                 // chosen
            CWarehouse = new Color(1f, 0.42f, 0.24f);                // chosen
            CDam = new Color32(120, 160, 190, 255);                  // chosen
            CRock = new Color32(170, 160, 150, 255);                 // chosen
            CZoo = new Color32(120, 200, 90, 255);                   // chosen
            CCourse = new Color32(255, 200, 60, 255);                // chosen
            CRange = new Color32(230, 110, 60, 255);                 // chosen
            CMarina = new Color32(70, 170, 230, 255);                // chosen
            CCarrier = new Color32(150, 170, 190, 255);              // chosen

            // The four chaos buttons, lower-cased into Chaos: max, min, default, anything else at random;
            // the third is the one drawn red.
            ChaosModes = new[] { "MIN", "MAX", "CHAOS", "DEFAULT" };

            // The real menu's categories: id, label, what it holds. "sandbox" shows only in sandbox play
            // or a room, "graphics" rescans the screen, "controls" adds the control pictures.
            Cats = new string[,]
            {
                { "game", "GAME", "Who you play and how the game plays." },                              // chosen
                { "graphics", "GRAPHICS", "The screen, the frame rate and how much is drawn." },         // chosen
                { "audio", "AUDIO", "How loud the game is." },                                           // chosen
                { "controls", "CONTROLS", "The mouse, the pad and what every button does." },            // chosen
                { "sandbox", "SANDBOX", "His powers and the giants, dialled for free play." },           // chosen
            };

            // The real menu's rows: category, the row's group.label, its label there, what it says.
            Table = new[]
            {
                new Line("game", "character.character", "Character",
                    "Who you play as. Beat the final villain to open the others."),
                new Line("game", "character.villain", "Villain", "Who the story sets against you."),
                new Line("game", "game.camera · medium view", "Camera distance", "How far behind him the camera sits."),
                new Line("game", "world.the man's voice: a giant's voice in a giant form", "Giant voice",
                    "His voice goes deep and huge when he takes a giant form."),
                new Line("graphics", "real.screen mode", "Screen mode",
                    "Full screen, a borderless window or a window. Press {A|ENTER} to apply."),
                new Line("graphics", "real.resolution", "Resolution",
                    "The size the game draws at. Press {A|ENTER} to apply."),
                new Line("graphics", "real.brightness", "Brightness", "Lighter or darker, for your screen and your room."),
                new Line("graphics", "real.vsync", "V-sync", "Waits for the screen, so the picture never tears."),
                new Line("graphics", "real.frame limit", "Frame limit", "The most frames a second the game draws."),
                new Line("graphics", "real.quality", "Quality",
                    "Low and Medium draw less, for a faster game. High is the game as made."),
                new Line("graphics", "fx.most particles at once", "Particles", "The most sparks, smoke and debris at once."),
                new Line("graphics", "fx.reach from the camera", "Effects distance", "How far away effects are still drawn."),
                new Line("audio", "real.effects", "Effects volume", "How loud the sound effects are."),
                new Line("controls", "real.mouse sensitivity", "Mouse sensitivity", "How far the camera turns for a move of the mouse."),
                new Line("controls", "real.vibration", "Vibration", "The pad shakes with hits, landings and blasts."),
                new Line("sandbox", "character.big jumps", "Big jumps", "How high he jumps."),
                new Line("sandbox", "character.the final villain's size", "Villain size", "How big the final villain stands."),
                new Line("sandbox", "character.on all fours for bursts", "Animal sprint", "He drops to all fours to burst ahead."),
                new Line("sandbox", "character.animal sprint speed", "Animal sprint speed", "How fast he runs on all fours."),
                new Line("sandbox", "character.his animals alive at once", "Animals at once", "The most of his animals alive at once."),
                new Line("sandbox", "character.snakes out of his slam", "Snakes from a slam", "How many snakes his slam lets loose."),
                new Line("sandbox", "character.giant pace", "Giant pace", "How fast the giant forms move."),
                new Line("sandbox", "character.giant jump", "Giant jump", "How high the giant forms jump."),
            };
        }

        /// <summary>
        /// Every tab's rows once: the builders (the villain row last, as it moves itself up), the
        /// cape and parachute rows moved onto the chute tab, the real menu over them, the tuned
        /// defaults, then the saved values.
        /// </summary>
        void Build()
        {
            CharacterRows(); GiantRideRows(); DartRows(); GunLightRows(); FormChangeRows(); GiantVoiceRows(); TurnEscapeRows();
            ApexTowerRows(); FxRows(); SpaceplaneRows(); VehicleRows(); AnimalRows(); ClothTab(); VillainRow();
            BuildReal();
            Dial();
            _built = true;
            _rowsBuilt++;
            LoadPrefs();
            RealAfterLoad();
        }

        // ---- the character tab's own values (their defaults are the tab's Def values) ----

        /// <summary>The chosen character: 0 MY GUY, 1 THE SHARK MAN, 2 THE COLONEL. It is the one the
        /// final villain's switch puts on him (SwingFinalVillain.Wanted), through the bindings' own
        /// pair: a character not earned is refused there.</summary>
        private int character
        {
            get => SettingBindings.Instance.GetFinalVillain();
            set => SettingBindings.Instance.SetFinalVillain(value);
        }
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

        /// <summary>The rows SwingSettingsDialed names (by group.key) take its tuned default and are
        /// marked Dialed, so the saved values' load starts them on it.</summary>
        void Dial()
        {
            int n = 0;
            foreach (Row r in _rows)
            {
                if (r.Type == RowType.Act || !SwingSettingsDialed.TryGet(r.Group + "." + r.Key, out float v)) continue;
                r.Default = v;
                r.Dialed = true;
                n++;
            }
            Debug.Log("[SWING] settings · " + n + " rows on their tuned defaults");
        }

        /// <summary>Wear the chosen character: SwingFinalVillain switches him over (MY GUY gives him his
        /// own look, size and wheel back).</summary>
        private void SelectCharacter(int i)
        {
            character = Mathf.Clamp(i, 0, 2);
            Debug.Log("[SWING] settings · character " + SwingFinalVillain.Names[character]);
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
