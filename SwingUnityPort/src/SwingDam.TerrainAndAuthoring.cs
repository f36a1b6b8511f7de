/*
 * Builds the dam's island terrain and supplies the static authoring helpers that the rest of the
 * class uses to place pieces. Terrain clips the `_brow` polygon into plateau slabs, hangs a
 * five-ring cliff skirt from `_brow` and `_outline` (indexed in step, so they must be the same
 * length), and scatters seeded boulders along the foot. The helpers create boxes, cylinders, bars,
 * spheres, mesh pieces, convex solids, 3D text and signs, count each one in `_made` and list
 * meshes once in `_meshes`. Walls and floors are also filed into SwingCityBoxes through world
 * bounds built from `_o` and `_rot`, so those must be set first.
 */
using UnityEngine;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace Swing.UnityPort
{
    public sealed partial class SwingDam : MonoBehaviour
    {
        #region Terrain
        // ---------------------------------------------------------- the dam itself ---

        /// <summary>The island: its plateau pieces, the cliff skirt and the talus of boulders.</summary>
        static void Terrain()
        {
            // The ground material is made on the first call only and reused on later ones.
            if (_ground == null) _ground = Tri("DamIslandGround", 0x8D8A83, "stucco", 2.2f, 0.95f, 0);
            const float upX = 16.7f, downX = 21.3f, crestZ = 32.299995f, baseZ = 36.9f;
            // The brow polygon is cut into four parts: x ≤ 16.7, x ≥ 21.3, and the band between
            // them split at z ≤ 32.3 and z ≥ 36.9. The rectangle x 16.7–21.3, z 32.3–36.9 is
            // therefore left without plateau.
            var pieces = new[]
            {
                ClipHalf(_brow, Vector2.right, upX), ClipHalf(_brow, -Vector2.right, -downX),
                ClipHalf(ClipHalf(ClipHalf(_brow, -Vector2.right, -upX), Vector2.right, downX), Vector2.up, crestZ),
                ClipHalf(ClipHalf(ClipHalf(_brow, -Vector2.right, -upX), Vector2.right, downX), -Vector2.up, -baseZ)
            };
            // A cut can come back empty when the polygon lies wholly on the removed side, so
            // pieces with fewer than three points are skipped.
            for (int i = 0; i < pieces.Length; i++)
                if (pieces[i].Count >= 3)
                    MeshPiece(_isle, "Island plateau", _ground,
                        PolySlab(pieces[i], -0.48165685f, G, false, _ => false, $"DamIslandPlateau{i}", 1f), true);

            var n = _outline.Count;
            var s = new MeshB();
            // Five rings of n points each, from the brow at ring 0 down to the deepest foot at
            // ring 4, all indexed like `_outline`.
            var v = new Vector3[5][];
            for (int k = 0; k < 5; k++) v[k] = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                // Later rings are pushed opposite to InwardAt, so the skirt widens as it falls:
                // 0.35 of the way from brow to outline at ring 1, then 1.2–1.8 past it at ring 3
                // and a fixed 3.4 at ring 4.
                var o = _outline[i]; var bw = _brow[i]; var inw = InwardAt(i);
                // Each of the three noise streams lies in −1..1 and repeats for the same index, so
                // the jagged cliff comes out the same on every build.
                float sc = Noise(i, 0), fs = Noise(i, 1), jg = Noise(i, 2);
                v[0][i] = new Vector3(bw.x, G, bw.y);
                var ww = Vector2.Lerp(bw, o, 0.35f) - inw * (0.5f * sc);
                v[1][i] = new Vector3(ww.x, -2.381657f + FinSink * fs, ww.y);
                var j = o - inw * (ShaftT * jg);
                v[2][i] = new Vector3(j.x, -6.2526627f + ShaftT * sc, j.y);
                var jk = o - inw * (1.2f + 0.6f * fs);
                v[3][i] = new Vector3(jk.x, -8.552663f, jk.y);
                var bw2 = o - inw * 3.4f;
                v[4][i] = new Vector3(bw2.x, -14.452662f, bw2.y);
            }
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                // Segments whose two ends have z below 2 and |x| below 49, with the first end
                // above z −40, get no cliff quads.
                if (_outline[i].y < 2 && _outline[j].y < 2 &&
                    Mathf.Abs(_outline[i].x) < 49 && Mathf.Abs(_outline[j].x) < 49 && _outline[i].y > -40)
                    continue;
                // Segments beyond z 60 that lie within 6.4 of PierU at both ends also get no
                // cliff.
                if (_outline[i].y > 60 && _outline[j].y > 60 &&
                    Mathf.Abs(_outline[i].x - PierU) < 6.4f && Mathf.Abs(_outline[j].x - PierU) < 6.4f) continue;
                // Four bands join ring k to ring k+1, one quad per band and segment.
                for (int k = 0; k < 4; k++)
                {
                    var p = v[k][i]; var am = v[k][j]; var yk = v[k + 1][j]; var dry = v[k + 1][i];
                    var nn = Vector3.Cross(am - p, dry - p);
                    var mid = -(InwardAt(i) + InwardAt(j));
                    // The normal is flipped when it points against the segment's outward direction
                    // tilted up by 0.25, so it faces out whichever way the outline winds.
                    if (Vector3.Dot(nn, new Vector3(mid.x, 0.25f, mid.y)) < 0) nn = -nn;
                    s.Quad(p, am, yk, dry, nn.normalized);
                }
            }
            // All cliff quads go into one mesh with a mesh collider.
            MeshPiece(_isle, "Island cliffs", _rock, s.Build("DamIslandCliffs"), true);

            // The talus of broken stone at the foot of the dry cliffs.
            var mesh = new Mesh[4];
            // Four boulder shapes, seeded 5537, 9636, 13735 and 17834, are shared by every talus
            // stone.
            for (int k = 0; k < mesh.Length; k++) mesh[k] = Boulder(5537 + k * 4099, false, $"DamTalus{k}");
            // A fixed seed makes the placement repeat on every run. The order of the random draws
            // below is part of the result, so adding or moving a draw shifts every later stone.
            var r = new System.Random(1953);
            var bolder = new GameObject("Boulders").transform;
            bolder.SetParent(_isle, false);
            float acc = 0;
            // `acc` walks the perimeter and places a cluster about every 6.5 units of outline.
            for (int i = 0; i < n; i++)
            {
                var o = _outline[i];
                acc += Vector2.Distance(o, _outline[(i + 1) % n]);
                if (acc < 6.5f) continue;
                // `acc` is cleared before the filters, so a spot skipped below still uses up its
                // 6.5 units.
                acc = 0;
                // No stones where z is below 2 and |x| is below 60, nor beyond z 60 near x −10.34
                // (within ROut) or near PierU (within 10).
                if (o.y < 2 && Mathf.Abs(o.x) < 60) continue;
                if (o.y > 60 && Mathf.Abs(o.x - -10.34f) < ROut) continue;
                if (o.y > 60 && Mathf.Abs(o.x - PierU) < 10) continue;
                var ix = -InwardAt(i);
                // r.Next(2) returns 0 or 1, so each cluster has one or two stones.
                int count = 1 + r.Next(2);
                for (int k = 0; k < count; k++)
                {
                    // Each stone sits 0.8–3.4 outward from the outline point and up to 2 to either
                    // side along the edge.
                    var cf = o + ix * (0.8f + (float)r.NextDouble() * 2.6f) +
                        new Vector2(ix.y, -ix.x) * ((float)r.NextDouble() - 0.5f) * 4;
                    float dia = 1.6f + (float)r.NextDouble() * 2.2f;
                    // For example, top = −6.0 gives len = 3.952662 and a y scale of 4.392. The
                    // centre is lowered by 0.45 of that scale to −7.976, so a shape spanning
                    // −0.45..0.45 (the collider's 0.9) has its top at `top` and its base at top −
                    // len = −9.952662 for every stone.
                    float top = -6.7526627f + (float)r.NextDouble() * 1.4f;
                    float len = top + 9.952662f;
                    // The first stone of a cluster uses `_rock` and the second `_rockDark`. The
                    // shape is drawn at random from the four.
                    var bound = MeshPiece(bolder, "Boulder", k == 0 ? _rock : _rockDark, mesh[r.Next(mesh.Length)], false);
                    bound.transform.localPosition = new Vector3(cf.x, top - 0.45f * (len / 0.9f), cf.y);
                    bound.transform.localRotation = Quaternion.Euler(0, (float)r.NextDouble() * 360, 0);
                    bound.transform.localScale = new Vector3(dia, len / 0.9f, dia * (0.75f + (float)r.NextDouble() * ShaftT));
                    bound.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.82f, 0.9f, 0.82f);
                }
            }
        }
        /// <summary>
        /// Clips a polygon to one half-plane, keeping the side where dot(n, p) ≤ d. For example,
        /// with n = (1, 0) and d = 16.7, an edge from x = 10 to x = 20 has dp = −6.7 and dj = 3.3,
        /// so f = 0.67 and a new point is added at x = 16.7.
        /// </summary>
        static List<Vector2> ClipHalf(List<Vector2> poly, Vector2 n, float d)
        {
            var o = new List<Vector2>(poly.Count + 4);
            for (int i = 0; i < poly.Count; i++)
            {
                var p = poly[i]; var j = poly[(i + 1) % poly.Count];
                float dp = Vector2.Dot(n, p) - d, dj = Vector2.Dot(n, j) - d;
                // Points lying exactly on the line are kept, and no extra crossing point is added
                // for them.
                if (dp <= 0) o.Add(p);
                // A new point is added only when the edge's two ends are strictly on opposite
                // sides. An empty input returns an empty list without entering the loop.
                if (dp < 0 && dj > 0 || dp > 0 && dj < 0) { float f = dp / (dp - dj); o.Add(Vector2.Lerp(p, j, f)); }
            }
            return o;
        }
        #endregion
        /// <summary>
        /// Returns a repeatable value in −1..1 for an index and a stream k. It blends the integer
        /// hash of i with that of i + 1, so neighbouring indices share a term and vary more gently.
        /// </summary>
        static float Noise(int i, int k)
        {
            // `^` binds more loosely than `+`, so the sum is hashed before the xor. The products
            // wrap on overflow.
            int a = i * 374761393 + k * 668265263 ^ 1540483477;
            // Only the low 16 bits are kept, scaled from 0..65535 to −1..1.
            a = (a ^ (int)((uint)a >> 13)) * 1274126177; var f1 = (float)(uint)((a ^ (int)((uint)a >> SchSlots)) & 0xffff) / 65535f * 2 - 1;
            int b = (i + 1) * 374761393 + k * 668265263 ^ 1540483477;
            b = (b ^ (int)((uint)b >> 13)) * 1274126177; var f2 = (float)(uint)((b ^ (int)((uint)b >> SchSlots)) & 0xffff) / 65535f * 2 - 1;
            return f1 * 0.65f + f2 * 0.35f;
        }

        #region Conversion
        /// <summary>A dam-local point, to the world.</summary>
        static Vector3 W(Vector3 local) => _o + _rot * local;
        /// <summary>
        /// Dam-local coordinates map to the world by the dam's rotation `_rot`, then the offset
        /// `_o`.
        /// </summary>
        static Vector3 W(float x, float y, float z) => _o + _rot * new Vector3(x, y, z);
        /// <summary>A dam-local direction, turned into the world.</summary>
        static Vector3 Dir(Vector3 local) => _rot * local;

        /// <summary>World point to dam-local.</summary>
        static Vector3 Loc(Vector3 world) => _inv * (world - _o);
        #endregion
        /// <summary>
        /// Heading about the vertical axis in degrees, measured from +z toward +x: (1, 0, 0) gives
        /// 90 and (0, 0, −1) gives 180.
        /// </summary>
        static float YawOf(Vector3 worldDir)
        {
            return Mathf.Atan2(worldDir.x, worldDir.z) * Mathf.Rad2Deg;
        }
        static float YawL(Vector3 localDir) => YawOf(Dir(localDir));
        /// <summary>
        /// The y component is dropped, so only the horizontal part of the local direction sets the
        /// heading.
        /// </summary>
        static float YawL(float x, float z) => YawOf(_rot * new Vector3(x, 0f, z));

        #region Pieces
        // ------------------------------------------------------------- authoring ---

        static Vector3 V(float x, float y, float z) => new Vector3(x, y, z);
        /// <summary>
        /// Groups without a parent are hung under `_root`.
        /// </summary>
        static Transform Group(string name, Transform parent = null)
        {
            var g = new GameObject(name).transform;
            g.SetParent(parent != null ? parent : _root, false);
            return g;
        }

        /// <summary>A box by centre and size.</summary>
        static Transform Box(Transform parent, string name, Material m, Vector3 at, Vector3 size,
            Vector3 euler = default, bool solid = false, bool? shadows = null)
        {
            // Uses the shared cube mesh scaled to `size`. The unit BoxCollider below is scaled by
            // the same transform, so it matches the drawn box.
            var o = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            o.transform.SetParent(parent, false);
            o.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cube;
            var rd = o.GetComponent<MeshRenderer>();
            rd.sharedMaterial = m;
            // Shadows follow `solid` unless `shadows` is given.
            if (!(shadows ?? solid)) rd.shadowCastingMode = ShadowCastingMode.Off;
            o.transform.localPosition = at;
            o.transform.localRotation = Quaternion.Euler(euler);
            o.transform.localScale = size;
            if (solid) o.AddComponent<BoxCollider>().size = Vector3.one;
            _made++;
            return o.transform;
        }

        /// <summary>A box between two corners.</summary>
        static Transform BoxAB(Transform parent, string name, Material m, Vector3 a, Vector3 b,
            bool solid = false, bool? shadows = null)
        {
            // Corners may be given in any order. For a = (2, 0, 5) and b = (0, 3, 1), the centre
            // is (1, 1.5, 3) and the size is (2, 3, 4).
            var lo = Vector3.Min(a, b); var hi = Vector3.Max(a, b);
            return Box(parent, name, m, (lo + hi) * 0.5f, hi - lo, default, solid, shadows);
        }

        /// <summary>A solid box between two corners, filed as a wall.</summary>
        static Transform Wall(Transform parent, string name, Material m, Vector3 a, Vector3 b)
        {
            var p = BoxAB(parent, name, m, a, b, solid: true);
            FileWall(a, b);
            return p;
        }

        /// <summary>A deck plate, filed as a floor.</summary>
        static Transform Slab(Transform parent, string name, Material m, Vector3 a, Vector3 b)
        {
            var p = BoxAB(parent, name, m, a, b, solid: true);
            FileFloor(a, b);
            return p;
        }

        /// <summary>A raised detail that is not part of the shell.</summary>
        static Transform Deco(Transform parent, string name, Material m, Vector3 a, Vector3 b)
            => BoxAB(parent, name, m, a, b, shadows: false);

        /// <summary>The world box of a dam-local corner pair, turned by the dam's rotation.</summary>
        static Bounds WorldBox(Vector3 a, Vector3 b)
        {
            var lo = Vector3.positiveInfinity; var hi = Vector3.negativeInfinity;
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i choose x, y and z from a or b, so the loop visits all eight
                // corners. The axis-aligned world box then encloses the turned box, and it grows
                // when the dam is turned off the axes.
                var p = W(new Vector3((i & 1) == 0 ? a.x : b.x, (i & 2) == 0 ? a.y : b.y, (i & 4) == 0 ? a.z : b.z));
                lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p);
            }
            var bx = new Bounds(); bx.SetMinMax(lo, hi);
            return bx;
        }

        static void FileWall(Vector3 a, Vector3 b)
        {
            var bx = WorldBox(a, b);
            // All filed values are scaled by U. A wall whose lowest world point is at or below
            // 0.16834319 is filed as starting from 0.
            float bottom = bx.min.y <= 0.16834319f ? 0 : bx.min.y * U;
            SwingCityBoxes.Add(bx.center.x * U, bx.center.z * U, bx.size.x * U, bx.size.z * U, bx.max.y * U, bottom);
            _filedWalls++;
        }
        static void FileFloor(Vector3 a, Vector3 b)
        {
            var bx = WorldBox(a, b);
            SwingCityBoxes.AddFloor(bx.center.x * U, bx.center.z * U, bx.size.x * U, bx.size.z * U, bx.max.y * U, bx.min.y * U);
            _filedFloors++;
        }

        /// <summary>A cylinder standing on its foot.</summary>
        static Transform Cyl(Transform parent, string name, Material m, Vector3 foot, float dia, float height,
            Vector3 euler = default, bool solid = false, bool? shadows = null)
        {
            // The built-in cylinder stands two units tall, so the y scale is half the height.
            var o = SwingPrimitives.Create(parent, name, PrimitiveType.Cylinder, m);
            var rot = Quaternion.Euler(euler);
            o.localRotation = rot;
            // The centre is moved up the turned axis by half the height, which keeps the foot at
            // `foot` however the cylinder is tilted.
            o.localPosition = foot + (rot * Vector3.up) * (height * 0.5f);
            o.localScale = new Vector3(dia, height * 0.5f, dia);
            var rd = o.GetComponent<MeshRenderer>();
            if (!(shadows ?? solid)) rd.shadowCastingMode = ShadowCastingMode.Off;
            if (solid)
            {
                var col = o.gameObject.AddComponent<CapsuleCollider>();
                // Direction 1 is the local Y axis. Radius 0.5 and height 2 match the unscaled
                // cylinder, so the transform sizes the collider along with the mesh.
                col.direction = 1; col.radius = 0.5f; col.height = 2;
            }
            _made++;
            return o;
        }

        /// <summary>A cylinder between two points, turned to lie along the line.</summary>
        static Transform Bar(Transform parent, string name, Material m, Vector3 a, Vector3 b, float dia, bool solid = false)
        {
            var axis = b - a;
            float len = axis.magnitude;
            // Returns null for near-zero length, so callers must allow for a missing bar.
            if (len < 1e-4f) return null;
            var o = SwingPrimitives.Create(parent, name, PrimitiveType.Cylinder, m);
            o.localPosition = (a + b) * 0.5f;
            // The local Y axis is turned onto the line from a to b.
            o.localRotation = Quaternion.FromToRotation(Vector3.up, axis / len);
            o.localScale = new Vector3(dia, len * 0.5f, dia);
            if (!solid) o.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;
            if (solid)
            {
                var col = o.gameObject.AddComponent<CapsuleCollider>();
                col.direction = 1; col.radius = 0.5f; col.height = 2;
            }
            _made++;
            return o;
        }

        /// <summary>A sphere, diameter d.</summary>
        static Transform Ball(Transform parent, string name, Material m, Vector3 at, float dia)
        {
            var o = SwingPrimitives.Create(parent, name, PrimitiveType.Sphere, m);
            o.localPosition = at;
            // The built-in sphere has a diameter of one, so the uniform scale equals the diameter.
            o.localScale = Vector3.one * dia;
            o.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;
            _made++;
            return o;
        }

        /// <summary>A raw mesh, with a mesh collider when asked for one.</summary>
        static Transform MeshPiece(Transform parent, string name, Material m, Mesh mesh, bool collider, bool shadows = true)
        {
            var o = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            o.transform.SetParent(parent, false);
            o.GetComponent<MeshFilter>().sharedMesh = mesh;
            var rd = o.GetComponent<MeshRenderer>();
            rd.sharedMaterial = m;
            if (!shadows) rd.shadowCastingMode = ShadowCastingMode.Off;
            if (collider) o.AddComponent<MeshCollider>().sharedMesh = mesh;
            // Each mesh is listed once, however many pieces share it.
            if (!_meshes.Contains(mesh)) _meshes.Add(mesh);
            _made++;
            return o.transform;
        }

        /// <summary>A ruled hull between two rings that pair up index for index.</summary>
        static Mesh HullMesh(string name, Vector3[] left, Vector3[] right)
        {
            var m = new MeshB();
            int hi = left.Length;
            // The centroid tells each face which way it should be turned.
            var mid = Vector3.zero;
            // `face` reads `mid` from the enclosing method, so the centroid loop below must run
            // before the first call.
            void face(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, bool quad)
            {
                var nn = Vector3.Cross(p1 - p0, p2 - p0).normalized;
                // Each normal is turned away from the centroid of both rings, so hulls that bulge
                // outward get outward faces whatever the point order.
                if (Vector3.Dot(nn, (p0 + p1 + p2) / 3 - mid) < 0) nn = -nn;
                if (quad) m.Quad(p0, p1, p2, p3, nn); else m.Tri(p0, p1, p2, nn);
            }
            for (int i = 0; i < hi; i++) mid += left[i] + right[i];
            mid /= 2 * hi;
            // Three-point rings get triangle caps. Otherwise each cap is a quad of the first four
            // points, so rings need at least three points and the same length.
            if (hi == 3) { face(left[0], left[1], left[2], Vector3.zero, false); face(right[0], right[1], right[2], Vector3.zero, false); }
            else { face(left[0], left[1], left[2], left[3], true); face(right[0], right[1], right[2], right[3], true); }
            for (int i = 0; i < hi; i++)
            {
                int j = (i + 1) % hi;
                face(left[i], left[j], right[j], right[i], true);
            }
            return m.Build(name);
        }

        /// <summary>A convex mesh collider, also rendered when a material is given.</summary>
        static Transform Solid(Transform parent, string name, Mesh mesh, Material m = null)
        {
            var o = new GameObject(name);
            o.transform.SetParent(parent, false);
            if (m != null) { o.AddComponent<MeshFilter>().sharedMesh = mesh; o.AddComponent<MeshRenderer>().sharedMaterial = m; }
            // The collider is always convex. The mesh is drawn only when a material is passed.
            var col = o.AddComponent<MeshCollider>(); col.sharedMesh = mesh; col.convex = true;
            if (!_meshes.Contains(mesh)) _meshes.Add(mesh);
            _made++;
            return o.transform;
        }
        #endregion

        static Material TextMaterial()
        {
            // Built once and cached. Later calls return the same material.
            if (_textMat != null) return _textMat;
            var sh = Shader.Find("Swing/Label3D") ?? Shader.Find("GUI/3D Text Shader");
            // When neither shader exists, the font's own material is returned and nothing is
            // cached, so the lookup is tried again next time.
            if (sh == null) return _font.material;             // fallback: the default font pass
            _textMat = new Material(sh) { name = "DamLabel3D", mainTexture = _font.material.mainTexture };
            // Follow the font atlas whenever it is rebuilt.
            if (!_textHooked)
            {
                // A font's atlas texture can be replaced when it is rebuilt. The static handler is
                // added once and keeps the cached material pointing at the current atlas.
                Font.textureRebuilt += f =>
                {
                    if (_textMat != null && f == _font) _textMat.mainTexture = f.material.mainTexture;
                };
                _textHooked = true;
            }
            return _textMat;
        }

        internal static Transform Text(Transform parent, string text, Vector3 at, Vector3 facing, float height, Color colour,
            TextAnchor anchor = TextAnchor.MiddleCenter)
        {
            // When `facing` is close to vertical, +z is used as the up hint, because LookRotation
            // needs an up vector that is not parallel to its forward.
            var up = Mathf.Abs(facing.y) > 0.95f ? Vector3.forward : Vector3.up;
            return TextTurned(parent, text, at, Quaternion.LookRotation(-facing, up), height, colour, anchor);
        }

        static Transform TextTurned(Transform parent, string text, Vector3 at, Quaternion turn, float height,
            Color colour, TextAnchor anchor = TextAnchor.MiddleCenter)
        {
            // The built-in font is loaded on first use. If it is unavailable, no lettering is made
            // and null is returned.
            if (_font == null) _font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            if (_font == null) return null;
#pragma warning disable 618
            var go = new GameObject("Lettering " + text + "~nomerge");
#pragma warning restore 618
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            go.transform.localRotation = turn;
            var tm = go.AddComponent<TextMesh>();
            tm.text = text; tm.font = _font; tm.fontSize = 96; tm.fontStyle = FontStyle.Bold;
            // Left anchors get left-aligned lines, and every other anchor is centred.
            tm.anchor = anchor; tm.alignment = anchor == TextAnchor.MiddleLeft || anchor == TextAnchor.UpperLeft
                ? TextAlignment.Left : TextAlignment.Center;
            tm.characterSize = height * 0.1f; tm.color = colour;
            var rd = go.GetComponent<MeshRenderer>();
            rd.sharedMaterial = TextMaterial();
            rd.shadowCastingMode = ShadowCastingMode.Off;
            _made++;
            return go.transform;
        }
        /// <summary>
        /// One face of a safety sign: the face colour with a dark edge, the banner
        /// across the top on its band, and the words under it.
        ///
        /// Returns half the face's width and height.
        /// </summary>
        static Vector2 Sign(Transform parent, Vector3 at, Vector3 facing, float h, Look look, params string[] lines)
        {
            // Only the horizontal facing is used. A vertical or zero facing falls back to
            // Vector3.back.
            facing.y = 0;
            if (facing.sqrMagnitude < 1e-6f) facing = Vector3.back;
            facing.Normalize();
            var g = new GameObject("Sign " + (lines.Length > 0 ? lines[0] : "")).transform;
            g.SetParent(parent, false);
            g.localPosition = at;
            g.localRotation = Quaternion.LookRotation(-facing, Vector3.up);
            // Warning and Deadly share the WARNING banner. Dark, KeepOut, Restricted and Stencil
            // get no banner.
            string banner = look == Look.Notice ? "NOTICE" : look == Look.Danger ? "DANGER" : look == Look.Warning || look == Look.Deadly ? "WARNING" : null;
            // The width comes from the longest of the banner and the lines, scaled by h.
            int cols = banner?.Length ?? 0;
            foreach (var l in lines) cols = Mathf.Max(cols, l.Length);
            // The board has to be wide enough for its widest words.
            float wide = cols * h * RiverScale + h * YColRank;
            float line = h * 1.42f, head = banner != null ? h * 1.75f : 0;
            // For example, h = 0.1 with two lines and a banner gives 0.284 + 0.175 + 0.09 = 0.549
            // in height. The 0.9h is split as 0.45h margins above and below.
            float bh = lines.Length * line + head + h * 0.9f;
            var size = new Vector2(wide, bh) * 0.5f;
            switch (look)
            {
                // Stencil lettering gets no board or edge.
                case Look.Stencil: break;
                default:
                    var face = look == Look.Dark ? _signBlack : look == Look.KeepOut ? _signRed : look == Look.Warning ? _signYellow : _signWhite;
                    // The board lies at +z, behind the lettering at z −0.012.
                    Box(g, "Board", face, new Vector3(0, 0, 0.025f), new Vector3(wide, bh, 0.04f), shadows: false);
                    Box(g, "Board edge", _steelDark, new Vector3(0, 0, 0.05f), new Vector3(wide + 0.06f, bh + 0.06f, 0.02f), shadows: false);
                    break;
            }
            // Lay type down from the head.
            float y = size.y - h * 0.45f;
            if (banner != null)
            {
                // Danger and Deadly get a red band, Warning a black one, and Notice a blue one.
                var band = look == Look.Danger || look == Look.Deadly ? _signRed : look == Look.Warning ? _signBlack : _signBlue;
                Box(g, "Head band", band, new Vector3(0, y - head * 0.5f, 0), new Vector3(wide - h * 0.3f, head - h * 0.25f, LightFloorLift), shadows: false);
                Text(g, banner, new Vector3(0, y - head * 0.5f, -0.012f), Vector3.back, h * 1.15f, look == Look.Warning ? SignYellow : Color.white);
                y -= head;
            }
            for (int i = 0; i < lines.Length; i++)
            {
                // Deadly prints only its last line in red.
                var colour = look == Look.KeepOut || look == Look.Dark ? Color.white
                    : look == Look.Restricted ? SignRed
                    : look == Look.Deadly && i == lines.Length - 1 ? SignRed
                    : look == Look.Stencil ? _stencil : Ink;
                Text(g, lines[i], new Vector3(0, y - line * 0.5f, -0.012f), Vector3.back, h, colour);
                y -= line;
            }
            return size;
        }

        /// <summary>A sign raised on two posts, the board's bottom edge `clear` above the foot.</summary>
        static void PostSign(Transform parent, Vector3 foot, Vector3 facing, float h, float clear, Look look, params string[] lines)
        {
            facing.y = 0;
            facing.Normalize();
            // Only whether there is a banner matters here. Seven columns are reserved, the length
            // of "WARNING".
            string banner = look == Look.Warning || look == Look.Danger || look == Look.Notice || look == Look.Deadly ? "X" : null;
            int cols = banner != null ? 7 : 0;
            foreach (var l in lines) cols = Mathf.Max(cols, l.Length);
            float wide = cols * h * RiverScale + h * YColRank;
            float bodyh = lines.Length * h * 1.42f + (banner != null ? h * 1.75f : 0) + h * 0.9f;
            var across = Vector3.Cross(Vector3.up, facing).normalized;
            // The board is centred half its height above `clear`, so its bottom edge sits `clear`
            // above the foot, and it is set 0.06 toward the back.
            var c = foot + Vector3.up * (clear + bodyh * 0.5f) - facing * 0.06f;
            Sign(parent, c + facing * 0, facing, h, look, lines);
            // Two posts stand at ±0.36 of the width, 0.12 further back, each running from the foot
            // to the board's top.
            for (int s = -1; s <= 1; s += 2)
                Box(parent, "Sign post", _steelDark,
                    foot + across * (s * wide * 0.36f) - facing * 0.12f + Vector3.up * (clear + bodyh) * 0.5f,
                    new Vector3(0.08f, clear + bodyh, 0.08f), default, shadows: false);
        }
    }
}
