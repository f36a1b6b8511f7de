using System;
using System.Collections.Generic;
using System.Reflection;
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
                "SwingGunner", "SwingFirePower", "SwingSpeedSurface", "SwingSpinAttack" },
            new[] { "Player/Model", "SwingProceduralRig" },
            new[] { "Main Camera", "SwingCameraRig", "SwingCabinMuffle" },
            new[] { "SwingHomeScreen", "SwingHomeScreen" },
            new[] { "SwingCityGenerator", "SwingCityGenerator" },
            new[] { "SwingWorldSession", "SwingWorldSession" },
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
            new[] { "SwingNet", "SwingNet" },
            new[] { "SwingDriver", "SwingDriver" },
            new[] { "SwingBullets", "SwingBullets" },
            new[] { "SwingCourseMission", "SwingCourseMission" },
            new[] { "SwingRangeMission", "SwingRangeMission" },
            new[] { "SwingRingRun", "SwingRingRun" },
            new[] { "SwingFlowHud", "SwingFlowHud" },
            new[] { "SwingSub", "SwingSub" },
            new[] { "Helicopter_0", "SwingHeli" },
            new[] { "SwingSpaceplaneBay", "SwingSpaceplaneBay" },
            new[] { "SwingShaderWarm", "SwingShaderWarm" },
            new[] { "SwingAlleyCourseHotkey", "SwingAlleyCourseHotkey" },
        };

        /// The scene's references that name an object rather than a type: class, field, object.
        static readonly string[][] Links = {
            new[] { "SwingWorldSession", "player", "Player" },
            new[] { "SwingCameraRig", "target", "Player" },
            new[] { "SwingPlayerMotor", "facingRoot", "Player/Model" },
        };

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            // The objects are made inactive, as a scene is loaded: their Awake runs once the
            // references between them are in, when they are switched on in the table's order.
            var made = new List<(string name, GameObject go)>();
            var parts = new List<Component>();
            foreach (var row in Scene)
            {
                GameObject go = null;
                for (int i = 1; i < row.Length; i++)
                {
                    Type t = typeof(SwingStart).Assembly.GetType("Swing.UnityPort." + row[i]);
                    if (t == null) continue;
                    if (go == null)
                    {
                        int slash = row[0].LastIndexOf('/');
                        go = new GameObject(row[0].Substring(slash + 1));
                        go.SetActive(false);
                        if (slash > 0) go.transform.SetParent(made.Find(m => m.name == row[0].Substring(0, slash)).go.transform, false);
                        if (row[0] == "Main Camera") { go.tag = "MainCamera"; go.AddComponent<Camera>(); go.AddComponent<AudioListener>(); }
                        if (row[0] == "Player") go.tag = "Player";
                        made.Add((row[0], go));
                    }
                    parts.Add(go.AddComponent(t));
                }
            }
            foreach (var c in parts) Link(c, made, parts);
            foreach (var (name, go) in made)
            {
                go.SetActive(true);
                Debug.Log("[SWING] start · " + name);
            }
        }

        /// Fills a component's empty scene fields (public, or marked SerializeField) that hold a
        /// component: the one of that type on its own object, else on any of the start's objects;
        /// a Camera is the main camera's. Fields that name an object come from Links; an empty
        /// material, or list of them, is a blank placeholder.
        static void Link(Component c, List<(string name, GameObject go)> made, List<Component> parts)
        {
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (FieldInfo f in c.GetType().GetFields(all))
            {
                if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                // Art the scene gave and no file holds: a blank placeholder material.
                if (f.FieldType == typeof(Material) && f.GetValue(c) as Material == null)
                    f.SetValue(c, new Material(Shader.Find("Standard")) { name = f.Name });
                // An empty list of them likewise, a slot each: the city's facade walls take four,
                // one for each of SwingTimeOfDay's facade colours.
                if (f.FieldType == typeof(Material[]) && !(f.GetValue(c) is Material[] list && list.Length > 0))
                    f.SetValue(c, Array.ConvertAll(new[] { 0, 1, 2, 3 }, i => new Material(Shader.Find("Standard")) { name = f.Name + i }));
                if (!typeof(Component).IsAssignableFrom(f.FieldType) || f.GetValue(c) as UnityEngine.Object != null) continue;
                Component v = null;
                if (f.FieldType == typeof(Transform))
                {
                    foreach (var l in Links)
                        if (l[0] == c.GetType().Name && l[1] == f.Name) v = made.Find(m => m.name == l[2]).go?.transform;
                }
                else v = c.GetComponent(f.FieldType) ?? parts.Find(p => f.FieldType.IsInstanceOfType(p))
                    ?? (f.FieldType == typeof(Camera) ? made.Find(m => m.name == "Main Camera").go?.GetComponent<Camera>() : null);
                if (v != null) f.SetValue(c, v);
            }
        }
    }
}
