/*
 * Picks one pier from SwingWaterfront.Piers as a news-crew location, stores a pier-local frame,
 * and turns pier-local coordinates into world points through P. Find must succeed before anything
 * else is used: Escape and Dress return null until Found is set, and the other positions read the
 * same static frame. Dress clears any earlier set, registers walkable floor tiles once per
 * SwingWaterfront.Builds value, then builds a truck, tripod, lamps and crates under one root.
 * Found, the floors and the escape route are cached against SwingWaterfront.Builds, so each new
 * city build recomputes them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort {

    /// <summary>
    /// At execution order -80 this Update runs before default-order scripts each frame, and it
    /// invokes whatever delegate is assigned to carry; when carry is null it does nothing.
    /// </summary>
    [DefaultExecutionOrder(-80)]
    public sealed class SwingJobNews6Deck : MonoBehaviour {
        public System.Action carry;
        private void Update() { if (carry != null) carry(); }
    }

public static class SwingJobNews6Field {
    const float U = 6.76f;     // one metre, in generation units

    public static bool Found { get; private set; }
    public static float Yaw { get; private set; }

    /// <summary>
    /// _land, _along, _across and the three sizes form the frame that P, EdgeNear and OverDeck
    /// share; all of them are set together in FindComplete.
    /// </summary>
    static Vector3 _land;      // world point at the landward END, at deck level
    static Vector3 _along;     // unit vector, landward toward the nose
    static Vector3 _across;    // unit vector, B toward A (right of the bow)
    static float _len, _wide, _deck;

    static Transform _root;
    static Vector3 _start;
    static Vector2[] _escape;
    static float _escapeAt;
    static int _escapeFor = -1;
    static Material _white, _navy, _red, _dark, _steel, _crate, _lamp, _textMat;
    static int _floorsFor = -1;
    static int _foundFor = -1;
    static Font _font;

    static float Half { get { return _wide * 0.5f; } }

    /// <summary>
    /// Pier-local x runs across (positive toward A), y is height above the deck, and z is distance
    /// from the landward end. For example, with _land at (0,5,80) and _along along +z, P(2,0,10)
    /// gives (2,5,90).
    /// </summary>
    public static Vector3 P(float x, float y, float z) {
        return _land + _along * z + _across * x + Vector3.up * y;
    }

    public static float YawTo(float localDegrees) { return Yaw + localDegrees; }

    /// <summary>
    /// Most marks are offsets from a point 7 m short of the nose. CrateX stays 1.5 m inside the
    /// edge but at most 6.5 m out: a 10 m pier gives 3.5, and a 20 m pier gives 6.5.
    /// </summary>
    static float ReporterZ { get { return _len - 7f; } }
    static float CrateX { get { return Mathf.Min(Half - 1.5f, 6.5f); } }
    static float TruckX { get { return -(Half - 2.2f); } }

    public static Vector3 Reporter { get { return P(0f, 0f, ReporterZ); } }
    public static Vector3 Cameraman { get { return P(1.2f, 0f, ReporterZ - 5f); } }
    public static Vector3 CameraEye { get { return P(0.5f, 1.58f, ReporterZ - 4.2f); } }
    public static Vector3 CameraLook { get { return P(0f, 1.35f, ReporterZ); } }
    public static Vector3 CameraDown { get { return P(0.7f, 0.28f, ReporterZ - 4f); } }
    public static Vector3 Middle { get { return P(0f, 0f, _len * 0.6f); } }

    public static Vector3 Start { get { return _start; } }

    /// <summary>
    /// Tries five distances from the land end at two sideways offsets, ten spots in all, and
    /// returns the first whose standing capsule hits nothing outside layer 2, ignoring triggers.
    /// With _len 40, deep is 4.7. If every spot is blocked, it falls back to the pier centreline at
    /// deep.
    /// </summary>
    static Vector3 ClearStart() {
        float deep = _len * 0.08f + 1.5f;
        foreach (float near in new float[] { 2.5f, 3.7f, deep, deep + 1.2f, deep + 2.4f }) {
            foreach (float wa in new float[] { 0f, 2f }) {
                Vector3 base_ = P(wa, 0.05f, near);
                if (!Physics.CheckCapsule(base_ + Vector3.up * 0.6f, base_ + Vector3.up * 1.7f, 0.45f, ~(1 << 2), QueryTriggerInteraction.Ignore)) return base_;
            }
        }
        return P(0f, 0.05f, deep);
    }

    public static Vector3 Held { get { return P(-(CrateX - 1.7f), 0f, ReporterZ + 3.4f); } }

/// <summary>
/// The box is axis-aligned while the pier can face any yaw. A rotated pier spans at most _len +
/// _wide on each horizontal axis, so a square of _len + _wide + 8 covers it at any angle with 4 m
/// to spare on each side.
/// </summary>
public static Bounds Around {
        get {
            float big = _len + _wide + 8f;
            return new Bounds(P(0f, 1.5f, _len * 0.5f), new Vector3(big, 7f, big));
        }
    }

    public static Vector3 LaunchStep { get { return P(Half - 1f, 0f, ReporterZ - 1.5f); } }
    public static Vector3 BerthA { get { return Sea(P(Half + 2.3f, 0f, ReporterZ - 2.5f)); } }
    public static Vector3 BerthB { get { return Sea(P(-(Half + 2.3f), 0f, ReporterZ - 5.5f)); } }
    public static Vector3 RideStep { get { return P(-(Half - 1f), 0f, ReporterZ - 5.5f); } }
    static Vector3 Sea(Vector3 p) { p.y = -2.0710058f; return p; }
    static Vector2 Flat2(Vector3 p) { return new Vector2(p.x, p.z); }

    /// <summary>
    /// Returns the cached route while the build is unchanged. After a null result, it retries no
    /// sooner than five seconds later, because _escapeAt is stamped on every computation.
    /// </summary>
    public static Vector2[] Escape() {
        if (!Found) return null;
        if (_escape != null && _escapeFor == SwingWaterfront.Builds) return _escape;
        if (_escape == null && _escapeFor == SwingWaterfront.Builds && Time.unscaledTime < _escapeAt) return null;
        Vector2 berth = Flat2(BerthA); Vector2 along = new Vector2(_along.x, _along.z);
        // The route's far point lies at water height on the A side, 30 m past the nose.
        Vector2 a = Flat2(Sea(P(Half + 2.3f, 0f, _len + 30f)));
        _escape = SwingBoats.NewsRoute(berth, along, a, Flat2(P(0f, 0f, _len * 0.5f)), 1000f);
        _escapeFor = SwingWaterfront.Builds;
         _escapeAt = Time.unscaledTime + 5f;
         return _escape;
    }

    /// <summary>
    /// SubsystemRegistration runs before scene load, so the cached route is cleared even when the
    /// domain is not reloaded between play sessions.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void FreshEscape() { _escape = null; _escapeFor = -1; _escapeAt = 0f; }
    public static Vector2 ParkA { get { return Flat2(P(60f, 0f, _len + 1600f)); } }
    public static Vector2 ParkB { get { return Flat2(P(-60f, 0f, _len + 1600f)); } }

    /// <summary>
    /// Projects w into the pier frame, clamps the along-distance to between 2 and _len - 1, and
    /// snaps to 0.4 m inside whichever edge w is nearer to. A point exactly on the centreline goes
    /// to the A side.
    /// </summary>
    public static Vector3 EdgeNear(Vector3 w) {
        Vector3 d = w - _land;
        float a = Mathf.Clamp(Vector3.Dot(d, _along), 2f, _len - 1f);
        float b = Vector3.Dot(d, _across);
        return P(Mathf.Sign(b == 0f ? 1f : b) * (Half - 0.4f), 0f, a);
    }
    /// <summary>
    /// Only the horizontal footprint is tested, with strict bounds, so height is ignored and points
    /// lying exactly on an edge count as off the deck.
    /// </summary>
    public static bool OverDeck(Vector3 w) {
        Vector3 d = w - _land; float a = Vector3.Dot(d, _along), b = Vector3.Dot(d, _across);
        return a > 0f && a < _len && Mathf.Abs(b) < Half;
    }

    public static Vector3 TakerFrom(int i) { return P(i == 0 ? CrateX : -CrateX, 0f, ReporterZ - 1f); }
    public static Vector3 TakerTo(int i) { return P(i == 0 ? 0.62f : -0.62f, 0f, ReporterZ + 0.10f); }
    public static Vector3 Led { get { return P(0f, 0f, ReporterZ + 2.2f); } }

    /// <summary>
    /// Both lists are cleared and then refilled in step, so index i of at matches index i of yaw,
    /// always with six entries.
    /// </summary>
    public static void Guards(List<Vector3> at, List<float> yaw) {
        at.Clear(); yaw.Clear();
        float c = CrateX;
        AddGuard(c - 0.4f, ReporterZ - 1.2f, at, yaw);
        AddGuard(-(c - 0.4f), ReporterZ - 1.2f, at, yaw);
        AddGuard(Half - 1.4f, ReporterZ + 4.6f, at, yaw);
        AddGuard(TruckX + 2.4f, _len * 0.24f + 1.5f, at, yaw);
        AddGuard(c * 0.5f, _len * 0.45f, at, yaw);
        AddGuard(-c * 0.5f, _len * 0.62f, at, yaw);
    }

    static void AddGuard(float x, float z, List<Vector3> at, List<float> yaw) {
        at.Add(P(x, 0f, z));
        // Every guard faces Yaw + 180, back toward the landward end.
        yaw.Add(Yaw + 180f);
    }

    /// <summary>
    /// A success is reused while the build number is unchanged. A failure leaves Found false, so
    /// the next call searches again.
    /// </summary>
    public static bool Find() {
        if (Found && _foundFor == SwingWaterfront.Builds) return true;
        Found = false;
        _foundFor = SwingWaterfront.Builds;
        if (!SwingJobNews6Station.Built) return false;
        return FindComplete();
    }

    /// <summary>
    /// Skips piers that are too small, those near the old pier, and those within 120 m of the
    /// warehouse district, then keeps the pier nearest the station. Any pier whose centre z is not
    /// below the station's gets a 4000 m penalty, so a pier on the lower-z side wins whenever one
    /// qualifies.
    /// </summary>
    static bool FindComplete() {
        bool hasOldPier; Vector3 oldPier; float oldPierYaw;
        hasOldPier = SwingSub.OldPier(out oldPier, out oldPierYaw);
        // The district location is divided by U to bring it into the same metre units as the
        // piers.
        Vector3 district = SwingWarehouseDistrict.Location / U;
        Vector3 station = SwingJobNews6Station.Origin;
        float bestD = float.MaxValue; int best = -1;
        for (int i = 0; i < SwingWaterfront.Piers.Count; i++) {
            SwingWaterfront.PierDeck q = SwingWaterfront.Piers[i];
            if (q.width < 10f || q.length < 34f) continue;           // a crate pair does not fit
            if (hasOldPier && Flat(q.centre - oldPier) < q.length * 0.6f + 8f) continue;
            if (Flat(q.centre - district) < 120f) continue;
            float dist = Flat(q.centre - station) + (q.centre.z < station.z ? 0f : 4000f);
            if (dist < bestD) { bestD = dist; best = i; }
        }
        if (best < 0) { Debug.LogWarning("[SWING] news 6 · no pier in this city for the field"); return false; }
        SwingWaterfront.PierDeck p = SwingWaterfront.Piers[best];
        _along = new Vector3(p.along.x, 0f, p.along.z).normalized;
        // Crossing up with _along gives the rightward horizontal: for _along = +z this is +x.
        _across = Vector3.Cross(Vector3.up, _along);
        _len = p.length; _wide = p.width; _deck = p.centre.y;
        // The landward end is half a length behind the centre: a centre at z 100 with length 40
        // puts _land at z 80.
        _land = p.centre - _along * (_len * 0.5f);
        Yaw = Mathf.Atan2(_along.x, _along.z) * Mathf.Rad2Deg;
        Found = true;
        // ClearStart calls P, so it has to run after the frame fields above are set.
        _start = ClearStart();
        Debug.Log("[SWING] news 6 · the field is pier " + best + ": " + _len.ToString("0") + " x " + _wide.ToString("0")
            + " m, her mark (" + Reporter.x.ToString("0") + ", " + Reporter.z.ToString("0") + "), "
            + Flat(Reporter - station).ToString("0") + " m from the station");
        return true;
    }

    static float Flat(Vector3 d) { return new Vector2(d.x, d.z).magnitude; }

    /// <summary>
    /// Tiles are placed every 2 m but are 2.9 m wide, so neighbours overlap and leave no gaps.
    /// Positions and heights are multiplied by U, and each tile spans from the deck down to 0.3 m
    /// below it.
    /// </summary>
    static void Floors() {
        if (_floorsFor == SwingWaterfront.Builds) return;
        _floorsFor = SwingWaterfront.Builds;
        for (float z = 1f; z < _len - 0.5f; z += 2f)
            for (float x = -Half + 1.2f; x <= Half - 1.2f + 0.01f; x += 2f) {
                Vector3 w = P(x, 0f, z);
                SwingCityBoxes.AddFloor(w.x * U, w.z * U, 2.9f * U, 2.9f * U, _deck * U, (_deck - 0.3f) * U);
            }
    }

    public static bool Up { get { return _root != null; } }

    /// <summary>
    /// Strike runs first, so calling Dress again replaces the earlier set instead of stacking a
    /// second one. The materials are made once and then reused across rebuilds.
    /// </summary>
    public static Transform Dress() {
        if (!Found) return null;
        Strike();
        Floors();
        if (_white == null) {
            _white = Paint(0xE8E6E0, 0.35f); _navy = Paint(0x142747, 0.4f);
            _red = Paint(0xB5201C, 0.35f); _dark = Paint(0x15171A, 0.3f);
            _steel = Paint(0x80868C, 0.5f); _crate = Paint(0x8A6A41, 0.1f);
            _lamp = Paint(0xFFE2BA, 0.2f, 1.8f);
        }
        _root = new GameObject("~News 6 in the field").transform;
        // Placing the root at _land with rotation Yaw makes its local axes equal P's, so every
        // piece below takes its position in P coordinates.
        _root.SetPositionAndRotation(_land, Quaternion.Euler(0f, Yaw, 0f));

        float ax = TruckX, az = _len * 0.24f;
        Box(_white, new Vector3(ax, 1.55f, az - 0.6f), new Vector3(2.2f, 1.9f, 4.4f), true);
        Box(_white, new Vector3(ax, 1.20f, az + 2.4f), new Vector3(2.10f, 1.3f, 1.70f), true);
        Box(_dark, new Vector3(ax, 1.62f, az + 2.9f), new Vector3(1.90f, 0.50f, 0.74f));
        Box(_navy, new Vector3(ax, 1.9f, az - 0.6f), new Vector3(2.24f, 0.7f, 4f));
        Box(_red, new Vector3(ax, 0.85f, az + 0.4f), new Vector3(2.24f, 0.22f, 5.9f));
        foreach (float sx in new[] { -1f, 1f }) foreach (float wz in new[] { -1.9f, 2.4f })
            Box(_dark, new Vector3(ax + sx, 0.4f, az + wz), new Vector3(0.28f, 0.8f, 0.8f));
        Box(_steel, new Vector3(ax, 4f, az - 1.6f), new Vector3(0.14f, 3f, 0.14f));
        Box(_white, new Vector3(ax, 5.6f, az - 1.5f), new Vector3(1.3f, 1.3f, 0.12f), false, Quaternion.Euler(-35f, 20f, 0f));
        // The label sits just outside the 2.24-wide band on the truck's +x side, turned -90
        // degrees to face outward.
        Word("NEWS 6", new Vector3(ax + 1.135f, 1.9f, az - 0.6f), -90f, 0.5f);

        float ca = ReporterZ - 4.45f;
        Box(_dark, new Vector3(0.5f, 1.5f, ca - 0.15f), new Vector3(0.24f, 0.3f, 0.5f));
        foreach (float side in new[] { -0.28f, 0.28f })
            Box(_steel, new Vector3(0.5f + side * 0.6f, 0.68f, ca - 0.15f), new Vector3(0.04f, 1.4f, 0.04f), false, Quaternion.Euler(0f, 0f, side * 45f));
        Box(_steel, new Vector3(0.5f, 0.68f, ca - 0.38f), new Vector3(0.04f, 1.4f, 0.04f), false, Quaternion.Euler(16f, 0f, 0f));
        foreach (float ly in new[] { -2.1f, 2.4f })
        {
            Box(_steel, new Vector3(ly, 1.1f, ca + 1f), new Vector3(0.06f, 2.2f, 0.06f));
            Box(_lamp, new Vector3(ly, 2.25f, ca + 1.06f), new Vector3(0.5f, 0.4f, 0.1f));
        }
        // These are thin strips lying on the deck. The first runs across from the truck's x to the
        // tripod's 0.5. The second runs along from the truck to the tripod, and Max keeps its
        // length positive if ca is not beyond az.
        Box(_dark, new Vector3(ax * 0.5f + 0.25f, 0.02f, ca - 0.4f), new Vector3(Mathf.Abs(ax) + 0.5f, 0.03f, 0.05f));
        Box(_dark, new Vector3(ax, 0.02f, (az + ca) * 0.5f), new Vector3(0.05f, 0.03f, Mathf.Max(0.1f, ca - az)));

        var lamp = new GameObject("Field light").transform;
        lamp.SetParent(_root, false); lamp.localPosition = new Vector3(0f, 2.6f, ReporterZ - 2.4f);
        var bulb = lamp.gameObject.AddComponent<Light>();
        bulb.type = LightType.Point; bulb.color = new Color(1f, 0.9f, 0.76f);
        bulb.range = 10f; bulb.intensity = 1.5f; bulb.shadows = LightShadows.None;
        bulb.renderMode = LightRenderMode.ForcePixel;

        foreach (float sign in new[] { -1f, 1f }) { float cx = sign * CrateX; float cz = ReporterZ - 2.6f;
            Box(_crate, new Vector3(cx, 0.6f, cz), new Vector3(1.3f, 1.2f, 1.3f), true);
            Box(_crate, new Vector3(cx, 1.65f, cz + 0.05f), new Vector3(1.1f, 0.9f, 1.1f), true, Quaternion.Euler(0f, sign * 14f, 0f));
        }
        SwingReplay.Keep(_root);
        return _root;
    }

    public static void Strike() {
        if (_root != null) {
            SwingReplay.Ghost(_root.gameObject);
            UnityEngine.Object.Destroy(_root.gameObject);
        }
        _root = null;
    }

    /// <summary>
    /// Each piece is a scaled unit cube. Only solid pieces cast shadows and get a BoxCollider, so
    /// the rest can be walked through.
    /// </summary>
    static void Box(Material m, Vector3 at, Vector3 size, bool solid = false, System.Nullable<Quaternion> turn = null) {
        var o = new GameObject("Field piece", typeof(MeshFilter), typeof(MeshRenderer));
        o.transform.SetParent(_root, false);
        o.transform.localPosition = at;
        o.transform.localScale = size;
        o.transform.localRotation = turn ?? Quaternion.identity;
        o.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cube;
        var r = o.GetComponent<MeshRenderer>(); r.sharedMaterial = m;
        r.shadowCastingMode = solid ? ShadowCastingMode.On : ShadowCastingMode.Off;
        if (solid) o.AddComponent<BoxCollider>();
    }

    static void Word(string text, Vector3 at, float yaw, float height) {
        // If the built-in font cannot be loaded, the label is skipped and no object is made.
        if (_font == null) _font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        if (_font == null) return;
        var o = new GameObject("Field text"); o.transform.SetParent(_root, false);
        o.transform.localPosition = at;
        o.transform.localRotation = Quaternion.Euler(0, yaw, 0);
        var t = o.AddComponent<TextMesh>();
        t.text = text; t.font = _font; t.fontSize = 96; t.fontStyle = FontStyle.Bold;
        t.anchor = TextAnchor.MiddleCenter; t.alignment = TextAlignment.Center;
        t.characterSize = height * 0.1f;
        if (_textMat == null)
        {
            var s = Shader.Find("Swing/Label3D");
            // When the custom shader is missing, the font's own material is used. The handler
            // copies each rebuilt atlas into the custom material so the glyphs stay valid, and the
            // null check on _textMat means it is subscribed only once.
            _textMat = s != null ? new Material(s) { name = "News 6 field label", mainTexture = _font.material.mainTexture } : _font.material;
            Font.textureRebuilt += (System.Action<Font>)((Font f) => { if (_textMat != null && f == _font) _textMat.mainTexture = f.material.mainTexture; });
        }
        o.GetComponent<MeshRenderer>().sharedMaterial = _textMat;
    }

    static Material Paint(int rgb, float smooth, float glow = 0f) {
        // Each byte is taken by a shift and a truncating cast: 0x123456 gives 0x12, 0x34 and 0x56.
        // Emission is enabled only when glow is positive, at the base colour times glow.
        Color c = new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);
        var m = new Material(Shader.Find("Standard")) { name = "News6 field", color = c };
        m.SetFloat("_Glossiness", smooth); m.SetFloat("_Metallic", 0f);
        if (glow > 0f) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", c * glow); }
        return m;
    }
}
}
