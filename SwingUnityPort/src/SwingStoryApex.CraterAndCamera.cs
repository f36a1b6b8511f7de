using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoryApex : MonoBehaviour, SwingLockOn.IThing
    {
        // ---------------------------------------------------------------
        //  THE BROKEN ROAD.
        // ---------------------------------------------------------------
        // The hole for the drop is cut out of the road's own mesh rather
        // than laid as a second surface over it. Its collider is given the
        // cut mesh too, so the fall goes through it. The floor pieces under
        // it are switched off when it breaks.

        // A crack in the road for the drop: a long, thin box laid on the
        // road surface, casting no shadow.
        void Crack(Transform root, Vector3 from, Vector3 dir, float len, float w, string name)
        {
            var t = SwingPrimitives.Create(root, name, PrimitiveType.Cube, _crCrack);
            // The crack's middle sits half its length along dir, so a len of 10 puts it 5 out from
            // 'from'. The street height is divided by U back into scene units and lifted 0.012 so
            // the strip sits just over the road.
            var pos = from + dir * (0.5f * len); pos.y = SwingCityBoxes.StreetSurfaceHeightAt(pos.x * U, pos.z * U) / U + 0.012f;
            t.SetPositionAndRotation(pos, Quaternion.LookRotation(dir, Vector3.up));
            t.localScale = new Vector3(w, 0.02f, len);
            NoShadow(t);
        }

        static void NoShadow(Transform t)
        {
            var mr = t.GetComponent<MeshRenderer>(); if (mr == null) return;
            // It casts no shadow but still receives them, so it darkens along with the road around
            // it.
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; mr.receiveShadows = true;
        }

        void BreakCraterFloor()
        {
            SwingSubwayEntrance.OpenMiddle(true);
            if (_roadWas && _roadCutMesh) {
                breachedRoad = _roadWas.GetComponent<MeshCollider>();
                // The intact mesh is kept so UncutRoad can hand it back to the same collider.
                if (breachedRoad) { intactRoad = breachedRoad.sharedMesh; breachedRoad.sharedMesh = _roadCutMesh; }
            }
            // The floor, the way down and the rubble under the hole are
            // switched off, so nothing stops the fall.
            if (_dropRoot) foreach (var t in _dropRoot.GetComponentsInChildren<Transform>()) {
                // Pieces are matched by name only, and every match anywhere under _dropRoot is
                // switched off.
                if (t.name == "Floor" || t.name == "The way down" || t.name.StartsWith("Rubble ")) t.gameObject.SetActive(false);
            }
            SwingSfx.Scene("debris_rain", _dropD, 1f, 35f, 22000f);
        }

        // Half-plane test: positive on one side of the line a→b, negative on
        // the other, 0 on it.
        static float EdgeSide(Vector2 a, Vector2 b, Vector2 p)
            => (b.x - a.x) * (p.y - a.y) - (b.y - a.y) * (p.x - a.x);

        // Sutherland–Hodgman: keep the part of a 2D polygon on one side of
        // an edge. 'inside' picks which side counts as kept.
        static void ClipHalf(System.Collections.Generic.List<CV> src, System.Collections.Generic.List<CV> dst,
                             Vector2 a, Vector2 b, bool inside)
        {
            dst.Clear();
            int n = src.Count;
            for (int i = 0; i < n; i++) {
                var p0 = src[i]; var p1 = src[(i + 1) % n];
                float s0 = EdgeSide(a, b, p0.p); float s1 = EdgeSide(a, b, p1.p);
                if (!inside) { s0 = -s0; s1 = -s1; }
                // A point exactly on the edge counts as kept, on either side.
                bool in0 = s0 >= 0f; bool in1 = s1 >= 0f;
                if (in0) dst.Add(p0);
                if (in0 != in1) {
                    // The crossing point along p0→p1. With s0 = 2 and s1 = -1 it is t = 2/3. The
                    // signs differ here, so s0 - s1 is never zero.
                    float t = s0 / (s0 - s1);
                    // The corner weights are interpolated with the position, so the new point
                    // still knows its mix of the triangle's corners.
                    dst.Add(new CV { p = Vector2.Lerp(p0.p, p1.p, t), w = Vector3.Lerp(p0.w, p1.w, t) });
                }
            }
        }

        // One point of the road's surface: where it is, and its mix of the
        // three corners of the triangle it came from, so what's left of a
        // cut triangle keeps the exact attributes (uvs, normal, colour) of
        // the surface it replaces, rather than being re-guessed.
        struct CV { public Vector2 p; public Vector3 w; }

        // Cut the drop's hole out of the road's own surface mesh, rather
        // than laying a second mesh over it.
        static bool CutRoad(Vector3 at, float r, int sides)
        {
            // Any earlier cut is undone first, so the hole is always cut from the road as it stood
            // whole and never stacks on an old cut.
            UncutRoad();
            var go = GameObject.Find("RoadGround");
            if (go == null) { Log("the drop: no RoadGround to open"); return false; }
            var mr = go.GetComponent<MeshRenderer>();
            var mc = go.GetComponent<MeshCollider>();
            var src = mc != null ? mc.sharedMesh : null;
            if (mr == null || src == null || !src.isReadable) {
                Log("the drop: the road's mesh can't be read: no hole cut in it"); return false;
            }
            var tr = go.transform;
            Vector3 c = tr.InverseTransformPoint(at);
            // The radius in the road's own units, going by its X scale only. r = 6 on a road
            // scaled 2 gives 3. A zero scale is held off at 1e-4.
            float rL = r / Mathf.Max(1e-4f, Mathf.Abs(tr.lossyScale.x));
            // The ring is laid out in the road's own coordinates (X and Z),
            // the same space its vertices are in.
            var ringV = new Vector2[sides];
            for (int i = 0; i < sides; i++) {
                float a = i * Mathf.PI * 2f / sides;
                ringV[i] = new Vector2(c.x + Mathf.Cos(a) * rL, c.z + Mathf.Sin(a) * rL);
            }

            var v = new System.Collections.Generic.List<Vector3>(); src.GetVertices(v);
            int nv = v.Count;
            var uv0 = new System.Collections.Generic.List<Vector2>(); src.GetUVs(0, uv0);
            // An attribute is carried over only when it has one entry per vertex. Otherwise it is
            // left off the new mesh.
            bool h0 = uv0.Count == nv;
            var uv1 = new System.Collections.Generic.List<Vector2>(); src.GetUVs(1, uv1);
            bool h1 = uv1.Count == nv;
            var nrm = new System.Collections.Generic.List<Vector3>(); src.GetNormals(nrm);
            bool hn = nrm.Count == nv;
            var tan = new System.Collections.Generic.List<Vector4>(); src.GetTangents(tan);
            bool ht = tan.Count == nv;
            var col = new System.Collections.Generic.List<Color>(); src.GetColors(col);
            bool hc = col.Count == nv;

            // The ring's square bounds, for the cheap rejection test below.
            float minX = c.x - rL, maxX = c.x + rL, minZ = c.z - rL, maxZ = c.z + rL;
            int subs = src.subMeshCount;
            int triCut = 0, triGone = 0, triNew = 0;
            var outTris = new System.Collections.Generic.List<int>[subs];
            var tris = new System.Collections.Generic.List<int>(1024);
            for (int s = 0; s < subs; s++) {
                tris.Clear(); src.GetTriangles(tris, s);
                var keep = new System.Collections.Generic.List<int>(tris.Count + 96);
                // A trailing index list shorter than three entries is skipped.
                for (int i = 0; i + 2 < tris.Count; i += 3) {
                    int ia = tris[i], ib = tris[i + 1], je = tris[i + 2];
                    Vector3 a = v[ia], b = v[ib], e = v[je];
                    // Nowhere near the circle: takes it whole.
                    if (Mathf.Max(a.x, Mathf.Max(b.x, e.x)) <= minX || Mathf.Min(a.x, Mathf.Min(b.x, e.x)) >= maxX ||
                        Mathf.Max(a.z, Mathf.Max(b.z, e.z)) <= minZ || Mathf.Min(a.z, Mathf.Min(b.z, e.z)) >= maxZ) {
                        keep.Add(ia); keep.Add(ib); keep.Add(je); continue;
                    }
                    // The road's top only: anything more than a metre above
                    // or below the hole's centre stays whole.
                    if (Mathf.Abs(a.y - c.y) > 1f || Mathf.Abs(b.y - c.y) > 1f || Mathf.Abs(e.y - c.y) > 1f) { keep.Add(ia); keep.Add(ib); keep.Add(je); continue; }

                    triCut++;
                    bool kept = false;
                    for (int k = 0; k < sides; k++) {
                        _clipA.Clear();
                        // Each corner starts as a pure weight on itself, so the pieces can blend
                        // the source attributes exactly.
                        _clipA.Add(new CV { p = new Vector2(a.x, a.z), w = new Vector3(1f, 0f, 0f) });
                        _clipA.Add(new CV { p = new Vector2(b.x, b.z), w = new Vector3(0f, 1f, 0f) });
                        _clipA.Add(new CV { p = new Vector2(e.x, e.z), w = new Vector3(0f, 0f, 1f) });
                        // The piece outside this edge of the ring but inside
                        // every edge before it: together the pieces cover what
                        // lies outside the ring, each part of it once.
                        ClipHalf(_clipA, _clipB, ringV[k], ringV[(k + 1) % sides], false);
                        var inArea = _clipB; var spare = _clipA;
                        // Clipping stops as soon as the piece has fewer than three points, since
                        // nothing is left to keep.
                        for (int j = 0; j < k && inArea.Count >= 3; j++) {
                            ClipHalf(inArea, spare, ringV[j], ringV[(j + 1) % sides], true);
                            var t2 = inArea; inArea = spare; spare = t2;
                        }
                        if (inArea.Count >= 3) {
                            float area2 = 0f;
                            for (int q = 0; q < inArea.Count; q++) {
                                var p1 = inArea[q].p; var p2 = inArea[(q + 1) % inArea.Count].p;
                                // Shoelace sum: this is twice the piece's signed area.
                                area2 += p1.x * p2.y - p2.x * p1.y;
                            }
                            // Near-zero pieces are dropped, so no degenerate triangles are added.
                            if (Mathf.Abs(area2) >= 1e-6f) {
                                kept = true;
                                // The piece laid back as a fan.
                                int baseI = v.Count;
                                for (int q = 0; q < inArea.Count; q++) {
                                    Vector3 w = inArea[q].w;
                                    // New vertices are appended after all the originals, so the
                                    // original indices stay valid.
                                    v.Add(a * w.x + b * w.y + e * w.z);
                                    if (h0) uv0.Add(uv0[ia] * w.x + uv0[ib] * w.y + uv0[je] * w.z);
                                    if (h1) uv1.Add(uv1[ia] * w.x + uv1[ib] * w.y + uv1[je] * w.z);
                                    if (hn) { Vector3 nn = nrm[ia] * w.x + nrm[ib] * w.y + nrm[je] * w.z; nrm.Add(nn.sqrMagnitude > 1e-8f ? nn.normalized : Vector3.up); }
                                    if (ht) {
                                        Vector4 tn = tan[ia] * w.x + tan[ib] * w.y + tan[je] * w.z; // w is the tangent's own sign: don't blend it
                                        var t3 = new Vector3(tn.x, tn.y, tn.z); t3 = t3.sqrMagnitude > 1e-8f ? t3.normalized : Vector3.right;
                                        // The handedness sign comes from the first corner alone.
                                        tan.Add(new Vector4(t3.x, t3.y, t3.z, tan[ia].w));
                                    }
                                    if (hc) col.Add(col[ia] * w.x + col[ib] * w.y + col[je] * w.z);
                                }
                                // Fan order is the original's order: reversing it
                                // would point the new faces the wrong way.
                                for (int q = 1; q + 1 < inArea.Count; q++) { keep.Add(baseI); keep.Add(baseI + q); keep.Add(baseI + q + 1); }
                                triNew += inArea.Count - 2;
                            }
                        }
                    }
                    // A triangle with no piece left lay wholly inside the ring.
                    if (!kept) triGone++;
                }
                outTris[s] = keep;
            }

            var nm = new Mesh { name = "RoadGround_Mesh · broken open (THE DROP)" };
            // The added vertices can push the count past what a 16-bit
            // index can address.
            nm.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            nm.SetVertices(v);
            if (h0) nm.SetUVs(0, uv0);
            if (h1) nm.SetUVs(1, uv1);
            if (hn) nm.SetNormals(nrm);
            if (ht) nm.SetTangents(tan);
            if (hc) nm.SetColors(col);
            nm.subMeshCount = subs;
            // Bounds are not recalculated per submesh here. They are recalculated once below,
            // after all submeshes are set.
            for (int s = 0; s < subs; s++) nm.SetTriangles(outTris[s], s, false);
            nm.RecalculateBounds();

            var cutGo = new GameObject("RoadGround · broken open (THE DROP)~nomerge", typeof(MeshFilter), typeof(MeshRenderer));
            // It copies the road's local transform under the same parent, so the new mesh lines up
            // vertex for vertex with the old.
            cutGo.transform.SetParent(tr.parent, false);
            cutGo.transform.localPosition = tr.localPosition;
            cutGo.transform.localRotation = tr.localRotation;
            cutGo.transform.localScale = tr.localScale;
            cutGo.layer = go.layer;
            cutGo.GetComponent<MeshFilter>().sharedMesh = nm;
            // The same textured road, with the same materials and lighting
            // settings, so it matches the rest of it.
            var nmr = cutGo.GetComponent<MeshRenderer>();
            nmr.sharedMaterials = mr.sharedMaterials;
            nmr.shadowCastingMode = mr.shadowCastingMode; nmr.receiveShadows = mr.receiveShadows;
            nmr.lightProbeUsage = mr.lightProbeUsage; nmr.reflectionProbeUsage = mr.reflectionProbeUsage;
            nmr.renderingLayerMask = mr.renderingLayerMask;
            if (mr.HasPropertyBlock()) { var pb2 = new MaterialPropertyBlock(); mr.GetPropertyBlock(pb2); nmr.SetPropertyBlock(pb2); }
            // The cut road stays hidden, and the old one stays on, until ShowCutRoad swaps them.
            nmr.enabled = false;
            _roadWas = mr; _roadCut = cutGo; _roadCutMesh = nm;
            Log("the drop: the road's surface cut for the hole: " + triCut + " of its triangles over it, "
                + triGone + " gone, " + triNew + " laid round it (" + nv + " vertices copied)");
            return true;
        }

        static void ShowCutRoad()
        {
            if (_roadCut == null || _roadWas == null) return;
            var nmr = _roadCut.GetComponent<MeshRenderer>(); if (nmr == null) return;
            // Only the renderers are swapped here. The collider is swapped separately, in
            // BreakCraterFloor.
            nmr.enabled = true; _roadWas.enabled = false;   // same colliders
        }

        static void UncutRoad()
        {
            // The intact mesh goes back on the collider before both references are cleared.
            if (breachedRoad && intactRoad) breachedRoad.sharedMesh = intactRoad;
            breachedRoad = null; intactRoad = null;
            SwingSubwayEntrance.OpenMiddle(false);
            if (_roadWas != null) _roadWas.enabled = true;
            if (_roadCut != null) Object.Destroy(_roadCut);
            if (_roadCutMesh != null) Object.Destroy(_roadCutMesh);
            _roadWas = null; _roadCut = null; _roadCutMesh = null;
        }

        // Clear the drop away: strike the elephant and the wolf if it ends
        // now, destroy its set (or put it away), and put the road back whole.
        void DropStrike(bool now)
        {
            // The Strike call depends on 'now', but _ele is cleared either way, because it is a
            // separate statement. The same holds for _wolf on the next line.
            if (_ele != null & now) _ele.Strike(); _ele = null;
            if (_wolf != null & now) _wolf.Strike(); _wolf = null;
            // When the drop doesn't end now, the set is put away rather than destroyed.
            if (_dropRoot != null) { if (now) Destroy(_dropRoot.gameObject); else SwingUnseen.PutAway(_dropRoot.gameObject, null); }
            _dropRoot = null; _dropLight = null; _chunks.Clear();
            _holeOn = false; UncutRoad();
            if (_growMesh != null) { Destroy(_growMesh); _growMesh = null; }
            if (_dfc != null) { _dfc.End(); _dfc = null; }
        }

        static SwingCutscene.Shot Shot(float at, float len, Vector3 eye, Vector3 eyeTo, Vector3 look,
            float fov, string note, float hand = 0.05f)
        {
            // The look point is copied into a local, so focusOn always returns this fixed point.
            var l = look;
            return new SwingCutscene.Shot {
                at = at, len = len, eye = eye, eyeTo = eyeTo, look = l, lookTo = l, fov = fov, hand = hand, note = note,
                focusOn = () => l,
            };
        }

        static Vector3 RightOf(Vector3 fwd)
        {
            fwd.y = 0f; fwd = fwd.sqrMagnitude > 1e-6f ? fwd.normalized : Vector3.forward;
            // Flat right-hand side: a forward of (0,0,1) gives (1,0,0). A vertical or zero forward
            // falls back to world forward.
            return new Vector3(fwd.z, 0f, -fwd.x);
        }

        static Vector3 FlatDir(Vector3 d) { d.y = 0f; return d.sqrMagnitude > 1e-6f ? d.normalized : Vector3.forward; }

        // Push a camera out of anything it's standing in, stepping it
        // towards 'to': a shot placed by maths doesn't know where the walls
        // are.
        static Vector3 Clear(Vector3 eye, Vector3 to)
        {
            // At most six steps, each 20% of the way to 'to', so at worst the eye keeps 0.8^6 ≈
            // 0.26 of the gap. The mask -5 is every layer but layer 2. The eye can still end
            // inside something.
            for (int i = 0; i < 6 && Physics.CheckSphere(eye, 2f, -5, QueryTriggerInteraction.Ignore); i++) eye = Vector3.Lerp(eye, to, 0.2f);
            return eye;
        }

        // Where his head is now, off his rig's head bone; 'or' if there is
        // none.
        Vector3 HisHeadNow(Vector3 or)
        {
            if (_hisRig == null && _motor != null) _hisRig = _motor.GetComponentInChildren<SwingProceduralRig>();
            var head = _hisRig != null ? _hisRig.BoneHead : null;
            return head != null ? head.position : or;
        }

        float FilmNow => _film != null ? _film.Now : 0f;
        /// <summary>
        /// The film time one frame back, never below zero.
        /// </summary>
        float FilmBody => Mathf.Max(0f, FilmNow - Time.deltaTime);

        // The vertical lens at which a thing of this size, at this distance,
        // fills 'share' of the frame's height, clamped to lo..hi.
        static float FovFor(float size, float dist, float share, float lo, float hi)
            => Mathf.Clamp(2f * Mathf.Atan(0.5f * size / Mathf.Max(0.05f, share) / Mathf.Max(1f, dist)) * Mathf.Rad2Deg, lo, hi);

        // As FovFor, but for a thing asked to fill the frame's width: the
        // vertical lens whose 16:9 frame spans that width.
        static float FovForWidth(float width, float dist, float lo, float hi)
            => Mathf.Clamp(2f * Mathf.Atan(0.5f * width / Mathf.Max(1f, dist) / FrameAspect) * Mathf.Rad2Deg, lo, hi);

        // How much of the frame is walls close to the eye: a 6×4 grid of
        // rays through the lens's 16:9 frame, out to 'near' of the distance,
        // and the share of them that hit something that isn't floor.
        static float Clutter(Vector3 eye, Vector3 look, float fov, float dist, float near = 0.7f)
        {
            var a = look - eye; if (a.sqrMagnitude < 1e-4f) return 0f;
            var rot = Quaternion.LookRotation(a.normalized, Vector3.up);
            // t is the half-height of the frame at unit depth, and x its half-width.
            float t = Mathf.Tan(0.5f * fov * Mathf.Deg2Rad), x = t * FrameAspect;
            float reach = Mathf.Max(1f, dist * near); int n = 0;
            for (int i = 0; i < 4; i++) for (int j = 0; j < 6; j++) {
                // Ray directions go through the centres of the grid cells, spread over -1..1 of
                // the frame at unit depth.
                var d = rot * new Vector3(((j + 0.5f) / 6f * 2f - 1f) * x, ((i + 0.5f) / 4f * 2f - 1f) * t, 1f);
                float m = d.magnitude;
                // The reach is scaled by m, so every ray goes out to the same depth along the
                // view. A normal.y below 0.7 means a surface steeper than about 45°, which counts
                // as wall.
                if (Physics.Raycast(eye, d / m, out var h, reach * m, SetMask, QueryTriggerInteraction.Ignore) && h.normal.y < 0.7f) n++;
            }
            return n / 24f;
        }
        static float LensCost(Vector3 eye, Vector3 look, float fov, float keep, float near = 0.7f)
        {
            float c = 0f;
            // Cost weights: 100 for an eye inside something, and 40 for the sight line blocked
            // before the last 'keep' metres. Then up to 30 for clutter.
            if (Physics.CheckSphere(eye, 1.2f, SetMask, QueryTriggerInteraction.Ignore)) c += 100f;
            var d = look - eye; float n = d.magnitude;
            if (n > keep + 0.5f && Physics.Raycast(eye, d / n, n - keep, SetMask, QueryTriggerInteraction.Ignore)) c += 40f;
            return c + 30f * Clutter(eye, look, fov, n, near);
        }
        static Vector3 Pick(System.Collections.Generic.List<Vector3> tries, Vector3 look, float fov, float keep)
        {
            var eye = tries.Count > 0 ? tries[0] : look; float best = float.MaxValue;
            for (int i = 0; i < tries.Count; i++) {
                float c = LensCost(tries[i], look, fov, keep);
                if (c < best) { best = c; eye = tries[i]; }
                // The first try that scores under 3 wins outright, so the order of 'tries'
                // matters. An empty list gives 'look' itself.
                if (best < 3f) break;
            }
            return eye;
        }

        // The size of the ape's own figure: the longest side of a box round
        // his chest, head, shoulders, hands and hips (and feet, unless only
        // his upper body is asked for), with its middle in 'mid'.
        float ApeSpan(out Vector3 mid, bool upper = false)
        {
            var p = _ape != null ? _ape.Primate : null;
            // With no figure to measure, the span is a flat 12, centred on the chest or on
            // TowerTop.
            if (p == null) { mid = _ape != null ? _ape.Chest : TowerTop; return 12f; }
            var bb = new Bounds(p.ChestPos, Vector3.zero);
            bb.Encapsulate(p.HeadPos);
            for (int i = 0; i < 2; i++) {
                bb.Encapsulate(p.ShoulderPos(i));
                bb.Encapsulate(p.HandPos(i));
                bb.Encapsulate(p.HipPos(i));
            }
            if (!upper) bb.Encapsulate(_ape.Feet);   // the whole of a full-figure shot, feet and all: close-enough shots cut them off
            bb.Expand(0.12f * p.size);               // a hair of margin each way
            mid = bb.center;
            return Mathf.Max(bb.size.x, Mathf.Max(bb.size.y, bb.size.z));
        }

        // His standing height, roughly: hip to head, plus most of an arm's
        // length below the hip, plus a margin.
        float ApeUpright()
        {
            var p = _ape != null ? _ape.Primate : null;
            // With no figure, a flat 10.
            if (p == null) return 10f;
            var hip = 0.5f * (p.HipPos(0) + p.HipPos(1));
            return (p.HeadPos - hip).magnitude + 0.7f * p.ArmLen + 0.12f * p.size;
        }

        // One shot that holds both of them, a head at hh and a figure of
        // the given span around am: tries eyes around them and scores each.
        // Gives the eye, its lens, where the aim sits between them (w) and
        // the distance; false if no eye was found.
        bool TwoShot(Vector3 hh, Vector3 am, float span, Vector3 keepSide,
            out Vector3 eye, out float fov, out float w, out float dh)
        {
            // The framing centre is 0.75 below his head.
            Vector3 up = Vector3.up, center = hh - up * 0.75f;
            var raw = am - center;
            var canon = raw.sqrMagnitude > 1e-4f ? raw.normalized : Vector3.forward;
            var pull = FlatDir(raw);
            var right = Vector3.Cross(up, pull);
            if (Vector3.Dot(right, keepSide) < 0f) right = -right;
            // hTrue = tan 30° ≈ 0.577, the half-height of the widest lens allowed, a 60° frame.
            float half = 0.5f * span, hTrue = Mathf.Tan(0.5f * 60f * Mathf.Deg2Rad);  // the longest lens's own half-height
            // Fallback framing used when no candidate passes.
            eye = center - pull * 5f + right * FillSeconds + up * 0.55f; fov = 52f; w = 0.5f; dh = 5f;
            float best = float.MaxValue;
            for (int look = 0; look < 2; look++)  // first straight along the line between them, then along it flattened to the ground
            foreach (float mul in new[] { 3.5f, 5f, 7f, 10f, 14f, 20f, 28f, 38f }) {
                foreach (float side in new[] { 0.25f, 0.4f, 0.6f }) {
                    foreach (float rise in new[] { 0.1f, -0.08f }) {
                        var p = center - (look == 0 ? canon : pull) * mul + right * (side * mul) + up * (rise * mul);
                        // Every candidate eye stays at least 0.6 above the street under it.
                        if (p.y < SwingCityBoxes.StreetSurfaceHeightAt(p.x * U, p.z * U) / U + 0.6f) continue;
                        if (Physics.CheckSphere(p, 0.6f, SetMask, QueryTriggerInteraction.Ignore)) continue;
                        var toH = center - p; var toA = am - p;
                        float d = toH.magnitude, da = toA.magnitude;
                        // The eye must be at least 2 from him and clear of the ape's half-span by
                        // 4.
                        if (d < 2f || da < half + 4f) continue;
                        if (Physics.Linecast(p, hh, SetMask, QueryTriggerInteraction.Ignore) ||
                            Physics.Linecast(p, center, SetMask, QueryTriggerInteraction.Ignore)) continue;  // THEM, not each other
                        float c = 0.04f * mul;
                        // A blocked view of the ape's near side costs, but does not rule the eye
                        // out.
                        if (Physics.Linecast(p, am - toA / da * Mathf.Min(half, da - 1f), SetMask, QueryTriggerInteraction.Ignore)) c += 60f;
                        var axes = Quaternion.LookRotation(Vector3.Slerp(toH / d, toA / da, 0.5f), up);
                        var inv = Quaternion.Inverse(axes);
                        var lh = inv * toH; var la = inv * toA;                              // both, in the view's own axes
                        // Both must be at least 1 in front of the eye, or the projection below
                        // would blow up.
                        if (lh.z < 1f || la.z < 1f) continue;
                        var ph = new Vector2(lh.x / lh.z, lh.y / lh.z);
                        var pa = new Vector2(la.x / la.z, la.y / la.z);
                        var hhalf = new Vector2(0.45f / lh.z, 0.95f / lh.z);                 // a skull, mostly
                        float rad = half / la.z;
                        var hi = new Vector2(rad, rad);
                        Vector2 lo = Vector2.Min(ph - hhalf, pa - hi), hiB = Vector2.Max(ph + hhalf, pa + hi);
                        Vector2 box = 0.5f * (lo + hiB), ext = 0.5f * (hiB - lo);
                        // need is the tangent of the half-height that holds both boxes, with a 15%
                        // margin. Width is turned into height through the 16:9 aspect.
                        float need = Mathf.Max(ext.y, ext.x / FrameAspect) * 1.15f;
                        // Too wide a lens is capped at 60° and charged for the overflow.
                        if (need > hTrue) { c += 10f + 40f * (need / hTrue - 1f); need = hTrue; }
                        Vector2 min = Vector2.Max(ph - hhalf, pa - hi), max = Vector2.Min(ph + hhalf, pa + hi);
                        // The overlap of his head box and the ape's box, as a share of the ape's
                        // box area 4·rad², up to 80.
                        c += 80f * Mathf.Max(0f, max.x - min.x) * Mathf.Max(0f, max.y - min.y) / (4f * rad * rad);
                        float span2 = rad / need, eyeFrac = hhalf.y / need;
                        // Penalties: the ape's box under 20% of the frame's half-height, and his
                        // head over 60% or under 18% of it.
                        c += 30f * Mathf.Max(0f, 0.2f - span2) / 0.2f + 12f * Mathf.Max(0f, eyeFrac - 0.6f) + 8f * Mathf.Max(0f, 0.18f - eyeFrac) / 0.18f;
                        if (c >= best) continue;
                        best = c; eye = p; dh = d; fov = 2f * Mathf.Atan(need) * Mathf.Rad2Deg;
                        var view = (axes * new Vector3(box.x, box.y, 1f)).normalized;        // where the box really sits
                        float arc = Vector3.Angle(toH / d, toA / da);
                        // w is how far the frame's centre sits from his head toward the ape, 0..1.
                        // When the two sit almost on one line it falls back to 0.5.
                        w = arc > 0.1f ? Mathf.Clamp01(Vector3.Angle(toH / d, view) / arc) : 0.5f;
                    }
                }
            }
            // False only when every candidate was skipped.
            return best < float.MaxValue;
        }
    }
}
