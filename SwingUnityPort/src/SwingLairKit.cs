/*
 * Builds scene art at runtime as a static toolbox. Materials come from shaders found by name, with
 * a built-in shader used when a custom one is not found. Primitives, lights and meshes are placed
 * under a parent transform, and textures are painted pixel by pixel. The wall kit (Wall, Hatch,
 * Porthole, Canvas, Plant, Rifle) is assembled from Box, Span, Shape, Rod and Quiet. Earth and
 * Clouds sample the sphere through Fbm. The only shared state is the tiled-material cache, which
 * ForgetTiles empties. Seeded builders give the same result for the same seed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
	/// <summary>Builds the lair's world art in code: materials, blocks, lights, meshes and textures.</summary>
	internal static class SwingLairKit
	{
		/// <summary>What a voice line is called: <c>"One for sorrow…"</c> → <c>ch2_lair_ritual_one_for_</c> and six hex digits.</summary>
		/// <remarks>Only the first two words go into the name. The hash is FNV-1a over the <i>whole</i> line, so two lines that start alike still get names of their own.</remarks>
		public static string Take(string voice, string text)
		{
			// Null is returned when either input is null or empty, so callers must handle a
			// missing name.
			if (string.IsNullOrEmpty(voice) || string.IsNullOrEmpty(text)) return null;
			// The hash runs over the text exactly as passed, case and punctuation included, while
			// the name below uses a lowercased copy.
			uint h = 2166136261;
			foreach (byte b in Encoding.UTF8.GetBytes(text)) { h ^= b; h *= 16777619; }
			var s = new StringBuilder("ch2_lair_").Append(voice);
			// A word is a run of ASCII letters and digits; any other character except an
			// apostrophe ends it, so "don't" becomes "dont" and accented letters split words.
			int words = 0; bool inWord = false;
			foreach (char c in text.ToLowerInvariant())
			{
				if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'))
				{
					// On the first character of a third word the loop stops. For "One for sorrow"
					// with voice "ritual" this yields "ch2_lair_ritual_one_for".
					if (!inWord) { if (words == 2) break; s.Append('_'); words++; inWord = true; }
					s.Append(c);
				}
				else if (c != '\'') inWord = false;
			}
			// Only the low 24 bits of the hash are kept, printed as exactly six lowercase hex
			// digits with leading zeros.
			return s.Append('_').Append((h & 0xFFFFFFu).ToString("x6")).ToString();
		}

		public static Material Std(string name, Color c, float gloss = 0.25f, float metal = 0.0f)
		{
			// The display name gets a " (lair)" suffix here and in every material builder below.
			var m = new Material(Shader.Find("Standard")) { name = name + " (lair)", color = c };
			m.SetFloat("_Glossiness", gloss); m.SetFloat("_Metallic", metal);
			return m;
		}

		public static Material Lit(string name, Color c, Color emission, float gloss = 0.3f)
		{
			// Metallic is fixed at zero for lit surfaces.
			var m = Std(name, c, gloss, 0.0f);
			m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", emission);
			// With GI flags set to None, the emission colours only this surface and adds no light
			// to baked or realtime global illumination.
			m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
			return m;
		}

		public static Material Glass(string name, Color c, float gloss = 0.94f)
		{
			var m = new Material(Shader.Find("Standard")) { name = name + " (lair)", color = c };
			// These Standard-shader properties and the keyword switch the material to alpha
			// blending with depth writes off; the alpha of c sets how see-through it is.
			m.SetFloat("_Mode", 2); m.SetInt("_SrcBlend", 5); m.SetInt("_DstBlend", 10);
			m.SetInt("_ZWrite", 0); m.EnableKeyword("_ALPHABLEND_ON");
			// Queue 3000 is Unity's Transparent queue, so the surface draws after opaque geometry.
			m.renderQueue = 3000; m.SetFloat("_Glossiness", gloss); m.SetFloat("_Metallic", 0);
			return m;
		}

		/// <summary>Real glass: empty inside, and whatever is out there shows through with the edges bent.</summary>
		public static Material RealGlass(string name, Vector3 inside, Color tint)
		{
			var sh = Shader.Find("Swing/RealGlass");
			// Without the custom shader, a plain blended pane in the tint colour at 8% alpha
			// stands in.
			if (sh == null) return Glass(name, new Color(tint.r, tint.g, tint.b, 0.08f));
			var m = new Material(sh) { name = name + " (lair)" };
			m.SetColor("_Tint", tint);
			// The inside point is handed to the shader as-is; how it is used is up to that shader.
			m.SetVector("_TowerCentre", inside);
			return m;
		}

		/// <summary>A surface that glows: the emissive shader where there is one, plain unlit colour where not.</summary>
		public static Material Glow(string name, Color hdr, Texture tex = null)
		{
			var sh = Shader.Find("Swing/Emissive");
			// When the emissive shader is not found, Unlit/Color is used instead.
			var m = new Material(sh != null ? sh : Shader.Find("Unlit/Color")) { name = name + " (lair)" };
			m.SetColor("_Color", hdr);
			if (tex != null) m.SetTexture("_MainTex", tex);
			return m;
		}

		/// <summary>Light you only <i>arrive</i> at – a rook's Ψ, a held chord, the starburst sigil, an altar left lit at the Watch.</summary>
		/// <remarks>Additive.</remarks>
		public static Material Add(string name, Color c, Texture tex = null)
		{
			var sh = Shader.Find("Swing/Additive");
			// Falls back to Sprites/Default when the additive shader is missing.
			var m = new Material(sh != null ? sh : Shader.Find("Sprites/Default")) { name = name + " (lair)" };
			m.SetColor("_Color", c);
			if (tex != null) m.SetTexture("_MainTex", tex);
			// Zero is CullMode.Off, so both faces draw; this is set only when the shader exposes
			// that property.
			if (m.HasProperty("_CullMode")) m.SetFloat("_CullMode", 0);
			return m;
		}

		public static Material Fade(string name, Texture tex, int queue = 3000)
		{
			// Sprites/Default takes its fade from the texture's alpha; queue defaults to
			// Transparent (3000) and can be raised to order overlapping layers.
			var m = new Material(Shader.Find("Sprites/Default")) { name = name + " (lair)", mainTexture = tex, renderQueue = queue };
			return m;
		}

		/// <summary>One block of world: a cube, sized with the lair's own numbers, turned about its vertical axis.</summary>
		public static Transform Box(Transform parent, Vector3 local, Vector3 size, Material m, bool solid = true, float yaw = 0f, string name = "Box")
		{
			// The unit cube primitive makes localScale equal to the block's size in metres,
			// measured in the parent's space.
			var t = SwingPrimitives.Create(parent, name, PrimitiveType.Cube, m);
			t.localPosition = local; t.localRotation = Quaternion.Euler(0, yaw, 0); t.localScale = size;
			// Only solid blocks get a collider; decorative ones stay walk-through.
			if (solid) t.gameObject.AddComponent<BoxCollider>();
			return t;
		}
		public static Transform Span(Transform parent, float x0, float x1, float y0, float y1, float z0, float z1, Material m, bool solid = true, string name = "Wall")
		{
			// Centre is the midpoint and size the absolute extent on each axis, so the bounds may
			// be given in either order. For example x from 4 to 2 gives centre 3 and width 2.
			return Box(parent, new Vector3((x0 + x1) * 0.5f, (y0 + y1) * 0.5f, (z0 + z1) * 0.5f),
				new Vector3(Mathf.Abs(x1 - x0), Mathf.Abs(y1 - y0), Mathf.Abs(z1 - z0)), m, solid, 0f, name);
		}
		public static Transform Shape(Transform parent, PrimitiveType type, Vector3 local, Vector3 scale, Material m, Vector3 euler = default, string name = "Shape")
		{
			// Unlike Box, no collider is added here.
			var t = SwingPrimitives.Create(parent, name, type, m);
			t.localPosition = local; t.localRotation = Quaternion.Euler(euler); t.localScale = scale;
			return t;
		}

		public static Transform Rod(Transform parent, Vector3 a, Vector3 b, float d, Material m, string name = "Rod")
		{
			var t = SwingPrimitives.Create(parent, name, PrimitiveType.Cylinder, m);
			// Clamping the length keeps the division below finite when both ends coincide.
			Vector3 seg = b - a; float len = Mathf.Max(0.001f, seg.magnitude);
			t.localPosition = (a + b) * 0.5f;
			t.localRotation = Quaternion.FromToRotation(Vector3.up, seg / len);
			// Unity's cylinder primitive is two units tall and one wide, so the y scale is half
			// the length and d is the diameter.
			t.localScale = new Vector3(d, len * 0.5f, d);
			return t;
		}

		public static Light Point(Transform parent, Vector3 local, Color c, float intensity, float range, string name = "Lamp")
		{
			var go = new GameObject("Lair light · " + name); go.transform.SetParent(parent, false); go.transform.localPosition = local;
			var l = go.AddComponent<Light>();
			// Point lamps never cast shadows.
			l.type = LightType.Point; l.color = c; l.intensity = intensity; l.range = range; l.shadows = LightShadows.None;
			l.renderMode = LightRenderMode.Auto;
			return l;
		}
		public static Light Spot(Transform parent, Vector3 local, Vector3 aimAt, Color c, float intensity, float range, float angle, bool shadows, string name = "Spot")
		{
			var go = new GameObject("Lair light · " + name); go.transform.SetParent(parent, false); go.transform.localPosition = local;
			// Aims from the lamp toward aimAt, or straight down when the two points coincide. When
			// the aim is nearly vertical, forward is used as the up hint, because an up hint
			// parallel to the view direction gives no defined roll.
			Vector3 d = aimAt - local; go.transform.localRotation = Quaternion.LookRotation(d.sqrMagnitude > 1e-4f ? d.normalized : Vector3.down, Mathf.Abs(d.normalized.y) > 0.98f ? Vector3.forward : Vector3.up);
			var l = go.AddComponent<Light>();
			l.type = LightType.Spot; l.color = c; l.intensity = intensity; l.range = range; l.spotAngle = angle;
			// Shadows are only hard or off.
			l.shadows = shadows ? LightShadows.Hard : LightShadows.None;
			return l;
		}

		public static void Quiet(Transform t)
		{
			// Objects without a renderer are left untouched; otherwise the object neither casts
			// nor receives shadows.
			var r = t.GetComponent<Renderer>(); if (r == null) return;
			r.shadowCastingMode = ShadowCastingMode.Off; r.receiveShadows = false;
		}

		// ---------- Procedural mesh, for shapes no primitive has ----------

		public static Transform Mesh(Transform parent, string name, Mesh mesh, Material m, Vector3 local, Quaternion rot, Vector3 scale)
		{
			// The mesh and material are assigned as shared assets, so editing either later changes
			// every object built from them.
			var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
			go.transform.SetParent(parent, false);
			go.transform.localPosition = local; go.transform.localRotation = rot; go.transform.localScale = scale;
			go.GetComponent<MeshFilter>().sharedMesh = mesh;
			go.GetComponent<MeshRenderer>().sharedMaterial = m;
			return go.transform;
		}

		/// <summary>A UV sphere, facing out or in, every vertex in one colour.</summary>
		public static Mesh Sphere(int lat, int lon, bool inward, Color32 colour, string name)
		{
			// One extra row and column are stored so the seam and the poles get their own vertices
			// and UVs run the full 0 to 1 without wrapping back.
			var v = new List<Vector3>((lat + 1) * (lon + 1));
			var uv = new List<Vector2>(v.Capacity);
			var col = new List<Color32>(v.Capacity);
			var tri = new List<int>(lat * lon * 6);
			for (int i = 0; i <= lat; i++)
			{
				// Theta starts at the north pole (y = 1) for row 0; the sphere has radius one and
				// is sized by the transform.
				float th = Mathf.PI * i / lat, ct = Mathf.Cos(th), st = Mathf.Sin(th);
				for (int j = 0; j <= lon; j++)
				{
					float ph = Mathf.PI * 2 * j / lon;
					v.Add(new Vector3(st * Mathf.Cos(ph), ct, st * Mathf.Sin(ph)));
					uv.Add(new Vector2(1f - (float)j / lon, 1f - (float)i / lat));
					col.Add(colour);
				}
			}
			for (int i = 0; i < lat; i++)
				for (int j = 0; j < lon; j++)
				{
					// Vertex a is in this row and b is directly below it in the next, giving one
					// quad per cell split into two triangles.
					int a = i * (lon + 1) + j, b = a + lon + 1;
					// The inward version uses the opposite winding, so RecalculateNormals points
					// the normals at the centre and the inside faces render.
					if (!inward) { tri.Add(a); tri.Add(a + 1); tri.Add(b); tri.Add(a + 1); tri.Add(b + 1); tri.Add(b); }
					else { tri.Add(a); tri.Add(b); tri.Add(a + 1); tri.Add(a + 1); tri.Add(b); tri.Add(b + 1); }
				}
			var mesh = new Mesh { name = name };
			mesh.SetVertices(v); mesh.SetUVs(0, uv); mesh.SetColors(col); mesh.SetTriangles(tri, 0);
			mesh.RecalculateNormals(); mesh.RecalculateBounds();
			return mesh;
		}

		/// <summary>A small fish – two four-sided pyramids base to base, plus a tail fan.</summary>
		public static Mesh Fish(float len, float deep, float wide, string name)
		{
			// Flat-shaded: every triangle has three vertices of its own, so every edge stays hard.
			float L = len * 0.5f;
			var H = new Vector3(0, 0, L);
			var T = new Vector3(0, deep * 0.55f, L * 0.15f);
			var B = new Vector3(0, -deep * 0.45f, L * 0.15f);
			var S = new Vector3(-wide * 0.5f, 0, L * 0.2f);
			var P = new Vector3(wide * 0.5f, 0, L * 0.2f);
			var C = new Vector3(0, 0, -L * 0.62f);
			var tH = new Vector3(0, deep * 0.62f, -L);
			var tB = new Vector3(0, -deep * 0.55f, -L);
			var v = new List<Vector3>
			{
				H,T,P, H,P,B, H,B,S, H,S,T,
				T,C,P, P,C,B, B,C,S, S,C,T,
				C,tH,tB, C,tB,tH,
			};
			// Each vertex is used once, in order.
			int[] idx = new int[v.Count];
			// Swapping the second and third index of every triangle reverses the winding listed
			// above, so the faces turn outward.
			for (int i = 0; i < idx.Length; i += 3) { idx[i] = i; idx[i + 1] = i + 2; idx[i + 2] = i + 1; }
			var mesh = new Mesh { name = name };
			mesh.SetVertices(v); mesh.SetTriangles(idx, 0);
			mesh.RecalculateNormals(); mesh.RecalculateBounds();
			return mesh;
		}

		/// <summary>A cone opening from a point, fading to nothing at its far rim.</summary>
		public static Mesh Cone(float len, float r, int n, string name)
		{
			// Each step adds two vertices, the apex and a rim point, n + 1 times; the duplicated
			// apex gives every strip its own UV column.
			var v = new List<Vector3>(n * 2 + 2);
			var uv = new List<Vector2>(v.Capacity);
			var col = new List<Color32>(v.Capacity);
			var tri = new List<int>(n * 6);
			for (int i = 0; i <= n; i++)
			{
				float ph = Mathf.PI * 2 * i / n;
				v.Add(Vector3.zero); uv.Add(new Vector2((float)i / n, 1f)); col.Add(new Color32(255, 255, 255, 255));
				// Rim vertices carry zero alpha, so a shader that uses vertex colour fades the
				// cone out toward its open end at z = len.
				v.Add(new Vector3(Mathf.Cos(ph) * r, Mathf.Sin(ph) * r, len)); uv.Add(new Vector2((float)i / n, 0f)); col.Add(new Color32(255, 255, 255, 0));
			}
			for (int i = 0; i < n; i++)
			{
				// Vertices a and a + 2 are consecutive apex copies, and a + 1 and a + 3 are the
				// matching rim points.
				int a = i * 2; tri.Add(a); tri.Add(a + 1); tri.Add(a + 3); tri.Add(a); tri.Add(a + 3); tri.Add(a + 2);
			}
			var mesh = new Mesh { name = name };
			mesh.SetVertices(v); mesh.SetUVs(0, uv); mesh.SetColors(col); mesh.SetTriangles(tri, 0);
			mesh.RecalculateNormals(); mesh.RecalculateBounds();
			return mesh;
		}

		public static Mesh Quad(string name)
		{
			var mesh = new Mesh { name = name };
			// A one-unit square centred on the origin in the xy plane, UVs covering 0 to 1.
			mesh.SetVertices(new List<Vector3> { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(0.5f, 0.5f, 0), new Vector3(-0.5f, 0.5f, 0) });
			mesh.SetUVs(0, new List<Vector2> { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) });
			mesh.SetColors(new List<Color32> { Color.white, Color.white, Color.white, Color.white });
			// By the index order its front faces the -z direction.
			mesh.SetTriangles(new[] { 0, 2, 1, 0, 3, 2 }, 0);
			mesh.RecalculateNormals(); mesh.RecalculateBounds();
			return mesh;
		}

		/// <summary>A soft round dot, for dust and candle sparks.</summary>
		public static Texture2D Dot(int n = 32)
		{
			var t = new Texture2D(n, n, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "LairDot" };
			var px = new Color32[n * n];
			for (int y = 0; y < n; y++)
				for (int x = 0; x < n; x++)
				{
					// Distance from the texel centre, scaled so the middle of each edge is 1.0 and
					// the corners lie beyond it.
					float r = new Vector2((x + 0.5f) / n - 0.5f, (y + 0.5f) / n - 0.5f).magnitude * 2f;
					// The smoothstep curve gives a soft shoulder. For example r = 0.5 gives a =
					// 0.5, then 0.5 · 0.5 · 2 = 0.5, so alpha is 127.
					float a = Mathf.Clamp01(1f - r); a = a * a * (3f - 2f * a);
					px[y * n + x] = new Color32(255, 255, 255, (byte)(a * 255f));
				}
			t.SetPixels32(px); t.Apply();
			return t;
		}

		/// <summary>A thin soft ring at one radius.</summary>
		public static Texture2D Ring(float at, float soft, int n = 256)
		{
			var t = new Texture2D(n, n, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "LairRing" };
			var px = new Color32[n * n];
			for (int y = 0; y < n; y++)
				for (int x = 0; x < n; x++)
				{
					// Here the corner texels sit exactly on the edges (x / (n - 1)), so r reaches
					// 1.0 at mid-edge.
					float r = new Vector2((float)x / (n - 1) - 0.5f, (float)y / (n - 1) - 0.5f).magnitude * 2f;
					// A Gaussian ring centred at radius at with width soft. For example at = 0.8
					// and soft = 0.1 give full alpha at r = 0.8 and about 37% at r = 0.7.
					float a = Mathf.Exp(-Mathf.Pow((r - at) / soft, 2f));
					// Anything at the edge or beyond is cleared, so the clamped border never
					// smears into the quad.
					if (r > 0.995f) a = 0f;
					byte v = (byte)(Mathf.Clamp01(a) * 255f);
					// Colour and alpha carry the same value, so the ring works with additive or
					// alpha blending.
					px[y * n + x] = new Color32(v, v, v, v);
				}
			t.SetPixels32(px); t.Apply();
			return t;
		}

		public static Texture2D Gradient(int n = 64)
		{
			// Four texels wide; all the change runs up the y axis.
			var t = new Texture2D(4, n, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "LairGradient" };
			var px = new Color32[4 * n];
			for (int y = 0; y < n; y++)
			{
				float v = (float)y / (n - 1);
				// Alpha climbs with v² and is cut back near the top. At v = 0.5 it is 0.25; at v =
				// 0.95 it is 0.9025 · 0.8 ≈ 0.72; at v = 1 it drops to 0.2.
				float a = v * v * Mathf.Clamp01((1f - v) * 12f + 0.2f);
				for (int x = 0; x < 4; x++) px[y * 4 + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(a) * 255f));
			}
			t.SetPixels32(px); t.Apply();
			return t;
		}

		public static float Fbm(Vector3 p, int octaves)
		{
			float sum = 0, amp = 1, f = 1, norm = 0;
			for (int i = 0; i < octaves; i++)
			{
				// Three Perlin planes with fixed offsets are averaged so the field varies along
				// all three axes of p.
				sum += amp * (Mathf.PerlinNoise(p.x * f + 11.3f, p.y * f + 3.7f) + Mathf.PerlinNoise(p.y * f + 5.1f, p.z * f + 17.9f) + Mathf.PerlinNoise(p.z * f + 23.5f, p.x * f + 29.2f)) / 3f;
				// Each octave halves the weight and roughly doubles the frequency; dividing by the
				// summed weights keeps the result near Perlin's 0 to 1 range.
				norm += amp; amp *= 0.5f; f *= 2.03f;
			}
			return sum / norm;
		}

		public static Texture2D Earth()
		{
			// The first PNG found that loads wins; failing both, the globe is painted here and saved for next time.
			string cached = Path.Combine(Application.persistentDataPath, "planet_v2.png");
			string painted = Path.Combine(Application.persistentDataPath, "lair_earth_v1.png");
			// A file that is missing, unreadable or too small moves on to the next path; any
			// exception is swallowed the same way.
			foreach (string path in new[] { cached, painted })
			{
				try
				{
					if (!File.Exists(path)) continue;
					var png = new Texture2D(2, 2, TextureFormat.RGBA32, false);
					// LoadImage resizes the 2×2 placeholder to the image. Smaller than 64×32
					// counts as unusable.
					if (png.LoadImage(File.ReadAllBytes(path)) && png.width >= 64 && png.height >= 32)
					{
						// The pixels are copied into a new texture that has mipmaps and repeat
						// wrapping, which the loaded one lacks, and the temporary is destroyed.
						var flat = new Texture2D(png.width, png.height, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat, anisoLevel = 4, name = "LairEarth" };
						flat.SetPixels32(png.GetPixels32()); flat.Apply(true);
						UnityEngine.Object.Destroy(png);
						return flat;
					}
					UnityEngine.Object.Destroy(png);
				}
				catch { }
			}
			var t = new Texture2D(512, 256, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat, anisoLevel = 4, name = "LairEarth" };
			var px = new Color32[512 * 256];
			Color seaDeep = new Color(0.010f, 0.040f, 0.130f), sea = new Color(0.020f, 0.090f, 0.240f), shelf = new Color(0.05f, 0.27f, 0.40f);
			Color sand = new Color(0.78f, 0.68f, 0.48f), savanna = new Color(0.72f, 0.56f, 0.34f), steppe = new Color(0.52f, 0.50f, 0.30f);
			Color forest = new Color(0.30f, 0.40f, 0.17f), wetland = new Color(0.09f, 0.22f, 0.07f), jungle = new Color(0.05f, 0.20f, 0.05f);
			Color rock = new Color(0.42f, 0.42f, 0.34f), scree = new Color(0.44f, 0.40f, 0.35f), icecap = new Color(0.93f, 0.95f, 0.98f);
			for (int y = 0; y < 256; y++)
			{
				// Row 0 is the south pole and row 255 the north; absDeg is the absolute latitude
				// in degrees, used by every latitude rule below.
				float lat = (y / 255f - 0.5f) * Mathf.PI, absDeg = Mathf.Abs(lat) * Mathf.Rad2Deg;
				for (int x = 0; x < 512; x++)
				{
					float lon = (x / 512f) * Mathf.PI * 2f;
					// The texel is mapped onto the unit sphere, so the noise has no seam where
					// longitude wraps from 512 back to 0.
					Vector3 p = new Vector3(Mathf.Cos(lat) * Mathf.Cos(lon), Mathf.Sin(lat), Mathf.Cos(lat) * Mathf.Sin(lon));
					// A bit of flow-noise, so coastlines and mountain ranges do not run dead straight round the globe.
					Vector3 q = p + 0.35f * new Vector3(Fbm(p * 1.3f + new Vector3(3, 7, 1), 3) - 0.5f, Fbm(p * 1.3f + new Vector3(9, 2, 5), 3) - 0.5f, Fbm(p * 1.3f + new Vector3(4, 8, 6), 3) - 0.5f);
					// Elevation below 0.52 is sea, above it land.
					float elev = Fbm(q * 1.15f, 5);
					Color c;
					if (elev < 0.52f)
					{
						// Sea depth ramps from elev 0.38 to 0.52. The first 75% blends deep to
						// open sea and the last quarter shades into the shelf colour near coasts.
						float dep = Mathf.InverseLerp(0.38f, 0.52f, elev);
						c = dep < 0.75f ? Color.Lerp(seaDeep, sea, dep / 0.75f) : Color.Lerp(sea, shelf, (dep - 0.75f) / 0.25f);
					}
					else
					{
						// Altitude 0 to 1 over elev 0.52 to 0.78 drives the scree, snow and beach
						// blends below.
						float alt = Mathf.InverseLerp(0.52f, 0.78f, elev);
						float moist = Fbm(p * 2.4f + new Vector3(21, 13, 8), 3);
						moist += 0.18f * Mathf.Exp(-absDeg * absDeg / 120f) // rain in the equatorial belt…
							- 0.22f * Mathf.Exp(-Mathf.Pow((absDeg - 25f) / 10f, 2f)) // …desert a few degrees north of it…
							+ 0.08f * Mathf.Exp(-Mathf.Pow((absDeg - 50f) / 12f, 2f)); // …more life again mid-latitude.
						Color land;
						// Jungle is only picked within 15° of the equator; elsewhere moisture
						// steps from savanna through steppe and forest to wetland.
						if (absDeg < 15f && moist > 0.5f) land = jungle;
						else if (moist < 0.38f) land = savanna;
						else if (moist < 0.46f) land = Color.Lerp(savanna, steppe, Mathf.InverseLerp(0.38f, 0.46f, moist));
						else if (moist < 0.54f) land = Color.Lerp(steppe, forest, Mathf.InverseLerp(0.46f, 0.54f, moist));
						else land = Color.Lerp(forest, wetland, Mathf.InverseLerp(0.54f, 0.64f, moist));
						// Lowland turns to rock between 52° and 64° latitude.
						land = Color.Lerp(land, rock, Mathf.InverseLerp(52f, 64f, absDeg));
						c = Color.Lerp(land, scree, Mathf.InverseLerp(0.45f, 0.8f, alt));
						// The snowline drops with latitude. At the equator snow blends in over alt
						// 0.82 to 0.92; at 60° it starts at 0.52.
						c = Color.Lerp(c, icecap, Mathf.InverseLerp(0.82f - absDeg / 200f, 0.92f - absDeg / 200f, alt));
						// Land within the first 3% of altitude above sea level becomes sand,
						// giving a beach rim.
						c = Color.Lerp(sand, c, Mathf.InverseLerp(0f, 0.03f, alt));
					}
					// Ice creeps down off the pole, broken – not a ring cut straight round the globe.
					float ice = absDeg + (Fbm(p * 5f + new Vector3(1, 1, 1), 2) - 0.5f) * 14f;
					// Noise moves the polar edge by up to about ±7°, and the ice fades in over 4°.
					if (ice > 70f) c = Color.Lerp(c, icecap, Mathf.InverseLerp(70f, 74f, ice));
					px[y * 512 + x] = c;
				}
			}
			t.SetPixels32(px); t.Apply(true);
			// The painted globe is saved for the next run; a failed write is ignored and the
			// texture is still returned.
			try { File.WriteAllBytes(painted, t.EncodeToPNG()); } catch { }
			return t;
		}

		public static Texture2D Clouds()
		{
			var t = new Texture2D(512, 256, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat, name = "LairClouds" };
			var px = new Color32[512 * 256];
			for (int y = 0; y < 256; y++)
			{
				float lat = (y / 255f - 0.5f) * Mathf.PI;
				// A factor between 0.5 and 1 that repeats with latitude, so clouds gather in
				// bands.
				float band = 0.75f + 0.25f * Mathf.Cos(lat * 6f);
				for (int x = 0; x < 512; x++)
				{
					float lon = (x / 512f) * Mathf.PI * 2f;
					Vector3 p = new Vector3(Mathf.Cos(lat) * Mathf.Cos(lon), Mathf.Sin(lat), Mathf.Cos(lat) * Mathf.Sin(lon));
					// Density is zero below noise 0.47 and full at 0.63, giving clear gaps between
					// banks.
					float dens = Mathf.Clamp01((Fbm(p * 3.1f + new Vector3(41, 5, 17), 4) * band - 0.47f) / 0.16f);
					// Alpha tops out at 165, so even the densest cloud stays partly see-through.
					px[y * 512 + x] = new Color32(250, 252, 255, (byte)(dens * 165f));
				}
			}
			t.SetPixels32(px); t.Apply(true);
			return t;
		}

		public static Texture2D Night(float sunU, int w = 256, int h = 8)
		{
			var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Repeat, name = "LairNight" };
			var px = new Color32[w * h];
			for (int x = 0; x < w; x++)
			{
				// d is the angular distance of this column from the sun's position, as a fraction
				// of a half-turn (0 under the sun, 1 opposite it).
				float d = Mathf.Abs(Mathf.DeltaAngle(x / (float)w * 360f, sunU * 360f)) / 180f;
				// Darkness starts just short of a quarter-turn away. For example sunU = 0.25 and x
				// = 0 give d = 0.5, a ramp of 0.4, smoothstep ≈ 0.35 and alpha ≈ 83.
				float a = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.42f, 0.62f, d));
				for (int y = 0; y < h; y++) px[y * w + x] = new Color32(2, 3, 8, (byte)(a * 236f));
			}
			t.SetPixels32(px); t.Apply();
			return t;
		}

		/// <summary>
		/// The key is the source material and the repeat counts in tenths.
		/// </summary>
		static readonly Dictionary<(Material, int, int), Material> _tiled = new Dictionary<(Material, int, int), Material>();

		/// <summary>The same material, but its texture said <c>x</c> times across and <c>y</c> up.</summary>
		public static Material Tile(Material m, float x, float y)
		{
			// Materials without a texture are returned unchanged, since there is nothing to tile.
			if (m == null || m.mainTexture == null) return m;
			// Repeats are rounded to tenths, so 2.0 and 2.04 share one material and the cached
			// copy keeps the first scale asked for.
			var key = (m, Mathf.RoundToInt(x * 10), Mathf.RoundToInt(y * 10));
			// The null check also catches a cached material that has been destroyed, which is then
			// rebuilt and replaces the entry.
			if (_tiled.TryGetValue(key, out var made) && made != null) return made;
			made = new Material(m) { name = m.name + " ×" + x.ToString("0.#") };
			made.mainTextureScale = new Vector2(x, y);
			_tiled[key] = made;
			return made;
		}

		/// <summary>
		/// Only the cache is dropped; materials already made are not destroyed.
		/// </summary>
		public static void ForgetTiles() { _tiled.Clear(); }

		// ---------- The kit: a wall, and everything that pierces one ----------

		/// <summary>A span across a wall, with any number of openings cut out of it.</summary>
		/// <remarks><paramref name="holes"/> are <c>(u0, u1, v0, v1)</c> in metres along the wall and up it, from the floor. What is between a hole and the wall around it keeps the wall's own depth, which is the whole trick: a portal is not drawn on the front of a wall, it is a place the wall stops.</remarks>
		public static void Wall(Transform root, bool alongX, float a0, float a1, float t0, float t1, float y0, float y1, Material m, string name, params Vector4[] holes)
		{
			// Builds one solid block of the wall between positions s0 and s1 along it and heights
			// ya to yb up it; alongX picks which axis runs along the wall.
			void Piece(float s0, float s1, float ya, float yb)
			{
				if (alongX) Span(root, s0, s1, ya, yb, t0, t1, m, true, name);
				else Span(root, t0, t1, ya, yb, s0, s1, m, true, name);
			}
			var cuts = new List<float> { a0, a1 };
			// Hole edges are clamped to the wall's span and merged with its ends as the places the
			// wall is cut vertically.
			foreach (var h in holes) { cuts.Add(Mathf.Clamp(h.x, a0, a1)); cuts.Add(Mathf.Clamp(h.y, a0, a1)); }
			cuts.Sort();
			var used = new List<Vector2>(4);
			for (int i = 0; i + 1 < cuts.Count; i++)
			{
				float s0 = cuts[i], s1 = cuts[i + 1];
				// Zero-width gaps from repeated or clamped cuts are skipped.
				if (s1 - s0 < 0.001f) continue;
				float mid = (s0 + s1) * 0.5f;
				used.Clear();
				// A hole applies to a slice only if the slice's midpoint lies strictly inside it.
				foreach (var h in holes) if (mid > h.x && mid < h.y) used.Add(new Vector2(h.z, h.w));
				used.Sort((p, q) => p.x.CompareTo(q.x));
				float z = y0;
				// Walks up the slice, placing wall below each opening and jumping past it. With a
				// wall 0 to 10 by 0 to 3 and a hole (4, 6, 0, 2.2), the slices are 0–4 full, 4–6
				// only 2.2–3 (a lintel), and 6–10 full.
				foreach (var c in used)
				{
					if (c.x > z + 0.001f) Piece(s0, s1, z, Mathf.Min(c.x, y1));
					// Max keeps z from moving down when openings overlap.
					z = Mathf.Max(z, c.y);
				}
				if (y1 > z + 0.001f) Piece(s0, s1, z, y1);
			}
		}

		/// <summary>The hatch every outer step opens: a frame proud of the wall, a door hung beside it, a rim light at the head.</summary>
		public static void Hatch(Transform root, Vector3 foot, bool alongX, float w, float h, float depth, Material frame, Material lamp, float side = -1f)
		{
			var t = new GameObject("Hatch").transform;
			t.SetParent(root, false); t.localPosition = foot;
			// Along Z, the hatch's own frame turns 90°, so its x always runs across the opening.
			t.localRotation = alongX ? Quaternion.identity : Quaternion.Euler(0, 90, 0);
			// Frame pieces are 0.14 deeper than the wall, standing 0.07 proud of each face.
			float jut = depth + 0.14f;
			Box(t, new Vector3(-w * 0.5f - 0.09f, h * 0.5f, 0), new Vector3(0.20f, h + 0.02f, jut), frame, false, 0f, "Jamb");
			Box(t, new Vector3(w * 0.5f + 0.09f, h * 0.5f, 0), new Vector3(0.20f, h + 0.02f, jut), frame, false, 0f, "Jamb");
			Box(t, new Vector3(0, h + 0.10f, 0), new Vector3(w + 0.38f, 0.20f, jut), frame, false, 0f, "Head");
			Box(t, new Vector3(0, 0.035f, 0), new Vector3(w + 0.02f, 0.07f, jut), frame, false, 0f, "Sill");
			// Two cubes turned 45° brace the upper corners, mirrored by s.
			for (int s = -1; s <= 1; s += 2) Shape(t, PrimitiveType.Cube, new Vector3(s * (w * 0.5f - 0.12f), h - 0.12f, 0), new Vector3(0.46f, 0.16f, jut), frame, new Vector3(0, 0, -s * 45f), "Corner");
			// The door hangs to one side of the opening, on the wall face chosen by side (-1 or
			// +1).
			Box(t, new Vector3(-w - 0.25f, h * 0.5f, side * (depth * 0.5f + 0.16f)), new Vector3(w * 0.9f, h * 0.94f, 0.10f), frame, false, 0f, "Door");
			Shape(t, PrimitiveType.Cylinder, new Vector3(-w - 0.25f, h * 0.52f, side * (depth * 0.5f + 0.24f)), new Vector3(0.42f, 0.02f, 0.42f), frame, new Vector3(90, 0, 0), "Wheel");
			// One lamp sits over the head on each face of the wall.
			Quiet(Box(t, new Vector3(0, h + 0.32f, -depth * 0.5f - 0.10f), new Vector3(0.36f, 0.08f, 0.06f), lamp, false, 0f, "Hatch lamp"));
			Quiet(Box(t, new Vector3(0, h + 0.32f, depth * 0.5f + 0.10f), new Vector3(0.36f, 0.08f, 0.06f), lamp, false, 0f, "Hatch lamp"));
			// Shadow casting is turned off for every part; only the lamps also stop receiving
			// shadows, through Quiet.
			foreach (var r in t.GetComponentsInChildren<Renderer>()) r.shadowCastingMode = ShadowCastingMode.Off;
		}

		/// <summary>A round eye-window cut through a wall of any thickness: eight rim bars on each face, a pane across the middle.</summary>
		/// <remarks><paramref name="centre"/> and <paramref name="normal"/> are the pane's own centre and outward axis; <paramref name="depth"/> is the wall's thickness through them.</remarks>
		public static void Porthole(Transform root, Vector3 centre, Vector3 normal, float size, float depth, Material rim, Material glass)
		{
			var t = new GameObject("Porthole").transform;
			t.SetParent(root, false); t.localPosition = centre;
			t.localRotation = Quaternion.LookRotation(normal.normalized, Vector3.up);
			// Rim radius is 95% of half the size.
			float rr = size * 0.5f * 0.95f;
			// The side of an octagon round that radius; each bar is a little longer, so the corners overlap.
			float seg = 2f * (rr + 0.08f) * Mathf.Tan(22.5f * Mathf.Deg2Rad);
			foreach (var side in new[] { -1f, 1f })
				for (int i = 0; i < 8; i++)
				{
					// Bar centres sit at the octagon's edge midpoints; the extra 90° turns each
					// bar's long x axis along its edge.
					float ph = (i * 45f + 22.5f) * Mathf.Deg2Rad;
					// Each ring sits 0.03 outside its wall face, pushed along the pane's forward
					// axis.
					var pos = new Vector3(Mathf.Cos(ph), Mathf.Sin(ph), 0) * (rr + 0.08f) + Vector3.forward * side * (depth * 0.5f + 0.03f);
					Shape(t, PrimitiveType.Cube, pos, new Vector3(seg + 0.02f, 0.17f, 0.10f), rim, new Vector3(0, 0, i * 45f + 22.5f + 90f), "Rim").GetComponent<Renderer>().shadowCastingMode = ShadowCastingMode.Off;
				}
			// The pane is square and keeps a collider, so it blocks passage.
			Quiet(Box(t, Vector3.zero, new Vector3(size, size, 0.04f), glass, true, 0f, "Pane"));
		}

		/// <summary>A painting that is not a placard: a frame sunk just behind a canvas that shows the given texture.</summary>
		public static void Canvas(Transform root, Vector3 centre, Vector3 facing, float w, float h, Texture2D tex, Material frame)
		{
			var t = new GameObject("Picture").transform;
			t.SetParent(root, false); t.localPosition = centre;
			t.localRotation = Quaternion.LookRotation(facing.normalized, Vector3.up);
			// The frame sits 0.03 behind the picture's centre.
			Box(t, new Vector3(0, 0, -0.03f), new Vector3(w + 0.12f, h + 0.12f, 0.05f), frame, false, 0f, "Frame");
			var m = new Material(Shader.Find("Standard")) { name = "Canvas (lair)", mainTexture = tex, color = Color.white };
			m.SetFloat("_Glossiness", 0.12f);
			// Turned 180° about y, the quad's front faces along facing, 0.002 ahead of the centre
			// and in front of the frame.
			Mesh(t, "Canvas", Quad("Canvas"), m, new Vector3(0, 0, 0.002f), Quaternion.Euler(0, 180f, 0), new Vector3(w, h, 1)).GetComponent<Renderer>().shadowCastingMode = ShadowCastingMode.Off;
		}

		/// <summary>An indoor plant – enough branching, read off one seed, that no two pots look the same.</summary>
		public static void Plant(Transform root, Vector3 foot, float tall, Material leaf, Material pot, int seed)
		{
			// Every random draw comes from this generator in a fixed order, so a seed always gives
			// the same plant; adding or moving a draw changes every plant.
			var rng = new System.Random(seed);
			float R () { return (float)rng.NextDouble(); }
			var t = new GameObject("Plant").transform;
			t.SetParent(root, false); t.localPosition = foot;
			// Pot width goes from 0.42 to 0.60 as tall goes from 0 to 2.4, clamped outside that
			// range.
			float reach = Mathf.Lerp(0.42f, 0.60f, tall / 2.4f);
			Shape(t, PrimitiveType.Cylinder, new Vector3(0, 0.26f, 0), new Vector3(reach, 0.26f, reach), pot, default, "Pot");
			int stems = tall > 1.6f ? 4 : 3;
			for (int s = 0; s < stems; s++)
			{
				// Stems are spaced evenly round the pot, each twisted by up to one radian.
				float a = (float)s / stems * Mathf.PI * 2f + R();
				var tip = new Vector3(Mathf.Cos(a) * 0.32f * tall / 2f, tall * Mathf.Lerp(0.7f, 1f, R()), Mathf.Sin(a) * 0.32f * tall / 2f);
				Rod(t, new Vector3(0, 0.5f, 0), tip, 0.025f, pot, "Stem");
				int leaves = 4 + rng.Next(3);
				for (int i = 0; i < leaves; i++)
				{
					// Between 4 and 6 leaves spread from 45% to 100% of the way up the stem, each
					// nudged sideways by up to 0.125.
					float f = Mathf.Lerp(0.45f, 1f, (float)i / (leaves - 1));
					var at = Vector3.Lerp(new Vector3(0, 0.5f, 0), tip, f) + new Vector3((R() - 0.5f) * 0.25f, 0, (R() - 0.5f) * 0.25f);
					// Leaf size scales with height, clamped between 0.7 and 1.2 times the base
					// size.
					float size = Mathf.Lerp(0.26f, 0.42f, R()) * Mathf.Clamp(tall / 1.8f, 0.7f, 1.2f);
					Shape(t, PrimitiveType.Sphere, at, new Vector3(size, 0.035f, size * 0.55f), leaf, new Vector3(Mathf.Lerp(-35, 35, R()), R() * 360f, Mathf.Lerp(-25, 25, R())), "Leaf").GetComponent<Renderer>().shadowCastingMode = ShadowCastingMode.Off;
				}
			}
		}

		/// <summary>A plank floor: eight strips down the rows, each run along the columns split into two boards at a seeded offset, with dark joints between them.</summary>
		public static Texture2D Planks(Color a, Color b, int seed)
		{
			var rng = new System.Random(seed);
			var t = new Texture2D(256, 256, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat, anisoLevel = 8, name = "LairPlanks" };
			var px = new Color32[256 * 256];
			// Each board takes its shade from offs, indexed strip × 2 + seg.
			var offs = new float[24]; for (int i = 0; i < 24; i++) offs[i] = (float)rng.NextDouble();
			var shift = new float[8]; for (int s = 0; s < 8; s++) shift[s] = (float)rng.NextDouble();
			for (int row = 0; row < 256; row++)
			{
				// The 256 rows form eight strips of 32 px; fAcross is the position across the
				// current strip, from 0 to 1.
				int strip = row * 8 / 256;
				float fAcross = (row * 8 / 256f) - strip;
				for (int z = 0; z < 256; z++)
				{
					float uAlong = z / 256f;
					// The shift slides each strip's two board halves along, so board ends do not
					// line up from strip to strip.
					int seg = (uAlong + shift[strip]) % 1f < 0.5f ? 0 : 1;
					float o = offs[(strip * 2 + seg) % offs.Length];
					float grain = Mathf.PerlinNoise(uAlong * 3f + strip * 7.1f + seg * 3.3f, fAcross * 26f + strip * 1.7f) * 0.5f
						+ Mathf.PerlinNoise(uAlong * 40f + strip, fAcross * 4f) * 0.15f;
					var col = Color.Lerp(a, b, Mathf.Clamp01(o * 0.8f + grain * 0.35f));
					// dAcross is the distance in pixels to the nearest strip edge, and slit is the
					// distance to the nearest board end; either below 0.8 px darkens the texel to
					// 55%.
					float dAcross = Mathf.Min(fAcross, 1f - fAcross) * 256f / 8f;
					float dAlong = (uAlong + shift[strip]) % 1f;
					float slit = Mathf.Min(dAlong, Mathf.Min(Mathf.Abs(dAlong - 0.5f), 1f - dAlong)) * 256f;
					if (dAcross < 0.8f || slit < 0.8f) col *= 0.55f; // the dark joint between planks, and the end grain between runs
					px[row * 256 + z] = col;
				}
			}
			t.SetPixels32(px); t.Apply(true);
			return t;
		}
		/// <summary>Polished stone: a grey ground broken by pale veins.</summary>
		public static Texture2D Marble(Color ground, Color vein, int seed)
		{
			var t = new Texture2D(256, 256, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, anisoLevel = 4, name = "LairMarble" };
			var px = new Color32[256 * 256];
			// The seed shifts the noise lookups, giving a different stone per seed.
			float s = seed * 13.7f;
			for (int y = 0; y < 256; y++)
				for (int x = 0; x < 256; x++)
				{
					float fx = x / 256f, fy = y / 256f;
					float n = Mathf.PerlinNoise(fx * 4f + s, fy * 4f) * 1.0f + Mathf.PerlinNoise(fx * 9f + s, fy * 9f + 3f) * 0.5f + Mathf.PerlinNoise(fx * 21f, fy * 21f + s) * 0.25f;
					// Diagonal sine stripes are bent by the noise sum, so the veins wander.
					float v = Mathf.Abs(Mathf.Sin((fx * 2.2f + fy * 1.3f) * 6f + n * 5.5f));
					// The ninth power keeps only texels where the sine is near zero, leaving thin
					// veins.
					float vein_ = Mathf.Pow(1f - v, 9f);
					float mottle = Mathf.PerlinNoise(fx * 3f + 40f + s, fy * 3f) * 0.12f;
					// The ground is mottled between 94% and 106% of its colour; veins blend in at
					// up to 85%.
					px[y * 256 + x] = Color.Lerp(ground * (0.94f + mottle), vein, vein_ * 0.85f);
				}
			t.SetPixels32(px); t.Apply(true);
			return t;
		}
		/// <summary>A canvas: a grained ground with two soft colour bands and, on most seeds, one thin line.</summary>
		public static Texture2D Art(Color ground, Color a, Color b, Color c, int seed, int w = 192, int h = 128)
		{
			var rng = new System.Random(seed);
			float R() { return (float)rng.NextDouble(); }
			var t = new Texture2D(w, h, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, name = "LairArt" };
			var px = new Color32[w * h];
			// The split between the two bands falls between 42% and 58% up, with a 0.05 gap.
			float cut = Mathf.Lerp(0.42f, 0.58f, R()), thick = 0.05f;
			// Two soft bands across, and maybe a thin line of the third colour down the canvas.
			var bands = new[] { (0.10f, cut - thick * 0.5f, a), (cut + thick * 0.5f, 0.88f, b) };
			// There is a 60% chance of a line, placed at u from 0.2 to 0.75; -1 means none.
			float wisp = R() < 0.6f ? Mathf.Lerp(0.2f, 0.75f, R()) : -1f;
			for (int y = 0; y < h; y++)
				for (int x = 0; x < w; x++)
				{
					float u = x / (float)w, v = y / (float)h;
					float grain = Mathf.PerlinNoise(u * 6f + seed, v * 40f) * 0.18f + Mathf.PerlinNoise(u * 30f, v * 3f + seed) * 0.08f;
					Color col = ground * (0.92f + grain * 0.5f);
					foreach (var bnd in bands)
					{
						// Both bands fade in over u 0.06 to 0.10 and out over 0.90 to 0.94, and
						// soften across 0.04 at their top and bottom.
						float soft = Mathf.Min(Mathf.InverseLerp(0.06f, 0.10f, u), Mathf.InverseLerp(0.94f, 0.90f, u));
						float inBand = Mathf.Min(Mathf.InverseLerp(bnd.Item1 - 0.02f, bnd.Item1 + 0.02f, v), Mathf.InverseLerp(bnd.Item2 + 0.02f, bnd.Item2 - 0.02f, v));
						// Grain above 0.09 pushes the blend up and grain below pulls it down, so
						// band edges look painted.
						float m = Mathf.Clamp01(Mathf.Min(soft, inBand) + (grain - 0.09f) * 0.6f);
						col = Color.Lerp(col, bnd.Item3 * (0.9f + grain), m);
					}
					if (wisp > 0f)
					{
						float d = Mathf.Abs(u - wisp);
						// The line is 0.012 wide on each side, full colour at its centre.
						if (d < 0.012f) col = Color.Lerp(col, c, 1f - d / 0.012f);
					}
					px[y * w + x] = col;
				}
			t.SetPixels32(px); t.Apply(true);
			return t;
		}

		/// <summary>A slung rifle: receiver, barrel, stock and magazine – four boxes.</summary>
		public static Transform Rifle(Transform parent, Material metal, Material stock)
		{
			var g = new GameObject("Slung rifle").transform;
			g.SetParent(parent, false);
			// Parts run along +z with the barrel forward and have no colliders.
			Box(g, new Vector3(0, 0, 0.05f), new Vector3(0.05f, 0.08f, 0.5f), metal, false, 0f, "Receiver");
			Box(g, new Vector3(0, 0.005f, 0.47f), new Vector3(0.025f, 0.025f, 0.38f), metal, false, 0f, "Barrel");
			Box(g, new Vector3(0, -0.02f, -0.33f), new Vector3(0.045f, 0.10f, 0.28f), stock, false, 0f, "Stock");
			Box(g, new Vector3(0, -0.10f, 0.12f), new Vector3(0.035f, 0.16f, 0.06f), metal, false, 0f, "Magazine");
			// The true argument includes inactive children when turning shadows off.
			foreach (var r in g.GetComponentsInChildren<Renderer>(true)) r.shadowCastingMode = ShadowCastingMode.Off;
			return g;
		}
	}
}
