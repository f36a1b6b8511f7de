using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The city map the settings map, the dial and the story boards read: its world bounds (world
    /// units, metres × U), where the city sits on it, the map images and the small icons drawn
    /// over it. The images are blank plates in the city's colours until art is drawn for them.
    /// </summary>
    public static class SwingMap
    {
        // Sea shown around the city, as a share of the city's size on each side (chosen).
        const float Margin = 0.15f;
        const int Size = 256, IconSize = 32;

        static Texture2D _texture, _street, _noir, _arrow, _pin, _truck;
        static Texture2D[] _beasts;
        static int _builtFor = int.MinValue;
        static Rect _city;

        /// <summary>The map's world bounds, in world units.</summary>
        public static float MinX { get; private set; }
        public static float MaxX { get; private set; }
        public static float MinZ { get; private set; }
        public static float MaxZ { get; private set; }

        /// <summary>The base map, the street map, the noir street map and the satellite photo
        /// (none: no photo is made).</summary>
        public static Texture2D Texture { get { Ensure(); return _texture; } }
        public static Texture2D Street { get { Ensure(); return _street; } }
        public static Texture2D StreetNoir => _noir;
        public static Texture2D Photo => null;

        public static Texture2D Arrow => Icon(ref _arrow, SwingUI.White);
        public static Texture2D Pin => Icon(ref _pin, SwingUI.White);
        public static Texture2D Truck => Icon(ref _truck, SwingUI.HeroC);

        /// <summary>The main camera's culling mask while the map covers the screen.</summary>
        public static int SceneMask;
        public static bool HasSceneMask;

        public static string Room => SwingNet.RoomCode;
        public static int Seed
        {
            get
            {
                var gen = Object.FindAnyObjectByType<SwingCityGenerator>();
                return gen != null ? gen.seed : 0;
            }
        }
        public static int Buildings => SwingCityBoxes.Count;

        /// <summary>Where the city itself sits on the map (0 to 1, y down).</summary>
        public static Rect CityRect01 { get { Ensure(); return _city; } }

        /// <summary>
        /// Fit the bounds to the city as it is laid out now and make the map images; true once
        /// there is a map. Cheap when nothing changed.
        /// </summary>
        public static bool Ensure()
        {
            int key = SwingCityBoxes.CityRadius * 7919 + SwingCityBoxes.GridZMin * 131 + SwingCityBoxes.GridZMax
                    + Mathf.RoundToInt(SwingCityBoxes.CellX) * 31 + Mathf.RoundToInt(SwingCityBoxes.CellZ);
            if (key == _builtFor && _texture != null) return true;
            _builtFor = key;

            float cx0 = -(SwingCityBoxes.CityRadius + 1f) * SwingCityBoxes.CellX;
            float cx1 = (SwingCityBoxes.CityRadius + 1f) * SwingCityBoxes.CellX;
            float cz0 = (SwingCityBoxes.GridZMin - 1f) * SwingCityBoxes.CellZ;
            float cz1 = (SwingCityBoxes.GridZMax + 1f) * SwingCityBoxes.CellZ;
            float mx = (cx1 - cx0) * Margin, mz = (cz1 - cz0) * Margin;
            MinX = cx0 - mx; MaxX = cx1 + mx;
            MinZ = cz0 - mz; MaxZ = cz1 + mz;
            Vector2 a = WorldToMap01(cx0, cz1), b = WorldToMap01(cx1, cz0);
            _city = Rect.MinMaxRect(a.x, a.y, b.x, b.y);

            _texture = Plate(_texture, new Color(0.09f, 0.12f, 0.16f), new Color(0.22f, 0.23f, 0.25f));
            _street = Plate(_street, new Color(0.12f, 0.16f, 0.21f), new Color(0.30f, 0.31f, 0.33f));
            // The noir map is remade on its own ask.
            _noir = null;
            return true;
        }

        /// <summary>Make the noir street map if it isn't there; true when it is.</summary>
        public static bool StreetNoirReady()
        {
            if (!Ensure()) return false;
            if (_noir == null) _noir = Plate(null, SwingUI.Paper, SwingUI.Black);
            return true;
        }

        /// <summary>A world point (world units) on the map, 0 to 1 across and down.</summary>
        public static Vector2 WorldToMap01(float x, float z)
        {
            float nx = (x - MinX) / Mathf.Max(0.001f, MaxX - MinX);
            float nz = 1f - (z - MinZ) / Mathf.Max(0.001f, MaxZ - MinZ);
            return new Vector2(nx, nz);
        }

        /// <summary>The map icon of a loose animal.</summary>
        public static Texture2D Beast(SwingLooseAnimals.Icon icon)
        {
            if (_beasts == null) _beasts = new Texture2D[System.Enum.GetValues(typeof(SwingLooseAnimals.Icon)).Length];
            int i = (int)icon;
            if (i < 0 || i >= _beasts.Length) i = 0;
            return Icon(ref _beasts[i], SwingUI.White);
        }

        // A blank map image: sea all round and the city's block in land colour.
        static Texture2D Plate(Texture2D tex, Color sea, Color land)
        {
            if (tex == null) tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = "SwingMap" };
            var px = new Color[Size * Size];
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    // Texture rows run bottom up; the city rect is y down.
                    float u = (x + 0.5f) / Size, v = 1f - (y + 0.5f) / Size;
                    px[y * Size + x] = _city.Contains(new Vector2(u, v)) ? land : sea;
                }
            tex.SetPixels(px);
            tex.Apply();
            return tex;
        }

        // A blank icon plate, made once.
        static Texture2D Icon(ref Texture2D tex, Color c)
        {
            if (tex != null) return tex;
            tex = new Texture2D(IconSize, IconSize, TextureFormat.RGBA32, false) { name = "SwingMapIcon" };
            var px = new Color[IconSize * IconSize];
            for (int i = 0; i < px.Length; i++) px[i] = c;
            tex.SetPixels(px);
            tex.Apply();
            return tex;
        }
    }
}
