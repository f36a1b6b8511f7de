using UnityEngine;
using System;

namespace Swing.UnityPort {

    /// <summary>
    /// Sorts the player's position into a zone. The zone decides which forms she can take there and which beasts come to her.
    /// </summary>
    public static class SwingApexZones {
        const float U = 6.76f;
        /// <summary>Narrower than this across, and the place counts as narrow.</summary>
        public const float NarrowM = 11f;
        /// <summary>Above the street by this much is a roof.</summary>
        public const float RoofM = 4f;

        /// <summary>Where she is decides the shape, and the shape decides who will come to her.</summary>
        public enum Zone { Street, Park, Roof, Narrow, Underground, Water, Indoors }

        public static Zone Of(Vector3 at, bool swimming = false) {
            // Positions are scaled by U into the units the city and ocean lookups use; results are
            // divided by U back.
            float wx = at.x * U, wz = at.z * U;
            // Water is checked first, so swimming or a pond wins over a room, a roof or a tunnel
            // at the same spot.
            bool water = swimming || !SwingOcean.IsLand(wx, wz) || SwingCentralPark.IsInPond(wx, wz);
            if (water) return Zone.Water;
            // Rooms are looked up in scaled units, so indoors beats the height tests below.
            if (SwingCityBoxes.RoomAt(at * U) != null) return Zone.Indoors;
            float gr = SwingCityBoxes.StreetSurfaceHeightAt(wx, wz) / U;
            // Half below the street counts as underground only past 1.5, so small dips stay on the
            // street.
            if (at.y < gr - 1.5f) return Zone.Underground;
            if (at.y > gr + RoofM) return Zone.Roof;
            if (SwingCentralPark.IsParkWorld(wx, wz)) return Zone.Park;
            // Either axis under NarrowM is enough; a spot narrow one way and wide the other still
            // counts as narrow.
            if (Across(at, 1f, 0f) < NarrowM || Across(at, 0f, 1f) < NarrowM) return Zone.Narrow;
            return Zone.Street;
        }

        /// <summary>How wide, among the buildings and the street: <see cref="SwingCityBoxes.WalkerClearRun"/> from the centre both ways along <paramref name="dx"/>,<paramref name="dz"/>.</summary>
        public static float Across(Vector3 at, float dx, float dz) {
            // Each side probes up to 60, so Across is capped at 120 in these units.
            float ax = at.x * U, az = at.z * U, ay = at.y * U, away = 60f * U;
            return (SwingCityBoxes.WalkerClearRun(ax, az, ay, dx, dz, away, 0f)
                  + SwingCityBoxes.WalkerClearRun(ax, az, ay, -dx, -dz, away, 0f)) / U;
        }
        /// <summary>The longest clear way from here, found in eight directions because the spot may not be on an axis.</summary>
        public static float LongestRun(Vector3 at) {
            // Eight headings 45 degrees apart, with a probe of 120 one way; the result is the best
            // single direction, not a width.
            float best = 0f, ax = at.x * U, az = at.z * U, ay = at.y * U, away = 120f * U;
            for (int i = 0; i < 8; i++) {
                float a = i * Mathf.PI / 4f;
                best = Mathf.Max(best, SwingCityBoxes.WalkerClearRun(ax, az, ay, Mathf.Sin(a), Mathf.Cos(a), away, 0f) / U);
            }
            return best;
        }

        /// <summary>What you can be <i>here</i> — the forms that make sense under her feet, before asking which she has learned.</summary>
        public static string[] Forms(Zone z) => z == Zone.Roof ? RoofForms
            : ((z == Zone.Street || z == Zone.Park) ? LandForms
            : (z == Zone.Water ? WaterForms
            : (z == Zone.Narrow || z == Zone.Underground ? TightForms : NoForms)));

        static readonly string[] RoofForms  = { "EAGLE", "CAT", "APE" };
        static readonly string[] LandForms  = { "CAT", "BEAR", "WOLF", "ELEPHANT", "APE" };
        static readonly string[] WaterForms = { "MEGALODON", "SHARK" };
        static readonly string[] TightForms = { "SNAKE" };
        static readonly string[] NoForms    = Array.Empty<string>();

        /// <summary>Which of what she has learned fits what she is standing in — <c>null</c> when none of them fit.</summary>
        public static string FormFor(Vector3 at, float away, Func<string, bool> canDrive, out string why, bool swimming = false) {
            why = null; var z = Of(at, swimming);
            var here = Forms(z);
            if (here.Length == 0) { why = z == Zone.Indoors ? "indoors" : "nothing for here"; return null; }
            string want = null;
            if (z == Zone.Street || z == Zone.Park) {
                // Street and Park prefer ELEPHANT when far away with a run over 60, BEAR when
                // close in a span under 22 across, else CAT.
                if (away > 30f && LongestRun(at) > 60f) want = "ELEPHANT"; else if (away < 14f && Mathf.Min(Across(at, 1f, 0f), Across(at, 0f, 1f)) < 22f) want = "BEAR"; else want = "CAT";
            }
            // The preferred form is tried first; if it fails only Fits, its reason stays in why
            // unless a later form fits.
            if (want != null && canDrive(want) && SwingApexGiant.FormReady(want) && SwingApexGiant.Fits(want, at, out why)) return want;
            // Later failures overwrite why, so a null return reports the last form that did not
            // fit, or null if none was ready.
            foreach (var f in here) if (f != want && canDrive(f) && SwingApexGiant.FormReady(f)) {
                if (SwingApexGiant.Fits(f, at, out string w)) { why = null; return f; }
                why = w;
            }
            return null;
        }

        /// <summary>Where she is decides who comes to her.</summary>
        public static SwingApexBeasts.Kind SprayFor(Vector3 at, int phase, bool swimming = false) =>
            Of(at, swimming) switch {
                Zone.Water => SwingApexBeasts.Kind.Fuel,
                Zone.Narrow or Zone.Underground or Zone.Indoors => SwingApexBeasts.Kind.Snakes,
                Zone.Roof => SwingApexBeasts.Kind.All,
                _ => phase <= 1 ? SwingApexBeasts.HisCats : (phase == 2 ? SwingApexBeasts.Kind.Wolves : SwingApexBeasts.Kind.All)
            };
    }
}
