/*
 * Builds the settings rows for the character tab, the dart rows and the form-change rows. Each row
 * ties a label, a range, a step and a text formatter to a getter and setter over either a menu
 * field or a static on SwingApexGiant, SwingSedation, SwingFormChange or SwingGunner. Every row
 * call is followed by a Def call, and for every row except the camera lens rows that number
 * matches what the tab's reset button writes back by hand. A default changed in one place must
 * therefore be changed in the other. GiantRows is given the tab name so its rows join the
 * character tab, while DartRows and FormChangeRows name their own groups.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Video;
using UnityEngine.InputSystem;


namespace Swing.UnityPort
{
    public sealed partial class SwingSettingsMenu : MonoBehaviour
    {
        /// <summary>
        /// Lays out the character tab in a fixed order. First come the lab rows and the tab's own
        /// sliders, then the giant, cape and garment rows. The reset button is added last.
        /// </summary>
        private void CharacterRows()
        {
            LabRows("character");
            // The getter and setter work on the character index, so its Def of 0 is the first name
            // in the list, "MY GUY".
            G("character", "character", new[] { "MY GUY", "THE SHARK MAN", "THE COLONEL" }, () => character, v => character = v);
            Def(0f);
            // The formatter's "0.00" gives two decimals, so the default reads "x1.12  ·  ...".
            // ToString without a culture uses the current culture, so the decimal mark may differ
            // by machine.
            V("character", "the final villain's size", 1f, 1.4f, 0.01f, () => SwingApexGiant.MeVo, v => SwingApexGiant.MeVo = v, v => "x" + v.ToString("0.00") + "  ·  1.00 is the size he has stood as since his giant");
            Def(1.12f);
            V("character", "big jumps", 1f, 4f, 0.1f, () => jumpBoost, v => jumpBoost = v, v => "x" + v.ToString("0.0") + "  ·  on top of the spring feel");
            Def(2.5f);
            // A toggle still gets a float Def. Here 1 sits beside a reset that sets
            // animalBurstEnabled to true, and in FormChangeRows 0 sits beside false.
            T("character", "on all fours for bursts", () => animalBurstEnabled, v => animalBurstEnabled = v);
            Def(1f);
            V("character", "animal sprint", 0.5f, 5f, 0.1f, () => animalSpeedMaxTime, v => animalSpeedMaxTime = v, v => v.ToString("0.0") + " s held all fours to the fastest");
            Def(2.5f);
            V("character", "animal sprint speed", 1f, 2.2f, 0.05f, () => animalSpeedBoost, v => animalSpeedBoost = v, v => "x" + v.ToString("0.00"));
            Def(1.45f);
            V("character", "animal sprint rest", 0f, 6f, 0.1f, () => animalSpeedGraceTime, v => animalSpeedGraceTime = v, v => v.ToString("0.0") + " s after it stops wearing off");
            Def(2f);
            // The rate is shown rounded to a whole number, so 6 reads "6/s while charging ...".
            // Steps of 0.5, such as 6.5, are shown rounded to a whole number.
            V("character", "animals a second from his hands", 1f, 12f, 0.5f, () => animalSpawnRate, v => animalSpawnRate = v, v => v.ToString("0") + "/s while charging  ·  runs as fast as the frame");
            Def(6f);
            // The count is held as a float with a step of 1, and "0" formatting keeps the label
            // whole.
            V("character", "his animals alive at once", 2f, 150f, 1f, () => animalMaxCount, v => animalMaxCount = v, v => v.ToString("0"));
            Def(80f);
            V("character", "snakes out of his slam", 0f, 24f, 1f, () => animalSlamBurstCount, v => animalSlamBurstCount = v, v => v.ToString("0"));
            Def(12f);
            // The same group string is passed down, so these helpers' rows appear under the
            // character tab rather than in a tab of their own.
            GiantRows("character");
            CapeRows("character");
            GarmentRows("character");
            // The reset closure runs only when the button is pressed, and it writes literal
            // values. Besides this tab's fields, it resets the SwingSedation and SwingGunner
            // values built by DartRows under "game" and the SwingFormChange and NewChange values
            // built by FormChangeRows under "world".
            A("character", "this tab", "RESET TAB", () =>
            {
                character = 0;
                // The index is stored and also passed to SelectCharacter. Every other value here
                // is only assigned.
                SelectCharacter(0);
                jumpBoost = 2.5f;
                animalBurstEnabled = true;
                animalSpeedMaxTime = 2.5f;
                animalSpeedBoost = 1.45f;
                animalSpeedGraceTime = 2f;
                animalSpawnRate = 6f;
                animalMaxCount = 80f;
                animalSlamBurstCount = 12f;
                SwingApexGiant.SlamCount = 12f;
                SwingApexGiant.MeVo = 1.12f;
                SwingApexGiant.GiantSize = 2;
                SwingApexGiant.GiantBodyMode = 0;
                SwingApexGiant.CatSize = 5f;
                SwingApexGiant.SnakeSize = 24f;
                SwingApexGiant.MegPace = 2.6f;
                SwingApexGiant.MegSwimSpeed = 24f;
                SwingApexGiant.MegSprintForm = 46f;
                SwingApexGiant.MegTurn = 1f;
                SwingApexGiant.BearWolfSize = 5f;
                SwingApexGiant.HerbSize = 6f;
                SwingApexGiant.ElephantSize = 2.6f;
                SwingApexGiant.GorillaSize = 17.5f;
                SwingApexGiant.GorillaClimb = 1f;
                SwingApexGiant.EagleSize = 8f;
                SwingApexGiant.CrocSize = 5f;
                SwingApexGiant.CrocCling = 1.4f;
                SwingApexGiant.CrocJumps = 1f;
                SwingApexGiant.SnakeClimb = 1f;
                SwingApexGiant.WallPace = 1f;
                SwingApexGiant.Jump = 1f;
                SwingApexGiant.CrocJump = 0.5f;
                SwingApexGiant.CrocSlowSwim = 6.5f;
                SwingApexGiant.CrocDive = 1.6f;
                SwingApexGiant.GiantSnakeClimb = 1f;
                SwingApexGiant.Alive = 24f;
                SwingApexGiant.GiantTake = 4f;
                SwingApexGiant.GiantCatch = 4f;
                SwingApexGiant.LionTake = 0;
                // Resets every entry in Lenses, not only the nine beasts GiantRows walks.
                // Assigning through lens.Value compiles only if Lens is a reference type, so these
                // writes reach the same objects the lens rows edit.
                foreach (var lens in SwingApexGiant.Lenses) { lens.Value.back = SwingApexGiant.DefCamBack; lens.Value.up = SwingApexGiant.DefCamUp; lens.Value.wider = 0.3f; }
                SwingApexGiant.MegalodonCount = 3f;
                SwingApexGiant.MegalodonSize = 2.5f;
                SwingFormChange.InFor = 0.5f;
                SwingFormChange.ManFor = 1f;
                SwingFormChange.OutFor = 0.8f;
                SwingApexGiant.NewChange = false;
               SwingSedation.PersonDarts = 1f;
               SwingSedation.DartKg = 6f;
               SwingSedation.DartPow = 0.31f;
               SwingSedation.Onset = 3.5f;
               SwingSedation.SleepMin = 8f;
               SwingSedation.SleepMax = 12f;
               SwingSedation.WearAwake = 45f;
               SwingSedation.Groggy = 0.6f;
               SwingSedation.SlowMost = 0.65f;
               // WeaveMost gets TagText, the same value DartRows passes to Def for its weave row.
               SwingSedation.WeaveMost = TagText;
               SwingGunner.DartScopeZoom = 0.5f;
            });
        }

        /// <summary>
        /// Adds the giant-form sliders, then three camera rows for each beast that has a lens, then
        /// the megalodon count and size. Everything goes into group g.
        /// </summary>
        private void GiantRows(string g)
        {
            // MapZoomMax serves as the upper bound here and for the bear and wolf rows, so
            // changing that constant changes these ranges too.
            V(g, "giant cat", 2f, MapZoomMax, 0.1f, () => SwingApexGiant.CatSize, v => SwingApexGiant.CatSize = v, v => "x" + v.ToString("0.0"));
            Def(5f);
            // The choice is stored as an index in LionTake: 0 is "LION" and 1 is "TIGER".
            G(g, "giant cat is a", new[] { "LION", "TIGER" }, () => SwingApexGiant.LionTake, v => SwingApexGiant.LionTake = v);
            Def(0f);
            V(g, "giant snake", 8f, 50f, 1f, () => SwingApexGiant.SnakeSize, v => SwingApexGiant.SnakeSize = v, v => "x" + v.ToString("0"));
            Def(24f);
            V(g, "giant megalodon", 1.5f, 5f, 0.1f, () => SwingApexGiant.MegPace, v => SwingApexGiant.MegPace = v, v => "x" + v.ToString("0.0") + "  ·  beside him, on the floor");
            Def(2.6f);
            V(g, "megalodon cruise", 8f, 50f, 1f, () => SwingApexGiant.MegSwimSpeed, v => SwingApexGiant.MegSwimSpeed = v, v => "x" + v.ToString("0") + "  ·  the top speed it leaves the water at, before he pours power into it");
            Def(24f);
            V(g, "megalodon burst", 15f, 90f, 1f, () => SwingApexGiant.MegSprintForm, v => SwingApexGiant.MegSprintForm = v, v => "x" + v.ToString("0") + "  ·  the speed it parts the water at, the moment he gives it everything");
            Def(46f);
            V(g, "megalodon turn", 0.4f, 2f, 0.05f, () => SwingApexGiant.MegTurn, v => SwingApexGiant.MegTurn = v, v => "x" + v.ToString("0.00") + "  ·  snaps his heading right round the moment he asks");
            Def(1f);
            V(g, "giant bear", 1.5f, MapZoomMax, 0.1f, () => SwingApexGiant.BearWolfSize, v => SwingApexGiant.BearWolfSize = v, v => "x" + v.ToString("0.0"));
            Def(5f);
            V(g, "giant wolf", 1.5f, MapZoomMax, 0.1f, () => SwingApexGiant.HerbSize, v => SwingApexGiant.HerbSize = v, v => "x" + v.ToString("0.0"));
            Def(6f);
            V(g, "giant elephant", 1f, 5f, 0.1f, () => SwingApexGiant.ElephantSize, v => SwingApexGiant.ElephantSize = v, v => "x" + v.ToString("0.0"));
            Def(2.6f);
            V(g, "giant gorilla", 4f, 30f, 0.5f, () => SwingApexGiant.GorillaSize, v => SwingApexGiant.GorillaSize = v, v => "x" + v.ToString("0"));
            Def(17.5f);
            V(g, "giant ape climbs", 0.3f, 3f, 0.05f, () => SwingApexGiant.GorillaClimb, v => SwingApexGiant.GorillaClimb = v, v => "x" + v.ToString("0.00") + "  ·  how fast and how sure he climbs, as a gorilla");
            Def(1f);
            V(g, "giant eagle", 2f, 20f, 0.5f, () => SwingApexGiant.EagleSize, v => SwingApexGiant.EagleSize = v, v => "x" + v.ToString("0"));
            Def(8f);
            V(g, "giant crocodile", 1f, 12f, 0.5f, () => SwingApexGiant.CrocSize, v => SwingApexGiant.CrocSize = v, v => "x" + v.ToString("0"));
            Def(5f);
            V(g, "giant cat clings", 0.5f, 4f, 0.1f, () => SwingApexGiant.CrocCling, v => SwingApexGiant.CrocCling = v, v => "x" + v.ToString("0.0") + "  ·  how long the claws hold");
            Def(1.4f);
            V(g, "wall leaps", 0.3f, 3f, 0.05f, () => SwingApexGiant.SnakeClimb, v => SwingApexGiant.SnakeClimb = v, v => "x" + v.ToString("0.00") + "  ·  along it, off it, and off other walls");
            Def(1f);
            V(g, "giant pace", 0.4f, 2.5f, 0.05f, () => SwingApexGiant.WallPace, v => SwingApexGiant.WallPace = v, v => "x" + v.ToString("0.00") + "  ·  along the ground, on all fours");
            Def(1f);
            V(g, "giant jump", 0.4f, 2.5f, 0.05f, () => SwingApexGiant.Jump, v => SwingApexGiant.Jump = v, v => "x" + v.ToString("0.00") + "  ·  asks asks no more where he lands");
            Def(1f);
            V(g, "giant crocodile jump", 0.1f, 1.5f, 0.05f, () => SwingApexGiant.CrocJump, v => SwingApexGiant.CrocJump = v, v => "x" + v.ToString("0.00") + "  ·  he trades height for the real distance");
            Def(0.5f);
            V(g, "giant crocodile swim", 2f, 16f, 0.5f, () => SwingApexGiant.CrocSlowSwim, v => SwingApexGiant.CrocSlowSwim = v, v => "x" + v.ToString("0") + "  ·  the top speed he leaves the water at, all four limbs");
            Def(6.5f);
            V(g, "giant crocodile dive", 0.4f, 5f, 0.1f, () => SwingApexGiant.CrocDive, v => SwingApexGiant.CrocDive = v, v => "x" + v.ToString("0.00") + "  ·  drive behind it once the water has let go");
            Def(1.6f);
            V(g, "giant snake climbs", 0.3f, 3f, 0.05f, () => SwingApexGiant.GiantSnakeClimb, v => SwingApexGiant.GiantSnakeClimb = v, v => "x" + v.ToString("0.00") + "  ·  how fast and how sure it climbs");
            Def(1f);
            V(g, "birds and crocs alive at once", 4f, 60f, 1f, () => SwingApexGiant.Alive, v => SwingApexGiant.Alive = v, v => "x" + v.ToString("0") + "  ·  down where a city tower turns beast");
            Def(24f);
            V(g, "a giant takes", 1f, 12f, 0.5f, () => SwingApexGiant.GiantTake, v => SwingApexGiant.GiantTake = v, v => "x" + v.ToString("0") + "  ·  the least of his strength a tower made giant knocks him back with");
            Def(4f);
            // The plural follows the rounded value. At 1 the label reads "1 giant"; at 0 or 4 it
            // reads "0 giants" or "4 giants".
            V(g, "the city answers a giant with", 0f, 5f, 1f, () => SwingApexGiant.GiantCatch, v => SwingApexGiant.GiantCatch = v, v => v.ToString("0") + (v == 1f ? " giant" : " giants"));
            Def(4f);

            // The order of this array sets the order of the camera rows in the tab.
            foreach (var beast in new[] { "CAT", "SNAKE", "MEGALODON", "BEAR", "WOLF", "ELEPHANT", "APE", "CROCODILE", "EAGLE" })
            {
                // l is declared inside the loop body, so each iteration's lambdas capture their
                // own variable. Declared outside the loop, every row would edit the last lens
                // found.
                SwingApexGiant.Lens l;
                // A beast with no entry in Lenses is skipped and gets no camera rows.
                if (!SwingApexGiant.Lenses.TryGetValue(beast, out l)) { continue; }
                // "CAT" becomes the label prefix "cat wide".
                var wide = beast.ToLowerInvariant() + " wide";
                V(g, wide + " camera: back", 1f, 16f, 0.1f, () => l.back, v => l.back = v, v => v.ToString("0.0") + "  ·  0.0 is the camera as the man knows it");
                // Def receives the lens's value as it is when the rows are built. That can differ
                // from DefCamBack, DefCamUp and 0.3, which the reset writes.
                Def(l.back);
                V(g, wide + " camera: up", 0f, 24f, 0.2f, () => l.up, v => l.up = v, v => v.ToString("0.0") + "  ·  0.0 is level with him");
                Def(l.up);
                V(g, wide + " camera: lens", 0f, 30f, 1f, () => l.wider, v => l.wider = v, v => v.ToString("0") + "° wider  ·  0 is the size his mass keeps for good");
                Def(l.wider);
            }
            V(g, "megalodons", 1f, 6f, 1f, () => SwingApexGiant.MegalodonCount, v => SwingApexGiant.MegalodonCount = v, v => v.ToString("0"));
            Def(3f);
            V(g, "megalodon size", 1.5f, 4f, 0.1f, () => SwingApexGiant.MegalodonSize, v => SwingApexGiant.MegalodonSize = v, v => "x" + v.ToString("0.0"));
            Def(2.5f);
        }

        /// <summary>
        /// Builds the sedation and scope sliders under the "game" group. Their defaults match the
        /// literals in the character tab's reset.
        /// </summary>
        private void DartRows()
        {
           // The setter stores Mathf.Round(v), so PersonDarts is always whole even if the slider
           // yields a fraction. The label pluralises on the rounded value: 1 reads "1 dart" and 3
           // reads "3 darts".
           V("game", "dart · darts for a person", 1f, 4f, 1f, () => SwingSedation.PersonDarts, v => SwingSedation.PersonDarts = Mathf.Round(v), v => Mathf.RoundToInt(v) + (Mathf.RoundToInt(v) == 1 ? " dart" : " darts"));
           Def(1f);
           // Both weight rows discard their own value in the formatter and show Animals() instead,
           // so the label is rebuilt from AnimalDarts each time it is formatted.
           V("game", "dart · an animal's darts: kg a dart", 1f, 40f, 0.5f, () => SwingSedation.DartKg, v => SwingSedation.DartKg = v, v => Animals());
           Def(6f);
           V("game", "dart · an animal's darts: by its weight", 0.15f, 0.5f, 0.01f, () => SwingSedation.DartPow, v => SwingSedation.DartPow = v, v => Animals());
           Def(0.31f);
           V("game", "dart · takes hold over (a person)", 0.5f, MapZoomMax, 0.5f, () => SwingSedation.Onset, v => SwingSedation.Onset = v, v => v.ToString("0.0") + " s  ·  quicker in a small animal, slower in a big one");
           Def(3.5f);
           // The minimum and maximum sleep rows have separate ranges, 2–240 and 2–300, and neither
           // setter reads the other's value.
           V("game", "dart · asleep at least", 2f, 240f, 1f, () => SwingSedation.SleepMin, v => SwingSedation.SleepMin = v, v => v.ToString("0") + " s");
           Def(8f);
           V("game", "dart · asleep at most", 2f, 300f, 1f, () => SwingSedation.SleepMax, v => SwingSedation.SleepMax = v, v => v.ToString("0") + " s");
           Def(12f);
           V("game", "dart · a dart wears off awake over", MapZoomMax, 180f, 5f, () => SwingSedation.WearAwake, v => SwingSedation.WearAwake = v, v => v.ToString("0") + " s");
           Def(45f);
           // The fraction is shown as a percent: 0.6 reads "60% of a sleep's dose still in it".
           V("game", "dart · groggy on waking", 0f, 0.95f, 0.05f, () => SwingSedation.Groggy, v => SwingSedation.Groggy = v, v => Mathf.RoundToInt(v * 100f) + "% of a sleep's dose still in it");
           Def(0.6f);
           // The label shows what is left rather than the stored amount. At 0.65 it computes (1 −
           // 0.65) × 100 = 35 and reads "to 35% of its own"; at 0 it reads "to 100%".
           V("game", "dart · drowsy: slowest pace", 0f, 0.9f, 0.05f, () => SwingSedation.SlowMost, v => SwingSedation.SlowMost = v, v => "to " + Mathf.RoundToInt((1f - v) * 100f) + "% of its own");
          Def(0.65f);
           V("game", "dart · drowsy: weave", 0f, 30f, 1f, () => SwingSedation.WeaveMost, v => SwingSedation.WeaveMost = v, v => v.ToString("0") + "°");
           Def(TagText);
           // The label pairs the percent with DartScopeTop at the current value and at 1. The
           // default 0.5 reads "50%" followed by both magnifications.
           V("game", "dart · scope: of the sniper's zoom", 0.2f, 0.5f, 0.05f, () => SwingGunner.DartScopeZoom, v => SwingGunner.DartScopeZoom = v, v => Mathf.RoundToInt(v * 100f) + "%  ·  " + SwingGunner.DartScopeTop(v).ToString("0.0") + "x at its most (the sniper's " + SwingGunner.DartScopeTop(1f).ToString("0.0") + "x)");
           Def(0.5f);
       }

        /// <summary>
        /// Lists the dart counts AnimalDarts returns for five fixed weights, one per named animal,
        /// on a single line.
        /// </summary>
        private static string Animals()
        {
           return "cat " + SwingSedation.AnimalDarts(4f) + "  ·  wolf " + SwingSedation.AnimalDarts(45f) + "  ·  lion " + SwingSedation.AnimalDarts(190f) + "  ·  bear " + SwingSedation.AnimalDarts(350f) + "  ·  elephant " + SwingSedation.AnimalDarts(6000f);
        }

        /// <summary>
        /// Builds the form-change toggle and three timing rows under "world". Each row is followed
        /// by its Def and then Move("enemies"), and a new row should keep the same pattern.
        /// </summary>
        private void FormChangeRows()
        {
            // The toggle's Def of 0 pairs with the reset setting NewChange to false.
            T("world", "the form change: the new change for the playable villain", () => SwingApexGiant.NewChange, v => SwingApexGiant.NewChange = v);
            Def(0f);
            Move("enemies");
            // Durations are formatted to two decimals, so the default reads "0.50 s  ·  ...".
            V("world", "the form change: into him (the collapse)", 0.2f, 1.5f, 0.05f, () => SwingFormChange.InFor, v => SwingFormChange.InFor = v, v => v.ToString("0.00") + " s  ·  the form pulled into his core, its mass crushed at the light's height");
            Def(0.5f);
            Move("enemies");
            V("world", "the form change: him between (his beat)", 0.3f, 2.5f, 0.05f, () => SwingFormChange.ManFor, v => SwingFormChange.ManFor = v, v => v.ToString("0.00") + " s  ·  the man there between two forms");
            Def(1f);
            Move("enemies");
            V("world", "the form change: out of him (the eruption)", 0.3f, 2f, 0.05f, () => SwingFormChange.OutFor, v => SwingFormChange.OutFor = v, v => v.ToString("0.00") + " s  ·  its spine and limbs, its mass, its skin settling");
            Def(0.8f);
            Move("enemies");
        }
    }
}
