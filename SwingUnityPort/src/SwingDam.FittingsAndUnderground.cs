using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>The sea route under the dam is built in this order: the pier portal and its tunnel, the pier shaft, the sea hall, the sea tube, the yard shaft and the apex.  This part also handles the fittings' shootable glass, the pool of lights that stands in for the nearest fittings, and the site's ambient loops.</summary>
    public sealed partial class SwingDam : MonoBehaviour
    {
        /// <summary>Makes the lamps' glass shootable and gives each pane to a fitting.  A pane goes to the nearest fitting within reach, and after that to the pairs named in <c>_fitLinks</c>.  The alarm beacons' lenses are set up the same way.</summary>
        static void ShootableFittings()
        {
            _fitGlass.Clear();
            _fitSeen.Clear();
            if (_root == null) return;
            foreach (MeshRenderer r in _root.GetComponentsInChildren<MeshRenderer>(true))
            {
                Material m = r.sharedMaterial;
                // Only renderers using one of the lamp-glass materials take part; the optional
                // materials are tested for null first, so a glass that is not loaded matches
                // nothing.
                if (m == null || !(m == _tube || m == _lampWarm || m == _lampHead || (_dockGlass != null && m == _dockGlass) || (_seaGlowWhite != null && m == _seaGlowWhite) || (_seaGlowWarm != null && m == _seaGlowWarm))) continue;
                // Panes that already have a collider are left alone and never join the shootable
                // set.
                if (r.GetComponent<Collider>() != null) continue;
                // Glass under a SwingDamLamp is skipped here and is not added to the set.
                if (r.GetComponentInParent<SwingDamLamp>() != null) continue;

                // The "~nomerge" tag is only appended when it is missing, so running this again
                // does not stack suffixes.
                if (!r.name.Contains("~nomerge")) r.name += "~nomerge";
                SwingCarGlass g = r.GetComponent<SwingCarGlass>();
                if (g == null) g = r.gameObject.AddComponent<SwingCarGlass>();
                _fitGlass.Add(g);
                // _fitSeen is kept index-aligned with _fitGlass; StepShotFittings and
                // RepairShotFittings read both lists with the same index.
                _fitSeen.Add(false);
            }

            int fixN = _fixtures.Count;
            int total = fixN + _outdoorLamps.Count;
            int givenByName = 0;
            // Fitting index → the glass panes that light it.
            List<SwingCarGlass>[] ownedBy = new List<SwingCarGlass>[total];
            bool[] taken = new bool[_fitGlass.Count];
            for (int i = 0; i < _fitGlass.Count; i++)
            {
                var b = _fitGlass[i].GetComponent<Renderer>().bounds;
                int bestK = -1;
                float bestD = AxDoorH;
                for (int k = 0; k < total; k++)
                {
                    // Fitting index k covers both lists: 0..fixN-1 are _fixtures and fixN..total-1
                    // are _outdoorLamps. SqrDistance is zero when the point lies inside the pane's
                    // bounds, and it is compared with AxDoorH as a squared distance.
                    float d = b.SqrDistance(k < fixN ? _fixtures[k].at : _outdoorLamps[k - fixN].at);
                    if (d < bestD) { bestD = d; bestK = k; }
                }
                // A pane with no fitting within reach keeps no owner, though it stays shootable.
                if (bestK < 0) continue;
                if (ownedBy[bestK] == null) ownedBy[bestK] = new List<SwingCarGlass>(1);
                ownedBy[bestK].Add(_fitGlass[i]);
                taken[i] = true;
                givenByName++;
            }

            // The named pairs come next.  A link that points at no glass, or at no light, is skipped with a warning.
            int named = 0;
            for (int i = 0; i < _fitLinks.Count; i++)
            {
                var pair = _fitLinks[i];
                Renderer r = pair.Item1;
                int at = pair.Item2;
                SwingCarGlass g = r != null ? r.GetComponent<SwingCarGlass>() : null;
                // The link's index counts from the first outdoor lamp, so a named link can only
                // reach _outdoorLamps.
                int k = fixN + at;
                int gk = g != null ? _fitGlass.IndexOf(g) : -1;
                if (gk < 0 || k >= total) { Debug.LogWarning("[SWING] dam · a lamp linked by name has no glass or no light to light: left as it is"); continue; }
                if (ownedBy[k] == null) ownedBy[k] = new List<SwingCarGlass>(2);
                // A pane already owned by this fitting, whether nearest or named twice, is not
                // added twice.
                if (ownedBy[k].Contains(g)) continue;
                ownedBy[k].Add(g);
                named++;
                // A pane that was already given by distance is not counted a second time.
                if (!taken[gk]) { taken[gk] = true; givenByName++; }
            }

            int remaining = 0;
            for (int k = 0; k < total; k++)
            {
                if (ownedBy[k] == null) continue;
                remaining++;
                // The entry is read, its glass set, then stored back into the list; the light pool
                // reads glass from the stored entry.
                if (k < fixN) { Fixture f = _fixtures[k]; f.glass = ownedBy[k].ToArray(); _fixtures[k] = f; }
                else { Fixture f = _outdoorLamps[k - fixN]; f.glass = ownedBy[k].ToArray(); _outdoorLamps[k - fixN] = f; }
            }
            // A tube with no renderer, or no glass on it, ends up with null glass.
            for (int i = 0; i < _corrTubes.Count; i++) { CorrTube ct = _corrTubes[i]; ct.glass = ct.r != null ? ct.r.GetComponent<SwingCarGlass>() : null; }
            int given = 0;
            foreach (Beacon b in _beacons)
            {
                b.shotSeen = false;
                b.glass = null;
                // A lens that already has a collider keeps null glass, so it can never be counted
                // as shot.
                if (b.lens == null || b.lens.GetComponent<Collider>() != null) continue;
                if (!b.lens.name.Contains("~nomerge")) b.lens.name += "~nomerge";
                b.glass = b.lens.GetComponent<SwingCarGlass>();
                if (b.glass == null) b.glass = b.lens.gameObject.AddComponent<SwingCarGlass>();
                given++;
            }
            Debug.Log("[SWING] dam · " + _fitGlass.Count + " lamps' glass shoots out; " + givenByName + " of them light " + remaining + " of the pool's " + total + " fittings" +
                " (" + named + " given by name); and " + given + " of the alarm's " + _beacons.Count + " beacons' and strobes' lenses");
        }

        /// <summary>Returns the shootable glass within reach of a point, or null if there is none.</summary>
        static SwingCarGlass[] GlassNear(Vector3 at)
        {
            List<SwingCarGlass> got = null;
            for (int i = 0; i < _fitGlass.Count; i++)
            {
                SwingCarGlass g = _fitGlass[i];
                if (g == null) continue;
                // The reach here is tested from the pane's transform position, not its bounds,
                // against the same squared limit AxDoorH.
                if ((g.transform.position - at).sqrMagnitude > AxDoorH) continue;
                if (got == null) got = new List<SwingCarGlass>(1);
                got.Add(g);
            }
            return got != null ? got.ToArray() : null;
        }

        /// <summary>Adds the glass of one lamp to the shootable set.  A lamp that is already in the set is not added again.</summary>
        static void ShootableLamp(Renderer r)
        {
            if (r == null) return;
            if (!r.name.Contains("~nomerge")) r.name += "~nomerge";
            SwingCarGlass g = r.GetComponent<SwingCarGlass>();
            if (g == null) g = r.gameObject.AddComponent<SwingCarGlass>();
            if (_fitGlass.Contains(g)) return;
            _fitGlass.Add(g);
            _fitSeen.Add(false);
        }

        static void RepairShotFittings()
        {
            int n = 0;
            // The bound check on _fitSeen keeps a shorter seen list from throwing; every seen flag
            // is cleared so new shots register again.
            for (int i = 0; i < _fitGlass.Count; i++) { if (Mend(_fitGlass[i])) n++; if (i < _fitSeen.Count) _fitSeen[i] = false; }
            foreach (Beacon b in _beacons) { if (Mend(b.glass)) n++; b.shotSeen = false; }
            if (n == 0) return;
            // The pool is rebuilt only when something was mended, so mended fittings light up
            // again.
            PoolNow();
            Debug.Log("[SWING] dam · " + n + " shot lamps and beacons mended (state reset)");
        }

        /// <summary>Puts broken glass back and restores the material it had.  A pane that the old room hides stays hidden.</summary>
        static bool Mend(SwingCarGlass g)
        {
            if (g == null || !g.Broken) return false;
            Renderer r = g.GetComponent<Renderer>();
            // The material is read before RestoreAll and put back afterwards if it changed.
            Material m = r != null ? r.sharedMaterial : null;
            SwingCarGlass.RestoreAll(g.transform);
            if (r != null)
            {
                if (m != null && r.sharedMaterial != m) r.sharedMaterial = m;
                // Restoring must not show a pane that the old room keeps hidden.
                if (OldRoomHides(r)) r.enabled = false;
            }
            return true;
        }

        /// <summary>Returns the share of a fitting's glass panes that are still whole.  A fitting with no glass counts as fully lit.</summary>
        static float GlassLit(Fixture f)
        {
            var g = f.glass;
            // Example: three panes with one broken give 2/3 ≈ 0.667, and that share scales the
            // pooled light's intensity.
            if (g == null || g.Length == 0) return 1f;
            int alive = 0;
            for (int i = 0; i < g.Length; i++) if (g[i] != null && !g[i].Broken) alive++;
            return (float)alive / g.Length;
        }

        /// <summary>Handles anything that has just been shot.  When a beacon or strobe loses its lens, its light goes out.  When a fitting's glass breaks for the first time, the light pool is rebuilt at once.</summary>
        static void StepShotFittings()
        {
            for (int i = 0; i < _beacons.Count; i++)
            {
                Beacon b = _beacons[i];
                // shotSeen makes each beacon react only once, until RepairShotFittings clears it.
                if (b.shotSeen || !BeaconShot(b)) continue;
                b.shotSeen = true;
                if (b.light != null && b.light.enabled) b.light.enabled = false;
                Debug.Log("[SWING] dam · an alarm " + (b.strobe ? "strobe" : "beacon") + " shot out (" + b.zone + ")");
            }
            bool any = false;
            for (int i = 0; i < _fitGlass.Count; i++)
            {
                // Each pane triggers a pool rebuild only on its first break; the flag is cleared
                // by RepairShotFittings.
                if (_fitSeen[i]) continue;
                SwingCarGlass g = _fitGlass[i];
                if (g == null || !g.Broken) continue;
                _fitSeen[i] = true;
                any = true;
            }
            if (!any) return;
            PoolNow();
            int n = 0;
            for (int i = 0; i < _fitSeen.Count; i++) if (_fitSeen[i]) n++;
            Debug.Log("[SWING] dam · a lamp shot out (" + n + " of " + _fitGlass.Count + " lamps' glass gone)");
        }

        /// <summary>Creates the eight pooled lights.  It does this again if the pool has been lost.</summary>
        static void EnsurePool()
        {
            // Only the first entry is checked, so a destroyed pool is found by its first light.
            if (_pool.Count == 8 && _pool[0] != null) return;
            _pool.Clear();
            Transform holder = Group("Light pool~nomerge", null);
            for (int i = 0; i < 8; i++)
            {
                var go = new GameObject("Pooled light");
                go.transform.SetParent(holder, false);
                var l = go.AddComponent<Light>();
                l.enabled = false;
                l.renderMode = LightRenderMode.Auto;
                _pool.Add(l);
            }
        }

        /// <summary>Moves the pooled lights to the nearest lit fittings of the zone you are in.  Outdoors at night it uses the nearest yard lamps instead.  Each light is dimmed by the share of its glass that is still whole, and only the first few cast shadows.</summary>
        static void PoolLights(Vector3 eye, Vector3 me)
        {
            if (_root == null) return;
            EnsurePool();
            // The eye's zone wins; the body's zone is only used when the eye is in none.
            string zone = ZoneOf(eye) ?? ZoneOf(me);
            if (OpenAir(zone)) zone = null;
            _cand.Clear();
            // The hall counts as seen from corridorC once blast door 12 is more than 5% open.
            bool hallThrough = HallEscapeOn && zone == "corridorC" && BlastDoorOpenness(12) > 0.05f;
            if (zone != null)
            {
                foreach (Fixture f in _fixtures)
                {
                    float d = (f.at - eye).sqrMagnitude;
                    // 20.25 is 4.5 squared, so a fitting in another zone still counts within 4.5
                    // units; 4900 caps every indoor candidate at 70 units.
                    bool reach = f.zone == zone || d <= 20.25f || (_lockdown && zone == "chamber" && f.zone == "corridorC") || (hallThrough && f.zone == "hall");
                    if (!reach || d > 4900f) continue;
                    if (FittingDark(f.zone, f.at) || CorrLightOff(f.zone, f.at) || GlassLit(f) <= 0f) continue;
                    _cand.Add((d, f));
                }
            }
            else if (SwingTimeOfDay.LampNight > 0.2f)
            {
                foreach (Fixture f in _outdoorLamps)
                {
                    float d = (f.at - eye).sqrMagnitude;
                    // 8100 is 90 squared, so yard lamps count out to 90 units.
                    if (d < 8100f && GlassLit(f) > 0f) _cand.Add((d, f));
                }
            }
            // Candidates are sorted nearest first, so the nearest get lights and the first few get
            // shadows.
            _cand.Sort((x, y) => x.Item1.CompareTo(y.Item1));

            int outdoorMax = SwingRenderPath.Deferred ? 6 : 4;
            if (ForceYardLamps) outdoorMax = Mathf.Min(8, SwingArmyOptions.Lamps(outdoorMax));
            bool yardToo = ForceYardLamps && zone == "checkpoint" && SwingTimeOfDay.LampNight > 0.2f;
            if (yardToo)
            {
                int start = _cand.Count;
                foreach (Fixture f in _outdoorLamps)
                {
                    float d = (f.at - eye).sqrMagnitude;
                    if (d < 8100f && GlassLit(f) > 0f) _cand.Add((d, f));
                }
                // Only the appended yard lamps are sorted, so the indoor candidates stay ahead of
                // them.
                if (_cand.Count > start + 1) _cand.Sort(start, _cand.Count - start, _candByD);
                // The yard lamps added here are trimmed to outdoorMax, and the indoor ones are
                // kept.
                if (_cand.Count > start + outdoorMax) _cand.RemoveRange(start + outdoorMax, _cand.Count - start - outdoorMax);
            }
            int outdoorShadows = ForceYardLamps ? SwingArmyOptions.LampShadows(1) : 2;
            bool sea = zone == "seahall" || zone == "seatube";
            bool lift = zone == "pierlift" || zone == "yardlift";
            int indoorMax = sea ? 5 : lift ? 3 : 8;
            int indoorShadows = sea ? 1 : lift ? 0 : zone == "hall" && HallEscapeOn ? 1 : zone == "corridorA" && CorridorsEscapeOn ? 1 : 2;

            for (int i = 0; i < _pool.Count; i++)
            {
                Light l = _pool[i];
                if (l == null) continue;
                // Lights past the candidate count or past the zone's cap are turned off rather
                // than left where they were.
                if (i >= _cand.Count || i >= (zone == null ? outdoorMax : indoorMax))
                {
                    if (l.enabled) l.enabled = false;
                    continue;
                }
                Fixture f = _cand[i].Item2;
                bool outdoor = zone == null || (yardToo && f.zone == null);
                l.transform.position = f.at;
                l.type = f.spot ? LightType.Spot : LightType.Point;
                if (f.spot)
                {
                    // For a near-vertical beam the up vector switches to forward, so LookRotation
                    // never gets parallel axes.
                    l.transform.rotation = Quaternion.LookRotation(f.dir, Mathf.Abs(f.dir.y) > 0.9f ? Vector3.forward : Vector3.up);
                    l.spotAngle = f.angle > 0f ? f.angle : outdoor ? AxU1 : 120f;
                    l.innerSpotAngle = l.spotAngle * 0.5f;
                }
                l.range = f.range;
                l.color = f.colour;
                // Outdoors the brightness rises with LampNight: 0.6× at 0.2 or below, 1× at 0.5
                // and above, and 0.8× at 0.35.
                l.intensity = !outdoor ? f.intensity * CorrFactor(f.zone) : f.intensity * Mathf.Lerp(0.6f, 1f, Mathf.InverseLerp(0.2f, 0.5f, SwingTimeOfDay.LampNight));
                l.intensity *= GlassLit(f);
                // Yard lamps added while indoors never cast shadows, since shadows outdoors need
                // zone to be null.
                bool shadows = !outdoor ? i < indoorShadows : zone == null && i < outdoorShadows;
                l.shadows = shadows ? LightShadows.Soft : LightShadows.None;
                l.shadowStrength = 0.85f;
                l.shadowBias = 0.04f;
                l.shadowNormalBias = 0.3f;
                if (!l.enabled) l.enabled = true;
            }
        }

        /// <summary>Plays the site's ambient loops: the spillway, the substation hum and the turbine hall.  Outdoor loops get quieter while you are indoors.</summary>
        void Sounds(Vector3 me, float near, float dt)
        {
            bool inside = Holds(me);
            // _indoorK moves between 0 and 1 over half a second, so loops fade instead of cutting.
            _indoorK = Mathf.MoveTowards(_indoorK, inside ? 1f : 0f, dt / 0.5f);
            // Fully indoors, the outdoor loops play at 25% of their volume.
            float outdoor = 1f - 0.75f * _indoorK;
            bool hall = ZoneOf(me) == "hall";
            SwingSfx.LoopAt("dam_spillway", near < 420f ? (hall ? 0.55f : outdoor) : 0f, _spillSound, 24f, 1f, 3f);
            SwingSfx.LoopAt("substation_hum", near < SearchRange ? outdoor * 0.9f : 0f, _humSound, 9f, 1f, 3f);
            // In the hall the loop's source follows the player, so it stays at full level anywhere
            // in the hall.
            SwingSfx.LoopAt("turbine_hall", hall ? 1f : inside ? 0.25f : 0f, hall ? me : _hallSound, hall ? SndPassNear : 12f, 1f, 3f);
        }

        /// <summary>The tube's length along its bend: half a turn of radius 13.</summary>
        static float TubeLen => 40.840706f;

        /// <summary>Returns the point at distance <paramref name="s"/> along the tube's bend.  It also gives the forward and right directions there.  The floor rises 2.7 over the whole length.</summary>
        static Vector3 TubeAt(float s, out Vector3 fwd, out Vector3 right)
        {
            // Distances outside 0..TubeLen are clamped to the tube's ends.
            float along = Mathf.Clamp(s, 0f, TubeLen);
            // The angle is negative, so s = 0 sits at (TubeCU + 13, floor, 31) heading -z, and s =
            // TubeLen sits at (TubeCU - 13, floor + 2.7, 31).
            float th = -along / 13f;
            float cos = Mathf.Cos(th);
            float sin = Mathf.Sin(th);
            fwd = new Vector3(sin, 0f, -cos);
            right = new Vector3(-cos, 0f, -sin);
            // The floor rises linearly; halfway along, at s ≈ 20.42, it is 1.35 above SHFloor.
            return new Vector3(TubeCU + 13f * cos, SHFloor + 2.7f * (along / TubeLen), 31f + 13f * sin);
        }

        public static Vector3 SeaHallStart { get; private set; }
        public static Vector3 SeaHallEnd { get; private set; }
        public static Vector3 SeaTubeStart { get; private set; }
        public static Vector3 SeaTubeEnd { get; private set; }

        static void Underground()
        {
            // The shaders are checked before the materials are made, and the result is kept in
            // _seaShadersOk.
            _seaShadersOk = SeaShaders();
            SeaMaterials();
            Transform root = Group("Sea route", null);
            // The parts are built in route order, from the pier portal down to the apex.
            Portal(root);
            PierShaft(root);
            SeaHall(root);
            SeaTube(root);
            YardShaft(root);
            Apex(root);
        }

        /// <summary>Builds the pier portal.  This is a headwall with a secured door, signs, lamps and a camera, and behind it a lit tunnel that runs back into the pier.</summary>
        static void Portal(Transform root)
        {
            Transform p = Group("Pier portal", root);
            float y = PierYL;
            float top = y + 3.6f;
            float back = 78.700005f;
            float face = 86.6f;
            Wall(p, "Headwall", _concDam, new Vector3(38.5f, -9.952662f, face), new Vector3(43.4f, 0.7183432f, face + 0.9f));
            Wall(p, "Headwall", _concDam, new Vector3(46.6f, -9.952662f, face), new Vector3(51.5f, 0.7183432f, face + 0.9f));
            // The four headwall pieces leave an opening from 43.4 to 46.6 wide and 3.2 high above
            // the pier floor for the door.
            Wall(p, "Headwall", _concDam, new Vector3(43.4f, y + 3.2f, face), new Vector3(46.6f, 0.7183432f, face + 0.9f));
            Wall(p, "Headwall", _concDam, new Vector3(43.4f, -9.952662f, face), new Vector3(46.6f, y - FinSink, face + 0.9f));
            HazardFrame(p, 43.4f, 46.6f, 3.2f, face + 0.45f, 0.9f, true, y, 0);
            Slab(p, "Portal cap", _concDark, new Vector3(38.5f, -0.48165685f, face - 3.4f), new Vector3(51.5f, 0.13834319f, face + 0.9f));
            Door(p, 9, "Pier portal door", new Vector3(PierU, y + 1.6f, face + 0.45f), new Vector3(3.2f, 3.2f, ShaftT), new Vector3(3.3f, 0f, 0f), _doorDark, true, true, false,
                new Vector3(PierU, y, face + 0.45f), 0.9f, 0f, "MARINE HOLDING", "PIER 1", true, true);
            // The pier gate: the portal's door from the pier, under its lamps (face + 1.05); in is south.
            PierGate = W(PierU, y, face + 1.05f);
            PierGateYaw = YawL(0f, -1f);
            Reader(p, 9, new Vector3(47.1f, y + 1.2f, face + 0.92f), Vector3.forward);
            Reader(p, 9, new Vector3(43.025f, y + 1.2f, face - 0.6f), Vector3.right);
            Sign(p, new Vector3(PierU, y + 4.1f, face + 0.93f), Vector3.forward, SchBaitLen, Look.Dark, new[] { "PIER 1 · SECURE ACCESS" });
            Sign(p, new Vector3(41.4f, y + 2.2f, face + 0.93f), Vector3.forward, 0.13f, Look.Restricted, new[] { "AUTHORIZED", "PERSONNEL ONLY" });
            Sign(p, new Vector3(48.8f, y + 2.2f, face + 0.93f), Vector3.forward, 0.12f, Look.Deadly, new[] { "RESTRICTED AREA", "USE OF DEADLY FORCE", "AUTHORIZED" });
            foreach (float side in new[] { -1f, 1f })
            {
                Lamp(p, new Vector3(PierU + side * 2.5f, y + 3.5f, face + 1.05f), Vector3.forward);
                OutdoorLamp(new Vector3(PierU + side * 2.5f, y + 3.3f, face + 1.3f), new Vector3(0f, -1f, 0.5f), DishR, ShaftIn);
            }
            Cctv(p, new Vector3(49.8f, y + 4f, face + 1.1f), new Vector3(-0.4f, -0.5f, 1f));

            float floorEnd = 85.5f;
            Box(p, "Tunnel floor", _floor, new Vector3(PierU, y - 0.35f, (back + floorEnd) * 0.5f), new Vector3(4.8f, FinSink, floorEnd - back), Vector3.zero, true, null);
            Wall(p, "Tunnel wall", _concWall, new Vector3(42.6f, y, back), new Vector3(43f, top, face));
            Wall(p, "Tunnel wall", _concWall, new Vector3(47f, y, back), new Vector3(47.4f, top, face));
            Box(p, "Tunnel roof", _concDark, new Vector3(PierU, top + 0.2f, (back + face) * 0.5f), new Vector3(4.8f, ShaftT, face - back), Vector3.zero, true, null);
            Deco(p, "Tunnel ceiling", _ceiling, new Vector3(43f, top - 0.02f, back), new Vector3(47f, top, face));
            Deco(p, "Wall skin", _block, new Vector3(43f, y, back), new Vector3(43.02f, top, face));
            Deco(p, "Wall skin", _block, new Vector3(46.98f, y, back), new Vector3(47f, top, face));
            Deco(p, "Floor line", _paintYellow, new Vector3(43.25f, y + 0.002f, back), new Vector3(43.35f, y + 0.008f, face));
            Deco(p, "Floor line", _paintYellow, new Vector3(46.65f, y + 0.002f, back), new Vector3(46.75f, y + 0.008f, face));
            // Strips sit every 3 units from back + 1.5, at about 80.2, 83.2 and 86.2, while the
            // last stays under face - 0.5.
            for (float z = back + 1.5f; z < face - 0.5f; z += 3f)
                Strip(p, "piertunnel", new Vector3(PierU, top - 0.06f, z), false, true, 8f, 1.15f);
            Stencil(p, new Vector3(43.03f, y + 2.3f, (back + face) * 0.5f), Vector3.right, 0.24f, _paintYellow, Ink, "LEVEL B6 · SEA LEVEL -12");
            Sign(p, new Vector3(46.96f, y + 2f, back + 3.2f), Vector3.left, 0.12f, Look.Restricted, new[] { "MARINE HOLDING", "ESCORTED VISITORS ONLY" });
            AlarmBeacon(p, "piertunnel", new Vector3(46.88f, y + 3.1f, face - 1.5f), Vector3.left, true);
            // The zone spans the tunnel between the inner wall faces, from ShaftT below the floor
            // up to the roof, and the light pool and sounds use it.
            AddZone("piertunnel", new Vector3(43f, y - ShaftT, back), new Vector3(47f, top, face));
            _insidePosts.Add(new Spot(W(43.8f, y, face - 1.6f), YawL(0f, 1f), "pier portal, inside"));
        }
    }
}
