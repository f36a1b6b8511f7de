using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The park's life layer: turns the carousel, its horses, the fountain jet, the swan boats and
    /// the swings; lights the lanterns at dusk; and keeps the squirrels of the stout trees, a flock
    /// the animal register can hit. Written from its callers (the park builds it and fills it).
    /// Positions handed in are in metres; U turns them back into world units.
    /// </summary>
    public sealed class SwingParkLife : MonoBehaviour, SwingAnimals.IFlock
    {
        const float U = 6.76f;
        const int MostSquirrels = 24;       // squirrels alive at once (chosen)
        const float SquirrelR = 0.12f;      // a squirrel's body radius, metres

        public Transform carousel, horsesA, horsesB, jet, boatsA, boatsB;
        public readonly List<Transform> swings = new List<Transform>(3);
        public readonly List<Renderer> glows = new List<Renderer>(9);
        public readonly List<Vector3> glowAt = new List<Vector3>(9);
        public Renderer carouselBulbs;
        public Material fall;
        public Vector3 carouselAt, fountainAt;
        public Material birdMat;
        public Color lanternDay, lanternNight;
        internal readonly List<SwingCentralPark.PostSpot> posts = new List<SwingCentralPark.PostSpot>(8);
        /// <summary>Squirrel trees: x, z, trunk radius, crown top (world units).</summary>
        public readonly List<Vector4> homes = new List<Vector4>(32);

        struct Squirrel
        {
            public int home;
            public Transform body;
            public Vector3 at;          // metres
            public float angle, speed, until;
            public bool alive, up;
        }

        readonly List<Squirrel> _sq = new List<Squirrel>(MostSquirrels);
        Vector3 _jetBase;
        float _clock;
        bool _lit;
        bool _started;

        void Start()
        {
            if (jet != null) _jetBase = jet.localScale;
            int n = Mathf.Min(homes.Count, MostSquirrels);
            for (int i = 0; i < n; i++)
            {
                var h = homes[i];
                var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                go.name = "ParkSquirrel";
                var col = go.GetComponent<Collider>();
                if (col != null) Destroy(col);
                go.transform.SetParent(transform, false);
                go.transform.localScale = Vector3.one * SquirrelR * 2f * U;
                if (birdMat != null) go.GetComponent<Renderer>().sharedMaterial = birdMat;
                var s = new Squirrel { home = i, body = go.transform, alive = true, angle = i * 2.4f, speed = 0.6f };
                s.at = new Vector3(h.x / U, 0f, h.y / U) + new Vector3(Mathf.Cos(s.angle), 0f, Mathf.Sin(s.angle)) * (h.z / U + 0.6f);
                _sq.Add(s);
            }
            SwingAnimals.Flock(this);
            _started = true;
        }

        void OnDestroy() { if (_started) SwingAnimals.Unflock(this); }

        void Update()
        {
            float dt = Time.deltaTime;
            _clock += dt;
            // The carousel turns one way and its two horse rings bob in turn; the boats drift round.
            if (carousel != null) carousel.Rotate(0f, 24f * dt, 0f, Space.Self);
            float bob = Mathf.Sin(_clock * 2.2f) * 0.25f;
            if (horsesA != null) horsesA.localPosition = new Vector3(horsesA.localPosition.x, bob, horsesA.localPosition.z);
            if (horsesB != null) horsesB.localPosition = new Vector3(horsesB.localPosition.x, -bob, horsesB.localPosition.z);
            if (jet != null) jet.localScale = new Vector3(_jetBase.x, _jetBase.y * (0.9f + 0.1f * Mathf.Sin(_clock * 5f)), _jetBase.z);
            if (boatsA != null) boatsA.Rotate(0f, 3f * dt, 0f, Space.World);
            if (boatsB != null) boatsB.Rotate(0f, -2.5f * dt, 0f, Space.World);
            for (int i = 0; i < swings.Count; i++)
                if (swings[i] != null) swings[i].localRotation = Quaternion.Euler(Mathf.Sin(_clock * 1.6f + i * 1.3f) * 22f, 0f, 0f);

            // Lanterns and the carousel's bulbs come on when the sun is low.
            bool night = SwingSky.SunDir.y < 0.05f;
            if (night != _lit)
            {
                _lit = night;
                Color c = night ? lanternNight : lanternDay;
                foreach (var r in glows) if (r != null && r.sharedMaterial != null) r.sharedMaterial.color = c;
                if (carouselBulbs != null) carouselBulbs.enabled = night;
            }

            // Squirrels run round their trunks, dart up and come back down.
            for (int i = 0; i < _sq.Count; i++)
            {
                var s = _sq[i];
                if (!s.alive || s.body == null) continue;
                var h = homes[s.home];
                float r = h.z / U + 0.6f;
                s.angle += s.speed * dt / Mathf.Max(0.2f, r);
                if (_clock > s.until)
                {
                    s.up = !s.up && Random.value < 0.4f;
                    s.speed = Random.Range(0.3f, 2.5f) * (Random.value < 0.5f ? -1f : 1f);
                    s.until = _clock + Random.Range(1.5f, 5f);
                }
                float y = s.up ? Mathf.Min(h.w / U, 2f + (s.until - _clock)) : 0f;
                s.at = new Vector3(h.x / U + Mathf.Cos(s.angle) * r, Mathf.Max(0f, y), h.y / U + Mathf.Sin(s.angle) * r);
                s.body.position = s.at * U;
                _sq[i] = s;
            }
        }

        // ---- the flock -------------------------------------------------------------------------------

        public int Count => _sq.Count;
        public bool Live(int i) => i >= 0 && i < _sq.Count && _sq[i].alive;
        public Vector3 At(int i) => _sq[i].at;
        public float Radius(int i) => SquirrelR;

        public void Take(int i, SwingAnimals.Hit h)
        {
            if (!Live(i)) return;
            var s = _sq[i];
            if (h.lethal || h.kind == SwingAnimals.HitKind.Gone || h.kind == SwingAnimals.HitKind.Burn)
            {
                s.alive = false;
                if (s.body != null) Destroy(s.body.gameObject);
                s.body = null;
            }
            else
            {
                // A harmless blow sends it bolting round the other way.
                s.speed = -Mathf.Sign(s.speed == 0f ? 1f : s.speed) * 3f;
                s.until = _clock + 2f;
                s.up = true;
            }
            _sq[i] = s;
        }
    }
}
