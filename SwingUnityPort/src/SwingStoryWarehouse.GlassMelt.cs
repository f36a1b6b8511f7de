/*
 * Builds a two-sided acrylic pane with closed edges as a deformable mesh over a grid of nodes,
 * plus a coarser grid of 0.5 m box colliders, then simulates it each step. StepGlass feeds heat
 * into the node grid through AddHeat, from the fire ability's aim points and from burning fires,
 * and turns bullet marks found under the colliders into star quads and Blow calls. StepHeat cools,
 * spreads, sags and burns through nodes, then flags the mesh dirty so PaintGlass can move and
 * colour every vertex from the per-node arrays. BuildGlass must run first; StepGlass does nothing
 * until the heat arrays exist.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoryWarehouse : MonoBehaviour
    {
        private void BuildGlass()
        {
            // The opening is 9.699999 long and 7 high. The node grid extends GInset past it on
            // every edge, so _gLen and _gH are the full pane size along local z and y.
            _openLen = 9.699999f;
            _openH = 7f;
            _gLen = _openLen + GInset * 2f;
            _gH = _openH + GInset * 2f;
            _gHalf = 0.25f;
            // Node counts round up and add one, so spacing never exceeds GStep; the spacing is
            // then recomputed so the last node lands exactly on the far edge. With a 10 m length
            // and a GStep of 0.25, for example, there would be 41 nodes 0.25 apart.
            _gz = Mathf.CeilToInt(_gLen / GStep) + 1;
            _gy = Mathf.CeilToInt(_gH / GStep) + 1;
            _gdz = _gLen / (_gz - 1);
            _gdy = _gH / (_gy - 1);
            // heat, sag, gone and strain are indexed by node in row-major order: index = h * _gz +
            // c.
            var n = _gz * _gy;
            _heat = new float[n];
            _sag = new float[n];
            _gone = new bool[n];
            _strain = new float[n];
            _glass = new GameObject("The glass (acrylic, half a metre)").transform;
            _glass.SetParent(_set, false);
            // Local x is the thickness axis, y runs up from the pane's bottom edge and z runs
            // along the opening. The pane sits GInset below Yf, so the opening's bottom edge is at
            // Yf.
            _glass.localPosition = new Vector3(GXm, Yf - GInset, 23.050001f);
            _glass.localRotation = Quaternion.identity;
            var rest = new List<Vector3>(n * 2 + 600);
            var uvs = new List<Vector2>(n * 2 + 600);
            var gidx = new List<int>(n * 2 + 600);
            var gtris = new List<int>(n * 12 + 2000);
            // The front face (x = +_gHalf) fills vertex indices 0..n-1 and the back face fills
            // n..2n-1, in the same row-major order. gidx records which node each vertex follows,
            // so PaintGlass can move it.
            for (var side = 0; side < 2; side++)
            {
                var x = side == 0 ? _gHalf : -_gHalf;
                for (var h = 0; h < _gy; h++)
                {
                    for (var c = 0; c < _gz; c++)
                    {
                        rest.Add(new Vector3(x, h * _gdy, c * _gdz));
                        uvs.Add(Vector2.zero);
                        gidx.Add(h * _gz + c);
                    }
                }
            }
            _gFaceN = n;
            for (var h = 0; h + 1 < _gy; h++)
            {
                for (var c = 0; c + 1 < _gz; c++)
                {
                    var i0 = h * _gz + c;
                    var i1 = i0 + 1;
                    var i2 = i0 + _gz;
                    var i3 = i2 + 1;
                    // Each grid square becomes two triangles per face; the back face uses the
                    // reverse winding so it faces the other way.
                    gtris.Add(i0); gtris.Add(i2); gtris.Add(i3);
                    gtris.Add(i0); gtris.Add(i3); gtris.Add(i1);
                    var j = _gFaceN;
                    gtris.Add(j + i0); gtris.Add(j + i3); gtris.Add(j + i2);
                    gtris.Add(j + i0); gtris.Add(j + i1); gtris.Add(j + i3);
                }
            }
            // One rim strip: each node along an edge gets its own front and back vertex, sharing
            // the node's grid index, and neighbouring pairs are stitched into quads.
            void Bind(System.Func<int, int> node, int count)
            {
                var first = rest.Count;
                for (var k = 0; k < count; k++)
                {
                    var g = node(k);
                    var p = rest[g];
                    rest.Add(new Vector3(_gHalf, p.y, p.z)); uvs.Add(Vector2.zero); gidx.Add(g);
                    rest.Add(new Vector3(-_gHalf, p.y, p.z)); uvs.Add(Vector2.zero); gidx.Add(g);
                }
                for (var k = 0; k + 1 < count; k++)
                {
                    var a = first + k * 2;
                    gtris.Add(a); gtris.Add(a + 1); gtris.Add(a + 3);
                    gtris.Add(a); gtris.Add(a + 3); gtris.Add(a + 2);
                }
            }
            // Rim strips are added for the top row, bottom row, left column and right column, in
            // that order; their vertices also follow their node's heat and sag.
            Bind(c => (_gy - 1) * _gz + c, _gz);
            Bind(c => c, _gz);
            Bind(h => h * _gz, _gy);
            Bind(h => h * _gz + _gz - 1, _gy);
            // _gRest keeps the undeformed positions; _gNow is the buffer PaintGlass rewrites.
            _gRest = rest.ToArray();
            _gNow = rest.ToArray();
            _gIdx = gidx.ToArray();
            _gUv = uvs.ToArray();
            _gCol = new Color[_gRest.Length];
            // Vertex colours start black and fully opaque; PaintGlass later sets alpha to 0 on
            // burned-through nodes.
            for (var i = 0; i < _gCol.Length; i++) _gCol[i] = new Color(0f, 0f, 0f, 1f);
            _glassMesh = new Mesh { name = "Warehouse glass (acrylic)" };
            // 16-bit indices can address at most 65535 vertices, so larger grids switch to 32-bit.
            _glassMesh.indexFormat = _gRest.Length > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
            _glassMesh.SetVertices(_gNow);
            _glassMesh.SetUVs(0, _gUv);
            _glassMesh.SetColors(_gCol);
            _glassMesh.SetTriangles(gtris, 0);
            _glassMesh.RecalculateNormals();
            _glassMesh.RecalculateBounds();
            // The mesh is marked dynamic because PaintGlass re-uploads vertices, colours and UVs
            // whenever the glass is repainted.
            _glassMesh.MarkDynamic();
            _glass.gameObject.AddComponent<MeshFilter>().sharedMesh = _glassMesh;
            var gr = _glass.gameObject.AddComponent<MeshRenderer>();
            var sh = Shader.Find("Swing/AquariumGlass");
            if (sh != null)
            {
                _glassMat = new Material(sh) { name = "Aquarium acrylic (warehouse)" };
            }
            else
            {
                // Without the custom shader, Standard is switched to alpha blending with no depth
                // writes and queued at 3000 with the transparent objects.
                _glassMat = new Material(Shader.Find("Standard")) { name = "Aquarium acrylic (warehouse, fallback)", color = new Color(0.60f, DefyHeat, StairHalfW, 0.18f) };
                _glassMat.SetFloat("_Mode", 2f);
                _glassMat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                _glassMat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                _glassMat.SetInt("_ZWrite", 0);
                _glassMat.EnableKeyword("_ALPHABLEND_ON");
                _glassMat.renderQueue = 3000;
                Log("no Swing/AquariumGlass shader: the glass is drawn plain");
            }
            _mats.Add(_glassMat);
            gr.sharedMaterial = _glassMat;
            gr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // There is one box per 0.5 m square of the opening only, not of the inset margin;
            // FindStars watches their children for bullet marks.
            _cellsRoot = new GameObject("The glass's cells").transform;
            _cellsRoot.SetParent(_glass, false);
            // Counts round up, so the last column is clipped. With a length of 9.699999, _cz is 20
            // and column 19 spans 9.5 to 9.699999, about 0.2 m wide; _cy is exactly 14.
            _cz = Mathf.CeilToInt(_openLen / 0.5f);
            _cy = Mathf.CeilToInt(_openH / 0.5f);
            _cells = new BoxCollider[_cz * _cy];
            _cellGone = new bool[_cz * _cy];
            _cellKids = new int[_cz * _cy];
            for (var h = 0; h < _cy; h++)
            {
                for (var c = 0; c < _cz; c++)
                {
                    var z0 = GInset + c * 0.5f;
                    var z1 = GInset + Mathf.Min(_openLen, (c + 1) * 0.5f);
                    var y0 = GInset + h * 0.5f;
                    var y1 = GInset + Mathf.Min(_openH, (h + 1) * 0.5f);
                    var cell = new GameObject("Acrylic barrier plastic", typeof(BoxCollider));
                    cell.transform.SetParent(_cellsRoot, false);
                    cell.transform.localPosition = new Vector3(0f, (y0 + y1) * 0.5f, (z0 + z1) * 0.5f);
                    var col = cell.GetComponent<BoxCollider>();
                    // Each box is as thick as the whole pane.
                    col.size = new Vector3(_gHalf * 2f, y1 - y0, z1 - z0);
                    _cells[h * _cz + c] = col;
                }
            }
            // These cached components are cleared so StepGlass looks them up again on _motor.
            _fire = null;
            _arc = null;
            _combat = null;
            _gun = null;
            _body = null;
            BuildFrame();
        }
        private void StepGlass(float dt)
        {
            if (_glass == null || _heat == null) return;
            // While _defy is set, AddHeat, AddStrain and StepHeat use lower caps.
            _defy = Defied && !_powerOff;
            if (_motor != null)
            {
                if (_fire == null) _fire = _motor.GetComponent<SwingFirePower>();
                if (_arc == null) _arc = _motor.GetComponent<SwingElectricArc>();
                if (_combat == null) _combat = _motor.GetComponent<SwingCombat>();
                if (_gun == null) _gun = _motor.GetComponent<SwingGunner>();
                if (_body == null) _body = _motor.GetComponent<Rigidbody>();
            }
            // Time, frame and consoles keep stepping after the glass shatters; everything below
            // stops.
            StepTime();
            StepFrame(dt);
            StepConsoles(dt);
            if (_shattered) return;
            FindStars();
            if (GlassOpen)
            {
                StepFists();
                StepCharge(dt);
                StepRam();
                StepBlast();
            }
            StepMarks(dt);
            // This runs only while FIRE is the selected ability. Each hand whose fire animation is
            // at least 0.3 heats the grid at its aim point, provided that point is within 0.9 of
            // the pane's centre plane and no more than 0.3 outside its edges.
            if (_fire != null && _fire.isActiveAndEnabled && SwingAbilityWheel.SelectedName == "FIRE")
            {
                for (var h = 0; h < 2; h++)
                {
                    var left = h == 0;
                    if (_fire.FireAnim(left) < 0.3f) continue;
                    var local = _glass.InverseTransformPoint(_fire.AimPoint(left));
                    if (Mathf.Abs(local.x) >= 0.9f || local.y <= -0.3f || local.y >= _gH + 0.3f || local.z <= -0.3f || local.z >= _gLen + 0.3f) continue;
                    AddHeat(local, 0.42f * dt, DefyHeat);
                    // _streamAt lets StepHeat tell whether the glass was fed in the last 0.2 s,
                    // which gates the hiss.
                    _streamAt = Time.time;
                    if (GlassOpen)
                    {
                        FirstOf(Way.Melted);
                        SwingMusic.Fight(0.45f * dt, _fire.AimPoint(left));
                    }
                }
            }
            _burning.Clear();
            // Each burning fire near the pane adds heat. Its w value, clamped to 0.3..1.5, scales
            // both the heat per second and the radius: s = 1 gives FuelHeat per second over a
            // radius of 0.45 + FireAfter.
            if (SwingFire.Burning(_burning) > 0)
            {
                for (var h = 0; h < _burning.Count; h++)
                {
                    var f = _burning[h];
                    var local = _glass.InverseTransformPoint(new Vector3(f.x, f.y, f.z));
                    if (Mathf.Abs(local.x) > _gHalf + 0.7f || local.y < -0.6f || local.y > _gH + 0.3f || local.z < -0.4f || local.z > _gLen + 0.4f) continue;
                    var s = Mathf.Clamp(f.w, 0.3f, 1.5f);
                    AddHeat(local, FuelHeat * s * dt, 0.45f + FireAfter * s);
                }
            }
            if (_anyHeat) StepHeat(dt);
            // Once any node's strain reaches 1, the most strained node and the last recorded way
            // go to Give, but only while the glass is open.
            if (GlassOpen && _strainMax >= 1f && _strainArg >= 0) Give(_strainArg, _lastWay);
            // The pane is repainted at most once per step, however many changes were made.
            if (_glassDirty) PaintGlass();
        }
        private void StepHeat(float dt)
        {
            // Without fresh heat this frame, the simulation runs only every fourth frame and banks
            // the elapsed time in _heatOwed; a frame that added heat runs at once.
            if (!_heatIn && Time.frameCount % 4 != 0)
            {
                _heatOwed += dt;
                return;
            }
            var hot = Time.time - _streamAt < 0.2f;
            _heatIn = false;
            // Banked time is paid back on the next run but capped at GStep seconds, so one long
            // pause cannot jump the melt forward.
            dt = Mathf.Min(GStep, dt + _heatOwed);
            _heatOwed = 0f;
            var max = 0f;
            var any = false;
            var newly = 0;
            var at = -1;
            var first = -1;
            for (var h = 0; h < _gy; h++)
            {
                for (var c = 0; c < _gz; c++)
                {
                    var i = h * _gz + c;
                    var v = _heat[i];
                    if (v <= 0f) continue;
                    any = true;
                    // Heat above 1 runs down the pane: the node below gains (v - 1) * 2 * dt and
                    // each diagonal below gains 30% of that, all capped at 2. For example, v = 1.5
                    // and dt = 0.1 give 0.1 below and 0.03 to each diagonal. Rows are scanned
                    // bottom up, so heat pushed down is cooled and tested on the next run.
                    if (v > 1f && h > 0)
                    {
                        var give = (v - 1f) * 2f * dt;
                        var below = i - _gz;
                        _heat[below] = Mathf.Min(2f, _heat[below] + give);
                        if (c > 0) _heat[below - 1] = Mathf.Min(2f, _heat[below - 1] + give * 0.3f);
                        if (c + 1 < _gz) _heat[below + 1] = Mathf.Min(2f, _heat[below + 1] + give * 0.3f);
                    }
                    // Heat cools by 0.025 per second and never goes below 0.
                    v = Mathf.Max(0f, v - 0.025f * dt);
                    _heat[i] = v;
                    if (v > 0.6f)
                        _sag[i] = Mathf.Min(_defy ? 0.06f : h * _gdy, _sag[i] + dt * 0.4f * Smooth01((v - 0.6f) / 0.7f));
                    // A node burns through once its heat passes GoneAt and stays gone. Only the
                    // first newly gone index in each run is kept.
                    if (!_gone[i] && v > GoneAt)
                    {
                        _gone[i] = true;
                        newly++;
                        if (first < 0) first = i;
                    }
                    if (v > max) { max = v; at = i; }
                }
            }
            // first1 is true only on the run where the hottest node first reaches 0.6, which is
            // when the groan plays.
            var first1 = _heatMax < 0.6f && max >= 0.6f;
            _heatMax = max;
            _hotArg = at;
            _anyHeat = any;
            // Any burn-through shatters the glass from the first new hole, on HisSide's face and
            // pushing toward the other side. The early return skips repaint, drips, puddle and
            // sound on that run.
            if (newly > 0 && !_shattered)
            {
                var side = HisSide();
                Shatter(GridWorld(first, side), _glass.TransformDirection(new Vector3(-side, 0f, 0f)), Way.Melted, SwingGlassShards.Style.Plain);
                return;
            }
            _glassDirty = true;
            Drips(dt);
            Puddle(dt);
            MeltSound(hot, first1);
        }
        private void MeltSound(bool fed, bool firstSag)
        {
            if (_hotArg < 0 || _glass == null) return;
            var now = Time.time;
            var at = GridWorld(_hotArg, 1f);
            // Nothing plays while SwingSfx.VoiceDuck is below 0.95. The hiss needs the stream to
            // have fed the glass within the last 0.2 s and heat over 0.45; it grows louder by up
            // to 0.2 as heat climbs to 1.45, then waits a random RoundR..StairHalfW seconds. The
            // groan plays on first sag, at most once every 2.5 s.
            if (SwingSfx.VoiceDuck < 0.95f) return;
            if (fed && _heatMax > 0.45f && now >= _hissAt) { _hissAt = now + Random.Range(RoundR, StairHalfW); SwingSfx.Scene("fire_hiss", at, FuelHeat + 0.2f * Mathf.Clamp01((_heatMax - 0.45f) / 1f), 3f, 22000f); }
            if (firstSag && now >= _groanAt) { _groanAt = now + 2.5f; SwingSfx.Scene("hull_groan", at, 0.5f, 8f, 22000f); }
        }
        /// <summary>
        /// Returns a world point just off the face on side (+1 front, -1 back) at node g, lowered
        /// by its sag but never below GInset. For example, g = 2 * _gz + 3 is row 2, column 3.
        /// </summary>
        private Vector3 GridWorld(int g, float side)
        {
            var h = g / _gz;
            var c = g % _gz;
            return _glass.TransformPoint(new Vector3(side * (_gHalf + 0.02f), Mathf.Max(GInset, h * _gdy - (_sag != null ? _sag[g] : 0f)), c * _gdz));
        }
        /// <summary>
        /// Heats every node within radius r of l in the pane's y-z plane; l.x is ignored. The
        /// falloff (1 - d²/r²)² gives the full amount at the centre, 0.5625 at half the radius and
        /// 0 at the edge. Heat is capped at 2, or at DefyHeat while defied. Setting _heatIn makes
        /// the next StepHeat run at once instead of waiting for its fourth frame.
        /// </summary>
        private void AddHeat(Vector3 l, float amount, float r)
        {
            // The loops cover the square of nodes around the circle, clamped to the grid.
            var c0 = Mathf.Max(0, Mathf.FloorToInt((l.z - r) / _gdz));
            var c1 = Mathf.Min(_gz - 1, Mathf.CeilToInt((l.z + r) / _gdz));
            var h0 = Mathf.Max(0, Mathf.FloorToInt((l.y - r) / _gdy));
            var h1 = Mathf.Min(_gy - 1, Mathf.CeilToInt((l.y + r) / _gdy));
            var r2 = r * r;
            for (var h = h0; h <= h1; h++)
            {
                for (var c = c0; c <= c1; c++)
                {
                    var dz = c * _gdz - l.z;
                    var dy = h * _gdy - l.y;
                    var d2 = dz * dz + dy * dy;
                    if (d2 >= r2) continue;
                    var s = 1f - d2 / r2;
                    s *= s;
                    var i = h * _gz + c;
                    _heat[i] = Mathf.Min(_defy ? DefyHeat : 2f, _heat[i] + amount * s);
                }
            }
            _anyHeat = true;
            _heatIn = true;
        }
        /// <summary>
        /// Uses the same falloff as AddHeat, doubled, and skips gone nodes. Strain caps at 1.5, or
        /// at 0.96 while defied, which keeps added strain below the 1 that StepGlass needs before
        /// calling Give. _strainMax and _strainArg only rise here, so they keep the worst node
        /// seen.
        /// </summary>
        private void AddStrain(Vector3 l, float amount, float r, Way way)
        {
            var c0 = Mathf.Max(0, Mathf.FloorToInt((l.z - r) / _gdz));
            var c1 = Mathf.Min(_gz - 1, Mathf.CeilToInt((l.z + r) / _gdz));
            var h0 = Mathf.Max(0, Mathf.FloorToInt((l.y - r) / _gdy));
            var h1 = Mathf.Min(_gy - 1, Mathf.CeilToInt((l.y + r) / _gdy));
            var r2 = r * r;
            for (var h = h0; h <= h1; h++)
            {
                for (var c = c0; c <= c1; c++)
                {
                    var i = h * _gz + c;
                    if (_gone[i]) continue;
                    var dz = c * _gdz - l.z;
                    var dy = h * _gdy - l.y;
                    var d2 = dz * dz + dy * dy;
                    if (d2 >= r2) continue;
                    var s = 1f - d2 / r2;
                    s *= s;
                    _strain[i] = Mathf.Min(_defy ? 0.96f : 1.5f, _strain[i] + amount * 2f * s);
                    if (_strain[i] > _strainMax) { _strainMax = _strain[i]; _strainArg = i; }
                }
            }
            _lastWay = way;
            _glassDirty = true;
            FirstOf(way);
        }
        private float StrainAt(Vector3 l)
        {
            // Reads the nearest node's strain; the clamp makes points off the pane read the edge
            // node.
            var c = Mathf.Clamp(Mathf.RoundToInt(l.z / _gdz), 0, _gz - 1);
            var h = Mathf.Clamp(Mathf.RoundToInt(l.y / _gdy), 0, _gy - 1);
            return _strain[h * _gz + c];
        }
        private bool CellGoneAt(Vector3 l)
        {
            // Maps into the collider grid, which is offset by GInset; points outside it report not
            // gone.
            var c = Mathf.FloorToInt((l.z - GInset) / 0.5f);
            var h = Mathf.FloorToInt((l.y - GInset) / 0.5f);
            if (c < 0 || c >= _cz || h < 0 || h >= _cy) return false;
            return _cellGone[h * _cz + c];
        }
        private static float Smooth01(float x)
        {
            // This is smoothstep: 0 at or below 0, 1 at or above 1, 0.5 at 0.5, with flat ends.
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }
        private void PaintGlass()
        {
            _glassDirty = false;
            for (var i = 0; i < _gRest.Length; i++)
            {
                var g = _gIdx[i];
                var h = _heat[g];
                var p = _gRest[i];
                // Only nodes with heat above GInset, or with some sag, move. droop shifts both
                // faces toward +x by up to 0.06 as heat goes from 0.4 to 1.0, and gone thins the
                // pane by up to 65% as heat goes from 0.75 to 1.35. At heat 0.7, droop is 0.5 (a
                // 0.03 shift) and gone is 0.
                if (h > GInset || _sag[g] > 0f)
                {
                    var droop = Smooth01((h - 0.4f) / 0.6f);
                    var gone = Smooth01((h - 0.75f) / 0.6f);
                    p.x = p.x * (1f - 0.65f * gone) + 0.06f * droop;
                    p.y = Mathf.Max(0.01f, p.y - _sag[g]);
                }
                _gNow[i] = p;
                // Colour ramps from black through dark red (warm) to orange (hot), then blends 60%
                // toward a pale white-hot; alpha drops to 0 on burned-through nodes.
                var warm = Smooth01((h - 0.22f) / RoundR);
                var hot = Smooth01((h - StairHalfW) / 0.45f);
                var white = Smooth01((h - OffR) / 0.25f);
                var col = Color.Lerp(new Color(0.45f, 0.06f, 0f) * warm, new Color(1f, 0.5f, 0.1f), hot);
                col = Color.Lerp(col, new Color(1f, DefyHeat, 0.5f), white * 0.6f);
                col.a = _gone[g] ? 0f : 1f;
                _gCol[i] = col;
                // UV y carries the strain, at full value when strain reaches DefyHeat, and fades
                // out as heat rises from 0.5 to 1.0.
                _gUv[i].y = Smooth01(_strain[g] / DefyHeat) * (1f - Smooth01((h - 0.5f) / 0.5f));
            }
            _glassMesh.SetVertices(_gNow);
            _glassMesh.SetColors(_gCol);
            _glassMesh.SetUVs(0, _gUv);
            _glassMesh.RecalculateNormals();
            _glassMesh.RecalculateBounds();
        }
        private void Drips(float dt)
        {
            // Drips start only once the hottest node reaches StairHalfW, at most one every 0.035
            // s.
            if (_heatMax < StairHalfW) return;
            _dripAt -= dt;
            if (_dripAt > 0f) return;
            _dripAt = 0.035f;
            if (_drips == null) _drips = DripSystem();
            // Up to 8 random nodes are tried to find one that is hot enough and not gone; if all
            // miss, no drip falls until the timer runs out again. A drip starts just outside a
            // random face below its sagged node and resets the puddle glow to full.
            for (var tries = 0; tries < 8; tries++)
            {
                var i = Random.Range(0, _gz * _gy);
                if (_heat[i] < StairHalfW || _gone[i]) continue;
                var h = i / _gz;
                var c = i % _gz;
                var side = Random.value < 0.5f ? _gHalf + 0.03f : -_gHalf - 0.03f;
                var y = Mathf.Max(0.04f, h * _gdy - _sag[i]) - 0.03f;
                _drips.Emit(new ParticleSystem.EmitParams
                {
                    position = _glass.TransformPoint(new Vector3(side, y, c * _gdz)),
                    velocity = new Vector3(Random.Range(-0.05f, GInset), -0.2f, Random.Range(-0.05f, GInset)),
                    startSize = Random.Range(0.035f, 0.07f),
                    startLifetime = 1.6f,
                    startColor = new Color(1f, Random.Range(0.45f, 0.6f), FuelHeat)
                }, 1);
                _puddleHeat = 1f;
                return;
            }
        }
        private ParticleSystem DripSystem()
        {
            var go = new GameObject("The glass's drips");
            go.transform.SetParent(_set, false);
            var p = go.AddComponent<ParticleSystem>();
            // The system is driven only by Emit calls: emission, shape and looping are off. World
            // collision with lifetimeLoss 1 and no bounce kills each drip on its first contact.
            p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = p.main;
            main.loop = false;
            main.playOnAwake = false;
            main.maxParticles = 400;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startSpeed = 0f;
            main.gravityModifier = 0.9f;
            var e = p.emission;
            e.enabled = false;
            var sh = p.shape;
            sh.enabled = false;
            var col = p.collision;
            col.enabled = true;
            col.type = ParticleSystemCollisionType.World;
            col.mode = ParticleSystemCollisionMode.Collision3D;
            col.lifetimeLoss = 1f;
            col.bounce = 0f;
            col.quality = ParticleSystemCollisionQuality.Low;
            var r = go.GetComponent<ParticleSystemRenderer>();
            // Particles are stretched by their velocity, so falling drips draw as streaks.
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.velocityScale = 0.06f;
            r.lengthScale = 1.5f;
            r.sharedMaterial = SwingFire.EmberMaterial != null ? SwingFire.EmberMaterial : SwingSmokeSprite.Material;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            p.Play();
            return p;
        }
        private void Puddle(float dt)
        {
            // Nothing happens until _meltPour is positive; the puddle is created once and reused.
            if (_meltPour <= 0f) return;
            if (_puddle == null)
            {
                _puddleMat = Emit("Molten acrylic", new Color(1f, 0.5f, 0.1f) * 2f);
                _puddle = SwingPrimitives.Create(_glass, "Molten acrylic, pooled", PrimitiveType.Cylinder, _puddleMat);
            }
            var z = 0f;
            var n = 0;
            // The centre z is the average of the centres of gone cells in the collider grid's
            // bottom row (indices 0.._cz-1), in 0.5 m steps; with none gone it sits mid-pane. For
            // example, with cells 4 and 5 gone it is (2.25 + 2.75) / 2 = 2.5.
            for (var c = 0; c < _cz; c++)
            {
                if (!_cellGone[c]) continue;
                z += (c + 0.5f) * 0.5f;
                n++;
            }
            var cz = n > 0 ? z / n : _gLen * 0.5f;
            // The radius grows with the square root of _meltPour, capped at FistReach: a pour of
            // 100 gives 0.25 + 0.35 = 0.6.
            var r = Mathf.Min(FistReach, 0.25f + 0.035f * Mathf.Sqrt(_meltPour));
            _puddle.localPosition = new Vector3(GInset, 0.012f, cz);
            _puddle.localScale = new Vector3(r * 2f, 0.012f, r * DoorH);
            // The glow fades from 1 to 0 over 9 s; each new drip resets it to 1.
            _puddleHeat = Mathf.MoveTowards(_puddleHeat, 0f, dt / 9f);
            if (_puddleMat != null && _puddleMat.HasProperty("_Color"))
                _puddleMat.SetColor("_Color", Color.Lerp(new Color(ChargeRate, 0.07f, 0.02f), new Color(1f, 0.5f, 0.1f) * 2.2f, _puddleHeat));
        }
        private void PremeltGlass()
        {
            // Restores an already broken pane from PlayerPrefs: the saved way (Shot by default,
            // None read as Melted) and the z of the break. That z defaults to mid-pane and is
            // clamped to stay GInset from either end.
            if (_heat == null) return;
            var way = (Way)PlayerPrefs.GetInt(GlassKey, (int)Way.Shot);
            if (way == Way.None) way = Way.Melted;
            var z = Mathf.Clamp(PlayerPrefs.GetFloat(GlassZKey, _gLen * 0.5f), GInset, _gLen - GInset);
            WallGone();
            _gaveWay = way;
            _gaveZ = z;
            LyingShards(false, z);
        }
        private void FindStars()
        {
            if (_cells == null) return;
            // A collider is rescanned only when its child count has changed since the last look.
            // In a changed cell, active children named "BulletMark" whose instance ID was not in
            // the previous list become stars, unless the cell is already gone. The list is then
            // replaced with the current IDs, so removed marks are forgotten.
            for (var i = 0; i < _cells.Length; i++)
            {
                var c = _cells[i];
                if (c == null) continue;
                var cell = c.transform;
                var n = cell.childCount;
                if (n == _cellKids[i]) continue;
                _cellKids[i] = n;
                if (!_cellMarks.TryGetValue(i, out var ours)) { ours = new List<int>(4); _cellMarks[i] = ours; }
                var now = new List<int>(n);
                for (var k = 0; k < n; k++)
                {
                    var m = cell.GetChild(k);
                    if (m == null || m.name != "BulletMark" || !m.gameObject.activeSelf) continue;
                    var id = m.GetInstanceID();
                    now.Add(id);
                    if (ours.Contains(id) || _cellGone[i]) continue;
                    Star(m.position, i);
                }
                _cellMarks[i] = now;
            }
        }
        private void Star(Vector3 world, int cell)
        {
            if (_glass == null) return;
            var l = _glass.InverseTransformPoint(world);
            // The face is chosen by the sign of local x, so the star lands on the side nearer the
            // hit.
            var side = l.x >= 0f ? 1f : -1f;
            StarQuad(l, side, Random.Range(0.11f, 0.17f), cell);
            // The impact sound is limited to two per frame; the counter resets whenever the frame
            // changes.
            if (_starSoundFrame != Time.frameCount) { _starSoundFrame = Time.frameCount; _starSounds = 0; }
            if (_starSounds++ < 2) SwingSfx.Scene("impact_glass_small", world, FireAfter, 4f, 22000f);
            RoundInGlass();
            if (_stars.Count == 1) Log("the first round stopped in the glass");
            // Rounds damage the pane only while GlassOpen; without a gunner the weapon is treated
            // as Rifle.
            if (!GlassOpen) return;
            var w = _gun != null ? _gun.Current : SwingGunner.Weapon.Rifle;
            if (Defied && _powerOff)
            {
                // With Defied and the power off, the radius is OffRound scaled by weapon (sniper
                // 4x, pistol 1.5x, shotgun FireAfter), and every second round also drops a flake.
                var r = OffRound * (w == SwingGunner.Weapon.Sniper ? 4f : w == SwingGunner.Weapon.Pistol ? 1.5f : w == SwingGunner.Weapon.Shotgun ? FireAfter : 1f);
                Blow(l, side, r, OffR, Way.Shot, 0f, false);
                Chips(l, side, 1f);
                if (++_flakeN % 2 == 0) Flake(world, side);
                return;
            }
            var rr = w == SwingGunner.Weapon.Sniper ? 0.2f : w == SwingGunner.Weapon.Pistol ? 0.06f : w == SwingGunner.Weapon.Shotgun ? RoundPellet : RoundRifle;
            Blow(l, side, rr, RoundR, Way.Shot, 0f, false);
        }
        private Transform StarQuad(Vector3 l, float side, float size, int cell)
        {
            // The material is built once, shared by all stars and kept in _mats.
            if (_starMat == null)
            {
                var s = Shader.Find("Sprites/Default");
                _starMat = new Material(s != null ? s : Shader.Find("Standard"))
                {
                    name = "Round in the acrylic (warehouse)",
                    mainTexture = StarTexture()
                };
                _starMat.color = new Color(0.9f, 0.97f, 0.95f, 0.9f);
                _mats.Add(_starMat); 
            }
            var t = SwingPrimitives.Create(_glass, "Round in the acrylic", PrimitiveType.Quad, _starMat);
            // The quad sits 4 mm off the chosen face, clamped to stay GInset inside the pane's
            // edges.
            t.localPosition = new Vector3(side * (_gHalf + 0.004f), Mathf.Clamp(l.y, GInset, _gH - GInset), Mathf.Clamp(l.z, GInset, _gLen - GInset));
            // The quad is turned toward its face's outward direction, with a random spin around
            // that axis.
            t.localRotation = Quaternion.LookRotation(side > 0f ? Vector3.left : Vector3.right, Vector3.up) * Quaternion.Euler(0f, 0f, Random.Range(0f, 360f));
            t.localScale = new Vector3(size, size, 1f);
            t.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Each star is recorded with its cell index and handed to SwingReplay.Adopt.
            _stars.Add((t, cell));
            SwingReplay.Adopt(t.gameObject);
            return t;
        }
        private int CellAt(Vector3 l)
        {
            // Uses the same mapping as CellGoneAt but clamps to the nearest cell, so points off
            // the opening return an edge cell rather than none.
            var c = Mathf.Clamp(Mathf.FloorToInt((l.z - GInset) / 0.5f), 0, _cz - 1);
            var h = Mathf.Clamp(Mathf.FloorToInt((l.y - GInset) / 0.5f), 0, _cy - 1);
            return h * _cz + c;
        }
    }
}
