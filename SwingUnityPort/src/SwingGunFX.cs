using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// What a shot leaves in the air: the muzzle flash's light, the spent case thrown out of the
    /// side of the gun, and the glowing slug a round is drawn as in flight.
    /// </summary>
    public static class SwingGunFX
    {
        /// <summary>Cases kept at once; the oldest is thrown again.</summary>
        private const int MostCases = 24;
        private const float FlashSeconds = 0.06f;
        private const float CaseSeconds = 3f;

        private sealed class Flash
        {
            public Light light;
            public float until, peak;
        }

        private sealed class Case
        {
            public GameObject go;
            public float until;
        }

        private static readonly List<Flash> _flashes = new List<Flash>(4);
        private static readonly List<Case> _cases = new List<Case>(MostCases);
        private static int _nextCase;
        private static Material _slugMat, _caseMat;
        private static Runner _runner;

        /// <summary>
        /// One shot from a gun at a muzzle (metres) along a direction, the shooter moving at a
        /// velocity: a flash of light that rides with the owner, and a case (none for a dart).
        /// </summary>
        public static void Shot(SwingGunner.Weapon w, SwingGunProp prop, Vector3 muzzle, Vector3 dir, Vector3 vel, Transform owner)
        {
            if (dir.sqrMagnitude < 1e-8f) dir = Vector3.forward;
            dir.Normalize();
            Ensure();
            float peak = w == SwingGunner.Weapon.Shotgun ? 6f : w == SwingGunner.Weapon.Sniper ? 5f : w == SwingGunner.Weapon.Dart ? 0f : 3f;
            if (peak > 0f)
            {
                Flash f = FreeFlash();
                f.light.transform.SetParent(owner, true);
                f.light.transform.position = muzzle + dir * 0.08f;
                f.light.intensity = f.peak = peak;
                f.light.enabled = true;
                f.until = Time.time + FlashSeconds;
            }
            if (w == SwingGunner.Weapon.Dart) return;
            // The case leaves the ejection port, a hand back from the muzzle, out to the right.
            Vector3 right = Vector3.Cross(Vector3.up, dir);
            if (right.sqrMagnitude < 1e-6f) right = Vector3.right;
            right.Normalize();
            Vector3 port = prop != null && prop.root != null ? prop.RearGripWorld + dir * 0.08f + Vector3.up * 0.05f : muzzle - dir * 0.35f;
            Case c = NextCase();
            c.go.transform.SetPositionAndRotation(port, Quaternion.LookRotation(right));
            c.go.transform.localScale = w == SwingGunner.Weapon.Shotgun ? new Vector3(0.02f, 0.02f, 0.06f) : new Vector3(0.01f, 0.01f, 0.03f);
            c.go.SetActive(true);
            var rb = c.go.GetComponent<Rigidbody>();
            rb.linearVelocity = vel + right * Random.Range(1.6f, 2.6f) + Vector3.up * Random.Range(1.2f, 2f) - dir * 0.4f;
            rb.angularVelocity = Random.insideUnitSphere * 20f;
            c.until = Time.time + CaseSeconds;
        }

        /// <summary>A new slug: a small glowing capsule along its own y, hidden until it flies.</summary>
        public static Transform Slug()
        {
            Ensure();
            var go = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            go.name = "SwingSlug";
            var col = go.GetComponent<Collider>();
            if (col != null) Object.Destroy(col);
            go.GetComponent<MeshRenderer>().sharedMaterial = _slugMat;
            go.SetActive(false);
            return go.transform;
        }

        /// <summary>Size a slug for the weapon that fired it: a long streak for the sniper, pellets for the shotgun, none for a dart.</summary>
        public static void SlugFor(Transform slug, SwingGunner.Weapon w)
        {
            if (slug == null) return;
            slug.localScale = w switch
            {
                SwingGunner.Weapon.Sniper => new Vector3(0.025f, 0.09f, 0.025f),
                SwingGunner.Weapon.Shotgun => new Vector3(0.015f, 0.025f, 0.015f),
                SwingGunner.Weapon.Pistol => new Vector3(0.018f, 0.035f, 0.018f),
                SwingGunner.Weapon.Dart => Vector3.zero,
                _ => new Vector3(0.02f, 0.045f, 0.02f),
            };
        }

        /// <summary>Put a slug where its round is, turned along its flight.</summary>
        public static void Fly(Transform slug, Vector3 pos, Vector3 vel)
        {
            if (slug == null) return;
            if (!slug.gameObject.activeSelf) slug.gameObject.SetActive(true);
            Quaternion r = vel.sqrMagnitude > 1e-6f ? Quaternion.FromToRotation(Vector3.up, vel) : slug.rotation;
            slug.SetPositionAndRotation(pos, r);
        }

        private static void Ensure()
        {
            if (_runner != null) return;
            var go = new GameObject("~SwingGunFX") { hideFlags = HideFlags.HideInInspector };
            Object.DontDestroyOnLoad(go);
            _runner = go.AddComponent<Runner>();
            _slugMat = new Material(Shader.Find("Unlit/Color")) { color = new Color(1f, 0.85f, 0.45f) };
            _caseMat = new Material(Shader.Find("Standard")) { color = new Color(0.78f, 0.6f, 0.25f) };
        }

        private static Flash FreeFlash()
        {
            // A flash whose owner was destroyed went with it.
            _flashes.RemoveAll(f => f.light == null);
            for (int i = 0; i < _flashes.Count; i++)
                if (_flashes[i].light != null && !_flashes[i].light.enabled) return _flashes[i];
            var go = new GameObject("SwingMuzzleFlash");
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.range = 6f;
            l.color = new Color(1f, 0.78f, 0.45f);
            l.shadows = LightShadows.None;
            var f = new Flash { light = l };
            _flashes.Add(f);
            return f;
        }

        private static Case NextCase()
        {
            if (_cases.Count < MostCases)
            {
                var go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                go.name = "SwingCase";
                go.GetComponent<MeshRenderer>().sharedMaterial = _caseMat;
                Object.DontDestroyOnLoad(go);
                var rb = go.AddComponent<Rigidbody>();
                rb.mass = 0.01f;
                var c = new Case { go = go };
                _cases.Add(c);
                return c;
            }
            Case old = _cases[_nextCase];
            _nextCase = (_nextCase + 1) % MostCases;
            return old;
        }

        /// <summary>Fades the flashes and puts away the cases that have lain long enough.</summary>
        private sealed class Runner : MonoBehaviour
        {
            private void Update()
            {
                float now = Time.time;
                for (int i = 0; i < _flashes.Count; i++)
                {
                    Flash f = _flashes[i];
                    if (f.light == null || !f.light.enabled) continue;
                    float left = (f.until - now) / FlashSeconds;
                    if (left <= 0f) { f.light.enabled = false; f.light.transform.SetParent(null, true); }
                    else f.light.intensity = f.peak * left;
                }
                for (int i = 0; i < _cases.Count; i++)
                    if (_cases[i].go != null && _cases[i].go.activeSelf && now > _cases[i].until) _cases[i].go.SetActive(false);
            }
        }
    }
}
