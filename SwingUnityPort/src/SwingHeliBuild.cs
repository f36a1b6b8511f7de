/*
 * Builds and caches the shared materials, procedural textures and meshes that helicopters are
 * assembled from. Materials() creates every shared material and texture on its first call, and the
 * public accessors and SearchlightLook call it before returning anything. Get turns a shape
 * builder into a Mesh with one submesh per non-empty slot and caches it by key. Lit, Flare and
 * PaintOf cache lamp and paint materials so that equal requests share one material. Air later
 * drives the flare, panel and beam materials from weather levels, and does nothing until
 * Materials() has run.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
	/// <summary>Materials and part meshes for gameplay helicopters. Part meshes are cached
	/// by key; colliders bake once per distinct mesh.</summary>
	public static partial class SwingHeliBuild
	{
		/// <summary>
		/// Keyed by part name; an entry whose mesh has been destroyed is rebuilt by Get rather than
		/// returned.
		/// </summary>
		static readonly Dictionary<string, Part> _parts = new Dictionary<string, Part>(48);
		/// <summary>
		/// Holds only the preset liveries; custom paint is never stored here.
		/// </summary>
		static readonly Dictionary<SwingHeli.Livery, Paint> _paints = new Dictionary<SwingHeli.Livery, Paint>(4);
		/// <summary>
		/// Keyed by the colour after boost with alpha forced to 1, so any colour and boost pair
		/// with the same product shares one material.
		/// </summary>
		static readonly Dictionary<Color, Material> _lit = new Dictionary<Color, Material>(8);
		/// <summary>
		/// Key packs the flare colour in RGB and the bulb size in alpha.
		/// </summary>
		static readonly Dictionary<Color, Material> _flares = new Dictionary<Color, Material>(8);
		/// <summary>
		/// All of these are created together in Materials(); a non-null _glass is the sign that the
		/// whole set exists.
		/// </summary>
		static Material _glass, _trim, _metal, _exhaust, _inside, _seat, _suit, _helmet, _visor,
			_blade, _disc, _fanDisc, _beam, _glare, _panel, _barOff;
		static Texture2D _cookie;
		/// <summary>
		/// True only when the Swing/HeliBeam shader was found; Air sets beam parameters only then,
		/// because the fallback additive material is not given them.
		/// </summary>
		static bool _beamIsShaped;
		static Mesh _flareMesh;
		static readonly HashSet<int> _baked = new HashSet<int>();
		/// <summary>
		/// Both start at -1 so the first Air call differs by more than its 0.004 threshold for any
		/// level from 0 upward and re-drives everything.
		/// </summary>
		static float _nightWas = -1f;
		static float _airWas = -1f;
		/// <summary>
		/// Running totals that Get adds to for each mesh it builds.
		/// </summary>
		static int _madeMeshes, _madeTris;

		/// Lamp glow level, stepped by Air from the night level.
		public static float Glow { get; private set; } = 1f;
		/// <summary>
		/// Scales the beam's _Glow, but it is read only when Air re-drives the beam, so a change
		/// shows after the next weather or night change.
		/// </summary>
		public static float BeamGlow = 0.2f;

		public static Material DiscMaterial { get { Materials(); return _disc; } }
		public static Material BarOff { get { Materials(); return _barOff; } }
		internal static Material CrewHelmet { get { Materials(); return _helmet; } }
		internal static Material CrewVisor { get { Materials(); return _visor; } }

		internal const float FarScreen = 0.035f;
		const float CookieFill = 0.88f;

		/// Unlit lamp material, shared per boosted colour.
		public static Material Lit(Color c, float boost)
		{
			// Boost is applied before the lookup. Example: colour (1, 0.5, 0, 0.3) with boost 2
			// becomes key (2, 1, 0, 1).
			c *= boost;
			c.a = 1f;
			// The null test also catches a cached material that Unity has destroyed, which is then
			// replaced.
			if (_lit.TryGetValue(c, out var m) && m != null) return m;
			m = new Material(Shader.Find("Swing/Emissive") ?? Shader.Find("Unlit/Color"))
			{ name = "HeliLamp" };
			m.color = c;
			_lit[c] = m;
			return m;
		}

		internal static Transform Child(Transform under, string name, Vector3 at)
		{
			var t = new GameObject(name).transform;
			t.SetParent(under, false);
			t.localPosition = at;
			return t;
		}

		public sealed class Paint
		{
			public string name;
			public SwingHeliShape.Scheme scheme;
			public Material p1, p2, accent;
			public string word;
			public int boomLetters;
			public int doorLetters = 1;
			public bool lightBar;
		}
		/// <summary>
		/// slots[s] is the builder triangle list that became submesh s, so submesh indices stay
		/// packed when lists are empty.
		/// </summary>
		sealed class Part
		{
			public Mesh mesh;
			public int[] slots;
			public int tris;
		}

		/// <summary>
		/// Returns the cached part for key, or runs make, converts its vertices, UVs and triangle
		/// lists to a Mesh, caches it and counts it.
		/// </summary>
		static Part Get(string key, System.Func<SwingHeliShape.Mb> make)
		{
			if (_parts.TryGetValue(key, out var p) && p != null && p.mesh != null) return p;
			var b = make();
			var used = new List<int>(6);
			// The builder has 13 triangle lists; empty ones are skipped. Example: if only lists 0
			// and 5 hold triangles, slots is {0, 5} and the mesh has two submeshes.
			for (int i = 0; i < 13; i++) if (b.t[i].Count > 0) used.Add(i);
			var m = new Mesh { name = "Heli " + key };
			m.SetVertices(b.v);
			// UVs are set only when there is exactly one per vertex; otherwise the mesh has none.
			if (b.uv.Count > 0 && b.uv.Count == b.v.Count) m.SetUVs(0, b.uv);
			// A mesh keeps at least one submesh even when every list is empty.
			m.subMeshCount = Mathf.Max(1, used.Count);
			for (int s = 0; s < used.Count; s++) m.SetTriangles(b.t[used[s]], s);
			m.RecalculateNormals();
			m.RecalculateBounds();
			p = new Part { mesh = m, slots = used.ToArray(), tris = b.Tris };
			_parts[key] = p;
			_madeMeshes++;
			_madeTris += p.tris;
			return p;
		}

		/// <summary>
		/// Returns null when the Swing/LampFar shader is absent, so callers get no flare object at
		/// all.
		/// </summary>
		static MeshRenderer Flare(Transform parent, Vector3 at, Color c, float bulb)
		{
			var sh = Shader.Find("Swing/LampFar");
			if (sh == null) return null;
			FlareMesh();
			var key = new Color(c.r, c.g, c.b, bulb);
			if (!_flares.TryGetValue(key, out var m) || m == null)
			{
				m = new Material(sh) { name = "HeliLampFlare" };
				m.SetFloat("_Flare", 1f);
				m.SetColor("_Color", c);
				m.SetFloat("_BulbSize", bulb);
				// Bulbs larger than 0.3 get a 5-pixel flare, smaller ones 3 pixels.
				m.SetFloat("_FlarePixels", bulb > 0.3f ? 5f : 3.0f);
				m.SetFloat("_Intensity", 1f);
				_flares[key] = m;
			}
			var go = new GameObject("Flare");
			go.transform.SetParent(parent, false);
			go.transform.localPosition = at;
			go.AddComponent<MeshFilter>().sharedMesh = FlareMesh();
			var mr = go.AddComponent<MeshRenderer>();
			mr.sharedMaterial = m;
			mr.shadowCastingMode = ShadowCastingMode.Off;
			mr.receiveShadows = false;
			return mr;
		}

		/// <summary>Searchlight look: the beam shaft and its hull, the glare, the flare quad
		/// and the pool cookie.</summary>
		internal static void SearchlightLook(out Material beam, out Mesh hull,
			out Material glare, out Mesh flare, out Texture cookie)
		{
			Materials();
			var part = Get("BeamHull", () => SwingHeliShape.BeamHull(28));
			// Bounds are set by hand to a box 170 wide and 580 deep centred 280 along local Z, so
			// the beam spans Z from -10 to 570 for culling.
			part.mesh.bounds = new Bounds(new Vector3(0f, 0f, 280f), new Vector3(170f, 170f, 580f));
			beam = _beam;
			hull = part.mesh;
			glare = _glare;
			flare = FlareMesh();
			cookie = _cookie;
		}

		/// Shared flare quad.
		static Mesh FlareMesh()
		{
			if (_flareMesh != null) return _flareMesh;
			_flareMesh = new Mesh { name = "HeliFlare" };
			// All four vertices sit at the origin, so the mesh has no area and its corners differ
			// only by UV; the fixed 40-unit bounds keep it from being culled as a point.
			_flareMesh.SetVertices(new List<Vector3> { Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero });
			_flareMesh.SetUVs(0, new List<Vector2>
			{ new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) });
			_flareMesh.SetTriangles(new[] { 0, 1, 2, 0, 2, 3 }, 0);
			_flareMesh.bounds = new Bounds(Vector3.zero, Vector3.one * 40f);
			return _flareMesh;
		}

		static Material Std(string name, Color c, float smooth, float metal)
		{
			// Standard shader with smoothness in _Glossiness and metalness in _Metallic.
			var m = new Material(Shader.Find("Standard")) { name = name, color = c };
			m.SetFloat("_Glossiness", smooth);
			m.SetFloat("_Metallic", metal);
			return m;
		}

		/// Glare / beam fallback material: an additive sprite with an optional map.
		static Material Add(string name, Color c, Texture2D map)
		{
			// Fallback for beam and glare; Materials() gives it transparent black, which adds
			// nothing when blended additively.
			var m = new Material(Shader.Find("Swing/Additive") ?? Shader.Find("Sprites/Default"))
			{ name = name, color = c };
			if (map != null && m.HasProperty("_MainTex")) m.SetTexture("_MainTex", map);
			// Culling is turned off so both faces draw when the shader exposes the setting.
			if (m.HasProperty("_CullMode")) m.SetFloat("_CullMode", (float)CullMode.Off);
			return m;
		}

		/// Glass keeps Standard's transparent mode with premultiplied alpha.
		static void Materials()
		{
			if (_glass != null) return;
			_glass = Std("HeliGlass", new Color(0.07f, 0.10f, 0.12f, 0.34f), 0.97f, 0.2f);
			// Mode 3 is Standard's Transparent mode; blending One with OneMinusSrcAlpha is
			// premultiplied alpha, with no depth writes, in the transparent queue 3000.
			_glass.SetFloat("_Mode", 3f);
			_glass.SetInt("_SrcBlend", (int)BlendMode.One);
			_glass.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
			_glass.SetInt("_ZWrite", 0);
			_glass.EnableKeyword("_ALPHAPREMULTIPLY_ON");
			_glass.renderQueue = 3000;
			_trim = Std("HeliTrim", new Color(0.028f, 0.028f, 0.032f), 0.42f, 0f);
			_metal = Std("HeliMetal", new Color(0.60f, 0.61f, 0.63f), 0.62f, 0.9f);
			_exhaust = Std("HeliExhaust", new Color(0.22f, 0.19f, 0.16f), 0.38f, 0.8f);
			_inside = Std("HeliLiner", new Color(0.16f, 0.16f, 0.17f), 0.18f, 0f);
			_seat = Std("HeliSeat", new Color(0.05f, 0.052f, 0.06f), 0.12f, 0f);
			// Pilot and crew.
			_suit = Std("HeliPilotSuit", new Color(0.09f, 0.11f, 0.10f), 0.15f, 0f);
			_helmet = Std("HeliPilotHelmet", new Color(0.80f, 0.80f, 0.78f), 0.82f, 0f);
			_visor = Std("HeliPilotVisor", new Color(0.012f, 0.012f, 0.018f), 0.95f, 0.3f);
			_blade = Std("HeliBlade", new Color(0.065f, 0.07f, 0.075f), 0.4f, 0.1f);
			_barOff = Std("HeliBarOff", new Color(0.1f, 0.1f, 0.13f), 0.85f, 0f);
			// The main rotor texture uses 4 blade streaks and the fan 10, with a longer tail and
			// denser veil on the fan.
			_disc = Blur("HeliRotorBlur", BlurTexture(4, tail: 26f, veil: 0.30f));
			_fanDisc = Blur("HeliFanBlur", BlurTexture(10, tail: 30f, veil: 0.42f));
			var beamSh = Shader.Find("Swing/HeliBeam");
			_beamIsShaped = beamSh != null;
			if (beamSh != null)
			{
				_beam = new Material(beamSh) { name = "HeliBeam" };
				_beam.SetColor("_Color", new Color(1f, 0.96f, 0.86f, 1f));
				_beam.SetTexture("_NoiseTex", HazeNoise());
			}
			else
			{
				Debug.LogWarning("[SWING] heli · Swing/HeliBeam missing — searchlights have no shaft");
				_beam = Add("HeliBeam", new Color(0, 0, 0, 0), null);
			}
			_cookie = PoolCookie();
			var glareSh = Shader.Find("Swing/HeliGlare");
			if (glareSh != null)
			{
				_glare = new Material(glareSh) { name = "HeliGlare" };
				_glare.SetColor("_Color", new Color(1f, 0.97f, 0.9f, 1f));
			}
			else
			{
				Debug.LogWarning("[SWING] heli · Swing/HeliGlare missing — searchlights have no glare");
				_glare = Add("HeliGlare", new Color(0, 0, 0, 0), null);
			}
			// This dark colour holds only until Air sets the panel colour from the night level.
			_panel = new Material(Shader.Find("Swing/Emissive") ?? Shader.Find("Unlit/Color")) { name = "HeliPanelGlow" };
			_panel.color = new Color(0.02f, 0.06f, 0.04f);
		}

		/// Alpha-blended Standard material for a rotor blur disc, without specular
		/// highlights or reflections.
		static Material Blur(string name, Texture2D map)
		{
			// Mode 2 is Standard's Fade mode, so the texture's alpha fades the whole surface,
			// highlights included.
			var m = Std(name, new Color(0.055f, 0.057f, 0.062f, 1f), 0f, 0f);
			m.mainTexture = map;
			m.SetFloat("_Mode", 2f);
			m.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
			m.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
			m.SetInt("_ZWrite", 0);
			m.DisableKeyword("_ALPHATEST_ON");
			m.EnableKeyword("_ALPHABLEND_ON");
			m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
			m.renderQueue = 3000;
			m.SetFloat("_SpecularHighlights", 0f); m.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
			m.SetFloat("_GlossyReflections", 0f); m.EnableKeyword("_GLOSSYREFLECTIONS_OFF");
			return m;
		}

		/// 256×32: blade streaks run around the disc (U), the radial profile runs down (V).
		static Texture2D BlurTexture(int bladeCount, float tail, float veil)
		{
			const int W = 256, H = 32;
			var px = new Color32[W * H];
			var rev = new float[W];
			for (int i = 0; i < W; i++)
			{
				// rev holds the streak strength at each angle around the disc. For each blade, f
				// is the fraction of a turn behind it: a long trailing tail exp(-f*tail) plus a
				// lead six times sharper.
				float a = (i + 0.5f) / W;
				for (int b = 0; b < bladeCount; b++)
				{
					float f = Mathf.Repeat(a - (float)b / bladeCount, 1f);
					rev[i] += Mathf.Exp(-f * tail) + Mathf.Exp(-(1f - f) * tail * 6f);
				}
			}
			for (int g = 0; g < H; g++)
			{
				float rad = (g + 0.5f) / H;
				// band fades the disc to zero at the hub and the tip. Example at row 16 (rad
				// 0.516, veil 0.30): band 1, v 0.170, rim about 0, so a texel on a blade streak
				// has alpha about 0.43 (109) and one between blades about 0.17 (43).
				float band = Mathf.Clamp01(rad / 0.03f) * Mathf.Clamp01((1f - rad) / 0.02f);
				float v = veil * (0.32f + 0.68f * Mathf.Pow(1f - rad, 1.4f));
				float rim = Mathf.Exp(-Mathf.Pow((rad - 0.965f) / 0.014f, 2f)) * 0.16f;
				for (int i = 0; i < W; i++)
				{
					float o = Mathf.Clamp01((v + rev[i] * 0.26f + rim) * band);
					px[g * W + i] = new Color32(255, 255, 255, (byte)(o * 255f));
				}
			}
			// Apply(true, true) builds the mipmaps and frees the CPU copy, so the texture cannot
			// be read or written afterwards.
			var t = new Texture2D(W, H, TextureFormat.RGBA32, true) { name = "HeliBlur" + bladeCount };
			t.wrapModeU = TextureWrapMode.Repeat;
			t.wrapModeV = TextureWrapMode.Clamp;
			t.filterMode = FilterMode.Bilinear;
			t.SetPixels32(px);
			t.Apply(true, true);
			return t;
		}

		/// 128px beam haze: three-octave value noise in R, a two-octave field in G and
		/// streaky grain in B.
		static Texture2D HazeNoise()
		{
			// Integer hash of a lattice point to a value in 0..1; unchecked lets the
			// multiplications wrap.
			float Hash(int x, int y, int seed)
			{
				unchecked
				{
					var h = x * 374761393 + y * 668265263 + seed * int.MaxValue;
					h = (h ^ (h >> 13)) * 1274126177;
					return ((h ^ (h >> 16)) & 0xFFFF) / 65535f;
				}
			}
			// n = 128/cell cells per side with n+1 grid points; x % n makes the last row and
			// column repeat the first, so the texture tiles.
			float[] Lattice(int cell, int seed)
			{
				int n = 128 / cell;
				var g = new float[(n + 1) * (n + 1)];
				for (int y = 0; y <= n; y++) for (int x = 0; x <= n; x++)
						g[y * (n + 1) + x] = Hash(x % n, y % n, seed);
				return g;
			}
			// Value noise: smoothstep weights blend the four surrounding grid values. Cell indices
			// stay at most n-1 for x and y below 128, so k + stride + 1 is within the grid.
			float V(int x, int y, int cell, float[] grid)
			{
				int n = 128 / cell, stride = n + 1;
				int cx = x / cell, cy = y / cell;
				float fx = (float)x / cell - cx, fy = (float)y / cell - cy;
				fx = fx * fx * (3f - 2f * fx);
				fy = fy * fy * (3f - 2f * fy);
				int k = cy * stride + cx;
				return Mathf.Lerp(Mathf.Lerp(grid[k], grid[k + 1], fx),
					Mathf.Lerp(grid[k + stride], grid[k + stride + 1], fx), fy);
			}
			const int W = 128, H = 128;
			var px = new Color32[W * H];
			var a32 = Lattice(32, 1); var a16 = Lattice(16, 2); var a8 = Lattice(8, 3);
			var n16 = Lattice(16, 4); var n8 = Lattice(8, 5);
			var s32 = Lattice(2, 7);
			for (int y = 0; y < H; y++) for (int x = 0; x < W; x++)
				{
					// Octave weights in each channel add to 1, which keeps every channel within
					// 0..1 before it is scaled to a byte.
					float luma = V(x, y, 32, a32) * 0.55f + V(x, y, 16, a16) * 0.30f
						+ V(x, y, 8, a8) * 0.15f;
					float cr = V(x, y, 16, n16) * 0.6f + V(x, y, 8, n8) * 0.4f;
					// Hash(x, y / 6) is constant over six rows, giving short vertical streaks,
					// softened by the fine 2-texel noise.
					float cb = Hash(x, y / 6, 6) * 0.7f + V(x, y, 2, s32) * 0.3f;
					px[y * W + x] = new Color32((byte)(luma * 255), (byte)(cr * 255), (byte)(cb * 255), 255);
				}
			// The last argument marks the texture as linear, so the noise values are sampled
			// without sRGB conversion.
			var t = new Texture2D(W, H, TextureFormat.RGBA32, true, true) { name = "HeliHaze" };
			t.wrapMode = TextureWrapMode.Repeat;
			t.filterMode = FilterMode.Trilinear;
			t.SetPixels32(px);
			t.Apply(true, true);
			return t;
		}

		/// Pool cookie: (1−r²)² falloff toward the rim, border texels pinned at zero.
		static Texture2D PoolCookie()
		{
			var px = new Color32[128 * 128];
			for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++)
				{
					float u = (x + 0.5f) / 128f * 2f - 1f;
					float v = (y + 0.5f) / 128f * 2f - 1f;
					// r reaches 1 at CookieFill of the half-width. Example: a texel 0.44 from the
					// centre has r 0.5, d = (1 - 0.25)^2 = 0.5625, alpha 143.
					float r = Mathf.Sqrt(u * u + v * v) / CookieFill;
					float d = Mathf.Clamp01(1f - r * r);
					d *= d;                         // (1−r²)²
					// Clamp wrap repeats edge texels outside the texture, so zeroed borders keep
					// light from spreading beyond the cookie.
					if (x == 0 || y == 0 || x == 127 || y == 127) d = 0f;
					px[y * 128 + x] = new Color32(255, 255, 255,
						(byte)(Mathf.Clamp01(d) * 255));
				}
			var t = new Texture2D(128, 128, TextureFormat.RGBA32, true, true) { name = "HeliPoolCookie" };
			t.wrapMode = TextureWrapMode.Clamp;
			t.filterMode = FilterMode.Trilinear;
			t.SetPixels32(px);
			t.Apply(true, true);
			return t;
		}

		static Paint PaintOf(SwingHeli.Livery livery, Material paint, Material stripe)
		{
			// A custom livery or an explicit paint builds a fresh uncached Paint, creating a new
			// default body material when none is given; the accent falls back to the paint.
			if (livery == SwingHeli.Livery.Custom || paint != null)
			{
				if (paint == null) paint = Std("HeliBody", new Color(0.09f, 0.11f, 0.14f), 0.6f, 0.35f);
				return new Paint
				{
					name = "custom", scheme = SwingHeliShape.Scheme.Stripe,
					p1 = paint, p2 = paint, accent = stripe != null ? stripe : paint,
				};
			}
			// Any livery other than Villain and Heli gets the police preset.
			if (_paints.TryGetValue(livery, out var p) && p != null && p.p1 != null) return p;
			if (livery == SwingHeli.Livery.Villain)
				p = new Paint
				{
					name = "villain", scheme = SwingHeliShape.Scheme.Stripe,
					p1 = Std("HeliOrgBlack", new Color(0.027f, 0.031f, 0.039f), 0.9f, 0.35f),
					accent = Std("HeliOrgBlue", new Color(0.106f, 0.384f, 0.839f), 0.8f, 0.2f),
				};
			else if (livery == SwingHeli.Livery.Heli)
				p = new Paint
				{
					name = "heli", scheme = SwingHeliShape.Scheme.Stripe,
					p1 = Std("HeliDrab", new Color(0.16f, 0.18f, 0.12f), 0.45f, 0.1f),
					accent = Std("HeliDrabTrim", new Color(0.05f, 0.055f, 0.045f), 0.4f, 0.1f),
				};
			else
				p = new Paint
				{
					name = "police", scheme = SwingHeliShape.Scheme.TwoTone, word = "POLICE", lightBar = true,
					p1 = Std("HeliPoliceNavy", new Color(0.035f, 0.07f, 0.21f), 0.85f, 0.05f),
					p2 = Std("HeliPoliceWhite", new Color(0.86f, 0.87f, 0.88f), 0.86f, 0.02f),
					accent = Std("HeliPolicePin", new Color(0.30f, 0.58f, 0.92f), 0.8f, 0.05f),
				};
			// Presets without a second colour reuse the first for two-tone parts.
			if (p.p2 == null) p.p2 = p.p1;
			_paints[livery] = p;
			return p;
		}

		/// Applies the live night, overcast and rain levels to the lamp flares, the panel
		/// glow, Glow and the searchlight beam; only re-drives when a level has changed.
		public static void Air(float night, float thick, float rain)
		{
			if (_glass == null) return;
			// When night changes, flare intensity runs from 0.25 to 1.7, so night 0.5 gives 0.975;
			// resetting _airWas makes the second block run too.
			if (Mathf.Abs(night - _nightWas) > 0.004f)
			{
				_nightWas = night;
				foreach (var m in _flares.Values)
					if (m != null) m.SetFloat("_Intensity", Mathf.Lerp(0.25f, 1.7f, night));
				if (_panel != null) _panel.color = new Color(0.35f, 1f, 0.6f) * Mathf.Lerp(0.05f, 0.7f, night);
				_airWas = -1f;   // force the beam to re-drive below
			}
			// Overcast and rain are tracked as one combined level with rain weighted 0.37. Glow is
			// set only here, which the reset above guarantees after a night change.
			if (Mathf.Abs(thick + rain * 0.37f - _airWas) > 0.004f)
			{
				_airWas = thick + rain * 0.37f;
				Glow = Mathf.Lerp(0.02f, 1f, night);
				if (_beam != null && _beamIsShaped)
				{
					// Example with night 0.5, thick 0.5 and BeamGlow 0.2: 0.2 × 0.515 × 1.0 gives
					// _Glow 0.103; Mathf.Lerp clamps each level to 0..1.
					_beam.SetFloat("_Glow", BeamGlow * Mathf.Lerp(0.03f, 1f, night) * Mathf.Lerp(0.5f, 1.5f, thick));
					_beam.SetFloat("_Haze", Mathf.Lerp(0.38f, 0.7f, thick));
					_beam.SetFloat("_Rain", Mathf.Clamp01(rain));
				}
			}
		}
	}
}
