/*
 * Holds references to the street's surface textures and resets the whole street for a fresh game.
 * The sweep runs a fixed list of reset steps across fires, cars, bodies, people, debris, lamps,
 * glass and props, one after another. Each step goes through a local wrapper that catches its
 * exception, logs it with the step's name, and moves on to the next step. Steps that return a
 * positive count add it to a summary, which is logged at the end with the elapsed time.
 */
using UnityEngine;
using Random = UnityEngine.Random;

namespace Swing.UnityPort
{
    /// The textures for the street's paving, gravel and grime.
    internal sealed class SwingStreetSurfaces : ScriptableObject
    {
        /// <summary>
        /// Five texture slots set on the asset; nothing here reads them.
        /// </summary>
        public Texture2D pavingNormal, pavingColour, gravelNormal, gravelColour, grime;
    }

    public static class SwingStreetSweep
    {
        /// Puts the street back to a clean slate for a fresh game. Each step that fails is
        /// logged and skipped; the counts of what was cleared are logged at the end.
        public static void Sweep()
        {
            // Times the whole sweep for the closing log line.
            System.Diagnostics.Stopwatch took = System.Diagnostics.Stopwatch.StartNew();
            System.Text.StringBuilder said = new System.Text.StringBuilder(256);
            // A count above zero appends " what n ·"; zero or a negative count adds nothing.
            void Try(string what, System.Func<int> a)
            {
                try { int n = a(); if (n > 0) said.Append(' ').Append(what).Append(' ').Append(n).Append(" ·"); }
                catch (System.Exception e) { Debug.LogException(e); Debug.LogWarning("[SWING] home · couldn't sweep " + what); }
            }
            // Do wraps an action as a step that returns 0, so it is guarded but never shows in the
            // summary.
            void Do(string what, System.Action a) => Try(what, () => { a(); return 0; });

            Do("him alight", SwingFire.PutOutPlayer);
            Try("fires", SwingFire.ClearAll);
            Try("burnt cars", SwingCarFire.ClearAll);
            Do("the store's fire", SwingStoreFire.Strike);
            Try("loose cars", SwingLooseCars.RetireAll);
            Try("cruisers", SwingCopCars.PutAllAway);
            Try("trucks", SwingVanController.PoolAll);
            Do("his truck", SwingDepot.ResetHisTruck);
            Do("the army", SwingArmy.Clear);
            Try("dead in cars", SwingTrafficOccupants.ClearAllGore);
            Try("seat bodies", SwingSeatBody.DiscardAll);
            Try("seated bodies", SwingSeatedBodies.DiscardAll);
            Try("people", SwingBystanders.Reseed);
            // Skipped quietly when there is no live opponent director.
            Do("men on foot", () => { SwingOpponentDirector od = SwingOpponentDirector.Live; if (od != null) od.RespawnOpponents(); });
            Try("debris", SwingBreakable.ClearDebris);
            Try("glass", SwingGlassShards.ClearAll);
            Try("stains", SwingCarGore.ClearAll);
            Try("holes", SwingBulletMark.ClearAll);
            Do("skid marks", SwingSkidMarks.Clear);
            Try("lamps", SwingFarRepair.FixAll);
            Do("street lamps", SwingStreetLamps.RelightAll);
            Try("park lamps", SwingCentralPark.StandLamps);
            Try("plaza lamps", SwingPocketPlaza.StandLamps);
            Try("lot poles", SwingLotFill.StandPoles);
            Do("beacons", () => { SwingBeacons b = SwingBeacons.Instance; if (b != null) b.MendAll(); });
            Do("warehouse lamps", SwingWarehouseLamps.MendAll);
            Do("the razor", SwingRazor.SendHome);
            Do("room lamps", SwingRoomLamp.MendAll);
            Do("depot lamps", SwingDepot.MendLamps);
            Do("store lamps", SwingJewelryStore.MendLamps);
            Do("range lamps", SwingRangeLamps.MendAll);
            Do("the marina", SwingBoats.MendMarinaNow);
            // Both outage lifts share one step, so if the first throws, the second is skipped.
            Do("blackouts", () => { SwingBlackout.LiftAll(); SwingSignage.LiftOutages(); });
            Try("signs", SwingSignage.MendBoards);
            Try("windows", SwingWindowBreak.ClearAll);
            Try("panes", SwingApartmentGlass.MendAll);
            // Includes inactive objects and counts only the panes that were broken and mended.
            Try("car glass", () => { int n = 0; foreach (SwingCarGlass g in Object.FindObjectsByType<SwingCarGlass>(FindObjectsInactive.Include, FindObjectsSortMode.None)) if (g != null && g.Broken) { g.Mend(); n++; } return n; });
            Try("props", SwingStreetProps.ResetAll);
            Try("roof gear", SwingRooftops.ResetAll);
            // Trims the trailing separator, prints " nothing to sweep" when no step reported a
            // count, and rounds the time to whole milliseconds.
            Debug.Log("[SWING] home · the street swept in " + took.Elapsed.TotalMilliseconds.ToString("0") + " ms:" + (said.Length > 0 ? said.ToString().TrimEnd('·', ' ') : " nothing to sweep"));
        }
    }
}
