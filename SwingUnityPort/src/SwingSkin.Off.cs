using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Settles the gore into the skin.
    ///
    /// The wounds are kept in the part's local space and handed to the shader in world
    /// space, so they stay on the part as it moves.
    /// </summary>
    public sealed class SwingSkinOff : MonoBehaviour
    {
        public List<Vector4> wounds;
        public SwingAnatomyFrame frame;

        private Renderer _r;
        private MaterialPropertyBlock _mpb;
        /// <summary>
        /// Shared by every instance; safe only because each Push fills and hands it over within one
        /// call. More than 24 wounds are never sent, though _WoundCount still reports the full
        /// count.
        /// </summary>
        private static readonly Vector4[] _buffer = new Vector4[24];
        private static readonly List<SwingSkinOff> _every = new List<SwingSkinOff>();

        /// <summary>
        /// The registry is kept in step with enablement, so PushEvery reaches only enabled parts.
        /// </summary>
        private void OnEnable() { _every.Add(this); }

        private void OnDisable() { _every.Remove(this); }

        public static void PushEvery()
        {
            // Null check covers parts destroyed without OnDisable having removed them.
            for (int i = 0; i < _every.Count; i++)
                if (_every[i] != null) _every[i].Push();
        }

        private void LateUpdate() { Push(); }

        private void Push()
        {
            if (_r == null) _r = GetComponent<Renderer>();
            // A part with no wounds keeps whatever its property block already holds; nothing is
            // cleared.
            if (_r == null || wounds == null || wounds.Count == 0) return;
            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            // Reads the existing block first so properties set elsewhere on this renderer survive
            // the overwrite.
            _r.GetPropertyBlock(_mpb);
            for (int i = 0; i < _buffer.Length; i++)
            {
                // Unused slots are zeroed so stale wounds from another part never leak through the
                // shared buffer.
                if (i >= wounds.Count) { _buffer[i] = Vector4.zero; continue; }
                Vector4 w = wounds[i];
                // Only xyz is transformed as a point; w passes through unchanged.
                Vector3 p = transform.TransformPoint(new Vector3(w.x, w.y, w.z));
                _buffer[i] = new Vector4(p.x, p.y, p.z, w.w);
            }
            _mpb.SetVectorArray("_Wounds", _buffer);
            _mpb.SetFloat("_WoundCount", wounds.Count);
            // The frame is pushed only at gore style 4 and above; below that the shader keeps its
            // last frame values.
            if (SwingBreakable.GoreStyle >= 4) frame.Set(_mpb, transform);
            _r.SetPropertyBlock(_mpb);
        }
    }

    /// <summary>
    /// The oriented frame of a body part for the shader: which of its local axes runs
    /// up the part, which runs forward, which runs across, and which way each points.
    /// </summary>
    public struct SwingAnatomyFrame
    {
        public int kind;      // 0 means no frame

        public float bone;    // where along the bone to put the socket's centre

        public Vector3 centre;// `localBounds.center`

        public Vector3 ext;   // `localBounds.extents`

        public int u, f, sd;  // which axis is up the part, forward the part, across it

        public float us, fs;  // and whether each one runs with the direction it was read against

        public static SwingAnatomyFrame Of(SwingCharacterRegion region, Transform t,
                                           Bounds mb, Transform body)
        {
            // The box values stay in the part's local space; Set turns them into world terms every
            // push.
            SwingAnatomyFrame f = new SwingAnatomyFrame { centre = mb.center, ext = mb.extents };
            switch (region)
            {
                case SwingCharacterRegion.Thigh: f.kind = 1; f.bone = 0.22f; break;
                case SwingCharacterRegion.Shin: f.kind = 1; f.bone = 0.20f; break;
                case SwingCharacterRegion.UpperArm: f.kind = 1; f.bone = 0.20f; break;
                case SwingCharacterRegion.Forearm: f.kind = 1; f.bone = 0.18f; break;
                case SwingCharacterRegion.Chest: f.kind = 2; break;
                case SwingCharacterRegion.Waist: f.kind = 3; break;
                case SwingCharacterRegion.Pelvis: f.kind = 4; break;
                case SwingCharacterRegion.Head: f.kind = 5; break;
                case SwingCharacterRegion.Neck: f.kind = 6; break;
                case SwingCharacterRegion.Hand: case SwingCharacterRegion.Foot:
                    f.kind = 8; f.bone = 0.22f; break;
                // Any region not listed gets kind 7, so kind 0 never comes from Of.
                default: f.kind = 7; break;
            }
            // World size of the part.
            Vector3 size = Vector3.Scale(mb.size, new Vector3(
                Mathf.Abs(t.lossyScale.x), Mathf.Abs(t.lossyScale.y), Mathf.Abs(t.lossyScale.z)));
            // Limbs take their longest axis as up the part; the rest take the axis
            // nearest the body's up.
            Vector3 rest = body != null ? body.up : Vector3.up;
            Vector3 fwd = body != null ? body.forward : Vector3.forward;
            bool limb = f.kind == 1 || f.kind == 8;
            // Ties go to the lower axis: a cube-sized limb picks x, then y.
            f.u = limb ? (size.x >= size.y && size.x >= size.z ? 0
                        : size.y >= size.z ? 1 : 2) : Best(t, rest, -1);
            f.us = Mathf.Sign(Vector3.Dot(t.TransformDirection(Axis(f.u)), rest));
            // Sign returns zero only for an exactly perpendicular axis; forcing 1 keeps the shader
            // direction non-zero.
            if (f.us == 0f) f.us = 1f;
            // Forward is chosen among the two axes left after up, so u and f always differ.
            f.f = Best(t, fwd, f.u);
            f.fs = Mathf.Sign(Vector3.Dot(t.TransformDirection(Axis(f.f)), fwd));
            if (f.fs == 0f) f.fs = 1f;
            // Axes are 0, 1 and 2, so the side axis is whatever remains: u 1 and f 2 give sd 0.
            f.sd = 3 - f.u - f.f;
            return f;
        }

        private static int Best(Transform t, Vector3 dir, int not)
        {
            // Starting below zero means the first allowed axis always wins over an all-zero dot
            // product.
            int best = 0; float bd = -1f;
            for (int i = 0; i < 3; i++)
            {
                if (i == not) continue;
                float d = Mathf.Abs(Vector3.Dot(t.TransformDirection(Axis(i)), dir));
                if (d > bd) { bd = d; best = i; }
            }
            return best;
        }

        private static Vector3 Axis(int i)
        {
            // 0 is x, 1 is y, anything else is z.
            return i == 1 ? Vector3.up : i == 0 ? Vector3.right : Vector3.forward;
        }

        /// <summary>
        /// The shortest world half-extent of the part's oriented box.
        /// </summary>
        public float SmallestHalf(Transform t)
        {
            // Returns 1 both for no frame and for no transform, so callers always get a usable
            // positive size.
            if (kind == 0) return 1f;
            if (t == null) return 1f;
            // Extents are scaled by the full transform, so rotation and non-uniform scale are
            // included.
            float m = t.TransformVector(Axis(u) * ext[u]).magnitude;
            float a = t.TransformVector(Axis(f) * ext[f]).magnitude;
            float b = t.TransformVector(Axis(sd) * ext[sd]).magnitude;
            return Mathf.Min(m, Mathf.Min(a, b));
        }

        public void Set(MaterialPropertyBlock mpb, Transform t)
        {
            if (t == null) return;
            if (kind == 0)
            {
                // Kind 0 is signalled by zeroing _PartH; the other frame vectors are left as they
                // were.
                mpb.SetVector("_PartH", Vector4.zero);
                return;
            }
            Vector3 c = t.TransformPoint(centre);
            Vector3 du = t.TransformVector(Axis(u) * ext[u]);
            Vector3 df = t.TransformVector(Axis(f) * ext[f]);
            Vector3 ds = t.TransformVector(Axis(sd) * ext[sd]);
            float hu = du.magnitude, hf = df.magnitude, hs = ds.magnitude;
            // Near-zero extents fall back to fixed world axes so the shader never gets a zero or
            // NaN direction.
            du = hu > 1e-5f ? du / hu * us : Vector3.up;
            df = hf > 1e-5f ? df / hf * fs : Vector3.forward;
            // The side axis carries no sign of its own; only up and forward are flipped.
            ds = hs > 1e-5f ? ds / hs : Vector3.right;
            // _PartH carries the world half-length along each axis and the kind;
            // _PartC carries the centre and `bone'.
            mpb.SetVector("_PartC", new Vector4(c.x, c.y, c.z, bone));
            mpb.SetVector("_PartU", du);
            mpb.SetVector("_PartF", df);
            mpb.SetVector("_PartS", ds);
            mpb.SetVector("_PartH", new Vector4(hu, hf, hs, kind));
        }
    }
}
