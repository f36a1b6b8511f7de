using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Blood from vehicles and blows: flat stains laid on cars, floors and walls (a stain on a
    /// car rides with it and goes with ClearCar), wet patches that paws and feet pick blood up
    /// from, sprays and mist, and the bump and tilt of a driven car whose wheels go over a body.
    /// Positions are in metres.
    /// </summary>
    public static class SwingCarGore
    {
        private const float U = 6.76f, LethalSpeed = 12f;
        private const int StainsMost = 240;

        private sealed class Stain
        {
            public GameObject go;
            public Vector3 at;
            public float r, amount, laid;
        }

        private struct Patch
        {
            public Vector3 at;
            public float r, amount, until;
        }

        private static readonly List<Stain> _stains = new List<Stain>(StainsMost);
        private static readonly List<Patch> _wet = new List<Patch>(32);
        private static readonly List<Renderer> _rs = new List<Renderer>(16);
        private static Mesh _quad;
        private static Material _mat;
        private static float _bump, _bumpGoal;
        private static Quaternion _tilt = Quaternion.identity, _tiltGoal = Quaternion.identity;

        /// <summary>How strong gore is drawn, 1 at the usual setting and 0 with gore off.</summary>
        public static float GoreK => SwingBreakable.GoreOn ? SwingBreakable.GoreForce / 0.85f : 0f;

        /// <summary>Whether a hit at this speed (m/s) kills a man.</summary>
        public static bool Lethal(float speed) => speed >= LethalSpeed;

        /// <summary>How far a driven car's body is lifted by wheels over a body (metres).</summary>
        public static float Bump => _bump;

        /// <summary>The roll and pitch of a driven car whose wheels are over a body.</summary>
        public static Quaternion Tilt => _tilt;

        /// <summary>Marks ground as wet with blood for a while, for feet and paws to pick up.</summary>
        public static void Wet(Vector3 at, float radius, float amount, float life)
        {
            if (_wet.Count >= 64) _wet.RemoveAt(0);
            _wet.Add(new Patch { at = at, r = Mathf.Max(0.05f, radius), amount = amount, until = Time.time + life });
        }

        /// <summary>Blood lying under a point: fresh stains and wet patches, strongest at their centres.</summary>
        public static float BloodUnder(Vector3 at)
        {
            float sum = 0f, now = Time.time;
            for (int i = _wet.Count - 1; i >= 0; i--)
            {
                Patch p = _wet[i];
                if (now > p.until) { _wet.RemoveAt(i); continue; }
                float d = Flat(at - p.at);
                if (d < p.r) sum += p.amount * (1f - d / p.r);
            }
            foreach (var s in _stains)
            {
                if (s.go == null) continue;
                float d = Flat(at - s.go.transform.position), fresh = Mathf.Clamp01(1f - (now - s.laid) / 90f);
                if (d < s.r) sum += s.amount * fresh * (1f - d / s.r);
            }
            return sum;
        }

        /// <summary>A splat where a drop or spray hit a surface; on a collider it sticks to it.</summary>
        public static void SurfaceSplat(Vector3 at, Vector3 n, Vector3 vel, float radius, float amount, Collider on)
        {
            Vector3 slide = Vector3.ProjectOnPlane(vel, n);
            float stretch = 1f + Mathf.Min(slide.magnitude * 0.15f, 1.6f);
            Lay(on != null ? on.transform : null, at, n, slide, radius, stretch, amount);
            if (n.y > 0.6f) Wet(at, radius, amount * 0.5f, 60f);
        }

        /// <summary>A splat on the street under a point, drawn out along dir.</summary>
        public static void GroundSplat(Vector3 at, Vector3 dir, float size, float amount)
        {
            if (!SwingBreakable.GoreOn) return;
            float y = SwingCityBoxes.StreetSurfaceHeightAt(at.x * U, at.z * U) / U;
            Vector3 p = new Vector3(at.x, y, at.z);
            Lay(null, p, Vector3.up, new Vector3(dir.x, 0f, dir.z), size * 0.5f * GoreK, 1f + Mathf.Min(new Vector2(dir.x, dir.z).magnitude * 0.05f, 1.5f), amount);
            Wet(p, size * 0.6f, amount, 120f);
        }

        /// <summary>A bloody print left by a paw or foot.</summary>
        public static void PawPrint(Vector3 at, Vector3 fwd, float size, float amount)
            => Lay(null, at, Vector3.up, fwd, size * 0.5f, 1.3f, Mathf.Clamp01(amount));

        /// <summary>Blood on the inside of a vehicle, stuck to its root.</summary>
        public static void StainInterior(Transform root, Vector3 at, Vector3 dir, float size, float amount, float stretch)
        {
            if (root == null || !SwingBreakable.GoreOn) return;
            Vector3 n = dir.sqrMagnitude > 1e-6f ? -dir.normalized : Vector3.up;
            Lay(root, at, n, Vector3.ProjectOnPlane(Vector3.down, n), size * 0.5f, stretch, amount);
        }

        /// <summary>A fine red cloud thrown along vel.</summary>
        public static void RedMist(Vector3 at, Vector3 vel, float size)
        {
            if (!SwingBreakable.GoreOn || size <= 0f) return;
            SwingBreakable.BloodSpray(at, vel.sqrMagnitude > 1e-6f ? vel.normalized : Vector3.up, 40f * size * GoreK);
        }

        /// <summary>Drops sprayed along vel: count of them, and heavier pieces with size.</summary>
        public static void Spatter(Vector3 at, Vector3 vel, float count, float size)
        {
            if (!SwingBreakable.GoreOn || count <= 0f) return;
            Vector3 d = vel.sqrMagnitude > 1e-6f ? vel.normalized : Vector3.up;
            SwingBreakable.BloodSpray(at, d, count);
            SwingBreakable.Gore(at, d, vel.magnitude * 0.1f, Mathf.Max(1, Mathf.RoundToInt(size)));
        }

        /// <summary>A bystander taken apart by a blow along dir.</summary>
        public static void Blow(SwingBystanders.Civ c, Vector3 dir, float man)
        {
            if (c == null) return;
            Vector3 at = (c.chest.sqrMagnitude > 0f ? c.chest : c.pos + Vector3.up * 9f) / U;
            SwingGore.Blow(at, dir, man, c.scale);
        }

        /// <summary>Sets a bystander about to be hit up for it: his limp body is made now.</summary>
        public static void Prefit(SwingBystanders.Civ civ) => SwingBystanders.EnsureRagdoll(civ, false);

        public static void StruckCiv(Transform car, Vector3 vel, SwingBystanders.Civ civ)
        {
            if (civ == null) return;
            Struck(car, vel, (civ.chest.sqrMagnitude > 0f ? civ.chest : civ.pos + Vector3.up * 9f) / U, civ.scale);
        }

        public static void StruckOpp(Transform car, Vector3 vel, SwingOpponent opp, Component director, bool driven)
        {
            if (opp == null || opp.N[0] == null) return;
            Struck(car, driven ? vel : vel * 0.8f, opp.N[0].pos / U + Vector3.up * 0.4f, 1f);
        }

        /// <summary>A rival run into: blood on the car and his skin, and a pool later where his
        /// body ends up (read through where when it is laid).</summary>
        public static void StruckRival(Transform car, Vector3 vel, Vector3 at, SwingEnemyMesh flesh, Color cloth, Action ruined, Func<Vector3> where)
        {
            float sp = new Vector2(vel.x, vel.z).magnitude;
            Struck(car, vel, at, 1f);
            if (!SwingBreakable.GoreOn || sp < LethalSpeed * 0.5f) return;
            if (flesh != null) SwingFleshDummy.Shot(flesh, at, vel.normalized, sp * 0.05f * GoreK, cloth, null, ruined, vel);
            if (where != null) Ticker.Later(1.2f, () => GroundSplat(where(), vel, 1.2f, 1f));
        }

        /// <summary>An opponent a slam or blast just killed comes apart along (nx, nz).</summary>
        public static void SlamKilled(SwingOpponent opp, bool wasAlive, float nx, float nz, Component director)
        {
            if (opp == null || !wasAlive || !opp.Dead || opp.N[0] == null) return;
            Vector3 at = opp.N[0].pos / U + Vector3.up * 0.4f;
            SwingGore.Blow(at, new Vector3(nx, 0.3f, nz), 1.6f, 1f);
            GroundSplat(at, new Vector3(nx, 0f, nz), 1.4f, 1f);
        }

        /// <summary>The driven car's wheels over lying bodies lift it and tip it toward the
        /// free side; the lift and tilt ease in and out.</summary>
        public static void DrivenWheels(SwingTraffic.Car car, Vector3 vel)
        {
            _bumpGoal = 0f;
            _tiltGoal = Quaternion.identity;
            float dt = Time.deltaTime;
            var civs = SwingBystanders.Instance != null ? SwingBystanders.Instance.Civs : null;
            if (car != null && car.root != null && civs != null && vel.sqrMagnitude > 0.25f)
            {
                float hw = car.kind.w * 0.5f / U, hl = car.kind.l * 0.36f / U, roll = 0f, pitch = 0f;
                for (int w = 0; w < 4; w++)
                {
                    float sx = (w & 1) == 0 ? -1f : 1f, sz = w < 2 ? 1f : -1f;
                    Vector3 wheel = car.root.TransformPoint(new Vector3(sx * hw, 0f, sz * hl));
                    for (int i = 0; i < civs.Count; i++)
                    {
                        var c = civs[i];
                        if (c == null || !(c.isDead || c.state == "ragdoll")) continue;
                        if (Flat(c.pos / U - wheel) > 0.45f) continue;
                        _bumpGoal = 0.12f;
                        roll -= sx * 4f;
                        pitch -= sz * 3f;
                        break;
                    }
                }
                _tiltGoal = Quaternion.Euler(pitch, 0f, roll);
            }
            float k = 1f - Mathf.Exp(-dt * 18f);
            _bump = Mathf.Lerp(_bump, _bumpGoal, k);
            _tilt = Quaternion.Slerp(_tilt, _tiltGoal, k);
        }

        /// <summary>Takes every stain off a vehicle.</summary>
        public static void ClearCar(Transform root)
        {
            if (root == null) return;
            for (int i = _stains.Count - 1; i >= 0; i--)
            {
                var s = _stains[i];
                if (s.go != null && !s.go.transform.IsChildOf(root)) continue;
                if (s.go != null) UnityEngine.Object.Destroy(s.go);
                _stains.RemoveAt(i);
            }
        }

        /// <summary>Takes every stain and wet patch away; returns how many stains went.</summary>
        public static int ClearAll()
        {
            int n = 0;
            foreach (var s in _stains) if (s.go != null) { UnityEngine.Object.Destroy(s.go); n++; }
            _stains.Clear();
            _wet.Clear();
            return n;
        }

        private static void Struck(Transform car, Vector3 vel, Vector3 body, float scale)
        {
            float sp = vel.magnitude;
            if (!SwingBreakable.GoreOn || car == null || sp < 3f) return;
            car.GetComponentsInChildren(false, _rs);
            if (_rs.Count == 0) return;
            Bounds b = _rs[0].bounds;
            for (int i = 1; i < _rs.Count; i++) b.Encapsulate(_rs[i].bounds);
            Vector3 on = b.ClosestPoint(body), n = body - on;
            n = n.sqrMagnitude > 1e-6f ? n.normalized : -vel / sp;
            float k = Mathf.Clamp01((sp - 3f) / (LethalSpeed * 1.5f)) * GoreK;
            Lay(car, on, n, Vector3.ProjectOnPlane(-vel, n), (0.15f + 0.25f * k) * scale, 1.5f, k);
            SwingBreakable.BloodSpray(body, (vel / sp + Vector3.up * 0.4f).normalized, 20f * k * scale);
            if (Lethal(sp)) RedMist(body, vel * 0.5f + Vector3.up * 2f, k * scale);
        }

        /// <summary>Lays one flat stain a hair off the surface, facing n and drawn out along.</summary>
        private static void Lay(Transform on, Vector3 at, Vector3 n, Vector3 along, float r, float stretch, float amount)
        {
            if (r <= 0f || amount <= 0f) return;
            n = n.sqrMagnitude > 1e-6f ? n.normalized : Vector3.up;
            Vector3 fwd = Vector3.ProjectOnPlane(along, n);
            if (fwd.sqrMagnitude < 1e-6f) fwd = Vector3.Cross(n, Mathf.Abs(n.y) < 0.9f ? Vector3.up : Vector3.right);
            if (_stains.Count >= StainsMost)
            {
                if (_stains[0].go != null) UnityEngine.Object.Destroy(_stains[0].go);
                _stains.RemoveAt(0);
            }
            var go = new GameObject("CarGoreStain");
            go.transform.SetPositionAndRotation(at + n * 0.003f, Quaternion.LookRotation(fwd.normalized, n));
            go.transform.localScale = new Vector3(r * 2f, 1f, r * 2f * stretch);
            if (on != null) go.transform.SetParent(on, true);
            go.AddComponent<MeshFilter>().sharedMesh = Quad();
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Mat();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _stains.Add(new Stain { go = go, at = at, r = r * stretch, amount = amount, laid = Time.time });
        }

        private static Mesh Quad()
        {
            if (_quad != null) return _quad;
            _quad = new Mesh { name = "CarGoreQuad" };
            _quad.vertices = new[] { new Vector3(-0.5f, 0f, -0.5f), new Vector3(-0.5f, 0f, 0.5f), new Vector3(0.5f, 0f, 0.5f), new Vector3(0.5f, 0f, -0.5f) };
            _quad.uv = new[] { new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f) };
            _quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            _quad.RecalculateNormals();
            _quad.RecalculateBounds();
            return _quad;
        }

        private static Material Mat()
        {
            if (_mat == null)
                _mat = new Material(Shader.Find("Standard") ?? Shader.Find("Diffuse")) { name = "CarGore", color = new Color(0.34f, 0.02f, 0.03f) };
            return _mat;
        }

        private static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;

        /// <summary>Runs a deferred splat when its time comes.</summary>
        private sealed class Ticker : MonoBehaviour
        {
            private static Ticker _it;
            private static readonly List<(float at, Action run)> _due = new List<(float, Action)>(8);

            public static void Later(float seconds, Action run)
            {
                if (_it == null)
                {
                    var go = new GameObject("~SwingCarGore") { hideFlags = HideFlags.HideInInspector };
                    DontDestroyOnLoad(go);
                    _it = go.AddComponent<Ticker>();
                }
                _due.Add((Time.time + seconds, run));
            }

            private void Update()
            {
                for (int i = _due.Count - 1; i >= 0; i--)
                {
                    if (Time.time < _due[i].at) continue;
                    Action run = _due[i].run;
                    _due.RemoveAt(i);
                    try { run(); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
        }
    }
}
