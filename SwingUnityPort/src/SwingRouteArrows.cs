using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The route made literal: an arrow you drive INTO, floating just above the
    /// road a little way ahead of the car, pointing along the road to the next
    /// corner. It sits on the street and rises and falls with the surface, so
    /// in a city of hills it always reads as "the way on" — never a thing in
    /// the sky or buried under a kerb.
    ///
    /// It appears only while a route exists and the player is actually driving,
    /// and vanishes under the map, the home screen, the director and replays.
    /// </summary>
    public sealed class SwingRouteArrows : MonoBehaviour
    {
        public static bool Shown = true;

        const float U = 6.76f;
        const float AheadM = 17f;
        const float HeightM = 3.8f;
        const float LookM = 28f;
        const float SizeM = 3.2f;
        /// <summary>How far the sign tips toward you. Tilted, the point
        /// still reads from anywhere you're likely to stand.</summary>
        const float Lean = 0.55f;

        static Mesh _arrow;
        static Material _mat;
        Transform _body;
        MeshRenderer _rend;
        MaterialPropertyBlock _mpb;
        SwingPlayerMotor _motor;
        Vector3 _ahead, _point;
        bool _was;
        float _phase;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // An arrow already in the scene means no second one is made; with DontDestroyOnLoad,
            // this keeps one across scene loads.
            if (FindFirstObjectByType<SwingRouteArrows>() != null) return;
            var go = new GameObject("~SwingRouteArrows");
            DontDestroyOnLoad(go);
            go.AddComponent<SwingRouteArrows>();
        }

        void Awake()
        {
            BuildArrow();
            var go = new GameObject("Arrow");
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = _arrow;
            _rend = go.AddComponent<MeshRenderer>();
            _rend.sharedMaterial = _mat;
            _rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _rend.receiveShadows = false;
            // Starts hidden; Update shows it only after a valid position and heading are worked
            // out.
            go.SetActive(false);
            _body = go.transform;
        }

        // The silhouette in local units: point UP the road, +x to the right.
        // Wide barbs, a short tail, closed, so the sign reads at a glance
        // from behind.
        static readonly Vector2[] Outline =
        {
            new Vector2(0f, 0.95f), new Vector2(0.58f, -0.05f),
            new Vector2(0.20f, -0.05f), new Vector2(0.20f, -0.70f),
            new Vector2(-0.20f, -0.70f), new Vector2(-0.20f, -0.05f),
            new Vector2(-0.58f, -0.05f),
        };

        // The face above, as triangles: the head, then the tail.
        static readonly int[] Fan =
        {
            0, 1, 2, 0, 2, 5, 0, 5, 6,
            2, 3, 4, 2, 4, 5,
        };

        /// <summary>The sign as ONE flat mesh: a face each way at a thickness
        /// well above the depth buffer's resolution at distance, plus a rim.
        /// Flat shaded on purpose, so its silhouette reads the same from
        /// behind.</summary>
        static void BuildArrow()
        {
            // Mesh and material are static and built once for the whole process, so later Awake
            // calls reuse them.
            if (_arrow != null) return;

            Vector3 At(int i, float y) => new Vector3(Outline[i].x, y, Outline[i].y);

            var verts = new System.Collections.Generic.List<Vector3>(96);
            var norms = new System.Collections.Generic.List<Vector3>(96);
            var tris = new System.Collections.Generic.List<int>(96);

            // Each triangle is re-wound against its CLAIMED normal, so no face
            // ends up pointing inward.
            void Tri(Vector3 a, Vector3 b, Vector3 c, Vector3 n)
            {
                // A negative dot means the winding as given faces away from n, so b and c swap to
                // make it face along n.
                if (Vector3.Dot(Vector3.Cross(b - a, c - a), n) < 0f)
                    (b, c) = (c, b);
                int i = verts.Count;
                verts.Add(a); verts.Add(b); verts.Add(c);
                norms.Add(n); norms.Add(n); norms.Add(n);
                tris.Add(i); tris.Add(i + 1); tris.Add(i + 2);
            }

            // The plate is 0.28 local units thick, about 0.54 m after scaling.
            const float Half = 0.14f;
            for (int i = 0; i < Fan.Length; i += 3)
            {
                Tri(At(Fan[i], Half), At(Fan[i + 1], Half), At(Fan[i + 2], Half), Vector3.up);
                Tri(At(Fan[i], -Half), At(Fan[i + 1], -Half), At(Fan[i + 2], -Half), Vector3.down);
            }
            for (int i = 0; i < Outline.Length; i++)
            {
                // The modulo closes the rim by joining the last outline point back to the first.
                int j = (i + 1) % Outline.Length;
                var e = Outline[j] - Outline[i];
                // Rotating the edge a quarter turn in the XZ plane gives the rim's side normal;
                // which side it lands on depends on the outline's winding order.
                var n = new Vector3(-e.y, 0f, e.x).normalized;
                Tri(At(i, Half), At(j, Half), At(j, -Half), n);
                Tri(At(i, Half), At(j, -Half), At(i, -Half), n);
            }

            var m = new Mesh { name = "SwingRouteArrow" };
            m.SetVertices(verts); m.SetNormals(norms); m.SetTriangles(tris, 0);
            m.RecalculateBounds();
            _arrow = m;

            _mat = new Material(Shader.Find("Standard")) { name = "SwingRouteArrow" };
            _mat.SetFloat("_Glossiness", 0.3f);
            _mat.EnableKeyword("_EMISSION");
            _mat.globalIlluminationFlags =
                UnityEngine.MaterialGlobalIlluminationFlags.RealtimeEmissive;
        }

        void Update()
        {
            if (_motor == null) _motor = FindFirstObjectByType<SwingPlayerMotor>();

            bool driving = _motor != null && SwingDriver.Active
                && !SwingSettingsMenu.MapShowing && !SwingHomeScreen.HudSuppressed
                && !SwingDirector.On && !SwingReplay.Showing;

            // The route's own bookkeeping runs regardless of whether the
            // arrow is shown.
            if (driving) SwingRoute.Tick(_motor, false);

            Camera cam = Camera.main;
            // A route needs at least two waypoints to give a direction; clearing _was makes the
            // next showing snap rather than smooth.
            if (!driving || !Shown || cam == null || !SwingRoute.Showing || SwingRoute.Count < 2)
            {
                if (_body.gameObject.activeSelf) _body.gameObject.SetActive(false);
                // Clearing _was on every hidden frame means each reappearance starts from fresh,
                // unsmoothed values.
                _was = false;
                return;
            }

            float dt = Time.deltaTime;
            // Smoothing factor for a 6-per-second exponential approach: at 60 fps k is about
            // 0.095, and after a hidden frame it is 1 so the arrow snaps instead of sweeping in
            // from a stale direction.
            float k = _was ? 1f - Mathf.Exp(-dt * 6f) : 1f; // frame-rate independent
            var camT = cam.transform;

            // The road AHEAD, from where you're looking, so the marker stays
            // just down the road however the car has been turned.
            Vector3 fwd = camT.forward; fwd.y = 0f;
            // Looking straight up or down leaves no horizontal heading, so world forward stands in
            // to keep normalized from giving zero.
            if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.forward;
            _ahead = _was ? Vector3.Slerp(_ahead, fwd.normalized, k) : fwd.normalized;

            var pos = camT.position + _ahead * AheadM;
            // The street height lookup takes and returns U-scaled units, so the world position is
            // scaled in and the result scaled back.
            float ground = SwingCityBoxes.StreetSurfaceHeightAt(pos.x * U, pos.z * U) / U;
            _phase += dt * 2.4f;
            pos.y = ground + HeightM + 0.15f * Mathf.Sin(_phase);

            // Its point: a look a little way further down the route.
            var look = Along(LookM * U);
            // Route points are in U-scaled XZ units (x, z), so they are divided by U to meet the
            // world position; Along takes LookM * U for the same reason.
            var dir = new Vector3(look.x / U - pos.x, 0f, look.y / U - pos.z);
            // Within 0.5 m of the look point (0.25 is 0.5 squared) the direction is too short to
            // trust, so the last point, or the view heading on the first frame, is kept.
            if (dir.sqrMagnitude < 0.25f)
                dir = _was ? _point : _ahead;
            _point = _was ? Vector3.Slerp(_point, dir.normalized, k) : dir.normalized;

            // Standing, the sign faces straight up the road and its leading
            // EDGE is the point. Close in, that reads as a vertical plank
            // edge-on. So lean the sign back toward the camera: plate and
            // projected point move together.
            var toCam = camT.position - pos;
            // Clamping y to zero keeps the lean from tipping the plate downward when the camera is
            // below the arrow.
            toCam.y = Mathf.Max(0f, toCam.y); // from below it looks level: no squash
            var normal = (Vector3.up + Lean * toCam.normalized).normalized;
            // The point is projected into the tilted plate's plane so LookRotation's forward lies
            // on the face; without it forward and up would not be perpendicular and the arrow
            // would twist.
            var aim = Vector3.ProjectOnPlane(_point, normal);
            if (aim.sqrMagnitude < 0.0001f) aim = _point; // looking straight down the road

            _body.SetPositionAndRotation(pos, Quaternion.LookRotation(aim.normalized, normal));
            // The outline runs from y 0.95 to -0.70, 1.65 local units, so this scale makes the
            // drawn tip-to-tail length exactly SizeM metres.
            _body.localScale = Vector3.one * (SizeM / 1.65f); // tip-to-tail length of the outline
            if (!_body.gameObject.activeSelf) _body.gameObject.SetActive(true);

            // Tinted emission: bright enough to read over a daylight road
            // AND at night, without blowing out to white.
            var c = (Color)SwingRoute.Tint;
            float glow = 0.8f + 0.2f * Mathf.Sin(_phase * 1.3f);
            // A property block tints this renderer without changing the shared material.
            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            _rend.GetPropertyBlock(_mpb);
            _mpb.SetColor("_Color", new Color(c.r, c.g, c.b, 1f));
            _mpb.SetColor("_EmissionColor", c * 0.45f * glow);
            _rend.SetPropertyBlock(_mpb);
            _was = true;
        }

        /// <summary>The route's point a given distance (U units) along it —
        /// clamped to the last waypoint.</summary>
        static Vector2 Along(float distU)
        {
            float left = distU;
            for (int i = 1; i < SwingRoute.Count; i++)
            {
                var a = SwingRoute.At(i - 1);
                var b = SwingRoute.At(i);
                float seg = Vector2.Distance(a, b);
                // The seg check skips zero-length segments, avoiding a divide by zero.
                if (seg >= left && seg > 0.001f) return Vector2.Lerp(a, b, left / seg);
                left -= seg;
            }
            // A route shorter than the requested distance returns its last waypoint.
            return SwingRoute.At(SwingRoute.Count - 1);
        }
    }
}
