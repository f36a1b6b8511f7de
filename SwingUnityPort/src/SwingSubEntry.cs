using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    // The sub's boarding hatch. Using it takes the sub, or boards it when the
    // pilot is already aboard; the hatch bounds come from the sub itself.
    public sealed class SwingSubHatch : MonoBehaviour, ISwingInteractable
    {
        internal SwingSub sub;

        public bool CanInteract => sub != null && sub.CanBoardNow();
        public string InteractVerb => sub != null && sub.PilotAboardNow ? "BOARD THE SUB" : "TAKE THE SUB";
        public float InteractReach => 3.2f;
        public Transform InteractRoot => transform;
        public Bounds InteractBounds => sub != null ? sub.HatchBounds() : new Bounds(transform.position, Vector3.one);
        // Only the sail and the hatch parts are outlined; they are collected
        // once and reused on every later call.
        private readonly List<Renderer> _outline = new List<Renderer>(4);

        public void InteractRenderers(List<Renderer> into)
        {
            // An empty list means not yet collected; if none of the named parts exist, the search
            // runs again on every call.
            if (_outline.Count == 0)
                foreach (var r in GetComponentsInChildren<Renderer>(true))
                    if (r.name == "Sail" || r.name == "Hatch lid" || r.name == "Hatch coaming")
                        _outline.Add(r);
            into.AddRange(_outline);
        }
        public void Interact()
        {
            if (sub != null) sub.BoardFromHatch();
        }
        private void OnEnable() { SwingInteract.Register(this); }
        private void OnDisable() { SwingInteract.Unregister(this); }
    }

    // A missile fired from the sub. It rises through the water, breaks the
    // surface with a splash, then homes on its target, accelerating up to its
    // top speed. It goes off on hitting a collider that is not part of the
    // shooter, on coming close to the target, on diving back into the sea, or
    // when its lifetime runs out.
    public sealed class SwingSubMissile : MonoBehaviour
    {
        const float U = 6.76f, Top = 280f,
                    Accel = 100f, Turn = 2.6f, Near = 7f, Life = 14f;
        /// <summary>
        /// Hits against layers 2, 5, 6 and 30 are ignored by the path test.
        /// </summary>
        static readonly int Env = ~((1 << 2) | (1 << 5) | (1 << 6) | (1 << 30));
        static readonly RaycastHit[] _hit = new RaycastHit[8];
        Func<Vector3> _target;
        Action<Vector3> _landed;       // called with the strike point
        Transform _from;
        bool _his, _out, _off;         // out: past the surface
        Vector3 _pos, _vel;
        float _age;
        TrailRenderer _trail;
        Light _glow;
        MeshRenderer _body;

        public static void Launch(Vector3 at, Func<Vector3> target, Transform from, bool his, Action<Vector3> landed)
        {
            // Without a target there is nothing to home on, so nothing is launched.
            if (target == null) return;
            SwingAircraft.MissileLook(out var mesh, out var metal, out var line);
            var go = new GameObject("Sub missile~nomerge");
            var m = go.AddComponent<SwingSubMissile>();
            m._target = target;
            m._landed = landed;
            m._from = from;
            m._his = his;
            m._pos = at;
            m._vel = Vector3.up * 16f;
            var f = go.AddComponent<MeshFilter>();
            f.sharedMesh = mesh;
            m._body = go.AddComponent<MeshRenderer>();
            m._body.sharedMaterial = metal;
            var tr = go.AddComponent<TrailRenderer>();
            tr.time = 3f;
            tr.minVertexDistance = 0.6f;
            tr.widthCurve = new AnimationCurve(new Keyframe(0, 0.5f), new Keyframe(1, 2.8f));
            var g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(new Color(1, 0.88f, 0.68f), 0), new GradientColorKey(new Color(0.86f, 0.88f, 0.9f), 0.06f),
                        new GradientColorKey(new Color(0.62f, 0.64f, 0.66f), 1) },
                new[] { new GradientAlphaKey(0.9f, 0), new GradientAlphaKey(0.55f, 0.25f), new GradientAlphaKey(0, 1) });
            tr.colorGradient = g;
            tr.sharedMaterial = line;
            tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            m._trail = tr;
            m._glow = go.AddComponent<Light>();
            m._glow.type = LightType.Point;
            m._glow.range = 18f;
            m._glow.color = new Color(1, 0.62f, 0.28f);
            m._glow.intensity = 0;
            m._glow.shadows = LightShadows.None;
            go.transform.SetPositionAndRotation(at, Quaternion.LookRotation(Vector3.up, Vector3.forward));
            SwingReplay.Adopt(go);
            SwingSfx.Sea("sub_blow", at, 1f, 30f);
        }

        void Update()
        {
            if (_off) return;
            float dt = Time.deltaTime;
            if (dt <= 0) return;
            // The surface test sits this fixed offset below the ocean height; the same offset is
            // used for the dive-back test so both agree on where the water is.
            float wy = -2.0710058f + SwingOcean.HeightAt(_pos.x, _pos.z);
            if (!_out)
            {
                _vel += Vector3.up * 22f * dt;              // accelerating up through the water
                _pos += _vel * dt;
                transform.position = _pos;                  // still under the surface: no hit test yet
                if (_pos.y < wy + 0.3f) return;
                _out = true;
                // Age restarts at the breach, so the lifetime and the steering delay both count
                // from the surface, not from launch.
                _age = 0;
                SwingBoats.Splash(new Vector3(_pos.x, wy, _pos.z), Vector3.up * 14f, 3.6f);
                SwingSfx.Sea("missile_launch", _pos, 1f, 45f);
                // Leaving the water at no less than 48 upward keeps a slow breach from stalling; a
                // faster rise keeps its own speed.
                _vel = Vector3.up * Mathf.Max(48f, _vel.y);
                return;
            }
            _age += dt;
            Vector3 dir = _vel.normalized;
            Vector3 to = _target() - _pos;
            float dist = to.magnitude;
            // Speed grows by Accel per second up to Top: from 48, after one second it is 148, and
            // it reaches 280 after 2.32 s.
            float sp = Mathf.Min(_vel.magnitude + Accel * dt, Top);
            // For the first 0.35 s after breaching it flies straight up before turning, and the
            // sea check below is held off for the same span so the fresh breach does not count as
            // a dive.
            if (_age > 0.35f && dist > 0.1f)
                dir = Vector3.RotateTowards(dir, to / dist, Turn * dt, 0);
            _vel = dir * sp;
            _glow.intensity = 3f + UnityEngine.Random.value * 2f;
            SwingReplay.NoteLight(_glow);
            Vector3 next = _pos + _vel * dt;
            // The hit test runs before the proximity and sea tests, so a collider in the path wins
            // over both.
            if (Struck(_pos, next, out var struck))
                { Off(struck, false); return; }
            // The proximity radius widens to one frame's travel at high speed (280 at a 1/30 s
            // frame is about 9.3, above Near), so a fast missile cannot step past the target
            // between frames.
            if (dist < Mathf.Max(Near, sp * dt))
                { Off(_pos + (dist > 0.1f ? to : Vector3.zero), false); return; }
            float ny = -2.0710058f + SwingOcean.HeightAt(next.x, next.z);
            if (_age > 0.35f && next.y < ny)
                { Off(new Vector3(next.x, ny, next.z), true); return; }
            if (_age > Life) { Off(_pos, false); return; }
            _pos = next;
            // Flying almost straight up or down, the up hint switches to forward so the look
            // rotation stays defined.
            transform.SetPositionAndRotation(_pos, Quaternion.LookRotation(dir, Mathf.Abs(dir.y) > 0.98f ? Vector3.forward : Vector3.up));
        }

        // The nearest collider the path runs through that is not the shooter's
        // own parts (the launch point is inside the launching sub's hull).
        bool Struck(Vector3 a, Vector3 b, out Vector3 at)
        {
            at = b;
            Vector3 ray = b - a;
            float len = ray.magnitude;
            // A path this short cannot be cast, so a frame with almost no movement reports no hit.
            if (len < 1e-4f) return false;
            int n = Physics.RaycastNonAlloc(a, ray / len, _hit, len, Env, QueryTriggerInteraction.Ignore);
            float near = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                var h = _hit[i].collider;
                // Hits arrive unordered; keep only the nearest one that is not skipped.
                if (h == null || _hit[i].distance >= near) continue;
                if (_from != null && h.transform.IsChildOf(_from)) continue;
                near = _hit[i].distance;
                at = _hit[i].point;
            }
            return near < float.MaxValue;
        }

        void Off(Vector3 at, bool sea)
        {
            // Set first so Update stops at once and Off runs only one time.
            _off = true;
            SwingReplay.Ghost(gameObject);                   // the visible body and the lamp go now, the record stays
            _body.enabled = false;
            _glow.enabled = false;
            _trail.emitting = false;
            SwingAircraft.MissileOff(at, sea, _his);
            // A throwing callback is logged rather than propagated, so the destroy below still
            // runs.
            if (_landed != null) { try { _landed(at); } catch (Exception e) { Debug.LogException(e); } }
            // Kept alive a few seconds so the trail can fade out after emitting stops.
            Destroy(gameObject, 3f);
        }
    }
}
