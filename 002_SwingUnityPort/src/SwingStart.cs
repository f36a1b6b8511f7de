using System;
using UnityEngine;

namespace Swing.UnityPort
{
    /// The start. The game has no scene file, so nothing else makes what the scene held: the
    /// player, the camera rig with its camera, the home screen and the city's standing objects
    /// that the other files look up and nobody adds. Each is made by name, so a class that is
    /// not in the build yet is passed over and comes in as soon as it is.
    public static class SwingStart
    {
        /// One object a row: its name, then its components, in the order they are added.
        static readonly string[][] Scene = {
            new[] { "Player", "SwingPlayerMotor", "SwingInput", "SwingPlayerCombatState", "SwingPlayerDamage",
                "SwingCombat", "SwingWebSystem", "SwingWebThrow", "SwingWebStrike", "SwingAirTricks", "SwingLockOn", "SwingElectricArc",
                "SwingGunner", "SwingProceduralRig" },
            new[] { "Main Camera", "SwingCameraRig" },
            new[] { "SwingHomeScreen", "SwingHomeScreen" },
            new[] { "SwingWorldSession", "SwingWorldSession" },
            new[] { "SwingCityGenerator", "SwingCityGenerator" },
            new[] { "SwingTraffic", "SwingTraffic" },
            new[] { "SwingParkedCars", "SwingParkedCars" },
            new[] { "SwingBroadwayCars", "SwingBroadwayCars" },
            new[] { "SwingBystanders", "SwingBystanders" },
            new[] { "SwingRival", "SwingRival" },
            new[] { "SwingSignage", "SwingSignage" },
            new[] { "SwingOpponentDirector", "SwingOpponentDirector" },
            new[] { "SwingOcean", "SwingOcean" },
            new[] { "SwingStreetLamps", "SwingStreetLamps" },
            new[] { "SwingSpiderSense", "SwingSpiderSense" },
            new[] { "SwingPigeons", "SwingPigeons" },
            new[] { "SwingBeacons", "SwingBeacons" },
        };

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            foreach (var row in Scene)
            {
                GameObject go = null;
                for (int i = 1; i < row.Length; i++)
                {
                    Type t = typeof(SwingStart).Assembly.GetType("Swing.UnityPort." + row[i]);
                    if (t == null) continue;
                    if (go == null)
                    {
                        go = new GameObject(row[0]);
                        if (row[0] == "Main Camera") { go.tag = "MainCamera"; go.AddComponent<Camera>(); go.AddComponent<AudioListener>(); }
                        if (row[0] == "Player") go.tag = "Player";
                    }
                    go.AddComponent(t);
                }
                if (go != null) Debug.Log("[SWING] start · " + row[0]);
            }
        }
    }
}
