using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The helicopter's shape in its own frame (metres, +Z forward, +X starboard): the cabin hull
    /// and tail boom as stations of rounded cross-sections, and the points the flight, damage,
    /// crew and anatomy code place things at. The numbers are this build's own proportions for a
    /// light utility helicopter; the code gives only the rotor's 5.15 m reach and the skid
    /// soles at -1.627.
    /// </summary>
    public static class SwingHeliShape
    {
        /// <summary>Rotor hub, on the mast above the cabin.</summary>
        public static readonly Vector3 Hub = new Vector3(0f, 1.62f, 0.35f);
        /// <summary>Tail rotor centre, on the starboard side of the fin.</summary>
        public static readonly Vector3 Fan = new Vector3(0.3f, 0.95f, -8.05f);
        /// <summary>The beacon on the fin's top.</summary>
        public static readonly Vector3 BeaconTop = new Vector3(0f, 1.7f, -8.3f);
        /// <summary>Starboard skid sole, fore and aft ends (the flight code mirrors x for port).</summary>
        public static readonly Vector3 SkidFore = new Vector3(1.12f, -1.627f, 1.75f);
        public static readonly Vector3 SkidAft = new Vector3(1.12f, -1.627f, -1.25f);
        /// <summary>The pilot's eye and hip, in the right front seat.</summary>
        public static readonly Vector3 Eye = new Vector3(0.45f, 0.42f, 2.75f);
        public static readonly Vector3 PilotHip = new Vector3(0.45f, -0.5f, 2.6f);
        /// <summary>The landing light under the nose.</summary>
        public static readonly Vector3 LandingAt = new Vector3(0f, -1.12f, 3.2f);
        /// <summary>The gunner's seat inside the starboard door.</summary>
        public static readonly Vector3 DoorSeat = new Vector3(0.78f, -0.62f, 0.95f);
        /// <summary>Searchlight mount: the pan joint under the nose and the tilt joint below it.</summary>
        public static readonly Vector3 SearchPan = new Vector3(0f, -1.15f, 3.35f);
        public static readonly Vector3 SearchTilt = new Vector3(0f, -0.18f, 0f);

        /// <summary>How a livery lays its second paint over the first.</summary>
        public enum Scheme { Stripe, TwoTone }

        /// <summary>One cross-section: centre height, reach above and below it, half width.</summary>
        public struct Sec
        {
            public float z, yc, hT, hB, w;
        }

        /// <summary>A body as stations from nose to tail; between stations it blends linearly.</summary>
        public sealed class Body
        {
            readonly Sec[] _st;

            public Body(params Sec[] stations) { _st = stations; }

            /// <summary>The section at z, held to the end stations outside the body.</summary>
            public Sec At(float z)
            {
                if (z >= _st[0].z) return _st[0];
                for (int i = 1; i < _st.Length; i++)
                {
                    if (z < _st[i].z) continue;
                    Sec a = _st[i - 1], b = _st[i];
                    float t = (a.z - z) / Mathf.Max(1e-5f, a.z - b.z);
                    return new Sec
                    {
                        z = z,
                        yc = Mathf.Lerp(a.yc, b.yc, t),
                        hT = Mathf.Lerp(a.hT, b.hT, t),
                        hB = Mathf.Lerp(a.hB, b.hB, t),
                        w = Mathf.Lerp(a.w, b.w, t)
                    };
                }
                return _st[_st.Length - 1];
            }
        }

        static Sec S(float z, float yc, float hT, float hB, float w) => new Sec { z = z, yc = yc, hT = hT, hB = hB, w = w };

        /// <summary>The cabin hull, nose at +4.3 to the boom joint at -2.8.</summary>
        public static readonly Body HullBody = new Body(
            S(4.30f, -0.30f, 0.25f, 0.45f, 0.25f),
            S(3.90f, -0.20f, 0.62f, 0.82f, 0.72f),
            S(3.20f, -0.12f, 0.90f, 0.98f, 0.96f),
            S(2.40f, -0.10f, 0.96f, 1.02f, 1.02f),
            S(0.80f, -0.10f, 0.98f, 1.03f, 1.04f),
            S(-0.60f, -0.08f, 0.96f, 1.00f, 1.02f),
            S(-1.70f, 0.00f, 0.90f, 0.86f, 0.96f),
            S(-2.40f, 0.18f, 0.70f, 0.55f, 0.70f),
            S(-2.80f, 0.30f, 0.52f, 0.38f, 0.50f));

        /// <summary>The tail boom, from the cabin's back to the fin.</summary>
        public static readonly Body BoomBody = new Body(
            S(-2.50f, 0.28f, 0.50f, 0.40f, 0.48f),
            S(-4.00f, 0.40f, 0.34f, 0.28f, 0.32f),
            S(-6.00f, 0.50f, 0.24f, 0.20f, 0.22f),
            S(-8.20f, 0.58f, 0.16f, 0.14f, 0.15f));

        /// <summary>
        /// A point of a section's outline moved in by inset: th runs from -π/2 at the keel to
        /// π/2 at the crown, on the starboard side when sb, else on port.
        /// </summary>
        public static Vector3 Pt(Sec s, float th, bool sb, float inset)
        {
            float h = (th >= 0f ? s.hT : s.hB) - inset;
            float w = Mathf.Max(0f, s.w - inset);
            float x = Mathf.Cos(th) * w;
            return new Vector3(sb ? x : -x, s.yc + Mathf.Sin(th) * Mathf.Max(0f, h), s.z);
        }

        /// <summary>The angle at which the inset outline stands at height a over the centre.</summary>
        public static float ThetaAt(Sec s, float a, float inset)
        {
            float h = Mathf.Max(1e-4f, (a >= 0f ? s.hT : s.hB) - inset);
            return Mathf.Asin(Mathf.Clamp(a / h, -1f, 1f));
        }

        /// <summary>A mesh under construction: vertices, uvs and triangles in 13 material slots.</summary>
        public sealed class Mb
        {
            public readonly List<Vector3> v = new List<Vector3>();
            public readonly List<Vector2> uv = new List<Vector2>();
            public readonly List<int>[] t = new List<int>[13];

            public Mb() { for (int i = 0; i < t.Length; i++) t[i] = new List<int>(); }

            public int Tris
            {
                get { int n = 0; for (int i = 0; i < t.Length; i++) n += t[i].Count / 3; return n; }
            }
        }

        /// <summary>
        /// The searchlight beam's hull: an open cone along +Z from the lens (radius 0.2) to 560 m
        /// out (radius 80), with the given number of sides; v along the length for the shader's
        /// fade.
        /// </summary>
        public static Mb BeamHull(int sides)
        {
            var b = new Mb();
            sides = Mathf.Max(3, sides);
            const float Near = 0.2f, Far = 80f, Length = 560f;
            for (int i = 0; i <= sides; i++)
            {
                float a = i * Mathf.PI * 2f / sides;
                float c = Mathf.Cos(a), s = Mathf.Sin(a);
                b.v.Add(new Vector3(c * Near, s * Near, 0f));
                b.v.Add(new Vector3(c * Far, s * Far, Length));
                b.uv.Add(new Vector2(i / (float)sides, 0f));
                b.uv.Add(new Vector2(i / (float)sides, 1f));
            }
            for (int i = 0; i < sides; i++)
            {
                int a0 = i * 2, a1 = a0 + 1, b0 = a0 + 2, b1 = a0 + 3;
                b.t[0].Add(a0); b.t[0].Add(a1); b.t[0].Add(b1);
                b.t[0].Add(a0); b.t[0].Add(b1); b.t[0].Add(b0);
            }
            return b;
        }
    }
}
