using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingSeagulls : MonoBehaviour, SwingAnimals.IFlock, SwingAnimals.IFlockDrawn, SwingAnimals.IFlockApart
    {
        // ------------------------------------------------------------- distant groups -

        /// <summary>A resting distant group takes off from a scare at 'at': it climbs away from it
        /// to wheel over a rally point out to sea, or, when leaving, heads straight out.</summary>
        void FarUp(Far far, Vector3 at, bool leaving)
        {
            Vector3 away = Flat(far.centre - at);
            Vector3 sea = V3(_out[far.coast], 0f);
            Vector3 dir = (away.sqrMagnitude > 1f ? away.normalized : sea) + sea;
            dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector3.forward;
            far.phase = 1;
            far.t = 0f;
            far.leaving = leaving;
            far.retries = 0;
            far.from = far.centre;
            far.radius = UnityEngine.Random.Range(18f, 35f);
            far.rally = far.centre + dir * (far.radius + UnityEngine.Random.Range(20f, 40f)) + Vector3.up * UnityEngine.Random.Range(15f, 25f);
            Vector3 back = Flat(far.centre - far.rally);
            far.angle = Mathf.Atan2(back.z, back.x);
            far.dir = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            far.wheelFor = UnityEngine.Random.Range(8f, 20f);
            far.away = dir;
        }

        /// <summary>True when a distant group sits at, or is gliding to, a point within r (flat metres)
        /// of the coast point p, or a local flock is there.</summary>
        bool FarTaken(Vector2 p, float r)
        {
            Vector3 at = V3(p, 0f);
            for (int i = 0; i < _far.Count; i++)
            {
                var far = _far[i];
                if (far.gone) continue;
                if (FlatSq(far.centre - at) < r * r) return true;
                if (far.phase == 3 && FlatSq(far.to - at) < r * r) return true;
            }
            for (int i = 0; i < _flocks.Count; i++)
                if (FlatSq(_flocks[i].c - at) < r * r) return true;
            return false;
        }

        /// <summary>n seats by the coast point: on the water a loose raft off the shore, else
        /// along the rail top either side of the point.</summary>
        Vector3[] FarSpots(int coast, int n, bool water)
        {
            if (_n == 0 || n <= 0) return null;
            var spots = new Vector3[n];
            Vector3 o = V3(_out[coast], 0f), along = new Vector3(-o.z, 0f, o.x);
            if (water)
            {
                Vector3 c = V3(_coast[coast], 0f) + o * UnityEngine.Random.Range(15f, 45f);
                for (int i = 0; i < n; i++)
                {
                    Vector2 d = UnityEngine.Random.insideUnitCircle * (4f + n * 0.6f);
                    Vector3 s = c + o * d.y + along * d.x;
                    s.y = Water(s.x, s.z) - 0.1f;
                    spots[i] = s;
                }
            }
            else
            {
                int next = (coast + 1) % _n;
                float len = Mathf.Max(1f, Vector2.Distance(_rail[coast], _rail[next]));
                for (int i = 0; i < n; i++)
                {
                    // Seats roughly 0.8 m apart down the rail from the point, with a little jitter.
                    float t = Mathf.Clamp01((i * 0.8f + UnityEngine.Random.Range(-0.2f, 0.2f)) / len);
                    spots[i] = V3(RailAt(coast, t), _railTop);
                }
            }
            return spots;
        }

        /// <summary>The mean of the seats.</summary>
        static Vector3 FarCentre(Vector3[] spots)
        {
            Vector3 c = Vector3.zero;
            for (int i = 0; i < spots.Length; i++) c += spots[i];
            return spots.Length > 0 ? c / spots.Length : c;
        }

        /// <summary>Switches the cards between the resting and the wingbeat frames.</summary>
        void FarBlock(Far far, bool flying)
        {
            far.flyingShown = flying;
            if (far.mr != null) far.mr.SetPropertyBlock(flying ? _cardFly : _cardSit);
        }

        /// <summary>Drops group i with its object and mesh.</summary>
        void FarRemove(int i)
        {
            var far = _far[i];
            if (far.go) Destroy(far.go);
            if (far.mesh) Destroy(far.mesh);
            _far.RemoveAt(i);
        }

        /// <summary>Keeps about FarTarget distant groups between FarNear and FarMax of the player:
        /// gone ones are dropped, resting ones the player comes close to leave, and new ones are
        /// seated at free coast points.</summary>
        void FarKeep(Vector3 player)
        {
            for (int i = _far.Count - 1; i >= 0; i--)
            {
                var far = _far[i];
                float d = Flat(far.centre - player).magnitude;
                if (far.gone || far.phase == 0 && d > FarMax * 1.1f) { FarRemove(i); continue; }
                if (far.phase == 0 && d < FarNear) FarUp(far, player, true);
            }
            if (_cardFailed || _n == 0 || _far.Count >= FarTarget || Time.time < _farFlightAt) return;
            if (_cardMat == null && !FarBuild()) return;
            for (int tries = 0; tries < 6; tries++)
            {
                int coast = UnityEngine.Random.Range(0, _n);
                float d = Flat(V3(_coast[coast], 0f) - player).magnitude;
                if (d < FarNear + 10f || d > FarMax || FarTaken(_coast[coast], 50f)) continue;
                bool water = UnityEngine.Random.value < 0.6f;
                int n = UnityEngine.Random.Range(5, 16);
                var spots = FarSpots(coast, n, water);
                if (spots == null) continue;
                _far.Add(FarMake(coast, spots, water, player));
                // One new group a second at most, so the cards do not all appear together.
                _farFlightAt = Time.time + 1f;
                return;
            }
        }

        /// <summary>A seated group of cards: one quad of four vertices per bird, all at its seat.</summary>
        Far FarMake(int coast, Vector3[] spots, bool water, Vector3 player)
        {
            int n = spots.Length;
            var far = new Far { n = n, coast = coast, sit = spots, water = water, keys = new List<FarKey>(64) };
            far.go = new GameObject("GullsFar");
            far.go.transform.SetParent(transform, false);
            far.mesh = new Mesh { name = "GullsFar" };
            far.verts = new Vector3[n * 4];
            var uv = new Vector2[n * 4];
            var tris = new int[n * 6];
            far.offs = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                int v = i * 4;
                uv[v] = new Vector2(0f, 0f); uv[v + 1] = new Vector2(1f, 0f); uv[v + 2] = new Vector2(1f, 1f); uv[v + 3] = new Vector2(0f, 1f);
                tris[i * 6] = v; tris[i * 6 + 1] = v + 2; tris[i * 6 + 2] = v + 1;
                tris[i * 6 + 3] = v; tris[i * 6 + 4] = v + 3; tris[i * 6 + 5] = v + 2;
                far.offs[i] = UnityEngine.Random.insideUnitSphere * 6f;
            }
            far.mesh.vertices = far.verts;
            far.mesh.uv = uv;
            far.mesh.triangles = tris;
            far.go.AddComponent<MeshFilter>().sharedMesh = far.mesh;
            far.mr = far.go.AddComponent<MeshRenderer>();
            far.mr.sharedMaterial = _cardMat;
            far.mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            far.centre = FarCentre(spots);
            var away = Flat(far.centre - player);
            far.away = away.sqrMagnitude > 1f ? away.normalized : Vector3.forward;
            far.dwellUntil = Time.time + UnityEngine.Random.Range(50f, 160f);
            FarPlace(far, far.centre);
            far.mesh.bounds = new Bounds(far.centre, Vector3.one * 700f);
            FarBlock(far, false);
            return far;
        }

        /// <summary>Live step of every distant group: seated ones bob and take off when their
        /// stay is over, flying ones fly; each step is kept as a key for the replay.</summary>
        void FarStep(Vector3 player, float dt)
        {
            for (int i = 0; i < _far.Count; i++)
            {
                var far = _far[i];
                if (far.phase == 0)
                {
                    if (Time.time >= far.dwellUntil) FarUp(far, far.centre - far.away, false);
                    else FarPlace(far, far.centre);
                }
                else FarFly(far, player, dt);
                far.moving = far.phase != 0;
                if (far.keys == null) continue;
                bool gliding = far.phase == 3 && far.next != null;
                far.keys.Add(new FarKey { t = Time.time, blend = far.blend, flock = far.centre, ledge = gliding ? far.next : far.sit, wet = gliding ? far.nextWater : far.water });
                // Keys older than the replay window are dropped from the front.
                int old = 0;
                while (old < far.keys.Count && far.keys[old].t < Time.time - SwingReplay.Window) old++;
                if (old > 0) far.keys.RemoveRange(0, old);
            }
        }

        /// <summary>Poses every group from its keys at replay time t; groups with no key that
        /// early are hidden.</summary>
        void FarReplay(float t)
        {
            _farReplayed = true;
            for (int i = 0; i < _far.Count; i++)
            {
                var far = _far[i];
                int k = -1;
                if (far.keys != null)
                    for (int j = far.keys.Count - 1; j >= 0; j--) if (far.keys[j].t <= t) { k = j; break; }
                far.hid = k < 0;
                if (far.mr != null) far.mr.enabled = !far.hid;
                if (far.hid) continue;
                var key = far.keys[k];
                FarPlaceAt(far, key.flock, key.blend, key.ledge, key.wet, key.t);
                if (key.blend > 0.3f != far.flyingShown) FarBlock(far, key.blend > 0.3f);
            }
        }

        /// <summary>Back from the replay: every group shown and posed live again.</summary>
        void FarUnreplay()
        {
            _farReplayed = false;
            for (int i = 0; i < _far.Count; i++)
            {
                var far = _far[i];
                far.hid = false;
                if (far.mr != null) far.mr.enabled = true;
                FarPlace(far, far.centre);
                if (far.blend > 0.3f != far.flyingShown) FarBlock(far, far.blend > 0.3f);
            }
        }

        // ------------------------------------------------------------- mesh pieces -

        /// <summary>A leg hanging from the hip (the pivot) down s.leg, with its foot; side is +1 right, -1 left.</summary>
        private static Mesh Leg(Species s, float side)
        {
            var v = new List<Vector3>(64); var c = new List<Color>(64); var t = new List<int>(256);
            float k = s.k;
            Vector3 ankle = new Vector3(side * 0.003f * k, -s.leg, 0.008f * k);
            Tube(v, c, t, Vector3.zero, ankle, 0.0055f * k, 0.0055f * k, 0.0042f * k, 0.0042f * k, 6, s.legs, s.legs);
            Foot(v, c, t, ankle, 0.046f * k, 0.016f * k, 0.006f * k, Shade(s.legs, 0.92f));
            return SwingPigeons.Finish(s.name + (side > 0f ? "LegR" : "LegL"), v, c, t);
        }

        /// <summary>The head about the neck pivot: a rounded skull, the eyes and a bill of s.bill
        /// length, hooked by s.hook, deep by s.depth, with its red gonys spot when the species has one.</summary>
        private static Mesh Head(Species s)
        {
            var v = new List<Vector3>(300); var c = new List<Color>(300); var t = new List<int>(1600);
            float k = s.k;
            Color skull = s.hooded ? s.hood : s.speckled ? Shade(s.white, 0.92f) : s.white;
            SwingPigeons.Ellipsoid(v, c, t, new Vector3(0f, 0.01f, 0.01f) * k, new Vector3(0.026f, 0.028f, 0.034f) * k, 12, 8,
                delegate (Vector3 p, Vector3 n) { return s.hooded && p.y < -0.006f * k && !(p.z > 0.03f * k) ? s.white : skull; }, null);
            for (int e = -1; e <= 1; e += 2)
                SwingPigeons.Ellipsoid(v, c, t, new Vector3(e * 0.022f, 0.016f, 0.022f) * k, new Vector3(0.004f, 0.005f, 0.005f) * k, 6, 4,
                    delegate (Vector3 p, Vector3 n) { return s.paleEye ? s.eye : Shade(s.eye, 0.5f); }, null);
            float len = s.bill * k, deep = s.depth * k, hook = s.hook * deep;
            Vector3 root = new Vector3(0f, 0.006f * k, 0.036f * k);
            SwingPigeons.Ellipsoid(v, c, t, root + new Vector3(0f, 0f, len * 0.5f), new Vector3(deep * 0.45f, deep * 0.5f, len * 0.5f), 8, 6,
                delegate (Vector3 p, Vector3 n)
                {
                    float along = Mathf.InverseLerp(root.z, root.z + len, p.z);
                    if (s.redSpot && along > 0.65f && along < 0.85f && p.y < root.y) return s.spot;
                    return along < 0.5f ? Color.Lerp(s.bill0, s.bill1, along * 2f) : Color.Lerp(s.bill1, s.bill2, (along - 0.5f) * 2f);
                },
                delegate (Vector3 p)
                {
                    // The tip of the upper bill bends down by hook.
                    float along = Mathf.InverseLerp(root.z + len * 0.6f, root.z + len, p.z);
                    return p.y > root.y ? new Vector3(p.x, p.y - hook * along * along, p.z) : p;
                });
            return SwingPigeons.Finish(s.name + "Head", v, c, t);
        }

        /// <summary>One wing part as a flat tapered panel along +x (the pivot at its root, the
        /// left one mirrored): the arm is s.arm long in back colour; the hand is s.hand long, its
        /// outer part in tip colour with the white mirrors.</summary>
        private static Mesh Wing(Species s, bool hand, float side)
        {
            var v = new List<Vector3>(64); var c = new List<Color>(64); var t = new List<int>(256);
            float k = s.k, len = hand ? s.hand : s.arm;
            float chord0 = (hand ? 0.11f : 0.13f) * k, chord1 = (hand ? 0.04f : 0.11f) * k, thick = 0.006f * k;
            const int Seg = 6;
            for (int i = 0; i <= Seg; i++)
            {
                float u = (float)i / Seg, x = side * len * u, chord = Mathf.Lerp(chord0, chord1, u);
                Color top = !hand ? s.back : u < 0.45f ? s.back : s.tips;
                if (hand && s.mirrors > 0 && u > 0.8f) top = s.mirror;
                Color edge = hand ? top : Shade(s.back, 0.9f);
                v.Add(new Vector3(x, thick, 0.02f * k)); c.Add(top);
                v.Add(new Vector3(x, thick, 0.02f * k - chord)); c.Add(edge);
                v.Add(new Vector3(x, -thick, 0.02f * k)); c.Add(s.under);
                v.Add(new Vector3(x, -thick, 0.02f * k - chord)); c.Add(s.under);
            }
            for (int i = 0; i < Seg; i++)
            {
                int a = i * 4, b = a + 4;
                // Top face, then bottom face, wound to face out on the right wing and flipped for the left.
                Quad(t, a, b, b + 1, a + 1, side > 0f);
                Quad(t, a + 2, a + 3, b + 3, b + 2, side > 0f);
            }
            return SwingPigeons.Finish(s.name + (hand ? "Hand" : "Arm") + (side > 0f ? "R" : "L"), v, c, t);
        }

        static void Quad(List<int> t, int a, int b, int c, int d, bool front)
        {
            if (front) { t.Add(a); t.Add(b); t.Add(c); t.Add(a); t.Add(c); t.Add(d); }
            else { t.Add(a); t.Add(c); t.Add(b); t.Add(a); t.Add(d); t.Add(c); }
        }

        /// <summary>A fanned tail from root back along -z: len long, width at the root and
        /// spread at the tip, thick deep, lift raising the tip; top colour above, under below,
        /// and the last third in the tip colour.</summary>
        private static void Tail(List<Vector3> v, List<Color> c, List<int> t, Vector3 root, float len, float width, float spread, float lift,
            Color above, Color under, Color tips)
        {
            int first = v.Count;
            const int Seg = 4;
            float thick = Mathf.Max(lift * 0.5f, 0.002f);
            for (int i = 0; i <= Seg; i++)
            {
                float u = (float)i / Seg, half = Mathf.Lerp(width, spread, u) * 0.5f;
                Vector3 m = root + new Vector3(0f, lift * u, -len * u);
                Color top = u > 0.66f ? tips : above;
                v.Add(m + new Vector3(-half, thick, 0f)); c.Add(top);
                v.Add(m + new Vector3(half, thick, 0f)); c.Add(top);
                v.Add(m + new Vector3(-half, -thick, 0f)); c.Add(under);
                v.Add(m + new Vector3(half, -thick, 0f)); c.Add(under);
            }
            for (int i = 0; i < Seg; i++)
            {
                int a = first + i * 4, b = a + 4;
                Quad(t, a, a + 1, b + 1, b, true);
                Quad(t, a + 2, b + 2, b + 3, a + 3, true);
                Quad(t, a, b, b + 2, a + 2, true);
                Quad(t, a + 1, a + 3, b + 3, b + 1, true);
            }
        }

        /// <summary>A tube from a to b with elliptic sections (ra0 x ra1 at a, rb0 x rb1 at b),
        /// 'sides' round, coloured ca at a to cb at b.</summary>
        private static void Tube(List<Vector3> v, List<Color> c, List<int> t, Vector3 a, Vector3 b,
            float ra0, float ra1, float rb0, float rb1, int sides, Color ca, Color cb)
        {
            Vector3 axis = b - a;
            Vector3 dir = axis.sqrMagnitude > 1e-12f ? axis.normalized : Vector3.up;
            Vector3 x = Vector3.Cross(dir, Mathf.Abs(dir.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            Vector3 y = Vector3.Cross(dir, x);
            int first = v.Count;
            for (int end = 0; end <= 1; end++)
            {
                Vector3 at = end == 0 ? a : b;
                float r0 = end == 0 ? ra0 : rb0, r1 = end == 0 ? ra1 : rb1;
                for (int s = 0; s < sides; s++)
                {
                    float ph = 2f * Mathf.PI * s / sides;
                    v.Add(at + x * (Mathf.Cos(ph) * r0) + y * (Mathf.Sin(ph) * r1));
                    c.Add(end == 0 ? ca : cb);
                }
            }
            for (int s = 0; s < sides; s++)
            {
                int i0 = first + s, i1 = first + (s + 1) % sides;
                Quad(t, i0, i1, i1 + sides, i0 + sides, true);
            }
        }

        /// <summary>A webbed foot at the ankle: three toes fanned forward over len, spread width
        /// wide, thick deep, with the web between them.</summary>
        private static void Foot(List<Vector3> v, List<Color> c, List<int> t, Vector3 ankle, float len, float width, float thick, Color colour)
        {
            int first = v.Count;
            Vector3 heel = ankle + new Vector3(0f, -thick, 0f);
            // The heel, then the three toe tips from left to right, at the top and the bottom.
            Vector3[] pts = { heel, heel + new Vector3(-width, 0f, len * 0.85f), heel + new Vector3(0f, 0f, len), heel + new Vector3(width, 0f, len * 0.85f) };
            for (int layer = 0; layer < 2; layer++)
                for (int i = 0; i < pts.Length; i++)
                {
                    v.Add(pts[i] + new Vector3(0f, layer == 0 ? thick * 0.5f : -thick * 0.5f, 0f));
                    c.Add(colour);
                }
            t.Add(first); t.Add(first + 1); t.Add(first + 2);
            t.Add(first); t.Add(first + 2); t.Add(first + 3);
            t.Add(first + 4); t.Add(first + 6); t.Add(first + 5);
            t.Add(first + 4); t.Add(first + 7); t.Add(first + 6);
        }
    }
}
