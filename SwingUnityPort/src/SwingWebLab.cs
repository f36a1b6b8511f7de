/*
 * Reads key=value pairs from the page URL's query string before the first scene loads, or from an
 * environment variable when there is no URL. It applies render scale, radius, light budget,
 * quality level and the forward flag once, and records which named systems to hold off and which
 * renderers to hide. When anything parsed, Boot creates a hidden persistent object carrying
 * Runner, which re-applies the off and hide lists every half second for the first 20 seconds. With
 * bench on, Runner also strips systems step by step, averages frame times for each step and draws
 * the table on screen.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Web build test harness. Active only under a query string, so itch and
    /// the installer are untouched.
    /// <para>
    ///   ?rs=0.4  render scale (0.25 .. 1.0)        — the single most valuable knob in the browser
    ///   ?bench=1 labelled frame-times for each benchmark phase
    ///   ?quality=N  use Project Settings quality level N
    ///   ?shadows=0  shadows off
    ///   ?lights=N   point-light budget in the deferred module (0..64)
    ///   ?forward=1  refuse the deferred path whatever the build says
    ///   ?off=a,b    switch named systems off: traffic, cars, people, enemies, signs,
    ///               beacons, lamps, props, radar, bake, subway, ocean, tod,
    ///               apartment, postfx
    /// </para>
    /// The settings act at boot; the systems named in ?off and ?hide are held
    /// off on a short poll instead.
    /// </summary>
    public static class SwingWebLab
    {
        /// <summary>
        /// Keys are URL-unescaped and lowercased; values are unescaped but keep their case. A
        /// repeated key keeps its last value because the indexer overwrites.
        /// </summary>
        static readonly Dictionary<string, string> _q = new Dictionary<string, string>();
        /// <summary>
        /// Lowercased, trimmed keys from ?off. Keys that are not in Systems are still stored, but
        /// Hold ignores them.
        /// </summary>
        static readonly HashSet<string> _off = new HashSet<string>();
        /// <summary>
        /// Lowercased, trimmed substrings from ?hide, matched against the renderer keys built in
        /// HideByName.
        /// </summary>
        static readonly HashSet<string> _hide = new HashSet<string>();
        /// <summary>
        /// Set once at boot from ?bench. It gates both the Bench coroutine and the OnGUI overlay.
        /// </summary>
        static bool _bench;

        // Systems held off by disabling the component; everything else has its
        // GameObject deactivated.
        static readonly HashSet<string> ComponentOnly = new HashSet<string>
            { "postfx", "radar", "bake", "tod" };

        /// <summary>
        /// Maps each ?off key to type names that Hold resolves by reflection. A name with no
        /// matching type in Assembly-CSharp is skipped without a log.
        /// </summary>
        static readonly Dictionary<string, string[]> Systems = new Dictionary<string, string[]>
        {
            { "traffic",   new[] { "SwingTraffic", "SwingTrafficOccupants", "SwingTrafficLights", "SwingCopCars", "SwingVanController" } },
            { "cars",      new[] { "SwingParkedCars", "SwingBroadwayCars", "SwingLooseCars" } },
            { "people",    new[] { "SwingBystanders" } },
            { "enemies",   new[] { "SwingOpponentDirector", "SwingRival", "SwingHeli" } },
            { "signs",     new[] { "SwingSignage" } },
            { "beacons",   new[] { "SwingBeacons" } },
            { "lamps",     new[] { "SwingStreetLamps" } },
            { "props",     new[] { "SwingStreetPropsDriver" } },
            { "radar",     new[] { "SwingRadar" } },
            { "bake",      new[] { "SwingLightBake", "SwingDynamicLightProbe" } },
            { "subway",    new[] { "SwingSubwayTrain", "SwingSubwayEntrance" } },
            { "ocean",     new[] { "SwingOcean" } },
            { "tod",       new[] { "SwingTimeOfDay" } },
            { "apartment", new[] { "SwingApartmentLights", "SwingApartmentGlass", "SwingApartmentLift", "SwingApartmentWindow", "SwingApartmentDoor", "SwingApartmentLiftDoor" } },
            { "postfx",    new[] { "SwingPostFX", "SwingDeferredFog" } },
        };

        /// <summary>
        /// ?radius=N  radius override (2..12).
        /// ?forward=1 skip the deferred path.
        /// </summary>
        public static int RadiusOverride;
        /// <summary>
        /// True when ?forward is present with any value other than exactly "0", so ?forward=no also
        /// turns it on.
        /// </summary>
        public static bool ForceForward;

        /// <summary>
        /// If the URL has no '?' or no pair parses, Boot returns before any setting changes and no
        /// Runner is created.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot()
        {
            // absoluteURL is empty outside a browser build, so other runs can pass the same query
            // through the variable, e.g. "x?rs=0.5".
            var href = Application.absoluteURL;
            if (string.IsNullOrEmpty(href))
                href = System.Environment.GetEnvironmentVariable("SWING_WEBLAB") ?? "";
            var qi = href.IndexOf('?');
            if (qi < 0) return;
            // Pairs without '=' or with an empty key are dropped. For example, "?bench&rs=0.5"
            // keeps only rs, so bench stays off.
            foreach (var kv in href.Substring(qi + 1).Split('&'))
            {
                var eq = kv.IndexOf('=');
                if (eq > 0)
                    _q[System.Uri.UnescapeDataString(kv.Substring(0, eq)).ToLowerInvariant()] =
                        System.Uri.UnescapeDataString(kv.Substring(eq + 1));
            }
            if (_q.Count == 0) return;

            float rs;
            // ?rs=2 becomes 1 and ?rs=0.1 becomes 0.25. A value that does not parse leaves
            // RenderScale unchanged.
            if (F("rs", out rs)) SwingRenderPath.RenderScale = Mathf.Clamp(rs, 0.25f, 1f);
            int rad;
            if (I("radius", out rad)) RadiusOverride = Mathf.Clamp(rad, 2, 12);
            int lights;
            if (I("lights", out lights)) SwingRenderPath.DeferredBudget = Mathf.Clamp(lights, 0, 64);
            int q;
            // The level is clamped to a valid index, so ?quality=9 with six levels selects level
            // 5.
            if (I("quality", out q)) QualitySettings.SetQualityLevel(Mathf.Clamp(q, 0, QualitySettings.names.Length - 1), true);
            ForceForward = _q.TryGetValue("forward", out var fw) && fw != "0";
            _bench = _q.TryGetValue("bench", out var bn) && bn != "0";
            // The list is lowercased before splitting, so "Cars, Traffic" yields "cars" and
            // "traffic". Empty entries from stray commas are skipped.
            if (_q.TryGetValue("off", out var off))
                foreach (var s in off.ToLowerInvariant().Split(','))
                    if (s.Trim().Length > 0) _off.Add(s.Trim());
            if (_q.TryGetValue("hide", out var hide))
                foreach (var s in hide.ToLowerInvariant().Split(','))
                    if (s.Trim().Length > 0) _hide.Add(s.Trim());

            // HideAndDontSave keeps the object out of the hierarchy and out of saves.
            // DontDestroyOnLoad keeps Runner alive across scene loads.
            var go = new GameObject("~SwingWebLab") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<Runner>();
            Debug.Log("[SWING] web lab · " + href.Substring(qi));
        }

        /// <summary>
        /// Keys in _q are lowercased, so callers must pass lowercase keys. A missing key or a
        /// non-integer value returns the fallback.
        /// </summary>
        public static int Int(string key, int fallback)
        {
            return _q.TryGetValue(key, out var s) && int.TryParse(s, out var v) ? v : fallback;
        }

        /// <summary>
        /// Parses with the invariant culture, so the decimal separator must be '.' whatever the
        /// device locale.
        /// </summary>
        public static float Float(string key, float fallback)
        {
            return _q.TryGetValue(key, out var s)
                && float.TryParse(s, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : fallback;
        }

        /// <summary>
        /// True only for exactly "0"; a missing key or any other value reports false.
        /// </summary>
        public static bool ShadowsOff => _q.TryGetValue("shadows", out var s) && s == "0";

        static bool F(string k, out float v)
        {
            v = 0;
            return _q.TryGetValue(k, out var s)
                && float.TryParse(s, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out v);
        }

        static bool I(string k, out int v)
        {
            v = 0;
            return _q.TryGetValue(k, out var s) && int.TryParse(s, out v);
        }

        /// <summary>
        /// Re-asserts deactivation — these sweeps are idempotent and cheap at 2 Hz.
        /// ?hide=crowd        hides renderers whose object, material or shader name contains "crowd"
        /// ?hide=crowd,shoe   comma list; case-insensitive; counted in the log
        /// </summary>
        sealed class Runner : MonoBehaviour
        {
            /// <summary>
            /// _until ends the poll window 20 s after Start. _next is the earliest time of the next
            /// sweep and starts at 0, so the first Update sweeps at once.
            /// </summary>
            float _until, _next;
            bool _done;
            /// <summary>
            /// Average of the previous phase, used for the signed delta column.
            /// </summary>
            float _prevMs;
            readonly List<string> _report = new List<string>();

            void Start()
            {
                // Uses unscaled time so a zero timeScale does not stall the window. After it
                // closes, Update stops re-applying the lists.
                _until = Time.unscaledTime + 20f;
                if (_bench) StartCoroutine(Bench());
            }

            void Update()
            {
                if (_off.Count == 0 && _hide.Count == 0) return;
                // Throttles sweeps to 2 Hz inside the window.
                if (Time.unscaledTime > _until || Time.unscaledTime < _next) return;
                _next = Time.unscaledTime + 0.5f;
                foreach (var k in _off) Hold(k);
                if (_hide.Count > 0) HideByName();
            }

            // Disables whole mesh renderers, not materials.
            static void HideByName()
            {
                int n = 0;
                // Only renderers on active objects are checked. The key is
                // "object|material|shader", e.g. "Bystander_03|CrowdMat|Standard", which
                // lowercased contains "crowd". With no material the key is just the object name.
                foreach (var mr in FindObjectsByType<MeshRenderer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                {
                    if (!mr.enabled) continue;
                    var m = mr.sharedMaterial;
                    var key = (mr.gameObject.name + "|" + (m ? m.name + "|" + (m.shader ? m.shader.name : "") : "")).ToLowerInvariant();
                    foreach (var k in _hide)
                        if (key.Contains(k)) { mr.enabled = false; n++; break; }
                }
                // Renderers that are already disabled are skipped above, so each log counts only
                // newly hidden ones.
                if (n > 0) Debug.Log("[SWING] web lab · hid " + n + " renderers matching " + string.Join(",", _hide));
            }

            static int Hold(string key)
            {
                // An unknown key returns 0 without logging.
                if (!Systems.TryGetValue(key, out var names)) return 0;
                int n = 0;
                foreach (var name in names)
                {
                    // The lookup needs the namespace and assembly qualified name, or GetType
                    // returns null.
                    var t = System.Type.GetType("Swing.UnityPort." + name + ", Assembly-CSharp");
                    if (t == null) continue;
                    // Inactive objects are excluded, so objects already deactivated are not found
                    // again and a repeat sweep counts 0.
                    foreach (var o in FindObjectsByType(t, FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                    {
                        var b = o as Behaviour;
                        if (b == null) continue;
                        // ComponentOnly keys disable just the component, so "postfx" turns off
                        // SwingPostFX but leaves its GameObject and children running. Other keys
                        // deactivate the whole object, so "cars" takes down everything under each
                        // SwingParkedCars.
                        if (ComponentOnly.Contains(key))
                        {
                            if (b.enabled) { b.enabled = false; n++; }
                        }
                        else
                        {
                            var go = b.gameObject;
                            if (go.activeSelf) { go.SetActive(false); n++; }
                        }
                    }
                }
                if (n > 0) Debug.Log("[SWING] web lab · held off " + key + " (" + n + ")");
                return n;
            }

            // Turns off the car meshes under traffic while the simulation keeps running.
            static int CarRenderersOff()
            {
                // Counts renderers it turned off under active SwingTraffic objects. The count goes
                // into the phase label.
                int n = 0;
                foreach (var t in FindObjectsByType<SwingTraffic>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                    foreach (var mr in t.GetComponentsInChildren<MeshRenderer>(false))
                    {
                        if (!mr.enabled) continue;
                        mr.enabled = false;
                        n++;
                    }
                return n;
            }

            // Disables the car simulation scripts, leaving their objects in place.
            static int CarSimsOff()
            {
                int n = 0;
                // Uses the same reflection lookup as Hold but disables only the scripts, so meshes
                // and objects stay in the scene.
                foreach (var name in new[] { "SwingTraffic", "SwingLooseCars", "SwingParkedCars", "SwingBroadwayCars", "SwingTrafficOccupants" })
                {
                    var t = System.Type.GetType("Swing.UnityPort." + name + ", Assembly-CSharp");
                    if (t == null) continue;
                    foreach (var o in FindObjectsByType(t, FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                        if (o is Behaviour b && b != null && b.enabled) { b.enabled = false; n++; }
                }
                return n;
            }

            static int LightsOff()
            {
                int n = 0;
                foreach (var l in FindObjectsByType<Light>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                {
                    // Directional lights are kept so the scene stays lit; only other enabled
                    // lights are counted and disabled.
                    if (l.type == LightType.Directional) continue;
                    if (!l.enabled) continue;
                    l.enabled = false;
                    n++;
                }
                return n;
            }

            /// <summary>
            /// The steps are cumulative: nothing is restored except render scale after its own
            /// phase, so each row's delta is the cost of the latest removal. Eleven phases of at
            /// least 6.5 s plus the 12 s lead-in take roughly 84 s.
            /// </summary>
            IEnumerator Bench()
            {
                // Let the city, the probes and the menu finish staging first.
                yield return new WaitForSecondsRealtime(12f);

                yield return Phase("baseline");

                // Isolations that need no removal at all.
                SwingRenderPath.RenderScale = 0.35f;
                // The delta against baseline isolates per-pixel cost. Scale returns to 1 so later
                // rows run at full resolution.
                yield return Phase("render scale 0.35 (pixels only)");
                SwingRenderPath.RenderScale = 1f;

                // Hold runs once per step here; Update re-applies only keys listed in ?off.
                Hold("postfx");
                yield return Phase("- post fx / fog");

                int lz = LightsOff();
                yield return Phase("- all " + lz + " real lights");

                Hold("enemies");
                yield return Phase("- enemies (opponents, rival, heli)");

                Hold("people");
                yield return Phase("- people (bystanders)");

                // The two halves of a car frame, cheapest proof of each.
                int cr = CarRenderersOff();
                yield return Phase("- car MESHES only (" + cr + " renderers off, sim still running)");

                int cs = CarSimsOff();
                yield return Phase("- car SIM only (" + cs + " scripts off: traffic, loose, parked, broadway)");

                // Deactivates the car and traffic objects whose scripts CarSimsOff only disabled.
                Hold("cars");
                Hold("traffic");
                yield return Phase("- whatever is left of cars + traffic");

                foreach (var k in new[] { "signs", "beacons", "lamps", "props", "radar", "bake", "subway", "ocean", "tod", "apartment" }) Hold(k);
                yield return Phase("- signs, beacons, lamps, props, radar, bake, subway, ocean, tod, flat");

                // Lowers scale again on top of every removal, so this last row is the cheapest
                // configuration measured.
                SwingRenderPath.RenderScale = 0.35f;
                yield return Phase("floor: static city + menu, pixels 0.35");

                // Switches the overlay heading to the finished message.
                _done = true;
                Debug.Log("[SWING] bench\n" + string.Join("\n", _report));
            }

            /// <summary>
            /// Waits 1.5 s to settle, then averages unscaledDeltaTime over 5 s. For example, 300
            /// frames summing 5.0 s give 16.7 ms and 60 fps.
            /// </summary>
            IEnumerator Phase(string name)
            {
                yield return new WaitForSecondsRealtime(1.5f);
                float t0 = Time.unscaledTime;
                int n = 0;
                double sum = 0;
                float worst = 0;
                while (Time.unscaledTime - t0 < 5f)
                {
                    float dt = Time.unscaledDeltaTime;
                    sum += dt;
                    n++;
                    if (dt > worst) worst = dt;
                    yield return null;
                }
                // Max(1, n) avoids dividing by zero if no frame was sampled.
                float ms = (float)(sum / System.Math.Max(1, n)) * 1000f;
                // The first row has no delta. Later rows show the signed change, e.g. 16.7 ms
                // after 20.0 prints "-3.3 ms". Max(0.1f, ms) caps the fps figure at 10000.
                string row = string.Format("{0}  |  {1:0.0} ms  {2:0} fps  (worst {3:0} ms){4}",
                    name, ms, 1000f / Mathf.Max(0.1f, ms), worst * 1000f,
                    _report.Count == 0 ? "" : string.Format("   {0:+0.0;-0.0} ms", ms - _prevMs));
                _report.Add(row);
                _prevMs = ms;
            }

            void OnGUI()
            {
                if (!_bench) return;
                var st = new GUIStyle(GUI.skin.label) { fontSize = 17 };
                st.normal.textColor = Color.white;
                float w = Mathf.Min(Screen.width - 40f, 900f);
                float lh = 26f;
                // The panel grows with the rows: eleven rows give 48 + 26 × 12 = 360 px. It is
                // centered and at most 900 px wide.
                float h = 48f + lh * (_report.Count + 1);
                var r = new Rect((Screen.width - w) * 0.5f, 90f, w, h);
                var old = GUI.color;
                // Tints the white texture 86% black for the backdrop, then restores GUI.color so
                // the labels are not tinted.
                GUI.color = new Color(0, 0, 0, 0.86f);
                GUI.DrawTexture(r, Texture2D.whiteTexture);
                GUI.color = old;
                GUI.Label(new Rect(r.x + 16, r.y + 10, w - 32, lh),
                    _done ? "SWING WEB BENCH — DONE. Screenshot this." : "SWING WEB BENCH — running, ~55 s. Do not touch anything.", st);
                for (int i = 0; i < _report.Count; i++)
                    GUI.Label(new Rect(r.x + 16, r.y + 44 + lh * i, w - 32, lh), _report[i], st);
            }
        }
    }
}
