//
// The open water: a seabed streamed in tiles around the eye, with rock,
// coral and kelp on it, pilings under each pier, cars and junk beside
// them, a wreck or two, and schools of fish.
//
// Nothing here is made or drawn unless the camera is in the sea, close
// above it, or falling into it.
//
namespace Swing.UnityPort {

	using System.Collections.Generic;
	using UnityEngine;

	/// <summary>
	/// Runs late in the frame order, so the camera and the player's body have already moved when
	/// LateUpdate reads them.
	/// </summary>
	[DefaultExecutionOrder(995)]
	public sealed class SwingOpenSea : MonoBehaviour {

		/// <summary>
		/// Clearing this hides nothing at once; it only makes Wanted say no from the next frame on.
		/// </summary>
		public static bool Enabled = true;

		public static bool Drawn { get { return _it != null && _it._drawn; } }

		/// <summary>
		/// The still-water height in world units. Every depth in this file is measured down from
		/// here.
		/// </summary>
		public static float SeaLevel { get { return -2.0710058f; } }

		private static SwingOpenSea _it;

		/// <summary>
		/// The one-line performance summary built once a second in LateUpdate. It is empty until
		/// the first second has passed.
		/// </summary>
		public static string Report { get { return _it != null ? _it._report : ""; } }

		// Whether the land map has been made.
		public static bool Ready { get { return (_it != null) && _it._mapReady; } }

		/// <summary>
		/// These two lists run in step: the name at index i belongs to the point at index i.
		/// LayPlaces clears and fills both together.
		/// </summary>
		public static readonly List<Vector3> Landmarks = new List<Vector3>(24);
		public static readonly List<string> LandmarkNames = new List<string>(24);
		/// <summary>
		/// The centres of the schools, rebuilt every frame that StepSchools runs.
		/// </summary>
		public static readonly List<Vector3> SchoolsAt = new List<Vector3>(6);
		/// <summary>
		/// Points that fish flee from, as well as the player. StepSchools only reads this list.
		/// </summary>
		public static readonly List<Vector3> Threats = new List<Vector3>(8);

		/// <summary>
		/// The scale between this file's units and the units that SwingOcean.IsLand and the shore
		/// measures take. Positions are multiplied by it before those calls.
		/// </summary>
		private const float U = 6.76f;
		/// <summary>
		/// The side of one seabed tile. NextTile, Key and TileD2 all divide or multiply by it.
		/// </summary>
		private const float Tile = 24f;

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
		private static void Boot()
		{
			// Only one instance is made, even if the scene already holds one.
			if (FindFirstObjectByType<SwingOpenSea>() != null) {
				return;
			}

			GameObject go = new GameObject("~SwingOpenSea");
			// The object lives across scene loads, so the land map and the tiles are kept.
			DontDestroyOnLoad(go);
			go.AddComponent<SwingOpenSea>();
		}

		private void Awake()
		{
			_it = this;
		}

		private void OnDestroy()
		{
			// A second instance being destroyed must not clear the live one.
			if ((_it == this)) {
				_it = null;
			}

			// Nothing may be left to point at the texture we hand back.
			Shader.SetGlobalVector("_SwingSeaShelfRect", Vector4.zero);
		}

		//
		// The land: value noise and its fractal sum, smoothed, so the
		// masks are slopes you can read.
		//

		private static float OHash(float px, float py)
		{
			// The cell is hashed, not the point, so every point in one unit cell gets the same
			// value.
			uint x = (uint)Mathf.FloorToInt(px);
			uint y = (uint)Mathf.FloorToInt(py);
			x = x * 1664525u + 1013904223u;
			y = y * 1013904223u + 1664525u;
			x += y * 1664525u;
			y += x * 1664525u;
			x ^= x >> 16;
			y ^= y >> 16;
			x += y * 1664525u;
			y += x * 1664525u;
			x ^= x >> 16;
			y ^= y >> 16;
			// The low 24 bits divided by 2^24, so the result lies in [0, 1) with no rounding to 1.
			return (x & 0xFFFFFF) / 16777216.0f;
		}

		private static float ONoise(float px, float py)
		{
			float x0 = Mathf.Floor(px);
			float y0 = Mathf.Floor(py);
			float fx = px - x0;
			float fy = py - y0;
			// Smoothstep weights give the blend a zero slope at the cell edges, so the noise has
			// no creases.
			float sx = fx * fx * (3f - 2f * fx);
			float sy = fy * fy * (3f - 2f * fy);
			float n00 = OHash(x0, y0);
			float n10 = OHash(x0 + 1f, y0);
			float n01 = OHash(x0, y0 + 1f);
			float n11 = OHash(x0 + 1f, y0 + 1f);
			return Mathf.Lerp(Mathf.Lerp(n00, n10, sx), Mathf.Lerp(n01, n11, sx), sy);
		}

		private static float OFbm(float px, float py)
		{
			float v = 0f;
			float a = 0.5f;
			for (int i = 0; i < 4; i++) {
				v += a * ONoise(px, py);
				// Each octave doubles the frequency (2.03, so the lattices do not line up) and
				// shifts by 17.1 to decorrelate the octaves.
				float nx = px * 2.03f + 17.1f;
				px = nx;
				float ny = py * 2.03f + 17.1f;
				py = ny;
				a *= 0.5f;
			}

			// The four amplitudes add up to 0.5+0.25+0.125+0.0625 = 0.9375, so dividing by that
			// keeps the sum in 0..1.
			return v / 0.9375f;
		}

		private static float Smooth(float a, float b, float x)
		{
			// This assumes b > a. At a it gives 0 and at b it gives 1, with a smooth ease between.
			float t = Mathf.Clamp01((x - a) / (b - a));
			return (t * t * (3f - 2f * t));
		}

		// The bed as the noise paints it, before the land shapes it:
		// between about 5.9 and 12.2 units down.
		private static float PaintedDepth(float x, float z)
		{
			// The noise is 0..1, so the result is 9 × 0.65 = 5.85 to 9 × 1.35 = 12.15.
			return 9f * (0.65f + 0.7f * ONoise(x * 0.011f + 7f, z * 0.011f + 7f));
		}

		// Where the rock rises off the bed.
		public static float RockMask(float x, float z)
		{
			// The fractal noise has to pass 0.55 before any rock shows, and rock is full at 0.7.
			return Smooth(0.55f, 0.7f, OFbm(x * 0.09f + 3.1f, z * 0.09f + 3.1f));
		}

		// And where the low heads grow, one mask to where coral goes and
		// where the bed is tinted by it.
		public static float ReefMask(float x, float z)
		{
			return Smooth(0.56f, 0.66f, OFbm(x * 0.05f + 11.3f, z * 0.05f + 11.3f));
		}

		// The weed patches: the low ground, where it is not the rock.
		private static float WeedMask(float x, float z)
		{
			return Smooth(0.62f, 0.8f, ONoise(x * 0.8f + 21f, z * 0.8f + 21f));
		}

		// The kelp: patches where it is deep enough to stand.
		private static float KelpMask(float x, float z)
		{
			return Smooth(0.58f, 0.72f, ONoise(x * 0.035f + 51f, z * 0.035f + 13f));
		}

		// The one bed as this file models it: deeper away from the land,
		// held shallow at the wall's foot, and rising onto the land itself.
		private static float ShapeDepth(float x, float z)
		{
			return ShapeDepth(x, z, PaintedDepth(x, z));
		}

		private static float ShapeDepth(float x, float z, float painted)
		{
			float land = DistToLand(x, z);
			// Far from land the bed deepens by up to ShelfTo: it starts at 110 units out and the
			// full 15 is added from 420 on.
			float d = painted + ShelfTo * Smooth(110f, 420f, land);
			// Within 5 units of land the depth is capped at WallFoot (7.2). The cap eases off out
			// to 28 units.
			d = Mathf.Lerp(Mathf.Min(d, WallFoot), d, Smooth(5f, 28f, land));
			if ((land < 0f)) {
				// On land the bed rises toward 2.5 deep, reaching it 10 units in. This is what the
				// hole test in BedMesh and the test in stage 0 rely on.
				d = Mathf.Lerp(d, 2.5f, Mathf.Clamp01(-land / 10f));
			}

			return d;
		}

		// The seabed depth at a point: the shaped bed, the rock thrown up
		// on it, a ripple, and a base's levelled ground and pit.
		public static float DepthAt(float x, float z)
		{
			// PaintedDepth is computed once and passed in, so the shaping and the shader's rise
			// start from the same noise value.
			float painted = PaintedDepth(x, z);
			float d = ShapeDepth(x, z, painted);
			float rock = RockMask(x, z);
			// Rock raises the bed by 0.7 to 1.8 where its mask is full.
			d -= rock * (0.7f + 1.1f * ONoise(x * 0.31f + 3f, z * 0.31f + 9f));
			d -= 0.22f * Mathf.Sin(x * 0.29f + z * 0.19f + ONoise(x * 0.05f, z * 0.05f) * 4f);
			if ((_base)) {
				float k = BaseK(x, z);
				if ((k > 0f)) {
					// The levelled ground blends the bed toward the base's depth, fully inside the
					// flat radius.
					d = Mathf.Lerp(d, _baseDepth, k);
				}
			}

			if ((_pit)) {
				float k = PitK(x, z);
				if ((k > 0f)) {
					// Max means the pit can only deepen the bed, never raise it.
					d = Mathf.Max(d, Mathf.Lerp(d, _pitDepth, k));
				}
			}

			// The bed never comes closer than 0.8 below the surface.
			return Mathf.Max(0.8f, d);
		}

		//
		// A base in the sea: the bed levelled out round it, dug down to a
		// pit, and the rooms kept clear of fish.
		//

		private static bool _base;
		private static Vector2 _baseAt;
		private static float _baseDepth;
		private static float _baseFlat;
		private static float _baseEase;
		private static Bounds _baseRooms;
		private static bool _pit;
		private static Vector2 _pitMin;
		private static Vector2 _pitMax;
		private static float _pitDepth;
		private static float _pitEase;

		public static void Base(Vector2 at, float depth, float flat, float ease, Bounds rooms)
		{
			// With the same place and shape, only the rooms are updated. The tiles are not
			// rebuilt, so calling this every frame costs nothing.
			if (_base && _baseAt == at && Mathf.Approximately(_baseDepth, depth) && Mathf.Approximately(_baseFlat, flat) && Mathf.Approximately(_baseEase, ease)) {
				_baseRooms = rooms;
				return;
			}

			_base = true;
			_baseAt = at;
			_baseDepth = depth;
			_baseFlat = flat;
			// An ease of at least 1 keeps the Smooth in BaseK from dividing by zero.
			_baseEase = Mathf.Max(1f, ease);
			_baseRooms = rooms;
			if ((_it != null)) {
				// The bed heights change, so every built tile is thrown away and rebuilt.
				_it.Relay();
			}

			Debug.Log(string.Format("[SWING] open sea · a base on the bed at ({0:0}, {1:0}), its ground {2:0.0} m down, levelled {3:0} m round", at.x, at.y, depth, flat));
		}

		public static void NoBase()
		{
			if (!_base) {
				return;
			}

			_base = false;
			// A pit belongs to a base, so it goes too.
			_pit = false;
			if ((_it != null)) {
				_it.Relay();
			}

			Debug.Log("[SWING] open sea · the base taken up: the bed is the sea's own again");
		}

		public static void BasePit(Vector2 min, Vector2 max, float depth, float ease)
		{
			// The ease is not compared, so a call that changes only the ease is ignored.
			if (_pit && _pitMin == min && _pitMax == max && Mathf.Approximately(_pitDepth, depth)) {
				return;
			}

			_pit = true;
			_pitMin = min;
			_pitMax = max;
			_pitDepth = depth;
			// An ease of at least 0.5 keeps the Smooth in PitK from dividing by zero.
			_pitEase = Mathf.Max(0.5f, ease);
			if ((_it != null)) {
				_it.Relay();
			}

			Debug.Log(string.Format("[SWING] open sea · a pit in the base's ground, ({0:0}, {1:0}) to ({2:0}, {3:0}), {4:0.0} m down", min.x, min.y, max.x, max.y, depth));
		}

		private static float PitK(float x, float z)
		{
			// The distance outside the rectangle on each axis. Inside it both are 0, so k is 1.
			float dx = Mathf.Max(0f, Mathf.Max(_pitMin.x - x, x - _pitMax.x));
			float dz = Mathf.Max(0f, Mathf.Max(_pitMin.y - z, z - _pitMax.y));
			return 1f - Smooth(0f, _pitEase, Mathf.Sqrt(dx * dx + dz * dz));
		}

		private static float BaseK(float x, float z)
		{
			if (!_base) {
				return 0f;
			}

			float dx = x - _baseAt.x;
			float dz = z - _baseAt.y;
			float d = Mathf.Sqrt(dx * dx + dz * dz);
			// k is 1 within the flat radius and falls to 0 at flat + ease.
			return 1f - Smooth(_baseFlat, _baseFlat + _baseEase, d);
		}

		// A point inside the rooms pushed out through the nearest side or
		// the top.
		private static Vector3 OutOfBase(Vector3 p)
		{
			// A point outside the rooms, or any point when there is no base, comes back unchanged.
			if (!_base || !_baseRooms.Contains(p)) {
				return p;
			}

			Vector3 min = _baseRooms.min;
			Vector3 max = _baseRooms.max;
			float toMinX = p.x - min.x;
			float toMaxX = max.x - p.x;
			float toMinZ = p.z - min.z;
			float toMaxZ = max.z - p.z;
			float toTop = max.y - p.y;
			// The point leaves by the face it is nearest to, but never through the floor. On a tie
			// the checks go in order: −x, +x, −z, +z, then the top.
			float best = Mathf.Min(Mathf.Min(toMinX, toMaxX), Mathf.Min(Mathf.Min(toMinZ, toMaxZ), toTop));
			if (best == toMinX) {
				// The point is put 0.5 beyond the face, so it is no longer inside the rooms.
				p.x = min.x - 0.5f;
			}
			else if (best == toMaxX) {
				p.x = max.x + 0.5f;
			}
			else if (best == toMinZ) {
				p.z = min.z - 0.5f;
			}
			else if (best == toMaxZ) {
				p.z = max.z + 0.5f;
			}
			else {
				p.y = max.y + 0.5f;
			}

			return p;
		}

		// The bed changed: every tile is made again.
		private void Relay()
		{
			// The loop runs over a copy, because Forget removes entries from the dictionary.
			foreach (Tile_ tl in new List<Tile_>(_tiles.Values)) {
				Forget(tl);
			}

			// The tile being built has just been destroyed, so it must not be continued.
			_building = null;
		}

		//
		// Where a thing sits on the bed.
		//

		public static float BedY(float x, float z)
		{
			return SeaLevel - DepthAt(x, z);
		}

		//
		// The signed distance to the land, from a map made once from the
		// shoreline (negative on land).
		//

		private int _mapW = 0;
		private int _mapH = 0;
		private float _mapX0 = 0f;
		private float _mapZ0 = 0f;
		private bool _mapReady = false;
		private float[] _dist = null;

		private static float DistToLand(float x, float z)
		{
			SwingOpenSea t = _it;
			if ((t == null) || !t._mapReady) {
				// With no map, or outside it, the point counts as far out to sea, so no land
				// shaping happens there.
				return 999f;
			}
			// Map values sit at the centres of the cells, hence the −0.5. The 6 here must equal
			// MapCell.
			float fx = (x - t._mapX0) / 6f - 0.5f;
			float fz = (z - t._mapZ0) / 6f - 0.5f;
			int ix = Mathf.FloorToInt(fx);
			int iz = Mathf.FloorToInt(fz);
			// A point needs a full 2×2 block of cells to interpolate from. Points in the last row
			// or column count as outside.
			if ((ix < 0) || (iz < 0) || (ix >= t._mapW - 1) || (iz >= t._mapH - 1)) {
				return 999f;
			}

			float frx = fx - ix;
			float frz = fz - iz;
			int i = iz * t._mapW + ix;
			float a = Mathf.Lerp(t._dist[i], t._dist[i + 1], frx);
			float b = Mathf.Lerp(t._dist[i + t._mapW], t._dist[i + t._mapW + 1], frx);
			return Mathf.Lerp(a, b, frz);
		}

		// Rows of the land mask for 1.5 ms a frame, then the distances;
		// made again whenever the waterfront is rebuilt.
		private int _mapRow = -1;

		private static int _shoreBuilds = -1;

		private void StepMap()
		{
			// The map is rebuilt only when the waterfront's build count changes.
			if (_mapReady && (_shoreBuilds == SwingWaterfront.Builds)) {
				return;
			}

			if (!SwingShoreline.Ready) {
				return;
			}

			// A change in the waterfront restarts the map from row 0, even in the middle of a
			// build.
			if (_mapRow < 0 || _shoreBuilds != SwingWaterfront.Builds) {
				_shoreBuilds = SwingWaterfront.Builds;
				_mapReady = false;

				// The map covers the shore's extent in this file's units plus 520 on each side.
				// Both sides are counted, hence the × 2.
				float hx = SwingOcean.ShoreX / U + 520f;
				float hz = SwingOcean.ShoreZ / U + 520f;
				_mapW = Mathf.CeilToInt(hx * 2f / MapCell);
				_mapH = Mathf.CeilToInt(hz * 2f / MapCell);
				_mapX0 = -hx;
				_mapZ0 = -hz;
				_land = new bool[_mapW * _mapH];
				_dist = new float[_mapW * _mapH];
				_mapRow = 0;
			}

			float s0 = Time.realtimeSinceStartup;
			// About 1.5 ms of rows per frame. At least one row is tested per frame only if a row
			// fits in the budget.
			while ((_mapRow < _mapH) && ((Time.realtimeSinceStartup - s0) * 1000f < 1.5f)) {
				float z = _mapZ0 + (_mapRow + 0.5f) * MapCell;
				for (int ix = 0; ix < _mapW; ix++) {
					// Cell centres are tested, converted into the land's units by U.
					_land[_mapRow * _mapW + ix] = SwingOcean.IsLand((_mapX0 + (ix + 0.5f) * MapCell) * U, z * U);
				}

				_mapRow++;
			}

			if (_mapRow < _mapH) {
				return;
			}

			// The distances are only built once every row has been sampled, in the same frame the
			// last row finishes.
			BuildSignedDistances(_land, _dist, _mapW, _mapH);

			_mapReady = true;
			// The mask is no longer needed once the distances exist.
			_land = null;
			ShelfToShader();

			Debug.Log(string.Format("[SWING] open sea · the land map made: {0} x {1} at {2} m, the shelf handed to the sea's surface", _mapW, _mapH, MapCell));
		}

		//
		// The map's field from its mask: a two-pass chamfer distance to the
		// nearest cell of the other kind, then signed.
		//

		private bool[] _land = null;

		private static void BuildSignedDistances(bool[] land, float[] f, int W, int H)
		{
			// The chamfer steps are one cell straight across and √2 cells on a diagonal.
			float s = MapCell;
			float d = s * 1.41421f;

			for (int y = 0; y < H; y++) {
				for (int x = 0; x < W; x++) {
					int i = y * W + x;
					bool solid = land[i];
					float best = 1e6f;

					if ((x > 0)) {
						// A neighbour of the other kind is one step away. A neighbour of the same
						// kind passes on its own distance plus one step.
						best = Mathf.Min(best, (land[i - 1] == solid) ? f[i - 1] + s : s);
					}

					if ((y > 0)) {
						best = Mathf.Min(best, (land[i - W] == solid) ? f[i - W] + s : s);
					}

					if ((x > 0) && y > 0) {
						best = Mathf.Min(best, (land[i - W - 1] == solid) ? f[i - W - 1] + d : d);
					}

					if ((x < W - 1) && y > 0) {
						best = Mathf.Min(best, (land[i - W + 1] == solid) ? f[i - W + 1] + d : d);
					}

					f[i] = best;
				}
			}

			// The backward pass covers the neighbours the forward pass could not see. Without it,
			// distances are only correct up and to the left.
			for (int y = H - 1; y >= 0; y--) {
				for (int x = W - 1; x >= 0; x--) {
					int i = y * W + x;
					bool solid = land[i];
					float best = f[i];

					if ((x < W - 1)) {
						best = Mathf.Min(best, (land[i + 1] == solid) ? f[i + 1] + s : s);
					}

					if ((y < H - 1)) {
						best = Mathf.Min(best, (land[i + W] == solid) ? f[i + W] + s : s);
					}

					if ((x < W - 1) && y < H - 1) {
						best = Mathf.Min(best, (land[i + W + 1] == solid) ? f[i + W + 1] + d : d);
					}

					if ((x > 0) && y < H - 1) {
						best = Mathf.Min(best, (land[i + W - 1] == solid) ? f[i + W - 1] + d : d);
					}

					f[i] = best;
				}
			}

			for (int i = 0; i < f.Length; i++) {
				if ((land[i])) {
					// Land is made negative. A land cell next to water ends up at −6, and a water
					// cell next to land at +6.
					f[i] = -f[i];
				}
			}
		}

		//
		// The shader's read of the same rule: the land's rise of the bed at
		// a quarter of the map's resolution, uploaded so the sea's own
		// pixels agree with the bed.
		//

		private Texture2D _shelfTex = null;

		private void ShelfToShader()
		{
			// A quarter of the map's resolution, but never less than 2×2.
			int W = Mathf.Max(2, _mapW / 4);
			int H = Mathf.Max(2, _mapH / 4);
			if ((_shelfTex == null)) {
				_shelfTex = new Texture2D(W, H, TextureFormat.RGBA32, false, true) { name = "OpenSeaShelf" };
				_shelfTex.wrapMode = TextureWrapMode.Clamp;
				_shelfTex.filterMode = FilterMode.Bilinear;
			}
			else {
				// The texture is reused when the map is rebuilt, so the global texture still
				// points at the same object.
				_shelfTex.Reinitialize(W, H);
			}

			Color32[] px = new Color32[W * H];
			float sx = _mapW * MapCell / W;
			float sz = _mapH * MapCell / H;
			for (int y = 0; y < H; y++) {
				for (int x = 0; x < W; x++) {
					float wx = _mapX0 + (x + 0.5f) * sx;
					float wz = _mapZ0 + (y + 0.5f) * sz;
					float painted = PaintedDepth(wx, wz);
					// Only the land's change to the bed is stored, not the full depth. The
					// shader's own noise is expected to supply the rest.
					float rise = ShapeDepth(wx, wz, painted) - painted;

					// The rise from -8 up to 24, held.
					px[y * W + x] = new Color32((byte)Mathf.RoundToInt(Mathf.Clamp01((rise + 8f) / 32f) * 255f), 0, 0, 255);
				}
			}

			_shelfTex.SetPixels32(px);
			_shelfTex.Apply(false, false);
			Shader.SetGlobalTexture("_SwingSeaShelf", _shelfTex);
			// The rectangle is the map's world origin and size, so the shader can turn a world
			// position into texture coordinates.
			Shader.SetGlobalVector("_SwingSeaShelfRect", new Vector4(_mapX0, _mapZ0, _mapW * MapCell, _mapH * MapCell));
		}

		//
		// Materials and textures, made once: the bed's sand, the things'
		// grained surface, the reef materials from SwingDam.OpenKit, the
		// kelp on its own waving shader, and the drifting snow.
		//

		private bool _looksTried = false;
		private bool _looksOk = false;

		private Material _bedMat = null;
		private Material _thingMat = null;
		private Material _reefHard = null;
		private Material _reefSoft = null;
		private Material _kelpMat = null;
		private Material _snowMat = null;

		private Texture2D _caustics = null;

		private bool Looks()
		{
			// The materials are tried once. A failure here is never retried, and the sea stays
			// unmade.
			if ((_looksTried)) {
				return _looksOk;
			}

			_looksTried = true;
			Shader water = Shader.Find("Swing/OpenSeaBed");
			Shader wonky = Shader.Find("Swing/OpenSeaKelp");
			Shader snow = Shader.Find("Swing/OpenSeaSnow");
			if (water == null || !water.isSupported) {
				Debug.LogWarning("[SWING] open sea · Swing/OpenSeaBed is missing or not supported here: nothing is made");
				return false;
			}

			// The caustics texture is set as a global once; the shaders read it by that name.
			_caustics = SwingDam.OpenKit.Caustics();
			Shader.SetGlobalTexture("_OpenSeaCausticTex", _caustics);

			// The ground: sand, the caustic at its scale.
			_bedMat = new Material(water) { name = "OpenSeaBed" };
			_bedMat.SetTexture("_MainTex", SwingDam.OpenKit.Sand());
			_bedMat.SetFloat("_Tile", 2.6f);
			_bedMat.SetFloat("_CausticK", 1.25f);
			_bedMat.SetFloat("_Drain", 0.25f);

			// Things: the grained surface.
			_thingMat = new Material(water) { name = "OpenSeaThings" };
			_thingMat.SetTexture("_MainTex", Grain());
			_thingMat.SetFloat("_Tile", 1.3f);
			_thingMat.SetFloat("_CausticK", 1f);
			_thingMat.SetFloat("_Drain", 0.2f);

			Material hard;
			Material soft;
			SwingDam.OpenKit.ReefMaterials(out hard, out soft);
			Shader reef = Shader.Find("Swing/OpenSeaReef");
			if ((hard != null && reef != null) && reef.isSupported) {
				_reefHard = new Material(reef) { name = "OpenSeaReefHard" };
				// The kit's reef materials are copied onto this file's reef shader, and the
				// originals are destroyed.
				_reefHard.CopyPropertiesFromMaterial(hard);
				_reefSoft = new Material(reef) { name = "OpenSeaReefSoft" };
				_reefSoft.CopyPropertiesFromMaterial(soft);
				_reefHard.SetFloat("_Drain", 0.2f);
				_reefSoft.SetFloat("_Drain", 0.2f);
				// If the reef shader is missing, the reef materials stay null, and reef meshes are
				// built but never drawn.
				Object.Destroy(hard);
				Object.Destroy(soft);
			}

			// Kelp on the waving shader, with the sea's surge in its globals.
			if ((wonky != null && wonky.isSupported)) {
				_kelpMat = new Material(wonky) { name = "OpenSeaKelp" };
				_kelpMat.SetTexture("_MainTex", KelpBlade());
				_kelpMat.SetColor("_Color", Color.white);
				_kelpMat.SetFloat("_Surge", 0.7f);
			}

			if ((snow != null && snow.isSupported)) {
				_snowMat = new Material(snow) { name = "OpenSeaSnow" };
			}
			_looksOk = true;
			return true;
		}

		private static Texture2D Grain()
		{
			Color32[] px = new Color32[64 * 64];
			for (int y = 0; y < 64; y++) {
				for (int x = 0; x < 64; x++) {
					float f = Mathf.Sin(x * 0.39f) * Mathf.Sin(y * 0.29f + x * 0.1f);
					float n = OHash(x * 7.1f, y * 3.3f);
					// About 7% of the pixels (hash above 0.93) are darkened by an extra 0.2, as
					// specks.
					byte c = (byte)(Mathf.Clamp01(0.86f + 0.08f * f + 0.12f * (n - 0.5f) - (n > 0.93f ? 0.2f : 0f)) * 255);
					px[y * 64 + x] = new Color32(c, c, c, 255);
				}
			}

			Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, true, true) { name = "OpenSeaGrain" };
			tex.wrapMode = TextureWrapMode.Repeat;
			tex.filterMode = FilterMode.Trilinear;
			tex.SetPixels32(px);
			tex.Apply(true, false);
			return tex;
		}

		// The blade's light and shade: darker at the spine, lighter to the
		// edges, and banded along its length.
		private static Texture2D KelpBlade()
		{
			// The texture is made linear (the last argument is true), so in linear colour space
			// the colours are converted by hand.
			bool lin = QualitySettings.activeColorSpace == ColorSpace.Linear;
			Color[] px = new Color[32 * 128];
			for (int y = 0; y < 128; y++) {
				for (int x = 0; x < 32; x++) {
					float t = (x + 0.5f) / 32f;
					float u = (y + 0.5f) / 128f;
					float d = Mathf.Abs(t - 0.5f) * 2f;
					Color c = Color.Lerp(new Color(0.22f, 0.21f, 0.08f), new Color(0.4f, 0.37f, 0.14f), Mathf.Clamp01(d * 1.3f));
					if ((d < 0.12f)) {
						c *= 0.7f;
					}

					c *= 0.88f + 0.12f * Mathf.Sin(u * 70f + d * 9f);
					c.a = 1f;
					// The spine is the middle 12% of the width, darkened to 70%.
					px[y * 32 + x] = lin ? c.linear : c;
				}
			}

			Texture2D tex = new Texture2D(32, 128, TextureFormat.RGBA32, true, true) { name = "OpenSeaKelpBlade" };
			tex.wrapMode = TextureWrapMode.Repeat;
			tex.filterMode = FilterMode.Trilinear;
			tex.SetPixels(px);
			tex.Apply(true, false);
			return tex;
		}

		private static Color Lin(float r, float g, float b)
		{
			Color c = new Color(r, g, b, 1f);
			// The same conversion as the blade: vertex colours are given in gamma and turned
			// linear when the project is linear.
			return (QualitySettings.activeColorSpace == ColorSpace.Linear) ? c.linear : c;
		}

		// And the globals set every frame it draws: the light, the
		// caustic, the surge, the water's haze and the sun.

		private static readonly int GLight = Shader.PropertyToID("_OpenSeaLight");
		private static readonly int GCaustic = Shader.PropertyToID("_OpenSeaCaustic");
		private static readonly int GSurge = Shader.PropertyToID("_OpenSeaSurge");
		private static readonly int GWater = Shader.PropertyToID("_OpenSeaWater");
		private static readonly int GSun = Shader.PropertyToID("_OpenSeaSun");

		private static readonly int IdPhase = Shader.PropertyToID("_Phase");
		private static readonly int IdSwim = Shader.PropertyToID("_Swim");

		//
		// The tiles: 24 m of bed each, built nearest first within reach of
		// the eye, a little each frame.
		//

		private const int TileN = 24;
		/// <summary>
		/// Tiles are built out to 72 beyond their near edge, but kept out to 130 from their centre.
		/// The gap stops tiles being remade as the eye moves back and forth.
		/// </summary>
		private const float BuildR = 72f;
		private const float KeepR = 130f;
		/// <summary>
		/// The tile count above which the farthest tiles are forgotten, even those in reach.
		/// </summary>
		private const int MaxTiles = 48;
		private const float BudgetMs = 2.6f;
		private const float WakeAbove = 7f;

		// The bed's greatest depth at the foot of the wall, how much deeper
		// it gets far from the land, and the land map's cell.
		private const float WallFoot = 7.2f;
		private const float ShelfTo = 15f;
		/// <summary>
		/// This must equal the 6 written directly into DistToLand.
		/// </summary>
		private const float MapCell = 6f;

		private readonly System.Collections.Generic.Dictionary<long, Tile_> _tiles = new System.Collections.Generic.Dictionary<long, Tile_>(96);
		private readonly System.Collections.Generic.List<Tile_> _order = new System.Collections.Generic.List<Tile_>(96);
		private bool _drawn = false;
		private bool _want = false;
		private Vector3 _wantAt;

		private Tile_ _building;
		private Transform _root;
		private int _tilesMade;
		private int _piecesMade;
		private float _buildMs;
		private float _stepMs;
		private float _buildMax;
		private int _frames;
		private float _perfAt;
		private string _report = "";
		private SwingPlayerMotor _motor;
		private Rigidbody _rb;

		// A tile through its stages: bed, candidates, reef and kelp, collider.
		private sealed class Tile_ {
			public int ix;

			public int iz;

			public Transform t;

			public float seen;

			public bool done;

			public bool empty;

			public int stage;

			public SwingDam.OpenKit.Reef reef;

			public KelpBuilder kelp;

			public int cand;

			public GameObject bed;

			public readonly System.Collections.Generic.List<Mesh> meshes = new System.Collections.Generic.List<Mesh>(4);
		}

		private static long Key(int ix, int iz)
		{
			// ix goes in the high 32 bits and iz in the low ones. The cast to uint stops a
			// negative iz from sign-extending over ix.
			return ((long)ix << 32) ^ (uint)iz;
		}

		// The nearest unbuilt tile inside the reach.
		private Tile_ NextTile(Vector3 at)
		{
			// The search covers 3 tiles either way, a 7×7 block. 3 × 24 = 72 covers BuildR.
			int reachL = Mathf.CeilToInt(3f);
			int cx = Mathf.FloorToInt(at.x / Tile);
			int cz = Mathf.FloorToInt(at.z / Tile);
			Tile_ best = null;
			float bestD = float.MaxValue;
			for (int dz = -reachL; dz <= reachL; dz++) {
				for (int dx = -reachL; dx <= reachL; dx++) {
					int ix = cx + dx;
					int iz = cz + dz;
					float wx = (ix + 0.5f) * Tile - at.x;
					float wz = (iz + 0.5f) * Tile - at.z;
					// Nearest the tile's edge, not its centre.
					float d = Mathf.Sqrt(wx * wx + wz * wz) - 16.8f;
					if (d > BuildR || d >= bestD) {
						continue;
					}

					Tile_ t;
					if (_tiles.TryGetValue(Key(ix, iz), out t) && t.done) {
						continue;
					}

					bestD = d;
					// A tile that was found but is unfinished is continued. Otherwise a fresh tile
					// is made, and it is only added to the dictionary by StepTiles.
					best = t ?? new Tile_ { ix = ix, iz = iz };
				}
			}

			return best;
		}

		// Build steps while the budget lasts, then forget the tiles gone
		// out of reach and past the cap.
		private void StepTiles(Vector3 at, float budgetMs)
		{
			float s0 = Time.realtimeSinceStartup;
			int tries = 0;
			// Besides the time budget, at most 64 steps are taken per frame.
			while ((Time.realtimeSinceStartup - s0) * 1000f < budgetMs && tries++ < 64) {
				if ((_building == null)) {
					_building = NextTile(at);
					if ((_building == null)) {
						break;
					}

					// The tile is registered as soon as it starts, so NextTile and the culling can
					// both see it.
					_tiles[Key(_building.ix, _building.iz)] = _building;
				}

				if (BuildStep(_building)) {
					_building.done = true;
					_building.seen = Time.unscaledTime;
					_building = null;
					_tilesMade++;
				}
			}

			float spent = (Time.realtimeSinceStartup - s0) * 1000f;
			_buildMs += spent;
			if ((spent > _buildMax)) {
				_buildMax = spent;
			}

			// Culling runs when the cap is passed, and every 30th frame in any case.
			if ((_tiles.Count > MaxTiles) || Time.frameCount % 30 == 0) {
				_order.Clear();
				foreach (System.Collections.Generic.KeyValuePair<long, Tile_> kv in _tiles) {
					// The tile being built is never culled here. Forgetting it would leave
					// _building pointing at destroyed objects.
					if ((kv.Value != _building)) {
						_order.Add(kv.Value);
					}
				}

				// Farthest first. The loop stops at the first tile that is both in keep range and
				// within the cap.
				_order.Sort((a, b) => TileD2(b, at).CompareTo(TileD2(a, at)));
				foreach (Tile_ t in _order) {
					if (!(TileD2(t, at) > KeepR * KeepR || _tiles.Count > MaxTiles)) {
						break;
					}

					Forget(t);
				}
			}
		}

		private static float TileD2(Tile_ tl, Vector3 at)
		{
			float dx = (tl.ix + 0.5f) * Tile - at.x;
			float dz = (tl.iz + 0.5f) * Tile - at.z;
			return dx * dx + dz * dz;
		}

		private void Forget(Tile_ tl)
		{
			_tiles.Remove(Key(tl.ix, tl.iz));
			// The meshes belong to the tile and are destroyed with it. Materials are shared, so
			// they are left alone.
			foreach (Mesh m in tl.meshes) {
				if ((m != null)) {
					Object.Destroy(m);
				}
			}

			if ((tl.t != null)) {
				Object.Destroy((tl.t).gameObject);
			}
		}

		// One step of a tile: 0 the bed and the tile's root, 1 the
		// candidates (four per step, 64 in all) and the riprap, 2 the
		// reef and kelp meshes, 3 the bed's collider. Returns whether the
		// tile is finished.
		private bool BuildStep(Tile_ tl)
		{
			float x0 = tl.ix * Tile;
			float z0 = tl.iz * Tile;

			if (tl.stage == 0) {
				// A tile well inside the land has nothing in it.
				bool any = false;
				// A 5×5 grid of points on the tile, corners and edges included.
				for (int jz = 0; jz <= 4 && !any; jz++) {
					for (int jx = 0; jx <= 4 && !any; jx++) {
						// If any point is less than 12 deep into the land, the tile is built.
						if (DistToLand(x0 + jx * Tile / 4f, z0 + jz * Tile / 4f) > -12f) {
							any = true;
						}
					}
				}

				if (!any) {
					// A tile fully inland counts as done and empty, with no transform. The report
					// skips it.
					tl.empty = true;
					return true;
				}

				tl.t = new GameObject("Sea tile " + tl.ix + "," + tl.iz).transform;
				tl.t.SetParent(_root, false);
				tl.t.position = new Vector3(x0, 0f, z0);

				Mesh sm = BedMesh(tl.ix, tl.iz);
				if ((sm != null)) {
					tl.meshes.Add(sm);
					tl.bed = Piece(tl.t, "Bed", sm, _bedMat);
				}

				tl.reef = new SwingDam.OpenKit.Reef();
				tl.kelp = new KelpBuilder();
				tl.stage = 1;
				tl.cand = 0;
				return false;
			}

			if (tl.stage == 1) {
				// Eight rows of eight 3-unit cells fill the 24-unit tile. Four per step, that
				// takes 16 steps.
				int step = Mathf.Min(64, tl.cand + 4);
				while (tl.cand < step) {
					Candidate(tl, x0, z0, tl.cand % 8, tl.cand / 8, 3f);
					tl.cand++;
				}

				if (tl.cand < 64) {
					return false;
				}

				Riprap(tl, x0, z0);
				tl.stage = 2;
				return false;
			}

			if (tl.stage == 3) {
				// The bed is the one piece with a collider, from the mesh
				// already up.
				if (tl.bed != null) {
					// The collider comes last and alone, so the cost of cooking it falls on its
					// own step.
					tl.bed.AddComponent<MeshCollider>().sharedMesh = tl.bed.GetComponent<MeshFilter>().sharedMesh;
				}

				return true;
			}

			Mesh hard;
			Mesh soft;
			// Everything queued by the candidates and the riprap is turned into meshes in one
			// step.
			tl.reef.Build("OpenSeaReef " + tl.ix + "," + tl.iz, out hard, out soft);
			if ((hard != null && _reefHard != null)) {
				tl.meshes.Add(hard);
				Piece(tl.t, "Reef hard", hard, _reefHard);
			}

			if ((soft != null && _reefSoft != null)) {
				tl.meshes.Add(soft);
				Piece(tl.t, "Reef soft", soft, _reefSoft);
			}

			Mesh km = tl.kelp.Build("OpenSeaKelp " + tl.ix + "," + tl.iz);
			if ((km != null && _kelpMat != null)) {
				tl.meshes.Add(km);
				Piece(tl.t, "Kelp", km, _kelpMat);
			}

			// The builders are dropped once built, so they do not hold their lists for the tile's
			// lifetime.
			tl.reef = null;
			tl.kelp = null;
			tl.stage = 3;
			return false;
		}

		private static GameObject Piece(Transform parent, string name, Mesh mesh, Material mat)
		{
			GameObject go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
			go.transform.SetParent(parent, false);
			go.GetComponent<MeshFilter>().sharedMesh = mesh;
			MeshRenderer r = go.GetComponent<MeshRenderer>();
			r.sharedMaterial = mat;
			// Shadows, probes and dynamic occlusion are all off for every piece made here.
			r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			r.receiveShadows = false;

			// No light probes or reflection probes.
			r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
			r.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
			r.allowOcclusionWhenDynamic = false;
			return go;
		}

		// One tile's bed, N by N cells, each vertex at its bed height,
		// coloured by what lies there; cells deep inside the land are left
		// out.
		private float _placeBed;

		private Mesh BedMesh(int ix, int iz)
		{
			float x0 = ix * Tile;
			float z0 = iz * Tile;
			int cells = TileN;
			int side = cells + 1;
			// One extra ring of samples around the tile, so the edge normals use the heights of
			// the neighbouring tiles and the seams shade alike.
			float[] height = new float[(side + 2) * (side + 2)];
			for (int jz = -1; jz <= cells + 1; jz++) {
				for (int jx = -1; jx <= cells + 1; jx++) {
					height[(jz + 1) * (side + 2) + (jx + 1)] = BedY(x0 + jx * Tile / cells, z0 + jz * Tile / cells);
				}
			}

			Vector3[] verts = new Vector3[side * side];
			Vector3[] norms = new Vector3[side * side];
			Color[] cols = new Color[side * side];
			bool[] hole = new bool[side * side];

			// White under the sand texture, rock where the rock mask is,
			// weed patches on the low ground, a coral tint, and a pale band
			// at the land's edge.
			Color white = Color.white;
			Color sand = Lin(0.52f, 0.47f, 0.52f);
			Color rock = Lin(0.82f, 0.55f, 0.6f);
			Color weed = Lin(0.32f, 0.38f, 0.2f);
			Color hard = Lin(0.55f, 0.55f, 0.5f);
			Color soft = Lin(0.9f, 0.72f, 0.7f);

			float step = Tile / cells;
			for (int jz = 0; jz < side; jz++) {
				for (int jx = 0; jx < side; jx++) {
					float wx = x0 + jx * step;
					float wz = z0 + jz * step;
					int vi = jz * side + jx;
					int hi = (jz + 1) * (side + 2) + (jx + 1);
					verts[vi] = new Vector3(jx * step, height[hi], jz * step);

					// The normal from the neighbours' differences.
					norms[vi] = new Vector3(height[hi - 1] - height[hi + 1], 2f * step, height[hi - (side + 2)] - height[hi + (side + 2)]).normalized;
					float rock2 = RockMask(wx, wz);
					float weed2 = WeedMask(wx, wz) * (1f - rock2);
					float reef2 = ReefMask(wx, wz);
					float land = DistToLand(wx, wz);
					if ((_base)) {
						float k = 1f - BaseK(wx, wz);

						// Under a base the ground is bare: no rock, no weed,
						// no coral.
						rock2 *= k;
						weed2 *= k;
						reef2 *= k;
					}

					Color c = white;
					c = Color.Lerp(c, Color.Lerp(sand, rock, Smooth(0.5f, 0.8f, ONoise(wx * 0.9f + 17f, wz * 0.9f))), rock2);
					c = Color.Lerp(c, weed, weed2 * 0.55f);
					c = Color.Lerp(c, soft, reef2 * 0.35f);
					// The pale band is full at the wall, fades from 2 units out and is gone by 18.
					c = Color.Lerp(c, hard, (1f - Smooth(2f, 18f, land)) * 0.6f);

					// The noise's mottling over all of it.
					c *= 0.92f + 0.16f * ONoise(wx * 0.23f, wz * 0.23f + 40f);
					c.a = 1f;
					cols[vi] = c;
					// Cells more than 9 deep into the land count as holes.
					hole[vi] = (land < -9f);
				}
			}

			List<int> idx = new List<int>(cells * cells * 6);
			for (int jz = 0; jz < cells; jz++) {
				for (int jx = 0; jx < cells; jx++) {
					int a = jz * side + jx;
					int b = a + 1;
					int c = a + side;
					int d = c + 1;
					// A quad is dropped only if all four corners are holes, so the bed still meets
					// the wall.
					if ((hole[a] && hole[b] && hole[c] && hole[d]))
						continue;
					// Quads that SwingCrocHall.PipeThroughBed names are left out, tested at the
					// cell's centre and its mean height.
					if (
						SwingCrocHall.PipeThroughBed(
							x0 + (jx + 0.5f) * step,
							(verts[a].y + verts[d].y) * 0.5f,
							z0 + (jz + 0.5f) * step
						)
					)
						continue;
					idx.Add(a);
					idx.Add(c);
					idx.Add(b);
					idx.Add(b);
					idx.Add(c);
					idx.Add(d);
				}
			}

			if (idx.Count == 0) {
				// A tile that is all holes gets no bed, and so no collider in stage 3.
				return null;
			}

			Mesh m = new Mesh { name = "OpenSeaBed " + ix + "," + iz, vertices = verts, normals = norms, colors = cols };
			m.SetTriangles(idx, 0);
			m.RecalculateBounds();
			return m;
		}

		// A hash in 0..1 for a cell and a salt.
		private static float H01(float x, float z, float k)
		{
			// The salt k gives each use an independent value for the same cell.
			return OHash(x * 3.7f + k * 11.3f, z * 2.9f - k * 5.1f);
		}

		//
		// The dressing: one candidate per 3 m cell, becoming a rock (with
		// perhaps a coral on top), a coral head, a kelp clump, or rarely a
		// lone piece, by the masks.
		//

		private void Candidate(Tile_ tl, float x0, float z0, int ci, int cj, float cell)
		{
			float cx = x0 + ci * cell;
			float cz = z0 + cj * cell;
			// The point is jittered within 15% to 85% of the cell, so it never sits on a cell
			// edge.
			float wx = cx + (0.15f + 0.7f * H01(cx, cz, 1)) * cell;
			float wz = cz + (0.15f + 0.7f * H01(cx, cz, 2)) * cell;

			// Nothing on the wall, or near it.
			if (DistToLand(wx, wz) < 3.5f) {
				return;
			}

			// Nothing on a base's levelled ground.
			if (_base && BaseK(wx, wz) > 0.02f) {
				return;
			}

			float u = H01(cx, cz, 3);
			float sz = H01(cx, cz, 4);
			float ph = H01(cx, cz, 5) * 6.283f;
			// The seed is at least 1.
			int seed = 1 + (int)(H01(cx, cz, 6) * 1e6f);

			float depth = DepthAt(wx, wz);
			// The point is set 0.05 into the bed, so pieces do not float on it.
			Vector3 local = new Vector3(wx - x0, SeaLevel - depth - 0.05f, wz - z0);

			float rock = RockMask(wx, wz);
			float reef = ReefMask(wx, wz);
			float kelp = KelpMask(wx, wz) * (1f - rock * 0.6f);
			// near is 1 at depths up to 12 and 0 from 24 on. Tile is used here as a depth of 24.
			float near = 1f - Smooth(12f, Tile, depth);

			// A rock where the rock mask is, and a coral on some of their
			// tops in the shallows.
			if (rock > 0.3f && u < 0.36f * rock) {
				tl.reef.Rock(local - Vector3.up * 0.2f, 1.4f + 2.4f * sz, 0.7f + 1.4f * sz * rock, ph, seed, 0.6f * near + 0.2f);
				_piecesMade++;
				if (near > 0.3f && H01(cx, cz, 7) < 0.45f * near) {
					Vector3 pin = local + new Vector3(0, 0.6f + 1.2f * sz * rock, 0);
					tl.reef.Piece(0, pin, H01(cx, cz, 8), H01(cx, cz, 9), ph + 1.3f, seed + 7, 0.9f);
					_piecesMade++;
				}

				// A rock takes the cell. Reef, kelp and lone pieces are not tried there.
				return;
			}

			if (reef > 0.2f && u < (0.15f + 0.35f * reef) * (0.35f + 0.65f * near)) {
				// Coral heads where the reef mask is, more of them nearer
				// the surface.
				int kind = near > 0.6f ? (H01(cx, cz, 10) < 0.5f ? 0 : 2) : 1;
				tl.reef.Piece(kind, local, H01(cx, cz, 11), sz, ph, seed, 1.15f + 0.45f * H01(cx, cz, 12));
				_piecesMade++;
				return;
			}

			if (kelp > 0.25f && depth < 20f && u < 0.75f * kelp) {
				// A clump rooted here: a few blades, each its own height,
				// phase and yaw, none up to the surface.
				int blades = 1 + (int)(H01(cx, cz, 13) * 3f);
				for (int k = 0; k < blades; k++) {
					Vector3 foot = local + new Vector3((H01(cx, cz, 14 + k) - 0.5f) * 2.2f, -0.1f, (H01(cx, cz, 17 + k) - 0.5f) * 2.2f);
					// Blades are capped 1.6 short of the surface. A blade shorter than 1.5 is
					// dropped.
					float h = Mathf.Min(depth - 1.6f, 4.5f + 9f * H01(cx, cz, 20 + k));
					if (h > 1.5f) {
						tl.kelp.Strand(foot, h, H01(cx, cz, 23 + k) * 6.28f, H01(cx, cz, 26 + k) * 3.14f);
					}
				}

				return;
			}

			// Rarely, a lone piece on the open bed: a coral in the shallows,
			// otherwise a rock.
			if (u > 0.972f) {
				if (near > 0.5f && H01(cx, cz, 30) < 0.6f) {
					tl.reef.Piece(1, local, H01(cx, cz, 31), sz, ph, seed, 1.2f);
				}
				else {
					tl.reef.Rock(local - Vector3.up * 0.15f, 1f + 1.6f * sz, 0.6f + 0.8f * sz, ph, seed, 0.3f);
				}

				_piecesMade++;
			}
		}

		// And the riprap along the foot of the wall in this tile.
		private void Riprap(Tile_ tl, float x0, float z0)
		{
			// A 10×10 grid of 2.2-unit cells, with jitter, covering the tile.
			int side = 10;
			for (int jz = 0; jz < side; jz++) {
				for (int jx = 0; jx < side; jx++) {
					float cx = x0 + jx * 2.2f;
					float cz = z0 + jz * 2.2f;
					float wx = cx + H01(cx, cz, 40) * 2.2f;
					float wz = cz + H01(cx, cz, 41) * 2.2f;
					float land = DistToLand(wx, wz);
					// Only a band 0.4 to 4.5 units out from the land gets riprap, and a quarter of
					// the points in it are then skipped.
					if (land < 0.4f || land > 4.5f) {
						continue;
					}

					if ((H01(cx, cz, 42) > 0.75f))
						continue;

					float sz = H01(cx, cz, 43);
					Vector3 local = new Vector3(wx - x0, BedY(wx, wz) - 0.25f, wz - z0);
					tl.reef.Rock(local, 1.1f + 1.5f * sz, 0.8f + 1.2f * sz, H01(cx, cz, 44) * 6.28f, 1 + (int)(H01(cx, cz, 45) * 1e6f), 0.15f);
					_piecesMade++;
				}
			}
		}

		//
		// Is the sea wanted, and where: the camera under or close above the
		// water away from land, or the player falling into it.
		//
		private bool Wanted(Camera cam, out Vector3 at, out bool lensWet)
		{
			at = Vector3.zero;
			lensWet = false;

			// The sea is neither wanted nor drawn in space, or whenever SwingDam's own underwater
			// is in use.
			if (!Enabled || cam == null || SwingSpace.InSpace || SwingDam.SeaUnder01 > 0f) {
				return false;
			}

			Vector3 c = cam.transform.position;

			bool open = !SwingOcean.IsLand(c.x * U, c.z * U) && !SwingCentralPark.IsInPond(c.x * U, c.z * U);
			// Over land or a pond the swell is left out, and the still level is used.
			float seaAt = SeaLevel + (open ? SwingOcean.HeightAt(c.x, c.z) : 0f);
			// A margin of 0.6 above the surface counts the lens as wet.
			if ((open && c.y < seaAt + 0.35f + 0.25f)) {
				// The lens is in the water: the sea is drawn.
				lensWet = true;
				at = c;
				return true;
			}

			// The 7 here matches WakeAbove: building starts up to 7 above the water.
			if ((open && c.y < seaAt + 7f)) {
				// Close above the water: built ahead, not yet drawn.
				at = c;
				return true;
			}

			// A fall through the surface within 2.5 s: built where the
			// splash comes.
			if (_motor == null) {
				_motor = FindFirstObjectByType<SwingPlayerMotor>();
				_rb = _motor != null ? _motor.GetComponent<Rigidbody>() : null;
			}

			if ((_rb != null)) {
				Vector3 p = _rb.position;
				Vector3 v = _rb.linearVelocity;
				if ((v.y < -2f)) {
					// Seconds to fall to the still sea level. The swell is ignored.
					float t = (p.y - SeaLevel) / -v.y; // seconds to cross the surface at this speed
					if ((t > 0f && t < 2.5f)) {
						// Where the body will cross the surface, if it keeps its present velocity.
						Vector3 land = p + v * t;
						if ((!SwingOcean.IsLand(land.x * U, land.z * U))) {
							at = land;
							return true;
						}
					}
				}
			}

			return false;
		}

		//
		// The frame: the land map, the tiles and places on a budget, the
		// root shown while the lens is wet, the schools and the snow, and
		// a report once a second.
		//
		private int _placesMade = 0;

		private void LateUpdate()
		{
			float t0 = Time.realtimeSinceStartup;

			StepMap();
			Camera cam = Camera.main;
			bool lensWet = false;
			// Nothing is wanted until the land map is ready, because the shaping depends on it.
			bool want = _mapReady && Wanted(cam, out _wantAt, out lensWet);

			bool within = want && lensWet;
			if ((want && !Looks())) {
				// If Looks fails, any root already made is hidden by the check below.
				want = within = false; // nothing made, any that were hide
			}

			if ((want && _root == null)) {
				// The root is made once, under this object, so it also lives across scene loads.
				_root = new GameObject("Open sea~nomerge").transform;
				_root.SetParent(transform, false);
			}

			if ((want)) {
				float P0 = _buildMs;
				// A 2.6 ms budget while drawn, 1.56 ms while only building ahead.
				StepTiles(_wantAt, (within ? 2.6f : 1.5600001f));
				// The places are given the time the tiles took this frame, so they can hold off.
				StepPlaces(_wantAt, _buildMs - P0);
			}

			// The root's active state changes only when drawn changes, not every frame.
			if ((within != _drawn)) {
				_drawn = within;
				if ((_root != null)) {
					_root.gameObject.SetActive(within);
				}

				Debug.Log(string.Format("[SWING] open sea · {0} · {1} tiles made", within ? "drawn (the lens is in the water)" : "put away", _tiles.Count));
			}

			_want = want;

			if ((within)) {
				Globals(cam);
				StepSchools(cam, Time.deltaTime);
				DrawSchools(cam);
				// No snow inside the base's rooms.
				if (!_base || !_baseRooms.Contains(cam.transform.position)) {
					Snow(cam);
				}
			}

			// The frame's cost, reported once a second.
			float ms = (Time.realtimeSinceStartup - t0) * 1000f;
			_stepMs += ms;
			_frames++;
			if ((Time.unscaledTime >= _perfAt)) {
				_perfAt = Time.unscaledTime + 1f;
				int tilesShown = 0;
				int verts = 0;
				foreach (KeyValuePair<long, Tile_> kv in _tiles) {
					if ((!kv.Value.done || kv.Value.empty))
						continue;
					tilesShown++;
					foreach (Mesh m2 in kv.Value.meshes) {
						if ((m2 != null)) {
							verts += m2.vertexCount;
						}
					}
				}

				_report = string.Format("on={0} tiles={1} verts={2} pieces={3} places={4} fish={5} cpu={6:0.00}ms/f build={7:0.00}ms/f buildMax={8:0.0}ms",
					_drawn ? 1 : 0, tilesShown, verts, _piecesMade, _placesMade, _fishN, _frames > 0 ? _stepMs / _frames : 0f, _frames > 0 ? _buildMs / _frames : 0f, _buildMax);
				// The counters are reset with each report, so they are per-second averages and
				// peaks.
				_stepMs = _buildMs = _buildMax = 0f;
				_frames = 0;
			}
		}

		//
		// The light at the eye, and the globals.
		//

		// The light as the water gets it: the sun by its height plus the
		// ambient, never darker than a floor; and the sun's direction with
		// its horizontal reach capped.
		public static Color SurfaceLight(out Vector3 sunW, out float sunUp)
		{
			Vector4 dir = Shader.GetGlobalVector("_SwingSunDir");
			Vector4 col = Shader.GetGlobalVector("_SwingSunCol");
			// The w component of the global marks it as set. Otherwise a fixed sun direction and
			// white light are used.
			Vector3 realSun = dir.w > 0.5f ? new Vector3(dir.x, dir.y, dir.z).normalized : new Vector3(0.3f, 0.85f, 0.2f).normalized;
			Color sun = col.w > 0.5f ? new Color(col.x, col.y, col.z) : Color.white;

			// The sun's strength reaches full at a height of 1/3.
			sunUp = Mathf.Clamp01(realSun.y * 3f); // the fade, by how high the sun is
			Color ambient = RenderSettings.ambientLight.linear;
			Color light = sun * Mathf.Max(0f, realSun.y) * 0.8f + ambient * 0.55f;
			// A blue-tinted floor, so the water never goes black.
			light.r = Mathf.Max(light.r, 0.035f);
			light.g = Mathf.Max(light.g, 0.05f);
			light.b = Mathf.Max(light.b, 0.07f);

			float hr = Mathf.Sqrt(realSun.x * realSun.x + realSun.z * realSun.z);
			if (hr > 0.0001f) {
				const float maxThrow = 0.75f;
				// The sun's slant is divided by 1.33 and capped at 0.75. For a sun on the horizon,
				// hk = 0.75 and vk ≈ 0.66.
				float hk = Mathf.Min(maxThrow, hr / 1.33f);
				float vk = Mathf.Sqrt(1f - hk * hk);
				sunW = new Vector3(realSun.x / hr * hk, vk, realSun.z / hr * hk);
			}
			else {
				// With the sun straight overhead, the beam points straight up.
				sunW = Vector3.up;
			}

			return light;
		}

		private void Globals(Camera cam)
		{
			Vector3 sunW;
			Color sun = SurfaceLight(out sunW, out float sunUp);

			Shader.SetGlobalVector(GLight, new Vector4(sun.r, sun.g, sun.b, 0.2f));
			Shader.SetGlobalVector(GCaustic, new Vector4(0.085f, 0.95f * sunUp, 0.55f, 0f));
			// The surge: the wind's direction, a phase (the replay's time
			// when replaying), and the storm.
			float ang = SwingOcean.Wind * Mathf.Deg2Rad;
			float tt = SwingReplay.Replaying ? SwingReplay.PoseTime : Time.time;
			// 0.83775806 is 2π/7.5, so the surge repeats every 7.5 s. The phase wraps at 2π.
			Shader.SetGlobalVector(GSurge, new Vector4(Mathf.Cos(ang), Mathf.Sin(ang), Mathf.Repeat(tt * 0.83775806f, 6.2831855f), 0.16f + 0.3f * SwingWeather.Storm));

			// The haze: the sea's shallow colour, and the sea level.
			Vector4 sh = Shader.GetGlobalVector("_SwingSeaShallow");
			// The same w-as-set rule, with a fixed shallow colour if it is missing.
			Color shallow = sh.w > 0.5f ? new Color(sh.x, sh.y, sh.z) : new Color(0.06f, 0.32f, 0.36f);
			Shader.SetGlobalVector(GWater, new Vector4(shallow.r * 0.8f, shallow.g * 0.8f, shallow.b * 0.8f, SeaLevel));
			// The sun's w is a flag for whether the sun is up (above 5% strength).
			Shader.SetGlobalVector(GSun, new Vector4(sunW.x, sunW.y, sunW.z, sunUp > 0.05f ? 1f : 0f));
		}

		//
		// The places: pilings under each pier, sunken cars and junk beside
		// them, a trawler off the marina and a tug off the pier nearest
		// the middle.
		//

		private readonly System.Collections.Generic.List<Place> _places = new System.Collections.Generic.List<Place>(24);

		/// <summary>
		/// The waterfront build count these places were laid for. −1 forces the first layout.
		/// </summary>
		private int _placesFor = -1;

		private sealed class Place {
			public string name;

			public Vector3 at;

			public Transform t;

			public bool made;

			public readonly System.Collections.Generic.List<Mesh> meshes = new System.Collections.Generic.List<Mesh>();
		}

		private void AddPlace(string name, Vector3 at)
		{
			// Places sit on the bed. This needs the land map, which is already ready whenever
			// StepPlaces runs.
			at.y = BedY(at.x, at.z);
			_places.Add(new Place { name = name, at = at });
			Landmarks.Add(at);
			LandmarkNames.Add(name);
		}

		private void LayPlaces()
		{
			// Places that were already made are destroyed, and the list is laid out again from
			// scratch.
			_placesFor = SwingWaterfront.Builds;
			foreach (Place p in _places) {
				if ((p.t != null)) {
					Object.Destroy((p.t).gameObject);
				}
			}

			_places.Clear();
			Landmarks.Clear();
			LandmarkNames.Clear();

			List<SwingWaterfront.PierDeck> piers = SwingWaterfront.Piers;
			for (int i = 0; i < piers.Count; i++) {
				SwingWaterfront.PierDeck pd = piers[i];
				// The name's format matters: MakePlace parses the pier's index from after "pier "
				// and picks the builder by prefix, and NearPlace looks for the prefixes.
				AddPlace(string.Format("pier {0}", i), pd.centre);
				Vector3 across = pd.across.normalized;
				Vector3 along = pd.along.normalized;

				// A car either side of the pier.
				for (int k = -1; k <= 1; k += 2) {
					// Cars stay clear of the pier's sides by 7 to 11 units, and are spread along
					// up to 30% of its length.
					Vector3 car = pd.centre + across * k * (pd.width * 0.5f + 7f + 4f * H01(i, k, 50f)) + along * (pd.length * (H01(i, k, 51f) - 0.5f) * 0.6f);
					// A car or junk point too close to land is dropped.
					if (DistToLand(car.x, car.z) > 4f) {
						AddPlace(string.Format("car {0}{1}", i, k < 0 ? "a" : "b"), car);
					}
				}

				// And one past the end of a wide pier.
				if (pd.width > 20f) {
					Vector3 car = pd.centre + along * (pd.length * 0.5f + 12f) + across * 6f;
					if (DistToLand(car.x, car.z) > 4f) {
						AddPlace(string.Format("car {0}c", i), car);
					}
				}

				Vector3 junk = pd.centre - along * (pd.length * 0.42f) + across * (pd.width * 0.5f + 9f);
				junk += along * 5f;
				if (DistToLand(junk.x, junk.z) > 2.5f) {
					AddPlace(string.Format("junk {0}", i), junk);
				}
			}

			if (SwingWaterfront.HasMarina) {
				Vector2 mouth = SwingWaterfront.MarinaMouth;
				Vector2 seaward = SwingWaterfront.MarinaSeaward;
				AddPlace("wreck trawler", new Vector3(mouth.x + seaward.x * 95f - seaward.y * 30f, 0f, mouth.y + seaward.y * 95f + seaward.x * 30f));
			}

			int middle = -1;
			float bestZ = float.MaxValue;
			for (int i = 0; i < piers.Count; i++) {
				// The pier chosen is the one nearest z = 0 among those with positive x. With none,
				// there is no tug.
				if (piers[i].centre.x > 0f && Mathf.Abs(piers[i].centre.z) < bestZ) {
					bestZ = Mathf.Abs(piers[i].centre.z);
					middle = i;
				}
			}

			if (middle >= 0) {
				SwingWaterfront.PierDeck pd = piers[middle];
				AddPlace("wreck tug", pd.centre + pd.along.normalized * (pd.length * 0.5f + 42f) - pd.across.normalized * 20f);
			}

			Debug.Log(string.Format("[SWING] open sea · {0} places laid out: ", _places.Count) + string.Join(", ", LandmarkNames));
		}

		private void StepPlaces(Vector3 at, float tilesMs)
		{
			if (_placesFor != SwingWaterfront.Builds) {
				LayPlaces();
			}

			// At most one place made a frame, and none when the tiles have
			// spent a millisecond.
			bool mayMake = tilesMs < 1f;
			foreach (Place p in _places) {
				float dx = p.at.x - at.x;
				float dz = p.at.z - at.z;
				float d2 = dx * dx + dz * dz;

				// Places are made within 140 units of the eye and shown within 120.
				if ((!p.made && d2 < 140f * 140f) && mayMake) {
					mayMake = false;
					float t0 = Time.realtimeSinceStartup;
					// The place is marked made before building, so a place that throws is not
					// tried again every frame.
					p.made = true;
					_placesMade++;
					try {
						MakePlace(p);
					}
					catch (System.Exception ex) {
						Debug.LogException(ex);
					}

					float spent = (Time.realtimeSinceStartup - t0) * 1000f;
					_buildMs += spent;
					if ((spent > _buildMax)) {
						_buildMax = spent;
					}
				}

				if ((p.t != null)) {
					bool on = d2 < 120f * 120f;
					if ((p.t.gameObject.activeSelf != on)) {
						p.t.gameObject.SetActive(on);
					}
				}
			}
		}

		private void MakePlace(Place p)
		{
			p.t = new GameObject("Place " + p.name).transform;
			p.t.SetParent(_root, false);
			p.t.position = new Vector3(p.at.x, 0f, p.at.z);
			// The bed height, read by the builders that place things in local space.
			_placeBed = p.at.y;

			// The things of one place, all into one mesh with a collider,
			// and the reef on them in two more.
			Things th = new Things();
			SwingDam.OpenKit.Reef reefB = new SwingDam.OpenKit.Reef();
			// The random stream is seeded by the name, so the same name always builds the same
			// layout within one run.
			System.Random rng = new System.Random(p.name.GetHashCode());
			float R() => (float)rng.NextDouble();
			if (p.name.StartsWith("pier")) {
				// The number after "pier " is the index into Piers. LayPlaces laid the places from
				// that same list.
				int i = int.Parse(p.name.Substring(5));
				Pilings(SwingWaterfront.Piers[i], p.at, th, reefB, rng);
			}
			else if (p.name.StartsWith("car")) {
				SunkenCar(th, reefB, Vector3.zero, R() * 360f, rng);
			}
			else if (p.name.StartsWith("junk")) {
				Junk(th, reefB, rng);
			}
			else if (p.name.StartsWith("wreck")) {
				Wreck(th, reefB, rng, p.name.EndsWith("tug"));
			}

			Mesh things = th.Build("OpenSea " + p.name);
			if ((things != null)) {
				p.meshes.Add(things);
				GameObject go = Piece(p.t, "Things", things, _thingMat);
				// The things get a collider; the reef pieces do not.
				go.AddComponent<MeshCollider>().sharedMesh = things;
			}

			Mesh hard;
			Mesh soft;
			reefB.Build("OpenSeaReef " + p.name, out hard, out soft);
			if ((hard != null && _reefHard != null)) {
				p.meshes.Add(hard);
				Piece(p.t, "Reef hard", hard, _reefHard);
			}

			if ((soft != null && _reefSoft != null)) {
				p.meshes.Add(soft);
				Piece(p.t, "Reef soft", soft, _reefSoft);
			}

			Debug.Log(string.Format("[SWING] open sea · made {0} at ({1:0}, {2:0.0}, {3:0}): {4} vertices of things, {5} of reef", p.name, p.at.x, p.at.y, p.at.z, things != null ? things.vertexCount : 0, reefB.Verts));
		}

		private static Matrix4x4 TRS(Vector3 p, Quaternion q, Vector3 s)
		{
			return Matrix4x4.TRS(p, q, s);
		}

		// The piles under a pier, in rows along it, each banded from the
		// surface down to the bed (weed, barnacles, dark, wood), a rock and
		// perhaps a coral at each foot; and a few planks and tyres on the
		// bed beneath.
		private void Pilings(SwingWaterfront.PierDeck pd, Vector3 origin, Things th, SwingDam.OpenKit.Reef reef, System.Random rng)
		{
			Vector3 along = pd.along.normalized;
			Vector3 across = pd.across.normalized;
			float lengthU = pd.length * U;
			float widthU = pd.width * U;
			// One row per 55 units of length, at least two. The count k ≤ rows gives rows + 1
			// rows.
			int rows = Mathf.Max(2, Mathf.RoundToInt(lengthU / 55f));
			int perRow = widthU > 170f ? 3 : 2;
			Mesh cyl = SwingPrimitives.Cylinder;
			Color wood = Lin(0.25f, 0.21f, 0.16f);
			Color dark = Lin(0.07f, 0.07f, 0.09f);
			Color barnacle = Lin(0.7f, 0.68f, 0.6f);
			Color weed = Lin(0.25f, 0.4f, 0.16f);
			for (int k = 0; k <= rows; k++) {
				float t = (float)k / (float)rows;
				for (int j = 0; j < perRow; j++) {
					// Two piles sit at ±0.4 of the width; three sit at −0.4, 0 and +0.4.
					float side = perRow == 2 ? (j == 0 ? -0.4f : 0.4f) : (j - 1) * 0.4f;
					Vector3 at = pd.centre + along * (pd.length * (t * 0.92f - 0.47f)) + across * (pd.width * side);
					if (DistToLand(at.x, at.z) < 0.5f) {
						continue;
					}

					float bed = BedY(at.x, at.z);
					float top = SeaLevel - 0.25f;
					// Piles are skipped in water shallower than 0.2 (top minus bed).
					if (top - bed + 0.3f < 0.5f) {
						continue;
					}

					Vector3 local = at - origin;
					local.y = 0f;
					// From the top down: weed 0.9 deep, barnacles down to 3.2, dark down to 1.2
					// above the bed, then wood into the bed.
					float[] from = { top - 0.9f, top - 3.2f, bed + 1.2f, bed - 0.3f };
					float[] to = { top, top - 0.9f, top - 3.2f, bed + 1.2f };
					Color[] bands = { weed, barnacle, dark, wood };
					float[] radius = { 0.31f, 0.34f, 0.36f, 0.31f };
					for (int b = 0; b < 4; b++) {
						// Every band is clamped to stop 0.3 into the bed. A band that is left with
						// no height is skipped.
						float y0 = Mathf.Max(from[b], bed - 0.3f);
						float y1 = Mathf.Max(y0 + 0.05f, to[b]);
						if (y1 - y0 < 0.05f) {
							continue;
						}

						// The cylinder's y scale is half the height, so its unit mesh must run
						// from −1 to 1.
						th.Mesh(cyl, TRS(new Vector3(local.x, (y0 + y1) * 0.5f, local.z), Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f), new Vector3(radius[b] * 2f, (y1 - y0) * 0.5f, radius[b] * 2f)), bands[b], 0.2f);
					}

					reef.Rock(local + new Vector3(0f, bed - 0.25f, 0f), 1.3f + 0.8f * (float)rng.NextDouble(), 0.6f + 0.5f * (float)rng.NextDouble(), (float)rng.NextDouble() * 6.28f, rng.Next(1, 1073741824), 0.4f);
					if (rng.NextDouble() < 0.4) {
						reef.Piece(0, local + new Vector3(0.7f, bed + 0.2f, 0.3f), (float)rng.NextDouble(), (float)rng.NextDouble(), (float)rng.NextDouble() * 6.28f, rng.Next(1, 1073741824), 0.9f);
					}
				}
			}

			for (int k = 0; k < 4; k++) {
				Vector3 at = pd.centre + along * (pd.length * ((float)rng.NextDouble() - 0.5f) * 0.8f) + across * (pd.width * ((float)rng.NextDouble() - 0.5f) * 0.6f);
				if (DistToLand(at.x, at.z) < 1f) {
					continue;
				}

				Vector3 local = at - origin;
				local.y = BedY(at.x, at.z) + 0.08f;
				if (k < 2) {
					th.Mesh(SwingPrimitives.Cube, TRS(local, Quaternion.Euler(4f, (float)rng.NextDouble() * 180f, 8f), new Vector3(0.3f, 0.12f, 4f)), wood, 0.6f);
				}
				else {
					Tyre(th, local, rng);
				}
			}
		}

		// A tyre's torus, made once and shared, its winding turned to face
		// its normals.
		private static Mesh _torus;

		private static Mesh Torus()
		{
			// The mesh is built once and shared. Things copies its data, so it is never destroyed.
			if (_torus != null) {
				return _torus;
			}

			List<Vector3> verts = new List<Vector3>();
			List<Vector3> norms = new List<Vector3>();
			List<int> idx = new List<int>();
			// 15 × 7 vertices with a duplicated seam, so 14 × 6 quads. The tube is 0.32 out from
			// the centre and 0.11 thick.
			for (int i = 0; i <= 14; i++) {
				for (int j = 0; j <= 6; j++) {
					float a = i * 2f * Mathf.PI / 14f;
					float b = j * 2f * Mathf.PI / 6f;
					Vector3 ring = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
					Vector3 nrm = ring * Mathf.Cos(b) + Vector3.up * Mathf.Sin(b);
					verts.Add(ring * 0.32f + nrm * 0.11f);
					norms.Add(nrm);
				}
			}

			for (int i = 0; i < 14; i++) {
				for (int j = 0; j < 6; j++) {
					int a = i * 7 + j;
					int b = a + 6 + 1;
					idx.Add(a);
					idx.Add(a + 1);
					idx.Add(b);
					idx.Add(b);
					idx.Add(a + 1);
					idx.Add(b + 1);
				}
			}

			_torus = new Mesh { name = "OpenSeaTyre" };
			_torus.SetVertices(verts);
			_torus.SetNormals(norms);
			_torus.SetTriangles(idx, 0);
			int[] tri = _torus.triangles;
			Vector3[] vv = _torus.vertices;
			Vector3[] nn = _torus.normals;
			for (int i = 0; i < tri.Length; i += 3) {
				// Any triangle facing against its vertex normals is flipped, so the quad winding
				// does not need to be right.
				if (Vector3.Dot(Vector3.Cross(vv[tri[i + 1]] - vv[tri[i]], vv[tri[i + 2]] - vv[tri[i]]), nn[tri[i]] + nn[tri[i + 1]] + nn[tri[i + 2]]) < 0f) {
					int swap = tri[i + 1];
					tri[i + 1] = tri[i + 2];
					tri[i + 2] = swap;
				}
			}

			_torus.triangles = tri;
			_torus.RecalculateBounds();
			return _torus;
		}

		// A tyre, half of them flat on the bed, the rest leaning up on
		// their rims.
		private static void Tyre(Things th, Vector3 at, System.Random rng)
		{
			// Half the tyres lie flat; the others lean 70 to 90 degrees.
			float tilt = (float)rng.NextDouble() < 0.5 ? 0f : 70f + 20f * (float)rng.NextDouble();
			th.Mesh(Torus(), TRS(at + Vector3.up * (tilt > 0f ? 0.3f : 0.02f), Quaternion.Euler(tilt, (float)rng.NextDouble() * 360f, 0f), Vector3.one), Lin(0.06f, 0.06f, 0.065f), 0.5f);
		}

		// A station wagon on the bed, upright and listing or on its side,
		// with a coral on it and a fan beside it.
		private void SunkenCar(Things th, SwingDam.OpenKit.Reef reef, Vector3 local, float yaw, System.Random rng)
		{
			// Yellow is listed twice, so it comes up twice as often.
			Color[] paints = { Lin(0.95f, 0.75f, 0.1f),
				Lin(0.15f, 0.35f, 0.75f),
				Lin(0.8f, 0.12f, 0.08f),
				Lin(0.9f, 0.9f, 0.88f),
				Lin(0.95f, 0.75f, 0.1f) };
			Color paint = paints[rng.Next(paints.Length)];
			Color rubber = Lin(0.03f, 0.05f, 0.06f);
			Color tyre = Lin(0.02f, 0.02f, 0.02f);

			// Three times in five the car is upright; otherwise it is on its side.
			int pose = rng.Next(5) < 3 ? 0 : 1;
			Vector3 size = new Vector3(1.85f, 0.75f, 4.6f);
			Quaternion[] lie = {
				Quaternion.Euler(4f, 0, 3f), // upright, listing a few degrees
				Quaternion.Euler(6f, 0, 88f), // on its side
			};
			Quaternion rest = lie[pose];

			Quaternion q = Quaternion.Euler(0, yaw, 0) * rest;
			float c = pose == 1 ? 0.75f : 0.62f;
			Vector3 pos = new Vector3(local.x, _placeBed + c, local.z);
			Matrix4x4 m = Matrix4x4.TRS(pos, q, Vector3.one);

			// The body a rounded box, the cabin a taper on top.
			Mesh body = SwingPrimitives.RoundedBox(size, 0.3f, 6, 10);
			Mesh cab = SwingPrimitives.Taper(new Vector3(1.6f, 0.62f, 2.4f), 1.2f, 1.4f, 0.15f);
			th.Mesh(body, m, paint, 0.15f);
			th.Mesh(cab, m * Matrix4x4.Translate(new Vector3(0, 0.68f, -0.2f)), rubber, 0.3f);
			// The body and cab meshes are made for this car alone. They are destroyed once Things
			// has copied them.
			Object.Destroy(body);
			Object.Destroy(cab);
			for (int sx = -1; sx <= 1; sx += 2) {
				for (int sz = -1; sz <= 1; sz += 2) {
					th.Mesh(SwingPrimitives.Cylinder, m * Matrix4x4.TRS(new Vector3(sx * 0.88f, -0.3f, sz * 1.38f), Quaternion.Euler(0, 0, 90f), new Vector3(0.74f, 0.15f, 0.74f)), tyre, 0.1f);
				}
			}

			reef.Piece(0, pos + new Vector3(0.4f, 0.55f, 0.2f), (float)rng.NextDouble(), (float)rng.NextDouble(), (float)rng.NextDouble() * 6.28f, rng.Next(1, 1073741824), 0.7f);
			reef.Fan(new Vector3(local.x + 2.2f, _placeBed - 0.05f, local.z - 1.1f), 0.9f + 0.4f * (float)rng.NextDouble(), (float)rng.NextDouble() * 6.28f, rng.Next(1, 1073741824), rng.Next(3));
		}

		// Junk scattered round a point: drums, crates, tyres and cones, a
		// pipe with its end block, and a rock.
		private void Junk(Things th, SwingDam.OpenKit.Reef reef, System.Random rng)
		{
			Color rust = Lin(0.5f, 0.24f, 0.1f);
			Color blue = Lin(0.16f, 0.28f, 0.5f);
			Color crate = Lin(0.32f, 0.26f, 0.17f);
			Color cone = Lin(0.9f, 0.35f, 0.08f);
			Color steel = Lin(0.3f, 0.31f, 0.32f);
			for (int i = 0; i < 9; i++) {
				float a = (float)rng.NextDouble() * 6.28f;
				float r = 1f + 4.5f * (float)rng.NextDouble();
				Vector3 at = new Vector3(Mathf.Cos(a) * r, _placeBed, Mathf.Sin(a) * r);
				int kind = i % 5;
				if (kind == 0 || kind == 3) {
					bool lying = rng.NextDouble() < 0.6;
					th.Mesh(SwingPrimitives.Cylinder, TRS(at + Vector3.up * (lying ? 0.28f : 0.44f), Quaternion.Euler(lying ? 90f : 0f, (float)rng.NextDouble() * 360f, 0f), new Vector3(0.58f, 0.44f, 0.58f)), kind == 0 ? rust : blue, 0.6f);
				}
				else if (kind == 1) {
					th.Mesh(SwingPrimitives.Cube, TRS(at + Vector3.up * 0.35f, Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 6f), new Vector3(1f, 0.7f, 0.8f)), crate, 0.6f);
				}
				else if (kind == 2) {
					Tyre(th, at, rng);
				}
				else {
					th.Mesh(SwingPrimitives.Cylinder, TRS(at + Vector3.up * 0.3f, Quaternion.Euler(70f, (float)rng.NextDouble() * 360f, 0f), new Vector3(0.28f, 0.36f, 0.28f)), cone, 0.6f);
				}
			}

			Quaternion turn = Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f);
			Vector3 pipe = new Vector3(0f, _placeBed + 0.12f, 0f);
			th.Mesh(SwingPrimitives.Cylinder, TRS(pipe, turn * Quaternion.Euler(90f, 0f, 0f), new Vector3(0.18f, 3.2f, 0.18f)), steel, 0.6f);
			th.Mesh(SwingPrimitives.Cube, TRS(pipe + turn * new Vector3(0f, 0.1f, 3.3f), turn, new Vector3(0.5f, 0.25f, 0.8f)), steel, 0.6f);
			reef.Rock(new Vector3(2.5f, _placeBed - 0.2f, -1.5f), 1.6f, 0.9f, 1.1f, rng.Next(1, 1073741824), 0.3f);
		}

		// The hull, amidships at the origin, the bow sheared up, built as
		// sections of an open half-ring with a transom cap.
		private static Mesh HullMesh(float L, float B, float D, bool tug)
		{
			System.Collections.Generic.List<Vector3> v = new System.Collections.Generic.List<Vector3>();
			System.Collections.Generic.List<int> idx = new System.Collections.Generic.List<int>();
			const int SEC = 12; // sections along the length, bow first
			const int RING = 10; // faces round each section
			for (int s = 0; s <= SEC; s++) {
				float a = s / (float)SEC;
				float x = L * (0.5f - a);
				// The bow's first 32% of the length narrows to a point as it rises.
				float rise = Mathf.Clamp01(a / 0.32f);
				float stern = Mathf.Clamp01((1f - a) / (tug ? 0.25f : 0.12f));
				float half = B * 0.5f * Mathf.Sqrt(rise) * (0.75f + 0.25f * stern);
				float depth = D * (0.55f + 0.45f * Mathf.Sqrt(rise)) * (0.8f + 0.2f * stern);
				float top = D * 0.5f + (1f - rise) * 0.6f;
				for (int r = 0; r <= RING; r++) {
					// r runs from 0 to π, so the ring is an open half-ring, opened along the deck.
					float th = Mathf.PI * r / RING; // from one side over the keel to the other
					float y = top - Mathf.Sin(th) * depth;
					float z = Mathf.Cos(th) * half;
					v.Add(new Vector3(z, y, x));
				}
			}

			for (int s = 0; s < SEC; s++) {
				for (int r = 0; r < RING; r++) {
					int a = s * (RING + 1) + r;
					int b = a + 1;
					int c = a + RING + 1;
					int d = c + 1;
					idx.Add(a);
					idx.Add(c);
					idx.Add(b);
					idx.Add(b);
					idx.Add(c);
					idx.Add(d);
				}
			}

			// The stern capped to a middle point.
			int center = v.Count;
			// The transom's centre point, at the last section.
			v.Add(new Vector3(0f, D * 0.5f - D * 0.4f, -L * 0.5f));
			for (int r = 0; r < RING; r++) { // the transom
				idx.Add(center);
				idx.Add(SEC * (RING + 1) + r);
				idx.Add(SEC * (RING + 1) + r + 1);
			}

			Mesh m = new Mesh { name = "OpenSeaHull" };
			m.SetVertices(v);
			m.SetTriangles(idx, 0);

			// Every face turned outward from the keel line.
			int[] tri = m.triangles;
			Vector3[] vv = m.vertices;
			List<int> ch = new List<int>(tri.Length * 2);
			for (int i = 0; i < tri.Length; i += 3) {
				Vector3 pa = vv[tri[i]];
				Vector3 pb = vv[tri[i + 1]];
				Vector3 pc = vv[tri[i + 2]];
				Vector3 cen = (pa + pb + pc) / 3f;
				Vector3 axis = new Vector3(0f, D * 0.2f, cen.z); // a point on the keel line at this z
				// Each face is wound so its normal points away from the keel line at that z.
				if ((Vector3.Dot(Vector3.Cross(pb - pa, pc - pa), cen - axis) >= 0f)) {
					ch.Add(tri[i]);
					ch.Add(tri[i + 1]);
					ch.Add(tri[i + 2]);
				}
				else {
					ch.Add(tri[i]);
					ch.Add(tri[i + 2]);
					ch.Add(tri[i + 1]);
				}
			}

			// And a second copy turned inward, so the hull shows from both
			// sides.
			int n0 = vv.Length;
			System.Collections.Generic.List<Vector3> v2 = new System.Collections.Generic.List<Vector3>(vv);
			v2.AddRange(vv);
			int n = ch.Count;
			for (int i = 0; i < n; i += 3) {
				ch.Add(n0 + ch[i]);
				ch.Add(n0 + ch[i + 2]);
				ch.Add(n0 + ch[i + 1]);
			}

			m.SetVertices(v2);
			m.SetTriangles(ch, 0);
			m.RecalculateNormals();
			m.RecalculateBounds();
			return m;
		}

		private void Wreck(Things th, SwingDam.OpenKit.Reef reef, System.Random rng, bool tug)
		{
			// A tug or a trawler, listed and sunk into the sand.
			float L = tug ? 15f : 21f;
			float B = tug ? 5.6f : 5.8f;
			float D = tug ? 3.4f : 3.2f;
			Quaternion tilt = Quaternion.Euler(-4f, (float)rng.NextDouble() * 360f, tug ? 22f : 34f);
			// The hull is lifted by about a third of its depth, so its keel sinks into the sand.
			Matrix4x4 m = Matrix4x4.TRS(new Vector3(0f, _placeBed + D * 0.32f, 0f), tilt, Vector3.one);
			Color oxide = tug ? Lin(0.42f, 0.12f, 0.08f) : Lin(0.36f, 0.16f, 0.1f);
			Color tarp = tug ? Lin(0.1f, 0.1f, 0.11f) : Lin(0.2f, 0.28f, 0.3f);
			Color house = Lin(0.72f, 0.7f, 0.64f);
			Color wood = Lin(0.45f, 0.22f, 0.09f);
			Color glass = Lin(0.04f, 0.04f, 0.05f);

			Mesh hull = HullMesh(L, B, D, tug);
			th.Mesh(hull, m, oxide, 0.5f);
			// The hull is made for this wreck alone, and destroyed once copied.
			Object.Destroy(hull);

			// The rubbing strakes, the deck, the deckhouse and its windows.
			th.Mesh(SwingPrimitives.Cube, m * Matrix4x4.TRS(new Vector3(B * 0.47f, D * 0.42f, 0f), Quaternion.identity, new Vector3(0.12f, 0.5f, L * 0.72f)), tarp, 0.3f);
			th.Mesh(SwingPrimitives.Cube, m * Matrix4x4.TRS(new Vector3(-B * 0.47f, D * 0.42f, 0f), Quaternion.identity, new Vector3(0.12f, 0.5f, L * 0.72f)), tarp, 0.3f);
			th.Mesh(SwingPrimitives.Cube, m * Matrix4x4.TRS(new Vector3(0f, D * 0.5f - 0.1f, 0f), Quaternion.identity, new Vector3(B * 0.9f, 0.15f, L * 0.8f)), wood, 0.8f);
			float hz = tug ? L * 0.08f : L * 0.22f;
			th.Mesh(SwingPrimitives.Cube, m * Matrix4x4.TRS(new Vector3(0f, D * 0.5f + 1.2f, hz), Quaternion.identity, new Vector3(B * 0.55f, 2.4f, tug ? 5f : 3.6f)), house, 0.7f);
			th.Mesh(SwingPrimitives.Cube, m * Matrix4x4.TRS(new Vector3(0f, D * 0.5f + 1.7f, hz + (tug ? 2.52f : 1.82f)), Quaternion.identity, new Vector3(B * 0.5f, 0.6f, 0.06f)), glass, 0f);
			if ((tug)) {
				// The funnel.
				th.Mesh(SwingPrimitives.Cylinder, m * Matrix4x4.TRS(new Vector3(0f, D * 0.5f + 3.1f, hz - 1.2f), Quaternion.identity, new Vector3(1f, 0.9f, 1f)), Lin(0.6f, 0.15f, 0.08f), 0.4f);
			}
			else {
				th.Mesh(SwingPrimitives.Cylinder, m * Matrix4x4.TRS(new Vector3(0f, D * 0.5f + 3.8f, -L * 0.08f), Quaternion.Euler(8f, 0, 0), new Vector3(0.22f, 3.8f, 0.22f)), wood, 0.3f); // the mast
				th.Mesh(SwingPrimitives.Cylinder, m * Matrix4x4.TRS(new Vector3(0f, D * 0.5f + 1.6f, -L * 0.25f), Quaternion.Euler(70f, 0, 0), new Vector3(0.14f, 2.6f, 0.14f)), wood, 0.3f);
				th.Mesh(SwingPrimitives.Sphere, m * Matrix4x4.TRS(new Vector3(0.3f, D * 0.5f + 0.25f, -L * 0.33f), Quaternion.identity, new Vector3(2.4f, 0.7f, 2f)), Lin(0.2f, 0.26f, 0.18f), 0.4f);
			}

			// A hole in the side.
			th.Mesh(SwingPrimitives.Sphere, m * Matrix4x4.TRS(new Vector3(B * 0.5f, -D * 0.05f, L * 0.18f), Quaternion.identity, new Vector3(0.4f, 1.3f, 1.8f)), glass, 0f);

			// Coral on the deck and the deckhouse roof, fans along one side.
			for (int k = 0; k < 9; k++) {
				Vector3 spot = new Vector3(((float)rng.NextDouble() - 0.5f) * B * 0.8f, D * 0.5f + 0.05f, ((float)rng.NextDouble() - 0.5f) * L * 0.75f);
				// The first three pieces go on the deckhouse roof instead of the deck.
				if ((k < 3))
					spot = new Vector3(((float)rng.NextDouble() - 0.5f) * B * 0.4f, D * 0.5f + 2.4f, hz + ((float)rng.NextDouble() - 0.5f) * 2f);
				reef.Piece(k % 3 == 0 ? 2 : 0, m.MultiplyPoint3x4(spot), (float)rng.NextDouble(), (float)rng.NextDouble(), (float)rng.NextDouble() * 6.28f, rng.Next(1, 1073741824), 0.85f);
			}

			for (int i = 0; i < 3; i++) {
				reef.Fan(m.MultiplyPoint3x4(new Vector3(B * 0.55f, -D * 0.2f, (i - 1) * L * 0.25f)) + Vector3.down * 0.5f, 1.2f + 0.5f * (float)rng.NextDouble(), (float)rng.NextDouble() * 6.28f, rng.Next(1, 1073741824), i);
			}

			// The sand heaped at the bow.
			reef.Rock(m.MultiplyPoint3x4(new Vector3(0f, -D * 0.4f, L * 0.52f)) + Vector3.down * 0.4f, 3.2f, 1.6f, 0.4f, rng.Next(1, 1073741824), 0.6f);
		}

		internal static void RebuildPipeTiles(Bounds bounds)
		{
			SwingOpenSea src = _it;
			// With no live instance there are no tiles to redo.
			if (!src)
				return;
			for (
				int iz = Mathf.FloorToInt(bounds.min.z / Tile);
				iz <= Mathf.FloorToInt(bounds.max.z / Tile);
				iz++
			)
			for (
				int ix = Mathf.FloorToInt(bounds.min.x / Tile);
				ix <= Mathf.FloorToInt(bounds.max.x / Tile);
				ix++
			)
				if (src._tiles.TryGetValue(Key(ix, iz), out Tile_ tl)) {
					// If the tile being built is forgotten, it must not be continued.
					if (src._building == tl)
						src._building = null;
					// Forgotten tiles are rebuilt by the normal streaming, taking the current
					// answer of PipeThroughBed.
					src.Forget(tl);
				}
		}

		//
		// The schools: bait fish and jacks around the eye, and two groupers
		// that keep to the wrecks and piers.
		//

		private readonly System.Collections.Generic.List<School> _schools = new System.Collections.Generic.List<School>(6);

		private bool _schoolsTried;
		private int _fishN;

		private void MakeSchools()
		{
			// This is set before adding, so a kind that fails is never tried again.
			_schoolsTried = true;
			AddSchool("bait", 110, 1.45f, 3.6f, 1.5f, 0.55f);
			AddSchool("bait", 60, 1.3f, 3f, 1.4f, 0.6f);
			AddSchool("jack", 28, 1.35f, 4.2f, 1.1f, 0.35f);
			AddSchool("grouper", 1, 1.0f, 0.5f, 0.35f, 0f);
			AddSchool("grouper", 1, 0.9f, 0.5f, 0.35f, 0f);
			Debug.Log(string.Format("[SWING] open sea · schools: {0} ({1} fish), the hall's mackerel, jacks and groupers", _schools.Count, _fishN));
		}

		// One school of a kind: its mesh and an instanced copy of its
		// material on the fish shader, and each fish's place in it.
		private void AddSchool(string kind, int n, float scale, float radius, float cruise, float flat)
		{
			Mesh mesh;
			Material src;
			// A kind the kit cannot give, or a missing fish shader, is skipped. The school count
			// is then lower.
			if (!SwingDam.OpenKit.Fish(kind, out mesh, out src)) {
				return;
			}

			Shader shader = Shader.Find("Swing/OpenSeaFish");
			if (shader == null || !shader.isSupported) {
				return;
			}

			Material mat = new Material(shader) { name = src.name + " (open sea)", enableInstancing = true };
			mat.CopyPropertiesFromMaterial(src);
			mat.SetFloat("_Mid", 0f);
			// The source material is destroyed after its properties are copied. The mesh is kept
			// and used.
			Object.Destroy(src);
			School s = new School { kind = kind, mesh = mesh, mat = mat, n = n, scale = scale, radius = radius, cruise = cruise, flat = flat };
			s.off = new Vector3[n];
			s.pos = new Vector3[n];
			s.fwd = new Vector3[n];
			s.ph = new float[n];
			s.rate = new float[n];
			s.m = new Matrix4x4[n];
			s.phArr = new float[n];
			s.swimArr = new float[n];
			s.mpb = new MaterialPropertyBlock();
			// Phases and rates are seeded by kind and position. The offsets use Unity's shared
			// Random, so they differ from run to run.
			System.Random rng = new System.Random(kind.GetHashCode() + _schools.Count * 31);
			for (int i = 0; i < n; i++) {
				Vector3 o = Random.insideUnitSphere;
				// flat squashes the school vertically: 0.55 leaves 45% of the height.
				o.y *= 1f - flat;
				s.off[i] = o * radius;
				s.fwd[i] = Vector3.forward;
				s.ph[i] = (float)rng.NextDouble() * 6.28f;
				s.rate[i] = 0.85f + 0.3f * (float)rng.NextDouble();
			}

			_schools.Add(s);
			_fishN += n;
		}

		private void StepSchools(Camera cam, float dt)
		{
			if (!_schoolsTried) {
				MakeSchools();
			}

			if ((dt <= 0f))
				return;

			Vector3 from = cam.transform.position;
			Vector3 lens = _rb != null ? _rb.position + Vector3.up * 1f : from;
			SchoolsAt.Clear();
			for (int si = 0; si < _schools.Count; si ++) {
				School s = _schools[si];

				bool tight = s.kind == "grouper"; // groupers keep to a place
				// A school is placed again when it is first used and whenever it is more than 85
				// units from the camera.
				if ((!s.placed || (s.c - from).sqrMagnitude > 85f * 85f)) {
					s.placed = true;
					Vector3 at = tight
						? NearPlace(from, si)
						: from + Quaternion.Euler(0, Random.Range(0f, 360f), 0) * Vector3.forward * Random.Range(18f, 30f);
					// Kept at least 1.5 above the bed and 2 below the surface.
					at.y = Mathf.Clamp(at.y, BedY(at.x, at.z) + 1.5f, SeaLevel - 2f);
					at = OutOfBase(at);
					s.c = at;
					s.cv = Vector3.zero;
					s.retarget = 0f;
					for (int i = 0; i < s.n; i++) {
						s.pos[i] = s.c + s.off[i] * s.scale;
						s.fwd[i] = Vector3.forward;
					}
				}

				// A new goal when the old is reached or its time is up.
				s.retarget -= dt;
				// A new goal when the timer runs out, or within 2 units of the goal.
				if ((s.retarget <= 0f || (s.goal - s.c).sqrMagnitude < 4f)) {
					s.retarget = Random.Range(5f, 11f);
					if ((tight)) {
						s.goal = NearPlace(s.c, si) + Random.insideUnitSphere * 4f;
					}
					else {
						// Somewhere ahead of the camera.
						Vector3 ahead = cam.transform.forward;
						ahead.y = 0;
						ahead = ahead.sqrMagnitude > 0.001f ? ahead.normalized : Vector3.forward;
						Vector3 g = from + Quaternion.Euler(0, Random.Range(-70f, 70f), 0) * ahead * Random.Range(8f, 18f);
						g.y = from.y + Random.Range(-4f, 4f);
						s.goal = g;
					}

					// Goals must also stay above the bed and below the surface. Groupers may go
					// lower.
					s.goal.y = Mathf.Clamp(s.goal.y, BedY(s.goal.x, s.goal.z) + (tight ? 0.8f : 1.8f), SeaLevel - 1.6f);
					s.goal = OutOfBase(s.goal);
				}

				// What threatens it: the player, and anything in Threats.
				float near = 99f;
				Vector3 fleeFrom = Vector3.zero;
				float dl = (lens - s.c).magnitude;
				if ((dl < near)) {
					near = dl;
					fleeFrom = lens;
				}

				for (int i = 0; i < Threats.Count; i++) {
					float d = (Threats[i] - s.c).magnitude;
					if ((d < near)) {
						near = d;
						fleeFrom = Threats[i];
					}
				}

				// 0 calm to 1 close by, rising at once and easing off slowly.
				float tgtFee = 1f - Smooth(s.radius + 2f, s.radius + 8f, near);
				if ((tgtFee > s.flee)) {
					s.flee = tgtFee;
					s.fleeFrom = fleeFrom;
				}
				else {
					// The fear eases off at 0.5 per second, so it takes 2 s to go from full to
					// calm.
					s.flee = Mathf.MoveTowards(s.flee, tgtFee, dt * 0.5f);
				}

				// Toward the goal, and away from the threat.
				Vector3 toGoal = s.goal - s.c;
				Vector3 tgtV = toGoal.sqrMagnitude > 0.0001f ? toGoal.normalized * s.cruise : Vector3.zero;
				if ((s.flee > 0.01f)) {
					Vector3 away = s.c - s.fleeFrom;
					// Fleeing is mostly level: the vertical part is cut to 40%.
					away.y *= 0.4f;
					tgtV = Vector3.Lerp(tgtV, away.normalized * s.cruise * 3.2f, s.flee);
				}

				// The school turns faster the more it fears.
				s.cv = Vector3.MoveTowards(s.cv, tgtV, dt * (1.2f + 6f * s.flee));
				s.c += s.cv * dt;

				// Over the bed and under the surface.
				float floorY = BedY(s.c.x, s.c.z) + (tight ? 0.6f : 1.2f);
				if ((s.c.y < floorY)) {
					s.c.y = floorY;
					s.cv.y = Mathf.Max(0f, s.cv.y);
				}

				if ((s.c.y > SeaLevel - 1.2f)) {
					s.c.y = SeaLevel - 1.2f;
					s.cv.y = Mathf.Min(0f, s.cv.y);
				}

				// And out of the base's rooms.
				if ((_base && _baseRooms.Contains(s.c))) {
					s.c = OutOfBase(s.c);
					s.cv = Vector3.zero;
					s.retarget = 0f;
				}

				SchoolsAt.Add(s.c);

				// Each fish steers to the centre plus its place, wobbling,
				// and is pushed off the threat.
				float sp = s.cv.magnitude;
				// When nearly still, the fish keep the heading of the first fish.
				Vector3 tv = sp > 0.05f ? s.cv / sp : s.fwd[0];
				Vector3 flat = new Vector3(tv.x, 0, tv.z);
				Quaternion aim = Quaternion.LookRotation(flat.sqrMagnitude > 0.0001f ? new Vector3(tv.x, 0, tv.z) : Vector3.forward);
				float t = Time.time;

				for (int i = 0; i < s.n; i++) {
					float zen = 1f + s.flee * 1.3f; // the school spreads as it flees
					Vector3 beh = aim * s.off[i] * s.scale * zen;
					// Each fish wobbles on its own by its index, up to 0.35 × scale.
					beh += new Vector3(Mathf.Sin(t * 0.7f + i * 1.7f), Mathf.Sin(t * 0.9f + i * 2.3f) * 0.4f, Mathf.Cos(t * 0.6f + i * 1.1f)) * (0.35f * s.scale);
					Vector3 at = s.c + beh;
					Vector3 r = s.pos[i] - fleeFrom;
					float rl = r.magnitude;
					// A fish within 4 of the threat is pushed out: 1.5 per unit of closeness, so
					// up to 6.
					if ((rl < 4f && rl > 0.001f)) {
						at += r / rl * (4f - rl) * 1.5f;
					}

					Vector3 step = at - s.pos[i];
					Vector3 vel = s.cv + step * 2.2f; // chase the place harder if it is behind
					s.pos[i] += vel * dt;
					float vl = vel.magnitude;
					if ((vl > 0.05f)) {
						s.fwd[i] = Vector3.Slerp(s.fwd[i], vel / vl, Mathf.Clamp01(dt * 6f));
					}

					// Tail-beat rate by the fish's own rate and its speed.
					float rate = (tight ? 1.2f : 2.4f) * s.rate[i] * (0.6f + Mathf.Clamp(vl / Mathf.Max(0.3f, s.cruise), 0f, 3f));
					// The phase wraps at 64 × 2π (6.2832 × 64 = 402.1248), so a shader sin(phase)
					// sees no jump.
					s.ph[i] = Mathf.Repeat(s.ph[i] + rate * 6.2832f * dt, 402.1248f);
					s.phArr[i] = s.ph[i];
					s.swimArr[i] = Mathf.Clamp01(vl / Mathf.Max(0.3f, s.cruise));

					s.m[i] = Matrix4x4.TRS(s.pos[i], Quaternion.LookRotation(s.fwd[i].sqrMagnitude > 0.0001f ? s.fwd[i] : Vector3.forward, Vector3.up), Vector3.one * s.scale);
				}
			}
		}

		// A point by the nearest wreck or pier, or off the given point if
		// none is within 90 m.
		private Vector3 NearPlace(Vector3 near, int salt)
		{
			Vector3 best = near + new Vector3(12f, -3f, 6f);
			float bd = float.MaxValue;
			for (int i = 0; i < Landmarks.Count; i++) {
				if (LandmarkNames[i].StartsWith("wreck") || LandmarkNames[i].StartsWith("pier")) {
					// salt × 7 tilts the choice, so the two groupers can settle at different
					// places when distances are close.
					float d = (Landmarks[i] - near).sqrMagnitude + salt * 7f;
					if ((d < bd)) {
						bd = d;
						best = Landmarks[i] + new Vector3(3f + salt, 1.2f, -2f);
					}
				}
			}

			// With no wreck or pier within 90 units, the grouper keeps to an offset from the given
			// point.
			if ((bd > 90f * 90f)) {
				best = near + new Vector3(10f + salt * 3f, -4f, 8f);
			}

			return best;
		}

		private void DrawSchools(Camera cam)
		{
			// Under replay the schools are drawn where the replay has them;
			// otherwise those within 70 m are drawn and recorded.
			bool rep = SwingReplay.Replaying;
			for (int i = 0; i < _schools.Count; i ++) {
				School s = _schools[i];

				if ((rep)) {
					Matrix4x4[] m;
					float[] ph;
					float[] ss;
					int n;
					if ((
							!SwingReplay.DrawnAt(
								s.m,
								out m,
								out ph,
								out ss,
								out n,
								6.2832f,
								0.25f
							) || m == null
						) || n <= 0)
						continue;

					// Replay arrays of the wrong length are replaced by the live ones.
					if ((ph != null && ph.Length == s.n)) {
						s.mpb.SetFloatArray(IdPhase, ph);
					}
					else {
						s.mpb.SetFloatArray(IdPhase, s.phArr);
					}

					if ((ss != null && ss.Length == s.n)) {
						s.mpb.SetFloatArray(IdSwim, ss);
					}
					else {
						s.mpb.SetFloatArray(IdSwim, s.swimArr);
					}

					Graphics.DrawMeshInstanced(
						s.mesh,
						0,
						s.mat,
						m,
						Mathf.Min(n, s.n),
						s.mpb,
						UnityEngine.Rendering.ShadowCastingMode.Off,
						false,
						0,
						cam
					);
					continue;
				}

				// Schools more than 70 units from the camera are neither drawn nor recorded.
				if ((s.c - cam.transform.position).sqrMagnitude > 70f * 70f)
					continue;
				s.mpb.SetFloatArray(IdPhase, s.phArr);
				s.mpb.SetFloatArray(IdSwim, s.swimArr);
				Graphics.DrawMeshInstanced(
					s.mesh,
					0,
					s.mat,
					s.m,
					s.n,
					s.mpb,
					UnityEngine.Rendering.ShadowCastingMode.Off,
					false,
					0,
					cam
				);
				SwingReplay.Drawn(
					s.m,
					s.m,
					s.phArr,
					s.swimArr,
					s.n
				);
			}
		}

		//
		// The snow: drifting particles, one mesh of quads the shader places
		// round the camera, each with its own seed and size.
		//

		private Mesh _snow;
		private const int SnowN = 1200;

		private void Snow(Camera cam)
		{
			if (_snowMat == null) {
				return;
			}

			if (_snow == null) {
				Vector3[] verts = new Vector3[SnowN * 4];
				Vector2[] corners = new Vector2[SnowN * 4];
				Vector4[] seeds = new Vector4[SnowN * 4];
				int[] idx = new int[SnowN * 6];
				// A fixed seed gives the same snow every run.
				System.Random rng = new System.Random(1440);
				for (int i = 0; i < SnowN; i++) {
					// The fourth seed value is the size: 0.005 up to 0.016, biased toward small by
					// the product of two randoms.
					Vector4 seed = new Vector4((float)rng.NextDouble(), (float)rng.NextDouble(), (float)rng.NextDouble(), 0.005f + 0.011f * (float)rng.NextDouble() * (float)rng.NextDouble());
					for (int k = 0; k < 4; k++) {
						// Positions are zero. The shader places each quad from its corner and
						// seed.
						verts[i * 4 + k] = Vector3.zero;
						seeds[i * 4 + k] = seed;
					}

					corners[i * 4] = new Vector2(-1f, -1f);
					corners[i * 4 + 1] = new Vector2(1f, -1f);
					corners[i * 4 + 2] = new Vector2(1f, 1f);
					corners[i * 4 + 3] = new Vector2(-1f, 1f);
					idx[i * 6] = i * 4;
					idx[i * 6 + 1] = i * 4 + 2;
					idx[i * 6 + 2] = i * 4 + 1;
					idx[i * 6 + 3] = i * 4;
					idx[i * 6 + 4] = i * 4 + 3;
					idx[i * 6 + 5] = i * 4 + 2;
				}

				_snow = new Mesh { name = "OpenSeaSnow" };
				_snow.vertices = verts;
				_snow.uv = corners;
				_snow.SetUVs(1, seeds);
				_snow.triangles = idx;
				// Huge bounds, because the mesh's real positions are all zero and the shader moves
				// them; without this it would be culled.
				_snow.bounds = new Bounds(Vector3.zero, Vector3.one * 100000f);
			}

			Graphics.DrawMesh(_snow, Matrix4x4.identity, _snowMat, 0, cam, 0, null, UnityEngine.Rendering.ShadowCastingMode.Off, false);
		}

		private sealed class School {
			public string kind;

			public Mesh mesh;

			public Material mat;

			public int n;

			public float scale;

			public float radius;

			public float cruise;

			public float flat;

			public Vector3 c;

			public Vector3 cv;

			public Vector3 goal;

			public float retarget;

			/// <summary>
			/// Fear of the nearest threat, 0..1. It is set at once when fear rises and eased down
			/// otherwise.
			/// </summary>
			public float flee; // 0 calm to 1 at the edge of its radius

			public Vector3 fleeFrom;

			public bool placed;

			public Vector3[] off;

			public Vector3[] pos;

			public Vector3[] fwd;

			public float[] ph;

			public float[] rate;

			public Matrix4x4[] m;

			public float[] phArr;

			public float[] swimArr;

			public MaterialPropertyBlock mpb;

			public int home = -1;
		}

		// The kelp of one tile: each strand two crossed ribbons, narrowing
		// to the top and swaying with its phase.
		private sealed class KelpBuilder {
			private readonly System.Collections.Generic.List<Vector3> v = new System.Collections.Generic.List<Vector3>(512);
			private readonly System.Collections.Generic.List<Vector3> n = new System.Collections.Generic.List<Vector3>(512);
			private readonly System.Collections.Generic.List<Vector2> uv = new System.Collections.Generic.List<Vector2>(512);
			private readonly System.Collections.Generic.List<Vector2> uv2 = new System.Collections.Generic.List<Vector2>(512);
			private readonly System.Collections.Generic.List<int> t = new System.Collections.Generic.List<int>(1024);

			public void Strand(Vector3 foot, float h, float ph, float yaw)
			{
				Vector3 dir = new Vector3(Mathf.Cos(yaw), 0f, Mathf.Sin(yaw));
				Vector3 side = Vector3.Cross(Vector3.up, dir);
				for (int r = 0; r < 2; r++) {
					Vector3 across = r == 0 ? dir : side;
					Vector3 face = r == 0 ? side : -dir;
					int first = v.Count;
					for (int k = 0; k <= 10; k++) {
						float f = k / 10f;
						// The blade is widest in the middle and narrowest at the tips, with a
						// ripple along it.
						float w = 0.22f * (0.35f + 0.9f * Mathf.Sin(Mathf.Clamp01(f * 1.15f) * Mathf.PI)) * (0.85f + 0.3f * Mathf.Sin(f * 23f + ph));
						Vector3 p = foot + new Vector3(Mathf.Sin(f * 3f + ph) * 0.35f, h * f, Mathf.Cos(f * 2.3f + ph) * 0.35f) * 1f;
						// The y of the sway vector is replaced, so the blade's height is exactly
						// h.
						p.y = foot.y + h * f;
						v.Add(p - across * w);
						n.Add(face);
						// The blade texture repeats every 1.6 units of height.
						uv.Add(new Vector2(0f, f * h / 1.6f));
						// The second UV holds the height fraction and the phase, which the kelp
						// shader sways by.
						uv2.Add(new Vector2(f, ph));
						v.Add(p + across * w);
						n.Add(face);
						uv.Add(new Vector2(1f, f * h / 1.6f));
						uv2.Add(new Vector2(f, ph));
					}

					for (int k = 0; k < 10; k++) {
						int a = first + k * 2;
						t.Add(a);
						t.Add(a + 2);
						t.Add(a + 1);
						t.Add(a + 1);
						t.Add(a + 2);
						t.Add(a + 3);
					}
				}
			}

			public Mesh Build(string name)
			{
				if (v.Count == 0) {
					return null;
				}

				Mesh m = new Mesh { name = name };
				m.SetVertices(v);
				m.SetNormals(n);
				m.SetUVs(0, uv);
				m.SetUVs(1, uv2);
				m.SetTriangles(t, 0);
				m.RecalculateBounds();

				// Room for the sway.
				Bounds b = m.bounds;
				// The bounds grow by 3, so the sway does not carry blades outside the culling box.
				b.Expand(3f);
				m.bounds = b;
				return m;
			}
		}

		// The things of one place, merged into one vertex-coloured mesh,
		// with a weed tint on the upward faces.
		private sealed class Things {
			private readonly System.Collections.Generic.List<Vector3> v = new System.Collections.Generic.List<Vector3>(4096);
			private readonly System.Collections.Generic.List<Vector3> n = new System.Collections.Generic.List<Vector3>(4096);
			private readonly System.Collections.Generic.List<Color> c = new System.Collections.Generic.List<Color>(4096);
			private readonly System.Collections.Generic.List<int> t = new System.Collections.Generic.List<int>(8192);

			public void Mesh(Mesh src, Matrix4x4 m, Color col, float weedUp = 0.6f)
			{
				Vector3[] sv = src.vertices;
				Vector3[] sn = src.normals;
				int[] st = src.triangles;
				int b = v.Count;
				Color weed = Lin(0.3f, 0.38f, 0.18f);
				Color top = Lin(0.62f, 0.6f, 0.52f);
				for (int i = 0; i < sv.Length; i++) {
					Vector3 p = m.MultiplyPoint3x4(sv[i]);
					// A source mesh with fewer normals than vertices uses up for the rest.
					Vector3 nn = m.MultiplyVector(sn.Length > i ? sn[i] : Vector3.up).normalized;
					v.Add(p);
					n.Add(nn);
					float u = Mathf.Clamp01(nn.y);
					float nz = OHash(p.x * 3.1f + 17f, p.z * 2.7f + p.y * 1.3f);
					// Upward faces get a weed tint, scaled by weedUp. Sides and undersides keep
					// their colour.
					Color cc = Color.Lerp(col, Color.Lerp(weed, top, nz), u * u * weedUp);
					cc *= 0.85f + 0.25f * nz;
					cc.a = 1f;
					c.Add(cc);
				}

				// A mirroring matrix would turn faces inside out, so their winding is reversed.
				bool flip = m.determinant < 0f;
				for (int i = 0; i < st.Length; i += 3) {
					if ((flip)) {
						t.Add(b + st[i]);
						t.Add(b + st[i + 2]);
						t.Add(b + st[i + 1]);
					}
					else {
						t.Add(b + st[i]);
						t.Add(b + st[i + 1]);
						t.Add(b + st[i + 2]);
					}
				}
			}

			public Mesh Build(string name)
			{
				if (v.Count == 0) {
					return null;
				}

				Mesh m = new Mesh { name = name };
				// 32-bit indices above 65000 vertices, since 16-bit indices cannot reach past
				// 65535.
				m.indexFormat = v.Count > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
				m.SetVertices(v);
				m.SetNormals(n);
				m.SetColors(c);
				m.SetTriangles(t, 0);
				m.RecalculateBounds();
				return m;
			}
		}
	}
}
