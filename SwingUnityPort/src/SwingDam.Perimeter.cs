using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingDam : MonoBehaviour
    {
        /// <summary>
        /// Fills the three SwingOcean shelter slots: 0 for the warehouse dock, 1 for the boat
        /// berth, 2 for the marina. An unused slot is written with position zero, radius 0 and
        /// factor 1, so it no longer calms any water and nothing earlier in that slot carries over.
        /// </summary>
        static void LayShelters()
        {
            if (WarehouseDockReady)
                SwingOcean.Shelter(0, WarehouseDockBerth.position, 60f, BerthCalm);
            else
                SwingOcean.Shelter(0, Vector3.zero, 0f, 1f);

            SwingOcean.Shelter(1, BoatBerth.position, 60f, BerthCalm);

            if (SwingWaterfront.HasMarina)
            {
                // Centres the marina shelter 50 units out from the mouth along the seaward
                // direction; the Vector2's x,y become world x,z. For example, mouth (10, 20) with
                // seaward (0, 1) gives (10, 0, 70).
                Vector2 boat = SwingWaterfront.MarinaMouth + SwingWaterfront.MarinaSeaward * 50f;
                SwingOcean.Shelter(2,
                    new Vector3(boat.x, 0f, boat.y), 85f, ShaftT);
            }
            else
                SwingOcean.Shelter(2, Vector3.zero, 0f, 1f);

            Debug.Log($"[SWING] dam · sheltered water: the waves to {BerthCalm:0.00} of the open sea's within 24 m of her berths (the warehouse dock{(WarehouseDockReady ? "" : " — none here")}, the island's pier), easing back out to 60 m"
                + (SwingWaterfront.HasMarina
                    ? "; the marina to 0.40 within 34 m, out to 85"
                    : ""));
        }

        /// <summary>
        /// Only x and z are read, so the height of the queried point has no effect.
        /// </summary>
        public static float Shelter(Vector3 at) => SwingOcean.ShelterK(at.x, at.z);

        /// <summary>
        /// Samples a grid around mid and returns false on the first sample that is on land, on a
        /// bridge or under a quay. It checks 5 rows along fwd, spaced MakoL*0.27 apart, with 3
        /// columns 5.9 apart. When ahead is set, 3 more centreline samples are added further
        /// forward, so 18 are tested instead of 15. Samples are scaled by U before each lookup.
        /// </summary>
        static bool OpenWater(Vector3 mid, Vector3 fwd, Vector3 side,
            bool ahead = false)
        {
            for (int k = -2; k <= (ahead ? 5 : 2); k++)
                for (int sd = -1; sd <= 1; sd++)
                    if (k <= 2 || sd == 0)
                    {
                        Vector3 s = mid + fwd * (k * MakoL * 0.27f) + side * (sd * 5.9f);
                        if (SwingOcean.IsLand(s.x * U, s.z * U) || OnBridge(s.x * U, s.z * U))
                            return false;
                        if (SwingShoreline.UnderQuay(s.x * U, s.z * U))
                            return false;
                    }
            return true;
        }

        /// <summary>
        /// Does its work once per MakoRoot instance: _makoSeen holds the last one handled, so the
        /// same root returns early until ForgetMako clears it.
        /// </summary>
        static void StepMako()
        {
            Transform m = SwingBoats.MakoRoot;
            if (m == null || m == _makoSeen)
                return;
            _makoSeen = m;
            // The out fields are overwritten even when this returns false. _makoMarinaKnown only
            // ever becomes true here and is cleared only by ForgetMako(true).
            if (SwingBoats.MakoBerthNow(out _mmAt, out _mmYaw, out _mmCleatA, out _mmCleatB))
                _makoMarinaKnown = true;
            NameMako(m);
            ApplyMako(true);
        }

        static void NameMako(Transform root)
        {
            // Transform.Find without a path separator searches direct children only, so deeper
            // lettering objects with these names are left alone.
            foreach (string want in new[] { "Lettering MAKO", "Lettering GEORGE TOWN" })
            {
                Transform child = root.Find(want + "~nomerge");
                if (child != null)
                    Destroy(child.gameObject);
            }
        }

        /// <summary>
        /// Clearing _makoSeen makes the next StepMako process the current root again. Passing all =
        /// true also drops the remembered location and the marina berth flag.
        /// </summary>
        static void ForgetMako(bool all)
        {
            _makoSeen = null;
            WarehouseDockReady = false;
            if (all)
            {
                _makoWhere = 0;
                _makoMarinaKnown = false;
            }
        }

        /// <summary>
        /// Orders the corners so the rect is valid whichever way round they are passed; OpenGround
        /// tests against these rects.
        /// </summary>
        static void Block(float u0, float v0, float u1, float v1) =>
            _blockers.Add(Rect.MinMaxRect(Mathf.Min(u0, u1), Mathf.Min(v0, v1),
                Mathf.Max(u0, u1), Mathf.Max(v0, v1)));

        /// <summary>
        /// Packs a circular keep-out zone as (u, v, radius) in x, y, z.
        /// </summary>
        static void BlockRound(float u, float v, float r) =>
            _rounds.Add(new Vector3(u, v, r));

        static bool OpenGround(float u, float v, float margin)
        {
            if (u < _ww + 0.5f + margin || u > _we - 0.5f - margin || v > 51.64f - margin)
                return false;
            // Excludes the gate recess, a strip 9 either side of u = -10.34, the midpoint of the
            // recess walls at -19.34 and -1.34.
            if (v > GateLine - margin && Mathf.Abs(u + 10.34f) < 9f + margin)
                return false;
            foreach (Rect r in _blockers)
                if (u > r.xMin - margin && u < r.xMax + margin && v > r.yMin - margin && v < r.yMax + margin)
                    return false;
            foreach (Vector3 b in _rounds)
                if (new Vector2(u - b.x, v - b.y).sqrMagnitude < (b.z + margin) * (b.z + margin))
                    return false;
            // Passes only if the point also sits a further unit inside the plateau edge.
            return OnPlateau(u, v, margin + 1f);
        }

        static Vector3 CoastAt(float u) => new Vector3(u, 0f, CoastV(u));

        static Vector3 CoastIn(float u)
        {
            // Takes the coast tangent by a central difference over ±0.6 in u, flattened to the
            // ground plane.
            Vector3 t = CoastAt(u + 0.6f) - CoastAt(u - 0.6f);
            t.y = 0f;
            t.Normalize();
            // Rotates the tangent a quarter turn: a coast running along +u gives +v, the direction
            // from the coast toward the top wall. FencePoint and the side-wall ends step 3.6 along
            // it.
            return new Vector3(-t.z, 0f, t.x);
        }

        static Vector3 DamPt(float u, float o, float y) => CoastAt(u) + CoastIn(u) * o + Vector3.up * y;

        /// <summary>
        /// Maps height to an offset from -4 at DamFoot to 2 at DamTop. InverseLerp clamps, so
        /// heights outside that range keep the end values; a height midway gives -1.
        /// </summary>
        static float FaceO(float y) =>
            Mathf.Lerp(-4f, 2f, Mathf.InverseLerp(DamFoot, DamTop, y));

        static void Perimeter()
        {
            // WallRun and FenceRun append to these shared builders, so they must be created before
            // any run, and meshed only at the end of this method.
            _wireB = new MeshB();
            _fenceB = new MeshB { uvScale = 1f / 1.2f };
            _postB = new MeshB();
            Transform p = Group("Perimeter", _out);
            // The yard's end walls: its corner cameras stand 1.6 in from them (-108.81, 88.13),
            // its corner towers 4.6 in (-105.81, 85.13), and ShoreNear skips the rectangle 1.5
            // outside them (-111.91 to 91.23, to 53.64 past the top wall).
            _ww = -110.41f; _we = 89.73f;
            float topW = 52.14f;
            // The top wall steps down to GateLine between u -19.34 and -1.34. The gate opening
            // lies between -14.54 and -6.14 and is left without wall.
            WallRun(p, new Vector2(_ww, topW), new Vector2(-19.34f, topW), Vector3.forward);
            WallRun(p, new Vector2(-19.34f, topW), new Vector2(-19.34f, GateLine), Vector3.left);
            WallRun(p, new Vector2(-19.34f, GateLine), new Vector2(-14.54f, GateLine), Vector3.forward);
            WallRun(p, new Vector2(-6.1400003f, GateLine), new Vector2(-1.3400002f, GateLine), Vector3.forward);
            WallRun(p, new Vector2(-1.3400002f, GateLine), new Vector2(-1.3400002f, topW), Vector3.right);
            WallRun(p, new Vector2(-1.3400002f, topW), new Vector2(_we, topW), Vector3.forward);
            // The end walls stop 3.6 inland of the coast, where FencePoint puts the fence line, so
            // wall and fence meet.
            float westV = CoastV(_ww) + 3.6f, eastV = CoastV(_we) + 3.6f;
            WallRun(p, new Vector2(_ww, topW), new Vector2(_ww, westV), Vector3.left);
            WallRun(p, new Vector2(_we, topW), new Vector2(_we, eastV), Vector3.right);
            foreach (Vector2 c in new[]
            {
                new Vector2(_ww, topW), new Vector2(_we, topW), new Vector2(-19.34f, topW),
                new Vector2(-1.3400002f, topW), new Vector2(-19.34f, GateLine), new Vector2(-1.3400002f, GateLine)
            })
                Box(p, "Wall pier", _concWall, new Vector3(c.x, 2.2683432f, c.y), new Vector3(1.1f, 4.3f, 1.1f),
                    default(Vector3), true, null);
            var waterSide = new List<Vector3>();
            var landSide = new List<Vector3>();
            // Fence posts go every 3 from the west end, and -50 is appended so the run ends
            // exactly there. With _ww = -110.41 the last stepped point is -50.41, leaving a 0.41
            // final stretch. No fence is laid between u -50 and 50.
            for (float u = _ww; u <= -49.99f; u += 3f)
                waterSide.Add(FencePoint(u));
            waterSide.Add(FencePoint(-50f));
            // Likewise 50, 53 … 89, then _we (89.73) as a closing 0.73 stretch.
            for (float u = 50f; u <= _we + 0.01f; u += 3f)
                landSide.Add(FencePoint(u));
            landSide.Add(FencePoint(_we));
            FenceRun(p, waterSide, 3f, true);
            FenceRun(p, landSide, 3f, true);
            float signH = 2.418343f;
            float outPad = 0.38f;
            Vector3 norH = Vector3.forward;
            WallSign(p, new Vector3(-25.34f, signH, topW + outPad), norH, 0.3f, Look.Restricted,
                "RESTRICTED AREA", "AUTHORIZED PERSONNEL ONLY");
            WallSign(p, new Vector3(-41.34f, signH, topW + outPad), norH, 0.24f, Look.Deadly,
                "RESTRICTED AREA", "NO TRESPASSING BEYOND THIS POINT",
                "PHOTOGRAPHY OF THIS AREA PROHIBITED", "USE OF DEADLY FORCE AUTHORIZED");
            WallSign(p, new Vector3(-60.34f, signH, topW + outPad), norH, 0.55f, Look.KeepOut, "KEEP OUT");
            WallSign(p, new Vector3(-82.34f, signH, topW + outPad), norH, 0.42f, Look.KeepOut, "NO TRESPASSING");
            WallSign(p, new Vector3(-102.34f, signH, topW + outPad), norH, 0.3f, Look.Restricted,
                "PHOTOGRAPHY", "PROHIBITED");
            WallSign(p, new Vector3(5.66f, signH, topW + outPad), norH, 0.3f, Look.Restricted,
                "RESTRICTED AREA", "AUTHORIZED PERSONNEL ONLY");
            WallSign(p, new Vector3(22.66f, signH, topW + outPad), norH, 0.24f, Look.Deadly,
                "RESTRICTED AREA", "NO TRESPASSING BEYOND THIS POINT",
                "PHOTOGRAPHY OF THIS AREA PROHIBITED", "USE OF DEADLY FORCE AUTHORIZED");
            WallSign(p, new Vector3(45.66f, signH, topW + outPad), norH, 0.32f, Look.Warning, "HIGH VOLTAGE");
            WallSign(p, new Vector3(69.66f, signH, topW + outPad), norH, 0.55f, Look.KeepOut, "KEEP OUT");
            WallSign(p, new Vector3(-19.34f - outPad, signH, (topW + GateLine) * 0.5f + 1.5f), Vector3.right,
                0.26f, Look.Restricted, "AUTHORIZED VEHICLES ONLY");
            WallSign(p, new Vector3(-1.3400002f + outPad, signH, (topW + GateLine) * 0.5f + 1.5f), Vector3.left,
                0.24f, Look.Deadly, "WARNING", "USE OF DEADLY FORCE AUTHORIZED");
            float signZw = (topW + westV) * 0.5f, signZe = (topW + eastV) * 0.5f;
            WallSign(p, new Vector3(_ww - outPad, signH, signZw + CastGridU), Vector3.left,
                0.5f, Look.KeepOut, "KEEP OUT");
            WallSign(p, new Vector3(_ww - outPad, signH, signZw - 20f), Vector3.left,
                0.3f, Look.KeepOut, "NO TRESPASSING");
            WallSign(p, new Vector3(_we + outPad, signH, signZe + ROut), Vector3.right,
                0.32f, Look.Warning, "HIGH VOLTAGE");
            WallSign(p, new Vector3(_we + outPad, signH, signZe - CastGridU), Vector3.right,
                0.5f, Look.KeepOut, "KEEP OUT");
            foreach (float u in new[] { -98.41f, -78f, -60f, 62f, 78f })
            {
                // Skips any sign that would fall within 2 of an end wall.
                if (u < _ww + 2f || u > _we - 2f) continue;
                // Negating the inland normal turns these signs to face the water.
                Vector3 f = FencePoint(u), o = -CoastIn(u);
                FenceSign(p, f, o, 0.22f, Look.Danger, "DEEP WATER", "STRONG CURRENTS");
            }
            MeshPiece(p, "Razor wire", _wire, _wireB.Build("DamRazorWire"), false, false);
            MeshPiece(p, "Chain-link", _chain, _fenceB.Build("DamChainLink"), false, false);
            MeshPiece(p, "Fence posts and rails", _galv, _postB.Build("DamFencePosts"), false, true);
        }

        static void WallRun(Transform g, Vector2 a, Vector2 b, Vector3 outward)
        {
            Vector2 d = b - a;
            float len = d.magnitude;
            // Runs shorter than 0.3 get no wall, coping, pilasters, wire or posts, and no blocker.
            if (len < 0.3f)
                return;
            // Runs are treated as axis-aligned: the larger component picks the axis, and only a's
            // cross-axis coordinate is used, giving a 0.6-thick box.
            bool alongU = Mathf.Abs(d.x) > Mathf.Abs(d.y);
            float half = 0.3f;
            Vector3 min = alongU
                ? new Vector3(Mathf.Min(a.x, b.x) - half, 0f, a.y - half)
                : new Vector3(a.x - half, 0f, Mathf.Min(a.y, b.y) - half);
            Vector3 max = alongU
                ? new Vector3(Mathf.Max(a.x, b.x) + half, 4.1183434f, a.y + half)
                : new Vector3(a.x + half, 4.1183434f, Mathf.Max(a.y, b.y) + half);
            Wall(g, "Perimeter wall", _concWall, min, max);
            // Registers the wall footprint so OpenGround keeps placed objects off it.
            Block(min.x, min.z, max.x, max.z);
            // The coping overhangs 0.12 on the two long faces only and is 0.16 tall.
            Vector3 pad = alongU ? new Vector3(0f, 0f, 0.12f) : new Vector3(0.12f, 0f, 0f);
            Vector3 cap0 = min - pad, cap1 = max + pad;
            cap0.y = 4.1183434f;
            cap1.y = 4.278343f;
            Deco(g, "Wall coping", _concDark, cap0, cap1);
            // Pilasters go only at interior divisions. A 20-long run has floor(20/6) = 3 spans, so
            // pilasters at 1/3 and 2/3; runs shorter than 12 get none.
            int spans = Mathf.FloorToInt(len / 6f);
            for (int i = 1; i < spans; i++)
            {
                Vector2 p = Vector2.Lerp(a, b, i / (float)spans);
                Vector3 at = new Vector3(p.x, 2.118343f, p.y) + outward * (half + 0.15f);
                Box(g, "Wall pilaster", _concWall, at,
                    alongU ? new Vector3(FinSink, 4f, 0.3f) : new Vector3(0.3f, 4f, FinSink),
                    default(Vector3), false, true);
            }
            Vector3 ra = new Vector3(a.x, 4.278343f, a.y);
            Vector3 rb = new Vector3(b.x, 4.278343f, b.y);
            Concertina(_wireB, ra, rb, 0.62f, 0.34f);
            // Places ceil(len/3)+1 evenly spaced razor-wire posts, both ends included, each
            // leaning 0.25 along outward. A 10-long run gets posts at 0, 2.5, 5, 7.5 and 10.
            for (int i = 0; i <= Mathf.CeilToInt(len / 3f); i++)
            {
                Vector2 p = Vector2.Lerp(a, b, i / Mathf.Max(1f,
                    Mathf.Ceil(len / 3f)));
                Prism(_postB, new Vector3(p.x, 4.1183434f, p.y),
                    new Vector3(p.x, 4.8683434f, p.y) + outward * 0.25f, 0.025f);
            }
        }

        static Vector3 FencePoint(float u)
        {
            Vector3 p = CoastAt(u) + CoastIn(u) * 3.6f;
            p.y = G;
            return p;
        }

        static void FenceRun(Transform g, List<Vector3> pts, float h, bool razor)
        {
            Transform cols = Group("Fence colliders", g);
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                Vector3 p0 = pts[i], p1 = pts[i + 1], d = p1 - p0;
                // Flattening keeps the length and facing horizontal even when neighbouring points
                // differ in height.
                d.y = 0f;
                float len = d.magnitude;
                // A stretch under 0.1 is skipped entirely, including the post at its start.
                if (len < 0.1f)
                    continue;
                Vector3 n = Vector3.Cross(Vector3.up, d / len);
                // The same panel is added twice with opposite normals so the chain-link shows from
                // both sides.
                _fenceB.Quad(p0 + Vector3.up * 0.05f, p1 + Vector3.up * 0.05f,
                    p1 + Vector3.up * h, p0 + Vector3.up * h, n);
                _fenceB.Quad(p0 + Vector3.up * 0.05f, p1 + Vector3.up * 0.05f,
                    p1 + Vector3.up * h, p0 + Vector3.up * h, -n);
                // Each stretch posts only its start point; the last point is posted after the
                // loop.
                Prism(_postB, p0, p0 + Vector3.up * (h + 0.1f), SeamW);
                Prism(_postB, p0 + Vector3.up * h, p1 + Vector3.up * h, 0.03f);
                Prism(_postB, p0 + Vector3.up * 0.15f, p1 + Vector3.up * 0.15f, 0.02f);
                if (razor)
                    Concertina(_wireB, p0 + Vector3.up * (h + 0.05f), p1 + Vector3.up * (h + 0.05f), 0.5f, 0.3f);
                var col = new GameObject("Fence stretch").transform;
                col.SetParent(cols, false);
                col.localPosition = (p0 + p1) * 0.5f + Vector3.up * (h * 0.5f);
                col.localRotation = Quaternion.LookRotation(d / len, Vector3.up);
                // The collider is 0.1 thick, oriented along the stretch and lengthened by 0.05 so
                // neighbouring colliders overlap at the posts.
                col.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.1f, h, len + 0.05f);
                // Files an axis-aligned box around the stretch, padded 0.1 sideways and running
                // from ground to fence height.
                Vector3 w0 = Vector3.Min(p0, p1) - new Vector3(0.1f, 0f, 0.1f);
                Vector3 w1 = Vector3.Max(p0, p1) + new Vector3(0.1f, h, 0.1f);
                w0.y = 0f;
                FileWall(w0, w1);
            }
            if (pts.Count > 0)
                Prism(_postB, pts[pts.Count - 1], pts[pts.Count - 1] + Vector3.up * (h + 0.1f), SeamW);
        }

        static void WallSign(Transform g, Vector3 at, Vector3 facing, float h, Look look, params string[] lines) =>
            Sign(g, at, facing, h, look, lines);

        static void FenceSign(Transform g, Vector3 foot, Vector3 facing, float h, Look look, params string[] lines)
        {
            // Facing is flattened and normalised, then the sign is lifted by AxPadR and set 0.08
            // off the fence on that side. A vertical facing leaves a zero vector here.
            facing.y = 0f;
            facing.Normalize();
            Sign(g, foot + Vector3.up * AxPadR + facing * 0.08f, facing, h, look, lines);
        }
    }
}
