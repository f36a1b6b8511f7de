/*
 * Handles the glass wall's breaking and the powered frame around it. StepRam turns a fast body
 * contact with either face into a Blow and a rebound, or, once strain reaches 1, into Give, which
 * locates the strained cell and calls Shatter. Shatter breaks the pane as four quarters, clears
 * all per-cell state through WallGone and saves the break unless watching. It also briefly holds
 * SwingSpiderSense.Override low through TakeTime, which StepTime eases back and LetGoOfTime
 * releases. BuildFrame builds the magnetic locks, whose positions, plates and lights StepFrame,
 * StepOverload, PowerOff and LocksLive reuse until StepBackup calls PowerOn.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoryWarehouse : MonoBehaviour
    {
        /// <summary>
        /// Detects the body hitting either face of the glass fast enough, using the velocity stored
        /// on the previous call for both the approach speed and the rebound.
        /// </summary>
        private void StepRam()
        {
            // Returns before _ramPrev is updated, so after a gap the first prev can be stale.
            if (_body == null || _motor == null) return;
            Vector3 vel = _body.linearVelocity;
            Vector3 prev = _ramPrev;
            // Stored on every call, even inside the cooldown, so prev is always exactly one call
            // old.
            _ramPrev = vel;
            // At most one ram per half second of game time.
            if (Time.time - _ramAt < 0.5f) return;
            Vector3 at = _body.position + Vector3.up * 1.05f;
            Vector3 loc = _glass.InverseTransformPoint(at);
            float side = loc.x >= 0f ? 1f : -1f;
            // past is how far the probe lies beyond the face: negative inside the slab's
            // thickness, positive outside it.
            float past = Mathf.Abs(loc.x) - _gHalf;
            // Accepts a probe from 0.2 inside the slab out to StairHalfW beyond the face, and only
            // within the pane's height and length less small margins.
            if (past > StairHalfW || past < -0.2f || loc.y < 0.3f || loc.y > _gH - 0.2f ||
                loc.z < 0.3f || loc.z > _gLen - 0.3f) return;
            // Speed toward the glass, positive from either face: on the +x face (side 1) a local x
            // velocity of -12 gives against = 12.
            float against = -_glass.InverseTransformDirection(prev).x * side;
            // A cell already gone at this height and length takes no ram, and the cooldown is not
            // started.
            if (against < RamFrom || CellGoneAt(new Vector3(0f, loc.y, loc.z))) return;
            _ramAt = Time.time;
            // Maps approach speeds from RamFrom to RamFrom + 14.5 onto 0..1, so a speed of RamFrom
            // + 7.25 gives Smooth01(0.5).
            float span = Smooth01((against - RamFrom) / 14.5f);
            // The hit sits on the struck face, its height kept between 0.9 and 0.5 below the top.
            Vector3 locHit = new Vector3(side * _gHalf,
                Mathf.Clamp(loc.y, 0.9f, _gH - 0.5f), loc.z);
            Vector3 wHit = _glass.TransformPoint(locHit);
            Blow(locHit, side, FuelHeat + 0.29999998f * span, 1f, Way.Rammed, 0.45f + 0.3f * span);
            SwingSfx.Scene("hull_ram", wHit, RoundR + 0.5f * span, 12f, 22000f);
            SwingSfx.Scene("impact_plastic", wHit, 1f, 8f);
            SwingSfx.Scene("body_fall", wHit, 0.5f + 0.4f * span, 6f, 22000f);
            if (_combat != null) _combat.RaiseShake(0.18f + 0.3f * span);
            Log($"a ram into the glass at {against:0.0} m/s ({SwingAbilityWheel.SelectedName}): strain {StrainAt(locHit):0.00}");
            // Blow may have pushed the worst cell's strain to 1. The body then breaks through
            // keeping 75% of its approach velocity.
            if (_strainMax >= 1f)
            {
                Give(_strainArg, Way.Rammed);
                _body.linearVelocity = prev * 0.75f;
                return;
            }
            // Otherwise the body rebounds: the normal part is a quarter of the approach speed
            // pointing away from the face. The vertical part is cut to 30% but is at least OffR,
            // and the lengthwise part is cut to 40%.
            Vector3 out_ = _glass.InverseTransformDirection(prev);
            out_.x = side * against * 0.25f;
            out_.y = Mathf.Max(out_.y * 0.3f, OffR);
            out_.z *= 0.4f;
            _body.linearVelocity = _glass.TransformDirection(out_);
            if (_defy) Shock(wHit, side);
        }
        /// <summary>
        /// Breaks the whole pane from cell g, which is split as row-major: with _gz = 8, g = 19
        /// gives tier 2, col 3. A negative g, as left by WallGone, or an already shattered pane
        /// does nothing.
        /// </summary>
        private void Give(int g, Way way)
        {
            if (_glass == null || g < 0 || _shattered) return;
            int tier = g / _gz, col = g % _gz;
            float side = HisSide();
            // The break point is on the face of the side the player stands on.
            Vector3 at = _glass.TransformPoint(new Vector3(side * _gHalf, tier * _gdy, col * _gdz));
            if (way == Way.Charge)
            {
                SwingSfx.Slam(at);
                // The discharge light is created once and reused on later charges.
                if (_zapLight == null)
                {
                    var l = new GameObject("The discharge");
                    l.transform.SetParent(_set, false);
                    _zapLight = l.AddComponent<Light>();
                    _zapLight.type = LightType.Point;
                    _zapLight.color = new Color(0.62f, 0.82f, 1f);
                    _zapLight.range = 14f;
                    _zapLight.shadows = LightShadows.None;
                }
                _zapLight.transform.position = at + _glass.TransformDirection(new Vector3(side * 0.6f, 0f, 0f));
                _zapLight.intensity = 9f;
                SwingFire.Sparks(at, 26, 4.5f);
            }
            // Points from the player's face through the glass, so shards are driven away from the
            // player.
            Vector3 outward = _glass.TransformDirection(new Vector3(-side, 0f, 0f));
            Shatter(at, outward, way, way == Way.Fists || way == Way.Rammed ? SwingGlassShards.Style.Punch : SwingGlassShards.Style.Plain);
        }
        /// <summary>
        /// Gives -1 only when the motor is on the glass's local negative x side, and 1 in every
        /// other case, including a missing motor or glass.
        /// </summary>
        private float HisSide()
        {
            if (_motor != null && _glass != null && _glass.InverseTransformPoint(_motor.transform.position).x < 0f) return -1f;
            return 1f;
        }
        /// <summary>
        /// Breaks the pane as a 2 by 2 grid of quarters along length and height. Only the quarter
        /// holding the impact gets the requested style.
        /// </summary>
        private void Shatter(Vector3 at, Vector3 dir, Way way, SwingGlassShards.Style style)
        {
            if (_shattered || _glass == null) return;
            Vector3 loc = _glass.InverseTransformPoint(at);
            float halfZ = _gLen * 0.5f, halfY = _gH * 0.5f;
            // With _gLen = 10 and the hit at z = 7, colAt is 1. Likewise rowAt is 1 only for hits
            // in the upper half.
            int colAt = loc.z < halfZ ? 0 : 1, rowAt = loc.y < halfY ? 0 : 1;
            for (int c = 0; c < 2; c++)
            {
                for (int r = 0; r < 2; r++)
                {
                    // A temporary child carrying a cube mesh scaled to one quarter is handed to
                    // Break as the glass, then destroyed straight after.
                    var q = new GameObject("The glass, a quarter of it (its break)", typeof(MeshFilter)).transform;
                    q.SetParent(_glass, false);
                    q.localPosition = new Vector3(0f, (r + 0.5f) * halfY, (c + 0.5f) * halfZ);
                    q.localScale = new Vector3(_gHalf * 2f, halfY, halfZ);
                    q.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cube;
                    SwingGlassShards.Break(new Bounds(q.position, Vector3.one), at, dir,
                        scale: 1f, tempered: false,
                        style: c == colAt && r == rowAt ? style : SwingGlassShards.Style.Plain,
                        glass: q);
                    Destroy(q.gameObject);
                }
            }
            _gaveWay = way;
            // The break position is kept GInset away from either end and is what gets saved and
            // logged.
            _gaveZ = Mathf.Clamp(loc.z, GInset, _gLen - GInset);
            WallGone();
            SwingSfx.WindowShatter(at);
            SwingSfx.Scene("glass_crack", at, 1.3f, 24f, 22000f);
            SwingSfx.Scene("panel_smash", at, 1f, 16f, 22000f);
            SwingSfx.Scene("debris_rain", at + Vector3.down * FireAfter, 0.6f, 14f, 22000f);
            if (_combat != null) _combat.RaiseShake(0.45f);
            SwingMusic.Fight(0.5f, at);
            TakeTime();
            // The break kind and position are persisted only outside watching mode.
            if (!_watching) { PlayerPrefs.SetInt(GlassKey, (int)way); PlayerPrefs.SetFloat(GlassZKey, _gaveZ); PlayerPrefs.Save(); }
            Log($"the glass shattered ({way}) from {_gaveZ:0.0} m along it: the wall's gone");
        }
        /// <summary>
        /// Marks every segment and cell as gone and zeroes all heat and strain. _strainArg becomes
        /// -1, so Give ignores any later call. It also hides the stars, pane, charge light and hum.
        /// </summary>
        private void WallGone()
        {
            _shattered = true;
            for (int i = 0; i < _gone.Length; i++) { _gone[i] = true; _heat[i] = 0f; _strain[i] = 0f; }
            _anyHeat = false; _heatMax = 0f; _strainMax = 0f; _strainArg = -1; _hotArg = -1; _glassDirty = false;
            for (int i = 0; i < _cellGone.Length; i++)
            {
                // Each cell is counted in _cellsGone only the first time it goes.
                if (!_cellGone[i]) { _cellGone[i] = true; _cellsGone++; }
                if (_cells[i] != null) _cells[i].enabled = false;
            }
            for (int i = 0; i < _stars.Count; i++)
                if (_stars[i].slot != null) _stars[i].slot.gameObject.SetActive(false);
            _webs.Clear(); _trees.Clear();
            var pane = _glass.GetComponent<MeshRenderer>();
            if (pane != null) pane.enabled = false;
            if (_chargeLight != null) _chargeLight.enabled = false;
            _humK = 0f;
            SwingSfx.LoopAt("substation_hum", 0f);
        }
        /// <summary>
        /// Scatters broken acrylic pieces on the floor around the glass. A fixed seed gives the
        /// same layout every time, as long as the order of random draws is unchanged.
        /// </summary>
        private void LyingShards(bool fell, float zc)
        {
            Mesh chunk = ChunkMesh();
            var rnd = new System.Random(5113);
            float R(float a, float b) => a + (float)rnd.NextDouble() * (b - a);
            // 38 attempts. Pieces over the trapdoor are dropped, so fewer may remain, and the
            // skipped draws shift the values of every later piece.
            for (int i = 0; i < 38; i++)
            {
                // A fallen pane spreads pieces across the whole negative side. Otherwise 70% land
                // on the negative side near the glass and the rest on the positive side, within
                // 3.2 of zc.
                float sx = fell ? R(-6.8f, -0.4f) : (R(0f, 1f) < 0.7f ? R(-2.6f, -0.35f) : R(FireAfter, 1.6f));
                float sz = fell ? R(0.3f, _gLen - 0.3f) : Mathf.Clamp(zc + R(-3.2f, 3.2f), 0.2f, _gLen - 0.2f);
                var s = new GameObject("Acrylic, broken", typeof(MeshFilter), typeof(MeshRenderer));
                s.transform.SetParent(_glass, false);
                s.transform.localPosition = new Vector3(sx, 0.062f, sz);
                if (OverTrapdoor(s.transform.position)) { Destroy(s); continue; }
                s.transform.localRotation = Quaternion.Euler(R(-3f, 3f), R(0f, 360f), R(-3f, 3f));
                s.transform.localScale = new Vector3(R(FuelHeat, RoundR), R(0.012f, 0.03f), R(0.08f, 0.4f));
                s.GetComponent<MeshFilter>().sharedMesh = chunk;
                var r = s.GetComponent<MeshRenderer>();
                r.sharedMaterial = _glassMat;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }
        /// <summary>
        /// Claims SwingSpiderSense.Override at 0.3. It does nothing while watching, in a networked
        /// room, during a cutscene, when already claimed, or when another owner holds a
        /// non-negative Override.
        /// </summary>
        private void TakeTime()
        {
            if (_watching || SwingNet.InRoom || _timeTaken || SwingCutscene.Playing) return;
            if (SwingSpiderSense.Override >= 0f) return;
            _timeTaken = true;
            // Unscaled time is used, so the hold is measured in real seconds and not slowed by
            // itself.
            _timeAt = Time.unscaledTime;
            SwingSpiderSense.Override = 0.3f;
        }
        /// <summary>
        /// Holds 0.3 for 0.7 s, then eases up to 1 over the next 0.5 s. At held = 0.95 the
        /// smoothstep is 0.5, giving 0.65.
        /// </summary>
        private void StepTime()
        {
            if (!_timeTaken) return;
            float held = Time.unscaledTime - _timeAt;
            // Someone else reset Override to negative, so the claim is dropped without writing to
            // it.
            if (SwingSpiderSense.Override < 0f) { _timeTaken = false; return; }
            // The hold ends after OffR real seconds or when a cutscene starts.
            if (SwingCutscene.Playing || held >= OffR) { LetGoOfTime(); return; }
            SwingSpiderSense.Override = held < 0.7f ? 0.3f
                : Mathf.Lerp(0.3f, 1f, Mathf.SmoothStep(0f, 1f, (held - 0.7f) / 0.5f));
        }
        private void LetGoOfTime()
        {
            if (!_timeTaken) return;
            _timeTaken = false;
            // Override is reset only while in 0..1, the range StepTime writes, leaving other
            // values alone.
            if (SwingSpiderSense.Override >= 0f && SwingSpiderSense.Override <= 1f) SwingSpiderSense.Override = -1f;
        }
        private static bool OverTrapdoor(Vector3 world)
        {
            Vector3 p = L(world);
            // True inside a 2.7 by 2.7 square around x = -11.6, z = TZ.
            return Mathf.Abs(p.x - (-11.6f)) < 1.35f && Mathf.Abs(p.z - TZ) < 1.35f;
        }
        /// <summary>
        /// Builds a unit cube once and caches it statically. Each face has its own four vertices,
        /// so RecalculateNormals gives flat faces.
        /// </summary>
        private static Mesh ChunkMesh()
        {
            if (_chunkMesh != null) return _chunkMesh;
            var v = new List<Vector3>(6 * 4); var uv = new List<Vector2>(6 * 4);
            var c = new List<Color>(6 * 4); var t = new List<int>(6 * 6);
            void Face(Vector3 n, Vector3 a, Vector3 b, bool cut)
            {
                int k = v.Count;
                Vector3 o = n * 0.5f;
                v.Add(o - a * 0.5f - b * 0.5f); v.Add(o + a * 0.5f - b * 0.5f);
                v.Add(o + a * 0.5f + b * 0.5f); v.Add(o - a * 0.5f + b * 0.5f);
                // UV x marks the cut faces: 1 on top, bottom, front and back, 0 on the two x
                // faces. Colour is opaque black on every vertex.
                for (int i = 0; i < 4; i++) { uv.Add(new Vector2(cut ? 1f : 0f, RoundR)); c.Add(new Color(0f, 0f, 0f, 1f)); }
                t.Add(k); t.Add(k + 1); t.Add(k + 2); t.Add(k); t.Add(k + 2); t.Add(k + 3);
            }
            Face(Vector3.right, Vector3.forward, Vector3.up, false);
            Face(Vector3.left, Vector3.back, Vector3.up, false);
            Face(Vector3.up, Vector3.right, Vector3.forward, true);
            Face(Vector3.down, Vector3.right, Vector3.back, true);
            Face(Vector3.forward, Vector3.left, Vector3.up, true);
            Face(Vector3.back, Vector3.right, Vector3.up, true);
            _chunkMesh = new Mesh { name = "Acrylic slab", hideFlags = HideFlags.DontSave };
            _chunkMesh.SetVertices(v); _chunkMesh.SetUVs(0, uv); _chunkMesh.SetColors(c); _chunkMesh.SetTriangles(t, 0);
            _chunkMesh.RecalculateNormals(); _chunkMesh.RecalculateBounds();
            return _chunkMesh;
        }
        private static float PanelZ => 32.5f;
        /// <summary>
        /// Builds 12 magnetic locks: 3 lengths by bottom and top by both faces. Each plate renderer
        /// goes into _lockGlows and each position into _lockAt in the same order.
        /// </summary>
        private void BuildFrame()
        {
            var parent = new GameObject("The glass's magnetic locks").transform;
            parent.SetParent(_set, false);
            Material steel = Mat("Lock steel", new Color(ChargeRate, 0.17f, 0.19f), 0.7f, 0.5f);
            Material cable = Mat("Lock cable", new Color(0.035f, 0.035f, 0.04f), 0f, FireAfter);
            Material cover = Mat("Cable cover", new Color(DefyHeat, 0.62f, 0.08f), 0.1f, 0.4f);
            _lockOn = Emit("Mag lock (live)", new Color(FireAfter, 0.62f, 1f) * 2.2f);
            _lockOff = Mat("Mag lock (dead)", new Color(0.08f, 0.09f, 0.11f), 0.3f, 0.6f);
            float bottom = Yf, top = Yf + 7f;
            float backWall = -8.68f, windowZ = 32.68f;
            foreach (float z in new[] { 24.7f, 27.95f, 31.199999f })
            {
                foreach (bool atTop in new[] { false, true })
                {
                    // Locks sit 0.42 inside the bottom and top of the 7-high frame.
                    float y = atTop ? top - 0.42f : bottom + 0.42f;
                    foreach (float side in new[] { 1f, -1f })
                    {
                        // Each lock sits 0.17 outward of its frame edge, GX1 on the +x face and
                        // GX0 on the other.
                        Vector3 p = new Vector3((side > 0f ? GX1 : GX0) + side * 0.17f, y, z);
                        Box(parent, "Mag lock steel", steel, p, new Vector3(0.3f, 0.46f, 0.56f));
                        Box(parent, "Mag lock arm steel", steel, p + new Vector3(0f, atTop ? 0.36f : -0.36f, 0f), new Vector3(FuelHeat, 0.3f, FuelHeat));
                        var lamp = Box(parent, "Mag lock plate", _lockOn, p + new Vector3(side * 0.153f, 0f, 0f), new Vector3(0.01f, 0.3f, 0.42f)).GetComponent<Renderer>();
                        lamp.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                        _lockGlows.Add(lamp);
                        _lockAt.Add(p);
                        // Only the +x locks get a cable run to the back wall.
                        if (side > 0f)
                            SwingLairKit.Rod(parent, new Vector3(p.x + 0.08f, atTop ? y + 0.2f : y - 0.2f, z),
                                new Vector3(backWall, atTop ? top - FuelHeat : bottom + GInset, z), GInset, cable, "Lock cable");
                    }
                }
            }
            // Two point lights near the back wall, one low and one high, switched with the plates
            // by LocksLive.
            foreach (float y in new[] { bottom + 0.5f, top - 0.5f })
            {
                var lg = new GameObject("The locks' light"); lg.transform.SetParent(parent, false);
                lg.transform.localPosition = new Vector3(-8.6f, y, 27.95f);
                var l = lg.AddComponent<Light>(); l.type = LightType.Point; l.color = new Color(0.4f, 0.6f, 1f);
                l.intensity = 0.9f; l.range = 4f; l.shadows = LightShadows.None;
                _lockLights.Add(l);
            }
            SwingLairKit.Rod(parent, new Vector3(backWall, top - FuelHeat, 24.7f),
                new Vector3(backWall, top - FuelHeat, windowZ), 0.07f, cable, "Lock cable");
            SwingLairKit.Rod(parent, new Vector3(backWall, top - FuelHeat, windowZ),
                new Vector3(backWall, bottom + GInset, windowZ), 0.07f, cable, "Lock cable");
            SwingLairKit.Rod(parent, new Vector3(backWall, bottom + GInset, 24.7f),
                new Vector3(backWall, bottom + GInset, windowZ), 0.07f, cable, "Lock cable");
            BoxMM(parent, "Cable tray", cover, backWall - FuelHeat, -4.48f,
                top - 0.34f, top - 0.04f, 32.5f, IZ1);
            BoxMM(parent, "Cable conduit", cover, -4.7f, -4.5f,
                Yf + 2.27f, top - 0.3f, 32.54f, 32.76f);
            for (int i = 0; i < 6; i++)
            {
                float y = Yf + 2.6f + i * 0.7f;
                BoxMM(parent, "Conduit band", cable, -4.705f, -4.495f,
                    y, y + FuelHeat, 32.535f, 32.765f);
            }
            // Shadows are turned off on everything built under the locks' parent before the
            // consoles are added.
            foreach (var r in parent.GetComponentsInChildren<Renderer>()) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            BuildConsoles();
        }
        /// <summary>
        /// Places bold centred 3D text whose height scales with h. It returns null when the
        /// built-in font is not found.
        /// </summary>
        private MeshRenderer Lettering(Transform parent, string text, Vector3 at, float h, Color colour)
        {
            Font f = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            if (f == null) return null;
            var go = new GameObject("Lettering " + text);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            go.transform.localRotation = Quaternion.LookRotation(Vector3.forward, Vector3.up);
            var tm = go.AddComponent<TextMesh>();
            tm.text = text; tm.font = f; tm.fontSize = 96; tm.fontStyle = FontStyle.Bold;
            tm.anchor = TextAnchor.MiddleCenter; tm.alignment = TextAlignment.Center;
            tm.characterSize = h * 0.1f; tm.color = colour;
            var r = go.GetComponent<MeshRenderer>();
            // The lettering material is made once from the font atlas and shared. If the shader is
            // missing, each call retries and falls back to the font's own material.
            if (_letterMat == null)
            {
                Shader s = Shader.Find("Swing/Label3D");
                if (s != null) { _letterMat = new Material(s) { name = "Panel lettering", mainTexture = f.material.mainTexture }; _mats.Add(_letterMat); }
            }
            r.sharedMaterial = _letterMat != null ? _letterMat : f.material;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return r;
        }
        /// <summary>
        /// After the shatter, a power cut becomes a permanent grid-down state and both hums are
        /// silenced once.
        /// </summary>
        private void StepFrame(float dt)
        {
            if (_shattered)
            {
                if (_powerOff) _gridDown = true;
                if (_humK > 0f || _powerOff)
                {
                    _humK = 0f; _powerOff = false;
                    SwingSfx.LoopAt("substation_hum", 0f);
                    SwingSfx.LoopAt("lift_hum", 0f);
                }
                return;
            }
            bool live = !_powerOff;
            Vector3 hub = _glass.TransformPoint(new Vector3(_gHalf, 0.5f, _gLen * 0.5f));
            // The hum stays at least 0.3 while powered and follows _humAt only when _humK exceeds
            // GInset, otherwise the middle of the +x face.
            SwingSfx.LoopAt("substation_hum", Mathf.Max(_humK * 1.4f, live ? 0.3f : 0f),
                _humK > GInset ? _humAt : (Vector3?)hub, 7f, _humK > GInset ? StairHalfW + 0.5f * _humMost : 0.75f, 6f);
            if (live && _lockAt.Count > 0)
            {
                _lockSparkAt -= dt;
                if (_lockSparkAt <= 0f)
                {
                    // A random lock sparks every 2.2 to 5.5 seconds while powered.
                    _lockSparkAt = UnityEngine.Random.Range(2.2f, 5.5f);
                    Vector3 at = _set.TransformPoint(_lockAt[UnityEngine.Random.Range(0, _lockAt.Count)]);
                    SwingFire.Sparks(at, UnityEngine.Random.Range(3, 7), DeniedFor);
                    SwingSfx.Scene("arc_crack", at, 0.25f, 6f, 22000f);
                }
            }
            // Outside these conditions any built-up overload is dropped at once.
            if (live && Defied && GlassOpen && !_gridDown) StepOverload(dt); else _overload = 0f;
            // A negative _rockT means no rocking. PowerOff sets 0, giving a sway of up to 0.9
            // degrees that oscillates and decays over 2.2 s.
            if (_rockT >= 0f)
            {
                _rockT += dt;
                float sway = 0.9f * Mathf.Sin(_rockT * 9f) * Mathf.Exp(-_rockT * 2.6f);
                _glass.localRotation = Quaternion.AngleAxis(sway, Vector3.forward);
                if (_rockT > 2.2f) { _rockT = -1f; _glass.localRotation = Quaternion.identity; }
            }
            if (_powerOff) StepBackup(dt);
        }
        /// <summary>
        /// Builds overload while an ELECTRIC arc tip is held on the panel. Each hand counts
        /// separately, so both hands charge twice as fast.
        /// </summary>
        private void StepOverload(float dt)
        {
            bool on = false;
            Vector3 cup = Vector3.zero;
            if (_arc != null && _arc.isActiveAndEnabled && _panelCol != null && SwingAbilityWheel.SelectedName == "ELECTRIC")
            {
                for (int h = 0; h < 2; h++)
                {
                    bool right = h == 0;
                    // A hand counts only past 30% of its fire animation.
                    if (_arc.FireAnim(right) < 0.3f) continue;
                    Vector3 tip = _arc.AimPoint(right);
                    // Tests the tip against the panel's box collider in its own space, widened by
                    // FireAfter on each axis.
                    Vector3 lp = _panelCol.transform.InverseTransformPoint(tip) - _panelCol.center;
                    Vector3 half = _panelCol.size * 0.5f + Vector3.one * FireAfter;
                    if (Mathf.Abs(lp.x) > half.x || Mathf.Abs(lp.y) > half.y || Mathf.Abs(lp.z) > half.z) continue;
                    on = true; cup = tip; _overload += dt;
                }
            }
            if (!on)
            {
                // Without contact, overload drains at 0.6 per second, and the panel shows all six
                // lamps and its screen again once it is empty.
                _overload = Mathf.MoveTowards(_overload, 0f, dt * 0.6f);
                if (_overload <= 0f) PanelLit(6, true);
                return;
            }
            // Full overload is 1.6, reached in 0.8 s with both hands.
            float s = Mathf.Clamp01(_overload / 1.6f);
            if (Time.time >= _panelSparkAt)
            {
                // Spark bursts speed up with overload: at s = 0.5 they come every 0.185 s with 10
                // sparks.
                _panelSparkAt = Time.time + Mathf.Lerp(0.3f, 0.07f, s);
                SwingFire.Sparks(cup, 4 + Mathf.RoundToInt(12f * s), 2.5f + 2f * s);
                SwingSfx.Scene("arc_crack", cup, 0.4f + 0.5f * s, 8f, 22000f);
            }
            // Lamp count and screen flicker from Perlin noise; the screen goes out more often as s
            // grows.
            PanelLit(Mathf.Clamp(Mathf.RoundToInt(6f * Mathf.PerlinNoise(Time.time * 19f, 0.3f) * 1.4f), 0, 6),
                Mathf.PerlinNoise(Time.time * 23f, 1.7f) > FireAfter * s);
            FirstOf(Way.Charge);
            if (_overload >= 1.6f) PowerOff(cup);
        }
        /// <summary>
        /// Lamps with an index below lit use the on material. Materials and the screen are written
        /// only when they change.
        /// </summary>
        private void PanelLit(int lit, bool screen)
        {
            for (int i = 0; i < _panelLamps.Count; i++)
            {
                if (_panelLamps[i] == null) continue;
                Material m = i < lit ? _lampOn : _lampOff;
                if (_panelLamps[i].sharedMaterial != m) _panelLamps[i].sharedMaterial = m;
            }
            if (_panelScreen != null && _panelScreen.enabled != screen) _panelScreen.enabled = screen;
        }
        private void LocksLive(bool on)
        {
            foreach (var r in _lockGlows) if (r != null) r.sharedMaterial = on ? _lockOn : _lockOff;
            foreach (var l in _lockLights) if (l != null) l.enabled = on;
        }
        private void PowerOff(Vector3 at)
        {
            // Starts the backup countdown, clears the warning so it can sound again, and starts
            // the pane rocking.
            _powerOff = true; _warned = false; _offT = 0f; _overload = 0f; _rockT = 0f; _magBurnt = true;
            SwingSfx.Slam(at);
            SwingFire.Sparks(at, 34, 5f);
            SwingSfx.SceneInRoom("power_down", W(-6f, Yf + 4f, 28f), 1f, 14f);
            LocksLive(false);
            PanelLit(0, false);
            // _lockAt is ordered by length, then height, then face, so every fourth entry gives
            // one clunk for each of the three lengths.
            for (int i = 0; i < _lockAt.Count; i += 4)
                SwingSfx.Scene("relay_clunk", _set.TransformPoint(_lockAt[i]), 1f, 10f);
            SwingSfx.Scene("hull_groan", _glass.TransformPoint(new Vector3(0f, 3.5f, _gLen * 0.5f)), StairHalfW, 12f, 22000f);
            RoomPower(false);
            if (_combat != null) _combat.RaiseShake(0.2f);
            SwingAbilityWheel.Pulse("GUNNER", 5f);
            Log($"ELECTRIC on the panel: the frame's power off, the locks open (SHOOT THE GLASS; the backup in {PowerBackAfter:0} s)");
        }
        /// <summary>
        /// Runs the outage until PowerBackAfter. k climbs from 0 to 1 over the last stretch, at
        /// most 4 s, starting no earlier than 1 s: with PowerBackAfter = 12, k is 0.5 at 10 s.
        /// </summary>
        private void StepBackup(float dt)
        {
            _offT += dt;
            float start = Mathf.Max(1f, PowerBackAfter - 4f);
            float k = Mathf.Clamp01((_offT - start) / Mathf.Max(0.5f, PowerBackAfter - start));
            Vector3 at = _panel != null ? _panel.position + Vector3.up : _glass.position;
            for (int i = 0; i < _alarms.Count; i++)
            {
                Light l = _alarms[i].light;
                if (l == null) continue;
                l.intensity = 1.6f + 0.45f * Mathf.Sin(_offT * 2.2f + _alarms[i].baseI);
                // As k grows, more alarm lights flicker from red to the blue of live power.
                bool flick = k > 0f && Mathf.PerlinNoise(_offT * 17f, i * 3.1f) < k;
                l.color = flick ? new Color(0.4f, 0.6f, 1f) : new Color(1f, 0.2f, FuelHeat);
            }
            AlarmColour(k > 0f && Mathf.PerlinNoise(_offT * 17f, 0.5f) < k);
            SwingSfx.LoopAt("lift_hum", k > 0f ? 0.25f + 0.65f * k : 0f, at, 10f, 0.5f + 1.1f * k, 6f);
            if (k > 0f)
            {
                // The backup warning sounds once per outage.
                if (!_warned)
                {
                    _warned = true;
                    SwingSfx.Scene("lift_start", at, 0.9f, 12f);
                    Log("the backup power's coming");
                }
                // Multiplying by 6.99 keeps the lamp count at most 6 when k is 1.
                PanelLit(Mathf.FloorToInt(k * 6.99f), k > DefyHeat);
            }
            if (_offT >= PowerBackAfter) PowerOn();
        }
    }
}
