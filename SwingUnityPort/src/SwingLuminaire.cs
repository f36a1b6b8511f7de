using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The angular shape of a streetlight: relative candela against the angle
    /// off the light's axis, linearly interpolated between the rows of a table.
    ///
    /// <see cref="Relative"/> gives the shape itself; <see cref="StreetLantern"/>
    /// bakes the same shape into a spot cookie scaled by
    /// <see cref="CookiePeakScale"/>.
    /// </summary>
    public static class SwingLuminaire
    {
        static readonly float[] Theta = { 0, 15, 30, 45, 55, 65, 72, 80, 85, 90 };

        static readonly float[] Rel =
        {
            1f, 1.06f, 1.19f, 1.25f, 1.19f, 1f, 0.72f, 0.34f, 0.10f, 0f,
        };

        static Cubemap _streetLantern;

        /// <summary>The brightest value in the table, the 45° ring; the spot
        /// cookie divides this out so its brightest texel is 1.</summary>
        public const float CookiePeakScale = 1.25f;


        /// <summary>
        /// Relative cd(θ) for θ in degrees off the axis: 1 on the axis, above 1
        /// out to 65°, peaking at 45°; 0 on and beyond 90.
        /// </summary>
        public static float Relative(float thetaDeg)
        {
            // Everything at or past 90° is dark, so the upward half of the cookie and of the
            // spherical mean is zero.
            if (thetaDeg >= 90f) return 0f;
            if (thetaDeg <= 0f) return Rel[0];

            for (var i = 1; i < Theta.Length; i++)
            {
                // Written as "not greater" so a θ that lands exactly on a table angle takes the
                // row ending there; e.g. 50° gives t = 0.5 between 45 and 55, so 1.22.
                if (!(thetaDeg > Theta[i]))
                {
                    var t = (thetaDeg - Theta[i - 1]) / (Theta[i] - Theta[i - 1]);
                    return Mathf.Lerp(Rel[i - 1], Rel[i], t);
                }
            }
            return 0f;
        }


        /// <summary>
        /// The light's angular distribution as a cubemap cookie, generated once
        /// and shared. The angle is measured off straight down, so the hot
        /// region faces -Y.
        /// </summary>
        public static Cubemap StreetLantern(int face = 64)
        {
            // Cached after the first call, so a later call with a different face size still gets
            // the first cubemap; HideAndDontSave keeps it across scene loads.
            if (_streetLantern) return _streetLantern;

            var cube = new Cubemap(face, TextureFormat.RGBA32, false)
            {
                name = "StreetLanternCookie",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave,
            };

            var pix = new Color[face * face];
            for (var f = 0; f < 6; f++)
            {
                for (var y = 0; y < face; y++)
                {
                    for (var x = 0; x < face; x++)
                    {
                        // (u,v) in [-1,1] across the face.
                        var u = (x + 0.5f) / face * 2f - 1f;
                        var v = (y + 0.5f) / face * 2f - 1f;

                        // The clamp keeps float drift in the dot product inside Acos's domain,
                        // since a result just above 1 would give NaN.
                        var theta = Mathf.Acos(Mathf.Clamp(
                            Vector3.Dot(FaceDirection((CubemapFace)f, u, v).normalized, Vector3.down),
                            -1f, 1f)) * Mathf.Rad2Deg;

                        // Dividing by the 45° peak of 1.25 puts that ring at 1, the axis at 0.8
                        // and 72° at 0.576; the clamp only guards rounding.
                        var w = Mathf.Clamp01(Relative(theta) / CookiePeakScale);
                        pix[y * face + x] = new Color(w, w, w, w);
                    }
                }

                cube.SetPixels(pix, (CubemapFace)f);
            }

            // Mipmaps are off and the texture stays readable, so the cookie keeps the exact
            // per-texel weights set above.
            cube.Apply(false, false);
            _streetLantern = cube;
            return cube;
        }


        /// <summary>
        /// Where a texel on the given cubemap face points.
        /// </summary>
        static Vector3 FaceDirection(CubemapFace face, float u, float v)
        {
            switch (face)
            {
                case CubemapFace.PositiveX: return new Vector3(1f, -v, -u);
                case CubemapFace.NegativeX: return new Vector3(-1f, -v, u);
                case CubemapFace.PositiveY: return new Vector3(u, 1f, v);
                case CubemapFace.NegativeY: return new Vector3(u, -1f, -v);
                case CubemapFace.PositiveZ: return new Vector3(u, -v, 1f);
                default: return new Vector3(-u, -v, -1f);
            }
        }


        /// <summary>Spherical mean of <see cref="Relative"/>: its sine-weighted
        /// average over 0..180 degrees.</summary>
        public static float SphericalMean(int steps = 512)
        {
            var sum = 0f;
            var den = 0f;

            for (var i = 0; i < steps; i++)
            {
                // Sampling at bin midpoints never evaluates exactly 0° or 180°; the sine weight
                // accounts for ring area shrinking towards the poles.
                var theta = (i + 0.5f) / steps * 180f;
                var weight = Mathf.Sin(theta * Mathf.Deg2Rad);
                sum += Relative(theta) * weight;
                den += weight;
            }

            // Guards against zero or negative steps, where the loop adds nothing and the result is
            // 0 instead of NaN.
            return sum / Mathf.Max(1e-6f, den);
        }
    }
}
