using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Looks (SwingCharacterSkinData) put onto bodies: each surface of a rig is coloured from its
    /// entry, the clothes and the boots, with the entry's painted layer over it. Painted layers
    /// are composed once and shared by every body wearing the same surface (Warm makes them
    /// ahead). Also his own look: loaded, saved, read off the wire, and the look now on him.
    /// </summary>
    public static class SwingCharacterSkin
    {
        const string SaveKey = "swing.skin";
        const int PaintSize = 256, NpcSize = 128, NpcDetail = 64;

        /// <summary>What ApplySlowly yields when it gives up the rest of the frame.</summary>
        public static readonly object Waiting = new object();

        /// <summary>The look on him now (null before any), and a count that goes up with each change.</summary>
        public static SwingCharacterSkinData PlayerLook { get; private set; }
        public static int PlayerLookVersion { get; private set; }

        // ── keys, colours, entries ──

        public static string Key(SwingCharacterRegion region, SwingCharacterSide side)
        {
            string k = region.ToString().ToLowerInvariant();
            return side == SwingCharacterSide.Left ? k + "_l" : side == SwingCharacterSide.Right ? k + "_r" : k;
        }

        /// <summary>Whether a surface's paint runs round it (a tube), so its left and right edges meet.</summary>
        public static bool WrapsHorizontally(string key)
        {
            return !string.IsNullOrEmpty(key) && !key.StartsWith("hand", StringComparison.Ordinal) && !key.StartsWith("foot", StringComparison.Ordinal);
        }

        /// <summary>An html colour ("#RRGGBB"), or the fallback when it can't be read.</summary>
        public static Color Parse(string html, Color fallback)
        {
            return !string.IsNullOrEmpty(html) && ColorUtility.TryParseHtmlString(html, out Color c) ? c : fallback;
        }

        /// <summary>Sets a material's colour under both names shaders give it.</summary>
        public static void SetColor(Material m, Color c)
        {
            if (m == null) return;
            m.color = c;
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
        }

        /// <summary>The look's entry for a surface, added (in the skin colour) when it has none.</summary>
        public static SwingCharacterSkinEntry Entry(SwingCharacterSkinData d, string key)
        {
            foreach (SwingCharacterSkinEntry e in d.parts) if (e.key == key) return e;
            var n = new SwingCharacterSkinEntry { key = key, color = d.skinColor, paintPng = "" };
            d.parts.Add(n);
            return n;
        }

        static bool Centred(SwingCharacterRegion r)
        {
            return r == SwingCharacterRegion.Head || r == SwingCharacterRegion.Neck || r == SwingCharacterRegion.Chest
                || r == SwingCharacterRegion.Waist || r == SwingCharacterRegion.Pelvis;
        }

        /// <summary>A fresh look: every surface in the default skin colour, unpainted.</summary>
        public static SwingCharacterSkinData Default()
        {
            var d = new SwingCharacterSkinData();
            foreach (SwingCharacterRegion r in Enum.GetValues(typeof(SwingCharacterRegion)))
            {
                if (Centred(r)) Entry(d, Key(r, SwingCharacterSide.Centre));
                else { Entry(d, Key(r, SwingCharacterSide.Left)); Entry(d, Key(r, SwingCharacterSide.Right)); }
            }
            return d;
        }

        /// <summary>Makes a look his: his own skin, eyes and face (from his saved look) go onto it.</summary>
        public static SwingCharacterSkinData His(SwingCharacterSkinData d)
        {
            SwingCharacterSkinData me = Load();
            d.skinColor = me.skinColor; d.eyeColor = me.eyeColor; d.eyePreset = me.eyePreset; d.facePreset = me.facePreset;
            foreach (SwingCharacterSkinEntry e in d.parts) e.color = me.skinColor;
            return d;
        }

        // ── his look: load, save, the wire ──

        public static SwingCharacterSkinData Load()
        {
            string json = PlayerPrefs.GetString(SaveKey, "");
            if (!string.IsNullOrEmpty(json))
            {
                try
                {
                    var d = JsonUtility.FromJson<SwingCharacterSkinData>(json);
                    if (d != null && d.parts != null) return d;
                }
                catch (Exception e) { Debug.LogWarning("[SWING] skin · the saved look couldn't be read: " + e.Message); }
            }
            return Default();
        }

        public static void Save(SwingCharacterSkinData d)
        {
            if (d == null) return;
            PlayerPrefs.SetString(SaveKey, JsonUtility.ToJson(d));
            PlayerPrefs.Save();
            PlayerLook = d.Clone();
            PlayerLookVersion++;
        }

        /// <summary>A look sent by another player; null, with the reason, when it is not one.</summary>
        public static SwingCharacterSkinData FromWire(string json, out string why)
        {
            why = null;
            if (string.IsNullOrEmpty(json)) { why = "empty"; return null; }
            if (json.Length > 1 << 20) { why = "too big (" + json.Length + " chars)"; return null; }
            SwingCharacterSkinData d;
            try { d = JsonUtility.FromJson<SwingCharacterSkinData>(json); }
            catch (Exception e) { why = "not a look: " + e.Message; return null; }
            if (d == null || d.parts == null) { why = "not a look"; return null; }
            if (d.format != new SwingCharacterSkinData().format) { why = "unknown format " + d.format; return null; }
            if (d.parts.Count > 64) { why = "too many surfaces (" + d.parts.Count + ")"; return null; }
            return d;
        }

        // ── paint ──

        /// <summary>A painted layer from its saved text; a blank (clear) one for none or a bad one.</summary>
        public static Texture2D DecodePaint(string png)
        {
            var t = new Texture2D(PaintSize, PaintSize, TextureFormat.RGBA32, false);
            if (!string.IsNullOrEmpty(png))
            {
                try { if (t.LoadImage(Convert.FromBase64String(png))) return t; }
                catch (FormatException) { }
            }
            t.Reinitialize(PaintSize, PaintSize);
            t.SetPixels32(new Color32[PaintSize * PaintSize]);
            t.Apply();
            return t;
        }

        /// <summary>A painted layer as saved text; empty for one with nothing on it.</summary>
        public static string EncodePaint(Texture2D t)
        {
            if (t == null) return "";
            bool any = false;
            foreach (Color32 c in t.GetPixels32()) if (c.a != 0) { any = true; break; }
            return any ? Convert.ToBase64String(t.EncodeToPNG()) : "";
        }

        static void Compose(Color32[] paint, Color baseColour, Color32[] into)
        {
            Color32 b = baseColour;
            for (int i = 0; i < into.Length; i++)
            {
                Color32 p = i < paint.Length ? paint[i] : default;
                into[i] = Color32.Lerp(b, new Color32(p.r, p.g, p.b, 255), p.a / 255f);
            }
        }

        // ── shared composed layers ──

        static readonly Dictionary<string, Texture2D> _composed = new Dictionary<string, Texture2D>();
        static readonly Dictionary<Texture2D, int> _wearers = new Dictionary<Texture2D, int>();
        static readonly Dictionary<Texture2D, string> _keyOf = new Dictionary<Texture2D, string>();
        static int _composeFrame = -1;

        static string LayerKey(Color c, string png) { return ColorUtility.ToHtmlStringRGB(c) + "|" + png; }

        /// <summary>The shared composed layer for a colour and paint, made now if it isn't yet.</summary>
        static Texture2D Layer(Color c, string png)
        {
            string k = LayerKey(c, png);
            if (_composed.TryGetValue(k, out Texture2D t) && t != null) return t;
            Texture2D paint = DecodePaint(png);
            var px = new Color32[paint.width * paint.height];
            Compose(paint.GetPixels32(), c, px);
            t = new Texture2D(paint.width, paint.height, TextureFormat.RGBA32, true) { name = "Skin " + k.Substring(0, 6) };
            t.SetPixels32(px);
            t.Apply(true);
            UnityEngine.Object.Destroy(paint);
            _composed[k] = t; _wearers[t] = 0; _keyOf[t] = k;
            _composeFrame = Time.frameCount;
            return t;
        }

        /// <summary>Whether a texture is one of the shared layers (so it is handed back, not destroyed).</summary>
        public static bool Shared(Texture2D t) => t != null && _wearers.ContainsKey(t);

        /// <summary>One more body wears a shared layer.</summary>
        public static void Wear(Texture2D t)
        {
            if (Shared(t)) _wearers[t]++;
        }

        /// <summary>A body hands a shared layer back; the last one frees it.</summary>
        public static void TakeOff(Texture2D t)
        {
            if (!Shared(t)) return;
            if (--_wearers[t] > 0) return;
            _wearers.Remove(t);
            if (_keyOf.TryGetValue(t, out string k)) { _composed.Remove(k); _keyOf.Remove(t); }
            UnityEngine.Object.Destroy(t);
        }

        /// <summary>Composes a look's painted layers ahead, so putting it on later costs little.</summary>
        public static void Warm(SwingCharacterSkinData d)
        {
            if (d == null) return;
            foreach (SwingCharacterSkinEntry e in d.parts) if (!string.IsNullOrEmpty(e.paintPng)) Layer(Parse(e.color, Parse(d.skinColor, Color.gray)), e.paintPng);
        }

        // ── putting a look on a rig ──

        static readonly HashSet<SwingCharacterRegion> Clothed = new HashSet<SwingCharacterRegion>
        {
            SwingCharacterRegion.Chest, SwingCharacterRegion.Waist, SwingCharacterRegion.Pelvis, SwingCharacterRegion.Shoulder,
            SwingCharacterRegion.UpperArm, SwingCharacterRegion.Elbow, SwingCharacterRegion.Forearm, SwingCharacterRegion.Hip,
            SwingCharacterRegion.Thigh, SwingCharacterRegion.Knee, SwingCharacterRegion.Shin,
        };

        /// <summary>The colour a surface wears: its boots, its clothes, the skin, or under paint its own entry's colour.</summary>
        static Color Surface(SwingCharacterSkinData d, SwingCharacterPart part, string key, out SwingCharacterSkinEntry entry)
        {
            entry = null;
            foreach (SwingCharacterSkinEntry e in d.parts) if (e.key == key) { entry = e; break; }
            Color skin = Parse(d.skinColor, Color.gray);
            if (part.region == SwingCharacterRegion.Foot) return Parse(d.accessoryColor, Color.black);
            if (Clothed.Contains(part.region) && !string.IsNullOrEmpty(d.clothingColor)) return Parse(d.clothingColor, skin);
            return entry != null && !string.IsNullOrEmpty(entry.paintPng) ? Parse(entry.color, skin) : skin;
        }

        /// <summary>Puts a look on a rig at once.</summary>
        public static void Apply(Component rig, SwingCharacterSkinData d)
        {
            IEnumerator steps = ApplySlowly(rig, d, false);
            while (steps.MoveNext()) { }
        }

        /// <summary>
        /// Puts a look on a rig a surface a step, for a caller that spreads the work over frames:
        /// while another layer was already composed this frame it yields Waiting.
        /// </summary>
        public static IEnumerator ApplySlowly(Component rig, SwingCharacterSkinData d)
        {
            return ApplySlowly(rig, d, true);
        }

        static IEnumerator ApplySlowly(Component rig, SwingCharacterSkinData d, bool slowly)
        {
            if (rig == null || d == null) yield break;
            foreach (SwingCharacterPart part in rig.GetComponentsInChildren<SwingCharacterPart>(true))
            {
                Renderer r = part.GetComponent<Renderer>();
                if (r == null) continue;
                Material[] mats = r.materials;
                for (int i = 0; i < mats.Length; i++)
                {
                    Color c = Surface(d, part, part.KeyAt(i), out SwingCharacterSkinEntry e);
                    Texture2D old = mats[i].mainTexture as Texture2D;
                    Texture2D tex = null;
                    if (e != null && !string.IsNullOrEmpty(e.paintPng))
                    {
                        while (slowly && _composeFrame == Time.frameCount && !_composed.ContainsKey(LayerKey(c, e.paintPng))) yield return Waiting;
                        tex = Layer(c, e.paintPng);
                        Wear(tex);
                    }
                    if (old != tex && Shared(old)) TakeOff(old);
                    mats[i].mainTexture = tex;
                    SetColor(mats[i], tex != null ? Color.white : c);
                }
                r.materials = mats;
                if (slowly) yield return null;
            }
            SwingGarments.Clothe(rig.transform, d);
            if (rig.GetComponentInParent<SwingPlayerMotor>() != null)
            {
                PlayerLook = d.Clone();
                PlayerLookVersion++;
            }
        }

        /// <summary>
        /// The editor's live view of one surface while it is painted: the paint pixels over the
        /// surface's colour go into composed and onto that surface of the preview rig.
        /// </summary>
        public static void ApplyLayerPreview(Component rig, SwingCharacterSkinData d, string key, Texture2D paint, Color32[] paintPixels, Color32[] composed)
        {
            if (rig == null || d == null || string.IsNullOrEmpty(key) || paint == null || composed == null) return;
            Texture2D view = Preview(paint.width, paint.height);
            foreach (SwingCharacterPart part in rig.GetComponentsInChildren<SwingCharacterPart>(true))
            {
                Renderer r = part.GetComponent<Renderer>();
                if (r == null) continue;
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (part.KeyAt(i) != key || mats[i] == null) continue;
                    Compose(paintPixels, Surface(d, part, key, out _), composed);
                    view.SetPixels32(composed);
                    view.Apply(false);
                    if (Shared(mats[i].mainTexture as Texture2D)) TakeOff((Texture2D)mats[i].mainTexture);
                    mats[i].mainTexture = view;
                    SetColor(mats[i], Color.white);
                }
            }
        }

        static Texture2D _preview;
        static Texture2D Preview(int w, int h)
        {
            if (_preview == null || _preview.width != w || _preview.height != h)
            {
                if (_preview != null) UnityEngine.Object.Destroy(_preview);
                _preview = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = "Skin preview" };
            }
            return _preview;
        }

        // ── worn things ──

        static Transform Bone(Component rig, SwingCharacterRegion region)
        {
            foreach (SwingCharacterPart p in rig.GetComponentsInChildren<SwingCharacterPart>(true)) if (p.region == region) return p.transform;
            return rig.transform;
        }

        static Transform Piece(Transform on, string name, PrimitiveType shape, Vector3 at, Vector3 size, Color c)
        {
            GameObject go = GameObject.CreatePrimitive(shape);
            go.name = name;
            Collider col = go.GetComponent<Collider>();
            if (col != null) UnityEngine.Object.Destroy(col);
            go.transform.SetParent(on, false);
            go.transform.localPosition = at;
            go.transform.localScale = size;
            var m = new Material(Shader.Find("Standard")) { name = name };
            SetColor(m, c);
            go.GetComponent<Renderer>().sharedMaterial = m;
            return go.transform;
        }

        /// <summary>A peaked service cap on his head, in the colour given.</summary>
        public static Transform WearServiceCap(Component rig, Color c)
        {
            if (rig == null) return null;
            Transform cap = Piece(Bone(rig, SwingCharacterRegion.Head), "Service cap", PrimitiveType.Cylinder, new Vector3(0f, 0.11f, 0f), new Vector3(0.23f, 0.035f, 0.25f), c);
            Piece(cap, "Peak", PrimitiveType.Cube, new Vector3(0f, -0.6f, 0.55f), new Vector3(0.7f, 0.4f, 0.35f), Color.Lerp(c, Color.black, 0.6f));
            return cap;
        }

        /// <summary>A moustache under his nose, in the colour given.</summary>
        public static Transform WearMoustache(Component rig, Color c)
        {
            if (rig == null) return null;
            return Piece(Bone(rig, SwingCharacterRegion.Head), "Moustache", PrimitiveType.Cube, new Vector3(0f, -0.035f, 0.1f), new Vector3(0.06f, 0.012f, 0.015f), c);
        }

        /// <summary>A row of medals on the left of his chest.</summary>
        public static Transform WearMedals(Component rig)
        {
            if (rig == null) return null;
            Transform row = new GameObject("Medals").transform;
            row.SetParent(Bone(rig, SwingCharacterRegion.Chest), false);
            row.localPosition = new Vector3(-0.09f, 0.06f, 0.12f);
            Color[] ribbons = { new Color(0.7f, 0.1f, 0.1f), new Color(0.1f, 0.2f, 0.6f), new Color(0.85f, 0.7f, 0.2f) };
            for (int i = 0; i < ribbons.Length; i++)
                Piece(row, "Medal", PrimitiveType.Cube, new Vector3(i * 0.025f, 0f, 0f), new Vector3(0.02f, 0.012f, 0.006f), ribbons[i]);
            return row;
        }

        // ── crowd cloth, painted off the main thread ──

        /// <summary>One painted cloth surface of a crowd look: its colour and relief pixels.</summary>
        public sealed class NpcSurface
        {
            public string key;
            public bool wraps;
            public int size, detailSize;
            public Color32[] colour, detail;
        }

        static readonly List<(string key, SwingCharacterRegion region)> _frames = new List<(string, SwingCharacterRegion)>();
        static readonly object _framesLock = new object();
        static readonly Color[] Trousers =
        {
            new Color(0.12f, 0.14f, 0.2f), new Color(0.2f, 0.2f, 0.22f), new Color(0.32f, 0.27f, 0.2f),
            new Color(0.08f, 0.08f, 0.09f), new Color(0.25f, 0.3f, 0.4f), new Color(0.38f, 0.36f, 0.3f),
        };

        /// <summary>Reads the surfaces a rig has (once), so crowd looks can be painted for them; false while it has none.</summary>
        public static bool ReadFrames(Component rig)
        {
            lock (_framesLock)
            {
                if (_frames.Count > 0) return true;
                if (rig == null) return false;
                var seen = new HashSet<string>();
                foreach (SwingCharacterPart p in rig.GetComponentsInChildren<SwingCharacterPart>(true))
                    for (int i = 0; i < p.SurfaceCount; i++)
                        if (seen.Add(p.KeyAt(i))) _frames.Add((p.KeyAt(i), p.region));
                return _frames.Count > 0;
            }
        }

        /// <summary>
        /// Paints the cloth surfaces of a crowd look: the shirt in its colour, trousers by the
        /// look, the forearms sleeved when extras has bit 0, each with a woven relief. Uses no
        /// engine objects, so it may run off the main thread.
        /// </summary>
        public static List<NpcSurface> PaintNpc(int look, Color primary, int extras)
        {
            var list = new List<NpcSurface>();
            List<(string key, SwingCharacterRegion region)> frames;
            lock (_framesLock) frames = new List<(string, SwingCharacterRegion)>(_frames);
            Color trousers = Trousers[((look % Trousers.Length) + Trousers.Length) % Trousers.Length];
            foreach (var (key, region) in frames)
            {
                bool legs = region == SwingCharacterRegion.Pelvis || region == SwingCharacterRegion.Hip || region == SwingCharacterRegion.Thigh
                    || region == SwingCharacterRegion.Knee || region == SwingCharacterRegion.Shin;
                bool shirt = Clothed.Contains(region) && !legs && (region != SwingCharacterRegion.Forearm || (extras & 1) != 0);
                if (!legs && !shirt) continue;
                Color c = legs ? trousers : primary;
                var rng = new System.Random(look * 7919 + key.GetHashCode());
                var s = new NpcSurface { key = key, wraps = WrapsHorizontally(key), size = NpcSize, detailSize = NpcDetail,
                    colour = new Color32[NpcSize * NpcSize], detail = new Color32[NpcDetail * NpcDetail] };
                for (int i = 0; i < s.colour.Length; i++)
                {
                    int x = i % NpcSize, y = i / NpcSize;
                    float weave = ((x + y) % 4 < 2 ? 0.03f : -0.03f) + (float)(rng.NextDouble() - 0.5) * 0.04f;
                    s.colour[i] = new Color(Mathf.Clamp01(c.r + weave), Mathf.Clamp01(c.g + weave), Mathf.Clamp01(c.b + weave), 1f);
                }
                for (int i = 0; i < s.detail.Length; i++)
                {
                    int x = i % NpcDetail, y = i / NpcDetail;
                    byte h = (byte)(128 + ((x % 4 < 2) == (y % 4 < 2) ? 18 : -18));
                    s.detail[i] = new Color32(h, h, h, 255);
                }
                list.Add(s);
            }
            return list;
        }
    }
}
