/*
 * Builds, once, a shared Standard material and two 8x8 point-filtered textures from Palette: one
 * holds each entry's colour, the other its metallic and smoothness. A tone's integer value is its
 * index into Palette and into the texture, so Palette order must follow the Tone values. Swatch
 * gives the UV at the centre of that texel; ColourOf reads Palette directly instead of sampling
 * the texture. Material and AlbedoMap both call Build, which returns early once both textures
 * exist.
 */
using System;
using UnityEngine;

namespace Swing.UnityPort
{
	/// <summary>
	/// The shared paint for everything the anatomy builds: an 8x8 palette texture with one
	/// texel per tone, and a matching map of metallic (red) and smoothness (alpha).
	/// Texels past the palette are magenta.
	/// </summary>
	public static class SwingAnatomyKit
	{
		private const int Side = 8;

		private static Texture2D _albedo;

		private static Texture2D _metal;

		private static Material _mat;

		/// <summary>
		/// The UV of the tone's texel, eight texels a row.
		/// </summary>
		public static Vector2 Swatch(Tone t)
		{
			int index = (int)t;
			// SetPixels fills left to right and then bottom to top, so index i sits at column i %
			// 8, row i / 8; e.g. index 10 gives (2.5/8, 1.5/8) = (0.3125, 0.1875). Nothing is
			// clamped, and with Clamp wrap any UV beyond 1 samples an edge texel.
			return new Vector2(((float)(index % 8) + 0.5f) / 8f, ((float)(index / 8) + 0.5f) / 8f);
		}

		/// <summary>
		/// The tone's colour, clamped to the palette.
		/// </summary>
		public static Color ColourOf(Tone t)
		{
			// Out-of-range tones take the nearest Palette entry here, whereas texels beyond the
			// palette hold the fallback entry.
			int index = Mathf.Clamp((int)t, 0, SwingAnatomyKit.Palette.Length - 1);
			return SwingAnatomyKit.Hex(SwingAnatomyKit.Palette[index].Item1);
		}

		public static Color Hex(int rgb)
		{
			// Reads bits 16–23 as red, 8–15 as green and 0–7 as blue; e.g. 0x336699 gives (0.2,
			// 0.4, 0.6). Alpha is always 1.
			return new Color((float)(rgb >> 16 & 255) / 255f, (float)(rgb >> 8 & 255) / 255f, (float)(rgb & 255) / 255f, 1f);
		}

		/// <summary>
		/// One Standard material for everything the port builds: the palette as albedo,
		/// metallic and gloss from the metal map, instancing on. Built once.
		/// </summary>
		public static Material Material
		{
			get
			{
				// A destroyed material compares equal to null in Unity, so in that case it is
				// built again.
				if (SwingAnatomyKit._mat != null)
				{
					return SwingAnatomyKit._mat;
				}
				SwingAnatomyKit.Build();
				SwingAnatomyKit._mat = new Material(Shader.Find("Standard"))
				{
					name = "Swing anatomy",
					color = Color.white,
					mainTexture = SwingAnatomyKit._albedo
				};
				// With _METALLICGLOSSMAP on, Standard reads metallic from the map's red channel
				// and smoothness from its alpha; a _GlossMapScale of 1 leaves the palette values
				// unchanged.
				SwingAnatomyKit._mat.SetTexture("_MetallicGlossMap", SwingAnatomyKit._metal);
				SwingAnatomyKit._mat.EnableKeyword("_METALLICGLOSSMAP");
				SwingAnatomyKit._mat.SetFloat("_GlossMapScale", 1f);
				SwingAnatomyKit._mat.SetFloat("_Metallic", 1f);
				SwingAnatomyKit._mat.SetFloat("_Glossiness", 1f);
				SwingAnatomyKit._mat.enableInstancing = true;
				return SwingAnatomyKit._mat;
			}
		}

		/// <summary>
		/// The palette texture itself, built on first use. It is shared, so it must not be
		/// destroyed by whoever uses it.
		/// </summary>
		public static Texture2D AlbedoMap
		{
			get
			{
				SwingAnatomyKit.Build();
				return SwingAnatomyKit._albedo;
			}
		}

		private static void Build()
		{
			if (SwingAnatomyKit._albedo != null && SwingAnatomyKit._metal != null)
			{
				return;
			}
			// The albedo is sRGB (last argument false), while the metal map is linear, so its
			// metallic and smoothness values are not gamma-converted.
			Texture2D albedo = new Texture2D(8, 8, TextureFormat.RGBA32, false, false)
			{
				name = "Swing anatomy palette"
			};
			// Point filtering stops neighbouring swatches from blending at texel edges.
			albedo.filterMode = FilterMode.Point;
			albedo.wrapMode = TextureWrapMode.Clamp;
			SwingAnatomyKit._albedo = albedo;
			Texture2D metal = new Texture2D(8, 8, TextureFormat.RGBA32, false, true)
			{
				name = "Swing anatomy metal"
			};
			metal.filterMode = FilterMode.Point;
			metal.wrapMode = TextureWrapMode.Clamp;
			SwingAnatomyKit._metal = metal;
			Color[] colours = new Color[64];
			Color[] gloss = new Color[64];
			for (int i = 0; i < 64; i++)
			{
				// Only the first 64 Palette entries fit; slots past the end get the fallback
				// colour with zero metallic and smoothness.
				ValueTuple<int, float, float> entry = (i < SwingAnatomyKit.Palette.Length) ? SwingAnatomyKit.Palette[i] : new ValueTuple<int, float, float>(16711935, 0f, 0f);
				colours[i] = SwingAnatomyKit.Hex(entry.Item1);
				// Metallic goes into red and smoothness into alpha, matching what the material
				// reads.
				gloss[i] = new Color(entry.Item2, 0f, 0f, entry.Item3);
			}
			SwingAnatomyKit._albedo.SetPixels(colours);
			// No mipmaps are generated, which also keeps swatches from mixing, and the textures
			// stay readable.
			SwingAnatomyKit._albedo.Apply(false, false);
			SwingAnatomyKit._metal.SetPixels(gloss);
			SwingAnatomyKit._metal.Apply(false, false);
		}

		/// <summary>
		/// Each entry is (0xRRGGBB colour, metallic, smoothness), indexed by the Tone's integer
		/// value.
		/// </summary>
		private static readonly ValueTuple<int, float, float>[] Palette = new ValueTuple<int, float, float>[]
		{
			new ValueTuple<int, float, float>(9410462, 0.85f, 0.45f),
			new ValueTuple<int, float, float>(3883077, 0.8f, 0.35f),
			new ValueTuple<int, float, float>(2895926, 0.3f, 0.4f),
			new ValueTuple<int, float, float>(11778495, 0.9f, 0.5f),
			new ValueTuple<int, float, float>(5593179, 0.7f, 0.25f),
			new ValueTuple<int, float, float>(13818076, 0.95f, 0.85f),
			new ValueTuple<int, float, float>(1053204, 0.1f, 0.25f),
			new ValueTuple<int, float, float>(1316118, 0f, 0.12f),
			new ValueTuple<int, float, float>(2369581, 0.05f, 0.3f),
			new ValueTuple<int, float, float>(1842979, 0.05f, 0.38f),
			new ValueTuple<int, float, float>(3817287, 0f, 0.08f),
			new ValueTuple<int, float, float>(2303789, 0f, 0.06f),
			new ValueTuple<int, float, float>(14205562, 0f, 0.1f),
			new ValueTuple<int, float, float>(4864560, 0f, 0.35f),
			new ValueTuple<int, float, float>(1974308, 0f, 0.04f),
			new ValueTuple<int, float, float>(12085562, 0.9f, 0.55f),
			new ValueTuple<int, float, float>(11901514, 0.9f, 0.55f),
			new ValueTuple<int, float, float>(11739164, 0f, 0.4f),
			new ValueTuple<int, float, float>(14201372, 0f, 0.4f),
			new ValueTuple<int, float, float>(2052019, 0f, 0.4f),
			new ValueTuple<int, float, float>(2787898, 0f, 0.4f),
			new ValueTuple<int, float, float>(789517, 0f, 0.4f),
			new ValueTuple<int, float, float>(3125386, 0f, 0.75f),
			new ValueTuple<int, float, float>(2759176, 0.1f, 0.85f),
			new ValueTuple<int, float, float>(1710876, 0f, 0.3f),
			new ValueTuple<int, float, float>(4876914, 0.2f, 0.9f),
			new ValueTuple<int, float, float>(2763822, 0f, 0.35f),
			new ValueTuple<int, float, float>(12593182, 0.1f, 0.45f),
			new ValueTuple<int, float, float>(7106674, 0.6f, 0.3f),
			new ValueTuple<int, float, float>(8010524, 0.3f, 0.15f),
			new ValueTuple<int, float, float>(5917242, 0.75f, 0.3f),
			new ValueTuple<int, float, float>(15919048, 0f, 0.6f),
			new ValueTuple<int, float, float>(924194, 0.1f, 0.7f),
			new ValueTuple<int, float, float>(16738842, 0f, 0.5f),
			new ValueTuple<int, float, float>(1052946, 0f, 0.2f),
			new ValueTuple<int, float, float>(1579290, 0f, 0.3f),
			new ValueTuple<int, float, float>(6982186, 0.4f, 0.45f),
			new ValueTuple<int, float, float>(2829616, 0.5f, 0.55f),
			new ValueTuple<int, float, float>(10164512, 0.3f, 0.6f),
			new ValueTuple<int, float, float>(7567744, 0.75f, 0.55f),
			new ValueTuple<int, float, float>(4079164, 0f, 0.05f),
			new ValueTuple<int, float, float>(2764082, 0f, 0.2f),
			new ValueTuple<int, float, float>(10467008, 0.1f, 0.92f),
			new ValueTuple<int, float, float>(9067058, 0f, 0.25f),
			new ValueTuple<int, float, float>(10123858, 0f, 0.15f),
			new ValueTuple<int, float, float>(14725152, 0.1f, 0.45f),
			new ValueTuple<int, float, float>(14706202, 0.1f, 0.45f),
			new ValueTuple<int, float, float>(2117824, 0.1f, 0.45f),
			new ValueTuple<int, float, float>(12591136, 0.1f, 0.45f),
			new ValueTuple<int, float, float>(15263970, 0.05f, 0.4f),
			new ValueTuple<int, float, float>(2783802, 0.05f, 0.4f),
			new ValueTuple<int, float, float>(921360, 0f, 0.15f),
			new ValueTuple<int, float, float>(5988454, 0.4f, 0.3f),
			new ValueTuple<int, float, float>(13142554, 0f, 0.9f),
			new ValueTuple<int, float, float>(14213280, 0f, 0.9f),
			// HullWhite, BrightBlue, ContBlue: painted steel, colours chosen.
			new ValueTuple<int, float, float>(15264223, 0.1f, 0.5f), new ValueTuple<int, float, float>(2019289, 0.1f, 0.45f), new ValueTuple<int, float, float>(2047866, 0.1f, 0.4f)
		};
	}
}
